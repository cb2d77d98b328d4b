/*
 * Acts as the network front end: it creates a native bridge on demand, creates and runs named task
 * loops for HTTP, two websockets and UDP, and receives every listener callback from the bridge.
 * Each loop's start flag and connection state live in a NetStateClass, which gates posting and
 * repeat connects. Websocket states also drive a per-loop heartbeat task that onUpdate ticks.
 * ConnectWs and connectUdp stamp a start time per loop name, so the open and error callbacks can
 * report elapsed seconds through the static events. Only onStart creates the bridge, so it must
 * run before the websocket, UDP and state-query methods.
 */
using ALRALOR;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;


public class NetHandler : IWsListener, IUdpListener, IStatListener {
    private NetHandler() { }

    /// <summary>
    /// Singleton reached through Instance; the private constructor means one bridge and one set of
    /// loop states are shared by all callers.
    /// </summary>
    private static volatile NetHandler _Instance;
    public static NetHandler Instance {
        get {
            if(_Instance == null) {
                _Instance = new NetHandler();
            }
            return _Instance;
        }
    }

    /// <summary>
    /// Arguments: the loop name plus the seconds between the connect call and the open or error
    /// callback. OnConnectionDropped's string is pause, timeout, else or background. OnReceiveStats
    /// carries a table name and its content.
    /// </summary>
    public static event Action<string, float> OnConnected;
    public static event Action<string> OnDisconnected;
    public static event Action<string, float> OnConnectionFailed;
    public static event Action<string, string> OnConnectionDropped;
    public static event Action<string, string> OnReceiveStats;

    /// <summary>
    /// DLL专用变量
    /// </summary>
    private NetSDKBridge _NetSdkBridge;
    /// <summary>
    /// isStart stops a loop from being created twice, and netState gates posting and connecting.
    /// Every UDP loop name shares the single _UdpState.
    /// </summary>
    private NetStateClass _gameSocketState = new NetStateClass();
    private NetStateClass _outSideSocketState = new NetStateClass();
    private NetStateClass _UdpState = new NetStateClass();
    private NetStateClass _httpState = new NetStateClass();

    /// <summary>
    /// Heartbeat tasks keyed by websocket loop name. An entry exists only while that loop is
    /// opened, and each one is ticked once per onUpdate.
    /// </summary>
    private Dictionary<string, HeartbeatTask> _HeartBeatDic = new Dictionary<string, HeartbeatTask>();

    /// <summary>
    /// Realtime seconds at which each loop name last began connecting. The open and error callbacks
    /// read it by key, so a connect for the same name must come before them.
    /// </summary>
    private static Dictionary<string, float> connectionTimes = new Dictionary<string, float>();

    #region 接口函数
    /// <summary>
    /// Only the first call creates and configures the bridge. Later calls do nothing, so the start
    /// arguments and the pause setting are applied once.
    /// </summary>
    public void onStart() {
        if(_NetSdkBridge == null) {
            _NetSdkBridge = new GameNetSDKBridge();
            _NetSdkBridge.SetStatCallBackListener(this);
            _NetSdkBridge.Start("com.vallanex.skidstorm", "skidstorm");
            _NetSdkBridge.SetPauseAliveTime(10);
            _HeartBeatDic.Clear();
        }
    }
    #region web请求
    /// <summary>
    /// Reads the backlog count straight from the native wrapper rather than through the bridge.
    /// </summary>
    public void DebugLog(string taskLoopName) {
        int count = NetDllWrapper.u2_getRecvTaskCount(taskLoopName);
        Debugger.Log(taskLoopName + "  积压数量 ：" + count);
   }

    /// <summary>
    /// Creates and runs the HTTP loop once; the isStart check makes repeat calls cheap, which the
    /// string overload of postImmediateHttpTask relies on.
    /// </summary>
    public void StartHttp() {
        onStart();
        if(!_httpState.isStart) {
            _httpState.isStart = true;
            _NetSdkBridge.CreateTaskLoop(NetSDKBridge.ActiveHttpTaskLoop, "Http_Skidstorm");
            _NetSdkBridge.RunTaskLoop("Http_Skidstorm");
        }
    }

    /// <summary>
    /// Quits and then destroys the loop, and clears the flag so StartHttp can build it again.
    /// </summary>
    public void disConnectHttp() {
        if(_httpState.isStart) {
            _httpState.isStart = false;
            _NetSdkBridge.QuitTaskLoop("Http_Skidstorm");
            _NetSdkBridge.DestroyTaskLoop("Http_Skidstorm");
        }
    }
    #endregion

    #region 外网Websocket请求
    /// <summary>
    /// Only creates the loop, and only for the two websocket names; other names are ignored.
    /// ConnectWs runs the loop after configuring it.
    /// </summary>
    private void StartWs(string taskLoopName) {
        if(taskLoopName == "WS_Skidstorm_Game") {
            if(!_gameSocketState.isStart) {
                _gameSocketState.isStart = true;
                _NetSdkBridge.CreateTaskLoop(NetSDKBridge.BridgeWsTaskLoop, taskLoopName);
            }
        } else if(taskLoopName == "WS_Skidstorm_OutSide") {
            if(!_outSideSocketState.isStart) {
                _outSideSocketState.isStart = true;
                _NetSdkBridge.CreateTaskLoop(NetSDKBridge.BridgeWsTaskLoop, taskLoopName);
            }
        }
    }

    /// <summary>
    /// Needs one of the two websocket loop names, because for any other name socketState stays
    /// null. A connect is issued only from the disconnected state, so calls made while connecting
    /// or opened just log.
    /// </summary>
    public virtual void ConnectWs(string url, string taskLoopName) {
        //先判断外网连接句柄是否创建，否则创建
        StartWs(taskLoopName);
        NetStateClass socketState = null; 
        if(taskLoopName == "WS_Skidstorm_Game") {
            socketState = _gameSocketState;
        } else if(taskLoopName == "WS_Skidstorm_OutSide") {
            socketState = _outSideSocketState;
        }
        // The state moves to connecting before the loop runs, so a second ConnectWs is refused
        // until an open, close or error callback arrives.
        if(socketState.netState == NETState.NET_DisConnet) {
            //连接服务器
            changeNetState(taskLoopName, NETState.NET_Conneting);
            //连接参数设置
            _NetSdkBridge.SetWsReconnectCount(1);
            // All settings go in before RunTaskLoop. The listener registered here is this
            // instance, which handles every websocket callback below.
            _NetSdkBridge.SetWsThreshold(taskLoopName, 3, 1, 6);
            _NetSdkBridge.SetWsTimeout(taskLoopName, 10, 10);
            _NetSdkBridge.SetWsUrl(taskLoopName, url);
            _NetSdkBridge.SetWsCallBackListener(taskLoopName, this);
            _NetSdkBridge.SetStopThreadOnPause(taskLoopName, false);
            _NetSdkBridge.SetRunThreadOnResume(taskLoopName, false);
            _NetSdkBridge.SetWsHeartBeat(taskLoopName, 1);
            _NetSdkBridge.SetWsHeartBeatData(taskLoopName, "\x10\x27");
            //运行
            _NetSdkBridge.RunTaskLoop(taskLoopName);
            // Stamped once the loop is running; for example, a stamp at 12.0 and an open at 12.8
            // gives OnConnected 0.8 seconds.
            connectionTimes[taskLoopName] = UnityEngine.Time.realtimeSinceStartup;
            Debugger.Log("connect socket url=" + url);
        } else {
            Debugger.Log("socket is connenting-------please not to connent--------------");
        }
    }

    /// <summary>
    /// Skipped once the bridge is back in the uninitialised state. Only isStart is reset here, so
    /// ConnectWs connects again only after a close callback has set netState to disconnected.
    /// </summary>
    public virtual void DisconnectWs(string taskLoopName) {
        if(!hasQuited()) {
            getSocketState(taskLoopName).isStart = false;
            _NetSdkBridge.QuitTaskLoop(taskLoopName);
        } else {
            Debugger.Log("socket is disconnen-------please not to disconnent--------------");
        }
    }

    /// <summary>
    /// Any name other than the two websocket names yields null, so changeNetState and postWsTask
    /// need one of them.
    /// </summary>
    private NetStateClass getSocketState(string taskLoopName) {
        if(taskLoopName == "WS_Skidstorm_Game") {
            return _gameSocketState;
        } else if(taskLoopName == "WS_Skidstorm_OutSide") {
            return _outSideSocketState;
        }
        return null;
    }
    #endregion

    #region 接口函数  帮助函数
    /// <summary>
    /// Runs the bridge's update and then ticks each heartbeat task; it does nothing before onStart.
    /// </summary>
    public void onUpdate() {
        if(_NetSdkBridge != null) {
            _NetSdkBridge.Update();
            UpdateHeartBeatTask();
        }
    }

    private void UpdateHeartBeatTask() {
        foreach(HeartbeatTask task in _HeartBeatDic.Values) {
            task.sendTask();
        }
    }

    /// <summary>
    /// This handler and the pause and focus handlers below pass lifecycle events to the bridge, and
    /// do nothing before onStart.
    /// </summary>
    public void onAppQuit() {
        if(_NetSdkBridge != null) {
            _NetSdkBridge.OnApplicationQuit();
        }
    }

    public void onAppPause(bool isPause) {
        if(_NetSdkBridge != null) {
            _NetSdkBridge.OnApplicationPause(isPause);
        }
    }

    public void onAppFocus(bool hasFocus) {
        if(_NetSdkBridge != null) {
            _NetSdkBridge.OnApplicationFocus(hasFocus);
        }
    }
    #endregion

    /// <summary>
    /// 清除收到的Task，防止上一局的Task进入当前局
    /// </summary>
    /// <param name="taskLoopName"></param>
    public void clearRecvTasks(string taskLoopName) {
        _NetSdkBridge.ClearRecvTasks(taskLoopName);
    }

    /// <summary>
    /// True when the bridge reports the uninitialised manager state. It reads the bridge, so
    /// onStart must have run.
    /// </summary>
    public bool hasQuited() {
        return NetSDKBridge.EManagerState.MgrState_Uninited == _NetSdkBridge.GetState();
    }
    #region http请求
    /// <summary>
    /// http模块 task请求包
    /// </summary>
    /// <param name="taskLoopName"></param>
    /// <param name="httpReqType"></param>
    /// <param name="url"></param>
    /// <param name="content"></param>
    /// <param name="callback"></param>
    /// <returns></returns>
    public string postHttpTask(string taskLoopName, EHttpType httpReqType, string url, string content, HttpCallback callback) {
        return _NetSdkBridge.PostHttpTask(taskLoopName, httpReqType, url, content, callback);
    }

    /// <summary>
    /// Unlike the other three post methods, this one starts the HTTP loop first, so it can be the
    /// first network call made.
    /// </summary>
    public string postImmediateHttpTask(string taskLoopName, EHttpType httpReqType, string url, string content, HttpCallback callback) {
        StartHttp();
        return _NetSdkBridge.PostImmediateHttpTask(taskLoopName, httpReqType, url, content, callback);
    }

    public string postHttpTask(string taskLoopName, EHttpType httpReqType, string url, byte[] content
        , int contentLen, HttpCallback callback) {
        return _NetSdkBridge.PostHttpTask(taskLoopName, httpReqType, url, content, contentLen, callback);
    }

    public string postImmediateHttpTask(string taskLoopName, EHttpType httpReqType, string url, byte[] content
        , int contentLen, HttpCallback callback) {
        return _NetSdkBridge.PostImmediateHttpTask(taskLoopName, httpReqType, url, content, contentLen, callback);
    }

    public void AddHttpHeader(string taskLoopName, EHttpType httpReqType, string header, string value) {
        _NetSdkBridge.AddHttpHeader(taskLoopName, httpReqType, header, value);
    }

    public void ClearHttpHeader(string taskLoopName, EHttpType httpReqType) {
        _NetSdkBridge.ClearHttpHeader(taskLoopName, httpReqType);
    }
    #endregion

    #region websocket请求
    /// <summary>
    /// Posts only while the loop is opened. While connecting, retrying or closed, the message is
    /// logged and dropped, not queued.
    /// </summary>
    public void postWsTask(string taskLoopName, string content, bool isBinary) {
        if(getSocketState(taskLoopName).netState == NETState.NET_Opend) {
            _NetSdkBridge.PostWsTask(taskLoopName, content, isBinary);
        } else {
            Debugger.Log("hack---------------------socket not connented-------please connent--------------");
        }
    }

    public void postWsTask(string taskLoopName, byte[] content, int len, bool isBinary) {
        if(getSocketState(taskLoopName).netState == NETState.NET_Opend) {
            _NetSdkBridge.PostWsTask(taskLoopName, content, len, isBinary);
        } else {
            Debugger.Log("hack---------------------socket not connented-------please connent--------------");
        }
    }

    #endregion

    #endregion

    #region 监听函数
    //websocket
    public void OnStartHeartBeatTask(string taskLoopName) {
        // Idempotent: a loop that reports opened again keeps its existing heartbeat task.
        if(!_HeartBeatDic.ContainsKey(taskLoopName)) {
            _HeartBeatDic[taskLoopName] = new HeartbeatTask();
            _HeartBeatDic[taskLoopName].init(taskLoopName);
        }
    }

    public void OnRemoveHeartBeatTask(string taskLoopName) {
        if(_HeartBeatDic.ContainsKey(taskLoopName)) {
            _HeartBeatDic.Remove(taskLoopName);
        }
    }

    /// <summary>
    /// All websocket state changes go through here. Opened adds the heartbeat task, disconnected
    /// removes it, and connecting leaves the dictionary alone.
    /// </summary>
    private void changeNetState(string taskLoopName, NETState state) {
        getSocketState(taskLoopName).netState = state;
        if(state == NETState.NET_Opend) {
            OnStartHeartBeatTask(taskLoopName);
        } else if(state == NETState.NET_DisConnet) {
            OnRemoveHeartBeatTask(taskLoopName);
        }
    }

    public virtual void OnWsOpend(string taskLoopName) {
        changeNetState(taskLoopName, NETState.NET_Opend);
        Debugger.Log("OnWsOpend---" + taskLoopName);

        if (OnConnected != null)
        {
            OnConnected(taskLoopName, UnityEngine.Time.realtimeSinceStartup - connectionTimes[taskLoopName]);
        }
    }
    /// <summary>
    /// Each close handler marks the loop disconnected, which removes its heartbeat and lets
    /// ConnectWs run again. A close the app asked for raises OnDisconnected; the other close
    /// handlers raise OnConnectionDropped with a fixed reason word.
    /// </summary>
    public virtual void OnWsClosedBySelf(string taskLoopName) {
        changeNetState(taskLoopName, NETState.NET_DisConnet);
        Debugger.Log("OnWsClosedBySelf-------" + taskLoopName);

        if (OnDisconnected != null)
        {
            OnDisconnected(taskLoopName);
        }
    }

    public virtual void OnWsClosedByPause(string taskLoopName) {
        changeNetState(taskLoopName, NETState.NET_DisConnet);
        Debugger.Log("OnWsClosedByPause------" + taskLoopName);

        if (OnConnectionDropped != null)
        {
            OnConnectionDropped(taskLoopName, "pause");
        }
    }

    public virtual void OnWsClosedByTimeout(string taskLoopName) {
        changeNetState(taskLoopName, NETState.NET_DisConnet);
        Debugger.Log("OnWsClosedByTimeout--" + taskLoopName);

        if (OnConnectionDropped != null)
        {
            OnConnectionDropped(taskLoopName, "timeout");
        }
    }

    /// <summary>
    /// The bridge's reason text is not passed on; listeners get the word else.
    /// </summary>
    public virtual void OnWsClosedByElse(string taskLoopName, string reason) {
        changeNetState(taskLoopName, NETState.NET_DisConnet);
        Debugger.Log("OnWsClosedByElse----" + taskLoopName);

        if (OnConnectionDropped != null)
        {
            OnConnectionDropped(taskLoopName, "else");
        }
    }

    public virtual void OnWsClosedByBackground(string taskLoopName) {
        changeNetState(taskLoopName, NETState.NET_DisConnet);

        if (OnConnectionDropped != null)
        {
            OnConnectionDropped(taskLoopName, "background");
        }
    }


    /// <summary>
    /// Backlog notices from the bridge; no action is taken here.
    /// </summary>
    public virtual void OnWsOverstockRise(string taskLoopName) {
    }

    public virtual void OnWsOverstockDrop(string taskLoopName) {
    }

    public virtual void OnWsOverstockMax(string taskLoopName) {
    }

    /// <summary>
    /// Reports the seconds spent trying, measured from the same stamp that OnWsOpend uses.
    /// </summary>
    public virtual void OnWsConnectError(string taskLoopName) {
        changeNetState(taskLoopName, NETState.NET_DisConnet);
        Debugger.Log("hack---------------------OnWsConnectError---------------------" + taskLoopName);

        if (OnConnectionFailed != null)
        {
            OnConnectionFailed(taskLoopName, UnityEngine.Time.realtimeSinceStartup - connectionTimes[taskLoopName]);
        }
    }

    /// <summary>
    /// A cancelled connect only resets the state and raises no event.
    /// </summary>
    public virtual void OnWsConnectCancel(string taskLoopName) {
        changeNetState(taskLoopName, NETState.NET_DisConnet);
        Debugger.Log("hack---------------------OnWsConnectCancel---------------------" + taskLoopName);
    }

    /// <summary>
    /// Marks the loop disconnected while the bridge retries, so postWsTask refuses messages and the
    /// heartbeat stops until OnWsReconnect marks it opened.
    /// </summary>
    public virtual bool PreWsTryReconnect(string taskLoopName, string reason, int reconnectCount) {
        changeNetState(taskLoopName, NETState.NET_DisConnet);
        //如果dll里面开启了重连参数，并且不为 0， true表示允许重连，否则会再走OnWsClosedBy那样的流程，告诉逻辑层socket已经关闭，端口链接
        //如果dll没有开启重连，这一段无效
        return true;
    }
    //收到服务器的消息
    public virtual void OnWsRecieveData(string taskLoopName, ISocketRecvData data) {
        // A null packet is skipped; otherwise its Execute hands the decoded message on.
        if(data != null)
            data.Execute();
    }
    //做包拆分预处理
    public virtual ISocketRecvData _SplitWsRecieveData(string taskLoopName, byte[] content, int contentLen) {
        // Returns a fresh, empty packet on each call; content and length are not read here.
        return new ReceiveSocketData();
    }

    /// <summary>
    /// Checks the shared UDP state, so the latest open or close of any UDP loop decides whether
    /// posting is allowed.
    /// </summary>
    public void postUdpTask(string taskLoopName, byte[] content, int len) {
        if(_UdpState.netState == NETState.NET_Opend) {
            _NetSdkBridge.PostUdpTask(taskLoopName, content, len);
        } else {
            Debugger.Log("hack---------udp not connented-------please connent--------------");
        }
    }

    /// <summary>
    /// Creates the loop under the name connectUdp then runs.
    /// </summary>
    public void StartUdp(string taskLoopName) {
        // Creates the loop but does not run it; connectUdp runs it after setting it up. The flag
        // is shared, so no second UDP loop is created while one is started.
        if(!_UdpState.isStart) {
            _UdpState.isStart = true;
            _NetSdkBridge.CreateTaskLoop(NetSDKBridge.UdpTaskLoop, taskLoopName);
        }
    }

    //udp
    //连接udp
    public virtual void connectUdp(string url, int port, string taskLoopName) {//连接udp
        // Same pattern as ConnectWs, but the state is written directly, so UDP keeps no heartbeat
        // task.
        StartUdp(taskLoopName);
        if(_UdpState.netState == NETState.NET_DisConnet) {
            _UdpState.netState = NETState.NET_Conneting;
            _NetSdkBridge.SetUdpReconnectCount(1);
            _NetSdkBridge.SetUdpTimeout(taskLoopName, 100);
            _NetSdkBridge.SetUdpUrl(taskLoopName, url, port);
            _NetSdkBridge.SetUdpCallBackListener(taskLoopName, this);
            _NetSdkBridge.SetStopThreadOnPause(taskLoopName, false);
            _NetSdkBridge.SetRunThreadOnResume(taskLoopName, false);
            _NetSdkBridge.SetUdpHeartBeat(taskLoopName, 0);
            _NetSdkBridge.SetUdpHeartBeatData(taskLoopName, "\x10\x27");
            _NetSdkBridge.RunTaskLoop(taskLoopName);
            connectionTimes[taskLoopName] = UnityEngine.Time.realtimeSinceStartup;
        }
    }

    /// <summary>
    /// Does nothing once the bridge is uninitialised; netState is left for the close callbacks to
    /// reset.
    /// </summary>
    public virtual void disconnectUdp(string taskLoopName) {
        if(!hasQuited()) {
            _UdpState.isStart = false;
            _NetSdkBridge.QuitTaskLoop(taskLoopName);
        }
    }

    /// <summary>
    /// The UDP callbacks mirror the websocket ones and raise the same events, but they update only
    /// _UdpState.
    /// </summary>
    public virtual void OnUdpOpend(string taskLoopName) {
        _UdpState.netState = NETState.NET_Opend;
        Debugger.Log("OnUdpOpend---" + taskLoopName);

        if (OnConnected != null)
        {
            OnConnected(taskLoopName, UnityEngine.Time.realtimeSinceStartup - connectionTimes[taskLoopName]);
        }
    }

    public virtual void OnUdpClosedBySelf(string taskLoopName) {
        _UdpState.netState = NETState.NET_DisConnet;
        Debugger.Log("OnUdpClosedBySelf---" + taskLoopName);

        if (OnDisconnected != null)
        {
            OnDisconnected(taskLoopName);
        }
    }

    public virtual void OnUdpClosedByPause(string taskLoopName) {
        _UdpState.netState = NETState.NET_DisConnet;
        Debugger.Log("OnUdpClosedByPause---" + taskLoopName);

        if (OnConnectionDropped != null)
        {
            OnConnectionDropped(taskLoopName, "pause");
        }
    }

    public virtual void OnUdpClosedByTimeout(string taskLoopName) {
        _UdpState.netState = NETState.NET_DisConnet;
        Debugger.Log("OnUdpClosedByTimeout---" + taskLoopName);

        if (OnConnectionDropped != null)
        {
            OnConnectionDropped(taskLoopName, "timeout");
        }
    }

    public virtual void OnUdpClosedByElse(string taskLoopName, string reason) {
        _UdpState.netState = NETState.NET_DisConnet;
        Debugger.Log("OnUdpClosedByElse---" + taskLoopName);

        if (OnConnectionDropped != null)
        {
            OnConnectionDropped(taskLoopName, "else");
        }
    }

    public virtual void OnUdpConnectError(string taskLoopName) {
        _UdpState.netState = NETState.NET_DisConnet;
        Debugger.Log("OnUdpConnectError---" + taskLoopName);

        if (OnConnectionFailed != null)
        {
            OnConnectionFailed(taskLoopName, UnityEngine.Time.realtimeSinceStartup - connectionTimes[taskLoopName]);
        }
    }

    public virtual void OnUdpClosedByBackground(string taskLoopName) {
        _UdpState.netState = NETState.NET_DisConnet;
        if (OnConnectionDropped != null)
        {
            OnConnectionDropped(taskLoopName, "background");
        }
    }

    /// <summary>
    /// The state drops to disconnected while the bridge retries, and OnUdpReconnect opens it again.
    /// </summary>
    public virtual bool PreUdpTryReconnect(string taskLoopName, string reason, int reconnectCount) {
        _UdpState.netState = NETState.NET_DisConnet;
        //如果dll里面开启了重连参数，并且不为 0， true表示允许重连，否则会再走OnWsClosedBy那样的流程，告诉逻辑层socket已经关闭，端口链接
        //如果dll没有开启重连，这一段无效
        return true;
    }
    //流程解释同上边websocket
    public virtual void OnUdpRecieveData(string taskLoopName, ISocketRecvData data) {
        if(data != null)
            data.Execute();
    }

    public virtual ISocketRecvData _SplitUdpRecieveData(string taskLoopName, byte[] content, int contentLen) {
        return new ReceiveSocketData();
    }

    #endregion

    #region Protected方法

    #region websocket
    /// <summary>
    /// Restores the opened state after a successful retry, which recreates the heartbeat task that
    /// PreWsTryReconnect removed.
    /// </summary>
    public virtual void OnWsReconnect(string taskLoopName) {
        changeNetState(taskLoopName, NETState.NET_Opend);
    }

    #endregion

    #region udp
    public virtual void OnUdpReconnect(string taskLoopName) {
        _UdpState.netState = NETState.NET_Opend;
    }

    #endregion

    #region 统计数据
    /// <summary>
    /// Logs each statistics record and passes it unchanged to OnReceiveStats.
    /// </summary>
    public virtual void OnStatRecieveData(string table, string content) {
        Debugger.Log("********** table = " + table + ", content = " + content);

        if (OnReceiveStats != null)
        {
            OnReceiveStats(table, content);
        }
    }

    #endregion

    #endregion


}
