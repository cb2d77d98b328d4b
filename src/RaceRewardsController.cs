using UnityEngine;

/// <summary>The race result screen that hands out the race rewards.</summary>
public class RaceRewardsController : MonoBehaviour
{
}
