// Stand-in for the CMPlay cloud-config SDK wrapper (CMPlaySDKUtils): the same "AdvertisingStrategy" values as PriviFenSDKUtils, so each answers its key's default.
public class CMPlaySDKUtils
{
    public static readonly CMPlaySDKUtils Instance = new CMPlaySDKUtils();

    public bool isRequestInterstitalInAppStart()
    {
        return PriviFenSDKUtils.Instance.getBooleanValue(2, PriviFenSDKUtils.AdSection, "request_interstitial_in_appstart", true);
    }

    public bool isRequestInterstialAtLastShowEnd()
    {
        return PriviFenSDKUtils.Instance.getBooleanValue(2, PriviFenSDKUtils.AdSection, "request_interstitial_in_showend", true);
    }

    public bool isShowBonusByVideoReady()
    {
        return PriviFenSDKUtils.Instance.getBooleanValue(2, PriviFenSDKUtils.AdSection, "show_bonusbox_by_video", true);
    }

    public int getInterstialRaceInterval()
    {
        return PriviFenSDKUtils.Instance.getIntValue(2, PriviFenSDKUtils.AdSection, "show_interstitial_interval_race", 1);
    }

    public int getInterstialTimeInterval()
    {
        return PriviFenSDKUtils.Instance.getIntValue(2, PriviFenSDKUtils.AdSection, "show_interstitial_interval_time", 90);
    }

    public int getShowInterstialInCareerIndex()
    {
        return PriviFenSDKUtils.Instance.getShowInterstialInCareerIndex();
    }

    public int getShowBonusInCareerIndex()
    {
        return PriviFenSDKUtils.Instance.getShowBonusInCareerIndex();
    }
}
