/// <summary>
/// The main menu screens that MenuStateController switches between.
/// </summary>
public enum MenuState
{
    MAINMENU,
    GARAGE,
    PAINT,
    UPGRADE,
    CAR_UNLOCK,
    CAR_BUILD,
    SHOP,
    REWARDS,
    SIGNIN,
    MESSAGES,
    FRIEND,
    ACCOUNT_SELECT,
    MATCHMAKING,
    JOIN_CREATE,
    CREATE_ROOM,
    CUSTOMRACE_LOBBY
}
