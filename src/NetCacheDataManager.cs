using System.Collections.Generic;
using SimpleJson;

/// <summary>
/// The player's save kept on the device (SystemSafety "playerarchiving"): the last login reply
/// {status, token, player{id, rank, legendaryTrophies, wins, gamesPlayed, device, facebook,
/// social, dailyChallenge, economy{..., cars{name: car}}}}. readJson loads it into memory (dropping
/// unsaved changes), the getters and setters work on memory, writeJson stores it again.
/// </summary>
public class NetCacheDataManager : Singleton<NetCacheDataManager>
{
    public class PlayerInfo
    {
        public int _id;
        public int _wins;
        public int _gamesPlayed;
        public int _legendaryTrophies;
        public string _device = string.Empty;
        public string _facebook = string.Empty;
        public string _social = string.Empty;
    }

    private const string SaveKey = "playerarchiving";

    public PlayerInfo playerInfo = new PlayerInfo();

    private JsonObject cache = new JsonObject();

    private economy economyData = new economy();

    private Dictionary<string, carinfo> cars = new Dictionary<string, carinfo>();

    private int rank;

    private string dailyChallengeInfo = string.Empty;

    private bool needWrite;

    public override void OnSingletonInit()
    {
        readJson("init");
    }

    /// <summary>
    /// Loads the stored save; tag names the caller for the log.
    /// </summary>
    public void readJson(string tag)
    {
        string text = SystemSafety.GetValue<string>(SaveKey, null);
        cache = string.IsNullOrEmpty(text) ? null : SimpleJson.SimpleJson.DeserializeObject<JsonObject>(text);
        if (cache == null)
        {
            cache = new JsonObject { { "status", "ok" } };
        }
        JsonObject player = Player();
        playerInfo = new PlayerInfo
        {
            _id = player.GetInt("id", 0),
            _wins = player.GetInt("wins", 0),
            _gamesPlayed = player.GetInt("gamesPlayed", 0),
            _legendaryTrophies = player.GetInt("legendaryTrophies", 0),
            _device = player.GetString("device", string.Empty),
            _facebook = player.GetString("facebook", string.Empty),
            _social = player.GetString("social", string.Empty)
        };
        rank = player.GetInt("rank", 0);
        dailyChallengeInfo = player.GetString("dailyChallenge", string.Empty);
        readEconomy(player.ContainsKey("economy") ? player["economy"] as JsonObject : null);
        needWrite = false;
        UnityEngine.Debug.Log("NetCacheDataManager.readJson " + tag);
    }

    private void readEconomy(JsonObject eco)
    {
        economyData = new economy();
        economyData.initWithJsonObject(eco ?? new JsonObject());
        cars = new Dictionary<string, carinfo>();
        JsonObject carsJson = eco != null && eco.ContainsKey("cars") ? eco["cars"] as JsonObject : null;
        if (carsJson != null)
        {
            foreach (KeyValuePair<string, object> kv in carsJson)
            {
                carinfo car = new carinfo();
                car.initWithJsonObject((JsonObject)kv.Value);
                cars[kv.Key] = car;
            }
        }
    }

    /// <summary>
    /// Stores an economy the server answered as the save's; its messages are shown once, not kept.
    /// </summary>
    public void setEconomyJsonObject(JsonObject eco, string tag)
    {
        readJson(tag);
        // A copy, so the save shares no objects with the caller's reply.
        readEconomy(SimpleJson.SimpleJson.DeserializeObject<JsonObject>(eco.ToString()));
        economyData.messages.Clear();
        writeJson(true, tag);
    }

    /// <summary>
    /// Stores the in-memory save. Both values of force write, because the economy and car objects
    /// are handed out live and may have changed without a setter.
    /// </summary>
    public void writeJson(bool force, string tag)
    {
        SystemSafety.SetValue<string>(SaveKey, getCacheJson().ToString());
        needWrite = false;
        UnityEngine.Debug.Log("NetCacheDataManager.writeJson " + tag);
    }

    /// <summary>
    /// True when a setter changed the save since it was last read or written.
    /// </summary>
    public bool isNeedWrite()
    {
        return needWrite;
    }

    /// <summary>
    /// A copy of the whole save, shaped like a login reply, with the in-memory values written into it.
    /// </summary>
    public JsonObject getCacheJson()
    {
        JsonObject player = Player();
        player["id"] = playerInfo._id;
        player["wins"] = playerInfo._wins;
        player["gamesPlayed"] = playerInfo._gamesPlayed;
        player["legendaryTrophies"] = playerInfo._legendaryTrophies;
        player["device"] = playerInfo._device;
        player["facebook"] = playerInfo._facebook;
        player["social"] = playerInfo._social;
        player["rank"] = rank;
        player["dailyChallenge"] = dailyChallengeInfo;
        player["economy"] = getEconomyJsonObject();
        if (!cache.ContainsKey("status"))
        {
            cache["status"] = "ok";
        }
        // A copy, so callers that edit the reply do not change the save.
        return SimpleJson.SimpleJson.DeserializeObject<JsonObject>(cache.ToString());
    }

    public economy getEconomy()
    {
        return economyData;
    }

    public JsonObject getEconomyJsonObject()
    {
        JsonObject eco = new JsonObject();
        economyData.writeToJson(eco);
        JsonObject carsJson = new JsonObject();
        foreach (KeyValuePair<string, carinfo> kv in cars)
        {
            JsonObject car = new JsonObject();
            kv.Value.writeToJson(car);
            carsJson[kv.Key] = car;
        }
        eco["cars"] = carsJson;
        // A reply's flag (the local "dailychallenge" adds it), not part of the save.
        eco.Remove("dailyChallengeCompleted");
        return eco;
    }

    public Dictionary<string, object> getXPInfo()
    {
        return new Dictionary<string, object>(economyData.xp);
    }

    public int getLevel()
    {
        return economyData.xp.GetInt("level", 1);
    }

    public int getCoins() { return economyData.coins; }

    public void setCoins(int value) { economyData.coins = value; needWrite = true; }

    public void addCoin(int value) { setCoins(economyData.coins + value); }

    public int getDiamond() { return economyData.diamond; }

    public void setDiamond(int value) { economyData.diamond = value; needWrite = true; }

    public void addDiamond(int value) { setDiamond(economyData.diamond + value); }

    /// <summary>
    /// Infinite keys for this many minutes.
    /// </summary>
    public void addKeyConversionTimed(int minutes)
    {
        economyData.chestBoostHandler.setInfiniteValue(minutes);
        needWrite = true;
    }

    public int getRank() { return rank; }

    public void setRank(int value) { rank = value; needWrite = true; }

    public int getLegendaryTrophie() { return playerInfo._legendaryTrophies; }

    public void setLegendaryTrophie(int value) { playerInfo._legendaryTrophies = value; needWrite = true; }

    public string getDevice() { return playerInfo._device; }

    /// <summary>
    /// A player who has not played a game yet.
    /// </summary>
    public bool isNewPlayer()
    {
        return playerInfo._gamesPlayed == 0;
    }

    public bool isPurchases()
    {
        return economyData.purchases.Count > 0;
    }

    public string getDailyChallengeInfo() { return dailyChallengeInfo ?? string.Empty; }

    public void setDailyChallengeInfo(string json) { dailyChallengeInfo = json; needWrite = true; }

    public Dictionary<string, carinfo> getCarInfoDic()
    {
        return cars;
    }

    /// <summary>
    /// Never null: an unknown car gives an empty entry whose name is "".
    /// </summary>
    public carinfo getCarInfoByName(string name)
    {
        carinfo car;
        if (name != null && cars.TryGetValue(name, out car))
        {
            return car;
        }
        car = new carinfo();
        car.init();
        return car;
    }

    private carinfo OwnCar(string name)
    {
        Singleton<NetOparatePurchaseCommand>.Instance.addSpecialCarInfo(cars, name);
        needWrite = true;
        return cars[name];
    }

    /// <summary>
    /// Unlocks every part of the car and stores the save.
    /// </summary>
    public void unlockCarByName(string name)
    {
        OwnCar(name).unlockAllPart();
        writeJson(false, "unlockCarByName");
    }

    public void unlockPart(string car, int index)
    {
        OwnCar(car).unlockPart(index);
    }

    public void addCarPart(string car, int index)
    {
        unlockPart(car, index);
    }

    public bool isPartUnlock(string car, int index)
    {
        return getCarInfoByName(car).hasPart(index);
    }

    public void addSkin(string car, string skin)
    {
        carinfo info = OwnCar(car);
        if (!info.skins.Contains(skin))
        {
            info.skins.Add(skin);
        }
    }

    /// <summary>
    /// Sends the stored save to the server (/data/sync).
    /// </summary>
    public void syncCacheDataToServer(bool force)
    {
        Backend.Instance.SyncAccountData(null);
    }

    private JsonObject Player()
    {
        if (!(cache.ContainsKey("player") && cache["player"] is JsonObject))
        {
            cache["player"] = new JsonObject();
        }
        return (JsonObject)cache["player"];
    }
}
