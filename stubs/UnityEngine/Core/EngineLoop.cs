// Stand-in for the Unity engine: the player loop host (stand-in only; the example and the tests drive it).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        /// <summary>Simulated time per frame.</summary>
        public static float FrameDeltaTime { get; set; } = 1f / 60f;
        /// <summary>When true, Step also sleeps so frames are paced in real time.</summary>
        public static bool RealTime { get; set; }
        /// <summary>Raised at each fixed step after FixedUpdate (physics subscribes).</summary>
        public static event Action OnPhysicsStep;
        /// <summary>Every line Debug writes, as printed.</summary>
        public static event Action<string> OnLog;
        /// <summary>The last URL given to Application.OpenURL.</summary>
        public static string LastOpenedUrl { get; internal set; }
        /// <summary>True once Quit (or Application.Quit) was called.</summary>
        public static bool QuitRequested { get; private set; }

        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Behaviour> s_PendingStart = new List<Behaviour>();
        static readonly List<KeyValuePair<Object, double>> s_PendingDestroy = new List<KeyValuePair<Object, double>>();
        internal static int s_Step;
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static double s_NextFrameAt;

        internal static readonly Dictionary<string, KeyValuePair<int, Action>> s_Registered = new Dictionary<string, KeyValuePair<int, Action>>();
        internal static readonly List<SceneData> s_Loaded = new List<SceneData>();
        internal static readonly List<AsyncOperation> s_SceneOps = new List<AsyncOperation>();
        static SceneData s_Active, s_Building, s_Ddol;

        // ---------------- frames ----------------
        public static void Step()
        {
            s_Step++;
            // Each frame advances simulated time by the fixed FrameDeltaTime, not by measured
            // wall-clock time as in Unity. With RealTime on, Step only sleeps to pace frames, and
            // if it falls more than 0.25 s behind it restarts the schedule from now instead of
            // catching up.
            float dt = FrameDeltaTime;
            if (RealTime)
            {
                double now = s_Clock.Elapsed.TotalSeconds;
                if (s_NextFrameAt < now - 0.25) s_NextFrameAt = now;
                if (s_NextFrameAt > now) Thread.Sleep(TimeSpan.FromSeconds(s_NextFrameAt - now));
                s_NextFrameAt += dt;
            }
            Time.BeginFrame(dt);
            ProcessSceneOps();
            while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-6)
            {
                Time.s_FixedTime += Time.fixedDeltaTime;
                Time.s_InFixedStep = true;
                RunStarts();
                CallAll("FixedUpdate");
                try { OnPhysicsStep?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
                Coroutines.Resume(Coroutines.Wait.FixedUpdate);
                Time.s_InFixedStep = false;
            }
            RunStarts();
            CallAll("Update");
            Coroutines.Resume(Coroutines.Wait.Frame);
            Coroutines.RunInvokes();
            CallAll("LateUpdate");
            Coroutines.Resume(Coroutines.Wait.EndOfFrame);
            ProcessDestroys();
            Time.s_FrameCount++;
        }

        public static void Run(int frames) { for (int i = 0; i < frames; i++) Step(); }
        public static void RunFor(float seconds)
        {
            double end = Time.s_Unscaled + seconds - 1e-6;
            while (Time.s_Unscaled < end) Step();
        }
        /// <summary>Steps until condition() is true or maxSeconds of simulated time passed; returns whether it became true.</summary>
        /// <summary>
        /// Steps until condition holds, for at most maxSeconds of simulated time; then, for work that
        /// runs outside the loop (a server's answer), it goes on in real time up to maxSeconds more.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, float maxSeconds)
        {
            if (condition()) return true;
            double end = Time.s_Unscaled + maxSeconds - 1e-6;
            Stopwatch real = null;
            while (Time.s_Unscaled < end || (real ??= Stopwatch.StartNew()).Elapsed.TotalSeconds < maxSeconds)
            {
                if (real != null) Thread.Sleep(TimeSpan.FromSeconds(FrameDeltaTime));
                Step();
                if (condition()) return true;
            }
            return false;
        }

        static void RunStarts()
        {
            while (s_PendingStart.Count > 0)
            {
                Behaviour[] list = s_PendingStart.ToArray();
                s_PendingStart.Clear();
                foreach (Behaviour b in list)
                {
                    b.m_StartQueued = false;
                    if (b.m_Destroyed || b.m_Started || !b.m_EnableCalled) continue;
                    b.m_Started = true;
                    Messages.Send(b, "Start", null, false);
                }
            }
        }

        static void CallAll(string message)
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (!mb.m_Destroyed && mb.m_EnableCalled && mb.m_Started) Messages.Send(mb, message, null, false);
        }

        static void Broadcast(string message, object arg)
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (!mb.m_Destroyed && mb.m_EnableCalled) Messages.Send(mb, message, arg, true);
        }

        // ---------------- lifecycle ----------------
        internal static bool IsLive(GameObject go)
        {
            if (s_Building != null || !go.activeInHierarchy) return false;
            for (Transform t = go.transform; t != null; t = t.m_Parent)
                if (t.m_GameObject.m_WakeSuspended) return false;
            return true;
        }

        internal static void Refresh(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray()) RefreshComponent(c);
            foreach (Transform child in go.transform.m_Children.ToArray()) Refresh(child.m_GameObject);
        }

        // Brings a component's Awake / OnEnable / OnDisable state in line with its GameObject's state.
        internal static void RefreshComponent(Component c)
        {
            if (c.m_Destroyed || !(c is Behaviour b)) return;
            GameObject go = c.m_GameObject;
            var mb = b as MonoBehaviour;
            bool live = IsLive(go);
            if (live && !b.m_Awoken)
            {
                b.m_Awoken = true;
                if (mb != null) { s_Behaviours.Add(mb); Messages.Send(mb, "Awake", null, false); }
                if (b.m_Destroyed) return;
                live = IsLive(go);
            }
            bool want = live && b.m_Enabled;
            if (want && !b.m_EnableCalled)
            {
                b.m_EnableCalled = true;
                if (mb != null && !b.m_Started && !b.m_StartQueued) { b.m_StartQueued = true; s_PendingStart.Add(b); }
                if (mb != null) Messages.Send(mb, "OnEnable", null, false);
            }
            else if (!want && b.m_EnableCalled)
            {
                b.m_EnableCalled = false;
                if (mb != null) Messages.Send(mb, "OnDisable", null, false);
            }
            if (mb != null && !go.activeInHierarchy) Coroutines.StopAll(mb);
        }

        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            s_PendingDestroy.Add(new KeyValuePair<Object, double>(obj, Time.s_Time + Math.Max(0f, t)));
        }

        static void ProcessDestroys()
        {
            while (true)
            {
                var due = s_PendingDestroy.Where(p => p.Value <= Time.s_Time + 1e-6).ToList();
                if (due.Count == 0) break;
                s_PendingDestroy.RemoveAll(p => p.Value <= Time.s_Time + 1e-6);
                foreach (var p in due) DestroyNow(p.Key);
            }
            s_GameObjects.RemoveAll(g => g.m_Destroyed);
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            if (obj is GameObject go) { DestroyGameObject(go); return; }
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            if (obj is Component c)
            {
                if (c is Behaviour b && b.m_EnableCalled)
                {
                    b.m_EnableCalled = false;
                    if (b is MonoBehaviour) Messages.Send(b, "OnDisable", null, false);
                }
                if (c is MonoBehaviour mb && mb.m_Awoken) Messages.Send(mb, "OnDestroy", null, false);
                KillComponent(c);
                c.m_GameObject.m_Components.Remove(c);
                return;
            }
            if (obj is ScriptableObject) { Messages.Send(obj, "OnDisable", null, false); Messages.Send(obj, "OnDestroy", null, false); }
            obj.m_Destroyed = true;
        }

        static void KillComponent(Component c)
        {
            c.m_Destroyed = true;
            if (c is MonoBehaviour mb) { Coroutines.StopAll(mb); Coroutines.CancelInvoke(mb, null); }
        }

        static void DestroyGameObject(GameObject go)
        {
            var tree = new List<GameObject>();
            void Collect(GameObject g) { tree.Add(g); foreach (Transform t in g.transform.m_Children) Collect(t.m_GameObject); }
            Collect(go);
            go.m_WakeSuspended = true;
            Refresh(go);
            foreach (GameObject g in tree)
                foreach (Component c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed) Messages.Send(mb, "OnDestroy", null, false);
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.m_Components) KillComponent(c);
                g.m_Destroyed = true;
            }
            go.transform.m_Parent?.m_Children.Remove(go.transform);
        }

        /// <summary>Delivers a message (OnTriggerEnter, OnCollisionEnter, ...) to every MonoBehaviour on an active GameObject; returns whether one had it.</summary>
        public static bool SendMessageToComponents(GameObject go, string method, object arg)
        {
            if (go == null || !go.activeInHierarchy) return false;
            bool received = false;
            foreach (Component c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_Destroyed) received |= Messages.Send(mb, method, arg, true);
            return received;
        }

        /// <summary>A prefab / asset GameObject: outside any scene, its components get no messages; Instantiate makes live copies.</summary>
        public static GameObject CreatePrefab(string name)
        {
            var go = new GameObject(typeof(Transform), name, false);
            go.m_IsAsset = true;
            go.m_Scene = null;
            return go;
        }

        /// <summary>
        /// Pause and focus messages come only from these calls, never from the host window as in
        /// Unity. Broadcast delivers them to MonoBehaviours that have had OnEnable, whether or not
        /// Start has run.
        /// </summary>
        public static void SendApplicationPause(bool paused) { Broadcast("OnApplicationPause", paused); }
        public static void SendApplicationFocus(bool focused) { Broadcast("OnApplicationFocus", focused); }
        /// <summary>
        /// Quit only sets QuitRequested and sends OnApplicationQuit. Nothing stops: Step keeps
        /// working afterwards, whereas Unity's Application.Quit ends the player.
        /// </summary>
        public static void Quit()
        {
            QuitRequested = true;
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (!mb.m_Destroyed) Messages.Send(mb, "OnApplicationQuit", null, false);
        }

        internal static void Log(string line)
        {
            Action<string> h = OnLog;
            h?.Invoke(line);
        }

        /// <summary>Destroys every object at once (DontDestroyOnLoad and prefabs too), forgets scenes, resets Time, Input, reachability, coroutines and invokes.</summary>
        public static void Reset()
        {
            s_SceneOps.Clear();
            s_Building = null;
            foreach (GameObject go in s_GameObjects.ToArray())
                if (!go.m_Destroyed && go.transform.m_Parent == null) DestroyGameObject(go);
            s_GameObjects.Clear();
            s_Behaviours.Clear();
            s_PendingStart.Clear();
            s_PendingDestroy.Clear();
            Coroutines.Clear();
            s_Registered.Clear();
            s_Loaded.Clear();
            s_Active = s_Ddol = null;
            Time.Reset();
            Input.Reset();
            // Reachability is reset to a fixed value here rather than reflecting the machine's
            // network, as Unity does.
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            LastOpenedUrl = null;
            QuitRequested = false;
            s_NextFrameAt = 0;
        }

        // ---------------- scenes ----------------
        /// <summary>What a scene holds: when it loads, build() runs and the GameObjects it creates belong to that scene.</summary>
        public static void RegisterScene(string name, Action build)
        {
            int index = s_Registered.TryGetValue(name, out var old) ? old.Key : s_Registered.Count;
            s_Registered[name] = new KeyValuePair<int, Action>(index, build);
        }

        internal static SceneData ActiveScene
        {
            get
            {
                if (s_Active == null) { s_Active = new SceneData("Untitled", -1); s_Loaded.Add(s_Active); }
                return s_Active;
            }
        }
        internal static SceneData TargetScene { get { return s_Building ?? ActiveScene; } }
        internal static SceneData DontDestroyScene { get { return s_Ddol ?? (s_Ddol = new SceneData("DontDestroyOnLoad", -1)); } }

        internal static void SetActive(SceneData sd)
        {
            SceneData prev = s_Active;
            s_Active = sd;
            if (prev != sd) SceneManager.RaiseActiveSceneChanged(new Scene(prev), new Scene(sd));
        }

        internal static IEnumerable<GameObject> Roots(SceneData sd)
        {
            return s_GameObjects.Where(g => !g.m_Destroyed && g.transform.m_Parent == null && g.m_Scene == sd);
        }

        static void ProcessSceneOps()
        {
            while (s_SceneOps.Count > 0)
            {
                AsyncOperation op = s_SceneOps[0];
                // A queued load or unload runs in one synchronous pass, once s_Step has passed the
                // operation's m_Step. Unity spreads loading over frames. An operation that holds
                // activation sits at progress 0.9 and blocks every operation queued behind it.
                if (op.m_Step >= s_Step) break;
                if (!op.allowSceneActivation) { op.m_Progress = 0.9f; break; }
                s_SceneOps.RemoveAt(0);
                if (op.m_Unload) UnloadNow(op.m_Scene, true);
                else LoadNow(op.m_SceneName, op.m_Mode);
                op.Finish();
            }
        }

        static void LoadNow(string name, LoadSceneMode mode)
        {
            int index = -1;
            Action build = null;
            if (s_Registered.TryGetValue(name, out var reg)) { index = reg.Key; build = reg.Value; }
            var sd = new SceneData(name, index);
            SceneData prev = s_Active;
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData old in s_Loaded.ToArray()) UnloadNow(old, false);
                s_Active = sd;
                Time.s_LevelLoadTime = Time.s_Time;
            }
            s_Loaded.Add(sd);
            if (s_Active == null) s_Active = sd;
            s_Building = sd;
            try { build?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { s_Building = null; }
            foreach (GameObject go in s_GameObjects.ToArray())
                if (!go.m_Destroyed && go.transform.m_Parent == null) Refresh(go);
            SceneManager.RaiseSceneLoaded(new Scene(sd), mode);
            if (prev != s_Active) SceneManager.RaiseActiveSceneChanged(new Scene(prev), new Scene(s_Active));
            if (mode == LoadSceneMode.Single) Broadcast("OnLevelWasLoaded", index);
        }

        static void UnloadNow(SceneData sd, bool raiseActiveChange)
        {
            if (sd == null || !sd.isLoaded) return;
            foreach (GameObject go in Roots(sd).ToArray()) DestroyGameObject(go);
            sd.isLoaded = false;
            s_Loaded.Remove(sd);
            if (s_Active == sd)
            {
                s_Active = s_Loaded.FirstOrDefault();
                if (raiseActiveChange && s_Active != null) SceneManager.RaiseActiveSceneChanged(new Scene(sd), new Scene(s_Active));
            }
            SceneManager.RaiseSceneUnloaded(new Scene(sd));
        }
    }
}
