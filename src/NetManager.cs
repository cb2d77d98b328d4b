/*
 * Routes decoded messages to handlers by their short code. ReceiveSocketData builds a NetData from
 * each packet and calls InvokeNetMsg, which runs the handler registered for that code. NetManager
 * keeps one handler per code in a dictionary, and the record classes below carry decoded fields
 * and can log them.
 */
using UnityEngine;
using System.Collections.Generic;

public class NetData
{
    public short codeId;
    public bool _isSuccess;
    public byte[] _byte;
    /// <summary>
    /// Defaults to 200; ReceiveSocketData never sets it, so dispatched messages carry that value.
    /// </summary>
    public long _errorCode = 200;
}

public class NetManager
{
    public delegate void EventHandler(NetData data);
    private NetManager() { }

    private static volatile NetManager _Instance;
    public static NetManager Instance
    {
        get
        {
            if (_Instance == null)
            {
                _Instance = new NetManager();
            }
            return _Instance;
        }
    }

    /// <summary>
    /// Keeps the first handler for a code. Later registrations for the same code are ignored until
    /// RemoveRegisterNet frees it.
    /// </summary>
    public void RegisterNetCallBack(short codeId, EventHandler handler)
    {
        if (!m_mapCallbacks.ContainsKey(codeId))
        {
            m_mapCallbacks.Add(codeId, handler);
        }
    }

    public void RemoveRegisterNet(short codeId)
    {
        if (m_mapCallbacks != null && m_mapCallbacks.ContainsKey(codeId))
        {
            m_mapCallbacks.Remove(codeId);
        }
    }

    /// <summary>
    /// Returns false when no handler is registered, and the message is then dropped. The handler
    /// runs synchronously on the caller's thread.
    /// </summary>
    public bool InvokeNetMsg(NetData netData)
    {
        if (m_mapCallbacks != null)
        {
            if (m_mapCallbacks.ContainsKey(netData.codeId))
            {
                m_mapCallbacks[netData.codeId](netData);
                return true;
            }
           
        }
        return false;
    }

    private Dictionary<short, EventHandler> m_mapCallbacks = new Dictionary<short, EventHandler>();
}


/// <summary>
/// 接收网络数据
/// </summary>
public class HttpReceiveData
{
    public short codeId;
    /// <summary>
    /// 时间戳  服务器用
    /// </summary>
    public int create;
    public int roomId;
    public int userId;
    public short playerId;

    public void DebugString() {
        ALRALOR.Debugger.Log("==HttpReceiveData==" + "   codeId = " + codeId + " create = " + create
            + " roomId " + roomId + " playerId " + playerId + " userId " + userId);
    }
}

/// <summary>
/// websocket数据
/// </summary>
public class ReceiveData
{
    /// <summary>
    /// Filled by ReceiveSocketData, which reuses one instance per packet and resets it before each
    /// decode.
    /// </summary>
    public short codeId;
    public string content;
    public long time;
    public byte playerId;
    public int userId;
    public bool isSuccess;

    public void DebugString() {
        ALRALOR.Debugger.Log("==ReceiveData=" + "   codeId = " + codeId + " content = " + content
            + " time " + time + " playerId " + playerId + " userId " + userId + " isSuccess " + isSuccess);
    }
}
