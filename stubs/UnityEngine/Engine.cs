/*
 * Stand-in for Unity's player loop, written for the add-ons here. Engine is stand-in only: the
 * host calls Engine.Frame() to run one frame of 0.02 s (Start, FixedUpdate, Physics.Simulate,
 * Update, LateUpdate, OnGUI, then the destroys that are due) and Engine.Reset() before a new world.
 * Time, Application and Screen are the plain engine statics the add-ons read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<KeyValuePair<Object, float>> later = new List<KeyValuePair<Object, float>>();
        private static readonly List<Tuple<MonoBehaviour, string, float>> invokes = new List<Tuple<MonoBehaviour, string, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>The texts GUI.Label and GUI.Box drew in the last frame, in draw order.</summary>
        public static readonly List<string> ScreenText = new List<string>();
        /// <summary>The textures GUI.DrawTexture drew in the last frame: where, and in which GUI.color.</summary>
        public static readonly List<KeyValuePair<Rect, Color>> ScreenTextures = new List<KeyValuePair<Rect, Color>>();
        /// <summary>Where Debug lines and errors thrown by behaviours go.</summary>
        public static Action<string> Output = Console.WriteLine;

        public static void Reset()
        {
            foreach (var g in objects.ToArray()) if (!g.destroyed && g.transform.parent == null) DestroyNow(g);
            objects.Clear(); later.Clear(); invokes.Clear(); ScreenText.Clear(); ScreenTextures.Clear();
            SceneManagement.SceneManager.Reset();
            Time.time = 0f;
            GUI.color = Color.white;
        }

        public static void Frame()
        {
            // Each frame is exactly one step of Time.fixedDeltaTime, so deltaTime always equals it
            // and FixedUpdate runs once per frame; Unity measures deltaTime from real time and may
            // run FixedUpdate zero or several times in one frame.
            float dt = Time.fixedDeltaTime;
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            var all = Behaviours();
            foreach (var b in all) if (Live(b) && !b.started) { b.started = true; Call(b, "Start"); }
            foreach (var b in all) if (Live(b)) Call(b, "FixedUpdate");
            Physics.Simulate(dt);
            foreach (var b in all) if (Live(b)) Call(b, "Update");
            RunInvokes();
            foreach (var b in all) if (Live(b)) Call(b, "LateUpdate");
            ScreenText.Clear(); ScreenTextures.Clear();
            foreach (var b in all) if (Live(b)) Call(b, "OnGUI");
            GUI.color = Color.white;
            Time.time += dt;
            for (int i = 0; i < later.Count; i++)
                if (later[i].Value <= Time.time)
                {
                    var o = later[i].Key;
                    later.RemoveAt(i--);
                    if (o) DestroyNow(o);
                }
        }

        private static bool Live(MonoBehaviour b) { return !b.destroyed && b.enabled && b.awoken && b.gameObject.activeInHierarchy; }

        private static List<MonoBehaviour> Behaviours()
        {
            var l = new List<MonoBehaviour>();
            foreach (var g in objects.ToArray())
                if (!g.destroyed && g.activeInHierarchy)
                    foreach (var c in g.comps) if (c is MonoBehaviour mb) l.Add(mb);
            return l;
        }

        internal static List<Object> Find(Type t)
        {
            var l = new List<Object>();
            foreach (var g in objects)
            {
                // Like Unity's, it leaves out objects marked DontSave (the add-ons' hidden runners).
                if (g.destroyed || !g.activeInHierarchy || (g.hideFlags & HideFlags.DontSave) == HideFlags.DontSave) continue;
                if (t.IsInstanceOfType(g)) l.Add(g);
                foreach (var c in g.comps) if (!c.destroyed && t.IsInstanceOfType(c)) l.Add(c);
            }
            return l;
        }

        private static MethodInfo Method(Type t, string name, int args)
        {
            if (methods.TryGetValue((t, name), out var m)) return m;
            for (var k = t; k != null && m == null && k != typeof(MonoBehaviour); k = k.BaseType)
                foreach (var mi in k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == args) { m = mi; break; }
            return methods[(t, name)] = m;
        }

        internal static void Call(MonoBehaviour b, string name, object arg = null, bool withArg = false)
        {
            var m = Method(b.GetType(), name, withArg ? 1 : 0);
            if (m == null) return;
            try { m.Invoke(b, withArg ? new[] { arg } : null); }
            catch (TargetInvocationException e)
            {
                Output("[Error  :  Unity] " + b.GetType().Name + "." + name + ": " + e.InnerException);
            }
        }

        /// <summary>Calls the named one-argument method on every enabled behaviour of go that has it.</summary>
        internal static void Send(GameObject go, string method, object arg)
        {
            foreach (var c in go.comps.ToArray())
                if (c is MonoBehaviour mb && Live(mb)) Call(mb, method, arg, true);
        }

        internal static void Wake(MonoBehaviour mb)
        {
            if (mb.awoken) return;
            mb.awoken = true;
            Call(mb, "Awake");
            if (mb.enabled && !mb.destroyed) Call(mb, "OnEnable");
        }

        internal static void Activate(GameObject g)
        {
            foreach (var c in g.comps.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed)
                {
                    if (!mb.awoken) Wake(mb);
                    else if (mb.enabled) Call(mb, "OnEnable");
                }
            foreach (var ch in g.transform.children.ToArray()) if (ch.gameObject.activeSelf) Activate(ch.gameObject);
        }

        internal static void Deactivate(GameObject g)
        {
            foreach (var c in g.comps.ToArray())
                if (c is MonoBehaviour mb && mb.awoken && mb.enabled && !mb.destroyed) Call(mb, "OnDisable");
            foreach (var ch in g.transform.children.ToArray()) if (ch.gameObject.activeSelf) Deactivate(ch.gameObject);
        }

        internal static void Later(Object o, float t) { later.Add(new KeyValuePair<Object, float>(o, Time.time + t)); }

        internal static void Invoke(MonoBehaviour b, string method, float t)
        {
            invokes.Add(Tuple.Create(b, method, Time.time + t));
        }

        private static void RunInvokes()
        {
            for (int i = 0; i < invokes.Count; i++)
                if (invokes[i].Item3 <= Time.time)
                {
                    var v = invokes[i];
                    invokes.RemoveAt(i--);
                    if (v.Item1) Call(v.Item1, v.Item2);
                }
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (var ch in g.transform.children.ToArray()) DestroyNow(ch.gameObject);
                foreach (var c in g.comps.ToArray())
                    if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed)
                    {
                        if (mb.enabled && g.activeInHierarchy) Call(mb, "OnDisable");
                        Call(mb, "OnDestroy");
                    }
                foreach (var c in g.comps) c.destroyed = true;
                g.transform.parent?.children.Remove(g.transform);
                g.destroyed = true;
                objects.Remove(g);
            }
            else if (o is Transform t) DestroyNow(t.gameObject);
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb && mb.awoken)
                {
                    if (mb.enabled && mb.gameObject.activeInHierarchy) Call(mb, "OnDisable");
                    Call(mb, "OnDestroy");
                }
                c.destroyed = true;
                c.gameObject.comps.Remove(c);
            }
            else o.destroyed = true;
        }

        internal static Object Clone(Object original, Transform parent)
        {
            if (original is Component oc)
            {
                var g = (GameObject)Clone(oc.gameObject, parent);
                // When the clone holds several components of the original's type, this gives the
                // first of them; Unity's Instantiate of a component returns the copy of that very
                // component.
                return g.GetComponent(original.GetType());
            }
            if (!(original is GameObject og)) return original.Copy();
            var made = new List<MonoBehaviour>();
            var copy = CloneTree(og, parent, made);
            copy.name = og.name + "(Clone)";
            foreach (var mb in made) if (mb.gameObject.activeInHierarchy) Wake(mb);
            return copy;
        }

        private static GameObject CloneTree(GameObject og, Transform parent, List<MonoBehaviour> made)
        {
            var g = new GameObject(og.name) { layer = og.layer, tag = og.tag, hideFlags = og.hideFlags };
            g.SetActive(og.activeSelf);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = og.transform.localPosition;
            g.transform.localRotation = og.transform.localRotation;
            g.transform.localScale = og.transform.localScale;
            foreach (var c in og.comps)
            {
                if (c is Transform || c.destroyed) continue;
                var cc = (Component)c.Copy();
                cc.go = g;
                if (cc is MonoBehaviour mb) { mb.awoken = false; mb.started = false; made.Add(mb); }
                g.comps.Add(cc);
                cc.OnCloned(c);
            }
            foreach (var ch in og.transform.children) CloneTree(ch.gameObject, g.transform, made);
            return g;
        }
    }

    public static class Time
    {
        public static float time, deltaTime = 0.02f, unscaledDeltaTime = 0.02f;
        public static float fixedDeltaTime = 0.02f;
    }

    public static class Application
    {
        /// <summary>
        /// Always true in this stub; Unity reports whether the player window actually has focus.
        /// </summary>
        public static bool isFocused { get { return true; } }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 in this stub; Unity's Screen gives the current window size in
        /// pixels.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    // ClimbingCarPlugin names it in a using alias only.
    public static class Debug { }
}
