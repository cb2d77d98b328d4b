using System;
using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;
using SimpleJson;
using JsonResponse = Backend.JsonResponse;

/// <summary>
/// Economy purchases answered on the device (upgrade, skin, part unlock), XP, and the car entries
/// of the local save. Car definitions and skin prices come from the shared config "cars".
/// </summary>
public class NetOparatePurchaseCommand : Singleton<NetOparatePurchaseCommand>
{
    public class SkinPrice
    {
        public string skin;
        public string car;
        public int _price;
    }

    /// <summary>
    /// The shared config price (cars.&lt;car&gt;.skinPrices.&lt;skin&gt;), else the price stored with the
    /// player's car, else 0.
    /// </summary>
    public SkinPrice getSkinPrice(string skin, string car)
    {
        SkinPrice result = new SkinPrice { skin = skin, car = car };
        JsonObject prices = Child(Child(CloudPlayerPrefs.SharedInstance.GetJson("cars"), car), "skinPrices");
        if (prices != null && prices.ContainsKey(skin))
        {
            result._price = Convert.ToInt32(prices[skin]);
            return result;
        }
        carinfo info;
        object stored;
        if (Singleton<NetCacheDataManager>.Instance.getCarInfoDic().TryGetValue(car, out info) && info.skinPrice.TryGetValue(skin, out stored))
        {
            result._price = Convert.ToInt32(stored);
        }
        return result;
    }

    /// <summary>
    /// Makes sure the player's save has an entry for the car, built from its shared config
    /// definition (upgradePrices, skins, listIndex, skinPrices) with no parts owned.
    /// </summary>
    public void addSpecialCarInfo(Dictionary<string, carinfo> carInfoDic, string carName)
    {
        if (string.IsNullOrEmpty(carName) || carInfoDic.ContainsKey(carName))
        {
            return;
        }
        carinfo car = new carinfo();
        car.init();
        JsonObject def = Child(CloudPlayerPrefs.SharedInstance.GetJson("cars"), carName);
        if (def != null)
        {
            JsonArray prices = def.ContainsKey("upgradePrices") ? def["upgradePrices"] as JsonArray : null;
            for (int i = 0; prices != null && i < prices.Count && i < car.upgradePrices.Length; i++)
            {
                car.upgradePrices[i] = Convert.ToInt32(prices[i]);
            }
            JsonArray skins = def.ContainsKey("skins") ? def["skins"] as JsonArray : null;
            if (skins != null)
            {
                foreach (object skin in skins)
                {
                    car.skins.Add(skin.ToString());
                }
            }
            car.listIndex = def.GetInt("listIndex", car.listIndex);
            JsonObject skinPrices = Child(def, "skinPrices");
            if (skinPrices != null)
            {
                foreach (KeyValuePair<string, object> kv in skinPrices)
                {
                    car.skinPrice[kv.Key] = Convert.ToInt32(kv.Value);
                }
            }
        }
        car.name = carName;
        carInfoDic[carName] = car;
    }

    /// <summary>
    /// Adds XP to the economy's "xp" (in memory; the caller writes the save); true when the player
    /// gained a level. The XP a level needs is the shared config list "levelExperience" at
    /// level - 1; past its end the current requirement stays. isRanked: the XP is a ranked race's.
    /// </summary>
    public bool giveXP(int xp, bool isRanked = false)
    {
        JsonObject info = Singleton<NetCacheDataManager>.Instance.getEconomy().xp;
        int level = Math.Max(1, info.GetInt("level", 1));
        int current = info.GetInt("currentXP", 0) + xp;
        int required = RequiredXP(level, info.GetInt("requiredXP", 0));
        bool gained = false;
        while (required > 0 && current >= required)
        {
            current -= required;
            level++;
            gained = true;
            required = RequiredXP(level, required);
        }
        info["level"] = level;
        info["currentXP"] = current;
        info["requiredXP"] = required;
        info["totalXP"] = info.GetInt("totalXP", 0) + xp;
        info["lastGivenXP"] = xp;
        info["gainedLevel"] = gained;
        return gained;
    }

    private static int RequiredXP(int level, int fallback)
    {
        List<ObscuredInt> table = CloudPlayerPrefs.SharedInstance.GetIntList("levelExperience");
        return level - 1 < table.Count ? (int)table[level - 1] : fallback;
    }

    /// <summary>
    /// {car, type: slot 0..4}: raises the slot's upgrade level by one on an owned car, for
    /// upgradePrices[level] coins; the car's five prices are its levels.
    /// </summary>
    public void OparateUpGradeCar(string command, JsonObject param, Action<JsonResponse> callback)
    {
        NetCacheDataManager cache = Singleton<NetCacheDataManager>.Instance;
        cache.readJson("upgrade");
        string car = param.GetString("car");
        int slot = param.GetInt("type", -1);
        string error = OwnedCarError(car);
        if (error == null)
        {
            addSpecialCarInfo(cache.getCarInfoDic(), car);
        }
        carinfo info = cache.getCarInfoByName(car);
        if (error == null && (slot < 0 || slot >= info.upgrades.Length || info.upgrades[slot] >= info.upgradePrices.Length))
        {
            error = "MAX_LEVEL";
        }
        if (error == null)
        {
            int price = info.upgradePrices[info.upgrades[slot]];
            if (cache.getCoins() < price)
            {
                error = "NOT_ENOUGH_COINS";
            }
            else
            {
                cache.setCoins(cache.getCoins() - price);
                info.upgrades[slot]++;
            }
        }
        Reply(command, "upgrade", error, callback);
    }

    /// <summary>
    /// {car, type: skin}: adds the skin to an owned car for getSkinPrice diamonds; a skin already
    /// owned costs nothing.
    /// </summary>
    public void OparateSkinCar(string command, JsonObject param, Action<JsonResponse> callback)
    {
        NetCacheDataManager cache = Singleton<NetCacheDataManager>.Instance;
        cache.readJson("skin");
        string car = param.GetString("car");
        string skin = param.GetString("type");
        string error = OwnedCarError(car);
        if (error == null && !cache.getCarInfoByName(car).skins.Contains(skin))
        {
            int price = getSkinPrice(skin, car)._price;
            if (cache.getDiamond() < price)
            {
                error = "NOT_ENOUGH_DIAMONDS";
            }
            else
            {
                cache.setDiamond(cache.getDiamond() - price);
                cache.addSkin(car, skin);
            }
        }
        Reply(command, "skin", error, callback);
    }

    /// <summary>
    /// {car, type: part 0..4}: buys a missing part of a car in the shared config "cars" for its
    /// unlockPartPrice diamonds; the fifth part unlocks the car.
    /// </summary>
    public void OparatePartCar(string command, JsonObject param, Action<JsonResponse> callback)
    {
        NetCacheDataManager cache = Singleton<NetCacheDataManager>.Instance;
        cache.readJson("unlock");
        string car = param.GetString("car");
        int part = param.GetInt("type", -1);
        JsonObject def = Child(CloudPlayerPrefs.SharedInstance.GetJson("cars"), car);
        string error = null;
        if (def == null || part < 0 || part >= 5)
        {
            error = "UNKNOWN_CAR";
        }
        else if (cache.isPartUnlock(car, part))
        {
            error = "ALREADY_OWNED";
        }
        else if (cache.getDiamond() < def.GetInt("unlockPartPrice"))
        {
            error = "NOT_ENOUGH_DIAMONDS";
        }
        else
        {
            cache.setDiamond(cache.getDiamond() - def.GetInt("unlockPartPrice"));
            cache.unlockPart(car, part);
        }
        Reply(command, "unlock", error, callback);
    }

    /// <summary>Null when the car is in the shared config and owned (all parts, or the starting car).</summary>
    private static string OwnedCarError(string car)
    {
        if (Child(CloudPlayerPrefs.SharedInstance.GetJson("cars"), car) == null)
        {
            return "UNKNOWN_CAR";
        }
        bool owned = car == CarManager.startingCar || Singleton<NetCacheDataManager>.Instance.getCarInfoByName(car).isUnlocked();
        return owned ? null : "CAR_LOCKED";
    }

    /// <summary>
    /// Success: {economy, status:"ok"} and the save is written. Failure: {status:"error", message},
    /// nothing changed.
    /// </summary>
    private static void Reply(string command, string tag, string error, Action<JsonResponse> callback)
    {
        NetCacheDataManager cache = Singleton<NetCacheDataManager>.Instance;
        JsonObject root;
        if (error == null)
        {
            root = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(new JsonObject { { "economy", cache.getEconomyJsonObject() } }.ToString());
            root.Add("status", "ok");
            cache.writeJson(false, tag);
        }
        else
        {
            root = new JsonObject { { "status", "error" }, { "message", error } };
        }
        callback(new JsonResponse(root, command));
    }

    private static JsonObject Child(JsonObject obj, string key)
    {
        return obj != null && key != null && obj.ContainsKey(key) ? obj[key] as JsonObject : null;
    }
}
