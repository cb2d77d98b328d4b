/*
 * Static readers for interstitial-ad, bonus-chest and iOS login-timeout settings. Each returns a
 * bool or int from PriviFenSDKUtils under the AdvertisingStrategy section. Callers read a value at
 * the moment they need it; the class keeps no state of its own and needs no call order.
 */
using UnityEngine;

/// <summary>
/// Getters for the remote "AdvertisingStrategy" section. Every call queries PriviFenSDKUtils again
/// and nothing is cached here. The last argument of each call is the fallback value passed along
/// with the key.
/// </summary>
public class MFHelper
{
	/// <summary>
	/// Section name sent with every key; changing it makes every getter read from a different
	/// section.
	/// </summary>
	const string SECTION = "AdvertisingStrategy";
    /// <summary>
    /// Passed unchanged as the first argument of every getter.
    /// </summary>
    const int FUNC_TYPE = 2;

    // 是否开启宝箱观看视频增加宝箱等级
    public static bool isShowBonusByVideoReady()
    {
		return PriviFenSDKUtils.Instance.getBooleanValue(FUNC_TYPE, SECTION, "show_bonusbox_by_video", true);
    }

    // 宝箱在第几场进入职业模式的时候出现
    public static int getShowBonusInCareerIndex()
    {
        return PriviFenSDKUtils.Instance.getIntValue(FUNC_TYPE, SECTION, "show_bonusbox_in_career_index", 4);
    }

    // 一天出现的宝箱次数
    public static int getBonusTimesEveryday()
    {
        return PriviFenSDKUtils.Instance.getIntValue(FUNC_TYPE, SECTION, "show_bonusbox_times_everyday", 3);
    }

    // 是否需要每天首局宝箱
    public static bool isShowBonusInFirstMatchEveryday()
    {
        return PriviFenSDKUtils.Instance.getBooleanValue(FUNC_TYPE, SECTION, "show_bonusbox_first_match_everyday", true);
    }

    // "10" 等待商业广告的时间，以秒为单位
    public static int getWaitCommercialAdTime()
    {
        return PriviFenSDKUtils.Instance.getIntValue(FUNC_TYPE, SECTION, "wait_commercial_ad_time", 10);
    }

    // true 是否需要开场请求插屏广告
    public static bool isRequestInterstitalInAppStart()
    {
        return PriviFenSDKUtils.Instance.getBooleanValue(FUNC_TYPE, SECTION, "request_interstitial_in_appstart", true);
    }

    // true 是否需要赛车前请求插屏广告
    public static bool isRequestInterstitalBeforeRace()
    {
        // Reads the key request_interstitial_in_race. Method names and keys do not always match,
        // so search by key when changing the remote configuration.
        return PriviFenSDKUtils.Instance.getBooleanValue(FUNC_TYPE, SECTION, "request_interstitial_in_race", true);
    }

    // true 是否需要比赛最后结算后请求插屏广告
    public static bool isRequestInterstialAtLastShowEnd()
    {
        // Reads the key request_interstitial_in_showend.
        return PriviFenSDKUtils.Instance.getBooleanValue(FUNC_TYPE, SECTION, "request_interstitial_in_showend", true);
    }

    public static bool isRequestInterstialInResult()
    {
        // Reads request_interstitial_in_result, with true as the fallback.
        return PriviFenSDKUtils.Instance.getBooleanValue(FUNC_TYPE, SECTION, "request_interstitial_in_result", true);
    }

    // 多少场赛车以后允许插屏广告出现
    public static int getInterstialRaceInterval()
    {
        return PriviFenSDKUtils.Instance.getIntValue(FUNC_TYPE, SECTION, "show_interstitial_interval_race", 1);
    }

    // 广告播放的间隔时间, 单位为秒
    public static int getInterstialTimeInterval()
    {
        return PriviFenSDKUtils.Instance.getIntValue(FUNC_TYPE, SECTION, "show_interstitial_interval_time", 90);
    }

    // true 一轮之内是否允许重新开始造成的广告播放计数
    public static bool isAddInterstialCountInRestart()
    {
        return PriviFenSDKUtils.Instance.getBooleanValue(FUNC_TYPE, SECTION, "add_interstitial_count_in_restart", true);
    }

    // true 退出之后重开一盘是否继续计算广告计数
    public static bool isAddInterstialCountInExit()
    {
        return PriviFenSDKUtils.Instance.getBooleanValue(FUNC_TYPE, SECTION, "add_interstitial_count_in_exit", true);
    }

    // 插屏广告在第几场才会开始尝试播放
    public static int getShowInterstialInCareerIndex()
    {
        // Separate key from show_bonusbox_in_career_index, though both fall back to 4, so the two
        // can be tuned apart.
        return PriviFenSDKUtils.Instance.getIntValue(FUNC_TYPE, SECTION, "show_interstitial_in_career_index", 4);
    }

    // 15 IOS登录中超时时间，以秒为单位
    public static int timeOfTimeoutOnloginIOS()
    {
        // Unlike the snake-case keys above, this key is camel case and identical to the method
        // name.
        return PriviFenSDKUtils.Instance.getIntValue(FUNC_TYPE, SECTION, "timeOfTimeoutOnloginIOS", 15);
    }
}
