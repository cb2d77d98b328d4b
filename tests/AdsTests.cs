using System.Collections.Generic;
using System.Linq;
using GoogleMobileAds.Api;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class AdsTests : EngineTest
{
    public AdsTests()
    {
        GoogleMobileAdsStandIn.Reset();
        IronSourceStandIn.Reset();
        MyAdManager.Instance = null;
        IronSourceHelper.Instance = null;
        // A new player: no saved economy (no stars, no bonus chest) and no cup race running.
        Singleton<NetCacheDataManager>.Instance.readJson("AdsTests");
        // The static property is set through reflection, with a null target, so that no cup race
        // is running.
        typeof(GameManager).GetProperty("currentCupTrack").SetValue(null, null);
    }

    /// <summary>What a menu scene holds for the ad rules: the custom race state and a career cup of one track.</summary>
    private static void MenuScene()
    {
        new GameObject("CustomRace").AddComponent<CustomRaceHelper>();
        CareerCupOfOneTrack();
    }

    private static MyAdManager AdManager(bool enabled)
    {
        // Interstitials need count 3 and minimumTime 90 seconds, banners are off, and offers are
        // limited by maxShowCount 1, requiredLevel 0 and minimumTime 5 seconds.
        CloudPlayerPrefs.SharedInstance.SetString("AdSettings", "{\"interstitials\":{\"enabled\":" + (enabled ? "true" : "false") +
            ",\"count\":3,\"minimumTime\":90},\"banners\":{\"enabled\":false},\"offers\":{\"enabled\":true,\"maxShowCount\":1,\"requiredLevel\":0,\"minimumTime\":5}}");
        return new GameObject("Ads").AddComponent<MyAdManager>();
    }

    [Fact]
    public void InterstitialShowsAfterEnoughRacesAndTimeThenWaitsAgain()
    {
        GoogleMobileAdsStandIn.SetFill(true);
        MenuScene();
        MyAdManager ads = AdManager(true);
        int shown = 0;
        System.Action onShow = () => shown++;
        MyAdManager.OnShowInterstitial += onShow;
        try
        {
            Assert.False(ads.ShouldShowInterstitial());
            // SkipAd followed by 91 seconds, just past minimumTime 90, is enough for the first
            // interstitial here.
            ads.SkipAd();
            EngineLoop.RunFor(91f);
            Assert.True(ads.ShouldShowInterstitial());

            bool closed = false;
            ads.ShowInterstitial(() => closed = true);
            EngineLoop.Step();
            Assert.True(closed);
            Assert.Equal(1, shown);
            Assert.Equal(1, GoogleMobileAdsStandIn.Shown);
            // Right after a show, the wait starts again.
            Assert.False(ads.ShouldShowInterstitial());
        }
        finally
        {
            MyAdManager.OnShowInterstitial -= onShow;
        }
    }

    [Fact]
    public void InterstitialsStayOffWhenDisabledAndAdMenuShowsWhatIsLoaded()
    {
        MenuScene();
        MyAdManager ads = AdManager(false);
        ads.SkipAd();
        EngineLoop.RunFor(91f);
        // With interstitials disabled, even the same skip and 91 seconds never allow one.
        Assert.False(ads.ShouldShowInterstitial());

        // Nothing loaded (no fill): the test menu's show button requests the next ad instead.
        new GameObject("ADMenu").AddComponent<ADMenu>().OnShowInterstitial();
        Assert.Equal(0, GoogleMobileAdsStandIn.Shown);
        GoogleMobileAdsStandIn.SetFill(true);
        // With fill on, the menu's button asks for the next ad, which ShowInterstitial then shows.
        Object.FindObjectOfType<ADMenu>().OnShowInterstitial();
        ads.ShowInterstitial(null);
        Assert.Equal(1, GoogleMobileAdsStandIn.Shown);
    }

    [Fact]
    public void OfferPopupIsCountedAgainstItsMaximum()
    {
        new GameObject("Popups").AddComponent<PopupController>();
        MyAdManager ads = AdManager(true);
        new GameObject("Experience").AddComponent<ExperienceManager>().GetExperienceLevel();
        // Each 6-second run passes the 5-second offer minimumTime. Traced: shown, refused, allowed
        // after 6 seconds, shown again, then still refused, with offerCounter at 2.
        EngineLoop.RunFor(6f);
        Assert.True(ads.CanShowOffer("offer_pack"));
        ads.ShowOffer("offer_pack");
        Assert.False(ads.CanShowOffer("offer_pack"));
        EngineLoop.RunFor(6f);
        Assert.True(ads.CanShowOffer("offer_pack"));
        ads.ShowOffer("offer_pack");
        EngineLoop.RunFor(6f);
        Assert.False(ads.CanShowOffer("offer_pack"));
        Assert.Equal(2, CloudPlayerPrefs.Instance.GetInt("offerCounter", 0));
    }

    private static IronSourceHelper IronSourceScene()
    {
        IronSourceHelper helper = new GameObject("IronSource").AddComponent<IronSourceHelper>();
        EngineLoop.Run(3);
        return helper;
    }

    [Fact]
    public void RewardedVideoAndOfferWallReportTheirResult()
    {
        IronSourceStandIn.SetFill(true);
        IronSourceHelper helper = IronSourceScene();
        Assert.True(helper.IsVideoAvailable());
        Assert.True(helper.IsOfferwallAvailable());

        var video = IronSourceHelper.AdResult.NONE;
        helper.ShowRewardedVideo(r => video = r);
        var offer = IronSourceHelper.AdOfferResult.NONE;
        helper.ShowOfferwall(r => offer = r);
        EngineLoop.Run(10);
        Assert.Equal(IronSourceHelper.AdResult.SUCCESS, video);
        Assert.Equal(IronSourceHelper.AdOfferResult.SUCCESS, offer);
    }

    [Fact]
    public void WithoutFillTheVideoFailsAndTheOfferWallRefusesAtOnce()
    {
        IronSourceHelper helper = IronSourceScene();
        var video = IronSourceHelper.AdResult.NONE;
        helper.ShowRewardedVideo(r => video = r);
        var offer = IronSourceHelper.AdOfferResult.NONE;
        helper.ShowOfferwall(r => offer = r);
        // Without fill the offerwall reports FAILED at once, before any frame runs, while the
        // video's failure only arrives after frames run.
        Assert.Equal(IronSourceHelper.AdOfferResult.FAILED, offer);
        EngineLoop.Run(10);
        Assert.Equal(IronSourceHelper.AdResult.FAILED, video);
    }

    [Fact]
    public void VideoButtonClickGivesTheRewardAfterTheVideo()
    {
        IronSourceStandIn.SetFill(true);
        IronSourceScene();
        new GameObject("Ads").AddComponent<MyAdManager>();
        GameObject go = new GameObject("VideoButton", typeof(Button));
        // The button is built inactive so onSuccess is set before VideoButton first runs on
        // activation.
        go.SetActive(false);
        VideoButton videoButton = go.AddComponent<VideoButton>();
        int rewards = 0;
        videoButton.onSuccess = new Button.ButtonClickedEvent();
        videoButton.onSuccess.AddListener(() => rewards++);
        go.SetActive(true);
        videoButton.SetVedioFrom(vedioFromWhere.VEDIO_FROM_SHOP);

        go.GetComponent<Button>().onClick.Invoke();
        EngineLoop.Run(10);
        // One click leads to one onSuccess call after the video finishes.
        Assert.Equal(1, rewards);
    }

    [Fact]
    public void RemoteAdConfigAndDeviceMemoryComeFromTheStandIns()
    {
        Assert.Equal(10, MFHelper.getWaitCommercialAdTime());
        Assert.Equal(4, MFHelper.getShowBonusInCareerIndex());
        Assert.True(MFHelper.isShowBonusByVideoReady());
        Assert.False(NativeHelper.Instance.IsLowDevice);
    }
}
