/*
 * Tests the race flow on the world RaceScene builds: each mode's race settings, the offline grid,
 * countdown, finish, restart and exit, lap checking, ghost recording and playback, ghosts fetched
 * from a local GameServer, league grids and car data, and the career in LevelManager. The
 * constructor clears GameManager's static settings and current cup track through reflection, so a
 * test never starts with another test's race settings. OnLog collects every log line that names an
 * exception or a ghost load error, and each test ends by asserting none came, printing the lines
 * if any did. Races run on EngineLoop.Step, RunFor and RunUntil.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SimpleJson;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using RaceType = GameManager.RaceType;

public class RaceTests : EngineTest
{
    /// <summary>
    /// Filled by OnLog; an empty list at the end is each test's last assertion.
    /// </summary>
    private readonly List<string> exceptions = new List<string>();

    public RaceTests()
    {
        // Both statics are cleared, one a private field and one a property set through reflection.
        typeof(GameManager).GetField("_GlobalSettings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        typeof(GameManager).GetProperty("currentCupTrack").SetValue(null, null);
        EngineLoop.OnLog += OnLog;
    }

    public override void Dispose()
    {
        EngineLoop.OnLog -= OnLog;
        base.Dispose();
    }

    private void OnLog(string line)
    {
        if (line.Contains("Exception") || line.Contains("Ghost load error")) exceptions.Add(line);
    }

    private static GameManager GM { get { return GameManager.Instance; } }
    private static List<Checkpoint> Checkpoints { get { return SceneReferences.Instance.Checkpoints; } }

    /// <summary>Puts the car on a checkpoint, moving along the track, and lets the triggers fire.</summary>
    private static void DriveThrough(ArcadeCarController car, Checkpoint checkpoint)
    {
        // The rigidbody and the transform are both moved so physics and transform agree; 0.7 above
        // the checkpoint keeps the 1-high car box clear of the ground.
        car.carRigidBody.position = car.transform.position = checkpoint.transform.position + Vector3.up * 0.7f;
        car.transform.rotation = checkpoint.transform.rotation;
        // At 20 per second the car moves about 1 in the 0.05 s run, so its 4-long box still
        // overlaps the 2-deep trigger when the triggers fire.
        car.carRigidBody.velocity = checkpoint.transform.forward * 20f;
        EngineLoop.RunFor(0.05f);
    }

    private static void StartedRace(Action mode)
    {
        // The mode call loads the track, and one step later the race must exist and not yet have
        // started; the countdown must then reach STARTED within 3.5 s.
        mode();
        EngineLoop.Step();
        Assert.Equal(Race.State.NOT_STARTED, Race.Instance.RaceState);
        Assert.True(EngineLoop.RunUntil(() => Race.Instance.RaceState == Race.State.STARTED, 3.5f));
    }

    [Theory]
    [InlineData("TimeTrial", 3, RaceType.TIMETRIAL)]
    [InlineData("FakeTimeTrial", 2, RaceType.TIMETRIAL)]
    [InlineData("SingleRace", 3, RaceType.SINGLERACE)]
    [InlineData("GrandPrix", 2, RaceType.CUP_TRACK)]
    [InlineData("Tutorial", 1, RaceType.TUTORIAL)]
    [InlineData("Ghost", 3, RaceType.VIEW_GHOST)]
    [InlineData("TestGhosts", 3, RaceType.TESTING)]
    [InlineData("DailyChallenge", 4, RaceType.DAILYCHALLENGE)]
    [InlineData("League", 3, RaceType.RACINGLEAGUE)]
    [InlineData("Custom", 5, RaceType.CUSTOMRACE)]
    public void EachModeFillsTheRaceSettingsAndLoadsItsTrack(string mode, int laps, RaceType type)
    {
        // Without the track builder the track loads empty; only settings and the loaded scene name
        // are checked.
        RaceScene.Build(false);
        // Muscle is selected, so CarName must be Muscle except for the tutorial (startingCar) and
        // the daily challenge (Mini).
        CarManager.Instance.SelectCar(CarManager.Instance.FindCar(RaceScene.Muscle));
        // A ghost made from JSON text holding a time and a player name, for example "p30" for 30.
        Highscore Ghost(float time) => GhostViewer.GetGhostFromText(new TextAsset("{\"time\":" + time + ",\"player\":\"p" + time + "\"}"));
        string car = RaceScene.Muscle;
        switch (mode)
        {
            case "TimeTrial": GameManager.TimeTrial(); break;
            case "FakeTimeTrial": GameManager.FakeTimeTrial(); break;
            case "SingleRace": GameManager.SingleRace(); break;
            case "GrandPrix":
                // Crown ghost times are given out of order, 40, 50, 45, so that the sorting
                // checked below can be seen.
                RaceScene.CupTrack.crownGhosts = new[] { 40, 50, 45 }.Select(t => new TextAsset("{\"time\":" + t + "}")).ToList();
                GameManager.GrandPrix(RaceScene.CupTrack);
                break;
            case "Tutorial": GameManager.Tutorial(RaceScene.Track); car = CarManager.startingCar; break;
            case "Ghost": GameManager.Ghost(Ghost(30)); break;
            case "TestGhosts": GameManager.TestGhosts(new[] { Ghost(30), Ghost(31) }, RaceScene.Track); break;
            case "DailyChallenge":
                DailyChallengeHelper daily = new GameObject("Daily").AddComponent<DailyChallengeHelper>();
                // The daily challenge's laps, car, level and upgrades are set by property name
                // through reflection.
                foreach (var (name, value) in new (string, object)[] { ("Laps", 4), ("CarName", RaceScene.Mini), ("LevelName", RaceScene.Track), ("CarUpgrades", new CarProperties.Values { acceleration = 1f }) })
                    typeof(DailyChallengeHelper).GetProperty(name).SetValue(daily, value);
                GameManager.DailyChallenge();
                car = RaceScene.Mini;
                break;
            default:
                // League and custom races run in a room mastered by this player; its laps value of
                // 5 is expected only for the custom race, while the league gets 3.
                GameRoom.CurrentRoom = new GameRoom("room") { MasterClient = MyPlayer.Me };
                GameRoom.CurrentRoom.SetMetadataItem("laps", 5);
                GameManager.Multiplayer(mode == "League" ? RaceType.RACINGLEAGUE : RaceType.CUSTOMRACE, RaceScene.Track);
                // Starting the race closes the room.
                Assert.False(GameRoom.CurrentRoom.IsOpen);
                break;
        }
        EngineLoop.Step();

        var settings = GameManager.GlobalSettings;
        Assert.Equal(RaceScene.Track, SceneManager.GetActiveScene().name);
        Assert.Equal(laps, settings.LapCount);
        Assert.Equal(type, settings.raceType);
        Assert.Equal(car, settings.CarName);
        // A single race has 5 bots and a cup race its 2 opponents; every other mode has none.
        Assert.Equal(mode == "SingleRace" ? 5 : mode == "GrandPrix" ? 2 : 0, settings.GetBotCount());
        Assert.Equal(mode.Contains("TimeTrial") || mode.Contains("Ghost") || mode == "GrandPrix", settings.ShowGhost);
        Assert.Equal(mode == "Ghost" || mode == "TestGhosts", settings.GhostViewMode);
        Assert.Equal(mode == "DailyChallenge", settings.CarUpgrades != null);
        if (mode == "GrandPrix")
        {
            // Crown ghosts, slowest first; the slowest is the main ghost.
            Assert.Equal(new[] { 50f, 45f, 40f }, settings.Ghosts.Select(g => g.time));
            Assert.Same(settings.Ghosts[0], settings.Ghost);
            Assert.Same(RaceScene.CupTrack, GameManager.currentCupTrack);
        }
        if (mode == "SingleRace")
        {
            // Bots on the player's own car take distinct skins, never the player's, while the pool of the
            // other three lasts; later ones take any skin.
            var own = settings.BotCars.Where(b => b.car == RaceScene.Muscle).Select(b => b.skin).Take(3).ToList();
            Assert.Equal(own.Count, own.Distinct().Count());
            Assert.DoesNotContain(RaceScene.Muscle + "_skin0", own);
        }
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    [Fact]
    public void SingleRaceSetsUpTheOfflineRoomWithBotsOnTheGrid()
    {
        RaceScene.Build(true);
        GameManager.SingleRace();
        EngineLoop.RunFor(0.1f);

        GameRoom room = GameRoom.CurrentRoom;
        // A single race creates an offline room with this player as master and six players with
        // IDs 1 to 6.
        Assert.Equal("offlineRoom", room.ID);
        Assert.Same(MyPlayer.Me, room.MasterClient);
        Assert.Equal(6, GM.Cars.Count);
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, room.Players.Select(p => p.ID).OrderBy(id => id));
        Assert.Same(GM.PlayerCar, MyPlayer.Me.Car);
        Assert.Equal(ArcadeCarController.CarType.PLAYER, GM.PlayerCar.carType);
        Assert.Equal(ControlType.Touch, GM.PlayerCar.input.controlType);
        foreach (MyPlayer bot in room.Players.Where(p => !p.IsMe))
        {
            Assert.Equal(ArcadeCarController.CarType.BOT, bot.Car.carType);
            Assert.Equal(ControlType.AI, bot.Car.input.controlType);
            Assert.Equal(bot.CarSkin, bot.Car.textureName);
            // Bot upgrades are half of their car's maximum, checked on normalMaxSpeed to 3
            // decimals.
            Assert.Equal(0.5f, bot.Upgrades.normalMaxSpeed / CarManager.Instance.FindCar(bot.CarName).maxValues.normalMaxSpeed, 3);
        }
        // The five bots have five different usernames.
        Assert.Equal(5, room.Players.Where(p => !p.IsMe).Select(p => p.Username).Distinct().Count());

        // Every car stands on its own grid slot, with shadow, tire marks and sounds.
        var slots = SceneReferences.Instance.spawnPoints.Select(s => new Vector2(s.position.x, s.position.z)).ToList();
        var cars = GM.Cars.Select(c => new Vector2(c.transform.position.x, c.transform.position.z)).ToList();
        Assert.All(cars, c => Assert.Contains(slots, s => (s - c).magnitude < 0.5f));
        // Matching each car to the slot within 0.5 of it and counting distinct slot indices shows
        // that no two cars share a slot.
        Assert.Equal(6, cars.Select(c => slots.FindIndex(s => (s - c).magnitude < 0.5f)).Distinct().Count());
        Assert.All(GM.Cars, c => Assert.True(c.shadow != null && c.carSounds != null && c.TireMarkGenerators.Count == 4));
        Assert.Equal("ok", Crasheye.ExtraData["loadGame"]);
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    [Fact]
    public void RaceCountsDownFinishesThePlayerRanksTheBotsAndRestarts()
    {
        RaceScene.Build(true);
        // Two laps and two bots, so three cars race and only the first three grid slots are used.
        PlayerPrefs.SetString("singleRaceLapCount", "2");
        PlayerPrefs.SetString("singleRaceBotCount", "2");
        var finished = new List<(ArcadeCarController car, float time)>();
        Action<ArcadeCarController, float> onFinished = (c, t) => finished.Add((c, t));
        Race.OnPlayerFinished += onFinished;
        try
        {
            GameManager.SingleRace();
            EngineLoop.Step();
            // Engines are off until the countdown ends.
            Assert.All(GM.Cars, c => Assert.False(c.engineRunning));
            StartedRace(() => { });
            Assert.All(GM.Cars, c => Assert.True(c.engineRunning));

            ArcadeCarController player = GM.PlayerCar;
            // Cars start between checkpoint 0 and 1, so a lap drives through 1 to 5 and ends on 0.
            for (int lap = 0; lap < 2; lap++)
                foreach (int i in new[] { 1, 2, 3, 4, 5, 0 }) DriveThrough(player, Checkpoints[i]);

            Assert.Equal(Race.State.FINISHED, Race.Instance.RaceState);
            var (car, time) = Assert.Single(finished, f => f.car == player);
            // Twelve DriveThrough calls of 0.05 s each come to about 0.6 s, inside the 0.3 to 1 s
            // range.
            Assert.InRange(time, 0.3f, 1f);
            Assert.Equal(time, player.lapCheck.TotalTime);
            // Once finished, the player's car is handed to AI control.
            Assert.Equal(ControlType.AI, player.input.controlType);
            Assert.Equal(1, GM.GetPosition(player));

            // Bots still racing get the race time plus 0.2 s per racing-line point behind.
            GM.FinishBots();
            foreach (ArcadeCarController bot in GM.Cars.Where(c => c.IsBot()))
            {
                // For example, a bot 30 racing-line points behind gets the race time plus 6 s.
                float expected = Race.Instance.ProcessTimer + Mathf.Abs(player.GetRaceProgress() - bot.GetRaceProgress()) * 0.2f;
                Assert.Equal(expected, bot.player.TotalTime, 3);
            }

            // The pause menu's Restart puts every car back on the grid for a new countdown.
            PauseMenu.Instance.Restart();
            EngineLoop.Step();
            Assert.Equal(Race.State.NOT_STARTED, Race.Instance.RaceState);
            // Restart sets the player back to lap 1.
            Assert.Equal(1, player.lapCheck.CurrentLap);
            var slots = SceneReferences.Instance.spawnPoints.Take(3).Select(s => s.position).ToList();
            // The car's own height replaces the slot's, so only the ground position is compared.
            Assert.All(GM.Cars, c => Assert.Contains(slots, s => Vector3.Distance(new Vector3(s.x, c.transform.position.y, s.z), c.transform.position) < 0.5f));
            Assert.True(EngineLoop.RunUntil(() => Race.Instance.RaceState == Race.State.STARTED, 3.5f));

            // Exit leaves for the main menu.
            PauseMenu.Instance.Exit();
            EngineLoop.Step();
            Assert.Equal(Singleton.mainmenuScene, SceneManager.GetActiveScene().name);
        }
        finally
        {
            // Removed in finally, so a failed assert does not leave the handler on the static
            // event.
            Race.OnPlayerFinished -= onFinished;
        }
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    [Fact]
    public void LapCheckCountsLapsAndPutsBackACarThatMissesACheckpoint()
    {
        RaceScene.Build(true);
        int laps = 0, missed = 0;
        Action<LapCheck> onLap = l => laps++, onMissed = l => missed++;
        LapCheck.OnFinishedLap += onLap;
        LapCheck.OnMissedCheckpoint += onMissed;
        try
        {
            StartedRace(GameManager.SingleRace);
            ArcadeCarController player = GM.PlayerCar;
            LapCheck lapCheck = player.lapCheck;

            // The second pass through checkpoint 0 right after the first changes nothing: one lap,
            // no miss, now on lap 2.
            foreach (int i in new[] { 1, 2, 3, 4, 5, 0, 0 }) DriveThrough(player, Checkpoints[i]);
            Assert.Equal((1, 0, 2), (laps, missed, lapCheck.CurrentLap));
            Assert.Same(Checkpoints[0], lapCheck.LatestCheckpoint);

            // A checkpoint that is not part of the track is ignored.
            GameObject stray = UnityEngine.Object.Instantiate(Checkpoints[2].gameObject, RaceScene.At(2.5f), RaceScene.Heading(2.5f));
            DriveThrough(player, stray.GetComponent<Checkpoint>());
            Assert.Equal(0, missed);

            // Skipping checkpoint 1 counts it as passed and puts the car back there, asleep.
            DriveThrough(player, Checkpoints[2]);
            Assert.Equal(1, missed);
            Assert.True(player.isSleeping);
            Assert.Same(Checkpoints[1], lapCheck.LatestCheckpoint);
            // The car is put back at checkpoint 1's SpawnPosition, within 0.5 on the ground plane.
            Vector3 spawn = Checkpoints[1].SpawnPosition;
            Assert.InRange(Vector2.Distance(new Vector2(spawn.x, spawn.z), new Vector2(player.transform.position.x, player.transform.position.z)), 0f, 0.5f);
            Assert.Equal(2, lapCheck.CurrentLap);
            // The car wakes again within 2 s.
            Assert.True(EngineLoop.RunUntil(() => !player.isSleeping, 2f));
        }
        finally
        {
            LapCheck.OnFinishedLap -= onLap;
            LapCheck.OnMissedCheckpoint -= onMissed;
        }
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    [Fact]
    public void CupRaceGhostIsRecordedAndPlaysBackTheSamePath()
    {
        RaceScene.Build(true);
        StartedRace(() => GameManager.GrandPrix(RaceScene.CupTrack));
        ArcadeCarController player = GM.PlayerCar;
        // Two seconds of racing: at a 0.02 s fixed step that would be 100 steps and 25 samples at
        // every 4th step, inside the 20 to 30 range checked below.
        EngineLoop.RunFor(2f);

        // The highscore entry the game posts: car, skin, upgrades and the ghost (every 4th step in a cup).
        var recorded = player.ghost.positionData.Select(p => p.pos).ToList();
        Assert.InRange(recorded.Count, 20, 30);
        // The entry is written to JSON text and parsed back, so Highscore reads it the way it
        // would read a server answer.
        JsonObject json = new JsonObject { { "score", 2.0 }, { "player", "Ann" }, { "metadata", player.GetMetadata() } };
        byte[] upgrades = CarProperties.Values.Serialize(player.upgradeLevels);
        Highscore ghost = new Highscore(SimpleJson.SimpleJson.DeserializeObject<JsonObject>(json.ToString()), 0);
        Assert.Equal(RaceScene.Mini, ghost.metadata.car);
        Assert.Equal(CarManager.Instance.GetSelectedCar().GetSelectedSkinIndex(), ghost.metadata.skin);
        Assert.Equal(upgrades, CarProperties.Values.Serialize(ghost.metadata.upgrades));
        // One ghost sample spans 4 fixed steps.
        Assert.Equal(Time.fixedDeltaTime * 4, ghost.metadata.fixedFrameTime, 4);
        // The race scene is left before the ghost is watched.
        SceneManager.LoadScene(Singleton.mainmenuScene);
        EngineLoop.Step();

        // Watching it: the ghost car replays the recorded path, then the game returns to the menu.
        GameManager.Ghost(ghost);
        EngineLoop.Step();
        ArcadeCarController replay = GM.GetGhost();
        Assert.Null(GM.PlayerCar);
        Assert.Equal(recorded.Count, replay.ghost.positionData.Count);
        // The loaded ghost holds the same number of positions as the recording, each within 0.05
        // of its original.
        Assert.All(recorded.Zip(replay.ghost.positionData, (a, b) => Vector3.Distance(a, b.pos)), d => Assert.InRange(d, 0f, 0.05f));
        Assert.True(EngineLoop.RunUntil(() => Race.Instance.RaceState == Race.State.STARTED, 3.5f));
        // For 90 frames the replayed car must stay within 0.1 of the recorded polyline, measured
        // by DistanceToSegment against every segment.
        for (int frame = 0; frame < 90; frame++)
        {
            EngineLoop.Step();
            Vector3 at = replay.carRigidBody.position;
            float off = Enumerable.Range(0, recorded.Count - 1).Min(i => DistanceToSegment(at, recorded[i], recorded[i + 1]));
            Assert.InRange(off, 0f, 0.1f);
        }
        // Ending more than 5 away from the first sample shows the ghost car actually moved along
        // the path.
        Assert.True(Vector3.Distance(replay.carRigidBody.position, recorded[0]) > 5f);
        // Once playback ends, the game returns to the main menu within 4 s.
        Assert.True(EngineLoop.RunUntil(() => SceneManager.GetActiveScene().name == Singleton.mainmenuScene, 4f));

        // Two test ghosts watched together, then the same run as a cup track's crown ghost.
        Highscore Copy() => new Highscore(ghost.json, 0);
        GameManager.TestGhosts(new[] { Copy(), Copy() }, RaceScene.Track);
        EngineLoop.Step();
        Assert.Equal(2, GM.ghostCars.Count);
        Assert.Null(GM.PlayerCar);
        // The recorded run becomes a crown ghost of the cup track, then a new cup race loads it.
        RaceScene.CupTrack.crownGhosts.Add(new TextAsset(ghost.json.ToString()));
        SceneManager.LoadScene(Singleton.mainmenuScene);
        EngineLoop.Step();
        GameManager.GrandPrix(RaceScene.CupTrack);
        EngineLoop.RunFor(0.1f);
        Assert.Equal(GhostRecorder.GhostMode.Playback, GM.GetGhost().ghost.mode);
        Assert.True(GM.GetGhost().IsAlphaHidden());
        // The player and the two cup opponents are the three cars.
        Assert.Equal(3, GM.Cars.Count);
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    [Fact]
    public void TimeTrialRacesTheServersGhostAndANewerGhostReplacesIt()
    {
        // The backend of the init scene, pointed at the stand-in server, after the start's login.
        using GameServer.Server server = GameServer.Server.Start();
        RaceScene.Build(true);
        // Inactive while components are added and ServerUrl is set, then activated, so Backend's
        // Awake sees the server URL.
        GameObject go = new GameObject("Backend");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.SetActive(false);
        go.AddComponent<UnityThreadDispatcher>();
        go.AddComponent<ExperienceManager>();
        go.AddComponent<PopupController>();
        go.AddComponent<Backend>().ServerUrl = server.Url;
        go.SetActive(true);
        bool? loggedIn = null;
        AccountHelper.OnRealLogin = true;
        Backend.Instance.Login(ok => loggedIn = ok);
        // The login must succeed within 10 s before the time trial starts.
        Assert.True(EngineLoop.RunUntil(() => loggedIn == true, 10f));

        // A recorded run becomes two players' times on the board, the second one better.
        StartedRace(GameManager.TimeTrial);
        EngineLoop.RunFor(1f);
        string car = CarManager.Instance.GetSelectedCar().prefabName;
        // The player's ghost metadata is carried into System.Text.Json nodes for the server's
        // scores; DeepClone gives each score its own node, since a JsonNode can have only one
        // parent.
        System.Text.Json.Nodes.JsonNode metadata = System.Text.Json.Nodes.JsonNode.Parse(GM.PlayerCar.GetMetadata().ToString());
        void Posted(int id, string name, double time)
        {
            var player = new GameServer.PlayerRecord { Id = id.ToString(), Number = id, Username = name };
            // Scores are added straight into the server's list, as if the player had posted them.
            server.Scores.Add(new GameServer.Server.Score { Id = id, Board = RaceScene.Track, Car = car, Player = player, Value = time, Metadata = metadata.DeepClone() });
        }
        ArcadeCarController Fetched(string name)
        {
            // Asks for a new ghost, waits up to 10 s for ghost data from the named player, then
            // steps once so the ghost car exists.
            GM.GetNewGhost();
            Assert.True(EngineLoop.RunUntil(() => GM.ghostData != null && GM.ghostData.player == name, 10f));
            EngineLoop.Step();
            return GM.GetGhost();
        }

        // Fetching a ghost while one races replaces it: the old car goes, the new one is the ghost.
        Posted(50, "Ann", 30);
        ArcadeCarController first = Fetched("Ann");
        Assert.Equal("Ann", first.multiplayerCar.playerName.playerName.text);
        Posted(51, "Bo", 20);
        ArcadeCarController second = Fetched("Bo");
        // Bo's 20 beats Ann's 30; the earlier ghost car is destroyed, and Unity reports a
        // destroyed object as equal to null.
        Assert.True(first == null && second != null);
        Assert.Equal("Bo", second.multiplayerCar.playerName.playerName.text);
        Assert.Equal(new[] { second }, GM.ghostCars);
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        // Projects p onto segment ab and clamps to its ends; a segment of squared length under
        // 1e-6 counts as point a. For a = (0,0,0), b = (2,0,0) and p = (1,1,0), t is 0.5 and the
        // distance is 1.
        float t = ab.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
        return Vector3.Distance(p, a + ab * t);
    }

    [Fact]
    public void LeagueRaceGridsByRoomOrderAndCachesCarDataThatRoundTrips()
    {
        RaceScene.Build(true);
        // A room mastered by this player with one online bot, ID 4, driven by this client.
        GameRoom room = GameRoom.CurrentRoom = new GameRoom("room") { MasterClient = MyPlayer.Me };
        MyPlayer.Me.SetBasicMetadata();
        MyPlayer bot = MyPlayer.CreateMultiplayerBot(4, "Bo", 0, CarManager.Instance.FindCar(RaceScene.Muscle), 0.8f);
        // The bot is added before the player, so grid order must come from IDs and spawnOrder, not
        // from list order.
        room.Players.AddRange(new[] { bot, MyPlayer.Me });
        room.SetMetadataItem("spawnOrder", new JsonArray { 5, 1, 0 });
        StartedRace(() => GameManager.Multiplayer(RaceType.RACINGLEAGUE, RaceScene.Track));

        // Players by ID are Me (index 0) then the bot (index 1); SpawnOrder skips 5, so the bot
        // takes slot 0 and Me slot 1. The master drives the online bot.
        Assert.Equal((1, 1), (GM.nMyMulPlayIndex, GM.GetMultiplayerStartPosition(MyPlayer.Me)));
        Vector3 Slot(int i) => SceneReferences.Instance.GetSpawnPosition(i);
        Assert.InRange(Vector2.Distance(new Vector2(Slot(0).x, Slot(0).z), new Vector2(bot.Car.transform.position.x, bot.Car.transform.position.z)), 0f, 1f);
        Assert.InRange(Vector2.Distance(new Vector2(Slot(1).x, Slot(1).z), new Vector2(GM.PlayerCar.transform.position.x, GM.PlayerCar.transform.position.z)), 0f, 1f);
        // The master runs the online bot under AI control and includes it in its own car data.
        Assert.Equal(ControlType.AI, bot.Car.input.controlType);
        Assert.Equal(new[] { bot }, MyPlayer.Me.IncludePlayersInData);

        // The race log caches the write data (the player's car, then the bot's) 15 times a second.
        EngineLoop.RunFor(1f);
        JsonObject metadata = GM.PlayerCar.GetRaceMetadata();
        byte[] data = Convert.FromBase64String((string)metadata["ghost"]);
        Assert.Equal(1f / 15f, Convert.ToSingle(metadata["fixedFrameTime"]), 4);
        // The assertions treat the ghost as 29-byte records: 1 s at 1/15 s each gives about 15, so
        // 14 to 16 are allowed.
        Assert.InRange(data.Length / 29, 14, 16);
        Assert.Equal(0, data.Length % 29);
        byte[] now = GM.PlayerCar.multiplayerCar.GetWriteData();
        // The leading byte equals 2, matching the two car records read after it; offset starts
        // past it and each read moves it on.
        Assert.Equal(2, now[0]);
        int offset = 1;
        foreach (ArcadeCarController car in new[] { GM.PlayerCar, bot.Car })
        {
            Assert.Equal(car.player.ID, Utils.BytesToInt(now, ref offset));
            // Each record gives an int ID, a compressed position within 0.05 of the car, and a
            // rotation int that also holds the boost and drift flags, within 1 degree.
            Vector3 pos = MultiplayerCar.CompressedVector.GetWorldPosition(MultiplayerCar.CompressedVector.DeSerialize(now, ref offset));
            Assert.InRange(Vector3.Distance(pos, car.transform.position), 0f, 0.05f);
            Vector3 euler = MultiplayerCar.DeserializeRotation(Utils.BytesToInt(now, ref offset), out bool boost, out bool drift);
            Assert.InRange(Quaternion.Angle(Quaternion.Euler(euler), car.transform.rotation), 0f, 1f);
            Assert.Equal((car.IsBoosting(), car.IsDrifting()), (boost, drift));
        }

        // Put back at the start, the player's car takes its own grid slot again.
        GM.PlayerCar.Reset();
        GM.PlayerCar.SetToStartPosition();
        Assert.InRange(Vector2.Distance(new Vector2(Slot(1).x, Slot(1).z), new Vector2(GM.PlayerCar.transform.position.x, GM.PlayerCar.transform.position.z)), 0f, 1f);
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    [Fact]
    public void LevelManagerFiltersSelectsAndScoresTheCareerByTrackID()
    {
        // The menu controller is needed later to open the custom race lobby.
        MenuStateController menu = new GameObject("Menus").AddComponent<MenuStateController>();
        new GameObject("Data").AddComponent<LocalDataManager>();
        GameObject backend = new GameObject("Backend");
        // Inactive while ServerUrl is set, so Backend's Awake sees it.
        backend.SetActive(false);
        backend.AddComponent<Backend>().ServerUrl = "http://127.0.0.1:9";
        backend.SetActive(true);
        Level Make(string name) => new Level { SceneName = name };
        Level a = Make("A"), b = Make("B"), c = Make("C"), d = Make("D");
        // B is disabled, C personal and D hidden; A is the only level with none of these.
        b.Disable = true;
        c.PersonalLevel = true;
        d.HiddenLevel = true;
        CupDef cup = ScriptableObject.CreateInstance<CupDef>();
        TrackDef[] tracks = new[] { a, b, c }.Select(l => { var t = ScriptableObject.CreateInstance<TrackDef>(); t.trackName = l.SceneName; return t; }).ToArray();
        cup.tracks.AddRange(tracks);
        // Shown positions 2, 0, 1 belong to tracks A, B, C in that order.
        cup.showPosition.AddRange(new[] { 2, 0, 1 });
        GameObject go = new GameObject("Levels");
        go.SetActive(false);
        // LevelManager is added to an inactive object and activated after its levels and cup are
        // set.
        LevelManager levels = go.AddComponent<LevelManager>();
        levels.levels = new List<Level> { a, b, c, d };
        levels.careerCup = cup;
        go.SetActive(true);

        // The disabled level and its cup track are gone, yet still known as disabled; track IDs keep
        // the tracks' original indices.
        Assert.Equal(new[] { "A", "B", "C", "D" }, levels.GetLevelNames());
        Assert.Equal(new[] { a, c, d }, levels.levels);
        Assert.True(levels.isDisableTrack("B"));
        Assert.False(levels.isDisableTrack("A"));
        Assert.Equal(new[] { tracks[0], tracks[2] }, levels.careerCup.tracks);
        // After B is removed, A's 2 and C's 1 are renumbered to 1 and 0, keeping their order.
        Assert.Equal(new[] { 1, 0 }, levels.careerCup.showPosition);
        Assert.Equal((0, 2), (tracks[0].GetTrackID(), tracks[2].GetTrackID()));

        var selected = new List<Level>();
        Action<Level> onSelected = selected.Add;
        LevelManager.OnLevelSelected += onSelected;
        try
        {
            // The lower-case name still selects level C.
            levels.SetSelectedLevel("c");
            Assert.Same(c, levels.GetSelectedLevel());
            // The random pick lands on A, the only level that is not disabled, personal or hidden;
            // clearing it restores C.
            levels.SetRandomLevel();
            Assert.Same(a, levels.GetSelectedLevel());
            levels.ClearRandom();
            Assert.Same(c, levels.GetSelectedLevel());
            // Only two selection events fire: C, then a null.
            Assert.Equal(new[] { c, null }, selected);

            // The custom race lobby offers no personal level, nor an index past the list: it falls
            // back to the last level valid for everyone.
            levels.SetSelectedLevel(a);
            levels.SetSelectedLevel(c);
            menu.OpenMenu(MenuState.CUSTOMRACE_LOBBY);
            // C is personal, so the lobby falls back to A.
            Assert.Same(a, levels.GetSelectedLevel());
            CloudPlayerPrefs.Instance.SetInt("selected_level", 7);
            // A stored index of 7 lies past the list and also gives A.
            Assert.Same(a, levels.GetSelectedLevel());
        }
        finally
        {
            LevelManager.OnLevelSelected -= onSelected;
        }

        // Track A (ID 0, shown at position 1): 2nd place with a crown, then a win with two crowns,
        // then a worse finish that keeps the record. Values above 3 are crowns.
        levels.CompleteTrack(tracks[0], 2, 1);
        // The stored value is stars plus crowns: 2 + 1 = 3 here, then 3 + 2 = 5 after the win, and
        // the later 3rd place with no crown leaves 5.
        Assert.Equal(3, CloudPlayerPrefs.Instance.GetInt("career_track0_stars", 0));
        levels.CompleteTrack(tracks[0], 1, 2);
        levels.CompleteTrack(tracks[0], 3, 0);
        // Loads the cached economy data so the career entry can be read.
        Singleton<NetCacheDataManager>.Instance.readJson("test");
        Assert.Equal(new[] { 5 }, Singleton<NetCacheDataManager>.Instance.getEconomy().careerLevelInfo);
        Assert.Equal((3, 2), (levels.GetTrackStars(0), levels.GetTrackCrowns(0)));
        // Totals of 3 stars and 2 crowns out of 6 stars, 3 for each of the two remaining cup
        // tracks; cup index 1 has none yet.
        Assert.Equal((3, 2, 6), (levels.GetCollectedStars(), levels.GetCollectedCrowns(), levels.GetTotalStars()));
        Assert.Equal((3, 2, 0), (levels.GetCollectedStars(0), levels.GetCollectedCrowns(0), levels.GetCollectedStars(1)));
        Assert.True(levels.isHasShowedFormThisID(0));
        Assert.False(levels.isHasShowedFormThisID(1));
        // Completing a career track also marks the tutorial as completed.
        Assert.True(TutorialSceneController.IsTutorialCompleted);

        // A value of 1 leaves the rate flag off, and 2 sets it.
        levels.checkShowRate(1);
        Assert.False(levels.m_bShowRateFlag);
        levels.checkShowRate(2);
        Assert.True(levels.m_bShowRateFlag);
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }
}
