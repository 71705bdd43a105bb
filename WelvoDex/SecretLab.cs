/*
 * Adds a hidden lab quest to the game. On load, the plugin records itself in a static field,
 * builds its note-file path and attaches a Quest component to a hidden runner object that survives
 * scene loads. The static helpers are shared by the rest of the add-on. Reflect finds game types
 * and fields by name and walks base classes to do so. Keys turns Win32 key polling into held and
 * just-pressed checks, which only work while the window has focus. Paint keeps one material per
 * colour, and Build uses those materials for primitives, floating text and point lights.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace WelvoDex
{
    // Secret Lab

    [BepInPlugin("valnotia.wobblylife.secretlab", "Secret Lab", "1.0.0")]
    public class SecretLabPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake, so other classes can reach Log and MapNote after the plugin loads.
        /// </summary>
        internal static SecretLabPlugin Inst;
        internal Quest quest;
        private string mapFile;

        private void Awake()
        {
            Inst = this;
            // The note file sits in the BepInEx root folder, and each note adds one line to it.
            mapFile = System.IO.Path.Combine(Paths.BepInExRootPath, "SecretLab_map.txt");
            Logger.LogInfo("Secret Lab quest loaded! (J = do things)");
            var go = new GameObject("SecretLab_Runner");
            // HideAndDontSave keeps the runner out of the hierarchy and out of saves, and
            // DontDestroyOnLoad keeps it and its Quest across scene changes.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            quest = go.AddComponent<Quest>();
        }

        internal void Log(string s) { Logger.LogInfo("Secret Lab: " + s); }
        internal void MapNote(string s)
        {
            // Write errors are swallowed, so a failed note never throws into the caller.
            try { System.IO.File.AppendAllText(mapFile, s + Environment.NewLine); } catch { }
        }
    }

    // Reflection helper - looks up the game's types and members by name.
    // Cached so we don't rescan every frame.
    internal static class Reflect
    {
        private static readonly Dictionary<string, Type> cache = new Dictionary<string, Type>();
        public const BindingFlags All =
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        public static Type FindType(string name)
        {
            Type t;
            // A cached null is not returned, so a type that is missing is searched for again on
            // every call.
            if (cache.TryGetValue(name, out t) && t != null) return t;
            Type found = null;
            // Tries the assembly named Game first, then scans every loaded assembly and stops at
            // the first match.
            try { found = Type.GetType(name + ", Game", false); } catch { }
            if (found == null)
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try { found = a.GetType(name, false); } catch { }
                    if (found != null) break;
                }
            cache[name] = found;
            return found;
        }

        public static FieldInfo FindField(Type t, string name)
        {
            // Looks up DeclaredOnly fields level by level up the base chain, so private fields
            // declared on a base class are found too.
            for (; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, All | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }

        public static object Get(object o, string field)
        {
            if (o == null) return null;
            var f = FindField(o.GetType(), field);
            // A missing field and a field holding null both return null.
            return f == null ? null : f.GetValue(o);
        }

        public static object Call(object o, string method)
        {
            if (o == null) return null;
            // Only a parameterless overload can match, and a missing method gives null.
            var m = o.GetType().GetMethod(method, All, null, Type.EmptyTypes, null);
            return m == null ? null : m.Invoke(o, null);
        }

        // Local check without leaning on a property name: ask the network object.
        public static bool IsLocal(object playerController)
        {
            try
            {
                var no = Get(playerController, "networkObject");
                // Any doubt counts as local: a null networkObject, a missing IsOwner or an
                // exception all return true.
                if (no == null) return true;
                var m = no.GetType().GetMethod("IsOwner", All, null, Type.EmptyTypes, null);
                return m == null || (bool)m.Invoke(no, null);
            }
            catch { return true; }
        }
    }

    // Edge-detected key polling.
    internal static class Keys
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);
        public const int J = 0x4A, F12 = 0x7B, ESC = 0x1B, LBRACKET = 0xDB, RBRACKET = 0xDD,
            H = 0x48, B = 0x42, V = 0x56, W = 0x57, A = 0x41, S = 0x53, D = 0x44, SPACE = 0x20;

        /// <summary>
        /// The high bit 0x8000 of GetAsyncKeyState is set while the key is held, and the result is
        /// always false when the application is unfocused.
        /// </summary>
        public static bool Down(int vk)
        { return Application.isFocused && (GetAsyncKeyState(vk) & 0x8000) != 0; }

        /// <summary>
        /// The last seen state for each key, updated only when Pressed is called for that key.
        /// </summary>
        private static readonly Dictionary<int, bool> was = new Dictionary<int, bool>();
        public static bool Pressed(int vk)
        {
            bool d = Application.isFocused && (GetAsyncKeyState(vk) & 0x8000) != 0;
            // A key with no entry reads as up, so the first call made while it is held returns
            // true. If the key reads down, down, up, down on four calls, Pressed returns true,
            // false, false, true.
            bool p; was.TryGetValue(vk, out p);
            was[vk] = d;
            return d && !p;
        }
    }

    internal static class Paint
    {
        private static readonly Dictionary<Color, Material> cache = new Dictionary<Color, Material>();
        private static Shader shader;

        public static Material Get(Color c)
        {
            // Picks the first supported shader in list order once, then reuses it.
            if (shader == null)
                foreach (var n in new[] { "Standard", "Legacy Shaders/Diffuse", "Unlit/Color", "Sprites/Default" })
                {
                    var s = Shader.Find(n);
                    if (s != null && s.isSupported) { shader = s; break; }
                }
            Material m;
            // The m == null check also catches a cached material that Unity has destroyed, and a
            // new one is made for that colour.
            if (!cache.TryGetValue(c, out m) || m == null)
            {
                m = new Material(shader) { color = c };
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.3f);
                // Only a colour with alpha under 0.99 on a shader that has _Mode is made
                // transparent. For example, alpha 0.5 on Standard gets alpha blending, no depth
                // writes and the transparent queue 3000.
                if (c.a < 0.99f && m.HasProperty("_Mode"))
                {
                    m.SetFloat("_Mode", 3);
                    m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    m.SetInt("_ZWrite", 0);
                    m.EnableKeyword("_ALPHABLEND_ON");
                    m.renderQueue = 3000;
                }
                cache[c] = m;
            }
            return m;
        }
    }

    // Procedural world-building helpers.
    internal static class Build
    {
        private static Font font;

        public static GameObject Prim(PrimitiveType t, Transform parent, Vector3 pos, Vector3 size, Color c,
            bool solid = false, Quaternion? rot = null)
        {
            var go = GameObject.CreatePrimitive(t);
            // DestroyImmediate removes the collider at once, so a non-solid shape never collides.
            // Prim defaults to non-solid, but Box defaults to solid.
            if (!solid) UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            // Passing false keeps pos, size and rot relative to the parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = size;
            if (rot != null) go.transform.localRotation = rot.Value;
            // Shapes of the same colour share one material, so editing it changes all of them.
            go.GetComponent<Renderer>().sharedMaterial = Paint.Get(c);
            return go;
        }

        public static GameObject Box(Transform parent, Vector3 pos, Vector3 size, Color c, bool solid = true)
        { return Prim(PrimitiveType.Cube, parent, pos, size, c, solid); }

        // A cylinder along any axis (Unity's Cylinder is Y-up).
        public static GameObject Cyl(Transform parent, Vector3 pos, float radius, float length, Color c, Quaternion? rot = null)
        { return Prim(PrimitiveType.Cylinder, parent, pos, new Vector3(radius * 2, length / 2, radius * 2), c, false, rot); }

        public static TextMesh Text(Transform parent, Vector3 pos, Quaternion rot,
            string text, float height, Color c)
        {
            try
            {
                // The LegacyRuntime font is tried first and Arial second, even when the first
                // throws; exceptions are swallowed. If neither loads, Text returns null and
                // callers must allow for that.
                try { if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
                if (font == null) font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }
            catch { }
            if (font == null) return null;
            var go = new GameObject("Text");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            var tm = go.AddComponent<TextMesh>();
            tm.font = font;
            tm.text = text;
            tm.fontSize = 64;
            // The font size is fixed at 64 and the character size scales with height, so a height
            // of 1 gives 0.15625.
            tm.characterSize = height / 6.4f;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.color = c;
            // The font material is what draws the glyph texture, so the renderer needs it.
            go.GetComponent<MeshRenderer>().sharedMaterial = font.material;
            return tm;
        }

        public static Light Lamp(Transform parent, Vector3 pos, float range, float intensity, Color c)
        {
            var go = new GameObject("Lamp");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = range;
            l.intensity = intensity;
            l.color = c;
            // Shadows are turned off on every lamp.
            l.shadows = LightShadows.None;
            return l;
        }
    }
}
