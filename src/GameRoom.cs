using System.Collections.Generic;
using SimpleJson;
using UnityEngine;

/// <summary>
/// The room being played: its players and the settings the master publishes in Metadata
/// ("name", "maxPlayers", "open", "visible", "spawnOrder", "kicked", "results", plus the race
/// keys "scene", "isRandom", "laps", "password").
/// </summary>
public class GameRoom : MultiplayerMetadata
{
    public static GameRoom CurrentRoom { get; set; }

    public GameRoom(string id)
    {
        ID = id;
        Players = new List<MyPlayer>();
        DisconnectedPlayers = new List<MyPlayer>();
    }

    public string ID { get; private set; }

    public List<MyPlayer> Players { get; set; }

    /// <summary>
    /// Players who left during the race; they still get results.
    /// </summary>
    public List<MyPlayer> DisconnectedPlayers { get; private set; }

    public MyPlayer MasterClient { get; set; }

    public string FriendlyName
    {
        get { return Metadata.GetString("name", string.Empty); }
        set { SetMetadataItem("name", value); }
    }

    public int MaxPlayers
    {
        get { return Metadata.GetInt("maxPlayers", 8); }
        set { SetMetadataItem("maxPlayers", value); }
    }

    public bool IsOpen
    {
        get { return Metadata.GetBool("open", true); }
        set { SetMetadataItem("open", value); }
    }

    public bool IsVisible
    {
        get { return Metadata.GetBool("visible", true); }
        set { SetMetadataItem("visible", value); }
    }

    /// <summary>
    /// The master's race results; null until the race ends.
    /// </summary>
    public JsonObject Results
    {
        get { return Metadata.ContainsKey("results") ? Metadata["results"] as JsonObject : null; }
        set { SetMetadataItem("results", value); }
    }

    public bool HasResults
    {
        get { return Results != null; }
    }

    /// <summary>
    /// Grid slot order set by the master in InitRoom; 0..MaxPlayers-1 until then.
    /// </summary>
    public int[] SpawnOrder
    {
        get
        {
            if (Metadata.ContainsKey("spawnOrder") && Metadata["spawnOrder"] is JsonArray)
            {
                JsonArray order = (JsonArray)Metadata["spawnOrder"];
                int[] result = new int[order.Count];
                for (int i = 0; i < order.Count; i++)
                {
                    result[i] = System.Convert.ToInt32(order[i]);
                }
                return result;
            }
            int[] identity = new int[MaxPlayers];
            for (int i = 0; i < identity.Length; i++)
            {
                identity[i] = i;
            }
            return identity;
        }
    }

    public int TotalPlayerCount
    {
        get { return Players.Count + DisconnectedPlayers.Count; }
    }

    public bool IsAllReadyForCustomRace
    {
        get { return Players.Count > 0 && Players.TrueForAll(p => p.IsReadyForCustomRace); }
    }

    public bool IsInited()
    {
        return Metadata.ContainsKey("spawnOrder");
    }

    /// <summary>
    /// The master shuffles the grid slots.
    /// </summary>
    public void InitRoom()
    {
        List<int> order = new List<int>();
        for (int i = 0; i < MaxPlayers; i++)
        {
            order.Insert(Random.Range(0, order.Count + 1), i);
        }
        JsonArray slots = new JsonArray();
        foreach (int slot in order)
        {
            slots.Add(slot);
        }
        SetMetadataItem("spawnOrder", slots);
    }

    public MyPlayer FindPlayer(int id)
    {
        return Players.Find(p => p.ID == id);
    }

    /// <summary>
    /// By device id.
    /// </summary>
    public MyPlayer FindPlayer(string device)
    {
        return Players.Find(p => p.DeviceID == device);
    }

    public List<MyPlayer> GetMultiplayerBots()
    {
        return Players.FindAll(p => p.IsMultiplayerBot);
    }

    public bool IsPlayerKicked(MyPlayer player)
    {
        JsonArray kicked = Metadata.ContainsKey("kicked") ? Metadata["kicked"] as JsonArray : null;
        if (kicked == null)
        {
            return false;
        }
        foreach (object id in kicked)
        {
            if (System.Convert.ToInt32(id) == player.ID)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Adds the player to the published kick list; the kicked client leaves when it sees it.
    /// </summary>
    public void KickPlayer(MyPlayer player)
    {
        if (IsPlayerKicked(player))
        {
            return;
        }
        JsonArray kicked = new JsonArray();
        if (Metadata.ContainsKey("kicked") && Metadata["kicked"] is JsonArray)
        {
            kicked.AddRange((JsonArray)Metadata["kicked"]);
        }
        kicked.Add(player.ID);
        SetMetadataItem("kicked", kicked);
        UpdateMetadata();
    }

    public void RemovePlayer(int id)
    {
        Players.RemoveAll(p => p.ID == id);
    }

    public void RemovePlayerInDisConnected(int id)
    {
        DisconnectedPlayers.RemoveAll(p => p.ID == id);
    }

    protected override bool CanEditMetadata()
    {
        return MyPlayer.Me.IsMaster;
    }

    protected override void UploadMetadata()
    {
        MultiplayerHelper.UpdateRoomMetadata();
    }

    protected override void MetadataChanged(string key)
    {
        // Room keys are read when needed; nothing listens for single changes.
    }
}
