/// <summary>
/// State of the logged-in account as the backend reports it.
/// </summary>
public enum AccountState
{
    Normal,
    InUse,
    InSwitched,
    InOverdue,
    Banned
}
