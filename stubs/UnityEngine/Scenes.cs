/*
 * Stand-in for Unity's scene manager, written for the add-ons here: scenes are names that hold
 * the root objects moved into them; DontDestroyOnLoad puts an object in a scene of its own.
 */
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal readonly int handle;
        internal Scene(int h) { handle = h; }
        public string name { get { return SceneManager.names.TryGetValue(handle, out var n) ? n : ""; } }
        public bool isLoaded { get { return SceneManager.loaded.Contains(handle); } }
        /// <summary>
        /// Gives the root objects of any handle, loaded or not, and an empty array for a handle no
        /// object carries; Unity instead throws an ArgumentException when GetRootGameObjects is
        /// called on a scene that is not loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects()
        {
            var l = new List<GameObject>();
            foreach (var g in Engine.objects)
                if (!g.destroyed && g.transform.parent == null && g.sceneHandle == handle) l.Add(g);
            return l.ToArray();
        }
    }

    public static class SceneManager
    {
        internal static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        internal static readonly List<int> loaded = new List<int>();
        internal const int DontDestroyHandle = -1;
        internal static int ActiveHandle = 1;
        private static int next = 1;

        static SceneManager() { Reset(); }

        internal static void Reset()
        {
            names.Clear(); loaded.Clear();
            names[DontDestroyHandle] = "DontDestroyOnLoad";
            next = 1;
            ActiveHandle = CreateScene("World").handle;
        }

        public static int sceneCount { get { return loaded.Count; } }
        public static Scene GetSceneAt(int i) { return new Scene(loaded[i]); }
        public static Scene CreateScene(string name)
        {
            int h = next++;
            names[h] = name;
            loaded.Add(h);
            return new Scene(h);
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            // A child object is silently left where it is in this stub; Unity moves only root
            // objects and raises an error when given any other.
            if (go.transform.parent == null) go.sceneHandle = scene.handle;
        }
    }
}
