/// <summary>
/// What a chest item is: coins, diamonds, a car skin or a car part.
/// </summary>
public enum ChestItemType
{
    GOLD,
    PREMIUM,
    SKIN,
    PART
}

/// <summary>
/// One item out of a claimed chest. value is the amount for GOLD/PREMIUM, the skin index for SKIN
/// and the part index for PART. A duplicate part is not new: it sells for duplicateValue coins,
/// shown as toSellItem.
/// </summary>
public class ChestItem
{
    public ChestItemType type;
    public int value;
    public string carName = string.Empty;
    public bool isNew;
    public int duplicateValue;
    public ChestItem toSellItem;
}
