using System;
using System.Collections.Generic;
using SimpleJson;
using UnityEngine;

/// <summary>
/// State of the online matchmaking search: the found game, its players and the room server
/// domains that GameConfig connects to while IsMatchmakingMode is set. Opening the MATCHMAKING
/// menu starts a search: /matchmaking is asked every GameConfig.MatchMakingTime seconds until its
/// "match" names a room server, then the game's room is joined. Once every matched
/// player is in it, the master picks the track (room metadata "scene") and everyone races on it.
/// </summary>
public class MatchmakingHelper : SingletonMono<MatchmakingHelper>
{
    public static event Action OnMatchmakingStart;

    /// <summary>
    /// Seconds spent searching before the match was found.
    /// </summary>
    public float SearchTime { get; set; }

    public string GameId { get; set; }

    /// <summary>
    /// The room joined last; sent with the next request so the server avoids it.
    /// </summary>
    public string LastJoinedRoom { get; set; }

    public bool IsMatchmaking { get; set; }

    public bool IsMatchmakingMode { get; set; }

    public bool MatchFound { get; set; }

    /// <summary>
    /// Device ids of the players the server matched.
    /// </summary>
    public string[] PlayerList { get; set; } = new string[0];

    public string TcpServerDomain { get; set; }

    public string HttpServerDomain { get; set; }

    private bool raceStarted;

    private void Awake()
    {
        MultiplayerHelper.OnDisconnected += ResetMatch;
        MultiplayerHelper.OnJoinRoomFailed += ResetMatch;
    }

    private void OnDestroy()
    {
        MultiplayerHelper.OnDisconnected -= ResetMatch;
        MultiplayerHelper.OnJoinRoomFailed -= ResetMatch;
    }

    private void Update()
    {
        if (!IsMatchmaking && !MatchFound && MenuStateController.Instance != null && MenuStateController.Instance.isOpen(MenuState.MATCHMAKING))
        {
            StartMatchmaking();
        }
        if (IsMatchmaking)
        {
            SearchTime += Time.deltaTime;
        }
        if (MatchFound && !raceStarted && MultiplayerHelper.AllPlayersConnected)
        {
            if (MyPlayer.Me.IsMaster && !GameRoom.CurrentRoom.Metadata.ContainsKey("scene"))
            {
                GameRoom.CurrentRoom.SetMetadataItem("scene", LevelManager.Instance.GetRandomLevel().SceneName);
            }
            string track = GameRoom.CurrentRoom.Metadata.GetString("scene", string.Empty);
            if (track.Length > 0)
            {
                raceStarted = true;
                GameManager.Multiplayer(GameManager.RaceType.RACINGLEAGUE, track);
            }
        }
    }

    public void StartMatchmaking()
    {
        IsMatchmaking = true;
        SearchTime = 0f;
        if (OnMatchmakingStart != null)
        {
            OnMatchmakingStart();
        }
        RequestMatch();
    }

    /// <summary>
    /// Stops the search: no more requests, and the server takes the player out of its game.
    /// </summary>
    public void CancelMatchmaking()
    {
        IsMatchmaking = false;
        CancelInvoke("RequestMatch");
        Backend.Instance.CancelMatchmaking(null);
    }

    private void RequestMatch()
    {
        Backend.Instance.Matchmaking(response =>
        {
            if (!IsMatchmaking)
            {
                return;
            }
            JsonObject match = response.success ? response.json.GetJson("match") : new JsonObject();
            string server = match.GetString("server", string.Empty);
            if (server.Length == 0)
            {
                Invoke("RequestMatch", GameConfig.MatchMakingTime);
                return;
            }
            IsMatchmaking = false;
            MatchFound = true;
            IsMatchmakingMode = true;
            TcpServerDomain = server;
            HttpServerDomain = TcpServerDomain;
            GameId = match.GetString("game_id", string.Empty);
            LastJoinedRoom = GameId;
            List<string> players = new List<string>();
            foreach (object device in match.GetArray("players"))
            {
                players.Add(device.ToString());
            }
            PlayerList = players.ToArray();
            MultiplayerHelper.JoinRoom(null, GameId, 1, GameConfig.HTTP_JoinOrCreateRoom);
        });
    }

    /// <summary>
    /// The room was left or could not be joined: the next MATCHMAKING opening searches again.
    /// </summary>
    private void ResetMatch()
    {
        IsMatchmaking = false;
        MatchFound = false;
        IsMatchmakingMode = false;
        raceStarted = false;
    }
}
