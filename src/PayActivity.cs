/*
 * Models a purchase-bonus activity. Parse fills the times, status, reward list and conditions from
 * server JSON, and WriteToJson writes the same keys back. When a purchase of the pay product
 * succeeds, OnPurchase asks ActivityManager to send a reward request for this activity's id.
 * OnActivityRewardCallBack branches on the response's res code to upload a status, show a popup
 * and, on res 1, grant the rewards. Granting changes NetCacheDataManager data between a readJson
 * and a writeJson and then refreshes the backend; Release empties the rewards and conditions, so
 * it must be the last call on an instance.
 */
using System;
using System.Collections.Generic;
using SimpleJson;
using System.Linq;
using I2.Loc;
using UnityEngine.Purchasing;
using ALRALOR;

public class PayActivity : BaseActivity
{
    /// <summary>
    /// Read from "st" and "et" and written back under the same keys; the code here only stores
    /// them.
    /// </summary>
    public int startTime;
    public int endTime;
    public ActivityStatus status;
    public List<RewardData> rewardList;
    public ActivityCondition conditions;

    protected override void SetActivityCacheInfo()
    {
        // Turns caching on under the pay activity key and starts with isRewarding cleared.
        isNeedCache = true;
        cacheKey = ActivityUtils.Key_Activity_Pay;
        isRewarding = false;
    }

    public override void Parse(JsonObject jsonObject)
    {
        id = jsonObject.GetInt("id");
        type = (ActivityType)jsonObject.GetInt("type");
        startTime = jsonObject.GetInt("st");
        endTime = jsonObject.GetInt("et");
        status = (ActivityStatus)jsonObject.GetInt("status");
        // A fresh list is built on every Parse, so parsing again replaces the rewards instead of
        // appending to them.
        rewardList = new List<RewardData>();
        JsonArray array = jsonObject.GetArray("reward");
        foreach (JsonObject item in array)
        {
            RewardData data = new RewardData();
            data.Parse(item);
            rewardList.Add(data);
        }
        // conditions is likewise replaced by a new object on every Parse.
        conditions = new ActivityCondition();
        conditions.Parse(jsonObject.GetJson("condition"));
    }

    /// <summary>
    /// 判断奖励是否为指定的数值
    /// </summary>
    public bool IsRewardEqualsByValue(string value1, string value2 = "")
    {
        // No rewards, or a list already cleared by Release, gives false without checking the
        // values.
        if (rewardList is null || rewardList.Count <= 0) return false;
        // Only non-empty arguments are collected, so the list holds zero, one or two values; e.g.
        // ("100", "") passes just ["100"]. The whole list goes to each reward's ItemData, and the
        // first match returns true.
        List<string> valueList = new List<string>();
        if (!string.IsNullOrEmpty(value1))
            valueList.Add(value1);
        if (!string.IsNullOrEmpty(value2))
            valueList.Add(value2);
        for (int i = 0; i < rewardList.Count; i++)
        {
            if (rewardList[i].ItemData.IsEqualsItemValue(valueList))
                return true;
        }
        return false;
    }

    public override bool IsCanDealPurchase(Product product)
    {
        // Claims only the one product whose id equals Key_ProductId_Pay; every other product gives
        // false.
        if (product.definition.id == ActivityUtils.Key_ProductId_Pay)
            return true;
        return false;
    }

    public override void OnPurchase(Product product, bool success)
    {
        // Failed purchases and other products send nothing; a success sends one reward request
        // keyed by this activity's id.
        if (success && IsCanDealPurchase(product))
        {
            ActivityManager.Instance.OnSendActivityRewardRequest(id);
        }
    }

    public override void OnActivityRewardCallBack(JsonObject response, Action<int> callBack)
    {
        // res selects the outcome: 0, 1, -1 and -2 each upload a PayActivity status and show a
        // localized popup, and any other value does nothing.
        int res = response.GetInt("res");
        if (res == 0)
        {
            Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.PayActivity, InfocActivity.GetStatusInfocDatas(id, InfocPayActivity.ActivityStatus_NoEligibility));
            PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"), ScriptLocalization.Get("PURCHASE_BONUS_STATUS0"), null, true, true);
        }
        else if (res == 1)
        {
            // This is the only branch that grants: rewards are written locally before callBack
            // runs, and only then is fresh data for this activity requested and the popup shown.
            Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.PayActivity, InfocActivity.GetStatusInfocDatas(id, InfocPayActivity.ActivityStatus_ReceiveSuccess));
            GetActivityReward();
            callBack?.Invoke(id);
            ActivityManager.Instance.OnSendActivityDatasRequest(id);
            PopupController.Instance.ShowPlainText(ScriptLocalization.Get("EXITROOM_TITLE"), ScriptLocalization.Get("PURCHASE_BONUS_STATUS1"), null, true, true);
        }
        else if (res == -1)
        {
            Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.PayActivity, InfocActivity.GetStatusInfocDatas(id, InfocPayActivity.ActivityStatus_ActivityFailure));
            PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"), ScriptLocalization.Get("PURCHASE_BONUS_STATUS-1"), null, true, true);
        }
        else if (res == -2)
        {
            Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.PayActivity, InfocActivity.GetStatusInfocDatas(id, InfocPayActivity.ActivityStatus_VersionIsNotCorrect));
            PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"), ScriptLocalization.Get("PURCHASE_BONUS_STATUS-2"), null, true, true);
        }
    }

    private void GetActivityReward()
    {
        // Every grant below sits between readJson and writeJson with the same "GetActivityReward"
        // tag, and the backend refresh runs only after the write.
        Singleton<NetCacheDataManager>.Instance.readJson("GetActivityReward");
        for (int i = 0; i < rewardList.Count; i++)
        {
            ItemData itemData = rewardList[i].ItemData;
            // A reward without item data is logged and skipped; the remaining rewards still apply.
            if (itemData == null) UnityEngine.Debug.LogError("reward item data is empty.");
            else
            {
                switch (itemData.itemType)
                {
                    // Car rewards change nothing, as do item types not listed in this switch.
                    case ItemType.Car:
                        break;
                    case ItemType.CarSkin:
                        string carNameCarSkin = string.Empty;
                        string carSkinId = string.Empty;
                        // Fills both strings by ref; the skin is granted only when both come back
                        // non-empty.
                        itemData.GetItemValueByType(ref carNameCarSkin, ref carSkinId);
                        if (!string.IsNullOrEmpty(carNameCarSkin) && !string.IsNullOrEmpty(carSkinId))
                        {
                            Singleton<NetCacheDataManager>.Instance.addSkin(carNameCarSkin, carSkinId);
                            StoredCar car = CarManager.Instance.FindCar(carNameCarSkin);
                            // Besides adding the skin to the cache, applies it to the stored car
                            // when one with exactly that name is found.
                            if (car != null && car.name == carNameCarSkin)
                            {
                                car.SetSkin(car.GetSkinId(carSkinId));
                            }
                        }
                        break;
                    case ItemType.Diamond:
                        int diamondNum = 0;
                        itemData.GetItemValueByType(ref diamondNum);
                        // A zero amount grants nothing and uploads no economy record.
                        if (diamondNum != 0)
                        {
                            Singleton<NetCacheDataManager>.Instance.addDiamond(diamondNum);
                            // Economy records here use type 2 for diamonds, as SignInActivity and
                            // SpecialOfferActivity do.
                            Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.Economy, InfocEconomy.GetEconomyInfocDatas(2, diamondNum, string.Empty, 0, "bundlepack2", 10));
                        }
                        break;
                    case ItemType.Key:
                        int keyNum = 0;
                        itemData.GetItemValueByType(ref keyNum);
                        // Keys go through addKeyConversionTimed rather than a plain add; a zero
                        // count is skipped.
                        if (keyNum != 0)
                        {
                            Singleton<NetCacheDataManager>.Instance.addKeyConversionTimed(keyNum);
                        }
                        break;
                }
            }
        }
        Singleton<NetCacheDataManager>.Instance.writeJson(false, "GetActivityReward");
        Backend.Instance.Refresh(null);
    }

    /// <summary>
    /// Writes the keys Parse reads but wraps the object in a one-element JsonArray, whereas
    /// SpecialOfferActivity returns a bare object.
    /// </summary>
    public override object WriteToJson()
    {
        JsonObject jsonObject = new JsonObject();
        jsonObject.Add("id", id);
        jsonObject.Add("type", (int)type);
        jsonObject.Add("st", startTime);
        jsonObject.Add("et", endTime);
        jsonObject.Add("status", (int)status);
        JsonArray array = new JsonArray();
        for (int i = 0; i < rewardList.Count; i++)
        {
            array.Add(rewardList[i].WriteToJson());
        }
        jsonObject.Add("reward", array);
       
        JsonObject conditionJson = conditions.WriteToJson();
        jsonObject.Add("condition", conditionJson);
        return new JsonArray { jsonObject };
    }

    public override void Release()
    {
        // After this, WriteToJson and reward granting would dereference null; only
        // IsRewardEqualsByValue checks for the null list.
        rewardList.Clear();
        rewardList = null;

        conditions = null;
    }
}
