using System;
using System.Reflection;
using SimpleJson;
using UnityEngine;
using Xunit;

public class EconomyTests : ServerTest
{
    public EconomyTests()
    {
        PlayerPrefs.DeleteAll();
        foreach (string name in new[] { "_instance", "_sharedInstance" })
            typeof(CloudPlayerPrefs).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        typeof(EconomyHelper).GetField("CachedResponse", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    private static void Shared(string json)
    {
        PlayerPrefs.SetString("CloudPlayerPrefs_shared", json);
    }

    /// <summary>The host's part: the persistent objects, the player's save on the device, then the start's login.</summary>
    private void LogIn(string economy)
    {
        var root = new GameObject("Root");
        root.AddComponent<Backend>().ServerUrl = Server.Url;
        root.AddComponent<LocalDataManager>();
        root.AddComponent<ExperienceManager>();
        SystemSafety.SetValue("playerarchiving", "{\"status\":\"ok\",\"token\":\"t1\",\"player\":{\"id\":7,\"device\":\"d7\",\"economy\":" + economy + "}}");
        LocalDataManager.Instance.SetSyncedOffline(true);
        Singleton<NetCheckCommand>.Instance.init();
        bool? ok = null;
        Backend.Instance.Login(r => ok = r);
        Assert.True(EngineLoop.RunUntil(() => ok != null, 2f));
        Assert.True(ok);
    }

    [Fact]
    public void LocalLoginFillsLatestResponse()
    {
        LogIn("{\"coins\":500,\"diamonds\":40}");
        Assert.Equal(500, EconomyHelper.LatestResponse.GetInt("coins"));
    }
}
