using System.Collections.Generic;
using SimpleJson;
using U2Social;
using UnityEngine;

/// <summary>
/// The players met in recent online races, newest first, kept in PlayerPrefs for a week.
/// </summary>
public class SocialLatelyPlayedCache
{
    private const string CacheKey = "Social_LatelyPlayed";
    private const int MaxRecords = 20;
    private const int KeepSeconds = 7 * 24 * 3600;

    /// <summary>Player id and the time (Unix seconds) of the race.</summary>
    private readonly List<KeyValuePair<int, int>> records = new List<KeyValuePair<int, int>>();

    /// <summary>The players of the records, as the last GetLatelyPlayedPlayerDatas returned them.</summary>
    public List<BasePlayer> Players = new List<BasePlayer>();

    public void ReadCache()
    {
        records.Clear();
        JsonArray arr = PlayerPrefs.GetString(CacheKey, "[]").ToJsonArray();
        int now = Utils.TimestampInt();
        foreach (object o in arr)
        {
            JsonObject rec = o as JsonObject;
            if (rec != null && now - rec.GetInt("time", 0) < KeepSeconds)
            {
                records.Add(new KeyValuePair<int, int>(rec.GetInt("id", 0), rec.GetInt("time", 0)));
            }
        }
    }

    /// <summary>Fetches the recorded players from /friend/userInfo into Players.</summary>
    public void GetLatelyPlayedPlayerDatas()
    {
        if (records.Count == 0)
        {
            Players = new List<BasePlayer>();
            return;
        }
        int[] ids = records.ConvertAll(r => r.Key).ToArray();
        Backend.Instance.Social_GetPlayersInfo(ids, delegate(Backend.JsonResponse res)
        {
            if (!res.success)
            {
                return;
            }
            List<BasePlayer> players = new List<BasePlayer>();
            foreach (object o in res.json.GetArray("data"))
            {
                JsonObject json = o as JsonObject;
                if (json != null)
                {
                    BasePlayer player = new BasePlayer();
                    player.Parse(json, SearchType.Recommended);
                    players.Add(player);
                }
            }
            Players = players;
        });
    }

    /// <summary>Puts these players first, each once, and keeps the newest MaxRecords.</summary>
    public void SetLatelyPlayedRecord(List<int> playedIds)
    {
        int now = Utils.TimestampInt();
        records.RemoveAll(r => playedIds.Contains(r.Key));
        for (int i = playedIds.Count - 1; i >= 0; i--)
        {
            records.Insert(0, new KeyValuePair<int, int>(playedIds[i], now));
        }
        if (records.Count > MaxRecords)
        {
            records.RemoveRange(MaxRecords, records.Count - MaxRecords);
        }
        JsonArray arr = new JsonArray();
        foreach (var r in records)
        {
            arr.Add(new JsonObject { { "id", r.Key }, { "time", r.Value } });
        }
        PlayerPrefs.SetString(CacheKey, arr.ToString());
        PlayerPrefs.Save();
    }
}
