/*
 * Describes a chest's reward rolls. Parse fills three pairs of part-pool id and draw count from
 * JSON. GetPartsInfosByPartsPool() then draws from the current, incentive and AS pools, in that
 * order, into one list. Because each pool receives the same list, a part already drawn from an
 * earlier pool is not drawn again from a later one.
 */
using UnityEngine;
using System.Collections.Generic;

public class ChestInfo
{
    /// <summary>
    /// 编号
    /// </summary>
    public int id;

    /// <summary>
    /// 当前零件池Id
    /// </summary>
    public int currentPartsPoolId;

    /// <summary>
    /// 当前零件池随机数量
    /// </summary>
    public int currentPartsRandomNum;

    /// <summary>
    /// 激励增加零件池
    /// </summary>
    public int incentivePartsPoolId;

    /// <summary>
    /// 激励增加零件池随机数量
    /// </summary>
    public int incentivePartsRandomNum;

    /// <summary>
    /// AS零件池Id
    /// </summary>
    public int asPartsPoolId;

    /// <summary>
    /// AS零件池随机数量   
    /// </summary>
    public int asPartsRandomNum;

    /// <summary>
    /// Every key is optional, and a missing one leaves its field at 0.
    /// </summary>
    public void Parse(SimpleJson.JsonObject jsonObject)
    {
        id = jsonObject.GetInt("id", 0);
        currentPartsPoolId = jsonObject.GetInt("currentPartsPoolId", 0);
        currentPartsRandomNum = jsonObject.GetInt("currentPartsRandomNum", 0);
        incentivePartsPoolId = jsonObject.GetInt("incentivePartsPoolId", 0);
        incentivePartsRandomNum = jsonObject.GetInt("incentivePartsRandomNum", 0);
        asPartsPoolId = jsonObject.GetInt("asPartsPoolId", 0);
        asPartsRandomNum = jsonObject.GetInt("asPartsRandomNum", 0);
    }

    /// <summary>
    /// Looks up the pool by id and lets it append up to num distinct parts to partsInfos. An
    /// unknown pool id only logs an error and adds nothing, so the remaining pools still roll.
    /// </summary>
    void GetPartsInfosByPartsPool(int id,int num,ref List<PartsInfo> partsInfos)
    {
        PartsPoolInfo partsPoolInfo = LocalDataManager.Instance.GetPartsPoolInfoById(id);
        if (partsPoolInfo != null)
        {
            partsPoolInfo.GetPartsInfosByProb(num, partsInfos);
        }
        else
        {
            ALRALOR.Debugger.LogFormatColor("red", "宝箱数据错误,零件池id = {0}", id);
        }
    }

    /// <summary>
    /// 通过零件池获取零件奖励
    /// </summary>
    /// <returns></returns>
    public List<PartsInfo> GetPartsInfosByPartsPool()
    {
        // The result can be shorter than the sum of the three counts, because each pool stops
        // early once it has no further distinct part to give.
        List<PartsInfo> partsInfos = new List<PartsInfo>();
        GetPartsInfosByPartsPool(currentPartsPoolId, currentPartsRandomNum, ref partsInfos);
        GetPartsInfosByPartsPool(incentivePartsPoolId, incentivePartsRandomNum, ref partsInfos);
        GetPartsInfosByPartsPool(asPartsPoolId, asPartsRandomNum, ref partsInfos);
        return partsInfos;
    }
}
