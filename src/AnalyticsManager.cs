using UnityEngine;

/// <summary>
/// Named design events ("Shop:Item:x:Click", "RewardedVideo:p:Start", ...). They are logged.
/// </summary>
public class AnalyticsManager : Singleton<AnalyticsManager>
{
    public void SendEvent(string eventName)
    {
        Debug.Log("Analytics event: " + eventName);
    }
}
