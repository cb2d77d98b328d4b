/*
 * Declares the callbacks a WebSocket task loop makes on its listener. It matches the UDP listener,
 * adding a cancelled connect and three overstock events (rise, drop, max); received bytes are
 * split into a record first, then handed to OnWsRecieveData.
 */
namespace ALRALOR
{
    /// <summary>
    /// Receives the life cycle and the data of a WebSocket task loop.
    /// </summary>
    public interface IWsListener
    {
        void OnWsOpend(string taskLoopName);
        void OnWsReconnect(string taskLoopName);
        bool PreWsTryReconnect(string taskLoopName, string reason, int reconnectCount);
        void OnWsConnectError(string taskLoopName);
        void OnWsConnectCancel(string taskLoopName);
        void OnWsClosedBySelf(string taskLoopName);
        void OnWsClosedByPause(string taskLoopName);
        void OnWsClosedByBackground(string taskLoopName);
        void OnWsClosedByTimeout(string taskLoopName);
        void OnWsClosedByElse(string taskLoopName, string reason);
        void OnWsOverstockRise(string taskLoopName);
        void OnWsOverstockDrop(string taskLoopName);
        void OnWsOverstockMax(string taskLoopName);
        /// <summary>
        /// Builds an ISocketRecvData record from the raw bytes and their length. For WS, that
        /// interface decodes the record off the main thread before it is executed.
        /// </summary>
        ISocketRecvData _SplitWsRecieveData(string taskLoopName, byte[] content, int contentLen);
        void OnWsRecieveData(string taskLoopName, ISocketRecvData data);
    }
}
