// Stand-in for the PriviFen cloud-config SDK wrapper (PriviFenSDKUtils): no cloud values here, so every getter answers the default it is given (the named getters their key's default).
public class PriviFenSDKUtils
{
    public static readonly PriviFenSDKUtils Instance = new PriviFenSDKUtils();

    internal const string AdSection = "AdvertisingStrategy";
    const string GameSection = "GameStrategy";

    public bool getBooleanValue(int funcType, string section, string key, bool defValue)
    {
        return defValue;
    }

    public int getIntValue(int funcType, string section, string key, int defValue)
    {
        return defValue;
    }

    public int getShowBonusInCareerIndex()
    {
        return getIntValue(2, AdSection, "show_bonusbox_in_career_index", 4);
    }

    public int getShowInterstialInCareerIndex()
    {
        return getIntValue(2, AdSection, "show_interstitial_in_career_index", 4);
    }

    public int getBonusTimesEveryday()
    {
        return getIntValue(2, AdSection, "show_bonusbox_times_everyday", 3);
    }

    /// <summary>The career track index that offers the double gift; 2 is also the callers' fallback.</summary>
    public int getShowDoubleGiftIndex()
    {
        return getIntValue(2, AdSection, "show_double_gift_index", 2);
    }

    /// <summary>1 puts the player in the A/B group that gets the double gift on track 1; 0 is off.</summary>
    public int getShowDoubleGiftMCCABTest()
    {
        return getIntValue(2, AdSection, "show_double_gift_mcc_ab_test", 0);
    }

    /// <summary>Ghost cache rate in hundredths per second: 1500 caches 15 positions a second.</summary>
    public int getCacheDisplacementRate()
    {
        return getIntValue(2, GameSection, "cache_displacement_rate", 1500);
    }

    /// <summary>Seconds before a room player is made ready automatically.</summary>
    public int getRoomPlayCountDown()
    {
        return getIntValue(2, GameSection, "room_play_ready_count_down", 10);
    }
}
