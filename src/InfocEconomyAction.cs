/// <summary>
/// Action_reason codes of the economy report for transactions answered on the device. The chest
/// sources use 1-6, the purchase bonus 10 and the sign-in 15.
/// </summary>
public enum InfocEconomyAction
{
    TRANSACTION_CURRENCY = 7,
    TRANSACTION_REWARD = 8,
    VIDEO_REWARD = 9
}
