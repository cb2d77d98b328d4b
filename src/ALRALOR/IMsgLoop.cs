namespace ALRALOR
{
    /// <summary>
    /// A worker loop that can be run, paused, resumed, quit and joined.
    /// </summary>
    public interface IMsgLoop
    {
        void Run();
        void Quit();
        void Pause();
        void Resume();
        void Join();
        bool IsRunning();
        bool IsPausing();
        bool IsRunningBeforePause();
    }
}
