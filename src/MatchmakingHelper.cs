using System;

/// <summary>
/// State of the online matchmaking search: the found game, its players and the room server
/// domains that GameConfig connects to while IsMatchmakingMode is set.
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
}
