using System;
using UnityEngine;

/// <summary>The custom race settings panel (the CREATE_ROOM menu); closing it returns to the previous menu and raises OnSettingsClosed.</summary>
public class RoomCreateController : MonoBehaviour
{
    public static event Action OnSettingsClosed;

    public void OnCloseButton()
    {
        MenuStateController.Instance.PreviousMenu();
        if (OnSettingsClosed != null)
        {
            OnSettingsClosed();
        }
    }
}
