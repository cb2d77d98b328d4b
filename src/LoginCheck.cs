/*
 * Checks backend state each frame and raises blocking popups. It shows an update prompt when the
 * client version is old, and a retry-or-quit prompt when login failed on the splash screen before
 * any login. The active flag limits this component to one popup at a time; it clears when a
 * popup's callback runs or the active scene changes. Callers can also raise a cheating message,
 * and its report to the backend is retried every second until it succeeds.
 */
using UnityEngine;
using I2.Loc;
using UnityEngine.SceneManagement;

public class LoginCheck : MonoBehaviour 
{
    bool active;
    /// <summary>
    /// Limits the update prompt to once per instance, even after it is skipped.
    /// </summary>
    bool oldVersionShown;

    public static string GetMarketURL()
    {
        return "market://details?id=" + Application.bundleIdentifier;
    }

    private void Awake()
    {
        SceneManager.activeSceneChanged += OnSceneChanged;
    }

    private void OnDestroy()
    {
        SceneManager.activeSceneChanged -= OnSceneChanged;
    }

    private void Update()
    {
        if (!active)
        {
            if (Backend.IsOldVersion && !oldVersionShown)
            {
                oldVersionShown = true;
                active = true;
                PopupController.Instance.ShowPlainText(ScriptLocalization.Get("NEW_VERSION_AVAILABLE"), ScriptLocalization.Get("PLEASE_UPDATE"), (ok) =>
                {
                    active = false;
                    if (ok)
                    {
                        Application.OpenURL(LoginCheck.GetMarketURL());
                    }
                }, true);
                PopupController.Instance.SetOkButton(ScriptLocalization.Get("UPDATE"), false);

                // A forced update sets ForceKeepOpen and gets no skip button; otherwise a SKIP
                // cancel button is added.
                if (Backend.ForceUpdate)
                {
                    PopupController.ForceKeepOpen = true;
                }
                else
                {
                    PopupController.Instance.SetCancelButton(ScriptLocalization.Get("SKIP"));
                }
            }
            else if (Backend.LoginFailed && Utils.IsSplashScreen() && SplashMenuController.HasNotLoggedIn())
            {
                active = true;
                PopupController.Instance.ShowPlainText(ScriptLocalization.Get("LOGIN_FAILED"), ScriptLocalization.Get("LOGIN_FAILED_CONTENT"), (ok) =>
                {
                    // active is cleared before the retry starts, so if LoginFailed still holds on
                    // a later frame the popup can be raised again.
                    active = false;
                    if (!ok)
                    {
                        // Declining the retry quits the application.
                        ApplicationUtils.KillApplication();
                    }
                    else
                    {
                        StartupHelper.Instance.BackendLogin((success) => { if (success) PopupController.Instance.Hide(); }, true);
                    }
                }, true);
                PopupController.Instance.SetOkButton(ScriptLocalization.Get("TRY_AGAIN"), false);
            }
        }
    }

    void ShowMessage(string header, string msg, System.Action<bool> callback = null)
    {
        // Setting active also holds back the update and login popups in Update until a scene
        // change clears it.
        active = true;
        PopupController.ForceKeepOpen = true;
        PopupController.Instance.ShowPlainText(header, msg, callback, true);
    }

    public void OnInjection()
    {
        ShowMessage("Cheating detected!", "Stop or you're banned!");
        ReportCheating();
    }

    void ReportCheating()
    {
        Backend.Instance.CheatingDetected((Backend.JsonResponse res) =>
        {
            if (!res.success)
            {
                Debug.LogError("Could not report cheater... We will find you!");
                // Invoke finds the method by name, so ReportCheating must keep its name for the
                // retry to work.
                Invoke("ReportCheating", 1.0f);
            }
        });
    }

    void OnSceneChanged(Scene arg0, Scene arg1)
    {
        // A new active scene lets the checks in Update run again.
        active = false;
    }
}
