using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts from an empty player: no objects, no scenes, time at 0, and a PlayerPrefs folder
/// of the test class's own. The game's per-process statics are set back as a new process has them.
/// </summary>
public abstract class EngineTest : IDisposable
{
    protected EngineTest()
    {
        string folder = Path.Combine(Path.GetTempPath(), "game-tests", Environment.ProcessId.ToString(), GetType().Name);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", folder);
        EngineLoop.Reset();
        typeof(SingletonInstanceController).GetField("init", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        SplashMenuController.initFade = false;
        // No saved player, cloud values, economy cache or login.
        PlayerPrefs.DeleteAll();
        foreach (string name in new[] { "_instance", "_sharedInstance" })
            typeof(CloudPlayerPrefs).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        foreach (Type single in new[] { typeof(Singleton<NetCheckCommand>), typeof(Singleton<NetCacheDataManager>) })
            single.GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        typeof(EconomyHelper).GetField("CachedResponse", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Backend.HasLoggedIn = false;
        // No network handler or bridge, the first player and no room.
        var handler = typeof(NetHandler).GetField("_Instance", BindingFlags.NonPublic | BindingFlags.Static);
        (handler.GetValue(null) as NetHandler)?.onAppQuit();
        handler.SetValue(null, null);
        MyPlayer.Me = new MyPlayer(MyPlayer.Type.PLAYER) { ID = 1 };
        GameRoom.CurrentRoom = null;
        MultiplayerHelper.JoinRoomType = 0;
        // Utils' clock counts on from the player's start, which a reset player starts again.
        typeof(Utils).GetField("firstTimestamp", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0L);
    }

    /// <summary>A scene's LevelManager whose career cup holds one track, shown first.</summary>
    internal static void CareerCupOfOneTrack()
    {
        var levels = new GameObject("Levels");
        levels.SetActive(false);
        var cup = ScriptableObject.CreateInstance<CupDef>();
        cup.tracks.Add(ScriptableObject.CreateInstance<TrackDef>());
        cup.showPosition.Add(0);
        levels.AddComponent<LevelManager>().careerCup = cup;
        levels.SetActive(true);
    }

    public virtual void Dispose()
    {
        EngineLoop.Reset();
    }
}
