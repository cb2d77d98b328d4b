/// <summary>
/// Reward item kinds, as the numbers in the activity, sign-in and offer tables ("type", "itemType").
/// Gold and Diamond match the currency codes of the economy report (1 coins, 2 diamonds).
/// </summary>
public enum ItemType
{
    None = 0,
    Gold = 1,
    Diamond = 2,
    Car = 3,
    CarSkin = 4,
    Key = 5
}
