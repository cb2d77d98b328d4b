/*
 * Wraps the IronSource SDK for rewarded video and the offer wall. Start reports the app start,
 * sets up the SDK with the player's device ID and subscribes the handlers for both ad units. The
 * SDK handlers only log, update an availability flag or record a result in a field. Update later
 * passes that result to the stored one-shot callback, raises the matching close event and resets
 * the field to NONE. The show methods store the caller's callback and raise OnShowVideo or
 * OnShowOffer before asking the SDK to show the ad.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class IronSourceHelper : MonoBehaviour
{
    /// <summary>
    /// InitSDK passes this key to IronSource.Agent.init. As a public field it is serialized by
    /// Unity, so a value set in the Inspector replaces this initializer.
    /// </summary>
    public string appKey = "YOUR_IRONSOURCE_APP_KEY";

    /// <summary>
    /// OnShowVideo fires just before showRewardedVideo. OnCloseVideo fires from Update once a
    /// result is recorded, whether or not a callback was stored. It does not fire on the immediate
    /// FAILED path in ShowRewardedVideo.
    /// </summary>
    public static event Action OnShowVideo;
    public static event Action OnCloseVideo;

    public static event Action OnShowOffer;
    public static event Action OnCloseOffer;

    public enum AdFormat
    {
        REWARDED_VIDEO,
        OFFER_WALL
    }

    public enum AdResult
    {
        NONE,
        SUCCESS,
        CANCELED,
        FAILED
    }

    public enum AdOfferResult
    {
        NONE,
        SUCCESS,
        CANCELED,
        FAILED
    }

    /// <summary>
    /// Awake sets this to the first instance only. Later instances leave it unchanged.
    /// </summary>
    public static IronSourceHelper Instance = null;

    private bool videoAvailable = false;

    /// <summary>
    /// NONE means no result is pending. The rewarded and show-failed handlers set it, and Update
    /// consumes it and resets it.
    /// </summary>
    private AdResult videoCallBackResult = AdResult.NONE;
    /// <summary>
    /// This is a one-shot callback: Update nulls it right after invoking it, so a later result
    /// cannot reach it again.
    /// </summary>
    private Action<AdResult> videoCallBack;

    private bool offerwallAvailable = false;

    private AdOfferResult offerwallCallbackResult = AdOfferResult.NONE;
    private Action<AdOfferResult> offerwallCallback;

    void Awake()
    {
        if (Instance == null)
            Instance = this;
    }

    private void Start ()
    {
        IronSource.Agent.reportAppStarted();
        Debug.Log("ad id: " + IronSource.Agent.getAdvertiserId());

        InitSDK();
        InitRewardedVideo();
        InitOfferWall();
    }

    public void InitSDK()
    {
        // These settings and the user ID are applied before init, which starts both ad units named
        // in the array.
        IronSourceConfig.Instance.setClientSideCallbacks(true);
        IronSource.Agent.shouldTrackNetworkState(true);
        IronSource.Agent.setUserId(MyPlayer.Me.DeviceID);
        IronSource.Agent.validateIntegration();
        IronSource.Agent.init(appKey, new string[] { IronSourceAdUnits.REWARDED_VIDEO, IronSourceAdUnits.OFFERWALL });
    }

    private void Update()
    {
        // Example: the rewarded handler sets SUCCESS. On the next frame the stored callback gets
        // SUCCESS and is cleared, OnCloseVideo fires, and the field returns to NONE. If no
        // callback is stored, only OnCloseVideo fires.
        if (videoCallBackResult != AdResult.NONE)
        {
            if (videoCallBack != null)
            {
                videoCallBack(videoCallBackResult);
                videoCallBack = null;
            }

            if (OnCloseVideo != null)
                OnCloseVideo();
            
            videoCallBackResult = AdResult.NONE;
        }

        // This mirrors the video branch. Closing the offer wall records SUCCESS and a show failure
        // records FAILED.
        if (offerwallCallbackResult != AdOfferResult.NONE)
        {
            if (offerwallCallback != null)
            {
                offerwallCallback(offerwallCallbackResult);
                offerwallCallback = null;
            }

            if (OnCloseOffer != null)
                OnCloseOffer();

            offerwallCallbackResult = AdOfferResult.NONE;
        }
    }

    void OnApplicationPause(bool isPaused)
    {           
        // Forwards Unity's pause and resume state to the SDK.
        IronSource.Agent.onApplicationPause(isPaused);
    }

    #region Video
    /// <summary>
    /// Returns the flag kept by the availability event. ShowRewardedVideo does not read it and
    /// queries the SDK directly.
    /// </summary>
    public bool IsVideoAvailable()
    {
        return videoAvailable;
    }

    /// <summary>
    /// Start calls this once. Each += adds a subscription, so a second call would run every handler
    /// twice per event.
    /// </summary>
    private void InitRewardedVideo()
    {
        //Add Rewarded Video Events
        IronSourceEvents.onRewardedVideoAdOpenedEvent += RewardedVideoAdOpenedEvent;
        IronSourceEvents.onRewardedVideoAdClosedEvent += RewardedVideoAdClosedEvent;
        IronSourceEvents.onRewardedVideoAvailabilityChangedEvent += RewardedVideoAvailabilityChangedEvent;
        IronSourceEvents.onRewardedVideoAdStartedEvent += RewardedVideoAdStartedEvent;
        IronSourceEvents.onRewardedVideoAdEndedEvent += RewardedVideoAdEndedEvent;
        IronSourceEvents.onRewardedVideoAdRewardedEvent += RewardedVideoAdRewardedEvent;
        IronSourceEvents.onRewardedVideoAdShowFailedEvent += RewardedVideoAdShowFailedEvent;
    }

    public void ShowRewardedVideo(Action<AdResult> callBack)
    {
        // When no video is ready the callback gets FAILED at once, inside this call, and is not
        // kept for a later result.
        videoCallBack = callBack;
        Debug.Log("ShowRewardedVideoButtonClicked");
        // Availability is asked of the SDK at show time rather than read from videoAvailable.
        if (IronSource.Agent.isRewardedVideoAvailable())
        {
            if (OnShowVideo != null)
                OnShowVideo();
            
            IronSource.Agent.showRewardedVideo();
        }
        else
        {
            videoCallBack = null;
            if (callBack != null)
                callBack(AdResult.FAILED);

            Debug.Log("IronSource.Agent.isRewardedVideoAvailable - False");
        }
    }

    //Rewarded Video AVAILABLE Callback.
    void RewardedVideoAvailabilityChangedEvent(bool canShowAd)
    {
        videoAvailable = canShowAd;
        string stringCanShowAd = canShowAd.ToString();
        Debug.Log("RewardedVideoAvailabilityChangedEvent, value = " + stringCanShowAd);
    }

    //Rewarded Video AD OPEN Callback.
    void RewardedVideoAdOpenedEvent()
    {
        Debug.Log("RewardedVideoAdOpenedEvent");
    }

    //Rewarded Video AD CLOSED Callback.
    void RewardedVideoAdClosedEvent()
    {
        // This handler only logs. A video closed without a rewarded or show-failed event leaves
        // the result at NONE, so the stored callback stays until a later ShowRewardedVideo
        // replaces it.
        Debug.Log("RewardedVideoAdClosedEvent");
    }

    //Rewarded Video AD REWARDED Callback.
    void RewardedVideoAdRewardedEvent(IronSourcePlacement ssp)
    {
        // Update delivers this result on a later frame, not inside the SDK callback.
        videoCallBackResult = AdResult.SUCCESS;
        Debug.Log("RewardedVideoAdRewardedEvent, amount = " + ssp.getRewardAmount() + " name = " + ssp.getRewardName());
    }

    //Rewarded Video AD START Callback.
    void RewardedVideoAdStartedEvent()
    {
        Debug.Log("RewardedVideoAdStartedEvent");
    }

    //Rewarded Video AD END Callback.
    void RewardedVideoAdEndedEvent()
    {
        Debug.Log("RewardedVideoAdEndedEvent");
    }

    //Rewarded Video AD SHOW FAIL Callback.
    void RewardedVideoAdShowFailedEvent(IronSourceError error)
    {
        videoCallBackResult = AdResult.FAILED;
        Debug.Log("RewardedVideoAdShowFailedEvent, code :  " + error.getCode() + ", description : " + error.getDescription());
    }
    #endregion

    #region OfferWall
    private void InitOfferWall()
    {
        IronSourceEvents.onOfferwallClosedEvent += OfferwallClosedEvent;
        IronSourceEvents.onOfferwallOpenedEvent += OfferwallOpenedEvent;
        IronSourceEvents.onOfferwallShowFailedEvent += OfferwallShowFailedEvent;
        IronSourceEvents.onOfferwallAdCreditedEvent += OfferwallAdCreditedEvent;
        IronSourceEvents.onGetOfferwallCreditsFailedEvent += GetOfferwallCreditsFailedEvent;
        IronSourceEvents.onOfferwallAvailableEvent += OfferwallAvailableEvent;
    }

    public bool IsOfferwallAvailable()
    {
        return offerwallAvailable;
    }

    /// <summary>
    /// Unlike the video path, the callback is stored only when the wall is available. On the
    /// unavailable path it is invoked at once with FAILED, and any callback stored earlier is left
    /// in place.
    /// </summary>
    public void ShowOfferwall(Action<AdOfferResult> callBack)
    {
        if (IronSource.Agent.isOfferwallAvailable())
        {
            offerwallCallback = callBack;

            if (OnShowOffer != null)
                OnShowOffer();
            
            IronSource.Agent.showOfferwall();
        }
        else
        {
            if (callBack != null)
                callBack(AdOfferResult.FAILED);

            Debug.Log("IronSource.Agent.isOfferwallAvailable - False");
        }
    }


    //Invoked when the Offerwall successfully loads for the user.
    void OfferwallOpenedEvent()
    {
        Debug.Log("I got OfferwallOpenedEvent");
    }

    //Invoked when the user closes the Offerwall.
    void OfferwallClosedEvent()
    {
        Debug.Log("I got OfferwallClosedEvent");
        // Closing is what yields SUCCESS here, whether or not any offer was credited.
        offerwallCallbackResult = AdOfferResult.SUCCESS;
    }

    //Invoked when the method 'showOfferWall' is called and the OfferWall fails to load.
    void OfferwallShowFailedEvent(IronSourceError error)
    {
        // The stored offer wall callback gets FAILED on the next Update, and OnCloseOffer follows.
        offerwallCallbackResult = AdOfferResult.FAILED;
        Debug.Log("I got OfferwallShowFailedEvent, code :  " + error.getCode() + ", description : " + error.getDescription());
    }

    //Invoked each time the user completes an Offer.
    void OfferwallAdCreditedEvent(Dictionary<string, object> dict)
    {
        // The Dictionary indexer throws KeyNotFoundException if either key is absent.
        Debug.Log("I got OfferwallAdCreditedEvent, current credits = " + dict["credits"] + " totalCredits = " + dict["totalCredits"]);

        // One analytics event is sent per credited offer. Crediting does not touch
        // offerwallCallbackResult.
        AnalyticsManager.Instance.SendEvent("Offerwall:IronSource:Complete");
    }

    //Invoked when the method ‘getOfferWallCredits’ fails to retrieve the user's credit balance info.
    void GetOfferwallCreditsFailedEvent(IronSourceError error)
    {
        Debug.Log("I got GetOfferwallCreditsFailedEvent, code :  " + error.getCode() + ", description : " + error.getDescription());
    }

    //Invoked when there is a change in the OfferWall availability status.
    void OfferwallAvailableEvent(bool canShowOfferwall)
    {
        offerwallAvailable = canShowOfferwall;
        string stringCanShowOfferwall = canShowOfferwall.ToString();
        Debug.Log("I got OfferwallAvailableEvent, value = " + stringCanShowOfferwall);
    }
    #endregion
}
