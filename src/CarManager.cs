using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The cars of the game (Cars, set in the inspector) and the player's choice among them. The
/// selected car is kept in PlayerPrefs by prefab name; ownership and upgrades come from the local
/// save (NetCacheDataManager).
/// </summary>
public class CarManager : SingletonMono<CarManager>
{
    /// <summary>The car every player owns from the start.</summary>
    public static string startingCar = "1.Mini";

    /// <summary>The five parts of a car, in save order.</summary>
    public enum CarPart
    {
        ENGINE,
        GEARBOX,
        NITRO,
        TIRES,
        SUSPENSION
    }

    private const string SelectedCarKey = "selectedCar";

    public List<StoredCar> Cars = new List<StoredCar>();

    /// <summary>Set when a newly unlocked car should open its build screen.</summary>
    [NonSerialized] public bool _bIsShowFirstCarBuild;

    private int unlockedCarID = -1;

    /// <summary>The car with this prefab name, or null.</summary>
    public StoredCar FindCar(string prefabName)
    {
        return Cars.Find(c => c != null && c.prefabName == prefabName);
    }

    /// <summary>The selected car; the starting car (or the first car) when none is selected.</summary>
    public StoredCar GetSelectedCar()
    {
        return FindCar(PlayerPrefs.GetString(SelectedCarKey, startingCar)) ?? FindCar(startingCar) ?? (Cars.Count > 0 ? Cars[0] : null);
    }

    public void SelectCar(StoredCar car)
    {
        PlayerPrefs.SetString(SelectedCarKey, car.prefabName);
        PlayerPrefs.Save();
    }

    /// <summary>The index in Cars of the selected car, where the garage opens.</summary>
    public int GetPreviousCarID()
    {
        return Math.Max(0, Cars.IndexOf(GetSelectedCar()));
    }

    public bool IsCarUnlocked(string prefabName)
    {
        return prefabName == startingCar || Singleton<NetCacheDataManager>.Instance.getCarInfoByName(prefabName).isUnlocked();
    }

    /// <summary>The sum of the car's upgrade levels.</summary>
    public int GetTotalUpgradeCount(string prefabName)
    {
        int total = 0;
        foreach (int level in Singleton<NetCacheDataManager>.Instance.getCarInfoByName(prefabName).upgrades)
        {
            total += level;
        }
        return total;
    }

    /// <summary>Remembers the index of a car just unlocked, for CheckForUnlock.</summary>
    public void SetUnlockedCarID(int id)
    {
        unlockedCarID = id;
    }

    /// <summary>
    /// Selects the car last given to SetUnlockedCarID once it is unlocked, and opens its build
    /// screen when _bIsShowFirstCarBuild is set.
    /// </summary>
    public void CheckForUnlock()
    {
        if (unlockedCarID < 0 || unlockedCarID >= Cars.Count || !IsCarUnlocked(Cars[unlockedCarID].prefabName))
        {
            return;
        }
        SelectCar(Cars[unlockedCarID]);
        unlockedCarID = -1;
        if (_bIsShowFirstCarBuild && MenuStateController.Instance != null)
        {
            _bIsShowFirstCarBuild = false;
            MenuStateController.Instance.OpenMenu(MenuState.CAR_BUILD);
        }
    }

    /// <summary>The part's name; upper-cased by callers as a localization key.</summary>
    public string GetPartName(CarPart part)
    {
        return part.ToString();
    }

    /// <summary>The player's upgrade levels (0..1) of the car.</summary>
    public CarProperties.Values GetUpgrades(string prefabName)
    {
        throw new NotImplementedException("G1");
    }

    /// <summary>A bot's upgrade levels of the car for a difficulty (0..1).</summary>
    public CarProperties.Values GetUpgrades(string prefabName, float difficulty)
    {
        throw new NotImplementedException("G1");
    }

    /// <summary>count cars close in strength to the given one, for bots of this difficulty.</summary>
    public List<StoredCar> SimilarCars(string prefabName, int count, float difficulty)
    {
        throw new NotImplementedException("G1");
    }

    /// <summary>
    /// Instantiates the car's prefab at the pose as the given car type, with its stored car, skin,
    /// shadow, tire marks and sounds.
    /// </summary>
    public ArcadeCarController SpawnCar(string prefabName, int skinIndex, Vector3 position, Quaternion rotation, ArcadeCarController.CarType carType)
    {
        throw new NotImplementedException("G1");
    }
}
