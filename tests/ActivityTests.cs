/*
 * Tests the activity flow against the test server. Each test first calls Boot, which loads the
 * init scene with the server's URL and waits until the backend has logged in, no HTTP request is
 * pending and the init scene has unloaded. The test then drives ActivityManager through its
 * request methods and static events, and checks both the client state and the server's
 * PlayerRecord. Reload and Claim each subscribe to a static event for one request and unsubscribe
 * afterward, so handlers don't pile up across calls or tests. PayPopup builds the purchase-bonus
 * popup while it is inactive and activates it only once every field is wired.
 */
using System;
using System.Linq;
using System.Reflection;
using GameServer;
using SimpleJson;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>Activities at login and the launch popup, the daily sign-in, the purchase-bonus and football activities.</summary>
public class ActivityTests : ServerTest
{
    public ActivityTests()
    {
        AccountHelper.OnRealLogin = true;
        AccountHelper.NewLoggedInType = AccountHelper.LoginType.GUEST;
        AccountHelper.CurLoggedID = string.Empty;
        Backend.AccountStates = AccountState.Normal;
        PurchasingStandIn.Reset();
        // The shared config: activities open from level 1 (a new player's).
        PlayerPrefs.SetString("CloudPlayerPrefs_shared", "{\"ActivityOpeningLevel_Pay\":1,\"ActivityOpeningLevel_FootBall\":1}");
    }

    public override void Dispose()
    {
        // Boot sets this static URL, so it is cleared here before the base class tears down.
        InitScene.ServerUrl = null;
        base.Dispose();
    }

    /// <summary>
    /// The instance is read again on every use, not cached, because the offline test destroys it
    /// and then expects Instance to hand back a new, empty manager.
    /// </summary>
    private static ActivityManager Manager { get { return ActivityManager.Instance; } }

    /// <summary>The start: the init scene logs in on the server; then the main menu.</summary>
    private PlayerRecord Boot()
    {
        InitScene.ServerUrl = Server.Url;
        InitScene.Register();
        InitScene.Load();
        // All three conditions are needed: login alone can finish while the activity request is
        // still in flight or the init scene is still unloading.
        Wait(() => Backend.HasLoggedIn && !HttpHelper.Instance.HasActiveRequests() && !SceneManager.GetSceneByName(Singleton.initScene).isLoaded);
        // Sign-in info only comes from the server's reply, so a non-null value shows the
        // activities were loaded during login.
        Assert.NotNull(Manager.GetActivityInfoByType<SignInActivity>(ActivityType.SignIn));
        // The menu controllers are created after login, because the tests open menus and expect
        // failures to return to MAINMENU.
        new GameObject("MainMenu").AddComponent<MenuStateController>();
        new GameObject("SubMenus").AddComponent<SubMenuStateController>();
        // Single throws unless exactly one player registered, which also hands the test the record
        // of this login.
        return Server.Players.Values.Single();
    }

    private static void Wait(Func<bool> condition)
    {
        // RunUntil returns false when the condition is still false after 10 seconds, which fails
        // the test rather than hanging it.
        Assert.True(EngineLoop.RunUntil(condition, 10f));
    }

    private static void Reload()
    {
        bool done = false;
        // The handler is attached before the request is sent, so even a refresh raised during the
        // call is seen. It is detached afterward so the static event doesn't keep this closure.
        Action refreshed = () => done = true;
        ActivityManager.OnRefresh += refreshed;
        Manager.OnSendActivityDatasRequest();
        Wait(() => done);
        ActivityManager.OnRefresh -= refreshed;
    }

    /// <summary>Claims an activity's reward; true when OnReward named it.</summary>
    private static bool Claim(int id)
    {
        // -1 means no reward was seen. A refused claim doesn't raise OnReward, so Claim returns
        // false instead of failing, which is what the refusal tests check.
        int rewarded = -1;
        Action<int> onReward = aid => rewarded = aid;
        ActivityManager.OnReward += onReward;
        Manager.OnSendActivityRewardRequest(id);
        // The result is not asserted: the wait only ensures the reply has been handled before the
        // handler is removed.
        EngineLoop.RunUntil(() => !HttpHelper.Instance.HasActiveRequests(), 10f);
        ActivityManager.OnReward -= onReward;
        return rewarded == id;
    }

    [Fact]
    public void AtLoginTheActivitiesLoadAndTheLaunchPopupGoesSignInFootballThenPay()
    {
        Boot();
        Assert.Equal(Server.PayActivityId, Manager.GetActivityInfoByType<PayActivity>(ActivityType.Pay).id);
        Assert.Equal(ActivityStatus.CanPurchase, Manager.GetActivityInfoByType<FootBallWorldCupActivity>(ActivityType.FootBallWorldCup).status);
        // The device copy keeps the activity list and the football event but not sign-in. The
        // offline test relies on exactly this.
        JsonObject cache = SystemSafety.GetValue(ActivityUtils.Key_Sync_Activity, "").ToJson();
        Assert.True(cache.ContainsKey("activities") && cache.ContainsKey("footBallWorldCup") && !cache.ContainsKey("sign"));

        // Launch order traced: sign-in comes first; once it is claimed, the running football event
        // shows a single time; then None, because football holds the pay popup back.
        Assert.Equal(ActivityType.SignIn, Manager.GetShowActivity());
        Assert.True(Claim(Server.SignInActivityId));
        // A running football event shows once, and keeps the pay popup back.
        Assert.Equal(ActivityType.FootBallWorldCup, Manager.GetShowActivity());
        Assert.Equal(ActivityType.None, Manager.GetShowActivity());
        // The football popup's shown flag is saved, which is what keeps it from showing twice.
        Assert.True(SystemSafety.GetValue(ActivityUtils.Key_FootBallActivity_Show, false));

        // Setting the football time to one second ago ends the event, so after the reload the pay
        // popup shows once and then None follows.
        Server.FootBallTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1;
        Reload();
        Assert.Equal(ActivityType.Pay, Manager.GetShowActivity());
        Assert.Equal(ActivityType.None, Manager.GetShowActivity());
        Assert.True(SystemSafety.GetValue(ActivityUtils.Key_PayActivity_Show, false));
    }

    [Fact]
    public void OfflineTheLoginLoadsTheActivitiesSavedFromTheServer()
    {
        Boot();
        // The next start, without a network: the activities come from the device's copy (sign-in is not kept).
        UnityEngine.Object.DestroyImmediate(Manager);
        // The next start's manager, empty.
        Assert.Null(Manager.GetActivityInfoByType<PayActivity>(ActivityType.Pay));
        // With no network, Login has to fall back on the saved copy written during Boot.
        Application.internetReachability = NetworkReachability.NotReachable;
        bool? loggedIn = null;
        Backend.Instance.Login(ok => loggedIn = ok);
        Wait(() => loggedIn == true);
        Assert.Equal(Server.PayActivityId, Manager.GetActivityInfoByType<PayActivity>(ActivityType.Pay).id);
        // The same product id is set on PayPopup's buy button.
        Assert.Equal("bundlepack2", Manager.GetActivityInfoByType<PayActivity>(ActivityType.Pay).conditions.productId);
        Assert.Equal(Server.FootBallActivityId, Manager.GetActivityInfoByType<FootBallWorldCupActivity>(ActivityType.FootBallWorldCup).id);
        Assert.Null(Manager.GetActivityInfoByType<SignInActivity>(ActivityType.SignIn));
    }

    [Fact]
    public void TheDailySignInGrantsTodaysRewardOnce()
    {
        PlayerRecord player = Boot();
        Assert.True(Claim(Server.SignInActivityId));
        // Today's sign-in reward is 10 diamonds, which shows up in the player's saved data.
        Assert.Equal(10, Saved().GetInt("diamonds"));
        Assert.Equal(1, player.SignInClaims);

        // Today stays claimed: the day shown is the one claimed, and a second claim is refused.
        Reload();
        SignInActivity sign = Manager.GetActivityInfoByType<SignInActivity>(ActivityType.SignIn);
        Assert.False(sign.canReward);
        Assert.Equal(0, sign.currentDayIndex);
        // The sign-in menu is opened first, so the test can check that the refused claim shows
        // SIGNED_FAILURE and returns to the main menu.
        MenuStateController.Instance.OpenMenu(MenuState.SIGNIN);
        Assert.False(Claim(Server.SignInActivityId));
        Assert.Equal("SIGNED_FAILURE", PopupController.Instance.Content);
        Assert.True(MenuStateController.Instance.isOpen(MenuState.MAINMENU));
        // The diamond count is unchanged, so the refusal granted nothing.
        Assert.Equal(10, Saved().GetInt("diamonds"));
    }

    /// <summary>The purchase-bonus popup as its prefab holds it: buy button with the store item, claim and close buttons, a reward item to clone.</summary>
    private static UIPayActivity PayPopup()
    {
        GameObject root = new GameObject("PayActivity");
        // In Unity, a component added to an inactive object isn't woken until activation, so every
        // field below is set before UIPayActivity first runs.
        root.SetActive(false);
        UIPayActivity popup = root.AddComponent<UIPayActivity>();
        popup.discountText = new GameObject("Discount").AddComponent<Text>();
        foreach (string name in new[] { "Pay", "Reward", "Close" })
        {
            Button button = new GameObject(name).AddComponent<Button>();
            button.transform.SetParent(root.transform, false);
            // Only the buy button carries an InappItemHelper, set to the pay activity's product
            // "bundlepack2".
            if (name == "Pay") (popup.buttonPay = button).gameObject.AddComponent<InappItemHelper>().itemId = "bundlepack2";
            else if (name == "Reward") popup.buttonReward = button;
            else popup.buttonClose = button;
        }
        popup.rewardParent = new GameObject("Rewards");
        popup.rewardParent.transform.SetParent(root.transform, false);
        GameObject item = new GameObject("RewardItem");
        // The reward template stays inactive, while the popup clones it under rewardParent, one
        // clone per reward.
        item.SetActive(false);
        UIRewardItem reward = item.AddComponent<UIRewardItem>();
        reward.name1Text = item.AddComponent<Text>();
        reward.name2Obj = new GameObject("Name2");
        reward.name3Obj = new GameObject("Name3");
        reward.itemIcon = new GameObject("Icon").AddComponent<Image>();
        popup.cloneItem = item;
        root.SetActive(true);
        return popup;
    }

    [Fact]
    public void BuyingTheBonusPackThroughThePopupGrantsItsRewards()
    {
        PlayerRecord player = Boot();
        UIPayActivity popup = PayPopup();
        // Before any purchase the buy button shows and the claim button is hidden. Three rewards
        // are listed in order: DIAMONDS, KEYS, SKIN.
        Assert.True(popup.buttonPay.gameObject.activeSelf);
        Assert.False(popup.buttonReward.gameObject.activeSelf);
        Assert.Equal(new[] { "DIAMONDS", "KEYS", "SKIN" }, popup.rewardParent.GetComponentsInChildren<UIRewardItem>().Select(r => r.name1Text.text));
        // The store must finish initializing before the buy button can start a purchase.
        Wait(() => InappHelper.Instance.IsInitialized);

        PurchasingStandIn.SucceedNextPurchase();
        popup.buttonPay.onClick.Invoke();
        // Waiting for 100 diamonds and no pending request means both the purchase and the reward
        // request have completed.
        Wait(() => Saved().GetInt("diamonds") == 100 && !HttpHelper.Instance.HasActiveRequests());
        Assert.True(Saved().GetJson("chestBoost").GetBool("infiniteValue", false));
        // The pack's skin reward is saved as skin "1" on the car "1.Mini".
        Assert.Contains("1", Saved().GetJson("cars").GetJson("1.Mini").GetArray("skins").Select(o => o.ToString()));
        Assert.Contains(Server.PayActivityId, player.ActivitiesRewarded);
        Assert.Equal(ActivityStatus.Finished, Manager.GetActivityInfoByType<PayActivity>(ActivityType.Pay).status);
    }

    [Fact]
    public void ABoughtBonusIsClaimedFromThePopupOnceAndAnUnpaidPurchaseGrantsNothing()
    {
        PlayerRecord player = Boot();
        // The store leaves the purchase unpaid: nothing is asked of the activity.
        Wait(() => InappHelper.Instance.IsInitialized);
        InappHelper.Instance.TryPurchase("bundlepack2");
        EngineLoop.RunFor(1f);
        Assert.Equal(0, Saved().GetInt("diamonds"));
        Assert.Equal(ActivityStatus.CanPurchase, Manager.GetActivityInfoByType<PayActivity>(ActivityType.Pay).status);

        // Bought before (the reward request was lost): the popup offers the claim.
        player.StorePurchases["lost"] = "bundlepack2";
        Reload();
        UIPayActivity popup = PayPopup();
        Assert.True(popup.buttonReward.gameObject.activeSelf);
        popup.buttonReward.onClick.Invoke();
        Wait(() => Saved().GetInt("diamonds") == 100 && !HttpHelper.Instance.HasActiveRequests());
        Assert.Equal(ActivityStatus.Finished, Manager.GetActivityInfoByType<PayActivity>(ActivityType.Pay).status);
        // A second claim is refused with PURCHASE_BONUS_STATUS-1, and the diamonds stay at 100.
        Assert.False(Claim(Server.PayActivityId));
        Assert.Equal("PURCHASE_BONUS_STATUS-1", PopupController.Instance.Content);
        Assert.Equal(100, Saved().GetInt("diamonds"));
    }

    [Fact]
    public void APaidFootballPackUnlocksTheCarWithItsSkins()
    {
        PlayerRecord player = Boot();
        // The football car has to be registered in CarManager with its skins so the reward can
        // unlock them. Five skins, ae86_0 to ae86_4, are added.
        StoredCar car = ScriptableObject.CreateInstance<StoredCar>();
        car.prefabName = ActivityUtils.FootBallWorldCup_CarName;
        for (int i = 0; i < 5; i++)
        {
            car.Skins.Add(ScriptableObject.CreateInstance<CarSkinDef>());
            car.Skins[i].uniqueID = "ae86_" + i;
        }
        CarManager.Instance.Cars.Add(car);
        Wait(() => InappHelper.Instance.IsInitialized);

        PurchasingStandIn.SucceedNextPurchase();
        InappHelper.Instance.TryPurchase("ninja_pack");
        FootBallWorldCupActivity football = Manager.GetActivityInfoByType<FootBallWorldCupActivity>(ActivityType.FootBallWorldCup);
        // The wait also covers isRewarding clearing and any follow-up request, so the saved car
        // data is final before it is checked.
        Wait(() => player.ActivitiesRewarded.Contains(Server.FootBallActivityId) && !football.isRewarding && !HttpHelper.Instance.HasActiveRequests());
        // Except is empty only when ae86_0, ae86_3 and ae86_4 are all among the car's saved skins.
        Assert.Empty(new[] { "ae86_0", "ae86_3", "ae86_4" }.Except(Saved().GetJson("cars").GetJson("AE86").GetArray("skins").Select(o => o.ToString())));
        Assert.Equal(0, car.GetSelectedSkinIndex());
        Assert.All(Saved().GetJson("cars").GetJson("AE86").GetArray("parts"), part => Assert.True((bool)part));
        Assert.Equal(ActivityStatus.Finished, Manager.GetActivityInfoByType<FootBallWorldCupActivity>(ActivityType.FootBallWorldCup).status);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AFootballRewardRefusedOrFailedDoesNotBlockTheLaunchPopups(bool requestFails)
    {
        PlayerRecord player = Boot();
        Assert.True(Claim(Server.SignInActivityId));
        // The sign-in is claimed and the football event is ended, so once nothing is blocking, the
        // next launch popup is Pay.
        Server.FootBallTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1;
        Reload();
        FootBallWorldCupActivity football = Manager.GetActivityInfoByType<FootBallWorldCupActivity>(ActivityType.FootBallWorldCup);
        Wait(() => InappHelper.Instance.IsInitialized);

        // A paid football pack the server refuses (the event is over), or a reward request that fails.
        if (requestFails) player.Token = "revoked";
        football.OnPurchase(InappHelper.Instance.GetProduct("ninja_pack"), true);
        Assert.True(football.isRewarding);
        Wait(() => !HttpHelper.Instance.HasActiveRequests());
        // isRewarding is set during the request and cleared on either outcome, so Pay can still
        // show afterward.
        Assert.False(football.isRewarding);
        Assert.Equal(ActivityType.Pay, Manager.GetShowActivity());
    }
}
