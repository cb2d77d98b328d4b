using UnityEngine;

/// <summary>The custom race room menu.</summary>
public class RoomMenuController : MonoBehaviour
{
    /// <summary>The region of the custom race room the player is in.</summary>
    public static string CustomRaceRegion = "us";
}
