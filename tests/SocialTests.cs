/*
 * Drives social features against the test server over real HTTP. Each test builds the backend's
 * host objects, logs one or more devices in as separate players, then checks screens or requests
 * against the server's player records. Helpers create scene objects inactive, fill their inspector
 * fields and activate them so they wake wired, while Ui adds child components under a parent. All
 * devices share one Backend instance, so the most recent LogInAs decides which player later
 * requests act for. The constructor and Dispose reset static state: pacing, popup and version
 * flags, and the current room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameServer;
using TMPro;
using SimpleJson;
using U2Social;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.SocialPlatforms;
using UnityEngine.UI;
using Xunit;

/// <summary>Profile screen, friends, complaints and the login checks.</summary>
public class SocialTests : ServerTest
{
    public SocialTests()
    {
        // The version flags are cleared by reflection so an update prompt from an earlier test
        // does not show again.
        AccountHelper.OnRealLogin = true;
        AccountHelper.NewLoggedInType = AccountHelper.LoginType.GUEST;
        SocialStandIn.Reset();
        PopupController.ForceKeepOpen = false;
        typeof(Backend).GetProperty("IsOldVersion").SetValue(null, false);
        typeof(Backend).GetProperty("ForceUpdate").SetValue(null, false);
        // Replies come over real HTTP: frames are paced in real time while waiting for them.
        EngineLoop.RealTime = true;
    }

    public override void Dispose()
    {
        // Real-time pacing and the current room are static, so both are reset before the base
        // disposes the server.
        EngineLoop.RealTime = false;
        GameRoom.CurrentRoom = null;
        base.Dispose();
    }

    /// <summary>The init scene's persistent objects that the backend needs, with the toast sub-menu.</summary>
    private Backend Host(string serverUrl = null)
    {
        // The toast sub-menu is added before the backend wakes, so checks on whether TOAST can
        // open find it registered.
        return Host(serverUrl, go => go.AddComponent<SubMenuStateController>().subMenus.Add(new SubMenuStateController.SubMenu { state = SubMenuState.TOAST, root = new GameObject("Toast") }));
    }

    /// <summary>Logs the device in and waits for the reply (and what the login sends after it).</summary>
    private PlayerRecord LogInAs(string device)
    {
        bool? result = null;
        // Changing myDevice on the shared instance switches which player this login, and every
        // request after it, acts as.
        Backend.Instance.myDevice = device;
        Backend.Instance.Login(ok => result = ok);
        Assert.True(EngineLoop.RunUntil(() => result != null, 10f));
        Assert.True(result);
        // Waiting until no requests are active lets the calls sent after login finish before the
        // server record is read.
        Assert.True(EngineLoop.RunUntil(() => !HttpHelper.Instance.HasActiveRequests(), 10f));
        // Single throws unless exactly one record has this device, so each device name must belong
        // to one player.
        return Server.Players.Values.Single(p => p.Device == device);
    }

    /// <summary>Another player, who logged in on their own device and took a name.</summary>
    private PlayerRecord OtherPlayer(string device, string name)
    {
        PlayerRecord other = LogInAs(device);
        // The name change is sent as the player logged in just above, and the test waits until the
        // server record shows it.
        ProfileHelper.SetObject("username", name, true);
        Assert.True(EngineLoop.RunUntil(() => other.Username == name, 10f));
        return other;
    }

    private static T Ui<T>(Component parent) where T : Component
    {
        // The child is named after the component type and parented without keeping its world
        // position.
        GameObject go = new GameObject(typeof(T).Name);
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }

    /// <summary>A scene object whose inspector fields are set before it wakes.</summary>
    private static T Scene<T>(string name, Action<T> inspector) where T : Component
    {
        GameObject go = new GameObject(name);
        // The object stays inactive while the inspector action runs, so wake-up code sees the
        // fields already set.
        go.SetActive(false);
        T component = go.AddComponent<T>();
        inspector(component);
        go.SetActive(true);
        return component;
    }

    [Theory]
    [InlineData("You BASTARD!", "You *******!")]
    [InlineData("shit, more shit", "****, more ****")]
    [InlineData("grass is green", "grass is green")]
    public void ProfanityFilterStarsBannedWordsInAnyCase(string text, string filtered)
    {
        // The word list from the profanity resource is added to the filter's source before it
        // wakes.
        ProfanityFilter filter = Scene<ProfanityFilter>("Chat", f => f.source.Add(Resources.Load<TextAsset>("profanity")));

        Assert.Equal(filtered, filter.Filter(text));
        // Text counts as acceptable exactly when filtering changes nothing. The cases show each
        // banned word starred letter for letter, in any case, including repeats.
        Assert.Equal(text == filtered, filter.IsAcceptable(text));
    }

    [Fact]
    public void NameTagShowsTheNameAndCrownsAndFadesAsOne()
    {
        Sprite crown = Resources.Load<Sprite>("crown");
        PlayerNameController tag = Scene<PlayerNameController>("Car", c =>
        {
            c.root = new GameObject("NameRoot").transform;
            c.playerName = c.root.gameObject.AddComponent<TextMesh>();
            c.crownSprite = crown;
        });

        tag.UpdateInfo("Rival", null);
        tag.AddIcons(null, 3);
        // Three crowns are added, and alpha 0.4 is applied to the name and the icons alike.
        tag.SetAlpha(0.4f);

        SpriteRenderer[] icons = tag.root.GetComponentsInChildren<SpriteRenderer>();
        Assert.Equal("Rival", tag.playerName.text);
        // Three icons spaced 2.3 apart and centred on x = 0 sit at -2.3, 0 and 2.3. Rounding to
        // three places keeps float error out of the comparison.
        Assert.Equal(new[] { -2.3f, 0f, 2.3f }, icons.Select(i => (float)Math.Round(i.transform.localPosition.x, 3)));
        Assert.All(icons, i => { Assert.Same(crown, i.sprite); Assert.Equal(0.4f, i.color.a); });
        Assert.Equal(0.4f, tag.playerName.color.a);
        tag.SetActive(false);
        // SetActive(false) on the tag hides its root object.
        Assert.False(tag.root.gameObject.activeSelf);
    }

    [Fact]
    public void ProfileScreenShowsTheLoggedInPlayerAndFollowsANameChange()
    {
        Host();
        LeagueDef league = ScriptableObject.CreateInstance<LeagueDef>();
        league.leagueID = "LEAGUE_ROOKIE";
        // One rookie league is registered before login so the profile screen can name the player's
        // league.
        Scene<LeagueManager>("Leagues", l => l.leagues.Add(league));
        PlayerRecord me = LogInAs("dev-me");

        ProfileData screen = Scene<ProfileData>("Profile", p =>
        {
            p.Username = Ui<Text>(p);
            p.UserId = Ui<Text>(p);
            p.Rank = Ui<TextMeshProUGUI>(p);
            p.Level = Ui<TextMeshProUGUI>(p);
            p.Xp = Ui<TextMeshProUGUI>(p);
            p.LeagueName = Ui<TextMeshProUGUI>(p);
        });
        Assert.Equal("Player", screen.Username.text);
        // A fresh player shows the default name and the server's player number after "ID:",
        // together with rank 0, level 1 and 0 of 100 xp.
        Assert.Equal("ID:" + me.Number, screen.UserId.text);
        Assert.Equal("0", screen.Rank.text);
        Assert.Equal("1", screen.Level.text);
        Assert.Equal("0/100", screen.Xp.text);
        Assert.Equal("LEAGUE_ROOKIE", screen.LeagueName.text);

        ProfileHelper.SetObject("username", "Speedy Gonzales", true);
        // Long names are cut for display. "Speedy Gonzales" is 15 characters, so only its first 12
        // are shown, followed by "...".
        Assert.Equal("Speedy Gonza...", screen.Username.text);
        // The screen changes at once, while the server record only catches up when the request
        // completes.
        Assert.True(EngineLoop.RunUntil(() => me.Username == "Speedy Gonzales", 10f));
    }

    [Fact]
    public void FriendSearchListsMatchingPlayersAndShowsTipsWhenNoneMatch()
    {
        Host();
        PlayerRecord bea = OtherPlayer("dev-bea", "Beatrix");
        // Bea logs in first so she exists on the server. Logging in as dev-me afterwards makes
        // dev-me the one searching.
        LogInAs("dev-me");
        Scene<MenuStateController>("Menus", m => { }).OpenMenu(MenuState.FRIEND);
        GameObject row = new GameObject("Row");
        row.SetActive(false);
        // The row stays inactive as a template. The search creates rows under itself, and the
        // count below reads those.
        FriendScrollItemSearch item = row.AddComponent<FriendScrollItemSearch>();
        item.flogImage = Ui<Image>(item);
        item.rankText = Ui<Text>(item);
        item.messageText = Ui<Text>(item);
        item.addButton = Ui<Button>(item);
        item.friendImage = Ui<Image>(item);
        FriendScrollSearch search = Scene<FriendScrollSearch>("Search", s =>
        {
            s.itemPrefab = item;
            s.searchTips = new GameObject("Tips");
            s.searchTips.SetActive(false);
            // The loading icon is nested under two images, and the check below reads the outer
            // one's active state.
            s.loadingIcon = Ui<Image>(Ui<Image>(s)).transform;
        });

        search.SearchFriend("bea");
        // Searching "bea" is expected to match Beatrix alone, giving one row with its add button
        // visible and message hidden.
        Assert.True(EngineLoop.RunUntil(() => search.GetComponentsInChildren<FriendScrollItemSearch>().Length == 1, 10f));
        FriendScrollItemSearch found = search.GetComponentsInChildren<FriendScrollItemSearch>()[0];
        Assert.False(search.loadingIcon.parent.gameObject.activeSelf);
        Assert.True(found.addButton.gameObject.activeSelf);
        Assert.False(found.messageText.gameObject.activeSelf);
        found.addButton.onClick.Invoke();
        Assert.False(SubMenuStateController.Instance.CanOpen(SubMenuState.SOCIAL_NOTICE));

        search.SearchFriend("nobody");
        // With no match, the tips appear and no rows remain, then the tips hide again within 3
        // seconds.
        Assert.True(EngineLoop.RunUntil(() => search.searchTips.activeSelf, 10f));
        Assert.Empty(search.GetComponentsInChildren<FriendScrollItemSearch>());
        Assert.True(EngineLoop.RunUntil(() => !search.searchTips.activeSelf, 3f));
    }

    [Fact]
    public void UploadedFriendGraphMakesFriendsAndAFriendRowDeletesOne()
    {
        Host();
        PlayerRecord bea = OtherPlayer("dev-bea", "Beatrix");
        bea.Social = "g-bea";   // as the server knows it from Bea's Google Play login
        PlayerRecord me = LogInAs("dev-me");
        // The signed-in social user g-me lists g-bea as a friend, which the server matches to
        // Bea's record.
        SocialStandIn.SignIn("g-me", "Me", "g-bea");
        Social.localUser.Authenticate(null);

        bool? uploaded = null;
        // Uploading the friend graph makes the friendship on the server, so Bea's friend list
        // holds dev-me's number.
        AccountHelper.UpdateFriends(ok => uploaded = ok);
        Assert.True(EngineLoop.RunUntil(() => uploaded != null, 10f));
        Assert.True(uploaded);
        Assert.Contains(me.Number, bea.Friends);
        LogInAs("dev-me");   // the social session of the login loads the friends
        Assert.True(Singleton<SocialFriend>.Instance.IsMyFriend(bea.Number));

        FriendScrollItemFriend row = Scene<FriendScrollItemFriend>("FriendRow", r =>
        {
            r.flogImage = Ui<Image>(r);
            r.statusText = Ui<Text>(r);
            r.rankText = Ui<Text>(r);
            r.deleteButton = Ui<Button>(r);
        });
        row.SetData(new BasePlayer { playerId = bea.Number, userName = "Beatrix", rank = 40, status = (int)SocialActState.Main });
        // A friend in status Main is labelled as online.
        Assert.Equal("FRIEND_STATE_ONLINE", row.statusText.text);
        row.deleteButton.onClick.Invoke();
        Assert.Equal("FRIENDS_INFO", PopupController.Instance.Header);
        // Deleting asks for confirmation first. OK removes Bea locally at once, and the server
        // then clears both friend lists.
        PopupController.Instance.OnOkButton();

        Assert.False(Singleton<SocialFriend>.Instance.IsMyFriend(bea.Number));
        Assert.False(SubMenuStateController.Instance.CanOpen(SubMenuState.TOAST));
        Assert.True(EngineLoop.RunUntil(() => bea.Friends.Count == 0 && me.Friends.Count == 0, 10f));
    }

    [Theory]
    [InlineData(5, true)]
    [InlineData(1, false)]
    public void InvitingAFriendReachesThemAndCoolsTheButtonDown(int friendLevel, bool invited)
    {
        Host();
        PlayerRecord bea = OtherPlayer("dev-bea", "Beatrix");
        PlayerRecord me = LogInAs("dev-me");
        // The friendship is written straight into both server records rather than sent as
        // requests.
        me.Friends.Add(bea.Number);
        bea.Friends.Add(me.Number);
        // An invite needs a current room, and that room's id is what reaches the friend.
        GameRoom.CurrentRoom = new GameRoom("room-7");
        FriendScrollItemInvitation row = Scene<FriendScrollItemInvitation>("InviteRow", r =>
        {
            r.statusText = Ui<Text>(r);
            r.rankText = Ui<Text>(r);
            r.invitationButton = Ui<Button>(r);
            r.invitationButton.gameObject.AddComponent<ButtonHelper>();
            r.coolDownBg = new GameObject("CoolDown");
            r.coolDownBg.SetActive(false);
        });
        // The same online friend can be invited at level 5 but not at level 1.
        row.SetData(new BasePlayer { playerId = bea.Number, level = friendLevel, status = (int)SocialActState.Main });

        row.invitationButton.onClick.Invoke();
        Assert.Equal(!invited, row.invitationButton.gameObject.activeSelf);
        Assert.Equal(invited, row.coolDownBg.activeSelf);
        // In the refused case this wait times out after 2 seconds, so RunUntil's result is
        // compared with the expectation instead of asserted true.
        Assert.Equal(invited, EngineLoop.RunUntil(() => bea.RoomInvites.Count == 1, 2f));
        if (invited)
        {
            Assert.Equal("room-7", bea.RoomInvites[0]["roomId"].ToString());
            EngineLoop.RealTime = false;
            // Real-time pacing is switched off so the cooldown runs in engine time, one second
            // past its length.
            EngineLoop.RunFor(SocialUtils.InvitationButtonCoolDownTime + 1f);
            Assert.True(row.invitationButton.gameObject.activeSelf);
            Assert.False(row.coolDownBg.activeSelf);
        }
    }

    [Fact]
    public void LatelyPlayedOpponentsAreKeptAndFetched()
    {
        Host();
        PlayerRecord bea = OtherPlayer("dev-bea", "Beatrix");
        LogInAs("dev-me");

        // The ids are written to the social cache, then read back into a fresh cache object that
        // fetches the players' data from the server.
        SocialCacheManager.Instance.SetLatelyPlayedRecord(new List<int> { bea.Number });
        SocialLatelyPlayedCache cache = new SocialLatelyPlayedCache();
        cache.ReadCache();
        cache.GetLatelyPlayedPlayerDatas();

        Assert.True(EngineLoop.RunUntil(() => cache.Players.Count == 1, 10f));
        Assert.Equal("Beatrix", cache.Players[0].userName);
    }

    [Fact]
    public void FriendListsScoresProfilesInvitesAndPlayersMetInRoomsComeFromTheServersState()
    {
        Host();
        PlayerRecord bea = OtherPlayer("dev-bea", "Beatrix"), cid = OtherPlayer("dev-cid", "Cid");
        PlayerRecord me = LogInAs("dev-me");
        foreach (PlayerRecord friend in new[] { bea, cid })
        {
            // Both Bea and Cid become mutual friends of dev-me directly in the server records.
            me.Friends.Add(friend.Number);
            friend.Friends.Add(me.Number);
        }
        bea.Rank = 50;
        // Bea gets rank 50 and Cid 9 legendary trophies. The two friend lists below are expected
        // to order them differently depending on the flag.
        cid.LegendaryTrophies = 9;
        // Of the two track1 scores, only Bea's is expected among friend scores; dev-me's own is
        // left out.
        Server.Scores.Add(new Server.Score { Id = 1, Board = "track1", Car = "1.Mini", Player = me, Value = 50 });
        Server.Scores.Add(new Server.Score { Id = 2, Board = "track1", Car = "1.Mini", Player = bea, Value = 60 });
        me.RoomInvites.Add(new System.Text.Json.Nodes.JsonObject { ["from"] = bea.Number, ["roomId"] = "room-7" });
        me.Economy["messages"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject { ["message"] = "hi" });
        // Bea and dev-me each join a room and leave it with Abort. The room-players request is
        // then expected to list Bea.
        RoomClient beaInRoom = RoomClient.Join(Server, bea.Number, "dev-bea", out _);
        RoomClient.Join(Server, me.Number, "dev-me", out _).Abort();
        beaInRoom.Abort();

        Backend backend = Backend.Instance;
        // Starts a request whose callback stores the reply, waits up to 10 seconds, requires
        // success and returns the reply's JSON.
        JsonObject Get(Action<Action<Backend.JsonResponse>> request)
        {
            Backend.JsonResponse reply = null;
            request(r => reply = r);
            Assert.True(EngineLoop.RunUntil(() => reply != null, 10f));
            Assert.True(reply.success);
            return reply.json;
        }
        // Reads the id of each object in the data array, using 0 where an id is missing.
        IEnumerable<int> Ids(JsonObject json) => json.GetArray("data").Select(o => ((JsonObject)o).GetInt("id", 0));
        Assert.Equal(new[] { bea.Number, cid.Number }, Ids(Get(cb => backend.GetFriends(false, cb))));
        Assert.Equal(new[] { cid.Number, bea.Number }, Ids(Get(cb => backend.GetFriends(true, cb))));
        JsonObject score = (JsonObject)Assert.Single(Get(cb => backend.GetFriendScores("track1", cb)).GetArray("scores"));
        Assert.Equal(bea.Number, score.GetInt("playerId", 0));
        Profile profile = new Profile();
        profile.SetRoot(Get(cb => backend.GetPlayerProfile("dev-bea", cb)).GetJson("player"));
        Assert.Equal("Beatrix", profile.GetUsername());
        Assert.Equal(new[] { bea.Number }, Ids(Get(cb => backend.Social_GetInvite(0, 10, cb))));
        // Ignoring invites is expected to empty dev-me's invite list on the server.
        Get(cb => backend.Social_IgnoreInvite(cb));
        Assert.Empty(me.RoomInvites);
        Assert.Equal(new[] { bea.Number }, Ids(Get(cb => backend.Social_RoomCurPlayers(0, 10, cb))));
        // Clearing messages is expected to empty the messages array in dev-me's server economy.
        Get(cb => backend.ClearMessages(cb));
        Assert.Empty(me.Economy["messages"].AsArray());
    }

    [Fact]
    public void ComplaintsAfterARoomRaceReachTheServerOncePerPlayer()
    {
        Host();
        PlayerRecord bea = OtherPlayer("dev-bea", "Beatrix");
        PlayerRecord me = LogInAs("dev-me");
        GameManager.GlobalSettings.raceType = GameManager.RaceType.CUSTOMRACE;
        // The race type and current room are set only for the complaint call and put back right
        // after it.
        GameRoom.CurrentRoom = new GameRoom("room-7");
        RankSystem ranks = Scene<RankSystem>("RankSystem", r => { });

        ranks.AddComplaint(bea.Number, "1.Mini", new List<int> { 1, 3 });
        ranks.AddComplaint(bea.Number, "2.Van", new List<int> { 2 });
        // The two complaints about the same player must arrive as one server entry holding only
        // the first: car 1.Mini with reasons 1 and 3.
        ranks.OnComplaint();
        GameRoom.CurrentRoom = null;
        GameManager.GlobalSettings.raceType = GameManager.RaceType.TIMETRIAL;

        Assert.True(EngineLoop.RunUntil(() => Server.Complaints.Count == 1, 10f));
        var complaint = Server.Complaints[0];
        Assert.Equal(me.Number, (int)complaint["from"]);
        Assert.Equal("room-7", complaint["roomId"].ToString());
        Assert.Equal("[{\"id\":" + bea.Number + ",\"car\":\"1.Mini\",\"reason\":[1,3]}]", complaint["players"].ToJsonString());
    }

    [Theory]
    [InlineData("999", "0", false)]
    [InlineData("999", "999", true)]
    public void AnOldVersionIsAskedToUpdate(string latest, string minimum, bool forced)
    {
        Server.LatestVersion = latest;
        // A latest version of 999 prompts an update in both cases. A minimum of 999 also makes the
        // update forced, which hides Cancel.
        Server.MinimumVersion = minimum;
        Host();
        LogInAs("dev-me");
        Scene<LoginCheck>("LoginCheck", c => { });
        EngineLoop.Step();

        Assert.Equal("NEW_VERSION_AVAILABLE", PopupController.Instance.Header);
        Assert.Equal(!forced, PopupController.Instance.CancelVisible);
        PopupController.Instance.OnOkButton();
        // OK opens the store page built from the bundle identifier, and the popup stays open
        // afterwards.
        Assert.Equal("market://details?id=" + Application.bundleIdentifier, EngineLoop.LastOpenedUrl);
        Assert.True(PopupController.Instance.IsOpen);
        if (!forced)
        {
            PopupController.Instance.OnCancelButton();
            Assert.False(PopupController.Instance.IsOpen);
        }
    }

    [Fact]
    public void AFailedLoginOnTheSplashScreenIsTriedAgainAndTheWhitelistFollowsTheLogin()
    {
        // An empty splash scene is registered and loaded so the login starts from the splash
        // screen.
        EngineLoop.RegisterScene(Singleton.splashScene, () => { });
        SceneManager.LoadScene(Singleton.splashScene);
        EngineLoop.Step();
        // The first login goes to a loopback address where the test server is not listening, so it
        // fails and shows LOGIN_FAILED.
        Host("http://127.0.0.1:9");
        Scene<LoginCheck>("LoginCheck", c => { });

        bool? result = null;
        StartupHelper.Instance.BackendLogin(ok => result = ok, true);
        Assert.True(EngineLoop.RunUntil(() => result != null, 10f));
        EngineLoop.Step();
        Assert.Equal("LOGIN_FAILED", PopupController.Instance.Header);

        // The backend is pointed at the server before OK, so the retry that OK starts can succeed.
        Backend.Instance.ServerUrl = Server.Url;
        PopupController.Instance.OnOkButton();
        Assert.True(EngineLoop.RunUntil(() => Backend.HasLoggedIn && !PopupController.Instance.IsOpen, 10f));
        // The shipped whitelist holds the server's first player.
        Assert.Equal(1, MyPlayer.Me.ID);
        Assert.True(Singleton<WhiteList>.Instance.IsEnable);
        // Logging in as another player turns the whitelist off, showing that it follows whoever is
        // logged in.
        LogInAs("dev-other");
        Assert.False(Singleton<WhiteList>.Instance.IsEnable);
    }

    [Fact]
    public void DetectedCheatingIsReportedUntilTheServerHasIt()
    {
        Host();
        LoginCheck check = Scene<LoginCheck>("LoginCheck", c => { });

        // The cheat popup appears before any login. Once dev-me logs in, the report reaches the
        // server and the record is marked.
        check.OnInjection();
        Assert.Equal("Cheating detected!", PopupController.Instance.Header);
        // 1.5 seconds pass with no login, and the report must still arrive after the later login
        // rather than be lost.
        EngineLoop.RunFor(1.5f);
        PlayerRecord me = LogInAs("dev-me");
        Assert.True(EngineLoop.RunUntil(() => me.Cheater, 3f));
    }
}
