using System;
using UnityEngine;

/// <summary>
/// Matchmaking screen. OnLeftMatchmaking tells listeners the player left the search.
/// </summary>
public class MatchMakingController : MonoBehaviour
{
    public static event Action OnLeftMatchmaking;

    /// <summary>Leaving the screen while the search runs cancels it.</summary>
    private void OnDisable()
    {
        MatchmakingHelper helper = FindObjectOfType<MatchmakingHelper>();
        if (helper == null || !helper.IsMatchmaking)
        {
            return;
        }
        helper.CancelMatchmaking();
        if (OnLeftMatchmaking != null)
        {
            OnLeftMatchmaking();
        }
    }
}
