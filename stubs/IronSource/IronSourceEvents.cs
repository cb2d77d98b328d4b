// Stand-in for the ironSource ads SDK (IronSourceEvents): the SDK's callbacks, delivered in Update on a frame after the call, as the SDK's own events object does.
using System;
using System.Collections.Generic;
using UnityEngine;

public class IronSourceEvents : MonoBehaviour
{
    public static event Action onRewardedVideoAdOpenedEvent;
    public static event Action onRewardedVideoAdClosedEvent;
    public static event Action onRewardedVideoAdStartedEvent;
    public static event Action onRewardedVideoAdEndedEvent;
    public static event Action<bool> onRewardedVideoAvailabilityChangedEvent;
    public static event Action<IronSourcePlacement> onRewardedVideoAdRewardedEvent;
    public static event Action<IronSourceError> onRewardedVideoAdShowFailedEvent;

    public static event Action onOfferwallOpenedEvent;
    public static event Action onOfferwallClosedEvent;
    public static event Action<IronSourceError> onOfferwallShowFailedEvent;
    public static event Action<Dictionary<string, object>> onOfferwallAdCreditedEvent;
    public static event Action<IronSourceError> onGetOfferwallCreditsFailedEvent;
    public static event Action<bool> onOfferwallAvailableEvent;

    static IronSourceEvents runner;
    static readonly Queue<Action> pending = new Queue<Action>();

    static void Post(Action raise)
    {
        pending.Enqueue(raise);
        if (runner == null)
        {
            GameObject go = new GameObject("IronSourceEvents");
            DontDestroyOnLoad(go);
            runner = go.AddComponent<IronSourceEvents>();
        }
    }

    void Update()
    {
        // Only what was queued before this frame; events queued by a handler go out next frame.
        for (int n = pending.Count; n > 0 && pending.Count > 0; n--)
            pending.Dequeue()();
    }

    internal static void Clear()
    {
        pending.Clear();
    }

    internal static void PostAvailability()
    {
        bool video = IronSource.Agent.isRewardedVideoAvailable();
        bool offerwall = IronSource.Agent.isOfferwallAvailable();
        Post(() => onRewardedVideoAvailabilityChangedEvent?.Invoke(video));
        Post(() => onOfferwallAvailableEvent?.Invoke(offerwall));
    }

    internal static void PostRewardedVideoShow(bool filled)
    {
        if (!filled)
        {
            Post(() => onRewardedVideoAdShowFailedEvent?.Invoke(IronSourceStandIn.NoFillError()));
            return;
        }
        // All five events are queued at once and arrive in order on one later frame, whereas the
        // real SDK spreads them over the ad's playback and closing.
        Post(() => onRewardedVideoAdOpenedEvent?.Invoke());
        Post(() => onRewardedVideoAdStartedEvent?.Invoke());
        Post(() => onRewardedVideoAdEndedEvent?.Invoke());
        // The reward is always a placement named Reward worth 1 here, whereas the real SDK reports
        // the reward configured for the placement.
        Post(() => onRewardedVideoAdRewardedEvent?.Invoke(new IronSourcePlacement("Reward", 1)));
        Post(() => onRewardedVideoAdClosedEvent?.Invoke());
    }

    internal static void PostOfferwallShow(bool filled)
    {
        if (!filled)
        {
            Post(() => onOfferwallShowFailedEvent?.Invoke(IronSourceStandIn.NoFillError()));
            return;
        }
        IronSourceStandIn.TotalCredits += 1;
        var credit = new Dictionary<string, object> { { "credits", 1 }, { "totalCredits", IronSourceStandIn.TotalCredits } };
        Post(() => onOfferwallOpenedEvent?.Invoke());
        Post(() => onOfferwallAdCreditedEvent?.Invoke(credit));
        Post(() => onOfferwallClosedEvent?.Invoke());
    }
}
