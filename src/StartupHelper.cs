using System;
using UnityEngine;

/// <summary>
/// Runs the backend login of the start-up and remembers whether this is the app's first launch.
/// </summary>
public class StartupHelper : SingletonMono<StartupHelper>
{
    private const string LaunchedKey = "StartupHelper_launched";
    private static bool? isFirstLaunch;

    /// <summary>True for the whole first run of the app on this device.</summary>
    public static bool IsFirstLaunch
    {
        get
        {
            if (isFirstLaunch == null)
            {
                isFirstLaunch = PlayerPrefs.GetInt(LaunchedKey, 0) == 0;
                PlayerPrefs.SetInt(LaunchedKey, 1);
                PlayerPrefs.Save();
            }
            return isFirstLaunch.Value;
        }
    }

    /// <summary>
    /// Logs in to the backend. A failure sets Backend.LoginFailed; with markSynced a success
    /// marks the local data as synced, so later start-ups log in without the wait popup.
    /// </summary>
    public void BackendLogin(Action<bool> callback, bool markSynced)
    {
        Backend.Instance.Login(delegate(bool success)
        {
            Backend.LoginFailed = !success;
            // The start-up's wait popup (AccountHelper.InitLogin) ends with the login.
            if (PopupController.Instance != null && PopupController.Instance.IsWaiting)
            {
                PopupController.Instance.Hide();
            }
            if (success && markSynced)
            {
                LocalDataManager.Instance.SetSyncedOffline(true);
            }
            if (success)
            {
                // The shared game configuration and the player's cloud values follow the login;
                // their listeners (analytics, XP, leagues) hear CloudPlayerPrefs.OnLoaded.
                CloudPlayerPrefs.SharedInstance.Load();
                CloudPlayerPrefs.Instance.Load();
            }
            if (callback != null)
            {
                callback(success);
            }
        });
    }
}
