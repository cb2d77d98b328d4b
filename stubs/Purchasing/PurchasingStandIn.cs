// Stand-in for Unity IAP (UnityEngine.Purchasing): the stand-in-only controls a test's own call sets, and the frame-later delivery of store callbacks.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace UnityEngine.Purchasing
{
    public static class PurchasingStandIn
    {
        /// <summary>The price every product shows (the store has no price list here).</summary>
        public const string PriceString = "$0.99";
        public const decimal Price = 0.99m;
        public const string CurrencyCode = "USD";

        /// <summary>
        /// The store's signing key. The game's server checks a receipt's signature with the same key (its StoreKey),
        /// so only a receipt this stand-in issued for a paid purchase passes.
        /// </summary>
        public const string SigningKey = "racegame-store-standin";

        static int purchasesToAllow;
        static Runner runner;
        static readonly Queue<Action> pending = new Queue<Action>();

        /// <summary>Purchases the listener left Pending and has not confirmed yet.</summary>
        public static readonly List<Product> PendingPurchases = new List<Product>();

        /// <summary>Test-only: the next InitiatePurchase is paid and succeeds (with a receipt and transaction id).</summary>
        public static void SucceedNextPurchase()
        {
            purchasesToAllow++;
        }

        /// <summary>Test-only: back to a store where every purchase is unpaid.</summary>
        public static void Reset()
        {
            purchasesToAllow = 0;
            pending.Clear();
            PendingPurchases.Clear();
        }

        internal static bool TakeNextPurchase()
        {
            if (purchasesToAllow == 0)
                return false;
            purchasesToAllow--;
            return true;
        }

        /// <summary>Unique across runs, as a store's order ids are.</summary>
        internal static string NextTransactionId()
        {
            return "standin." + Guid.NewGuid().ToString("N");
        }

        /// <summary>Google Play's form: {Store, TransactionID, Payload{json, signature}}, json naming the order and product, signed with SigningKey (Base64 HMAC-SHA256).</summary>
        internal static string Receipt(string productId, string transactionId)
        {
            string json = new JsonObject { ["orderId"] = transactionId, ["productId"] = productId, ["purchaseState"] = 0 }.ToJsonString();
            string signature = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(SigningKey), Encoding.UTF8.GetBytes(json)));
            string payload = new JsonObject { ["json"] = json, ["signature"] = signature }.ToJsonString();
            return new JsonObject { ["Store"] = "GooglePlay", ["TransactionID"] = transactionId, ["Payload"] = payload }.ToJsonString();
        }

        internal static void Post(Action callback)
        {
            pending.Enqueue(callback);
            if (runner == null)
            {
                GameObject go = new GameObject("IAPUtil");
                Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<Runner>();
            }
        }

        /// <summary>Delivers the store's callbacks in Update, those queued before this frame only.</summary>
        sealed class Runner : MonoBehaviour
        {
            void Update()
            {
                for (int n = pending.Count; n > 0 && pending.Count > 0; n--)
                    pending.Dequeue()();
            }
        }
    }
}
