/*
 * Grants and claims reward chests against the economy object cached by NetCacheDataManager, which
 * every method here reads or mutates in place. Match results update rank, games and wins, then may
 * queue league-up, placement and level-up chests; career results store star ratings and queue
 * career chests. randomizeChest builds a chest from cloud config, scaling coins and diamonds with
 * league progress and taking parts from getRandomPart, whose pity counter steers parts toward the
 * next car, or from a rolling bitmask sequence in checkChestChance. Claiming credits coins and
 * diamonds, sells chests that were never upgraded, and marks parts owned. Several entry points
 * call readJson before changing the economy and writeJson afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static Backend;
using SimpleJson;
using CodeStage.AntiCheat.ObscuredTypes;
using GameVideoAD;

public class NetOparateChestCommand : Singleton<NetOparateChestCommand>
{
    /// <summary>
    /// Applies a finished match. The entry whose device matches this one supplies rank and
    /// deltaRank, and its position in the data array, idx, is the placement, 0 being first. The new
    /// rank is rank plus deltaRank, floored at 0, so rank 10 with deltaRank -15 gives 0. Payloads
    /// whose status isn't "done", or that lack this device, are ignored.
    /// </summary>
    public void getUpdateRankQuery(JsonObject playersJson)
    {
        string status = playersJson.GetString("status", string.Empty);
        if (status != "done")
        {
            return;
        }
        // Paired with the writeJson call at the end; the return below, taken when this device is
        // absent, skips that write.
        Singleton<NetCacheDataManager>.Instance.readJson("getUpdateRankQuery");
        List<int> leagueLimits = new List<int>();
        List<ObscuredInt> listOi = CloudPlayerPrefs.SharedInstance.GetIntList("leagueLimits");
        foreach (ObscuredInt t in listOi)
        {
            leagueLimits.Add(t);
        }
        JsonArray data = playersJson.GetArray("data");
        JsonObject finalObj = null;
        int idx = 0;
        // idx ends as the number of entries before this device's entry; when no entry matches,
        // finalObj stays null.
        foreach (JsonObject obj in data)
        {
            string device = obj.GetString("device", string.Empty);
            if (device == Singleton<NetCacheDataManager>.Instance.getDevice())
            {
                finalObj = obj;
                break;
            }
            idx++;
        }
        if (finalObj == null)
        {
            return;
        }
        Singleton<NetCacheDataManager>.Instance.setRank(finalObj.GetInt("rank"));
        economy eco = Singleton<NetCacheDataManager>.Instance.getEconomy();
        if (Singleton<NetCacheDataManager>.Instance.getRank() + finalObj.GetInt("deltaRank") < 0)
        {
            Singleton<NetCacheDataManager>.Instance.setRank(0);
        }
        else
        {
            Singleton<NetCacheDataManager>.Instance.setRank(Singleton<NetCacheDataManager>.Instance.getRank() + finalObj.GetInt("deltaRank"));
        }
        // Every processed match counts as played, but only first place (idx 0) counts as a win.
        Singleton<NetCacheDataManager>.Instance.playerInfo._gamesPlayed++;
        Singleton<NetCacheDataManager>.Instance.playerInfo._wins += ((idx == 0) ? 1 : 0);
        if (leagueLimits != null)
        {
            // Scans leagues from the highest limit down and rewards only the highest league the
            // rank reaches above latestLeagueUpReward, then stops, so each league pays once. With
            // limits [0, 100, 250], rank 260 and latestLeagueUpReward 1, i = 2 matches, a chest is
            // queued and 2 is stored; a later pass finds nothing.
            for (int i = leagueLimits.Count - 1; i >= 0; i--)
            {
                if (eco.latestLeagueUpReward < i && Singleton<NetCacheDataManager>.Instance.getRank() >= leagueLimits[i])
                {
                    // Placement 0, upgraded, with a guaranteed part; randomizeChest itself appends
                    // the chest to eco.chests unless its config is missing.
                    randomizeChest(0, true, "leagueUp", true);
                    eco.latestLeagueUpReward = i;
                    break;
                }
            }
        }
        // Only placements 0 to 3 earn a chest and XP; fifth place and lower get neither.
        if (idx <= 3)
        {
            int numberOfSackForReward = 0;
            // Counts every matchmaking chest still in the list, claimed or not, since claimed ones
            // are removed only by OparateGetCareerChest's cleanup. With five already held, no new
            // one is added.
            foreach (chestinfo ct in eco.chests)
            {
                if (ct.source == "matchmaking")
                {
                    numberOfSackForReward++;
                }
            }
            if (numberOfSackForReward < 5)
            {
                // The placement decides the chest tier, and the room ID is stored on the chest.
                randomizeChest(idx, false, "matchmaking", false, GameRoom.CurrentRoom.ID);
            }
            // leagueExperience is read by placement, so it needs at least idx + 1 entries; a 0
            // entry gives no XP.
            List<ObscuredInt> listExpOi = CloudPlayerPrefs.SharedInstance.GetIntList("leagueExperience");
            int exp = (int)listExpOi[idx];
            if (exp != 0)
            {
                bool LeveledUp = Singleton<NetOparatePurchaseCommand>.Instance.giveXP(exp, true);
                if (LeveledUp)
                {
                    // A level-up adds an upgraded gold-tier chest without a guaranteed part.
                    randomizeChest(0, true, "levelUp", false);
                }
            }
        }
        // Refreshes duplicate flags and coin values of all stored parts, including the ones just
        // added, before saving.
        checkDuplicatesPart();
        Singleton<NetCacheDataManager>.Instance.writeJson(false, "getUpdateRankQuery");
    }

    /// <summary>
    /// Picks a bonus prize by weight: each key of bonusChestValues is added "chance" times (1 when
    /// absent), then one entry is drawn uniformly. With coins at chance 3 and diamonds at chance 1,
    /// coins win three draws in four. A key with chance 0 or less is never drawn, and an empty pool
    /// falls back to coins. The new unclaimed, non-upgraded "bonus" chest is appended even if the
    /// drawn type adds nothing.
    /// </summary>
    public void giveBonusChest()
    {
        List<string> chestTypes = new List<string>();
        
        JsonObject bonus = CloudPlayerPrefs.SharedInstance.GetJson("bonusChestValues");

        foreach (KeyValuePair<string, object> kv in bonus)
        {
            string chestType = kv.Key;

            int chance = 0;
            // Each value is read as an object; the "diamonds" entry also supplies the min and max
            // range used below.
            JsonObject type = bonus.GetJson(chestType);
            if (type.ContainsKey("chance"))
            {
                chance = type.GetInt("chance");
            }
            else
            {
                chance = 1;
            }
            for (int i = 0; i < chance; i++)
            {
                chestTypes.Add(chestType);
            }
        }
        if (chestTypes.Count == 0)
        {
            chestTypes.Add("coins");
        }
        int rnd = UnityEngine.Random.Range(0, chestTypes.Count);
        chestinfo ct = new chestinfo();
        ct.init();
        ct.claimed = false;
        ct.placement = 0;
        ct.isUpgraded = false;
        ct.userUpgraded = false;
        ct.coins = 0;
        ct.diamonds = 0;
        ct.source = "bonus";

        string prizeType = chestTypes[rnd];
        if (prizeType == "coins")
        {
            // Takes only the coin amount of a gold-tier upgraded roll; the "bounstemp" source
            // keeps that roll out of eco.chests and off the chance-bit path.
            ct.coins = randomizeChest(0, true, "bounstemp", true).coins;
        }
        else if (prizeType == "diamonds")
        {
            if (bonus.ContainsKey("diamonds"))
            {
                JsonObject diamonds = bonus.GetJson("diamonds");
                if (diamonds.ContainsKey("min") && diamonds.ContainsKey("max"))
                {
                    // Random.Range with ints excludes the upper bound, so min 5 and max 10 yields
                    // 5 to 9 diamonds.
                    ct.diamonds = UnityEngine.Random.Range(0, diamonds.GetInt("max") - diamonds.GetInt("min")) + diamonds.GetInt("min");
                }
            }
        }
        else if (prizeType == "part")
        {
            chestpart part = getRandomPart();
            // getRandomPart signals an empty pool through an empty partscar, in which case the
            // chest carries no part.
            if (part.partscar != string.Empty)
            {
                ct.chests.Add(part);
            }
        }
        economy eco = Singleton<NetCacheDataManager>.Instance.getEconomy();
        eco.chests.Add(ct);
    }

    /// <summary>
    /// Handles a chest command. For type "claim", a chestType claims the first unclaimed chest
    /// whose source matches, while an id claims that list index; other types only report. The reply
    /// carries the whole economy and is sent before claimed chests are pruned, so a just-claimed
    /// chest still appears with claimed set.
    /// </summary>
    public void OparateGetCareerChest(string command, JsonObject param, System.Action<JsonResponse> callback)
    {
        Singleton<NetCacheDataManager>.Instance.readJson("OparateGetCareerChest");
        economy eco = Singleton<NetCacheDataManager>.Instance.getEconomy();
        

        string _type = param.GetString("type");
        if (_type == "claim")
        {
            if (param.ContainsKey("chestType"))
            {
                string chestType = param.GetString("chestType");
                for (int i = 0; i < eco.chests.Count; i++)
                {
                    chestinfo chest = eco.chests[i];
                    if (!chest.claimed && chest.source == chestType)
                    {
                        claimChest(param, i, true);
                        break;
                    }
                }
            }
            else if (param.ContainsKey("id"))
            {
                claimChest(param, param.GetInt("id"), true);
            }
        }
        JsonObject obj = new JsonObject();
        obj.Add("economy", Singleton<NetCacheDataManager>.Instance.getEconomyJsonObject());
        // Serialising and parsing back yields a new JsonObject, to which "status" is then added.
        string json = obj.ToString();
        JsonObject obj2 = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(json);
        obj2.Add("status", "ok");
        
        
        callback(new JsonResponse(obj2, command, 200));

        // clean up extra chests
        for (int j = eco.chests.Count, pass = 0; pass < j; ++pass)
        {
            // Each removal undoes the pass increment, so passes advance only on scans that find no
            // claimed chest; every claimed chest is removed, and the loop ends once the empty
            // scans equal the remaining count.
            for (int i = 0; i < eco.chests.Count; i++)
            {
                if(eco.chests[i].claimed)
                {
                    eco.chests.RemoveAt(i);
                    pass--;
                    j = eco.chests.Count;
                    break;
                }
            }
        }
        Singleton<NetCacheDataManager>.Instance.writeJson(false, "OparateGetCareerChest");
    }

    /// <summary>
    /// Claims chest id once; ids past the end or already claimed do nothing. A requested upgrade
    /// (isUpgraded) on a chest not yet upgraded is honoured for bonus chests only with
    /// isVideoUpgrade, for specialoffer chests outright, and otherwise by a video or by spending
    /// one chest boost, which rerolls an upgraded chest of the same placement and source into that
    /// slot. A chest still not upgraded is sold for coins instead of its contents.
    /// </summary>
    public void claimChest(JsonObject input, int id, bool claimDuplicates)
    {
        economy eco = Singleton<NetCacheDataManager>.Instance.getEconomy();
        claimDuplicates = true;

        bool isVideoUpgraded = input.GetBool("isUpgraded");
        bool isVideoUpgrade = input.GetBool("isVideoUpgrade");
		bool isSell = false;

        if (id < eco.chests.Count && !eco.chests[id].claimed)
        {
            if (isVideoUpgraded && !eco.chests[id].isUpgraded)
            {
                if (isVideoUpgrade && eco.chests[id].source == "bonus")
                {
                    chestinfo chestInfo = eco.chests[id];
                    chestInfo.userUpgraded = true;
                    chestInfo.isUpgraded = true;
                }
                else if (eco.chests[id].source == "specialoffer")
                {
                    chestinfo chestIf = eco.chests[id];
                    chestIf.isUpgraded = true;

                } else if (isVideoUpgrade || eco.chestBoostHandler.tryUse(1))
                {
                    chestinfo ci = randomizeChest(eco.chests[id].placement, true, eco.chests[id].source, false);
                    ci.userUpgraded = true;
                    eco.chests[id] = ci;
                }
            }

            chestinfo chestInfo2 = eco.chests[id];
            chestInfo2.claimed = true;
            if (!chestInfo2.isUpgraded)
            {
                // Selling pays sellChestReward (100 if unset) times a factor from 0.5 to 1.5,
                // floored: 100 with a roll of 0.3 gives 80. The chest's diamonds and parts are
                // dropped.
                int sellChestReward = CloudPlayerPrefs.SharedInstance.GetInt("sellChestReward", 100);
                float rewardBetween50And100 = UnityEngine.Random.Range(0f, 1f);
                chestInfo2.coins = (int)Math.Floor(sellChestReward * (0.5 + rewardBetween50And100));

                chestInfo2.diamonds = 0;
                chestInfo2.chests.Clear();
                isSell = true;
            }

            eco.diamond += chestInfo2.diamonds;
            eco.coins += chestInfo2.coins;
            // A video upgrade on a chest from any source other than bonus or matchmaking credits
            // its coins and diamonds a second time.
            if(isVideoUpgrade && chestInfo2.source != "bonus" && chestInfo2.source != "matchmaking")
            {
                eco.diamond += chestInfo2.diamonds;
                eco.coins += chestInfo2.coins;
            }
            
            // Analytics uploads tag each credit with getSource's code for the chest; coins from a
            // sold chest use the DISCARDPART_AWARD value instead.
            if(chestInfo2.diamonds > 0)
            {
                Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.Economy, InfocEconomy.GetEconomyInfocDatas(2, chestInfo2.diamonds, string.Empty, 0, string.Empty, getSource(eco.chests[id].source)));
            }
            if(chestInfo2.coins > 0)
            {
                if (isSell)
                {
                    Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.Economy, InfocEconomy.GetEconomyInfocDatas(1, chestInfo2.coins, string.Empty, 0, string.Empty, (int)PART_ECONOMY_ZUOYONG.PART_ECONOMY_ZUOYONG_DISCARDPART_AWARD));
                }
                else
                {
                    Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.Economy, InfocEconomy.GetEconomyInfocDatas(1, chestInfo2.coins, string.Empty, 0, string.Empty, getSource(eco.chests[id].source)));
                }
            }
            // Recomputes duplicate flags before parts are marked owned, so each flag reflects
            // ownership as it was before this claim.
            checkDuplicatesPart();

            // give out part and coins
            for (int i = 0; i < chestInfo2.chests.Count; i++)
            {
                chestpart part = chestInfo2.chests[i];
                // addSpecialCarInfo runs on the car dictionary before the car's carinfo is fetched
                // and its part slot set.
                Singleton<NetOparatePurchaseCommand>.Instance.addSpecialCarInfo(Singleton<NetCacheDataManager>.Instance.getCarInfoDic(), part.partscar);
                carinfo c_info = Singleton<NetCacheDataManager>.Instance.getCarInfoByName(part.partscar);
                // A duplicate pays its partscoins, unlockPartPrice times 5 as set by
                // checkDuplicatesPart; new parts pay nothing extra.
                if (part.partscoins > 0 && part.partsisDuplicate)
                {
                    eco.coins += part.partscoins;
                    Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.Economy, InfocEconomy.GetEconomyInfocDatas(1, part.partscoins, string.Empty, 0, string.Empty, (int)PART_ECONOMY_ZUOYONG.PART_ECONOMY_ZUOYONG_DUPLICATEPART_AWARD));
                }
                c_info.parts[part.partindex] = true;
                // getRandomPart sets this flag on duplicates of the next or best car, so such a
                // part advances the pity counter only when claimed.
                if(part.isNeedAddPityTimer)
                {
                    //处理保底系数
                    ++eco.currentPityTimer;
                }

                // The part index is reported 1-based, with 2 for a duplicate and 1 for a new part.
                Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.CarPart, InfocCarPart.GetCarPartsInfocDatas(part.partindex + 1, part.partsisDuplicate?2:1, part.partscar,getSource(eco.chests[id].source)));
            }
        }
    }
    /// <summary>
    /// Maps a chest source to its analytics code; both career sources share 6, and any other
    /// source, such as specialoffer, gives 0.
    /// </summary>
    private int getSource(string source)
    {
        if (source == "matchmaking")
        {
            return 1;
        }
        else if (source == "levelUp")
        {
            return 2;
        }
        else if (source == "bonus")
        {
            return 3;
        }
        else if (source == "leagueUp")
        {
            return 4;
        }
        else if (source == "dailychallenge")
        {
            return 5;
        }
        else if (source == "career_sack" || source == "career_chest")
        {
            return 6;
        }
        return 0;
    }

    /// <summary>
    /// Records a career finish. The track ID is matched against the career cup's tracks to find its
    /// showPosition, the last match winning and 0 when none matches; that level number and the
    /// stars go to setLevelRating. The cache is written and "ok" returned whether or not the rating
    /// improved.
    /// </summary>
    public void OparateCareerChest(string command, JsonObject param, System.Action<JsonResponse> callback)
    {
        int track = param.GetInt("track");
        CupDef _cup_def = LevelManager.Instance.careerCup;

        int levelNo = 0;
        for (int i = 0; i < _cup_def.tracks.Count; ++i)
        {
            if (track == _cup_def.tracks[i].GetTrackID())
            {
                levelNo = _cup_def.showPosition[i];
            }
        }

        int stars = param.GetInt("stars");
        setLevelRating(levelNo, stars, track);
        Singleton<NetCacheDataManager>.Instance.writeJson(false, "/career/finish");

        JsonObject obj = new JsonObject { { "status", "ok" } };
        JsonResponse resp = new JsonResponse(obj, command, 200);
        callback(resp);
    }

    /// <summary>
    /// Indices past the end of levelRatings read as 0, meaning the track has no stars yet.
    /// </summary>
    public int getLevelRating(int levelIndex)
    {
        economy eco = Singleton<NetCacheDataManager>.Instance.getEconomy();
        if (eco.levelRatings.Count > levelIndex)
        {
            return eco.levelRatings[levelIndex];
        }

        return 0;
    }

    /// <summary>
    /// Stores a better star rating and grants rewards for the stars newly earned. Ratings are kept
    /// by nRealTrackID, while levelIndex selects the first-star config and the first-level car
    /// unlock. A rating not above the stored one changes nothing and reads no cache.
    /// </summary>
    public void setLevelRating(int levelIndex, int rating, int nRealTrackID)
    {
        int previous_rating = getLevelRating(nRealTrackID);
        if (rating <= previous_rating)
        {
            return;
        }

        Singleton<NetCacheDataManager>.Instance.readJson("setLevelRating");
        economy eco = Singleton<NetCacheDataManager>.Instance.getEconomy();

        // Grows the list with zeros up to the track: with 2 entries, track 4 and rating 3, it
        // appends 0, 0 and 3.
        if (nRealTrackID - eco.levelRatings.Count >= 0)
        {
            for (int i = eco.levelRatings.Count; i <= nRealTrackID; i++)
            {
                if (i != nRealTrackID)
                {
                    eco.levelRatings.Add(0);
                }
                else
                {
                    eco.levelRatings.Add(rating);
                }
            }
        }
        else
        {
            eco.levelRatings[nRealTrackID] = rating;
        }
        
        // One combined chest collects all new stars' rewards; it is created upgraded so claimChest
        // hands out its contents rather than selling it.
        chestinfo ct = new chestinfo();
        ct.init();
        ct.claimed = false;
        ct.placement = 0;
        ct.isUpgraded = true;
        ct.userUpgraded = false;
        ct.coins = 0;
        ct.diamonds = 0;
        ct.source = "career_chest";
        ct.starCount = rating;

        // Finishing level 0 unlocks car 0 and, if the form for this ID has not been shown, sets
        // the first-car-build flag.
        if (levelIndex == 0)
        {
            CarManager.Instance.SetUnlockedCarID(0);
            if (!LevelManager.Instance.isHasShowedFormThisID(levelIndex))
            {
                CarManager.Instance._bIsShowFirstCarBuild = true;
            }
        }

        // One config per newly earned star: star 0 reads careerChestsNew01 at levelIndex, later
        // stars read careerSpecialChestsNew01 at star - 1. Going from 1 to 3 stars reads special
        // entries 0 and 1.
        for (int starIndex = previous_rating; starIndex < rating; ++starIndex)
        {
            string sackID = starIndex == 0 ? "careerChestsNew01" : "careerSpecialChestsNew01";
            int nConfigIndex = starIndex == 0 ? levelIndex : starIndex - 1;
            List<ObscuredString> list_sack_config = CloudPlayerPrefs.SharedInstance.GetStringList(sackID);

            string str_sack_config = string.Empty;
            if (list_sack_config.Count > nConfigIndex)
            {
                str_sack_config = list_sack_config[nConfigIndex];
            }

            // A missing or empty config entry gives nothing for that star.
            if (str_sack_config != string.Empty)
            {
                JsonObject obj = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(str_sack_config);
                // A null parse result ends the method after the rating was stored, so no chest is
                // added and no XP given.
                if (obj == null)
                {
                    return;
                }

                if (starIndex >= 0)
                {
                    if (obj.ContainsKey("coins"))
                    {
                        // Coins and diamonds add up across all the stars earned in this call.
                        ct.coins += obj.GetInt("coins");
                    }
                    if (obj.ContainsKey("diamonds"))
                    {
                        ct.diamonds += obj.GetInt("diamonds");
                    }

                    if (obj.ContainsKey("parts"))
                    {
                        JsonArray parts_arr = obj.GetArray("parts");
                        for (int i = 0; i < parts_arr.Count; i++)
                        {
                            chestpart part = new chestpart();
                            part.init();

                            JsonObject part_data_json = (JsonObject)parts_arr[i];
                            part.partscar = part_data_json.GetString("car");
                            part.partindex = part_data_json.GetInt("part");

                            // is duplicate?
                            carinfo c = Singleton<NetCacheDataManager>.Instance.getCarInfoByName(part.partscar);
                            // partscarUnlocked is set only for a part the car lacks while
                            // getUnlockPartCount() is 4; owned parts keep the value init gives
                            // them.
                            if (!c.hasPart(part.partindex))
                            {
                                part.partscarUnlocked = c.getUnlockPartCount() == 4;
                            }
                            ct.chests.Add(part);
                        }
                    }
                    if (obj.ContainsKey("skins"))
                    {
                    }
                }
                else
                {
                    chestinfo ci = new chestinfo();
                    ci.init();
                    ci.claimed = false;
                    ci.placement = 0;
                    ci.isUpgraded = true;
                    ci.userUpgraded = false;
                    ci.coins = obj.GetInt("coins");
                    ci.diamonds = obj.GetInt("diamonds");
                    ci.source = "career_chest";
                    if (obj.ContainsKey("parts"))
                    {
                        JsonArray parts_arr = obj.GetArray("parts");
                        for (int i = 0; i < parts_arr.Count; i++)
                        {
                            chestpart part = new chestpart();
                            part.init();

                            JsonObject part_data_json = (JsonObject)parts_arr[i];
                            part.partscar = part_data_json.GetString("car");
                            part.partindex = part_data_json.GetInt("part");

                            // is duplicate?
                            carinfo c = Singleton<NetCacheDataManager>.Instance.getCarInfoByName(part.partscar);
                            if (!c.hasPart(part.partindex))
                            {
                                part.partscarUnlocked = c.getUnlockPartCount() == 4;
                            }
                            ci.chests.Add(part);
                        }
                    }

                    eco.chests.Add(ci);
                }
            }
        }

        // The chest is stored only if it holds coins, diamonds or parts.
        if ((ct.coins > 0) || (ct.diamonds > 0) || (ct.chests.Count > 0))
        {
            eco.chests.Add(ct);
        }

        // XP is granted only on a first completion, when the stored rating was 0; a level-up then
        // adds an upgraded gold-tier chest via giveChest.
        if (previous_rating <= 0)
        {
            int xp = CloudPlayerPrefs.SharedInstance.GetInt("careerExperience", 0);
            bool LeveledUp = Singleton<NetOparatePurchaseCommand>.Instance.giveXP(xp, false);
            if (LeveledUp)
            {
                giveChest(0, true, "levelUp", false);
            }
        }
    }

    /// <summary>
    /// Upper-cases the first character and keeps the rest: "goldChestBoosted" becomes
    /// "GoldChestBoosted". Null or empty input returns null.
    /// </summary>
    string GetFirstUpperStr(string s)
    {
        if (!String.IsNullOrEmpty(s))
        {
            if (s.Length > 1)
                return Char.ToUpper(s[0]) + s.Substring(1);
            return Char.ToUpper(s[0]).ToString();
        }
        return null;
    }

    /// <summary>
    /// Returns the highest index whose limit the rank reaches, scanning from the end, or 0 when
    /// none does or the list is null. With limits [0, 100, 250, 500] and rank 300 it returns 2.
    /// </summary>
    public int getLargestValueIndex(int rank, List<ObscuredInt> leagueLimits)
    {
        if (leagueLimits != null)
        {
            for (int i = leagueLimits.Count - 1; i >= 0; i--)
            {
                if (rank >= (int)leagueLimits[i])
                {
                    return i;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Placements outside 0 to 3 are ignored; the rolled chest is stored by randomizeChest, then
    /// every part's duplicate data is refreshed.
    /// </summary>
    public void giveChest(int placement, bool isUpgraded, string source, bool guaranteedPart)
    {
        if (placement < 0 || placement > 3)
            return;
        randomizeChest(placement, isUpgraded, source, guaranteedPart);
        checkDuplicatesPart();
    }

    /// <summary>
    /// For every part in every stored chest, partsisDuplicate follows current ownership and
    /// partscoins becomes the car's unlockPartPrice times 5, duplicate or not: a price of 40 gives
    /// 200. Each part's car must be present in the cars config.
    /// </summary>
    public void checkDuplicatesPart()
    {
        economy eco = Singleton<NetCacheDataManager>.Instance.getEconomy();
        for (int i = 0; i < eco.chests.Count; i++)
        {
            chestinfo cinfo = eco.chests[i];
            for (int j = 0; j < cinfo.chests.Count; j++)
            {
                chestpart cpart = cinfo.chests[j];
                carinfo c_info = Singleton<NetCacheDataManager>.Instance.getCarInfoByName(cpart.partscar);
                // is duplicate?
                cpart.partsisDuplicate = c_info.hasPart(cpart.partindex);

                JsonObject cars = CloudPlayerPrefs.SharedInstance.GetJson("cars");
                JsonObject car = cars.GetJson(cpart.partscar);
                cpart.partscoins = car.GetInt("unlockPartPrice") * 5;
            }
        }
    }

    /// <summary>
    /// The cars getBestCar picks: the last unlocked car in list order, and the ones one and two
    /// places after it when the player's level allows them.
    /// </summary>
    public struct BestCar
    {
        public string bestCarName;
        public string curCarName;
        public string nextCarname;
    }

    /// <summary>
    /// Rolls one chest: placement 0 to 3 picks gold, silver, bronze or wooden config, scaled by
    /// league progress between the plain and "best" entries. The chest holds rolled coins plus one
    /// of a Lancia part, a random part, or diamonds. It is appended to eco.chests unless source is
    /// "bounstemp". Bad placements or missing config return the init'd chest without storing it.
    /// </summary>
    public chestinfo randomizeChest(int placement, bool isUpgraded, string source, bool guaranteedPart, string roomid = "")
    {
        chestinfo result = new chestinfo();
        result.init();
        if (placement < 0 || placement > 3)
            return result;

        JsonObject CRM = CloudPlayerPrefs.SharedInstance.GetJson("ChestRandomizationManager");

        string typeName = null;
        // chestchance list
        int index = 2 - placement;
        // The chance list index runs opposite to placement to match getChanceList: placement 0
        // (gold) is 2, 1 is 1, 2 is 0, each plus 3 when upgraded, and wooden is 6 or 7. Placement
        // 1 upgraded gives 4, chestChancesSILVERBoosted.
        if (placement == 3)
        {
            if(!isUpgraded)
            {
                index = 6;

            }else
            {
                index = 7;
            }
        }
        else if(isUpgraded)
        {
            index = index + 3;
        }

        if (placement == 0)
        {
            typeName = "gold";
        }
        else if (placement == 1)
        {
            typeName = "silver";
        }
        else if (placement == 2)
        {
            typeName = "bronze";
        }
        else if (placement == 3)
        {
            typeName = "wooden";
        }
        
        if (typeName == null)
        {
            return result;
        }

        // Upgraded chests read the Boosted entries, such as "silverChestBoosted" with its pair
        // "bestSilverChestBoosted".
        typeName = typeName + "Chest";
        if(isUpgraded)
        {
            typeName = typeName + "Boosted";
        }
        string bestChest = "best" + GetFirstUpperStr(typeName);

        JsonObject chestType = CRM.ContainsKey(typeName) ? CRM.GetJson(typeName) : null;
        JsonObject bestChestType = CRM.ContainsKey(bestChest) ? CRM.GetJson(bestChest) : null;

        if (chestType == null || bestChestType == null)
        {
            return result;
        }

        List<ObscuredInt> leagueLimits = CloudPlayerPrefs.SharedInstance.GetIntList("leagueLimits");
        int rankProgress = getLargestValueIndex(Singleton<NetCacheDataManager>.Instance.getRank(), leagueLimits);
        
        // League progress runs from 0 to 1. With five limits and progress index 2, t is 0.5, so a
        // goldMin of 100 with a best of 300 gives 200. With fewer than two league limits t is 0.
        float t_rank = leagueLimits.Count > 1 ? (float)rankProgress / ((float)leagueLimits.Count - 1) : 0f;

        // Each bound is interpolated and then truncated by the int cast; Mathf.Lerp clamps t to
        // the 0..1 range.
        int goldMin = (int)Mathf.Lerp(chestType.GetInt("goldMin"), bestChestType.GetInt("goldMin"), t_rank);
        int goldMax = (int)Mathf.Lerp(chestType.GetInt("goldMax"), bestChestType.GetInt("goldMax"), t_rank);
        int premiumMin = (int)Mathf.Lerp(chestType.GetInt("premiumMin"), bestChestType.GetInt("premiumMin"), t_rank);
        int premiumMax = (int)Mathf.Lerp(chestType.GetInt("premiumMax"), bestChestType.GetInt("premiumMax"), t_rank);

        // The integer Random.Range excludes its upper bound, so the +1 makes goldMax reachable:
        // 100 to 150 gives 51 possible amounts.
        int coins_distance = UnityEngine.Random.Range(0, (goldMax - goldMin) + 1);


        result.claimed = false;
        result.placement = placement;
        result.isUpgraded = isUpgraded;
        result.userUpgraded = false;
        result.coins = goldMin + coins_distance;
        result.diamonds = 0;
        result.roomID = roomid;
        result.source = source;

        // rnd is 0 to 99, so the even test below passes half the time.
        int rnd = UnityEngine.Random.Range(0, 100);
        carinfo lancia = Singleton<NetCacheDataManager>.Instance.getCarInfoByName("Lancia");
        int obtainedCarPartLancia = 0;
        foreach(bool part in lancia.parts)
        {
            if(part)
            {
                obtainedCarPartLancia++;
            }
        }
        //lancia gold chest
        if(obtainedCarPartLancia < 3 && rnd % 2 == 0 && CloudPlayerPrefs.SharedInstance.GetJson("cars").ContainsKey("Lancia"))
        {
            //lancia
            int lanciaPartIndex = 0;
            // While fewer than three Lancia parts are owned, Lancia is in the cars config and rnd
            // is even, the chest gets the lowest missing Lancia part in place of any other part or
            // diamonds, and no chance bit is consumed.
            for(int i=0 ;i < 5; ++i)
            {
                if(!lancia.parts[i])
                {
                    lanciaPartIndex = i;
                    break;
                }
            }
            chestpart lanciaPart = new chestpart();
            lanciaPart.partscar = "Lancia";
            lanciaPart.partindex = lanciaPartIndex;
            lanciaPart.partsisDuplicate = false;
            lanciaPart.partscoins = 0;
            lanciaPart.partscarUnlocked = false;
            result.chests.Add(lanciaPart);
        }
        // chestchance here!
        else if (source != "bounstemp" && (guaranteedPart || checkChestChance(index)))
        {
            // Reached when the guarantee holds or the chance bit is set. The guarantee is tested
            // first, so a guaranteed part does not advance the chance counter. A "bounstemp" roll
            // keeps only its coins, so it takes no part (nor the pity timer's).
            chestpart part = getRandomPart();

            if (part.partscar != string.Empty)
            {
                result.chests.Add(part);
            }
            else
            {
                //if there are no parts for us just let it give coins as bonus
            }
        }
        else
        {
            // Diamonds come only when neither part branch was taken, from premiumMin to premiumMax
            // inclusive.
            int diamonds_distance = UnityEngine.Random.Range(0, (premiumMax - premiumMin) + 1);
            result.diamonds = result.diamonds + premiumMin + diamonds_distance;
        }
        if(source != "bounstemp")
        {
            economy eco = Singleton<NetCacheDataManager>.Instance.getEconomy();
            eco.chests.Add(result);
        }

        return result;
    }

    /// <summary>
    /// Picks one part for a chest. Lootable cars (loot of 1 or more) are taken in config order up
    /// to the target car: the best car if set, else the next, else the current. When the next car's
    /// pity counter would reach its pitytimer, only the next car's first missing part is offered;
    /// otherwise every slot of every listed car within the player's level, except 1.Mini's, is
    /// offered and one is drawn uniformly. An empty pool returns an init'd part.
    /// </summary>
    public chestpart getRandomPart()
    {
        List<chestpart> result = new List<chestpart>();
        List<string> carNames = new List<string>();
        Dictionary<string, JsonObject> carList = new Dictionary<string, JsonObject>();

        JsonObject cars = CloudPlayerPrefs.SharedInstance.GetJson("cars");

        foreach (KeyValuePair<string, object> kv in cars)
        {
            JsonObject dict = (JsonObject)kv.Value;
            if (dict.ContainsKey("loot") && dict.GetInt("loot") >= 1)
            {
                carList.Add(kv.Key, (JsonObject)kv.Value);
            }
        }

        BestCar bestCar = getBestCar(carList);
        string targetName = bestCar.curCarName;
        if (!string.IsNullOrEmpty(bestCar.nextCarname))
        {
            
            targetName = bestCar.nextCarname;
        }
        if (!string.IsNullOrEmpty(bestCar.bestCarName))
        {
            targetName = bestCar.bestCarName;
        }
        // If targetName is null, no key matches it and every lootable car is listed.
        foreach (KeyValuePair<string, object> kv in cars)
        {
            JsonObject dict = (JsonObject)kv.Value;
            if (dict.ContainsKey("loot") && dict.GetInt("loot") >= 1)
            {
                carNames.Add(kv.Key);
            }
            if (kv.Key == targetName)
            {
                break;
            }
        }

        bool bNext = false;
        bool hasPityTimerPart = false;
        if (!string.IsNullOrEmpty(bestCar.nextCarname))
        {
            JsonObject tempObj = carList[bestCar.nextCarname];
            Dictionary<string, object> xpinfo = Singleton<NetCacheDataManager>.Instance.getXPInfo();
            
            //此处增加判断相应等级是否已读条有东西，无则不计入保底
            if (tempObj.ContainsKey("requiredLevel") && tempObj.GetInt("requiredLevel") <= Convert.ToInt32(xpinfo["level"]))
            {
                economy eco = Singleton<NetCacheDataManager>.Instance.getEconomy();
                // The counter is only compared here, not advanced; claimChest advances it for
                // parts flagged isNeedAddPityTimer. With pitytimer 5, a stored count of 4 triggers
                // the pity part and resets the count to 0.
                int tempPityTimer = eco.currentPityTimer + 1;
                bNext = true;
                if (tempPityTimer >= tempObj.GetInt("pitytimer"))
                {
                    carinfo tempCarInfo = Singleton<NetCacheDataManager>.Instance.getCarInfoByName(bestCar.nextCarname);
                    eco.currentPityTimer = 0;
                    hasPityTimerPart = true;
                    for (int j = 0; j < 5; j++)
                    {
                        if (!tempCarInfo.parts[j])
                        {
                            bNext = false;
                            chestpart tempPart = new chestpart();
                            tempPart.partscar = bestCar.nextCarname;
                            tempPart.partindex = j;
                            tempPart.partsisDuplicate = false;
                            tempPart.partscoins = 0;
                            tempPart.isNeedAddPityTimer = false;
                            tempPart.partscarUnlocked = tempCarInfo.getUnlockPartCount() == 4;
                            result.Add(tempPart);
                            break;
                        }
                    }

                }
                else
                {
                }
            }
        }

        if (!hasPityTimerPart)
        {
            foreach (string name in carNames)
            {
                if (name == "1.Mini")
                {
                    continue;
                }
                JsonObject cdata = cars.GetJson(name);
                carinfo tempCarInfo = Singleton<NetCacheDataManager>.Instance.getCarInfoByName(name);
                Dictionary<string, object> xpinfo = Singleton<NetCacheDataManager>.Instance.getXPInfo();
                //此处增加判断相应等级是否已读条有东西，无则不计入保底
                if (cdata.GetInt("requiredLevel") > Convert.ToInt32(xpinfo["level"]))
                {
                    continue;
                }
                // Each car adds all five slots, so every eligible car is equally likely; owned
                // slots are duplicates worth unlockPartPrice times 5.
                for (int j = 0; j < 5; j++)
                {
                    bool dupli = tempCarInfo.hasPart(j);
                    bool unlock = tempCarInfo.getUnlockPartCount() == 4 && !dupli;
                    chestpart tempPart = new chestpart();
                    tempPart.partscar = name;
                    tempPart.partindex = j;
                    tempPart.partsisDuplicate = dupli;
                    tempPart.partscoins = dupli ? cdata.GetInt("unlockPartPrice") * 5 : 0;
                    tempPart.partscarUnlocked = unlock;
                    result.Add(tempPart);
                }
            }
        }
        else
        {

        }

        if (result.Count == 0)
        {
            chestpart empty = new chestpart();
            empty.init();
            return empty;
        }
        chestpart p = result[UnityEngine.Random.Range(0, result.Count)];

        // Drawing a new part of the next or best car resets the pity counter; a duplicate of
        // either is flagged so the counter goes up when it is claimed.
        if (!string.IsNullOrEmpty(bestCar.nextCarname) && p.partscar == bestCar.nextCarname)
        {
            economy eco = Singleton<NetCacheDataManager>.Instance.getEconomy();
            carinfo hasPartCarInfo = Singleton<NetCacheDataManager>.Instance.getCarInfoByName(p.partscar);
            if (!hasPartCarInfo.hasPart(p.partindex))
            {
                eco.currentPityTimer = 0;
            }
            else
            {
                p.isNeedAddPityTimer = true;
            }
        }

        if (!string.IsNullOrEmpty(bestCar.bestCarName) && p.partscar == bestCar.bestCarName)
        {
            economy eco = Singleton<NetCacheDataManager>.Instance.getEconomy();
            carinfo hasPartCarInfo = Singleton<NetCacheDataManager>.Instance.getCarInfoByName(p.partscar);
            if (!hasPartCarInfo.hasPart(p.partindex))
            {
                eco.currentPityTimer = 0;
            }
            else
            {
                p.isNeedAddPityTimer = true;
            }
        }

        return p;
    }

    /// <summary>
    /// Finds the last car in carList's enumeration order that getCarInfoByName reports unlocked
    /// with a non-empty name. nextCarname and bestCarName are the cars one and two places later,
    /// each set independently and only if its config has requiredLevel at or below the player's
    /// level. With no unlocked car all three stay null.
    /// </summary>
    public BestCar getBestCar(Dictionary<string, JsonObject> carList)
    {
        BestCar bestCar = new BestCar();

        List<string> carNames = new List<string>();
        foreach (KeyValuePair<string, JsonObject> kv in carList)
        {
            carNames.Add(kv.Key);
        }

        int currentIndex = -1;

        for (int i = 0; i < carNames.Count; i++)
        {
            carinfo car = Singleton<NetCacheDataManager>.Instance.getCarInfoByName(carNames[i]);

            if (car.name != string.Empty && car.isUnlocked())
            {
                currentIndex = i;
            }
        }

        bestCar.bestCarName = null;
        bestCar.curCarName = null;
        bestCar.nextCarname = null;

        if (currentIndex == -1)
        {
            return bestCar;
        }

        bestCar.curCarName = carNames[currentIndex];

        if ((currentIndex + 1) < carNames.Count)
        {
            JsonObject json = carList[carNames[currentIndex + 1]];
            if (json != null && json.ContainsKey("requiredLevel") )
            {
                Dictionary<string, object> xpinfo = Singleton<NetCacheDataManager>.Instance.getXPInfo();
                //此处增加判断相应等级是否已读条有东西，无则不计入保底
                if(json.GetInt("requiredLevel") <= Convert.ToInt32(xpinfo["level"]))
                    bestCar.nextCarname = carNames[currentIndex + 1];
            }
        }

        if ((currentIndex + 2) < carNames.Count)
        {
            JsonObject json = carList[carNames[currentIndex + 2]];
            if (json != null && json.ContainsKey("requiredLevel"))
            {
                Dictionary<string, object> xpinfo = Singleton<NetCacheDataManager>.Instance.getXPInfo();
                //此处增加判断相应等级是否已读条有东西，无则不计入保底
                if (json.GetInt("requiredLevel") <= Convert.ToInt32(xpinfo["level"]))
                    bestCar.bestCarName = carNames[currentIndex + 2];
            }
        }

        return bestCar;
    }

    /// <summary>
    /// Draws the next bit of a fixed sequence rather than a random number:
    /// eco.chestIndex[listIndex] is the position, read, advanced and wrapped after Count × 32
    /// steps. A list of two ints repeats every 64 chests. An empty list returns false and leaves
    /// the position unchanged.
    /// </summary>
    public bool checkChestChance(int listIndex)
    {
        List<int> list = getChanceList(listIndex);

        if (list.Count == 0)
            return false;

        int maxRange = (list.Count * 32);

        economy eco = Singleton<NetCacheDataManager>.Instance.getEconomy();

        int index = eco.chestIndex[listIndex];

        bool result = checkChestChanceList(index, list);

        index++;

        if (index >= maxRange)
            index = 0;

        eco.chestIndex[listIndex] = index;

        return result;
    }

    public bool checkChestChanceList(int index, List<int> ints)
    {
        if (ints.Count == 0)
            return false;

        // index / 32 picks the int and index % 32 the bit; the modulo by Count keeps a stale
        // position in range. Index 37 with two ints reads bit 5 of the second int. Bit 31 is the
        // sign bit, which the non-zero test still catches.
        int listIndex = index / 32 % ints.Count;
        int bitmapIndex = (index % 32);

        int list = ints[listIndex];

        if ((list & (1 << bitmapIndex)) != 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Indices 0 to 2 are bronze, silver and gold, 3 to 5 their boosted lists, and 6 and 7 wooden;
    /// each config int is copied out of its obscured form.
    /// </summary>
    public List<int> getChanceList(int listIndex)
    {
        string bitString = string.Empty;

        if (listIndex == 0)
        {
            bitString = "chestChancesBRONZE";
        }
        else if (listIndex == 1)
        {
            bitString = "chestChancesSILVER";
        }
        else if (listIndex == 2)
        {
            bitString = "chestChancesGOLD";
        }
        else if (listIndex == 3)
        {
            bitString = "chestChancesBRONZEBoosted";
        }
        else if (listIndex == 4)
        {
            bitString = "chestChancesSILVERBoosted";
        }
        else if (listIndex == 5)
        {
            bitString = "chestChancesGOLDBoosted";
        }
        else if (listIndex == 6)
        {
            bitString = "chestChancesWOOD";
        }
        else if (listIndex == 7)
        {
            bitString = "chestChancesWOODBoosted";
        }

        List<ObscuredInt> loi = CloudPlayerPrefs.SharedInstance.GetIntList(bitString);
        List<int> ints = new List<int>();

        for (int i = 0; i < loi.Count; i++)
        {
            ints.Add((int)loi[i]);
        }

        return ints;
    }
}
