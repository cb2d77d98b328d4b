using System;
using UnityEngine;

/// <summary>The custom race settings panel; closing it raises OnSettingsClosed.</summary>
public class RoomCreateController : MonoBehaviour
{
    public static event Action OnSettingsClosed;

    public void OnCloseButton()
    {
        gameObject.SetActive(false);
        if (OnSettingsClosed != null)
        {
            OnSettingsClosed();
        }
    }
}
