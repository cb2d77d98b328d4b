// Stand-in for the Crasheye crash-report SDK (Crasheye.CleanExtraData / AddExtraData): keeps the extra data for tests and logs it.
using System.Collections.Generic;
using UnityEngine;

public static class Crasheye
{
    /// <summary>Stand-in-only: the extra data a crash report would carry.</summary>
    public static readonly Dictionary<string, string> ExtraData = new Dictionary<string, string>();

    public static void CleanExtraData()
    {
        ExtraData.Clear();
        Debug.Log("[Crasheye] clean extra data");
    }

    public static void AddExtraData(string key, string value)
    {
        ExtraData[key] = value;
        Debug.Log("[Crasheye] extra data " + key + "=" + value);
    }
}
