/*
 * Wraps PlayerPrefs string entries as Setting objects looked up by key. Find returns a listed
 * Setting, or creates one with its default from the defaults table (empty when the key is absent)
 * and appends it, so later lookups reuse it. GetInt and GetFloat parse the stored string with the
 * invariant culture and return 0 when parsing fails. Writes go through Setting.SetValue, which
 * saves PlayerPrefs at once and raises OnSettingChanged with the key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// The player's options, each stored in PlayerPrefs under its key. A key never set reads its
/// default.
/// </summary>
public class SettingsManager : SingletonMono<SettingsManager>
{
    [Serializable]
    public class Setting
    {
        /// <summary>
        /// This event is static, so one subscription hears the changes of every Setting.
        /// </summary>
        public static event Action<string> OnSettingChanged;

        public string key;
        public string defaultValue = string.Empty;

        public string Value
        {
            // The default is used only while the key is absent from PlayerPrefs. A stored empty
            // string is returned as it is.
            get { return PlayerPrefs.GetString(key, defaultValue); }
        }

        public void SetValue(int value)
        {
            // The invariant culture makes the stored text parse back in GetInt.
            SetValue(value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>An option shown as text, such as "On" / "Off".</summary>
        public void SetValue(string value)
        {
            PlayerPrefs.SetString(key, value);
            PlayerPrefs.Save();
            if (OnSettingChanged != null)
            {
                OnSettingChanged(key);
            }
        }
    }

    /// <summary>Defaults of the options the game reads.</summary>
    private static readonly Dictionary<string, string> defaults = new Dictionary<string, string>
    {
        { "playernames", "On" },
        { "profilePicture", "On" },
        { "music_volume", "1" },
        { "singleRaceLapCount", "3" },
        { "singleRaceBotCount", "5" },
        { "singleRaceDifficulty", "0.5" },
        { "customRaceMaxPlayers", "8" },
        { "customRaceLapCount", "3" },
    };

    public List<Setting> settings = new List<Setting>();

    public Setting Find(string key)
    {
        // The first match wins, so a Setting already in the list keeps its own defaultValue and is
        // not replaced from the table.
        Setting setting = settings.Find(s => s.key == key);
        if (setting == null)
        {
            string def;
            defaults.TryGetValue(key, out def);
            setting = new Setting { key = key, defaultValue = def ?? string.Empty };
            settings.Add(setting);
        }
        return setting;
    }

    public static string GetString(string key)
    {
        return Instance.Find(key).Value;
    }

    public static int GetInt(string key)
    {
        int value;
        // For example "3" gives 3, while "" or "1.5" gives 0, because the Integer style rejects a
        // decimal point.
        return int.TryParse(GetString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
    }

    public static float GetFloat(string key)
    {
        float value;
        // For example "0.5" gives 0.5 whatever the device locale is.
        return float.TryParse(GetString(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0f;
    }
}
