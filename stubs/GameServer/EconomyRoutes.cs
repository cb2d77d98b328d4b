// Stand-in for the game's backend, economy area: /economy/purchase for the transactions the device
// does not answer itself (inapp, beginnerleague, useChestBoost, and every action while the device's
// "neednetwork" flag is set), on the player's economy kept here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    public sealed partial class Server
    {
        /// <summary>
        /// The game configuration the economy reads, under the client's shared config keys: "cars"
        /// (upgradePrices, skinPrices, unlockPartPrice), "&lt;type&gt;_price" / "&lt;type&gt;_reward",
        /// "&lt;item&gt;_reward" (diamonds of a store item), videoReward, sellChestReward,
        /// dailyChallengeExp, leagueExperience, levelExperience. It starts as the game's shipped shared config.
        /// </summary>
        public JsonObject EconomyConfig = ShippedConfig();

        /// <summary>The billing stand-in's signing key (PurchasingStandIn.SigningKey): a receipt counts only when signed with it.</summary>
        public string StoreKey = "racegame-store-standin";

        private readonly Random economyRandom = new Random();

        /// <summary>The timed counters: key, refill interval (s), maximum (as the client's IntervalHandler kinds).</summary>
        private static readonly (string key, long interval, long max)[] Counters =
        {
            ("freeDisconnects", 7 * 24 * 3600, 3), ("chestBoost", 90 * 60, 5), ("freeDiamonds", 8 * 3600, 3),
            ("bonusChests", 8 * 3600, 3), ("openChestVideos", 5 * 3600, 5)
        };

        partial void MapEconomyRoutes()
        {
            Map("POST", "/economy/purchase", call =>
            {
                PlayerRecord player = Caller(call, out Reply refused);
                if (player == null) return refused;
                JsonObject input = call.Json as JsonObject ?? new JsonObject();
                JsonObject eco = (JsonObject)player.Economy.DeepClone();
                var messages = new JsonArray();
                string error = Transaction(player, eco, input, messages);
                if (error != null) return Error(error);
                foreach (var c in Counters) Counter(eco, c.key);
                JsonArray chests = eco["chests"] as JsonArray ?? new JsonArray();
                player.Economy = (JsonObject)eco.DeepClone();
                // A claimed chest is in this reply once, then gone.
                player.Economy["chests"] = new JsonArray(chests.Where(c => !Bool(c, "claimed")).Select(c => c.DeepClone()).ToArray());
                eco["messages"] = messages;
                return Reply.Json(new JsonObject { ["status"] = "ok", ["economy"] = eco });
            });
        }

        /// <summary>Applies one action to eco; null, or the error message when it cannot be made.</summary>
        private string Transaction(PlayerRecord player, JsonObject eco, JsonObject input, JsonArray messages)
        {
            string type = Text(input, "type");
            switch (Text(input, "action"))
            {
                case "inapp":
                    return Inapp(player, eco, Text(input, "item"), Text(input, "receipt"), messages);
                case "useChestBoost":
                    return Use(Counter(eco, "chestBoost")) ? null : "NO_KEYS";
                case "beginnerleague":
                {
                    int placement = Num(input, "placement");
                    if (placement < 0 || placement > 3) return null;
                    if (Chests(eco).Count(c => Text(c, "source") == "matchmaking") < 5) Chests(eco).Add(Chest("matchmaking", placement, false, 0, 0));
                    GiveXP(eco, ConfigList("leagueExperience").ElementAtOrDefault(placement));
                    return null;
                }
                case "conversion":
                {
                    int price = Config(type + "_price", 0), reward = Config(type + "_reward", 0);
                    if (Num(eco, "diamonds") < price) return "NOT_ENOUGH_DIAMONDS";
                    JsonObject keys = Counter(eco, "chestBoost");
                    if (type.Contains("coinConversion")) Add(eco, "coins", reward);
                    else if (type == "keyConversion") Add(keys, "extraValue", reward);
                    else if (type == "keyConversionTimed") SetInfinite(keys, reward);
                    else return "UNKNOWN_ITEM";
                    Add(eco, "diamonds", -price);
                    if (type.Contains("coinConversion")) messages.Add(Message("coins", reward, "conversion"));
                    return null;
                }
                case "upgrade":
                case "skin":
                case "unlock":
                    return CarPurchase(eco, Text(input, "action"), Text(input, "car"), input["type"]);
                case "chest":
                    return type == "claim" ? Claim(eco, input) : "UNKNOWN_ACTION";
                case "freeDiamonds":
                    if (Use(Counter(eco, "freeDiamonds")))
                    {
                        Add(eco, "diamonds", Config("videoReward", 15));
                        messages.Add(Message("diamonds", Config("videoReward", 15), "video"));
                    }
                    return null;
                case "bonusChest":
                    if (!Chests(eco).Any(c => Text(c, "source") == "bonus") && Use(Counter(eco, "bonusChests")))
                        Chests(eco).Add(Chest("bonus", 0, false, Config("sellChestReward", 100), 0));
                    return null;
                case "chestOpenVideo":
                    Use(Counter(eco, "openChestVideos"));
                    return null;
                case "dailychallenge":
                {
                    // One completion a day (UTC) counts, with a time within the day's target (the device's rule).
                    string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
                    bool completed = player.DailyChallengeDone != today && Seconds(input["time"]) <= TodaysChallenge(player)?.TargetTime;
                    if (completed)
                    {
                        player.DailyChallengeDone = today;
                        Chests(eco).Add(Chest("dailychallenge", 0, true, Config("sellChestReward", 100), 0));
                        GiveXP(eco, Config("dailyChallengeExp", 100));
                    }
                    eco["dailyChallengeCompleted"] = completed;
                    return null;
                }
                default:
                    return "UNKNOWN_ACTION";
            }
        }

        /// <summary>
        /// A store receipt {Store, TransactionID, Payload{json{orderId, productId}, signature}} whose json the store signed,
        /// for this item, is granted once: the player's store purchases keep the order's product, and the item joins
        /// purchases with its configured diamonds.
        /// </summary>
        private string Inapp(PlayerRecord player, JsonObject eco, string item, string receipt, JsonArray messages)
        {
            JsonObject payload = ParseObject(Text(ParseObject(receipt), "Payload"));
            string json = Text(payload, "json");
            JsonObject order = ParseObject(json);
            string transaction = Text(order, "orderId");
            string signature = json == null ? null : Convert.ToBase64String(System.Security.Cryptography.HMACSHA256.HashData(System.Text.Encoding.UTF8.GetBytes(StoreKey), System.Text.Encoding.UTF8.GetBytes(json)));
            if (string.IsNullOrEmpty(item) || signature == null || signature != Text(payload, "signature") || Text(order, "productId") != item
                || string.IsNullOrEmpty(transaction) || Players.Values.Any(p => p.StorePurchases.ContainsKey(transaction)))
                return "INVALID_RECEIPT";
            player.StorePurchases[transaction] = item;
            if (!(eco["purchases"] is JsonArray purchases)) eco["purchases"] = purchases = new JsonArray();
            purchases.Add(item);
            int diamonds = Config(item + "_reward", 0);
            Add(eco, "diamonds", diamonds);
            if (diamonds > 0) messages.Add(Message("diamonds", diamonds, "inapp"));
            return null;
        }

        private static JsonObject ParseObject(string text)
        {
            try { return JsonNode.Parse(text ?? string.Empty) as JsonObject; }
            catch (System.Text.Json.JsonException) { return null; }
        }

        /// <summary>The device's rules: upgrade for coins, skin and missing part for diamonds.</summary>
        private string CarPurchase(JsonObject eco, string action, string car, JsonNode type)
        {
            JsonObject def = (EconomyConfig["cars"] as JsonObject)?[car ?? string.Empty] as JsonObject;
            if (def == null) return "UNKNOWN_CAR";
            if (!(eco["cars"] is JsonObject cars)) eco["cars"] = cars = new JsonObject();
            if (!(cars[car] is JsonObject info))
            {
                cars[car] = info = new JsonObject
                {
                    ["upgradePrices"] = def["upgradePrices"]?.DeepClone() ?? new JsonArray(0, 0, 0, 0, 0), ["skins"] = new JsonArray(), ["listIndex"] = Num(def, "listIndex", 1),
                    ["name"] = car, ["parts"] = new JsonArray(false, false, false, false, false), ["skinPrices"] = def["skinPrices"]?.DeepClone() ?? new JsonObject(), ["upgrades"] = new JsonArray(0, 0, 0, 0, 0)
                };
            }
            var parts = (JsonArray)info["parts"];
            if (action == "unlock")
            {
                int part = (int)Number(type, -1);
                if (part < 0 || part >= 5) return "UNKNOWN_CAR";
                if (Bool(parts[part])) return "ALREADY_OWNED";
                if (!Pay(eco, "diamonds", Num(def, "unlockPartPrice"))) return "NOT_ENOUGH_DIAMONDS";
                parts[part] = true;
                return null;
            }
            if (car != "1.Mini" && !parts.All(Bool)) return "CAR_LOCKED";
            if (action == "skin")
            {
                string skin = type?.ToString() ?? string.Empty;
                var skins = (JsonArray)info["skins"];
                if (skins.Any(s => s?.ToString() == skin)) return null;
                if (!Pay(eco, "diamonds", Num(def["skinPrices"] as JsonObject, skin))) return "NOT_ENOUGH_DIAMONDS";
                skins.Add(skin);
                return null;
            }
            int slot = (int)Number(type, -1);
            var upgrades = (JsonArray)info["upgrades"];
            var prices = (JsonArray)info["upgradePrices"];
            if (slot < 0 || slot >= upgrades.Count || Number(upgrades[slot]) >= prices.Count) return "MAX_LEVEL";
            if (!Pay(eco, "coins", (int)Number(prices[(int)Number(upgrades[slot])]))) return "NOT_ENOUGH_COINS";
            upgrades[slot] = Number(upgrades[slot]) + 1;
            return null;
        }

        /// <summary>
        /// Claims the first unclaimed chest of chestType, or the one at id. Upgrading asks a video or
        /// spends a key; a chest left unupgraded is sold for sellChestReward x 0.5..1.5 coins.
        /// </summary>
        private string Claim(JsonObject eco, JsonObject input)
        {
            List<JsonNode> chests = Chests(eco).ToList();
            JsonObject chest = (input.ContainsKey("chestType")
                ? chests.FirstOrDefault(c => !Bool(c, "claimed") && Text(c, "source") == Text(input, "chestType"))
                : chests.ElementAtOrDefault(Num(input, "id", -1))) as JsonObject;
            if (chest == null || Bool(chest, "claimed")) return null;
            bool video = Bool(input, "isVideoUpgrade");
            if (Bool(input, "isUpgraded") && !Bool(chest, "isUpgraded") && (video || Text(chest, "source") == "specialoffer" || Use(Counter(eco, "chestBoost"))))
            {
                chest["isUpgraded"] = true;
                chest["userUpgraded"] = true;
            }
            if (!Bool(chest, "isUpgraded"))
            {
                chest["coins"] = (int)Math.Floor(Config("sellChestReward", 100) * (0.5 + economyRandom.NextDouble()));
                chest["diamonds"] = 0;
                chest["parts"] = new JsonArray();
            }
            int times = video && Text(chest, "source") != "bonus" && Text(chest, "source") != "matchmaking" ? 2 : 1;
            Add(eco, "coins", times * Num(chest, "coins"));
            Add(eco, "diamonds", times * Num(chest, "diamonds"));
            foreach (JsonObject part in (chest["parts"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                if (!(((eco["cars"] as JsonObject)?[Text(part, "car") ?? string.Empty] as JsonObject)?["parts"] is JsonArray owned)) continue;
                if (Bool(owned[Num(part, "part")])) Add(eco, "coins", Num(part, "coins"));
                owned[Num(part, "part")] = true;
            }
            chest["claimed"] = true;
            return null;
        }

        /// <summary>XP toward the next level; the XP a level needs is levelExperience[level - 1], else the current need.</summary>
        private void GiveXP(JsonObject eco, int xp)
        {
            if (xp == 0) return;
            if (!(eco["xp"] is JsonObject info)) eco["xp"] = info = new JsonObject();
            int level = Math.Max(1, Num(info, "level", 1)), current = Num(info, "currentXP") + xp;
            List<int> table = ConfigList("levelExperience");
            int required = level - 1 < table.Count ? table[level - 1] : Num(info, "requiredXP");
            bool gained = false;
            while (required > 0 && current >= required)
            {
                current -= required;
                level++;
                gained = true;
                required = level - 1 < table.Count ? table[level - 1] : required;
            }
            info["level"] = level;
            info["currentXP"] = current;
            info["requiredXP"] = required;
            info["totalXP"] = Num(info, "totalXP") + xp;
            info["lastGivenXP"] = xp;
            info["gainedLevel"] = gained;
        }

        /// <summary>The counter under key (made full when missing), with timeSpent and infiniteTimeLeft brought to now.</summary>
        private static JsonObject Counter(JsonObject eco, string key)
        {
            var kind = Counters.First(k => k.key == key);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!(eco[key] is JsonObject c))
            {
                eco[key] = c = new JsonObject
                {
                    ["intervalSeconds"] = kind.interval, ["lastUpdate"] = now, ["lastValue"] = kind.max, ["maxValue"] = kind.max, ["didChange"] = false,
                    ["infiniteValue"] = false, ["infiniteValueEnds"] = 0L, ["extraValue"] = 0
                };
            }
            if (Bool(c, "infiniteValue") && Long(c, "infiniteValueEnds") != 0 && Long(c, "infiniteValueEnds") < now * 1000) c["infiniteValue"] = false;
            c["intervalSeconds"] = kind.interval;
            c["timeSpent"] = now - Long(c, "lastUpdate");
            c["infiniteTimeLeft"] = Math.Max(0, (Long(c, "infiniteValueEnds") - now * 1000) / 1000);
            return c;
        }

        /// <summary>min(lastValue + whole intervals passed, max) + extraValue.</summary>
        private static long CounterValue(JsonObject c)
        {
            return Math.Min(Long(c, "lastValue") + Long(c, "timeSpent") / Math.Max(1, Long(c, "intervalSeconds")), Long(c, "maxValue")) + Long(c, "extraValue");
        }

        /// <summary>Spends one: free while infinite, then extraValue, then the timed count (a full counter restarts its clock).</summary>
        private static bool Use(JsonObject c)
        {
            if (Bool(c, "infiniteValue")) return true;
            if (Long(c, "extraValue") > 0)
            {
                Add(c, "extraValue", -1);
                return true;
            }
            long value = CounterValue(c), interval = Math.Max(1, Long(c, "intervalSeconds")), now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (value < 1) return false;
            c["lastUpdate"] = value >= Long(c, "maxValue") ? now : Long(c, "lastUpdate") + Long(c, "timeSpent") / interval * interval;
            c["lastValue"] = value - 1;
            c["didChange"] = true;
            c["timeSpent"] = now - Long(c, "lastUpdate");
            return true;
        }

        /// <summary>Unlimited for minutes more (added to a running period); the count is refilled.</summary>
        private static void SetInfinite(JsonObject c, int minutes)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ends = Long(c, "infiniteValueEnds");
            c["infiniteValue"] = true;
            c["infiniteValueEnds"] = (ends > now ? ends : now) + minutes * 60000L;
            c["infiniteTimeLeft"] = (Long(c, "infiniteValueEnds") - now) / 1000;
            c["lastValue"] = Long(c, "maxValue");
        }

        private static JsonObject Chest(string source, int placement, bool upgraded, int coins, int diamonds)
        {
            return new JsonObject
            {
                ["claimed"] = false, ["coins"] = coins, ["diamonds"] = diamonds, ["isUpgraded"] = upgraded, ["placement"] = placement, ["source"] = source,
                ["userUpgraded"] = false, ["startcount"] = 0, ["parts"] = new JsonArray(), ["skins"] = new JsonArray(), ["roomid"] = string.Empty
            };
        }

        private static JsonObject Message(string type, int amount, string source)
        {
            return new JsonObject { ["id"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), ["type"] = type, ["amount"] = amount, ["source"] = source, ["message"] = string.Empty };
        }

        private static JsonArray Chests(JsonObject eco)
        {
            if (!(eco["chests"] is JsonArray chests)) eco["chests"] = chests = new JsonArray();
            return chests;
        }

        private static bool Pay(JsonObject eco, string currency, int price)
        {
            if (Num(eco, currency) < price) return false;
            Add(eco, currency, -price);
            return true;
        }

        /// <summary>The game's shipped shared config (Resources/SharedConfig.json beside the server), or an empty one.</summary>
        private static JsonObject ShippedConfig()
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", "SharedConfig.json");
            return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject : new JsonObject();
        }

        private int Config(string key, int def)
        {
            return (int)Number(EconomyConfig[key], def);
        }

        private List<int> ConfigList(string key)
        {
            return (EconomyConfig[key] as JsonArray ?? new JsonArray()).Select(n => (int)Number(n)).ToList();
        }

        private static void Add(JsonObject json, string key, long amount)
        {
            json[key] = Long(json, key) + amount;
        }

        private static string Text(JsonNode json, string key)
        {
            return (json as JsonObject)?[key] is JsonValue v ? v.ToString() : null;
        }

        private static int Num(JsonNode json, string key, int def = 0)
        {
            return (int)Long(json, key, def);
        }

        private static long Long(JsonNode json, string key, long def = 0)
        {
            return Number((json as JsonObject)?[key], def);
        }

        private static long Number(JsonNode node, long def = 0)
        {
            return node is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number ? (long)double.Parse(v.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture) : def;
        }

        private static bool Bool(JsonNode json, string key)
        {
            return Bool((json as JsonObject)?[key]);
        }

        private static bool Bool(JsonNode node)
        {
            return node is JsonValue v && v.TryGetValue(out bool b) && b;
        }
    }

    public sealed partial class PlayerRecord
    {
        /// <summary>The UTC day (yyyy-MM-dd) of the last daily challenge the economy rewarded.</summary>
        public string DailyChallengeDone;
    }
}
