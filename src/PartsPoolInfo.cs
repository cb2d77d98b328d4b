/*
 * Holds one weighted pool of up to fifteen part entries and draws parts from it. Parse reads the
 * entries and sums their weights into totalProbValue. It then has each entry claim a consecutive
 * slice of [0, 1) in proportion to its weight. A draw picks a point in that range and returns the
 * entry whose slice holds it, and GetPartsInfosByProb repeats draws until it has added the
 * requested number of distinct parts.
 */
using UnityEngine;
using System.Collections.Generic;
using ALRALOR;

public class PartsPoolInfo
{
    /// <summary>
    /// 编号
    /// </summary>
    public int id;

    /// <summary>
    /// 零件权重数据
    /// </summary>
    public List<PartsProbInfo> partsProbInfos;

    /// <summary>
    /// 总权重值
    /// </summary>
    public int totalProbValue;

    public void Parse(SimpleJson.JsonObject jsonObject)
    {
        id = jsonObject.GetInt("id", 0);
        partsProbInfos = new List<PartsProbInfo>();
        // Reads keys part1 through part15. Entries absent from the JSON are still added, with id 0
        // and weight 0.
        for (int i = 1; i < 16; i++)
        {
            PartsProbInfo partsProbInfo = new PartsProbInfo();
            partsProbInfo.Parse(jsonObject, i, ref totalProbValue);
            partsProbInfos.Add(partsProbInfo);
        }

        Debugger.LogFormatColor("yellow", "总权重值:{0}", totalProbValue);

        // A running lower bound passed by ref, so each entry's slice starts where the previous one
        // ended; weights 1 and 3 give [0, 0.25) and [0.25, 1).
        float probabilityMin = 0;
        for (int i = 0; i < partsProbInfos.Count; i++)
        {
            partsProbInfos[i].CalculateProbability(totalProbValue, ref probabilityMin);
        }
    }

    /// <summary>
    /// A uniform pick that ignores weights and can choose a zero-weight entry. The result is
    /// whatever LocalDataManager returns for that id.
    /// </summary>
    public PartsInfo GetPartsInfoByRandom()
    {
        return LocalDataManager.Instance.GetPartsInfoById(partsProbInfos[UnityEngine.Random.Range(0, partsProbInfos.Count)].id);
    }

    PartsProbInfo GetPartsProbInfoByProb()
    {
        // Int Random.Range excludes totalProbValue, so random runs from 0 in steps of 1/total up
        // to (total - 1)/total. With total 4, the values are 0, 0.25, 0.5 and 0.75, which gives
        // the weight-3 entry three of the four outcomes.
        float random = (float)UnityEngine.Random.Range(0, totalProbValue) / totalProbValue;
        for (int i = 0; i < partsProbInfos.Count; i++)
        {
            if (partsProbInfos[i].IsInProbability(random))
            {
                return partsProbInfos[i];
            }
        }
        return null;
    }

    /// <summary>
    /// 通过概率获取零件信息列表
    /// </summary>
    /// <param name="num"></param>
    /// <returns></returns>
    public void GetPartsInfosByProb(int num, List<PartsInfo> partsInfos)
    {
        // Exits after num additions, or early once no distinct, resolvable, weighted part is left
        // to draw. Draws are retried when the part is already listed or cannot be found.
        int count = 0;
        while (count < num)
        {
            // Parts already in partsInfos, including any added before this call, count as taken.
            if (!partsProbInfos.Exists(s => s.probValue > 0 && !partsInfos.Exists(p => p.id == s.id) && LocalDataManager.Instance.GetPartsInfoById(s.id) != null))
            {
                break;
            }
            var probInfo = GetPartsProbInfoByProb();
            if (probInfo == null)
            {
                continue;
            }

            if (partsInfos.Exists((p) => { return p.id == probInfo.id; }))
            {
                continue;
            }

            var partInfo = LocalDataManager.Instance.GetPartsInfoById(probInfo.id);
            if (partInfo == null)
            {
                continue;
            }
            partsInfos.Add(partInfo);
            count++;
        }
    }
}
