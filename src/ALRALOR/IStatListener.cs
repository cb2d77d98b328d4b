namespace ALRALOR
{
    /// <summary>
    /// Receives the native SDK's statistics rows (table name and content).
    /// </summary>
    public interface IStatListener
    {
        void OnStatRecieveData(string table, string content);
    }
}
