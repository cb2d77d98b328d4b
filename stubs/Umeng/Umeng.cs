// Stand-in for the Umeng analytics SDK (Umeng.UMCommon.Init, Umeng.Analytics.Start): records that it started, for tests, and logs it.
using UnityEngine;

namespace Umeng
{
    public static class UMCommon
    {
        public enum DeviceType
        {
            Phone,
            Box
        }

        /// <summary>Stand-in-only readable state: set by Init.</summary>
        public static bool Initialized { get; private set; }
        public static string AppKey { get; private set; }
        public static string Channel { get; private set; }

        public static void Init(string appKey, string channel, DeviceType deviceType, string pushSecret)
        {
            Initialized = true;
            AppKey = appKey;
            Channel = channel;
            Debug.Log("[Umeng] init " + appKey + " channel " + channel + " " + deviceType);
        }

        /// <summary>Test-only: back to not initialised.</summary>
        public static void Reset()
        {
            Initialized = false;
            AppKey = null;
            Channel = null;
            Analytics.Started = false;
        }
    }

    public static class Analytics
    {
        /// <summary>Stand-in-only readable state: set by Start.</summary>
        public static bool Started { get; internal set; }

        public static void Start()
        {
            Started = true;
            Debug.Log("[Umeng] start");
        }
    }
}
