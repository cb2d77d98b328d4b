// Stand-in for the Unity engine (Application, Time, Debug, Screen, SystemInfo, Input): simulated time, Android player.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }
    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }
    public enum SystemLanguage { Chinese = 6, English = 10, French = 14, German = 15, Japanese = 22, Korean = 23, Portuguese = 28, Russian = 30, Spanish = 34, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }
    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }
    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Mouse0 = 323, Mouse1 = 324 }

    public sealed class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        /// <summary>
        /// Fixed in this stub: always an Android player, outside the editor and playing, where
        /// Unity reports the platform it actually runs on.
        /// </summary>
        public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }
        public static bool isEditor { get { return false; } }
        public static bool isMobilePlatform { get { return true; } }
        public static bool isPlaying { get { return true; } }
        /// <summary>
        /// Unity takes the version from the player settings; this stub reads UNITY_APP_VERSION and
        /// falls back to 1.0.0.
        /// </summary>
        public static string version { get { return Environment.GetEnvironmentVariable("UNITY_APP_VERSION") ?? "1.0.0"; } }
        public static string identifier { get { return "com.vallanex.game"; } }
        public static string bundleIdentifier { get { return identifier; } }
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        /// <summary>Stand-in: settable so a test can go offline.</summary>
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        public static string persistentDataPath
        {
            get
            {
                string p = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                // Unlike Unity's per-app folder, the path comes from UNITY_PERSISTENT_DATA_PATH or
                // a temp folder, and it is created on each read.
                if (string.IsNullOrEmpty(p)) p = Path.Combine(Path.GetTempPath(), "unity-standin", "persistent");
                Directory.CreateDirectory(p);
                return p;
            }
        }
        public static string temporaryCachePath
        {
            get { string p = Path.Combine(Path.GetTempPath(), "unity-standin", "cache"); Directory.CreateDirectory(p); return p; }
        }
        public static string dataPath { get { return AppContext.BaseDirectory.TrimEnd('/', '\\'); } }
        public static string streamingAssetsPath { get { return Path.Combine(dataPath, "StreamingAssets"); } }

        public static void Quit() { EngineLoop.Quit(); }
        /// <summary>
        /// Only stores the URL; nothing is opened as in Unity.
        /// </summary>
        public static void OpenURL(string url) { EngineLoop.LastOpenedUrl = url; }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    public static class Time
    {
        internal static double s_Time, s_Unscaled, s_Real, s_FixedTime, s_LevelLoadTime;
        internal static float s_Delta, s_UnscaledDelta;
        internal static int s_FrameCount;
        internal static bool s_InFixedStep;

        public static float time { get { return (float)(s_InFixedStep ? s_FixedTime : s_Time); } }
        public static float deltaTime { get { return s_InFixedStep ? fixedDeltaTime : s_Delta; } }
        /// <summary>
        /// No smoothing in this stub, unlike Unity: it equals deltaTime.
        /// </summary>
        public static float smoothDeltaTime { get { return deltaTime; } }
        public static float unscaledTime { get { return (float)s_Unscaled; } }
        public static float unscaledDeltaTime { get { return s_UnscaledDelta; } }
        public static float realtimeSinceStartup { get { return (float)s_Real; } }
        public static float timeSinceLevelLoad { get { return (float)(s_Time - s_LevelLoadTime); } }
        public static float fixedTime { get { return (float)s_FixedTime; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get { return s_FrameCount; } }

        /// <summary>
        /// Unlike Unity, the step is not capped at maximumDeltaTime, and realtimeSinceStartup
        /// advances by the simulated step rather than the wall clock.
        /// </summary>
        internal static void BeginFrame(float dt)
        {
            s_UnscaledDelta = dt;
            s_Unscaled += dt;
            s_Real += dt;
            s_Delta = dt * timeScale;
            s_Time += s_Delta;
        }

        internal static void Reset()
        {
            s_Time = s_Unscaled = s_Real = s_FixedTime = s_LevelLoadTime = 0;
            s_Delta = s_UnscaledDelta = 0f;
            s_FrameCount = 0;
            s_InFixedStep = false;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
        }
    }

    public static class Debug
    {
        static readonly object s_Lock = new object();
        public static bool isDebugBuild { get { return true; } }

        static void Write(LogType type, string tag, object message, string stack = "")
        {
            string text = message == null ? "Null" : message.ToString();
            string line = "[" + tag + "] " + text;
            lock (s_Lock)
            {
                Console.WriteLine(line);
                try { EngineLoop.Log(line); Application.RaiseLog(text, stack, type); }
                catch (Exception e) { Console.WriteLine("[Error] log handler failed: " + e.Message); }
            }
        }

        public static void Log(object message) { Write(LogType.Log, "Log", message); }
        /// <summary>
        /// The context object is ignored in these overloads; Unity uses it to select that object
        /// from the console.
        /// </summary>
        public static void Log(object message, Object context) { Write(LogType.Log, "Log", message); }
        public static void LogWarning(object message) { Write(LogType.Warning, "Warning", message); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, "Warning", message); }
        public static void LogError(object message) { Write(LogType.Error, "Error", message); }
        public static void LogError(object message, Object context) { Write(LogType.Error, "Error", message); }
        public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
        public static void LogFormat(Object context, string format, params object[] args) { Log(string.Format(format, args)); }
        public static void LogWarningFormat(string format, params object[] args) { LogWarning(string.Format(format, args)); }
        public static void LogErrorFormat(string format, params object[] args) { LogError(string.Format(format, args)); }
        public static void LogErrorFormat(Object context, string format, params object[] args) { LogError(string.Format(format, args)); }
        public static void LogException(Exception exception) { LogException(exception, null); }
        public static void LogException(Exception exception, Object context)
        {
            Write(LogType.Exception, "Exception", exception.GetType().FullName + ": " + exception.Message + Environment.NewLine + exception.StackTrace, exception.StackTrace ?? "");
        }
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assert", "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, "Assert", message); }
        /// <summary>
        /// Empty in this stub; Unity draws these lines in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default(Color), float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default(Color), float duration = 0f, bool depthTest = true) { }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        /// <summary>
        /// Fixed at 320, and safeArea is the whole screen, where Unity reports the device's values.
        /// </summary>
        public static float dpi { get { return 320f; } }
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool fullScreen { get; set; } = true;
        public static Rect safeArea { get { return new Rect(0f, 0f, width, height); } }
        /// <summary>
        /// Only stores the values; Unity also changes the actual display resolution.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    public static class SystemInfo
    {
        public static string operatingSystem { get { return "Android OS (stand-in)"; } }
        public static string deviceModel { get { return "StandIn Phone"; } }
        public static string deviceName { get { return "standin"; } }
        public static int systemMemorySize { get { return 4096; } }
        public static string graphicsDeviceName { get { return "StandIn GPU"; } }
        public static string processorType { get { return "ARM64 (stand-in)"; } }
        public static int processorCount { get { return Environment.ProcessorCount; } }
        /// <summary>Stable per Application.persistentDataPath.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                byte[] hash = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(Application.persistentDataPath));
                return Convert.ToHexString(hash).ToLowerInvariant();
            }
        }
    }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
    }

    /// <summary>Input with stand-in setters (SetKey, SetMouseButton, SetTouches, SetAxis, SetButton, mousePosition, acceleration) so tests can simulate it.</summary>
    public static class Input
    {
        static readonly Dictionary<KeyCode, int[]> s_Keys = new Dictionary<KeyCode, int[]>();      // held(0/1), down frame, up frame
        static readonly Dictionary<string, int[]> s_Buttons = new Dictionary<string, int[]>();
        static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();
        static Touch[] s_Touches = new Touch[0];

        public static Vector3 mousePosition { get; set; }
        public static Vector3 acceleration { get; set; }
        public static bool multiTouchEnabled { get; set; } = true;
        public static Touch[] touches { get { return (Touch[])s_Touches.Clone(); } }
        public static int touchCount { get { return s_Touches.Length; } }
        public static Touch GetTouch(int index) { return s_Touches[index]; }
        public static void SetTouches(params Touch[] touches) { s_Touches = touches ?? new Touch[0]; }

        static void Set<K>(Dictionary<K, int[]> d, K key, bool down)
        {
            if (!d.TryGetValue(key, out int[] s)) d[key] = s = new[] { 0, -1, -1 };
            if ((s[0] == 1) == down) return;
            s[0] = down ? 1 : 0;
            // Press and release come only from these setters; Down and Up queries hold just for
            // the frameCount current when the state changed, and repeating a state keeps the old
            // stamp.
            s[down ? 1 : 2] = Time.frameCount;
        }
        static bool Held<K>(Dictionary<K, int[]> d, K key) { return d.TryGetValue(key, out int[] s) && s[0] == 1; }
        static bool At<K>(Dictionary<K, int[]> d, K key, int i) { return d.TryGetValue(key, out int[] s) && s[i] == Time.frameCount; }

        public static void SetKey(KeyCode key, bool down) { Set(s_Keys, key, down); }
        public static bool GetKey(KeyCode key) { return Held(s_Keys, key); }
        public static bool GetKeyDown(KeyCode key) { return At(s_Keys, key, 1); }
        public static bool GetKeyUp(KeyCode key) { return At(s_Keys, key, 2); }
        public static void SetMouseButton(int button, bool down) { Set(s_Keys, KeyCode.Mouse0 + button, down); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }
        public static void SetButton(string name, bool down) { Set(s_Buttons, name, down); }
        public static bool GetButton(string name) { return Held(s_Buttons, name); }
        public static bool GetButtonDown(string name) { return At(s_Buttons, name, 1); }
        public static bool GetButtonUp(string name) { return At(s_Buttons, name, 2); }
        public static void SetAxis(string name, float value) { s_Axes[name] = value; }
        public static float GetAxis(string name) { return s_Axes.TryGetValue(name, out float v) ? v : 0f; }
        /// <summary>
        /// Both return the value last set, with no smoothing or input-manager axes as in Unity.
        /// </summary>
        public static float GetAxisRaw(string name) { return GetAxis(name); }

        internal static void Reset()
        {
            s_Keys.Clear(); s_Buttons.Clear(); s_Axes.Clear();
            s_Touches = new Touch[0];
            mousePosition = acceleration = Vector3.zero;
        }
    }
}
