/// <summary>
/// Interstitial ad source, reported as int.
/// </summary>
public enum AdsInterstSource
{
    Offer_Source_Business = 1
}

/// <summary>
/// Interstitial ad outcome, reported as int.
/// </summary>
public enum AdsInterstStatus
{
    AdsInterStatus_Resuest = 1,
    AdsInterStatus_Succ = 2,
    AdsInterStatus_Fail = 3
}
