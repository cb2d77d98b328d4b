/*
 * Holds the networking constants, message codes and remote-config key names, and builds the server
 * URLs for a region. GetSocketUrl and GetHttpUrl use the matchmaking server's domain when
 * matchmaking mode is on. Otherwise they build a host name from a region code that ParseRegion has
 * normalized.
 */
using System;
using System.Collections.Generic;
using ALRALOR;
using UnityEngine;

public class GameConfig
{
	/// <summary>
	/// Set once, when the type is first used, from the debug build flag.
	/// </summary>
	public static bool DevelopOption = Debug.isDebugBuild;

	private const string defaultRegion = "us";

	/// <summary>
	/// ParseRegion accepts only entries in this list. Anything else falls back to defaultRegion.
	/// </summary>
	public static List<string> regions = new List<string>{ "us", "eu", "cn" };

	public const string BaseUrl = "skidstorm.game.example";

	public const string UdpUrl = "skidstorm.game.example";

	public const string WS_Skidstorm_Game = "WS_Skidstorm_Game";

	public const string WS_Skidstorm_OutSide = "WS_Skidstorm_OutSide";

	public const string Http_Skidstorm = "Http_Skidstorm";

	public const string UDP_Skidstorm = "Skidstorm_Udp";

	public const string GameName = "skidstorm";

	public const string PackageName = "com.vallanex.skidstorm";

	/// <summary>
	/// HeartbeatTask sends this value as its heartbeat message code, stored as a short.
	/// </summary>
	public const int WS_Heart = 10000;

	public const int HttpTimeOut = 25;

	public const int WS_WriteRoomData = 1;

	public const int WS_GetRoomData = 2;

	public const int WS_WritePlayerData = 3;

	public const int WS_GetPlayerData = 4;

	public const int WS_GetNetTime = 5;

	public const int WS_GetPlayerId = 6;

	public const int WS_ChangeMaster = 7;

	public const int WS_PlayerIn = 8;

	public const int WS_PlayerOut = 9;

	public const int WS_OnMasterChanged = 10;

	public const int WS_CarData = 11;

	public const int HTTP_CreateRoom = 1;

	public const int HTTP_JoinRoom = 2;

	public const int HTTP_GetRoonList = 3;

	public const int HTTP_ExitRoom = 4;

	public const int HTTP_GetUDPUrl = 5;

	public const int HTTP_JoinOrCreateRoom = 6;

	public const int HTTP_QuickJoinOrCreateRoom = 7;

	public const string ON_SOCKET_OUTSIDE_RECEIVE_DADA = "ON_SOCKET_OUTSIDE_RECEIVE_DADA";

	public const string ON_HTTP_RECEIVE_DADA = "ON_HTTP_RECEIVE_DADA";

	public const float MatchMakingTime = 3f;
    
    public const string SHOW_BONUSBOX_BY_VIDEO = "show_bonusbox_by_video";

	public const string SHOW_BONUSBOX_IN_CAREER_INDEX = "show_bonusbox_in_career_index";

	public const string SHOW_DOUBLE_GIFT_INDEX = "show_double_gift_index";

	public const string SHOW_DOUBLE_GIFT_MCC_AB_TEST = "show_double_gift_mcc_ab_test";

	public const string SHOW_BONUSBOX_TIMES_EVERYDAY = "show_bonusbox_times_everyday";

	public const string SHOW_BONUSBOX_FIRST_MATCH_EVERYDAY = "show_bonusbox_first_match_everyday";

	public const string WAIT_COMMERCIAL_AD_TIME = "wait_commercial_ad_time";

	public const string REQUEST_INTERSTITIAL_IN_APPSTART = "request_interstitial_in_appstart";

	public const string REQUEST_INTERSTITIAL_IN_RACE = "request_interstitial_in_race";

	public const string REQUEST_INTERSTITIAL_IN_SHOWEND = "request_interstitial_in_showend";

	public const string REQUEST_INTERSTITIAL_IN_RESULT = "request_interstitial_in_result";

	public const string SHOW_INTERSTITIAL_INTERVAL_RACE = "show_interstitial_interval_race";
    
    public const string SHOW_INTERSTITIAL_INTERVAL_TIME = "show_interstitial_interval_time";

	public const string ADD_INTERSTITIAL_COUNT_IN_RESTART = "add_interstitial_count_in_restart";

    public const string ADD_INTERSTITIAL_COUNT_IN_EXIT = "add_interstitial_count_in_exit";

	public const string SHOW_INTERSTITIAL_IN_CAREER_INDEX = "show_interstitial_in_career_index";

	public const string CACHE_DISPLACEMENT_RATE = "cache_displacement_rate";

	public const string ROOM_PLAY_READY_COUNT_DOWN = "room_play_ready_count_down";

	public const string MATCH_TIME = "match_time";

	public static string GetSocketUrl(string region)
	{
		if (MatchmakingHelper.Instance.IsMatchmakingMode)
		{
			string hostname = MatchmakingHelper.Instance.TcpServerDomain;
			hostname = "ws://" + CheetahImplementation.Instance.GetIPByDomain(hostname);
			if (!Backend.IsIpAddress(hostname))
			{
				hostname = Backend.GetIPFromDns(hostname);
			}
			return hostname;
		}
		string regionCode = ParseRegion(region);
		string url = "ws://" + regionCode + "ws";
		if (regionCode == "eu")
		{
			url += "tt";
		}
		return url + ".skidstorm.game.example:80";
	}

	public static string GetHttpUrl(string region)
	{
		if (MatchmakingHelper.Instance.IsMatchmakingMode)
		{
			string hostname = MatchmakingHelper.Instance.HttpServerDomain;
			hostname = "http://" + CheetahImplementation.Instance.GetIPByDomain(hostname);
			if (!Backend.IsIpAddress(hostname))
			{
				hostname = Backend.GetIPFromDns(hostname);
			}
			return hostname;
		}
		string regionCode = ParseRegion(region);
		string url = "http://" + regionCode;
		if (regionCode == "eu")
		{
			url += "tt";
		}
		return url + ".skidstorm.game.example:80";
	}

	/// <summary>
	/// Lower-cases the region and maps "asia" to "cn". Null, or any code not in regions, gives
	/// "us".
	/// </summary>
	private static string ParseRegion(string region)
	{
		if (region == null)
		{
			return defaultRegion;
		}
		region = region.ToLower();
		if (region == "asia")
		{
			region = "cn";
		}
		if (!regions.Contains(region))
		{
			return defaultRegion;
		}
		return region;
	}
}
