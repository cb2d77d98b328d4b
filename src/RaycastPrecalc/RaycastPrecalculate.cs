namespace RaycastPrecalc
{
    /// <summary>Hit counters of the ground raycast cache, shown by CacheMissIndicator.</summary>
    public static class RaycastPrecalculate
    {
        public static int firstCacheCount;
        public static int secondaryCacheCount;
        public static int gridCheckCount;
    }
}
