using UnityEngine;

/// <summary>Per-car statistics kept on the device: seconds raced and races won.</summary>
public static class StatsHelper
{
    public static float GetCarTime(string car)
    {
        return PlayerPrefs.GetFloat("stats_time_" + car, 0f);
    }

    public static int GetCarWins(string car)
    {
        return PlayerPrefs.GetInt("stats_wins_" + car, 0);
    }
}
