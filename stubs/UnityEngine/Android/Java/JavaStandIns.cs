// Stand-in for the Java classes the game calls on Android (com.unity3d.player.*, com.cmplay.kinfoc.report.*, com.dradatia.cloudconfig.util.UtilsHelper), found by Java class name.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine.Android.Java;

namespace UnityEngine
{
    /// <summary>Stand-in only: the Java classes known to AndroidJavaObject, and what the analytics reporter received.</summary>
    public static class JavaStandIns
    {
        /// <summary>Each row reportNeituiSdkApp received, in order (lock the list to read it while reports may come in).</summary>
        public static readonly List<(string table, string content)> InfocRows = new List<(string table, string content)>();
        /// <summary>Whether the reporter's session runs: onResume starts it, onPause and onGameExit end it.</summary>
        public static bool InfocSessionActive { get; internal set; }

        internal static readonly Dictionary<string, Type> Classes = new Dictionary<string, Type>
        {
            ["com.unity3d.player.UnityPlayer"] = typeof(UnityPlayer),
            ["com.unity3d.player.UnityPlayerActivity"] = typeof(UnityPlayerActivity),
            ["com.cmplay.kinfoc.report.UnityInfocUtil"] = typeof(UnityInfocUtil),
            ["com.cmplay.kinfoc.report.NetUtil"] = typeof(NetUtil),
            ["com.cmplay.kinfoc.report.KInfocCommon"] = typeof(KInfocCommon),
            ["com.dradatia.cloudconfig.util.UtilsHelper"] = typeof(UtilsHelper),
        };
    }
}

namespace UnityEngine.Android.Java
{
    sealed class UnityPlayerActivity { }

    static class UnityPlayer
    {
        public static readonly AndroidJavaObject currentActivity = new AndroidJavaObject("com.unity3d.player.UnityPlayerActivity");
    }

    static class UnityInfocUtil
    {
        public static void onResume() { JavaStandIns.InfocSessionActive = true; }
        public static void onPause() { JavaStandIns.InfocSessionActive = false; }
        public static void onGameExit() { JavaStandIns.InfocSessionActive = false; }

        public static void reportNeituiSdkApp(AndroidJavaObject context, string table, string content, bool force)
        {
            lock (JavaStandIns.InfocRows) JavaStandIns.InfocRows.Add((table, content));
        }
    }

    static class NetUtil
    {
        // The reporter's codes: WIFI 3, NONE 4, mobile data reported as 4G (5).
        public static int getNetworkState(AndroidJavaObject context)
        {
            switch (Application.internetReachability)
            {
                case NetworkReachability.NotReachable: return 4;
                case NetworkReachability.ReachableViaCarrierDataNetwork: return 5;
                default: return 3;
            }
        }
    }

    static class KInfocCommon
    {
        // 16 lower-case hex digits, stable for this machine and user, like an Android ID.
        public static string getAndroidId(AndroidJavaObject context)
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
            return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
        }
    }

    static class UtilsHelper
    {
        public static long getTotalMemory() { return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes; }
    }
}
