/*
 * Builds the objects a race needs without any asset. Build fills a persistent root with the car,
 * level, league, music and local-data managers, holding two cars and a one-track cup; it then
 * registers scene builders with EngineLoop and loads the main menu. The track scene is made only
 * when it loads, by BuildTrack, which places checkpoints, grid slots and the racing line on one
 * circle through At and Heading. CarPrefab and CupTrack stay in static fields so tests can reach
 * and change them, and each Build replaces both.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The host's part of a race: the persistent objects the race reads (music, levels, cars, leagues),
/// the car prefab, and a registered track scene: a round track of radius 40 (flat ground, four
/// (six) checkpoint triggers, a racing line and six grid slots just past the start line) with the
/// GameManager, Race, camera, HUD and skin atlas a race scene holds.
/// </summary>
public static class RaceScene
{
    /// <summary>
    /// Scene name of the only level, also used as the TrackDef name and as the score board name in
    /// tests.
    /// </summary>
    public const string Track = "track1";
    public const float Radius = 40f;
    /// <summary>
    /// Car names, used as prefabName and as the prefix of skin IDs such as "1.Mini_skin1".
    /// </summary>
    public const string Mini = "1.Mini";
    public const string Muscle = "2.Muscle";

    /// <summary>
    /// Both StoredCars share this prefab, so the two cars differ only in their maxValues.
    /// </summary>
    public static GameObject CarPrefab;
    /// <summary>
    /// Tests add crown ghosts to this; the next Build makes a fresh one.
    /// </summary>
    public static TrackDef CupTrack;

    /// <summary>A point of the track at angle theta (radians, counterclockwise seen from above) and its driving direction.</summary>
    public static Vector3 At(float theta, float lateral = 0f)
    {
        // For theta 0 this gives (40, 0, 0); a lateral of -3 gives a point 37 from the centre,
        // inside the circle, and +3 a point outside it.
        return new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta)) * (Radius + lateral);
    }

    public static Quaternion Heading(float theta)
    {
        // The tangent (-sin, 0, cos): at theta 0 the car faces +z, the direction in which theta
        // grows.
        return Quaternion.LookRotation(new Vector3(-Mathf.Sin(theta), 0f, Mathf.Cos(theta)));
    }

    /// <summary>
    /// Creates the persistent objects and opens the main menu (its MenuStateController); with
    /// track, registers the track scene's objects too (otherwise the track loads empty).
    /// </summary>
    public static void Build(bool track, int laps = 2)
    {
        InitScene.NameLayers();
        // The root stays inactive while components and fields are set and is activated at the end;
        // Unity defers Awake for components added to an inactive object, so the managers wake only
        // once cars, levels and the cup are in place.
        GameObject root = new GameObject("Persistent");
        UnityEngine.Object.DontDestroyOnLoad(root);
        root.AddComponent<LayerHelper>();
        root.SetActive(false);
        CarPrefab = MakeCarPrefab();
        GameObject skin = EngineLoop.CreatePrefab("MiniSkin");
        skin.AddComponent<CarBaseSkin>().patternRoot = Child(skin, "Patterns", Vector3.zero).transform;
        var cars = new List<StoredCar>();
        // Every maxValues field of a car equals its strength, 0.6 for Mini and 0.8 for Muscle.
        foreach (var (name, strength) in new[] { (Mini, 0.6f), (Muscle, 0.8f) })
        {
            StoredCar car = ScriptableObject.CreateInstance<StoredCar>();
            car.prefabName = name;
            car.prefab = CarPrefab;
            car.carSkin = skin;
            car.CarMesh = CarPrefab.transform.Find("Model").GetComponent<MeshRenderer>();
            car.TotalUpgradeCount = 25;
            car.maxValues = new CarProperties.Values { normalMaxSpeed = strength, acceleration = strength, turnSpeed = strength, boostMaxSpeed = strength, boostPerSecond = strength, normalfriction = strength, driftFriction = strength, offroad = strength };
            // Four skins per car, named from name_skin0 to name_skin3.
            for (int i = 0; i < 4; i++)
            {
                CarSkinDef def = ScriptableObject.CreateInstance<CarSkinDef>();
                def.uniqueID = name + "_skin" + i;
                car.Skins.Add(def);
            }
            cars.Add(car);
        }

        CupTrack = ScriptableObject.CreateInstance<TrackDef>();
        CupTrack.trackName = Track;
        CupTrack.lapCount = laps;
        // GrandPrix races against these two, one on each car.
        CupTrack.opponents = new List<AIDef>
        {
            new AIDef { car = Mini, skin = Mini + "_skin1", difficulty = 0.5f },
            new AIDef { car = Muscle, skin = Muscle + "_skin2", difficulty = 0.7f }
        };
        CupDef cup = ScriptableObject.CreateInstance<CupDef>();
        cup.tracks.Add(CupTrack);
        cup.showPosition.Add(0);

        root.AddComponent<LocalDataManager>();
        MusicManager music = root.AddComponent<MusicManager>();
        music.musicSource = root.AddComponent<AudioSource>();
        LeagueManager leagues = root.AddComponent<LeagueManager>();
        leagues.leagues.Add(ScriptableObject.CreateInstance<LeagueDef>());
        CarManager carManager = root.AddComponent<CarManager>();
        carManager.Cars = cars;
        LevelManager levels = root.AddComponent<LevelManager>();
        levels.levels = new List<Level> { new Level { SceneName = Track, FriendlyName = "Track" } };
        levels.careerCup = cup;
        root.SetActive(true);

        // Without track, no builder is registered for the track scene, and it loads empty.
        if (track) EngineLoop.RegisterScene(Track, BuildTrack);
        EngineLoop.RegisterScene(Singleton.mainmenuScene, () => new GameObject("Menus").AddComponent<MenuStateController>());
        // The load takes effect on the Step that follows.
        SceneManager.LoadScene(Singleton.mainmenuScene);
        EngineLoop.Step();
    }

    static void BuildTrack()
    {
        // A 400 by 400 box whose top face lies at y 0, far wider than the circle of radius 40.
        GameObject ground = new GameObject("Ground");
        ground.layer = LayerHelper.groundLayer;
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);

        SceneReferences refs = new GameObject("SceneReferences").AddComponent<SceneReferences>();
        // Checkpoint i sits at i times 60 degrees, so checkpoint 0 at theta 0 marks the start
        // line; each trigger is 20 wide across the road, 6 high and 2 deep along the driving
        // direction, and list order is track order.
        for (int i = 0; i < 6; i++)
        {
            float theta = i * Mathf.PI / 3f;
            GameObject cp = new GameObject("Checkpoint" + i);
            cp.transform.position = At(theta);
            cp.transform.rotation = Heading(theta);
            BoxCollider trigger = cp.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(20f, 6f, 2f);
            refs.Checkpoints.Add(cp.AddComponent<Checkpoint>());
        }
        for (int i = 0; i < 6; i++)
        {
            // Slots run from theta 0.3 down to 0.125 (0.3 - 0.035 x 5), between checkpoint 0 and
            // checkpoint 1 at about 1.05, alternating inside (-3) and outside (+3) the line.
            float theta = 0.3f - 0.035f * i;
            Transform slot = new GameObject("Spawn" + i).transform;
            slot.position = At(theta, i % 2 == 0 ? -3f : 3f);
            slot.rotation = Heading(theta);
            refs.spawnPoints.Add(slot);
        }
        refs.DefaultSpline = refs.gameObject.AddComponent<TrackSpline>();
        // Enough points to go round once at PointInterval spacing: the circumference is about
        // 251.3, so an interval of 2 would give ceil(125.7) = 126 points.
        int points = Mathf.CeilToInt(2f * Mathf.PI * Radius / refs.DefaultSpline.PointInterval);
        for (int k = 0; k < points; k++)
        {
            refs.DefaultSpline.RealPoints.Add(new TrackSpline.SplinePoint { pos = At(k * 2f * Mathf.PI / points) });
        }

        GameObject cam = new GameObject("Camera", typeof(Camera));
        cam.AddComponent<CameraController>();
        new GameObject("Interpolate").AddComponent<InterpolateController>().transform.SetParent(cam.transform);
        SkinAtlasRenderer atlas = new GameObject("Atlas", typeof(Camera)).AddComponent<SkinAtlasRenderer>();
        // Materials with a null shader, only so the atlas fields are set.
        atlas.combinedMaterial = new Material((Shader)null);
        atlas.combinedMaterialInGame = new Material((Shader)null);
        atlas.ghostMaterial = new Material((Shader)null);
        new GameObject("UI").AddComponent<UI>();
        new GameObject("PauseMenu").AddComponent<PauseMenu>();
        new GameObject("Race").AddComponent<Race>();
        new GameObject("GameManager").AddComponent<GameManager>();
    }

    static GameObject MakeCarPrefab()
    {
        GameObject car = EngineLoop.CreatePrefab("Car");
        car.layer = LayerHelper.playerLayer;
        Rigidbody body = car.AddComponent<Rigidbody>();
        body.mass = 1000f;
        // A 1000 kg car with a 2 x 1 x 4 box collider, 4 long along z.
        car.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 4f);
        car.AddComponent<CarProperties>();
        car.AddComponent<CarInputController>();
        car.AddComponent<CarAIController>();
        car.AddComponent<LapCheck>();
        car.AddComponent<GhostRecorder>();
        car.AddComponent<MultiplayerCar>();
        car.AddComponent<CarEffectsController>();
        ArcadeCarController acc = car.AddComponent<ArcadeCarController>();
        // A linear curve from (0, 0) to (1, 1).
        acc.rubberbandCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));

        acc.model = Child(car, "Model", Vector3.zero).transform;
        acc.model.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        acc.model.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
        acc.interpolateRoot = Child(car, "Interpolate", Vector3.zero).transform;
        acc.interpolateRoot.gameObject.AddComponent<InterpolateController>();
        // Tires sit at x -0.9 for even indices and +0.9 for odd, at z -1.4 for the first two and
        // +1.4 for the last two.
        for (int i = 0; i < 4; i++)
        {
            GameObject tire = Child(car, "Tire" + i, new Vector3(i % 2 == 0 ? -0.9f : 0.9f, -0.3f, i < 2 ? -1.4f : 1.4f));
            tire.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
            acc.tires.Add(tire.AddComponent<TireController>());
        }
        // A name label 2 above the car; its TextMesh is what tests read as
        // multiplayerCar.playerName.playerName.text.
        GameObject label = Child(car, "Name", Vector3.up * 2f);
        PlayerNameController name = label.AddComponent<PlayerNameController>();
        name.root = label.transform;
        name.playerName = Child(label, "Text", Vector3.zero).AddComponent<TextMesh>();
        car.GetComponent<MultiplayerCar>().playerName = name;
        return car;
    }

    /// <summary>
    /// Parents without keeping the world position, so the local position ends up equal to the given
    /// offset.
    /// </summary>
    static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }
}
