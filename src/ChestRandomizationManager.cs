/*
 * Holds sixteen inspector-set chest definitions, covering four tiers in normal, boosted, best and
 * best-boosted forms. It also provides two static helpers: one packs a list of booleans into
 * 32-bit ints, lowest bit first, and the other tests one bit of such a packed list, wrapping the
 * index around the list's length.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using System.Collections.Generic;
using UnityEngine;
public class ChestRandomizationManager : MonoBehaviour
{
    /// <summary>
    /// Per-chest settings: a part chance plus the minimum and maximum ranges for gold and premium
    /// currency.
    /// </summary>
    [System.Serializable]
    public class ChestDef
    {
        public float partChance;
        public int goldMin;
        public int goldMax;
        public int premiumMin;
        public int premiumMax;
    }

    public ChestDef woodenChest = new ChestDef();
    public ChestDef bronzeChest = new ChestDef();
    public ChestDef silverChest = new ChestDef();
    public ChestDef goldChest = new ChestDef();

    public ChestDef woodenChestBoosted = new ChestDef();
    public ChestDef bronzeChestBoosted = new ChestDef();
    public ChestDef silverChestBoosted = new ChestDef();
    public ChestDef goldChestBoosted = new ChestDef();

    public ChestDef bestWoodenChest = new ChestDef();
    public ChestDef bestBronzeChest = new ChestDef();
    public ChestDef bestSilverChest = new ChestDef();
    public ChestDef bestGoldChest = new ChestDef();

    public ChestDef bestWoodenChestBoosted = new ChestDef();
    public ChestDef bestBronzeChestBoosted = new ChestDef();
    public ChestDef bestSilverChestBoosted = new ChestDef();
    public ChestDef bestGoldChestBoosted = new ChestDef();

    /// <summary>
    /// Returns false and logs an error for an empty list; otherwise it tests bit index % 32 of word
    /// (index / 32) modulo the list length.
    /// </summary>
    public static bool CheckChestChance(int index, List<ObscuredInt> ints)
    {
        if (ints.Count == 0)
        {
            Debug.LogError("Chest chance list is empty");
            return false;
        }

        // For example, index 70 with 3 ints reads word 2, bit 6, while index 100 wraps to word 0
        // (100 / 32 = 3, and 3 % 3 = 0), bit 4.
        int word = index / 32 % ints.Count;
        int bit = index % 32;

        int mask = ints[word];
        if ((mask & (1 << bit)) != 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Packs bits[j] into bit j % 32 of int j / 32; an empty list still returns a single 0.
    /// </summary>
    public static List<int> CompressedInts(List<bool> bits)
    {
        List<int> result = new List<int>();

        result.Add(0);

        int i = 0;
        for (int j = 0; j < bits.Count; j++)
        {
            if (bits[j])
            {
                result[result.Count - 1] |= 1 << i;
            }
            i++;
            // A new int is added only when more bits follow, so 32 bits give one int and 33 give
            // two.
            if (i % 32 == 0 && j < bits.Count - 1)
            {
                i = 0;
                result.Add(0);
            }
        }

        return result;
    }
}
