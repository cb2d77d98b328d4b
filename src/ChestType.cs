/// <summary>
/// The look of a chest: the career sack, the bonus box, and the race-reward tiers by placement.
/// </summary>
public enum ChestType
{
    SACK,
    BONUS,
    BRONZE,
    SILVER,
    GOLD
}
