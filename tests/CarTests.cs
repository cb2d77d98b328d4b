/*
 * Builds a small race world in code and drives it through the engine test loop to check how the
 * cars behave. RaceTrack lays out a radius-60 circular track with its spline, grid slots,
 * checkpoints and managers, plus two garage cars whose prefabs are assembled component by
 * component. CarTests waits for the race to reach STARTED and steers the player's car with
 * simulated input. The tests cover acceleration, drifting, boosting, the AI following the line,
 * resets to a checkpoint, skin atlas UVs, alpha, control switching, engine sounds, music,
 * particles and the pause menu's restart. The constructor clears GameManager's static
 * _GlobalSettings before each test.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>
/// The host's part of a race scene built for driving, as the track's scene would hold it: a flat
/// ground on the Ground layer, a circular racing line (radius 60, counter-clockwise seen from above),
/// grid slots just above the ground and checkpoints on it, the race, the game manager and the
/// singletons they reach, and the garage's cars with their prefabs.
/// </summary>
public static class RaceTrack
{
    /// <summary>
    /// OffLine measures a car's distance from the circle of this radius, in world units.
    /// </summary>
    public const float Radius = 60f;

    /// <summary>
    /// Angles are in radians, measured from +X toward +Z. For example, angle 0 gives (60, y, 0) and
    /// π/2 gives (0, y, 60).
    /// </summary>
    public static Vector3 At(float angle, float y = 0f)
    {
        return new Vector3(Radius * Mathf.Cos(angle), y, Radius * Mathf.Sin(angle));
    }

    /// <summary>
    /// Looks along the tangent (-sin, 0, cos), the direction of increasing angle. At angle 0 a car
    /// faces +Z, which is counter-clockwise seen from above.
    /// </summary>
    public static Quaternion Facing(float angle)
    {
        return Quaternion.LookRotation(new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle)));
    }

    /// <summary>
    /// Used for solid geometry such as the ground, a wall or water. With trigger set, the same
    /// helper makes the checkpoints.
    /// </summary>
    public static GameObject Box(string name, Vector3 center, Vector3 size, int layer, string tag = "Untagged", bool trigger = false)
    {
        var go = new GameObject(name);
        go.transform.position = center;
        go.layer = layer;
        go.tag = tag;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = trigger;
        return go;
    }

    /// <summary>
    /// Builds the scene, opened directly: the GameManager's own Settings (the player's "Mini" and,
    /// with a bot, a "Rival" bot) set the race, and its Start spawns the cars on the grid; the race
    /// starts after its 3 s countdown.
    /// </summary>
    public static void Build(bool bot)
    {
        // NameToLayer returns -1 for a name that is not set up, so the layers are named before
        // "Ground" and "Players" are looked up.
        InitScene.NameLayers();
        new GameObject("Layers").AddComponent<LayerHelper>();
        Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f), LayerMask.NameToLayer("Ground"));

        var refs = new GameObject("SceneReferences");
        var spline = refs.AddComponent<TrackSpline>();
        // Circumference divided by the spline's PointInterval, rounded up, keeps neighbouring
        // points at most one interval apart. An interval of 2 would give 377 / 2 = 188.5, rounded
        // up to 189 points.
        int points = Mathf.CeilToInt(2f * Mathf.PI * Radius / spline.PointInterval);
        for (int i = 0; i < points; i++)
            spline.RealPoints.Add(new TrackSpline.SplinePoint { pos = At(2f * Mathf.PI * i / points) });
        var sr = refs.AddComponent<SceneReferences>();
        sr.DefaultSpline = spline;
        for (int i = 0; i < 2; i++)
        {
            var slot = new GameObject("Spawn" + i).transform;
            // Slot 0 sits at -0.05 rad and slot 1 at -0.10 rad, about 3 and 6 units behind angle
            // 0. Both are 0.9 above the ground. At that angle X is radial, so the ±2 X offsets
            // place the two cars side by side across the line.
            slot.position = At(-0.05f * (i + 1), 0.9f) + Vector3.right * (i == 0 ? 2f : -2f);
            slot.rotation = Facing(-0.05f * (i + 1));
            sr.spawnPoints.Add(slot);
        }
        for (int i = 0; i < 4; i++)
        {
            // The checkpoints sit at angles 0, π/2, π and 3π/2. After Facing, each box's 60-unit
            // local X runs radially, so it spans radius 30 to 90 and height 0 to 4.
            float a = 2f * Mathf.PI * i / 4;
            var cp = Box("Checkpoint" + i, At(a, 2f), new Vector3(60f, 4f, 4f), 0, trigger: true);
            cp.transform.rotation = Facing(a);
            sr.Checkpoints.Add(cp.AddComponent<Checkpoint>());
        }

        var music = new GameObject("Music").AddComponent<MusicManager>();
        music.musicSource = music.gameObject.AddComponent<AudioSource>();
        new GameObject("LocalData").AddComponent<LocalDataManager>();
        EngineTest.CareerCupOfOneTrack();
        var leagues = new GameObject("Leagues");
        // Adding a component to an inactive object defers its Awake until SetActive(true), so the
        // league list is already filled when LeagueManager first runs.
        leagues.SetActive(false);
        leagues.AddComponent<LeagueManager>().leagues.Add(ScriptableObject.CreateInstance<LeagueDef>());
        leagues.SetActive(true);
        // The selected garage car, Mini, is the player's and has two skins. Rival carries the
        // single "blue" skin that the bot's AIDef names.
        CarManager.Instance.Cars.Add(StoredCar("Mini", "red", "green"));
        CarManager.Instance.Cars.Add(StoredCar("Rival", "blue"));
        CarManager.Instance.SelectCar(CarManager.Instance.Cars[0]);

        new GameObject("Camera").AddComponent<CameraController>();
        var atlas = new GameObject("SkinAtlas");
        atlas.AddComponent<Camera>();
        var renderer = atlas.AddComponent<SkinAtlasRenderer>();
        renderer.combinedMaterial = new Material(Shader.Find("Standard"));
        renderer.combinedMaterialInGame = new Material(Shader.Find("Standard"));
        renderer.ghostMaterial = new Material(Shader.Find("Standard"));
        new GameObject("HUD").AddComponent<UI>();
        new GameObject("Race").AddComponent<Race>();
        var manager = new GameObject("GameManager");
        // The GameManager waits inactive in the same way, so its Awake and Start see the filled
        // Settings. With a bot, one AIDef asks for Rival in blue.
        manager.SetActive(false);
        var settings = manager.AddComponent<GameManager>().Settings;
        settings.CarName = "Mini";
        if (bot) settings.BotCars = new List<AIDef> { new AIDef { car = "Rival", skin = "blue", difficulty = 0.5f, rubberband = 0.5f, boostUsage = 1f } };
        manager.SetActive(true);
    }

    /// <summary>A car prefab as the game's car prefabs are laid out: body, model, four tires (2 and 3 steer), name label, sounds (an engine with a low and a high sample), interpolated root.</summary>
    public static GameObject CarPrefab(string name)
    {
        GameObject car = EngineLoop.CreatePrefab(name);
        car.layer = LayerMask.NameToLayer("Players");
        car.AddComponent<Rigidbody>();
        car.AddComponent<BoxCollider>().size = new Vector3(1.8f, 0.8f, 4f);
        car.AddComponent<CarProperties>();
        car.AddComponent<CarInputController>();
        car.AddComponent<CarAIController>();
        car.AddComponent<LapCheck>();
        car.AddComponent<GhostRecorder>();
        car.AddComponent<MultiplayerCar>();
        car.AddComponent<CarEffectsController>();
        var acc = car.AddComponent<ArcadeCarController>();
        // A linear curve from (0, 0) to (1, 1) passes the rubberband input through unchanged.
        acc.rubberbandCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

        acc.model = Child(car.transform, "Model", Vector3.zero);
        Mesh(acc.model.gameObject);
        // The rear pair sits at z -1.3 and the front pair at z +1.3. Adding them in this order
        // makes tires[2] and tires[3] the front, steering pair.
        foreach (Vector3 p in new[] { new Vector3(-0.8f, -0.2f, -1.3f), new Vector3(0.8f, -0.2f, -1.3f), new Vector3(-0.8f, -0.2f, 1.3f), new Vector3(0.8f, -0.2f, 1.3f) })
        {
            Transform tire = Child(car.transform, "Tire", p);
            Mesh(tire.gameObject);
            acc.tires.Add(tire.gameObject.AddComponent<TireController>());
        }
        Transform label = Child(car.transform, "Name", Vector3.up * 2f);
        var tag = label.gameObject.AddComponent<PlayerNameController>();
        // The TextMesh lives under Root, so hiding Root hides the name. The car test checks that
        // toggle after the countdown.
        tag.root = Child(label, "Root", Vector3.zero);
        tag.playerName = tag.root.gameObject.AddComponent<TextMesh>();
        car.GetComponent<MultiplayerCar>().playerName = tag;
        acc.interpolateRoot = Child(car.transform, "Interpolated", Vector3.zero);
        acc.interpolateRoot.gameObject.AddComponent<InterpolateController>();
        // The engine hangs under a "Sounds" object, and CarSoundController is placed on that
        // parent. The single gear spans 800 to 6500 rpm. The two samples overlap between 3000 and
        // 3500 rpm. One AudioSource is made per sample.
        var engine = Child(Child(car.transform, "Sounds", Vector3.zero), "Engine", Vector3.zero).gameObject.AddComponent<EngineSoundController>();
        engine.gears.Add(new EngineSoundController.GearData { time = 1f, lowRPM = 800f, highRPM = 6500f });
        engine.engineSamples.Add(new EngineSoundController.EngineSoundSample { sound = Clip("low"), rpm = 1000f, rpmStart = 0f, rpmEnd = 3500f });
        engine.engineSamples.Add(new EngineSoundController.EngineSoundSample { sound = Clip("high"), rpm = 4000f, rpmStart = 3000f, rpmEnd = 7000f });
        for (int i = 0; i < 2; i++)
        {
            var source = engine.gameObject.AddComponent<AudioSource>();
            source.loop = true;
            engine.engineSources.Add(source);
        }
        engine.transform.parent.gameObject.AddComponent<CarSoundController>();
        return car;
    }

    public static AudioClip Clip(string name)
    {
        // One second of mono audio at 44100 Hz. Its name is what the music assertions compare, and
        // its length sets when an intro ends.
        return AudioClip.Create(name, 44100, 1, 44100, false);
    }

    /// <summary>
    /// worldPositionStays is false, so the localPosition that follows is taken relative to the
    /// parent.
    /// </summary>
    static Transform Child(Transform parent, string name, Vector3 local)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = local;
        return t;
    }

    /// <summary>
    /// Two vertices carrying UVs 0 and 1 are enough for the atlas test, which reads a cell's size
    /// as uv[1] - uv[0].
    /// </summary>
    static void Mesh(GameObject go)
    {
        var mesh = new Mesh();
        mesh.vertices = new[] { Vector3.zero, Vector3.one };
        mesh.uv = new[] { Vector2.zero, Vector2.one };
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
    }

    /// <summary>A garage car: its prefab, its skins (a skin prefab with two patterns) and its body mesh.</summary>
    public static StoredCar StoredCar(string name, params string[] skins)
    {
        var stored = ScriptableObject.CreateInstance<StoredCar>();
        stored.prefabName = name;
        // Each call builds its own prefab. Each garage car therefore has its own body mesh, and
        // atlas UV changes to one car do not touch the other.
        stored.prefab = CarPrefab(name);
        stored.TotalUpgradeCount = 25;
        stored.maxValues = new CarProperties.Values { normalMaxSpeed = 0.5f };
        stored.CarMesh = stored.prefab.GetComponent<ArcadeCarController>().model.GetComponent<MeshRenderer>();
        stored.carSkin = EngineLoop.CreatePrefab("Skin");
        var skin = stored.carSkin.AddComponent<CarBaseSkin>();
        skin.patternRoot = Child(stored.carSkin.transform, "Patterns", Vector3.zero);
        // The skin prefab gets two pattern children, and every skin definition below selects
        // pattern 1.
        for (int i = 0; i < 2; i++) Child(skin.patternRoot, "Pattern" + i, Vector3.zero).gameObject.AddComponent<SVGImporter.SVGRenderer>();
        foreach (string id in skins)
        {
            var def = ScriptableObject.CreateInstance<CarSkinDef>();
            def.uniqueID = id;
            def.patternID = 1;
            stored.Skins.Add(def);
        }
        return stored;
    }
}

public class CarTests : EngineTest
{
    public CarTests()
    {
        // _GlobalSettings is private and static, so it is cleared through reflection to keep one
        // test's race settings out of the next.
        typeof(GameManager).GetField("_GlobalSettings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    private static ArcadeCarController StartRace(bool bot = false)
    {
        RaceTrack.Build(bot);
        // Four seconds covers the 3 s countdown before STARTED, with some slack.
        Assert.True(EngineLoop.RunUntil(() => Race.Instance.RaceState == Race.State.STARTED, 4f));
        return GameManager.Instance.PlayerCar;
    }

    private static float OffLine(ArcadeCarController car)
    {
        Vector3 p = car.transform.position;
        // Horizontal distance from the centre minus the radius, taken as an absolute value. A car
        // at (65, y, 0) or at (55, y, 0) is 5 off.
        return Mathf.Abs(new Vector2(p.x, p.z).magnitude - RaceTrack.Radius);
    }

    [Fact]
    public void PlayerInputDrivesSteersDriftsAndBoostsThenTheAiFollowsTheTrack()
    {
        var car = StartRace();
        // It starts from rest: its wheels keep a valid steering angle (a NaN pose is refused with an error).
        var invalid = new List<string>();
        // Collects the error logged when a wheel pose is refused, so that driving off from rest
        // can be checked for it.
        Action<string> onLog = line => { if (line.Contains("is not valid")) invalid.Add(line); };
        EngineLoop.OnLog += onLog;
        EngineLoop.RunFor(2f);
        EngineLoop.OnLog -= onLog;
        Assert.Empty(invalid);
        Assert.True(car.velocityMagnitude > 15f, "accelerates: " + car.velocityMagnitude);
        Assert.True(car.IsGrounded());

        float yaw = car.transform.eulerAngles.y;
        Input.SetAxis("Horizontal", -1f);
        Assert.True(EngineLoop.RunUntil(car.IsDrifting, 2f), "drifts");
        // In Unity a negative change in yaw is a turn to the left. More than 20° of it shows the
        // full left input took effect.
        Assert.True(Mathf.DeltaAngle(yaw, car.transform.eulerAngles.y) < -20f, "turns left");
        Assert.True(EngineLoop.RunUntil(() => car.boostAmount >= car.boostBar, 8f), "drifting fills the meter");
        LineRenderer[] marks = car.TireMarkGenerators[0].GetComponentsInChildren<LineRenderer>();
        Assert.True(marks[marks.Length - 1].numPositions > 10, "skid marks");

        Input.SetAxis("Horizontal", 0f);
        // Jump is held for a single step only. That press must start the boost and count exactly
        // one nitro use.
        Input.SetButton("Jump", true);
        EngineLoop.Step();
        Input.SetButton("Jump", false);
        Assert.True(car.IsBoosting());
        Assert.Equal(1, Race.Instance.NitroUsage);
        // During the boost the speed must beat GetMaxSpeed by more than 1 within 1 s, and the
        // boost must end within 2 s.
        Assert.True(EngineLoop.RunUntil(() => car.velocityMagnitude > car.GetMaxSpeed() + 1f, 1f), "boost passes the normal top speed");
        Assert.True(EngineLoop.RunUntil(() => !car.IsBoosting(), 2f));

        // The HUD's switch hands the wheel to the AI, which finds the racing line and follows it.
        UI.Instance.OnSwitchPlayModeButton();
        Assert.Equal(ControlType.AI, car.input.controlType);
        Assert.True(EngineLoop.RunUntil(() => OffLine(car) < 5f, 10f), "back on the line");
        int progress = car.GetRaceProgress();
        float worst = 0f;
        // Over 300 steps the worst distance from the line must stay below 12 units, and race
        // progress must grow by more than 50.
        for (int i = 0; i < 300; i++)
        {
            EngineLoop.Step();
            worst = Mathf.Max(worst, OffLine(car));
        }
        Assert.True(worst < 12f, "stays on the line: " + worst);
        Assert.True(car.GetRaceProgress() - progress > 50, "progress " + progress + " -> " + car.GetRaceProgress());
    }

    [Theory]
    [InlineData("stuck")]
    [InlineData("reset surface")]
    [InlineData("fallen")]
    public void CarIsPutBackAtItsCheckpointThenWakesAndDrivesOn(string cause)
    {
        var car = StartRace();
        // Jammed on the grid, as against a wall: it cannot move off.
        if (cause == "stuck") car.carRigidBody.isKinematic = true;
        else EngineLoop.RunFor(1f);
        Vector3 ahead = car.transform.position + car.transform.forward * 10f;
        if (cause == "reset surface")
            RaceTrack.Box("Water", new Vector3(ahead.x, -0.48f, ahead.z), new Vector3(8f, 1f, 8f), LayerMask.NameToLayer("Ground"), "RESET");
        if (cause == "fallen") car.carRigidBody.position += Vector3.down * 250f;

        // However it got there, the car must be asleep within 3 s. Its model must be hidden, and
        // it must sit within 0.1 horizontally of checkpoint 0's spawn position.
        Assert.True(EngineLoop.RunUntil(() => car.isSleeping, 3f));
        Vector3 spawn = SceneReferences.Instance.Checkpoints[0].SpawnPosition;
        Assert.True(new Vector2(car.transform.position.x - spawn.x, car.transform.position.z - spawn.z).magnitude < 0.1f);
        Assert.False(car.model.gameObject.activeSelf);

        Assert.True(EngineLoop.RunUntil(() => !car.isSleeping, 1.6f), "the player's car wakes up");
        Assert.True(car.model.gameObject.activeSelf && car.engineRunning);
        // The kinematic flag is released after the wake-up, so the stuck car can show that it
        // drives off again.
        if (cause == "stuck") car.carRigidBody.isKinematic = false;
        EngineLoop.RunFor(1f);
        Assert.True(car.velocityMagnitude > 5f);
    }

    [Theory]
    [InlineData(0.2f, false, 0.2f)]
    [InlineData(0.5f, true, 0.17f)]
    public void BoostNeedsOneBarAndEndsOneBarLower(float meter, bool boosts, float left)
    {
        var car = StartRace();
        car.boostAmount = meter;
        // Traced through the rows: a meter of 0.2 does not start a boost and stays at 0.2. A meter
        // of 0.5 boosts, and after 1.5 s the boost is over with 0.17 left, 0.33 lower.
        car.StartBoost();
        Assert.Equal(boosts, car.IsBoosting());
        EngineLoop.RunFor(1.5f);
        Assert.False(car.IsBoosting());
        Assert.Equal(left, car.boostAmount, 3);
    }

    [Fact]
    public void CarPresentationAlphaNameSkinAtlasAndControlSwitching()
    {
        var car = StartRace(bot: true);
        var other = GameManager.Instance.Cars.Find(c => c.IsBot());
        var label = car.multiplayerCar.playerName;
        Assert.Equal("You", label.playerName.text);
        Assert.True(label.root.gameObject.activeSelf);
        EngineLoop.RunFor(3.1f);
        // The "You" label shows during the countdown and is hidden 3.1 s in.
        Assert.False(label.root.gameObject.activeSelf);

        // Two skins share a 2x2 atlas: each car's body UVs are moved into its skin's cell, the layout kept in uv2.
        Mesh mesh = car.storedCar.CarMesh.GetComponent<MeshFilter>().sharedMesh;
        Mesh otherMesh = other.storedCar.CarMesh.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(new[] { Vector2.zero, Vector2.one }, mesh.uv2);
        Assert.Equal(new Vector2(0.5f, 0.5f), mesh.uv[1] - mesh.uv[0]);
        Assert.Equal(new Vector2(0.5f, 0.5f), otherMesh.uv[1] - otherMesh.uv[0]);
        // Each body's span is 0.5 in both axes, one cell of a 2x2 grid. The sum (0.5, 0) of the
        // two cars' uv[0] means their cells start at (0, 0) and (0.5, 0).
        Assert.Equal(new Vector2(0.5f, 0f), mesh.uv[0] + otherMesh.uv[0]);
        // Three more skins make a 3x3 grid: the cells move, and so do the cars' UVs.
        foreach (CarSkinDef skin in RaceTrack.StoredCar("More", "m1", "m2", "m3").Skins)
            SkinAtlasRenderer.Instance.AddSkin(car.storedCar.carSkin, skin);
        // Five skins no longer fit 2x2. After Pack the grid is 3x3, and the player's UV span
        // shrinks to 1/3.
        SkinAtlasRenderer.Instance.Pack();
        mesh = car.storedCar.CarMesh.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(1f / 3f, (mesh.uv[1] - mesh.uv[0]).x, 4);

        // Alpha 0 deactivates the model, the tires and the sounds. Alpha 0.5 reactivates them all
        // and passes its value to the name label's colour.
        car.SetAlpha(0f);
        Assert.False(car.model.gameObject.activeSelf || car.tires[0].gameObject.activeSelf || car.carSounds.gameObject.activeSelf);
        car.SetAlpha(0.5f);
        Assert.True(car.model.gameObject.activeSelf && car.tires[0].gameObject.activeSelf && car.carSounds.gameObject.activeSelf);
        Assert.Equal(0.5f, label.playerName.color.a);

        // Finishing the race hands the car to the AI. The HUD's switch then gives it back to touch
        // control.
        Race.Instance.FinishRace();
        Assert.Equal(ControlType.AI, car.input.controlType);
        UI.Instance.OnSwitchPlayModeButton();
        Assert.Equal(ControlType.Touch, car.input.controlType);
    }

    [Fact]
    public void EngineSoundFollowsSpeedMusicLoopsAfterItsIntroPauseMenuRestartsAndParticlesFly()
    {
        // The race is built without waiting for STARTED, so the grid idle sound and the music can
        // be checked during the countdown.
        RaceTrack.Build(false);
        var particles = new GameObject("Particles").AddComponent<ParticleManager>();
        particles.collisionParticles = particles.gameObject.AddComponent<ParticleSystem>();
        particles.smokeParticles = new GameObject("Smoke").AddComponent<ParticleSystem>();
        var pause = new GameObject("PauseMenu").AddComponent<PauseMenu>();
        pause.gameObject.SetActive(false);
        var music = MusicManager.Instance;
        music.music.Add(new MusicManager.MusicTrackDef { ID = "RACE_MUSIC1", intro = RaceTrack.Clip("intro"), loop = RaceTrack.Clip("loop") });

        EngineLoop.Step();
        var car = GameManager.Instance.PlayerCar;
        var engine = car.carSounds.GetComponentInChildren<EngineSoundController>();
        // A sample more than there are sources, as Start allows, is never played and breaks nothing.
        engine.engineSamples.Add(new EngineSoundController.EngineSoundSample { sound = RaceTrack.Clip("top"), rpm = 8000f, rpmStart = 7000f, rpmEnd = 9000f });
        var errors = new List<string>();
        Action<string> onLog = line => { if (line.Contains("Exception")) errors.Add(line); };
        EngineLoop.OnLog += onLog;

        // Music: the race's track plays its intro once, then its loop.
        music.PlayMusic("RACE_MUSIC1");
        Assert.Equal("intro", music.musicSource.clip.name);
        // Clip gives the intro one second of audio, so at 1.1 s the looping clip has taken over.
        EngineLoop.RunFor(1.1f);
        Assert.Equal("loop", music.musicSource.clip.name);
        Assert.True(music.musicSource.loop && music.musicSource.isPlaying);
        // A track without an intro takes over at once with its loop.
        music.music.Add(new MusicManager.MusicTrackDef { ID = "RACE_MUSIC2", loop = RaceTrack.Clip("loop2") });
        music.PlayMusic("RACE_MUSIC2");
        EngineLoop.Step();
        Assert.Equal("loop2", music.musicSource.clip.name);
        Assert.True(music.musicSource.loop && music.musicSource.isPlaying);

        // Idle on the grid the low sample sounds; at speed the high one takes over.
        Assert.True(engine.engineSources[0].isPlaying && engine.engineSources[0].volume > 0f);
        Assert.True(EngineLoop.RunUntil(() => Race.Instance.RaceState == Race.State.STARTED, 3f));
        EngineLoop.RunFor(3f);
        // After 3 s of racing, the low sample's source is silent. The high sample's source plays
        // at a volume above 0.5 and a pitch above 1.
        Assert.Equal(0f, engine.engineSources[0].volume);
        Assert.True(engine.engineSources[1].volume > 0.5f && engine.engineSources[1].pitch > 1f && engine.engineSources[1].isPlaying);
        EngineLoop.OnLog -= onLog;
        Assert.Empty(errors);
        // Going to the background mutes both the engine source and the music source, and coming
        // back to the foreground unmutes both.
        music.OnMusicWillEnterBackground();
        EngineLoop.Step();
        Assert.True(engine.engineSources[1].mute && music.musicSource.mute);
        music.OnMusicWillEnterForeground();
        EngineLoop.Step();
        Assert.False(engine.engineSources[1].mute || music.musicSource.mute);

        // A drift smokes; a wall hit sparks and shakes the camera off its place behind the car.
        Input.SetAxis("Horizontal", -1f);
        Assert.True(EngineLoop.RunUntil(car.IsDrifting, 2f));
        EngineLoop.RunFor(0.2f);
        Assert.True(particles.smokeParticles.particleCount > 0);
        Assert.Equal(0, particles.collisionParticles.particleCount);
        // A solid box 4 units ahead along the velocity gets hit. Collision particles must appear
        // within 0.5 s.
        RaceTrack.Box("Wall", car.transform.position + car.velocity.normalized * 4f, new Vector3(4f, 4f, 4f), 0);
        Assert.True(EngineLoop.RunUntil(() => particles.collisionParticles.particleCount > 0, 0.5f));
        Vector3 back = Vector3.Scale(car.transform.forward, new Vector3(1f, 0f, 1f)).normalized;
        // The forward vector flattened to XZ gives the resting camera spot, 7 behind and 3 above
        // the car. The shake must push the camera more than 0.5 away from it.
        Assert.True(Vector3.Distance(CameraController.Instance.transform.position, car.transform.position - back * 7f + Vector3.up * 3f) > 0.5f);

        // Pause, then restart: the race goes back to its countdown with the car on the grid.
        pause.Show();
        Assert.True(PauseMenu.IsOpen());
        // Restart puts the race back to NOT_STARTED. It also returns the car to within 1.5 of grid
        // slot 0 with its engine off.
        pause.Restart();
        pause.Hide();
        Assert.False(PauseMenu.IsOpen());
        Assert.Equal(Race.State.NOT_STARTED, Race.Instance.RaceState);
        Assert.True(Vector3.Distance(car.transform.position, SceneReferences.Instance.GetSpawnPosition(0)) < 1.5f);
        Assert.False(car.engineRunning);
    }
}
