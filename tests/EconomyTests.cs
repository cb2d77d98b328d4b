/*
 * Drives the economy code through a test server and the engine loop, checking the cached economy
 * (LatestResponse), the device save (Saved()) and the currency labels against each other. Calls
 * must come in a fixed order. The constructor resets the static login state and seeds the shared
 * config that transactions are priced from. Then LogIn or Boot starts the game, and only after
 * that do the tests run transactions. Run turns each callback-style transaction into a blocking
 * call. It does this by stepping the engine until a reply arrives. Most expected balances are
 * simple sums of the config prices and the seeded balances.
 */
using System;
using System.Linq;
using System.Reflection;
using SimpleJson;
using TMPro;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;
using Xunit;
using JsonResponse = Backend.JsonResponse;

/// <summary>The economy cache, the transactions answered on the device, timed counters, currency labels.</summary>
public class EconomyTests : ServerTest
{
    /// <summary>
    /// The Mini's first upgrade level costs 100 coins and its red skin 20 diamonds. A Golf part
    /// unlock costs 30 diamonds. The balance arithmetic in the tests depends on these prices, and
    /// the need-network test copies the same cars into the server config.
    /// </summary>
    private const string Cars = "\"cars\":{\"1.Mini\":{\"upgradePrices\":[100,200,300,400,500],\"skinPrices\":{\"mini_red\":20},\"unlockPartPrice\":10},"
        + "\"2.Golf\":{\"upgradePrices\":[100,200,300,400,500],\"unlockPartPrice\":30}}";

    public EconomyTests()
    {
        // The login fields are static and outlive a single test, so each test resets them to a
        // guest with no account id.
        AccountHelper.OnRealLogin = false;
        AccountHelper.NewLoggedInType = AccountHelper.LoginType.GUEST;
        AccountHelper.CurLoggedID = string.Empty;
        // Conversions are coins (10 diamonds for 1000), keys (5 diamonds for 3) and timed keys (7
        // diamonds for 30 minutes). Career experience is 60 and the level thresholds are 50 and
        // 200, so a finished race ends at level 2 with 10 XP.
        PlayerPrefs.SetString("CloudPlayerPrefs_shared", "{" + Cars + ",\"coinConversion_price\":10,\"coinConversion_reward\":1000,"
            + "\"keyConversion_price\":5,\"keyConversion_reward\":3,\"keyConversionTimed_price\":7,\"keyConversionTimed_reward\":30,\"bonusChestValues\":{\"diamonds\":{\"min\":4,\"max\":5}},"
            + "\"careerChestsNew01\":[\"{\\\"coins\\\":100}\"],\"careerSpecialChestsNew01\":[\"{\\\"diamonds\\\":5}\"],\"careerExperience\":60,\"levelExperience\":[50,200]}");
    }

    /// <summary>The start: the init scene with Backend pointed at the server, and its login.</summary>
    private void Boot()
    {
        // The server URL must be set before the scene registers and loads, because the login that
        // Boot waits for starts during loading.
        InitScene.ServerUrl = Server.Url;
        InitScene.Register();
        InitScene.Load();
        // Until the init scene is gone (objects made before would go with it) and the login's requests are done.
        Assert.True(EngineLoop.RunUntil(() => Backend.HasLoggedIn && !HttpHelper.Instance.HasActiveRequests() && !SceneManager.GetSceneByName(Singleton.initScene).isLoaded, 10f));
    }

    /// <summary>A player whose progress is saved on the device (synced before), so the start logs in on the device.</summary>
    private void LogIn(string economy)
    {
        SavedLogin(economy);
        // The device save must already exist when Boot runs, since the start decides how to log in
        // while loading.
        Boot();
    }

    private static JsonResponse Run(Action<Action<JsonResponse>> transaction)
    {
        // Stays null until the transaction calls back, so a non-null value means a reply came.
        JsonResponse reply = null;
        // The callback may run inside this call, when the device answers, or on a later frame,
        // when the server answers. The wait below covers both cases.
        transaction(r => reply = r);
        // Fails the test if no reply arrives within 2 seconds of engine time.
        Assert.True(EngineLoop.RunUntil(() => reply != null, 2f));
        return reply;
    }

    [Fact]
    public void RefreshLoadsTheSavedEconomyIntoTheCache()
    {
        // The save names no openChestVideos counter, yet the counter still reads 5.
        LogIn("{\"coins\":500,\"diamonds\":40}");
        Assert.Equal(500, EconomyHelper.LatestResponse.GetInt("coins"));
        Assert.Equal(5, EconomyHelper.GetChestOpenVideos().getValue());

        // A transaction that leaves the cache alone: the save changes, the cache does not until Refresh.
        EconomyHelper.ConsumeChestOpenVideo();
        // The consumed video shows up in the save right away: 5 − 1 = 4.
        Assert.Equal(4, Saved().GetJson("openChestVideos").GetInt("lastValue"));
        Assert.Equal(5, EconomyHelper.GetChestOpenVideos().getValue());
        bool done = false;
        EconomyHelper.Refresh(() => done = true);
        // Here Refresh calls back before returning, so no engine steps are needed.
        Assert.True(done);
        Assert.Equal(4, EconomyHelper.GetChestOpenVideos().getValue());

        // Saved: a new process reads the cache back from PlayerPrefs.
        typeof(EconomyHelper).GetField("CachedResponse", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        // With the private static cache set to null, LatestResponse is rebuilt from PlayerPrefs,
        // and the rebuilt copy still shows the consumed video.
        Assert.Equal(500, EconomyHelper.LatestResponse.GetInt("coins"));
        Assert.Equal(4, EconomyHelper.GetChestOpenVideos().getValue());
    }

    [Fact]
    public void PurchasesOnTheDeviceChangeBalancesPartsAndSkins()
    {
        // Starts with 150 coins and 100 diamonds.
        LogIn("{\"coins\":150,\"diamonds\":100}");

        Assert.True(Run(cb => EconomyHelper.CurrencyConversion("coinConversion", cb)).success);
        // The conversion adds a message whose type is coins.
        Assert.Equal("coins", ((JsonObject)EconomyHelper.LatestResponse.GetArray("messages")[0]).GetString("type"));
        Assert.True(Run(cb => EconomyHelper.Upgrade("1.Mini", 2, cb)).success);
        Assert.True(Run(cb => EconomyHelper.Skin("1.Mini", "mini_red", cb)).success);
        Assert.True(Run(cb => EconomyHelper.Unlock("2.Golf", 3, cb)).success);

        JsonObject eco = EconomyHelper.LatestResponse;
        // 150 + 1000 from the conversion − 100 for the first upgrade level of part 2.
        Assert.Equal(150 + 1000 - 100, eco.GetInt("coins"));
        // 100 − 10 for the conversion − 20 for the skin − 30 for the Golf part unlock.
        Assert.Equal(100 - 10 - 20 - 30, eco.GetInt("diamonds"));
        // Reloads the car data from the save so the car queries below see the purchases.
        Singleton<NetCacheDataManager>.Instance.readJson("test");
        carinfo mini = Singleton<NetCacheDataManager>.Instance.getCarInfoByName("1.Mini");
        // Only part 2 was upgraded, once.
        Assert.Equal(new[] { 0, 0, 1, 0, 0 }, mini.upgrades);
        Assert.Contains("mini_red", mini.skins);
        Assert.True(Singleton<NetCacheDataManager>.Instance.isPartUnlock("2.Golf", 3));
        // The device save holds the same 1050 as the cache.
        Assert.Equal(1050, Saved().GetInt("coins"));

        // A daily challenge the device cannot confirm (no challenge data) rewards nothing, and says so.
        Assert.False(Run(cb => EconomyHelper.DailyChallenge(30f, cb)).json.GetJson("economy").GetBool("dailyChallengeCompleted", true));
        // The true default in the GetBool above makes a missing flag fail the check. No chest or
        // message was added.
        Assert.Empty(Saved().GetArray("chests"));
        Assert.Empty(Saved().GetArray("messages"));

        // A route the device answers only without an action goes to the server when the request names one.
        JsonObject named = new JsonObject { { "track", 1 }, { "stars", 3 }, { "action", "finish" } };
        // The route is answered locally only without an action, so a request that names one is not
        // handled on the device.
        Assert.False(Singleton<NetCheckCommand>.Instance.isCommandBeOperatedAtLocal("/career/finish", named));
        // checkCommand gives the same false answer for the named request.
        Assert.False(Singleton<NetCheckCommand>.Instance.checkCommand("/career/finish", named, r => { }));
    }

    /// <summary>
    /// Each case runs with 50 coins and 10 diamonds. An upgrade of 100 coins cannot be afforded,
    /// and neither can a 20-diamond skin. Golf is reported locked and 3.Unknown is not in the
    /// config at all.
    /// </summary>
    [Theory]
    [InlineData("upgrade", "1.Mini", "NOT_ENOUGH_COINS")]
    [InlineData("skin", "1.Mini", "NOT_ENOUGH_DIAMONDS")]
    [InlineData("upgrade", "2.Golf", "CAR_LOCKED")]
    [InlineData("unlock", "3.Unknown", "UNKNOWN_CAR")]
    public void APurchaseThePlayerCannotMakeChangesNothing(string action, string car, string message)
    {
        LogIn("{\"coins\":50,\"diamonds\":10}");
        // Chooses which transaction to run from the case's action.
        JsonResponse reply = Run(cb =>
        {
            if (action == "upgrade") EconomyHelper.Upgrade(car, 0, cb);
            else if (action == "skin") EconomyHelper.Skin(car, "mini_red", cb);
            else EconomyHelper.Unlock(car, 0, cb);
        });
        Assert.False(reply.success);
        Assert.Equal(message, reply.message);
        // Neither the cache nor the save changed, and no car entry was created.
        Assert.Equal(50, EconomyHelper.LatestResponse.GetInt("coins"));
        Assert.Equal(10, Saved().GetInt("diamonds"));
        Assert.Equal("{}", Saved().GetJson("cars").ToString());
    }

    [Fact]
    public void TimedCountersRefillAndAreSpent()
    {
        // Two 90-minute periods (5400 s each) plus a minute have passed since the last key update.
        long past = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 2 * 5400 - 60;
        LogIn("{\"coins\":0,\"diamonds\":20,\"chestBoost\":{\"lastUpdate\":" + past + ",\"lastValue\":1,\"maxValue\":5}}");

        // Keys: one plus one per 90 minutes passed, then bought keys on top of the cap.
        Assert.Equal(3, EconomyHelper.GetChestBoost().getValue());
        // 5 diamonds buy 3 keys, and bought keys stack above the cap of 5: 3 + 3 = 6.
        Assert.True(Run(cb => EconomyHelper.CurrencyConversion("keyConversion", cb)).success);
        Assert.Equal(6, EconomyHelper.GetChestBoost().getValue());

        // Free diamonds: three a period, each pays the video reward; the fourth pays nothing.
        for (int i = 0; i < 4; i++) Assert.True(Run(EconomyHelper.FreeDiamonds).success);
        // 20 − 5 for the keys + 3 × 15 from the three paid videos = 60.
        Assert.Equal(20 - 5 + 3 * 15, EconomyHelper.LatestResponse.GetInt("diamonds"));
        Assert.Equal(0, EconomyHelper.GetFreeDiamonds().getValue());

        // Timed keys: unlimited for the bought minutes.
        Assert.True(Run(cb => EconomyHelper.CurrencyConversion("keyConversionTimed", cb)).success);
        Assert.True(EconomyHelper.GetChestBoost().infiniteValue && EconomyHelper.GetChestBoost().isInfiniteTimed);
        // The range from 29 to 30 minutes leaves room for the time that passes during the test.
        // The end time is compared with local time.
        Assert.InRange((EconomyHelper.GetChestBoost().infiniteEnds - DateTime.Now).TotalMinutes, 29, 30);
        // 60 − 7 for the 30 timed minutes = 53.
        Assert.Equal(60 - 7, EconomyHelper.LatestResponse.GetInt("diamonds"));

        // Bonus chest: one at a time; selling it (not upgraded) pays coins and removes it.
        Assert.True(Run(EconomyHelper.BonusChest).success);
        // A second bonus chest call still succeeds, but only one chest is held. The counter below
        // records both calls.
        Assert.True(Run(EconomyHelper.BonusChest).success);
        Assert.Single(EconomyHelper.LatestResponse.GetArray("chests"));
        Assert.Equal(2, EconomyHelper.LatestResponse.GetJson("bonusChests").GetInt("lastValue"));
        Assert.True(Run(cb => EconomyHelper.ClaimChest("bonus", false, false, cb)).success);
        // Coins were 0 before, so the saved balance is the sale price alone.
        Assert.InRange(Saved().GetInt("coins"), 50, 150);
        Assert.Empty(Saved().GetArray("chests"));
    }

    [Fact]
    public void CurrencyLabelsShowTheBalance()
    {
        // Starts with 321 coins and 20 diamonds.
        LogIn("{\"coins\":321,\"diamonds\":20}");
        TextMeshProUGUI[] labels = new TextMeshProUGUI[3];
        var types = new[] { CurrencyManager.CurrencyType.SOFT, CurrencyManager.CurrencyType.HARD, CurrencyManager.CurrencyType.KEY };
        for (int i = 0; i < 3; i++)
        {
            var go = new GameObject("Currency" + i, typeof(TextMeshProUGUI));
            // The object stays inactive until the type and text are set, so the component does not
            // wake up before they exist.
            go.SetActive(false);
            CurrencyHelper helper = go.AddComponent<CurrencyHelper>();
            helper.type = types[i];
            helper.currencyText = labels[i] = go.GetComponent<TextMeshProUGUI>();
            go.SetActive(true);
        }
        // The key label reads 5 even though the save has no chestBoost entry.
        Assert.Equal(new[] { "321", "20", "5" }, Array.ConvertAll(labels, l => l.text));
        // An exact balance is enough for a purchase, while one diamond over the balance is not.
        Assert.True(CurrencyManager.Instance.CanPurchase(CurrencyManager.CurrencyType.SOFT, 321));
        Assert.False(CurrencyManager.Instance.CanPurchase(CurrencyManager.CurrencyType.HARD, 21));

        Run(EconomyHelper.FreeDiamonds);
        // The diamond label follows the cache after a transaction: 20 + 15 = 35.
        Assert.Equal("35", labels[1].text);
    }

    [Fact]
    public void CareerFinishStoresTheRatingChestAndExperience()
    {
        LogIn("{\"coins\":0,\"diamonds\":0}");
        CareerCupOfOneTrack();

        // The rating of 2 given here is what lands in levelRatings.
        Assert.True(Run(cb => Backend.Instance.FinishCareerRace(0, 2, cb)).success);
        JsonObject eco = Saved();
        Assert.Equal("[2]", eco.GetArray("levelRatings").ToString());
        // A single chest carries both the regular career chest's 100 coins and the special chest's
        // 5 diamonds.
        JsonObject chest = (JsonObject)eco.GetArray("chests")[0];
        Assert.Equal("career_chest", chest.GetString("source"));
        Assert.Equal(100, chest.GetInt("coins"));
        Assert.Equal(5, chest.GetInt("diamonds"));
        // 60 XP passes the first threshold of 50, leaving 60 − 50 = 10 toward the next.
        Assert.Equal(2, eco.GetJson("xp").GetInt("level"));
        Assert.Equal(10, eco.GetJson("xp").GetInt("currentXP"));
    }

    [Fact]
    public void ServerAnsweredTransactionsAndTheDeviceSaveKeepEveryGrant()
    {
        // The store item ninja_car pays 250 diamonds from the server.
        Server.EconomyConfig["ninja_car_reward"] = 250;
        // No device save exists here, so the economy matches the server's player record, as the
        // requiredXP comparison checks.
        Boot();
        Assert.Equal(Server.Players.Values.Single().Economy["xp"]["requiredXP"].ToJsonString(), EconomyHelper.LatestResponse.GetJson("xp").GetInt("requiredXP").ToString());
        TextMeshProUGUI diamonds = Label(CurrencyManager.CurrencyType.HARD);
        Assert.Equal("0", diamonds.text);

        // A grant on the device, then the server's: a paid store item, a key, a beginner-league chest.
        Assert.True(Run(EconomyHelper.FreeDiamonds).success);
        // A purchase can only start once the in-app layer has finished initialising.
        Assert.True(EngineLoop.RunUntil(() => InappHelper.Instance.IsInitialized, 2f));
        PurchasingStandIn.SucceedNextPurchase();
        InappHelper.Instance.TryPurchase("ninja_car");
        // 15 from the free video + 250 from the store item = 265.
        Assert.True(EngineLoop.RunUntil(() => diamonds.text == "265", 5f));
        Assert.True(Run(EconomyHelper.ConsumeChestBoost).success);
        // Spending one key takes the count from 5 to 4.
        Assert.Equal("4", Label(CurrencyManager.CurrencyType.KEY).text);
        Assert.True(Run(cb => EconomyHelper.BeginnerLeague(1, cb)).success);

        // Refresh and the next transaction, both on the device, keep them.
        EconomyHelper.Refresh(null);
        Assert.True(Run(EconomyHelper.FreeDiamonds).success);
        // 265 + 15 = 280, so the server's grant survived the Refresh and the next transaction done
        // on the device.
        Assert.Equal("280", diamonds.text);
        Assert.True(InappItemHelper.CheckIfPurchased("ninja_car"));
        Assert.Equal("matchmaking", ((JsonObject)Saved().GetArray("chests")[0]).GetString("source"));
        Assert.Equal(4, EconomyHelper.GetChestBoost().getValue());
    }

    [Fact]
    public void WithNeedNetworkEveryTransactionIsTheServers()
    {
        // With neednetwork set, every transaction is answered by the server.
        SystemSafety.SetValue("neednetwork", true);
        // The server gets the same conversion prices and cars as the device config, so the
        // arithmetic below matches the device tests.
        Server.EconomyConfig["coinConversion_price"] = 10;
        Server.EconomyConfig["coinConversion_reward"] = 1000;
        Server.EconomyConfig["cars"] = System.Text.Json.Nodes.JsonNode.Parse("{" + Cars + "}")["cars"].DeepClone();
        Boot();
        // 40 diamonds in the device's save; the sign-in day's 10 are claimed on the device, and a Refresh answered by the server keeps them.
        NetCacheDataManager cache = Singleton<NetCacheDataManager>.Instance;
        // Reads the device cache, sets 40 diamonds and writes it back, so the save holds 40 before
        // the sign-in claim.
        cache.readJson("test");
        cache.setDiamond(40);
        cache.writeJson(false, "test");
        ActivityManager.Instance.OnSendActivityRewardRequest(GameServer.Server.SignInActivityId);
        // 40 + 10 from the sign-in day = 50.
        Assert.True(EngineLoop.RunUntil(() => Saved().GetInt("diamonds") == 50, 10f));
        bool refreshed = false;
        EconomyHelper.Refresh(() => refreshed = true);
        Assert.True(EngineLoop.RunUntil(() => refreshed, 10f));
        // The server-answered Refresh keeps the 50, and so does the save.
        Assert.Equal((50, 50), (EconomyHelper.LatestResponse.GetInt("diamonds"), Saved().GetInt("diamonds")));

        Assert.True(Run(cb => EconomyHelper.CurrencyConversion("coinConversion", cb)).success);
        Assert.True(Run(EconomyHelper.FreeDiamonds).success);
        Assert.Equal(1000, EconomyHelper.LatestResponse.GetInt("coins"));
        // 50 − 10 for the conversion + 15 from the video = 55.
        Assert.Equal(50 - 10 + 15, EconomyHelper.LatestResponse.GetInt("diamonds"));
        // One of the three free-diamond videos has been used, leaving 2.
        Assert.Equal(2, EconomyHelper.GetFreeDiamonds().getValue());
        Assert.True(Run(cb => EconomyHelper.Upgrade("1.Mini", 4, cb)).success);
        Assert.True(Run(cb => EconomyHelper.Unlock("2.Golf", 0, cb)).success);
        // A second unlock of the same part is refused as already owned.
        Assert.Equal("ALREADY_OWNED", Run(cb => EconomyHelper.Unlock("2.Golf", 0, cb)).message);
        // Only the first unlock was charged: 55 − 30 = 25.
        Assert.Equal(55 - 30, EconomyHelper.LatestResponse.GetInt("diamonds"));
        Assert.True(Run(EconomyHelper.BonusChest).success);
        Assert.True(Run(cb => EconomyHelper.ClaimChest("bonus", false, false, cb)).success);
        // 1000 − 100 for the upgrade, plus the chest's sale price of 50 to 150.
        Assert.InRange(EconomyHelper.LatestResponse.GetInt("coins"), 900 + 50, 900 + 150);
        GameServer.PlayerRecord player = Server.Players.Values.Single();
        // The upgrade is recorded in the server's player record, not only on the device.
        Assert.Equal("[0,0,0,0,1]", player.Economy["cars"]["1.Mini"]["upgrades"].ToJsonString());
        Assert.Empty(player.Economy["chests"].AsArray());
        // The device cache holds the same coins as the server's reply.
        Assert.Equal(EconomyHelper.LatestResponse.GetInt("coins"), Singleton<NetCacheDataManager>.Instance.getCoins());
    }

    /// <summary>
    /// Builds a currency label the same way as the loop in the label test. The object stays
    /// inactive until the type and text are set, so the label shows the balance from its first
    /// activation.
    /// </summary>
    private static TextMeshProUGUI Label(CurrencyManager.CurrencyType type)
    {
        var go = new GameObject("Currency", typeof(TextMeshProUGUI));
        go.SetActive(false);
        CurrencyHelper helper = go.AddComponent<CurrencyHelper>();
        helper.type = type;
        helper.currencyText = go.GetComponent<TextMeshProUGUI>();
        go.SetActive(true);
        return helper.currencyText;
    }
}
