using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The splash screen: the play button leads to the main menu.
/// </summary>
public class SplashMenuController : MonoBehaviour
{
    public static SplashMenuController Instance;

    /// <summary>Set by GameInitializer once the start scene's splash image has faded.</summary>
    public static bool initFade;

    /// <summary>Set when the player was sent back here because the account can't stay logged in.</summary>
    public static bool isKickOut;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        // Back after a kick-out: the account popup closes and the login starts again.
        if (isKickOut)
        {
            PopupController.Instance.Hide();
            AccountHelper.InitLogin();
        }
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public static bool HasNotLoggedIn()
    {
        return !Backend.HasLoggedIn;
    }

    public void OnPlayButton()
    {
        isKickOut = false;
        LoadMainMenu();
    }

    public void LoadMainMenu()
    {
        SceneManager.LoadScene(Singleton.mainmenuScene);
    }
}
