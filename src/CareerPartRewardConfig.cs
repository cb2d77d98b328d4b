/// <summary>
/// Which car part a career track rewards. The career's first six tracks, by display position
/// (CupDef.showPosition 0..5), build the garage's second car, the first of CarManager.Cars after
/// the starting car: the track at position 1 gives part 0, then positions 2 to 5 give parts 2, 1,
/// 4 and 3 (the order GarageController grants them in); position 0 gives none (part -1).
/// </summary>
public class CareerPartRewardConfig : Singleton<CareerPartRewardConfig>
{
    public class PartReward
    {
        public string carName = string.Empty;
        public int part;
    }

    private static readonly int[] partByPosition = { -1, 0, 2, 1, 4, 3 };

    /// <summary>The part reward of the career track shown at this position.</summary>
    public PartReward getUnlockPartByTrack(int track)
    {
        PartReward reward = new PartReward();
        reward.part = track >= 0 && track < partByPosition.Length ? partByPosition[track] : -1;
        StoredCar car = CarManager.Instance.Cars.Find(c => c != null && c.prefabName != CarManager.startingCar);
        if (car != null)
        {
            reward.carName = car.prefabName;
        }
        return reward;
    }
}
