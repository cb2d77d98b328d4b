// Stand-in for the game's backend, account area: login, signed credentials, account state, offline
// sync, cloud saves, scores, rankings, news, version checks, matchmaking, linked accounts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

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

        partial void MapAccountRoutes()
        {
            MapAny("/newlogin", call => Login(call, true));
            MapAny("/login", call => Login(call, false));
            MapAny("/get/accounts", Accounts);
            MapAny("/bind", Bind);
            MapAny("/data/sync", call => AsCaller(call, p => SyncProgress(p, call.Json as JsonObject)));
            MapAny("/save", call => AsCaller(call, p => SavePlayer(p, call)));
            MapAny("/save/shared", call => AsCaller(call, p => SaveShared(call)));
            MapAny("/load", call => AsCaller(call, p => Ok(p.Save == null ? null : new JsonObject { ["save"] = new JsonObject { ["version"] = p.SaveVersion } })));
            MapAny("/load/binary", call => AsCaller(call, p => p.Save == null ? Error("no save") : Reply.Bytes(p.Save)));
            MapAny("/load/shared", call => SharedSave == null ? Reply.Bytes(new byte[0], 404) : Reply.Bytes(SharedSave));
            MapAny("/highscores/post/*", call => AsCaller(call, p => PostScore(p, call.Path.Substring("/highscores/post/".Length), call.Json as JsonObject)));
            MapAny("/highscores/list/*", ListScores);
            MapAny("/highscores/ghost/*", call => AsCaller(call, p => Ghost(call.Path.Substring("/highscores/ghost/".Length))));
            MapAny("/highscores/metadata/*", call => AsCaller(call, p => ScoreById(call.Path.Substring("/highscores/metadata/".Length))));
            MapAny("/highscores/show/*", call => AsCaller(call, p => PlayerScore(call.Path.Substring("/highscores/show/".Length))));
            MapAny("/data/raceLog", call => AsCaller(call, p => RaceLog(p, call.Json as JsonObject)));
            MapAny("/rank/list/*", call => AsCaller(call, p => Rankings(call.Path.Substring("/rank/list/".Length).Split('/'))));
            MapAny("/news", News);
            MapAny("/checkVersion", call => AsCaller(call, p => Ok(new JsonObject { ["update"] = VersionLess(Str(Credentials(call), "version") ?? "0", LatestVersion) ? LatestVersion : string.Empty })));
            MapAny("/status/check", call => Ok(new JsonObject { ["server_status"] = ServerStatus }));
            MapAny("/matchmaking", call => AsCaller(call, p => Matchmake(p, call)));
            MapAny("/matchmaking/state", call => AsCaller(call, p => MatchState(p, call.Json as JsonObject)));
            MapAny("/matchmaking/cancel", call => AsCaller(call, p => { LeaveGames(p); return Ok(); }));
        }

        private Reply AsCaller(Call call, Func<PlayerRecord, Reply> handler)
        {
            PlayerRecord player = Caller(call, out Reply error);
            return player == null ? error : handler(player);
        }

        /// <summary>The client sends a request without a body as GET, with one as POST.</summary>
        private void MapAny(string path, Func<Call, Reply> handler)
        {
            Map("GET", path, handler);
            Map("POST", path, handler);
        }

        /// <summary>Linked accounts: the players bound to the Facebook or social id asked for.</summary>
        private Reply Accounts(Call call)
        {
            if (Credentials(call) == null) return Error("bad credentials", 401);
            JsonObject body = call.Json as JsonObject;
            string facebook = Str(body, "facebook"), social = Str(body, "social");
            var accounts = new JsonArray();
            foreach (PlayerRecord p in Players.Values.Where(p => (!string.IsNullOrEmpty(facebook) && p.Facebook == facebook) || (!string.IsNullOrEmpty(social) && p.Social == social)))
            {
                accounts.Add(PlayerJson(p));
            }
            return Ok(new JsonObject { ["accounts"] = accounts });
        }

        /// <summary>Binds the Facebook or social id of the body to the player of the credentials' device, taking it off any other.</summary>
        private Reply Bind(Call call)
        {
            JsonObject login = Credentials(call);
            JsonObject body = call.Json as JsonObject;
            if (login == null || Str(login, "device") == null) return Error("bad credentials", 401);
            string facebook = Str(body, "facebook"), social = Str(body, "social");
            if (string.IsNullOrEmpty(facebook) && string.IsNullOrEmpty(social)) return Error("nothing to bind");
            PlayerRecord player = Players.Values.FirstOrDefault(p => p.Device == Str(login, "device")) ?? NewPlayer(Str(login, "device"));
            if (player.Banned) return Error("You are banned");
            foreach (PlayerRecord other in Players.Values)
            {
                if (!string.IsNullOrEmpty(facebook) && other.Facebook == facebook) other.Facebook = string.Empty;
                if (!string.IsNullOrEmpty(social) && other.Social == social) other.Social = string.Empty;
            }
            if (!string.IsNullOrEmpty(facebook)) player.Facebook = facebook;
            if (!string.IsNullOrEmpty(social)) player.Social = social;
            return Ok(new JsonObject { ["id"] = player.Number });
        }

        /// <summary>The device's offline progress: its economy and counters replace the kept ones; rank stays the server's.</summary>
        private Reply SyncProgress(PlayerRecord player, JsonObject archive)
        {
            JsonObject info = archive?["player"] as JsonObject;
            if (info == null) return Error("no player");
            if (info["economy"] is JsonObject economy) player.Economy = (JsonObject)economy.DeepClone();
            if (int.TryParse(Str(info, "wins"), out int wins)) player.Wins = wins;
            if (int.TryParse(Str(info, "gamesPlayed"), out int games)) player.GamesPlayed = games;
            player.DailyChallenge = Str(info, "dailyChallenge") ?? player.DailyChallenge;
            return Ok(new JsonObject { ["player"] = new JsonObject { ["rank"] = player.Rank, ["legendaryTrophies"] = player.LegendaryTrophies } });
        }

        /// <summary>A multipart save: "json" {version} and the LZF bytes "save"; only a newer version replaces the kept one.</summary>
        private Reply SavePlayer(PlayerRecord player, Call call)
        {
            Dictionary<string, byte[]> form = Form(call);
            if (form == null || !form.ContainsKey("save")) return Error("no save");
            JsonObject json = form.TryGetValue("json", out byte[] text) ? JsonNode.Parse(text) as JsonObject : null;
            if (!int.TryParse(Str(json, "version"), out int version)) return Error("no version");
            if (player.Save != null && version <= player.SaveVersion) return Error("outdated save");
            player.Save = form["save"];
            player.SaveVersion = version;
            return Ok(new JsonObject { ["version"] = version });
        }

        private Reply SaveShared(Call call)
        {
            Dictionary<string, byte[]> form = Form(call);
            if (form == null || !form.ContainsKey("save")) return Error("no save");
            SharedSave = form["save"];
            return Ok();
        }

        private static Dictionary<string, byte[]> Form(Call call)
        {
            string type = call.Header("content-type") ?? string.Empty;
            int at = type.IndexOf("boundary=", StringComparison.Ordinal);
            if (at < 0) return null;
            var reader = new MultipartReader(type.Substring(at + "boundary=".Length).Trim('"'), new MemoryStream(call.Body));
            var form = new Dictionary<string, byte[]>();
            for (MultipartSection section = reader.ReadNextSectionAsync().Result; section != null; section = reader.ReadNextSectionAsync().Result)
            {
                var disposition = ContentDispositionHeaderValue.Parse(section.ContentDisposition);
                var bytes = new MemoryStream();
                section.Body.CopyTo(bytes);
                form[disposition.Name.Value.Trim('"')] = bytes.ToArray();
            }
            return form;
        }

        /// <summary>A time on a leaderboard; the lowest per player and car is kept.</summary>
        public sealed class Score
        {
            public int Id;
            public string Board;
            public string Car;
            [System.Text.Json.Serialization.JsonIgnore]
            public PlayerRecord Player;
            public double Value;
            public JsonNode Metadata;

            public JsonObject ToJson(int position)
            {
                return new JsonObject { ["id"] = Id, ["score"] = Value, ["player"] = Player.Username, ["playerId"] = Player.Number, ["rank"] = position, ["metadata"] = Metadata?.DeepClone() };
            }
        }

        public readonly List<Score> Scores = new List<Score>();
        public readonly List<JsonObject> RaceLogs = new List<JsonObject>();
        /// <summary>News items {id, language, type, title, text}; a request gets those of its language and type.</summary>
        public readonly List<JsonObject> NewsItems = new List<JsonObject>();
        /// <summary>What /status/check answers; 1 and above means the servers are up.</summary>
        public int ServerStatus = 1;
        /// <summary>The shared configuration (CloudPlayerPrefs.SharedInstance) as LZF bytes.</summary>
        public byte[] SharedSave;

        private Reply PostScore(PlayerRecord player, string board, JsonObject body)
        {
            if (body == null || !double.TryParse(Str(body, "score"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value) || value <= 0) return Error("bad score");
            string car = Str(body, "filter") ?? string.Empty;
            // The records this time is measured against: the board's best before it, and the best of the player's country.
            List<Score> before = Board(board, string.Empty);
            Score local = before.FirstOrDefault(s => Str(s.Player.Profile, "country") == Str(player.Profile, "country"));
            var records = new JsonObject();
            if (before.Count > 0) records["worldRecord"] = before[0].Value;
            if (local != null) records["localRecord"] = local.Value;
            Score score = Scores.FirstOrDefault(s => s.Board == board && s.Player == player && s.Car == car);
            if (score == null) Scores.Add(score = new Score { Id = Scores.Count + 1, Board = board, Car = car, Player = player, Value = double.MaxValue });
            if (value < score.Value)
            {
                score.Value = value;
                score.Metadata = body["metadata"]?.DeepClone();
            }
            return Ok(new JsonObject { ["id"] = score.Id, ["position"] = Board(board, car).IndexOf(score), ["score"] = records });
        }

        private List<Score> Board(string board, string car)
        {
            return Scores.Where(s => s.Board == board && (car.Length == 0 || s.Car == car)).OrderBy(s => s.Value).ToList();
        }

        /// <summary>/highscores/list/{board}/{country|ALL}-{car}/{from}-{to}, positions counted from 0.</summary>
        private Reply ListScores(Call call)
        {
            string[] parts = call.Path.Substring("/highscores/list/".Length).Split('/');
            if (parts[0] == "friends" && parts.Length == 2) return AsCaller(call, p => FriendScores(p, parts[1]));
            if (parts.Length < 3) return Error("bad list");
            int dash = parts[1].IndexOf('-');
            string country = dash < 0 ? parts[1] : parts[1].Substring(0, dash), car = dash < 0 ? string.Empty : parts[1].Substring(dash + 1);
            string[] range = parts[2].Split('-');
            if (range.Length != 2 || !int.TryParse(range[0], out int from) || !int.TryParse(range[1], out int to)) return Error("bad range");
            List<Score> board = Board(parts[0], car).Where(s => country == "ALL" || Str(s.Player.Profile, "country") == country).ToList();
            var scores = new JsonArray();
            for (int i = Math.Max(0, from); i <= to && i < board.Count; i++) scores.Add(board[i].ToJson(i));
            return Ok(new JsonObject { ["scores"] = scores, ["total"] = board.Count });
        }

        /// <summary>/highscores/list/friends/{board}: the caller's friends' scores on the board, positions among them.</summary>
        private Reply FriendScores(PlayerRecord player, string board)
        {
            List<Score> friends = Board(board, string.Empty).Where(s => player.Friends.Contains(s.Player.Number)).ToList();
            var scores = new JsonArray();
            for (int i = 0; i < friends.Count; i++) scores.Add(friends[i].ToJson(i));
            return Ok(new JsonObject { ["scores"] = scores, ["total"] = friends.Count });
        }

        /// <summary>The best time on the board with that car, to race against.</summary>
        private Reply Ghost(string path)
        {
            int slash = path.LastIndexOf('/');
            if (slash < 0) return Error("bad ghost");
            Score best = Board(path.Substring(0, slash), path.Substring(slash + 1)).FirstOrDefault(s => s.Metadata is JsonObject meta && meta.ContainsKey("ghost"));
            return best == null ? Error("no ghost") : Ok(new JsonObject { ["score"] = best.ToJson(0) });
        }

        private Reply ScoreById(string id)
        {
            Score score = Scores.FirstOrDefault(s => s.Id.ToString() == id);
            return score == null ? Error("no score") : Ok(new JsonObject { ["score"] = score.ToJson(Board(score.Board, score.Car).IndexOf(score)) });
        }

        private Reply PlayerScore(string path)
        {
            int slash = path.LastIndexOf('/');
            string board = slash < 0 ? path : path.Substring(0, slash), id = slash < 0 ? string.Empty : path.Substring(slash + 1);
            List<Score> all = Board(board, string.Empty);
            Score score = all.FirstOrDefault(s => s.Player.Id == id || s.Player.Device == id);
            return score == null ? Error("no score") : Ok(new JsonObject { ["score"] = score.ToJson(all.IndexOf(score)) });
        }

        private Reply RaceLog(PlayerRecord player, JsonObject body)
        {
            if (body == null) return Error("no race");
            JsonObject race = (JsonObject)body.DeepClone();
            race["player"] = player.Number;
            RaceLogs.Add(race);
            return Ok(new JsonObject { ["races"] = RaceLogs.Count(r => Str(r, "player") == player.Id) });
        }

        /// <summary>/rank/list/{from-to}/{country|ALL}[/true]: players by rank, or by legendary trophies.</summary>
        private Reply Rankings(string[] parts)
        {
            string[] range = parts[0].Split('-');
            int.TryParse(range[0], out int from);
            int to = range.Length > 1 && int.TryParse(range[1], out int t) ? t : int.MaxValue;
            string country = parts.Length > 1 ? parts[1] : "ALL";
            bool legendary = parts.Length > 2 && parts[2] == "true";
            List<PlayerRecord> ranked = Players.Values.Where(p => country == "ALL" || Str(p.Profile, "country") == country)
                .OrderByDescending(p => legendary ? p.LegendaryTrophies : p.Rank).ThenBy(p => p.Number).ToList();
            var players = new JsonArray();
            for (int i = Math.Max(0, from); i <= to && i < ranked.Count; i++)
            {
                players.Add(new JsonObject { ["id"] = ranked[i].Number, ["username"] = ranked[i].Username, ["rank"] = ranked[i].Rank, ["legendaryTrophies"] = ranked[i].LegendaryTrophies, ["position"] = i });
            }
            return Ok(new JsonObject { ["players"] = players });
        }

        private Reply News(Call call)
        {
            JsonObject body = call.Json as JsonObject;
            string language = Str(body, "language") ?? "en", type = Str(body, "type") ?? "0";
            var news = new JsonArray();
            foreach (JsonObject item in NewsItems.Where(n => (Str(n, "language") ?? language) == language && (Str(n, "type") ?? "0") == type)) news.Add(item.DeepClone());
            return Ok(new JsonObject { ["news"] = news });
        }

        /// <summary>A game being filled by matchmaking; it closes to newcomers once a player reports a state.</summary>
        public sealed class Game
        {
            public string Id;
            public string Version;
            public readonly List<PlayerRecord> Players = new List<PlayerRecord>();
            public readonly Dictionary<string, int> States = new Dictionary<string, int>();
            public bool Open => States.Count == 0;
        }

        public readonly List<Game> Games = new List<Game>();
        /// <summary>Players in one matchmade game.</summary>
        public int MatchSize = 8;

        /// <summary>Puts the player in an open game of its version (never the one it left last), or a new one.</summary>
        private Reply Matchmake(PlayerRecord player, Call call)
        {
            if (player.Cheater) return Error("you are cheat");
            JsonObject body = call.Json as JsonObject;
            string version = Str(body, "version") ?? string.Empty, last = Str(body, "last_game") ?? string.Empty;
            LeaveGames(player);
            Game game = Games.FirstOrDefault(g => g.Open && g.Version == version && g.Id != last && g.Players.Count < MatchSize);
            if (game == null) Games.Add(game = new Game { Id = Guid.NewGuid().ToString("N"), Version = version });
            game.Players.Add(player);
            var players = new JsonArray();
            foreach (PlayerRecord p in game.Players) players.Add(p.Device);
            return Ok(new JsonObject { ["match"] = new JsonObject { ["game_id"] = game.Id, ["server"] = new Uri(Url).Authority, ["players"] = players } });
        }

        private Reply MatchState(PlayerRecord player, JsonObject body)
        {
            Game game = Games.FirstOrDefault(g => g.Id == Str(body, "game_id") && g.Players.Contains(player));
            if (game == null || !int.TryParse(Str(body, "state"), out int state)) return Error("not in game");
            game.States[player.Id] = state;
            return Ok();
        }

        private void LeaveGames(PlayerRecord player)
        {
            foreach (Game game in Games.Where(g => g.Open)) game.Players.Remove(player);
            Games.RemoveAll(g => g.Players.Count == 0);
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
            var player = new PlayerRecord { Number = Players.Count == 0 ? 1 : Players.Values.Max(p => p.Number) + 1, Device = device, Created = Now() };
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
                ["created"] = DateTimeOffset.FromUnixTimeSeconds(player.Created).UtcDateTime.ToString("o"),
                ["last_login"] = DateTimeOffset.FromUnixTimeSeconds(player.LastLogin).UtcDateTime.ToString("o"),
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
