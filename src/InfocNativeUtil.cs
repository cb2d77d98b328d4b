/*
 * Bridges the game to a native Android reporting library through Unity's JNI wrappers. The
 * registered InfocNativeUtil subscribes to race, matchmaking, pause-menu, rank and stats events
 * and writes their outcome codes into the shared RaceData map. OnRaceStart only records values;
 * the other race handlers may end in UploadData, which adds uptime and player fields, serialises
 * the map as key=value pairs joined by '&', sends it and then resets the map. Other classes send
 * their own prepared strings through uploadInfoCData.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

/// <summary>
/// Fetches the current Android activity once, in the static constructor on first access. That
/// activity is then passed as the context to the native reporting and query calls.
/// </summary>
static class SingletonHolder
{
	public static AndroidJavaObject instance_context;
	static SingletonHolder(){
		using(AndroidJavaClass cls_UnityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
		{
			instance_context = cls_UnityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
		}
	}
}

public class InfocNativeUtil : MonoBehaviour
{
    /// <summary>
    /// The codes are not ordered by network generation: 4G is 5, WIFI is 3 and NONE is 4.
    /// </summary>
    public enum InfocNetType
    {
        NETWORK_TYPE_UNKNOWN = 0,
        NETWORK_TYPE_2G = 1,
        NETWORK_TYPE_3G = 2,
        NETWORK_TYPE_4G = 5,
        NETWORK_TYPE_WIFI = 3,
        NETWORK_TYPE_NONE = 4
    }

    /// <summary>
    /// Set only by the first Awake. The handlers check it before touching the Java handles, which
    /// exist only after that Awake has run InitGame.
    /// </summary>
    public static InfocNativeUtil Instance = null;

	public AndroidJavaObject instance_context;
	public AndroidJavaClass infoc_unity;
    public AndroidJavaClass infoc_utils;
	public AndroidJavaClass infoc_common;
    /// <summary>
    /// Holds the fields for one race report. Values build up across several events and are cleared
    /// by SetDefaultValues after each upload.
    /// </summary>
    private Dictionary<string, object> RaceData = new Dictionary<string, object>();

    private void Awake()
    {
        // Only the first instance subscribes to events. InitGame must run before SetDefaultValues,
        // because SetDefaultValues queries the network type through infoc_utils.
        if(Instance == null)
        {
            Instance = this;
            InitGame();
            Race.OnRaceStart += OnRaceStart;
            Race.OnRaceEnd += OnRaceEnd;
            MultiplayerHelper.OnConnectionDropped += OnConnectionFail;
            MultiplayerHelper.OnJoinRoomFailed += OnFailedToConnect;
            RankSystem.OnRankUpdate += OnRankUpdate;
            MatchMakingController.OnLeftMatchmaking += OnLeftMatchmaking;
            PauseMenu.OnExit += OnExitButton;
            PauseMenu.OnRestart += OnRestartButton;
            NetHandler.OnReceiveStats += OnReceiveStats;
            SetDefaultValues();
        }
    }

    private void OnDestroy()
    {
        Race.OnRaceStart -= OnRaceStart;
        Race.OnRaceEnd -= OnRaceEnd;
        MultiplayerHelper.OnConnectionDropped -= OnConnectionFail;
        MultiplayerHelper.OnJoinRoomFailed -= OnFailedToConnect;
        RankSystem.OnRankUpdate -= OnRankUpdate;
        MatchMakingController.OnLeftMatchmaking -= OnLeftMatchmaking;
        PauseMenu.OnExit -= OnExitButton;
        PauseMenu.OnRestart -= OnRestartButton;
        NetHandler.OnReceiveStats -= OnReceiveStats;
    }

	void InitGame()
    {
        Debug.Log("InfoC SDK Init");
		// Creates the three Java class handles, then sends onResume so the native side treats the
		// app as resumed from the start.
		infoc_unity = new AndroidJavaClass("com.cmplay.kinfoc.report.UnityInfocUtil");
		infoc_utils = new AndroidJavaClass("com.cmplay.kinfoc.report.NetUtil");
		infoc_common = new AndroidJavaClass("com.cmplay.kinfoc.report.KInfocCommon");
        Event("onResume");
      }

    private void SetDefaultValues()
    {
        if(Instance == null)
            return;

        // Resets every key to its default and re-queries the network type. result_star, first_pass
        // and first_pass_times default to 10000, and they keep that value in a report unless a cup
        // track race overwrites them.
        RaceData["uptime"] = 0;
        RaceData["network"] = Instance.GetNetworkType();
        RaceData["player_id"] = string.Empty;
        RaceData["player_name"] = string.Empty;
        RaceData["player_level"] = 0;

        RaceData["waiting_status"] = 0;
        RaceData["waiting_time"] = 0;
        RaceData["race_id"] = string.Empty;
        RaceData["race_mode"] = 0;
        RaceData["start_time"] = 0;
        RaceData["track"] = string.Empty;
        RaceData["car_name"] = string.Empty;
        RaceData["car_upgradecount"] = 0;
        RaceData["player_amount"] = 0;

        RaceData["race_status"] = 0;
        RaceData["result_rank"] = 0;
        RaceData["result_star"] = 10000;
        RaceData["first_pass"] = 10000;
        RaceData["first_pass_times"] = 10000;
        RaceData["result_time"] = 0;
        RaceData["result_trophy"] = 0;
        RaceData["result_totaltrophy"] = 0;
        RaceData["nitro_usage"] = 0;
        RaceData["nitro_collection"] = 0;
        RaceData["map_index"] = 0;
    }

  	void OnRestartButton()
    {
        if (Instance == null)
            return;

        if(!GameManager.GlobalSettings.IsMultiplayer)
        {
            RaceData["race_status"] = 5; //restarted
            UploadData();
        }
    }

    void OnExitButton()
    {
        if (Instance == null)
            return;

        RaceData["race_status"] = 4; //exitbutton pressed
        UploadData();
    }

    string HumanTime(float seconds)
    {
        // Splits the time into whole minutes and leftover seconds: 125.5 becomes 2 and 5.5, which
        // gives "2:5.5".
        int minutes = (int)(seconds / 60);
        seconds -= minutes * 60;

        return minutes + ":" + seconds;
    }

    private void SetRaceStats()
    {
        if (Instance == null)
            return;

        // Shared by OnRaceEnd and OnRankUpdate. It marks the race as finished (status 1) and
        // stores the placement and the total time truncated to whole seconds, so 83.9 becomes 83.
        float time = MyPlayer.Me.TotalTime;
        RaceData["race_status"] = 1;
        RaceData["result_rank"] = MyPlayer.Me.Placement + 1; //indexes at 0, so add +1 for the 2nd place.
        RaceData["result_time"] = (int) time;
    }

    void OnRaceEnd()
    {
        if (Instance == null)
            return;

        if(GameManager.GlobalSettings.raceType != GameManager.RaceType.RACINGLEAGUE)
        {
            SetRaceStats();

          //result_star: star performance (10000 = default)
		  if (GameManager.currentCupTrack != null){
			    // Only cup track races fill the pass and star fields; other races keep the 10000
			    // defaults. The pass count is read per track ID and is 0 when nothing has been
			    // saved yet.
			    int passNumber = CloudPlayerPrefs.Instance.GetInt("career_play_num_" + GameManager.currentCupTrack.GetTrackID(), 0);
                if(GameManager.Instance._bIsFirstPassCareer)
			        RaceData["first_pass"]  = 1;
				else
				    RaceData["first_pass"]  = 0;

				RaceData["first_pass_times"]  	= passNumber;
				RaceData["result_star"] 		= GameManager.Instance._nPassCareerStar;

				//map index
				int trackIndex = CareerMenuController.careerTrack != null ? CareerMenuController.careerTrack.GetIndexID() : 0;
				RaceData["map_index"] 		= trackIndex;
			}
			else{
				RaceData["map_index"] 		= 0;
			}

            // Race:
            // nitro_usage: how many times the nitro was used.
            RaceData["nitro_usage"] = Race.Instance.NitroUsage;
            // nitro_collection: number of nitro collected. nitroCharge is always divided in 3 amounts
            int nitroValue = (int)(Race.Instance.FloatNitroCollection / .33f);
            // Charges are counted by dividing by .33 and truncating: 1.0 gives 3 (from 3.03), and
            // 0.65 gives 1 (from 1.97).
            RaceData["nitro_collection"] = nitroValue;

            UploadData();
        }
    }

    void OnRankUpdate(int deltaRank)
    {
        if (Instance == null)
            return;

        SetRaceStats();

        // Reports the result with the player's rank as the total trophy count and result_trophy
        // fixed at 0. map_index is forced to 0, so the career fields stay at their defaults.
        RaceData["result_trophy"] = 0;
        RaceData["result_totaltrophy"] = MyPlayer.Me.Rank;
        RaceData["nitro_usage"] = Race.Instance.NitroUsage;
        int nitroCharges = (int)(Race.Instance.FloatNitroCollection / .33f);
        RaceData["nitro_collection"] = nitroCharges;
        RaceData["map_index"] = 0;

        UploadData();
    }

    void OnLeftMatchmaking()
    {
        if (Instance == null)
            return;

        // Reports a cancel unless the stored waiting_status is the error code 2. The ContainsKey
        // check covers a map that SetDefaultValues has not filled yet.
        if (!RaceData.ContainsKey("waiting_status") || (int)RaceData["waiting_status"] != 2)
        {
            RaceData["waiting_status"] = 4; //no matches canceled
            UploadData();
        }
    }

    void OnFailedToConnect()
    {
        if (Instance == null)
            return;

        // The scene decides which field gets error code 2: waiting_status for a failure in the
        // main menu, race_status for a failure anywhere else.
        if(SceneManager.GetActiveScene().name == Singleton.mainmenuScene)
        {
            RaceData["waiting_status"] = 2; //error
        } else
        {
            RaceData["race_status"] = 2; //error
        }
        UploadData();
    }

    void OnConnectionFail()
    {
        if (Instance == null)
            return;

        if(SceneManager.GetActiveScene().name == Singleton.mainmenuScene)
        {
            RaceData["waiting_status"] = 2; //error
        } else
        {
            RaceData["race_status"] = 2; //error
        }
        UploadData();
    }

    void SetBasicData()
    {
        if (Instance == null)
            return;

        // Runs inside UploadData just before serialising, so uptime reflects the send time.
        // player_id and player_level keep their empty or zero defaults when their managers are
        // absent.
        RaceData["uptime"] = Utils.Timestamp();
        if (Singleton<NetCacheDataManager>.Instance != null)
            RaceData["player_id"] = Singleton<NetCacheDataManager>.Instance.playerInfo._id;
        RaceData["player_name"] = Profile.GetProfile().GetUsername();
        if (ExperienceManager.Instance != null)
            RaceData["player_level"] = ExperienceManager.Instance.currentExpLevel.currentLevel;
    }

    void OnRaceStart()
    {
        if (Instance == null)
            return;

        RaceData["waiting_status"] = 1; //match found, success
        // Only records the race context; nothing is sent here. These values go out with whichever
        // later event calls UploadData.
        RaceData["track"] = LevelManager.Instance.GetLevel(SceneManager.GetActiveScene().name).FriendlyName;

        StoredCar car = CarManager.Instance.FindCar(GameManager.GlobalSettings.CarName);
        RaceData["car_name"] = car.carDisplayName;
        // Daily challenges take the upgrade total from the stored car itself; other modes get it
        // from CarManager by car name.
        int upgradecount = DailyChallengeHelper.Instance.IsDailyChallenge ? car.TotalUpgradeCount : CarManager.Instance.GetTotalUpgradeCount(GameManager.GlobalSettings.CarName);
        RaceData["car_upgradecount"] = upgradecount;
        RaceData["player_amount"] = GameRoom.CurrentRoom.TotalPlayerCount;

        switch (GameManager.Instance.Settings.raceType)
        {
            case GameManager.RaceType.RACINGLEAGUE:
                RaceData["race_mode"] = 1; //Racing league (careers)
                break;
            case GameManager.RaceType.DAILYCHALLENGE:
                RaceData["race_mode"] = 5; //Daily Race
                break;
            case GameManager.RaceType.TIMETRIAL:
                RaceData["race_mode"] = 3; //Time trial
                break;
            case GameManager.RaceType.SINGLERACE:
                RaceData["race_mode"] = 4; //Quick Race
                break;
            case GameManager.RaceType.CUSTOMRACE:
                RaceData["race_mode"] = 2; //Multiplayer
                break;
            case GameManager.RaceType.CUP_TRACK:
                RaceData["race_mode"] = 6; //Cup Mode
                break;
        }

        RaceData["start_time"] = Utils.Timestamp();
        RaceData["waiting_time"] = MatchmakingHelper.Instance.SearchTime;
        RaceData["race_id"] = MatchmakingHelper.Instance.GameId;
    }

	public void Event(string eventName, params object[] args)
	{
		// Logs the call, then invokes the static Java method named eventName on infoc_unity with
		// args. infoc_unity must already exist, which means InitGame has to have run.
		Debug.Log("infoc "+eventName+ Utils.GetStringList(args) );
		infoc_unity.CallStatic (eventName, args);
	}

	void OnApplicationPause(bool isPause)
	{
        // Only the instance that initialised infoc_unity reports.
        if (Instance != this)
            return;

		if(isPause)
			Event("onPause");
		else
			Event("onResume");
	}

    void OnApplicationQuit()
    {
        if (Instance != this)
            return;

        // onGameExit is sent first. A further report follows only when quitting during matchmaking
        // in the menu (waiting_status 3) or quitting outside the menu (race_status 3). Quitting
        // the menu while idle sends nothing more.
        Event("onGameExit");

        bool inMenu = SceneManager.GetActiveScene().name == Singleton.mainmenuScene;

        if (inMenu && MatchmakingHelper.Instance.IsMatchmaking)
        {
            RaceData["waiting_status"] = 3; //application quit while in mainmenu, matchmaking
            UploadData();
        } else if (!inMenu)
        {
            RaceData["race_status"] = 3; //Application quit while racing.
            UploadData();
        }
    }

    private void UploadData()
    {
        if (Instance == null)
            return;

        SetBasicData();

        // Pairs are joined as, for example, "race_status=4&result_rank=0" and sent with the
        // activity context to the fixed race table.
        List<string> list = new List<string>();
        foreach (KeyValuePair<string, object> pair in RaceData)
        {
            list.Add(pair.Key + "=" + pair.Value);
        }

        Event("reportNeituiSdkApp", SingletonHolder.instance_context, "skidstorm_games_racedata", string.Join("&", list.ToArray()), true);

        // Clearing the map afterwards keeps one report's outcome codes from leaking into the next
        // report.
        SetDefaultValues();
    }

    void OnReceiveStats(string table, string content)
    {
        if (Instance == null)
            return;

        int networkType = GetNetworkType();
        string android_id = GetAndroidId();

        // Appends the network type and the GetAndroidId value to the incoming content, so "a=1"
        // becomes "a=1&network=3&openudid=<id>". The result is sent to the table the caller named.
        content += "&network=" + networkType;
        content += "&openudid=" + android_id;
        Debug.Log("NetSDK stats, " + table + ": " + content);
        Event("reportNeituiSdkApp", SingletonHolder.instance_context, table, content, true);
    } 

    public int GetNetworkType()
    {
        // Without an instance this returns -1 instead of making the native query; GetAndroidId
        // below returns "-1" in the same case.
        if (Instance == null)
            return -1;

        return infoc_utils.CallStatic<int>("getNetworkState", SingletonHolder.instance_context);
    }

    public string GetAndroidId()
    {
        if (Instance == null)
            return "-1";

        return infoc_common.CallStatic<string>("getAndroidId", SingletonHolder.instance_context);
    }

    /// <summary>
    /// Interface to upload any combination of string in native SDK
    /// </summary>
    public void uploadInfoCData(string tableName, string content)
    {
        // Called by InfocManager and InfocInterstitialAds. Nothing is added here, so the content
        // must already be in its final form.
        if (Instance == null)
            return;

        Event("reportNeituiSdkApp", SingletonHolder.instance_context, tableName, content, true);
    }
}
