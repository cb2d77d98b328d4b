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
        // Utils' clock counts on from the player's start, which a reset player starts again.
        typeof(Utils).GetField("firstTimestamp", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0L);
    }

    public virtual void Dispose()
    {
        EngineLoop.Reset();
    }
}
