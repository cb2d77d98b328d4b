using System;
using UnityEngine;

/// <summary>
/// Matchmaking screen. OnLeftMatchmaking tells listeners the player left the search.
/// </summary>
public class MatchMakingController : MonoBehaviour
{
    public static event Action OnLeftMatchmaking;
}
