// Stand-in for UnityEngine.SceneManagement: scenes as named groups of root objects, built in code (no scene files).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public int handle => m_Handle;
        public string name => SceneManager.NameOf(this);
        /// <summary>
        /// The path is built from the name, unlike Unity, which gives the scene's asset path.
        /// </summary>
        public string path => name.Length == 0 ? "" : $"Assets/Scenes/{name}.unity";
        /// <summary>
        /// This is derived from the handle, so a scene loaded a second time gets a new build index,
        /// unlike Unity, which reports its place in the build settings.
        /// </summary>
        public int buildIndex => m_Handle > 0 && m_Handle < 1000 ? m_Handle - 1 : -1;
        public bool isLoaded => SceneManager.IsLoaded(this);
        public bool isDirty => false;
        public int rootCount => GetRootGameObjects().Length;
        public bool IsValid() => m_Handle != 0;
        public GameObject[] GetRootGameObjects() => SceneManager.RootsOf(this).ToArray();
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(SceneManager.RootsOf(this)); }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object o) => o is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        private static readonly Dictionary<int, string> s_Names = new Dictionary<int, string> { { 1, "Main" }, { 1000, "DontDestroyOnLoad" } };
        private static readonly List<int> s_Loaded = new List<int> { 1 };
        private static int s_NextHandle = 2;
        private static Scene s_Active = new Scene(1);
        internal static readonly Scene DontDestroyOnLoadScene = new Scene(1000);

        /// <summary>Builders of the scenes by name: LoadScene(name) runs the builder to create the scene's root objects.</summary>
        public static readonly Dictionary<string, Action> SceneBuilders = new Dictionary<string, Action>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCount => s_Loaded.Count;
        public static int sceneCountInBuildSettings => SceneBuilders.Count + 1;
        public static Scene GetActiveScene() => s_Active;
        public static Scene GetSceneAt(int index) => new Scene(s_Loaded[index]);
        public static Scene GetSceneByName(string name) { foreach (var h in s_Loaded) if (s_Names[h] == name) return new Scene(h); return default; }
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            var old = s_Active;
            s_Active = scene;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }

        internal static string NameOf(Scene s) => s_Names.TryGetValue(s.m_Handle, out var n) ? n : "";
        internal static bool IsLoaded(Scene s) => s.m_Handle == 1000 || s_Loaded.Contains(s.m_Handle);
        internal static List<GameObject> RootsOf(Scene s) =>
            GameObject.AllSceneObjects().Where(g => g.transform.parent == null && g.scene == s).ToList();

        /// <summary>Names the first scene (the one the start builds).</summary>
        public static void SetMainSceneName(string name) => s_Names[1] = name;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex == 0 ? s_Names[1] : sceneBuildIndex.ToString(), LoadSceneMode.Single);
        /// <summary>
        /// Loading finishes inside the call, including destroying the old roots and running the
        /// builder, unlike Unity, where LoadScene takes effect on the next frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var h in s_Loaded.ToList())
                {
                    var old = new Scene(h);
                    foreach (var root in RootsOf(old)) root.DestroyNow();
                    s_Loaded.Remove(h);
                    sceneUnloaded?.Invoke(old);
                }
            var scene = new Scene(s_NextHandle++);
            s_Names[scene.m_Handle] = sceneName;
            s_Loaded.Add(scene.m_Handle);
            var previous = s_Active;
            if (mode == LoadSceneMode.Single || !IsLoaded(previous)) s_Active = scene;
            Time.LevelLoadTime = Time.time;
            if (SceneBuilders.TryGetValue(sceneName, out var build)) SceneLoader.Build(scene, build);
            else Debug.LogWarning($"Scene '{sceneName}' has no builder in the stand-in; it loads empty.");
            if (s_Active != previous) activeSceneChanged?.Invoke(previous, s_Active);
            sceneLoaded?.Invoke(scene, mode);
        }
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            // The whole load runs on the first poll, so the operation never reports partial
            // progress.
            PlayerLoopRunner.AddPoller(() => { LoadScene(sceneName, mode); op.SetDone(); return false; });
            return op;
        }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex == 0 ? s_Names[1] : sceneBuildIndex.ToString());
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            if (s_Loaded.Contains(scene.m_Handle))
            {
                foreach (var root in RootsOf(scene)) root.DestroyNow();
                s_Loaded.Remove(scene.m_Handle);
                sceneUnloaded?.Invoke(scene);
            }
            op.SetDone();
            return op;
        }
        internal static void RaiseLoaded(Scene s, LoadSceneMode mode) => sceneLoaded?.Invoke(s, mode);
    }
}
