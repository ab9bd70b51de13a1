// Plain stand-in for the Unity engine: scenes registered by the host and built in code,
// loaded at the end of the frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        internal int handle;
        internal static readonly Dictionary<int, (string name, bool loaded)> info = new Dictionary<int, (string, bool)>();

        public string name => info.TryGetValue(handle, out var i) ? i.name : null;
        /// <summary>
        /// The path is built from the name under a fixed folder here, unlike Unity, which gives the
        /// scene asset's real path.
        /// </summary>
        public string path => name == null ? null : "Assets/Scenes/" + name + ".unity";
        public bool isLoaded => info.TryGetValue(handle, out var i) && i.loaded;
        public bool IsValid() => handle != 0;

        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return Engine.objects.Where(g => !g.destroyed && !g.IsAsset && g.transform.parent == null && g.scene.handle == h).ToArray();
        }

        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        internal static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static Scene active;
        static string pending;
        static int nextHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        /// <summary>
        /// The mode is ignored: an Additive load still replaces the scene and sceneLoaded reports
        /// Single, unlike Unity.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (sceneName == null || !builders.ContainsKey(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            pending = sceneName;
        }

        internal static void Reset()
        {
            builders.Clear();
            Scene.info.Clear();
            active = default;
            pending = null;
            sceneLoaded = null;
        }

        internal static void LoadPending()
        {
            if (pending == null) return;
            string name = pending;
            pending = null;
            Load(name);
        }

        /// <summary>Replaces the scene: every root that is not kept is destroyed, the builder runs,
        /// then Awake and OnEnable, then sceneLoaded.</summary>
        internal static void Load(string sceneName)
        {
            foreach (GameObject go in Engine.objects.ToArray())
            {
                if (go.destroyed || go.transform.parent != null || go.IsAsset || go.dontDestroyOnLoad) continue;
                if ((go.hideFlags & HideFlags.DontSave) == HideFlags.DontSave) continue;
                go.DestroyNow();
            }
            if (active.IsValid()) Scene.info[active.handle] = (active.name, false);
            Scene scene = new Scene { handle = ++nextHandle };
            Scene.info[scene.handle] = (sceneName, false);
            active = scene;
            Engine.BuildingScene = scene;
            try { builders[sceneName](); }
            finally { Engine.BuildingScene = null; }
            Scene.info[scene.handle] = (sceneName, true);
            foreach (GameObject go in scene.GetRootGameObjects()) Engine.Refresh(go);
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        }
    }
}
