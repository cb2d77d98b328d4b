/*
 * Decodes received packets by loop name. For websocket loops the first two bytes are a message
 * code, read with BitConverter in the platform's byte order. Only outside-loop codes have further
 * fields parsed at fixed offsets; game packets keep just the code, and UDP packets set none. One
 * ReceiveData record is reset and refilled per decode, and a code of 0 means there is nothing to
 * dispatch.
 */
using System;
using System.Text;
using UnityEngine;
using ALRALOR;

/// <summary>
/// Wraps one received packet. Decode (on the bridge's worker thread for websocket data) reads the
/// code and its fields; Execute (on the main thread) raises OnReceivedData with the loop name, raw
/// bytes and receive timestamp, then hands a coded websocket message to its listeners: the outside
/// socket's event and NetManager's handler for the code. A message shorter than its code's layout
/// is not handed on.
/// </summary>
public class ReceiveSocketData : ISocketRecvData {
    public static event System.Action<string, byte[], long> OnReceivedData;

    protected long m_lRecvTimestamp;
    protected byte[] m_content;
    protected string m_szTaskLoopName = String.Empty;

    ReceiveData socketData = new ReceiveData();

    public string GetTaskLoopName() {
        return m_szTaskLoopName;
    }

    /// <summary>
    /// Setting codeId to 0 is what stops Execute from dispatching, whether for a heartbeat, a short
    /// packet or a failed read.
    /// </summary>
    private void Clear() {
        socketData.codeId = 0;
        socketData.content = string.Empty;
        socketData.time = 0;
        socketData.playerId = 0;
        socketData.userId = 0;
        socketData.isSuccess = false;
    }

    public long GetRecvTimestamp() {
        return m_lRecvTimestamp;
    }

    public void SetOriginData(string taskLoopName, byte[] content, long recvTimestamp) {
        m_szTaskLoopName = taskLoopName;
        m_lRecvTimestamp = recvTimestamp;
        m_content = content;
    }

    /// <summary>
    /// A read past the end throws, and the catch clears the partial record. For example, a
    /// time-code packet of 6 bytes cannot supply 8 bytes at offset 2.
    /// </summary>
    public void Decode() {
        Clear();
        try {
            ReadFields();
        } catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException) {
            Debugger.Log("error==== receive msg too short for its code  m_szTaskLoopName==" + m_szTaskLoopName);
            Clear();
        }
    }

    public void Execute() {
        if (OnReceivedData != null)
        {
            OnReceivedData(m_szTaskLoopName, m_content, m_lRecvTimestamp);
        }
        if (socketData.codeId != 0)
        {
            if (m_szTaskLoopName == "WS_Skidstorm_OutSide")
            {
                EventDispatcher.Instance.InvokeEvent("ON_SOCKET_OUTSIDE_RECEIVE_DADA", socketData);
            }
            // codeId is non-zero only when ReadFields saw at least 2 bytes, so the length here is
            // never negative. A 10-byte packet gives an 8-byte payload without the code.
            byte[] payload = new byte[m_content.Length - 2];
            Array.Copy(m_content, 2, payload, 0, payload.Length);
            NetManager.Instance.InvokeNetMsg(new NetData { codeId = socketData.codeId, _isSuccess = true, _byte = payload });
        }
    }

    private void ReadFields() {
        // With fewer than 2 bytes no code can be read, so the record stays cleared.
        if (m_content.Length < 2)
        {
            Debugger.Log("error==== receive msg Length < 2  m_szTaskLoopName==" + m_szTaskLoopName);
            return;
        }
        if (m_szTaskLoopName == "WS_Skidstorm_OutSide")
        {
            short key = BitConverter.ToInt16(m_content, 0);
            int off = 2;
            if (key == GameConfig.WS_Heart)
            {
                return;
            }

            socketData.codeId = key;
            if (key == GameConfig.WS_GetRoomData || key == GameConfig.WS_GetPlayerData)
            {
                // The text is decoded as ASCII from offset 2 to the end of the packet.
                socketData.content = Encoding.ASCII.GetString(m_content, off, m_content.Length - off);
            }
            else if (key == GameConfig.WS_GetNetTime)
            {
                // Needs 8 bytes after the code, 10 bytes in all.
                socketData.time = BitConverter.ToInt64(m_content, off);
            }
            else if (key == GameConfig.WS_GetPlayerId)
            {
                socketData.playerId = m_content[off];
            }
            else if (key == GameConfig.WS_WriteRoomData || key == GameConfig.WS_WritePlayerData || key == GameConfig.WS_ChangeMaster)
            {
                socketData.isSuccess = m_content[off] == 1;
            }
            else if (key == GameConfig.WS_PlayerIn)
            {
                // The 8-byte value is cast to int, which keeps only its low 32 bits.
                socketData.userId = (int)BitConverter.ToInt64(m_content, off);
            }
            else if (key == GameConfig.WS_PlayerOut)
            {
                socketData.userId = (int)BitConverter.ToInt64(m_content, off);
            }
            else if (key == GameConfig.WS_OnMasterChanged)
            {
                // A one-byte flag comes before the id, so the id is read from offset 3 and the
                // packet needs 11 bytes.
                byte isSucess = m_content[off];
                off++;
                socketData.userId = (int)BitConverter.ToInt64(m_content, off);
            }
        }

        if (m_szTaskLoopName == "WS_Skidstorm_Game")
        {
            short key = BitConverter.ToInt16(m_content, 0);
            if (key == GameConfig.WS_Heart)
            {
                return;
            }

            // Game packets get only their code, so NetManager receives the raw bytes that follow
            // it.
            socketData.codeId = key;
            string content = Encoding.ASCII.GetString(m_content);
        }
        // No code is set here, so Execute raises only OnReceivedData for UDP packets.
        if (m_szTaskLoopName == "Skidstorm_Udp")
        {
            string content = Encoding.ASCII.GetString(m_content);

        }
    }

}
