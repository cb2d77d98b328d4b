/*
 * Tracks which sub menus are open and shows or hides their root objects. OpenSubMenu records the
 * arguments under the state, activates the matching roots, then runs the callback; CloseSubMenu
 * drops the record, deactivates them, then runs its callback. CanOpen is false while a state is
 * recorded as open. Instance is set in Awake and cleared on destroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public enum SubMenuState
{
    TOAST,
    SOCIAL_NOTICE,
    PAY_ACTIVITY,
    FOOTBALL_WORLDCUP
}

public enum ToastColor
{
    Green,
    Red,
    Write
}

public enum SocialNoticeType
{
    FriendRequest,
    AddFriend
}

/// <summary>
/// Sub menus shown over the current menu (toasts, social notices, activity panels). Each open
/// sub menu keeps the arguments it was opened with.
/// </summary>
public class SubMenuStateController : MonoBehaviour
{
    [Serializable]
    public class SubMenu
    {
        public SubMenuState state;
        public GameObject root;
    }

    public static SubMenuStateController Instance;

    public List<SubMenu> subMenus = new List<SubMenu>();

    /// <summary>
    /// Keyed by state, so opening an already open state replaces its stored arguments instead of
    /// adding a second entry.
    /// </summary>
    private readonly Dictionary<SubMenuState, object[]> open = new Dictionary<SubMenuState, object[]>();

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        // Clears the static only while it still refers to this controller, so destroying an old
        // one does not erase a newer one set in its own Awake.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public bool CanOpen(SubMenuState state)
    {
        return !open.ContainsKey(state);
    }

    public void OpenSubMenu(SubMenuState state, Action onOpened, object[] args)
    {
        open[state] = args ?? new object[0];
        SetActive(state, true);
        if (onOpened != null)
        {
            onOpened();
        }
    }

    public void CloseSubMenu(SubMenuState state, Action onClosed = null)
    {
        open.Remove(state);
        SetActive(state, false);
        if (onClosed != null)
        {
            onClosed();
        }
    }

    private void SetActive(SubMenuState state, bool active)
    {
        // Every entry with the matching state is toggled, so several roots can share one state;
        // entries without a root are skipped.
        foreach (SubMenu menu in subMenus)
        {
            if (menu.state == state && menu.root != null)
            {
                menu.root.SetActive(active);
            }
        }
    }
}
