using System;
using UnityEngine;

/// <summary>
/// Persistent key/value store over PlayerPrefs. Values are kept under the raw key name, so
/// PlayerPrefs.HasKey/DeleteKey on the same key see them (ActivityUtils relies on this).
/// </summary>
public static class SystemSafety
{
    public static T GetValue<T>(string key, T def)
    {
        if (!PlayerPrefs.HasKey(key))
        {
            return def;
        }
        string raw = PlayerPrefs.GetString(key, null);
        if (raw == null)
        {
            return def;
        }
        try
        {
            if (typeof(T) == typeof(string))
            {
                return (T)(object)raw;
            }
            return (T)Convert.ChangeType(raw, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return def;
        }
    }

    public static void SetValue<T>(string key, T value)
    {
        if (value == null)
        {
            PlayerPrefs.DeleteKey(key);
        }
        else
        {
            PlayerPrefs.SetString(key, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        }
        PlayerPrefs.Save();
    }

    /// <summary>
    /// DES decryption of a bundled resource. This build carries no DES decoder, so the call
    /// always fails.
    /// </summary>
    public static string StringDecryptByDES(string cipherText, string key, string iv)
    {
        throw new NotSupportedException("SystemSafety.StringDecryptByDES: DES decryption is not available in this build");
    }
}
