/*
 * Connects store purchases of special-offer packs to rewards. Parse reads the purchase records and
 * hands that same list to a new SpecialOfferCacheController, so both objects share one list. A
 * purchase whose product id maps to a SpecialOfferInfo sends a reward request carrying that
 * offer's id as the pack id. On res 1 the handler requests fresh activity data, and
 * GetActivityReward grants the pack's coins and diamonds, adds a chest built from its parts pool
 * and opens the rewards menu.
 */
using I2.Loc;
using SimpleJson;
using System;
using System.Collections.Generic;
using ALRALOR;
using UnityEngine.Purchasing;

public class SpecialOfferActivity : BaseActivity
{
    /// <summary>
    /// Rebuilt on every Parse and null until the first one.
    /// </summary>
    private SpecialOfferCacheController _specialOfferCacheController;
    /// <summary> 超值礼包购买记录 </summary>
    private List<int> _specialOfferRecords = new List<int>();

    public SpecialOfferCacheController SpecialOfferCacheController
    {
        get { return _specialOfferCacheController; }
    }

    protected override void SetActivityCacheInfo()
    {
        isNeedCache = true;
        cacheKey = ActivityUtils.Key_Activity_SpecialOffer;
        isRewarding = false;
    }

    public override void Parse(JsonObject jsonObject)
    {
        type = ActivityType.SpecialOffer;
        id = jsonObject.GetInt("id");
        // Copied from the "Records" array into a new list, which is then passed to the controller
        // as the same object, not a copy.
        _specialOfferRecords = new List<int>(jsonObject.GetIntArray("Records"));

        _specialOfferCacheController = new SpecialOfferCacheController();
        _specialOfferCacheController.SetSpecialOfferCache(_specialOfferRecords);
    }

    public override bool IsCanDealPurchase(Product product)
    {
        // A purchase belongs here when LocalDataManager knows a special offer for the product id;
        // nothing else is checked.
        SpecialOfferInfo specialOfferInfo = LocalDataManager.Instance.GetSpecialOfferInfoByProductId(product.definition.id);
        if (specialOfferInfo != null)
            return true;
        return false;
    }

    public override void OnPurchase(Product product, bool success)
    {
        if (success && IsCanDealPurchase(product))
        {
            // Looked up again by product id so the request carries the offer's own id as the pack
            // id.
            SpecialOfferInfo specialOfferInfo = LocalDataManager.Instance.GetSpecialOfferInfoByProductId(product.definition.id);
            ActivityManager.Instance.OnSendActivityRewardRequest(id, specialOfferInfo.id);
        }
    }

    public override void OnActivityRewardCallBack(JsonObject response, Action<int> callBack)
    {
        // Only res 0 (error popup) and res 1 (grant) are handled; other codes are ignored. packId
        // names the pack to grant.
        int res = response.GetInt("res");
        int packId = response.GetInt("packId");
        if (res == 0)
        {
            PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"), ScriptLocalization.Get("PURCHASE_BONUS_STATUS0"), null, true, true);
        }
        else if (res == 1)
        {
            ActivityManager.Instance.OnSendActivityDatasRequest(id);
            GetActivityReward(packId);
            callBack?.Invoke(id);
        }
    }

    public void GetActivityReward(int packId)
    {
        SpecialOfferInfo specialOfferInfo = LocalDataManager.Instance.GetSpecialOfferInfoById(packId);
        // An unknown pack id logs and returns before anything is read or granted.
        if (specialOfferInfo == null)
        {
            Debugger.LogFormatColor("red", "GetActivityReward SpecialOfferInfo is null.");
            return;
        }

        Singleton<NetCacheDataManager>.Instance.readJson("SpecialOfferRewards");
        // itemValue1 is granted as coins and itemValue2 as diamonds, each uploaded as an economy
        // record tagged with the product id.
        Singleton<NetCacheDataManager>.Instance.addCoin(specialOfferInfo.itemValue1);
        Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.Economy, InfocEconomy.GetEconomyInfocDatas(1, specialOfferInfo.itemValue1, string.Empty, 0, specialOfferInfo.productId, 10));
        Singleton<NetCacheDataManager>.Instance.addDiamond(specialOfferInfo.itemValue2);
        Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.Economy, InfocEconomy.GetEconomyInfocDatas(2, specialOfferInfo.itemValue2, string.Empty, 0, specialOfferInfo.productId, 10));

        chestinfo chest = new chestinfo();
        chest.init();
        chest.claimed = false;
        chest.placement = 0;
        chest.isUpgraded = true;
        chest.userUpgraded = false;
        // The chest itself carries no coins or diamonds; its value is only the parts added below.
        chest.coins = 0;
        chest.diamonds = 0;
        chest.source = "specialoffer";

        List<PartsInfo> partInfos = new List<PartsInfo>();
        // itemValue3 selects the chest config; if none exists the chest is still added, with no
        // parts.
        ChestInfo chestInfo = LocalDataManager.Instance.GetChestInfoById(specialOfferInfo.itemValue3);
        if (chestInfo != null)
        {
            partInfos = chestInfo.GetPartsInfosByPartsPool();
        }
        else
        {
            Debugger.LogFormatColor("red", "宝箱数据错误,宝箱id = {0}", specialOfferInfo.itemValue3);
        }

        JsonObject carsJsonObject = CloudPlayerPrefs.SharedInstance.GetJson("cars");
        for (int i = 0; i < partInfos.Count; i++)
        {
            carinfo carinfo = Singleton<NetCacheDataManager>.Instance.getCarInfoByName(partInfos[i].carName);
            // A part is skipped when the car has no cached info or no entry in the cloud "cars"
            // data.
            if (carinfo is null) continue;
            JsonObject jsonObject = carsJsonObject.GetJson(partInfos[i].carName);
            if (jsonObject is null) continue;
            bool hasPart = carinfo.hasPart(partInfos[i].carPartIndex);
            // True only when the car already has exactly four unlocked parts and does not have
            // this one.
            bool carUnlock = carinfo.getUnlockPartCount() == 4 && !hasPart;
            chestpart chestpart = new chestpart();
            chestpart.partscar = partInfos[i].carName;
            chestpart.partindex = partInfos[i].carPartIndex;
            chestpart.partsisDuplicate = hasPart;
            // A duplicate part converts to coins at five times the car's unlockPartPrice, e.g. 200
            // gives 1000; a new part gives 0.
            chestpart.partscoins = hasPart ? jsonObject.GetInt("unlockPartPrice") * 5 : 0;
            chestpart.partscarUnlocked = carUnlock;
            chest.chests.Add(chestpart);
        }
        economy economy = Singleton<NetCacheDataManager>.Instance.getEconomy();
        // The chest is added before writeJson so it is part of the saved economy; the backend
        // refresh and server sync come after the write.
        economy.chests.Add(chest);
        Singleton<NetCacheDataManager>.Instance.writeJson(false, "SpecialOfferRewards");
        Backend.Instance.Refresh(null);
        Singleton<NetCacheDataManager>.Instance.syncCacheDataToServer(true);
        RaceRewardsMenuController.openState = RewardState.SpecialOffer;
        MenuStateController.Instance.OpenMenu(MenuState.REWARDS);
    }

    public override object WriteToJson()
    {
        // Writes only id and the shared records list, under the keys Parse reads, as a bare
        // JsonObject.
        JsonObject jsonObject = new JsonObject();
        jsonObject.Add("id", id);
        JsonArray _specialOfferRecordsJsonArray = new JsonArray();
        for (int i = 0; i < _specialOfferRecords.Count; i++)
        {
            _specialOfferRecordsJsonArray.Add(_specialOfferRecords[i]);
        }
        jsonObject.Add("Records", _specialOfferRecordsJsonArray);
        return jsonObject;
    }

    public override void Release()
    {
        // This list is also the one the controller holds, so clearing it here empties the
        // controller's records before its own Release runs.
        _specialOfferRecords.Clear();
        _specialOfferRecords = null;

        _specialOfferCacheController.Release();
        _specialOfferCacheController = null;
    }
}
