/*
 * Keeps the player's economy JSON from the server, held in memory and in PlayerPrefs under
 * "economyCache", and sends every economy action through one Purchase path. Each action builds a
 * JsonObject with an "action" key and sets the wait popup's header and content in shared static
 * fields, then calls Purchase. Purchase shows the popup and asks NetCheckCommand whether the
 * command runs locally. A local command is sent directly; otherwise account data is synced first.
 * On success the returned economy is stamped with the local time and written to LatestResponse,
 * whose setter saves it, raises the level and change events and checks popup messages. The
 * IntervalHelper getters turn sub-objects of the cached economy into timers that refill over time.
 */
using System;
using SimpleJson;
using UnityEngine;
using JsonResponse = Backend.JsonResponse;

public static class EconomyHelper
{
    /// <summary>
    /// These fields are shared by all actions: each action sets them just before calling Purchase,
    /// which reads them only when it shows the popup.
    /// </summary>
    private static string popupHeader   = string.Empty;
    private static string popupContent  = string.Empty;

    public static event Action OnEconomyChanged;
    public static event Action OnGainedLevel;

    private static JsonObject CachedResponse;
    public static JsonObject LatestResponse {
        get {
            // The economy is loaded lazily; with nothing saved yet, the default "{ }" gives an
            // empty object, so later lookups fall back to their defaults.
            if (CachedResponse == null) {
                var json    = PlayerPrefs.GetString("economyCache", "{ }");
                CachedResponse = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(json);            
            }
            return CachedResponse;
        }

        // The order matters: the new value is cached before the level check because
        // GetExperienceLevel reads "xp" back through LatestResponse. This requires
        // ExperienceManager.Instance to be set.
        set {
            CachedResponse = value;
            Save ();
            // OnGainedLevel fires on every set while the server reports gainedLevel, until
            // ResetLevel stores the current total XP; GetExperienceLevel then clears the flag.
            if (ExperienceManager.Instance.GetExperienceLevel().gainedLevel) {
                Debug.Log ("Gained level :)");
                if (OnGainedLevel != null) {
                    OnGainedLevel ();
                }
            }

            if ( PopupController.Instance != null ) {

                PopupController.Instance.CheckMessages ();
            }
            if(OnEconomyChanged != null)
                OnEconomyChanged();

            Debug.Log(value.ToString());
        }
    }

    public static void Save() {
        // Expects CachedResponse to have been loaded by the getter or assigned by the setter.
        PlayerPrefs.SetString("economyCache", CachedResponse.ToString());
    }

    /// <summary>
    /// Fetches the player from the server and stores its "economy" object. The callback runs
    /// whether or not the reply succeeded, and it takes no arguments.
    /// </summary>
    public static void Refresh(Action callback)
    {
        popupHeader     = I2.Loc.ScriptLocalization.Get("CONFIRMING");
        popupContent    = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");

        if (PopupController.Instance != null) {
            PopupController.Instance.ShowWaitForServer(popupHeader, popupContent);
        }

        // The decision uses "/login" with no input, whereas Purchase passes its input to the same
        // check.
        bool local = Singleton<NetCheckCommand>.Instance.isCommandBeOperatedAtLocal("/login", null);
        Action<Backend.JsonResponse> onReply = delegate(Backend.JsonResponse json) 
        {
            if (PopupController.Instance != null) {
                PopupController.Instance.Hide();
            }


            if(json.success)
            {
                JsonObject player = json.json.GetJson("player");

                var economy                   = player.GetJson("economy");
                // This stamp is the local time the economy arrived; LoadIntervalHelper uses it to
                // measure how long ago the server's timeSpent values were taken.
                economy["timestamp"]          = Utils.TimestampInt();

                // Answered by the server (neednetwork), on the save synced below: the device's save takes it too.
                if (!local) {
                    Singleton<NetCacheDataManager>.Instance.setEconomyJsonObject(economy, "Refresh");
                }
                LatestResponse = economy;
            }

            if(callback != null)
                callback();
        };
        if (local) {
            Backend.Instance.RefreshManual(onReply, 3);
            return;
        }
        // On a failed sync onReply still runs, so the popup is hidden and the callback is still
        // called.
        AfterSync(() => Backend.Instance.RefreshManual(onReply, 3), onReply);
    }

    /// <summary>
    /// For a request the server answers: the server answers on the save it last got, so the device's
    /// save goes first, then send runs; a failed sync answers onReply with "sync failed".
    /// </summary>
    private static void AfterSync(Action send, Action<JsonResponse> onReply) {
        Backend.Instance.SyncAccountData(delegate(bool synced) {
            if (synced) {
                send();
            } else {
                onReply(new JsonResponse("sync failed"));
            }
        });
    }

    public static void CurrencyConversion(string id, Action<JsonResponse> callback) {
        var input = new JsonObject();
        input["action"] = "conversion";
        input["type"] = id;

        popupHeader    = I2.Loc.ScriptLocalization.Get("CONFIRMING_PURCHASE");
        popupContent   = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");

        Purchase(input, callback);
    }

    public static void Skin(string car, string skin, Action<JsonResponse> callback) {
        var input = new JsonObject();
        input["car"] = car;
        input["action"] = "skin";
        input["type"] = skin;
        
        
        popupHeader    = I2.Loc.ScriptLocalization.Get("CONFIRMING_PURCHASE");
        popupContent   = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");
        Purchase(input, callback);
    }

    public static void Upgrade(string car, int slot, Action<JsonResponse> callback) {
        var input = new JsonObject();
        input["car"] = car;
        input["action"] = "upgrade";
        // For upgrade and unlock, "type" carries the slot number, whereas Skin sends a skin name
        // in the same key.
        input["type"] = slot;
        

        
        popupHeader    = I2.Loc.ScriptLocalization.Get("CONFIRMING_PURCHASE");
        popupContent   = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");
        Purchase(input, callback);
    }

    public static void Unlock(string car, int slot, Action<JsonResponse> callback) {
        var input = new JsonObject();
        input["car"] = car;
        input["action"] = "unlock";
        input["type"] = slot;
        

        popupHeader    = I2.Loc.ScriptLocalization.Get("CONFIRMING_PURCHASE");
        popupContent   = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");
        Purchase(input, callback);
    }

    public static void Inapp(string itemId, string receipt, Action<JsonResponse> callback) {
        var input = new JsonObject();
        input["action"] = "inapp";
        // The receipt is sent together with the Application.platform name.
        input["type"] = Application.platform.ToString();
        input["item"] = itemId;
        input["receipt"] = receipt;
        
        popupHeader    = I2.Loc.ScriptLocalization.Get("VALIDATING_PURCHASE");
        popupContent   = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");
        Purchase(input, callback);
    }

    public static void ClaimChest(string chestType, bool isUpgraded, bool isVideoUpgrade, Action<JsonResponse> callback)
    {
        var input = new JsonObject();
        input["action"]         = "chest";
        input["type"]           = "claim";
        input["chestType"]      = chestType;
        input["isUpgraded"]     = isUpgraded;
        input["isVideoUpgrade"] = isVideoUpgrade;

        popupHeader  = I2.Loc.ScriptLocalization.Get("VALIDATING_CHEST");
        popupContent = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");

        // showPopup is false, so the header and content set above are stored but not shown;
        // DailyChallenge, BonusChest and ConsumeChestOpenVideo do the same.
        Purchase(input,callback,false);
    }
    
	public static void DailyChallenge(float time, Action<JsonResponse> callback)
	{
	    var input= new JsonObject();

        input["action"] = "dailychallenge";
        input["time"]   = time;

        popupHeader = I2.Loc.ScriptLocalization.Get("VALIDATING_CHALLENGE");
        popupContent = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");

        Purchase(input,callback,false);
	}

    public static void BeginnerLeague(int placement, Action<JsonResponse> callback)
    {
        var input = new JsonObject();

        input["action"] = "beginnerleague";
        input["placement"] = placement;

        popupHeader = I2.Loc.ScriptLocalization.Get("CONFIRMING");
        popupContent = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");

        Purchase(input, callback);
    }


    public static void ConsumeChestBoost(Action<JsonResponse> callback)
    {
        var input = new JsonObject();
        input["action"] = "useChestBoost";

        popupHeader = I2.Loc.ScriptLocalization.Get("CONFIRMING");
        popupContent = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");

        Purchase(input, callback);
    }


    /// <summary>
    /// With updateEconomy false, a successful reply still reaches NetCacheDataManager (for a remote
    /// command) and the daily-challenge flag, but LatestResponse is not set, so nothing is saved
    /// and no events fire.
    /// </summary>
    public static void Purchase(JsonObject input, Action<JsonResponse> callback, bool showPopup = true, bool updateEconomy = true) {
        if (PopupController.Instance != null && showPopup) {
            PopupController.Instance.ShowWaitForServer(popupHeader, popupContent);
        }
        bool local = Singleton<NetCheckCommand>.Instance.isCommandBeOperatedAtLocal("/economy/purchase", input);
        Action<JsonResponse> onReply = delegate(Backend.JsonResponse json) {
            if (PopupController.Instance != null && showPopup) {
                PopupController.Instance.Hide();
            }

            if(json.success) 
            {
                JsonObject economyJson = null;
                // When the command is not handled locally, the economy is rebuilt through the
                // economy type and re-parsed from its text form; keys it does not model are kept.
                if (!local)
                {
                    economyJson = new JsonObject();
                    economy e = new economy();
                    e.initWithJsonObject(json.json.GetJson("economy"));
                    e.writeToJson(economyJson);

                    economyJson = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(economyJson.ToString());
                    foreach (var kv in json.json.GetJson("economy")) { if (!economyJson.ContainsKey(kv.Key)) economyJson[kv.Key] = kv.Value; }
                    // The server answered on the device's save, so its economy becomes the save.
                    Singleton<NetCacheDataManager>.Instance.setEconomyJsonObject(economyJson, "/economy/purchase");
                }else{
                    economyJson = json.json.GetJson("economy");
                }
                economyJson["timestamp"] = Utils.TimestampInt();


                // This check runs even when updateEconomy is false.
                if (economyJson.GetBool("dailyChallengeCompleted")) {

                    DailyChallengeHelper.Instance.SetCompleted(true);
                }

                // Check whether this was stuff that updates ecnonomy info
                if (updateEconomy) {
                    LatestResponse = economyJson;
                    Debug.Log("/economy/purchase response: " + economyJson.ToString());
                }
            }

            if (callback != null) {
                // The callback runs after the economy is stored, and it runs for failed replies
                // too.
                callback(json);
            }
        };
        if (local) {
            Backend.Instance.BackendPurchase(input, onReply);
            return;
        }
        AfterSync(() => Backend.Instance.BackendPurchase(input, onReply), onReply);
    }

    /// <summary>
    /// A counter that refills by one every intervalSeconds, from lastValue up to maxValue, with
    /// extraValue added on top. Example: lastValue 2, maxValue 5, intervalSeconds 600, 1500 seconds
    /// spent, extraValue 1: 2 + 1500/600 = 4, min(4, 5) = 4, and 4 + 1 = 5.
    /// </summary>
    public class IntervalHelper {
        public int lastValue;
        public int maxValue;
        public int lastUpdate;
        public int intervalSeconds;
        public bool infiniteValue;
        public bool isInfiniteTimed;
        public int extraValue;
        /// <summary>
        /// Until LoadIntervalHelper runs, this is the time the helper was created.
        /// </summary>
        public DateTime infiniteEnds = DateTime.Now;

        public int getValue() {
            int timeSpent = getTimeSpent();
            // Math.Max(1, …) keeps a zero interval from dividing by zero; with an interval of 0,
            // the value grows by one each second spent.
            return Mathf.Min(lastValue + timeSpent / Math.Max(1, intervalSeconds), maxValue) + extraValue;
        }

        public int getNextUpdate() {
            // Adds the time left in the current interval; with interval 600 and 1500 spent, 1500 %
            // 600 = 300, so the next update is 300 seconds away. It reports a next tick even when
            // the value is already at maxValue.
            return Utils.TimestampInt() + (intervalSeconds - getTimeSpent() % Math.Max(1, intervalSeconds));
        }

        public int getTimeLeft() {
            return getNextUpdate() - Utils.TimestampInt();
        }

        public int getTimeSpent() {
            return Utils.TimestampInt() - lastUpdate;
        }
    }

    private static IntervalHelper boost = new IntervalHelper();
    /// <summary>
    /// Rebuilds lastUpdate so that getTimeSpent counts the server's timeSpent plus the time since
    /// the economy was stamped. Example: timeSpent 100 and a stamp 50 seconds old give lastUpdate =
    /// now − 150, so getTimeSpent returns 150. A missing lastValue or maxValue defaults to 5.
    /// </summary>
    private static void LoadIntervalHelper(JsonObject json, ref IntervalHelper helper) {
        // Time that the backend is thinking that has passed
        // timeSpent = now() - helper.lastUpdate

        // Local time that the client thinks the backend has spent.
        // timeWeKnow = now() - json.timestamp
        
        int timestamp   = LatestResponse.GetInt("timestamp", 0);
        // If the cache has no "timestamp", the stamp falls back to 0.
        int timeWeKnow  = Utils.TimestampInt() - timestamp;
        int timeSpent   = (int)json.GetDouble("timeSpent", 0.0d);

        // Only the sign of this value is used: isInfiniteTimed is true when it is positive. The
        // division truncates, so a stored value of 999 gives 0 and false.
        int millisecondsLeft    = (int)(json.GetLong("infiniteValueEnds", 0) / 1000f);
        int infiniteTimeLeft    = json.GetInt("infiniteTimeLeft", 0);
        
        helper.intervalSeconds  = json.GetInt("intervalSeconds", 0);
        helper.lastUpdate       = Utils.TimestampInt() - timeSpent - timeWeKnow;
        helper.lastValue        = json.GetInt("lastValue", 5);
        helper.maxValue         = json.GetInt("maxValue", 5);
        helper.infiniteValue    = json.GetBool("infiniteValue");
        helper.isInfiniteTimed  = millisecondsLeft > 0;
        helper.extraValue       = json.GetInt("extraValue");
        // The remaining time is shortened by the age of the cached economy, so infiniteEnds is
        // fixed on the local clock.
        helper.infiniteEnds     = System.DateTime.Now.AddSeconds(infiniteTimeLeft - timeWeKnow);
                
        
    }

    /// <summary>
    /// Each getter reloads its shared static helper from the current LatestResponse and returns
    /// that same instance, so a reference held by the caller changes on the next call.
    /// </summary>
    public static IntervalHelper GetChestBoost() {
        var boostJson = LatestResponse.GetJson("chestBoost");
        LoadIntervalHelper(boostJson, ref boost);
        return boost;
    }
    
    private static IntervalHelper freeDisconnects = new IntervalHelper();
    public static IntervalHelper GetFreeDisconnects() {
        var boostJson = LatestResponse.GetJson("freeDisconnects");
        LoadIntervalHelper(boostJson, ref freeDisconnects);
        return freeDisconnects;
    }
    
	private static IntervalHelper freeDiamonds = new IntervalHelper();
	public static IntervalHelper GetFreeDiamonds() {

	    var boostJson = LatestResponse.GetJson("freeDiamonds");   

		LoadIntervalHelper(boostJson, ref freeDiamonds);
	    return freeDiamonds;
	}

    private static IntervalHelper chestOpenVideos = new IntervalHelper();
    public static IntervalHelper GetChestOpenVideos() {

        var boostJson = LatestResponse.GetJson("openChestVideos");   

        LoadIntervalHelper(boostJson, ref chestOpenVideos);
        return chestOpenVideos;
    }

    /// <summary>
    /// Shows the popup and updates the economy, unlike BonusChest and ConsumeChestOpenVideo.
    /// </summary>
    public static void FreeDiamonds(System.Action<JsonResponse> callback) {

        JsonObject json = new JsonObject()
                { 
                    {"action", "freeDiamonds"},
                };

        popupHeader    = I2.Loc.ScriptLocalization.Get("CONFIRMING");
        popupContent   = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");

        Purchase(json,callback);

    }

    public static void BonusChest(System.Action<JsonResponse> callback) {
        
        JsonObject json = new JsonObject()
                { 
                    {"action", "bonusChest"},
                };

        popupHeader    = I2.Loc.ScriptLocalization.Get("CONFIRMING");
        popupContent   = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");
        
        Purchase(json,callback,false);
    }

    /// <summary>
    /// Runs with no popup and no economy update; a failure is only logged. For a remote command,
    /// the reply still reaches NetCacheDataManager.
    /// </summary>
    public static void ConsumeChestOpenVideo() {

        JsonObject json = new JsonObject()
        { 
            {"action", "chestOpenVideo"},
        };

        Purchase(json, delegate(JsonResponse result)
        {

            if (result.success == false)
            {

                Debug.LogError("ConsumeChestOpenVideo error");

            }

        },false,false);
    }

}
