/*
 * Keeps the game's time-limited activities (pay, sign-in, special offer and football world cup) in
 * one live list and routes purchases and reward replies to them. After a successful backend login,
 * ActivityManager either requests activity data from the server or, when offline, rebuilds the
 * activities from a JSON string it stored earlier. Each response section is parsed into a
 * BaseActivity subclass, staged in a temporary list, and then put in place of any live entry with
 * the same id. Activities that opt into caching are written back into one JsonObject, which is
 * persisted as a string. Purchase results go to every live activity, and reward replies come back
 * to the activity named by their "aid" field. GetShowActivity picks which activity entrance to
 * show, using persisted flags and flags kept for the current session.
 */
using System;
using System.Collections.Generic;
using I2.Loc;
using SimpleJson;
using UnityEngine;
using UnityEngine.Purchasing;

#region ActivityUtils

/// <summary>
/// Holds only constants. The Key_Activity_* strings are the section names in the server's activity
/// response, and the football one is also that activity's cacheKey, so a stored cache string can be
/// parsed again by the same code. The Key_*_Show and cache keys name values kept in local storage.
/// </summary>
public class ActivityUtils
{
    #region Params

    /// <summary>
    /// 活动列表
    /// </summary>
    public static readonly string Key_Activity_Pay = "activities";

    /// <summary>
    /// 签到
    /// </summary>
    public static readonly string Key_Activity_SignIn = "sign";

    /// <summary>
    /// 超级大礼包
    /// </summary>
    public static readonly string Key_Activity_SpecialOffer = "SuperDiscountPack";

    /// <summary>
    /// 世界杯 
    /// </summary>
    public static readonly string Key_Activity_FootBallWorldCup= "footBallWorldCup";

    /// <summary>
    /// 超级大礼包_表名
    /// </summary>
    public static readonly string Key_Table_Share_SpecialOffer = "SuperDiscountPackTable";


    /// <summary>
    /// 宝箱界面share表名
    /// </summary>
    public static readonly string Key_Table_Share_Chest = "ChestTable";

    /// <summary>
    /// 碎片奖池share表名
    /// </summary>
    public static readonly string Key_Table_Share_PartsPool = "PartsPoolTable";

    /// <summary>
    /// 碎片界面share表名
    /// </summary>
    public static readonly string Key_Table_Share_Parts = "PartsTable";


    /// <summary>
    /// 充值活动开放等级
    /// </summary>
    public static readonly string Key_ActivityOpeningLevel_Pay = "ActivityOpeningLevel_Pay";

    /// <summary>
    /// 世界杯
    /// </summary>
    public static readonly string Key_ActivityOpeningLevel_FootBall = "ActivityOpeningLevel_FootBall";

    /// <summary>
    /// 超星商品Id
    /// </summary>
    public static readonly string Key_ProductId_Pay = "bundlepack2";

    /// <summary>
    /// 限定超跑礼包限定
    /// </summary>    
    #region Special_Offer_ProductId

    public static readonly string Key_ProductId_SpecialOffer_Pack1 = "arctic_arena_gift";
    public static readonly string Key_ProductId_SpecialOffer_Pack2 = "countryside_cruising_gift";
    public static readonly string Key_ProductId_SpecialOffer_Pack3 = "desert_run_gift";
    public static readonly string Key_ProductId_SpecialOffer_Pack4 = "dirt_track_derby_gift";
    public static readonly string Key_ProductId_SpecialOffer_Pack5 = "raceway_rumble_gift";
    public static readonly string Key_ProductId_SpecialOffer_Pack6 = "offroad_trials_gift";
    public static readonly string Key_ProductId_SpecialOffer_Pack7 = "harbor_cup_gift";
    public static readonly string Key_ProductId_SpecialOffer_Pack8 = "champion_league_gift";
    public static readonly string Key_ProductId_SpecialOffer_Pack9 = "hall_of_legends_gift";

    #endregion

    /// <summary>
    /// 世界杯商品Id
    /// </summary>
    public static readonly string Key_ProductId_FootBall_AE86 = "ninja_pack";

    /// <summary>
    /// 破机Id
    /// </summary>
    public static readonly string Key_ProductId_AE86 = "ninja_car";

    /// <summary>
    /// 同步下来的活动
    /// </summary>
    public static readonly string Key_Sync_Activity = "Key_Sunc_Activity";

    /// <summary>
    /// 缓存充值活动状态
    /// </summary>
    public static readonly string Key_PayActivity_Show = "Key_PayActivity_Show";

    /// <summary>
    /// 世界杯
    /// </summary>
    public static readonly string Key_FootBallActivity_Show = "Key_FootBallActivity_Show";

    /// <summary>
    /// 特惠最后一款Cache
    /// </summary>
    public static readonly string Key_SpecialOffer_Cache = "Key_SuperDiscountPack_LocalRecord";

    #endregion
   
    #region FootBall

    /// <summary>
    /// 世界杯 破机车名
    /// </summary>
    public static readonly string FootBallWorldCup_CarName = "AE86";

    /// <summary>
    /// 世界杯 破机车皮id
    /// </summary>
    public static readonly int[] FootBallWorldCup_CarSkins = new int[] {0, 3, 4};

    #endregion

}

#endregion

#region ActivityManager

/// <summary>
/// Singleton that owns the live activity list. _activityInfoCaches mirrors, as JSON, the activities
/// that ask to be cached, keyed by their cacheKey, and it is the object persisted after each server
/// refresh.
/// </summary>
public class ActivityManager : SingletonMono<ActivityManager> {

    #region Params

    /// <summary>
    /// 充值活动首次展示打点
    /// </summary>
    private const int InfocPayEntranceFirstShow = 102;

    /// <summary>
    /// 世界杯活动首次展示打点
    /// </summary>
    private const int InfocFootBallEntranceFirstShow = 302;

    /// <summary>
    /// 服务器本地缓存数据
    /// </summary>
    private JsonObject _activityInfoCaches = new JsonObject();

    /// <summary>
    /// 本地活动数据
    /// </summary>
    private List<BaseActivity> _activityInfoList = new List<BaseActivity>();

    /// <summary>
    /// 临时存放的活动
    /// </summary>
    private List<BaseActivity> _newActivityInfoList = new List<BaseActivity>();

    /// <summary>
    /// 充值活动缓存状态
    /// </summary>
    private bool _isCacheShowPayActivity = false;

    /// <summary>
    /// 世界杯活动缓存状态
    /// </summary>
    private bool _isCacheShowFootBallActivity = false;

    /// <summary>
    /// 领取活动回调
    /// </summary>
    private static Action<int> _rewardCallBack;


    /// <summary>
    /// 首次进入充值活动
    /// </summary>
    private bool _isFirstActivityShow_Pay = true;

    /// <summary>
    /// 首次进入世界杯活动
    /// </summary>
    private bool _isFirstActivityShow_FootBall = true;

    #endregion

    #region Life

    /// <summary>
    /// Subscribes to the backend login events and to purchase results, and OnDestroy removes the
    /// same handlers. The first-show flags start true, so each manager instance may log one
    /// entrance show per activity per session.
    /// </summary>
    private void Awake()
    {
        Backend.OnNewLogin += OnBackendNewLogin;
        Backend.OnLogin += OnBackendLogin;

        InappHelper.OnPurchase += OnPurchase;

        _isFirstActivityShow_Pay = true;
        _isFirstActivityShow_FootBall = true;
    }

    #endregion

    #region 回调
    
    /// <summary>
    /// 领取活动回馈Id
    /// </summary>
    public static event Action<int> OnReward;
    

    /// <summary>
    /// Raised only after a successful server response has been applied, not after the locally
    /// stored data is read.
    /// </summary>
    public static event Action OnRefresh;

    #endregion

    /// <summary>
    /// On the very first run the key does not exist yet, so false is written to create it and the
    /// field keeps its false default. Otherwise the persisted flag is loaded, so an entrance
    /// already shown in an earlier run is not treated as a first show again.
    /// </summary>
    private void OnEnable()
    {
        if (!PlayerPrefs.HasKey(ActivityUtils.Key_PayActivity_Show))
            SystemSafety.SetValue(ActivityUtils.Key_PayActivity_Show, false);
        else
            _isCacheShowPayActivity = SystemSafety.GetValue(ActivityUtils.Key_PayActivity_Show, false);

        if (!PlayerPrefs.HasKey(ActivityUtils.Key_FootBallActivity_Show))
            SystemSafety.SetValue(ActivityUtils.Key_FootBallActivity_Show, false);
        else
            _isCacheShowFootBallActivity = SystemSafety.GetValue(ActivityUtils.Key_FootBallActivity_Show, false);
    }

    /// <summary>
    /// Unhooks exactly the three handlers added in Awake, so a destroyed instance receives no
    /// further login or purchase events.
    /// </summary>
    private void OnDestroy()
    {
        Backend.OnNewLogin -= OnBackendNewLogin;
        Backend.OnLogin -= OnBackendLogin;

        InappHelper.OnPurchase -= OnPurchase;
    }

    /// <summary>
    /// On each successful new login the stored special-offer record is deleted.
    /// </summary>
    private void OnBackendNewLogin(bool success)
    {
        if (success)
        {
            ClearSpecialOfferCache();
        }
    }

    /// <summary>
    /// When online, the server is asked for data and the reply is applied and persisted later in
    /// OnActivityDatasCallBack. When offline, the activities are rebuilt from the stored string. A
    /// failed login changes nothing.
    /// </summary>
    private void OnBackendLogin(bool success)
    {
        if (success)
        {
            if (ALRALOR.NetStatus.IsNetAvailable)
                OnSendActivityDatasRequest();
            else
                ReadLocalCacheData();
        }
    }

    /// <summary>
    /// 是否可以处理改购买事件
    /// </summary>
    /// <param name="product"></param>
    /// <returns></returns>
    public bool IsCanDealPurchase(Product product) {
        // Returns true as soon as any live activity claims the product. With an empty list the
        // result is false.
        for (int i = 0; i < _activityInfoList.Count; i++) {
            if (_activityInfoList[i].IsCanDealPurchase(product)) {
                return true;
            }
        }

        return false;
    }


    /// <summary>
    /// 购买结果
    /// </summary>
    /// <param name="product"></param>
    /// <param name="success"></param>
    private void OnPurchase(Product product, bool success) {
        // Every non-null activity receives every purchase result, whether it succeeded or failed,
        // and each decides for itself whether the product is its own.
        for (int i = 0; i < _activityInfoList.Count; i++) {
            if (_activityInfoList[i] != null) {
                _activityInfoList[i].OnPurchase(product, success);
            }
        }
    }

    #region Logic

    /// <summary>
    /// 请求活动数据
    /// </summary>
    public void OnSendActivityDatasRequest(int activityId = 0) {
        // The id defaults to 0. The football activity passes its own id here after a successful
        // reward.
        Backend.Instance.GetActivityDatas(activityId, OnActivityDatasCallBack);
    }

    /// <summary>
    /// 活动数据回馈
    ///  "activities"
    ///  "sign"
    /// </summary>
    /// <param name="jsonResponse"></param>
    private void OnActivityDatasCallBack(Backend.JsonResponse jsonResponse)
    {
        // A failed response is ignored: the live list and the cache stay as they were, and
        // OnRefresh is not raised.
        if (jsonResponse.success)
        {
            OnRefreshActivityInfoAndCache(jsonResponse.json, true);

            if (OnRefresh != null) {
                OnRefresh();
            }
        }
    }

    /// <summary>
    /// 读取本地缓存数据
    /// </summary>
    private void ReadLocalCacheData()
    {
        // An empty default means nothing was stored, and the method then returns without touching
        // any state.
        string cacheValue = SystemSafety.GetValue(ActivityUtils.Key_Sync_Activity, string.Empty);
        
        if (!string.IsNullOrEmpty(cacheValue))
        {
            JsonObject value = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(cacheValue);
            if (value != null)
            {
                // The stored object becomes the cache mirror, so a later server refresh replaces
                // only the sections it returns and keeps the rest of what was restored.
                _activityInfoCaches = value;
                
                // fromServer is left false, so restoring neither re-caches the activities nor
                // writes the string back.
                OnRefreshActivityInfoAndCache(value);
            }
        }
    }

    /// <summary>
    /// 存储活动
    /// </summary>
    /// <param name="activityInfo"></param>
    private void OnCacheActivityInfo(BaseActivity activityInfo)
    {
        // The pay section can yield null when its array has no Pay entry, so null is skipped here.
        if (activityInfo == null)
        {
            return;
        }

        if (!activityInfo.isNeedCache)
        {
            return;
        }

        // Removing any existing entry first lets Add put in the latest WriteToJson output for this
        // cacheKey.
        if (_activityInfoCaches.ContainsKey(activityInfo.cacheKey))
            _activityInfoCaches.Remove(activityInfo.cacheKey);

        _activityInfoCaches.Add(activityInfo.cacheKey, activityInfo.WriteToJson());
    }

    /// <summary>
    /// 刷新
    /// </summary>
    /// <param name="jsonObject"></param>
    /// <param name="fromServer">是否来自服务器</param>
    private void OnRefreshActivityInfoAndCache(JsonObject jsonObject, bool fromServer = false)
    {
        // Each known section is optional. A section that is absent leaves the live activity of
        // that kind as it is, because only parsed entries replace live ones, and they do so by
        // matching id.
        if (jsonObject.ContainsKey(ActivityUtils.Key_Activity_Pay))
        {
            //充值活动数据

            var activityJsons = jsonObject.GetArray(ActivityUtils.Key_Activity_Pay);

            PayActivity payActivity = null;
            // Only the first element whose type is Pay is parsed, and the loop then breaks. For
            // example, with an array whose elements have the types None, Pay and Pay, only the
            // second element becomes an activity.
            foreach (JsonObject jsonActivityInfo in activityJsons)
            {
                // An element with no "type" field defaults to None and never matches Pay.
                var type = (ActivityType) jsonActivityInfo.GetInt("type", (int) ActivityType.None);

                if (type == ActivityType.Pay)
                {
                    payActivity = new PayActivity();
                    payActivity.Parse(jsonActivityInfo);

                    _newActivityInfoList.Add(payActivity);

                    break;
                }
            }

            // payActivity may still be null here; OnCacheActivityInfo then returns without
            // caching.
            if (fromServer)
            {
                OnCacheActivityInfo(payActivity);
            }
        }

        if (jsonObject.ContainsKey(ActivityUtils.Key_Activity_SignIn))
        {
            //签到数据
            var jsonSignInfo = jsonObject.GetJson(ActivityUtils.Key_Activity_SignIn);
            // A sign-in activity is created whenever its section is present, with no check on the
            // section's content.
            var signInfo = new SignInActivity();
            signInfo.Parse(jsonSignInfo);

            _newActivityInfoList.Add(signInfo);

            if (fromServer)
            {
                OnCacheActivityInfo(signInfo);
            }
        }

        if (jsonObject.ContainsKey(ActivityUtils.Key_Activity_SpecialOffer))
        {
            //超级大礼包数据
            var jsonSpecialOfferInfo = jsonObject.GetJson(ActivityUtils.Key_Activity_SpecialOffer);
            var mSpecialOfferInfo = new SpecialOfferActivity();
            mSpecialOfferInfo.Parse(jsonSpecialOfferInfo);

            _newActivityInfoList.Add(mSpecialOfferInfo);

            if (fromServer)
            {
                OnCacheActivityInfo(mSpecialOfferInfo);
            }
        }

        if (jsonObject.ContainsKey(ActivityUtils.Key_Activity_FootBallWorldCup))
        {
            var jsonSocrCupInfo = jsonObject.GetJson(ActivityUtils.Key_Activity_FootBallWorldCup);

            var socrCupInfo = new FootBallWorldCupActivity();
            socrCupInfo.Parse(jsonSocrCupInfo);

            _newActivityInfoList.Add(socrCupInfo);
            
            if (fromServer)
            {
                OnCacheActivityInfo(socrCupInfo);
            }
         }

        // Merge step. For each staged activity, the live entry with the same id is Released and
        // removed, and the new one is appended at the end. Because matching is by id, a new
        // activity of an existing type but with a different id sits alongside the old one, and
        // GetActivityInfoByType returns whichever comes first in the list.
        if (_newActivityInfoList != null && _newActivityInfoList.Count > 0)
        {
            for (int i = 0; i < _newActivityInfoList.Count; i++)
            {
                var activityInfo = GetActivityInfoById(_newActivityInfoList[i].id);
                if (activityInfo != null)
                {
                    activityInfo.Release();
                    _activityInfoList.Remove(activityInfo);
                }
                _activityInfoList.Add(_newActivityInfoList[i]);
            }


            // Emptying the staging list stops these activities from being added again on the next
            // refresh.
            _newActivityInfoList.Clear();
        }

        // Persists the whole mirror, including entries from earlier responses that this response
        // did not contain.
        if (fromServer)
        {
            //缓存
            SystemSafety.SetValue(ActivityUtils.Key_Sync_Activity, _activityInfoCaches.ToString());    
        }
    }



    #endregion

    #region 申请活动奖励

    /// <summary>
    /// The parameters go unchanged to the backend. The football activity passes only its id.
    /// </summary>
    public void OnSendActivityRewardRequest(params object[] parameters)
    {
        Backend.Instance.GetActivityReward(parameters, OnActivityRewardCallBack);
    }

    /// <summary>
    /// 活动领取回馈
    /// </summary>
    /// <param name="jsonResponse"></param>
    private void OnActivityRewardCallBack(Backend.JsonResponse jsonResponse)
    {
        if (jsonResponse.success)
        {
            var rspJson = jsonResponse.json;

            // "aid" selects the live activity. If no activity has that id, the reply is dropped
            // and OnReward is not raised.
            var activityId = rspJson.GetInt("aid");

            var activityInfo = GetActivityInfoById(activityId);
            if (activityInfo != null)
            {
                // The activity reports a granted reward through this callback, which forwards the
                // id to the static OnReward event.
                activityInfo.OnActivityRewardCallBack(rspJson, (id) =>
                {
                    if (OnReward != null)
                        OnReward(id);

                });
            }
        }
        else
        {
            // On a failed request, an error popup is shown and the football activity's isRewarding
            // flag is cleared, so GetShowActivity may offer it again. If the sign-in menu is open,
            // the failure is logged with the current day index and the main menu is opened.
            PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"),ScriptLocalization.Get("REWARD_FAILURE" ));
            var footBallInfo = GetActivityInfoByType<FootBallWorldCupActivity>(ActivityType.FootBallWorldCup);
            if (footBallInfo != null) footBallInfo.isRewarding = false;

            if (MenuStateController.Instance.isOpen(MenuState.SIGNIN))
            {
                var signInfo = SingletonMono<ActivityManager>.Instance.GetActivityInfoByType<SignInActivity>(ActivityType.SignIn);
                if (signInfo != null)
                    Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.SignIn, InfocSignIn.GetSignInInfocDatas(signInfo.currentDayIndex, (int) SignInStatus.Failure));
                MenuStateController.Instance.OpenMenu(MenuState.MAINMENU);
            }
        }
    }

    #endregion


    /// <summary>
    /// 根据Type获取活动
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    public T GetActivityInfoByType<T>(ActivityType type) where T : BaseActivity
    {
        // Returns the first activity whose type field matches. If that entry is not of class T,
        // the cast yields null and no further entries are checked.
        if (Utils.ListIsNullOrEmpty(_activityInfoList))
            return null;

        for (int i = 0; i < _activityInfoList.Count; i++)
        {
            if (_activityInfoList[i].type == type)
            {
                return _activityInfoList[i] as T;
            }
        }

        return null;
    }

    /// <summary>
    /// 根据id获取活动
    /// </summary>
    /// <param name="activityId"></param>
    /// <returns></returns>
    public BaseActivity GetActivityInfoById(int activityId)
    {
        // Linear search that returns the first live activity with this id, or null.
        for (int i = 0; i < _activityInfoList.Count; i++)
        {
            if (_activityInfoList[i].id == activityId)
            {
                return _activityInfoList[i];
            }
        }

        return null;
    }

    /// <summary>
    /// 设置缓存充值活动已经弹出
    /// </summary>
    public void SetCacheShowPayActivity()
    {
        // Persisting the flag makes OnEnable load true on later runs, so the first-time branch in
        // GetShowActivity runs only once per install.
        _isCacheShowPayActivity = true;
        SystemSafety.SetValue(ActivityUtils.Key_PayActivity_Show, _isCacheShowPayActivity);
    }

    /// <summary>
    /// 设置缓存FootBall 
    /// </summary>
    public void SetCacheShowFootBallActivity()
    {
        _isCacheShowFootBallActivity = true;
        SystemSafety.SetValue(ActivityUtils.Key_FootBallActivity_Show, _isCacheShowFootBallActivity);
    }

    /// <summary>
    /// 活动展示
    /// </summary>
    /// <returns></returns>
    public ActivityType GetShowActivity()
    {
        // Priority order: a sign-in reward that can be claimed comes first, then football, then
        // pay. Each of the last two needs the player level to reach a threshold read from
        // CloudPlayerPrefs, with 3 as the default. For example, at level 2 with the default
        // thresholds, both are skipped and the result is None unless sign-in can be claimed.
        var signInfo = GetActivityInfoByType<SignInActivity>(ActivityType.SignIn);
        if (signInfo != null && signInfo.canReward)
            return ActivityType.SignIn;

        int level = Singleton<NetCacheDataManager>.Instance.getLevel();

        // 世界杯
        var worldCupInfo = GetActivityInfoByType<FootBallWorldCupActivity>(ActivityType.FootBallWorldCup);
        if (worldCupInfo != null)
        {
            if (level >= CloudPlayerPrefs.SharedInstance.GetInt(ActivityUtils.Key_ActivityOpeningLevel_FootBall, 3))
            {
                // While a football reward is pending, the result is None, and the pay activity is
                // not checked at all.
                if (worldCupInfo.isRewarding)
                    return ActivityType.None;

                if (worldCupInfo.status != ActivityStatus.Finished)
                {
                    // The first show ever sets both the persisted flag and the session flag and
                    // logs the show. In later sessions the session flag is true again at startup,
                    // so the next branch returns football once per session.
                    if (!_isCacheShowFootBallActivity)
                    {
                        _isFirstActivityShow_FootBall = false;
                        SetCacheShowFootBallActivity();
                        
                        Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.FootBallWorldCup, InfocActivity.GetEntranceInfocDatas(worldCupInfo.id, InfocFootBallEntranceFirstShow, InfocActivity.EntranceAction_Show));

                        return ActivityType.FootBallWorldCup;
                    }
                    if (_isFirstActivityShow_FootBall)
                    {
                        _isFirstActivityShow_FootBall = false;

                        Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.FootBallWorldCup, InfocActivity.GetEntranceInfocDatas(worldCupInfo.id, InfocFootBallEntranceFirstShow, InfocActivity.EntranceAction_Show));

                        return ActivityType.FootBallWorldCup;
                    }

                    // An unfinished football activity above its opening level returns None after
                    // its show this session, so it keeps the pay entrance from being offered. A
                    // finished one falls through to the pay check.
                    return ActivityType.None;
                }

            }
        }

        // 充值活动
        var payInfo = GetActivityInfoByType<PayActivity>(ActivityType.Pay);
        // Mirrors the football rule: the first show ever is persisted, and after that the pay
        // entrance is shown once per session until the activity is finished.
        if (payInfo != null && payInfo.status!= ActivityStatus.Finished)
        {
            if (level >= CloudPlayerPrefs.SharedInstance.GetInt(ActivityUtils.Key_ActivityOpeningLevel_Pay, 3))
            {
                if (!_isCacheShowPayActivity)
                {
                    _isFirstActivityShow_Pay = false;

                    SetCacheShowPayActivity();

                    Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.PayActivity, InfocActivity.GetEntranceInfocDatas(payInfo.id, InfocPayEntranceFirstShow, InfocActivity.EntranceAction_Show));

                    return ActivityType.Pay;
                }
                if (_isFirstActivityShow_Pay)
                {
                    _isFirstActivityShow_Pay = false;

                    Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.PayActivity, InfocActivity.GetEntranceInfocDatas(payInfo.id, InfocPayEntranceFirstShow, InfocActivity.EntranceAction_Show));

                    return ActivityType.Pay;
                }

            }
        }


        return ActivityType.None;
    }

    #region 超级大礼包

    /// <summary>
    /// 获得超级大礼包信息
    /// </summary>
    /// <returns></returns>
    public bool IsSpecialOfferShow()
    {
        // False when there is no special-offer activity or its controller is null. Otherwise the
        // controller decides.
        var offer = GetActivityInfoByType<SpecialOfferActivity>(ActivityType.SpecialOffer);
        if (offer == null) return false;
        if (offer.SpecialOfferCacheController == null) return false;

        return offer.SpecialOfferCacheController.IsSpecialOfferShow();
    }

    /// <summary>
    /// 大厅显隐ICON
    /// </summary>
    /// <returns></returns>
    public bool IsSpecialOfferTips()
    {
        var offer = GetActivityInfoByType<SpecialOfferActivity>(ActivityType.SpecialOffer);
        if (offer == null) return false;
        if (offer.SpecialOfferCacheController == null) return false;

        return offer.SpecialOfferCacheController.IsSpecialOfferTips();
    }

    /// <summary>
    /// 清除超级大礼包缓存
    /// </summary>
    public void ClearSpecialOfferCache()
    {
        // Deletes the key directly through PlayerPrefs, while setting and getting go through
        // SystemSafety.
        PlayerPrefs.DeleteKey(ActivityUtils.Key_SpecialOffer_Cache);
    }

    public void SetSpecialOfferCache(String value)
    {
        SystemSafety.SetValue(ActivityUtils.Key_SpecialOffer_Cache, value);
    }

    public String GetSpecialOfferCache()
    {
        // Returns null when nothing has been stored under the key.
        return SystemSafety.GetValue<string>(ActivityUtils.Key_SpecialOffer_Cache, null);
    }


    #endregion
}

#endregion

#region RewardData
/// <summary>
/// 奖励列表
/// </summary>
[Serializable]
public class RewardData
{
    #region Public
    /// <summary>
    /// 物品Id
    /// </summary>
    public int itemId;
    /// <summary>
    /// 物品类型
    /// </summary>
    public ItemType itemType;
    /// <summary>
    /// 物品数量
    /// </summary>
    public int itemNum;
    #endregion

    #region Private
    /// <summary>
    /// Resolved from itemId on the first ItemData access and kept afterwards. Parse does not reset
    /// it, so a later change to itemId does not change this cached value.
    /// </summary>
    private ItemData _itemData;

    #endregion
    /// <summary>
    /// ItemData
    /// </summary>
    public ItemData ItemData
    {
        get
        {
            if (_itemData == null)
                _itemData = LocalDataManager.Instance.GetItemDataById(itemId);
            return _itemData;
        }
    }

    /// <summary>
    /// Reads the same three keys that WriteToJson writes, so a written object parses back to equal
    /// values.
    /// </summary>
    public void Parse(JsonObject jsonObject)
    {
        itemId = jsonObject.GetInt("item");
        itemType = (ItemType)jsonObject.GetInt("type");
        itemNum = jsonObject.GetInt("num");
    }

    public JsonObject WriteToJson()
    {
        return new JsonObject
        {
            {"item", itemId},
            {"type", (int) itemType},
            {"num", itemNum}
        };
    }
}
#endregion

#region 条件达成
/// <summary>
/// openLevel and productId are read and written under the same keys, so the JSON round-trips.
/// </summary>
public class ActivityCondition
    {
        #region Public
        /// <summary>
        /// 消耗
        /// </summary>
        public string productId;
        /// <summary>
        /// 开放等级
        /// </summary>
        public int openLevel;
        #endregion
        public void Parse(JsonObject jsonObject)
        {
            openLevel = jsonObject.GetInt("openLevel");
            productId = jsonObject.GetString("productId");
        }

        public JsonObject WriteToJson()
        {
            return new JsonObject
            {
                { "openLevel", openLevel },
                { "productId", productId },
            };
        }
    }
#endregion

#region BaseActivity

/// <summary>
/// Base contract for every activity. The manager calls Parse on a new instance, WriteToJson when
/// isNeedCache is set, IsCanDealPurchase and OnPurchase for purchases, OnActivityRewardCallBack for
/// replies routed by id, and Release before an instance is replaced.
/// </summary>
public abstract class BaseActivity
{
    /// <summary>
    /// 缓存key
    /// </summary>
    public string cacheKey = string.Empty;

    /// <summary>
    /// 活动Id
    /// </summary>
    public int id;

    /// <summary>
    /// 活动类型
    /// </summary>
    public ActivityType type;

    /// <summary>
    /// 是否需要缓存
    /// </summary>
    public bool isNeedCache = false;

    /// <summary>
    /// 领取状态
    /// </summary>
    public bool isRewarding = false;


    /// <summary>
    /// The constructor calls the abstract SetActivityCacheInfo, so the subclass override runs
    /// before the subclass constructor body. Overrides therefore only set fields and rely on
    /// nothing that the body would prepare.
    /// </summary>
    protected BaseActivity()
    {
        SetActivityCacheInfo();
    }

    protected abstract void SetActivityCacheInfo();

    public virtual bool IsCanDealPurchase(Product product) {
        return false;
    }

    public virtual void OnPurchase(Product product, bool success) {
        
    }

    public abstract void Parse(JsonObject jsonObject);

    /// <summary>
    /// The default returns null. It is only called when isNeedCache is true.
    /// </summary>
    public virtual object WriteToJson()
    {
        return null;
    }

    public abstract void OnActivityRewardCallBack(JsonObject response, Action<int> callBack);

    /// <summary>
    /// Called by the manager on the old instance just before a newer one with the same id takes its
    /// place.
    /// </summary>
    public abstract void Release();
}

#endregion

#region FootBallWorldCup

/// <summary>
/// Reward flow: a successful purchase of the matching product sets isRewarding and sends a reward
/// request. The manager routes the reply back to this instance, and on success the car and its
/// skins are granted, OnReward is raised and the activity's data is requested again.
/// </summary>
public class FootBallWorldCupActivity : BaseActivity
{
    /// <summary>
    /// 领取成功打点
    /// </summary>
    private const int InfocRewardSuccess = 301;

    /// <summary>
    /// 领取失败打点
    /// </summary>
    private const int InfocRewardFailure = 302;

    /// <summary>
    /// 世界杯Start时间
    /// </summary>
    public int openTimeStamp;

    /// <summary>
    /// 活动状态
    /// </summary>
    public ActivityStatus status;

    /// <summary>
    /// An absolute UTC timestamp computed in Parse. GetTimeSpan turns it into a span through
    /// ALRALOR.TimeUtils.
    /// </summary>
    private long _timeStamp;

    public TimeSpan GetTimeSpan()
    {
        return ALRALOR.TimeUtils.GetTimeSpan(_timeStamp);
    }


    protected override void SetActivityCacheInfo() {
        // The cacheKey equals the response section name, so the stored cache string holds this
        // activity under the key that OnRefreshActivityInfoAndCache looks for when reading it
        // back.
        isNeedCache = true;
        cacheKey = ActivityUtils.Key_Activity_FootBallWorldCup;
        isRewarding = false;
    }

    public override void Parse(JsonObject jsonObject) {
        id = jsonObject.GetInt("id");
        type = ActivityType.FootBallWorldCup;
        openTimeStamp = jsonObject.GetInt("openTimeStamp");
        status = (ActivityStatus)jsonObject.GetInt("status");

        // openTimeStamp is treated as a number of seconds after the moment of parsing. For
        // example, a value of 86400 gives a time one day after Parse ran. Reparsing the stored
        // value later counts again from the new moment.
        _timeStamp = ALRALOR.TimeUtils.GetUtcTimeStamp(DateTime.UtcNow.AddSeconds(openTimeStamp));
    }

    /// <summary>
    /// Only the product id "ninja_pack" is claimed by this activity.
    /// </summary>
    public override bool IsCanDealPurchase(Product product) {
        if (product.definition.id == ActivityUtils.Key_ProductId_FootBall_AE86) {
            return true;
        }

        return false;
    }

    public override void OnPurchase(Product product, bool success) {
        // The flag is set before the request so GetShowActivity returns None meanwhile. The
        // reward, a refused reply or a failed request clears it.
        if (success && IsCanDealPurchase(product)) {
            isRewarding = true;
            SingletonMono<ActivityManager>.Instance.OnSendActivityRewardRequest(id);
        }
    }

    /// <summary>
    /// A null response is logged and the method returns without doing anything else.
    /// </summary>
    public override void OnActivityRewardCallBack(JsonObject response, Action<int> callBack) {
        if (response == null) {
            ALRALOR.Debugger.LogFormatColor("red", "null is response");
            return;
        }
        var res = response.GetInt("res");

        // Only res equal to 1 counts as success. Any other value clears isRewarding, logs a
        // failure and shows a purchase-failed popup.
        if (res == 1) {
            Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.FootBallWorldCup, InfocActivity.GetStatusInfocDatas(id, InfocRewardSuccess));

            if (null != SubMenuStateController.Instance) {
                SubMenuStateController.Instance.CloseSubMenu(SubMenuState.FOOTBALL_WORLDCUP);
            }

            GetActivityReward();
            if (null != callBack) {
                callBack.Invoke(id);
            }

            // The data is requested again with this activity's id, so the refreshed state replaces
            // this instance in the manager's list through the merge by id.
            SingletonMono<ActivityManager>.Instance.OnSendActivityDatasRequest(id);
        } else {
            isRewarding = false;
            Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.FootBallWorldCup, InfocActivity.GetStatusInfocDatas(id, InfocRewardFailure));
            PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"), ScriptLocalization.Get("PURCHASE_FAILED"));
        }
        
    }


   

    /// <summary>
    /// Unlocks the car by name, then wraps the skin grants in readJson and writeJson calls with the
    /// same label, and selects the first listed skin. It then refreshes the backend, syncs the
    /// cached data to the server, records the car's index as the unlocked car and runs the unlock
    /// check with the first-build flag set.
    /// </summary>
    public void GetActivityReward() {
        Singleton<NetCacheDataManager>.Instance.unlockCarByName(ActivityUtils.FootBallWorldCup_CarName);
        var car = CarManager.Instance.FindCar(ActivityUtils.FootBallWorldCup_CarName);

        // If the car isn't found after unlocking, nothing is granted, but isRewarding is still
        // cleared below.
        if (null != car) {
            Singleton<NetCacheDataManager>.Instance.readJson("FootBallWorldCupReward");
            // With the skin list {0, 3, 4}, each skin id that the car returns is added. An id the
            // car does not return is skipped without notice.
            for (int i = 0; i < ActivityUtils.FootBallWorldCup_CarSkins.Length; i++) {
                var skinDef = car.GetSkin(ActivityUtils.FootBallWorldCup_CarSkins[i]);
                if (null != skinDef) {
                    Singleton<NetCacheDataManager>.Instance.addSkin(car.prefabName, skinDef.uniqueID);
                }
            }

            car.SetSkin(ActivityUtils.FootBallWorldCup_CarSkins[0]);

            Singleton<NetCacheDataManager>.Instance.writeJson(false, "FootBallWorldCupReward");
            Backend.Instance.Refresh(null);

            Singleton<NetCacheDataManager>.Instance.syncCacheDataToServer(true);

            // The car's position in CarManager.Instance.Cars is what gets recorded as the unlocked
            // car id.
            CarManager.Instance.SetUnlockedCarID(CarManager.Instance.Cars.IndexOf(car));

            CarManager.Instance._bIsShowFirstCarBuild = true;
            CarManager.Instance.CheckForUnlock();
        }

        isRewarding = false;

    }

    /// <summary>
    /// Writes the three fields Parse reads. _timeStamp is not stored, because Parse recomputes it
    /// from openTimeStamp.
    /// </summary>
    public override object WriteToJson()
    {
        return new JsonObject
        {
            {"id", id},
            {"openTimeStamp", openTimeStamp},
            {"status", (int) status}
        };
    }

    /// <summary>
    /// Nothing to release; the manager still calls this before the instance is replaced.
    /// </summary>
    public override void Release() {
        
    }
}

#endregion
