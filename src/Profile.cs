using System;
using SimpleJson;
using UnityEngine;

public enum ProfilePictureSize
{
    SMALL,
    NORMAL,
    LARGE
}

/// <summary>
/// The logged-in player's data as the login reply gives it. root holds the top-level player fields
/// (id, username, rank, clanTag, exp, ...); profile is root's "profile" object (car, skin,
/// facebook, social, timePlayed, unlockedCarCount).
/// </summary>
public class Profile
{
    private static Profile localProfile;

    public JsonObject root = new JsonObject();

    public JsonObject profile
    {
        get
        {
            if (!(root.ContainsKey("profile") && root["profile"] is JsonObject))
            {
                root["profile"] = new JsonObject();
            }
            return (JsonObject)root["profile"];
        }
    }

    public static Profile GetProfile()
    {
        if (localProfile == null)
        {
            localProfile = new Profile();
        }
        return localProfile;
    }

    public void SetRoot(JsonObject json)
    {
        root = json ?? new JsonObject();
    }

    public string GetUsername()
    {
        return root.GetString("username", "Player");
    }

    public int GetId()
    {
        return root.GetInt("id", 0);
    }

    public string GetUserId()
    {
        return GetId().ToString();
    }

    /// <summary>
    /// Delivers the player's picture from Facebook or the social platform. A player with neither
    /// id gets null.
    /// </summary>
    public static void GetProfilePic(string facebookId, string socialId, Action<Sprite> callback, ProfilePictureSize size)
    {
        if (string.IsNullOrEmpty(facebookId) && string.IsNullOrEmpty(socialId))
        {
            if (callback != null)
            {
                callback(null);
            }
            return;
        }
        throw new NotImplementedException("B10");
    }
}
