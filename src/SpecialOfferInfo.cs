/*
 * Holds one special-offer row: the arena it belongs to, a store product with up to three item
 * rewards, and two ranges parsed from underscore-separated strings. IsInCupRange tests a cup count
 * against the inclusive cup range, and GetMissIntervalByRandom draws a value from the
 * miss-interval range.
 */
using UnityEngine;

public class SpecialOfferInfo
{
    /// <summary>
    /// 编号
    /// </summary>
    public int id;

    /// <summary>
    /// 地图等级
    /// </summary>
    public int arenaLevel;

    /// <summary>
    /// 奖杯范围下限
    /// </summary>
    private int _cupMin;

    /// <summary>
    /// 奖杯范围上限
    /// </summary>
    private int _cupMax;

    /// <summary>
    /// 地图名字
    /// </summary>
    public string arenaName;

    /// <summary>
    /// 商品ID
    /// </summary>
    public string productId;

    /// <summary>
    /// 优惠幅度
    /// </summary>
    public int bargain;

    public ItemType itemType1;
    public int itemValue1;
    public ItemType itemType2;
    public int itemValue2;
    public ItemType itemType3;
    public int itemValue3;

    /// <summary>
    /// 购买的间隔
    /// 初始化购买商品之后，玩家在游戏内会看到该商品，游戏内连续行驶的次数达到配置的值后，商店里才会显示该商品。在游戏内行驶包括：联网单人、联网多人都计算行驶次数。不联网单人不计行驶次数。
    /// </summary>
    public int purchaseInterval;

    /// <summary>
    /// 漏单间隔下限
    /// </summary>
    private int _missIntervalMin;

    /// <summary>
    /// 漏单间隔上限
    /// </summary>
    private int _missIntervalMax;

    public void Parse(SimpleJson.JsonObject jsonObject)
    {
        id = jsonObject.GetInt("id", 0);
        arenaLevel = jsonObject.GetInt("arenaLevel", 0);

        // cupRange has the form "min_max", so "100_200" gives bounds 100 and 200. Parts after the
        // second are ignored, and a non-numeric part makes Convert.ToInt32 throw.
        var cupRange = jsonObject.GetString("cupRange", string.Empty);
        var cups = cupRange.Split('_');
        // A missing or separator-free string splits into a single part, so both bounds stay at 0.
        if (cups != null && cups.Length >= 2)
        {
            _cupMin = System.Convert.ToInt32(cups[0]);
            _cupMax = System.Convert.ToInt32(cups[1]);
        }

        arenaName = jsonObject.GetString("arenaName", string.Empty);
        productId = jsonObject.GetString("productId", string.Empty);
        bargain = jsonObject.GetInt("bargain", 0);

        // Each reward is an ItemType code with an amount; missing keys give type code 0 and amount
        // 0.
        itemType1 = (ItemType)jsonObject.GetInt("itemType1", 0);
        itemValue1 = jsonObject.GetInt("itemValue1", 0);
        itemType2 = (ItemType)jsonObject.GetInt("itemType2", 0);
        itemValue2 = jsonObject.GetInt("itemValue2", 0);
        itemType3 = (ItemType)jsonObject.GetInt("itemType3", 0);
        itemValue3 = jsonObject.GetInt("itemValue3", 0);
        purchaseInterval = jsonObject.GetInt("purchaseInterval", 0);

        // Parsed the same way as cupRange, for example "3_6".
        var missInterval = jsonObject.GetString("missInterval", string.Empty);
        var missIntervals = missInterval.Split('_');
        if (missIntervals != null && missIntervals.Length >= 2)
        {
            _missIntervalMin = System.Convert.ToInt32(missIntervals[0]);
            _missIntervalMax = System.Convert.ToInt32(missIntervals[1]);
        }
    }

    /// <summary>
    /// Both ends are inclusive: with "100_200", cups 100 and 200 match but 201 does not.
    /// </summary>
    public bool IsInCupRange(int cup)
    {
        if (cup >= _cupMin && cup <= _cupMax)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Int Random.Range excludes the maximum, so "3_6" yields 3, 4 or 5, and equal bounds return
    /// that bound.
    /// </summary>
    public int GetMissIntervalByRandom()
    {
        return UnityEngine.Random.Range(_missIntervalMin, _missIntervalMax);
    }
}
