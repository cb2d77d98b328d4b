using UnityEngine;

/// <summary>
/// League progress screen. DeltaRank is the rank change of the last league game (0 when none).
/// </summary>
public class LeagueProgressController : MonoBehaviour
{
    public static int DeltaRank;
}
