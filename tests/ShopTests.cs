/*
 * Exercises the shop against the test server. Boot writes shared cloud settings and, optionally, a
 * saved device login. It then loads the init scene and waits until the backend has logged in, no
 * requests are running and the init scene is gone. ShopItem builds an inactive shop button, fills
 * its inspector fields and activates it so it wakes fully wired. The tests cover a diamond-priced
 * conversion, real-money items through the purchasing component, data-table lookups and content
 * locks, a bought special-offer pack, and offer selection that must terminate. The constructor
 * resets the static helpers the tests touch.
 */
using System;
using System.Linq;
using System.Reflection;
using SimpleJson;
using TMPro;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>The shop entry, special-offer packs, the data tables.</summary>
public class ShopTests : ServerTest
{
    public ShopTests()
    {
        // These static values persist between tests in the process, so each is reset here: no real
        // login, guest login type, empty id, no conversion callback, a reset purchasing component
        // and the rewards menu in race state.
        AccountHelper.OnRealLogin = false;
        AccountHelper.NewLoggedInType = AccountHelper.LoginType.GUEST;
        AccountHelper.CurLoggedID = string.Empty;
        InappItemHelper.OnCoinConversion = null;
        PurchasingStandIn.Reset();
        RaceRewardsMenuController.openState = RewardState.Race;
    }

    /// <summary>The start: the init scene with Backend pointed at the server; with a device save (economy) the login is the device's.</summary>
    private void Boot(string economy = null, string config = "")
    {
        // The shared settings set the conversion price to 10, its reward to 1000 and the timed key
        // reward to 30. config is spliced in before the closing brace, so it must be empty or
        // start with a comma.
        PlayerPrefs.SetString("CloudPlayerPrefs_shared", "{\"coinConversion_price\":10,\"coinConversion_reward\":1000,\"keyConversionTimed_reward\":30" + config + "}");
        if (economy != null)
        {
            // A saved login is written only when an economy is given; it makes the start log in as
            // player 7 on its device.
            SavedLogin(economy);
        }
        // The URL is set before the init scene is registered and loaded, so the Backend created
        // there talks to the test server.
        InitScene.ServerUrl = Server.Url;
        InitScene.Register();
        InitScene.Load();
        // All three conditions must hold together within 10 seconds. Checking HasLoggedIn alone
        // could start the test while follow-up requests are still running.
        Assert.True(EngineLoop.RunUntil(() => Backend.HasLoggedIn && !HttpHelper.Instance.HasActiveRequests() && !SceneManager.GetSceneByName(Singleton.initScene).isLoaded, 10f));
    }

    /// <summary>A shop button as its prefab holds it.</summary>
    private static InappItemHelper ShopItem(string id, bool realMoney)
    {
        var go = new GameObject(id, typeof(Button), typeof(ButtonHelper), typeof(Image));
        // The object stays inactive while fields are set, so the helper's wake-up code sees the
        // id, texts and image rather than nulls.
        go.SetActive(false);
        InappItemHelper item = go.AddComponent<InappItemHelper>();
        item.itemId = id;
        item.isRealMoney = realMoney;
        item.fakeNonConsumable = true;
        item.receiveCurrency = CurrencyManager.CurrencyType.SOFT;
        item.alreadyPurchasedState = new ButtonState();
        item.titleText = new GameObject("Title").AddComponent<TextMeshProUGUI>();
        item.priceText = new GameObject("Price").AddComponent<TextMeshProUGUI>();
        item.itemImage = go.GetComponent<Image>();
        go.SetActive(true);
        return item;
    }

    [Fact]
    public void DiamondPricedItemConvertsAndTheKeyLabelShowsMinutes()
    {
        // The save starts with 5 coins and 15 diamonds. One conversion at 10 diamonds for 1000
        // coins leaves 1005 coins and 5 diamonds.
        Boot("{\"coins\":5,\"diamonds\":15}");
        InappItemHelper item = ShopItem("coinConversion", false);
        int[] converted = null;
        InappItemHelper.OnCoinConversion = (price, reward) => converted = new[] { price, reward };
        EngineLoop.Step();
        // After one frame, a diamond-priced item shows the configured price of 10 as its label.
        Assert.Equal("10", item.priceText.text);

        item.TryPurchase();
        // Buying opens a confirmation popup, and pressing OK sends the conversion.
        PopupController.Instance.OnOkButton();
        Assert.True(EngineLoop.RunUntil(() => converted != null, 5f));
        Assert.Equal(new[] { 10, 1000 }, converted);
        Assert.Equal(1005, EconomyHelper.LatestResponse.GetInt("coins"));
        Assert.Equal(5, Saved().GetInt("diamonds"));

        // Short of diamonds: no conversion.
        converted = null;
        // With 5 diamonds left and a price of 10, a second conversion must not happen. Half a
        // second with no callback counts as no conversion, and the save still holds 5.
        item.TryPurchase();
        PopupController.Instance.OnOkButton();
        EngineLoop.RunFor(0.5f);
        Assert.Null(converted);
        Assert.Equal(5, Saved().GetInt("diamonds"));

        var keys = new GameObject("Keys", typeof(TextMeshProUGUI));
        keys.SetActive(false);
        keys.AddComponent<KeyIAPHelper>().text = keys.GetComponent<TextMeshProUGUI>();
        keys.SetActive(true);
        // The timed key reward of 30 from the settings is shown as minutes.
        Assert.Equal("30 min", keys.GetComponent<TextMeshProUGUI>().text);
    }

    [Fact]
    public void RealMoneyItemIsLeftUnpaidByTheStoreAndAPaidOneIsGranted()
    {
        // The server grants 300 diamonds for this pack. A fresh player starts with none, which the
        // checks for 0 and then 300 rely on.
        Server.EconomyConfig["bundlepack2_reward"] = 300;
        Boot();
        InappItemHelper item = ShopItem("bundlepack2", true);
        // The store initializes asynchronously. The price label and the interactable state are
        // only checked once it is ready and one more frame has run.
        Assert.True(EngineLoop.RunUntil(() => InappHelper.Instance.IsInitialized, 2f));
        EngineLoop.Step();
        Assert.Equal(PurchasingStandIn.PriceString, item.priceText.text);
        Assert.True(item.GetComponent<Button>().interactable);
        var purchases = new System.Collections.Generic.List<bool>();
        Action<Product, bool> listen = (product, success) => purchases.Add(success);
        InappHelper.OnPurchase += listen;
        try
        {
            // Without SucceedNextPurchase the store reports failure, so nothing is marked bought
            // and no diamonds arrive.
            item.TryPurchase();
            Assert.True(EngineLoop.RunUntil(() => purchases.Count == 1, 5f));
            Assert.False(purchases[0]);
            Assert.False(InappItemHelper.CheckIfPurchased("bundlepack2"));
            Assert.Equal(0, EconomyHelper.LatestResponse.GetInt("diamonds"));

            // Arms the next purchase to succeed. The server then grants 300 diamonds, the item is
            // marked bought and no purchase is left pending.
            PurchasingStandIn.SucceedNextPurchase();
            item.TryPurchase();
            Assert.True(EngineLoop.RunUntil(() => purchases.Count == 2, 5f));
            Assert.True(purchases[1]);
            Assert.True(InappItemHelper.CheckIfPurchased("bundlepack2"));
            Assert.Equal(300, EconomyHelper.LatestResponse.GetInt("diamonds"));
            Assert.Empty(PurchasingStandIn.PendingPurchases);
            // Only a receipt the store issued counts, and once.
            foreach (string receipt in new[] { "{\"Store\":\"GooglePlay\",\"TransactionID\":\"tx1\",\"Payload\":\"\"}", InappHelper.Instance.GetProduct("bundlepack2").receipt })
            {
                Backend.JsonResponse reply = null;
                // The first receipt was never issued by the store, and the second was already
                // spent on the grant. Both must be rejected with INVALID_RECEIPT.
                EconomyHelper.Inapp("bundlepack2", receipt, r => reply = r);
                Assert.True(EngineLoop.RunUntil(() => reply != null, 5f));
                Assert.Equal("INVALID_RECEIPT", reply.message);
            }
            EngineLoop.Step();
            // A bought item shows SOLD_OUT and can no longer be pressed.
            Assert.Equal("SOLD_OUT", item.priceText.text);
            Assert.False(item.GetComponent<Button>().interactable);
        }
        finally
        {
            // OnPurchase is a static event. Removing the handler here keeps it from firing in
            // later tests.
            InappHelper.OnPurchase -= listen;
        }
    }

    [Fact]
    public void TablesFillARewardItemAndLockContentByLevel()
    {
        // The save puts the player at level 2, and the content table unlocks multiplayer at level
        // 3 and friends at level 2, so only multiplayer stays locked.
        Boot("{\"xp\":{\"level\":2}}", ",\"contentUnlock\":{\"multiplayer\":{\"level\":3},\"friends\":{\"level\":2}}");
        Assert.Equal("arctic_arena_gift", LocalDataManager.Instance.GetSpecialOfferInfoByCup(0).productId);
        Assert.Equal(2, LocalDataManager.Instance.GetChestInfoById(1).GetPartsInfosByPartsPool().Count);

        var go = new GameObject("Reward");
        UIRewardItem reward = go.AddComponent<UIRewardItem>();
        reward.name1Text = go.AddComponent<Text>();
        reward.name2Obj = new GameObject("Name2");
        reward.name2Text = reward.name2Obj.AddComponent<Text>();
        reward.name3Obj = new GameObject("Name3");
        reward.name3Text = reward.name3Obj.AddComponent<Text>();
        reward.itemIcon = new GameObject("Icon").AddComponent<Image>();
        // Item 3 is a skin. Its labels show the kind and the car, and its value splits into the
        // car name and the skin id.
        ItemData skin = LocalDataManager.Instance.GetItemDataById(3);
        reward.OnInitialized(skin);
        Assert.Equal(new[] { "SKIN", "1.Mini" }, new[] { reward.name1Text.text, reward.name2Text.text });
        Assert.True(reward.name2Obj.activeSelf);
        Assert.False(reward.name3Obj.activeSelf);
        Assert.Equal("skin", reward.itemIcon.overrideSprite.name);
        string car = null, skinId = null;
        // Both results come back through ref parameters, so the variables must exist beforehand.
        skin.GetItemValueByType(ref car, ref skinId);
        Assert.Equal(("1.Mini", "1"), (car, skinId));

        foreach (var (content, locked) in new[] { ("multiplayer", true), ("friends", false) })
        {
            var lockGo = new GameObject(content, typeof(TextMeshProUGUI));
            // The locker stays inactive until its key, format and text are set, so it computes its
            // state with them on wake.
            lockGo.SetActive(false);
            ContentLocker locker = lockGo.AddComponent<ContentLocker>();
            locker.contentKey = content;
            locker.localizationKey = "UNLOCKS_AT {0}";
            locker.lockRoot = new GameObject("Lock");
            locker.text = lockGo.GetComponent<TextMeshProUGUI>();
            lockGo.SetActive(true);
            Assert.Equal(locked, locker.lockRoot.activeSelf);
            // The required level is wrapped in a green colour tag and placed into the {0} of the
            // localization key, in the locked and unlocked cases alike.
            Assert.Equal("UNLOCKS_AT <color=green>LEVEL " + (locked ? 3 : 2) + "</color>", locker.text.text);
        }
    }

    [Fact]
    public void ABoughtSpecialOfferPackGivesItsCoinsDiamondsAndChest()
    {
        Boot();
        // The activity list arrives in a request of its own after login, so the test waits up to 5
        // seconds for the special offer to appear.
        Assert.True(EngineLoop.RunUntil(() => ActivityManager.Instance.GetActivityInfoByType<SpecialOfferActivity>(ActivityType.SpecialOffer) != null, 5f));
        SpecialOfferActivity offer = ActivityManager.Instance.GetActivityInfoByType<SpecialOfferActivity>(ActivityType.SpecialOffer);
        // A new player (0 trophies) is offered the first arena's pack, and the offer is kept on the device.
        Assert.True(offer.SpecialOfferCacheController.IsSpecialOfferShow());
        Assert.Equal("arctic_arena_gift", offer.SpecialOfferCacheController.SpecialOfferCache.SpecialOfferInfo.productId);
        Assert.Equal(1, ActivityManager.Instance.GetSpecialOfferCache().ToJson().GetInt("id"));
        new GameObject("Menus").AddComponent<MenuStateController>();
        // The economy from the net cache before the purchase is the baseline for the coin and
        // diamond increases checked later.
        JsonObject before = Singleton<NetCacheDataManager>.Instance.getCacheJson().GetJson("player").GetJson("economy");

        // The purchase is armed before the button exists. The pack is then expected to grant 2000
        // coins, 50 diamonds and a chest.
        PurchasingStandIn.SucceedNextPurchase();
        ShopItem("arctic_arena_gift", true);
        Assert.True(EngineLoop.RunUntil(() => InappHelper.Instance.IsInitialized, 2f));
        Component.FindObjectOfType<InappItemHelper>().TryPurchase();
        // The rewards menu switching to the special-offer state signals that the grant has been
        // applied.
        Assert.True(EngineLoop.RunUntil(() => RaceRewardsMenuController.openState == RewardState.SpecialOffer, 5f));

        Assert.True(MenuStateController.Instance.isOpen(MenuState.REWARDS));
        JsonObject eco = Saved();
        Assert.Equal(before.GetInt("coins") + 2000, eco.GetInt("coins"));
        Assert.Equal(before.GetInt("diamonds") + 50, eco.GetInt("diamonds"));
        // The newest chest is the last in the list. It must come from the special offer and hold
        // two parts for 1.Mini.
        JsonObject chest = (JsonObject)eco.GetArray("chests")[eco.GetArray("chests").Count - 1];
        Assert.Equal("specialoffer", chest.GetString("source"));
        Assert.Equal(2, chest.GetArray("parts").Cast<JsonObject>().Count(part => part.GetString("car") == "1.Mini"));
        // The next activities reply has the pack bought: the offer closes no later than its window.
        Assert.True(EngineLoop.RunUntil(() => !HttpHelper.Instance.HasActiveRequests(), 5f));
        // The offer is looked up again because the later activities reply provides a fresh object.
        offer = ActivityManager.Instance.GetActivityInfoByType<SpecialOfferActivity>(ActivityType.SpecialOffer);
        Assert.True(offer.SpecialOfferCacheController.SpecialOfferCache.IsBuy);
        // Once the bought pack's window is over, with no pack of the first arena left, the offer is dropped at the next query.
        string cached = ActivityManager.Instance.GetSpecialOfferCache();
        // _closeTimeStamp is private. Setting it to 0 puts the window's end in the past, so the
        // offer reads as expired.
        FieldInfo close = typeof(SpecialOfferCache).GetField("_closeTimeStamp", BindingFlags.NonPublic | BindingFlags.Instance);
        close.SetValue(offer.SpecialOfferCacheController.SpecialOfferCache, 0L);
        Assert.False(offer.SpecialOfferCacheController.IsSpecialOfferTips());
        // Restores the cache saved before expiry and re-parses the offer from its own JSON.
        // Parsing rebuilds the cache object, so the close time is zeroed again afterwards.
        ActivityManager.Instance.SetSpecialOfferCache(cached);
        offer.Parse((JsonObject)offer.WriteToJson());
        close.SetValue(offer.SpecialOfferCacheController.SpecialOfferCache, 0L);
        Assert.False(offer.SpecialOfferCacheController.IsSpecialOfferShow());
        Assert.Null(offer.SpecialOfferCacheController.SpecialOfferCache);

        // Another pack needs a store purchase of its own product: the purchases the save lists count for nothing.
        lock (Server.Sync) Server.Players.Values.Single().Economy["purchases"] = new System.Text.Json.Nodes.JsonArray("arctic_arena_gift", "desert_run_gift");
        // Requesting the offer's reward without a matching store purchase is expected to end in
        // the PURCHASE_BONUS_STATUS0 popup.
        ActivityManager.Instance.OnSendActivityRewardRequest(offer.id, 3);
        Assert.True(EngineLoop.RunUntil(() => PopupController.Instance.Content == "PURCHASE_BONUS_STATUS0", 5f));
    }

    /// <summary>Offers that once never ended: a window of 0 s (no miss interval), and the only unbought pack at arena level 1.</summary>
    [Theory]
    [InlineData("\"1\":{\"id\":1,\"arenaLevel\":1,\"cupRange\":\"0_99\",\"productId\":\"arctic_arena_gift\"}", "[]", 1, false)]
    [InlineData("\"1\":{\"id\":1,\"arenaLevel\":1,\"cupRange\":\"500_599\",\"purchaseInterval\":60},\"2\":{\"id\":2,\"arenaLevel\":2,\"cupRange\":\"0_99\",\"purchaseInterval\":60}", "[2]", 1, true)]
    public void AnOfferIsChosenWithoutLoopingForEver(string packs, string records, int offered, bool shown)
    {
        // The pack table given by each case is added to the shared settings as
        // SuperDiscountPackTable.
        Boot("{\"coins\":0}", ",\"SuperDiscountPackTable\":{" + packs + "}");
        var offer = new SpecialOfferActivity();
        // Case one: the only pack has no purchaseInterval, so its window is 0 s and it is chosen
        // but not shown. Case two: pack 2 is in Records, so pack 1 is chosen and shown even though
        // its trophy range does not fit a new player.
        offer.Parse(("{\"id\":3,\"Records\":" + records + "}").ToJson());
        // If selection looped, the test would hang here instead of failing, so simply reaching
        // these asserts is part of the check.
        Assert.Equal(shown, offer.SpecialOfferCacheController.IsSpecialOfferShow());
        Assert.Equal(offered, ActivityManager.Instance.GetSpecialOfferCache().ToJson().GetInt("id"));
    }
}
