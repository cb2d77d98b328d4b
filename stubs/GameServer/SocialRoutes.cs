// Stand-in for the game's backend, social area: profiles, friends (friend graph, lists, search, delete,
// room invites, players met in rooms), complaints against players and cheater reports.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    public sealed partial class PlayerRecord
    {
        /// <summary>The numbers (player.id) of the player's friends; friendship is mutual.</summary>
        public HashSet<int> Friends = new HashSet<int>();
        /// <summary>Room invites received: {from, roomId, time}.</summary>
        public List<JsonObject> RoomInvites = new List<JsonObject>();
        /// <summary>The numbers of the players met in rooms, the latest first, each once.</summary>
        public List<int> MetInRooms = new List<int>();
    }

    public sealed partial class Server
    {
        /// <summary>Complaints received: {type, from, roomId, players[{id, car, reason[]}], time}.</summary>
        public readonly List<JsonObject> Complaints = new List<JsonObject>();

        partial void MapSocialRoutes()
        {
            Map("POST", "/profile/update", call => WithCaller(call, p => UpdateProfile(p, call.Json as JsonObject)));
            Map("GET", "/profile/*", call => WithCaller(call, p => PlayerProfile(call.Path.Substring("/profile/".Length))));
            Map("POST", "/friends/update", call => WithCaller(call, p => UpdateFriendGraph(p, call.Json?["friends"] as JsonObject)));
            Map("GET", "/friends", call => WithCaller(call, p => Page(call, p.Friends.Select(ByNumber).Where(f => f != null).OrderByDescending(f => f.Rank))));
            Map("GET", "/friends/true", call => WithCaller(call, p => Page(call, p.Friends.Select(ByNumber).Where(f => f != null).OrderByDescending(f => f.LegendaryTrophies))));
            Map("GET", "/friend/list", call => WithCaller(call, p => Page(call, p.Friends.Select(n => ByNumber(n)))));
            Map("GET", "/friend/inviteList", call => WithCaller(call, p => Page(call, p.RoomInvites.Select(i => Number(i["from"])).Reverse().Distinct().Select(ByNumber))));
            Map("GET", "/friend/inviteClear", call => WithCaller(call, p => { p.RoomInvites.Clear(); return Ok(); }));
            Map("GET", "/room/recentlyPlayer/list", call => WithCaller(call, p => Page(call, p.MetInRooms.Select(ByNumber))));
            Map("GET", "/messages/clear", call => WithCaller(call, p => { p.Economy["messages"] = new JsonArray(); return Ok(); }));
            Map("POST", "/friend/searchByName", call => WithCaller(call, p => SearchByName(call, p)));
            Map("GET", "/friend/userInfo/*", call => WithCaller(call, p => Page(call, call.Path.Substring("/friend/userInfo/".Length).Split(',')
                .Select(s => int.TryParse(s, out int n) ? ByNumber(n) : null))));
            Map("POST", "/friend/delete", call => WithCaller(call, p => DeleteFriend(p, Number(call.Json?["id"]))));
            Map("POST", "/friend/inviteRoom", call => WithCaller(call, p => InviteToRoom(p, call.Json as JsonObject)));
            Map("POST", "/complaints", call => WithCaller(call, p => Complain(p, call.Json as JsonObject)));
            // A client that caught itself cheating is marked: its later requests are answered "you are cheat".
            Map("GET", "/cheater", call => WithCaller(call, p => { p.Cheater = true; return Ok(); }));
        }

        private Reply WithCaller(Call call, Func<PlayerRecord, Reply> handler)
        {
            PlayerRecord player = Caller(call, out Reply error);
            return player == null ? error : handler(player);
        }

        private PlayerRecord ByNumber(int number)
        {
            return Players.Values.FirstOrDefault(p => p.Number == number);
        }

        private static int Number(JsonNode node)
        {
            return node is JsonValue v && v.TryGetValue(out int n) ? n : -1;
        }

        /// <summary>Another player's profile, as the login gives the player (id, username, rank, profile ...) with "exp" for its economy.</summary>
        private Reply PlayerProfile(string device)
        {
            PlayerRecord other = Players.Values.FirstOrDefault(p => p.Device == device);
            if (other == null) return Error("unknown player");
            JsonObject info = PlayerJson(other);
            info.Remove("economy");
            info["exp"] = other.Economy?["xp"]?.DeepClone();
            return Ok(new JsonObject { ["player"] = info });
        }

        /// <summary>The account players of a room and the one who joined it meet each other.</summary>
        private void MeetInRoom(IEnumerable<int> members, int joined)
        {
            PlayerRecord player = ByNumber(joined);
            if (player == null) return;
            foreach (PlayerRecord other in members.Select(ByNumber).Where(p => p != null && p != player))
            {
                foreach (var (a, b) in new[] { (player, other), (other, player) })
                {
                    a.MetInRooms.Remove(b.Number);
                    a.MetInRooms.Insert(0, b.Number);
                }
            }
        }

        /// <summary>"username" is the player's name; every other key is kept in the profile object.</summary>
        private Reply UpdateProfile(PlayerRecord player, JsonObject fields)
        {
            if (fields == null) return Error("no profile");
            foreach (var pair in fields.ToList())
            {
                if (pair.Key == "username")
                {
                    string name = pair.Value?.ToString().Trim() ?? string.Empty;
                    if (name.Length == 0) return Error("empty username");
                    player.Username = name;
                }
                else
                {
                    player.Profile[pair.Key] = pair.Value?.DeepClone();
                }
            }
            return Ok(new JsonObject { ["profile"] = player.Profile.DeepClone() });
        }

        /// <summary>Players whose Google Play or Facebook id is in the uploaded lists become friends of the uploader.</summary>
        private Reply UpdateFriendGraph(PlayerRecord player, JsonObject friends)
        {
            if (friends == null) return Error("no friends");
            HashSet<string> social = Ids(friends["social"]), facebook = Ids(friends["facebook"]);
            int added = 0;
            foreach (PlayerRecord other in Players.Values)
            {
                bool known = (other.Social.Length > 0 && social.Contains(other.Social)) || (other.Facebook.Length > 0 && facebook.Contains(other.Facebook));
                if (known && other != player && player.Friends.Add(other.Number))
                {
                    other.Friends.Add(player.Number);
                    added++;
                }
            }
            return Ok(new JsonObject { ["added"] = added });
        }

        private static HashSet<string> Ids(JsonNode list)
        {
            return new HashSet<string>((list as JsonArray ?? new JsonArray()).Select(n => n?.ToString() ?? string.Empty));
        }

        private Reply SearchByName(Call call, PlayerRecord player)
        {
            string text = (call.Json?["username"]?.ToString() ?? string.Empty).Trim();
            if (text.Length == 0) return Error("empty search");
            return Page(call, Players.Values.Where(p => p != player && p.Username.Contains(text, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Number));
        }

        private Reply DeleteFriend(PlayerRecord player, int number)
        {
            if (!player.Friends.Remove(number)) return Error("not a friend");
            ByNumber(number)?.Friends.Remove(player.Number);
            return Ok();
        }

        private Reply InviteToRoom(PlayerRecord player, JsonObject body)
        {
            PlayerRecord friend = ByNumber(Number(body?["id"]));
            string room = body?["roomId"]?.ToString();
            if (friend == null || !player.Friends.Contains(friend.Number)) return Error("not a friend");
            if (string.IsNullOrEmpty(room)) return Error("no room");
            friend.RoomInvites.Add(new JsonObject { ["from"] = player.Number, ["roomId"] = room, ["time"] = Now() });
            return Ok();
        }

        /// <summary>A complaint comes from the caller itself and names at least one other player, each with a reason.</summary>
        private Reply Complain(PlayerRecord player, JsonObject body)
        {
            JsonArray players = body?["content"]?["players"] as JsonArray;
            if (Number(body?["submitPlayerId"]) != player.Number) return Error("not your complaint");
            if (players == null || players.Count == 0) return Error("no players");
            foreach (JsonNode accused in players)
            {
                if (ByNumber(Number(accused?["id"])) == null || !(accused["reason"] is JsonArray reasons) || reasons.Count == 0)
                    return Error("bad complaint");
            }
            Complaints.Add(new JsonObject
            {
                ["type"] = Number(body["type"]),
                ["from"] = player.Number,
                ["roomId"] = body["content"]["roomId"]?.ToString() ?? string.Empty,
                ["players"] = players.DeepClone(),
                ["time"] = Now()
            });
            return Ok();
        }

        /// <summary>The players as the friend screens read them, paged by the offset and limit of the query.</summary>
        private Reply Page(Call call, IEnumerable<PlayerRecord> players)
        {
            int offset = call.Query.TryGetValue("offset", out string o) && int.TryParse(o, out int a) ? a : 0;
            int limit = call.Query.TryGetValue("limit", out string l) && int.TryParse(l, out int b) ? b : 100;
            var data = new JsonArray();
            foreach (PlayerRecord p in players.Where(p => p != null).Skip(offset).Take(limit))
            {
                data.Add(new JsonObject
                {
                    ["id"] = p.Number,
                    ["username"] = p.Username,
                    ["rank"] = p.Rank,
                    ["level"] = p.Economy?["xp"]?["level"]?.GetValue<int>() ?? 1,
                    // SocialActState: 1001 in the menus for a player with a session, else 0 offline.
                    ["status"] = string.IsNullOrEmpty(p.Token) ? 0 : 1001
                });
            }
            return Ok(new JsonObject { ["data"] = data });
        }
    }
}
