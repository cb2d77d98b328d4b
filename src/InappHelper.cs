using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;

/// <summary>
/// The store: registers the real-money products, buys them, has the backend validate the receipt
/// (EconomyHelper.Inapp) and raises OnPurchase for every purchase, failed ones included. Diamond
/// prices and rewards of shop items come from the shared config ("&lt;id&gt;_price", "&lt;id&gt;_reward").
/// </summary>
public class InappHelper : SingletonMono<InappHelper>, IStoreListener
{
    public static event Action<Product, bool> OnPurchase;

    public List<string> productIds = new List<string>
    {
        "bundlepack2", "ninja_pack", "ninja_car",
        "arctic_arena_gift", "champion_league_gift", "countryside_cruising_gift", "desert_run_gift",
        "dirt_track_derby_gift", "hall_of_legends_gift", "harbor_cup_gift", "offroad_trials_gift",
        "raceway_rumble_gift"
    };

    private IStoreController controller;

    private bool initializing;

    public bool IsInitialized
    {
        get { return controller != null; }
    }

    public override void OnSingletonInit()
    {
        Initialize();
    }

    private void Initialize()
    {
        if (initializing || IsInitialized)
        {
            return;
        }
        initializing = true;
        ConfigurationBuilder builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
        foreach (string id in productIds)
        {
            builder.AddProduct(id, ProductType.Consumable);
        }
        UnityPurchasing.Initialize(this, builder);
    }

    /// <summary>
    /// Null until the store is ready or for an unknown id.
    /// </summary>
    public Product GetProduct(string id)
    {
        return IsInitialized ? controller.products.WithID(id) : null;
    }

    public int GetPrice(string id)
    {
        return (int)CloudPlayerPrefs.SharedInstance.GetInt(id + "_price", 0);
    }

    public int GetReward(string id, int def)
    {
        return (int)CloudPlayerPrefs.SharedInstance.GetInt(id + "_reward", def);
    }

    public void TryPurchase(string id)
    {
        Product product = GetProduct(id);
        if (product == null)
        {
            Debug.LogError("Purchase of " + id + " failed: store not ready or unknown product");
            Initialize();
            RaisePurchase(product, false);
            return;
        }
        controller.InitiatePurchase(product);
    }

    public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
    {
        initializing = false;
        this.controller = controller;
    }

    public void OnInitializeFailed(InitializationFailureReason error)
    {
        initializing = false;
        Debug.LogError("Store initialization failed: " + error);
    }

    /// <summary>
    /// The purchase stays pending until the backend has answered on the receipt.
    /// </summary>
    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
    {
        Product product = e.purchasedProduct;
        EconomyHelper.Inapp(product.definition.id, product.receipt, delegate (Backend.JsonResponse response)
        {
            controller.ConfirmPendingPurchase(product);
            RaisePurchase(product, response.success);
        });
        return PurchaseProcessingResult.Pending;
    }

    public void OnPurchaseFailed(Product product, PurchaseFailureReason reason)
    {
        Debug.Log("Purchase failed: " + reason);
        RaisePurchase(product, false);
    }

    private static void RaisePurchase(Product product, bool success)
    {
        if (OnPurchase != null)
        {
            OnPurchase(product, success);
        }
    }
}
