using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SimpleJson;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using JsonResponse = Backend.JsonResponse;

/// <summary>Opening a chest, rolling chests and parts, ranks and leagues, XP and level up.</summary>
public class ChestTests : ServerTest
{
    /// <summary>The shared configuration the device keeps: cars with loot, chest tiers, chance bitmaps, parts pools.</summary>
    private const string Cars = "\"cars\":{\"1.Mini\":{\"unlockPartPrice\":10},\"2.Golf\":{\"loot\":1,\"requiredLevel\":0,\"pitytimer\":3,\"unlockPartPrice\":10},"
        + "\"3.Audi\":{\"loot\":1,\"requiredLevel\":2,\"pitytimer\":3,\"unlockPartPrice\":20}},";
    private const string Config = "\"ChestRandomizationManager\":{\"goldChest\":{\"goldMin\":40,\"goldMax\":40,\"premiumMin\":2,\"premiumMax\":2},\"bestGoldChest\":{\"goldMin\":80,\"goldMax\":80,\"premiumMin\":2,\"premiumMax\":2},"
        + "\"goldChestBoosted\":{\"goldMin\":100,\"goldMax\":100},\"bestGoldChestBoosted\":{\"goldMin\":100,\"goldMax\":100}},"
        + "\"leagueExperience\":[40,30,20,10],\"levelExperience\":[50,200],\"chestChancesGOLDBoosted\":[-1],\"bonusChestValues\":{\"diamonds\":{\"min\":4,\"max\":5}},"
        + "\"PartsTable\":{\"1\":{\"id\":1,\"carName\":\"2.Golf\",\"carPartIndex\":0},\"2\":{\"id\":2,\"carName\":\"2.Golf\",\"carPartIndex\":1}},"
        + "\"PartsPoolTable\":{\"1\":{\"id\":1,\"part1\":1,\"part1_prob\":1,\"part2\":2,\"part2_prob\":3,\"part3\":9,\"part3_prob\":5},\"2\":{\"id\":2,\"part1\":1}},"
        + "\"ChestTable\":{\"1\":{\"id\":1,\"currentPartsPoolId\":1,\"currentPartsRandomNum\":3,\"incentivePartsPoolId\":2,\"incentivePartsRandomNum\":1}}";

    public ChestTests()
    {
        AccountHelper.OnRealLogin = false;
        EngineLoop.RealTime = true;
    }

    public override void Dispose()
    {
        EngineLoop.RealTime = false;
        base.Dispose();
    }

    /// <summary>
    /// The start: for a player whose progress is saved on the device (economy) the init scene logs in on the device, else on the server.
    /// A null config keeps the game's shipped shared config.
    /// </summary>
    private void LogIn(string economy, string config = "", string cars = Cars)
    {
        if (config != null) PlayerPrefs.SetString("CloudPlayerPrefs_shared", "{" + cars + Config + config + "}");
        if (economy != null)
        {
            SavedLogin(economy);
        }
        InitScene.ServerUrl = Server.Url;
        InitScene.Register();
        InitScene.Load();
        Assert.True(EngineLoop.RunUntil(() => Backend.HasLoggedIn, 10f));
        // The menus' scene: what the test creates from here is not unloaded with "init".
        Assert.True(EngineLoop.RunUntil(() => SceneManager.sceneCount == 1 && SceneManager.GetActiveScene().name == Singleton.splashScene, 10f));
        LevelManager.Instance.careerCup.tracks.Add(ScriptableObject.CreateInstance<TrackDef>());
        LevelManager.Instance.careerCup.showPosition.Add(0);
    }

    /// <summary>A car in the device's save with the parts owned.</summary>
    private static string Car(string name, string parts)
    {
        return "\"" + name + "\":{\"name\":\"" + name + "\",\"parts\":[" + parts + "],\"upgradePrices\":[0,0,0,0,0],\"upgrades\":[0,0,0,0,0],\"skins\":[],\"listIndex\":2}";
    }

    private static economy Eco { get { return Singleton<NetCacheDataManager>.Instance.getEconomy(); } }

    /// <summary>The chest screen as its prefab holds it: every object and label field filled, three item slots.</summary>
    private static ChestOpenController ChestScreen()
    {
        GameObject root = new GameObject("ChestOpen", typeof(RectTransform));
        root.SetActive(false);
        ChestOpenController screen = root.AddComponent<ChestOpenController>();
        foreach (FieldInfo field in typeof(ChestOpenController).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            Type type = field.FieldType;
            if (type.IsGenericType)
            {
                var list = (System.Collections.IList)field.GetValue(screen);
                for (int i = 0; i < 3; i++) list.Add(Part(type.GetGenericArguments()[0], field.Name + i));
            }
            else if (typeof(UnityEngine.Object).IsAssignableFrom(type)) field.SetValue(screen, Part(type, field.Name));
        }
        screen.duplicateRoots.ForEach(d => d.SetActive(false));
        screen.trophyRender.AddComponent<Button>();
        screen.trophyRender.AddComponent<CanvasGroup>();
        foreach (ChestItemDisplayController display in screen.itemDisplays)
        {
            display.amountText = display.gameObject.AddComponent<TextMeshProUGUI>();
            display.animator = display.gameObject.AddComponent<Animator>();
        }
        var car = ScriptableObject.CreateInstance<StoredCar>();
        car.prefabName = "2.Golf";
        new GameObject("Cars").AddComponent<CarManager>().Cars = new List<StoredCar> { car };
        return screen;
    }

    private static object Part(Type type, string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        if (type == typeof(GameObject)) return go;
        if (type == typeof(Transform)) return go.transform;
        return go.AddComponent(type);
    }

    [Fact]
    public void OpeningAChestWithAKeyUpgradesClaimsAndShowsItsItems()
    {
        // A gold matchmaking chest; the Golf is the only car a level 1 player gets parts of, and all its parts are owned.
        LogIn("{\"coins\":0,\"diamonds\":0,\"cars\":{" + Car("2.Golf", "true,true,true,true,true") + "},"
            + "\"chests\":[{\"source\":\"matchmaking\",\"placement\":0,\"coins\":40}]}");
        ChestOpenController screen = ChestScreen();
        bool? closed = null;
        string error = null;

        Assert.True(screen.OpenChest(ok => closed = ok, (title, text) => error = text, ChestHelper.MatchmakingChest));
        EngineLoop.RunFor(2.2f);
        Assert.True(screen.UpgradeButtonRoot.activeSelf);
        Assert.Equal("5/5", screen.KeyNumText.text);

        screen.OnUpgradeChest();
        Assert.True(EngineLoop.RunUntil(() => screen.ExitButtonObject.activeSelf, 5f));
        Assert.Null(error);
        // The upgraded roll: 100 coins and a duplicate Golf part, which sells for 5 x 10 coins.
        List<ChestItem> items = screen.chestHelper.Chest.chestItems;
        Assert.Equal(new[] { ChestItemType.GOLD, ChestItemType.PART }, items.Select(i => i.type));
        Assert.Equal("100", screen.itemDisplays[0].amountText.text);
        Assert.False(items[1].isNew);
        EngineLoop.RunFor(2.3f);
        Assert.Equal("50", screen.itemDisplays[1].amountText.text);
        // Coins are no duplicate: no sell panel on their slot.
        Assert.Equal(new[] { false, true }, screen.duplicateRoots.Take(2).Select(d => d.activeSelf));

        screen.OnExitButton();
        Assert.True(EngineLoop.RunUntil(() => closed.HasValue, 2f));
        Assert.True(closed.Value);
        Assert.False(screen.gameObject.activeSelf);
        Assert.Equal(150, Saved().GetInt("coins"));
        Assert.Equal(4, EconomyHelper.GetChestBoost().getValue());
        Assert.Empty(Saved().GetArray("chests"));
        Assert.False(ChestHelper.HasChest(ChestHelper.MatchmakingChest));
    }

    [Fact]
    public void ChestRollsFollowTheChanceBitmapThePityTimerAndTheBonusValues()
    {
        // Rolls 0 and 2 of the gold chest's 32-roll cycle give a part, roll 1 gives diamonds.
        List<int> bitmap = ChestRandomizationManager.CompressedInts(new List<bool> { true, false, true });
        LogIn("{\"coins\":0,\"diamonds\":0,\"xp\":{\"level\":2},\"currentPityTimer\":2,\"chestIndex\":[0,0,0,0,0,0,0,0],"
            + "\"cars\":{" + Car("2.Golf", "true,true,true,true,true") + "," + Car("3.Audi", "true,false,false,false,false") + "}}",
            ",\"chestChancesGOLD\":[" + bitmap[0] + "]");
        var command = Singleton<NetOparateChestCommand>.Instance;

        // Pity timer: the third roll in a row without a new part of the next car (Audi) gives its first missing part.
        command.giveChest(0, false, "matchmaking", false);
        chestinfo first = Eco.chests[0];
        Assert.Equal(40, first.coins);
        Assert.Equal(("3.Audi", 1, false), (first.chests[0].partscar, first.chests[0].partindex, first.chests[0].partsisDuplicate));
        Assert.Equal(0, Eco.currentPityTimer);

        command.giveChest(0, false, "matchmaking", false);
        command.giveChest(0, false, "matchmaking", false);
        Assert.Equal(new[] { 0, 1 }, Eco.chests.Skip(1).Select(c => c.chests.Count));
        Assert.Equal(2, Eco.chests[1].diamonds);
        Assert.Equal(3, Eco.chestIndex[2]);

        command.giveBonusChest();
        chestinfo bonus = Eco.chests.Last();
        Assert.Equal(("bonus", 4, false), (bonus.source, bonus.diamonds, bonus.isUpgraded));
        // A coins prize, one roll before the pity part: the roll for its coins leaves the pity timer alone.
        JsonObject prizes = CloudPlayerPrefs.SharedInstance.GetJson("bonusChestValues");
        prizes.Clear();
        prizes["coins"] = new JsonObject();
        Eco.currentPityTimer = 2;
        command.giveBonusChest();
        Assert.Equal((100, 0, 2), (Eco.chests.Last().coins, Eco.chests.Last().chests.Count, Eco.currentPityTimer));
        // A part prize when no car's parts are within the player's level: the chest holds no part.
        prizes.Clear();
        prizes["part"] = new JsonObject();
        foreach (string car in new[] { "2.Golf", "3.Audi" }) CloudPlayerPrefs.SharedInstance.GetJson("cars").GetJson(car)["requiredLevel"] = 3;
        command.giveBonusChest();
        Assert.Empty(Eco.chests.Last().chests);

        // A placement past the last tier, or a tier without configuration, gives no chest.
        command.giveChest(4, false, "matchmaking", false);
        command.giveChest(1, false, "matchmaking", false);
        Assert.Equal(6, Eco.chests.Count);
    }

    [Fact]
    public void WithTheShippedCarsAGoldChestHoldsAPartAndThePityTimerCounts()
    {
        // The Mini owned and the Golf, the next car, with a part left; the pity timer at its last step.
        LogIn("{\"coins\":0,\"diamonds\":0,\"currentPityTimer\":2,\"cars\":{" + Car("1.Mini", "true,true,true,true,true") + "," + Car("2.Golf", "true,false,true,true,true") + "}}",
            ",\"chestChancesGOLD\":[-1]", "");
        Singleton<NetOparateChestCommand>.Instance.giveChest(0, false, "matchmaking", false);
        chestpart part = Eco.chests.Single().chests.Single();
        Assert.Equal(("2.Golf", 1, false, 100, 0), (part.partscar, part.partindex, part.partsisDuplicate, part.partscoins, Eco.currentPityTimer));
    }

    [Theory]
    [InlineData("[0]", 500, 40)]
    [InlineData("[0,100,300]", 150, 60)]
    [InlineData("[0,100,300]", 400, 80)]
    public void ChestCoinsFollowTheLeagueProgress(string limits, int rank, int coins)
    {
        LogIn("{\"coins\":0,\"diamonds\":0}", ",\"leagueLimits\":" + limits);
        Singleton<NetCacheDataManager>.Instance.setRank(rank);
        Assert.Equal(coins, Singleton<NetOparateChestCommand>.Instance.randomizeChest(0, false, "bounstemp", false).coins);
    }

    [Fact]
    public void PartsPoolsDrawWeightedPartsWithoutRepeatsAndStopWhenNoneAreLeft()
    {
        LogIn("{\"coins\":0,\"diamonds\":0}");
        ChestInfo chest = LocalDataManager.Instance.GetChestInfoById(1);

        // Pool 1 has two known parts (part 9 is unknown), pool 2 has no weights: three asked, two given.
        List<PartsInfo> parts = chest.GetPartsInfosByPartsPool();
        Assert.Equal(new[] { 1, 2 }, parts.Select(p => p.id).OrderBy(id => id));
        Assert.Equal(new[] { 0, 1 }, parts.Select(p => p.carPartIndex).OrderBy(i => i));

        parts[0].AddCarPart();
        Assert.True(Singleton<NetCacheDataManager>.Instance.isPartUnlock("2.Golf", parts[0].carPartIndex));
    }

    [Fact]
    public void LevelUpIsShownOnceAndTheLevelPanelShowsTheLevel()
    {
        LogIn("{\"coins\":0,\"diamonds\":0,\"xp\":{\"currentXP\":40,\"level\":1,\"requiredXP\":50,\"totalXP\":40}}");
        int gained = 0;
        Action onGained = () => gained++;
        EconomyHelper.OnGainedLevel += onGained;
        try
        {
            // 20 XP more: level 2 with 10 of 200.
            Assert.True(Singleton<NetOparatePurchaseCommand>.Instance.giveXP(20, false));
            Singleton<NetCacheDataManager>.Instance.writeJson(false, "test");
            bool refreshed = false;
            EconomyHelper.Refresh(() => refreshed = true);
            Assert.True(EngineLoop.RunUntil(() => refreshed, 5f));
            ExperienceManager.ExperienceLevel level = ExperienceManager.Instance.GetExperienceLevel();
            Assert.Equal((2, 10, 200, 60, true), (level.currentLevel, level.currentExperience, level.nextLevelExperience, level.totalExperience, level.gainedLevel));
            Assert.Equal(1, ExperienceManager.Instance.previousExpLevel.currentLevel);
            Assert.Equal(1, gained);

            var panel = new GameObject("LevelUp");
            panel.SetActive(false);
            LevelUpManager levelUp = panel.AddComponent<LevelUpManager>();
            levelUp.levelText = panel.AddComponent<TextMeshProUGUI>();
            levelUp.rewardTitle = new GameObject("Title").AddComponent<TextMeshProUGUI>();
            levelUp.rewardDescription = new GameObject("Descr").AddComponent<TextMeshProUGUI>();
            panel.SetActive(true);
            Assert.Equal("2", levelUp.levelText.text);

            // Shown: later economy updates no longer report the level-up.
            EconomyHelper.Refresh(() => { });
            EngineLoop.RunFor(0.5f);
            Assert.Equal(1, gained);
            Assert.False(ExperienceManager.Instance.GetExperienceLevel().gainedLevel);
        }
        finally
        {
            EconomyHelper.OnGainedLevel -= onGained;
        }
    }

    [Fact]
    public void ARankedResultRaisesTheRankAndPaysTheLeagueUpAndMatchmakingChestsAndExperience()
    {
        LogIn("{\"coins\":0,\"diamonds\":0,\"xp\":{\"level\":1,\"requiredXP\":50}}", ",\"leagueLimits\":[0,100,300]");
        GameRoom.CurrentRoom = new GameRoom("room1");
        // The server's result: this device won (first in the list), up 20 from 90.
        Singleton<NetOparateChestCommand>.Instance.getUpdateRankQuery(("{\"status\":\"done\",\"data\":[{\"device\":\"d7\",\"rank\":90,\"deltaRank\":20},"
            + "{\"device\":\"d8\",\"rank\":300,\"deltaRank\":-5}]}").ToJson());

        JsonObject player = SystemSafety.GetValue<string>("playerarchiving", null).ToJson().GetJson("player");
        Assert.Equal((110, 1, 1), (player.GetInt("rank"), player.GetInt("wins"), player.GetInt("gamesPlayed")));
        JsonObject eco = player.GetJson("economy");
        Assert.Equal(new[] { "leagueUp", "matchmaking" }, eco.GetArray("chests").Cast<JsonObject>().Select(c => c.GetString("source")));
        Assert.Equal("room1", ((JsonObject)eco.GetArray("chests")[1]).GetString("roomid"));
        Assert.Equal(1, eco.GetInt("latestLeagueUpReward"));
        Assert.Equal(40, eco.GetJson("xp").GetInt("totalXP"));
    }

    [Fact]
    public void LeaguesFollowTheProfileRankAndReportOnlyAPromotion()
    {
        LogIn("{\"coins\":0,\"diamonds\":0}", ",\"leagueLimits\":[0,100,300,600,1000],\"RankSystem\":{\"fixedranks\":[[[30,20,10]]]}");
        LeagueManager leagues = LeagueManager.Instance;
        // The beginner league's fixed rank change by placement (GameManager's beginner races).
        Assert.Equal((20, 0), (new GameObject("Ranks").AddComponent<RankSystem>().GetBeginnerLeagueDeltaRank(1), RankSystem.Instance.GetBeginnerLeagueDeltaRank(5)));
        ProfileHelper.SetObject("rank", 120, false);
        Assert.Equal(("SILVER", 2, "SILVER"), (leagues.GetLeague(300).leagueName, leagues.GetLeagueID(300), leagues.GetNextLeague().leagueName));
        Assert.Equal("LEGEND", leagues.GetLeagueWithID(99).leagueName);
        leagues.OnRankUpdate(20);
        Assert.True(leagues.LeagueChanged());
        Assert.Equal((100, true), (leagues.GetPreviousRank(), leagues.IsBronzeLeague()));

        // The server's shared config lowers the thresholds: rank 120 is now silver, and a loss within it is no promotion.
        Server.SharedSave = CLZF2.Compress(System.Text.Encoding.UTF8.GetBytes("{\"leagueLimits\":[0,50,100,250,400]}"));
        CloudPlayerPrefs.SharedInstance.Load();
        Assert.True(EngineLoop.RunUntil(() => leagues.GetCurrentLeagueID() == 2, 5f));
        ProfileHelper.SetObject("rank", 115, false);
        leagues.OnRankUpdate(-5);
        Assert.False(leagues.LeagueChanged());
        ProfileHelper.SetObject("rank", 260, false);
        leagues.OnRankUpdate(145);
        Assert.True(leagues.LeagueChanged());
        Assert.Equal("GOLD", leagues.GetCurrentLeague().leagueName);
    }

    /// <summary>Logged in on the server, then the race's persistent objects and menus; the player's car is the Mini.</summary>
    private void RaceAfterLogin(string config = ",\"leagueLimits\":[0,10,300]")
    {
        LogIn(null, config);
        RaceScene.Build(true, 3);
        typeof(GameManager).GetField("_GlobalSettings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        CarManager.Instance.SelectCar(CarManager.Instance.FindCar(RaceScene.Mini));
    }

    /// <summary>Counts down, then drives the player's car through every checkpoint of each lap.</summary>
    private static void DriveLaps(int laps)
    {
        Assert.True(EngineLoop.RunUntil(() => Race.Instance != null && Race.Instance.RaceState == Race.State.STARTED, 10f));
        ArcadeCarController car = GameManager.Instance.PlayerCar;
        for (int lap = 0; lap < laps; lap++)
            foreach (int i in new[] { 1, 2, 3, 4, 5, 0 })
            {
                Checkpoint checkpoint = SceneReferences.Instance.Checkpoints[i];
                car.carRigidBody.position = car.transform.position = checkpoint.transform.position + Vector3.up * 0.7f;
                car.transform.rotation = checkpoint.transform.rotation;
                car.carRigidBody.velocity = checkpoint.transform.forward * 20f;
                EngineLoop.RunFor(0.05f);
            }
    }

    [Fact]
    public void ARankedRaceEndsWithTheServersResultAndItsChestOpensWithAKey()
    {
        // The game's shipped shared config on the device and on the server.
        RaceAfterLogin(null);
        GameServer.PlayerRecord me = Server.Players.Values.Single();
        lock (Server.Sync) Server.Games.Add(new GameServer.Server.Game { Id = "g1", Players = { me } });
        MatchmakingHelper.Instance.GameId = "g1";
        GameRoom.CurrentRoom = new GameRoom("g1") { MasterClient = MyPlayer.Me };
        GameRoom.CurrentRoom.InitRoom();
        MyPlayer.Me.SetBasicMetadata();
        GameRoom.CurrentRoom.Players.Add(MyPlayer.Me);
        (bool, int)? placement = null;
        Action<bool, int> onPlacement = (time, place) => placement = (time, place);
        RankSystem.OnPlacementConfirmed += onPlacement;
        try
        {
            GameManager.Multiplayer(GameManager.RaceType.RACINGLEAGUE, RaceScene.Track);
            EngineLoop.Step();
            RankSystem ranks = new GameObject("RankSystem").AddComponent<RankSystem>();
            DriveLaps(3);

            Assert.True(EngineLoop.RunUntil(() => ranks.RankReceived && placement.HasValue, 10f));
            Assert.Equal((true, 0), placement.Value);
            // First of one: up 20 on the server, in the profile and in the device's save.
            Assert.Equal((20, 1), (me.Rank, me.Wins));
            Assert.Equal(20, Profile.GetProfile().root.GetInt("rank"));
            Assert.Equal(20, ResultsHelper.Instance.Find(MyPlayer.Me).DeltaRank);
            JsonObject player = SystemSafety.GetValue<string>("playerarchiving", null).ToJson().GetJson("player");
            Assert.Equal(20, player.GetInt("rank"));
            // The winner's gold chest and experience (leagueExperience [40, ...]).
            Assert.Equal(40, Saved().GetJson("xp").GetInt("totalXP"));
            EconomyHelper.Refresh(() => { });
            var chest = new ChestHelper((title, text) => Assert.Fail(text));
            Assert.True(EngineLoop.RunUntil(() => chest.LoadChest(new[] { ChestHelper.MatchmakingChest }), 5f));
            Assert.Equal((ChestType.GOLD, false), (chest.Chest.type, chest.Chest.isUpgraded));
            // Opened with a key: the boosted gold chest's coins (200 to 400 at the lowest league).
            chest.Chest.isUpgraded = true;
            bool opened = false;
            chest.ClaimChest(() => opened = true);
            Assert.True(EngineLoop.RunUntil(() => opened, 5f));
            Assert.InRange(chest.Chest.chestItems.Single(i => i.type == ChestItemType.GOLD).value, 200, 400);
            Assert.Equal(4, EconomyHelper.GetChestBoost().getValue());
        }
        finally
        {
            RankSystem.OnPlacementConfirmed -= onPlacement;
            GameRoom.CurrentRoom = null;
        }
    }

    [Fact]
    public void TheDailyChallengeComesFromTheServerAndAFinishWithinTheTargetCompletesIt()
    {
        SystemSafety.SetValue("neednetwork", true);
        Server.Challenges = new List<GameServer.Server.Challenge> { new GameServer.Server.Challenge { Id = 5, Car = RaceScene.Mini, Track = RaceScene.Track, TargetTime = 30, Laps = 2, Upgrades = new[] { 0.25f, 0.5f, 0, 0, 0, 0, 0, 0 } } };
        RaceAfterLogin();
        // Fetched at login by the init scene's helper.
        DailyChallengeHelper daily = DailyChallengeHelper.Instance;
        Assert.True(EngineLoop.RunUntil(() => daily.FetchCompleted, 5f));
        Assert.Equal((5, RaceScene.Mini, RaceScene.Track, 2, 30f, false), (daily.ID, daily.CarName, daily.LevelName, daily.Laps, daily.TargetTime, daily.HasCompleted));
        Assert.Equal(0.5f, daily.CarUpgrades.normalMaxSpeed);
        Assert.InRange(daily.SecondsLeft, 0, 24 * 3600);
        // The challenge ends in the menus while the server has none: it is asked for again once a second, not every frame.
        List<GameServer.Server.Challenge> challenges = Server.Challenges;
        Server.Challenges = new List<GameServer.Server.Challenge>();
        int fetches = 0;
        Action<WebRequest> count = r => fetches += r.Url.EndsWith("/challenge/daily") ? 1 : 0;
        HttpHelper.OnRequestCompleted += count;
        typeof(DailyChallengeHelper).GetProperty("EndsOn").SetValue(daily, DateTime.Now);
        EngineLoop.RunFor(1.5f);
        HttpHelper.OnRequestCompleted -= count;
        Assert.InRange(fetches, 1, 2);
        Server.Challenges = challenges;
        Assert.True(EngineLoop.RunUntil(() => daily.FetchCompleted, 5f));
        // A time over the day's target completes nothing.
        bool? slow = null;
        EconomyHelper.DailyChallenge(9999f, r => slow = r.json.GetJson("economy").GetBool("dailyChallengeCompleted"));
        Assert.True(EngineLoop.RunUntil(() => slow.HasValue, 5f));
        Assert.False(slow.Value || daily.HasCompleted);

        daily.OpenGame();
        EngineLoop.Step();
        Assert.Equal(GameManager.RaceType.DAILYCHALLENGE, GameManager.GlobalSettings.raceType);
        DriveLaps(2);
        Assert.True(EngineLoop.RunUntil(() => daily.HasCompleted, 5f));
        JsonObject chest = (JsonObject)EconomyHelper.LatestResponse.GetArray("chests")[0];
        Assert.Equal(("dailychallenge", true), (chest.GetString("source"), chest.GetBool("isUpgraded")));
        Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), Server.Players.Values.Single().DailyChallengeDone);
    }

    [Fact]
    public void ATimeTrialPostsItsHighscoreAndTellsANewWorldRecord()
    {
        RaceAfterLogin();
        // Someone else's 60 s on this board before.
        lock (Server.Sync) Server.Scores.Add(new GameServer.Server.Score { Id = 1, Board = RaceScene.Track, Car = RaceScene.Mini, Player = new GameServer.PlayerRecord(), Value = 60 });
        GameManager.TimeTrial();
        EngineLoop.Step();
        RankSystem ranks = new GameObject("RankSystem").AddComponent<RankSystem>();
        DriveLaps(3);

        Assert.True(EngineLoop.RunUntil(() => ranks.HighscorePosted, 5f));
        Assert.True(ranks.IsNewWorldRecord && ranks.IsNewLocalRecord);
        Assert.Equal(ranks.TotalTime, HighscoreHelper.GetBestTime(RaceScene.Track));
        Assert.Equal(2, Server.Scores.Count);
    }
}
