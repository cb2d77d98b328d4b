/*
 * Shows and hides the pause menu object and passes its button actions on to static events that
 * other code subscribes to. Show and Hide raise OnShow and OnHide only when the active state
 * really changes, so repeated calls raise nothing. Instance is set in Awake, and IsOpen reports
 * false until then.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ATT;

public class PauseMenu : MonoBehaviour
{
	public static PauseMenu Instance;

    public static event Action OnExit;
    public static event Action OnHide;
    public static event Action OnRestart;
    public static event Action OnOptions;
    public static event Action OnShow;

    void Awake()
    {
        Instance = this;
    }

	public static bool IsOpen()
	{
		return Instance != null && Instance.gameObject.activeInHierarchy;
	}

    public void Hide()
    {
        if (gameObject.activeInHierarchy)
        {
			gameObject.SetActive (false);

            if (OnHide != null)
            {
                OnHide();
            }
        }
    }

    public void Show()
    {
        if (!gameObject.activeInHierarchy)
        {
            gameObject.SetActive(true);

            if (OnShow != null)
            {
                OnShow();
            }
        }
    }

	/// <summary>
	/// Restart, Options and Exit only raise their events and leave the menu's visibility unchanged.
	/// </summary>
	public void Restart()
	{
        if (OnRestart != null)
        {
            OnRestart();
        }
	}

    public void Options()
    {
        if (OnOptions != null)
        {
            OnOptions();
        }
    }

    public void Exit()
    {
        if (OnExit != null)
        {
            OnExit();
        }
    }
}
