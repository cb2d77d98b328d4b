using System;
using System.Linq;
using System.Text;
using GameServer;
using Facebook.Unity;
using SimpleJson;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.SocialPlatforms;
using UnityEngine.UI;
using Xunit;

/// <summary>Backend and account jobs against the stand-in game server.</summary>
public class AccountTests : ServerTest
{
    public AccountTests()
    {
        // These are statics, so without this reset a previous test's login type, logged ID or
        // refused account state would carry into the next test.
        AccountHelper.OnRealLogin = true;
        AccountHelper.NewLoggedInType = AccountHelper.LoginType.GUEST;
        AccountHelper.CurLoggedID = string.Empty;
        Backend.AccountStates = AccountState.Normal;
        FBStandIn.Reset();
        SocialStandIn.Reset();
    }

    public override void Dispose()
    {
        // StartUp sets the server URL and the kick-out tests set isKickOut, so both are cleared
        // before the base teardown.
        InitScene.ServerUrl = null;
        SplashMenuController.isKickOut = false;
        base.Dispose();
    }

    protected bool LogIn(Backend backend)
    {
        // Stays null until Login calls back, so a login that never answers fails inside Wait
        // rather than at result.Value.
        bool? result = null;
        backend.Login(ok => result = ok);
        Wait(() => result != null);
        return result.Value;
    }

    protected static void Wait(Func<bool> condition)
    {
        // Fails the test unless EngineLoop.RunUntil reports that the condition became true within
        // the limit of 10 it is given.
        Assert.True(EngineLoop.RunUntil(condition, 10f));
    }

    protected static T Answer<T>(Action<Action<T>> request) where T : class
    {
        // The reply can't be null-valued because null means "no answer yet", so T is a class, and
        // tests box bool replies as object and check them with "is true" or "is false".
        T answer = null;
        request(a => answer = a);
        Wait(() => answer != null);
        return answer;
    }

    /// <summary>The start as the example runs it: the init scene with its persistent objects, which log in by themselves.</summary>
    protected void StartUp()
    {
        // The URL must be set before the init scene is registered and loaded, since loading it
        // logs in by itself.
        InitScene.ServerUrl = Server.Url;
        InitScene.Register();
        EngineLoop.RegisterScene(Singleton.mainmenuScene, () => new GameObject("MainMenu").AddComponent<MenuStateController>());
        InitScene.Load();
        // Waits for an idle, logged-in state: no popup open and no HTTP request left that could
        // change state under the test.
        Wait(() => Backend.HasLoggedIn && !PopupController.Instance.IsOpen && !HttpHelper.Instance.HasActiveRequests());
    }

    /// <summary>A player the server already has (another device's account).</summary>
    protected PlayerRecord Account(int number, string device, string facebook = "", string social = "")
    {
        var player = new PlayerRecord { Id = number.ToString(), Number = number, Device = device, Facebook = facebook, Social = social, Username = "P" + number };
        // Economy is derived from the number: Account(200, ...) has 2000 coins and xp level 200,
        // which the account-select test reads back as "2000".
        player.Economy = new System.Text.Json.Nodes.JsonObject { ["coins"] = number * 10, ["xp"] = new System.Text.Json.Nodes.JsonObject { ["level"] = number } };
        // Keyed by Id, so a second Account call with the same number replaces the earlier record.
        Server.Players[player.Id] = player;
        return player;
    }

    [Fact]
    public void LoginSignsCredentialsAndSetsTokenServerTimeProfileAndEconomy()
    {
        Backend backend = Host();
        bool? raised = null;
        Action<bool> onLogin = ok => raised = ok;
        // OnLogin is static, so the handler is removed in finally to keep it from firing in later
        // tests.
        Backend.OnLogin += onLogin;
        try
        {
            Assert.True(LogIn(backend));
        }
        finally
        {
            Backend.OnLogin -= onLogin;
        }

        // Single proves the first login created exactly one player record on the server.
        PlayerRecord player = Server.Players.Values.Single();
        Assert.Equal(backend.myDevice, player.Device);
        Assert.Equal(player.Token, backend.Token);
        Assert.Equal(backend.SessionToken, player.Session);
        Assert.Equal(16, backend.SessionToken.Length);
        Assert.True(raised);
        Assert.True(Backend.HasLoggedIn);
        Assert.Equal(player.Number, MyPlayer.Me.ID);
        Assert.Equal(player.Number, Profile.GetProfile().GetId());
        Assert.Equal(player.Id, PlayerPrefs.GetString("backend_password", ""));
        // The server's timestamp must be within 2 seconds of the local UTC clock.
        Assert.InRange(backend.ServerTimeStamp - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), -2, 2);
        Assert.Equal(1, EconomyHelper.LatestResponse.GetJson("xp").GetInt("level", 0));
        // The reply is kept on the device as the offline save.
        Assert.Equal(player.Number, Singleton<NetCacheDataManager>.Instance.getCacheJson().GetJson("player").GetInt("id", 0));
    }

    [Fact]
    public void ARequestThatNeedsATokenFailsAtOnceBeforeLogin()
    {
        Backend backend = Host();
        // Stores local progress to upload, so the test checks that the sync is refused even with
        // data ready to send.
        SystemSafety.SetValue("playerarchiving", "{\"player\":{\"rank\":5}}");
        Assert.True(Answer<object>(cb => backend.SyncAccountData(ok => cb(ok))) is false);
        // No player exists on the server, so the sync made no login on the way.
        Assert.Empty(Server.Players);
    }

    [Fact]
    public void ServerIpDebugLogsInToTheChosenServerAndTheNextStartResolvesIt()
    {
        // On the splash after the start's login, which leaves the device synced (later logins are answered on it).
        StartUp();
        Wait(() => SplashMenuController.initFade && SceneManager.sceneCount == 1);
        GameObject panel = new GameObject("ServerIpDebug");
        ServerIpDebug debug = panel.AddComponent<ServerIpDebug>();
        debug.IpAddress = panel.AddComponent<InputField>();
        debug.ErrorMessage = new GameObject("Error").AddComponent<Text>();
        GameObject preset = new GameObject("Preset");
        new GameObject("Label", typeof(Text)).transform.SetParent(preset.transform, false);
        preset.GetComponentInChildren<Text>().text = Server.Url;

        // Nothing answers on port 2, so the debug panel reports "invalid server" and stays open.
        debug.IpAddress.text = "http://127.0.0.1:2";
        debug.OnOkButton();
        Wait(() => debug.ErrorMessage.text == "invalid server");

        // The preset's child Text holds the real server URL, which OnIpButton takes into the input
        // before OK is pressed again.
        debug.OnIpButton(preset);
        debug.OnOkButton();
        // Success destroys the panel, so the test waits for the object to compare equal to null.
        Wait(() => panel == null);
        Assert.True(Backend.HasLoggedIn);

        // The next start names the server by a host name; the debug setting's address replaces it.
        EngineLoop.Reset();
        Backend backend = Host("http://api.racegame.example:" + Server.Port);
        // The host-name URL is replaced by the address the debug panel saved.
        Wait(() => backend.ServerUrl == Server.Url);
        Assert.True(LogIn(backend));
    }

    [Theory]
    [InlineData(true, AccountState.Banned, "HACK_BANNED")]
    [InlineData(false, AccountState.InUse, "ACCOUNT_LOCKED")]
    public void RefusedRepliesSetTheAccountStateAndTheModalPopupLeadsBackToTheStart(bool banned, AccountState state, string content)
    {
        StartUp();
        PlayerRecord player = Server.Players.Values.Single();
        int raised = 0;
        Action count = () => raised++;
        AccountHelper.OnAccountBanned += count;
        AccountHelper.OnAccountInUse += count;
        try
        {
            if (banned) player.Banned = true;
            else player.Session = "another device's login";
            Answer<object>(cb => Backend.Instance.SyncAccountData(ok => cb(ok)));
            Assert.Equal(state, Backend.AccountStates);
            // Exactly one of the two events fired, once.
            Assert.Equal(1, raised);
        }
        finally
        {
            AccountHelper.OnAccountBanned -= count;
            AccountHelper.OnAccountInUse -= count;
        }

        // One engine step lets the popup open from the refused reply.
        EngineLoop.Step();
        PopupController popup = PopupController.Instance;
        Assert.Equal(content, popup.Content);
        Assert.True(PopupController.ForceKeepOpen);
        // While ForceKeepOpen is set, cancel leaves the popup open; only OK leads back to the
        // start.
        popup.OnCancelButton();
        Assert.True(popup.IsOpen);

        popup.OnOkButton();
        // After OK and one step: the init scene is active, the kick-out flag is set, the state is
        // back to Normal and the offline-sync flag is cleared.
        EngineLoop.Step();
        Assert.Equal(Singleton.initScene, SceneManager.GetActiveScene().name);
        Assert.True(SplashMenuController.isKickOut);
        Assert.Equal(AccountState.Normal, Backend.AccountStates);
        Assert.False(LocalDataManager.Instance.GetSyncedOffline());

        // The splash closes the popup and logs in for real: refused again when banned, else the account is taken back.
        if (banned) Wait(() => Backend.AccountStates == AccountState.Banned);
        else Wait(() => player.Session == Backend.Instance.SessionToken && !popup.IsOpen);
    }

    [Fact]
    public void OfflineProgressSyncsUpAndTheServersRankComesBack()
    {
        Backend backend = Host();
        Assert.True(LogIn(backend));
        PlayerRecord player = Server.Players.Values.Single();
        // The rank is changed only on the server, after login, so it can only reach the client
        // through the sync.
        player.Rank = 250;
        NetCacheDataManager cache = Singleton<NetCacheDataManager>.Instance;
        cache.setCoins(77);
        // Writes the offline coins to the local cache so the sync has them to send.
        cache.writeJson(true, "test");

        Assert.True(Answer<object>(cb => backend.SyncAccountData(ok => cb(ok))) is true);
        // 77 coins reached the server and rank 250 came back into both the cache's value and its
        // JSON.
        Assert.Equal(77, (int)player.Economy["coins"]);
        Assert.Equal(250, cache.getRank());
        Assert.Equal(250, Singleton<NetCacheDataManager>.Instance.getCacheJson().GetJson("player").GetInt("rank", 0));
    }

    [Fact]
    public void CloudSavesRoundTripAsLzfAndOnlyNewerVersionsAreFetched()
    {
        Backend backend = Host();
        Assert.True(LogIn(backend));
        // Twenty copies of one fragment, so the stored form must come out shorter than the raw
        // bytes.
        byte[] save = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("{\"career_track0_stars\":3}", 20)));

        Assert.True(Answer<Backend.JsonResponse>(cb => backend.Save(save, 2, cb)).success);
        Assert.True(Server.Players.Values.Single().Save.Length < save.Length);
        // Saving version 1 over the stored version 2 is refused.
        Assert.False(Answer<Backend.JsonResponse>(cb => backend.Save(save, 1, cb)).success);
        // Loading with local version 1 returns the data because the server holds version 2;
        // loading with version 2 succeeds with null data.
        Backend.LoadResult newer = Answer<Backend.LoadResult>(cb => backend.Load(1, cb));
        Assert.True(newer.success);
        Assert.Equal(save, newer.data);
        Backend.LoadResult same = Answer<Backend.LoadResult>(cb => backend.Load(2, cb));
        Assert.True(same.success && same.data == null && same.version == 2);

        // The shared slot is stored and loaded apart from the versioned save.
        Assert.True(Answer<Backend.JsonResponse>(cb => backend.SaveShared(save, cb)).success);
        Assert.Equal(save, Answer<Backend.LoadResult>(cb => backend.LoadShared(cb)).data);
    }

    [Fact]
    public void PostedTimesMakeTheLeaderboardTheGhostAndTheRankings()
    {
        Backend backend = Host();
        Assert.True(LogIn(backend));
        Account(100, "other").Rank = 900;
        // The ghost travels as base64 in the score metadata and is expected back as the bytes 1,
        // 2, 3.
        JsonObject meta = new JsonObject { { "car", "1.Mini" }, { "ghost", Convert.ToBase64String(new byte[] { 1, 2, 3 }) } };
        // Three posts for one track and car: the best of 62.5, 61.25 and 70 is 61.25.
        foreach (float time in new[] { 62.5f, 61.25f, 70f })
        {
            var item = new HighscoreHelper.PostScoreCacheItem("track1", time, meta, "1.Mini");
            Assert.True(Answer<Backend.JsonResponse>(cb => HighscoreHelper.PostScore(item, true, cb)).success);
        }
        Assert.Equal(61.25f, HighscoreHelper.GetBestTime("track1"));

        JsonArray scores = Answer<Backend.JsonResponse>(cb => backend.GetHighscores("track1", null, 0, 10, "1.Mini", cb)).json.GetArray("scores");
        // The leaderboard holds a single entry for the player, the best time, not all three posts.
        Assert.Equal(61.25f, new Highscore((JsonObject)Assert.Single(scores), 0).score);
        Highscore ghost = new Highscore(Answer<Backend.JsonResponse>(cb => backend.GetGhostScore("track1", "1.Mini", cb)).json.GetJson("score"), 1);
        Assert.Equal(new byte[] { 1, 2, 3 }, ghost.metadata.ghost);
        // No score was posted on track2, so there is no ghost to fetch.
        Assert.False(Answer<Backend.JsonResponse>(cb => backend.GetGhostScore("track2", "1.Mini", cb)).success);

        JsonArray ranks = Answer<Backend.JsonResponse>(cb => backend.GetRankings("0-9", "ALL", cb)).json.GetArray("players");
        // Player 100, given rank 900, is expected ahead of the logged-in player.
        Assert.Equal(new[] { 100, MyPlayer.Me.ID }, ranks.Select(r => ((JsonObject)r).GetInt("id", 0)));
    }

    [Fact]
    public void NewsAndServerChecksFollowTheServersState()
    {
        Backend backend = Host();
        NewsHelper news = new GameObject("News").AddComponent<NewsHelper>();
        // The item is added before login, so the news must be fetched as part of logging in.
        Server.NewsItems.Add(new System.Text.Json.Nodes.JsonObject { ["id"] = 3, ["language"] = "en", ["type"] = 0, ["title"] = "Season" });
        Assert.True(LogIn(backend));
        Wait(() => news.HasNewMessages());

        Server.LatestVersion = "99";
        // CheckVersion hands the server's LatestVersion to the callback as its update value.
        Assert.Equal("99", Answer<string>(cb => backend.CheckVersion((ok, update) => cb(update))));
        Assert.True(Answer<object>(cb => backend.StatusCheck(up => cb(up))) is true);
        // A server status of 0 makes the status check report the server as down.
        Server.ServerStatus = 0;
        Assert.True(Answer<object>(cb => backend.StatusCheck(up => cb(up))) is false);
    }

    [Fact]
    public void MatchmakingJoinsAnOpenGameUntilItStartsAndRefusesACheater()
    {
        Backend backend = Host();
        StoredCar car = ScriptableObject.CreateInstance<StoredCar>();
        // Matchmaking needs a car known to CarManager, and this prefab name matches the "1.Mini"
        // used elsewhere.
        car.prefabName = "1.Mini";
        new GameObject("Cars").AddComponent<CarManager>().Cars.Add(car);
        EngineLoop.RegisterScene(Singleton.mainmenuScene, () => { });
        Assert.True(LogIn(backend));
        PlayerRecord me = Server.Players.Values.Single();
        // An open game on the client's multiplayer version, with one other player already waiting.
        var waiting = new Server.Game { Id = "g1", Version = backend.MultiplayerVersion };
        waiting.Players.Add(Account(100, "other"));
        Server.Games.Add(waiting);

        string roomServer = null;
        Action<bool, int, string> onRequest = (ok, ms, server) => roomServer = server;
        Backend.OnMatchmakingRequest += onRequest;
        try
        {
            JsonObject match = Answer<Backend.JsonResponse>(cb => backend.Matchmaking(cb)).json.GetJson("match");
            Assert.Equal("g1", match.GetString("game_id", ""));
            // The match lists the waiting player's device first, then this device.
            Assert.Equal(new object[] { "other", me.Device }, match.GetArray("players").ToArray());
            Assert.Equal("127.0.0.1:" + Server.Port, roomServer);
        }
        finally
        {
            Backend.OnMatchmakingRequest -= onRequest;
        }

        // Reporting stage 1 closes the game to further joins.
        backend.reportMatchCurrentStage("g1", 1);
        Wait(() => !waiting.Open);
        MatchmakingHelper.Instance.LastJoinedRoom = "g1";
        // With g1 as the last joined room, matchmaking must not hand back g1.
        Assert.NotEqual("g1", Answer<Backend.JsonResponse>(cb => backend.Matchmaking(cb)).json.GetJson("match").GetString("game_id", ""));
        Assert.True(Answer<Backend.JsonResponse>(cb => backend.CancelMatchmaking(cb)).success);
        // Cancelling removed whatever game the second search made, leaving only the original one.
        Assert.Same(waiting, Assert.Single(Server.Games));

        me.Cheater = true;
        // A player marked as a cheater is refused, and the static YouAreCheat flag is raised.
        Assert.False(Answer<Backend.JsonResponse>(cb => backend.Matchmaking(cb)).success);
        Assert.True(Backend.YouAreCheat);
    }

    [Fact]
    public void LeavingTheMatchmakingScreenWhileSearchingCancelsTheSearch()
    {
        Backend backend = Host(null, go => go.AddComponent<MatchmakingHelper>());
        StoredCar car = ScriptableObject.CreateInstance<StoredCar>();
        new GameObject("Cars").AddComponent<CarManager>().Cars.Add(car);
        GameObject screen = new GameObject("Matchmaking");
        // The screen starts inactive so that opening the MATCHMAKING menu is what activates it and
        // starts the search.
        screen.SetActive(false);
        screen.AddComponent<MatchMakingController>();
        MenuStateController menus = new GameObject("MainMenu").AddComponent<MenuStateController>();
        menus.menus.Add(new MenuStateController.Menu { state = MenuState.MATCHMAKING, root = screen });
        Assert.True(LogIn(backend));
        PlayerRecord me = Server.Players.Values.Single();
        int left = 0;
        Action onLeft = () => left++;
        MatchMakingController.OnLeftMatchmaking += onLeft;
        try
        {
            menus.OpenMenu(MenuState.MATCHMAKING);
            EngineLoop.Step();
            // The server has put the player in a game; the reply is not read yet when the player leaves.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => { lock (Server.Sync) return Server.Games.Any(g => g.Players.Contains(me)); }, 10000));
            menus.PreviousMenu();
            // Runs past MatchMakingTime so any search timer would have fired, then waits for
            // pending requests to end.
            EngineLoop.RunFor(GameConfig.MatchMakingTime + 1f);
            Wait(() => !HttpHelper.Instance.HasActiveRequests());
        }
        finally
        {
            MatchMakingController.OnLeftMatchmaking -= onLeft;
        }
        // Leaving raised the event once, removed the game the server had made and left the helper
        // neither searching nor matched.
        Assert.Equal(1, left);
        Assert.Empty(Server.Games);
        Assert.False(MatchmakingHelper.Instance.IsMatchmaking || MatchmakingHelper.Instance.MatchFound);
    }

    [Fact]
    public void TheServerKeepsItsStateInItsFileSoTheNextStartKnowsTheSavedLogin()
    {
        string file = System.IO.Path.Combine(Application.persistentDataPath, "gameserver.json");
        Backend backend;
        using (Server first = Server.Start(0, file))
        {
            backend = Host(first.Url);
            Assert.True(LogIn(backend));
            // The first server is disposed only after every request has finished, so the login is
            // complete when it stops.
            Wait(() => !HttpHelper.Instance.HasActiveRequests());
        }
        using (Server next = Server.Start(0, file))
        {
            // A new server started from the same file must accept the token that the first one
            // issued.
            backend.ServerUrl = next.Url;
            Assert.True(Answer<object>(cb => backend.SyncAccountData(ok => cb(ok))) is true);
            Assert.Equal(backend.Token, Assert.Single(next.Players.Values).Token);
        }
    }

    [Fact]
    public void StartUpLogsInByItselfThenTheFacebookButtonBindsThatAccount()
    {
        StartUp();
        PlayerRecord guest = Assert.Single(Server.Players.Values);
        // The start logged in as a guest under this device's unique identifier.
        Assert.Equal(SystemInfo.deviceUniqueIdentifier, guest.Device);
        Assert.True(LocalDataManager.Instance.GetSyncedOffline());

        FBStandIn.SignIn("fb-1", "token");
        SceneManager.LoadScene(Singleton.mainmenuScene);
        EngineLoop.Step();
        int calls = 0;
        bool result = false;
        AccountHelper.OnLoginButton(AccountHelper.LoginType.FACEBOOK, ok => { calls++; result = ok; });
        Wait(() => calls > 0);
        // Keeps running half a second after the first callback so a second call would be counted.
        EngineLoop.RunFor(0.5f);

        Assert.Equal(1, calls);
        Assert.True(result);
        // The same record is kept and gains the Facebook ID; no new player is created.
        Assert.Same(guest, Assert.Single(Server.Players.Values));
        Assert.Equal("fb-1", guest.Facebook);
        Assert.Equal(AccountHelper.LoginType.FACEBOOK, AccountHelper.CurrentLoginType);
        Assert.Equal("fb-1", AccountHelper.CurLoggedID);
        Assert.Equal(guest.Token, Backend.Instance.Token);
        Assert.False(PopupController.Instance.IsOpen);
    }

    private static T Child<T>(GameObject parent) where T : Component
    {
        // A child GameObject named after T, holding one T, under parent; returns that component.
        GameObject child = new GameObject(typeof(T).Name, typeof(T));
        child.transform.SetParent(parent.transform, false);
        return child.GetComponent<T>();
    }

    [Fact]
    public void ChoosingALinkedAccountBindsTheSignInToItAndLogsIntoIt()
    {
        Backend backend = Host();
        new GameObject("MainMenu").AddComponent<MenuStateController>();
        // Two server accounts: 100 linked to Facebook "fb-1" and 200 linked to social ID "gp-1".
        PlayerRecord first = Account(100, "dev-100", facebook: "fb-1"), second = Account(200, "dev-200", social: "gp-1");
        FBStandIn.SignIn("fb-1", "token");
        FB.Init();
        FB.LogInWithReadPermissions();
        SocialStandIn.SignIn("gp-1", "Gamer");
        Social.localUser.Authenticate(null);
        Wait(() => FB.IsLoggedIn);
        PlayerPrefs.SetInt("facebook_used", 1);
        AccountHelper.NewLoggedInType = AccountHelper.LoginType.FACEBOOK;
        // The Facebook login type makes the login land on account 100, the one linked to fb-1.
        Assert.True(LogIn(backend));
        Assert.Equal(100, MyPlayer.Me.ID);

        // The row is inactive and serves as the prefab that the select menu copies for each
        // account.
        GameObject row = new GameObject("AccountItem");
        row.SetActive(false);
        AccountMenuItem template = row.AddComponent<AccountMenuItem>();
        template.Username = Child<Text>(row);
        template.ContentTitle = Child<Text>(row);
        template.ContentText = Child<Text>(row);
        template.Level = Child<TMPro.TextMeshProUGUI>(row);
        template.Rank = Child<TMPro.TextMeshProUGUI>(row);
        template.Coins = Child<TMPro.TextMeshProUGUI>(row);
        template.Diamonds = Child<TMPro.TextMeshProUGUI>(row);
        template.ProfilePicture = Child<Image>(row);
        template.UseButton = Child<Button>(row);
        GameObject menu = new GameObject("AccountSelect");
        menu.SetActive(false);
        AccountSelectMenu select = menu.AddComponent<AccountSelectMenu>();
        select.accountRoot = new GameObject("Accounts").transform;
        select.accountItemPrefab = row;
        select.loading = new GameObject("Loading");
        // Activating the menu starts the listing, which must produce two rows: one per linked
        // account.
        menu.SetActive(true);
        Wait(() => select.accountRoot.childCount == 2 && select.accountRoot.GetComponentsInChildren<AccountMenuItem>(true).Length == 2);

        AccountMenuItem choice = select.accountRoot.GetComponentsInChildren<AccountMenuItem>(true).Single(i => i.accountInfo.GetString("device", "") == "dev-200");
        Assert.Equal("2000", choice.Coins.text);
        string device = backend.myDevice;
        choice.OnUseButton();
        // Confirms the switch in the popup.
        PopupController.Instance.OnOkButton();
        Wait(() => MyPlayer.Me.ID == 200 && !PopupController.Instance.IsOpen);
        // The Facebook link moved from account 100 to 200, while the device ID stayed the same.
        Assert.Equal("fb-1", second.Facebook);
        Assert.Equal(string.Empty, first.Facebook);
        Assert.Equal(device, backend.myDevice);
    }

    [Fact]
    public void PicturePrivacyFollowsTheSettingAndLogoutReturnsToAGuestAtTheStart()
    {
        // Set before the start, so the start's own login uses Facebook and binds fb-1 to the new
        // player.
        PlayerPrefs.SetInt("facebook_used", 1);
        FBStandIn.SignIn("fb-1", "token");
        StartUp();
        PlayerRecord player = Assert.Single(Server.Players.Values);
        Assert.Equal("fb-1", player.Facebook);
        SettingsManager.Setting picture = SettingsManager.Instance.Find("profilePicture");
        picture.SetValue("On");
        // The profile's facebook field follows the picture setting: the ID when On, empty when
        // Off.
        Assert.Equal("fb-1", Profile.GetProfile().profile.GetString("facebook", ""));
        picture.SetValue("Off");
        Assert.Equal(string.Empty, Profile.GetProfile().profile.GetString("facebook", ""));
        picture.SetValue("On");

        SceneManager.LoadScene(Singleton.mainmenuScene);
        EngineLoop.Step();
        // Logging out from the main menu returns to the init scene, which logs in again as a guest
        // with the same token.
        AccountHelper.LogoutAndToSplash();
        Wait(() => SceneManager.GetActiveScene().name == Singleton.initScene);
        Assert.Equal(AccountHelper.LoginType.GUEST, AccountHelper.CurrentLoginType);
        Assert.False(FB.IsLoggedIn);
        Assert.True(Backend.HasLoggedIn);
        Assert.Equal(player.Token, Backend.Instance.Token);
        // With Facebook logged out, turning the picture setting On leaves the field empty.
        picture.SetValue("On");
        Assert.Equal(string.Empty, Profile.GetProfile().profile.GetString("facebook", ""));
    }
}
