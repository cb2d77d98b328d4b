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

    /// <summary>Gives each car's skins their car (CarSkinDef.car is not serialized), for their prices.</summary>
    private void Awake()
    {
        foreach (StoredCar car in Cars.FindAll(c => c != null))
        {
            foreach (CarSkinDef skin in car.Skins)
            {
                skin.car = car;
            }
        }
    }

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

    /// <summary>
    /// The player's upgrade levels (0..1) of the car: each part's bought steps (of TotalUpgradeCount
    /// / 5 per part) scale the car's maxValues. ENGINE sets top speed, GEARBOX acceleration, NITRO
    /// the boost, TIRES turning and grip, SUSPENSION offroad.
    /// </summary>
    public CarProperties.Values GetUpgrades(string prefabName)
    {
        StoredCar car = FindCar(prefabName);
        int[] bought = Singleton<NetCacheDataManager>.Instance.getCarInfoByName(prefabName).upgrades;
        float perPart = Math.Max(1, car.TotalUpgradeCount / 5);
        Func<CarPart, float> part = p => Mathf.Clamp01(bought[(int)p] / perPart);
        CarProperties.Values max = car.maxValues;
        return new CarProperties.Values
        {
            normalMaxSpeed = max.normalMaxSpeed * part(CarPart.ENGINE),
            acceleration = max.acceleration * part(CarPart.GEARBOX),
            boostMaxSpeed = max.boostMaxSpeed * part(CarPart.NITRO),
            boostPerSecond = max.boostPerSecond * part(CarPart.NITRO),
            turnSpeed = max.turnSpeed * part(CarPart.TIRES),
            normalfriction = max.normalfriction * part(CarPart.TIRES),
            driftFriction = max.driftFriction * part(CarPart.TIRES),
            offroad = max.offroad * part(CarPart.SUSPENSION)
        };
    }

    /// <summary>A bot's upgrade levels of the car for a difficulty (0..1): that share of every maxValue.</summary>
    public CarProperties.Values GetUpgrades(string prefabName, float difficulty)
    {
        CarProperties.Values max = FindCar(prefabName).maxValues;
        return new CarProperties.Values
        {
            acceleration = max.acceleration * difficulty, normalMaxSpeed = max.normalMaxSpeed * difficulty,
            boostMaxSpeed = max.boostMaxSpeed * difficulty, turnSpeed = max.turnSpeed * difficulty,
            normalfriction = max.normalfriction * difficulty, driftFriction = max.driftFriction * difficulty,
            boostPerSecond = max.boostPerSecond * difficulty, offroad = max.offroad * difficulty
        };
    }

    /// <summary>
    /// count cars close in strength (maxValues.normalMaxSpeed) to the given one, drawn at random
    /// from the three closest, repeats allowed; the difficulty goes into the bots' upgrades. None
    /// when there are no cars.
    /// </summary>
    public List<StoredCar> SimilarCars(string prefabName, int count, float difficulty)
    {
        float strength = FindCar(prefabName).maxValues.normalMaxSpeed;
        List<StoredCar> closest = Cars.FindAll(c => c != null);
        closest.Sort(new FuncComparer<StoredCar>((a, b) => Mathf.Abs(a.maxValues.normalMaxSpeed - strength).CompareTo(Mathf.Abs(b.maxValues.normalMaxSpeed - strength))));
        closest = closest.GetRange(0, Math.Min(3, closest.Count));
        List<StoredCar> result = new List<StoredCar>();
        for (int i = 0; i < count && closest.Count > 0; i++)
        {
            result.Add(closest[UnityEngine.Random.Range(0, closest.Count)]);
        }
        return result;
    }

    /// <summary>
    /// Instantiates the car's prefab at the pose as the given car type, with its stored car, skin,
    /// shadow, tire marks and sounds.
    /// </summary>
    public ArcadeCarController SpawnCar(string prefabName, int skinIndex, Vector3 position, Quaternion rotation, ArcadeCarController.CarType carType)
    {
        StoredCar stored = FindCar(prefabName);
        ArcadeCarController car = Instantiate(stored.prefab, position, rotation).GetComponent<ArcadeCarController>();
        car.name = prefabName;
        car.carType = carType;
        car.SetStoredCar(stored);
        CarSkinDef skin = stored.GetSkin(skinIndex) ?? stored.GetSkin(0);
        car.textureName = skin != null ? skin.uniqueID : null;

        // Shadow and tire marks live beside the car (it hides and destroys them with itself);
        // the sounds are a child, so they sleep and fade with the car.
        car.shadow = new GameObject(prefabName + " Shadow").AddComponent<CarShadow>();
        car.shadow.car = car;
        car.shadow.transform.position = position;
        for (int i = 0; i < car.tires.Count; i++)
        {
            TireMarkGenerator marks = new GameObject(prefabName + " TireMarks").AddComponent<TireMarkGenerator>();
            marks.tire = car.tires[i];
            marks.enabled = false;
            car.TireMarkGenerators.Add(marks);
        }
        car.carSounds = car.GetComponentInChildren<CarSoundController>(true);
        if (car.carSounds == null)
        {
            GameObject sounds = new GameObject("Sounds");
            sounds.transform.SetParent(car.transform, false);
            car.carSounds = sounds.AddComponent<CarSoundController>();
        }
        return car;
    }
}
