/*
 * Keeps a dictionary of player id to expiry time. ReadCache fills it, and Save writes it back
 * whole after each add or remove, as a JSON object keyed by the id text. ReadCache must run first;
 * otherwise the checks see an empty cache and the next Save overwrites the stored entries.
 */
using System.Collections.Generic;
using SimpleJson;
using UnityEngine;

/// <summary>
/// Players whose room invites were declined, each until an expiry time (Unix seconds), kept in
/// PlayerPrefs.
/// </summary>
public class SocialRefuseInviteCache
{
    private const string CacheKey = "Social_RefuseInvite";

    private readonly Dictionary<int, int> expiry = new Dictionary<int, int>();

    public void ReadCache()
    {
        expiry.Clear();
        JsonObject json = PlayerPrefs.GetString(CacheKey, "{}").ToJson();
        int now = Utils.TimestampInt();
        foreach (var kv in json)
        {
            int id;
            int until = json.GetInt(kv.Key, 0);
            // Keys that are not numbers and entries that have already expired are skipped, so they
            // drop out at the next Save.
            if (int.TryParse(kv.Key, out id) && until > now)
            {
                expiry[id] = until;
            }
        }
    }

    public bool IsPlayerInRefuseTime(int playerId)
    {
        int until;
        // The expiry is compared with the current time again, because an entry can expire after it
        // was loaded.
        return expiry.TryGetValue(playerId, out until) && until > Utils.TimestampInt();
    }

    public void AddPlayerInRefuseInvite(int playerId, float refuseMinutes)
    {
        // For example 1.5 minutes gives 90 seconds; any fraction of a second is truncated. Adding
        // the same player again replaces the old expiry.
        expiry[playerId] = Utils.TimestampInt() + (int)(refuseMinutes * 60);
        Save();
    }

    public void RemovePlayerFromRefuseInvite(int playerId)
    {
        if (expiry.Remove(playerId))
        {
            Save();
        }
    }

    private void Save()
    {
        JsonObject json = new JsonObject();
        foreach (var kv in expiry)
        {
            json[kv.Key.ToString()] = kv.Value;
        }
        PlayerPrefs.SetString(CacheKey, json.ToString());
        PlayerPrefs.Save();
    }
}
