/*
 * Drives the started game's main menu against servers from ServerTest, reached over real sockets.
 * Boot logs in with a given economy, registers six career tracks and a main-menu scene that
 * BuildMainMenu assembles from plain objects, then presses play. Tests then use the cup menu, the
 * garage, the garage scene's animations, car skins and the custom race lobby, which other users
 * join through RoomClient. A static log hook collects every line containing "Exception", and every
 * test except the skin test fails if any were collected. Statics changed here are set back in
 * Dispose before the base reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using SVGImporter;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>The cup menu, the garage, car skins and the custom race lobby, in the main menu of the started game.</summary>
public class MenuTests : ServerTest
{
    /// <summary>
    /// Prefab names of the two cars BuildMainMenu adds, Mini first; the shared config in the
    /// constructor prices Muscle.
    /// </summary>
    private const string Mini = "1.Mini";
    private const string Muscle = "2.Muscle";

    /// <summary>
    /// Filled by OnLog while a test runs; tests end by asserting it is empty.
    /// </summary>
    private readonly List<string> exceptions = new List<string>();
    private CupDef cup;
    private MenuStateController menu;
    private CupMenuController cupMenu;
    private GarageController garage;
    private CustomRaceController lobby;
    private RoomCreateController roomSettings;

    /// <summary>
    /// Runs after EngineTest's reset, so these values land on a clean player. The chat is pointed
    /// at the ServerTest chat port. The shared cloud value gives Muscle five upgrade prices and
    /// gives muscle_gold a price of 40, which the skin test reads back.
    /// </summary>
    public MenuTests()
    {
        AccountHelper.OnRealLogin = false;
        MenuStateController.ResetMenu();
        CupMenuController.SelectedCup = 0;
        VallaNex.Server.chatHost = "127.0.0.1";
        VallaNex.Server.chatPort = Server.ChatPort;
        ProxyToServer();
        PlayerPrefs.SetString("CloudPlayerPrefs_shared", "{\"cars\":{\"" + Muscle + "\":{\"upgradePrices\":[1,2,3,4,5],\"skinPrices\":{\"muscle_gold\":40}}}}");
        // OnLog is a static event, so Dispose must remove this handler or later tests would fill
        // this instance's list.
        EngineLoop.OnLog += OnLog;
    }

    public override void Dispose()
    {
        EngineLoop.OnLog -= OnLog;
        // Boot and the lobby tests change pacing and frame length; both go back to simulated 1/60
        // s frames for the next test.
        EngineLoop.RealTime = false;
        EngineLoop.FrameDeltaTime = 1f / 60f;
        InitScene.Levels.Clear();
        InitScene.CareerCup = null;
        // Shuts down the game's network handler before the base reset clears the loop.
        NetHandler.Instance.onAppQuit();
        base.Dispose();
    }

    private void OnLog(string line)
    {
        if (line.Contains("Exception")) exceptions.Add(line);
    }

    /// <summary>The start, logged in on the device with this economy, then the splash's play button into the main menu.</summary>
    private void Boot(string economy)
    {
        // Order matters. The saved login, the server URL and the levels must be in place before
        // InitScene.Load, and the main-menu builder must be registered before the play button
        // loads that scene.
        SavedLogin(economy);
        // Replies from the stand-in servers come over real sockets: frames are paced in real time while waiting.
        EngineLoop.RealTime = true;
        InitScene.ServerUrl = Server.Url;
        cup = ScriptableObject.CreateInstance<CupDef>();
        cup.cupName = "Career";
        InitScene.Levels.Clear();
        // Level i has scene "track i", name "Track i" and ID "TRACK i". Cup track i points at the
        // same scene and is shown in position i. The cup and lobby tests rely on these names.
        for (int i = 0; i < 6; i++)
        {
            InitScene.Levels.Add(new Level { SceneName = "track" + i, FriendlyName = "Track " + i, levelID = "TRACK" + i, Country = "FI" });
            TrackDef track = ScriptableObject.CreateInstance<TrackDef>();
            track.name = "cup" + i;
            track.trackName = "track" + i;
            cup.tracks.Add(track);
            cup.showPosition.Add(i);
        }
        InitScene.CareerCup = cup;
        InitScene.Register();
        EngineLoop.RegisterScene(Singleton.mainmenuScene, BuildMainMenu);
        InitScene.Load();
        // Waits up to 10 seconds for the login reply and the splash; the play button then loads
        // the main menu, whose build sets menu.
        Assert.True(EngineLoop.RunUntil(() => Backend.HasLoggedIn && SplashMenuController.Instance != null, 10f));
        SplashMenuController.Instance.OnPlayButton();
        EngineLoop.Step();
        Assert.NotNull(menu);
    }

    /// <summary>What the main menu scene holds: the cars, leagues and menu screens.</summary>
    private void BuildMainMenu()
    {
        GameObject root = new GameObject("MainMenu");
        // The root stays inactive while components are added and wired, so their Awake and
        // OnEnable run at the final SetActive(true), after every field is set.
        root.SetActive(false);
        var cars = new List<StoredCar>();
        // Each car has one default skin and empty max values. Mini before Muscle is the order
        // NextCar and PreviousCar walk in the garage test.
        foreach (string name in new[] { Mini, Muscle })
        {
            StoredCar car = ScriptableObject.CreateInstance<StoredCar>();
            car.prefabName = name;
            car.Skins.Add(ScriptableObject.CreateInstance<CarSkinDef>());
            car.maxValues = new CarProperties.Values();
            cars.Add(car);
        }
        root.AddComponent<CarManager>().Cars = cars;
        root.AddComponent<LeagueManager>().leagues.Add(ScriptableObject.CreateInstance<LeagueDef>());
        root.AddComponent<MenuTutorialController>();
        root.AddComponent<SubMenuStateController>();
        menu = root.AddComponent<MenuStateController>();

        // The cup menu starts hidden. Its rows are clones of a prefab holding a Button and a
        // CupLevelItem, with labels, icons and open/lock roots as children.
        cupMenu = Child<CupMenuController>(root, "Cup");
        cupMenu.gameObject.SetActive(false);
        cupMenu.titleText = Child<TextMeshProUGUI>(cupMenu.gameObject, "Title");
        cupMenu.contentText = Child<TextMeshProUGUI>(cupMenu.gameObject, "Content");
        cupMenu.completionText = Child<TextMeshProUGUI>(cupMenu.gameObject, "Completion");
        cupMenu.levelItemRoot = Child(cupMenu.gameObject, "Rows").transform;
        cupMenu.levelItemPrefab = EngineLoop.CreatePrefab("CupRow");
        cupMenu.levelItemPrefab.AddComponent<Button>();
        CupLevelItem row = cupMenu.levelItemPrefab.AddComponent<CupLevelItem>();
        row.LevelImage = Child<Image>(row.gameObject, "Image");
        row.PrizeClaimedIcon = Child<Image>(row.gameObject, "Claimed");
        row.PriceClaimedText = Child<TextMeshProUGUI>(Child(row.gameObject, "ClaimedLabel"), "Text");
        row.LevelName = Child<TextMeshProUGUI>(row.gameObject, "Name");
        row.LevelDifficulty = Child<TextMeshProUGUI>(row.gameObject, "Country");
        row.prizeText = Child<TextMeshProUGUI>(row.gameObject, "Prize");
        row.openRoot = Child(row.gameObject, "Open");
        row.lockRoot = Child(row.gameObject, "Lock");
        cupMenu.cups.Add(cup);

        GameObject g = Child(root, "Garage");
        g.SetActive(false);
        garage = g.AddComponent<GarageController>();
        garage.carSelector = g.AddComponent<CarSelectorSwap>();
        garage.carSelector.garage = garage;
        garage.normalRoot = Child(g, "Normal");
        garage.unlockRoot = Child(g, "Unlock");
        CarUnlockMenuController unlock = garage.unlockRoot.AddComponent<CarUnlockMenuController>();
        unlock.progressText = Child<Text>(garage.unlockRoot, "Progress");
        garage.lockIcon = Child(g, "Lock");
        garage.header = Child(g, "Header");
        garage.statsRoot = Child(g, "Stats");
        garage.statsText = Child<TextMeshProUGUI>(garage.statsRoot, "Text");
        // Each menus entry pairs a state with the root MenuStateController shows for it. The
        // garage, lobby and room settings are registered this way; the cup menu is not.
        menu.menus.Add(new MenuStateController.Menu { state = MenuState.GARAGE, root = g });

        GameObject l = Child(root, "Lobby");
        l.SetActive(false);
        lobby = l.AddComponent<CustomRaceController>();
        lobby.infoText = Child<Text>(l, "Info");
        lobby.playerCount = Child<TextMeshProUGUI>(l, "Count");
        lobby.settingsButton = Child<Button>(l, "SettingsButton");
        lobby.readyButton = Child<Button>(l, "Ready");
        lobby.garageButton = Child<Button>(l, "GarageButton");
        lobby.readyImgObj = Child(l, "ReadyImg");
        lobby.cancleReadyImgObj = Child(l, "CancelImg");
        lobby.readyImgText = Child<TextMeshProUGUI>(l, "ReadyText");
        lobby.customSettingsButton = Child<CustomRaceSettingsButton>(l, "Settings");
        lobby.customSettingsButton.settingsText = Child<TextMeshProUGUI>(lobby.customSettingsButton.gameObject, "Track");
        lobby.customSettingsButton.lapCount = Child<TextMeshProUGUI>(lobby.customSettingsButton.gameObject, "Laps");
        lobby.customSettingsButton.levelImage = Child<Image>(lobby.customSettingsButton.gameObject, "Image");
        lobby.chatController = Child<MenuChatController>(l, "Chat");
        lobby.friendInvitationController = Child<FriendInvitationController>(l, "Invite");
        lobby.chatButton = Child<Button>(l, "ChatButton");
        lobby.chatPanel = Child(l, "ChatPanel");
        // Hidden until the chat button opens it; its phrase rows are clones of the Phrase prefab.
        lobby.chatPanel.SetActive(false);
        var phrases = Child<CustomRaceScrollQuickLanaguage>(lobby.chatPanel, "Phrases");
        phrases.itemPrefab = EngineLoop.CreatePrefab("Phrase").AddComponent<CustomRaceQuickLanaguageItem>();
        ((CustomRaceQuickLanaguageItem)phrases.itemPrefab).qucikLanaguageText = Child<Text>(phrases.itemPrefab.gameObject, "Text");
        // Four player rows, enough for the three players the lobby test shows at once.
        for (int i = 0; i < 4; i++)
        {
            CustomRacePlayerItem item = Child<CustomRacePlayerItem>(l, "Player" + i);
            GameObject r = item.gameObject;
            item.playerName = Child<Text>(r, "Name");
            item.tag = Child<Text>(r, "Tag");
            item.readyIcon = Child(r, "Ready");
            item.playerIcon = Child<Image>(r, "Icon");
            item.carIcon = Child<Image>(r, "Car");
            item.kickObject = Child(r, "Kick");
            item.kickButton = Child<Button>(item.kickObject, "Button");
            item.kickButton.gameObject.AddComponent<ButtonHelper>();
            item.friendObject = Child(r, "Friend");
            item.addFriendButton = Child<Button>(item.friendObject, "Button");
            item.addFriendButton.gameObject.AddComponent<ButtonHelper>();
            item.friendIcon = Child<Image>(item.friendObject, "Icon");
            item.ownImage = Child(r, "Own");
            item.homeOwnerImage = Child<Image>(r, "Master");
            lobby.items.Add(item);
        }
        menu.menus.Add(new MenuStateController.Menu { state = MenuState.CUSTOMRACE_LOBBY, root = l });
        roomSettings = Child<RoomCreateController>(root, "RoomSettings");
        roomSettings.gameObject.SetActive(false);
        menu.menus.Add(new MenuStateController.Menu { state = MenuState.CREATE_ROOM, root = roomSettings.gameObject });
        root.SetActive(true);
    }

    private static GameObject Child(GameObject parent, string name)
    {
        // worldPositionStays false keeps the child's local transform at identity under its parent.
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static T Child<T>(GameObject parent, string name) where T : Component
    {
        return Child(parent, name).AddComponent<T>();
    }

    [Fact]
    public void CupMenuUnlocksTracksInOrderAndARowStartsItsCupRace()
    {
        Boot("{}");
        // A scoring finish completes a cup track; fifth place does not.
        LevelManager.Instance.CompleteTrack(cup.tracks[0], 1, 0);
        LevelManager.Instance.CompleteTrack(cup.tracks[1], 5, 0);

        // The menu is enabled twice before a frame, yet there must still be one row per track:
        // six, not twelve.
        cupMenu.gameObject.SetActive(true);
        cupMenu.gameObject.SetActive(false);
        cupMenu.gameObject.SetActive(true);
        EngineLoop.Step();
        CupLevelItem[] rows = cupMenu.levelItemRoot.GetComponentsInChildren<CupLevelItem>();
        Assert.Equal(6, rows.Length);
        // Track 0 is completed, so rows 0 and 1 are open. The fifth place on track 1 leaves track
        // 2 and later locked, only row 0 shows the claimed label, and completion reads 1/6.
        Assert.Equal(new[] { true, true, false, false, false, false }, rows.Select(r => r.GetComponent<Button>().interactable));
        Assert.Equal(new[] { false, false, true, true, true, true }, rows.Select(r => r.lockRoot.activeSelf));
        Assert.Equal(new[] { true, false }, rows.Take(2).Select(r => r.PriceClaimedText.transform.parent.gameObject.activeSelf));
        Assert.Equal("Track 1", rows[1].LevelName.text);
        Assert.Equal("1/6", cupMenu.completionText.text);
        Assert.Equal("Career", cupMenu.titleText.text);

        // Clicking the open second row loads its scene, track1, as a cup race for that cup track.
        rows[1].OnClick();
        EngineLoop.Step();
        Assert.Equal("track1", SceneManager.GetActiveScene().name);
        Assert.Equal(GameManager.RaceType.CUP_TRACK, GameManager.GlobalSettings.raceType);
        Assert.Same(cup.tracks[1], GameManager.currentCupTrack);
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    [Theory]
    [InlineData("[3,2,1,1,0,0]", new[] { 0, 1, 2 })]
    [InlineData("[3,1,1,1,1,0]", new[] { 0, 1, 2, 4 })]
    [InlineData("[3,3,2,1,1,2]", new[] { 0, 1, 2, 3, 4 })]
    public void OpeningTheGarageGrantsAndSavesTheCareerPartsOfTheTracksDone(string stars, int[] parts)
    {
        Boot("{\"careerLevelInfo\":" + stars + "}");
        // Opening the garage from the cup menu is what grants and saves the parts.
        cupMenu.OnGarageButton();
        EngineLoop.Step();
        Assert.True(garage.isActiveAndEnabled);

        // Read back from the save, as a new process would.
        Singleton<NetCacheDataManager>.Instance.readJson("test");
        // Part indices 0 to 4 are compared as booleans against the expected list.
        Assert.Equal(Enumerable.Range(0, 5).Select(parts.Contains), Enumerable.Range(0, 5).Select(i => Singleton<NetCacheDataManager>.Instance.isPartUnlock(Muscle, i)));
        Assert.Equal(parts.Length == 5, CarManager.Instance.IsCarUnlocked(Muscle));
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    [Fact]
    public void GarageShowsTheTutorialAndRatePromptBrowsesCarsAndSavesOnLeaving()
    {
        Boot("{\"careerLevelInfo\":[3,2,0,0,0,0]}");
        // Four saved wins for Mini must appear in the stats. With the rate flag set, OK on the
        // popup opens the store page for the app's bundle ID and records show_rate as 1.
        PlayerPrefs.SetInt("stats_wins_" + Mini, 4);
        LevelManager.Instance.m_bShowRateFlag = true;
        bool closed = false;
        Action onClosed = () => closed = true;
        // OnGarageClosed is static, so the handler is removed in finally even when an assertion
        // fails.
        GarageController.OnGarageClosed += onClosed;
        try
        {
            menu.OpenMenu(MenuState.GARAGE);
            // Half a second of real-time frames lets the garage bring up its tutorial and the rate
            // popup.
            EngineLoop.RunFor(0.5f);
            Assert.Equal("TUTORIAL_UPGRADE", MenuTutorialController.Instance.CurrentTutorial);
            PopupController.Instance.OnOkButton();
            Assert.Equal("market://details?id=" + Application.bundleIdentifier, EngineLoop.LastOpenedUrl);
            Assert.Equal(1, PlayerPrefs.GetInt("show_rate", 0));
            Assert.True(garage.normalRoot.activeSelf);
            Assert.Contains("WINS: 4", garage.statsText.text);

            // Muscle is locked, so the unlock view replaces the normal one; with two starred
            // tracks its progress reads 1/5.
            garage.NextCar();
            Assert.True(garage.unlockRoot.activeSelf && garage.lockIcon.activeSelf && !garage.normalRoot.activeSelf);
            Assert.Equal("1/5", garage.unlockRoot.GetComponentInChildren<Text>().text);
            garage.PreviousCar();
            Assert.True(garage.normalRoot.activeSelf);
            Assert.Equal(Mini, CarManager.Instance.GetSelectedCar().prefabName);

            // Upgrading closes the garage without saving; leaving it saves.
            CloudPlayerPrefs.Instance.SetInt("probe", 1);
            // Opening the upgrade screen hides the garage and raises OnGarageClosed, but the probe
            // value is not yet in the saved CloudPlayerPrefs string.
            garage.OpenUpgrade();
            Assert.False(garage.gameObject.activeSelf);
            Assert.True(closed);
            Assert.DoesNotContain("probe", PlayerPrefs.GetString("CloudPlayerPrefs", string.Empty));
            // Going back reopens the garage. Leaving with the back button returns to the main menu
            // and writes the save, which now holds probe.
            menu.PreviousMenu();
            Assert.True(garage.gameObject.activeSelf);
            garage.OnBackButton();
            Assert.Equal(MenuState.MAINMENU, menu.CurrentMenuState);
            Assert.Contains("probe", PlayerPrefs.GetString("CloudPlayerPrefs", string.Empty));
        }
        finally
        {
            GarageController.OnGarageClosed -= onClosed;
        }
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    [Fact]
    public void GarageSceneEasesTheCameraSpinsTheCarSettlesItAndFadesTheLightIn()
    {
        // No Boot here: a bare MenuStateController in GARAGE state is enough for the garage
        // scene's controllers.
        MenuStateController states = new GameObject("Menu").AddComponent<MenuStateController>();
        states.OpenMenu(MenuState.GARAGE);
        GameObject cam = new GameObject("GarageCamera");
        // The camera and car body are set up inactive, and the light before any frame, so each
        // controller finds its fields set when it starts.
        cam.SetActive(false);
        GarageCameraPositions anchors = cam.AddComponent<GarageCameraPositions>();
        Transform At(string name, float x, float y, float z) { Transform t = new GameObject(name).transform; t.position = new Vector3(x, y, z); return t; }
        anchors.normalPosition = At("NormalPos", 0f, 2f, -6f);
        anchors.normalTarget = At("NormalTarget", 0f, 0f, 0f);
        anchors.animationTarget = At("AnimTarget", 3f, 1f, 3f);
        GarageCameraController camera = cam.AddComponent<GarageCameraController>();
        // The camera starts at (10,2,0), far from the normal position (0,2,-6) it must ease
        // toward.
        camera.origin = At("Start", 10f, 2f, 0f);
        camera.target = anchors.normalTarget;
        cam.SetActive(true);

        GameObject table = new GameObject("Turntable");
        table.AddComponent<GarageRotateController>().target = table.transform;
        GameObject body = Child(table, "Body");
        body.SetActive(false);
        GarageCar car = body.AddComponent<GarageCar>();
        car.carMesh = Child(body, "Mesh").transform;
        // carMesh's parent is the body itself, so this sets the body's rest at (0,0.5,0). After
        // three frames the body must have moved off it, and after four more seconds it must be
        // back.
        car.carMesh.parent.localPosition = new Vector3(0f, 0.5f, 0f);
        body.SetActive(true);

        GameObject light = new GameObject("Light");
        light.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        GarageLightController glow = light.AddComponent<GarageLightController>();
        glow.rotateRoot = Child(light, "Root").transform;
        // Both curves rise linearly from 0 to 1, so glow alpha and light scale above 0.5 show the
        // fade-in is past halfway.
        glow.angleFade = glow.angleSize = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
        SpriteRenderer sprite = Child<SpriteRenderer>(light, "Glow");

        EngineLoop.Run(3);
        Assert.NotEqual(new Vector3(0f, 0.5f, 0f), body.transform.localPosition);
        EngineLoop.RunFor(4f);
        // Within 1.5 units shows the camera has eased most of the way toward the normal position,
        // not that it has arrived.
        Assert.True(Vector3.Distance(cam.transform.position, anchors.normalPosition.position) < 1.5f);
        Assert.NotEqual(0f, table.transform.eulerAngles.y);
        Assert.Equal(new Vector3(0f, 0.5f, 0f), body.transform.localPosition);
        Assert.True(sprite.color.a > 0.5f && light.transform.localScale.x > 0.5f);

        // Unlocking: the camera sits on the animation anchor and a moving tire turns.
        states.OpenMenu(MenuState.CAR_UNLOCK);
        GarageTireController tire = new GameObject("Tire").AddComponent<GarageTireController>();
        tire.rotateRoot = Child(tire.gameObject, "Wheel").transform;
        EngineLoop.Step();
        // Moving π units forward must turn the wheel 180° about z, one radian per unit of travel.
        tire.transform.position += tire.transform.forward * Mathf.PI;
        EngineLoop.Step();
        // In CAR_UNLOCK state, the camera sits exactly on the animation anchor after one frame.
        Assert.Equal(anchors.animationTarget.position, cam.transform.position);
        Assert.Equal(180f, tire.rotateRoot.localEulerAngles.z, 2);
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    [Fact]
    public void SkinsPaintTheCarTakeTheirPricesAndAreListed()
    {
        GameObject body = new GameObject("Body");
        // The painted parts: a base sprite, a highlight, three detail objects and two pattern
        // renderers.
        CarBaseSkin paint = body.AddComponent<CarBaseSkin>();
        paint.baseColor = Child<SpriteRenderer>(body, "Base");
        paint.highlight = Child<SVGRenderer>(body, "Highlight");
        paint.detailsRoot = Child(body, "Details").transform;
        paint.patternRoot = Child(body, "Patterns").transform;
        for (int i = 0; i < 3; i++) Child(paint.detailsRoot.gameObject, "Detail" + i);
        for (int i = 0; i < 2; i++) Child<SVGRenderer>(paint.patternRoot.gameObject, "Pattern" + i);
        CarSkinDef gold = ScriptableObject.CreateInstance<CarSkinDef>();
        gold.uniqueID = "muscle_gold";
        gold.category = CarSkinDef.SkinCategory.RARE;
        gold.detailID = 7;
        gold.patternID = 1;
        gold.baseColor = Color.red;
        gold.highlightAlpha = 0.4f;
        gold.patternColor = Color.yellow;

        // With detailID 7, only the third detail is shown. patternID 1 shows the second pattern
        // tinted with patternColor. The highlight stays white with the skin's alpha of 0.4.
        paint.SetSkin(gold);
        bool[] Shown(Transform root) => Enumerable.Range(0, root.childCount).Select(i => root.GetChild(i).gameObject.activeSelf).ToArray();
        Assert.Equal(new[] { false, false, true }, Shown(paint.detailsRoot));
        Assert.Equal(new[] { false, true }, Shown(paint.patternRoot));
        Assert.Equal(Color.yellow, paint.patternRoot.GetChild(1).GetComponent<SVGRenderer>().color);
        Assert.Equal(Color.red, paint.baseColor.color);
        Assert.Equal(new Color(1f, 1f, 1f, 0.4f), paint.highlight.color);
        // A negative patternID hides every pattern.
        gold.patternID = -1;
        paint.SetSkin(gold);
        Assert.Equal(new[] { false, false }, Shown(paint.patternRoot));

        // A skin of a car costs what the shared config says; a skin of no car costs 2.
        Assert.Equal(2, gold.price);
        CarSkinDef plain = ScriptableObject.CreateInstance<CarSkinDef>();
        plain.uniqueID = "muscle_plain";
        plain.category = CarSkinDef.SkinCategory.FREE;
        StoredCar muscle = ScriptableObject.CreateInstance<StoredCar>();
        muscle.prefabName = Muscle;
        muscle.Skins.AddRange(new[] { gold, plain });
        GameObject cars = new GameObject("Cars");
        // The manager's object stays inactive while its Cars list is filled, so it starts with
        // Muscle listed. From then on gold's price comes from the shared config set in the
        // constructor.
        cars.SetActive(false);
        cars.AddComponent<CarManager>().Cars.Add(muscle);
        cars.SetActive(true);
        Assert.Equal(40, gold.price);

        // CarSkinList writes under Assets of the current directory. The test therefore runs it
        // from a temp project folder and restores the directory in finally so later tests are not
        // affected.
        string folder = Path.Combine(Path.GetTempPath(), "game-tests", nameof(MenuTests), "project");
        Directory.CreateDirectory(Path.Combine(folder, "Assets"));
        string cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = folder;
        try
        {
            new GameObject("SkinList").AddComponent<CarSkinList>();
            EngineLoop.Step();
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
        }
        // The FREE skin is listed in commonskins.txt and the RARE one in rareskins.txt, each ID
        // quoted and followed by a comma and newline.
        Assert.Equal("\"muscle_plain\",\n", File.ReadAllText(Path.Combine(folder, "Assets", "commonskins.txt")));
        Assert.Equal("\"muscle_gold\",\n", File.ReadAllText(Path.Combine(folder, "Assets", "rareskins.txt")));
    }

    private RoomClient JoinAsOther(int userId, string device)
    {
        // Another user joins over its own connection; the join must report code 0.
        RoomClient client = RoomClient.Join(Server, userId, device, out int code);
        Assert.Equal(0, code);
        return client;
    }

    private CustomRacePlayerItem Row(string name)
    {
        // Only active rows count; returns null when no shown row has that name, which the RunUntil
        // loops wait out.
        return lobby.items.FirstOrDefault(i => i.gameObject.activeSelf && i.playerName.text == name);
    }

    [Fact]
    public void CustomRaceLobbyKicksThenReadiesCountsDownAndStartsWithTwoPlayers()
    {
        Boot("{}");
        MultiplayerHelper.JoinRoom("us", "lobby");
        // Joining the lobby alone must make this player the room's master.
        Assert.True(EngineLoop.RunUntil(() => MultiplayerHelper.IsInRoom && MyPlayer.Me.IsMaster, 10f));
        Assert.True(lobby.isActiveAndEnabled && CustomRaceHelper.Instance.IsCustomRace);
        // The master publishes its track and laps; the lobby shows them.
        Assert.True(EngineLoop.RunUntil(() => GameRoom.CurrentRoom.Metadata.GetString("scene", "") != "", 2f));
        string scene = GameRoom.CurrentRoom.Metadata.GetString("scene");
        EngineLoop.Step();
        Assert.Equal("Laps:\n<size=30>3</size>", lobby.customSettingsButton.lapCount.text);
        // The settings screen opens over the lobby; closing it returns to the lobby.
        lobby.OnSettingsButton();
        Assert.True(roomSettings.isActiveAndEnabled && !lobby.isActiveAndEnabled);
        roomSettings.OnCloseButton();
        Assert.True(menu.CurrentMenuState == MenuState.CUSTOMRACE_LOBBY && lobby.isActiveAndEnabled && !roomSettings.isActiveAndEnabled);

        // Users 77 and 78 join and send their profiles. Ann's username carries a color tag, which
        // her row must show as the tag, apart from the name.
        RoomClient ann = JoinAsOther(77, "devA"), bob = JoinAsOther(78, "devB");
        ann.Send(3, "{\"username\":\"<color=red>[X]</color>Ann\",\"device\":\"devA\"}");
        bob.Send(3, "{\"username\":\"Bob\",\"device\":\"devB\"}");
        Assert.True(EngineLoop.RunUntil(() => Row("Ann") != null && Row("Bob") != null, 5f));
        // Row 0 is this player, with owner and own badges and no kick button; Bob's row can be
        // kicked by the master.
        Assert.True(lobby.items[0].homeOwnerImage.gameObject.activeSelf && lobby.items[0].ownImage.activeSelf && !lobby.items[0].kickObject.activeSelf);
        Assert.Equal("<color=red>[X]</color>", Row("Ann").tag.text);
        Assert.True(Row("Bob").kickObject.activeSelf);
        Assert.Equal("PLAYERS: 3/8", lobby.playerCount.text);
        Assert.True(lobby.readyButton.interactable);

        // The master kicks Bob: confirm, and the room tells Bob.
        Row("Bob").kickButton.onClick.Invoke();
        PopupController.Instance.OnOkButton();
        // Bob's connection must receive a code 2 message listing his user ID as kicked. Aborting
        // his socket then lets the room drop to two players.
        Assert.True(bob.Received(2, "\"kicked\":[78]"));
        bob.Abort();
        Assert.True(EngineLoop.RunUntil(() => GameRoom.CurrentRoom.Players.Count == 2, 5f));

        // Quick phrases in the chat panel.
        lobby.chatButton.onClick.Invoke();
        Assert.Equal(Enumerable.Range(1, 5).Select(i => "ROOM_WORDS" + i), lobby.chatPanel.GetComponentsInChildren<CustomRaceQuickLanaguageItem>().Select(p => p.qucikLanaguageText.text));

        // Both ready: the countdown runs, then the race starts on the room's track.
        ann.Send(3, "{\"username\":\"Ann\",\"device\":\"devA\",\"isReadyCustomRace\":true}");
        Assert.True(EngineLoop.RunUntil(() => Row("Ann") != null && Row("Ann").readyIcon.activeSelf, 5f));
        // With only Ann ready, no countdown runs; it starts once this player readies too.
        Assert.Equal(0f, CustomRaceHelper.Instance.StartGameTimer);
        lobby.OnReadyButton();
        Assert.True(EngineLoop.RunUntil(() => CustomRaceHelper.Instance.StartGameTimer > 0f, 1f));
        EngineLoop.Step();
        Assert.StartsWith("GAME_STARTS", lobby.infoText.text);
        Assert.False(lobby.readyButton.interactable);
        // The race loads the scene the room published, with the lobby's three laps, and the room
        // no longer accepts players.
        Assert.True(EngineLoop.RunUntil(() => SceneManager.GetActiveScene().name == scene, 5f));
        Assert.Equal(GameManager.RaceType.CUSTOMRACE, GameManager.GlobalSettings.raceType);
        Assert.Equal(3, GameManager.GlobalSettings.LapCount);
        Assert.False(GameRoom.CurrentRoom.IsOpen);
        ann.Abort();
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    [Fact]
    public void ANonMasterTakesTheMastersSettingsAndIsReadiedByTheLobbyCountdown()
    {
        Boot("{}");
        // Ann's room: she is its master, with her track, laps and password, and ready.
        RoomClient ann = JoinAsOther(77, "devA");
        // Ann is in the room before this player joins, so she stays master. Her code 1 message
        // carries the room settings, and her code 3 message marks her ready.
        ann.Send(1, "{\"name\":\"Ann's room\",\"maxPlayers\":6,\"scene\":\"track4\",\"isRandom\":false,\"laps\":5,\"password\":\"abc\"}");
        ann.Send(3, "{\"username\":\"Ann\",\"device\":\"devA\",\"isReadyCustomRace\":true}");
        MultiplayerHelper.JoinRoom("us", "lobby");
        // Waits until Ann's ready state and the room's scene have both arrived.
        Assert.True(EngineLoop.RunUntil(() => Row("Ann") != null && Row("Ann").readyIcon.activeSelf && GameRoom.CurrentRoom.Metadata.ContainsKey("scene"), 10f));
        EngineLoop.Step();
        // As a non-master, this player cannot edit settings. The master's room name, track ID,
        // laps, player limit, password and selected level are copied in.
        Assert.False(MyPlayer.Me.IsMaster || lobby.settingsButton.interactable);
        Assert.Equal("Ann's room", lobby.infoText.text);
        Assert.Equal("TRACK4", lobby.customSettingsButton.settingsText.text);
        Assert.Equal(5, GameManager.GlobalSettings.LapCount);
        Assert.Equal(6, SettingsManager.GetInt("customRaceMaxPlayers"));
        Assert.Equal("abc", CloudPlayerPrefs.Instance.GetString("roomPassword", string.Empty));
        Assert.Equal("track4", LevelManager.Instance.GetSelectedLevel().SceneName);

        // Nothing more comes from outside: the lobby's own seconds (getRoomPlayCountDown, 10) ready the player.
        EngineLoop.RealTime = false;
        // Simulated 0.1 s frames make the countdown depend only on frame count. After 8 of the 10
        // seconds the player is not ready and the label still shows seconds. Within 3 more the
        // player is ready, and the race then loads track4.
        EngineLoop.FrameDeltaTime = 0.1f;
        EngineLoop.RunFor(8f);
        Assert.False(MyPlayer.Me.IsReadyForCustomRace);
        Assert.Contains("s</color>", lobby.readyImgText.text);
        Assert.True(EngineLoop.RunUntil(() => MyPlayer.Me.IsReadyForCustomRace, 3f));
        Assert.True(EngineLoop.RunUntil(() => SceneManager.GetActiveScene().name == "track4", 4f));
        Assert.Equal(GameManager.RaceType.CUSTOMRACE, GameManager.GlobalSettings.raceType);
        ann.Abort();
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }
}
