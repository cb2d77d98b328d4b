using System;
using System.Collections.Generic;
using SimpleJson;
using UnityEngine;

/// <summary>
/// A racer in the current room: the local player (Me), an offline bot, an online player or an
/// online bot that the master drives. What other clients must see lives in Metadata: "username",
/// "car", "skin", "rank", "league", "device", "facebook", "social", "difficulty", "time",
/// "isReady", "isReadyCustomRace" and, for the master, "bots".
/// </summary>
public class MyPlayer : MultiplayerMetadata
{
    public enum Type
    {
        PLAYER,
        BOT,
        ONLINE_PLAYER,
        ONLINE_BOT
    }

    /// <summary>
    /// The local player. Offline rooms give it ID 1.
    /// </summary>
    public static MyPlayer Me = new MyPlayer(Type.PLAYER) { ID = 1 };

    public MyPlayer(Type type)
    {
        PlayerType = type;
        IncludePlayersInData = new List<MyPlayer>();
        IsConnected = true;
        TotalTime = -1f;
    }

    public Type PlayerType { get; private set; }

    public int ID { get; set; }

    private string deviceId;

    /// <summary>
    /// For Me, the backend's device id until one is set.
    /// </summary>
    public string DeviceID
    {
        get
        {
            if (deviceId == null && IsMe && Backend.Instance != null)
            {
                return Backend.Instance.myDevice;
            }
            return deviceId;
        }
        set { deviceId = value; }
    }

    public ArcadeCarController Car { get; set; }

    public CarProperties.Values Upgrades { get; set; }

    /// <summary>
    /// Settings of an offline bot.
    /// </summary>
    public AIDef botDef;

    /// <summary>
    /// Other players whose car data this player sends with its own (the master's bots).
    /// </summary>
    public List<MyPlayer> IncludePlayersInData { get; set; }

    public bool IsConnected { get; set; }

    public int DeltaRank { get; set; }

    /// <summary>
    /// Finishing place, 0 for the winner.
    /// </summary>
    public int Placement { get; set; }

    public string Username
    {
        get { return Metadata.GetString("username", "Player"); }
        set { SetMetadataItem("username", value); }
    }

    public string CarName
    {
        get { return Metadata.GetString("car", string.Empty); }
        set { SetMetadataItem("car", value); }
    }

    /// <summary>
    /// The skin's uniqueID.
    /// </summary>
    public string CarSkin
    {
        get { return Metadata.GetString("skin", string.Empty); }
        set { SetMetadataItem("skin", value); }
    }

    public int Rank
    {
        get { return Metadata.GetInt("rank", 0); }
        set { SetMetadataItem("rank", value); }
    }

    public int LeagueNumber
    {
        get { return Metadata.GetInt("league", 0); }
        set { SetMetadataItem("league", value); }
    }

    public string Facebook
    {
        get { return Metadata.GetString("facebook", string.Empty); }
    }

    public string Social
    {
        get { return Metadata.GetString("social", string.Empty); }
    }

    /// <summary>
    /// Race time; negative until the player finishes.
    /// </summary>
    public float TotalTime
    {
        get { return Metadata.GetFloat("time", -1f); }
        set { SetMetadataItem("time", value); }
    }

    public bool IsFinished
    {
        get { return TotalTime >= 0f; }
    }

    public bool IsReadyToRace
    {
        get { return Metadata.GetBool("isReady", false); }
        set { SetMetadataItem("isReady", value); }
    }

    public bool IsReadyForCustomRace
    {
        get { return Metadata.GetBool("isReadyCustomRace", false); }
        set { SetMetadataItem("isReadyCustomRace", value); }
    }

    public bool IsMe
    {
        get { return this == Me; }
    }

    public bool IsMaster
    {
        get { return GameRoom.CurrentRoom != null && GameRoom.CurrentRoom.MasterClient == this; }
    }

    public bool IsMultiplayerBot
    {
        get { return PlayerType == Type.ONLINE_BOT; }
    }

    /// <summary>
    /// Driven on this device: Me, offline bots, and online bots while Me is the master.
    /// </summary>
    public bool IsLocal
    {
        get { return IsMe || PlayerType == Type.BOT || (IsMultiplayerBot && Me.IsMaster); }
    }

    /// <summary>
    /// Publishes who this player is: name, car, skin, rank, league and accounts.
    /// </summary>
    public void SetBasicMetadata()
    {
        Profile profile = Profile.GetProfile();
        StoredCar car = CarManager.Instance.GetSelectedCar();
        Username = profile.GetUsername();
        CarName = car.prefabName;
        CarSkin = car.GetSelectedSkin().uniqueID;
        Upgrades = CarManager.Instance.GetUpgrades(car.prefabName);
        Rank = Singleton<NetCacheDataManager>.Instance.getRank();
        LeagueNumber = LeagueManager.Instance.GetLeagueID(Rank);
        SetMetadataItem("device", DeviceID);
        SetMetadataItem("facebook", profile.profile.GetString("facebook", string.Empty));
        SetMetadataItem("social", profile.profile.GetString("social", string.Empty));
    }

    /// <summary>
    /// Forgets the last race: time and ready flag.
    /// </summary>
    public void ClearMetadata()
    {
        TotalTime = -1f;
        IsReadyToRace = false;
    }

    protected override bool CanEditMetadata()
    {
        return IsLocal;
    }

    protected override void UploadMetadata()
    {
        MultiplayerHelper.UpdatePlayerMetadata();
    }

    protected override void MetadataChanged(string key)
    {
        // Player keys are read when needed; nothing listens for single changes.
    }

    public override string ToString()
    {
        return "[" + PlayerType + " " + ID + " " + Username + "]";
    }

    /// <summary>
    /// A custom race bot: the local player's car, rank and full difficulty.
    /// </summary>
    public static MyPlayer CreateMultiplayerBot(int id, string name)
    {
        StoredCar car = CarManager.Instance.FindCar(string.IsNullOrEmpty(Me.CarName) ? CarManager.startingCar : Me.CarName);
        return CreateMultiplayerBot(id, name, Me.Rank, car, 1f);
    }

    public static MyPlayer CreateMultiplayerBot(int id, string name, int rank, StoredCar car, float difficulty)
    {
        MyPlayer bot = new MyPlayer(Type.ONLINE_BOT);
        bot.ID = id;
        bot.Username = name;
        bot.Rank = rank;
        bot.CarName = car.prefabName;
        bot.CarSkin = car.GetSelectedSkin().uniqueID;
        bot.Upgrades = CarManager.Instance.GetUpgrades(car.prefabName, difficulty);
        bot.SetMetadataItem("difficulty", difficulty);
        return bot;
    }

    /// <summary>
    /// The master uploads the metadata of every changed online bot.
    /// </summary>
    public static void UpdateBotMetadata()
    {
        if (GameRoom.CurrentRoom == null || !Me.IsMaster)
        {
            return;
        }
        foreach (MyPlayer bot in GameRoom.CurrentRoom.GetMultiplayerBots())
        {
            if (bot.HasChanged)
            {
                bot.UpdateMetadata();
            }
        }
    }

    /// <summary>
    /// The master publishes the bot list ("bots": [{id, username, car, skin, rank, difficulty}])
    /// in its own metadata and sends the bots' car data with its own.
    /// </summary>
    public static void UpdateMasterBotMetadata()
    {
        if (GameRoom.CurrentRoom == null || !Me.IsMaster)
        {
            return;
        }
        JsonArray bots = new JsonArray();
        foreach (MyPlayer bot in GameRoom.CurrentRoom.GetMultiplayerBots())
        {
            bots.Add(new JsonObject
            {
                { "id", bot.ID },
                { "username", bot.Username },
                { "car", bot.CarName },
                { "skin", bot.CarSkin },
                { "rank", bot.Rank },
                { "difficulty", bot.Metadata.GetFloat("difficulty", 1f) }
            });
        }
        Me.SetMetadataItem("bots", bots);
        Me.IncludePlayersInData = GameRoom.CurrentRoom.GetMultiplayerBots();
        UpdateBotMetadata();
    }
}
