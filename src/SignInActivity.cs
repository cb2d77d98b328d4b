/*
 * Holds a daily sign-in list. Parse loads the day rewards, the current day index and a claimable
 * flag from server JSON, or builds a fixed five-day sample when given null.
 * OnActivityRewardCallBack grants the reward at currentDayIndex on res 1, or otherwise leaves the
 * sign-in menu and shows an error, and in both cases clears canReward. The granted amount is the
 * entry's itemNum times cellReward.
 */
using I2.Loc;
using SimpleJson;
using System;
using System.Collections.Generic;
using ALRALOR;
using UnityEngine.Purchasing;

public class SignInActivity : BaseActivity
{
    /// <summary>可领取</summary>
    public bool canReward;
    /// <summary>奖励列表</summary>
    public List<RewardData> dayRewardList = new List<RewardData>();
    /// <summary>
    /// Index into dayRewardList of the reward GetActivityReward grants; it is -1 until Parse runs
    /// and must be in range before a grant.
    /// </summary>
    public int currentDayIndex = -1;
    /// <summary>
    /// Multiplier on each granted amount, reset to 1 by Parse; the product is truncated, e.g. 150 ×
    /// 1.5 gives 225 but 101 × 1.5 = 151.5 gives 151.
    /// </summary>
    public float cellReward = 1;

    protected override void SetActivityCacheInfo()
    {
        // Sign-in state is not cached, so the cache key stays empty.
        isNeedCache = false;
        cacheKey = string.Empty;
        isRewarding = false;
    }

    public override void Parse(JsonObject jsonObject = null)
    {
        // List and multiplier are reset first so a repeated Parse starts from scratch.
        dayRewardList.Clear();
        cellReward = 1;
        type = ActivityType.SignIn;
        if (jsonObject != null)
        {
            id = jsonObject.GetInt("id");
            JsonArray array = jsonObject.GetArray("reward");
            foreach (JsonObject item in array)
            {
                RewardData data = new RewardData();
                data.Parse(item);
                dayRewardList.Add(data);
            }
            currentDayIndex = jsonObject.GetInt("index");
            canReward = jsonObject.GetInt("canReaward") == 1;
            // When the day cannot be claimed the index steps back one; e.g. "index" 3 with
            // "canReaward" 0 gives 2.
            if (!canReward) currentDayIndex--;
        }
        else
        {
            // Without JSON: id 2 and five entries alternating Diamond and Gold with amounts 0,
            // 100, 200, 300 and 400, index 3 and claimable, so the step-back below never applies.
            id = 2;
            for (int i = 0; i < 5; i++)
            {
                RewardData rewardData = new RewardData();
                rewardData.itemType = i % 2 == 0 ? ItemType.Diamond : ItemType.Gold;
                rewardData.itemNum = i * 100;
                dayRewardList.Add(rewardData);
            }
            currentDayIndex = 3;
            canReward = true;
            if (!canReward) currentDayIndex--;
        }
    }

    public override void OnActivityRewardCallBack(JsonObject response, Action<int> callBack)
    {
        int res = response.GetInt("res");
        if (res == 1)
        {
            GetActivityReward();
            callBack?.Invoke(id);
            Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.SignIn, InfocSignIn.GetSignInInfocDatas(currentDayIndex, (int)InfocSignIn.SignInAction.SignInAction_Success));
        }
        else
        {
            // On any result other than 1, an open sign-in menu is replaced by the main menu before
            // the error popup.
            if (MenuStateController.Instance.isOpen(MenuState.SIGNIN))
            {
                MenuStateController.Instance.OpenMenu(MenuState.MAINMENU);
            }
            PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"), ScriptLocalization.Get("SIGNED_FAILURE"), null, true, true);
            Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.SignIn, InfocSignIn.GetSignInInfocDatas(currentDayIndex, (int)InfocSignIn.SignInAction.SignInAction_Fail));
        }
        // Cleared after both outcomes, so a failed claim also ends claimability until the next
        // Parse.
        canReward = false;
    }

    private void GetActivityReward()
    {
        Singleton<NetCacheDataManager>.Instance.readJson("sign");
        // Only Diamond and Gold are granted; other types change nothing but still pass through
        // readJson and writeJson.
        switch (dayRewardList[currentDayIndex].itemType)
        {
            case ItemType.Diamond:
                int diamondNum = (int)(dayRewardList[currentDayIndex].itemNum * cellReward);
                if (diamondNum != 0)
                {
                    Singleton<NetCacheDataManager>.Instance.addDiamond(diamondNum);
                    Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.Economy, InfocEconomy.GetEconomyInfocDatas(2, diamondNum, string.Empty, 0, string.Empty, 15));
                }
                break;
            case ItemType.Gold:
                int goldNum = (int)(dayRewardList[currentDayIndex].itemNum * cellReward);
                if (goldNum != 0)
                {
                    Singleton<NetCacheDataManager>.Instance.addCoin(goldNum);
                    Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.Economy, InfocEconomy.GetEconomyInfocDatas(1, goldNum, string.Empty, 0, string.Empty, 15));
                }
                break;
            default:
                break;
        }
        Singleton<NetCacheDataManager>.Instance.writeJson(false, "sign");
    }

    public override void Release()
    {
        dayRewardList.Clear();
        dayRewardList = null;
    }
}
