// Stand-in for the game's backend, account area: login, signed credentials, account state, offline
// sync, cloud saves, scores, rankings, news, version checks, matchmaking, linked accounts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GameServer
{
    public sealed partial class PlayerRecord
    {
        /// <summary>The numeric id the client reads as player.id.</summary>
        public int Number;
        public string Facebook = string.Empty;
        public string Social = string.Empty;
        public string Username = "Player";
        /// <summary>The session ("scene") of the last real login; another session's requests get ACCOUNT_IN_USE.</summary>
        public string Session = string.Empty;
        public bool Banned;
        public bool Cheater;
        public int Rank;
        public int LegendaryTrophies;
        public int Wins;
        public int GamesPlayed;
        public string DailyChallenge = string.Empty;
        public long Created;
        public long LastLogin;
        /// <summary>The player's economy in the form the client's login reply carries (economy.writeToJson).</summary>
        public JsonObject Economy;
        /// <summary>The "profile" object of the login reply (car, skin, facebook, social, ...).</summary>
        public JsonObject Profile = new JsonObject();
        /// <summary>The cloud save: LZF bytes as the client sent them, and their version.</summary>
        public byte[] Save;
        public int SaveVersion;
    }

    public sealed partial class Server
    {
        /// <summary>The salt of the signed credentials (Backend.requestSalt); empty as the client's default.</summary>
        public string RequestSalt = string.Empty;
        /// <summary>Client versions below LatestVersion are told isOldVersion, below MinimumVersion forceUpdate.</summary>
        public string LatestVersion = "0";
        public string MinimumVersion = "0";
        /// <summary>XP the first level needs, for a new player's economy.</summary>
        public int FirstLevelXP = 100;

        private int nextPlayerNumber = 1;

        partial void MapAccountRoutes()
        {
            MapAny("/newlogin", call => Login(call, true));
            MapAny("/login", call => Login(call, false));
        }

        /// <summary>The client sends a request without a body as GET, with one as POST.</summary>
        private void MapAny(string path, Func<Call, Reply> handler)
        {
            Map("GET", path, handler);
            Map("POST", path, handler);
        }

        /// <summary>The signed credentials of the "login" header, checked; null when missing or not signed right.</summary>
        private JsonObject Credentials(Call call)
        {
            JsonObject login;
            try { login = JsonNode.Parse(call.Header("login") ?? string.Empty) as JsonObject; }
            catch (System.Text.Json.JsonException) { return null; }
            if (login == null) return null;
            string hash = Md5(Identity(login) + Str(login, "platform") + Str(login, "timestamp") + Str(login, "version") + RequestSalt);
            if (hash != Str(login, "hash")) return null;
            if (login.ContainsKey("request_hash") && Md5(call.Text + RequestSalt) != Str(login, "request_hash")) return null;
            return login;
        }

        private static string Identity(JsonObject login)
        {
            return Str(login, "facebook") ?? Str(login, "social") ?? Str(login, "device") ?? string.Empty;
        }

        private PlayerRecord FindByCredentials(JsonObject login)
        {
            if (login.ContainsKey("facebook")) return Players.Values.FirstOrDefault(p => p.Facebook == Str(login, "facebook"));
            if (login.ContainsKey("social")) return Players.Values.FirstOrDefault(p => p.Social == Str(login, "social"));
            return Players.Values.FirstOrDefault(p => p.Device == Str(login, "device"));
        }

        /// <summary>
        /// The player a request comes from, by the token of its credentials. error is the reply to
        /// give instead: bad credentials, unknown token, banned, or a session other than the last
        /// real login's (ACCOUNT_IN_USE).
        /// </summary>
        private PlayerRecord Caller(Call call, out Reply error)
        {
            error = null;
            JsonObject login = Credentials(call);
            if (login == null)
            {
                error = Error("bad credentials", 401);
                return null;
            }
            string token = Str(login, "token");
            PlayerRecord player = Players.Values.FirstOrDefault(p => !string.IsNullOrEmpty(token) && p.Token == token);
            if (player == null) error = Error("invalid token", 401);
            else error = Policed(player, login);
            return error == null ? player : null;
        }

        private static Reply Policed(PlayerRecord player, JsonObject login)
        {
            if (player.Banned) return Error("You are banned");
            if (player.Session != Str(login, "scene")) return Error("ACCOUNT_IN_USE");
            return null;
        }

        /// <summary>
        /// /newlogin takes the player's session over (the device's last real login), making a new
        /// player for an unknown identity; /login only reads, within the current session.
        /// </summary>
        private Reply Login(Call call, bool takeOver)
        {
            JsonObject login = Credentials(call);
            if (login == null) return Error("bad credentials", 401);
            PlayerRecord player = FindByCredentials(login);
            if (player == null)
            {
                if (!takeOver) return Error("unknown player", 404);
                player = NewPlayer(Str(login, "device") ?? string.Empty);
                if (login.ContainsKey("facebook")) player.Facebook = Str(login, "facebook");
                if (login.ContainsKey("social")) player.Social = Str(login, "social");
            }
            if (player.Banned) return Error("You are banned");
            if (takeOver)
            {
                player.Session = Str(login, "scene") ?? string.Empty;
                player.Token = Guid.NewGuid().ToString("N");
            }
            else if (player.Session != Str(login, "scene"))
            {
                return Error("ACCOUNT_IN_USE");
            }
            player.LastLogin = Now();
            string version = Str(login, "version") ?? "0";
            JsonObject info = PlayerJson(player);
            info["serverTime"] = Now();
            info["isOldVersion"] = VersionLess(version, LatestVersion);
            info["forceUpdate"] = VersionLess(version, MinimumVersion);
            return Reply.Json(new JsonObject { ["status"] = "ok", ["token"] = player.Token, ["player"] = info });
        }

        private PlayerRecord NewPlayer(string device)
        {
            var player = new PlayerRecord { Number = nextPlayerNumber++, Device = device, Created = Now() };
            player.Id = player.Number.ToString();
            player.Economy = new JsonObject
            {
                ["coins"] = 0,
                ["diamonds"] = 0,
                ["xp"] = new JsonObject { ["currentXP"] = 0, ["level"] = 1, ["requiredXP"] = FirstLevelXP, ["totalXP"] = 0, ["lastGivenXP"] = 0, ["gainedLevel"] = false },
                ["cars"] = new JsonObject(),
                ["careerLevelInfo"] = new JsonArray()
            };
            Players[player.Id] = player;
            return player;
        }

        /// <summary>The player as the login reply and the account list give it.</summary>
        private static JsonObject PlayerJson(PlayerRecord player)
        {
            return new JsonObject
            {
                ["id"] = player.Number,
                ["username"] = player.Username,
                ["device"] = player.Device,
                ["facebook"] = player.Facebook,
                ["social"] = player.Social,
                ["rank"] = player.Rank,
                ["legendaryTrophies"] = player.LegendaryTrophies,
                ["wins"] = player.Wins,
                ["gamesPlayed"] = player.GamesPlayed,
                ["dailyChallenge"] = player.DailyChallenge,
                ["created"] = player.Created,
                ["last_login"] = player.LastLogin,
                ["economy"] = player.Economy.DeepClone(),
                ["profile"] = player.Profile.DeepClone()
            };
        }

        private static bool VersionLess(string a, string b)
        {
            string[] x = a.Split('.'), y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int.TryParse(i < x.Length ? x[i] : "0", out int m);
                int.TryParse(i < y.Length ? y[i] : "0", out int n);
                if (m != n) return m < n;
            }
            return false;
        }

        public static Reply Error(string message, int status = 200)
        {
            return Reply.Json(new JsonObject { ["status"] = "error", ["message"] = message }, status);
        }

        public static Reply Ok(JsonObject fields = null)
        {
            var json = new JsonObject { ["status"] = "ok" };
            if (fields != null) foreach (var pair in fields.ToList()) { fields.Remove(pair.Key); json[pair.Key] = pair.Value; }
            return Reply.Json(json);
        }

        private static string Str(JsonObject json, string key)
        {
            return json != null && json.TryGetPropertyValue(key, out JsonNode node) && node != null ? (node is JsonValue v && v.TryGetValue(out string s) ? s : node.ToJsonString()) : null;
        }

        private static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        private static string Md5(string text)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }
    }
}
