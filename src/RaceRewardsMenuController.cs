using UnityEngine;

public enum RewardState
{
    Race,
    SpecialOffer
}

/// <summary>The rewards menu; openState picks what it shows when it opens next.</summary>
public class RaceRewardsMenuController : MonoBehaviour
{
    public static RewardState openState = RewardState.Race;
}
