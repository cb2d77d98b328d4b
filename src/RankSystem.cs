/*
 * Turns race finishes into ranked-league results and time-trial highscore posts.
 * Race.OnPlayerFinished drives OnPlayerFinished, which in a league race calls EndGame to post the
 * finish time. The backend reply goes through HandleJson, as do results another client stored on
 * the room, which Update polls; HandleJson applies each player's new rank, and for the local
 * player ReceiveRank updates the profile. Update also keeps a timer that confirms placement 2.5
 * seconds after the finish and retries EndGame until a finished ranking arrives. RankReceived and
 * PlacementReceived make rank and placement handling happen once per instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using SimpleJson;
using UnityEngine.SceneManagement;

public class RankSystem : MonoBehaviour
{
    /// <summary>
    /// Set by Awake to the most recently awakened instance, with no check for an existing one.
    /// </summary>
    public static RankSystem Instance;

    public static event Action<int> OnRankUpdate;
    /// <summary>
    /// Raised once per instance by ReceivePlacement; the bool is true only when the local player
    /// has a recorded finish time above zero.
    /// </summary>
    public static event Action<bool, int> OnPlacementConfirmed;

    public static event Action OnHighscorePosted;

    public bool RankReceived { get; private set; }
    public bool IsNewWorldRecord { get; private set; }
    public bool IsNewLocalRecord { get; private set; }
    public bool HighscorePosted { get; private set; }
    public float TotalTime { get; private set; }
    public bool IsScorePosted { get; private set; }

    /// <summary>
    /// Seconds Update waits after the finish before it confirms placement and, in a league race
    /// still lacking a ranking, retries EndGame.
    /// </summary>
    float WaitForRankTime = 2.5f;
    float WaitForPlacementTime = 4f;
    /// <summary>
    /// Time accumulated by Update since the finish or the last retry. EndGame's reply resets it,
    /// and a failed reply sets it to 1.5 so the next retry comes about one second later.
    /// </summary>
    float WaitedForRank = 0;

    /// <summary>
    /// Guard for ReceivePlacement; once true, later placements from Update or ReceiveRank are
    /// ignored.
    /// </summary>
    public bool PlacementReceived;

    /// <summary>
    /// Complaints waiting for OnComplaint, at most one per id.
    /// </summary>
    List<Complaint> complaintList = new List<Complaint>();

    public bool IsRankedGame
    {
        get
        {
            if (GameManager.Instance.Settings.raceType == GameManager.RaceType.RACINGLEAGUE)
            {
                return true;
            }
            return false;
        }
    }

    void Awake()
    {
        Instance = this;
        Race.OnPlayerFinished += OnPlayerFinished;
    }

    private void OnDestroy()
    {
        Race.OnPlayerFinished -= OnPlayerFinished;
    }

    /// <summary>
    /// The first complaint for an id is kept; later ones with the same id are dropped, here and in
    /// the overload below.
    /// </summary>
    public void AddComplaint(Complaint info)
    {
        int index = complaintList.FindIndex(x => x.id == info.id);
        if (index == -1)
        {
            complaintList.Add(info);
        }

    }

    public void AddComplaint(int id, string CarName, List<int> list)
    {
        int index = complaintList.FindIndex(x => x.id == id);
        if (index == -1)
        {
            complaintList.Add(new Complaint(id, CarName, list));
        }


    }
    /// <summary>
    /// Sends and clears the pending complaints only inside a multiplayer room; otherwise they stay
    /// queued for a later call.
    /// </summary>
    public void OnComplaint()
    {

        if (GameManager.GlobalSettings.IsMultiplayer && GameRoom.CurrentRoom != null)
        {
            Backend.Instance.PostComplaint(1, GameRoom.CurrentRoom.ID, complaintList, null);
            complaintList.Clear();
        }
    }

    void Update()
    {
        if (GameRoom.CurrentRoom == null)
        {
            return;
        }

        // A client that did not get the backend reply itself picks up the finished results that
        // HandleJson stores on the room when the local player is master.
        if (IsRankedGame && !RankReceived)
        {
            if (GameRoom.CurrentRoom.HasResults)
            {
                JsonObject players = GameRoom.CurrentRoom.Results;
                if (players != null)
                {
                    HandleJson(players);
                }
            }
        }

        // The timer runs once the local player finishes or the whole race ends, so a player who
        // never finishes still gets a placement confirmed.
        if (MyPlayer.Me.IsFinished || Race.Instance.RaceState == Race.State.FINISHED)
        {
            WaitedForRank += Time.deltaTime;
            if (WaitedForRank >= WaitForRankTime)
            {
                // Only the first call has any effect; ReceiveRank may already have confirmed a
                // placement.
                ReceivePlacement(MyPlayer.Me.Placement);
                WaitedForRank = 0;
                if (IsRankedGame && !RankReceived)
                {
                    EndGame();
                }
            }
        }
    }

    void HandleJsonString(string response)
    {
        try
        {
            // Parse or handling failures are logged together with the raw response and are not
            // rethrown.
            JsonObject players = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(response);
            HandleJson(players);
        }
        catch (Exception e)
        {
            Debug.LogError(e.Message);
            Debug.LogError(response);
        }
    }

    void HandleJson(JsonObject players)
    {
        // A payload is applied only while no finished ranking has been taken, so the first one
        // with status done wins.
        if (RankReceived == false)
        {
            JsonArray jsonArray = players.GetArray("data");
            // A payload without status done is walked but changes nothing beyond the counter, and
            // RankReceived stays false so later payloads are still accepted.
            bool isDone = players.GetString("status", string.Empty) == "done";
            if (isDone)
            {
                RankReceived = true;
                Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.Connection, 4, 1);
            }

            // The entry's index in the data array, passed as the local player's placement; array
            // order is treated as finishing order, counting from zero.
            int placeCnt = 0;
            foreach (JsonObject player in jsonArray)
            {
                int deltaRank = player.GetInt("deltaRank", 0);
                string device = player.GetString("device", string.Empty);
                float time = player.GetFloat("time", -1);
                int cheatTime = player.GetInt("seconds", 0);
                int isCheat = player.GetInt("isCheat", 0);

                MyPlayer p;
                // Players are matched by device id when the entry has one, and by numeric id
                // otherwise.
                if (string.IsNullOrEmpty(device))
                {
                    int id = player.GetInt("id", 0);
                    p = GameRoom.CurrentRoom.FindPlayer(id);
                }
                else
                {
                    p = GameRoom.CurrentRoom.FindPlayer(device);
                }

                int rank = player.GetInt("rank", 0);

                if (isDone)
                {
                    bool creatingNewPlayer = false;
                    // A player no longer in the room is rebuilt from the entry and added to both
                    // the room's disconnected list and the results list, so they still appear.
                    if (p == null)
                    {
                        //Player disconnected before race end (probably)
                        Debug.Log("Creating new disconnected player with data: " + player.ToString());
                        p = new MyPlayer(MyPlayer.Type.ONLINE_PLAYER);
                        p.ID = player.GetInt("id", 0);
                        p.DeviceID = device;
                        GameRoom.CurrentRoom.DisconnectedPlayers.Add(p);
                        creatingNewPlayer = true;
                    }

                    string username = player.GetString("username", "Player");
                    string clanTag = player.GetString("clanTag", string.Empty);
                    string finalUsername = Utils.UsernameWithClanTag(username, clanTag);
                    p.Username = finalUsername;
                    p.TotalTime = time;
                    // New rank is old rank plus delta, floored at zero: rank 1200 with delta -30
                    // gives 1170, and rank 10 with delta -25 gives 0.
                    p.Rank = Math.Max(0, deltaRank + rank);
                    p.DeltaRank = deltaRank;

                    if (creatingNewPlayer == true)
                    {
                        var res = new ResultsHelper.Item(p);
                        res.Rank = p.Rank;
                        res.DeltaRank = p.DeltaRank;
                        res.TotalTime = p.TotalTime;
                        res.isCheat = isCheat;
                        ResultsHelper.Instance.Results.Add(res);
                    }
                    else
                    {
                        // Existing result rows take only the server time and the cheat flag here.
                        var r = ResultsHelper.Instance.Find(p);
                        r.TotalTime = time;
                        r.isCheat = isCheat;
                    }
                    Debug.Log("Rank for " + device + ": " + (deltaRank + rank) + ", delta: " + deltaRank);
                    // Only the local player's entry changes the stored profile rank.
                    if (p.IsMe)
                    {
                        Debug.Log("Rank response: " + players.ToString());
                        ReceiveRank(deltaRank, placeCnt);
                    }
                }
                placeCnt++;
            }

            // The master stores the finished payload on the room so other clients can read it in
            // Update.
            if (isDone && MyPlayer.Me.IsMaster)
            {
                GameRoom.CurrentRoom.Results = players;
            }
        }
    }

    public void EndGame()
    {
        // Nothing is posted once a finished ranking is in hand.
        if (RankReceived)
        {
            return;
        }

        Debug.Log("RankSystem: Endgame");
        // Posts the game id, the local finish time and the bot scores; the reply carries the
        // players payload that HandleJson expects.
        Backend.Instance.EndRankedGame(MatchmakingHelper.Instance.GameId, TotalTime, (Backend.JsonResponse response) =>
        {
            WaitedForRank = 0;
            if (response.success == false)
            {
                Debug.LogError(response.message);
                WaitedForRank = Mathf.Max(0, WaitForRankTime - 1);
                return;
            }

            try
            {
                JsonObject players = response.json.GetJson("players");
                // Checked before HandleJson, because HandleJson may set RankReceived.
                if (!RankReceived)
                {
                    Singleton<NetOparateChestCommand>.Instance.getUpdateRankQuery(players);
                }

                HandleJson(players);
                // Set even when the payload was not yet done, which stops other cars' finishes
                // from calling EndGame again.
                IsScorePosted = true;
            }
            catch (Exception e)
            {
                Debug.LogError(e.Message);
                Debug.LogError(response.json.ToString());
            }
        }, MultiplayerHelper.GetMultiplayerBotScores());
    }

    private void OnPlayerFinished(ArcadeCarController car, float totalTime)
    {
        // The local player's finish posts scores. Another car's finish in a league race also calls
        // EndGame while the local player is still racing and nothing has been posted yet.
        if (car.IsPlayer())
        {
            TotalTime = totalTime;

            if (IsRankedGame)
            {
                // Resets the retry timer so Update waits a full 2.5 seconds before repeating
                // EndGame.
                WaitedForRank = 0;
                EndGame();
                JsonObject metadata = car.GetRaceMetadata();
                string sceneName = SceneManager.GetActiveScene().name;
                // Race scores are posted only for three-lap races that have race metadata; the
                // reply is not used.
                if (GameManager.GlobalSettings.LapCount == 3 && metadata != null)
                {
                    var cachedScore = new HighscoreHelper.PostScoreCacheItem(sceneName, totalTime, metadata, GameManager.Instance.Settings.CarName);
                    HighscoreHelper.PostRaceScore(cachedScore, GameManager.Instance.Settings.raceType == GameManager.RaceType.RACINGLEAGUE, (Backend.JsonResponse json) =>
                    {
                        if (json.success)
                        { }
                    });
                }
            }
            else if (GameManager.Instance.Settings.raceType == GameManager.RaceType.TIMETRIAL)
            {
                JsonObject metadata = car.GetMetadata();
                string sceneName = SceneManager.GetActiveScene().name;
                if (GameManager.GlobalSettings.LapCount == 3)
                {
                    var cachedScore = new HighscoreHelper.PostScoreCacheItem(sceneName, totalTime, metadata, GameManager.Instance.Settings.CarName);
                    HighscoreHelper.PostScore(cachedScore, GameManager.Instance.Settings.raceType == GameManager.RaceType.TIMETRIAL, (Backend.JsonResponse json) =>
                    {
                        if (json.success)
                        {
                            HighscorePosted = true;
                            JsonObject scoreJson = json.json.GetJson("score");
                            // A missing record defaults to positive infinity, so any finite time
                            // counts as a new record.
                            float worldRecord = scoreJson.GetFloat("worldRecord", float.PositiveInfinity);
                            if (totalTime < worldRecord)
                            {
                                IsNewWorldRecord = true;
                            }
                            float localRecord = scoreJson.GetFloat("localRecord", float.PositiveInfinity);
                            if (totalTime < localRecord)
                            {
                                IsNewLocalRecord = true;
                            }
                            Debug.Log("Current world record: " + worldRecord.ToString("0.000") + ", current local record: " + localRecord.ToString("0.000"));
                            Debug.Log("Successfully posted score: " + cachedScore.Time.ToString("0.000") + ", WR: " + IsNewWorldRecord + ", LR: " + IsNewLocalRecord);
                            // Raised only after the record flags are set, so listeners can read
                            // IsNewWorldRecord and IsNewLocalRecord.
                            if (OnHighscorePosted != null)
                            {
                                OnHighscorePosted();
                            }
                        }
                    });
                }
            }
        }
        else
        {
            if (IsRankedGame)
            {
                if (MyPlayer.Me.IsFinished == false && !IsScorePosted)
                {
                    EndGame();
                }
            }
        }
    }

    /// <summary>
    /// Reads fixedranks[0][0][placement] from the RankSystem cloud config. A missing key, a bad
    /// index or an unparsable value is logged and gives 0.
    /// </summary>
    public int GetBeginnerLeagueDeltaRank(int placement)
    {
        int result = 0;
        try
        {
            JsonArray fixedranks = CloudPlayerPrefs.SharedInstance.GetJson("RankSystem").GetArray("fixedranks");
            JsonArray firstArray = (JsonArray)fixedranks[0];
            JsonArray secondArray = (JsonArray)firstArray[0];
            result = int.Parse(secondArray[placement].ToString());
        }
        catch (Exception e)
        {
            Debug.LogError(e.Message);
        }

        return result;
    }

    /// <summary>
    /// Adds the delta to the profile's rank, floored at zero: a profile rank of 40 and a score of
    /// -55 store 0. It then confirms placement, refreshes the backend and raises OnRankUpdate with
    /// the delta, not the new total.
    /// </summary>
    void ReceiveRank(int score, int placement)
    {
        int rank = Math.Max(0, Profile.GetProfile().root.GetInt("rank", 0) + score);
        ProfileHelper.SetObject("rank", rank, true);
        ReceivePlacement(placement);
        Backend.Instance.Refresh((Backend.JsonResponse result) =>
        {
            if (result.success == false)
            {
                Debug.LogError("economy refresh failed");
            }
        });
        if (OnRankUpdate != null)
        {
            OnRankUpdate(score);
        }
    }

    void ReceivePlacement(int placement)
    {
        if (PlacementReceived == false)
        {
            PlacementReceived = true;
            if (OnPlacementConfirmed != null)
            {
                OnPlacementConfirmed(TotalTime > 0, placement);
            }
        }
    }
}
