using System;
using System.Collections.Generic;
using System.Text;
using CodeStage.AntiCheat.ObscuredTypes;
using SimpleJson;
using UnityEngine;

/// <summary>
/// Key/value settings kept as one JSON object. Instance holds the player's own values: saved on the
/// device by Save and to the backend (/save) by SaveToBackend. SharedInstance holds the game
/// configuration the server shares with every player (/load/shared); IsShared tells them apart.
/// Both keep a copy in PlayerPrefs so they are there offline. OnLoaded is raised after each Load.
/// </summary>
public class CloudPlayerPrefs
{
    public static event Action<CloudPlayerPrefs> OnLoaded;

    private static CloudPlayerPrefs _instance;
    private static CloudPlayerPrefs _sharedInstance;

    public static CloudPlayerPrefs Instance
    {
        get { return _instance ?? (_instance = new CloudPlayerPrefs(false)); }
    }

    public static CloudPlayerPrefs SharedInstance
    {
        get { return _sharedInstance ?? (_sharedInstance = new CloudPlayerPrefs(true)); }
    }

    public bool IsShared { get; private set; }

    private JsonObject data = new JsonObject();
    /// <summary>The shared configuration the game ships (Resources "SharedConfig"): what a key holds until the server's sets it.</summary>
    private JsonObject defaults = new JsonObject();
    private int version;

    private string PrefsKey { get { return IsShared ? "CloudPlayerPrefs_shared" : "CloudPlayerPrefs"; } }

    private CloudPlayerPrefs(bool shared)
    {
        IsShared = shared;
        TextAsset bundled = shared ? Resources.Load<TextAsset>("SharedConfig") : null;
        if (bundled != null) defaults = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(bundled.text);
        SetJson(PlayerPrefs.GetString(PrefsKey, string.Empty));
        version = PlayerPrefs.GetInt(PrefsKey + "_version", 0);
    }

    private bool SetJson(string json)
    {
        if (string.IsNullOrEmpty(json)) return false;
        try
        {
            data = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(json) ?? new JsonObject();
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError("CloudPlayerPrefs: bad JSON: " + e.Message);
            return false;
        }
    }

    private bool TryGet(string key, out object value)
    {
        return data.TryGetValue(key, out value) || defaults.TryGetValue(key, out value);
    }

    public int GetInt(string key, int def)
    {
        object value;
        if (!TryGet(key, out value) || value == null) return def;
        try
        {
            return Convert.ToInt32(value);
        }
        catch (Exception)
        {
            return def;
        }
    }

    public float GetFloat(string key, float def)
    {
        object value;
        if (!TryGet(key, out value) || value == null) return def;
        try
        {
            return Convert.ToSingle(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return def;
        }
    }

    public string GetString(string key, string def)
    {
        object value;
        if (!TryGet(key, out value) || value == null) return def;
        return value.ToString();
    }

    /// <summary>The object stored under key, or an empty one; never null.</summary>
    public JsonObject GetJson(string key)
    {
        object value;
        if (TryGet(key, out value) && value is JsonObject json) return json;
        return new JsonObject();
    }

    /// <summary>The numbers of the array under key; empty when missing.</summary>
    public List<ObscuredInt> GetIntList(string key)
    {
        var list = new List<ObscuredInt>();
        object value;
        if (TryGet(key, out value) && value is JsonArray array)
        {
            foreach (var item in array) list.Add(Convert.ToInt32(item));
        }
        return list;
    }

    public List<ObscuredString> GetStringList(string key)
    {
        var list = new List<ObscuredString>();
        object value;
        if (TryGet(key, out value) && value is JsonArray array)
        {
            foreach (var item in array) list.Add(item == null ? null : item.ToString());
        }
        return list;
    }

    public void SetInt(string key, int value)
    {
        data[key] = value;
    }

    public void SetString(string key, string value)
    {
        data[key] = value;
    }

    /// <summary>Keeps the values on the device.</summary>
    public void Save()
    {
        PlayerPrefs.SetString(PrefsKey, data.ToString());
        PlayerPrefs.SetInt(PrefsKey + "_version", version);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Saves on the device, then uploads the values as a new version (/save, or /save/shared for the
    /// shared ones); callback gets the server's success.
    /// </summary>
    public void SaveToBackend(Action<bool> callback)
    {
        version++;
        Save();
        byte[] bytes = Encoding.UTF8.GetBytes(data.ToString());
        Action<Backend.JsonResponse> done = delegate(Backend.JsonResponse response)
        {
            if (callback != null) callback(response.success);
        };
        if (IsShared)
        {
            Backend.Instance.SaveShared(bytes, done);
        }
        else
        {
            Backend.Instance.Save(bytes, version, done);
        }
    }

    /// <summary>
    /// Fetches the values from the backend (/load/shared, or the player's /load when the server
    /// holds a newer version), keeps them on the device and raises OnLoaded. callback gets whether
    /// the fetch succeeded; OnLoaded is raised either way, with the values now held.
    /// </summary>
    public void Load(Action<bool> callback = null)
    {
        Action<Backend.LoadResult> done = delegate(Backend.LoadResult result)
        {
            if (result.success && result.data != null && SetJson(Encoding.UTF8.GetString(result.data)))
            {
                if (!IsShared) version = result.version;
                Save();
            }
            if (OnLoaded != null) OnLoaded(this);
            if (callback != null) callback(result.success);
        };
        if (IsShared)
        {
            Backend.Instance.LoadShared(done);
        }
        else
        {
            Backend.Instance.Load(version, done);
        }
    }
}
