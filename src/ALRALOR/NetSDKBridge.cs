/*
 * Bridges managed code to the native networking layer behind NetDllWrapper. Callers create named
 * task loops of HTTP, WebSocket or UDP kind, configure them and post requests. Each Update polls
 * every loop's native receive queue and turns the queued entries into HTTP callbacks, listener
 * events or statistics reports. Update, OnApplicationPause and OnApplicationQuit act only after
 * Start has moved the state to Inited, and OnApplicationQuit tears the native side down and
 * returns to Uninited. _TaskLoopMap is the registry that gates most calls and drives dispatch,
 * while three parallel dictionaries keyed by loop name track each loop's reconnect count, cause
 * and reason text.
 */
using System;
using System.Collections.Generic;

namespace ALRALOR
{
    /// <summary>
    /// Start, Update, OnApplicationQuit, OnApplicationPause and the per-type _Update methods are
    /// virtual, so a subclass can replace how queues are drained while keeping the shared
    /// registries declared here.
    /// </summary>
    public class NetSDKBridge
    {
        #region 任务信息
        /// <summary>
        /// Lifecycle of the bridge as driven by the code below: Null until the first Start, Inited
        /// after a successful Start, and Uninited after OnApplicationQuit, from which Start may
        /// initialise again.
        /// </summary>
        public enum EManagerState
        {
            MgrState_Null,
            MgrState_Uninited,
            MgrState_Inited,
            MgrState_WillDestroy
        }
        /// <summary>
        /// Checked by Start, Update, OnApplicationQuit, OnApplicationPause and OnApplicationFocus;
        /// the task-loop methods do not look at it and rely on _TaskLoopMap or the native active
        /// check instead.
        /// </summary>
        protected EManagerState _EMgrState = EManagerState.MgrState_Null;

        // task loop name 
        public static string ActiveHttpTaskLoop = "OT_HttpTaskLoop";
        /// <summary>
        /// These three strings are the only values _CheckTaskLoopType accepts for CreateTaskLoop's
        /// taskLoopType. The same string is then passed unchanged to the native create call, so the
        /// spelling must match what the native side expects.
        /// </summary>
        public static string BridgeWsTaskLoop = "OT_BridgeWsTaskLoop";
        public static string UdpTaskLoop = "OT_UdpTaskLoop";

        /// <summary>
        /// Size of m_Buffer and the capacity passed to every native content read, so a single HTTP
        /// body, WebSocket or UDP frame, close reason, or stat table or content string is read into
        /// at most 65536 bytes.
        /// </summary>
        protected static int BUFFER_MAX = 65536; // 64K
        /// <summary>
        /// Size of the id and type scratch arrays and the capacity passed to native calls that
        /// write task ids, type tags or error strings.
        /// </summary>
        protected static int STRINGBUILDER_MAX = 4096;

        /// <summary>
        /// Set by SetStatCallBackListener; while it is null, _UpdateStat returns early and leaves
        /// the native stat queue undrained.
        /// </summary>
        protected IStatListener _StatListener = null;
        /// <summary>
        /// Name of the native queue that _UpdateStat reads. It is never added to _TaskLoopMap, so
        /// the per-loop dispatch in Update never touches it.
        /// </summary>
        public const string STAT_TASKLOOP = "ON_StatTaskLoop";

        /// <summary>
        /// Kind of a registered loop, chosen from the type string at creation and used by Update to
        /// pick which _Update method drains it.
        /// </summary>
        public enum ETaskLoopType
        {
            TaskLoopType_Unknown,
            TaskLoopType_Http,
            TaskLoopType_WebSocket,
            TaskLoopType_Udp,
            TaskLoopType_Socket,
        }
        /// <summary>
        /// Registry of loops created through CreateTaskLoop, keyed by loop name. Most public calls
        /// do nothing for a name missing from it, and its entries are kept in step with the three
        /// reconnect dictionaries.
        /// </summary>
        protected Dictionary<string, ETaskLoopType> _TaskLoopMap = new Dictionary<string, ETaskLoopType>();

        /// <summary>
        /// Names queued by DestroyTaskLoop and destroyed at the start of the next Update, before
        /// any loop is dispatched; the same name may be queued more than once.
        /// </summary>
        protected Queue<string> _RemovedTaskLoops = new Queue<string>();

        #endregion

        #region 构造、初始化、更新、销毁
        /// <summary>
        /// Static slot for the single registered instance; the constructor fills it only when it is
        /// empty and OnApplicationQuit empties it again.
        /// </summary>
        protected static NetSDKBridge _NetSdkBridge = null;

        /// <summary>
        /// The first instance built registers itself in _NetSdkBridge. A later instance, built
        /// while one is registered, is not stored.
        /// </summary>
        public NetSDKBridge()
        {
            if (_NetSdkBridge == null)
            {
                _NetSdkBridge = this;
            }
            else
            {
                // Reached when an instance already occupies the static slot. The assert flags it,
                // and OnApplicationQuit then runs on this new object, whose state is still Null,
                // so the Inited check there decides whether it does anything.
                Debugger.Assert(false, "");
                OnApplicationQuit();
            }
        }

        public EManagerState GetState()
        {
            return _EMgrState;
        }

        public virtual void Start(
            string packageName , 
            string gameName)
        {
            // Runs only from Null (a new bridge) or Uninited, so repeat calls are ignored.
            // OnApplicationQuit returns the state to Uninited, after which Start can initialise
            // again.
            if (_EMgrState == EManagerState.MgrState_Null || _EMgrState == EManagerState.MgrState_Uninited)
            {
                // Native initialisation happens before the state changes, so the state reads
                // Inited only after u2_init has been called.
                NetDllWrapper.u2_init(packageName, gameName);

                _EMgrState = EManagerState.MgrState_Inited;

                _ClearReconnectInfo();
            }
        }

        /// <summary>
        /// Per-frame pump. Order matters: queued destroys run first, so a loop destroyed during the
        /// previous frame is not dispatched again; each loop is then drained by type; stats are
        /// handled last.
        /// </summary>
        public virtual void Update()
        {
            // Before Start or after OnApplicationQuit nothing is polled, and queued destroys wait.
            if (_EMgrState != EManagerState.MgrState_Inited)
                return;

            // remove task loops
            if (_RemovedTaskLoops.Count > 0)
            {
                // Destroys are deferred to here because listeners and callbacks run inside the
                // foreach over _TaskLoopMap below; removing a key from a Dictionary during that
                // enumeration would make the enumerator throw InvalidOperationException. A name
                // queued twice is harmless, as _RealDestroyTaskLoop rechecks the map.
                foreach (var taskloopname in _RemovedTaskLoops)
                {
                    _RealDestroyTaskLoop(taskloopname);
                }
                // Cleared only after every queued name has been handled, so each queued destroy
                // runs once per Update.
                _RemovedTaskLoops.Clear();
            }

            // update loop task
            foreach (var taskloop in _TaskLoopMap)
            {
                // Dispatch by the type stored at creation. Socket and Unknown entries are only
                // logged each frame; their queues are not read.
                var name = taskloop.Key;

                ETaskLoopType _type = _TaskLoopMap[name];
                if (_type == ETaskLoopType.TaskLoopType_Http)
                {
                    _UpdateHttp(name);
                }
                else if (_type == ETaskLoopType.TaskLoopType_WebSocket)
                {
                    _UpdateWs(name);
                }
                else if (_type == ETaskLoopType.TaskLoopType_Udp)
                {
                    _UpdateUdp(name);
                }
                else if (_type == ETaskLoopType.TaskLoopType_Socket)
                {
                    Debugger.Log($"[u2] Socket not support now, task loop name = {name}");
                }
                else
                {
                    Debugger.Log($"[u2] Unknown task loop type, task loop name = {name}");
                }
            }
            // Runs once per Update after all loops, independent of how many loops exist.
            _UpdateStat();
        }

        /// <summary>
        /// Only an Inited bridge tears down. Clearing _NetSdkBridge lets a new instance register
        /// itself afterwards.
        /// </summary>
        public virtual void OnApplicationQuit()
        {
            if (_EMgrState == EManagerState.MgrState_Inited)
            {
                // Native teardown comes first; the managed maps are emptied afterwards so they do
                // not name loops that no longer exist natively.
                NetDllWrapper.u2_destroy();

                // The native loops are gone, so their names, queued destroys, reconnect state and
                // listeners go too; a later Start creates them anew.
                _TaskLoopMap.Clear();
                _RemovedTaskLoops.Clear();
                _ReconnectCounts.Clear();
                _ReconnectReason.Clear();
                _ReconnectReasonInfos.Clear();
                _WsListenerMap.Clear();
                _UdpListenerMap.Clear();

                _EMgrState = EManagerState.MgrState_Uninited;

                // Empties the static slot so that the next constructed bridge registers itself as
                // the single instance.
                _NetSdkBridge = null;

                _ClearReconnectInfo();
            }
        }

        /// <summary>
        /// Forwards pause and resume to the native layer for all loops at once; it does nothing
        /// unless the bridge is Inited.
        /// </summary>
        public virtual void OnApplicationPause(bool isPause)
        {
            if (_EMgrState != EManagerState.MgrState_Inited)
                return;

            // Every loop's retry count and cause are reset before pausing or resuming, so a
            // failure after resume starts a fresh retry budget instead of continuing an earlier
            // chain.
            _ClearReconnectInfo();

            if (isPause)
                NetDllWrapper.u2_pause();
            else
                NetDllWrapper.u2_resume();

        }
        public void OnApplicationFocus(bool hasFocus)
        {
            if (_EMgrState != EManagerState.MgrState_Inited)
                return;

        }

        #endregion
        #region Task Loop.
        /// <summary>
        /// Maps a type string to its loop kind by exact, case-sensitive string equality. Only the
        /// three static names map; any other string yields Unknown, which CreateTaskLoop rejects. A
        /// null argument would throw, since Equals is called on it.
        /// </summary>
        protected ETaskLoopType _CheckTaskLoopType(string taskLoopType)
        {
            if (taskLoopType.Equals(ActiveHttpTaskLoop))
            {
                return ETaskLoopType.TaskLoopType_Http;
            }
            else if (taskLoopType.Equals(BridgeWsTaskLoop))
            {
                return ETaskLoopType.TaskLoopType_WebSocket;
            }
            else if (taskLoopType.Equals(UdpTaskLoop))
            {
                return ETaskLoopType.TaskLoopType_Udp;
            }
            return ETaskLoopType.TaskLoopType_Unknown;
        }

        /// <summary>
        /// Registers a loop once per name: a second call with an existing name, even with a
        /// different type, does nothing. The listener maps are not filled here; the
        /// Set*CallBackListener methods do that.
        /// </summary>
        public void CreateTaskLoop(string taskLoopType, string taskLoopName)
        {
            if (!_TaskLoopMap.ContainsKey(taskLoopName))
            {
                // The type is checked before the native call, so an unknown type creates nothing
                // natively and adds nothing to the maps.
                ETaskLoopType type = _CheckTaskLoopType(taskLoopType);
                if (type == ETaskLoopType.TaskLoopType_Unknown)
                {
                    Debugger.Log("[u2] unknown task loop type.");
                    return;
                }

                // The native loop is created first and the managed entries follow, so the maps
                // only hold names the native side was asked to create.
                NetDllWrapper.u2_createTaskLoop(taskLoopType, taskLoopName);

                // All four dictionaries get an entry together. The reconnect lookups in _UpdateWs
                // and _UpdateUdp index them directly and rely on this, starting at count 0, cause
                // Unknown and empty text.
                _TaskLoopMap.Add(taskLoopName, type);
                _ReconnectCounts.Add(taskLoopName, 0);
                _ReconnectReason.Add(taskLoopName, EReconnectReason.Unknown);
                _ReconnectReasonInfos.Add(taskLoopName, string.Empty);
            }
        }

        /// <summary>
        /// Only queues the name; the loop stays in _TaskLoopMap, keeps running and still receives
        /// calls until the next Update runs _RealDestroyTaskLoop. Names not registered are ignored.
        /// </summary>
        public void DestroyTaskLoop(string taskLoopName)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                _RemovedTaskLoops.Enqueue(taskLoopName);
            }
        }
        /// <summary>
        /// Performs a queued destroy: the native loop goes first, then every managed entry for the
        /// name, including its WebSocket or UDP listener, so a recreated loop with the same name
        /// needs its listener set again.
        /// </summary>
        protected void _RealDestroyTaskLoop(string taskLoopName)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                // The ContainsKey check above makes repeat calls for the same name do nothing,
                // which covers a name queued twice by DestroyTaskLoop.
                NetDllWrapper.u2_destroyTaskLoop(taskLoopName);

                _TaskLoopMap.Remove(taskLoopName);
                _ReconnectCounts.Remove(taskLoopName);
                _ReconnectReason.Remove(taskLoopName);
                _ReconnectReasonInfos.Remove(taskLoopName);
                _WsListenerMap.Remove(taskLoopName);
                _UdpListenerMap.Remove(taskLoopName);
            }
        }

        /// <summary>
        /// Starts a loop on behalf of the caller. The reconnect state is reset first, so the next
        /// open event is reported as a first open rather than a reconnect.
        /// </summary>
        public void RunTaskLoop(string taskLoopName)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                _ReconnectReason[taskLoopName] = EReconnectReason.Unknown;
                _ReconnectCounts[taskLoopName] = 0;
                _ReconnectReasonInfos[taskLoopName] = string.Empty;

                NetDllWrapper.u2_runTaskLoop(taskLoopName);
            }
        }

        /// <summary>
        /// Restarts a loop without touching reconnect state. _UpdateWs and _UpdateUdp use it for
        /// automatic retries so the stored count and cause survive until the next open or final
        /// failure event reads them.
        /// </summary>
        public void RerunTaskLoop(string taskLoopName)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                NetDllWrapper.u2_runTaskLoop(taskLoopName);
            }
        }

        /// <summary>
        /// Asks the native loop to quit but keeps the name registered; the managed entries remain
        /// until DestroyTaskLoop is used.
        /// </summary>
        public void QuitTaskLoop(string taskLoopName)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                NetDllWrapper.u2_quitTaskLoop(taskLoopName);
            }
        }

        /// <summary>
        /// After pausing natively, the loop's retry count and cause are reset, so any retry chain
        /// in progress is forgotten.
        /// </summary>
        public void PauseTaskLoop(string taskLoopName)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                NetDllWrapper.u2_pauseTaskLoop(taskLoopName);

                // lastest status.
                _ReconnectCounts[taskLoopName] = 0;
                _ReconnectReason[taskLoopName] = EReconnectReason.Unknown;
                _ReconnectReasonInfos[taskLoopName] = string.Empty;
            }
        }

        /// <summary>
        /// Reconnect state is reset before the native resume, so events raised after resuming are
        /// judged against a clean state.
        /// </summary>
        public void ResumeTaskLoop(string taskLoopName)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {

                _ReconnectCounts[taskLoopName] = 0;
                _ReconnectReason[taskLoopName] = EReconnectReason.Unknown;
                _ReconnectReasonInfos[taskLoopName] = string.Empty;
                NetDllWrapper.u2_resumeTaskLoop(taskLoopName);

            }
        }

        /// <summary>
        /// Native per-loop setting, forwarded only for loops registered in _TaskLoopMap.
        /// </summary>
        public void SetStopThreadOnPause(string taskLoopName ,bool stop)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                NetDllWrapper.u2_setStopThreadOnPause(taskLoopName,stop);
            }
        }

        public void SetRunThreadOnResume(string taskLoopName, bool run)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                NetDllWrapper.u2_setRunThreadOnResume(taskLoopName, run);
            }
        }

        /// <summary>
        /// Global native setting with no loop name and no state check.
        /// </summary>
        public void SetPauseAliveTime(int pauseAliveTime)
        {
            NetDllWrapper.u2_setPauseAliveTime(pauseAliveTime);
        }

        /// <summary>
        /// Passed straight to the native layer without checking _TaskLoopMap, so it can be called
        /// for any name.
        /// </summary>
        public void ClearRecvTasks(string taskLoopName)
        {
            NetDllWrapper.u2_clearRecvTasks(taskLoopName);
        }
        #endregion

        #region 重连相关
        /// <summary>
        /// Cause of the automatic retry in progress for a loop. Unknown means no retry chain is
        /// active. The open and connect-error handlers read it to decide which listener event to
        /// raise.
        /// </summary>
        protected enum EReconnectReason
        {
            Unknown,
            ConnectError,
            CloseElse,
            TimeOut
        }
        /// <summary>
        /// Per-loop cause of the current retry chain; reset to Unknown by a successful open,
        /// RunTaskLoop, pause, resume and _ClearReconnectInfo.
        /// </summary>
        protected Dictionary<string, EReconnectReason> _ReconnectReason = new Dictionary<string, EReconnectReason>();
        /// <summary>
        /// Per-loop reason text for the current chain: the timeout label or the close reason
        /// decoded from the native close entry. It is handed to OnWsClosedByElse or
        /// OnUdpClosedByElse when retries end.
        /// </summary>
        protected Dictionary<string, string> _ReconnectReasonInfos = new Dictionary<string, string>();
        /// <summary>
        /// Per-loop number of automatic retries already asked of the listener. It is compared
        /// against WS_RECONNECT_MAX or UDP_RECONNECT_MAX before each retry.
        /// </summary>
        protected Dictionary<string, int> _ReconnectCounts = new Dictionary<string, int>();

        /// <summary>
        /// Resets all three reconnect dictionaries for every known loop. It walks the keys of
        /// _ReconnectCounts and relies on the other two dictionaries holding the same keys, which
        /// CreateTaskLoop and _RealDestroyTaskLoop keep true.
        /// </summary>
        protected void _ClearReconnectInfo()
        {
            // The keys are copied into a list first, so the writes below never happen while the
            // live key collection of _ReconnectCounts is being enumerated.
            var taskLoopNames = new List<string>(_ReconnectCounts.Keys);
            foreach (var name in taskLoopNames)
            {
                _ReconnectCounts[name] = 0;
                _ReconnectReason[name] = EReconnectReason.Unknown;
                _ReconnectReasonInfos[name] = string.Empty;
            }
        }
        #endregion
        #region HTTP
        /// <summary>
        /// The request type is passed to the native layer as its integer value; headers are kept
        /// per loop and per request type on the native side.
        /// </summary>
        public void AddHttpHeader(string taskLoopName, EHttpType httpReqType, string header, string value)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                NetDllWrapper.u2_addHttpHeader(taskLoopName, (int)httpReqType, header, value);
            }
        }

        /// <summary>
        /// Clears the native headers for one loop and request type; unregistered names are ignored.
        /// </summary>
        public void ClearHttpHeader(string taskLoopName, EHttpType httpReqType)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                NetDllWrapper.u2_clearHttpHeader(taskLoopName, (int)httpReqType);
            }
        }

        /// <summary>
        /// Both timeouts are forwarded as given; no unit conversion or range check happens here.
        /// </summary>
        public void SetHttpTimeout(string taskLoopName, int timeout4Connect, int timeout4Read)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                NetDllWrapper.u2_setHttpTimeout(taskLoopName, timeout4Connect, timeout4Read);
            }
        }

        /// <summary>
        /// Posts an HTTP request and returns the native task id, or an empty string when the native
        /// side reports the loop inactive. In that case no callback is registered.
        /// </summary>
        public string PostHttpTask(string taskLoopName, EHttpType httpReqType, string url, string content, HttpCallback callback)
        {
            // Unlike the immediate variants, this checks the native active flag rather than
            // _TaskLoopMap, so a registered but stopped loop refuses the post.
            if (NetDllWrapper.u2_isTaskLoopActive(taskLoopName))
            {
                byte[] outContentArray = new byte[STRINGBUILDER_MAX];
                // The native call writes the task id into outContentArray and returns its length
                // in bytes.
                int outContentArrayLen = NetDllWrapper.u2_postHttpTask(taskLoopName, (int)httpReqType, url, content, outContentArray, STRINGBUILDER_MAX);

                // The whole 4096-byte array is decoded and then cut to the returned length. For
                // example, if the native side writes "abc" and returns 3, the decoded
                // 4096-character string becomes "abc".
                string taskId = System.Text.Encoding.ASCII.GetString(outContentArray);
                taskId = taskId.Substring(0, outContentArrayLen);
                // The callback is keyed by that id. _UpdateHttp later reads the same id from the
                // receive queue and uses it to find the callback.
                _RegisterHttpCallback(taskId, callback);

                return taskId;
            }
            return string.Empty;
        }

        /// <summary>
        /// Same flow as the string overload, with the body passed as a byte array and an explicit
        /// length instead of a string.
        /// </summary>
        public string PostHttpTask(string taskLoopName, EHttpType httpReqType, string url, byte[] content, int contentLen, HttpCallback callback)
        {
            if (NetDllWrapper.u2_isTaskLoopActive(taskLoopName))
            {
                byte[] outContentArray = new byte[STRINGBUILDER_MAX];
                int outContentArrayLen = NetDllWrapper.u2_postHttpTask_Array(taskLoopName, (int)httpReqType, url, content, contentLen, outContentArray, STRINGBUILDER_MAX);

                string taskId = System.Text.Encoding.ASCII.GetString(outContentArray);
                taskId = taskId.Substring(0, outContentArrayLen);
                _RegisterHttpCallback(taskId, callback);

                return taskId;
            }
            return string.Empty;
        }

        /// <summary>
        /// Accepts the post when the name is registered in _TaskLoopMap; unlike PostHttpTask, it
        /// does not ask the native layer whether the loop is active.
        /// </summary>
        public string PostImmediateHttpTask(string taskLoopName, EHttpType httpReqType, string url, string content, HttpCallback callback)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                byte[] outContentArray = new byte[STRINGBUILDER_MAX];
                int outContentArrayLen = NetDllWrapper.u2_postImmediateHttpTask(taskLoopName, (int)httpReqType, url, content, outContentArray, STRINGBUILDER_MAX);

                string taskId = System.Text.Encoding.ASCII.GetString(outContentArray);
                taskId = taskId.Substring(0, outContentArrayLen);
                _RegisterHttpCallback(taskId, callback);

                return taskId;
            }
            return string.Empty;
        }

        /// <summary>
        /// Byte-array body counterpart of the immediate post; the id handling and callback
        /// registration are the same as above.
        /// </summary>
        public string PostImmediateHttpTask(string taskLoopName, EHttpType httpReqType, string url, byte[] content, int contentLen, HttpCallback callback)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                byte[] outContentArray = new byte[STRINGBUILDER_MAX];
                int outContentArrayLen = NetDllWrapper.u2_postImmediateHttpTask_Array(taskLoopName, (int)httpReqType, url, content, contentLen, outContentArray, STRINGBUILDER_MAX);

                string taskId = System.Text.Encoding.ASCII.GetString(outContentArray);
                taskId = taskId.Substring(0, outContentArrayLen);
                _RegisterHttpCallback(taskId, callback);

                return taskId;
            }
            return string.Empty;
        }

        #region HTTP CALLBACK

        /// <summary>
        /// Pending HTTP callbacks keyed by task id. Each entry is removed when its response is
        /// dispatched, so it exists only between the post and the response.
        /// </summary>
        protected Dictionary<string, HttpCallback> _CallbackMap = new Dictionary<string, HttpCallback>();

        /// <summary>
        /// On a duplicate id the first callback stays and the new one is dropped with a log line;
        /// that dropped callback will never be invoked.
        /// </summary>
        protected void _RegisterHttpCallback(string reqTaskGuid, HttpCallback callback)
        {
            if (_CallbackMap.ContainsKey(reqTaskGuid))
            {
                Debugger.Log($"[u2] duplication http task id = {reqTaskGuid}");
            }
            else
            {
                _CallbackMap.Add(reqTaskGuid, callback);
            }
        }
        /// <summary>
        /// Removing an id that is not present does nothing.
        /// </summary>
        protected void _RemoveHttpCallback(string reqTaskGuid)
        {
            if (_CallbackMap.ContainsKey(reqTaskGuid))
            {
                _CallbackMap.Remove(reqTaskGuid);
            }
        }
        /// <summary>
        /// Looks up the callback for the response's task id. A response whose id was never
        /// registered, or was already handled, is dropped without a call.
        /// </summary>
        protected void _InvokeHttpCallback(HttpResponse resp)
        {
            if (_CallbackMap.ContainsKey(resp.szReqTaskGuid))
            {
                var callback = _CallbackMap[resp.szReqTaskGuid];
                // The entry is removed before the callback runs, so each callback fires at most
                // once, even if it throws or posts new requests.
                _RemoveHttpCallback(resp.szReqTaskGuid);

                // A null callback registered with the request is consumed and logged here rather
                // than invoked.
                if (callback == null)
                {
                    Debugger.Log($"[u2] no http callback, req task guid = {resp.szReqTaskGuid}");
                    return;
                }

                callback(resp);
            }
        }
        #endregion
        #endregion
        #region WEBSOCKET

        /// <summary>
        /// Shared scratch buffer for every content read: HTTP bodies, WebSocket and UDP frames,
        /// close reasons and stat strings. Each read overwrites it, so its bytes are valid only
        /// until the next read.
        /// </summary>
        protected byte[] m_Buffer = new byte[BUFFER_MAX];
        /// <summary>
        /// One listener per WebSocket loop name, set by SetWsCallBackListener and removed when the
        /// loop is destroyed or the bridge quits.
        /// </summary>
        protected Dictionary<string, IWsListener> _WsListenerMap = new Dictionary<string, IWsListener>();
        /// <summary>
        /// Maximum automatic retries per failure chain before the final event is raised. With the
        /// default 1, one retry is offered; with 0, the count check 0 &lt; 0 fails and the listener
        /// is never asked.
        /// </summary>
        protected int WS_RECONNECT_MAX = 1;

        /// <summary>
        /// ASCII bytes of the event-type tags the native WebSocket queue reports; _UpdateWs
        /// compares the type cache against each one to pick a branch. An entry that matches none is
        /// treated as a data frame.
        /// </summary>
        protected static readonly byte[] BYTE_OT_WsOpenRST = System.Text.Encoding.ASCII.GetBytes("OT_WsOpenRST");
        protected static readonly byte[] BYTE_OT_WsConnectErrorRST = System.Text.Encoding.ASCII.GetBytes("OT_WsConnectErrorRST");
        protected static readonly byte[] BYTE_OT_WsConnectCancelRST = System.Text.Encoding.ASCII.GetBytes("OT_WsConnectCancelRST");
        protected static readonly byte[] BYTE_OT_WsCloseSelfRST = System.Text.Encoding.ASCII.GetBytes("OT_WsCloseSelfRST");
        protected static readonly byte[] BYTE_OT_WsClosePauseRST = System.Text.Encoding.ASCII.GetBytes("OT_WsClosePauseRST");
        protected static readonly byte[] BYTE_OT_WsCloseTimeoutRST = System.Text.Encoding.ASCII.GetBytes("OT_WsCloseTimeoutRST");
        protected static readonly byte[] BYTE_OT_WsCloseBackgroundRST = System.Text.Encoding.ASCII.GetBytes("OT_WsCloseBackgroundRST");
        protected static readonly byte[] BYTE_OT_WsCloseElseRST = System.Text.Encoding.ASCII.GetBytes("OT_WsCloseElseRST");
        protected static readonly byte[] BYTE_OT_WsOverstockRiseRST = System.Text.Encoding.ASCII.GetBytes("OT_WsOverstockRiseRST");
        protected static readonly byte[] BYTE_OT_WsOverstockDropRST = System.Text.Encoding.ASCII.GetBytes("OT_WsOverstockDropRST");
        protected static readonly byte[] BYTE_OT_WsOverstockMaxRST = System.Text.Encoding.ASCII.GetBytes("OT_WsOverstockMaxRST");

        /// <summary>
        /// Scratch arrays for the front entry's id and type tag. _UpdateWs zeroes them before each
        /// read, so bytes from a longer earlier value never trail a shorter new one.
        /// </summary>
        protected byte[] m_WsTaskGuidCache = new byte[STRINGBUILDER_MAX];
        protected byte[] m_WsTaskTypeCache = new byte[STRINGBUILDER_MAX];

        /// <summary>
        /// Sends text or binary content on a WebSocket loop, but only while the native side reports
        /// the loop active; otherwise the content is dropped without notice.
        /// </summary>
        public void PostWsTask(string taskLoopName, string content, bool isBinary)
        {
            if (NetDllWrapper.u2_isTaskLoopActive(taskLoopName))
            {
                NetDllWrapper.u2_postWebSocketTask(taskLoopName, content, isBinary);
            }
        }

        /// <summary>
        /// Byte-array variant that sends only the first len bytes of content, under the same active
        /// check.
        /// </summary>
        public void PostWsTask(string taskLoopName, byte[] content, int len, bool isBinary)
        {
            if (NetDllWrapper.u2_isTaskLoopActive(taskLoopName))
            {
                NetDllWrapper.u2_postWebSocketTask_Array(taskLoopName, content, len, isBinary);
            }
        }

        /// <summary>
        /// Like the other WebSocket setters below, it does not check _TaskLoopMap; the name goes
        /// straight to the native call.
        /// </summary>
        public void SetWsTimeout(string taskLoopName, int connectTimeout, int respTimeout)
        {
            NetDllWrapper.u2_setWebSocketTimeout(taskLoopName, connectTimeout, respTimeout);
        }

        /// <summary>
        /// The three thresholds are forwarded as given. Crossing them natively is what produces the
        /// overstock rise, drop and max entries that _UpdateWs passes to the listener.
        /// </summary>
        public void SetWsThreshold(string taskLoopName, int rise, int drop, int max)
        {
            NetDllWrapper.u2_setWebSocketThreshold(taskLoopName, rise, drop, max);
        }

        /// <summary>
        /// Forwarded as given, without any unit conversion or range check.
        /// </summary>
        public void SetWsHeartBeat(string taskLoopName, int period)
        {
            NetDllWrapper.u2_setWebSocketHeartBeat(taskLoopName, period);
        }

        public void SetWsHeartBeatData(string taskLoopName, string content)
        {
            NetDllWrapper.u2_setWebSocketHeartBeatData(taskLoopName, content);
        }

        /// <summary>
        /// Sets the loop's WebSocket URL on the native side.
        /// </summary>
        public void SetWsUrl(string taskLoopName, string url)
        {
            NetDllWrapper.u2_setWebSocketUrl(taskLoopName, url);
        }

        /// <summary>
        /// The first listener wins. A second registration for the same name is logged and ignored,
        /// never replacing it, until the loop is destroyed.
        /// </summary>
        public void SetWsCallBackListener(string taskLoopName, IWsListener listener)
        {
            if (_WsListenerMap.ContainsKey(taskLoopName))
            {
                Debugger.Log($"[u2] Socket listener of '{taskLoopName}' already exists.");
            }
            else
            {
                _WsListenerMap.Add(taskLoopName, listener);
            }
        }

        /// <summary>
        /// Applies to every WebSocket loop, not to one name; it also affects retry chains already
        /// in progress, since the limit is read at each failure.
        /// </summary>
        public void SetWsReconnectCount(int count)
        {
            WS_RECONNECT_MAX = count;
        }

        #endregion

        #region UDP

        /// <summary>
        /// UDP counterparts of the WebSocket id and type scratch arrays, zeroed before each read in
        /// _UpdateUdp.
        /// </summary>
        protected byte[] m_UdpTaskGuidCache = new byte[STRINGBUILDER_MAX];
        protected byte[] m_UdpTaskTypeCache = new byte[STRINGBUILDER_MAX];

        /// <summary>
        /// Retry limit for UDP failure chains, read exactly like WS_RECONNECT_MAX; the default of 1
        /// allows one retry per chain.
        /// </summary>
        protected int UDP_RECONNECT_MAX = 1;
        /// <summary>
        /// One listener per UDP loop name, filled by SetUdpCallBackListener and emptied with the
        /// loop.
        /// </summary>
        protected Dictionary<string, IUdpListener> _UdpListenerMap = new Dictionary<string, IUdpListener>();

        /// <summary>
        /// ASCII bytes of the UDP event-type tags that _UpdateUdp matches against; there are no
        /// cancel or overstock tags on this side.
        /// </summary>
        protected static readonly byte[] BYTE_OT_UdpOpenRST = System.Text.Encoding.ASCII.GetBytes("OT_UdpOpenRST");
        protected static readonly byte[] BYTE_OT_UdpConnectErrorRST = System.Text.Encoding.ASCII.GetBytes("OT_UdpConnectErrorRST");
        protected static readonly byte[] BYTE_OT_UdpCloseSelfRST = System.Text.Encoding.ASCII.GetBytes("OT_UdpCloseSelfRST");
        protected static readonly byte[] BYTE_OT_UdpClosePauseRST = System.Text.Encoding.ASCII.GetBytes("OT_UdpClosePauseRST");
        protected static readonly byte[] BYTE_OT_UdpCloseTimeoutRST = System.Text.Encoding.ASCII.GetBytes("OT_UdpCloseTimeoutRST");
        protected static readonly byte[] BYTE_OT_UdpCloseBackgroundRST = System.Text.Encoding.ASCII.GetBytes("OT_UdpCloseBackgroundRST");
        protected static readonly byte[] BYTE_OT_UdpCloseElseRST = System.Text.Encoding.ASCII.GetBytes("OT_UdpCloseElseRST");

        // 发送数据
        public void PostUdpTask(string taskLoopName, byte[] content, int len)
        {
            // Posts only while the native side reports the loop active; otherwise the data is
            // dropped without notice.
            if (NetDllWrapper.u2_isTaskLoopActive(taskLoopName))
            {
                NetDllWrapper.u2_postSocketTask(taskLoopName, content, len, true);
            }
        }

        // 设置
        public void SetUdpTimeout(string taskLoopName, int respTimeout)
        {
            // Not checked against _TaskLoopMap, like the other UDP setters here.
            NetDllWrapper.u2_setUdpTimeout(taskLoopName, respTimeout);
        }


        public void SetUdpHeartBeat(string taskLoopName, int period)
        {
            NetDllWrapper.u2_setUdpHeartBeat(taskLoopName, period);
        }

        public void SetUdpHeartBeatData(string taskLoopName, string content)
        {
            NetDllWrapper.u2_setUdpHeartBeatData(taskLoopName, content);
        }

        /// <summary>
        /// Address and port are passed separately to the native address setter.
        /// </summary>
        public void SetUdpUrl(string taskLoopName, string address, int port)
        {
            NetDllWrapper.u2_setUdpAddress(taskLoopName, address, port);
        }

        /// <summary>
        /// Same first-wins rule as the WebSocket setter: a second listener for a name is logged and
        /// ignored until the loop is destroyed.
        /// </summary>
        public void SetUdpCallBackListener(string taskLoopName, IUdpListener listener)
        {
            if (_UdpListenerMap.ContainsKey(taskLoopName))
            {
                Debugger.Log($"[u2] Socket listener of '{taskLoopName}' already exists.");
            }
            else
            {
                _UdpListenerMap.Add(taskLoopName, listener);
            }
        }

        /// <summary>
        /// Global for all UDP loops and read at each failure, so a change also affects chains
        /// already under way.
        /// </summary>
        public void SetUdpReconnectCount(int count)
        {
            UDP_RECONNECT_MAX = count;
        }

        #endregion

        #region 统计
        /// <summary>
        /// Passing null turns stat dispatch off, because _UpdateStat returns early when no listener
        /// is set.
        /// </summary>
        public void SetStatCallBackListener( IStatListener listener )
        {
            _StatListener = listener;
        }

        /// <summary>
        /// Toggles the native reporting flag that _UpdateStat reads through u2_isReport before
        /// draining anything.
        /// </summary>
        public void SetStatReport(bool report)
        {
            NetDllWrapper.u2_setReport(report);
        }
        #endregion

        #region 消息处理
        /// <summary>
        /// Scratch array that holds the front stat entry's id, zeroed before each read.
        /// </summary>
        protected byte[] m_StatTaskGuidCache = new byte[STRINGBUILDER_MAX];
        protected byte[] m_StatTaskTableCache = new byte[STRINGBUILDER_MAX];

        /// <summary>
        /// Drains one HTTP loop's receive queue. For each entry it reads the task id, builds an
        /// HttpResponse from either the success fields or the error fields, pops the entry and
        /// invokes the matching callback.
        /// </summary>
        protected virtual void _UpdateHttp(string taskLoopName)
        {
            // The count is read once, so responses that arrive while this loop runs wait for the
            // next Update.
            int count = NetDllWrapper.u2_getRecvTaskCount(taskLoopName);
            for (int i = 0; i < count; ++i)
            {
                var bridgeResp = new HttpResponse();

                // get http response
                byte[] taskIdCache = new byte[STRINGBUILDER_MAX];
                // Reads the id of the front entry; the front-entry queries below pass this id back
                // to the native layer.
                int taskIdCacheLen = NetDllWrapper.u2_frontHttpRecvTask(taskLoopName, taskIdCache, STRINGBUILDER_MAX);
                string taskId = System.Text.Encoding.ASCII.GetString(taskIdCache);
                taskId = taskId.Substring(0, taskIdCacheLen);
                // Success and failure both record the result code; only a failure reads an error
                // string, and only a success reads content.
                if (NetDllWrapper.u2_frontHttpRecvTask_success(taskLoopName, taskId))
                {
                    bridgeResp.bSuc = true;
                    bridgeResp.szReqTaskGuid = taskId;

                    int nContentLen = NetDllWrapper.u2_frontHttpRecvTask_content(taskLoopName, taskId, m_Buffer, BUFFER_MAX);
                    // aContent refers to the shared m_Buffer rather than a copy, and nContentLen
                    // gives the valid length. A callback that keeps the body must copy it before
                    // the next read overwrites the buffer.
                    bridgeResp.aContent = m_Buffer;
                    bridgeResp.nContentLen = nContentLen;
                    bridgeResp.lResultCode = NetDllWrapper.u2_frontHttpRecvTask_resultCode(taskLoopName, taskId);
                }
                else
                {
                    bridgeResp.bSuc = false;
                    bridgeResp.szReqTaskGuid = taskId;
                    bridgeResp.lResultCode = NetDllWrapper.u2_frontHttpRecvTask_resultCode(taskLoopName, taskId);

                    byte[] errorStrCache = new byte[STRINGBUILDER_MAX];
                    int errorStrLen = NetDllWrapper.u2_frontHttpRecvTask_error(taskLoopName, taskId, errorStrCache, STRINGBUILDER_MAX);
                    string errorStr = System.Text.Encoding.ASCII.GetString(errorStrCache);
                    bridgeResp.szErrorStr = errorStr.Substring(0, errorStrLen);
                }

                // The pop comes after every front query and before the callback, so the entry is
                // already off the queue even if the callback throws.
                NetDllWrapper.u2_popRecvTask(taskLoopName);

                // Responses whose id has no registered callback are dropped inside
                // _InvokeHttpCallback.
                _InvokeHttpCallback(bridgeResp);
            }
        }

        /// <summary>
        /// Drains one WebSocket loop's receive queue. It matches each entry's type tag against the
        /// known tags, runs the reconnect logic for failure tags, forwards other events to the
        /// listener, and treats unmatched tags as data frames.
        /// </summary>
        protected virtual void _UpdateWs(string taskLoopName)
        {
            IWsListener listener = null;
            // With no listener and an active loop, the method returns and entries stay queued
            // until a listener is set. With no listener and an inactive loop, it drains the queue:
            // every branch is skipped and each entry is popped.
            if (!_WsListenerMap.TryGetValue(taskLoopName, out listener) && NetDllWrapper.u2_isTaskLoopActive(taskLoopName))
            {
                Debugger.Log($"[u2] no socket listener for '{taskLoopName}', and task loop is active.");
                return;
            }

            // Read once, so entries added while this loop runs are handled in the next Update.
            int count = NetDllWrapper.u2_getRecvTaskCount(taskLoopName);
            for (int i = 0; i < count; ++i)
            {
                {
                    // task guid.
                    Array.Clear(m_WsTaskGuidCache, 0, m_WsTaskGuidCache.Length);
                    // Fetches the front entry's id; the type, content and timestamp queries below
                    // take this id cache as the key.
                    int m_WsTaskGuidCache_len = NetDllWrapper.u2_frontWebSocketRecvTask(taskLoopName, m_WsTaskGuidCache, STRINGBUILDER_MAX);

                    // task type.
                    Array.Clear(m_WsTaskTypeCache, 0, m_WsTaskTypeCache.Length);
                    // The tag is written into the zeroed type cache. _ByteArrayEquals then
                    // compares it against each tag constant over the constant's length.
                    m_WsTaskGuidCache_len = NetDllWrapper.u2_frontWebSocketRecvTask_type(taskLoopName, m_WsTaskGuidCache, m_WsTaskTypeCache, STRINGBUILDER_MAX);

                    // Open: the first notification of a successful connection, or of the
                    // connection made by an automatic retry.
                    if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsOpenRST))
                    {
                        if (listener != null)
                        {
                            // A chain started only by connect errors still ends in OnWsOpend,
                            // because a first connection that needed retries is reported as an
                            // open. After a timeout or close-else retry, the open is reported as
                            // OnWsReconnect.
                            if (_ReconnectReason[taskLoopName] == EReconnectReason.Unknown
                                || _ReconnectReason[taskLoopName] == EReconnectReason.ConnectError)
                            {
                                Debugger.Log($"[u2] OT_WsOpenRST {taskLoopName}");
                                listener.OnWsOpend(taskLoopName);
                            }
                            else
                            {
                                Debugger.Log($"[u2] OT_WsReconnectedRST {taskLoopName}, times = {_ReconnectCounts[taskLoopName]}");
                                listener.OnWsReconnect(taskLoopName);
                            }

                            // lastest status.
                            _ReconnectCounts[taskLoopName] = 0;
                            // A successful open ends any retry chain, so the next failure starts
                            // again from count 0.
                            _ReconnectReason[taskLoopName] = EReconnectReason.Unknown;
                            _ReconnectReasonInfos[taskLoopName] = string.Empty;
                        }
                    }
                    else if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsConnectErrorRST))
                    {
                        if (listener != null)
                        {
                            // Example with WS_RECONNECT_MAX = 1: at count 0 the check passes, the
                            // count becomes 1 and the listener is asked. At the next connect
                            // error, 1 < 1 fails and the final event is raised.
                            if (_ReconnectCounts[taskLoopName] < WS_RECONNECT_MAX)
                            {
                                // The count is incremented before the call, so the listener
                                // receives the number of the retry about to happen, starting at 1.
                                bool needReconnect = listener.PreWsTryReconnect(taskLoopName, "WsConnectError", (++_ReconnectCounts[taskLoopName]));
                                if (needReconnect)
                                {
                                    // The cause is set only when none is recorded. A retry begun
                                    // by a timeout or close-else keeps that original cause if its
                                    // connection then fails, and the final event below reflects
                                    // it.
                                    if ( _ReconnectReason[taskLoopName] == EReconnectReason.Unknown)
                                        _ReconnectReason[taskLoopName] = EReconnectReason.ConnectError;

                                    Debugger.Log($"[u2] start ws {taskLoopName} reconnect, times = {_ReconnectCounts[taskLoopName]}, reason = WsConnectError");

                                    // The reconnect state is kept: RerunTaskLoop does not reset
                                    // it, unlike RunTaskLoop.
                                    RerunTaskLoop(taskLoopName);
                                    // Popped here because continue skips the pop at the bottom of
                                    // the loop body; without it the same entry would stay at the
                                    // front.
                                    NetDllWrapper.u2_popRecvTask(taskLoopName);
                                    continue;
                                }
                            }

                            // Retries are exhausted or declined: the stored cause picks the final
                            // event. For example, after a timeout retry whose reconnection failed,
                            // the cause is still TimeOut, so OnWsClosedByTimeout is raised instead
                            // of OnWsConnectError.
                            if (_ReconnectReason[taskLoopName] == EReconnectReason.Unknown
                                || _ReconnectReason[taskLoopName] == EReconnectReason.ConnectError )
                            {
                                Debugger.Log($"[u2] OT_WsConnectErrorRST {taskLoopName} callback");
                                listener.OnWsConnectError(taskLoopName);
                            }
                            else if (_ReconnectReason[taskLoopName] == EReconnectReason.TimeOut)
                            {
                                Debugger.Log($"[u2] OT_WsCloseTimeoutRST {taskLoopName} callback");
                                // Reports the original timeout that began this chain rather than
                                // the later connect error.
                                listener.OnWsClosedByTimeout(taskLoopName);
                            }
                            else
                            {
                                Debugger.Log($"[u2] OT_WsCloseElseRST {taskLoopName} callback");
                                // Passes the close reason stored when the chain began, since this
                                // entry carries no reason of its own.
                                listener.OnWsClosedByElse(taskLoopName, _ReconnectReasonInfos[taskLoopName]);
                            }
                        }
                    }
                    else if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsConnectCancelRST))
                    {
                        if (listener != null)
                        {
                            Debugger.Log($"[u2] OT_WsConnectCancelRST {taskLoopName}");
                            // Forwarded directly; cancel does not change the reconnect state.
                            listener.OnWsConnectCancel(taskLoopName);
                        }
                    }
                    else if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsCloseSelfRST))
                    {
                        if (listener != null)
                        {
                            Debugger.Log($"[u2] OT_WsCloseSelfRST {taskLoopName}");
                            listener.OnWsClosedBySelf(taskLoopName);
                        }
                    }
                    else if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsClosePauseRST))
                    {
                        if (listener != null)
                        {
                            Debugger.Log($"[u2] OT_WsClosePauseRST {taskLoopName}");
                            listener.OnWsClosedByPause(taskLoopName);
                        }
                    }
                    else if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsCloseBackgroundRST))
                    {
                        if (listener != null)
                        {
                            Debugger.Log($"[u2] OT_WsCloseBackgroundRST {taskLoopName}");
                            listener.OnWsClosedByBackground(taskLoopName);
                        }
                    }
                    else if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsCloseTimeoutRST))
                    {
                        if (listener != null)
                        {
                            // Fixed label for this failure; it is passed to PreWsTryReconnect and
                            // stored as the chain's reason text.
                            string reason = "WsTimeOut";
                            if (_ReconnectCounts[taskLoopName] < WS_RECONNECT_MAX)
                            {
                                // Same count check and pre-increment as the connect-error branch,
                                // with a shared count, so retries for different causes within one
                                // chain draw on the same budget.
                                bool needReconnect = listener.PreWsTryReconnect(taskLoopName, reason, (++_ReconnectCounts[taskLoopName]));
                                if (needReconnect)
                                {
                                    // The cause is overwritten unconditionally here, so TimeOut
                                    // replaces any earlier cause and decides the final event if
                                    // this retry fails.
                                    _ReconnectReason[taskLoopName] = EReconnectReason.TimeOut;
                                    _ReconnectReasonInfos[taskLoopName] = reason;

                                    Debugger.Log($"[u2] start ws {taskLoopName} reconnect, times = {_ReconnectCounts[taskLoopName]}, reason = {reason}");

                                    RerunTaskLoop(taskLoopName);
                                    NetDllWrapper.u2_popRecvTask(taskLoopName);
                                    continue;
                                }
                            }

                            Debugger.Log($"[u2] OT_WsCloseTimeoutRST {taskLoopName}");
                            listener.OnWsClosedByTimeout(taskLoopName);

                        }
                    }
                    else if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsCloseElseRST))
                    {
                        if (listener != null)
                        {
                            // say reason.
                            int m_Buffer_len = NetDllWrapper.u2_frontWebSocketRecvTask_content(taskLoopName, m_WsTaskGuidCache, m_Buffer, BUFFER_MAX);
                            // The close reason is read into m_Buffer and decoded as UTF-8 over
                            // exactly the returned length before anything else reuses the buffer.
                            string reason = System.Text.Encoding.UTF8.GetString(m_Buffer, 0, m_Buffer_len);

                            // Retry handling mirrors the timeout branch, but records CloseElse and
                            // the decoded reason, which OnWsClosedByElse receives if a later
                            // connect error ends the chain.
                            if (_ReconnectCounts[taskLoopName] < WS_RECONNECT_MAX)
                            {
                                bool needReconnect = listener.PreWsTryReconnect(taskLoopName, reason, (++_ReconnectCounts[taskLoopName]));
                                if (needReconnect)
                                {
                                    _ReconnectReason[taskLoopName] = EReconnectReason.CloseElse;
                                    _ReconnectReasonInfos[taskLoopName] = reason;

                                    Debugger.Log($"[u2] start ws {taskLoopName} reconnect, times = {_ReconnectCounts[taskLoopName]}, reason = {reason}");

                                    RerunTaskLoop(taskLoopName);
                                    NetDllWrapper.u2_popRecvTask(taskLoopName);
                                    continue;
                                }
                            }

                            Debugger.Log($"[u2] OT_WsCloseElseRST {taskLoopName}, reason = {reason}");
                            listener.OnWsClosedByElse(taskLoopName, reason);
                        }
                    }
                    else if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsOverstockRiseRST))
                    {
                        if (listener != null)
                        {
                            Debugger.Log($"[u2] OT_WsOverstockRiseRST {taskLoopName}");
                            // The overstock events are forwarded directly and leave the reconnect
                            // state unchanged.
                            listener.OnWsOverstockRise(taskLoopName);
                        }
                    }
                    else if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsOverstockDropRST))
                    {
                        if (listener != null)
                        {
                            Debugger.Log($"[u2] OT_WsOverstockDropRST {taskLoopName}");
                            listener.OnWsOverstockDrop(taskLoopName);
                        }
                    }
                    else if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsOverstockMaxRST))
                    {
                        if (listener != null)
                        {
                            Debugger.Log($"[u2] OT_WsOverstockMaxRST {taskLoopName}");
                            listener.OnWsOverstockMax(taskLoopName);
                        }
                    }
                    else
                    {
                        if (listener != null)
                        {
                            // Any tag that matches none of the constants is a data frame: its
                            // payload is read into m_Buffer, and its receive time is read with the
                            // same id key.
                            int m_Buffer_len = NetDllWrapper.u2_frontWebSocketRecvTask_content(taskLoopName,
                                             m_WsTaskGuidCache,
                                             m_Buffer,
                                             BUFFER_MAX);
                            long recvTimestamp = NetDllWrapper.u2_frontWebSocketRecvTask_recvTime(taskLoopName, m_WsTaskGuidCache);

                            // The listener parses the shared buffer over m_Buffer_len bytes. A
                            // null result drops the frame, which is still popped at the bottom of
                            // the loop.
                            var data = listener._SplitWsRecieveData(taskLoopName, m_Buffer, m_Buffer_len);
                            if (data != null)
                            {
                                // The frame is copied into an array of exactly its length, because
                                // m_Buffer is overwritten by the next entry while the data object
                                // may be kept longer.
                                byte[] m_Buffer2 = new byte[m_Buffer_len];
                                Array.Copy(m_Buffer, m_Buffer2, m_Buffer_len);

                                // Origin data is attached and decoded before the listener sees the
                                // object, so OnWsRecieveData receives it already decoded.
                                data.SetOriginData(taskLoopName, m_Buffer2, recvTimestamp);
                                data.Decode();
                                listener.OnWsRecieveData(taskLoopName, data);
                            }
                        }
                    }
                }

                // Common pop for every branch that did not continue, including branches skipped
                // because the listener is null.
                NetDllWrapper.u2_popRecvTask(taskLoopName);
            }
        }

        /// <summary>
        /// Drains one UDP loop's receive queue with the same structure and reconnect rules as
        /// _UpdateWs. It uses the UDP tags, UDP_RECONNECT_MAX and the UDP listener, and has no
        /// cancel or overstock branches.
        /// </summary>
        protected virtual void _UpdateUdp(string taskLoopName)
        {
            IUdpListener listener = null;
            // Same guard as for WebSocket: with no listener, an active loop keeps its entries
            // queued, and an inactive one is drained without any callbacks.
            if (!_UdpListenerMap.TryGetValue(taskLoopName, out listener) && NetDllWrapper.u2_isTaskLoopActive(taskLoopName))
            {
                Debugger.Log($"[u2] no socket listener for '{taskLoopName}', and task loop is active.");
                return;
            }

            int count = NetDllWrapper.u2_getRecvTaskCount(taskLoopName);
            for (int i = 0; i < count; ++i)
            {
                {
                    // task guid.
                    Array.Clear(m_UdpTaskGuidCache, 0, m_UdpTaskGuidCache.Length);
                    int m_UdpTaskGuidCache_len = NetDllWrapper.u2_frontSocketRecvTask(taskLoopName, m_UdpTaskGuidCache, STRINGBUILDER_MAX);

                    // task type.
                    Array.Clear(m_UdpTaskTypeCache, 0, m_UdpTaskTypeCache.Length);
                    m_UdpTaskGuidCache_len = NetDllWrapper.u2_frontSocketRecvTask_type(taskLoopName, m_UdpTaskGuidCache, m_UdpTaskTypeCache, STRINGBUILDER_MAX);

                    // Open is reported as OnUdpOpend unless the chain was begun by a timeout or
                    // close-else, and any open resets the loop's reconnect state.
                    if (_ByteArrayEquals(m_UdpTaskTypeCache, BYTE_OT_UdpOpenRST))
                    {
                        if (listener != null)
                        {
                            if (_ReconnectReason[taskLoopName] == EReconnectReason.Unknown
                                || _ReconnectReason[taskLoopName] == EReconnectReason.ConnectError)
                            {
                                Debugger.Log($"[u2] OT_UdpOpenRST {taskLoopName}");
                                listener.OnUdpOpend(taskLoopName);
                            }
                            else
                            {
                                Debugger.Log($"[u2] OT_UdpReconnectedRST {taskLoopName}, times = {_ReconnectCounts[taskLoopName]}");
                                listener.OnUdpReconnect(taskLoopName);
                            }

                            // lastest status.
                            _ReconnectCounts[taskLoopName] = 0;
                            _ReconnectReason[taskLoopName] = EReconnectReason.Unknown;
                            _ReconnectReasonInfos[taskLoopName] = string.Empty;
                        }
                    }
                    else if (_ByteArrayEquals(m_UdpTaskTypeCache, BYTE_OT_UdpConnectErrorRST))
                    {
                        if (listener != null)
                        {
                            // With UDP_RECONNECT_MAX = 1, the first connect error asks
                            // PreUdpTryReconnect with 1, and a second one in the same chain goes
                            // to the final events below.
                            if (_ReconnectCounts[taskLoopName] < UDP_RECONNECT_MAX)
                            {
                                bool needReconnect = listener.PreUdpTryReconnect(taskLoopName, "UdpConnectError", (++_ReconnectCounts[taskLoopName]));
                                if (needReconnect)
                                {
                                    if (_ReconnectReason[taskLoopName] == EReconnectReason.Unknown)
                                        _ReconnectReason[taskLoopName] = EReconnectReason.ConnectError;

                                    Debugger.Log($"[u2] start udp  {taskLoopName} reconnect, times = {_ReconnectCounts[taskLoopName]}, reason = UdpConnectError");

                                    RerunTaskLoop(taskLoopName);
                                    NetDllWrapper.u2_popRecvTask(taskLoopName);
                                    continue;
                                }
                            }

                            if (_ReconnectReason[taskLoopName] == EReconnectReason.Unknown
                                || _ReconnectReason[taskLoopName] == EReconnectReason.ConnectError)
                            {
                                Debugger.Log($"[u2] OT_UdpConnectErrorRST {taskLoopName} callback");
                                listener.OnUdpConnectError(taskLoopName);
                            }
                            else if (_ReconnectReason[taskLoopName] == EReconnectReason.TimeOut)
                            {
                                Debugger.Log($"[u2] OT_UdpCloseTimeoutRST {taskLoopName} callback");
                                listener.OnUdpClosedByTimeout(taskLoopName);
                            }
                            else 
                            {
                                Debugger.Log($"[u2] OT_UdpCloseElseRST {taskLoopName} callback");
                                listener.OnUdpClosedByElse(taskLoopName, _ReconnectReasonInfos[taskLoopName]);
                            }
                        }
                    }
                    else if (_ByteArrayEquals(m_UdpTaskTypeCache, BYTE_OT_UdpCloseSelfRST))
                    {
                        if (listener != null)
                        {
                            Debugger.Log($"[u2] OT_UdpCloseSelfRST {taskLoopName}");
                            listener.OnUdpClosedBySelf(taskLoopName);
                        }
                    }
                    else if (_ByteArrayEquals(m_UdpTaskTypeCache, BYTE_OT_UdpClosePauseRST))
                    {
                        if (listener != null)
                        {
                            Debugger.Log($"[u2] OT_UdpClosePauseRST {taskLoopName}");
                            listener.OnUdpClosedByPause(taskLoopName);
                        }
                    }
                    else if (_ByteArrayEquals(m_UdpTaskTypeCache, BYTE_OT_UdpCloseBackgroundRST))
                    {
                        if (listener != null)
                        {
                            Debugger.Log($"[u2] OT_UdpCloseBackgroundRST {taskLoopName}");
                            listener.OnUdpClosedByBackground(taskLoopName);
                        }
                    }
                    else if (_ByteArrayEquals(m_UdpTaskTypeCache, BYTE_OT_UdpCloseTimeoutRST))
                    {
                        if (listener != null)
                        {
                            string reason = "UdpTimeOut";
                            // Same budget as the connect-error branch, since both increment the
                            // loop's one shared count.
                            if (_ReconnectCounts[taskLoopName] < UDP_RECONNECT_MAX)
                            {
                                bool needReconnect = listener.PreUdpTryReconnect(taskLoopName, reason, (++_ReconnectCounts[taskLoopName]));
                                if (needReconnect)
                                {
                                    _ReconnectReason[taskLoopName] = EReconnectReason.TimeOut;
                                    _ReconnectReasonInfos[taskLoopName] = reason;

                                    Debugger.Log($"[u2] start udp {taskLoopName} reconnect, times = {_ReconnectCounts[taskLoopName]}, reason = {reason}");

                                    RerunTaskLoop(taskLoopName);
                                    NetDllWrapper.u2_popRecvTask(taskLoopName);
                                    continue;
                                }
                            }

                            Debugger.Log($"[u2] OT_UdpCloseTimeoutRST {taskLoopName}");
                            listener.OnUdpClosedByTimeout(taskLoopName);
                        }
                    }
                    else if (_ByteArrayEquals(m_UdpTaskTypeCache, BYTE_OT_UdpCloseElseRST))
                    {
                        if (listener != null)
                        {
                            // say reason.
                            int m_Buffer_len = NetDllWrapper.u2_frontSocketRecvTask_content(taskLoopName, m_UdpTaskGuidCache, m_Buffer, BUFFER_MAX);
                            // The reason is decoded from the shared buffer over the returned
                            // length, then stored as the chain's text if a retry is accepted.
                            string reason = System.Text.Encoding.UTF8.GetString(m_Buffer, 0, m_Buffer_len);

                            if (_ReconnectCounts[taskLoopName] < UDP_RECONNECT_MAX)
                            {
                                bool needReconnect = listener.PreUdpTryReconnect(taskLoopName, reason, (++_ReconnectCounts[taskLoopName]));
                                if (needReconnect)
                                {
                                    _ReconnectReason[taskLoopName] = EReconnectReason.CloseElse;
                                    _ReconnectReasonInfos[taskLoopName] = reason;

                                    Debugger.Log($"[u2] start udp {taskLoopName} reconnect, times = {_ReconnectCounts[taskLoopName]}, reason = {reason}");

                                    RerunTaskLoop(taskLoopName);
                                    NetDllWrapper.u2_popRecvTask(taskLoopName);
                                    continue;
                                }
                            }

                            Debugger.Log($"[u2] OT_UdpCloseElseRST {taskLoopName}, reason = {reason}");
                            listener.OnUdpClosedByElse(taskLoopName, reason);
                        }
                    }
                    else
                    {
                        if (listener != null)
                        {
                            int m_Buffer_len = NetDllWrapper.u2_frontSocketRecvTask_content(taskLoopName,
                                             m_UdpTaskGuidCache,
                                             m_Buffer,
                                             BUFFER_MAX);
                            long recvTimestamp = NetDllWrapper.u2_frontSocketRecvTask_recvTime(taskLoopName, m_UdpTaskGuidCache);

                            // Same handling as a WebSocket data frame: a null result drops the
                            // frame, and otherwise an exact-length copy is decoded and passed to
                            // OnUdpRecieveData.
                            var data = listener._SplitUdpRecieveData(taskLoopName, m_Buffer, m_Buffer_len);
                            if (data != null)
                            {
                                byte[] m_Buffer2 = new byte[m_Buffer_len];
                                Array.Copy(m_Buffer, m_Buffer2, m_Buffer_len);

                                data.SetOriginData(taskLoopName, m_Buffer2, recvTimestamp);
                                data.Decode();
                                listener.OnUdpRecieveData(taskLoopName, data);
                            }
                        }
                    }
                }

                // Pops every entry that did not already pop and continue during a retry.
                NetDllWrapper.u2_popRecvTask(taskLoopName);
            }
        }

        /// <summary>
        /// Drains the native stat queue and hands each entry's table name and content to
        /// _StatListener as UTF-8 strings.
        /// </summary>
        protected virtual void _UpdateStat()
        {
            // With reporting off natively, the stat queue is not read at all.
            if (!NetDllWrapper.u2_isReport())
                return;
            // No listener means no draining, so entries stay queued until one is set.
            if (_StatListener == null)
                return;

            // Read once per Update, like the loop queues.
            int count = NetDllWrapper.u2_getRecvTaskCount(STAT_TASKLOOP);
            for (int i = 0; i < count; ++i)
            {
                Array.Clear(m_StatTaskGuidCache, 0, m_StatTaskGuidCache.Length);

                // Loads the front entry's id into the zeroed cache; the returned length is not
                // used, because the id is passed on as the cache.
                int taskId_Len = NetDllWrapper.u2_frontStatRecvTask(m_StatTaskGuidCache, STRINGBUILDER_MAX);

                // The variable is reused for the table length, which the next line uses.
                taskId_Len = NetDllWrapper.u2_frontStatRecvTask_table(m_StatTaskGuidCache, m_Buffer, BUFFER_MAX);
                // The table string is decoded before the content read overwrites m_Buffer, so the
                // two reads must stay in this order.
                string table = System.Text.Encoding.UTF8.GetString(m_Buffer, 0, taskId_Len);

                taskId_Len = NetDllWrapper.u2_frontStatRecvTask_content(m_StatTaskGuidCache, m_Buffer, BUFFER_MAX);
                string content = System.Text.Encoding.UTF8.GetString(m_Buffer, 0, taskId_Len);

                // The entry is popped only after the listener returns, so a throwing listener
                // leaves it at the front for the next Update.
                _StatListener.OnStatRecieveData(table, content);

                NetDllWrapper.u2_popRecvTask( STAT_TASKLOOP );
            }
        }
        #endregion
        #region 工具函数
        /// <summary>
        /// Compares only the first min(a.Length, b.Length) bytes. A 4096-byte type cache holding a
        /// tag followed by zeros, compared against the 12-byte OT_WsOpenRST constant, is checked
        /// over those 12 bytes. If either array is empty, the loop never runs and the result is
        /// true.
        /// </summary>
        protected bool _ByteArrayEquals(byte[] a, byte[] b)
        {
            int len = a.Length < b.Length ? a.Length : b.Length;
            for (int i = 0; i < len; ++i)
            {
                if (a[i] != b[i])
                    return false;
            }
            // Reached when every compared byte matched, which includes the case where one array is
            // a prefix of the other.
            return true;
        }
        #endregion
    }
}
