/*
 * Tests the game's network layer (NetHandler, NetManager and NetSDKBridge) against the local
 * Server, covering HTTP tasks, a websocket loop, a UDP loop, pause and quit, and failed connects.
 * The constructor clears the NetManager singleton, switches EngineLoop to real time and hooks the
 * SDK's static events. Each hook appends its loop name or payload to one of the lists, and Dispose
 * quits the handler and removes the same hooks. Tests act through NetHandler.Instance, then poll
 * those lists with EngineLoop.RunUntil or RunFor, so every wait ends on a timeout, mostly 5 s,
 * rather than blocking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using ALRALOR;
using GameServer;
using UnityEngine;
using Xunit;

public class NetSdkTests : ServerTest
{
    /// <summary>
    /// The websocket loop name that most tests connect, send on and look for in the event lists.
    /// </summary>
    private const string Outside = GameConfig.WS_Skidstorm_OutSide;
    /// <summary>
    /// Each list collects loop names in the order its NetHandler event fires, so a test can check
    /// that an event came once, came for one loop, or never came.
    /// </summary>
    private readonly List<string> connected = new List<string>(), failed = new List<string>(), dropped = new List<string>(), closed = new List<string>();
    /// <summary>
    /// Only codeId and time of each outside receive are kept, copied out of the dispatched
    /// ReceiveData; answers to AskNetTime show up here with code 5.
    /// </summary>
    private readonly List<ReceiveData> outside = new List<ReceiveData>();
    /// <summary>
    /// Raw payloads from ReceiveSocketData.OnReceivedData, paired with their loop; only the UDP
    /// test reads them.
    /// </summary>
    private readonly List<(string loop, byte[] data)> received = new List<(string, byte[])>();

    public NetSdkTests()
    {
        // No message handlers either, as in a new process.
        typeof(NetManager).GetField("_Instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        // Dispose sets this back to false, so it holds only while a test of this class runs.
        EngineLoop.RealTime = true;
        NetHandler.OnConnected += OnConnected;
        NetHandler.OnConnectionFailed += OnFailed;
        NetHandler.OnConnectionDropped += OnDropped;
        NetHandler.OnDisconnected += OnClosed;
        ReceiveSocketData.OnReceivedData += OnReceived;
        // Outside receives come through the EventDispatcher under a GameConfig key rather than
        // through a C# event, so they need their own add and remove.
        EventDispatcher.Instance.AddEventListener(GameConfig.ON_SOCKET_OUTSIDE_RECEIVE_DADA, OnOutside);
    }

    public override void Dispose()
    {
        // The handler is quit while the hooks are still attached; each -= below pairs with a += in
        // the constructor, and a missing one would leave this instance's handler on a static event
        // for later tests.
        NetHandler.Instance.onAppQuit();
        NetHandler.OnConnected -= OnConnected;
        NetHandler.OnConnectionFailed -= OnFailed;
        NetHandler.OnConnectionDropped -= OnDropped;
        NetHandler.OnDisconnected -= OnClosed;
        ReceiveSocketData.OnReceivedData -= OnReceived;
        EventDispatcher.Instance.RemoveEventListener(GameConfig.ON_SOCKET_OUTSIDE_RECEIVE_DADA, OnOutside);
        EngineLoop.RealTime = false;
        base.Dispose();
    }

    private void OnConnected(string loop, float time) => connected.Add(loop);
    private void OnFailed(string loop, float time) => failed.Add(loop);
    private void OnDropped(string loop, string reason) => dropped.Add(loop);
    private void OnClosed(string loop) => closed.Add(loop);
    private void OnReceived(string loop, byte[] data, long time) => received.Add((loop, data));
    private void OnOutside(object data) => outside.Add(new ReceiveData { codeId = ((ReceiveData)data).codeId, time = ((ReceiveData)data).time });

    private string WsUrl => "ws://127.0.0.1:" + Server.Port;

    /// <summary>
    /// Tests that do not load the init scene add this component themselves; the first test gets the
    /// SDK through InitScene.Load instead.
    /// </summary>
    private static void StartDriver() => new GameObject("Net").AddComponent<NetHandlerDriver>();

    /// <summary>
    /// Sends a four-byte request on the outside websocket loop; its answer is what NetTimeArrived
    /// counts.
    /// </summary>
    private static void AskNetTime() => NetHandler.Instance.postWsTask(Outside, new byte[] { 5, 0, 9, 9 }, 2, true);

    /// <summary>
    /// The count is cumulative over a test, so a second request waits for 2, not 1; the result is
    /// false when 5 s pass without enough code-5 answers.
    /// </summary>
    private bool NetTimeArrived(int count) => EngineLoop.RunUntil(() => outside.Count(d => d.codeId == 5) >= count, 5f);

    /// <summary>
    /// With no url this connects to the local Server's websocket port, and the test fails if
    /// OnConnected has not named the loop within 5 s.
    /// </summary>
    private void ConnectOutside(string url = null)
    {
        NetHandler.Instance.ConnectWs(url ?? WsUrl, Outside);
        Assert.True(EngineLoop.RunUntil(() => connected.Contains(Outside), 5f));
    }

    [Fact]
    public void ProgramStartsTheNetSdkAndPassesPauseResumeAndQuitOn()
    {
        // Registers and loads the init scene as the program does; one step then lets its start-up
        // run.
        InitScene.Register();
        InitScene.Load();
        EngineLoop.Step();
        Assert.False(NetHandler.Instance.hasQuited());
        Assert.True(NetDllWrapper.u2_isTaskLoopActive(GameConfig.Http_Skidstorm));
        ConnectOutside();

        // Paused, the worker decodes nothing: the answer waits for the resume.
        EngineLoop.SendApplicationPause(true);
        AskNetTime();
        // Half a second of running shows the paused worker hands nothing on.
        EngineLoop.RunFor(0.5f);
        Assert.Empty(outside);
        EngineLoop.SendApplicationPause(false);
        Assert.True(NetTimeArrived(1));
        // The answer's time must lie within the last 10 s of UTC milliseconds.
        Assert.InRange(outside[0].time, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 10000, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Assert.Empty(dropped);

        // After the engine quits, the handler reports it, the HTTP loop stops and the server sees
        // its websocket session close.
        EngineLoop.Quit();
        Assert.True(NetHandler.Instance.hasQuited());
        Assert.False(NetDllWrapper.u2_isTaskLoopActive(GameConfig.Http_Skidstorm));
        Assert.True(EngineLoop.RunUntil(() => { lock (Server.Sync) return Server.SocketSessions.Count == 0; }, 5f));
    }

    [Fact]
    public void HttpTasksAnswerTheirCallbacks()
    {
        StartDriver();
        var answers = new Dictionary<string, HttpResponse>();
        // The body is decoded as UTF-8 from aContent up to nContentLen and carried in szErrorStr;
        // answers are keyed by the task GUID that each post returns.
        HttpCallback keep = r => answers[r.szReqTaskGuid] = new HttpResponse { bSuc = r.bSuc, lResultCode = r.lResultCode, szErrorStr = Encoding.UTF8.GetString(r.aContent, 0, r.nContentLen) };
        // A queued and an immediate task on the same loop; neither path exists on the server, so
        // both get its 404 text.
        string queued = NetHandler.Instance.postHttpTask(GameConfig.Http_Skidstorm, EHttpType.POST, Server.Url + "/nowhere?x=1", "{}", keep);
        string immediate = NetHandler.Instance.postImmediateHttpTask(GameConfig.Http_Skidstorm, EHttpType.GET, Server.Url + "/elsewhere", "", keep);

        Assert.NotEqual(queued, immediate);
        Assert.True(EngineLoop.RunUntil(() => answers.Count == 2, 5f));
        // bSuc is true for a 404: it reports a completed request, while the HTTP status sits in
        // lResultCode.
        Assert.True(answers[queued].bSuc);
        Assert.Equal(404, answers[queued].lResultCode);
        Assert.Contains("no route POST /nowhere", answers[queued].szErrorStr);
        Assert.Contains("no route GET /elsewhere", answers[immediate].szErrorStr);
        // An answered task's callback is let go.
        object bridge = typeof(NetHandler).GetField("_NetSdkBridge", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(NetHandler.Instance);
        // The bridge's _CallbackMap, read through reflection, must be empty once both callbacks
        // have run.
        Assert.Empty((System.Collections.IDictionary)typeof(NetSDKBridge).GetField("_CallbackMap", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bridge));
    }

    [Theory]
    [InlineData(true, 404L)]
    [InlineData(false, -1L)]
    public void HttpTasksGoThroughTheProxyOrReportTheirFailure(bool success, long code)
    {
        // A region host the game names reaches the stand-in through the proxy; a closed port fails.
        string url = success ? GameConfig.GetHttpUrl("us") + "/report" : "http://127.0.0.1:1/report";
        // Only the success case routes region hosts to the local Server; loopback port 1 is
        // expected to refuse, which gives bSuc false, code -1 and a non-empty error string.
        if (success) ProxyToServer();
        StartDriver();
        HttpResponse answer = null;
        NetHandler.Instance.postHttpTask(GameConfig.Http_Skidstorm, EHttpType.POST, url, "a=1", r => answer = r);

        Assert.True(EngineLoop.RunUntil(() => answer != null, 5f));
        Assert.Equal(success, answer.bSuc);
        Assert.Equal(code, answer.lResultCode);
        Assert.Equal(success, answer.szErrorStr == "");
    }

    [Fact]
    public void WebSocketSessionDecodesDropsShortFramesAndReconnectsAfterADrop()
    {
        StartDriver();
        var byCode = new List<NetData>();
        // Because the constructor cleared NetManager, this is the only handler for code 5.
        NetManager.Instance.RegisterNetCallBack(5, byCode.Add);
        ProxyToServer();
        ConnectOutside(GameConfig.GetSocketUrl("us"));

        // Code 9 carries an 8-byte id: a one-byte payload is dropped, and the session goes on.
        lock (Server.Sync) Server.SocketSessions.Single().Send(9, new byte[] { 1 });
        AskNetTime();
        Assert.True(NetTimeArrived(1));
        Assert.DoesNotContain(outside, d => d.codeId == 9);
        // The code-5 handler got exactly one message, with an 8-byte payload, and the short code-9
        // frame reached neither it nor the outside list.
        Assert.Equal(8, byCode.Single()._byte.Length);
        // Two heartbeats within 5 s show the session stays up after the dropped frame.
        Assert.True(EngineLoop.RunUntil(() => { lock (Server.Sync) return Server.SocketSessions.Single().Heartbeats >= 2; }, 5f));

        SocketSession first;
        lock (Server.Sync) first = Server.SocketSessions.Single();
        // Dropping the session on the server side must bring a new session, not the first one,
        // within 5 s.
        first.Drop();
        Assert.True(EngineLoop.RunUntil(() => { lock (Server.Sync) return Server.SocketSessions.Count == 1 && Server.SocketSessions[0] != first; }, 5f));
        EngineLoop.RunFor(0.2f);
        AskNetTime();
        Assert.True(NetTimeArrived(2));
        // A drop that is recovered raises neither OnConnectionDropped nor a second OnConnected.
        Assert.Empty(dropped);
        Assert.Single(connected);
    }

    [Fact]
    public void TheStartsServerOptionSendsTheNetSdkToTheStandIn()
    {
        // During the start's own run, a net SDK request to a region host the game names.
        HttpResponse answer = null;
        // Runs on Backend.OnLogin during Program.Main and ignores the login result; a 200 for
        // /room shows that the --server option pointed the region host at the local Server.
        Action<bool> ask = ok => NetHandler.Instance.postHttpTask(GameConfig.Http_Skidstorm, EHttpType.POST, GameConfig.GetHttpUrl("us") + "/room", "{\"codeId\":3}", r => answer = r);
        Backend.OnLogin += ask;
        try { Program.Main(new[] { "--server", "--no-consent", "--seconds", "3" }); }
        finally { Backend.OnLogin -= ask; InitScene.ServerUrl = null; }
        Assert.Equal(200L, answer?.lResultCode);
    }

    [Fact]
    public void UdpSessionRelaysDatagramsBothWays()
    {
        StartDriver();
        // Port 0 lets the OS pick a free port for the peer; receives time out after 5 s instead of
        // hanging.
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var server = new IPEndPoint(IPAddress.Loopback, Server.UdpPort);
        peer.Client.ReceiveTimeout = 5000;
        // Before the SDK joins, the server returns a lone peer's datagram to it unchanged.
        peer.Send(new byte[] { 0x10, 0x27 }, 2, server);
        IPEndPoint from = null;
        Assert.Equal(new byte[] { 0x10, 0x27 }, peer.Receive(ref from));

        NetHandler.Instance.connectUdp("127.0.0.1", Server.UdpPort, GameConfig.UDP_Skidstorm);
        Assert.True(EngineLoop.RunUntil(() => connected.Contains(GameConfig.UDP_Skidstorm), 5f));
        // What the SDK posts reaches the peer, and what the peer sends next reaches the SDK loop
        // through OnReceivedData.
        NetHandler.Instance.postUdpTask(GameConfig.UDP_Skidstorm, new byte[] { 11, 0, 42 }, 3);
        Assert.Equal(new byte[] { 11, 0, 42 }, peer.Receive(ref from));
        peer.Send(new byte[] { 11, 0, 7 }, 3, server);
        Assert.True(EngineLoop.RunUntil(() => received.Any(r => r.loop == GameConfig.UDP_Skidstorm && r.data.SequenceEqual(new byte[] { 11, 0, 7 })), 5f));

        NetHandler.Instance.disconnectUdp(GameConfig.UDP_Skidstorm);
        Assert.True(EngineLoop.RunUntil(() => closed.Contains(GameConfig.UDP_Skidstorm), 5f));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AFailedConnectIsRetriedOnceThenReportedOnce(bool websocket)
    {
        StartDriver();
        string loop = websocket ? Outside : GameConfig.UDP_Skidstorm;
        // Loopback port 1, or a host under the reserved .invalid domain, so the connect cannot
        // succeed.
        if (websocket) NetHandler.Instance.ConnectWs("ws://127.0.0.1:1", loop);
        else NetHandler.Instance.connectUdp("no-such-host.invalid", 9, loop);

        Assert.True(EngineLoop.RunUntil(() => failed.Count > 0, 5f));
        // Half a second more after the first failure shows there is no second report; the failed
        // list must hold the loop exactly once.
        EngineLoop.RunFor(0.5f);
        Assert.Equal(new[] { loop }, failed);
        Assert.Empty(connected);

        // The plain bridge too, for the loop made again after its destroy and after a quit and a new start.
        NetHandler.Instance.onAppQuit();
        var bridge = new NetSDKBridge();
        string kind = websocket ? "Ws" : "Udp";
        // For websocket this is PreWsTryReconnect then OnWsConnectError: one retry asked for, then
        // one error.
        string[] once = { "Pre" + kind + "TryReconnect", "On" + kind + "ConnectError" };
        bridge.Start("com.vallanex.skidstorm", "skidstorm");
        List<string> first = FailedCalls(bridge, loop, websocket);
        Assert.Equal(once, first);
        // Destroying the loop and making it again under the same name, and a quit followed by a
        // new Start, must each give the same two calls again, not more.
        bridge.DestroyTaskLoop(loop);
        bridge.Update();
        Assert.Equal(once, FailedCalls(bridge, loop, websocket));
        bridge.OnApplicationQuit();
        bridge.Start("com.vallanex.skidstorm", "skidstorm");
        Assert.Equal(once, FailedCalls(bridge, loop, websocket));
        // The first listener's list is unchanged, so later loops never called an earlier listener.
        Assert.Equal(once, first);
        bridge.OnApplicationQuit();
    }

    /// <summary>The calls a new listener of the loop gets when it connects to where nothing answers.</summary>
    private static List<string> FailedCalls(NetSDKBridge bridge, string loop, bool websocket)
    {
        object listener;
        if (websocket)
        {
            bridge.CreateTaskLoop(NetSDKBridge.BridgeWsTaskLoop, loop);
            bridge.SetWsUrl(loop, "ws://127.0.0.1:1");
            // The proxy is kept as object so its Calls list can still be read after the cast to
            // the listener interface.
            bridge.SetWsCallBackListener(loop, (IWsListener)(listener = DispatchProxy.Create<IWsListener, LoopListener>()));
        }
        else
        {
            bridge.CreateTaskLoop(NetSDKBridge.UdpTaskLoop, loop);
            bridge.SetUdpUrl(loop, "no-such-host.invalid", 9);
            bridge.SetUdpCallBackListener(loop, (IUdpListener)(listener = DispatchProxy.Create<IUdpListener, LoopListener>()));
        }
        List<string> calls = ((LoopListener)listener).Calls;
        bridge.RunTaskLoop(loop);
        // Update is pumped by hand because no NetHandler drives this bridge; the wait ends at two
        // calls or after 5 s.
        EngineLoop.RunUntil(() => { bridge.Update(); return calls.Count >= 2; }, 5f);
        // Always runs the whole 0.5 s, to catch any call after the first two.
        EngineLoop.RunUntil(() => { bridge.Update(); return false; }, 0.5f);
        return calls;
    }
}

/// <summary>A loop's listener that records the calls it gets and agrees to each retry.</summary>
public class LoopListener : DispatchProxy
{
    /// <summary>
    /// Method names in the order the calls arrive.
    /// </summary>
    public readonly List<string> Calls = new List<string>();

    protected override object Invoke(MethodInfo method, object[] args)
    {
        Calls.Add(method.Name);
        // A bool method gets true from the proxy; any other method gets null.
        return method.ReturnType == typeof(bool) ? true : null;
    }
}
