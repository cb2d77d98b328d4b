// Stand-in for the game's room servers: the room service (GameConfig's HTTP codes 1-7 on POST /room,
// the room side of the WebSocket codes through SocketRoutes' handlers) and the room chat on TCP,
// state in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace GameServer
{
    public sealed partial class Server
    {
        /// <summary>The chat service's TCP port on 127.0.0.1.</summary>
        public int ChatPort { get; private set; }

        private sealed class Room
        {
            public string Id;
            public int MaxPlayers = 8;
            public JsonObject Metadata = new JsonObject();
            public readonly List<RoomPlayer> Players = new List<RoomPlayer>();
            public int Master;
            public long Created;
            public readonly HashSet<string> KickedDevices = new HashSet<string>();
        }

        private sealed class RoomPlayer
        {
            public int UserId;
            public string Device;
            public byte Slot;
            public Room Room;
            public JsonObject Metadata = new JsonObject();
            public SocketSession Session;
        }

        /// <summary>Rooms by region (the host's first label less "ws"/"tt") and id.</summary>
        private readonly Dictionary<string, Dictionary<string, Room>> rooms = new Dictionary<string, Dictionary<string, Room>>();
        private readonly Dictionary<int, RoomPlayer> roomPlayers = new Dictionary<int, RoomPlayer>();
        private int nextUserId = 1000000;

        partial void MapRoomRoutes()
        {
            var chat = new ChatService();
            AddService(chat);
            ChatPort = chat.Port;
            Map("POST", "/room", RoomCall);
            MapRoomSocket();
        }

        /// <summary>
        /// GameConfig's HTTP codes: body {codeId, roomId, device, userId, maxPlayers}; the answer {codeId,
        /// code (0 ok, negative the reason), roomId, userId, playerId, create}, the list for 3 and the
        /// UDP address for 5.
        /// </summary>
        private Reply RoomCall(Call call)
        {
            JsonNode body = call.Json ?? new JsonObject();
            int codeId = (int?)body["codeId"] ?? 0;
            string roomId = (string)body["roomId"] ?? string.Empty;
            string device = (string)body["device"] ?? string.Empty;
            string region = call.Host.Split('.')[0];
            region = region.EndsWith("tt") ? region.Substring(0, region.Length - 2) : region;
            region = region.EndsWith("ws") ? region.Substring(0, region.Length - 2) : region;
            if (!rooms.TryGetValue(region, out var regionRooms)) rooms[region] = regionRooms = new Dictionary<string, Room>();
            var reply = new JsonObject { ["codeId"] = codeId, ["code"] = 0 };
            // The account's player id, unless none was given; a user is in one room at a time.
            int userId = (int?)body["userId"] ?? 0;
            if (codeId != 3 && codeId != 5 && roomPlayers.TryGetValue(userId, out RoomPlayer old)) LeaveRoom(old);
            regionRooms.TryGetValue(roomId, out Room room);
            switch (codeId)
            {
                case 1: // create
                case 2: // join
                case 6: // join or create
                case 7: // quick join or create
                    if (codeId == 7)
                    {
                        room = regionRooms.Values.FirstOrDefault(r => JoinError(r, device) == 0 && (bool?)r.Metadata["visible"] != false) ?? room;
                    }
                    if (codeId == 1 && room != null) return Reply.Json(new JsonObject { ["codeId"] = codeId, ["code"] = -2 });
                    if (room == null && codeId != 2)
                    {
                        if (roomId.Length == 0) roomId = "room" + (++nextUserId);
                        room = new Room { Id = roomId, Created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
                        room.MaxPlayers = codeId == 7 ? 8 : Math.Clamp((int?)body["maxPlayers"] ?? 8, 1, 8);
                        regionRooms[roomId] = room;
                    }
                    int error = room == null ? -1 : JoinError(room, device);
                    if (error != 0) return Reply.Json(new JsonObject { ["codeId"] = codeId, ["code"] = error });
                    var player = new RoomPlayer { UserId = userId > 0 ? userId : ++nextUserId, Device = device, Room = room };
                    while (room.Players.Any(p => p.Slot == player.Slot)) player.Slot++;
                    if (room.Players.Count == 0) room.Master = player.UserId;
                    MeetInRoom(room.Players.Select(p => p.UserId), player.UserId);
                    room.Players.Add(player);
                    roomPlayers[player.UserId] = player;
                    reply["roomId"] = room.Id;
                    reply["userId"] = player.UserId;
                    reply["playerId"] = player.Slot;
                    reply["create"] = room.Created;
                    break;
                case 3: // list
                    var list = new JsonArray();
                    foreach (Room r in regionRooms.Values.Where(r => (bool?)r.Metadata["visible"] != false))
                    {
                        list.Add(new JsonObject { ["roomId"] = r.Id, ["players"] = r.Players.Count, ["maxPlayers"] = r.MaxPlayers, ["metadata"] = r.Metadata.DeepClone() });
                    }
                    reply["rooms"] = list;
                    reply["online"] = regionRooms.Values.Sum(r => r.Players.Count);
                    break;
                case 4: // exit (done above)
                    break;
                case 5: // UDP address
                    reply["udpHost"] = "127.0.0.1";
                    reply["udpPort"] = UdpPort;
                    break;
                default:
                    reply["code"] = -1;
                    break;
            }
            return Reply.Json(reply);
        }

        /// <summary>-3 full, -4 closed, -7 kicked from it, 0 may join.</summary>
        private static int JoinError(Room room, string device)
        {
            if (room.Players.Count >= room.MaxPlayers) return -3;
            if ((bool?)room.Metadata["open"] == false) return -4;
            if (room.KickedDevices.Contains(device)) return -7;
            return 0;
        }

        private void LeaveRoom(RoomPlayer player)
        {
            Room room = player.Room;
            if (!room.Players.Remove(player)) return;
            roomPlayers.Remove(player.UserId);
            if (room.Players.Count == 0)
            {
                foreach (var regionRooms in rooms.Values) regionRooms.Remove(room.Id);
                return;
            }
            Broadcast(room, null, 9, Id(player.UserId));
            if (room.Master == player.UserId)
            {
                room.Master = room.Players[0].UserId;
                Broadcast(room, null, 10, new byte[] { 1 }.Concat(Id(room.Master)).ToArray());
            }
        }

        private static byte[] Id(int userId)
        {
            return BitConverter.GetBytes((long)userId);
        }

        private static byte[] Text(JsonNode json)
        {
            return Encoding.UTF8.GetBytes(json.ToJsonString());
        }

        private static void Broadcast(Room room, RoomPlayer except, short code, byte[] payload)
        {
            foreach (RoomPlayer p in room.Players)
            {
                if (p != except && p.Session != null) p.Session.Send(code, payload);
            }
        }

        private static byte[] PlayerData(RoomPlayer player)
        {
            return Text(new JsonObject { ["userId"] = player.UserId, ["metadata"] = player.Metadata.DeepClone() });
        }

        /// <summary>
        /// The room side of the WebSocket session ("/?userId=" the HTTP join gave). Its first frame, 6
        /// (the player's slot), puts the session in the room: it hears who is in it (8, itself first),
        /// the master (10), the room data (2) and each player's data (4); the others hear 8 for it.
        /// Then 1 the room data (master only; the players in its "kicked" list may not come back)
        /// and 3 its own data go on to the others as 2 and 4; 2 and 4 ask for them. A closed session
        /// leaves the room.
        /// </summary>
        private void MapRoomSocket()
        {
            SocketHandlers[6] = (session, payload) => // GetPlayerId
            {
                if (session.State == null && int.TryParse(session.Call.Query.GetValueOrDefault("userId"), out int userId)
                    && roomPlayers.TryGetValue(userId, out RoomPlayer joined) && joined.Session == null)
                {
                    session.State = joined;
                    joined.Session = session;
                    Room joinedRoom = joined.Room;
                    session.Send(8, Id(userId));
                    foreach (RoomPlayer p in joinedRoom.Players.Where(p => p != joined)) session.Send(8, Id(p.UserId));
                    session.Send(10, new byte[] { 1 }.Concat(Id(joinedRoom.Master)).ToArray());
                    session.Send(2, Text(joinedRoom.Metadata));
                    foreach (RoomPlayer p in joinedRoom.Players.Where(p => p != joined)) session.Send(4, PlayerData(p));
                    Broadcast(joinedRoom, joined, 8, Id(userId));
                }
                if (InRoom(session) is RoomPlayer player) session.Send(6, new[] { player.Slot });
            };
            SocketHandlers[1] = (session, payload) => // WriteRoomData
            {
                if (!(InRoom(session) is RoomPlayer player)) return;
                Room room = player.Room;
                bool master = room.Master == player.UserId;
                if (master && JsonNode.Parse(payload) is JsonObject roomData)
                {
                    foreach (JsonNode id in roomData["kicked"] as JsonArray ?? new JsonArray())
                    {
                        RoomPlayer kicked = room.Players.FirstOrDefault(p => p.UserId == (int)id);
                        if (kicked != null) room.KickedDevices.Add(kicked.Device);
                    }
                    room.Metadata = roomData;
                    Broadcast(room, player, 2, Text(room.Metadata));
                }
                session.Send(1, new byte[] { (byte)(master ? 1 : 0) });
            };
            SocketHandlers[2] = (session, payload) => // GetRoomData
            {
                if (InRoom(session) is RoomPlayer player) session.Send(2, Text(player.Room.Metadata));
            };
            SocketHandlers[3] = (session, payload) => // WritePlayerData
            {
                if (!(InRoom(session) is RoomPlayer player)) return;
                if (JsonNode.Parse(payload) is JsonObject data) player.Metadata = data;
                Broadcast(player.Room, player, 4, PlayerData(player));
                session.Send(3, new byte[] { 1 });
            };
            SocketHandlers[4] = (session, payload) => // GetPlayerData
            {
                if (!(InRoom(session) is RoomPlayer player)) return;
                foreach (RoomPlayer p in player.Room.Players.Where(p => p != player)) session.Send(4, PlayerData(p));
            };
            SocketClosed += session =>
            {
                if (InRoom(session) is RoomPlayer player) LeaveRoom(player);
            };
        }

        /// <summary>The session's player while it is in its room (not after it left or joined another).</summary>
        private RoomPlayer InRoom(SocketSession session)
        {
            return session.State is RoomPlayer player && player.Session == session && roomPlayers.GetValueOrDefault(player.UserId) == player ? player : null;
        }
    }

    /// <summary>
    /// Room chat: frames are lines of JSON {"room", "message"}. PROP (the client's data) and PNG
    /// join the room, LVE leaves it, INFO asks for its clients; each join or leave sends the room's
    /// members INFO {clients: [their data]}. A message without a command goes to every member.
    /// </summary>
    public sealed class ChatService : IDisposable
    {
        private sealed class Peer
        {
            public TcpClient Client;
            public readonly Dictionary<string, JsonObject> Rooms = new Dictionary<string, JsonObject>();
        }

        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<Peer> peers = new List<Peer>();

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public ChatService()
        {
            listener.Start();
            Task.Run(Accept);
        }

        private async Task Accept()
        {
            try
            {
                while (true)
                {
                    var peer = new Peer { Client = await listener.AcceptTcpClientAsync() };
                    lock (peers) peers.Add(peer);
                    _ = Task.Run(() => Read(peer));
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        private void Read(Peer peer)
        {
            try
            {
                var reader = new StreamReader(peer.Client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length > 0) Handle(peer, JsonNode.Parse(line).AsObject());
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is System.Text.Json.JsonException)
            {
            }
            lock (peers)
            {
                peers.Remove(peer);
                foreach (string room in peer.Rooms.Keys.ToList()) Leave(peer, room);
            }
            peer.Client.Close();
        }

        private void Handle(Peer peer, JsonObject frame)
        {
            string room = (string)frame["room"] ?? string.Empty;
            JsonObject message = frame["message"] as JsonObject ?? new JsonObject();
            string command = (string)message["command"] ?? string.Empty;
            lock (peers)
            {
                switch (command)
                {
                    case "PROP":
                        JsonObject data = (JsonObject)message.DeepClone();
                        data.Remove("command");
                        peer.Rooms[room] = data;
                        SendInfo(room, Members(room));
                        break;
                    case "PNG":
                        if (!peer.Rooms.ContainsKey(room)) peer.Rooms[room] = new JsonObject();
                        SendInfo(room, Members(room));
                        break;
                    case "LVE":
                        Leave(peer, room);
                        break;
                    case "INFO":
                        SendInfo(room, new[] { peer });
                        break;
                    case "":
                        foreach (Peer member in Members(room)) Send(member, frame);
                        break;
                }
            }
        }

        private IEnumerable<Peer> Members(string room)
        {
            return peers.Where(p => p.Rooms.ContainsKey(room)).ToList();
        }

        private void Leave(Peer peer, string room)
        {
            if (peer.Rooms.Remove(room)) SendInfo(room, Members(room));
        }

        private void SendInfo(string room, IEnumerable<Peer> to)
        {
            var clients = new JsonArray();
            foreach (Peer member in Members(room)) clients.Add(member.Rooms[room].DeepClone());
            var frame = new JsonObject { ["room"] = room, ["message"] = new JsonObject { ["command"] = "INFO", ["clients"] = clients } };
            foreach (Peer member in to) Send(member, frame);
        }

        private static void Send(Peer peer, JsonObject frame)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(frame.ToJsonString() + "\n");
            try
            {
                peer.Client.GetStream().Write(bytes, 0, bytes.Length);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
        }

        public void Dispose()
        {
            listener.Stop();
            lock (peers)
            {
                foreach (Peer peer in peers) peer.Client.Close();
            }
        }
    }
}
