/// <summary>
/// Prices of the garage: a skin's price comes from the local purchase rules.
/// </summary>
public class CarUpgradeManager : Singleton<CarUpgradeManager>
{
    public int GetSkinPrice(StoredCar car, string skinUniqueID)
    {
        return NetOparatePurchaseCommand.Instance.getSkinPrice(skinUniqueID, car.prefabName)._price;
    }
}
