/*
 * Data classes for a chest's rewards and a car's ownership state. Each has init to reset defaults,
 * initWithJsonObject to run init and then read JSON, and writeToJson to add its fields to a
 * JsonObject. Several JSON keys differ from the field names, such as "car", "part", "roomid",
 * "startcount" and "isNeedAddPT". writeToJson uses Add, which throws on a key already present, so
 * it needs an object without those keys. carinfo keeps five parts, upgrade levels and prices in
 * fixed arrays.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using SimpleJson;
using System;
using System.Collections.Generic;

public class chestpart
{
    public string partscar;
    public bool partscarUnlocked;
    public int partscoins;
    public bool partsisDuplicate;
    public int partindex;

    //是否需要加PT值
    public bool isNeedAddPityTimer;  

    /// <summary>
    /// Runs first in initWithJsonObject, so missing keys keep these values.
    /// </summary>
    public void init() {
        partscar = string.Empty;
        partscarUnlocked = false;
        partscoins = 0;
        partsisDuplicate = false;
        partindex = 0;

        isNeedAddPityTimer = false;
    }

    public void initWithJsonObject(JsonObject obj) {
        init();
        partscar = obj.GetString("car", string.Empty);
        partscarUnlocked = obj.GetBool("carUnlocked", false);
        partscoins = obj.GetInt("coins", 0);
        partsisDuplicate = obj.GetBool("isDuplicate", false);
        partindex = obj.GetInt("part", 0);

        if (obj.ContainsKey("isNeedAddPT"))
            isNeedAddPityTimer = obj.GetBool("isNeedAddPT", false);
    }

    /// <summary>
    /// Writes the same keys initWithJsonObject reads.
    /// </summary>
    public void writeToJson(JsonObject obj) {
        obj.Add("car",partscar);
        obj.Add("carUnlocked",partscarUnlocked);
        obj.Add("coins",partscoins);
        obj.Add("isDuplicate",partsisDuplicate);
        obj.Add("part",partindex);
        obj.Add("isNeedAddPT", isNeedAddPityTimer);
    }
}

public class chestskin
{

}

public class chestinfo
{
    public bool claimed;
    public int coins;
    public int diamonds;
    public bool isUpgraded;
    public int placement;
    public string source;
    public bool userUpgraded;
    public int starCount;
    public string roomID;
    public List<chestpart> chests;
    public List<chestskin> chestskins;

	public chestinfo()
	{
	}

    /// <summary>
    /// Also replaces both lists with new empty ones, dropping any earlier parts.
    /// </summary>
    public void init() {
        claimed = false;
        coins = 0;
        diamonds = 0;
        isUpgraded = false;
        placement = 0;
        source = string.Empty;
        userUpgraded = false;
        starCount = 0;
        roomID = string.Empty;
        chests = new List<chestpart>();
        chestskins = new List<chestskin>();

    }

    public void initWithJsonObject(JsonObject obj) {
        init();
        claimed = obj.GetBool("claimed", false);
        coins = obj.GetInt("coins", 0);
        diamonds = obj.GetInt("diamonds", 0);
        isUpgraded = obj.GetBool("isUpgraded", false);
        placement = obj.GetInt("placement", 0);
        source = obj.GetString("source", string.Empty);
        userUpgraded = obj.GetBool("userUpgraded", false);
        roomID = obj.GetString("roomid", string.Empty);

        // GetArray adds an empty "parts" entry to obj when the key is missing. Each element must
        // be a JsonObject, or the cast throws InvalidCastException.
        var partsArr = obj.GetArray("parts");
        foreach (object item in partsArr) {
            chestpart part = new chestpart();
            part.initWithJsonObject((JsonObject) item);
            chests.Add(part);
        }
        starCount = obj.GetInt("startcount", 0);
    }

    public void writeToJson(JsonObject obj) {
        obj.Add("claimed",claimed);
        obj.Add("coins",coins);
        obj.Add("diamonds",  diamonds);
        obj.Add("isUpgraded", isUpgraded);
        obj.Add("placement", placement);
        obj.Add("source", source);
        obj.Add("userUpgraded", userUpgraded);
        obj.Add("startcount", starCount);
        List<JsonObject> chestsArr = new List<JsonObject>();
        foreach (var item in chests) {
            var body = new JsonObject();
            item.writeToJson(body);
            chestsArr.Add(body);
        }

        // Parts are written as nested JsonObjects in the layout chestpart reads.
        obj.Add("parts",chestsArr);
        obj.Add("skins",chestskins);
        obj.Add("roomid", roomID);

    }
}

public class carinfo
{

    public int[] upgradePrices;
    public List<string> skins;
    public int listIndex;
    public string name;
    public bool[] parts;
    public Dictionary<string, object> skinPrice;
    public int[] upgrades;

    public carinfo()
    {
    }

    /// <summary>
    /// Sets five slots each for prices, parts and upgrades. listIndex starts at 1 here, although
    /// initWithJsonObject falls back to 0 when the key is missing.
    /// </summary>
    public void init() {
        upgradePrices = new int[5];
        skins = new List<string>();
        listIndex = 1;
        name = string.Empty;
        parts = new bool[5];
        skinPrice = new Dictionary<string, object>();
        upgrades = new int[5];

        for (int i = 0; i < 5; i++)
        {
            upgradePrices[i] = 0;
            upgrades[i] = 0;
            parts[i] = false;
        }
    }

    public void unlockAllPart()
    {
        for (int i = 0; i < 5; i++)
        {
            parts[i] = true;
        }
    }

    /// <summary>
    /// Indexes outside 0 to 4 are ignored without error.
    /// </summary>
    public void unlockPart(int nIndex)
    {
        if (nIndex >= 5)
        {
            return;
        }

        if (nIndex < 0)
        {
            return;
        }

        parts[nIndex] = true;

    }

    public int getUnlockPartCount()
    {
        int nCount = 0;
        for (int i = 0; i < 5; i++)
        {
            if (parts[i])
            {
                nCount++;
            }
        }
        return nCount;
    }

    public bool isUnlocked()
    {
        for (int i = 0; i < 5; i++)
        {
            if (!parts[i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Indexes outside 0 to 4 give false.
    /// </summary>
    public bool hasPart(int nIndex)
    {
        if (nIndex >= 5)
        {
            return false;
        }

        if (nIndex < 0)
        {
            return false;
        }

        return parts[nIndex];
    }

    public void initWithJsonObject(JsonObject obj) {
        init();
        var _upgradePrices = obj.GetIntArray("upgradePrices");
        int j = 0;
        // Copies exactly five prices, so the stored array needs at least five entries; any extra
        // entries are ignored.
        for (int i = 0; i < upgradePrices.Length; i++)
        {
            upgradePrices[j] = _upgradePrices[i];
            j++;
        }


        var _skins = obj.GetStringArray("skins");
        for (int i = 0; i < _skins.Length; i++)
        {
            skins.Add(_skins[i]);
        }

        listIndex = obj.GetInt("listIndex",0);

        // For listIndex 1, the skin "datsun_blue2" is added once if the saved list lacks it.
        if (listIndex == 1)
        {
            bool hasData = false;
            for (int i = 0; i < skins.Count; i++)
            {
                if (skins[i] == "datsun_blue2")
                {
                    hasData = true;
                }
            }

            if (!hasData)
            {
                skins.Add("datsun_blue2");
            }
            
        }

        name = obj.GetString("name", string.Empty);

        var _parts = obj.GetArray("parts");
        j = 0;
        // Each entry is cast to bool and stored in order. Fewer than five entries leave the rest
        // false, and more than five throws IndexOutOfRangeException.
        foreach (object item in _parts) {
            parts[j] = (bool) item;
            j++;
        }

        JsonObject _skinPrice = obj.GetJson("skinPrices");
        foreach (KeyValuePair<string, object> item in _skinPrice) {
            // Prices are held as boxed ints; writeToJson keeps only the keys.
            skinPrice[item.Key] = Convert.ToInt32(item.Value);
        }

        var _upgrades = obj.GetIntArray("upgrades");
        j = 0;
        // Copies as many upgrades as are stored. Fewer than five leave the rest at 0, and more
        // than five throws.
        for (int i = 0; i < _upgrades.Length; i++)
        {
            upgrades[i] = _upgrades[i];
        }
    }

    public void writeToJson(JsonObject obj) {
        obj.Add("upgradePrices", upgradePrices);
        obj.Add("skins", skins);
        obj.Add("listIndex", listIndex);
        obj.Add("name", name);
        obj.Add("parts", parts);

        JsonObject skinPriceJson = new JsonObject();
        // The saved prices are not written back. Each skin key instead gets the price from
        // NetOparatePurchaseCommand.Instance.getSkinPrice for this car's name.
        Dictionary<string, object> prices = new Dictionary<string, object>();
        foreach (KeyValuePair<string, object> key in skinPrice) {
            prices[key.Key] = NetOparatePurchaseCommand.Instance.getSkinPrice(key.Key, name)._price;
        }

        foreach (KeyValuePair<string, object> data in prices) {
            skinPriceJson.Add(data.Key, data.Value);
        }

        obj.Add("skinPrices", skinPriceJson);

        obj.Add("upgrades", upgrades);
    }

}
