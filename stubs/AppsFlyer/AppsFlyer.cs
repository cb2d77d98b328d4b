// Stand-in for the AppsFlyer attribution SDK (AppsFlyer.trackRichEvent): records each event for tests and logs it.
using System.Collections.Generic;
using UnityEngine;

public static class AppsFlyer
{
    /// <summary>Stand-in-only: every event tracked so far, name and values, in order.</summary>
    public static readonly List<KeyValuePair<string, Dictionary<string, string>>> TrackedEvents = new List<KeyValuePair<string, Dictionary<string, string>>>();

    public static void trackRichEvent(string eventName, Dictionary<string, string> eventValues)
    {
        TrackedEvents.Add(new KeyValuePair<string, Dictionary<string, string>>(eventName, new Dictionary<string, string>(eventValues)));
        List<string> pairs = new List<string>();
        foreach (KeyValuePair<string, string> kv in eventValues)
            pairs.Add(kv.Key + "=" + kv.Value);
        Debug.Log("[AppsFlyer] " + eventName + " " + string.Join(",", pairs));
    }
}
