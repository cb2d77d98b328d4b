/*
 * Launches races and runs them. Static launchers fill the shared GlobalSettings, record sceneName
 * and load the track scene. In that scene the GameManager's Awake adopts those settings and
 * subscribes to race events, and Start spawns ghosts, builds the player/bot roster in
 * GameRoom.CurrentRoom and spawns a car for each entry. While the race runs, FixedUpdate re-sorts
 * Cars so GetPosition gives standings, and Update keeps the skin atlas in step with the spawned
 * cars. OnResetGame returns cars to the grid, FinishBots fills in bot results, and OnDestroy
 * unsubscribes and clears the per-race static state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using UnityEngine;
using UnityEngine.SceneManagement;
using GameEventSystem;
using TorvaVex.TitleDisplay;
using U2Social;
using U2Stat;

/// <summary>
/// The GameManager spawns all the cars and manages the race: Start, End, Reset.
/// All player/car data is inside GameRoom.CurrentRoom
/// </summary>
public class GameManager : MonoBehaviour
{
    /// <summary>
    /// Set only by GrandPrix and cleared in OnDestroy; FinishBots treats a non-null value as a cup
    /// race.
    /// </summary>
    public static TrackDef currentCupTrack { get; private set; }

    #region car spawning static calls
    /// <summary>
    /// Each launcher overwrites every shared setting it uses before loading, so nothing carries
    /// over from the last race; sceneName is recorded after LoadScene is requested. Viewing a ghost
    /// and racing against one share this path, and viewMode picks the race type.
    /// </summary>
    public static void Ghost(Highscore ghost, bool viewMode = true)
    {
        GlobalSettings.LapCount = 3;
        GlobalSettings.raceType = viewMode ? RaceType.VIEW_GHOST : RaceType.TIMETRIAL;
        GlobalSettings.CarName = CarManager.Instance.GetSelectedCar().prefabName;
        GlobalSettings.Ghost = ghost;
        GlobalSettings.GhostViewMode = viewMode;
        GlobalSettings.ShowGhost = true;
        GlobalSettings.CarUpgrades = null;
        GlobalSettings.BotCars = null;
        SceneManager.LoadScene(LevelManager.Instance.GetSelectedLevel().SceneName);
        sceneName = LevelManager.Instance.GetSelectedLevel().SceneName;
    }

    /// <summary>
    /// Requires a non-empty array; the first ghost becomes the primary Ghost, and Start spawns the
    /// rest alongside it.
    /// </summary>
    public static void TestGhosts(Highscore[] ghosts, string trackName)
    {
        GlobalSettings.LapCount = 3;
        GlobalSettings.raceType = RaceType.TESTING;
        GlobalSettings.CarName = CarManager.Instance.GetSelectedCar().prefabName;
        GlobalSettings.Ghost = ghosts[0];
        GlobalSettings.Ghosts = ghosts;
        GlobalSettings.GhostViewMode = true;
        GlobalSettings.ShowGhost = true;
        GlobalSettings.CarUpgrades = null;
        GlobalSettings.BotCars = null;
        SceneManager.LoadScene(trackName);
        sceneName = trackName;
    }

    /// <summary>
    /// Ghost stays null while ShowGhost is true, so Start falls through to GetNewGhost and fetches
    /// a ghost from the backend.
    /// </summary>
    public static void TimeTrial()
    {
        GlobalSettings.LapCount = 3;
        GlobalSettings.raceType = RaceType.TIMETRIAL;
        GlobalSettings.CarName = CarManager.Instance.GetSelectedCar().prefabName;
        GlobalSettings.Ghost = null; //stored as ghost highscore
        GlobalSettings.GhostViewMode = false;
        GlobalSettings.ShowGhost = true;
        GlobalSettings.CarUpgrades = null;
        GlobalSettings.BotCars = null;
        SceneManager.LoadScene((LevelManager.Instance.GetSelectedLevel().SceneName));
        sceneName = LevelManager.Instance.GetSelectedLevel().SceneName;
    }

    /// <summary>
    /// Same as TimeTrial but with two laps instead of three.
    /// </summary>
    public static void FakeTimeTrial()
    {
        GlobalSettings.LapCount = 2;
        GlobalSettings.raceType = RaceType.TIMETRIAL;
        GlobalSettings.CarName = CarManager.Instance.GetSelectedCar().prefabName;
        GlobalSettings.Ghost = null; //stored as ghost highscore
        GlobalSettings.GhostViewMode = false;
        GlobalSettings.ShowGhost = true;
        GlobalSettings.CarUpgrades = null;
        GlobalSettings.BotCars = null;
        SceneManager.LoadScene((LevelManager.Instance.GetSelectedLevel().SceneName));
        sceneName = LevelManager.Instance.GetSelectedLevel().SceneName;
    }
    

    public static void SingleRace()
    {
        GlobalSettings.LapCount = SettingsManager.GetInt("singleRaceLapCount");
        GlobalSettings.raceType = RaceType.SINGLERACE;
        GlobalSettings.CarName = CarManager.Instance.GetSelectedCar().prefabName;
        GlobalSettings.Ghost = null;
        GlobalSettings.GhostViewMode = false;
        GlobalSettings.ShowGhost = false;
        GlobalSettings.CarUpgrades = null;
        // Bot count, lap count and difficulty come from stored settings; CreateBots picks similar
        // cars and skins for the bots.
        GlobalSettings.CreateBots(SettingsManager.GetInt("singleRaceBotCount"), GlobalSettings.CarName, SettingsManager.GetFloat("singleRaceDifficulty"));
        SceneManager.LoadScene(LevelManager.Instance.GetSelectedLevel().SceneName);
        sceneName = LevelManager.Instance.GetSelectedLevel().SceneName;
    }

    /// <summary>
    /// A null track logs an error and returns before any setting changes or any scene loads.
    /// </summary>
    public static void GrandPrix(TrackDef track)
    {
        if (track == null)
        {
            Debug.LogError("try to start career track, track null!");
            return;
        }
        currentCupTrack = track;
        GlobalSettings.LapCount = track.lapCount;
        GlobalSettings.raceType = RaceType.CUP_TRACK;
        GlobalSettings.CarName = CarManager.Instance.GetSelectedCar().prefabName;
        GlobalSettings.Ghost = null;
        GlobalSettings.GhostViewMode = false;
        GlobalSettings.ShowGhost = false;
        GlobalSettings.CarUpgrades = null;
        // Cup tracks use their predefined opponents instead of generated bots.
        GlobalSettings.BotCars = track.opponents;
        // Crown ghosts are stored as text and decoded into Highscore objects before sorting.
        if (currentCupTrack.crownGhosts.Count > 0)
        {
            List<Highscore> highscore = new List<Highscore>();
            for (int i = 0; i < currentCupTrack.crownGhosts.Count; i++)
            {
                highscore.Add(GhostViewer.GetGhostFromText(currentCupTrack.crownGhosts[i]));
            }
            // The comparer returns 1 when a is faster, so the list is ordered by descending time,
            // largest first; index 0 of that order becomes the primary Ghost.
            highscore.Sort(new FuncComparer<Highscore>((a, b) => { if (a.time < b.time) { return 1; } else if (a.time > b.time) { return -1; } return 0;}));
            Highscore[] highscores = highscore.ToArray();

            GlobalSettings.Ghost = highscores[0];
            GlobalSettings.Ghosts = highscores;
            GlobalSettings.ShowGhost = true;
        }

        SceneManager.LoadScene(track.trackName); 
        sceneName = track.trackName; 
    }

    public static void Tutorial(string sceneName)
    {
        GlobalSettings.LapCount = 1;
        GlobalSettings.raceType = RaceType.TUTORIAL;
        // Always uses the starting car, whatever car the player has selected.
        GlobalSettings.CarName = CarManager.startingCar;
        GlobalSettings.Ghost = null;
        GlobalSettings.GhostViewMode = false;
        GlobalSettings.ShowGhost = false;
        GlobalSettings.CarUpgrades = null;
        GlobalSettings.BotCars = null;
        SceneManager.LoadScene(sceneName);
        GameManager.sceneName = sceneName; 
    }

    /// <summary>
    /// Laps, car, upgrades and scene all come from the daily challenge helper; its CarUpgrades
    /// replace the player's own upgrades in InitCars.
    /// </summary>
    public static void DailyChallenge()
    {
        GlobalSettings.LapCount = DailyChallengeHelper.Instance.Laps;
        GlobalSettings.raceType = RaceType.DAILYCHALLENGE;
        GlobalSettings.CarName = DailyChallengeHelper.Instance.CarName;
        GlobalSettings.Ghost = null;
        GlobalSettings.GhostViewMode = false;
        GlobalSettings.ShowGhost = false;
        GlobalSettings.CarUpgrades = DailyChallengeHelper.Instance.CarUpgrades;
        GlobalSettings.BotCars = null;
        SceneManager.LoadScene(DailyChallengeHelper.Instance.LevelName);
        sceneName = DailyChallengeHelper.Instance.LevelName;
    }

    public static void Multiplayer(RaceType raceType, string track)
    {
        // Racing league races always run three laps; other multiplayer races read the lap count
        // from the room metadata.
        GlobalSettings.LapCount = (raceType == RaceType.RACINGLEAGUE) ? 3 : GameRoom.CurrentRoom.Metadata.GetInt("laps");
        GlobalSettings.raceType = raceType;
        GlobalSettings.Ghost = null;
        GlobalSettings.GhostViewMode = false;
        GlobalSettings.ShowGhost = false;
        GlobalSettings.BotCars = null;
        GlobalSettings.CarName = CarManager.Instance.GetSelectedCar().prefabName;
        GlobalSettings.CarUpgrades = null;

        // Only the master client closes the room.
        if (MyPlayer.Me.IsMaster)
        {
            GameRoom.CurrentRoom.IsOpen = false; //lock the room from more players as the race state is beginning
        }
        SceneManager.LoadScene(track);
        sceneName = track;
    }
    #endregion

    /// <summary>
    /// Race setup shared between the launchers and the scene. NonSerialized fields are runtime-only
    /// and never come from the inspector.
    /// </summary>
    [Serializable]
    public class GameManagerSettings
    {
        [NonSerialized]
        public RaceType raceType;

        [Range(1, 99)]
        public int LapCount = 3;

        //car info
        [HideInInspector]
        public string CarName;
        [HideInInspector]
        public List<AIDef> BotCars;
        [NonSerialized]
        public CarProperties.Values CarUpgrades;

        //race logic
        [NonSerialized]
        public Highscore Ghost;
        [NonSerialized]
        public Highscore[] Ghosts;


        #region Extension properties
        /// <summary>
        /// Only the two online race types count as multiplayer; that choice decides how InitCars
        /// builds the roster and places cars on the grid.
        /// </summary>
        public bool IsMultiplayer
        {
            get { return (raceType == RaceType.RACINGLEAGUE || raceType == RaceType.CUSTOMRACE); }
        }

        public bool GhostViewMode;
        public bool ShowGhost;
        #endregion

        #region Methods
        /// <summary>
        /// Treats a null bot list as zero bots, so offline races without bots need no list.
        /// </summary>
        public int GetBotCount()
        {
            return (BotCars != null) ? BotCars.Count : 0;
        }

        /// <summary>
        /// For every car returned by SimilarCars, picks a skin not yet handed out from that car's
        /// pool and records car, skin and difficulty. Example: a car with skins 0–2 whose skin 1
        /// the player is using has the pool [0,2]; two bots of that car get 0 and 2 in random
        /// order, and a third falls back to any of 0–2.
        /// </summary>
        public void CreateBots(int count, string car, float difficulty)
        {
            var cars = CarManager.Instance.SimilarCars(car,count,difficulty);
            var dictionary = GetSkinDictionary(cars);
            BotCars = new List<AIDef>();
            for (int i = 0; i < cars.Count; i++)
            {
                int skinId = 0;

                // Repeated cars share one pool in the dictionary, so removing the chosen index
                // keeps skins distinct until that pool runs out.
                if (dictionary[cars[i]].Count > 0)
                {
                    //try to assign a the skin of the bot car which has not been used
                    int randIndex = UnityEngine.Random.Range(0, dictionary[cars[i]].Count);
                    skinId = dictionary[cars[i]][randIndex];
                    dictionary[cars[i]].RemoveAt(randIndex);
                }
                else
                {   //assign a random skin
                    // Unity's integer Random.Range excludes the upper bound, so this yields a
                    // valid skin index. It can repeat a skin already used or the player's.
                    skinId = UnityEngine.Random.Range(0, cars[i].Skins.Count);
                }

                var botDef = new AIDef();
                botDef.car = cars[i].prefabName;
                botDef.skin = cars[i].Skins[skinId].uniqueID;
                botDef.difficulty = difficulty;
                BotCars.Add(botDef);
            }
        }

        /// <summary>
        /// Maps each car to the list of its skin indices, leaving out the player's currently
        /// selected skin on the player's selected car.
        /// </summary>
        Dictionary<StoredCar, List<int>> GetSkinDictionary(List<StoredCar> cars)
        {
            var dictionary = new Dictionary<StoredCar, List<int>>();
            var selectedCar = CarManager.Instance.GetSelectedCar();
            foreach (StoredCar car in cars)
            {
                dictionary[car] = new List<int>();
                for (int i = 0; i < car.Skins.Count; i++)
                {
                    if (selectedCar == car && selectedCar.GetSelectedSkinIndex() == i) continue;

                    dictionary[car].Add(i);
                }
            }
            return dictionary;
        }
        #endregion
    }

    /// <summary>
    /// Chosen by the launchers; the race type decides laps, ghosts, bots and online handling.
    /// </summary>
    public enum RaceType
    {
        TESTING,
        SINGLERACE,
        TIMETRIAL,
        DAILYCHALLENGE,
        CUSTOMRACE,
        RACINGLEAGUE,
        CUP_TRACK,
        TUTORIAL,
        VIEW_GHOST
    }

    /// <summary>
    /// Scene name recorded by the most recent launcher.
    /// </summary>
    public static string sceneName = string.Empty;


    #region Properties
    public static GameManager Instance { get; private set; }
    /// <summary>
    /// Created lazily, so launchers can write settings before any GameManager exists; Awake then
    /// links it with the scene's instance settings.
    /// </summary>
    public static GameManagerSettings GlobalSettings
    {
        get {
            if (_GlobalSettings == null)
            {
                _GlobalSettings = new GameManagerSettings();
            }

            return _GlobalSettings;
        }
        private set { GameManager._GlobalSettings = value; }
    }
    static GameManagerSettings _GlobalSettings;
    /// <summary>
    /// Inspector-editable settings; Awake replaces them with the global settings when those already
    /// exist.
    /// </summary>
    public GameManagerSettings Settings = new GameManagerSettings();
    public bool _bIsFirstPassCareer = false;
    public int _nPassCareerStar = 1;
    public TrackType OffroadTrackType = TrackType.GRAVEL;

    //Race variables
    public ArcadeCarController PlayerCar { get; private set; }
    /// <summary>
    /// Ghost cars kept outside Cars, so they are never sorted, started, stopped or reset with the
    /// racers; index 0 is the primary ghost.
    /// </summary>
    public List<ArcadeCarController> ghostCars = new List<ArcadeCarController>();
    public List<ArcadeCarController> Cars { get; private set; }
    public Highscore ghostData { get; private set; }
    /// <summary>
    /// Raised for every car spawned through SpawnCar, including repeat spawns of a car already in
    /// Cars.
    /// </summary>
    public static event System.Action<ArcadeCarController> OnCarInstantiated;

    #endregion
    /// <summary>
    /// Returns the primary ghost, or null when none has been spawned.
    /// </summary>
    public ArcadeCarController GetGhost()
    {
        if (ghostCars.Count > 0)
        {
            return ghostCars[0];
        }
        return null;
    }
    #region Callbacks

    private void OnPostScore(HighscoreHelper.PostScoreCacheItem postedScore)
    {
    }
    #endregion

    #region Init

    /// <summary>
    /// Makes GenerateCarTextureAtlas clear the atlas only on its first rebuild.
    /// </summary>
    bool firstRender = true;


    /// <summary>
    /// Only the first instance adopts settings, subscribes to race events and starts music and the
    /// scene transition. If launchers already set GlobalSettings, this scene uses them; if not, the
    /// inspector Settings become global, so a track scene opened directly still has a
    /// configuration.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
        {
            if (_GlobalSettings != null)
            {
                Settings = _GlobalSettings;
            }
            else
            {
                _GlobalSettings = Settings;
            }


            Instance = this;
            Cars = new List<ArcadeCarController>();
            Race.OnResetGame += OnResetGame;
            Race.OnRaceStart += OnRaceStart;
            Race.OnRaceEnd += OnRaceEnd;
            Race.OnPlayerFinished += OnPlayerFinished;
            HighscoreHelper.OnPostScoreSuccess += OnPostScore;
            PauseMenu.OnExit += OnExit;
            MusicManager.Instance.PlayRandomRaceMusic();
            SceneTransitionController.Instance.SceneTransitionOut();
            InitBotNames();
        }

        // These two level flags are cleared on every Awake, including when an instance already
        // exists.
        LevelManager.Instance.bIsFirstPassEarlyCareer = false;
        LevelManager.Instance.bIsFirstPassEarlyBouns = false;
    }

    /// <summary>
    /// Enabled and disabled states write different activity values; OnDestroy writes the disabled
    /// value again.
    /// </summary>
    void OnEnable()
    {
        SocialPlayer.Instance.ActState = 2000;
    }

    void OnDisable()
    {
        SocialPlayer.Instance.ActState = 1001;
    }

    /// <summary>
    /// Static cache filled from local text once and reused by later races.
    /// </summary>
    static List<string> botNames;
    /// <summary>
    /// Newlines are stripped from each name; a missing text leaves the cache empty, and
    /// GetRandomBotNames then falls back to numbered names.
    /// </summary>
    private void InitBotNames()
    {
        if (botNames == null)
        {
            botNames = new List<string>();
            string tag = "botNames";
            string[] names = LocalDataManager.Instance.GetLocalTxt(tag);
            if (names != null)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    botNames.Add(names[i].Replace("\n", string.Empty));
                }
            }
        }
    }
    /// <summary>
    /// Always returns exactly count names: unique random picks from the cache first, then localized
    /// numbered names for the rest. Example: four names asked and two cached gives two random
    /// cached names, then BOT #1 and BOT #2. Depends on InitBotNames having run.
    /// </summary>
    private List<string> GetRandomBotNames(int count)
    {
        List<string> randomBotNames = new List<string>();

        if (botNames.Count > 0)
        {
            List<string> usableNames = new List<string>(botNames);

            // count is decremented here, so after the loop it holds how many names are still
            // missing.
            for (; count > 0; count--)
            {
                if (usableNames.Count == 0)
                {
                    break;
                }
                int id = UnityEngine.Random.Range(0, usableNames.Count);
                randomBotNames.Add(usableNames[id]);
                usableNames.RemoveAt(id);
            }
        }

        // Numbering starts at 1 for the fallback names only.
        for (int i = 0; i < count; i++)
        {
            randomBotNames.Add(ScriptLocalization.Get("BOT") + " #" + (i + 1));
        }

        return randomBotNames;
    }

    #endregion

    void OnPlayerFinished(ArcadeCarController car, float time)
    {
    }

    /// <summary>
    /// gameTimer restarts at zero when the race starts and then advances in FixedUpdate.
    /// </summary>
    void OnRaceStart()
    {
        StartCars();
        gameTimer = 0;
    }

    void OnRaceEnd()
    {
       
    }

    /// <summary>The pause menu's Exit leaves the race for the main menu.</summary>
    void OnExit()
    {
        SceneManager.LoadScene(Singleton.mainmenuScene);
    }

    /// <summary>
    /// Cars are re-activated and stopped instantly first. Online, only the local car moves back to
    /// its assigned grid slot, keeping the slots agreed across clients. Offline, ResetCars shuffles
    /// and re-places every car.
    /// </summary>
    void OnResetGame()
    {
        ActivateCars(true);
        StopCars(true);
        if (Settings.IsMultiplayer)
        {
            int position = GetMultiplayerStartPosition(MyPlayer.Me);
            Vector3 pos = SceneReferences.Instance.GetSpawnPosition(position);
            Quaternion rot = SceneReferences.Instance.GetSpawnOrientation(position);
            PlayerCar.Reset();
            // Teleport player
            PlayerCar.transform.position = pos;
            PlayerCar.transform.rotation = rot;
            PlayerCar.SetCarPositionRaycast(pos);
            PlayerCar.carRigidBody.velocity = Vector3.zero;
        }
        else
        {
            ResetCars();
        }
    }

    /// <summary>
    /// Unsubscribes every handler added in Awake, so a later race scene gets no callbacks into this
    /// destroyed object. It also clears the extra ghosts and the cup track so the next race does
    /// not inherit them.
    /// </summary>
    void OnDestroy()
    {
        Race.OnResetGame -= OnResetGame;
        Race.OnRaceStart -= OnRaceStart;
        Race.OnRaceEnd -= OnRaceEnd;
        Race.OnPlayerFinished -= OnPlayerFinished;
        HighscoreHelper.OnPostScoreSuccess -= OnPostScore;
        PauseMenu.OnExit -= OnExit;

        GlobalSettings.Ghosts = null;
        currentCupTrack = null; 
        SocialPlayer.Instance.ActState = 1001;
    }

    #region Car Management
    /// <summary>
    /// Every racer should be spawned through here: it adds the car to Cars once, which is what
    /// start, stop, reset, sorting and the atlas work on, and then notifies listeners.
    /// </summary>
    public ArcadeCarController SpawnCar(string carName, int skin, Vector3 pos, Quaternion rot, ArcadeCarController.CarType carType)
    {
        ArcadeCarController spawnedCar = CarManager.Instance.SpawnCar(carName, skin, pos, rot, carType);

        if (!Cars.Contains(spawnedCar))
        {
            Cars.Add(spawnedCar);
        }

        // Fire off the event
        if (OnCarInstantiated != null)
        {
            OnCarInstantiated(spawnedCar);
        }

        return spawnedCar;
    }

    /// <summary>
    /// Null entries are skipped, so destroyed cars left in Cars do not stop the loop.
    /// </summary>
    public void StartCars()
    {
        for (int i = 0; i < Cars.Count; i++)
        {
            if (Cars[i] == null) continue;
            Cars[i].StartCar();
        }
    }

    /// <summary>
    /// instant is passed through to each car; OnResetGame and ResetCars use the instant form.
    /// </summary>
    public void StopCars(bool instant = false)
    {
        for (int i = 0; i < Cars.Count; i++)
        {
            if (Cars[i] == null) continue;

            Cars[i].StopCar(instant);
        }
    }

    /// <summary>
    /// Requests a ghost for the active scene and the selected car. The callback runs later; on
    /// success it stores the result as the global Ghost and spawns it in place of any current
    /// primary ghost. A failed request does nothing.
    /// </summary>
    public void GetNewGhost()
    {
        Debug.Log("get new ghost");
       
        Backend.Instance.GetGhostScore(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name, CarManager.Instance.GetSelectedCar().prefabName,
            (json)=>{
                if (json.success)
                {

                Highscore highscore = new Highscore((SimpleJson.JsonObject)json.json["score"], 1);
                GameManager.GlobalSettings.Ghost = highscore;
                // The time field is filled from score so code reading time sees the fetched value.
                highscore.time = highscore.score;
                SpawnGhost(highscore);
            }
        }
             );
    }

    #endregion
	/// <summary>
	/// Ghosts are spawned before the racers. With a preset Ghost, the extra ghosts from index 1 are
	/// added without replacing it, since index 0 is that same Ghost. Otherwise a non-multiplayer
	/// race that shows ghosts fetches one.
	/// </summary>
	void Start()
    {
        if (GlobalSettings.Ghost != null)
        {
            SpawnGhost(GlobalSettings.Ghost);
            if (GlobalSettings.Ghosts != null)
            {
                for (int i = 1; i < GlobalSettings.Ghosts.Length; i++)
                {
                    SpawnGhost(GlobalSettings.Ghosts[i], false);
                }
            }
        }
        else if (!Settings.IsMultiplayer && Settings.ShowGhost)
        {

            GetNewGhost();
        }

        InitCars();
        // Reports the match stage to the backend only for rooms joined this way.
        if (MultiplayerHelper.JoinRoomType == 1)
            Backend.Instance.reportMatchCurrentStage(MatchmakingHelper.Instance.GameId, 1);

        Crasheye.AddExtraData("loadGame", "ok");
        HandleBonusChest();
    }

    /// <summary>
    /// Clamps the remotely supplied index into the career track range: a negative value becomes 2
    /// and a value past the end becomes the last index. Example: with 5 tracks, -1 gives 2 and 7
    /// gives 4. A random bonus chest is rolled only once that track has at least one star.
    /// </summary>
    public void HandleBonusChest()
    {
        var tracks = LevelManager.Instance.careerCup.tracks;
        int indexBonus = PriviFenSDKUtils.Instance.getShowBonusInCareerIndex();
        Debug.Log("haoran : 云端下发 新手限制礼盒关卡index = " + indexBonus);

        indexBonus = indexBonus < 0 ? 2 : (indexBonus >= tracks.Count ? tracks.Count - 1 : indexBonus);
        int index = 0;
        // Reads showPosition for every track index, so it must be at least as long as tracks; the
        // last matching track wins, and with no match track 0 is used.
        for(int i=0;i< LevelManager.Instance.careerCup.tracks.Count;i++)
        {
            if(LevelManager.Instance.careerCup.showPosition[i] == indexBonus)
            {
                index = i;
            }
        }

        bool isShow = LevelManager.Instance.GetTrackStars(tracks[index].GetTrackID()) <= 0;
        if (!isShow) ChestHelper.RandomBonusChest();
        
    }

    /// <summary>
    /// Called every frame. The racer atlas is rebuilt only when the number of cars changes, and
    /// ghosts are added once, the first time any exist.
    /// </summary>
    public void GenerateCarTextureAtlas()
    {
        if (Cars.Count != carCount)
        {
            carCount = Cars.Count;
            if (firstRender)
            {
                firstRender = false;
                SkinAtlasRenderer.Instance.Clear();
            }
            for (int i = 0; i < Cars.Count; i++)
            {
                var skinDef = Cars[i].storedCar.GetSkin(Cars[i].textureName);
                var skinID = skinDef.uniqueID;
                SkinAtlasRenderer.Instance.AddSkin(Cars[i].storedCar.carSkin, skinDef);
                // The key adds the object's instance ID to the skin ID, so the same car model with
                // different skins gets separate entries.
                SkinAtlasRenderer.Instance.AddCar(Cars[i].gameObject.GetInstanceID() + skinID, skinID, Cars[i].storedCar.CarMesh.gameObject, false);
            }
            SkinAtlasRenderer.Instance.Pack();
        }

        // Ghosts pass the opposite of GhostViewMode where racers pass false.
        if (!ghostInit && ghostCars.Count > 0)
        {
            for (int i = 0; i < ghostCars.Count; i++)
            {
                 var skinDef = ghostCars[i].storedCar.GetSkin(ghostCars[i].textureName);
                var skinID = skinDef.uniqueID;
                SkinAtlasRenderer.Instance.AddSkin(ghostCars[i].storedCar.carSkin, skinDef);
                SkinAtlasRenderer.Instance.AddCar(ghostCars[i].gameObject.GetInstanceID() + skinID, skinID, ghostCars[i].storedCar.CarMesh.gameObject, !Settings.GhostViewMode);
            }
            ghostInit = true;
            SkinAtlasRenderer.Instance.Pack();
        }
    }

    /// <summary>
    /// Set once ghosts are in the atlas; ghosts spawned later are not added.
    /// </summary>
    bool ghostInit = false;

    /// <summary>
    /// Last car count packed, compared each frame to detect new spawns.
    /// </summary>
    int carCount = 0;
    void Update()
    {
        GenerateCarTextureAtlas();
    }

    /// <summary>
    /// Spawns a ghost car from a highscore's recorded metadata at grid slot 0. With removeOld it
    /// replaces the primary ghost and becomes ghostData; without it, it is added as an extra ghost.
    /// </summary>
    void SpawnGhost(Highscore h, bool removeOld = true)
    {
        if (h.metadata == null)
        {
            Debug.LogError("spawn ghost, metadata is null");
            return;
        }

        // The recording and upgrades must both be present; if either is missing, nothing is
        // spawned and the raw JSON is logged.
        if (h.metadata.ghost == null || h.metadata.upgrades == null)
        {
            Debug.LogError("metadata does not contain all ghost values");
            Debug.LogError(h.json.ToString());
            return;
        }

        //Destroy old ghost
        if (ghostCars.Count > 0 && removeOld)
        {
            // The first ghost is destroyed and dropped from ghostCars.
            Destroy(ghostCars[0].gameObject);
            ghostCars.RemoveAt(0);
        }

        //highscore
        if (removeOld)
        {
            ghostData = h;
        }

        //Spawn ghost
        var pos = SceneReferences.Instance.GetSpawnPosition(0);
        // Every ghost starts from slot 0, the same slot as the first racer.
        var rot = SceneReferences.Instance.GetSpawnOrientation(0);
        var ghostCar = CarManager.Instance.SpawnCar(h.metadata.car, h.metadata.skin, pos, rot, ArcadeCarController.CarType.GHOST);
        ghostCar.SetCarPositionRaycast(pos);
        // The name tag shows the highscore's player name.
        ghostCar.GetComponent<MultiplayerCar>().playerName.UpdateInfo(h.player, null);

        if (GlobalSettings.Ghosts != null)
        {
            var playerNameIndicatorGhost = ghostCar.GetComponent<MultiplayerCar>();
            playerNameIndicatorGhost.playerName.playerName.gameObject.SetActive(false);

            // Ghosts are compared by reference. The chain reads Ghosts[1] and Ghosts[2] only when
            // h is not an earlier entry and they exist, so the icon number follows the sorted order.
            if (h == GlobalSettings.Ghosts[0])
            {
                playerNameIndicatorGhost.playerName.AddIcons(null, 1);
            }
            else if (GlobalSettings.Ghosts.Length > 1 && h == GlobalSettings.Ghosts[1])
            {
                playerNameIndicatorGhost.playerName.AddIcons(null, 2);
            }
            else if (GlobalSettings.Ghosts.Length > 2 && h == GlobalSettings.Ghosts[2])
            {
                playerNameIndicatorGhost.playerName.AddIcons(null, 3);
            }
        }

        // The name indicator is enabled for every ghost, even those whose name text was hidden
        // above.
        var playerNameIndicator = ghostCar.GetComponent<MultiplayerCar>();
        playerNameIndicator.playerName.SetActive(true);

        // Tires, collider and gravity are turned off, so the ghost replays its recording without
        // physical contact.
        for (int i = 0; i < ghostCar.tires.Count; i++)
        {
            ghostCar.tires[i].enabled = false;
        }

        ghostCar.GetComponentInChildren<Collider>().enabled = false;
        ghostCar.carRigidBody.useGravity = false;

        //setup car for watching ghost, track it with the camera
        if (Settings.GhostViewMode)
        {   //follow ghost
            // In view mode the camera follows the ghost and the UI switches to ghost viewing.
            CameraController.Instance.SetTarget(ghostCar);

            //Set camera to follow ghost even when he used effects such as hyper boost
            CameraController.Instance.ghostFollow = true;
            //when following ghost the interpolate speed should be zero, otherwise it glitches the camera
            CameraController.Instance.GetComponentInChildren<InterpolateController>().interpolate = false;
            //ghost recorder no longer needs to record the ghost
            ghostCar.GetComponent<GhostRecorder>().viewOnly = true;

            UI.Instance.GhostViewMode();
        }
        else
        {
            // When racing against a ghost, its alpha is set to zero.
            ghostCar.SetAlpha(0);
        }

        // If the recording fails to load, the ghost is deactivated but still added to ghostCars.
        try
        {
            ghostCar.ghost.LoadData(h.metadata.ghost, h.metadata.fixedFrameTime);
            Debug.Log(string.Format("Loaded {0}'s ghost with time: {1}, diff: {2}", h.player, h.score, (h.score - HighscoreHelper.GetBestTime(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name))));
        }
        catch (System.Exception e)
        {
            ghostCar.gameObject.SetActive(false);
            Debug.LogError("Ghost load error: " + e.Message);
        }

        ghostCars.Add(ghostCar);
    }

    /// <summary>
    /// Shuffles Cars, so the order of grid slots is random on every offline reset; car i then goes
    /// to slot i with its motion stopped.
    /// </summary>
    void ResetCars()
    {
        //shuffle start positions
        Cars.Shuffle();

        for (int i = 0; i < Cars.Count; i++)
        {
            Vector3 pos = SceneReferences.Instance.GetSpawnPosition(i);
            Quaternion rot = SceneReferences.Instance.GetSpawnOrientation(i);
            Cars[i].StopCar(true);
            Cars[i].Reset();
            // Teleport player
            Cars[i].transform.position = pos;
            Cars[i].transform.rotation = rot;
            Cars[i].SetCarPositionRaycast(pos);
            Cars[i].carRigidBody.velocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Builds the roster in GameRoom.CurrentRoom and spawns a car for every entry that has a car.
    /// Offline it builds a new room from the local player plus bots; online it uses the room's
    /// synced players.
    /// </summary>
    public void InitCars()
    {
        Debug.Log("InitCars");

        // The offline room makes the local player master and fills in car, skin and upgrades, so
        // the same spawning code works offline and online.
        if (!Settings.IsMultiplayer)
        {
            //if its not a multiplayer race create an offline room
            Debug.Log("Creating offline room.");
            GameRoom.CurrentRoom = new GameRoom("offlineRoom");
            GameRoom.CurrentRoom.Players.Add(MyPlayer.Me);
            GameRoom.CurrentRoom.MasterClient = MyPlayer.Me;
            //needed for AI functions
            MyPlayer.Me.CarName = Settings.CarName;
            MyPlayer.Me.CarSkin = CarManager.Instance.FindCar(Settings.CarName).GetSelectedSkin().uniqueID;
            MyPlayer.Me.Upgrades = (Settings.CarUpgrades != null) ? Settings.CarUpgrades : CarManager.Instance.GetUpgrades(Settings.CarName);

            int botCount = Settings.GetBotCount();

            // Returns exactly botCount names, so botNames[i] matches BotCars[i].
            List<String> botNames = GetRandomBotNames(botCount);

            for (int i = 0; i < botCount; i++)
            {
                // Store Bots
                MyPlayer player = new MyPlayer(MyPlayer.Type.BOT);
                player.ID = i + 2; //player always starts with 1

                player.Username = botNames[i];
                player.CarName = Settings.BotCars[i].car;
                player.CarSkin = Settings.BotCars[i].skin;
                player.Upgrades = CarManager.Instance.GetUpgrades(player.CarName, Settings.BotCars[i].difficulty);
                player.botDef = Settings.BotCars[i];

                GameRoom.CurrentRoom.Players.Add(player);
            }
        }
        else
        {
            var otherPlayerIds = new List<int>();
            // Iterating from the end keeps the remaining indices valid if the disconnect call
            // removes the player from Players.
            for (int i = GameRoom.CurrentRoom.Players.Count - 1; i >= 0; i--)
            {
                var player = GameRoom.CurrentRoom.Players[i];

                if (string.IsNullOrEmpty(player.CarName))
                {
                    Debug.LogError("Removing player " + player.ID + " because car not found in metadata.");
                    //remove player if his metadata does not contain the car
                    MultiplayerHelper._OnPlayerDisconnected(player);
                    continue;
                }

                if (!player.IsMe)
                {
                    otherPlayerIds.Add(player.ID);
                }
            }

            if (otherPlayerIds.Count > 0)
            {
                SocialCacheManager.Instance.SetLatelyPlayedRecord(otherPlayerIds);
            }
        }

        // In ghost view mode no racers are spawned, so PlayerCar stays null and only ghosts exist.
        if (Settings.GhostViewMode)
        {
            return;
        }

        List<MyPlayer> active = GameRoom.CurrentRoom.Players;
        List<MyPlayer> disconnected = GameRoom.CurrentRoom.DisconnectedPlayers;

        // shuffle only when not multiplayer
        if (!GlobalSettings.IsMultiplayer)
        { //shuffle players only offline because we dont want it to shuffle the car positions when the list is broadcasted
            // Offline shuffling randomizes grid order; online the order must stay as broadcast so
            // every client computes the same slots.
            active.Shuffle();
        }

        // Indices up to active.Count cover connected players, and the rest cover disconnected
        // players, so cars remain for those who left.
        for (int i = 0; i < active.Count + disconnected.Count; i++)
        {
            MyPlayer info;
            if (i < active.Count)
            {
                info = active[i];
            }
            else
            {
                info = disconnected[i - active.Count];
            }

            // Car not chosen yet, do not spawn
            if (string.IsNullOrEmpty(info.CarName))
            {
                continue;
            }

            ArcadeCarController spawnedCar = null;

            // Offline, slots follow list order, and extra cars beyond the spawn count all share
            // the last slot. Online, GetMultiplayerStartPosition uses the shared spawn order.
            int pos = GlobalSettings.IsMultiplayer ? GetMultiplayerStartPosition(info, i >= active.Count) : Math.Min(i, SceneReferences.Instance.GetSpawnCount() - 1);
            Vector3 spawnPos = SceneReferences.Instance.GetSpawnPosition(pos);
            Quaternion spawnRot = SceneReferences.Instance.GetSpawnOrientation(pos);
            var car = CarManager.Instance.FindCar(info.CarName);

            int skinId = car.GetSkinId(info.CarSkin);

            // Any player type not matched below keeps the PLAYER car type.
            ArcadeCarController.CarType carType = ArcadeCarController.CarType.PLAYER;
            switch (info.PlayerType)
            {
                case MyPlayer.Type.BOT:
                    carType = ArcadeCarController.CarType.BOT;
                    break;
                case MyPlayer.Type.ONLINE_PLAYER:
                case MyPlayer.Type.ONLINE_BOT:
                    carType = ArcadeCarController.CarType.MULTIPLAYER;
                    break;
            }

            Debug.Log("Init car for " + info.ID);
            if (string.IsNullOrEmpty(info.CarName))
            {
                Debug.LogError("No car info: " + info.Metadata.ToString());
            }
            Debug.Log("yufan car info: " + info.Metadata.ToString());
            spawnedCar = SpawnCar(info.CarName, skinId, spawnPos, spawnRot, carType);
            spawnedCar.SetPlayer(info);
            spawnedCar.SetUpgrades(info.Upgrades);
            spawnedCar.name = info.Username;
            if (info.PlayerType == MyPlayer.Type.BOT)
            {
                spawnedCar.GetComponent<CarInputController>().controlType = ControlType.AI;
                spawnedCar.tag = "BotCar";
                spawnedCar.GetComponent<CarAIController>().SetBotDifficulty(info.botDef);
            }
            else if (info.PlayerType == MyPlayer.Type.PLAYER)
            {
                spawnedCar.name = "PlayerCar";
                PlayerCar = spawnedCar;
                CameraController.Instance.SetTarget(PlayerCar);
            }

            // Only the master activates online bots, with the difficulty from their metadata.
            if (info.IsMultiplayerBot && MyPlayer.Me.IsMaster)
            {
                spawnedCar.ActivateBot(info.Metadata.GetFloat("difficulty"));
            }

            // Destroy original car
            var playerCar = info.Car;
            // For disconnected players, the existing car object is hidden after the new car is
            // spawned.
            if ((playerCar != null) && (i >= active.Count))
            {
                playerCar.gameObject.SetActive(false);
            }
        }

        //setup player indices only if it's a multiplayer race
        if (MyPlayer.Me.IsMaster)
        {
            // The master includes the room's multiplayer bots in its player data.
            MyPlayer.Me.IncludePlayersInData = GameRoom.CurrentRoom.GetMultiplayerBots();
        }

        if (GlobalSettings.IsMultiplayer)
        {
            nMyMulPlayIndex = GetMultiplayerStartPosition(MyPlayer.Me);
        }
    }
  	/// <summary>
  	/// Local player's grid slot, set only in multiplayer races.
  	/// </summary>
  	public int nMyMulPlayIndex = 0;
    //spawn a bot at the first position
    public void SpawnTestBot()
    {
        // Spawns a fixed car at slot 0 as an AI bot; Settings.BotCars must hold at least one entry
        // for the difficulty.
        ArcadeCarController bot;

        var pos = SceneReferences.Instance.GetSpawnPosition(0);
        var rot = SceneReferences.Instance.GetSpawnOrientation(0);
        var skin = 0;

        bot = SpawnCar("1.Mini", skin, pos, rot, ArcadeCarController.CarType.BOT);
        bot.SetUpgrades(CarManager.Instance.GetUpgrades("1.Mini", 0));
        bot.name = "Bot #" + (1);
        bot.tag = "BotCar";
        bot.GetComponent<CarInputController>().controlType = ControlType.AI;
        bot.GetComponent<CarAIController>().SetBotDifficulty(Settings.BotCars[0]);
        bot.GetComponent<MultiplayerCar>().playerName.SetActive(false);

    }


    /// <summary>
    /// Sorts the connected (or disconnected) players by ID and uses the player's rank as a value to
    /// find in SpawnOrder, skipping values out of range. The result is how many valid entries come
    /// before that match. Example: IDs [1,3,5] give ID 5 the value 2; with SpawnOrder [4,1,0,2], 4
    /// is skipped and 1 and 0 come first, so the result is 2.
    /// </summary>
    public int GetMultiplayerStartPosition(MyPlayer player, bool bIsDisconnect = false)
    {
        int[] spawnOrder = GameRoom.CurrentRoom.SpawnOrder;
        List<MyPlayer> active = new List<MyPlayer>();

        if (!bIsDisconnect)
        {
            foreach (var roomPlayer in GameRoom.CurrentRoom.Players)
                active.Add(roomPlayer);
        }
        else
        {
            foreach (var roomPlayer in GameRoom.CurrentRoom.DisconnectedPlayers)
                active.Add(roomPlayer);
        }

        //serialize list in order of game participants we can set them in their real order
        var players = active.OrderBy(p => p.ID).ToList();

        //get player's place in this list this will be used as an int in the spawnorder list
        int index = players.IndexOf(player);
        // A player not in the list keeps -1, which matches no entry and is clamped to slot 0
        // below.
        if (index < 0)
        {
            Debug.LogError("Spawn pos: " + index);
        }
        //disconnected players' index is offseted by the number of connected players. 
        if (bIsDisconnect)
        {
            // Disconnected players' values follow those of connected players in SpawnOrder, so the
            // range check below widens to match.
            index += GameRoom.CurrentRoom.Players.Count;
        }


        //find the position in the order list and return it. 
        int i = 0;
        // If no entry matches, index keeps its unmatched value and only the clamp below changes
        // it.
        for (int j = 0; j < spawnOrder.Length; j++)
        {
            if (!bIsDisconnect)
            {
                if (spawnOrder[j] >= players.Count) // if it does not contain us then skip this
                {
                    continue;
                }
            }
            else // if it does not contain us then skip this
            if (spawnOrder[j] >= players.Count + GameRoom.CurrentRoom.Players.Count)
            {
                continue;
            }

            if (spawnOrder[j] == index)  //when find the first match of us in the new list we will return that value and spawn us there
            {
                index = i; //i will contain the new position in the new list where number index is located. 

                break;
            }
            i++;
        }

        // Slots past the scene's spawn count collapse onto the last slot.
        index = Mathf.Clamp(index, 0, SceneReferences.Instance.GetSpawnCount() - 1);

        return index;
    }

    /// <summary>
    /// Includes every car in Cars, without a null check.
    /// </summary>
    public void ActivateCars(bool active)
    {

        foreach (ArcadeCarController c in Cars)
        {
            c.gameObject.SetActive(active);

        }
    }

    /// <summary>
    /// Seconds of race time, counted in fixed steps.
    /// </summary>
    float gameTimer = 0f;

    void FixedUpdate()
    {
        // Sort list of cars
        if (Race.Instance.RaceState == Race.State.STARTED)
        {
            gameTimer += Time.fixedDeltaTime;
            // Uses ArcadeCarController's default ordering while the race is running, which gives
            // GetPosition its standings.
            Cars.Sort();
        }
    }

    /// <summary>
    /// Returns the 1-based index of the car in the sorted Cars list, and 1 when the car is not
    /// found.
    /// </summary>
    public int GetPosition(ArcadeCarController car)
    {
        int count = Cars.Count; int result = 1;
        for (int i = 0; i < count; i++)
        {
            if (Cars[i] == car) { return result; }
            result++;
        }
        return 1;
    }

    /// <summary>
    /// Must be run as a coroutine; the car wakes after wait seconds.
    /// </summary>
    public IEnumerator WakeUpCar(ArcadeCarController car, float wait)
    {
        yield return new WaitForSeconds(wait);
        car.WakeUp();
    }

    /// <summary>
    /// make the race end for all the bots
    /// account for how much distance we should add at the end timer for each bot
    /// </summary>
    public void FinishBots()
    {
        Debug.Log("Finish Bots");
        // Needs a spawned PlayerCar.
        int playerProgress = PlayerCar.GetRaceProgress();
        int maxRank = MyPlayer.Me.Rank;
        var  beginnerCupRace = MyPlayer.Me.LeagueNumber == 0 && currentCupTrack != null;
        for (int i = 0; i < Cars.Count; i++)
        {
            ArcadeCarController Opponent = Cars[i];
            // Only bots with no total time yet get an estimate: their lap time plus 0.2 s per unit
            // of progress gap to the player. Example: player progress 120 and bot 100 adds 4 s.
            if (Opponent.IsBot() && Opponent.player.TotalTime <= 0)
            {
                int progressDifference = Mathf.Abs(playerProgress - Opponent.GetRaceProgress());
                Opponent.player.TotalTime = Opponent.lapCheck.TotalTime + progressDifference * 0.2f;
            }
         }

        //in case of career mode we need random ranks
         if (beginnerCupRace)
         {
             // Only for a cup track in league 0. Every car gets a beginner rank change from its
             // placement; bots then get a random rank, and the player's rank moves by that change.
             for (int i = 0; i < Cars.Count; i++)
             {
                 ArcadeCarController Opponent = Cars[i];
                 //apply early career delats
                 Opponent.player.DeltaRank = RankSystem.Instance.GetBeginnerLeagueDeltaRank(Opponent.player.Placement);
                 //update opponent rank in cache.
                 if (Opponent.IsBot())
                 {
                     //update opponent rank. AI rank is between 25 and the larger of 45 and the player's rank. 
                     Opponent.player.Rank = UnityEngine.Random.Range(25, System.Math.Max(45, maxRank));
                 }
                 else if (Opponent.IsPlayer())
                 {
                     // DeltaRank was set just above, so the player's rank moves by the beginner
                     // change for their placement.
                     Opponent.player.Rank += Opponent.player.DeltaRank;
                 }
             }
         }
    }




}
