// Stand-in for the CMPlay promotion (in-house video ad) SDK wrapper (PromotionUtil): no promotion video unless a test's own PromotionStandIn.SetFill(true).
using System;
using UnityEngine;

public class PromotionUtil : MonoBehaviour
{
    public bool canShowRewardedVideo(int scene, bool autoLoad)
    {
        return PromotionStandIn.Fill;
    }

    /// <summary>Plays the promotion video and reports whether it was watched to the end: false at once without a fill.</summary>
    public void showRewardedVideo(int scene, Action<bool> callback)
    {
        bool shown = PromotionStandIn.Fill;
        Debug.Log("[Promotion] rewarded video " + (shown ? "shown" : "not available"));
        if (callback != null)
            callback(shown);
    }
}

public static class PromotionStandIn
{
    /// <summary>Whether a promotion video is ready. False until a test's own SetFill(true).</summary>
    public static bool Fill { get; private set; }

    /// <summary>Test-only: makes promotion videos available (or not).</summary>
    public static void SetFill(bool fill)
    {
        Fill = fill;
    }
}
