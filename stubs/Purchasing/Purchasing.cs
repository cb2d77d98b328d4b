// Stand-in for Unity IAP (UnityEngine.Purchasing): the store initialises with priced products, unpaid; a purchase fails unless a test's own PurchasingStandIn.SucceedNextPurchase().
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
    public enum ProductType
    {
        Consumable,
        NonConsumable,
        Subscription
    }

    public enum InitializationFailureReason
    {
        PurchasingUnavailable,
        NoProductsAvailable,
        AppNotKnown
    }

    public enum PurchaseFailureReason
    {
        PurchasingUnavailable,
        ExistingPurchasePending,
        ProductUnavailable,
        SignatureInvalid,
        UserCancelled,
        PaymentDeclined,
        DuplicateTransaction,
        Unknown
    }

    public enum PurchaseProcessingResult
    {
        Complete,
        Pending
    }

    public interface IPurchasingModule
    {
    }

    public class StandardPurchasingModule : IPurchasingModule
    {
        static readonly StandardPurchasingModule instance = new StandardPurchasingModule();

        public static StandardPurchasingModule Instance()
        {
            return instance;
        }
    }

    public class ConfigurationBuilder
    {
        internal readonly List<ProductDefinition> products = new List<ProductDefinition>();

        /// <summary>
        /// Both module arguments are ignored in this stub, whereas in Unity IAP the modules decide
        /// which store the purchases go to.
        /// </summary>
        public static ConfigurationBuilder Instance(IPurchasingModule first, params IPurchasingModule[] rest)
        {
            return new ConfigurationBuilder();
        }

        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            products.Add(new ProductDefinition(id, type));
            return this;
        }
    }

    public class ProductDefinition
    {
        public string id { get; private set; }
        public ProductType type { get; private set; }

        public ProductDefinition(string id, ProductType type)
        {
            this.id = id;
            this.type = type;
        }
    }

    public class ProductMetadata
    {
        public string localizedPriceString { get; internal set; }
        public decimal localizedPrice { get; internal set; }
        public string isoCurrencyCode { get; internal set; }
    }

    public class Product
    {
        public ProductDefinition definition { get; private set; }
        public ProductMetadata metadata { get; private set; }
        /// <summary>
        /// This is always true here, whereas in Unity IAP it depends on what the store returned for
        /// the product.
        /// </summary>
        public bool availableToPurchase { get { return true; } }
        public bool hasReceipt { get { return receipt != null; } }
        public string receipt { get; internal set; }
        public string transactionID { get; internal set; }

        internal Product(ProductDefinition definition, ProductMetadata metadata)
        {
            this.definition = definition;
            this.metadata = metadata;
        }
    }

    public class ProductCollection
    {
        readonly Dictionary<string, Product> byId = new Dictionary<string, Product>();

        public Product[] all { get; private set; }

        internal ProductCollection(List<Product> products)
        {
            all = products.ToArray();
            foreach (Product p in products)
                byId[p.definition.id] = p;
        }

        /// <summary>The product with that id, or null.</summary>
        public Product WithID(string id)
        {
            Product p;
            return id != null && byId.TryGetValue(id, out p) ? p : null;
        }
    }

    public class PurchaseEventArgs
    {
        public Product purchasedProduct { get; private set; }

        internal PurchaseEventArgs(Product product)
        {
            purchasedProduct = product;
        }
    }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(Product product);
        void InitiatePurchase(string productId);
        void ConfirmPendingPurchase(Product product);
    }

    public interface IExtensionProvider
    {
    }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
        void OnPurchaseFailed(Product product, PurchaseFailureReason reason);
    }

    public static class UnityPurchasing
    {
        /// <summary>Answers on a later frame, as the store does: OnInitialized with every product priced and unowned.</summary>
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            List<Product> products = new List<Product>();
            foreach (ProductDefinition d in builder.products)
            {
                // Every product gets the same fixed price and currency here, whereas Unity IAP
                // takes each product's price and currency from the store.
                products.Add(new Product(d, new ProductMetadata
                {
                    localizedPriceString = PurchasingStandIn.PriceString,
                    localizedPrice = PurchasingStandIn.Price,
                    isoCurrencyCode = PurchasingStandIn.CurrencyCode
                }));
            }
            StandInStore store = new StandInStore(listener, new ProductCollection(products));
            Debug.Log("[Purchasing] initialize " + products.Count + " products");
            // This stub never calls OnInitializeFailed, whereas Unity IAP calls it when the store
            // cannot initialise.
            PurchasingStandIn.Post(() => listener.OnInitialized(store, store));
        }
    }

    class StandInStore : IStoreController, IExtensionProvider
    {
        readonly IStoreListener listener;

        public ProductCollection products { get; private set; }

        public StandInStore(IStoreListener listener, ProductCollection products)
        {
            this.listener = listener;
            this.products = products;
        }

        public void InitiatePurchase(string productId)
        {
            InitiatePurchase(products.WithID(productId));
        }

        /// <summary>Fails with PurchasingUnavailable (or ProductUnavailable), unless a test's own call let the next purchase through.</summary>
        public void InitiatePurchase(Product product)
        {
            if (product == null || products.WithID(product.definition.id) != product)
            {
                Debug.Log("[Purchasing] purchase failed: product unavailable");
                PurchasingStandIn.Post(() => listener.OnPurchaseFailed(product, PurchaseFailureReason.ProductUnavailable));
                return;
            }
            // Without a prior SucceedNextPurchase the purchase fails at once here, whereas Unity
            // IAP would hand it to the store's payment flow.
            if (!PurchasingStandIn.TakeNextPurchase())
            {
                Debug.Log("[Purchasing] purchase of " + product.definition.id + " failed: unpaid");
                PurchasingStandIn.Post(() => listener.OnPurchaseFailed(product, PurchaseFailureReason.PurchasingUnavailable));
                return;
            }
            product.transactionID = PurchasingStandIn.NextTransactionId();
            product.receipt = PurchasingStandIn.Receipt(product.definition.id, product.transactionID);
            Debug.Log("[Purchasing] purchased " + product.definition.id);
            PurchasingStandIn.Post(() =>
            {
                if (listener.ProcessPurchase(new PurchaseEventArgs(product)) == PurchaseProcessingResult.Pending)
                    PurchasingStandIn.PendingPurchases.Add(product);
            });
        }

        public void ConfirmPendingPurchase(Product product)
        {
            PurchasingStandIn.PendingPurchases.Remove(product);
        }
    }
}
