namespace ALRALOR
{
    /// <summary>
    /// One received socket record: filled with its raw bytes, decoded (off the main thread for WS),
    /// then executed on the main thread.
    /// </summary>
    public interface ISocketRecvData
    {
        void SetOriginData(string taskLoopName, byte[] content, long recvTimestamp);
        void Decode();
        void Execute();
        string GetTaskLoopName();
        long GetRecvTimestamp();
    }
}
