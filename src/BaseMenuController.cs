using UnityEngine;

/// <summary>
/// Base of the menu screens: Escape (the Android back key) calls OnBackButton, which by default
/// returns to the previous menu.
/// </summary>
public class BaseMenuController : MonoBehaviour
{
    public virtual void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            OnBackButton();
        }
    }

    public virtual void OnBackButton()
    {
        MenuStateController.Instance.PreviousMenu();
    }
}
