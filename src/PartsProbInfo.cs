/*
 * Stores one weighted pool entry and the slice of [0, 1) it occupies. PartsPoolInfo parses the
 * entries in order and then calls CalculateProbability on each in turn, so the slices are
 * contiguous.
 */
using UnityEngine;
using ALRALOR;

public class PartsProbInfo
{
    /// <summary>
    /// 零件ID
    /// </summary>
    public int id;

    /// <summary>
    /// 权重
    /// </summary>
    public int probValue;

    /// <summary>
    /// 概率
    /// </summary>
    private float _probability;

    /// <summary>
    /// 概率最小值
    /// </summary>
    private float _probabilityMin;

    /// <summary>
    /// 概率最大值
    /// </summary>
    private float _probabilityMax;

    private float _randomProbability;

    public void Parse(SimpleJson.JsonObject jsonObject,int index, ref int totalProbValue)
    {
        // index selects the key pair, so 3 reads part3 and part3_prob; a missing key gives 0.
        id = jsonObject.GetInt(string.Format("part{0}", index), 0);
        probValue = jsonObject.GetInt(string.Format("part{0}_prob", index), 0);
        // Adds the weight to the caller's running total.
        totalProbValue += probValue;
    }

    public void CalculateProbability(float totalProbValue,ref float probabilityMin)
    {
        // totalProbValue is a float, so this is real division: weight 3 out of a total of 4 gives
        // 0.75.
        _probability = probValue / totalProbValue;
        _probabilityMin = probabilityMin;
        // A weight of 0 yields an empty slice, so that entry can never match.
        _probabilityMax = _probabilityMin + _probability;
        probabilityMin = _probabilityMax;
    }

    public bool IsInProbability(float randomProbability)
    {
        // Kept only for Log.
        _randomProbability = randomProbability;

        // The lower bound is inclusive and the upper exclusive, so a value never matches two
        // adjacent slices.
        if (randomProbability >= _probabilityMin && randomProbability < _probabilityMax)
        {
            return true;
        }
        return false;
    }

    public void Log()
    {
        Debugger.LogFormatColor("yellow", "零件ID:{0},权重是：{1}, 随机数是:{2},概率最小值:{3},概率最大值:{4},时间：{5}",
            id, probValue, _randomProbability, _probabilityMin, _probabilityMax,Time.realtimeSinceStartup);
    }
}
