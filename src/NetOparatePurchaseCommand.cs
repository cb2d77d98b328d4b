using System;
using System.Collections.Generic;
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
    /// Adds XP; true when the player gained a level.
    /// </summary>
    public bool giveXP(int xp, bool isRanked = false)
    {
        throw new NotImplementedException("C2");
    }

    public void OparateUpGradeCar(string command, JsonObject param, Action<JsonResponse> callback)
    {
        throw new NotImplementedException("C2");
    }

    public void OparateSkinCar(string command, JsonObject param, Action<JsonResponse> callback)
    {
        throw new NotImplementedException("C2");
    }

    public void OparatePartCar(string command, JsonObject param, Action<JsonResponse> callback)
    {
        throw new NotImplementedException("C2");
    }

    private static JsonObject Child(JsonObject obj, string key)
    {
        return obj != null && key != null && obj.ContainsKey(key) ? obj[key] as JsonObject : null;
    }
}
