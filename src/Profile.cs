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
    /// Delivers the player's picture from Facebook (the public Graph picture of that size) or the
    /// social platform. A player with neither id, or whose picture cannot be had, gets null.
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
        if (!string.IsNullOrEmpty(facebookId))
        {
            string url = "https://graph.facebook.com/" + facebookId + "/picture?type=" + size.ToString().ToLower();
            HttpHelper.Instance.Request(url, null, null, delegate(WebRequest req)
            {
                Texture2D texture = new Texture2D(2, 2);
                bool loaded = req.Success && texture.LoadImage(req.ResponseBytes);
                callback(loaded ? ToSprite(texture) : null);
            });
            return;
        }
        Social.LoadUsers(new string[] { socialId }, delegate(UnityEngine.SocialPlatforms.IUserProfile[] users)
        {
            callback(users.Length > 0 && users[0].image != null ? ToSprite(users[0].image) : null);
        });
    }

    private static Sprite ToSprite(Texture2D texture)
    {
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }
}
