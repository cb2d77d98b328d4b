/// <summary>Why coins were given for a part (analytics "zuoyong" codes).</summary>
public enum PART_ECONOMY_ZUOYONG
{
    PART_ECONOMY_ZUOYONG_DISCARDPART_AWARD = 1,
    PART_ECONOMY_ZUOYONG_DUPLICATEPART_AWARD = 2
}
