using System;
using UnityEngine;

/// <summary>The race HUD: driving controls, and the switch between driving and autopilot.</summary>
public class UI : MonoBehaviour
{
    public static UI Instance;

    /// <summary>Raised by the HUD's play-mode button; the player's car swaps hand and AI control.</summary>
    public static event Action OnSwitchPlayMode;

    /// <summary>The touch controls, hidden while watching a ghost.</summary>
    public GameObject controlsRoot;

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void OnSwitchPlayModeButton()
    {
        if (OnSwitchPlayMode != null)
        {
            OnSwitchPlayMode();
        }
    }

    /// <summary>Watching a ghost: no driving controls.</summary>
    public void GhostViewMode()
    {
        if (controlsRoot != null)
        {
            controlsRoot.SetActive(false);
        }
    }

    /// <summary>True when the device is offline; with show it then shows title and content.</summary>
    public static bool CheckNetErrorAndShow(bool show, string title, string content)
    {
        if (Application.internetReachability != NetworkReachability.NotReachable)
        {
            return false;
        }
        if (show && PopupController.Instance != null)
        {
            PopupController.Instance.ShowPlainText(title, content, null, true, false);
        }
        return true;
    }
}
