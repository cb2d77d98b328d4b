/*
 * Wraps the game's HTTP backend as a scene singleton: Awake resolves the server host to an IPv4
 * address, GetLoginJson builds a signed credential object, and most endpoint methods build a JSON
 * body and send it through RequestJSON. RequestJSON refuses most paths until a token exists, lets
 * a command checker take over a request, normalises the URL and hands the request to HttpHelper.
 * HandleResponse then scans each reply for ban, cheat and account-in-use errors before wrapping it
 * in a JsonResponse for the caller. Refresh, which Login calls, stores the token, server clock
 * offset, profile and economy in static and instance state that later requests and other systems
 * read. Save and load calls send and receive CLZF2-compressed binary archives, and LoadShared and
 * the binary part of Load call HttpHelper directly.
 */
using CM_Social;
using DG.Tweening;
using I2.Loc;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;
using UnityEngine.SocialPlatforms;

/// <summary>
/// Found lazily through Instance; static events and flags carry login and account state for the
/// rest of the game, while instance fields hold server settings, the device id and tokens.
/// </summary>
public class Backend : UnityEngine.MonoBehaviour
{
    public enum DeviceType
    {
        NORMAL,
        TEST_DEVICE
    }

    /// <summary>
    /// Uniform result of a backend call: success comes from the body's status being "ok",
    /// connectionError marks a null body, and errorCode is filled only for failed replies that
    /// carry a code.
    /// </summary>
    public class JsonResponse
    {
        public bool success;

        public bool connectionError;

        /// <summary>
        /// HTTP status of the request; SyncAccountData reports success by testing this for 200
        /// rather than by testing the body.
        /// </summary>
        public int httpstatus;

        public int errorCode;

        public SimpleJson.JsonObject json = new SimpleJson.JsonObject();

        public string message = string.Empty;

        /// <summary>
        /// Builds a failure without any network call: success and connectionError stay false, and
        /// json keeps the empty object from its initialiser, so callers can read keys from it
        /// without a null check.
        /// </summary>
        public JsonResponse(string errorMessage)
        {
            this.message = errorMessage;
        }

        /// <summary>
        /// Example: {"status":"ok","message":"hi"} gives success true and message "hi";
        /// {"status":"error","code":"7"} gives success false and errorCode 7. A missing status key
        /// or a non-numeric code throws inside the try, which leaves success false but keeps json
        /// and any message already read.
        /// </summary>
        public JsonResponse(SimpleJson.JsonObject response, string url, int status = 200)
        {
            this.httpstatus = status;
            if (response != null)
            {
                this.json = response;
                try
                {
                    if (response.ContainsKey("message"))
                    {
                        this.message = response["message"].ToString();
                    }
                    this.success = (response["status"].ToString() == "ok");
                    if (!this.success && response.ContainsKey("code"))
                    {
                        this.errorCode = int.Parse(response["code"].ToString());
                    }
                }
                catch (Exception)
                {
                    this.success = false;
                }
            }
            else
            {
                // A null body is recorded as a connection error, although the status argument is
                // still stored.
                this.json = new SimpleJson.JsonObject();
                this.success = false;
                this.connectionError = true;
            }
        }

        public override string ToString()
        {
            return (this.json != null) ? this.json.ToString() : "null";
        }
    }

    /// <summary>
    /// Result of Load and LoadShared; data holds decompressed bytes. In Load, success with null
    /// data means the cloud version was not newer than the caller's, and success with an empty
    /// array means no cloud save exists.
    /// </summary>
    public class LoadResult
    {
        public bool success;

        public int version;

        public byte[] data;
    }


    public static bool LoginFailed;

    /// <summary>
    /// Raised after every Login attempt with its success flag, before the caller's own callback
    /// runs.
    /// </summary>
    public static event Action<bool> OnLogin;

    /// <summary>
    /// Raised with true only when a /newlogin reply succeeds, before the local cache is reloaded
    /// and merged.
    /// </summary>
    public static event Action<bool> OnNewLogin;

	public static event Action<SimpleJson.JsonObject> OnProfileUpdated;

	public static event Action<SimpleJson.JsonObject> OnGetDomainList;

    /// <summary>
    /// Arguments are the reply's success, the round trip in milliseconds, and the server field of
    /// the reply's match object.
    /// </summary>
    public static event Action<bool, int, string> OnMatchmakingRequest;

    public static bool HasLoggedIn { get; set; }

    public static bool IsOldVersion { get; private set; }

    public static bool ForceUpdate { get; private set; }

    /// <summary>
    /// Reset to Normal by Awake and by each Login; HandleResponse moves it to Banned or InUse when
    /// a reply carries those errors.
    /// </summary>
    public static AccountState AccountStates { get; set; }

    /// <summary>
    /// Set by HandleResponse when a reply reports cheating, and cleared at the start of each Login.
    /// </summary>
    public static bool YouAreCheat { get; set; }

    public static string Message { get; private set; }

    /// <summary>
    /// Milliseconds from the start of Login until Refresh's reply arrived, measured with
    /// DateTime.UtcNow.
    /// </summary>
    public static int LastLoginResponseTime { get; private set; }

    /// <summary>
    /// Set whenever Instance has to look the object up, and cleared by a successful /newlogin. A
    /// successful /login that finds it still set pushes cached data to the server once and then
    /// clears it.
    /// </summary>
    public static bool BFirstOpenGame { get; set; }

    /// <summary>
    /// Set during /newlogin handling when the server economy had no career entries and the player
    /// is not new, which is the case where local career stars are copied into the economy.
    /// </summary>
    public static bool bIsNeedMergeCareerData { get; set; }

    private static Backend _instance;

    /// <summary>
    /// Lookup repeats on every access until FindObjectOfType finds a Backend, and each such lookup
    /// also sets BFirstOpenGame; with no Backend in the scene it returns null.
    /// </summary>
    public static Backend Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<Backend>();
                BFirstOpenGame = true;
            }
            return _instance;
        }
        private set
        {
            _instance = value;
        }
    }

    /// <summary>
    /// Falls back to the platform social user id when no id is passed.
    /// </summary>
    public static string GetSocialLocalUserId(string id = null)
    {
        return id == null ? Social.localUser.id : id;
    }

    public DeviceType deviceType = DeviceType.NORMAL;

    /// <summary>
    /// Base for all request paths. OnResolve later swaps its host for a resolved IPv4 address, so
    /// reads after resolution may see an IP rather than a host name.
    /// </summary>
    public string ServerUrl = "http://api.racegame.example";

    public string OverrideDeviceId = string.Empty;

    public string OverrideMultiplayerVersion = string.Empty;

    public string WebFacebookLoginURL = "https://backend.racegame.example/fblogin/";

    /// <summary>
    /// Appended before hashing the stored password, the login fields and request bodies in
    /// GetLoginJson.
    /// </summary>
    public string requestSalt = string.Empty;

    /// <summary>
    /// Used only to hash the device id in OpenWebFacebookLogin.
    /// </summary>
    public string webFacebookSalt = string.Empty;

    public int Protocol = 2;

    /// <summary>
    /// Set from the login reply in Refresh; while it is empty, RequestJSON refuses every path
    /// outside its allow list.
    /// </summary>
    public string Token { get; private set; }

    private string _sessionTokenTmp = null;

    /// <summary>
    /// A 16-character random string created on first read and kept for the object's lifetime. It is
    /// sent as the scene field during a real login and is promoted to SessionToken when that login
    /// succeeds.
    /// </summary>
    public string SessionTokenTmp
    {
        get
        {
            if (string.IsNullOrEmpty(_sessionTokenTmp) == true)
            {
                _sessionTokenTmp = Utils.GetRandomString(16);
            }
            return _sessionTokenTmp;
        }
    }

    private string _sessionToken = string.Empty;

    /// <summary>
    /// Persisted through SystemSafety under a fixed key so it survives restarts, and read back
    /// lazily whenever the cached field is empty.
    /// </summary>
    public string SessionToken
    {
        get
        {
            if (System.String.IsNullOrEmpty(_sessionToken))
            {
                _sessionToken = SystemSafety.GetValue<string>("Key_sessionToken", null);
            }
            return _sessionToken;
        }

        private set
        {
            _sessionToken = value;
            SystemSafety.SetValue<string>("Key_sessionToken", value);
        }
    }

    /// <summary>
    /// Only clears the logged-in flag; Token and SessionToken keep their values.
    /// </summary>
    public void ResetTokens()
    {
        HasLoggedIn = false;
    }

    /// <summary>
    /// A non-empty override wins, otherwise the application version. It is part of the login hash,
    /// so changing it changes the signature the server receives.
    /// </summary>
    public string MultiplayerVersion
    {
        get
        {
            if (!string.IsNullOrEmpty(this.OverrideMultiplayerVersion))
            {
                return this.OverrideMultiplayerVersion;
            }
            return Application.version;
        }
    }

    private string _dev = null;

    /// <summary>
    /// Resolved once and cached. A testclient command-line argument gives a new random id each run,
    /// a non-empty OverrideDeviceId comes next, and otherwise the stored backend_device preference
    /// is used, defaulting to the hardware id. Only the setter writes the preference, so reading
    /// the default does not persist it.
    /// </summary>
    public string myDevice
    {
        get
        {
            if (string.IsNullOrEmpty(this._dev))
            {
                long millis = Utils.TimestampMillis();
                if (CommandLineHelper.HasCommandlineArgument("testclient"))
                {
                    Debug.Log("Using test device id!");
                    this._dev = "client_test" + Utils.GetRandomString(10) + millis.ToString();
                }
                else if (!string.IsNullOrEmpty(this.OverrideDeviceId))
                {
                    Debug.Log("Using overrided device id!");
                    this._dev = this.OverrideDeviceId;
                }
                else
                {
                    this._dev = PlayerPrefs.GetString("backend_device", SystemInfo.deviceUniqueIdentifier);
                }
            }
            return this._dev;
        }

        set
        {
            this._dev = value;
            PlayerPrefs.SetString("backend_device", value);
        }
    }

    /// <summary>
    /// Server time minus local Utils.TimestampInt, set from serverTime in Refresh; zero until a
    /// login succeeds.
    /// </summary>
    public int ServerTimeDifference { get; private set; }

    /// <summary>
    /// Example: local 1000 with a server-reported 1030 at login gives a difference of 30, so this
    /// later reads the local time plus 30.
    /// </summary>
    public int ServerTimeStamp
    {
        get
        {
            return Utils.TimestampInt() + this.ServerTimeDifference;
        }
    }

    /// <summary>
    /// When ServerUrl matches one of these, BackendURL sends matchmaking paths to a fixed host
    /// instead of ServerUrl.
    /// </summary>
    private string[] LocalServers = new string[]
    {
        "192.168.1.95",
        "10.0.75.1"
    };

    /// <summary>
    /// Same redirection as LocalServers, but to a different fixed matchmaking host.
    /// </summary>
    private string[] CheetahLocalServers = new string[]
    {
        "10.60.81.59:8081"
    };

    /// <summary>
    /// Only the object that Instance resolves to initialises state, so a second Backend in the
    /// scene skips this. Host resolution only starts here, so requests sent before OnResolve
    /// finishes use ServerUrl as it was configured.
    /// </summary>
    private void Awake()
    {
        if (Instance == this)
        {
            HasLoggedIn = false;
            AccountStates = AccountState.Normal;
            GetServerIP();
            Debug.Log("Using backend url: " + ServerUrl);
            Debug.Log("Real device: " + SystemInfo.deviceUniqueIdentifier + ", MyDevice: " + myDevice + ", Player.Me: " + MyPlayer.Me.DeviceID);
        }
    }

    /// <summary>
    /// In develop builds a stored DIY_SERVER_IP replaces the URL whose host is looked up, but
    /// OnResolve still rewrites the host of ServerUrl itself with the result. Whichever value is
    /// used must parse as an absolute URI for new Uri to accept it.
    /// </summary>
    private void GetServerIP()
    {
        string url = ServerUrl;
        if (GameConfig.DevelopOption)
        {
            string ip = SystemSafety.GetValue<string>("DIY_SERVER_IP", null);
            if (!string.IsNullOrEmpty(ip))
            {
                url = ip;
            }
        }
        string host = new Uri(url).Host;

        // The lookup is asynchronous and OnResolve runs as its callback, away from the main
        // thread.
        Dns.BeginGetHostEntry(host, new AsyncCallback(OnResolve), null);
    }

    public static bool IsIpAddress(string hostName)
    {
        string host;
        try
        {
            host = new Uri(hostName).Host;
        }
        catch
        {
            host = hostName;
        }
        return IPAddress.TryParse(host, out IPAddress _);
    }

    public static string GetIPFromDns(string hostName)
    {
        if (string.IsNullOrEmpty(hostName))
        {
            Debug.LogFormat("Error parsing host name IsNullOrEmpty");
            return hostName;
        }
        try
        {
            string host;
            try
            {
                host = new Uri(hostName).Host;
            }
            catch
            {
                host = hostName;
            }

            IPHostEntry ipHostEntry = Dns.GetHostEntry(host);
            if (ipHostEntry != null && ipHostEntry.AddressList != null)
            {
                foreach (var item in ipHostEntry.AddressList)
                {
                    if (item.AddressFamily == AddressFamily.InterNetwork)
                    {
                        hostName = hostName.Replace(host, item.ToString());
                        return hostName;
                    }
                }
            }
            Debug.LogFormat("Error parsing host name: {0}, use hostName", hostName);
            return hostName;
        }
        catch (Exception)
        {
            Debug.LogFormat("Exception Error parsing host name: {0}, use hostName", hostName);
            return hostName;
        }

    }

    /// <summary>
    /// Takes the first IPv4 entry only, so a result with only IPv6 addresses counts as a failure.
    /// On any error it schedules GetServerIP again after one second through the main-thread
    /// dispatcher, because Invoke is a MonoBehaviour call, and this repeats until a lookup
    /// succeeds.
    /// </summary>
    private void OnResolve(IAsyncResult ar)
    {
        try
        {
            IPHostEntry result = Dns.EndGetHostEntry(ar);
            bool hasIp = false;
            foreach (IPAddress ip in result.AddressList)
            {
                if (AddressFamily.InterNetwork == ip.AddressFamily)
                {
                    // ServerUrl is read afresh here, so a develop override changes only the name
                    // looked up, not the URL being rewritten.
                    string hostOld = new Uri(ServerUrl).Host;
                    Debug.Log("Old host:" + hostOld + ", new ip: " + ip);
                    ServerUrl = ServerUrl.Replace(hostOld, ip.ToString());
                    Debug.Log("New server url with ip: " + ServerUrl);
                    hasIp = true;
                    break;
                }
            }
            if (!hasIp)
            {
                throw new Exception("Ip not found");
            }
        }
        catch (Exception ex)
        {
            Debug.LogError(ex.Message);
            UnityThreadDispatcher.RunOnMainThread(()=>
            {
                Invoke("GetServerIP", 1);
            });
        }
    }

    public SimpleJson.JsonObject GetLoginJson(SimpleJson.JsonObject parameters, bool forceUseDevice = false)
    {
        return GetLoginJson(parameters != null ? parameters.ToString() : null, forceUseDevice);
    }

    /// <summary>
    /// Builds the credential object. Identity is the Facebook id, the social id or the device id,
    /// chosen by the new login type unless forceUseDevice is set; during a real login the live SDK
    /// id is used, otherwise the remembered CurLoggedID. The hash signs identity, platform,
    /// timestamp and version with the salt, and request_hash signs the body text when one is given.
    /// </summary>
    public SimpleJson.JsonObject GetLoginJson(string parameters = null, bool forceUseDevice = false)
    {
        // Login stores the profile id under backend_password after a successful login, and that
        // value is hashed here as pass.
        string password = PlayerPrefs.GetString("backend_password", string.Empty);
        int platform = (int)Application.platform;
        long timestamp = Utils.Timestamp();
        string pass = Utils.MD5(password + requestSalt);

        string loggedInId = null;

        SimpleJson.JsonObject login = new SimpleJson.JsonObject();
        Debug.Log("dev : forceUseDevice is " + forceUseDevice + " NewLoggedInType is " + AccountHelper.NewLoggedInType);
        if (!forceUseDevice && AccountHelper.NewLoggedInType == AccountHelper.LoginType.FACEBOOK)
        {
            string facebookId = AccountHelper.OnRealLogin ? Facebook.Unity.AccessToken.CurrentAccessToken.UserId : AccountHelper.CurLoggedID;
            login["facebook"] = facebookId;
            loggedInId = facebookId;
        }
        else if (!forceUseDevice && AccountHelper.NewLoggedInType == AccountHelper.LoginType.SOCIAL)
        {
            string socialId = AccountHelper.OnRealLogin ? Social.localUser.id : AccountHelper.CurLoggedID;
            login["social"] = socialId;
            loggedInId = socialId;
        }
        else
        {
            login["device"] = myDevice;
            loggedInId = myDevice;
        }

        string hash = Utils.MD5(loggedInId + platform.ToString() + timestamp.ToString() + MultiplayerVersion + requestSalt);

        login["realDevice"] = SystemInfo.deviceUniqueIdentifier;
        login["platform"] = platform;
        login["timestamp"] = timestamp;
        login["version"] = MultiplayerVersion;
        login["realversion"] = Application.version;
        login["hash"] = hash;
        login["pass"] = pass;
        login["protocol"] = Protocol;
        login["token"] = Token;
        // Carries the fresh temporary token during a real login and the persisted session token
        // otherwise; Refresh promotes the temporary one when the login succeeds.
        login["scene"] = AccountHelper.OnRealLogin ? SessionTokenTmp : SessionToken;
        if (!string.IsNullOrEmpty(parameters))
        {
            login["request_hash"] = Utils.MD5(parameters + requestSalt);
        }
        return login;
    }

	private string BackendURL(string path)
	{
		string url = ServerUrl + path;
		if (path.Contains("matchmaking"))
		{
			if (MyExtensions.Contains(ServerUrl, LocalServers))
			{
				url = "http://api.racegame.example" + path;
				Debug.Log("Using custom ServerUrl for " + path + " = " + url);
			}
            else
            {
                if (MyExtensions.Contains(ServerUrl, CheetahLocalServers))
                {
                    url = "http://10.60.81.59:8080" + path;
                    Debug.Log("Using custom ServerUrl for " + path + " = " + url);
                }
            }
        }
		// fix url to always have a single / at the start of the path
		url = url.Replace("//", "/");
		url = url.Replace(":/", "://");
		// in case we ever add a / in the end of ServerUrl, lets remove it
		if (url.EndsWith("/"))
		{
			url = url.Substring(0, url.Length - 1);
		}
		return url;
	}

	private string ParseServerUrl(SimpleJson.JsonObject json)
	{
		string host = json.GetString("host", string.Empty);
		int port = json.GetInt("port", 0);
		string url = host + ":" + port;
		if (!url.StartsWith("http"))
		{
			url = "https://" + url;
		}
		return url;
	}

	/// <summary>
	/// Needs status "error" and a message of exactly ACCOUNT_IN_USE.
	/// </summary>
	public static bool CheckAccountInUse(SimpleJson.JsonObject response)
	{
		return response != null && response.GetString("status", string.Empty) == "error" && response.GetString("message", string.Empty) == "ACCOUNT_IN_USE";
	}

	/// <summary>
	/// Case-sensitive substring search in the message, so extra text around the phrase still counts
	/// as a ban.
	/// </summary>
	public static bool CheckBanned(SimpleJson.JsonObject response)
	{
		return response != null && response.GetString("status", string.Empty) == "error" && response.GetString("message", string.Empty).IndexOf("You are banned") != -1;
	}

	public static bool CheckCheat(SimpleJson.JsonObject cheatResponse)
	{
		return cheatResponse != null && cheatResponse.GetString("status", string.Empty) == "error" && cheatResponse.GetString("message", string.Empty).IndexOf("you are cheat") != -1;
	}

	/// <summary>
	/// Runs for each reply sent through RequestJSON. The three checks are independent, so one reply
	/// can set several flags, and all run before the callback so it sees the updated AccountStates
	/// and YouAreCheat. A cheat reply loads the main menu scene and still calls back.
	/// </summary>
	private void HandleResponse(WebRequest req, Action<JsonResponse> callback)
	{
		SimpleJson.JsonObject jsonObject = req.ResponseText.ToJson();
		if (CheckBanned(jsonObject))
		{
			AccountStates = AccountState.Banned;
			Debug.LogException(new Exception("You are banned for " + Utils.GetUrlPath(req.Url) + " in " + SceneManager.GetActiveScene().name));
		}
		if (CheckCheat(jsonObject))
		{
			YouAreCheat = true;
			SceneManager.LoadScene(Singleton.mainmenuScene);
		}
		// The request token holds a session token before a "~~" separator. The account is marked
		// in use only when that prefix equals the current SessionToken, so a reply sent under a
		// different session token does not change the state.
		if (CheckAccountInUse(jsonObject) && req.Token.IndexOf("~~") != -1)
		{
			string requestSessionToken = req.Token.Substring(0, req.Token.IndexOf("~~"));
			if (requestSessionToken == SessionToken)
			{
				AccountStates = AccountState.InUse;
				Debug.LogException(new Exception("Account in use for " + Utils.GetUrlPath(req.Url) + " in " + SceneManager.GetActiveScene().name));
			}
		}
		if (callback != null)
		{
			callback(new JsonResponse(jsonObject, req.Url, req.HttpStatus));
		}
	}

	/// <summary>
	/// Without a token only allow-listed paths go out (login, region, news, account lookup, bind,
	/// status, shared load, highscore lists); any other path fails at once with the message "no
	/// token" and no network call. Matching is by substring, so "/login" also lets "/newlogin"
	/// through.
	/// </summary>
	public void RequestJSON(string url, SimpleJson.JsonObject parameters, Action<JsonResponse> callback, WWWForm form = null)
	{
		if (string.IsNullOrEmpty(Token) && !url.Contains("/newlogin") && !url.Contains("/login") && !url.Contains("/region") && !url.Contains("/news") && !url.Contains("/get/accounts") && !url.Contains("/bind") && !url.Contains("/status") && !url.Contains("/load/shared") && !url.Contains("/highscores/list"))
		{
			Debug.LogError("Skip request to " + url + " because no token exists");
			if (callback != null) callback(new JsonResponse("no token"));
			return;
		}

        // A true result means the command checker took the request over, so no network call is
        // made and HandleResponse does not run.
        bool handled = Singleton<NetCheckCommand>.Instance.checkCommand(url, parameters, callback);
        if (handled)
        {
            return;
        }

        // The path is escaped with its slashes kept, joined to the base by BackendURL, then
        // decoded again before sending.
        url = UnityEngine.WWW.EscapeURL(url).Replace("%2f", "/");
		url = BackendURL(url);
		url = HttpUtility.UrlDecode(url);
		Dictionary<string, string> dict = new Dictionary<string, string>();
		if (form != null)
		{
			if (parameters != null)
			{
				form.AddField("json", parameters.ToString());
			}
			// A multipart form needs its generated boundary in the content type, so the type is
			// copied from the form's own headers; the JSON body travels as the form's json field.
			dict["content-type"] = form.headers["Content-Type"];
			HttpHelper.Instance.Request(url, form.data, dict, delegate(WebRequest req)
			{
				HandleResponse(req, callback);
			});
		}
		else
		{
			// Without a form the JSON text is sent as UTF-8 bytes, or with no body when parameters
			// is null.
			byte[] bytes = (parameters != null) ? Encoding.UTF8.GetBytes(parameters.ToString()) : null;
			HttpHelper.Instance.Request(url, bytes, dict, delegate(WebRequest req)
			{
				HandleResponse(req, callback);
			});
		}
	}

	/// <summary>
	/// Set when Refresh or RefreshManual starts and cleared when its reply arrives.
	/// </summary>
	private bool refreshing = false;

	private float refreshStart;

	/// <summary>
	/// Reports a refresh in progress for at most 10 seconds after it started, so a reply that never
	/// arrives stops counting after that.
	/// </summary>
	public bool Refreshing()
	{
		if (!refreshing || Time.realtimeSinceStartup - refreshStart > 10f)
		{
			return false;
		}
		return refreshing;
	}

	/// <summary>
	/// Uploads the archive stored by the last successful /newlogin to /data/sync; with no stored
	/// archive it reports true at once. The callback reports whether the HTTP status was 200, not
	/// the body's status, so an error body delivered with 200 still gives true.
	/// </summary>
	public void SyncAccountData(Action<bool> callback)
	{
		string accountJsonStr = SystemSafety.GetValue<string>("playerarchiving", null);
        Debug.Log("dev : 同步数据" + (string.IsNullOrEmpty(accountJsonStr) ? 0 : accountJsonStr.Length));
		if (string.IsNullOrEmpty(accountJsonStr))
		{
			if (callback != null)
			{
				callback(true);
			}
		}
		else
		{
			SimpleJson.JsonObject json = accountJsonStr.ToJson();
			RequestJSON("/data/sync", json, delegate(JsonResponse response)
			{
                Debug.Log("dev /data/sync response : " + response);
                if (response.success && response.json.ContainsKey("player"))
                {
                    SimpleJson.JsonObject playerInfo = response.json.GetJson("player");
                    int rank = playerInfo.GetInt("rank", 0);
                    int legendaryTrophies = playerInfo.GetInt("legendaryTrophies", 0);

                    // Only rank and legendary trophies are taken from the reply, and the cache is
                    // reloaded, patched and written back only when either of them differs.
                    if (rank != Singleton<NetCacheDataManager>.Instance.getRank() ||
                        legendaryTrophies != Singleton<NetCacheDataManager>.Instance.getLegendaryTrophie())
                    {
                        Singleton<NetCacheDataManager>.Instance.readJson("SyncAccountData");
                        Singleton<NetCacheDataManager>.Instance.setRank(rank);
                        Singleton<NetCacheDataManager>.Instance.setLegendaryTrophie(legendaryTrophies);
                        Singleton<NetCacheDataManager>.Instance.writeJson(true, "SyncAccountData");
                    }
                }

				if (callback != null)
				{
					callback(response.httpstatus == 200);
				}
			}, null);
		}
	}

	/// <summary>
	/// Chooses /login when offline data has already been synced and this is not a real login,
	/// otherwise /newlogin. On success it stores token, clock offset, profile, player id and
	/// economy and sets HasLoggedIn; on failure only Message is set. An inactive key marks
	/// maintenance, shows a popup and forces failure even when status was ok.
	/// </summary>
	public void Refresh(Action<JsonResponse> callback)
	{
		Debug.Log("Refresh player data");
		refreshing = true;
		refreshStart = Time.realtimeSinceStartup;
		string url = (!AccountHelper.OnRealLogin && LocalDataManager.Instance.GetSyncedOffline()) ? "/login" : "/newlogin";
        ALRALOR.Debugger.LogFormatColor("orange", "dev : xyz------------url = {0}", url);
		RequestJSON(url, null, delegate(JsonResponse json)
		{
			refreshing = false;
			if (json.json.ContainsKey("inactive"))
			{
				json.success = false;
				Debug.LogError("Server is under maintenance!");
				PopupController.Instance.ShowPlainText(ScriptLocalization.Get("MAINTENANCE_BREAK"), ScriptLocalization.Get("MAINTENANCE_CONTENT"), null, false, false);
			}
			if (json.success)
			{
				// For /newlogin the raw reply is archived for SyncAccountData, listeners are told,
				// and after the career merge the reply is replaced by the local cache, so
				// everything below reads the cache rather than the server body.
				if (url == "/newlogin")
				{

                    SystemSafety.SetValue<string>("playerarchiving", json.json.ToString());

					if (OnNewLogin != null)
					{
						OnNewLogin(true);
					}

                    Singleton<NetCacheDataManager>.Instance.readJson("newlogin");

                    CupDef careerCup = LevelManager.Instance.careerCup;

                    economy economy_ = Singleton<NetCacheDataManager>.Instance.getEconomy();
                    // Merging happens only when the server economy has no career entries and the
                    // player is not new. The list is padded with zeros up to each track id before
                    // assigning; e.g. track id 5 on an empty list adds six zeros, then slot 5 gets
                    // that track's stored star count.
                    if (economy_.careerLevelInfo.Count > 0 || Singleton<NetCacheDataManager>.Instance.isNewPlayer())
                    {
                        bIsNeedMergeCareerData = false;
                    }
                    else
                    {
                        bIsNeedMergeCareerData = true;
                        CupDef careerCup2 = LevelManager.Instance.careerCup;
                        for (int trackIndex = 0; trackIndex < careerCup2.tracks.Count; trackIndex++)
                        {
                            int trackID = careerCup2.tracks[trackIndex].GetTrackID();
                            while (economy_.careerLevelInfo.Count <= trackID) economy_.careerLevelInfo.Add(0);
                            economy_.careerLevelInfo[trackID] = (int)CloudPlayerPrefs.Instance.GetInt("career_track" + trackID + "_stars", 0);
                        }
                    }

					Singleton<NetCacheDataManager>.Instance.writeJson(true, "newlogin");

					json.json = Singleton<NetCacheDataManager>.Instance.getCacheJson();

					BFirstOpenGame = false;
				}

				Debug.Log("/login response received");
				// After /newlogin json.json is the cache object, so the token and player data come
				// from the cache there.
				Token = json.json.GetString("token", string.Empty);
				SimpleJson.JsonObject playerInfo = json.json.GetJson("player");

				// fetch timestamp for when server was updated
				// if no timestamp is returned, then we recover to old diff 0
				int timeStamp = Utils.TimestampInt();
				// Example: local 1000 and serverTime 1030 give 30; a missing serverTime defaults
				// to the local time, which gives 0.
				ServerTimeDifference = playerInfo.GetInt("serverTime", timeStamp) - timeStamp;

				// parse / store player data
				Profile.GetProfile().SetRoot(playerInfo);
				MyPlayer.Me.ID = playerInfo.GetInt("id", 0);
				SimpleJson.JsonObject economyJson = playerInfo.GetJson("economy");
				// Economy is detached from the player object after the profile root is set, and
				// kept separately with the local receive time.
				playerInfo.Remove("economy");
				economyJson["timestamp"] = Utils.TimestampInt();
				EconomyHelper.LatestResponse = economyJson;
				HasLoggedIn = true;

				// store session token
				if (AccountHelper.OnRealLogin)
				{
					SessionToken = SessionTokenTmp;
				}
				IsOldVersion = playerInfo.GetBool("isOldVersion", false);
				ForceUpdate = playerInfo.GetBool("forceUpdate", false);
				ProfileHelper.Upload(null, null);

                
                // After /newlogin this flag has already been cleared above, so only a successful
                // /login while it is still set pushes the cached data, once.
                if (BFirstOpenGame)
                {
                    Singleton<NetCacheDataManager>.Instance.syncCacheDataToServer(true);
                    BFirstOpenGame = false;
                }
            }
			else
			{
				Message = json.message;
			}
			if (callback != null)
			{
				callback(json);
			}
		});
	}

	/// <summary>
	/// Always calls /login and only toggles the refreshing flag; unlike Refresh it stores nothing
	/// from the reply.
	/// </summary>
	public void RefreshManual(Action<JsonResponse> callback, int maxTries = 3)
	{
		Debug.Log("Refresh player data");
		refreshing = true;
		refreshStart = Time.realtimeSinceStartup;
		RequestJSON("/login", null, delegate(JsonResponse json)
		{
			refreshing = false;
			if (callback != null)
			{
				callback(json);
			}
		});
	}

	/// <summary>
	/// Sends the time, car, leaderboard name, metadata and the player's multiplayer index as one
	/// race log entry.
	/// </summary>
	public void PostRaceScore(string leaderboardName, float score, SimpleJson.JsonObject metadata, string carName, Action<JsonResponse> callback)
	{
		SimpleJson.JsonObject json = new SimpleJson.JsonObject();
		json["time"] = score;
		json["car"] = carName;
		json["name"] = leaderboardName;
		json["meta"] = metadata;
        json["index"] = GameManager.Instance.nMyMulPlayIndex;
        RequestJSON("/data/raceLog", json, callback);
	}

	/// <summary>
	/// Resets the account flags, runs Refresh and times the round trip. On success the profile id
	/// is stored as backend_password for later login hashes. OnLogin and the callback then get the
	/// result, and only on success are the social client reconnected and the white list told, after
	/// both.
	/// </summary>
	public void Login(Action<bool> callback)
	{
		AccountStates = AccountState.Normal;
		LoginFailed = false;
		HasLoggedIn = false;
		YouAreCheat = false;
		DateTime start = DateTime.UtcNow;
		Refresh(delegate(JsonResponse result)
		{
            LastLoginResponseTime = (int)(DateTime.UtcNow - start).TotalMilliseconds;
			if (result.success)
			{
				SimpleJson.JsonObject root = Profile.GetProfile().root;
				PlayerPrefs.SetString("backend_password", root.GetString("id", string.Empty));
				Debug.Log(root);
			}
			if (OnLogin != null)
			{
				OnLogin(result.success);
			}
			if (callback != null)
			{
				callback(result.success);
			}
			if (result.success)
			{
                SingletonMono<SocialClient>.Instance.DisConnect();
				SingletonMono<SocialClient>.Instance.Connect();
                Singleton<WhiteList>.Instance.OnLogin(result.success);
			}

		});
	}

	/// <summary>
	/// The leaderboard name goes in the path; the car name is sent as the score's filter.
	/// </summary>
	public void PostHighScore(string leaderboardName, float score, SimpleJson.JsonObject metadata, string carName, Action<JsonResponse> callback)
	{
		SimpleJson.JsonObject json = new SimpleJson.JsonObject();
		json["score"] = score;
		json["filter"] = carName;
		json["metadata"] = metadata;
		RequestJSON("/highscores/post/" + leaderboardName, json, callback);
	}

	/// <summary>
	/// Strips social and facebook from the caller's own object before sending, and OnProfileUpdated
	/// receives that same stripped object after the callback, only on success.
	/// </summary>
	public void UpdateProfile(SimpleJson.JsonObject profile, Action<bool, JsonResponse> callback)
	{
		profile.Remove("social");
		profile.Remove("facebook");
		RequestJSON("/profile/update/", profile, delegate(JsonResponse json)
		{
			if (callback != null)
			{
				callback(json.success, json);
			}
			if (json.success && OnProfileUpdated != null)
			{
				OnProfileUpdated(profile);
			}
		});
	}

	public void UpdateFriends(SimpleJson.JsonObject friends, Action<bool> callback)
	{
		SimpleJson.JsonObject jsonObject = new SimpleJson.JsonObject();
		jsonObject["friends"] = friends;
		Debug.LogFormat("friends = {0}", friends.ToString());
		RequestJSON("/friends/update/", jsonObject, delegate(JsonResponse json)
		{
			if (callback != null)
			{
				callback(json.success);
			}
		}, null);
	}

	/// <summary>
	/// The range is inclusive: rangeStart 10 with scoreCount 5 gives "10-14". An empty country
	/// becomes ALL, and the path reads leaderboard, country-filter, then range.
	/// </summary>
	public void GetHighscores(string leaderboardName, string country, int rangeStart, int scoreCount, string filterData, Action<JsonResponse> callback)
	{
		if (string.IsNullOrEmpty(country))
		{
			country = "ALL";
		}
		string range = rangeStart + "-" + (rangeStart + scoreCount - 1);
		RequestJSON("/highscores/list/" + leaderboardName + "/" + country + "-" + filterData + "/" + range, null, callback);
	}

	public void GetFriendScores(string leaderboardName, Action<JsonResponse> callback)
	{
		RequestJSON("/highscores/list/friends/" + leaderboardName, null, callback);
	}

	public void GetMetadata(int highscoreID, Action<JsonResponse> callback)
	{
		RequestJSON("/highscores/metadata/" + highscoreID, null, callback);
	}

	public void GetGhostScore(string leaderboardName, string carName, Action<JsonResponse> callback)
	{
		RequestJSON("/highscores/ghost/" + leaderboardName + "/" + carName, null, callback);
	}

	public void GetPlayerHighscore(string leaderboardName, string playerID, Action<JsonResponse> callback)
	{
		RequestJSON("/highscores/show/" + leaderboardName + "/" + playerID, null, callback);
	}

	/// <summary>
	/// A null or empty list sends nothing and never calls back. roomId is left out when empty, and
	/// each complaint becomes an entry with id, car and reason.
	/// </summary>
	public void PostComplaint(int type, string roomId, List<Complaint> list, Action<JsonResponse> callback = null)
	{
		if (Utils.ListIsNullOrEmpty(list))
		{
			return;
		}
		SimpleJson.JsonObject request = new SimpleJson.JsonObject();
		request["type"] = type;
		request["submitPlayerId"] = MyPlayer.Me.ID;
		SimpleJson.JsonObject content = new SimpleJson.JsonObject();
		if (!string.IsNullOrEmpty(roomId))
		{
			content["roomId"] = roomId;
		}
		SimpleJson.JsonArray players = new SimpleJson.JsonArray();
		for (int i = 0; i < list.Count; i++)
		{
			SimpleJson.JsonObject player = new SimpleJson.JsonObject();
			player["id"] = list[i].id;
			player["car"] = list[i].CarName;
			player["reason"] = list[i].reason;
			players.Add(player);
		}
		content["players"] = players;
		request["content"] = content;
		ALRALOR.Debugger.LogFormatColor("orange", "上传举报信息 request = {0}", new object[]
		{
			request.ToString()
		});
		RequestJSON("/complaints", request, callback, null);
	}

	public void Social_GetFriends(int offset, int limit, Action<JsonResponse> callback)
	{
		string path = string.Format("/friend/list?offset={0}&limit={1}", offset, limit);
		RequestJSON(path, null, callback, null);
	}

	public void Social_GetFriendsFilter(int offset, int limit, string rank, bool sameloacation, Action<JsonResponse> callback)
	{
		string path = string.Format("/friend/search?rank={0}&sameloacation={1}&offset={2}&limit={3}", rank, sameloacation, offset, limit);
		RequestJSON(path, null, callback, null);
	}

	/// <summary>
	/// The name travels in the body while paging stays in the query string.
	/// </summary>
	public void Social_FindFriend(int offset, int limit, string name, Action<JsonResponse> callback)
	{
		string path = string.Format("/friend/searchByName?offset={0}&limit={1}", offset, limit);
		SimpleJson.JsonObject jsonObject = new SimpleJson.JsonObject();
		jsonObject["username"] = name;
		RequestJSON(path, jsonObject, callback, null);
	}

	public void Social_GetRecommended(int offset, int limit, Action<JsonResponse> callback)
	{
		string path = string.Format("/friend/recommended?offset={0}&limit={1}", offset, limit);
		RequestJSON(path, null, callback, null);
	}

	public void Social_GetInvite(int offset, int limit, Action<JsonResponse> callback)
	{
		string path = string.Format("/friend/inviteList?offset={0}&limit={1}", offset, limit);
		RequestJSON(path, null, callback, null);
	}

	public void Social_RoomCurPlayers(int offset, int limit, Action<JsonResponse> callback)
	{
		string path = string.Format("/room/recentlyPlayer/list?offset={0}&limit={1}", offset, limit);
		RequestJSON(path, null, callback, null);
	}

	public void Social_RoomClanPlayers(int offset, int limit, Action<JsonResponse> callback)
	{
		string path = string.Format("/room/clan/list?offset={0}&limit={1}", offset, limit);
		RequestJSON(path, null, callback, null);
	}

	/// <summary>
	/// Joins each element's ToString with commas into the path, e.g. [3, 7] gives
	/// /friend/userInfo/3,7; a null element throws.
	/// </summary>
	public void Social_GetPlayersInfo(Array array, Action<JsonResponse> callback)
	{
		List<string> list = new List<string>();
		for (int i = 0; i < array.Length; i++)
		{
			list.Add(array.GetValue(i).ToString());
		}
		string ids = string.Join(",", list.ToArray());
		string path = "/friend/userInfo/" + ids;
		RequestJSON(path, null, callback, null);
	}

	public void Social_IgnoreInvite(Action<JsonResponse> callback)
	{
		RequestJSON("/friend/inviteClear", null, callback, null);
	}

	/// <summary>
	/// When not logged in the save is dropped without calling back. The compressed archive goes as
	/// a binary form field and the version as JSON in the json form field.
	/// </summary>
	public void Save(byte[] data, int version, Action<JsonResponse> callback)
	{
		if (!HasLoggedIn)
		{
			Debug.LogError("ignore save, not logged in");
			return;
		}
		SimpleJson.JsonObject jsonObject = new SimpleJson.JsonObject();
		jsonObject["version"] = version;
		WWWForm wwwform = new WWWForm();
		wwwform.AddBinaryData("save", CLZF2.Compress(data));
		RequestJSON("/save", jsonObject, callback, wwwform);
	}

	/// <summary>
	/// Has no login check of its own, but RequestJSON's token gate still applies, since
	/// /save/shared is not on its allow list.
	/// </summary>
	public void SaveShared(byte[] data, Action<JsonResponse> callback)
	{
		WWWForm wwwform = new WWWForm();
		wwwform.AddBinaryData("save", CLZF2.Compress(data));
		RequestJSON("/save/shared", null, callback, wwwform);
	}

	/// <summary>
	/// Calls HttpHelper directly, so there is no token gate, no JSON parsing and no ban or cheat
	/// check; the raw body is the compressed archive. An empty body or failed decompression gives
	/// success false with null data, and the callback runs either way.
	/// </summary>
	public void LoadShared(Action<LoadResult> callback)
	{
		HttpHelper.Instance.Request(BackendURL("/load/shared"), null, null, delegate(WebRequest req)
		{
			LoadResult loadResult = new LoadResult();
			byte[] responseBytes = req.ResponseBytes;
			if (responseBytes != null && responseBytes.Length > 0)
			{
				try
				{
					responseBytes = CLZF2.Decompress(responseBytes);
					loadResult.data = responseBytes;
					loadResult.success = true;
				}
				catch (Exception ex)
				{
					Debug.LogError("CLZF2 decompression failed, bytes: " + req.ResponseBytes.Length);
					Debug.LogError(req.ErrorMessage);
					Debug.LogException(ex);
				}
			}
			else
			{
				Debug.LogError("LoadShared: bytes null");
			}
			callback(loadResult);
		});
	}

	/// <summary>
	/// Works in two steps: /load reports the cloud save's version, and only a version newer than
	/// minVersion fetches the archive from /load/binary. A failed request gives success false; a
	/// save that is not newer gives success true and no data; no save gives success true with empty
	/// data; failed decompression gives success false with the version set.
	/// </summary>
	public void Load(int minVersion, Action<LoadResult> callback)
	{
		LoadResult result = new LoadResult();
		RequestJSON("/load", null, delegate(JsonResponse json)
		{
			if (!json.success)
			{
				callback(result);
			}
			else if (json.json.ContainsKey("save"))
			{
				SimpleJson.JsonObject jsonObject = (SimpleJson.JsonObject)json.json["save"];
				// Example: minVersion 4 with cloud version 4 skips the download, while version 5
				// downloads the archive.
				result.version = int.Parse(jsonObject["version"].ToString());
				if (result.version <= minVersion)
				{
					result.success = true;
					callback(result);
				}
				else
				{
					Dictionary<string, string> dictionary = new Dictionary<string, string>();
					// This request has no body, so the login object travels as a header.
					dictionary["login"] = GetLoginJson((string)null, false).ToString();
					dictionary["content-type"] = "application/json";
					HttpHelper.Instance.Request(BackendURL("/load/binary"), null, dictionary, delegate(WebRequest req)
					{
						byte[] responseBytes = req.ResponseBytes;
						try
						{
							responseBytes = CLZF2.Decompress(responseBytes);
							result.data = responseBytes;
							result.success = true;
							callback(result);
						}
						catch (Exception)
						{
                            UnityEngine.Debug.LogError("CLZF2 decompression failed");
							callback(result);
						}
					});
				}
			}
			else
			{
				Debug.Log("No cloud save found");
				result.success = true;
				result.data = new byte[0];
				callback(result);
			}
		}, null);
	}

	/// <summary>
	/// Appends /true to ask for sorting by legendary trophies.
	/// </summary>
	public void GetFriends(bool sortByLegendaryTrophies, Action<JsonResponse> callback)
	{
		string path = "/friends";
		if (sortByLegendaryTrophies)
		{
			path += "/true";
		}
		RequestJSON(path, null, callback, null);
	}

    /// <summary>
    /// A score of zero or less from a race that has not finished is sent as -1, while a finished
    /// race keeps its score. Car upgrade levels, car name, scene and nitro usage go with it.
    /// </summary>
    public void EndRankedGame(string game_id, float score, Action<JsonResponse> callback, SimpleJson.JsonObject botScores = null)
    {
        SimpleJson.JsonObject jsonObject = new SimpleJson.JsonObject();
        if (Race.Instance.RaceState != Race.State.FINISHED && score <= 0)
        {
            score = -1;
        }
        jsonObject["score"] = score;
        jsonObject["game_id"] = game_id;
        jsonObject["bot_times"] = botScores;

        SimpleJson.JsonObject carValues = new SimpleJson.JsonObject();
        carValues.Add("acceleration", GameManager.Instance.PlayerCar.upgradeLevels.acceleration);
        carValues.Add("normalMaxSpeed", GameManager.Instance.PlayerCar.upgradeLevels.normalMaxSpeed);
        carValues.Add("boostMaxSpeed", GameManager.Instance.PlayerCar.upgradeLevels.boostMaxSpeed);
        carValues.Add("turnSpeed", GameManager.Instance.PlayerCar.upgradeLevels.turnSpeed);
        carValues.Add("normalfriction", GameManager.Instance.PlayerCar.upgradeLevels.normalfriction);
        carValues.Add("boostPerSecond", GameManager.Instance.PlayerCar.upgradeLevels.boostPerSecond);
        carValues.Add("offroad", GameManager.Instance.PlayerCar.upgradeLevels.offroad);
        carValues.Add("carname", GameManager.Instance.Settings.CarName);
        carValues.Add("scenename", GameManager.sceneName);
        jsonObject["carvalues"] = carValues;
        jsonObject["nitrousage"] = Race.Instance.NitroUsage;

        RequestJSON("/game/end", jsonObject, callback);
    }


    public void GetRankings(string range, string country, Action<JsonResponse> callback)
	{
		RequestJSON(string.Format("/rank/list/{0}/{1}", range, country), null, callback, null);
	}

	/// <summary>
	/// Same path as the overload above, with /true appended when legendary trophies are wanted.
	/// </summary>
	public void GetRankings(string range, string country, bool useLegendaryTrophies, Action<JsonResponse> callback)
	{
		string path = string.Format("/rank/list/{0}/{1}", range, country);
		if (useLegendaryTrophies)
		{
			path += "/true";
		}
		RequestJSON(path, null, callback, null);
	}

	public void GetPlayerProfile(string device, Action<JsonResponse> callback)
	{
		RequestJSON("/profile/" + device, null, callback, null);
	}

	public void GetDailyChallenge(Action<JsonResponse> callback)
	{
		RequestJSON("/challenge/daily", null, callback, null);
	}

	/// <summary>
	/// Opens the browser at the web login page with the device id and its salted MD5 as query
	/// values; only the base URL is logged, not the hash.
	/// </summary>
	public void OpenWebFacebookLogin()
	{
		string url = WebFacebookLoginURL + "?device=" + myDevice + "&hash=" + Utils.MD5(myDevice + webFacebookSalt);
		Debug.Log(WebFacebookLoginURL);
		Application.OpenURL(url);
	}

	/// <summary>
	/// The path is on RequestJSON's allow list, so this works before a token exists.
	/// </summary>
	public void ChangeAccount(string facebook, string social, Action<JsonResponse> callback)
	{
		SimpleJson.JsonObject jsonObject = new SimpleJson.JsonObject();
		jsonObject["facebook"] = facebook;
		jsonObject["social"] = social;
		RequestJSON("/get/accounts", jsonObject, callback, null);
	}

	/// <summary>
	/// Falls back to "en" when localisation has no current language code.
	/// </summary>
	public void GetNews(Action<JsonResponse> callback, int iType = 0)
	{
		SimpleJson.JsonObject jsonObject = new SimpleJson.JsonObject();
		string language = LocalizationManager.CurrentLanguageCode;
		if (string.IsNullOrEmpty(language))
		{
			language = "en";
		}
		jsonObject["language"] = language;
		jsonObject["type"] = iType;
		RequestJSON("/news", jsonObject, callback, null);
	}

	/// <summary>
	/// The update text defaults to empty when absent. The callback is called without a null check,
	/// so it must be given.
	/// </summary>
	public void CheckVersion(Action<bool, string> callback)
	{
		RequestJSON("/checkVersion", null, delegate(JsonResponse result)
		{
			callback(result.success, result.json.GetString("update", string.Empty));
		});
	}

	/// <summary>
	/// True only for a successful reply whose server_status is at least 1; a missing value counts
	/// as 0.
	/// </summary>
	public void StatusCheck(Action<bool> callback)
	{
		RequestJSON("/status/check", null, delegate(JsonResponse result)
		{
			callback(result.success && result.json.GetInt("server_status", 0) >= 1);
		});
	}

	public void BackendPurchase(SimpleJson.JsonObject input, Action<JsonResponse> callback)
	{
		RequestJSON("/economy/purchase", input, callback, null);
	}

	/// <summary>
	/// Times the request and reports the match server to OnMatchmakingRequest before calling back.
	/// The path contains "matchmaking", so BackendURL may redirect it to a fixed host.
	/// </summary>
	public void Matchmaking(Action<JsonResponse> callback)
	{
		SimpleJson.JsonObject jsonObject = new SimpleJson.JsonObject();
		DateTime start = DateTime.UtcNow;
		jsonObject["version"] = MultiplayerVersion;
		SimpleJson.JsonObject playerInfo = new SimpleJson.JsonObject();
		StoredCar selectedCar = CarManager.Instance.GetSelectedCar();
		playerInfo["car"] = selectedCar.prefabName;
		jsonObject["playerInfo"] = playerInfo;
        jsonObject["last_game"] = MatchmakingHelper.Instance.LastJoinedRoom;
		RequestJSON("/matchmaking", jsonObject, delegate(JsonResponse response)
		{
			int elapsed = (int)(DateTime.UtcNow - start).TotalMilliseconds;
			string server = response.json.GetJson("match").GetString("server", string.Empty);
			if (OnMatchmakingRequest != null)
			{
				OnMatchmakingRequest(response.success, elapsed, server);
			}
            callback(response);
		});
    }

    /// <summary>
    /// The reply is ignored.
    /// </summary>
    public void reportMatchCurrentStage(string gameID, int iState)
    {
        SimpleJson.JsonObject json = new SimpleJson.JsonObject();
        json["game_id"] = gameID;
        json["state"] = iState;
        RequestJSON("/matchmaking/state", json, delegate (JsonResponse response)
        {

        });
    }


	public void CancelMatchmaking(Action<JsonResponse> callback)
	{
		RequestJSON("/matchmaking/cancel", null, callback, null);
	}

	public void ClanRequest(SimpleJson.JsonObject input, Action<JsonResponse> callback)
	{
		RequestJSON("/clan", input, callback, null);
	}

	public void ClearMessages(Action<JsonResponse> callback)
	{
		RequestJSON("/messages/clear", null, callback, null);
	}

	/// <summary>
	/// Sends the track and the stars earned on it.
	/// </summary>
	public void FinishCareerRace(int track, int stars, Action<JsonResponse> callback)
	{
		SimpleJson.JsonObject jsonObject = new SimpleJson.JsonObject();
		jsonObject["track"] = track;
		jsonObject["stars"] = stars;
		RequestJSON("/career/finish", jsonObject, callback, null);
	}

	public void CheatingDetected(Action<JsonResponse> callback)
	{
		RequestJSON("/cheater", null, callback, null);
	}

	/// <summary>
	/// Reads CurrentLoginType, not the NewLoggedInType used by GetLoginJson. Without a Facebook or
	/// social login it fails at once with a local JsonResponse, calling the callback without a null
	/// check.
	/// </summary>
	public void BindAccount(Action<JsonResponse> callback)
	{
		SimpleJson.JsonObject jsonObject = new SimpleJson.JsonObject();
		if (AccountHelper.CurrentLoginType == AccountHelper.LoginType.FACEBOOK)
		{
			jsonObject["facebook"] = Facebook.Unity.AccessToken.CurrentAccessToken.UserId;
		}
		else if (AccountHelper.CurrentLoginType == AccountHelper.LoginType.SOCIAL)
		{
			jsonObject["social"] = GetSocialLocalUserId(null);
		}
		else
		{
			Debug.LogError("Cannot bind account because not logged in");
            callback(new JsonResponse("not logged in to social/facebook"));
            return;
		}
		RequestJSON("/bind", jsonObject, callback, null);
	}

    public void GetActivityDatas(int activityId, Action<JsonResponse> callback)
    {
        ALRALOR.Debugger.LogFormatColor("yellow", "发送请求活动协议，活动ID为{0}", activityId);
        SimpleJson.JsonObject json = new SimpleJson.JsonObject();
        json["aid"] = activityId;
        RequestJSON("/data/activities", json, callback);
    }

    /// <summary>
    /// eid carries the current timestamp from TimeUtils.
    /// </summary>
    public void GetActivityReward(int activityId, Action<JsonResponse> callback)
    {
        ALRALOR.Debugger.LogFormatColor("yellow", "发送领取活动奖励协议，活动ID为{0} 时间戳为{1}", activityId, ALRALOR.TimeUtils.GetTimeStamp());
        SimpleJson.JsonObject json = new SimpleJson.JsonObject();
        json["aid"] = activityId;
        json["eid"] = ALRALOR.TimeUtils.GetTimeStamp();
        RequestJSON("/data/receive", json, callback);
    }

    /// <summary>
    /// parameters[0] is the activity id and an optional parameters[1] the pack id; an empty array
    /// throws.
    /// </summary>
    public void GetActivityReward(object[] parameters, Action<JsonResponse> callback)
    {
        ALRALOR.Debugger.LogFormatColor("yellow", "发送领取活动奖励协议，活动ID为{0} 时间戳为{1}", parameters[0], ALRALOR.TimeUtils.GetTimeStamp());
        SimpleJson.JsonObject json = new SimpleJson.JsonObject();
        json["aid"] = parameters[0];
        json["eid"] = ALRALOR.TimeUtils.GetTimeStamp();
        if (parameters.Length > 1)
        {
            json["packId"] = parameters[1];
        }
        RequestJSON("/data/receive", json, callback);
    }

	/// <summary>
	/// Asks /dns/1 and passes the reply body to OnGetDomainList whenever a response object arrives,
	/// whether or not it succeeded.
	/// </summary>
	public void GetDomainParse()//key 1：国服 2：国际服
	{
		RequestJSON("/dns/" + 1.ToString(), null, delegate (JsonResponse jsonResponse)
		{
			if (jsonResponse != null)
			{
				if (OnGetDomainList != null)
				{
					OnGetDomainList(jsonResponse.json);
				}
			}
		});
	}
}
