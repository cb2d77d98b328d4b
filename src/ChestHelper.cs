/*
 * Finds an unclaimed chest in the "chests" array of EconomyHelper.LatestResponse by its "source",
 * claims it on the server and turns the returned chest entry into ChestItems. LoadChest must
 * succeed before ClaimChest, because ClaimChest reads Chest and its source without a null check.
 * The claim callback finds the claimed entry of the same source in the response's economy. It then
 * replaces Chest's upgrade flag and item list, and calls onDone, or reports failure through the
 * onError given to the constructor.
 */
using System;
using System.Collections.Generic;
using SimpleJson;

/// <summary>
/// Finds an unclaimed chest in the latest economy, claims it through EconomyHelper.ClaimChest and
/// turns what it held into ChestItems.
/// </summary>
public class ChestHelper
{
    /// <summary>
    /// Values matched against a chest's "source"; LoadChest types any source starting with "career"
    /// as SACK, so CareerChest yields a sack.
    /// </summary>
    public const string MatchmakingChest = "matchmaking";
    public const string CareerChest = "career_chest";
    public const string BonusChests = "bonus";

    /// <summary>The chest being opened.</summary>
    public class ChestData
    {
        public int startCount;
        public string chestSource = string.Empty;
        public bool isUpgraded;
        /// <summary>
        /// Sent with the claim; LoadChest leaves it false, so callers set it after loading.
        /// </summary>
        public bool isVideoUpgrade;
        public ChestType type;
        public List<ChestItem> chestItems = new List<ChestItem>();
    }

    public ChestData Chest { get; private set; }

    /// <summary>
    /// Gets a localized title and message when a claim fails; may be null.
    /// </summary>
    private readonly Action<string, string> onError;

    public ChestHelper(Action<string, string> onError)
    {
        this.onError = onError;
    }

    /// <summary>True when the latest economy holds an unclaimed chest from one of sources.</summary>
    public static bool HasChest(params string[] sources)
    {
        return FindChest(EconomyHelper.LatestResponse, sources) != null;
    }

    /// <summary>Asks the server for a bonus chest; it adds one while the bonus counter allows.</summary>
    public static void RandomBonusChest()
    {
        EconomyHelper.BonusChest(delegate(Backend.JsonResponse response)
        {
            UnityEngine.Debug.Log("RandomBonusChest: " + response.success);
        });
    }

    private static JsonObject FindChest(JsonObject economy, string[] sources)
    {
        foreach (object item in economy.GetArray("chests"))
        {
            var chest = item as JsonObject;
            // The first entry in array order that is unclaimed and whose source is one of sources
            // wins.
            if (chest != null && !chest.GetBool("claimed") && Array.IndexOf(sources, chest.GetString("source")) >= 0)
            {
                return chest;
            }
        }
        return null;
    }

    /// <summary>Picks the first unclaimed chest of one of sources; false when there is none.</summary>
    public bool LoadChest(string[] sources)
    {
        JsonObject chest = FindChest(EconomyHelper.LatestResponse, sources);
        if (chest == null)
        {
            // Clears any earlier chest, so a failed load leaves nothing to claim.
            Chest = null;
            return false;
        }
        string source = chest.GetString("source");
        int placement = chest.GetInt("placement");
        // The type comes from the source first, then the placement: "bonus" gives BONUS,
        // "career_chest" gives SACK, and "matchmaking" with placement 0 gives GOLD, 1 gives SILVER
        // and any other value gives BRONZE.
        Chest = new ChestData
        {
            startCount = chest.GetInt("startcount"),
            chestSource = source,
            isUpgraded = chest.GetBool("isUpgraded"),
            type = source == BonusChests ? ChestType.BONUS
                : source.StartsWith("career") ? ChestType.SACK
                : placement == 0 ? ChestType.GOLD
                : placement == 1 ? ChestType.SILVER
                : ChestType.BRONZE
        };
        return true;
    }

    /// <summary>
    /// Claims the loaded chest (with its upgrade flags). On success chestItems holds its coins,
    /// diamonds, parts and skins and onDone runs; on failure onError gets a title and a message.
    /// </summary>
    public void ClaimChest(Action onDone)
    {
        EconomyHelper.ClaimChest(Chest.chestSource, Chest.isUpgraded, Chest.isVideoUpgrade, delegate(Backend.JsonResponse response)
        {
            JsonObject claimed = null;
            if (response.success)
            {
                // The first claimed entry with this chest's source is taken as the one just
                // claimed.
                foreach (object item in response.json.GetJson("economy").GetArray("chests"))
                {
                    var chest = item as JsonObject;
                    if (chest != null && chest.GetBool("claimed") && chest.GetString("source") == Chest.chestSource)
                    {
                        claimed = chest;
                        break;
                    }
                }
            }
            // A failed request and a response without a matching claimed entry both end here, and
            // onDone is not called.
            if (claimed == null)
            {
                if (onError != null)
                {
                    onError(I2.Loc.ScriptLocalization.Get("ERROR"), I2.Loc.ScriptLocalization.Get("CHEST_CLAIM_FAILED"));
                }
                return;
            }
            // The server's upgrade flag replaces the one sent with the claim.
            Chest.isUpgraded = claimed.GetBool("isUpgraded");
            Chest.chestItems = BuildItems(claimed);
            if (onDone != null) onDone();
        });
    }

    private static List<ChestItem> BuildItems(JsonObject chest)
    {
        var items = new List<ChestItem>();
        int coins = chest.GetInt("coins");
        int diamonds = chest.GetInt("diamonds");
        // Coins and diamonds become items only when positive.
        if (coins > 0) items.Add(new ChestItem { type = ChestItemType.GOLD, value = coins, isNew = true });
        if (diamonds > 0) items.Add(new ChestItem { type = ChestItemType.PREMIUM, value = diamonds, isNew = true });
        foreach (object item in chest.GetArray("parts"))
        {
            // A direct cast, unlike the skins loop, throws on an entry that is not an object
            // instead of skipping it.
            var part = (JsonObject)item;
            var chestItem = new ChestItem
            {
                type = ChestItemType.PART,
                value = part.GetInt("part"),
                carName = part.GetString("car"),
                isNew = !part.GetBool("isDuplicate")
            };
            // A duplicate part carries its coin value, and a GOLD item of that value for selling
            // it.
            if (!chestItem.isNew)
            {
                chestItem.duplicateValue = part.GetInt("coins");
                chestItem.toSellItem = new ChestItem { type = ChestItemType.GOLD, value = chestItem.duplicateValue };
            }
            items.Add(chestItem);
        }
        foreach (object item in chest.GetArray("skins"))
        {
            var skin = item as JsonObject;
            if (skin == null) continue;
            items.Add(new ChestItem
            {
                type = ChestItemType.SKIN,
                value = skin.GetInt("skin"),
                carName = skin.GetString("car"),
                isNew = !skin.GetBool("isDuplicate")
            });
        }
        return items;
    }
}
