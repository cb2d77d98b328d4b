using System;
using System.Collections.Generic;
using UnityEngine;
using VallaNex.Easing;

/// <summary>
/// Switches the main menu screens and keeps the history for PreviousMenu: the open menu's screen
/// (menus) is active, the others inactive. Opening the custom race lobby raises OnCustomRaceBegin.
/// </summary>
public class MenuStateController : ActionBehaviour
{
    public static MenuStateController Instance;

    public static event Action OnCustomRaceBegin;

    /// <summary>
    /// Cleared on logout so the main menu runs its first-open setup again.
    /// </summary>
    public static bool initMainMenu;

    public Sprite[] clanIcons;

    /// <summary>
    /// Optional full-screen overlay that FadeIn fades out.
    /// </summary>
    public GameObject fadeOverlay;

    public float fadeTime = 0.3f;

    /// <summary>
    /// A menu state's screen object.
    /// </summary>
    [Serializable]
    public class Menu
    {
        public MenuState state;
        public GameObject root;
    }

    /// <summary>
    /// The screens of the menu states; a state without one has no screen of its own.
    /// </summary>
    public List<Menu> menus = new List<Menu>();

    public MenuState CurrentMenuState { get; private set; }

    public MenuState PreviousMenuState { get; private set; }

    private static readonly List<MenuState> history = new List<MenuState>();

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public MenuState GetMenuState()
    {
        return CurrentMenuState;
    }

    public bool isOpen(MenuState state)
    {
        return CurrentMenuState == state;
    }

    public bool IsGarage()
    {
        return CurrentMenuState == MenuState.GARAGE || CurrentMenuState == MenuState.PAINT || CurrentMenuState == MenuState.UPGRADE;
    }

    public void OpenMenu(MenuState state)
    {
        if (state == CurrentMenuState)
        {
            return;
        }
        history.Add(CurrentMenuState);
        SetState(state);
    }

    /// <summary>
    /// Goes back to the menu opened before the current one; the main menu when there is none.
    /// </summary>
    public void PreviousMenu()
    {
        MenuState state = MenuState.MAINMENU;
        if (history.Count > 0)
        {
            state = history[history.Count - 1];
            history.RemoveAt(history.Count - 1);
        }
        SetState(state);
    }

    public void FadeIn()
    {
        if (fadeOverlay == null)
        {
            return;
        }
        fadeOverlay.SetActive(true);
        actionHandler.FadeTo(fadeOverlay, 1f, 0f, fadeTime, EasingType.LINEAR).Func(fadeOverlay, (GameObject go) => go.SetActive(false));
    }

    /// <summary>
    /// Forgets the history and returns to the main menu.
    /// </summary>
    public static void ResetMenu()
    {
        history.Clear();
        if (Instance != null)
        {
            Instance.PreviousMenuState = MenuState.MAINMENU;
            Instance.CurrentMenuState = MenuState.MAINMENU;
        }
    }

    private void SetState(MenuState state)
    {
        PreviousMenuState = CurrentMenuState;
        CurrentMenuState = state;
        if (state == MenuState.CUSTOMRACE_LOBBY && OnCustomRaceBegin != null)
        {
            OnCustomRaceBegin();
        }
        // The old screen closes before the new one opens, both after the state has changed.
        foreach (Menu menu in menus)
        {
            if (menu.root != null && menu.state != state)
            {
                menu.root.SetActive(false);
            }
        }
        foreach (Menu menu in menus)
        {
            if (menu.root != null && menu.state == state)
            {
                menu.root.SetActive(true);
            }
        }
    }
}
