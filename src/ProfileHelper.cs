using System;
using SimpleJson;

/// <summary>
/// Edits the local Profile and uploads it. "username" and "rank" are top-level player fields;
/// every other key lives in the "profile" object.
/// </summary>
public static class ProfileHelper
{
    public static event Action OnProfileChanged;

    public static void SetObject(string key, object value, bool uploadNow)
    {
        Profile p = Profile.GetProfile();
        if (key == "username" || key == "rank")
        {
            p.root[key] = value;
        }
        else
        {
            p.profile[key] = value;
        }
        if (OnProfileChanged != null)
        {
            OnProfileChanged();
        }
        if (uploadNow)
        {
            Upload(null, null);
        }
    }

    /// <summary>
    /// Sends the profile object plus the username to /profile/update. fields, when given, is sent
    /// instead of the whole profile.
    /// </summary>
    public static void Upload(JsonObject fields, Action<bool> callback)
    {
        Profile p = Profile.GetProfile();
        JsonObject body = new JsonObject();
        JsonObject source = fields ?? p.profile;
        foreach (var kv in source)
        {
            body[kv.Key] = kv.Value;
        }
        if (fields == null)
        {
            body["username"] = p.GetUsername();
        }
        Backend.Instance.UpdateProfile(body, delegate(bool ok, Backend.JsonResponse res)
        {
            if (callback != null)
            {
                callback(ok);
            }
        });
    }
}
