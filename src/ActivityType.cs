/// <summary>
/// Kind of an activity; the server's "type" number.
/// </summary>
public enum ActivityType
{
    None = 0,
    Pay = 1,
    SignIn = 2,
    SpecialOffer = 3,
    FootBallWorldCup = 4
}

/// <summary>
/// Progress of an activity; the server's "status" number.
/// </summary>
public enum ActivityStatus
{
    Finished = 0,
    CanPurchase = 1,
    CanReceive = 2
}
