/*
 * Keeps the game's multiplayer state in static members and translates between the game and a
 * network layer. Outgoing requests go through the delegate events named ...Func, which the public
 * methods call. Incoming results arrive through the underscore-prefixed _On... methods, which
 * update IsConnected, IsJoiningRoom and the players of GameRoom.CurrentRoom before raising the
 * matching public event. Only the first instance's Awake subscribes to race, garage and rank
 * events. Its Update watches for a kick and uploads player and room metadata on a fixed interval.
 * Ping readings are sampled at most once per second into a history that GetAveragePingMs
 * summarizes.
 */
using Facebook.MiniJSON;
using I2.Loc;
using SimpleJson;
using System;
using System.Collections.Generic;
using UnityEngine;

public class MultiplayerHelper : MonoBehaviour
{
    public static event Action OnConnectionDropped;

    public static event Action OnDisconnected;

    public static event Action OnJoinedRoom;

    public static event Action OnJoinRoomFailed;

    public static event Action<string> OnRoomsUpdated;

    public static event Action<MyPlayer> OnPlayerConnected;

    public static event Action<MyPlayer> OnPlayerDisconnected;

    public static event Action OnKickedFromRoom;

    public static event Action<MyPlayer> OnMasterChanged;

    public static event Action<int> OnPingUpdated;

    public static event Action<bool, int> OnJoinCustomLobby;

    /// <summary>
    /// Outgoing request hooks, called by Disconnect, JoinRoom, GetRoomList, UpdatePlayerMetadata,
    /// UpdateRoomMetadata and Update; the attached handler performs the actual network operation.
    /// </summary>
    public static event Action DisconnectFunc;

    public static event Action<string, int> JoinRoomFunc;

    public static event Action GetRoomListFunc;

    public static event Action UpdatePlayerMetadataFunc;

    public static event Action UpdateRoomMetadataFunc;

    /// <summary>
    /// Set true only by _OnJoinedRoom and cleared by Reset.
    /// </summary>
    public static bool IsConnected { get; private set; }

    /// <summary>
    /// True from JoinRoom until _OnJoinedRoom or Reset, and while true JoinRoom refuses a second
    /// request.
    /// </summary>
    public static bool IsJoiningRoom { get; private set; }

    /// <summary>
    /// JoinRoom creates CurrentRoom before the join completes, so this stays false until
    /// _OnJoinedRoom sets IsConnected.
    /// </summary>
    public static bool IsInRoom
    {
        get
        {
            return MultiplayerHelper.IsConnected && GameRoom.CurrentRoom != null;
        }
    }

    /// <summary>
    /// True only when every name in the matchmaking PlayerList is found in the room with a
    /// non-empty CarName; the count comparison is just an early exit, and extra room players not on
    /// the list do not make it false.
    /// </summary>
    public static bool AllPlayersConnected
    {
        get
        {
            if (!MultiplayerHelper.IsInRoom)
            {
                return false;
            }
            if (!MatchmakingHelper.Instance.MatchFound)
            {
                return false;
            }
            if (GameRoom.CurrentRoom == null)
            {
                return false;
            }
            if (GameRoom.CurrentRoom.Players.Count < MatchmakingHelper.Instance.PlayerList.Length)
            {
                return false;
            }
            foreach (string name in MatchmakingHelper.Instance.PlayerList)
            {
                MyPlayer myPlayer = GameRoom.CurrentRoom.FindPlayer(name);
                if (myPlayer == null)
                {
                    return false;
                }
                if (string.IsNullOrEmpty(myPlayer.CarName))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// The setter goes through _OnPingUpdated, so assigning a ping also samples it into the history
    /// and raises OnPingUpdated.
    /// </summary>
    public static int Ping
    {
        get
        {
            return MultiplayerHelper._ping;
        }
        set
        {
            MultiplayerHelper._ping = value;
            MultiplayerHelper._OnPingUpdated(value);
        }
    }

    /// <summary>
    /// Extrapolates from the last received value using local real time; for example, set to 1000 at
    /// realtimeSinceStartup 50 and read at 52.5, it returns 1002.5.
    /// </summary>
    public static decimal ServerTime
    {
        get
        {
            return MultiplayerHelper.serverTime + (decimal)Time.realtimeSinceStartup - MultiplayerHelper.serverTimeReceived;
        }
        set
        {
            MultiplayerHelper.serverTime = value;
            MultiplayerHelper.serverTimeReceived = (decimal)Time.realtimeSinceStartup;
        }
    }

    /// <summary>
    /// Reads through Instance, so it needs Awake to have registered an instance first.
    /// </summary>
    public static float MetadataSyncRate
    {
        get
        {
            return MultiplayerHelper.Instance.metadataSyncRate;
        }
    }

    /// <summary>
    /// Only the first instance becomes Instance and subscribes; later instances register nothing.
    /// </summary>
    private void Awake()
    {
        if (MultiplayerHelper.Instance == null)
        {
            MultiplayerHelper.Instance = this;
            Race.OnCountdownStart += MultiplayerHelper.OnCountdownStart;
            Race.OnPlayerFinished += MultiplayerHelper.OnPlayerFinished;
            Race.OnRaceEnd += this.OnRaceEnd;
            Race.OnResetGame += this.OnRaceReset;
            GarageController.OnGarageClosed += this.OnGarageClosed;
            RankSystem.OnRankUpdate += this.OnRankUpdate;
            // Subscribes the UI handler to this class's own static event, so failures raised by
            // JoinRoom and results from _OnJoinCustomLobby produce a popup.
            MultiplayerHelper.OnJoinCustomLobby += this.JoinCustomLobby;
        }
    }

    /// <summary>
    /// Any rank change drops the multiplayer connection; the delta itself is not used.
    /// </summary>
    private void OnRankUpdate(int deltaRank)
    {
        MultiplayerHelper.Disconnect();
    }

    private void OnEnable()
    {
        MultiplayerHelper.isKicked = false;
    }

    /// <summary>
    /// Zeroes the lap timer of each room player that has a car.
    /// </summary>
    private void OnRaceReset()
    {
        foreach (MyPlayer myPlayer in GameRoom.CurrentRoom.Players)
        {
            if (myPlayer.Car != null)
            {
                myPlayer.Car.lapCheck.TotalTime = 0f;
            }
        }
    }

    private void OnDestroy()
    {
        Race.OnCountdownStart -= MultiplayerHelper.OnCountdownStart;
        Race.OnPlayerFinished -= MultiplayerHelper.OnPlayerFinished;
        Race.OnRaceEnd -= this.OnRaceEnd;
        Race.OnResetGame -= this.OnRaceReset;
        GarageController.OnGarageClosed -= this.OnGarageClosed;
        RankSystem.OnRankUpdate -= this.OnRankUpdate;
        MultiplayerHelper.OnJoinCustomLobby -= this.JoinCustomLobby;
    }

    /// <summary>
    /// Runs only while in a room: it detects a kick and then, every metadataSyncRate seconds,
    /// uploads changed metadata.
    /// </summary>
    private void Update()
    {
        if (MultiplayerHelper.IsInRoom)
        {
            // In the main menu a kick triggers a full Disconnect, which calls DisconnectFunc and
            // then _OnDisconnected; isKicked is cleared first so _OnDisconnected does not return
            // early.
            if (Utils.IsMainMenu(null) && GameRoom.CurrentRoom.IsPlayerKicked(MyPlayer.Me))
            {
                MultiplayerHelper.isKicked = false;
                if (MultiplayerHelper.OnKickedFromRoom != null)
                {
                    MultiplayerHelper.OnKickedFromRoom();
                }
                CustomRaceController.OnKicked(true);
                MultiplayerHelper.Disconnect();
            }
            else if (GameRoom.CurrentRoom.IsPlayerKicked(MyPlayer.Me) && !MultiplayerHelper.isKicked)
            {
                MultiplayerHelper.isKicked = true;
                MultiplayerHelper.DisconnectFunc();
            }
            this.metadataTimer += Time.deltaTime;
            if (this.metadataTimer >= this.metadataSyncRate)
            {
                // Subtracting instead of zeroing keeps the cadence; with a rate of 1 and a timer
                // of 1.02 the timer carries 0.02 into the next interval.
                this.metadataTimer -= this.metadataSyncRate;
                // In the main menu the upload happens every interval; elsewhere it happens only
                // when something changed.
                if (Utils.IsMainMenu(null) || MyPlayer.Me.HasChanged)
                {
                    MyPlayer.Me.UpdateMetadata();
                }
                // Only the master initializes the room and uploads room metadata.
                if (MyPlayer.Me.IsMaster)
                {
                    if (!GameRoom.CurrentRoom.IsInited())
                    {
                        GameRoom.CurrentRoom.InitRoom();
                    }
                    if (Utils.IsMainMenu(null) || GameRoom.CurrentRoom.HasChanged)
                    {
                        GameRoom.CurrentRoom.UpdateMetadata();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Clamps a negative total time on local players to zero.
    /// </summary>
    private void OnRaceEnd()
    {
        foreach (MyPlayer myPlayer in GameRoom.CurrentRoom.Players)
        {
            if (myPlayer.IsLocal && myPlayer.TotalTime < 0f)
            {
                myPlayer.TotalTime = 0f;
            }
        }
    }

    private void OnGarageClosed()
    {
        MyPlayer.Me.SetBasicMetadata();
    }

    private static void OnCountdownStart(float time)
    {
        MultiplayerHelper.ClearMetadata();
    }

    /// <summary>
    /// Records the finish time on the car's player, but only when that player is local.
    /// </summary>
    private static void OnPlayerFinished(ArcadeCarController car, float time)
    {
        if (car.player.IsLocal)
        {
            car.player.TotalTime = time;
            return;
        }
        Debug.LogError("Player not local: " + car.name);
    }

    /// <summary>
    /// Only local players' metadata is cleared, and only the master wipes the shared Results.
    /// Without a room, just the local player is cleared.
    /// </summary>
    public static void ClearMetadata()
    {
        Debug.Log("Clear metadata");
        if (GameRoom.CurrentRoom != null)
        {
            foreach (MyPlayer myPlayer in GameRoom.CurrentRoom.Players)
            {
                if (myPlayer.IsLocal)
                {
                    myPlayer.ClearMetadata();
                    Debug.Log("Clear metadata for " + myPlayer);
                }
            }
            if (MyPlayer.Me.IsMaster)
            {
                GameRoom.CurrentRoom.Results = null;
            }
            GameRoom.CurrentRoom.DisconnectedPlayers.Clear();
            return;
        }
        MyPlayer.Me.ClearMetadata();
    }

    /// <summary>
    /// Local disconnect handling runs right after the request, without waiting for a reply from the
    /// network layer.
    /// </summary>
    public static void Disconnect()
    {
        MultiplayerHelper.DisconnectFunc();
        MultiplayerHelper._OnDisconnected();
    }

    /// <summary>
    /// Room type 2 reports the two refusals through OnJoinCustomLobby with codes -1001 and -1002,
    /// which JoinCustomLobby maps to messages. All state is set before JoinRoomFunc is called, and
    /// the ping history is cleared so the average covers only this session.
    /// </summary>
    public static void JoinRoom(string region, string room, int iRoomType = 2, int keyType = GameConfig.HTTP_JoinOrCreateRoom)
    {
        if (MultiplayerHelper.IsInRoom)
        {
            Debug.LogError("Cannot join room, already in room");
            if (iRoomType == 2 && MultiplayerHelper.OnJoinCustomLobby != null)
            {
                MultiplayerHelper.OnJoinCustomLobby(false, -1001);
            }
            return;
        }
        if (MultiplayerHelper.IsJoiningRoom)
        {
            Debug.LogError("Cannot join room, already joining room");
            if (iRoomType == 2 && MultiplayerHelper.OnJoinCustomLobby != null)
            {
                MultiplayerHelper.OnJoinCustomLobby(false, -1002);
            }
            return;
        }
        MultiplayerHelper.CurrentRegion = region;
        MultiplayerHelper.IsJoiningRoom = true;
        MultiplayerHelper.pingHistory.Clear();
        MultiplayerHelper.JoinRoomType = iRoomType;
        GameRoom.CurrentRoom = new GameRoom(room);
        // A quick join forces both the saved setting and the room to 8 players.
        if (keyType == GameConfig.HTTP_QuickJoinOrCreateRoom)
        {
            SettingsManager.Instance.Find("customRaceMaxPlayers").SetValue(8);
            GameRoom.CurrentRoom.MaxPlayers = 8;
        }
        MultiplayerHelper.JoinRoomFunc(room, keyType);
    }

    public static void GetRoomList()
    {
        MultiplayerHelper.GetRoomListFunc();
    }

    /// <summary>
    /// Only the master can kick, and only while in a room.
    /// </summary>
    public static void KickPlayer(MyPlayer player)
    {
        if (!MultiplayerHelper.IsInRoom)
        {
            Debug.LogError("Cannot kick player, not in room");
            return;
        }
        if (!MyPlayer.Me.IsMaster)
        {
            Debug.LogError("Cannot kick player, not master");
            return;
        }
        GameRoom.CurrentRoom.KickPlayer(player);
    }

    public static void UpdatePlayerMetadata()
    {
        if (!MultiplayerHelper.IsInRoom)
        {
            return;
        }
        MultiplayerHelper.UpdatePlayerMetadataFunc();
    }

    public static void UpdateRoomMetadata()
    {
        if (!MultiplayerHelper.IsInRoom)
        {
            return;
        }
        if (MyPlayer.Me.IsMaster)
        {
            MultiplayerHelper.UpdateRoomMetadataFunc();
            return;
        }
        Debug.LogError("Cannot update room metadata because not master");
    }

    /// <summary>
    /// Leaves GameRoom.CurrentRoom in place; only the connection flags and the room list are reset.
    /// </summary>
    private static void Reset()
    {
        MultiplayerHelper.IsConnected = false;
        MultiplayerHelper.IsJoiningRoom = false;
        MultiplayerHelper.Rooms.Clear();
    }

    public static void _OnConnectionDropped()
    {
        Debug.Log("MultiplayerHelper._OnConnectionDropped");
        if (MultiplayerHelper.OnConnectionDropped != null)
        {
            MultiplayerHelper.OnConnectionDropped();
        }
    }

    /// <summary>
    /// IsConnected is captured before Reset, so OnDisconnected fires only if a join had completed.
    /// A failed or pending join just returns the activity state to Main.
    /// </summary>
    public static void _OnDisconnected()
    {
        Debug.Log("MultiplayerHelper._OnDisconnected");

        if (MultiplayerHelper.isKicked) { return; } 

        bool isConnected = MultiplayerHelper.IsConnected;

        U2Social.SocialPlayer.Instance.ActState = U2Social.ActivityState.Main;
        MultiplayerHelper.Reset();
        if (isConnected && MultiplayerHelper.OnDisconnected != null)
        {
            MultiplayerHelper.OnDisconnected();
        }
    }

    public static void _OnJoinCustomLobby(bool suc, int code)
    {
        if (MultiplayerHelper.OnJoinCustomLobby != null)
        {
            MultiplayerHelper.OnJoinCustomLobby(suc, code);
        }
    }

    /// <summary>
    /// Clears the joining flag through Reset, so JoinRoom can be called again.
    /// </summary>
    public static void _OnJoinRoomFailed()
    {
        Debug.Log("MultiplayerHelper._OnJoinRoomFailed");
        MultiplayerHelper.Reset();
        U2Social.SocialPlayer.Instance.ActState = U2Social.ActivityState.Main;
        if (MultiplayerHelper.OnJoinRoomFailed != null)
        {
            MultiplayerHelper.OnJoinRoomFailed();
        }
    }

    public static void _OnJoinedRoom()
    {
        Debug.Log("MultiplayerHelper._OnJoinedRoom");
        MultiplayerHelper.IsConnected = true;
        MultiplayerHelper.IsJoiningRoom = false;

        // Room type 1 leaves the activity state unchanged; every other type marks the player as
        // racing.
        if (MultiplayerHelper.JoinRoomType != 1) {
            U2Social.SocialPlayer.Instance.ActState = U2Social.ActivityState.Racing;
        }
        if (MultiplayerHelper.OnJoinedRoom != null)
        {
            MultiplayerHelper.OnJoinedRoom();
        }
    }

    public static void _OnRoomsUpdated(string region)
    {
        if (MultiplayerHelper.OnRoomsUpdated != null)
        {
            MultiplayerHelper.OnRoomsUpdated(region);
        }
    }

    /// <summary>
    /// A player whose ID is already present is ignored. A rejoining player is removed from
    /// DisconnectedPlayers so the player is not listed in both places.
    /// </summary>
    public static void _OnPlayerConnected(MyPlayer player)
    {
        foreach (MyPlayer myPlayer in GameRoom.CurrentRoom.Players)
        {
            if (myPlayer.ID == player.ID)
            {
                Debug.LogError("Player joined, but already in room! " + player);
                return;
            }
        }
        GameRoom.CurrentRoom.RemovePlayerInDisConnected(player.ID);
        GameRoom.CurrentRoom.Players.Add(player);
        // The local player publishes basic metadata and, as master, initializes the room.
        if (player.IsMe)
        {
            player.SetBasicMetadata();
            if (player.IsMaster)
            {
                GameRoom.CurrentRoom.InitRoom();
            }
        }
        // The car is shown again unless the race has already finished.
        if (player.Car != null && Race.Instance.RaceState != Race.State.FINISHED)
        {
            player.Car.gameObject.SetActive(true);
        }
        MultiplayerHelper.UpdateData();
        if (MultiplayerHelper.OnPlayerConnected != null)
        {
            MultiplayerHelper.OnPlayerConnected(player);
        }
    }

    /// <summary>
    /// Pushes bot metadata, then room metadata when this client is master, then the local player's
    /// metadata.
    /// </summary>
    private static void UpdateData()
    {
        MyPlayer.UpdateBotMetadata();
        if (MyPlayer.Me.IsMaster)
        {
            GameRoom.CurrentRoom.UpdateMetadata();
        }
        MyPlayer.Me.UpdateMetadata();
    }

    /// <summary>
    /// Moves the player from Players to DisconnectedPlayers and hides the car unless the race has
    /// finished; the master then re-uploads room metadata.
    /// </summary>
    public static void _OnPlayerDisconnected(MyPlayer player)
    {
        GameRoom.CurrentRoom.RemovePlayer(player.ID);
        GameRoom.CurrentRoom.DisconnectedPlayers.Add(player);
        player.IsConnected = false;
        if (player.Car != null && Race.Instance.RaceState != Race.State.FINISHED)
        {
            player.Car.gameObject.SetActive(false);
        }
        if (MyPlayer.Me.IsMaster)
        {
            GameRoom.CurrentRoom.UpdateMetadata();
        }
        if (MultiplayerHelper.OnPlayerDisconnected != null)
        {
            MultiplayerHelper.OnPlayerDisconnected(player);
        }
    }

    /// <summary>
    /// Whichever client becomes master drives the bots; every other client stops driving them.
    /// </summary>
    public static void _OnMasterSwitched(MyPlayer newMaster)
    {
        GameRoom.CurrentRoom.MasterClient = newMaster;
        if (newMaster.IsMe)
        {
            MultiplayerHelper.EnableBots();
        }
        else
        {
            MultiplayerHelper.DisableBots();
        }
        MyPlayer.UpdateBotMetadata();
        if (MultiplayerHelper.OnMasterChanged != null)
        {
            MultiplayerHelper.OnMasterChanged(newMaster);
        }
    }

    /// <summary>
    /// Reactivates each bot's AI using the "difficulty" metadata value, which defaults to 0.
    /// </summary>
    private static void EnableBots()
    {
        if (GameRoom.CurrentRoom != null)
        {
            foreach (MyPlayer myPlayer in GameRoom.CurrentRoom.Players)
            {
                if (myPlayer.Car != null && myPlayer.IsMultiplayerBot)
                {
                    myPlayer.Car.ActivateBot(MyExtensions.GetFloat(myPlayer.Metadata, "difficulty", 0f));
                    // If the race is already past lap 1 or more than 3 seconds in, the bot may
                    // skip its next checkpoint check.
                    if (Race.Instance.RaceState == Race.State.STARTED && (myPlayer.Car.lapCheck.CurrentLap > 1 || Race.Instance.Timer > 3f))
                    {
                        myPlayer.Car.lapCheck.allowNextMissedCheckpoint = true;
                        Debug.Log("Set allow next checkpoint miss to " + myPlayer.Username);
                    }
                    // Before the start, bots copy the local player's ready state.
                    if (Race.Instance.RaceState == Race.State.NOT_STARTED && MyPlayer.Me.IsReadyToRace)
                    {
                        myPlayer.IsReadyToRace = true;
                    }
                }
            }
            // Makes the local player's data include the bots this client now drives.
            MyPlayer.Me.IncludePlayersInData = GameRoom.CurrentRoom.GetMultiplayerBots();
        }
    }

    private static void DisableBots()
    {
        foreach (MyPlayer myPlayer in GameRoom.CurrentRoom.Players)
        {
            if (myPlayer.Car != null && myPlayer.IsMultiplayerBot)
            {
                myPlayer.Car.DisableBot();
            }
        }
        MyPlayer.Me.IncludePlayersInData.Clear();
    }

    /// <summary>
    /// Stores at most one sample per second; with the last sample at 10.0, a reading at 10.4 is
    /// skipped and one at 11.1 is stored. The event still fires for every reading.
    /// </summary>
    public static void _OnPingUpdated(int ping)
    {
        float sinceLastSample = Time.realtimeSinceStartup - MultiplayerHelper.lastPingTime;
        if (sinceLastSample >= 1f)
        {
            MultiplayerHelper.pingHistory.Add(ping);
            MultiplayerHelper.lastPingTime = Time.realtimeSinceStartup;
        }
        if (MultiplayerHelper.OnPingUpdated != null)
        {
            MultiplayerHelper.OnPingUpdated(ping);
        }
    }

    /// <summary>
    /// Rebuilds Players with only non-bot entries and clears their included-player lists, then
    /// refreshes the master's bot metadata.
    /// </summary>
    public static void RemoveBots()
    {
        if (GameRoom.CurrentRoom != null)
        {
            List<MyPlayer> list = new List<MyPlayer>();
            foreach (MyPlayer myPlayer in GameRoom.CurrentRoom.Players)
            {
                if (!myPlayer.IsMultiplayerBot)
                {
                    myPlayer.IncludePlayersInData.Clear();
                    list.Add(myPlayer);
                }
            }
            GameRoom.CurrentRoom.Players = list;
            MyPlayer.UpdateMasterBotMetadata();
        }
    }

    /// <summary>
    /// Fills the free seats; with MaxPlayers 8 and 3 players, it adds 5 bots with IDs 100 through
    /// 500, named with the localized "BOT" term plus " #1" through " #5".
    /// </summary>
    public static void CreateCustomRaceBots()
    {
        int freeSeats = GameRoom.CurrentRoom.MaxPlayers - GameRoom.CurrentRoom.Players.Count;
        if (freeSeats > 0)
        {
            CustomConsole.Log("Creating " + freeSeats + " multiplayer bots.", false);
            for (int i = 1; i <= freeSeats; i++)
            {
                GameRoom.CurrentRoom.Players.Add(MyPlayer.CreateMultiplayerBot(i * 100, ScriptLocalization.Get("BOT") + " #" + i));
            }
            MyPlayer.UpdateMasterBotMetadata();
        }
    }

    /// <summary>
    /// Missing fields fall back to an ID of (i+1)*-10 (-10, -20, ...), the username "Player", rank
    /// 0, difficulty 1 and the starting car.
    /// </summary>
    public static void CreateRacingLeagueBots(JsonArray botDefinitions)
    {
        CustomConsole.Log("Creating " + botDefinitions.Count + " multiplayer bots.", false);
        for (int i = 0; i < botDefinitions.Count; i++)
        {
            JsonObject botDefinition = (JsonObject)botDefinitions[i];
            StoredCar storedCarData = CarManager.Instance.FindCar(MyExtensions.GetString(botDefinition, "car", CarManager.startingCar));
            GameRoom.CurrentRoom.Players.Add(MyPlayer.CreateMultiplayerBot(MyExtensions.GetInt(botDefinition, "id", (i + 1) * -10), MyExtensions.GetString(botDefinition, "username", "Player"), MyExtensions.GetInt(botDefinition, "rank", 0), storedCarData, MyExtensions.GetFloat(botDefinition, "difficulty", 1f)));
        }
        MyPlayer.UpdateMasterBotMetadata();
    }

    /// <summary>
    /// Returns an empty object on non-master clients; on the master it maps each online bot's ID
    /// string to its TotalTime.
    /// </summary>
    public static JsonObject GetMultiplayerBotScores()
    {
        JsonObject scores = new JsonObject();
        if (MyPlayer.Me.IsMaster)
        {
            foreach (MyPlayer myPlayer in GameRoom.CurrentRoom.Players)
            {
                if (myPlayer.PlayerType == MyPlayer.Type.ONLINE_BOT)
                {
                    scores[myPlayer.ID.ToString()] = myPlayer.TotalTime;
                }
            }
        }
        return scores;
    }

    public static Stats GetAveragePingMs()
    {
        Stats stats = new Stats();
        foreach (int ping in MultiplayerHelper.pingHistory)
        {
            stats.AddValue(ping);
        }
        return stats.Calculate();
    }

    /// <summary>
    /// Hides the popup, then either opens the custom race lobby or shows a failure message.
    /// Unlisted codes use JOIN_ROOM_FAILED.
    /// </summary>
    private void JoinCustomLobby(bool suc, int code)
    {
        PopupController.Instance.Hide();
        if (suc)
        {
            MenuStateController.Instance.OpenMenu(MenuState.CUSTOMRACE_LOBBY);
            return;
        }
        string term = "JOIN_ROOM_FAILED";
        switch (code)
        {
            case -1:
                term = "CANNOT_JOIN_ROOM_REASON7";
                break;
            case -3:
                term = "CANNOT_JOIN_ROOM_REASON4";
                break;
            case -4:
                term = "CANNOT_JOIN_ROOM_REASON6";
                break;
            case -7:
                term = "CANNOT_JOIN_ROOM_REASON8";
                break;
            case -8:
                term = "CANNOT_JOIN_ROOM_REASON5";
                break;
            // These two keys are plain sentences passed to ScriptLocalization.Get like the other
            // terms.
            case -1001:
                term = "Cannot join room, already in room";
                break;
            case -1002:
                term = "Cannot join room, already joining room";
                break;
        }
        PopupController.Instance.ShowPlainText(ScriptLocalization.Get("CANNOT_JOIN_ROOM_TITLE"), ScriptLocalization.Get(term), null, true, true);
    }

    public static MultiplayerHelper Instance;

    /// <summary>
    /// Seconds between metadata upload checks in Update.
    /// </summary>
    public float metadataSyncRate = 1f;

    public static string CurrentRegion;

    private static int _ping;

    public static int OnlinePlayerCount;

    /// <summary>
    /// Room type from the last JoinRoom; 1 keeps the activity state on join, and 2 enables the
    /// custom lobby failure callbacks.
    /// </summary>
    public static int JoinRoomType = 0;

    /// <summary>
    /// Set while a kick has been handled outside the menu; it makes _OnDisconnected return early
    /// and is cleared by OnEnable or by the menu kick path.
    /// </summary>
    public static bool isKicked = false;

    private static decimal serverTimeReceived;

    private static decimal serverTime;

    private static float lastPingTime;

    public static List<GameRoom> Rooms = new List<GameRoom>();

    private float metadataTimer;

    /// <summary>
    /// One-per-second ping samples, cleared on each JoinRoom.
    /// </summary>
    private static List<int> pingHistory = new List<int>();
}
