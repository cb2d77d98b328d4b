using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// The Unity player's part for the first scene: what the "init" scene holds, built as Unity would load it.
/// </summary>
public static class InitScene
{
    /// <summary>
    /// The persistent objects that SingletonInstanceController spawns once per process, as prefabs.
    /// </summary>
    public static GameObject[] InitObjects()
    {
        GameObject singletons = EngineLoop.CreatePrefab("Singletons");
        singletons.AddComponent<Singleton>();
        singletons.AddComponent<AsyncSceneManager>();
        singletons.AddComponent<CommandLineHelper>().botClient = EngineLoop.CreatePrefab("MultiplayerTestClient").AddComponent<MultiplayerTestClient>();
        singletons.AddComponent<UnityThreadDispatcher>();
        // The item and resource tables, as their assets hold them (parsed from the JSON tables in Resources).
        LocalDataManager tables = singletons.AddComponent<LocalDataManager>();
        tables.itemDataList = ScriptableObject.CreateInstance<ItemDataList>();
        tables.itemDataList.ParseRawManual(Resources.Load<TextAsset>("ItemData").text);
        tables.resourceDataList = ScriptableObject.CreateInstance<ResourceDataList>();
        tables.resourceDataList.ParseRawManual(Resources.Load<TextAsset>("ResourceData").text);
        singletons.AddComponent<ExperienceManager>();
        // The leagues, with thresholds until the shared config's "leagueLimits" replace them.
        LeagueManager leagues = singletons.AddComponent<LeagueManager>();
        foreach (var (name, trophies) in new[] { ("BEGINNER", 0), ("BRONZE", 100), ("SILVER", 300), ("GOLD", 600), ("LEGEND", 1000) })
        {
            LeagueDef league = ScriptableObject.CreateInstance<LeagueDef>();
            league.leagueName = league.leagueID = name;
            league.requiredTrophies = trophies;
            leagues.leagues.Add(league);
        }
        singletons.AddComponent<DailyChallengeHelper>();
        LevelManager levels = singletons.AddComponent<LevelManager>();
        levels.levels = new List<Level>(Levels);
        levels.careerCup = CareerCup != null ? CareerCup : ScriptableObject.CreateInstance<CupDef>();
        singletons.AddComponent<PopupController>();
        singletons.AddComponent<CurrencyManager>();
        // Reads the project's layer numbers into LayerHelper's statics for the cars' ground and collision masks.
        singletons.AddComponent<LayerHelper>();
        singletons.AddComponent<LoginCheck>();
        singletons.AddComponent<NetHandlerDriver>();
        singletons.AddComponent<MultiplayerHelper>();
        singletons.AddComponent<MultiplayerTransport>();
        singletons.AddComponent<MatchmakingHelper>();
        singletons.AddComponent<VallaNex.ChatClient>();
        // The room chat's connection and the custom race's state, kept from the lobby into the race.
        singletons.AddComponent<ChatController>();
        singletons.AddComponent<CustomRaceHelper>();
        singletons.AddComponent<ProfanityFilter>().source.Add(Resources.Load<TextAsset>("profanity"));
        singletons.AddComponent<CheetahPerformance>();
        singletons.AddComponent<MyAdManager>();
        singletons.AddComponent<IronSourceHelper>();
        // Made at start, so it hears the start's login and loads the activities.
        singletons.AddComponent<ActivityManager>();

        // The analytics object stays inactive until InfocDisabler hears the shared cloud config.
        GameObject infoC = new GameObject("InfoC");
        infoC.transform.SetParent(singletons.transform, false);
        infoC.SetActive(false);
        infoC.AddComponent<InfocNativeUtil>();
        singletons.AddComponent<InfocDisabler>().InfoC = infoC;

        // The backend's inspector fields, then the account logic that logs in at start-up.
        GameObject backend = EngineLoop.CreatePrefab("Backend");
        Backend server = backend.AddComponent<Backend>();
        if (ServerUrl != null) server.ServerUrl = ServerUrl;
        backend.AddComponent<AccountHelper>();
        return new GameObject[] { singletons, backend };
    }

    /// <summary>The backend address the host sets on Backend (null keeps the inspector default).</summary>
    public static string ServerUrl;

    /// <summary>LevelManager's inspector data the host sets: the tracks and the career cup (none: an empty cup).</summary>
    public static List<Level> Levels = new List<Level>();
    public static CupDef CareerCup;

    /// <summary>The project's layers (its tag manager): the ones LayerHelper looks up.</summary>
    public static void NameLayers()
    {
        LayerMask.SetLayerName(8, "Players");
        LayerMask.SetLayerName(9, "Ghost");
        LayerMask.SetLayerName(10, "Ground");
        LayerMask.SetLayerName(11, "GroundMesh");
        LayerMask.SetLayerName(12, "DynamicObjects");
    }

    /// <summary>Names the project's layers, then registers "init" (the first scene) and "splash", the scene it hands over to.</summary>
    public static void Register()
    {
        NameLayers();
        EngineLoop.RegisterScene(Singleton.initScene, () =>
        {
            // Created first, so its Awake spawns the persistent objects before GameInitializer wakes.
            GameObject controller = new GameObject("SingletonInstanceController");
            controller.AddComponent<SingletonInstanceController>().InitObjects = InitObjects();

            GameObject canvas = new GameObject("Canvas");
            GameObject splash = new GameObject("Splash", typeof(Image));
            splash.transform.SetParent(canvas.transform, false);

            GameObject initializer = new GameObject("GameInitializer");
            initializer.AddComponent<GameInitializer>().splash = splash.GetComponent<Image>();
        });
        EngineLoop.RegisterScene(Singleton.splashScene, () =>
        {
            new GameObject("SplashMenu").AddComponent<SplashMenuController>();
        });
    }

    /// <summary>Loads the first scene, as the player does at start.</summary>
    public static void Load()
    {
        SceneManager.LoadScene(Singleton.initScene);
    }
}
