/*
 * Decides when to show interstitial ads, banners, offer popups and the bonus chest, and drives the
 * AdMob interstitial behind them. Awake on the first instance loads limits from saved ad settings
 * and cloud-delivered values, then either requests an interstitial at once or only creates it.
 * Callers ask ShouldShowInterstitial, then call either ShowInterstitial or SkipAd.
 * ShowInterstitial stores a callback that runs at once when no ad is loaded, or from Update after
 * the close event. interstitialCounter and lastInterstitialShown carry state between these calls,
 * and offerCounter and lastOfferShown do the same for offers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SimpleJson;
using ALRALOR;
using GoogleMobileAds.Api;
using GoogleMobileAds.Api.Mediation.Vungle;

public class MyAdManager : MonoBehaviour
{
    public static MyAdManager Instance = null;

    bool interstitialEnabled;   // 插屏开关
    bool bannersEnabled;    // 正常banner开关
    bool offerPopupEnabled; // 促销弹窗开关
    int rewardVideoFailedCount = 0;
    public enum RewardVideoResult
    {
        NONE,
        SUCCESS,
        CANCELED,
        FAILED
    }

    public GoogleMobileAds.Api.RewardBasedVideoAd rewardBasedVideo;
    RewardVideoResult RVCallbackResult;
    Action<RewardVideoResult> rewardVideoCallback;


    int showInterstitialPerGame = 3;
    float lastInterstitialShown;
    int interstitialCounter;
    int interstitialMinimumTime = 90;   // 插屏的最小时间间隔
    int offerPopupMaximumShow = 4;
    int offerRequiredLevel = 2;
    int offerMinimumTime = 120;

    float lastOfferShown = 0f;
    int offerCounter = 0;

    VungleInterstitialMediationExtras extras = new VungleInterstitialMediationExtras();

    public static event Action OnShowInterstitial;
    public static event Action OnCloseInterstitial;

    void Awake()
    {
        if (MyAdManager.Instance == null)
        {
            MyAdManager.Instance = this;
            LoadSettings();
                
            // When the cloud asks for a request at start and no ad is loaded yet, the ad is loaded
            // now. Otherwise it is only created, and loading waits for a later request.
            bool isRequestInterInAppStart = CMPlaySDKUtils.Instance.isRequestInterstitalInAppStart();
            Debug.Log(@"alex : 云端下发");

            if (isRequestInterInAppStart && !nativeInterstitialIsLoaded())
            {
                RequestNativeInterstitial();
            }
            else
            {
                initInterstitial();
            }
        }
        ALRALOR.Debugger.LogFormatColor("red", " MyAdManager Awake End");
            
    }
        
        
    public adsVedioOffSource GetVedioChannel()
    {
        return adsVedioOffSource.Offer_Source_Business;
    }

    
    /// <summary>
    /// Reads the API level from the three characters after the first '-' in
    /// SystemInfo.operatingSystem: when that '-' is followed by 26 and a space, TryParse accepts
    /// the trailing space and gives 26. Without a '-', the read starts at index 0. Too short a
    /// remainder throws and is caught, and an unparsable one leaves 0, so both cases return false.
    /// A true result skips MobileAds.Initialize in LoadSettings and blocks interstitials in
    /// ShouldShowInterstitial.
    /// </summary>
    public bool IsAndroid8()
    {
        
        string osInfo = SystemInfo.operatingSystem;
        int apiLevel = 0;
        try
        {
            int.TryParse(osInfo.Substring(osInfo.IndexOf("-") + 1, 3), out apiLevel);       
        }
        catch( Exception e)
        {
            Debug.LogError(e.Message);
        }
                
        Debug.Log("Android API level: " + apiLevel);
        if (apiLevel >= 26)
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    
    #region Web Response

    /// <summary>
    /// Without saved AdSettings, every field keeps its initializer and the three enabled flags stay
    /// false, so no interstitials or banners are offered.
    /// </summary>
    private void LoadSettings()
    {
        string savedSettings = CloudPlayerPrefs.SharedInstance.GetString("AdSettings", string.Empty);
        if (!string.IsNullOrEmpty(savedSettings))
        {
            JsonObject prefs = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(savedSettings);

            // Interstitials
            JsonObject interstitials = prefs.GetJson("interstitials");
            interstitialEnabled = interstitials.GetBool("enabled", false);
            
            
            showInterstitialPerGame = interstitials.GetInt("count", 3);
            // The race interval and minimum time read from the JSON are replaced by the cloud
            // values. A negative cloud value falls back to 2 races or 90 seconds.
            showInterstitialPerGame = CMPlaySDKUtils.Instance.getInterstialRaceInterval();
            Debug.Log(@"alex : 云端下发 插屏盘数间隔 " + showInterstitialPerGame);
            showInterstitialPerGame = showInterstitialPerGame < 0 ? 2 : showInterstitialPerGame;
            interstitialMinimumTime = interstitials.GetInt("minimumTime", 90);
            interstitialMinimumTime = CMPlaySDKUtils.Instance.getInterstialTimeInterval();
            Debug.Log(@"alex : 云端下发 插屏时间间隔 " + interstitialMinimumTime);
            interstitialMinimumTime = interstitialMinimumTime < 0 ? 90 : interstitialMinimumTime;

            // Banners
            JsonObject banners = prefs.GetJson("banners");
            bannersEnabled = banners.GetBool("enabled", false);
            
            // Offers
            JsonObject offers = prefs.GetJson("offers");
            offerPopupEnabled = offers.GetBool("enabled", false);
            offerPopupMaximumShow = offers.GetInt("maxShowCount", 4);
            offerRequiredLevel = offers.GetInt("requiredLevel", 2);
            offerMinimumTime = offers.GetInt("minimumTime", 120);
            
            // Backdates the last offer by 0 to offerMinimumTime minus one seconds, so the first
            // offer may come early. With 120 and a draw of 50, an offer is allowed once 70 more
            // seconds pass.
            lastOfferShown = Time.realtimeSinceStartup - UnityEngine.Random.Range(0, offerMinimumTime);
            offerCounter = CloudPlayerPrefs.Instance.GetInt("offerCounter", 0);
            Debug.Log("ad settings loaded");
        }

        // Mobile initialize
        if (!IsAndroid8())
        {
            MobileAds.Initialize("ca-app-pub-0000000000000000~0000000000");
        }
    }

    #endregion

    void Start()
    {
    }

    
    void Update()
    {
        // The close event only sets interstitialClosed. The callback and OnCloseInterstitial run here
        // once, then both are cleared. The flag stays set until a callback exists, so a callback
        // assigned later fires on the next frame.
        if (interstitialCallBack != null && interstitialClosed)
        {
            interstitialCallBack();
            interstitialCallBack = null;
            interstitialClosed = false;
            if (OnCloseInterstitial != null)
            {
                OnCloseInterstitial();
            }
        }
    }
        
    void OnDestroy()
    {
        if (interstitial != null)
        {
            interstitial.Destroy();
        }
    }

    #region Banners

    /// <summary>
    /// Gets a value indicating whether interstitial banners are be enabled.
    /// </summary>
    /// <returns></returns>
    public bool IsBannersEnabled()
    {
        // 新手引导关卡 不弹
        if (IsEarlyCareer())
        {
            return false;
        }

        // Half of the calls return false at random before the settings are checked, so repeated
        // calls for one screen can disagree.
        if (UnityEngine.Random.Range(0, 100) >= 50)
        {
            return false;
        }

        if (EconomyHelper.LatestResponse.GetBool("adsRemoved", false) || !bannersEnabled)
        {
            Debug.Log("ads disabled");
            return false;
        }
        return bannersEnabled;
    }

    /// <summary>
    /// Protects new players. The cloud gives a track position; a negative value or one above the
    /// track count becomes 2. The last track whose showPosition equals it is chosen, or track 0
    /// when none does. The result is true while that track has no stars or while
    /// bIsFirstPassEarlyCareer is set, and false when GameManager.currentCupTrack is null.
    /// </summary>
    public bool IsEarlyCareer()
    {
        if (GameManager.currentCupTrack == null)
        {
            return false;
        }
        List<TrackDef> allTracks = LevelManager.Instance.careerCup.tracks;
        int trackIndex = CMPlaySDKUtils.Instance.getShowInterstialInCareerIndex();
        Debug.Log(@"alex : 云端下发， 新手保护关卡 index " + trackIndex);
        trackIndex = trackIndex < 0 ? 2 : (trackIndex > allTracks.Count) ? 2 : trackIndex;
        int rightIndex = 0;
        
        for (int i = 0; i < LevelManager.Instance.careerCup.tracks.Count; ++i)
        {
            if (LevelManager.Instance.careerCup.showPosition[i] == trackIndex)
            {
                rightIndex = i;
            }
        }
        
        return LevelManager.Instance.GetTrackStars(allTracks[rightIndex].GetTrackID()) <= 0 || LevelManager.Instance.bIsFirstPassEarlyCareer == true;
    }
    #endregion

    #region Offers

    /// <summary>
    /// Ability to show offer.
    /// </summary>
    /// <param name="offerID">Offer I.</param>
    public bool CanShowOffer(string offerID)
    {
        if (!InappItemHelper.CheckIfPurchased(offerID))
        {
            if (ExperienceManager.Instance.currentExpLevel.currentLevel >= offerRequiredLevel)
            {
                float lastShownDelta = Time.realtimeSinceStartup - lastOfferShown;
                if (lastShownDelta > offerMinimumTime)
                {
                    // offerCounter is compared with <=, so with the default maximum of 4 it passes
                    // for counts 0 to 4, and five offers can be shown before it refuses.
                    if(offerCounter <= offerPopupMaximumShow)
                    {
                        return true;
                    }
                    else
                    {
                        Debug.Log("dont show again, already shown");
                    }
                }
                else
                {
                    Debug.Log("offer time hasnt passed");
                }

            }
            else
            {
                Debug.Log("level too low for offer");
            }
        }
        else
        {
            Debug.Log("offer already purchased");
        }
        return false;
    }


    /// <summary>
    /// Shows the offer popup
    /// </summary>
    /// <param name="localizationID">Localization (title, description, offer text) ID</param>
    public void ShowOffer(string localizationID)
    {
        // Time and count are recorded before showing. The count is saved to CloudPlayerPrefs at
        // once, so LoadSettings reads it back on the next launch, while lastOfferShown is reset at
        // each load.
        lastOfferShown = Time.realtimeSinceStartup;
        ++offerCounter;
        CloudPlayerPrefs.Instance.SetInt("offerCounter", offerCounter);
        CloudPlayerPrefs.Instance.Save();
        // Title and description come from the localization keys localizationID plus _TITLE and
        // _DESCRIPTION.
        PopupController.Instance.ShowPlainText(I2.Loc.ScriptLocalization.Get(localizationID + "_TITLE"), I2.Loc.ScriptLocalization.Get(localizationID + "_DESCRIPTION"));
    }

    /// <summary>
    /// Uses the same track lookup as IsEarlyCareer, except that a position at or past the track
    /// count becomes the last position instead of 2.
    /// </summary>
    public bool isShowBonusChest()
    {
        List<TrackDef>  allTracks = LevelManager.Instance.careerCup.tracks;
        
        int trackIndex = CMPlaySDKUtils.Instance.getShowBonusInCareerIndex();
        trackIndex = trackIndex < 0 ? 2 : (trackIndex >= allTracks.Count) ? allTracks.Count - 1 : trackIndex;
        int rightIndex = 0;
        
        for (int i = 0; i < LevelManager.Instance.careerCup.tracks.Count;  ++i)
        {
            if (LevelManager.Instance.careerCup.showPosition[i] == trackIndex )
            {
                rightIndex = i;
            }
        }
        // A true value blocks the chest below. It holds while the chosen track has no stars, or
        // once bIsFirstPassEarlyBouns is set.
        bool canShowEarlyCareer = LevelManager.Instance.GetTrackStars(allTracks[rightIndex].GetTrackID()) <= 0;
        if (LevelManager.Instance.bIsFirstPassEarlyBouns)
        {
            canShowEarlyCareer = true;
        }
        if (!CustomRaceHelper.Instance.IsCustomRace && ChestHelper.HasChest(ChestHelper.BonusChests) && !canShowEarlyCareer)
        {    
            // When the cloud does not tie the chest to video readiness, having the chest is
            // enough. Otherwise a rewarded video must be available from IronSourceHelper or,
            // failing that, from PromotionUtil.
            bool isShow = CMPlaySDKUtils.Instance.isShowBonusByVideoReady();
            if (!isShow)
            {
                return true;
            }
            
            bool isChannelShow = IronSourceHelper.Instance.IsVideoAvailable();
            if (!isChannelShow)
            {
                isChannelShow = SingletonMono<PromotionUtil>.Instance.canShowRewardedVideo(1, false);
            }
            if (isChannelShow)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Whether Interstitial should be shown or not.
    /// </summary>
    /// <returns><c>true</c>, if should show interstitial was shoulded, <c>false</c> otherwise.</returns>
    public bool ShouldShowInterstitial()
    {
        if (IsAndroid8())
        {
            return false;
        }
        
        if (IsEarlyCareer())
        {
            return false;
        }

        // 自定义赛车不弹insert
        if (CustomRaceHelper.Instance.IsCustomRace)
        {
            return false;
        }
        // 与宝箱冲突， 宝箱优先
        if (isShowBonusChest())
        {
            return false;
        }

        Debug.Log(@"alex : should show interstitial");
        if (EconomyHelper.LatestResponse.GetBool("adsRemoved", false) || !interstitialEnabled)
        {
            Debug.Log(@"alex : ads disabled");
            return false;
        }
        Debug.Log(@"alex : ads enabled");
        float timeDelta = Time.realtimeSinceStartup - lastInterstitialShown;
        Debug.Log("alex : timeDelta is " + timeDelta + " interstitialMinimumTime is " + interstitialMinimumTime + " interstitialCounter is " + interstitialCounter + " showInterstitialPerGame is " + showInterstitialPerGame);
        // Both limits must pass: at least showInterstitialPerGame skipped chances since the last
        // ad, and more than interstitialMinimumTime seconds. With 3 and 90, a counter of 3 after
        // 100 seconds gives true, while a counter of 2 waits for another SkipAd.
        // lastInterstitialShown starts at 0, so before any ad the time is measured from startup.
        if (interstitialCounter >= showInterstitialPerGame && timeDelta > interstitialMinimumTime)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Counts a passed-up chance. ShowNativeInterstitial resets the counter to 0, so it counts
    /// chances since the last ad actually shown.
    /// </summary>
    public void SkipAd()
    {
        Debug.Log("skip ad, not showing");
        ++interstitialCounter;
    }


    /// <summary>
    /// Shows the interstitial.
    /// </summary>
    public void ShowInterstitial(Action callBack, bool compulsive = false)
    {
        // Update hands the callback on once the ad has closed.
        interstitialCallBack = callBack ?? delegate { };
        ShowNativeInterstitial();
    }

    #endregion

    #region Native interstitial
    InterstitialAd interstitial;

    /// <summary>
    /// Creating the ad here does not start a load; loading only happens in
    /// RequestNativeInterstitial.
    /// </summary>
    public bool nativeInterstitialIsLoaded()
    {
        if (interstitial == null)
        {
            initInterstitial();
        }
        if (interstitial != null)
        {
            return interstitial.IsLoaded();
        }
        return true;
    }

    void ShowNativeInterstitial()
    {
        if (!nativeInterstitialIsLoaded())
        {
            // Nothing to show: the caller goes on at once, and the next ad is requested.
            interstitialCallBack();
            interstitialCallBack = null;
            RequestNativeInterstitial();
            return;
        }
        // Counter and time are reset before Show, so the next ShouldShowInterstitial call measures
        // from this ad. Listeners hear OnShowInterstitial before Show is called.
        lastInterstitialShown = Time.realtimeSinceStartup;
        interstitialCounter = 0;
        if (OnShowInterstitial != null)
        {
            OnShowInterstitial();
        }
        interstitial.Show();
    }

    /// <summary>
    /// The ad unit ID comes from the PlayerPrefs key saveAdId, with a built-in ID when it is empty
    /// or missing. Each call builds a new InterstitialAd and wires its load, failure and close
    /// handlers.
    /// </summary>
    void initInterstitial()
    {
        string adUnitId = PlayerPrefs.GetString("saveAdId");
        if (adUnitId == string.Empty || adUnitId == null)
        {
            adUnitId = "ca-app-pub-0000000000000000/0000000000";
        }
        Debug.Log("admob mediation interstital android: " + adUnitId);
        interstitial = new InterstitialAd(adUnitId);
        interstitial.OnAdLoaded += Interstitial_OnAdLoaded;
        interstitial.OnAdFailedToLoad += Interstitial_OnAdFailedToLoad;
        interstitial.OnAdClosed += OnIntersitialClose;
        Debug.Log("admob mediation interstital adUnitId:" + adUnitId);
    }

    

    public void RequestNativeInterstitial()
    {
        Debug.Log(@"alex : request native interstitial");
        // The request is reported to InfocInterstitialAds first, even when no load follows.
        Singleton < InfocInterstitialAds >.Instance.interstitialAdsUpLoad(AdsInterstSource.Offer_Source_Business, AdsInterstStatus.AdsInterStatus_Resuest);
        if (interstitial == null)
        {
            initInterstitial();
        }

        if (interstitial != null && !interstitial.IsLoaded())
        {
            // Outside GDPR-enforced countries the request is personalized. Inside them, it is
            // personalized only with the player's agreement; otherwise it carries the npa extra
            // set to 1, which AdMob reads as a request for non-personalized ads.
            bool canSetConsent = CMPGDPRUtilsHelp.checkIsGDPREnforcedCountry() ? CMPGDPRUtilsHelp.checkIfGDPRAgreedAdStayInformed() : true;
            Debug.Log("ADManager   canSetConsent:" + canSetConsent);
            AdRequest request;
            if (canSetConsent)
            {
                 request = new AdRequest.Builder().Build();        
            }
            else
            {
                 request = new AdRequest.Builder().AddExtra("npa", "1").Build();
            }

            interstitial.LoadAd(request);

        }
        Debug.Log(@"alex : request native interstitial end");
    }

    
 
    /// <summary>
    /// Only logs and reports the failure, with no retry here. The next load starts from
    /// ShowNativeInterstitial, OnIntersitialClose or another RequestNativeInterstitial call.
    /// </summary>
    void Interstitial_OnAdFailedToLoad(object sender, AdFailedToLoadEventArgs e)
    {
        Debug.Log("Interstitial_OnAdFailedToLoad adapter name:");
        Debug.Log("samfailed to load interstitial!" + e.Message);
        Debug.Log("sam Interstitial_OnAdFailedToLoad== " + interstitial.MediationAdapterClassName());
        Singleton < InfocInterstitialAds >.Instance.interstitialAdsUpLoad(AdsInterstSource.Offer_Source_Business, AdsInterstStatus.AdsInterStatus_Fail);
        
    }

    /// <summary>
    /// Callback from ShowInterstitial, cleared once it has run, either in ShowNativeInterstitial or
    /// in Update.
    /// </summary>
    System.Action interstitialCallBack;
    bool interstitialClosed = false;
    
    public void OnIntersitialClose(object sender, EventArgs e)
    {
        interstitialClosed = true;
        // When the cloud asks for it, the next ad is requested as soon as the current one closes,
        // so one can be ready for the next ShouldShowInterstitial.
        bool requestInterAtLastShowEnd = CMPlaySDKUtils.Instance.isRequestInterstialAtLastShowEnd();
        Debug.Log(@"alex : 云端下发 是否在上一个插屏关闭的时候请求下一个插屏 " + requestInterAtLastShowEnd);
        if (requestInterAtLastShowEnd)
        {
            if (!nativeInterstitialIsLoaded())
            {
                RequestNativeInterstitial();
            }
        }
    }

    /// <summary>
    /// Only logs the mediation adapter and reports the success; showing waits for
    /// ShowNativeInterstitial.
    /// </summary>
    void Interstitial_OnAdLoaded(object sender, EventArgs e)
    {
        Debug.Log("sam Interstitial_OnAdLoaded == " + interstitial.MediationAdapterClassName());
        Singleton < InfocInterstitialAds >.Instance.interstitialAdsUpLoad(AdsInterstSource.Offer_Source_Business, AdsInterstStatus.AdsInterStatus_Succ);
    }
    #endregion
}
