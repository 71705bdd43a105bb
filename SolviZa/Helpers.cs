/*
 * Input and material helpers. Keys polls the Windows key state for its constant codes and keeps
 * per-key state for edge detection. Paint builds materials from the first supported shader in a
 * fallback list and caches them by color.
 */
using System.Runtime.InteropServices;
using UnityEngine;

namespace SolviZa
{
    // Reads keys straight from Windows while the game window has focus.
    internal static class Keys
    {
        public const int K6 = 0x36, K7 = 0x37;
        public const int SPACE = 0x20, SHIFT = 0x10, CTRL = 0x11;
        public const int K1 = 0x31, K2 = 0x32, K3 = 0x33, K4 = 0x34, K5 = 0x35;
        public const int W = 0x57, A = 0x41, S = 0x53, D = 0x44;
        public const int UP = 0x26, DOWN = 0x28, LEFT = 0x25, RIGHT = 0x27;

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// The high bit (0x8000) of GetAsyncKeyState means the key is down right now. The method
        /// always returns false while the window is unfocused.
        /// </summary>
        public static bool Down(int vk) { return Application.isFocused && (GetAsyncKeyState(vk) & 0x8000) != 0; }

        /// <summary>
        /// Returns true only on the first call after a key goes down, because the last state is
        /// stored per key between calls. A second call for the same key in one frame returns false,
        /// and Down does not update this stored state.
        /// </summary>
        public static bool Pressed(int vk)
        {
            bool now = Down(vk);
            bool before;
            was.TryGetValue(vk, out before);
            was[vk] = now;
            return now && !before;
        }
        private static readonly System.Collections.Generic.Dictionary<int, bool> was
            = new System.Collections.Generic.Dictionary<int, bool>();
    }

    internal static class Paint
    {
        private static Shader shader;
        private static Shader lineShader;

        private static Shader First(params string[] names)
        {
            foreach (var n in names)
            {
                var s = Shader.Find(n);
                // Skips shaders that exist but are unsupported, and returns null when none
                // qualifies.
                if (s != null && s.isSupported) return s;
            }
            return null;
        }

        public static Material Get(Color c)
        {
            // The shader is chosen on the first call and then reused for every color.
            if (shader == null) shader = First("Standard", "Legacy Shaders/Diffuse",
                                               "Unlit/Color", "Sprites/Default");
            Material m;
            // A new material is also made when the cached one has been destroyed, because Unity's
            // == then treats it as null.
            if (!cache.TryGetValue(c, out m) || m == null)
            {
                m = new Material(shader);
                m.color = c;
                // Only shaders that have _Glossiness get the 0.35 value.
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.35f);
                cache[c] = m;
            }
            return m;
        }

        public static Material Line()
        {
            if (lineShader == null) lineShader = First("Sprites/Default", "Unlit/Color", "Standard");
            // Unlike Get, each call creates a new, uncached material.
            var m = new Material(lineShader);
            m.color = Color.white;
            return m;
        }

        private static readonly System.Collections.Generic.Dictionary<Color, Material> cache
            = new System.Collections.Generic.Dictionary<Color, Material>();
    }
}
