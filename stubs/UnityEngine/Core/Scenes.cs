// Stand-in for the Unity engine (UnityEngine.SceneManagement, AsyncOperation): scenes hold what the host registered.
using System;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal sealed class SceneData
    {
        static int s_NextHandle;
        public readonly int handle = ++s_NextHandle;
        public readonly string name;
        public readonly int buildIndex;
        public bool isLoaded = true;
        public SceneData(string name, int buildIndex) { this.name = name; this.buildIndex = buildIndex; }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal float m_Progress;
        internal bool m_Done;
        internal int m_Step;
        internal bool m_Unload;
        internal string m_SceneName;
        internal LoadSceneMode m_Mode;
        internal SceneData m_Scene;
        Action<AsyncOperation> m_Completed;

        public bool isDone { get { return m_Done; } }
        public float progress { get { return m_Progress; } }
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add { if (m_Done) value(this); else m_Completed += value; }
            remove { m_Completed -= value; }
        }

        internal void Finish()
        {
            m_Progress = 1f;
            m_Done = true;
            try { m_Completed?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        readonly SceneData m_Data;
        internal Scene(SceneData data) { m_Data = data; }

        public int handle { get { return m_Data?.handle ?? 0; } }
        public string name { get { return m_Data?.name; } }
        public int buildIndex { get { return m_Data?.buildIndex ?? -1; } }
        public bool isLoaded { get { return m_Data != null && m_Data.isLoaded; } }
        /// <summary>
        /// The path is always built from the scene name under Assets/Scenes in this stub, whereas
        /// Unity gives the asset path the scene actually has in the project.
        /// </summary>
        public string path { get { return m_Data == null ? string.Empty : "Assets/Scenes/" + m_Data.name + ".unity"; } }
        public int rootCount { get { return GetRootGameObjects().Length; } }
        public bool IsValid() { return m_Data != null; }
        public GameObject[] GetRootGameObjects() { return m_Data == null ? new GameObject[0] : EngineLoop.Roots(m_Data).ToArray(); }

        public static bool operator ==(Scene a, Scene b) { return a.m_Data == b.m_Data; }
        public static bool operator !=(Scene a, Scene b) { return a.m_Data != b.m_Data; }
        public override bool Equals(object other) { return other is Scene s && s == this; }
        public override int GetHashCode() { return handle; }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCount { get { return EngineLoop.s_Loaded.Count; } }
        public static int sceneCountInBuildSettings { get { return EngineLoop.s_Registered.Count; } }
        public static Scene GetActiveScene() { return new Scene(EngineLoop.ActiveScene); }
        public static bool SetActiveScene(Scene scene)
        {
            SceneData sd = EngineLoop.s_Loaded.FirstOrDefault(s => s.handle == scene.handle);
            if (sd == null) return false;
            EngineLoop.SetActive(sd);
            return true;
        }
        public static Scene GetSceneAt(int index) { return new Scene(EngineLoop.s_Loaded[index]); }
        public static Scene GetSceneByName(string name) { return new Scene(EngineLoop.s_Loaded.FirstOrDefault(s => s.name == name)); }
        public static Scene GetSceneByBuildIndex(int buildIndex) { return new Scene(EngineLoop.s_Loaded.FirstOrDefault(s => s.buildIndex == buildIndex)); }

        /// <summary>As in Unity, the load happens at the start of the next frame.</summary>
        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
        public static void LoadScene(string sceneName, LoadSceneMode mode) { LoadSceneAsync(sceneName, mode); }
        public static void LoadScene(int sceneBuildIndex) { LoadScene(SceneName(sceneBuildIndex), LoadSceneMode.Single); }
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) { LoadScene(SceneName(sceneBuildIndex), mode); }
        public static AsyncOperation LoadSceneAsync(string sceneName) { return LoadSceneAsync(sceneName, LoadSceneMode.Single); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation { m_SceneName = sceneName, m_Mode = mode, m_Step = EngineLoop.s_Step };
            EngineLoop.s_SceneOps.Add(op);
            return op;
        }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) { return LoadSceneAsync(SceneName(sceneBuildIndex), mode); }
        public static AsyncOperation UnloadSceneAsync(string sceneName) { return UnloadSceneAsync(GetSceneByName(sceneName)); }
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData sd = EngineLoop.s_Loaded.FirstOrDefault(s => s.handle == scene.handle);
            if (sd == null) return null;
            var op = new AsyncOperation { m_Unload = true, m_Scene = sd, m_SceneName = sd.name, m_Step = EngineLoop.s_Step };
            EngineLoop.s_SceneOps.Add(op);
            return op;
        }

        static string SceneName(int buildIndex)
        {
            foreach (var pair in EngineLoop.s_Registered) if (pair.Value.Key == buildIndex) return pair.Key;
            // Here a build index that no registered scene uses becomes the name "scene" followed
            // by the number. Unity instead reports that the scene is not in the build settings.
            return "scene" + buildIndex;
        }

        internal static void RaiseSceneLoaded(Scene s, LoadSceneMode mode) { Raise(() => sceneLoaded?.Invoke(s, mode)); }
        internal static void RaiseSceneUnloaded(Scene s) { Raise(() => sceneUnloaded?.Invoke(s)); }
        internal static void RaiseActiveSceneChanged(Scene a, Scene b) { Raise(() => activeSceneChanged?.Invoke(a, b)); }
        static void Raise(Action a)
        {
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
