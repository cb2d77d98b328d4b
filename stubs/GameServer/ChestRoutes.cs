// Stand-in for the game's backend, chest area: the ranked result of a matchmade game (/game/end)
// and the daily challenge (/challenge/daily), from the server's own state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    public sealed partial class Server
    {
        /// <summary>Rank change by finishing place (0 = winner); places past the end get the last entry.</summary>
        public List<int> PlaceDeltaRanks = new List<int> { 20, 15, 10, 5, 0, -5, -10, -15 };

        /// <summary>One daily challenge: the car with its upgrade values (the client's CarProperties.Values order), track, target, laps, difficulty 0-3.</summary>
        public sealed class Challenge
        {
            public int Id;
            public string Car;
            public float[] Upgrades = new float[8];
            public string Track;
            public float TargetTime;
            public int Laps;
            public int Difficulty;
        }

        /// <summary>The challenges the server picks from, a player's difficulty by rank (1000/2500/4000 as the device's own list).</summary>
        public List<Challenge> Challenges = new List<Challenge>
        {
            new Challenge { Id = 1, Car = "1.Mini", Upgrades = new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }, Track = "track1", TargetTime = 90, Laps = 3, Difficulty = 0 },
            new Challenge { Id = 2, Car = "1.Mini", Upgrades = new[] { 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f }, Track = "track1", TargetTime = 75, Laps = 3, Difficulty = 1 }
        };

        /// <summary>The times posted to a ranked game, and its result once every player has posted.</summary>
        private sealed class RankedGame
        {
            public readonly Dictionary<PlayerRecord, double> Times = new Dictionary<PlayerRecord, double>();
            public readonly Dictionary<string, double> BotTimes = new Dictionary<string, double>();
            public JsonArray Result;
        }

        private readonly Dictionary<string, RankedGame> rankedGames = new Dictionary<string, RankedGame>();

        partial void MapChestRoutes()
        {
            Map("POST", "/game/end", call => AsCaller(call, p => EndGame(p, call.Json as JsonObject)));
            MapAny("/challenge/daily", call => AsCaller(call, DailyChallenge));
        }

        /// <summary>
        /// Keeps the player's time (score, -1 when not finished) and the bots' times; once every
        /// player of the game has posted, places them by time (unfinished last) and applies each
        /// human's rank change. Until then the reply's status is "waiting".
        /// </summary>
        private Reply EndGame(PlayerRecord player, JsonObject body)
        {
            Game game = Games.FirstOrDefault(g => g.Id == Str(body, "game_id") && g.Players.Contains(player));
            if (game == null) return Error("not in game");
            if (!rankedGames.TryGetValue(game.Id, out RankedGame ranked)) rankedGames[game.Id] = ranked = new RankedGame();
            if (ranked.Result == null)
            {
                ranked.Times[player] = Seconds(body["score"]);
                if (body["bot_times"] is JsonObject bots) foreach (var bot in bots) ranked.BotTimes[bot.Key] = Seconds(bot.Value);
                if (game.Players.All(ranked.Times.ContainsKey)) ranked.Result = RankResult(ranked);
            }
            var players = new JsonObject { ["status"] = ranked.Result == null ? "waiting" : "done", ["data"] = ranked.Result?.DeepClone() ?? new JsonArray() };
            return Ok(new JsonObject { ["players"] = players });
        }

        private static double Seconds(JsonNode node)
        {
            return node is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number ? double.Parse(v.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture) : -1;
        }

        private JsonArray RankResult(RankedGame ranked)
        {
            var entries = ranked.Times.Select(t => (player: t.Key, bot: (string)null, time: t.Value))
                .Concat(ranked.BotTimes.Select(b => (player: (PlayerRecord)null, bot: b.Key, time: b.Value)))
                .OrderBy(e => e.time > 0 ? e.time : double.MaxValue).ToList();
            var data = new JsonArray();
            for (int place = 0; place < entries.Count; place++)
            {
                var e = entries[place];
                int delta = PlaceDeltaRanks.Count == 0 ? 0 : PlaceDeltaRanks[Math.Min(place, PlaceDeltaRanks.Count - 1)];
                if (e.player == null)
                {
                    data.Add(new JsonObject { ["id"] = int.TryParse(e.bot, out int id) ? id : 0, ["device"] = string.Empty, ["rank"] = 0, ["deltaRank"] = delta, ["time"] = e.time, ["seconds"] = 0, ["isCheat"] = 0, ["username"] = "BOT #" + e.bot, ["clanTag"] = string.Empty });
                    continue;
                }
                data.Add(new JsonObject { ["id"] = e.player.Number, ["device"] = e.player.Device, ["rank"] = e.player.Rank, ["deltaRank"] = delta, ["time"] = e.time, ["seconds"] = 0, ["isCheat"] = e.player.Cheater ? 1 : 0, ["username"] = e.player.Username, ["clanTag"] = string.Empty });
                e.player.Rank = Math.Max(0, e.player.Rank + delta);
                e.player.GamesPlayed++;
                if (place == 0) e.player.Wins++;
            }
            return data;
        }

        /// <summary>
        /// Today's challenge (UTC day) for the player's difficulty (by rank), the same for every
        /// player of that difficulty; isCompleted once the economy rewarded today's finish.
        /// </summary>
        private Reply DailyChallenge(PlayerRecord player)
        {
            Challenge c = TodaysChallenge(player);
            if (c == null) return Error("no challenge");
            DateTime now = DateTime.UtcNow;
            byte[] upgrades = c.Upgrades.SelectMany(BitConverter.GetBytes).ToArray();
            var challenge = new JsonObject
            {
                ["id"] = c.Id, ["car"] = new JsonObject { ["car"] = c.Car, ["upgrades"] = Convert.ToBase64String(upgrades) }, ["track"] = c.Track,
                ["timetarget"] = c.TargetTime, ["laps"] = c.Laps, ["isCompleted"] = player.DailyChallengeDone == now.ToString("yyyy-MM-dd"),
                ["timeleft"] = (int)(now.Date.AddDays(1) - now).TotalSeconds
            };
            return Ok(new JsonObject { ["challenge"] = challenge });
        }

        /// <summary>Today's challenge (UTC day) for the player's difficulty by rank; null when there is none.</summary>
        private Challenge TodaysChallenge(PlayerRecord player)
        {
            int difficulty = player.Rank < 1000 ? 0 : player.Rank < 2500 ? 1 : player.Rank < 4000 ? 2 : 3;
            List<Challenge> bucket = Challenges.Where(c => c.Difficulty == difficulty).ToList();
            if (bucket.Count == 0) bucket = Challenges;
            return bucket.Count == 0 ? null : bucket[(int)(DateTime.UtcNow.Date.Ticks / TimeSpan.TicksPerDay % bucket.Count)];
        }
    }
}
