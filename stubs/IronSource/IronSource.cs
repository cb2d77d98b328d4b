// Stand-in for the ironSource ads SDK (IronSource.Agent, IronSourceConfig, IronSourceAdUnits): no fill unless a test's own IronSourceStandIn.SetFill(true).
using UnityEngine;

public class IronSource
{
    public static readonly IronSource Agent = new IronSource();

    internal bool initialized;
    internal readonly System.Collections.Generic.HashSet<string> initializedUnits = new System.Collections.Generic.HashSet<string>();
    internal string userId;
    internal bool trackNetworkState;
    internal bool paused;

    public void reportAppStarted()
    {
        Debug.Log("[IronSource] app started");
    }

    /// <summary>No advertising ID on this device: empty.</summary>
    public string getAdvertiserId()
    {
        return string.Empty;
    }

    public void shouldTrackNetworkState(bool track)
    {
        trackNetworkState = track;
    }

    public void setUserId(string id)
    {
        userId = id;
    }

    public void validateIntegration()
    {
        Debug.Log("[IronSource] integration: stand-in, no ad networks");
    }

    /// <summary>Availability of the rewarded video and the offer wall is reported on a later frame, as the SDK does.</summary>
    public void init(string appKey, params string[] adUnits)
    {
        initialized = true;
        initializedUnits.UnionWith(adUnits);
        Debug.Log("[IronSource] init " + appKey + " (" + string.Join(",", adUnits) + ")");
        IronSourceEvents.PostAvailability();
    }

    public void onApplicationPause(bool isPaused)
    {
        paused = isPaused;
    }

    public bool isRewardedVideoAvailable()
    {
        return initializedUnits.Contains(IronSourceAdUnits.REWARDED_VIDEO) && IronSourceStandIn.Fill;
    }

    /// <summary>With a fill: opened, started, ended, rewarded, closed. Without: show failed.</summary>
    public void showRewardedVideo()
    {
        IronSourceEvents.PostRewardedVideoShow(isRewardedVideoAvailable());
    }

    /// <summary>Only when the offer wall ad unit was initialised.</summary>
    public bool isOfferwallAvailable()
    {
        return initializedUnits.Contains(IronSourceAdUnits.OFFERWALL) && IronSourceStandIn.Fill;
    }

    /// <summary>With a fill: opened, one credit, closed. Without: show failed.</summary>
    public void showOfferwall()
    {
        IronSourceEvents.PostOfferwallShow(isOfferwallAvailable());
    }
}

public class IronSourceConfig
{
    public static readonly IronSourceConfig Instance = new IronSourceConfig();

    internal bool clientSideCallbacks;

    public void setClientSideCallbacks(bool status)
    {
        clientSideCallbacks = status;
    }
}

public static class IronSourceAdUnits
{
    public const string REWARDED_VIDEO = "rewardedvideo";
    public const string OFFERWALL = "offerwall";
}

public class IronSourcePlacement
{
    readonly string rewardName;
    readonly int rewardAmount;

    public IronSourcePlacement(string rewardName, int rewardAmount)
    {
        this.rewardName = rewardName;
        this.rewardAmount = rewardAmount;
    }

    public string getRewardName() { return rewardName; }
    public int getRewardAmount() { return rewardAmount; }
}

public class IronSourceError
{
    readonly int code;
    readonly string description;

    public IronSourceError(int code, string description)
    {
        this.code = code;
        this.description = description;
    }

    public int getCode() { return code; }
    public string getDescription() { return description; }
}
