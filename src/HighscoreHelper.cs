using System;
using SimpleJson;
using UnityEngine;

/// <summary>
/// Posts race times to the backend and keeps the best time of each track on the device
/// (PlayerPrefs "BestTime_&lt;scene&gt;", 0 when none).
/// </summary>
public static class HighscoreHelper
{
    public class PostScoreCacheItem
    {
        public string Scene;

        public float Time;

        public JsonObject Metadata;

        public string Car;

        public PostScoreCacheItem(string scene, float time, JsonObject metadata, string car)
        {
            Scene = scene;
            Time = time;
            Metadata = metadata;
            Car = car;
        }
    }

    public static event Action<PostScoreCacheItem> OnPostScoreSuccess;

    public static float GetBestTime(string scene)
    {
        return PlayerPrefs.GetFloat("BestTime_" + scene, 0f);
    }

    /// <summary>
    /// Posts to the race log (/data/raceLog). keepBestTime also records the time as the track's
    /// best when it beats it.
    /// </summary>
    public static void PostRaceScore(PostScoreCacheItem item, bool keepBestTime, Action<Backend.JsonResponse> callback)
    {
        Backend.Instance.PostRaceScore(item.Scene, item.Time, item.Metadata, item.Car, (Backend.JsonResponse json) => OnPosted(item, keepBestTime, json, callback));
    }

    /// <summary>
    /// Posts to the track's leaderboard (/highscores/post/&lt;scene&gt;).
    /// </summary>
    public static void PostScore(PostScoreCacheItem item, bool keepBestTime, Action<Backend.JsonResponse> callback)
    {
        Backend.Instance.PostHighScore(item.Scene, item.Time, item.Metadata, item.Car, (Backend.JsonResponse json) => OnPosted(item, keepBestTime, json, callback));
    }

    private static void OnPosted(PostScoreCacheItem item, bool keepBestTime, Backend.JsonResponse json, Action<Backend.JsonResponse> callback)
    {
        if (json.success)
        {
            float best = GetBestTime(item.Scene);
            if (keepBestTime && (best <= 0f || item.Time < best))
            {
                PlayerPrefs.SetFloat("BestTime_" + item.Scene, item.Time);
            }
            if (OnPostScoreSuccess != null)
            {
                OnPostScoreSuccess(item);
            }
        }
        if (callback != null)
        {
            callback(json);
        }
    }
}
