using System;

/// <summary>
/// Which car part a career track rewards.
/// </summary>
public class CareerPartRewardConfig : Singleton<CareerPartRewardConfig>
{
    public class PartReward
    {
        public string carName = string.Empty;
        public int part;
    }

    /// <summary>The part reward of the career track at this index.</summary>
    public PartReward getUnlockPartByTrack(int track)
    {
        throw new NotImplementedException("H2");
    }
}
