using System;
using System.Runtime.InteropServices;
using GameServer;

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

    public override void Dispose()
    {
        base.Dispose();
        Server.Dispose();
        Environment.SetEnvironmentVariable("http_proxy", null);
        unsetenv("http_proxy");
    }
}
