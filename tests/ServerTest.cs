using System;
using GameServer;

/// <summary>A test with the stand-in game server running on a free loopback port for the test's length.</summary>
public abstract class ServerTest : EngineTest
{
    protected readonly Server Server = Server.Start();

    public override void Dispose()
    {
        base.Dispose();
        Server.Dispose();
        Environment.SetEnvironmentVariable("http_proxy", null);
    }
}
