// Stand-in for the Google Mobile Ads SDK 3.x (GoogleMobileAds.Api): no fill unless a test's own GoogleMobileAdsStandIn.SetFill(true).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GoogleMobileAds.Api
{
    public static class MobileAds
    {
        public static void Initialize(string appId)
        {
            GoogleMobileAdsStandIn.InitializedAppId = appId;
            Debug.Log("[GoogleMobileAds] initialize " + appId);
        }
    }

    public class AdRequest
    {
        public Dictionary<string, string> Extras { get; private set; }

        AdRequest(Dictionary<string, string> extras)
        {
            Extras = extras;
        }

        public class Builder
        {
            readonly Dictionary<string, string> extras = new Dictionary<string, string>();

            public Builder AddExtra(string key, string value)
            {
                extras[key] = value;
                return this;
            }

            public AdRequest Build()
            {
                return new AdRequest(new Dictionary<string, string>(extras));
            }
        }
    }

    public class AdFailedToLoadEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    /// <summary>Loads answer at once: OnAdLoaded with a fill, OnAdFailedToLoad("no fill") without.</summary>
    public class InterstitialAd
    {
        readonly string adUnitId;
        bool loaded;

        public event EventHandler<EventArgs> OnAdLoaded;
        public event EventHandler<AdFailedToLoadEventArgs> OnAdFailedToLoad;
        public event EventHandler<EventArgs> OnAdClosed;

        public InterstitialAd(string adUnitId)
        {
            this.adUnitId = adUnitId;
        }

        public bool IsLoaded()
        {
            return loaded;
        }

        public void LoadAd(AdRequest request)
        {
            GoogleMobileAdsStandIn.LastRequest = request;
            loaded = GoogleMobileAdsStandIn.Fill;
            Debug.Log("[GoogleMobileAds] load " + adUnitId + (loaded ? ": loaded" : ": no fill"));
            if (loaded)
            {
                if (OnAdLoaded != null) OnAdLoaded(this, EventArgs.Empty);
            }
            else if (OnAdFailedToLoad != null)
            {
                OnAdFailedToLoad(this, new AdFailedToLoadEventArgs { Message = "no fill" });
            }
        }

        /// <summary>The adapter that filled the loaded ad; null when none is loaded.</summary>
        public string MediationAdapterClassName()
        {
            return loaded ? "GoogleMobileAdsStandIn" : null;
        }

        /// <summary>Shows the loaded ad; the player closes it at once.</summary>
        public void Show()
        {
            if (!loaded) return;
            loaded = false;
            GoogleMobileAdsStandIn.Shown++;
            Debug.Log("[GoogleMobileAds] show " + adUnitId);
            if (OnAdClosed != null) OnAdClosed(this, EventArgs.Empty);
        }

        public void Destroy()
        {
            loaded = false;
        }
    }

    /// <summary>The rewarded video singleton; the game only holds a field of this type.</summary>
    public class RewardBasedVideoAd
    {
    }

    /// <summary>Stand-in-only state and switch for tests.</summary>
    public static class GoogleMobileAdsStandIn
    {
        public static bool Fill { get; private set; }
        public static string InitializedAppId { get; internal set; }
        public static AdRequest LastRequest { get; internal set; }
        public static int Shown { get; internal set; }

        /// <summary>Test-only: later loads fill (or not).</summary>
        public static void SetFill(bool fill)
        {
            Fill = fill;
        }

        public static void Reset()
        {
            Fill = false;
            InitializedAppId = null;
            LastRequest = null;
            Shown = 0;
        }
    }
}

namespace GoogleMobileAds.Api.Mediation.Vungle
{
    /// <summary>Vungle mediation extras for interstitial requests; the game only creates one.</summary>
    public class VungleInterstitialMediationExtras
    {
    }
}
