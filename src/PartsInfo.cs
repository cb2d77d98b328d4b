/*
 * Identifies one car part by car name and part index, parsed from JSON with 0 or empty defaults.
 * AddCarPart grants the part through NetCacheDataManager.
 */
using UnityEngine;

public class PartsInfo
{
    /// <summary>
    /// 编号
    /// </summary>
    public int id;

    /// <summary>
    /// 车名
    /// </summary>
    public string carName;

    /// <summary>
    /// 零件下标
    /// </summary>
    public int carPartIndex;

    public void Parse(SimpleJson.JsonObject jsonObject)
    {
        id = jsonObject.GetInt("id", 0);
        carName = jsonObject.GetString("carName", string.Empty);
        carPartIndex = jsonObject.GetInt("carPartIndex", 0);
    }

    public void AddCarPart()
    {
        Singleton<NetCacheDataManager>.Instance.addCarPart(carName, carPartIndex);
    }
}
