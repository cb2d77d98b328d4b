/*
 * Intercepts backend requests and answers some of them on the device instead of over the network.
 * init fills a table that maps request path fragments to the actions that may be handled locally,
 * then loads the cached player data through NetCacheDataManager. isCommandBeOperatedAtLocal and
 * checkCommand match a request against that table with the same rules, and checkCommand hands any
 * match to oparateCommand. For each case, oparateCommand reloads the cached state, changes the
 * economy, calls the callback with a JSON reply and writes the state back. init must run first,
 * because until it does the table is empty and no request matches.
 */
using UnityEngine;
using CodeStage.AntiCheat.ObscuredTypes;
using System.Collections.Generic;
using SimpleJson;
using static Backend;
public class NetCheckCommand : Singleton<NetCheckCommand>
{
	/// <summary>
	/// Keys are fragments searched for inside the request path. A null value matches only when the
	/// request carries no "action" parameter. A list matches only when the request's "action"
	/// equals one of its entries.
	/// </summary>
	private Dictionary<string, List<string>> _dicCheckCommand = new Dictionary<string, List<string>>();
	/// <summary>
	/// The flag defaults to false when it has never been stored, so a fresh install fills the local
	/// table in init.
	/// </summary>
	private bool isNeedNetWork()
	{
		return SystemSafety.GetValue<bool>("neednetwork", false);
	}
	private void setIsNeedNetWork(bool bIsNeed)
	{
		SystemSafety.SetValue<bool>("neednetwork", bIsNeed);
	}
	public void init()
	{
        Debug.Log("has used NetCheckCommand: 1");
        // When the flag is true the table stays empty, and both check methods then return false
        // for every command. The cache is still read below in either case.
        if(!isNeedNetWork())
        {
            List<string> lstAction = new List<string>();
            lstAction.Add("upgrade");
            lstAction.Add("skin");
            lstAction.Add("unlock");
            lstAction.Add("chest");
            lstAction.Add("bonusChest");
            lstAction.Add("dailychallenge");
            lstAction.Add("conversion");
            lstAction.Add("freeDiamonds");
            lstAction.Add("chestOpenVideo");

            _dicCheckCommand["/economy/purchase"] = lstAction;
            _dicCheckCommand["/challenge/daily"] = null;
            _dicCheckCommand["/career/finish"] = null;
            _dicCheckCommand["/login"] = null;
        }
        Debug.Log("has used NetCheckCommand: 2");

        Debug.Log("has used NetCheckCommand: 3");

        Singleton<NetCacheDataManager>.Instance.readJson("netcheckcommand init");
    }
    private void Start()
    {
    }
    /// <summary>
    /// Uses the same matching as checkCommand but dispatches nothing. For example,
    /// "/economy/purchase" with action "skin" returns true. The same path with no action returns
    /// false, because its list is not null. "/login" with an action returns false, because the loop
    /// guard stops at a null list.
    /// </summary>
    public bool isCommandBeOperatedAtLocal(string command, SimpleJson.JsonObject param)
    {
        bool bIsJsonHandle = false;
        foreach (KeyValuePair<string, List<string>> kvp in _dicCheckCommand)
        {
            // Substring match: any command that contains the key qualifies, such as a path with a
            // prefix or query added.
            if (command.Contains(kvp.Key))
            {
                if (param != null && param.ContainsKey("action"))
                {
                    for (int iNum = 0; kvp.Value != null && iNum < kvp.Value.Count; ++iNum)
                    {
                        if (kvp.Value[iNum] == param.GetString("action"))
                        {
                            bIsJsonHandle = true;
                            // This only leaves the inner loop. The check after the if block is
                            // what stops the outer foreach.
                            break;
                        }
                    }
                }
                else if (kvp.Value == null)
                {
                    bIsJsonHandle = true;
                    break;
                }
            }
            if (bIsJsonHandle)
            {
                break;
            }
        }

        return bIsJsonHandle;
    }
    /// <summary>
    /// Returns true only if a local handler was invoked, and the callback has then been called
    /// inside oparateCommand. A false result means the request was not touched.
    /// </summary>
    public bool checkCommand(string command, SimpleJson.JsonObject param, System.Action<JsonResponse> callback)
    {
        bool bIsJsonHandle = false;
        foreach (KeyValuePair<string, List<string>> kvp in _dicCheckCommand)
        {
            if (command.Contains(kvp.Key))
            {
                if (param != null && param.ContainsKey("action"))
                {
                    for (int iNum = 0; kvp.Value != null && iNum < kvp.Value.Count; ++iNum)
                    {
                        if (kvp.Value[iNum] == param.GetString("action"))
                        {
                            oparateCommand(kvp.Key, kvp.Value[iNum], param, callback);
                            
                            bIsJsonHandle = true;
                            break;
                        }
                    }
                }
                else if (kvp.Value == null)
                {
                    // Null-list entries pass the path itself as the action, which is why
                    // oparateCommand's switch mixes path cases such as "/login" with action names.
                    oparateCommand(kvp.Key, kvp.Key, param, callback);
                    bIsJsonHandle = true;
                    break;
                }
            }
            if(bIsJsonHandle)
            {
                break;
            }
        }

        return bIsJsonHandle;
    }

    /// <summary>
    /// Dispatches on the action string. Path cases come from null-list entries and the other cases
    /// from "action" values. An action with no case does nothing and never calls the callback.
    /// </summary>
    public void oparateCommand(string command, string action, SimpleJson.JsonObject param, System.Action<JsonResponse> callback)
    {
        switch (action)
        {
            case "upgrade":
                Singleton<NetOparatePurchaseCommand>.Instance.OparateUpGradeCar(command, param, callback);

                break;
            case "skin":
                Singleton<NetOparatePurchaseCommand>.Instance.OparateSkinCar(command, param, callback);

                break;
            case "unlock":
                Singleton<NetOparatePurchaseCommand>.Instance.OparatePartCar(command, param, callback);
                break;
            // The cache is read before the challenge info is taken and written after the reply.
            // The info string must parse as a JSON object for the reply to be built.
            case "/challenge/daily":
            {
                Singleton<NetCacheDataManager>.Instance.readJson("/challenge/daily");
                string czDailyChallenge = DailyChallenge.Instance.GetChallengeInfo();
                SimpleJson.JsonObject cjDailyChallenge = SimpleJson.SimpleJson.DeserializeObject<SimpleJson.JsonObject>(czDailyChallenge);

                callback(new JsonResponse(cjDailyChallenge, command));
                Singleton<NetCacheDataManager>.Instance.writeJson(false, "/challenge/daily");
            }
                break;
            case "/career/finish":
                Singleton<NetOparateChestCommand>.Instance.OparateCareerChest(command, param, callback);

                break;
            case "/login":
                // Replies with the whole cached JSON as the login response.
                callback(new JsonResponse(Singleton<NetCacheDataManager>.Instance.getCacheJson(), command));
                break;
            case "chest":
                Singleton<NetOparateChestCommand>.Instance.OparateGetCareerChest(command, param, callback);

                break;
            case "dailychallenge":
                {
                    Singleton<NetCacheDataManager>.Instance.readJson("dailychallenge");
                    bool bGetReward = false;
                    // Rewards are given only when SetFinishChallenge accepts the reported "time".
                    // The XP amount comes from "dailyChallengeExp" and defaults to 100. A level-up
                    // chest is given only if giveXP returns true.
                    if(DailyChallenge.Instance.SetFinishChallenge(param.GetFloat("time")))
                    {
                        bGetReward = true;
                        Singleton<NetOparateChestCommand>.Instance.giveChest(0, true, "dailychallenge", false);
                        
                        if(Singleton<NetOparatePurchaseCommand>.Instance.giveXP(CloudPlayerPrefs.SharedInstance.GetInt("dailyChallengeExp", 100)))
                        {
                            Singleton<NetOparateChestCommand>.Instance.giveChest(0, true, "levelUp", false);
                        }
                    }
                    SimpleJson.JsonObject dailyRoot = new SimpleJson.JsonObject();
                    SimpleJson.JsonObject dailyEconomy = Singleton<NetCacheDataManager>.Instance.getEconomyJsonObject();
                    dailyEconomy.Add("dailyChallengeCompleted", bGetReward);
                    dailyRoot.Add("economy", dailyEconomy);
                    string szDailyRoot = dailyRoot.ToString();
                    // Round-tripping through text makes the reply a newly parsed object with
                    // "status" added beside "economy".
                    SimpleJson.JsonObject dailyRootData = SimpleJson.SimpleJson.DeserializeObject<SimpleJson.JsonObject>(szDailyRoot);
                    dailyRootData.Add("status", "ok");

                    callback(new JsonResponse(dailyRootData, command));
                    Singleton<NetCacheDataManager>.Instance.writeJson(false, "dailychallenge");
                }
                break;
            case "bonusChest":
                Singleton<NetCacheDataManager>.Instance.readJson("bonusChest");
                bool bIsExistBonus = false;
                economy tmpEconomy = Singleton<NetCacheDataManager>.Instance.getEconomy();
                // The loop scans every chest without stopping early. It only records whether any
                // chest has source "bonus".
                for (int iNum=0; iNum < tmpEconomy.chests.Count; ++iNum)
                {
                    if (!string.IsNullOrEmpty(tmpEconomy.chests[iNum].source) &&
                        tmpEconomy.chests[iNum].source == "bonus")
                    {
                        bIsExistBonus = true;
                    }
                }
                
                // A bonus chest is granted only when none is held and the handler allows one use.
                // Because of short-circuiting, tryUse is not called at all when a bonus chest
                // already exists.
                if(!bIsExistBonus && tmpEconomy.bonusChestsHandler.tryUse(1))
                {
                    Singleton<NetOparateChestCommand>.Instance.giveBonusChest();
                }
                // Unlike most cases, the state is written before the reply is built.
                Singleton<NetCacheDataManager>.Instance.writeJson(false, "bonusChest");
                SimpleJson.JsonObject bonusRoot = SimpleJson.SimpleJson.DeserializeObject<SimpleJson.JsonObject>(new SimpleJson.JsonObject { { "economy", Singleton<NetCacheDataManager>.Instance.getEconomyJsonObject() } }.ToString());
                bonusRoot.Add("status", "ok");
                callback(new JsonResponse(bonusRoot, command));
                break;
            case "conversion":
                Singleton<NetCacheDataManager>.Instance.readJson("conversion");
                economy mdEconomy = Singleton<NetCacheDataManager>.Instance.getEconomy();
                string szType = param.GetString("type");
                // The price key is the type plus "_price" and defaults to 0, so an unknown type
                // counts as affordable. The reply is still "ok" when no branch below applies, and
                // the balances are then unchanged.
                int iConversionPrice = CloudPlayerPrefs.SharedInstance.GetInt(szType + "_price", 0);
                bool bCanAffordConversion = Singleton<NetCacheDataManager>.Instance.getDiamond() >= iConversionPrice;

                // Here the type only has to contain "coinConversion", while the key branches need
                // an exact match. For example, with 100 diamonds and a price of 40 and reward of
                // 500, diamonds become 60 and coins rise by 500.
                if (bCanAffordConversion && szType.Contains("coinConversion"))
                {
                    int price = CloudPlayerPrefs.SharedInstance.GetInt(szType + "_price", 0);

                    int reward = CloudPlayerPrefs.SharedInstance.GetInt(szType + "_reward", 0);

                    Singleton<NetCacheDataManager>.Instance.setCoins(Singleton<NetCacheDataManager>.Instance.getCoins() + reward);
                    Singleton<NetCacheDataManager>.Instance.setDiamond(Singleton<NetCacheDataManager>.Instance.getDiamond() - price);

                    serverMessage message = new serverMessage();
                    message.addMessage("coins", reward, "conversion");
                    // The message goes into the economy so that the reply can carry it. It is
                    // cleared after the callback.
                    mdEconomy.messages.Add(message);

                    //coinConversion event monitor
                    InfocManager.Instance.InfocUpLoad(InfocType.Economy, InfocEconomy.GetEconomyInfocDatas(2, price, string.Empty, 0, szType, (int)InfocEconomyAction.TRANSACTION_CURRENCY));
                    InfocManager.Instance.InfocUpLoad(InfocType.Economy, InfocEconomy.GetEconomyInfocDatas(1, reward, string.Empty, 0, szType, (int)InfocEconomyAction.TRANSACTION_REWARD));
                }
                else if (bCanAffordConversion && szType == "keyConversion")
                {
                    int price = CloudPlayerPrefs.SharedInstance.GetInt(szType + "_price", 0);

                    int reward = CloudPlayerPrefs.SharedInstance.GetInt(szType + "_reward", 0);
                    
                    Singleton<NetCacheDataManager>.Instance.setDiamond(Singleton<NetCacheDataManager>.Instance.getDiamond() - price);
                    int oldExtraValue = mdEconomy.chestBoostHandler.extraValue;
                    // Keys are added to the existing extra value. For example, extraValue 2 with a
                    // reward of 5 becomes 7, and 30 diamonds are deducted if the price is 30.
                    mdEconomy.chestBoostHandler.extraValue = oldExtraValue + reward;

                    //keyConversion event monitor
                    InfocManager.Instance.InfocUpLoad(InfocType.Economy, InfocEconomy.GetEconomyInfocDatas(2, price, string.Empty, 0, szType, (int)InfocEconomyAction.TRANSACTION_CURRENCY));
                }
                else if (bCanAffordConversion && szType == "keyConversionTimed")
                {
                    int price = CloudPlayerPrefs.SharedInstance.GetInt(szType + "_price", 0);

                    int reward = CloudPlayerPrefs.SharedInstance.GetInt(szType + "_reward", 0);
                    
                    Singleton<NetCacheDataManager>.Instance.setDiamond(Singleton<NetCacheDataManager>.Instance.getDiamond() - price);
                    // The timed variant hands the reward to setInfiniteValue instead of adding it
                    // to extraValue.
                    mdEconomy.chestBoostHandler.setInfiniteValue(reward);

                    //keyConversion event monitor
                    InfocManager.Instance.InfocUpLoad(InfocType.Economy, InfocEconomy.GetEconomyInfocDatas(2, price, string.Empty, 0, szType, (int)InfocEconomyAction.TRANSACTION_CURRENCY));
                }
                SimpleJson.JsonObject root = new SimpleJson.JsonObject();
                SimpleJson.JsonObject economyJson = Singleton<NetCacheDataManager>.Instance.getEconomyJsonObject();
                root.Add("economy", economyJson);
                string szRoot = root.ToString();
                SimpleJson.JsonObject rootData = SimpleJson.SimpleJson.DeserializeObject<SimpleJson.JsonObject>(szRoot);
                rootData.Add("status", "ok");

                callback(new JsonResponse(rootData, command));
                // The messages are cleared after the reply and before writeJson.
                mdEconomy.messages.Clear();
                Singleton<NetCacheDataManager>.Instance.writeJson(false, "conversion");
                break;
            case "freeDiamonds":
                // The cache is reread only when isNeedWrite reports false.
                if (!Singleton<NetCacheDataManager>.Instance.isNeedWrite())
                {
                    Singleton<NetCacheDataManager>.Instance.readJson("freeDiamonds");
                }
                string szFreeDiamondsType = param.GetString("type");
                economy freeDiamondsEconomy = Singleton<NetCacheDataManager>.Instance.getEconomy();
                // Diamonds are granted only when the handler allows a use. The amount comes from
                // "videoReward" and defaults to 15. The reply is "ok" either way.
                if(freeDiamondsEconomy.freeDiamondsHandler.tryUse(1))
                {
                    int reward = CloudPlayerPrefs.SharedInstance.GetInt("videoReward", 15);

                    Singleton<NetCacheDataManager>.Instance.setDiamond(Singleton<NetCacheDataManager>.Instance.getDiamond() + reward);

                    serverMessage message = new serverMessage();
                    message.addMessage("diamonds", reward, "video");
                    freeDiamondsEconomy.messages.Add(message);

                    InfocManager.Instance.InfocUpLoad(InfocType.Economy, InfocEconomy.GetEconomyInfocDatas(2, reward, string.Empty, 0, szFreeDiamondsType, (int)InfocEconomyAction.VIDEO_REWARD));
                }

                // root, economyJson, szRoot and rootData are declared in the "conversion" section.
                // In C# they share the switch block's scope, so they are assigned again here
                // before use.
                root = new JsonObject();
                economyJson = Singleton<NetCacheDataManager>.Instance.getEconomyJsonObject();
                root.Add("economy", economyJson);
                szRoot = root.ToString();
                rootData = SimpleJson.SimpleJson.DeserializeObject<SimpleJson.JsonObject>(szRoot);
                rootData.Add("status", "ok");

                callback(new JsonResponse(rootData, command));
                freeDiamondsEconomy.messages.Clear();
                Singleton<NetCacheDataManager>.Instance.writeJson(false, "freeDiamonds");

                break;
            case "chestOpenVideo":
                Singleton<NetCacheDataManager>.Instance.readJson("chestOpenVideo");
                string szOpenVideoType = param.GetString("type");
                economy openVideoEconomy = Singleton<NetCacheDataManager>.Instance.getEconomy();
                // The result of tryUse is ignored, so the reply is "ok" even when no use was left.
                openVideoEconomy.openChestVideosHandler.tryUse(1);
                // As in "bonusChest", the state is written before the reply is built.
                Singleton<NetCacheDataManager>.Instance.writeJson(false, "chestOpenVideo");

                root = new JsonObject();
                economyJson = Singleton<NetCacheDataManager>.Instance.getEconomyJsonObject();
                root.Add("economy", economyJson);
                szRoot = root.ToString();
                rootData = SimpleJson.SimpleJson.DeserializeObject<SimpleJson.JsonObject>(szRoot);
                rootData.Add("status", "ok");

                callback(new JsonResponse(rootData, command));
                break;
        }
    }
}
