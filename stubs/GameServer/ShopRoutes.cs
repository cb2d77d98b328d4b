// Stand-in for the game's backend, activities area: the player's activities (/data/activities) and
// their rewards (/data/receive), from the server's own state and the store purchases the economy kept.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    public sealed partial class PlayerRecord
    {
        /// <summary>Daily sign-in rewards claimed, and the UTC day (yyyy-MM-dd) of the last.</summary>
        public int SignInClaims;
        public string SignInDay;
        /// <summary>Ids of the purchase activities (pay, football) whose reward was given.</summary>
        public HashSet<int> ActivitiesRewarded = new HashSet<int>();
        /// <summary>The special-offer packs given, in order.</summary>
        public List<int> PacksBought = new List<int>();
        /// <summary>The store purchases /economy/purchase granted: the order id of each, with its product id.</summary>
        public Dictionary<string, string> StorePurchases = new Dictionary<string, string>();
    }

    public sealed partial class Server
    {
        // Activity ids, and the client's numbers: ActivityType Pay 1; ActivityStatus Finished 0,
        // CanPurchase 1, CanReceive 2; ItemType Gold 1, Diamond 2, CarSkin 4, Key 5.
        public const int PayActivityId = 1, SignInActivityId = 2, SpecialOfferActivityId = 3, FootBallActivityId = 4;

        /// <summary>The purchase-bonus activity: its window (unix s), product and rewards {item (the client's item table id), type, num}.</summary>
        public long PayStart = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds();
        public long PayEnd = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();
        public string PayProduct = "bundlepack2";
        public int PayOpenLevel = 3;
        public JsonArray PayRewards = new JsonArray(Reward(1, 2, 1), Reward(2, 5, 1), Reward(3, 4, 1));

        /// <summary>The sign-in days in turn, one claim a UTC day, starting again after the last.</summary>
        public JsonArray SignInRewards = new JsonArray(Reward(0, 2, 10), Reward(0, 1, 200), Reward(0, 2, 20), Reward(0, 1, 400), Reward(0, 2, 50));

        /// <summary>The football activity: its product and the moment (unix s) its countdown reaches.</summary>
        public string FootBallProduct = "ninja_pack";
        public long FootBallTime = DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds();

        /// <summary>The special-offer packs' products, by pack id (the game's SuperDiscountPackTable).</summary>
        public Dictionary<int, string> PackProducts = new Dictionary<int, string>
        {
            [1] = "arctic_arena_gift", [2] = "countryside_cruising_gift", [3] = "desert_run_gift", [4] = "dirt_track_derby_gift", [5] = "raceway_rumble_gift",
            [6] = "offroad_trials_gift", [7] = "harbor_cup_gift", [8] = "champion_league_gift", [9] = "hall_of_legends_gift"
        };

        partial void MapShopRoutes()
        {
            Map("POST", "/data/activities", call => AsCaller(call, Activities));
            Map("POST", "/data/receive", call => AsCaller(call, p => Receive(p, call.Json as JsonObject)));
        }

        private static JsonObject Reward(int item, int type, int num)
        {
            return new JsonObject { ["item"] = item, ["type"] = type, ["num"] = num };
        }

        private Reply Activities(PlayerRecord p)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            bool signedToday = p.SignInDay == DateTime.UtcNow.ToString("yyyy-MM-dd");
            int days = SignInRewards.Count;
            return Ok(new JsonObject
            {
                ["activities"] = new JsonArray(new JsonObject
                {
                    ["type"] = 1, ["id"] = PayActivityId, ["st"] = PayStart, ["et"] = PayEnd, ["status"] = PurchaseStatus(p, PayActivityId, PayProduct, now <= PayEnd),
                    ["reward"] = PayRewards.DeepClone(), ["condition"] = new JsonObject { ["openLevel"] = PayOpenLevel, ["productId"] = PayProduct }
                }),
                // Today's day; once claimed the client steps back to it from the next index.
                ["sign"] = new JsonObject
                {
                    ["id"] = SignInActivityId, ["reward"] = SignInRewards.DeepClone(),
                    ["index"] = signedToday ? (p.SignInClaims - 1) % days + 1 : p.SignInClaims % days, ["canReaward"] = signedToday ? 0 : 1
                },
                ["SuperDiscountPack"] = new JsonObject { ["id"] = SpecialOfferActivityId, ["Records"] = new JsonArray(p.PacksBought.Select(id => (JsonNode)id).ToArray()) },
                ["footBallWorldCup"] = new JsonObject { ["id"] = FootBallActivityId, ["openTimeStamp"] = Math.Max(0, FootBallTime - now), ["status"] = PurchaseStatus(p, FootBallActivityId, FootBallProduct, now <= FootBallTime) }
            });
        }

        /// <summary>Finished once rewarded or over, CanReceive once the product is bought, else CanPurchase.</summary>
        private static int PurchaseStatus(PlayerRecord p, int id, string product, bool open)
        {
            if (p.ActivitiesRewarded.Contains(id) || !open) return 0;
            return Purchases(p).Contains(product) ? 2 : 1;
        }

        /// <summary>The products of the player's store purchases, as the server recorded them (not the save's purchases, which the client sends).</summary>
        private static List<string> Purchases(PlayerRecord p)
        {
            return p.StorePurchases.Values.ToList();
        }

        /// <summary>res 1 given; 0 nothing to give (not bought, or signed in today); -1 already given; -2 over or no such activity.</summary>
        private Reply Receive(PlayerRecord p, JsonObject body)
        {
            int aid = Num(body, "aid");
            var reply = new JsonObject { ["aid"] = aid, ["res"] = Give(p, aid, body) };
            if (body?["packId"] != null) reply["packId"] = Num(body, "packId");
            return Ok(reply);
        }

        private int Give(PlayerRecord p, int aid, JsonObject body)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            switch (aid)
            {
                case SignInActivityId:
                {
                    string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
                    if (p.SignInDay == today) return 0;
                    p.SignInDay = today;
                    p.SignInClaims++;
                    return 1;
                }
                case PayActivityId:
                case FootBallActivityId:
                {
                    bool pay = aid == PayActivityId;
                    if (now > (pay ? PayEnd : FootBallTime) || (pay && now < PayStart)) return -2;
                    if (p.ActivitiesRewarded.Contains(aid)) return -1;
                    if (!Purchases(p).Contains(pay ? PayProduct : FootBallProduct)) return 0;
                    p.ActivitiesRewarded.Add(aid);
                    return 1;
                }
                case SpecialOfferActivityId:
                {
                    // A pack is given once, for a store purchase of the pack's own product.
                    int pack = Num(body, "packId");
                    if (p.PacksBought.Contains(pack)) return -1;
                    if (!PackProducts.TryGetValue(pack, out string product) || !Purchases(p).Contains(product)) return 0;
                    p.PacksBought.Add(pack);
                    return 1;
                }
                default:
                    return -2;
            }
        }
    }
}
