/// <summary>Picks the game region closest to the player.</summary>
public static class RegionSelector
{
    /// <summary>The closest region code ("us", "eu", "cn"); GameConfig's default until measured.</summary>
    public static string ClosestRegion = "us";
}
