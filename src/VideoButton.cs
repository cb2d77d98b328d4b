/*
 * Drives a button that plays a rewarded video or opens an offer wall, and logs each step to
 * InfocAdsVedio. SetVedioFrom records which screen the button serves and logs whether a video
 * entrance was shown. A click then logs the click and a request, plays the video, and logs success
 * or failure against the same place and source. Update checks about once per second: while the ad
 * network has no video, it counts down and then switches the button to promotion videos, or
 * disables the button when none can be shown.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using TMPro;
using System.Collections.Generic;

public class VideoButton : MonoBehaviour
{
    /// <summary>
    /// Invoked only after a successful rewarded video, once the pending status has been stored in
    /// InfocAdsVedio.
    /// </summary>
    public Button.ButtonClickedEvent onSuccess;
    public IronSourceHelper.AdFormat adFormat;
    /// <summary>
    /// Used in analytics event names and, in Update, to pick out the three free-diamond placements.
    /// </summary>
    public string placementID = string.Empty;
    /// <summary>
    /// Key into the shared cloud prefs whose int is shown on rewardLabel each time the button is
    /// enabled.
    /// </summary>
    public string rewardID = string.Empty;
	public TextMeshProUGUI rewardLabel;
    /// <summary>
    /// Read only by SetVedioFrom, where it also requires a positive free-diamond count before a
    /// video counts as available.
    /// </summary>
    public bool freediamonds;
	/// <summary>
	/// Shared by all buttons: OnEnable raises it and OnDisable lowers it, so it counts the buttons
	/// currently enabled.
	/// </summary>
	private static int instanceCount = 0;

    private Button button;
    private vedioFromWhere _nFrom;
    /// <summary>
    /// When true, clicks play a promotion video instead of the ad network's. It is set after the
    /// countdown ends and cleared as soon as the network has a video.
    /// </summary>
    private bool m_bShowPromotionAd = false;
    /// <summary>
    /// Accumulates frame time so that Update runs its checks about once per second.
    /// </summary>
    private float m_fCheckAdInterval = 0;
    /// <summary>
    /// Counts checks made while waiting for a network video, adding 1 per Update check rather than
    /// following real time. SetVedioFrom, a finished promotion video and an available network video
    /// all reset it to 0.
    /// </summary>
    private float m_fCommercialCD = 1;
    private static Action<IronSourceHelper.AdOfferResult> offerWallCallback;

    public GameObject m_disableMask;
    public Transform m_cdContainer;
    public TextMeshProUGUI m_cdText;
    /// <summary>
    /// Countdown length in seconds, taken from MFHelper and capped at 10. A negative value disables
    /// the button instead of counting down.
    /// </summary>
    private int m_nWaitTime = 10;
    /// <summary>
    /// Offer_Source_Init means no source has been resolved yet; getVedioOffSource fills it in and
    /// keeps it until the next request.
    /// </summary>
    private adsVedioOffSource m_iOffSource = adsVedioOffSource.Offer_Source_Init;

    public static bool IsActive() {
		return instanceCount > 0;
	}
    
    /// <summary>
    /// Restarts the countdown and sends one entrance event for the screen given.
    /// </summary>
    public void SetVedioFrom(vedioFromWhere nFrom) {
        m_nWaitTime = MFHelper.getWaitCommercialAdTime();
        // Caps the wait: 15 becomes 10, while 5 stays 5.
        m_nWaitTime = (m_nWaitTime > 10) ? 10 : m_nWaitTime;
        m_fCommercialCD = 0;
        bool bHaveVedio = true;
        // A free-diamond button counts as having a video only if the ad network has one and free
        // diamonds remain. For example, a count of 0 logs EntranceAction_None even with a video
        // ready.
        if(freediamonds) {
            int nFreeDiamond = EconomyHelper.GetFreeDiamonds().getValue();
            bool bHaveFree = (nFreeDiamond > 0);
            bHaveVedio = bHaveFree && IronSourceHelper.Instance.IsVideoAvailable();
        } else {
            bHaveVedio = IronSourceHelper.Instance.IsVideoAvailable();
        }
        // Offer-wall buttons log no entrance and are treated as the shop for the place mapping.
        if(adFormat != IronSourceHelper.AdFormat.REWARDED_VIDEO) {
            _nFrom = vedioFromWhere.VEDIO_FROM_SHOP;
            return;
        }

        _nFrom = nFrom;
        // Each known screen maps to its own entrance and logs Show when a video is available,
        // otherwise None. Any other value logs nothing.
        switch(_nFrom) {
            case vedioFromWhere.VEDIO_FROM_SHOP: {
                if(bHaveVedio) {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_ShopFreeDiamond, adsVedioEntranceAction.EntranceAction_Show);
                } else {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_ShopFreeDiamond, adsVedioEntranceAction.EntranceAction_None);
                }
            }
            break;
            case vedioFromWhere.VEDIO_FROM_GARAGE: {
                if(bHaveVedio) {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_GarageCarDiamond, adsVedioEntranceAction.EntranceAction_Show);
                } else {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_GarageCarDiamond, adsVedioEntranceAction.EntranceAction_None);
                }
            }
            break;
            case vedioFromWhere.VEDIO_FROM_RESULT: {
                if(bHaveVedio) {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_ResultFreeDiamond, adsVedioEntranceAction.EntranceAction_Show);
                } else {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_ResultFreeDiamond, adsVedioEntranceAction.EntranceAction_None);
                }
            }
            break;
            case vedioFromWhere.VEDIO_FROM_SHENMI: {
                if(bHaveVedio) {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_ShenMiBox, adsVedioEntranceAction.EntranceAction_Show);
                } else {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_ShenMiBox, adsVedioEntranceAction.EntranceAction_None);
                }
            }
            break;
            case vedioFromWhere.VEDIO_FROM_PAIWEI: {
                if(bHaveVedio) {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_PaiWeiBox, adsVedioEntranceAction.EntranceAction_Show);
                } else {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_PaiWeiBox, adsVedioEntranceAction.EntranceAction_None);
                }
            }
            break;
            case vedioFromWhere.VEDIO_FROM_CAREER: {
                if(bHaveVedio) {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_CareerDouble, adsVedioEntranceAction.EntranceAction_Show);
                } else {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_CareerDouble, adsVedioEntranceAction.EntranceAction_None);
                }
            }
            break;
            case vedioFromWhere.VEDIO_RROM_DAYFIGHT: {
                if(bHaveVedio) {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_DayFightDouble, adsVedioEntranceAction.EntranceAction_Show);
                } else {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_DayFightDouble, adsVedioEntranceAction.EntranceAction_None);
                }
            }
            break;
            case vedioFromWhere.VEDIO_FROM_LEVELUP: {
                if(bHaveVedio) {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_LevelUpDouble, adsVedioEntranceAction.EntranceAction_Show);
                } else {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_LevelUpDouble, adsVedioEntranceAction.EntranceAction_None);
                }
            }
            break;
            case vedioFromWhere.VEDIO_FROM_LEAGUEUP: {
                if(bHaveVedio) {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_LeagueUpDouble, adsVedioEntranceAction.EntranceAction_Show);
                } else {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_LeagueUpDouble, adsVedioEntranceAction.EntranceAction_None);
                }
            }
            break;
            case vedioFromWhere.VEDIO_FROM_SIGNIN: {
                if(bHaveVedio) {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_Sign, adsVedioEntranceAction.EntranceAction_Show);
                } else {
                    InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_Sign, adsVedioEntranceAction.EntranceAction_None);
                }
            }
            break;
            default: break;
        }
    }

    /// <summary>
    /// Sends a Click event for the entrance chosen from _nFrom, the same mapping SetVedioFrom uses;
    /// unknown values send nothing.
    /// </summary>
    public void uploadClickVedio() {
          switch(_nFrom) {
            case vedioFromWhere.VEDIO_FROM_SHOP: {
                InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_ShopFreeDiamond, adsVedioEntranceAction.EntranceAction_Click);
            }
            break;
            case vedioFromWhere.VEDIO_FROM_GARAGE: {
                InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_GarageCarDiamond, adsVedioEntranceAction.EntranceAction_Click);
            }
            break;
            case vedioFromWhere.VEDIO_FROM_RESULT: {
                InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_ResultFreeDiamond, adsVedioEntranceAction.EntranceAction_Click);
            }
            break;
            case vedioFromWhere.VEDIO_FROM_SHENMI: {
                InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_ShenMiBox, adsVedioEntranceAction.EntranceAction_Click);
            }
            break;
            case vedioFromWhere.VEDIO_FROM_PAIWEI: {
                InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_PaiWeiBox, adsVedioEntranceAction.EntranceAction_Click);
            }
            break;
            case vedioFromWhere.VEDIO_FROM_CAREER: {
                InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_CareerDouble, adsVedioEntranceAction.EntranceAction_Click);
            }
            break;
            case vedioFromWhere.VEDIO_RROM_DAYFIGHT: {
                InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_DayFightDouble, adsVedioEntranceAction.EntranceAction_Click);
            }
            break;
            case vedioFromWhere.VEDIO_FROM_LEVELUP: {
                InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_LevelUpDouble, adsVedioEntranceAction.EntranceAction_Click);
            }
            break;
            case vedioFromWhere.VEDIO_FROM_LEAGUEUP: {
                InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_LeagueUpDouble, adsVedioEntranceAction.EntranceAction_Click);
            }
            break;
            case vedioFromWhere.VEDIO_FROM_SIGNIN: {
                InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_Sign, adsVedioEntranceAction.EntranceAction_Click);
            }
            break;
            default: break;
        }
    }

    /// <summary>
    /// Maps the screen to the offer place used by every video event. Offer_None, returned for any
    /// other value, makes the three Upload methods send nothing.
    /// </summary>
    public adsVedioOffPlace GetUploadOffPlace() {
        switch(_nFrom) {
            case vedioFromWhere.VEDIO_FROM_SHOP: {
                return adsVedioOffPlace.Offer_ShopDiamond;
            }
            case vedioFromWhere.VEDIO_FROM_GARAGE: {
                return adsVedioOffPlace.Offer_GarageReward;
            }
            case vedioFromWhere.VEDIO_FROM_RESULT: {
                return adsVedioOffPlace.Offer_ResultReward;
            }
            case vedioFromWhere.VEDIO_FROM_SHENMI: {
                return adsVedioOffPlace.Offer_MySteryBox;
            }
            case vedioFromWhere.VEDIO_FROM_PAIWEI: {
                return adsVedioOffPlace.Offer_RewardBox;
            }
            case vedioFromWhere.VEDIO_FROM_CAREER: {
                return adsVedioOffPlace.Offer_CareerDouble;
            }
            case vedioFromWhere.VEDIO_RROM_DAYFIGHT: {
                return adsVedioOffPlace.Offer_DayFightDouble;
            }
            case vedioFromWhere.VEDIO_FROM_LEVELUP: {
                return adsVedioOffPlace.Offer_LevelUpDouble;
            }
            case vedioFromWhere.VEDIO_FROM_LEAGUEUP: {
                return adsVedioOffPlace.Offer_LeagueUpDouble;
            }
            case vedioFromWhere.VEDIO_FROM_SIGNIN: {
                return adsVedioOffPlace.Offer_Sign;
            }
            default: break;
        }
        return adsVedioOffPlace.Offer_None;
    }

    /// <summary>
    /// Resolves the source once and caches it, so the request, success and failure events of one
    /// play report the same source even if promotion mode changes in between.
    /// </summary>
    public adsVedioOffSource getVedioOffSource() {
        if(m_iOffSource == adsVedioOffSource.Offer_Source_Init) {
            if(this.m_bShowPromotionAd) {
                m_iOffSource = adsVedioOffSource.Offer_Source_Promotion;
            } else {
                // Outside promotion mode, the ad manager reports which channel serves the video.
                m_iOffSource = MyAdManager.Instance.GetVedioChannel();
            }
        }
        return m_iOffSource;
    }

    public void UploadVedioPlay() {
        if(this.GetUploadOffPlace() == adsVedioOffPlace.Offer_None) {
            return;
        }
        // Clearing the cache here makes each click resolve the source again, from the mode in
        // effect at request time.
        m_iOffSource = adsVedioOffSource.Offer_Source_Init;
        InfocAdsVedio.Instance.vedioAdsUpLoad(this.GetUploadOffPlace(), getVedioOffSource(), adsVedioOffStatus.Offer_Source_Request);
    }

    public void UploadVedioSucc() {
        if(this.GetUploadOffPlace() == adsVedioOffPlace.Offer_None) {
            return;
        }
        InfocAdsVedio.Instance.vedioAdsUpLoad(this.GetUploadOffPlace(), getVedioOffSource(), adsVedioOffStatus.Offer_Source_BackSucc);
    }

    public void UploadVedioFail() {
        if(this.GetUploadOffPlace() == adsVedioOffPlace.Offer_None) {
            return;
        }
        InfocAdsVedio.Instance.vedioAdsUpLoad(this.GetUploadOffPlace(), getVedioOffSource(), adsVedioOffStatus.Offer_Source_BackFail);
    }

    protected void Awake()
    {
        // Without a Button component nothing is wired up, and Update skips all of its checks
        // because its button test fails.
        button = GetComponent<Button>();
        if (button != null)
        {
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(this.OnVideoButton);
        }
    }

    protected void OnEnable()
    {
		instanceCount += 1;

        // Refreshes the reward count from shared cloud prefs on every enable, showing 0 when the
        // key is missing.
        if (this.rewardLabel != null)
        {
            int currentReward = CloudPlayerPrefs.SharedInstance.GetInt(this.rewardID, 0);
            this.rewardLabel.text = currentReward.ToString();
        }
    }

    protected void OnDisable() {
		instanceCount -= 1;
    }

    private void OnVideoButton()
    {
        if (this.adFormat == IronSourceHelper.AdFormat.REWARDED_VIDEO)
        {
            // The click and request events go out before the video starts, ahead of any success or
            // failure event.
            AnalyticsManager.Instance.SendEvent("RewardedVideo:" + this.placementID + ":Start");
            this.uploadClickVedio();
            this.UploadVedioPlay();
            // The mode is read at click time, so the last Update check decides which player is
            // used.
            if (m_bShowPromotionAd) {
                var promo = SingletonMono<PromotionUtil>.Instance;
                
                // In the promotion path the result is a bool, and either way the countdown counter
                // returns to 0 afterwards.
                promo.showRewardedVideo(1, (result) =>
                        {
                            if (result)
                            {
                                AnalyticsManager.Instance.SendEvent("RewardedVideo:" + this.placementID + ":Complete");
                                Debug.Log("rewarded video success, give reward");

                                if(this.onSuccess != null)
                                {
                                    // The place and source are stored before onSuccess runs, so
                                    // whatever it triggers finds them in InfocAdsVedio, and
                                    // upLoadStatus can then send them as a success.
                                    InfocAdsVedio.Instance.setUpLoadStatus(this.GetUploadOffPlace(), getVedioOffSource());
                                    this.onSuccess.Invoke();
                                }
                                UploadVedioSucc();
                            }
                            else
                            {
                                AnalyticsManager.Instance.SendEvent("RewardedVideo:" + this.placementID + ":Failed");
                                Debug.LogError("rewarded video failed");
                                UploadVedioFail();
                            }
                            m_fCommercialCD = 0;
                        });
            } else {
                Debug.Log("devtrace : 展示商业广告");
                // In the ad-network path only AdResult.SUCCESS counts as success, and only this
                // path also reports the place to AppsFlyer.
                IronSourceHelper.Instance.ShowRewardedVideo(
                    result =>
                    {
                        if(result == IronSourceHelper.AdResult.SUCCESS)
                        {
                            AnalyticsManager.Instance.SendEvent("RewardedVideo:" + this.placementID + ":Complete");
                            Debug.Log("rewarded video success, give reward");

                            if(this.onSuccess != null)
                            {
                                InfocAdsVedio.Instance.setUpLoadStatus(this.GetUploadOffPlace(), getVedioOffSource());
                                this.onSuccess.Invoke();
                            }
                            UploadVedioSucc();

                            Dictionary<string, string> eventValues = new Dictionary<string, string>();
                            // AppsFlyer receives the place as its enum name, such as
                            // Offer_ShopDiamond.
                            eventValues.Add("place", GetUploadOffPlace().ToString());
                            AppsFlyer.trackRichEvent ("af_video_ads", eventValues);
                        }
                        else
                        {
                            AnalyticsManager.Instance.SendEvent("RewardedVideo:" + this.placementID + ":Failed");
                            Debug.LogError("rewarded video failed");
                            UploadVedioFail();
                        }
                    });
            }
        }
        else if (adFormat == IronSourceHelper.AdFormat.OFFER_WALL)
        {
            // Offer wall: a successful result refreshes the economy data, and no video events are
            // sent here.
            IronSourceHelper.Instance.ShowOfferwall(result =>
            {
                if(result == IronSourceHelper.AdOfferResult.SUCCESS)
                {
                    EconomyHelper.Refresh(null);
                }else
                {
                    Debug.LogError("something wen't wrong with offer wall");
                }
            });
        }
    }

    /// <summary>
    /// Runs once per check while the ad network has no video. With a wait of 10 after SetVedioFrom,
    /// successive checks show 10s, 9s and so on down to 1s while the counter climbs to 10, and the
    /// next check turns on promotion mode. A wait of 0 turns it on at the first check.
    /// </summary>
    private void waitCommercialAd() {
        if(m_nWaitTime < 0) {
            this.disableVideoBtn();
            return;
        }
        var promo = SingletonMono<PromotionUtil>.Instance;
        // With no promotion video available, the button is disabled instead of counting down.
        bool bCanShow = promo.canShowRewardedVideo(1, false);
        if(!bCanShow) {
            this.disableVideoBtn();
            return;
        }
        // Reaching the wait switches to promotion videos and re-enables the button with both
        // overlays hidden.
        if(m_fCommercialCD >= m_nWaitTime) {
            // show promotion ads
            m_bShowPromotionAd = true;
            button.interactable = true;
             if(m_cdContainer != null) {
                m_cdContainer.gameObject.SetActive(false);
            }
            if(m_disableMask != null) {
                m_disableMask.SetActive(false);
            }
        } else {
            // Ceiling keeps the label a whole number; for example, 10 - 3 gives "7s".
            double dLeft = Math.Ceiling(m_nWaitTime - m_fCommercialCD);
            string str = dLeft.ToString() + "s";
            if(m_disableMask != null) {
                m_disableMask.SetActive(false);
            }
            if(m_cdContainer != null) {
                m_cdContainer.gameObject.SetActive(true);
            }
            if(m_cdText != null) {
                m_cdText.text = str;
            }
            button.interactable = false;
            m_fCommercialCD = m_fCommercialCD + 1;
        }
    }

    /// <summary>
    /// An available network video always takes precedence here: the counter resets, the overlays
    /// hide and promotion mode ends.
    /// </summary>
    private void checkAdVideo() {
        bool bHasAd = IronSourceHelper.Instance.IsVideoAvailable();

        if (!bHasAd)
        {
            waitCommercialAd();
        }
        else
        {
            m_fCommercialCD = 0;
            if(m_disableMask != null) {
                m_disableMask.SetActive(false);
            }
            if(m_cdContainer != null) {
                m_cdContainer.gameObject.SetActive(false);
            }
            m_bShowPromotionAd = false;
            button.interactable = true;
        }
    }

    /// <summary>
    /// Disabled look: mask shown, countdown hidden, button not clickable.
    /// </summary>
    private void disableVideoBtn() {
        button.interactable = false;
        if(m_disableMask != null) {
            m_disableMask.SetActive(true);
        }
        if(m_cdContainer != null) {
            m_cdContainer.gameObject.SetActive(false);
        }
    }

    protected void Update()
    {
        // Throttles the checks to about once per second. Resetting to 0 drops the leftover
        // fraction, so the gaps are at least one second.
        m_fCheckAdInterval = m_fCheckAdInterval + Time.deltaTime;
        if(m_fCheckAdInterval < 1.0f) {
            return;
        }
        m_fCheckAdInterval = 0.0f;
        // Unity's object test also fails for a destroyed or missing button, which keeps the
        // helpers below from touching it.
        if (this.button)
        {
			if (this.adFormat == IronSourceHelper.AdFormat.REWARDED_VIDEO)
			{
                // Only these three placements gate on the free-diamond count; the similar check in
                // SetVedioFrom uses the freediamonds field instead.
                if(placementID == "FREE_DIAMONDS" || placementID == "FREE_DIAMONDS_GARAGE" || placementID == "FREE_DIAMONDS_RESULTS")
                {
                    if(EconomyHelper.GetFreeDiamonds().getValue() > 0)
                    {
                        checkAdVideo();
                    }
                    else
                    {
                        disableVideoBtn();
                    }
                }
                else
                {
                    checkAdVideo();
                }
                
			}
			else if (adFormat == IronSourceHelper.AdFormat.OFFER_WALL)
			{
                // Offer-wall buttons simply follow the offer wall's availability at each check.
                this.button.interactable = IronSourceHelper.Instance.IsOfferwallAvailable();	
			}
        }
    }
}
