using System;
using System.Collections.Generic;
using System.Text;
using ALRALOR;
using SimpleJson;
using UnityEngine;

/// <summary>
/// The network side of MultiplayerHelper: it answers its *Func events through NetHandler (the room
/// service's HTTP codes, then the room's WebSocket session on the OutSide loop and, once in the
/// room, its UDP session) and reports back through the _On* methods. One lives with the persistent
/// objects of the init scene.
/// </summary>
public class MultiplayerTransport : MonoBehaviour
{
    private const string Loop = GameConfig.WS_Skidstorm_OutSide;

    public static MultiplayerTransport Instance;

    /// <summary>
    /// Seconds between server time requests, which also measure the ping.
    /// </summary>
    public float pingInterval = 1f;

    private string roomId;

    /// <summary>
    /// The id the room service gave MyPlayer.Me; 0 while not in a room session.
    /// </summary>
    private int userId;

    private float pingTimer;

    private float pingSentAt;

    private void Awake()
    {
        if (Instance != null)
        {
            return;
        }
        Instance = this;
        MultiplayerHelper.JoinRoomFunc += JoinRoom;
        MultiplayerHelper.DisconnectFunc += Disconnect;
        MultiplayerHelper.GetRoomListFunc += GetRoomList;
        MultiplayerHelper.UpdatePlayerMetadataFunc += SendPlayerData;
        MultiplayerHelper.UpdateRoomMetadataFunc += SendRoomData;
        NetHandler.OnConnected += OnConnected;
        NetHandler.OnConnectionFailed += OnConnectionFailed;
        NetHandler.OnConnectionDropped += OnConnectionDropped;
        EventDispatcher.Instance.AddEventListener(GameConfig.ON_SOCKET_OUTSIDE_RECEIVE_DADA, OnReceive);
    }

    private void OnDestroy()
    {
        if (Instance != this)
        {
            return;
        }
        Instance = null;
        MultiplayerHelper.JoinRoomFunc -= JoinRoom;
        MultiplayerHelper.DisconnectFunc -= Disconnect;
        MultiplayerHelper.GetRoomListFunc -= GetRoomList;
        MultiplayerHelper.UpdatePlayerMetadataFunc -= SendPlayerData;
        MultiplayerHelper.UpdateRoomMetadataFunc -= SendRoomData;
        NetHandler.OnConnected -= OnConnected;
        NetHandler.OnConnectionFailed -= OnConnectionFailed;
        NetHandler.OnConnectionDropped -= OnConnectionDropped;
        EventDispatcher.Instance.RemoveEventListener(GameConfig.ON_SOCKET_OUTSIDE_RECEIVE_DADA, OnReceive);
    }

    /// <summary>
    /// In a room, asks for the server time every pingInterval; the answer sets Ping and ServerTime.
    /// </summary>
    private void Update()
    {
        if (!MultiplayerHelper.IsInRoom || userId == 0)
        {
            return;
        }
        pingTimer += Time.deltaTime;
        if (pingTimer >= pingInterval)
        {
            pingTimer = 0f;
            pingSentAt = Time.realtimeSinceStartup;
            Send(GameConfig.WS_GetNetTime, new byte[0]);
        }
    }

    /// <summary>
    /// keyType is the HTTP code (6 join or create, 7 quick join). A refusal reports the service's
    /// code; the join completes when the session reports this player in the room.
    /// </summary>
    private void JoinRoom(string room, int keyType)
    {
        Post(keyType, room, reply =>
        {
            int code = reply.GetInt("code", -1);
            if (code != 0)
            {
                JoinFailed(code);
                return;
            }
            roomId = reply.GetString("roomId", room);
            userId = reply.GetInt("userId", 0);
            MyPlayer.Me.ID = userId;
            // A quick join may land in another room than the one asked for.
            if (roomId != GameRoom.CurrentRoom.ID)
            {
                GameRoom.CurrentRoom = new GameRoom(roomId);
            }
            NetHandler.Instance.ConnectWs(GameConfig.GetSocketUrl(MultiplayerHelper.CurrentRegion) + "/?userId=" + userId, Loop);
        });
    }

    /// <summary>
    /// The custom lobby also hears the service's reason (0 when the session failed).
    /// </summary>
    private static void JoinFailed(int code)
    {
        MultiplayerHelper._OnJoinRoomFailed();
        if (MultiplayerHelper.JoinRoomType == 2)
        {
            MultiplayerHelper._OnJoinCustomLobby(false, code);
        }
    }

    /// <summary>
    /// Leaves the room on the service and closes the session; nothing to do outside a session.
    /// </summary>
    private void Disconnect()
    {
        if (userId == 0)
        {
            return;
        }
        Post(GameConfig.HTTP_ExitRoom, roomId, reply => { });
        userId = 0;
        NetHandler.Instance.DisconnectWs(Loop);
        NetHandler.Instance.disconnectUdp(GameConfig.UDP_Skidstorm);
    }

    /// <summary>
    /// Asks the room service for the room's UDP address and connects the UDP loop to it.
    /// </summary>
    private void ConnectUdp()
    {
        Post(GameConfig.HTTP_GetUDPUrl, roomId, reply =>
        {
            if (reply.GetInt("code", -1) == 0 && userId != 0)
            {
                NetHandler.Instance.connectUdp(reply.GetString("udpHost", string.Empty), reply.GetInt("udpPort", 0), GameConfig.UDP_Skidstorm);
            }
        });
    }

    private void GetRoomList()
    {
        string listRegion = MultiplayerHelper.CurrentRegion;
        Post(GameConfig.HTTP_GetRoonList, string.Empty, reply =>
        {
            MultiplayerHelper.Rooms.Clear();
            foreach (JsonObject item in reply.GetArray("rooms"))
            {
                GameRoom room = new GameRoom(item.GetString("roomId", string.Empty));
                room.SetMetadata(item.GetJson("metadata"));
                MultiplayerHelper.Rooms.Add(room);
            }
            MultiplayerHelper.OnlinePlayerCount = reply.GetInt("online", 0);
            MultiplayerHelper._OnRoomsUpdated(listRegion);
        });
    }

    private void SendPlayerData()
    {
        Send(GameConfig.WS_WritePlayerData, Encoding.UTF8.GetBytes(MyPlayer.Me.Metadata.ToString()));
    }

    private void SendRoomData()
    {
        Send(GameConfig.WS_WriteRoomData, Encoding.UTF8.GetBytes(GameRoom.CurrentRoom.Metadata.ToString()));
    }

    private void Send(int code, byte[] payload)
    {
        byte[] frame = new byte[payload.Length + 2];
        BitConverter.GetBytes((short)code).CopyTo(frame, 0);
        payload.CopyTo(frame, 2);
        NetHandler.Instance.postWsTask(Loop, frame, frame.Length, true);
    }

    /// <summary>
    /// One room service request: the body {codeId, roomId, device, userId (the account's player id),
    /// maxPlayers}; the callback gets the answer, or {} when the request failed.
    /// </summary>
    private void Post(int code, string room, Action<JsonObject> callback)
    {
        JsonObject body = new JsonObject
        {
            { "codeId", code },
            { "roomId", room },
            { "device", MyPlayer.Me.DeviceID },
            { "userId", MyPlayer.Me.ID },
            { "maxPlayers", GameRoom.CurrentRoom != null ? GameRoom.CurrentRoom.MaxPlayers : 8 }
        };
        NetHandler.Instance.StartHttp();
        NetHandler.Instance.postHttpTask(GameConfig.Http_Skidstorm, EHttpType.POST, GameConfig.GetHttpUrl(MultiplayerHelper.CurrentRegion) + "/room", body.ToString(), resp =>
        {
            callback(resp.bSuc ? Encoding.UTF8.GetString(resp.aContent, 0, resp.nContentLen).ToJson() : new JsonObject());
        });
    }

    /// <summary>
    /// The session is open: asking for this player's slot puts it in the room.
    /// </summary>
    private void OnConnected(string loop, float seconds)
    {
        if (loop == Loop && userId != 0)
        {
            Send(GameConfig.WS_GetPlayerId, new byte[0]);
        }
    }

    private void OnConnectionFailed(string loop, float seconds)
    {
        if (loop == Loop && userId != 0)
        {
            Post(GameConfig.HTTP_ExitRoom, roomId, reply => { });
            userId = 0;
            JoinFailed(0);
        }
    }

    private void OnConnectionDropped(string loop, string reason)
    {
        if (loop == Loop && userId != 0)
        {
            userId = 0;
            NetHandler.Instance.disconnectUdp(GameConfig.UDP_Skidstorm);
            MultiplayerHelper._OnConnectionDropped();
            MultiplayerHelper._OnDisconnected();
        }
    }

    /// <summary>
    /// The decoded frames of the room session (ReceiveSocketData's layout).
    /// </summary>
    private void OnReceive(object param)
    {
        ReceiveData data = (ReceiveData)param;
        if (userId == 0 || GameRoom.CurrentRoom == null)
        {
            return;
        }
        GameRoom room = GameRoom.CurrentRoom;
        MyPlayer player = room.FindPlayer(data.userId);
        switch (data.codeId)
        {
            case GameConfig.WS_PlayerIn:
                if (data.userId != MyPlayer.Me.ID)
                {
                    MultiplayerHelper._OnPlayerConnected(new MyPlayer(MyPlayer.Type.ONLINE_PLAYER) { ID = data.userId });
                    break;
                }
                MultiplayerHelper._OnJoinedRoom();
                ConnectUdp();
                if (MultiplayerHelper.JoinRoomType == 2)
                {
                    MultiplayerHelper._OnJoinCustomLobby(true, 0);
                }
                MultiplayerHelper._OnPlayerConnected(MyPlayer.Me);
                break;
            case GameConfig.WS_PlayerOut:
                if (player != null)
                {
                    MultiplayerHelper._OnPlayerDisconnected(player);
                }
                break;
            case GameConfig.WS_OnMasterChanged:
                if (player != null)
                {
                    MultiplayerHelper._OnMasterSwitched(player);
                }
                break;
            case GameConfig.WS_GetRoomData:
                if (!MyPlayer.Me.IsMaster)
                {
                    room.SetMetadata(data.content.ToJson());
                }
                break;
            case GameConfig.WS_GetPlayerData:
                JsonObject json = data.content.ToJson();
                player = room.FindPlayer(json.GetInt("userId", 0));
                if (player != null && !player.IsMe)
                {
                    player.SetMetadata(json.GetJson("metadata"));
                    player.DeviceID = player.Metadata.GetString("device", null);
                    if (player.IsMaster)
                    {
                        SyncBots(room, player.Metadata.GetArray("bots"));
                    }
                }
                break;
            case GameConfig.WS_GetNetTime:
                MultiplayerHelper.Ping = (int)((Time.realtimeSinceStartup - pingSentAt) * 1000f);
                MultiplayerHelper.ServerTime = data.time / 1000m;
                break;
        }
    }

    /// <summary>
    /// The master's "bots" list made the room's online bots, so a new master can take them over.
    /// </summary>
    private static void SyncBots(GameRoom room, JsonArray bots)
    {
        List<int> ids = new List<int>();
        foreach (JsonObject item in bots)
        {
            int id = item.GetInt("id", 0);
            ids.Add(id);
            MyPlayer bot = room.FindPlayer(id);
            if (bot == null)
            {
                bot = new MyPlayer(MyPlayer.Type.ONLINE_BOT) { ID = id };
                room.Players.Add(bot);
            }
            bot.SetMetadata(item);
        }
        room.Players.RemoveAll(p => p.IsMultiplayerBot && !ids.Contains(p.ID));
    }
}
