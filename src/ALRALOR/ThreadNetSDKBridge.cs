/*
 * Connects the native networking library to game code and decodes received WebSocket messages on a
 * background thread. Update runs on the caller's thread. It first delivers messages that are
 * already decoded, then destroys removed task loops, then polls each task loop by its type. For
 * WebSocket loops, _UpdateWs drains the native receive tasks: status tasks become listener
 * callbacks or reconnect attempts, and data tasks go into m_RecvedWsData. The worker thread
 * started by IMsgLoop.Run moves those items out, calls Decode on each one and pushes it to
 * m_DecodedWsData, which the next Update drains. Start must run before Update does anything.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Text;

namespace ALRALOR
{
    public class ThreadNetSDKBridge : NetSDKBridge, IMsgLoop
    {
        // 线程
        protected Thread m_Thread;
        /// <summary>
        /// Read by the worker once per pass. Setting it to false makes _runInternal exit at its
        /// next check.
        /// </summary>
        protected bool m_bKeepRunning;
        /// <summary>
        /// Set only by Pause, and only while the worker was running. Together with
        /// m_bRunningBeforePause it allows Resume to restart the worker. Run resets it to false.
        /// </summary>
        protected bool m_bPausing;
        protected bool m_bRunningBeforePause;
        /// <summary>
        /// Each flag has its own lock. Pause nests them in the order m_KeepRunningLock,
        /// m_PausingLock, m_RunningBeforePauseLock, so any new code that takes more than one of
        /// them must keep that order or it can deadlock.
        /// </summary>
        protected object m_KeepRunningLock = new object();
        protected object m_PausingLock = new object();
        protected object m_RunningBeforePauseLock = new object();

        // 数据队列
        // 收到的服务器消息数据队列，未解码
        protected object m_RecvedWsDataLock = new object();
        /// <summary>
        /// Filled by _UpdateWs on the Update thread and emptied by the worker, both under
        /// m_RecvedWsDataLock.
        /// </summary>
        protected Queue<ISocketRecvData> m_RecvedWsData = new Queue<ISocketRecvData>();
        protected object m_DecodedWsDataLock = new object();
        /// <summary>
        /// Filled by the worker after Decode and drained by _updateDecodedWsData, both under
        /// m_DecodedWsDataLock.
        /// </summary>
        protected Queue<ISocketRecvData> m_DecodedWsData = new Queue<ISocketRecvData>();
        /// <summary>
        /// Touched only by the worker. Items move here under the lock, so Decode runs without
        /// holding m_RecvedWsDataLock and _UpdateWs can keep enqueuing meanwhile.
        /// </summary>
        protected Queue<ISocketRecvData> m_DecodingWsData = new Queue<ISocketRecvData>();
        /// <summary>
        /// Touched only on the Update thread, so listener callbacks run outside m_DecodedWsDataLock
        /// and never block the worker.
        /// </summary>
        protected Queue<ISocketRecvData> m_TempDataList = new Queue<ISocketRecvData>();

        /// <summary>
        /// The native init and the worker start happen only while the state is MgrState_Null. After
        /// that, including after OnApplicationQuit sets MgrState_Uninited, repeated calls do
        /// nothing.
        /// </summary>
        override public void Start(string packageName, string gameName)
        {
            if (_EMgrState == EManagerState.MgrState_Null)
            {
                NetDllWrapper.u2_init(packageName, gameName);
                _EMgrState = EManagerState.MgrState_Inited;
                ((IMsgLoop)(this)).Run();
            }
        }

        override public void Update()
        {
            if (_EMgrState != EManagerState.MgrState_Inited)
            {
                return;
            }

            // Messages decoded since the last frame reach listeners before this frame's new status
            // callbacks are raised.
            _updateDecodedWsData();

            // Removed loops are destroyed before the polling pass, so they are not polled in this
            // frame.
            while (_RemovedTaskLoops.Count > 0)
            {
                _RealDestroyTaskLoop(_RemovedTaskLoops.Dequeue());
            }

            // 更新任务循环
            List<string> taskLoopNames = new List<string>(_TaskLoopMap.Keys);
            // The loop walks a snapshot of the keys, and the ContainsKey check skips any name that
            // left the map before its turn, so the map can change during the loop without breaking
            // enumeration.
            foreach (string taskLoopName in taskLoopNames)
            {
                if (!_TaskLoopMap.ContainsKey(taskLoopName))
                {
                    continue;
                }

                ETaskLoopType taskLoopType = _TaskLoopMap[taskLoopName];
                if (taskLoopType == ETaskLoopType.TaskLoopType_Http)
                {
                    _UpdateHttp(taskLoopName);
                    continue;
                }
                if (taskLoopType == ETaskLoopType.TaskLoopType_WebSocket)
                {
                    _UpdateWs(taskLoopName);
                    continue;
                }
                if (taskLoopType == ETaskLoopType.TaskLoopType_Udp)
                {
                    _UpdateUdp(taskLoopName);
                    continue;
                }
                if (taskLoopType == ETaskLoopType.TaskLoopType_Socket)
                {
                    // Socket-type loops are only logged each frame and are never polled.
                    Debugger.Log("[u2] Socket not support now, task loop name = " + taskLoopName);
                    continue;
                }

                Debugger.Log("[u2] Unknown task loop type, task loop name = " + taskLoopName);
            }

            _UpdateStat();
        }

        /// <summary>
        /// Handles as many receive tasks as the native count reported on entry. Each pass reads the
        /// front task's guid and type, dispatches on the type, then pops the task. Every branch
        /// pops before it continues, and a new branch must do the same or the same front task is
        /// read again.
        /// </summary>
        protected override void _UpdateWs(string taskLoopName)
        {
            IWsListener wsListener = null;
            // With no listener and an active loop, the method returns without popping, so the
            // tasks wait for a later frame. With no listener and an inactive loop, processing goes
            // on with a null listener, so the tasks are popped without callbacks.
            if (!_WsListenerMap.TryGetValue(taskLoopName, out wsListener))
            {
                if (NetDllWrapper.u2_isTaskLoopActive(taskLoopName))
                {
                    Debugger.Log("[u2] no socket listener for '" + taskLoopName + "', and task loop is active.");
                    return;
                }
            }

            int wsTaskCount = NetDllWrapper.u2_getRecvTaskCount(taskLoopName);
            for (int i = 0; i < wsTaskCount; ++i)
            {
                // Both caches are zeroed before each read, so no bytes from a longer earlier guid
                // or type are left behind a shorter one.
                Array.Clear(m_WsTaskGuidCache, 0, m_WsTaskGuidCache.Length);
                int taskGuidLength = NetDllWrapper.u2_frontWebSocketRecvTask(taskLoopName, m_WsTaskGuidCache, STRINGBUILDER_MAX);

                Array.Clear(m_WsTaskTypeCache, 0, m_WsTaskTypeCache.Length);
                taskGuidLength = NetDllWrapper.u2_frontWebSocketRecvTask_type(taskLoopName, m_WsTaskGuidCache, m_WsTaskTypeCache, STRINGBUILDER_MAX);

                // An open result counts as a first connection when the reason is Unknown or
                // ConnectError, because failed attempts never had a link. Any other reason
                // (TimeOut, CloseElse) means a link that dropped came back.
                if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsOpenRST))
                {
                    if (wsListener != null)
                    {
                        if(_ReconnectReason[taskLoopName] == EReconnectReason.Unknown || _ReconnectReason[taskLoopName] == EReconnectReason.ConnectError)
                        {
                            Debugger.Log("[u2] OT_WsOpenRST " + taskLoopName);
                            wsListener.OnWsOpend(taskLoopName);
                        }
                        else
                        {
                            Debugger.Log("[u2] OT_WsReconnectedRST " + taskLoopName + ", times = " + _ReconnectCounts[taskLoopName]);
                            wsListener.OnWsReconnect(taskLoopName);
                        }

                        // Resetting the count gives the next drop the full WS_RECONNECT_MAX
                        // attempts.
                        _ReconnectCounts[taskLoopName] = 0;
                        _ReconnectReason[taskLoopName] = EReconnectReason.Unknown;
                        _ReconnectReasonInfos[taskLoopName] = string.Empty;
                    }
                    NetDllWrapper.u2_popRecvTask(taskLoopName);
                    continue;
                }
                if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsConnectErrorRST))
                {
                    if (wsListener != null)
                    {
                        // The count goes up before the listener sees it, so the first retry is
                        // attempt 1. If WS_RECONNECT_MAX were 3, counts 0, 1 and 2 allow retries 1
                        // to 3, and at count 3 the final callback fires. A refused retry still
                        // uses up an attempt.
                        if(_ReconnectCounts[taskLoopName] < WS_RECONNECT_MAX)
                        {
                            if (wsListener.PreWsTryReconnect(taskLoopName, "WsConnectError", ++_ReconnectCounts[taskLoopName]))
                            {
                                // The reason is set only when it is Unknown, so a reconnect that
                                // fails after a timeout or another close keeps its first cause,
                                // and the callback chosen below reports that cause.
                                if (_ReconnectReason[taskLoopName] == EReconnectReason.Unknown)
                                {
                                    _ReconnectReason[taskLoopName] = EReconnectReason.ConnectError;
                                }
                                Debugger.Log("[u2] start ws " + taskLoopName + " reconnect, times = " + _ReconnectCounts[taskLoopName] + ", reason = WsConnectError");
                                RerunTaskLoop(taskLoopName);
                                NetDllWrapper.u2_popRecvTask(taskLoopName);
                                continue;
                            }
                        }

                        // Once retries are used up or refused, the callback depends on why the
                        // connection was lost in the first place, not on this last failure.
                        if (_ReconnectReason[taskLoopName] == EReconnectReason.Unknown || _ReconnectReason[taskLoopName] == EReconnectReason.ConnectError)
                        {
                            Debugger.Log("[u2] OT_WsConnectErrorRST " + taskLoopName + " callback");
                            wsListener.OnWsConnectError(taskLoopName);
                        }
                        else if (_ReconnectReason[taskLoopName] == EReconnectReason.TimeOut)
                        {
                            Debugger.Log("[u2] OT_WsCloseTimeoutRST " + taskLoopName + " callback");
                            wsListener.OnWsClosedByTimeout(taskLoopName);
                        }
                        else
                        {
                            Debugger.Log("[u2] OT_WsCloseElseRST " + taskLoopName + " callback");
                            wsListener.OnWsClosedByElse(taskLoopName, _ReconnectReasonInfos[taskLoopName]);
                        }
                    }
                    NetDllWrapper.u2_popRecvTask(taskLoopName);
                    continue;
                }
                // Cancel, self-close, pause and background closes never retry; they only notify
                // the listener.
                if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsConnectCancelRST))
                {
                    if (wsListener != null)
                    {
                        Debugger.Log("[u2] OT_WsConnectCancelRST " + taskLoopName);
                        wsListener.OnWsConnectCancel(taskLoopName);
                    }
                    NetDllWrapper.u2_popRecvTask(taskLoopName);
                    continue;
                }
                if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsCloseSelfRST))
                {
                    if (wsListener != null)
                    {
                        Debugger.Log("[u2] OT_WsCloseSelfRST " + taskLoopName);
                        wsListener.OnWsClosedBySelf(taskLoopName);
                    }
                    NetDllWrapper.u2_popRecvTask(taskLoopName);
                    continue;
                }
                if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsClosePauseRST))
                {
                    if (wsListener != null)
                    {
                        Debugger.Log("[u2] OT_WsClosePauseRST " + taskLoopName);
                        wsListener.OnWsClosedByPause(taskLoopName);
                    }
                    NetDllWrapper.u2_popRecvTask(taskLoopName);
                    continue;
                }
                if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsCloseBackgroundRST))
                {
                    if (wsListener != null)
                    {
                        Debugger.Log("[u2] OT_WsCloseBackgroundRST " + taskLoopName);
                        wsListener.OnWsClosedByBackground(taskLoopName);
                    }
                    NetDllWrapper.u2_popRecvTask(taskLoopName);
                    continue;
                }
                if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsCloseTimeoutRST))
                {
                    if (wsListener != null)
                    {
                        string strReason = "WsTimeOut";
                        if(_ReconnectCounts[taskLoopName] < WS_RECONNECT_MAX)
                        {
                            if (wsListener.PreWsTryReconnect(taskLoopName, strReason, ++_ReconnectCounts[taskLoopName]))
                            {
                                // Unlike the connect-error branch, this one always overwrites the
                                // reason, so a later connect error during the retry is reported as
                                // a timeout.
                                _ReconnectReason[taskLoopName] = EReconnectReason.TimeOut;
                                _ReconnectReasonInfos[taskLoopName] = strReason;
                                Debugger.Log("[u2] start ws " + taskLoopName + " reconnect, times = " + _ReconnectCounts[taskLoopName] + ", reason = " + strReason);
                                RerunTaskLoop(taskLoopName);
                                NetDllWrapper.u2_popRecvTask(taskLoopName);
                                continue;
                            }
                        }

                        Debugger.Log("[u2] OT_WsCloseTimeoutRST " + taskLoopName);
                        wsListener.OnWsClosedByTimeout(taskLoopName);
                    }
                    NetDllWrapper.u2_popRecvTask(taskLoopName);
                    continue;
                }
                if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsCloseElseRST))
                {
                    if (wsListener != null)
                    {
                        // The close reason comes from the task's content bytes and is decoded as
                        // UTF-8, using the length the native call returns.
                        int wsClosedInfoLength = NetDllWrapper.u2_frontWebSocketRecvTask_content(taskLoopName, m_WsTaskGuidCache, m_Buffer, BUFFER_MAX);
                        String strReason = System.Text.Encoding.UTF8.GetString(m_Buffer, 0, wsClosedInfoLength);
                        if(_ReconnectCounts[taskLoopName] < WS_RECONNECT_MAX)
                        {
                            if (wsListener.PreWsTryReconnect(taskLoopName, strReason, ++_ReconnectCounts[taskLoopName]))
                            {
                                _ReconnectReason[taskLoopName] = EReconnectReason.CloseElse;
                                _ReconnectReasonInfos[taskLoopName] = strReason;
                                Debugger.Log("[u2] start ws " + taskLoopName + " reconnect, times = " + _ReconnectCounts[taskLoopName] + ", reason = " + strReason);
                                RerunTaskLoop(taskLoopName);
                                NetDllWrapper.u2_popRecvTask(taskLoopName);
                                continue;
                            }
                        }

                        Debugger.Log("[u2] OT_WsCloseElseRST " + taskLoopName + ", reason = " + strReason);
                        wsListener.OnWsClosedByElse(taskLoopName, strReason);
                    }
                    NetDllWrapper.u2_popRecvTask(taskLoopName);
                    continue;
                }
                // The overstock rise, drop and max events are passed to the listener without
                // touching the reconnect state.
                if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsOverstockRiseRST))
                {
                    if (wsListener != null)
                    {
                        Debugger.Log("[u2] OT_WsOverstockRiseRST " + taskLoopName);
                        wsListener.OnWsOverstockRise(taskLoopName);
                    }
                    NetDllWrapper.u2_popRecvTask(taskLoopName);
                    continue;
                }
                if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsOverstockDropRST))
                {
                    if (wsListener != null)
                    {
                        Debugger.Log("[u2] OT_WsOverstockDropRST " + taskLoopName);
                        wsListener.OnWsOverstockDrop(taskLoopName);
                    }
                    NetDllWrapper.u2_popRecvTask(taskLoopName);
                    continue;
                }
                if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsOverstockMaxRST))
                {
                    if (wsListener != null)
                    {
                        Debugger.Log("[u2] OT_WsOverstockMaxRST " + taskLoopName);
                        wsListener.OnWsOverstockMax(taskLoopName);
                    }
                    NetDllWrapper.u2_popRecvTask(taskLoopName);
                    continue;
                }

                // Any type that no branch above matched is treated as a data message.
                if (wsListener != null)
                {
                    int wsRecvDataLength = NetDllWrapper.u2_frontWebSocketRecvTask_content(taskLoopName, m_WsTaskGuidCache, m_Buffer, BUFFER_MAX);
                    long recvTime = NetDllWrapper.u2_frontWebSocketRecvTask_recvTime(taskLoopName, m_WsTaskGuidCache);
                    // The listener splits the raw bytes. A null result drops the message, though
                    // the task is still popped below.
                    ISocketRecvData socketRecvData = wsListener._SplitWsRecieveData(taskLoopName, m_Buffer, wsRecvDataLength);
                    if (socketRecvData != null)
                    {
                        // Only the valid bytes are copied, because m_Buffer is reused by the next
                        // pass while the worker decodes this item later on another thread.
                        byte[] retBuffer = new byte[wsRecvDataLength];
                        Array.Copy(m_Buffer, retBuffer, wsRecvDataLength);
                        socketRecvData.SetOriginData(taskLoopName, retBuffer, recvTime);
                        lock (m_RecvedWsDataLock)
                        {
                            m_RecvedWsData.Enqueue(socketRecvData);
                        }
                    }
                }
                NetDllWrapper.u2_popRecvTask(taskLoopName);
            }
        }

        protected void _updateDecodedWsData()
        {
            // The lock is held only while moving items into m_TempDataList. Listener callbacks run
            // after it is released.
            lock (m_DecodedWsDataLock)
            {
                while (m_DecodedWsData.Count > 0)
                {
                    m_TempDataList.Enqueue(m_DecodedWsData.Dequeue());
                }
            }

            while (m_TempDataList.Count > 0)
            {
                ISocketRecvData decodedData = m_TempDataList.Dequeue();
                string strTaskLoopName = decodedData.GetTaskLoopName();
                IWsListener wsListener = null;
                if (_WsListenerMap.ContainsKey(strTaskLoopName))
                {
                    wsListener = _WsListenerMap[strTaskLoopName];
                }

                // Decoded messages whose loop no longer has a listener are logged and dropped.
                if (wsListener == null)
                {
                    Debugger.Log("[u2] no socket listener for '" + strTaskLoopName + ".");
                    continue;
                }
                wsListener.OnWsRecieveData(strTaskLoopName, decodedData);
            }
        }

        /// <summary>
        /// Worker thread body. Each pass sleeps 2 ms, checks m_bKeepRunning, moves the received
        /// items out under the lock, then decodes them without the lock.
        /// </summary>
        protected void _runInternal()
        {
            while (true)
            {
                // Because of the sleep, Quit or Pause takes effect at the start of the next pass.
                // A batch that is already decoding is finished first.
                Thread.Sleep(2);

                lock (m_KeepRunningLock)
                {
                    if (m_bKeepRunning == false)
                    {
                        break;
                    }
                }

                lock (m_RecvedWsDataLock)
                {
                    while (m_RecvedWsData.Count > 0)
                    {
                        m_DecodingWsData.Enqueue(m_RecvedWsData.Dequeue());
                    }
                }

                while (m_DecodingWsData.Count > 0)
                {
                    ISocketRecvData socketRecvData = m_DecodingWsData.Dequeue();
                    socketRecvData.Decode();
                    // Each item is published as soon as it is decoded, so Update can deliver early
                    // items while later ones are still being decoded.
                    lock (m_DecodedWsDataLock)
                    {
                        m_DecodedWsData.Enqueue(socketRecvData);
                    }
                }
            }

            // Clearing the field tells Join and GetThreadId that no worker is alive.
            if (m_Thread != null)
            {
                m_Thread = null;
            }
        }

        /// <summary>
        /// Any previous worker is signalled and joined before the flags are reset and a new thread
        /// starts, so from Run's point of view at most one worker exists. The background flag keeps
        /// the thread from holding the process open.
        /// </summary>
        void IMsgLoop.Run()
        {
            ((IMsgLoop)(this)).Quit();
            ((IMsgLoop)(this)).Join();

            lock (m_KeepRunningLock)
            {
                m_bKeepRunning = true;
            }

            lock (m_PausingLock)
            {
                m_bPausing = false;
            }

            lock (m_RunningBeforePauseLock)
            {
                m_bRunningBeforePause = false;
            }

            m_Thread = new Thread(new ThreadStart(_runInternal));
            m_Thread.IsBackground = true;
            m_Thread.Start();
        }

        /// <summary>
        /// Only clears the flag and does not wait; the worker stops at its next check.
        /// </summary>
        void IMsgLoop.Quit()
        {
            lock (m_KeepRunningLock)
            {
                m_bKeepRunning = false;
            }
        }

        /// <summary>
        /// The pause is recorded only when the loop is running and not already paused, so pausing
        /// twice does not set m_bRunningBeforePause a second time. Join then blocks until the
        /// worker's current pass ends. Items left in m_RecvedWsData wait there until Resume.
        /// </summary>
        void IMsgLoop.Pause()
        {
            lock (m_KeepRunningLock)
            {
                lock (m_PausingLock)
                {
                    if (m_bKeepRunning == true && m_bPausing == false)
                    {
                        m_bKeepRunning = false;
                        m_bPausing = true;
                        lock (m_RunningBeforePauseLock)
                        {
                            m_bRunningBeforePause = true;
                        }
                    }
                }
            }

            ((IMsgLoop)(this)).Join();
        }

        /// <summary>
        /// Restarts only after a Pause taken while running. Run clears both pause flags, so a
        /// second Resume does nothing.
        /// </summary>
        void IMsgLoop.Resume()
        {
            if (((IMsgLoop)(this)).IsRunning() == false && ((IMsgLoop)(this)).IsPausing() == true
                && ((IMsgLoop)(this)).IsRunningBeforePause() == true)
            {
                ((IMsgLoop)(this)).Run();
            }
        }

        /// <summary>
        /// m_Thread is read once into a local because the worker sets it to null as it exits.
        /// </summary>
        void IMsgLoop.Join()
        {

            Thread thread = m_Thread;
            if (thread != null)
            {
                thread.Join();
            }
        }

        bool IMsgLoop.IsRunning()
        {
            lock (m_KeepRunningLock)
            {
                return m_bKeepRunning;
            }
        }

        bool IMsgLoop.IsPausing()
        {
            lock (m_PausingLock)
            {
                return m_bPausing;
            }
        }

        bool IMsgLoop.IsRunningBeforePause()
        {
            lock (m_RunningBeforePauseLock)
            {
                return m_bRunningBeforePause;
            }
        }

        /// <summary>
        /// Returns the current worker's Name. With no worker it asserts and returns an empty
        /// string.
        /// </summary>
        public string GetThreadId()
        {
            Thread thread = m_Thread;
            if (thread != null)
            {
                return thread.Name;
            }
            Debugger.Assert(false, string.Empty);
            return string.Empty;
        }

        /// <summary>
        /// Number of decoded items waiting for the next Update to deliver.
        /// </summary>
        public int GetQueueSize()
        {
            lock (m_DecodedWsDataLock)
            {
                return m_DecodedWsData.Count;
            }
        }

        /// <summary>
        /// Drops only decoded items not yet delivered. Items still in m_RecvedWsData or being
        /// decoded are untouched and can still arrive later.
        /// </summary>
        public void ClearQueue()
        {
            lock (m_DecodedWsDataLock)
            {
                m_DecodedWsData.Clear();
            }
        }

        /// <summary>
        /// The worker is signalled but not joined. The state change makes Update return early and
        /// keeps Start from initializing again.
        /// </summary>
        override public void OnApplicationQuit()
        {
            if (_EMgrState == EManagerState.MgrState_Inited)
            {
                ((IMsgLoop)(this)).Quit();
                NetDllWrapper.u2_destroy();
                _EMgrState = EManagerState.MgrState_Uninited;
                NetSDKBridge._NetSdkBridge = null;
            }
        }

        override public void OnApplicationPause(bool isPause)
        {
            if (_EMgrState != EManagerState.MgrState_Inited)
            {
                return;
            }

            // Pause joins the worker before the native pause. On resume, the worker restarts
            // before the native resume.
            if (isPause)
            {
                ((IMsgLoop)(this)).Pause();
                NetDllWrapper.u2_pause();
            }
            else
            {
                ((IMsgLoop)(this)).Resume();
                NetDllWrapper.u2_resume();
            }
        }
    }
}
