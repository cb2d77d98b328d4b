/// <summary>
/// Analytics tables that InfocManager maps to their row builders.
/// </summary>
public enum InfocType
{
    PayActivity,
    Connection,
    DropItem,
    CarPart,
    Economy,
    Report,
    Room,
    SignIn,
    SpecialOffer,
    ErrorReprot,
    FootBallWorldCup
}
