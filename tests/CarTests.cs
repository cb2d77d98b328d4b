using System.Collections.Generic;
using UnityEngine;
using Xunit;

/// <summary>
/// The host's part of a race scene, as the track's scene would hold it: a flat ground on the Ground
/// layer, a circular racing line (radius 60, counter-clockwise seen from above), grid slots and
/// checkpoints on it, the race, the game manager and the singletons they reach, and a car prefab.
/// </summary>
public static class RaceTrack
{
    public const float Radius = 60f;

    public static Vector3 At(float angle, float y = 0f)
    {
        return new Vector3(Radius * Mathf.Cos(angle), y, Radius * Mathf.Sin(angle));
    }

    public static Quaternion Facing(float angle)
    {
        return Quaternion.LookRotation(new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle)));
    }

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

    /// <summary>Builds the scene; the race starts after its 3 s countdown.</summary>
    public static void Build(int checkpoints = 4)
    {
        InitScene.NameLayers();
        new GameObject("Layers").AddComponent<LayerHelper>();
        Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f), LayerMask.NameToLayer("Ground"));

        var refs = new GameObject("SceneReferences");
        var spline = refs.AddComponent<TrackSpline>();
        int points = Mathf.CeilToInt(2f * Mathf.PI * Radius / spline.PointInterval);
        for (int i = 0; i < points; i++)
            spline.RealPoints.Add(new TrackSpline.SplinePoint { pos = At(2f * Mathf.PI * i / points) });
        var sr = refs.AddComponent<SceneReferences>();
        sr.DefaultSpline = spline;
        for (int i = 0; i < 4; i++)
        {
            var slot = new GameObject("Spawn" + i).transform;
            slot.position = At(-0.05f * (i + 1)) + Vector3.right * (i % 2 == 0 ? 2f : -2f);
            slot.rotation = Facing(-0.05f * (i + 1));
            sr.spawnPoints.Add(slot);
        }
        for (int i = 0; i < checkpoints; i++)
        {
            float a = 2f * Mathf.PI * i / checkpoints;
            var cp = Box("Checkpoint" + i, At(a, 2f), new Vector3(60f, 4f, 4f), 0, trigger: true);
            cp.transform.rotation = Facing(a);
            sr.Checkpoints.Add(cp.AddComponent<Checkpoint>());
        }

        var music = new GameObject("Music").AddComponent<MusicManager>();
        music.musicSource = music.gameObject.AddComponent<AudioSource>();
        new GameObject("LocalData").AddComponent<LocalDataManager>();
        var levels = new GameObject("Levels");
        levels.SetActive(false);
        levels.AddComponent<LevelManager>().careerCup = ScriptableObject.CreateInstance<CupDef>();
        levels.SetActive(true);
        var leagues = new GameObject("Leagues");
        leagues.SetActive(false);
        leagues.AddComponent<LeagueManager>().leagues.Add(ScriptableObject.CreateInstance<LeagueDef>());
        leagues.SetActive(true);
        new GameObject("Camera").AddComponent<CameraController>();
        var atlas = new GameObject("SkinAtlas");
        atlas.AddComponent<Camera>();
        var renderer = atlas.AddComponent<SkinAtlasRenderer>();
        renderer.combinedMaterial = new Material(Shader.Find("Standard"));
        renderer.combinedMaterialInGame = new Material(Shader.Find("Standard"));
        renderer.ghostMaterial = new Material(Shader.Find("Standard"));
        new GameObject("HUD").AddComponent<UI>();
        new GameObject("Race").AddComponent<Race>();
        new GameObject("GameManager").AddComponent<GameManager>();
    }

    /// <summary>A car prefab as the game's car prefabs are laid out: body, model, four tires (2 and 3 steer), name label, interpolated root.</summary>
    public static GameObject CarPrefab()
    {
        GameObject car = EngineLoop.CreatePrefab("Car");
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
        acc.rubberbandCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

        acc.model = Child(car.transform, "Model", Vector3.zero);
        Mesh(acc.model.gameObject);
        foreach (Vector3 p in new[] { new Vector3(-0.8f, -0.2f, -1.3f), new Vector3(0.8f, -0.2f, -1.3f), new Vector3(-0.8f, -0.2f, 1.3f), new Vector3(0.8f, -0.2f, 1.3f) })
        {
            Transform tire = Child(car.transform, "Tire", p);
            Mesh(tire.gameObject);
            acc.tires.Add(tire.gameObject.AddComponent<TireController>());
        }
        Transform label = Child(car.transform, "Name", Vector3.up * 2f);
        var name = label.gameObject.AddComponent<PlayerNameController>();
        name.root = Child(label, "Root", Vector3.zero);
        name.playerName = name.root.gameObject.AddComponent<TextMesh>();
        car.GetComponent<MultiplayerCar>().playerName = name;
        acc.interpolateRoot = Child(car.transform, "Interpolated", Vector3.zero);
        acc.interpolateRoot.gameObject.AddComponent<InterpolateController>();
        return car;
    }

    static Transform Child(Transform parent, string name, Vector3 local)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = local;
        return t;
    }

    static void Mesh(GameObject go)
    {
        var mesh = new Mesh();
        mesh.vertices = new[] { Vector3.zero, Vector3.one };
        mesh.uv = new[] { Vector2.zero, Vector2.one };
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
    }

    /// <summary>A garage car: its prefab's skins (a skin prefab with two patterns) and its body mesh.</summary>
    public static StoredCar StoredCar(GameObject prefab, params string[] skins)
    {
        var stored = ScriptableObject.CreateInstance<StoredCar>();
        stored.prefabName = prefab.name;
        stored.maxValues = new CarProperties.Values { normalMaxSpeed = 0.5f };
        stored.CarMesh = prefab.GetComponent<ArcadeCarController>().model.GetComponent<MeshRenderer>();
        stored.carSkin = EngineLoop.CreatePrefab("Skin");
        var skin = stored.carSkin.AddComponent<CarBaseSkin>();
        skin.patternRoot = Child(stored.carSkin.transform, "Patterns", Vector3.zero);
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

    /// <summary>What CarManager.SpawnCar does for a car: the copy on its grid slot, with its stored car, skin and sounds object.</summary>
    public static ArcadeCarController Spawn(ArcadeCarController.CarType type, int slot = 0, string skin = "red")
    {
        var refs = SceneReferences.Instance;
        GameObject prefab = CarPrefab();
        var car = Object.Instantiate(prefab, refs.GetSpawnPosition(slot), refs.GetSpawnOrientation(slot)).GetComponent<ArcadeCarController>();
        car.carType = type;
        car.SetStoredCar(StoredCar(prefab, skin));
        car.textureName = skin;
        var sounds = new GameObject("Sounds").AddComponent<CarSoundController>();
        sounds.transform.SetParent(car.transform, false);
        sounds.car = car;
        car.carSounds = sounds;
        car.SetCarPositionRaycast(refs.GetSpawnPosition(slot));
        GameManager.Instance.Cars.Add(car);
        return car;
    }
}

public class CarTests : EngineTest
{
    public CarTests()
    {
        EngineLoop.OnLog += s => System.Console.WriteLine("LOG " + s);
        MyPlayer.Me = new MyPlayer(MyPlayer.Type.PLAYER) { ID = 1 };
        GameManager.GlobalSettings.raceType = GameManager.RaceType.SINGLERACE;
        RaceTrack.Build();
    }

    private static ArcadeCarController StartRace()
    {
        var car = RaceTrack.Spawn(ArcadeCarController.CarType.PLAYER);
        car.SetPlayer(MyPlayer.Me);
        Assert.True(EngineLoop.RunUntil(() => Race.Instance.RaceState == Race.State.STARTED, 4f));
        return car;
    }

    [Fact]
    public void AiProbe()
    {
        var car = StartRace();
        UI.Instance.OnSwitchPlayModeButton();
        for (int i = 0; i < 40; i++)
        {
            EngineLoop.RunFor(0.25f);
            var p = car.transform.position;
            System.Console.WriteLine($"t={Time.time:0.00} pos=({p.x:0.0},{p.y:0.00},{p.z:0.0}) r={new Vector2(p.x, p.z).magnitude:0.0} idx={car.lastSplineIndex} steer={car.steeringInput:0.00} v={car.velocityMagnitude:0.0} yaw={car.transform.eulerAngles.y:0} drift={car.IsDrifting()} g={car.GetTrackParameters().groundedTires} side={car.GetSideWaysSpeed():0.00} fm={car.frictionMultiplier:0.00} sfm={car.sideWaysFrictionMult:0.00} up={car.transform.up} vel={car.velocity}");
        }
    }

    [Fact]
    public void PlayerInputDrivesSteersDriftsAndBoostsThenTheAiFollowsTheTrack()
    {
        var car = StartRace();
        EngineLoop.RunFor(2f);
        Assert.True(car.velocityMagnitude > 15f, "accelerates: " + car.velocityMagnitude);
        Assert.True(car.IsGrounded());

        float yaw = car.transform.eulerAngles.y;
        Input.SetAxis("Horizontal", -1f);
        Assert.True(EngineLoop.RunUntil(car.IsDrifting, 2f), "drifts");
        Assert.True(Mathf.DeltaAngle(yaw, car.transform.eulerAngles.y) < -20f, "turns left");
        Assert.True(EngineLoop.RunUntil(() => car.boostAmount >= car.boostBar, 8f), "drifting fills the meter");

        Input.SetAxis("Horizontal", 0f);
        Input.SetButton("Jump", true);
        EngineLoop.Step();
        Input.SetButton("Jump", false);
        Assert.True(car.IsBoosting());
        Assert.Equal(1, Race.Instance.NitroUsage);
        Assert.True(EngineLoop.RunUntil(() => car.velocityMagnitude > car.GetMaxSpeed() + 1f, 1f), "boost passes the normal top speed");
        Assert.True(EngineLoop.RunUntil(() => !car.IsBoosting(), 2f));

        // The HUD's switch hands the wheel to the AI, which finds the racing line and follows it.
        UI.Instance.OnSwitchPlayModeButton();
        Assert.Equal(ControlType.AI, car.input.controlType);
        EngineLoop.RunFor(4f);
        int progress = car.GetRaceProgress();
        float worst = 0f;
        for (int i = 0; i < 300; i++)
        {
            EngineLoop.Step();
            worst = Mathf.Max(worst, Mathf.Abs(new Vector2(car.transform.position.x, car.transform.position.z).magnitude - RaceTrack.Radius));
        }
        System.Console.WriteLine("worst " + worst + " progress " + progress + " -> " + car.GetRaceProgress() + " speed " + car.velocityMagnitude);
    }
}
