using System;
using System.Runtime.InteropServices;
using GameServer;
using SimpleJson;
using UnityEngine;

/// <summary>A test with the stand-in game server running on a free loopback port for the test's length.</summary>
public abstract class ServerTest : EngineTest
{
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] private static extern int unsetenv(string name);

    protected readonly Server Server = Server.Start();

    /// <summary>
    /// Sends requests for the fixed host names the game builds to the server through http_proxy, for the
    /// engine's web requests and the native net library alike (it reads libc's copy of the environment).
    /// </summary>
    protected void ProxyToServer()
    {
        Environment.SetEnvironmentVariable("http_proxy", Server.Url);
        setenv("http_proxy", Server.Url, 1);
    }

    /// <summary>
    /// What the init scene's persistent objects give the backend: Backend pointed at the server, and its
    /// helpers (more, added before they wake, for the test's own screens).
    /// </summary>
    protected Backend Host(string serverUrl = null, Action<GameObject> more = null)
    {
        GameObject go = new GameObject("Backend");
        go.SetActive(false);
        go.AddComponent<UnityThreadDispatcher>();
        go.AddComponent<LocalDataManager>();
        go.AddComponent<ExperienceManager>();
        go.AddComponent<LevelManager>().careerCup = ScriptableObject.CreateInstance<CupDef>();
        go.AddComponent<PopupController>();
        more?.Invoke(go);
        go.AddComponent<Backend>().ServerUrl = serverUrl ?? Server.Url;
        go.SetActive(true);
        return Backend.Instance;
    }

    /// <summary>A device that logged in and synced before (player 7, token t1): the start logs in on the device with this economy.</summary>
    protected static void SavedLogin(string economy)
    {
        SystemSafety.SetValue("playerarchiving", "{\"status\":\"ok\",\"token\":\"t1\",\"player\":{\"id\":7,\"device\":\"d7\",\"economy\":" + economy + "}}");
        SystemSafety.SetValue("Key_Sync_Offline", true);
    }

    /// <summary>The economy in the device's save.</summary>
    protected static JsonObject Saved()
    {
        return SystemSafety.GetValue<string>("playerarchiving", null).ToJson().GetJson("player").GetJson("economy");
    }

    public override void Dispose()
    {
        base.Dispose();
        Server.Dispose();
        Environment.SetEnvironmentVariable("http_proxy", null);
        unsetenv("http_proxy");
    }
}
