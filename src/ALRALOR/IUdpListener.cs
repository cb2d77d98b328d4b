/*
 * Declares the callbacks a UDP task loop makes on its listener: open and reconnect events, a
 * pre-reconnect check that returns a bool, the ways a connection closes, and a two-stage receive
 * that turns raw bytes into a record and then delivers that record.
 */
namespace ALRALOR
{
    /// <summary>
    /// Receives the life cycle and the data of a UDP task loop.
    /// </summary>
    public interface IUdpListener
    {
        void OnUdpOpend(string taskLoopName);
        void OnUdpReconnect(string taskLoopName);
        bool PreUdpTryReconnect(string taskLoopName, string reason, int reconnectCount);
        void OnUdpConnectError(string taskLoopName);
        void OnUdpClosedBySelf(string taskLoopName);
        void OnUdpClosedByPause(string taskLoopName);
        void OnUdpClosedByBackground(string taskLoopName);
        void OnUdpClosedByTimeout(string taskLoopName);
        void OnUdpClosedByElse(string taskLoopName, string reason);
        ISocketRecvData _SplitUdpRecieveData(string taskLoopName, byte[] content, int contentLen);
        void OnUdpRecieveData(string taskLoopName, ISocketRecvData data);
    }
}
