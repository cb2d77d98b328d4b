/*
 * Manages which identity the game signs in with (guest, Facebook or the platform social service)
 * and moves the player between these identities. The flow starts in Awake, which starts Google
 * Play Games, then starts Facebook and only then runs InitLogin. InitLogin picks a provider from
 * flags stored in PlayerPrefs and goes through LoginAndBind, _login and Login to the provider SDK.
 * After that it either logs straight into the backend or fetches the linked accounts and binds a
 * device. Static flags (OnRealLogin, IsLoggingIn, HasUsedFacebook/HasUsedSocial) carry state
 * between these asynchronous callbacks. Account problems land in Backend.AccountStates, which
 * Update polls to show a blocking popup and send the player back to the splash scene.
 */
using System;
using System.Collections.Generic;
using Facebook.Unity;
using GooglePlayGames;
using GooglePlayGames.BasicApi;
using I2.Loc;
using SimpleJson;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.SocialPlatforms;
using UnityEngine.SocialPlatforms.GameCenter;

public class AccountHelper : MonoBehaviour
{

    /// <summary>
    /// Backing store for Accounts; stays null until first read or until FetchAccounts assigns the
    /// server list.
    /// </summary>
    private static SimpleJson.JsonArray _accounts;

    /// <summary>
    /// Raised after each successful FetchAccounts, before the callback runs, so listeners see the
    /// new list first.
    /// </summary>
    public static event System.Action OnAccountChanged;

    /// <summary>
    /// The four static events below are wired to instance handlers in Awake; each handler only sets
    /// Backend.AccountStates, and the popup comes later from AccountStatesCheck.
    /// </summary>
    public static event System.Action OnAccountInvalid;

    public static event System.Action OnAccountSwitch;

    public static event System.Action OnAccountInUse;

    public static event System.Action OnAccountBanned;

    /// <summary>
    /// Persisted in PlayerPrefs as 0/1. Setting it true also sets NewLoggedInType to SOCIAL;
    /// setting it false leaves NewLoggedInType untouched.
    /// </summary>
    public static bool HasUsedSocial
    {
        get
        {
            return PlayerPrefs.GetInt("social_used", 0) > 0;
        }
        private set
        {
            if (value)
            {
                AccountHelper.NewLoggedInType = AccountHelper.LoginType.SOCIAL;
            }
            PlayerPrefs.SetInt("social_used", value ? 1 : 0);
        }
    }

    /// <summary>
    /// Same pattern as HasUsedSocial. Callers clear the other flag first and then set this one, so
    /// NewLoggedInType ends on the provider that was set true last.
    /// </summary>
    public static bool HasUsedFacebook
    {
        get
        {
            return PlayerPrefs.GetInt("facebook_used", 0) > 0;
        }
        private set
        {
            if (value)
            {
                AccountHelper.NewLoggedInType = AccountHelper.LoginType.FACEBOOK;
            }
            PlayerPrefs.SetInt("facebook_used", value ? 1 : 0);
        }
    }

    /// <summary>
    /// Reads lazily from SystemSafety under "CurLoggedID" whenever the cached value is empty. An
    /// empty value is never cached, so each read retries the store until a non-empty ID appears.
    /// </summary>
    public static string CurLoggedID
    {
        get
        {
            if (string.IsNullOrEmpty(AccountHelper._curLoggedID))
            {
                AccountHelper._curLoggedID = SystemSafety.GetValue<string>("CurLoggedID", string.Empty);
            }
            return AccountHelper._curLoggedID;
        }
        set
        {
            // Store first and then the cache, so a later read of an empty cache falls back to the
            // same value.
            SystemSafety.SetValue<string>("CurLoggedID", value);
            AccountHelper._curLoggedID = value;
        }
    }

    /// <summary>
    /// True while a login must do the full account fetch and bind instead of a plain backend
    /// refresh. Set by InitLogin, LoginGuest and OnLoginButton, and cleared by BackendLogin on
    /// success.
    /// </summary>
    public static bool OnRealLogin { get; set; }

    public static bool FB_IsLoggedIn { get; set; }

    public static bool Social_IsLoggedIn { get; set; }

    public static AccountHelper.LoginType NewLoggedInType { get; set; }

    public static bool AccountsFetchSuccess { get; private set; }

    /// <summary>
    /// True from the start of an SDK login until its reply arrives; CanDoLogin refuses new logins
    /// while it is set.
    /// </summary>
    public static bool IsLoggingIn { get; private set; }

    /// <summary>
    /// Derived from the stored flags, not from the SDKs. Facebook wins if both flags are set, and
    /// GUEST is returned only when neither is set.
    /// </summary>
    public static AccountHelper.LoginType CurrentLoginType
    {
        get
        {
            if (AccountHelper.HasUsedFacebook)
            {
                return AccountHelper.LoginType.FACEBOOK;
            }
            if (AccountHelper.HasUsedSocial)
            {
                return AccountHelper.LoginType.SOCIAL;
            }
            return AccountHelper.LoginType.GUEST;
        }
    }

    /// <summary>
    /// The getter replaces a null store with a new empty array, so readers get an empty array
    /// instead of null, even after a reply had no "accounts" field.
    /// </summary>
    public static JsonArray Accounts
    {
        get
        {
            if (AccountHelper._accounts == null)
            {
                AccountHelper._accounts = new JsonArray();
            }
            return AccountHelper._accounts;
        }
        private set
        {
            AccountHelper._accounts = value;
        }
    }

    /// <summary>
    /// Returns an empty string when Facebook has no session, so callers can send it to the backend
    /// without a null check.
    /// </summary>
    public static string GetFacebookId()
    {
        if (FB.IsLoggedIn)
        {
            return AccessToken.CurrentAccessToken.UserId;
        }
        return string.Empty;
    }

    /// <summary>
    /// The social ID goes through Backend.GetSocialLocalUserId instead of raw Social.localUser.id,
    /// so it is in the same form the backend stores.
    /// </summary>
    public static string GetSocialId()
    {
        if (Social.localUser.authenticated)
        {
            return Backend.GetSocialLocalUserId(null);
        }
        return string.Empty;
    }

    /// <summary>
    /// Asks the backend for every account linked to the current Facebook and social IDs (either can
    /// be empty). The callback always fires, even on failure, and then gets the previous or empty
    /// Accounts.
    /// </summary>
    public static void FetchAccounts(Action<JsonArray> callback = null)
    {
        Backend.Instance.ChangeAccount(AccountHelper.GetFacebookId(), AccountHelper.GetSocialId(), delegate(Backend.JsonResponse json)
        {
            AccountHelper.AccountsFetchSuccess = json.success;
            if (json.success)
            {
                AccountHelper.Accounts = json.json.GetArray("accounts");
                if (AccountHelper.OnAccountChanged != null) AccountHelper.OnAccountChanged();
                if (AccountHelper.Accounts == null)
                {
                    UnityEngine.Debug.LogError("account fetch error #1");
                }
                else if (!json.success)
                {
                    UnityEngine.Debug.LogError("account fetch error #2");
                }
                UnityEngine.Debug.Log("Account count: " + AccountHelper.Accounts.Count);
                UnityEngine.Debug.Log("Accounts: " + AccountHelper.Accounts.ToString());
            }
            if (callback != null)
            {
                callback(AccountHelper.Accounts);
            }
        });
    }

    private static bool Is3thAccountValid()
    {
        bool result = true;
        if (AccountHelper.HasUsedFacebook)
        {
            result = (FB.IsLoggedIn && !string.IsNullOrEmpty(AccessToken.CurrentAccessToken.UserId));
        }
        else if (AccountHelper.HasUsedSocial)
        {
            result = (Social.localUser.authenticated && !string.IsNullOrEmpty(Social.localUser.id));
        }
        if (!result)
        {
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Counts the account as changed only when the provider has a non-empty ID that is not a
    /// substring of CurLoggedID. For example, CurLoggedID "abc123" with provider ID "123" counts as
    /// unchanged, because Contains matches substrings.
    /// </summary>
    private static bool Is3thAccountChanged()
    {
        if (AccountHelper.Is3thAccountValid())
        {
            string accountId = AccountHelper.Get3thAccoutID();
            if (!string.IsNullOrEmpty(accountId) && !AccountHelper.CurLoggedID.Contains(accountId))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reads the live ID from whichever SDK the stored flags name, with Facebook checked first, the
    /// same order as CurrentLoginType.
    /// </summary>
    private static string Get3thAccoutID()
    {
        if (AccountHelper.HasUsedFacebook)
        {
            return AccessToken.CurrentAccessToken.UserId;
        }
        if (AccountHelper.HasUsedSocial)
        {
            return Social.localUser.id;
        }
        return string.Empty;
    }

    /// <summary>
    /// Raises at most one event per call, either OnAccountInvalid or OnAccountSwitch, and returns
    /// false in both cases. Those events set AccountStates, which sends the player back to the
    /// splash scene.
    /// </summary>
    private static bool Is3thAccountOK()
    {
        if (!AccountHelper.Is3thAccountValid())
        {
            if (AccountHelper.OnAccountInvalid != null)
            {
                AccountHelper.OnAccountInvalid();
            }
            return false;
        }
        if (AccountHelper.Is3thAccountChanged())
        {
            if (AccountHelper.OnAccountSwitch != null)
            {
                AccountHelper.OnAccountSwitch();
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Fast path: when the stored type is already Facebook and the SDK still has a session, only
    /// the identity check runs and no login dialog opens.
    /// </summary>
    private static void FacebookLogin(Action<bool> callback)
    {
        if (AccountHelper.CurrentLoginType == AccountHelper.LoginType.FACEBOOK && FB.IsLoggedIn)
        {
            if (AccountHelper.Is3thAccountOK())
            {
                callback(true);
            }
        }
        else
        {
            // Signs out of Play Games first, so a Facebook login never leaves both providers
            // signed in.
            PlayGamesPlatform.Instance.SignOut();
            AccountHelper.IsLoggingIn = true;
            UnityEngine.Debug.Log("AccountHelper.FacebookLogin");
            FB.LogInWithReadPermissions(new List<string>
            {
                "public_profile",
                "user_friends"
            }, delegate(ILoginResult result)
            {
                // The result callback clears IsLoggingIn whether login succeeded or failed, so
                // CanDoLogin does not stay blocked. Success is judged by FB.IsLoggedIn, not by
                // fields of the result.
                AccountHelper.IsLoggingIn = false;
                if (FB.IsLoggedIn)
                {
                    AccountHelper.OnFacebookLogin(AccessToken.CurrentAccessToken.UserId);
                }
                else
                {
                    UnityEngine.Debug.LogError("Facebook login failed: " + result.Error);
                }
                callback(FB.IsLoggedIn);
            });
        }
    }

    /// <summary>
    /// Thin wrapper around Social.localUser.Authenticate that always clears IsLoggingIn when the
    /// reply arrives; the callback is optional.
    /// </summary>
    private static void UseSocialLoginAPI(Action<bool, string> callback)
    {
        Social.localUser.Authenticate(delegate (bool suc, string msg)
        {
            AccountHelper.IsLoggingIn = false;
            if (callback != null)
            {
                callback(suc, msg);
            }
        });
    }
    private static bool IsSocialAuthenticated()
    {
        return Social.localUser.authenticated;
    }

    /// <summary>
    /// Each of these four handlers maps one event to an AccountState value; nothing else happens
    /// until Update sees the new state.
    /// </summary>
    private void _OnAccountInvalid()
    {
        Backend.AccountStates = AccountState.InOverdue;
        UnityEngine.Debug.LogError("Account in Overdue");
    }

    private void _OnAccountSwitch()
    {
        Backend.AccountStates = AccountState.InSwitched;
        UnityEngine.Debug.LogError("Account in Changed");
    }

    private void _OnAccountInUse()
    {
        Backend.AccountStates = AccountState.InUse;
        UnityEngine.Debug.LogError("Account in Use");
    }

    private void _OnAccountBanned()
    {
        Backend.AccountStates = AccountState.Banned;
        UnityEngine.Debug.LogError("Account in Banned");
    }

    /// <summary>
    /// Three outcomes: the stored type is already SOCIAL, so only the identity check runs; the user
    /// is not authenticated, so an async sign-in runs; or the user is already authenticated, so the
    /// ID is recorded and the callback runs at once, before this method returns.
    /// </summary>
    private static void SocialLogin(Action<bool> callback)
    {
        ALRALOR.Debugger.LogFormatColor("green", "SocialLogin Social.localUser.id = {0}", new object[]
        {
            Social.localUser.id
        });
        if (AccountHelper.CurrentLoginType == AccountHelper.LoginType.SOCIAL)
        {
            ALRALOR.Debugger.LogFormatColor("green", "CurrentLoginType == LoginType.SOCIAL", new object[0]);
            if (AccountHelper.Is3thAccountOK())
            {
                callback(true);
            }
        }
        else
        {
            ALRALOR.Debugger.LogFormatColor("green", "CurrentLoginType == LoginType.GUEST", new object[0]);
            if (!AccountHelper.IsSocialAuthenticated())
            {
                ALRALOR.Debugger.LogFormatColor("green", "CurrentLoginType == LoginType.GUEST 1", new object[0]);
                AccountHelper.IsLoggingIn = true;
                AccountHelper.UseSocialLoginAPI(delegate (bool success, string msg)
                {
                    // Judges success by the authentication state after the reply rather than by
                    // the success flag, matching the callback value passed below.
                    if (AccountHelper.IsSocialAuthenticated())
                    {
                        AccountHelper.OnSocialLogin(Backend.GetSocialLocalUserId(null));
                    }
                    else
                    {
                        UnityEngine.Debug.LogError("Social login failed: " + msg);
                    }
                    callback(AccountHelper.IsSocialAuthenticated());
                });
            }
            else
            {
                AccountHelper.OnSocialLogin(Backend.GetSocialLocalUserId(null));
                ALRALOR.Debugger.LogFormatColor("green", "CurrentLoginType == LoginType.GUEST 2", new object[0]);
                callback( AccountHelper.IsSocialAuthenticated());
            }
        }
    }

    /// <summary>
    /// Uses the default Play Games configuration. Activate makes Play Games the active Social
    /// platform, which the Social.localUser calls in this class rely on. SDK debug logging follows
    /// the build type.
    /// </summary>
    public static void ActivateGooglePlay()
    {
        PlayGamesClientConfiguration configuration = new PlayGamesClientConfiguration.Builder().Build();
        PlayGamesPlatform.InitializeInstance(configuration);
        PlayGamesPlatform.DebugLogEnabled = Debug.isDebugBuild;
        PlayGamesPlatform.Activate();
    }

    /// <summary>
    /// The callback runs whether Facebook init succeeded or not. Awake depends on this so that
    /// InitLogin always runs, even without Facebook.
    /// </summary>
    public static void ActivateFacebook(Action callback = null)
    {
        FB.Init(delegate
        {
            if (FB.IsInitialized)
            {
                FB.ActivateApp();
            }
            else
            {
                UnityEngine.Debug.LogError("Failed to Initialize the Facebook SDK");
            }
            if (callback != null)
            {
                callback();
            }
        }, null, null);
    }

    /// <summary>
    /// Returns an empty list when not signed in or when loading fails. Each friend ID is converted
    /// with Backend.GetSocialLocalUserId, so it matches the form of the player's own social ID.
    /// </summary>
    public static void GetSocialFriends(Action<List<string>> callback)
    {
        List<string> friends = new List<string>();
        if (!Social.localUser.authenticated)
        {
            callback(friends);
            return;
        }
        Social.localUser.LoadFriends(delegate(bool ok)
        {
            if (ok)
            {
                foreach (IUserProfile user in Social.localUser.friends)
                {
                    friends.Add(Backend.GetSocialLocalUserId(user.id));
                }
            }
            else
            {
                UnityEngine.Debug.LogError("social friend load error");
            }
            callback(friends);
        });
    }

    /// <summary>
    /// Collects friends page by page by calling itself with the "after" cursor, adding each page to
    /// the same list. Example: page one has 3 friends and cursor X, so it requests
    /// "/me/friends?after=X"; page two is empty, so the callback gets the 3 IDs. Any parse error
    /// returns whatever was collected so far.
    /// </summary>
    public static void GetFacebookFriends(Action<List<string>> callback, List<string> currentList = null, string after = "")
    {
        if (currentList == null)
        {
            currentList = new List<string>();
        }
        if (!FB.IsLoggedIn)
        {
            callback(currentList);
            return;
        }
        FB.API("/me/friends" + after, HttpMethod.GET, delegate(IGraphResult result)
        {
            try
            {
                JsonObject jsonObject = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(result.RawResult);
                JsonArray friends = jsonObject.GetArray("data");
                Debug.Log("Facebook friends found: " + friends.Count);
                if (friends.Count > 0)
                {
                    foreach (JsonObject friend in friends)
                    {
                        currentList.Add(friend.GetString("id", string.Empty));
                    }
                    // A page without a paging or cursors object throws inside the try, and the
                    // catch below then returns the list gathered so far.
                    JsonObject cursors = jsonObject.GetJson("paging").GetJson("cursors");
                    if (cursors.ContainsKey("after"))
                    {
                        AccountHelper.GetFacebookFriends(callback, currentList, "?after=" + cursors.GetString("after", string.Empty));
                    }
                    else
                    {
                        callback(currentList);
                    }
                }
                else
                {
                    UnityEngine.Debug.Log("Facebook friends done: " + currentList.Count);
                    callback(currentList);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("Facebook friend error: " + ex.Message);
                callback(currentList);
            }
        }, null);
    }

    /// <summary>
    /// Runs the social load first and then the Facebook load. A key is added only when its list is
    /// non-empty. With no friends at all, the backend is not called and the callback reports true.
    /// </summary>
    public static void UpdateFriends(Action<bool> callback)
    {
        JsonObject jsonObject = new JsonObject();
        AccountHelper.GetSocialFriends(delegate(List<string> socialFriends)
        {
            if (socialFriends.Count > 0)
            {
                jsonObject["social"] = socialFriends;
            }
            AccountHelper.GetFacebookFriends(delegate(List<string> facebookFriends)
            {
                if (facebookFriends.Count > 0)
                {
                    jsonObject["facebook"] = facebookFriends;
                }
                if (jsonObject.Count > 0)
                {
                    UnityEngine.Debug.Log("update friends: " + jsonObject.ToString());
                    Backend.Instance.UpdateFriends(jsonObject, callback);
                }
                else
                {
                    UnityEngine.Debug.Log("update friends: No friends found");
                    callback(true);
                }
            }, null, string.Empty);
        });
    }

    /// <summary>
    /// Clears the social flag before setting the Facebook flag, so NewLoggedInType ends as
    /// FACEBOOK. The profile stores the Facebook ID only when the profilePicture setting is "On";
    /// otherwise it stores an empty string. The social ID is cleared.
    /// </summary>
    private static void OnFacebookLogin(string id)
    {
        AccountHelper.HasUsedSocial = false;
        AccountHelper.HasUsedFacebook = true;
        ProfileHelper.SetObject("facebook", SettingsManager.GetString("profilePicture") != "On" ? string.Empty : id, false);
        ProfileHelper.SetObject("social", string.Empty, false);
        Debug.Log("Facebook ID: " + id);
        AccountHelper.CurLoggedID = id;
    }

    /// <summary>
    /// Mirror of OnFacebookLogin for the social provider. It also copies the social display name
    /// into the profile, but only while the username is still "Player", so a name the player chose
    /// is kept.
    /// </summary>
    public static void OnSocialLogin(string id)
    {
        AccountHelper.HasUsedSocial = true;
        AccountHelper.HasUsedFacebook = false;
        Debug.Log("google login finished, start refresh account");
        AccountHelper.CurLoggedID = id;
        if (Profile.GetProfile().GetUsername() == "Player")
        {
            ProfileHelper.SetObject("username", Social.localUser.userName, true);
        }
        ProfileHelper.SetObject("social", SettingsManager.GetString("profilePicture") != "On" ? string.Empty : id, false);
        ProfileHelper.SetObject("facebook", string.Empty, false);
    }

    /// <summary>
    /// Returns to a plain guest state: both provider flags cleared, both SDKs signed out, and the
    /// backend flags reset to logged-in and Normal. Resetting AccountStates here ends the popup
    /// loop in AccountStatesCheck.
    /// </summary>
    public static void OnLogoutSuc()
    {
        Debug.Log("Rowan : OnLogoutSuc");
        AccountHelper.HasUsedFacebook = false;
        AccountHelper.HasUsedSocial = false;
        if (FB.IsLoggedIn)
        {
            FB.LogOut();
        }
        PlayGamesPlatform.Instance.SignOut();
        AccountHelper.IsLoggingIn = false;
        Backend.LoginFailed = false;
        Backend.HasLoggedIn = true;
        Backend.AccountStates = AccountState.Normal;
    }

    /// <summary>
    /// Saves the cloud prefs first and then syncs account data, one after the other. The callback
    /// reports only the sync result; the save result is not checked.
    /// </summary>
    public static void LogoutNew(Action<bool> callback = null)
    {
        Debug.Log("LogoutNew --------------------------");
        CloudPlayerPrefs.Instance.SaveToBackend(delegate(bool suc)
        {
            Backend.Instance.SyncAccountData(delegate (bool success)
            {
                Debug.Log("SyncAccountData -------- result = " + success.ToString());

                if (callback != null)
                {
                callback(success);
                }
            });
        });
    }

    /// <summary>
    /// OnRealLogin is set true before BackendLogin, and BackendLogin clears it again on success.
    /// Only after a successful backend login does OnLogoutSuc drop the provider flags and close the
    /// wait popup.
    /// </summary>
    public static void LoginGuest(Action<bool> callback = null)
    {
        AccountHelper.NewLoggedInType = AccountHelper.LoginType.GUEST;
        AccountHelper.OnRealLogin = true;
        AccountHelper.IsLoggingIn = false;
        AccountHelper.afterLogout = false;
        AccountHelper.AllowOldSave = true;

        Debug.Log("Login after logout!");
        AccountHelper.BackendLogin(delegate (bool success)
        {
            if (success)
            {
                AccountHelper.OnLogoutSuc();
                PopupController.Instance.Hide();
            }
            if (callback != null)
            {
                callback(success);
            }
        });
    }

    /// <summary>
    /// Aborts with a failure popup while any HTTP request is in flight; in that case the callback
    /// is not called. The wait popup is shown when data has not been synced offline or a full login
    /// is under way; GUEST gets an empty content key.
    /// </summary>
    public static void LoginAndBind(AccountHelper.LoginType type, Action<bool> callback = null, bool clearSave = true)
    {
        if (HttpHelper.Instance.HasActiveRequests())
        {
            Debug.LogError("cant login, there is active requests");
            PopupController.Instance.ShowPlainText(ScriptLocalization.Get("LOGIN_FAILED"), ScriptLocalization.Get("LOGIN_FAILED_CONTENT"), null, true, true);
            return;
        }
        Debug.Log("AccountHelper.LoginAndBind");

        bool showLoginPopup = !LocalDataManager.Instance.GetSyncedOffline() || AccountHelper.OnRealLogin;
        if (showLoginPopup)
        {
            string content = string.Empty;
            if (type == AccountHelper.LoginType.FACEBOOK)
            {
                content = "LOGIN_PLAY_FACEBOOK";
            }
            else if (type == AccountHelper.LoginType.SOCIAL)
            {
                content = "LOGIN_PLAY_GP";
            }
            PopupController.Instance.ShowWaitForServer(ScriptLocalization.Get("LOGIN"), ScriptLocalization.Get(content), null);
        }
        _login(type, callback);
    }

    /// <summary>
    /// After a provider login: if no provider flag is set, it falls back to a guest backend login.
    /// Without a real login it only refreshes the backend. Otherwise it fetches the linked accounts
    /// and either asks the player to choose an account or binds one device.
    /// </summary>
    private static void _login(AccountHelper.LoginType type, Action<bool> callback)
    {
        Login(type, delegate (bool success)
        {
            if (success)
            {
                // On success exactly one flag matches the type. The false assignment comes first,
                // so NewLoggedInType follows the provider that was set true.
                AccountHelper.HasUsedFacebook = (type == AccountHelper.LoginType.FACEBOOK);
                AccountHelper.HasUsedSocial = (type == AccountHelper.LoginType.SOCIAL);
            }
            if (AccountHelper.CurrentLoginType == AccountHelper.LoginType.GUEST)
            {
                PopupController.Instance.ShowPlainText(ScriptLocalization.Get("LOGIN_FAILED"), ScriptLocalization.Get("LOGIN_FAILED_CONTENT"), null, true, true);
                UnityEngine.Debug.LogError("Login straight to backend because not logged in to social/facebook");
                BackendLogin(delegate (bool s1)
                {
                    PopupController.Instance.Hide();
                    if (callback != null)
                    {
                        callback(s1);
                    }
                });
                return;
            }
            if (!AccountHelper.OnRealLogin)
            {
                BackendLogin(callback);
                return;
            }
            FetchAccounts(delegate (JsonArray accountList)
            {
                // With two or more linked accounts, control passes to the account menu instead of
                // the callback. From the splash screen, GotoAccountMenu tells the play flow to
                // open that menu.
                if (accountList.Count > 1)
                {
                    string title = ScriptLocalization.Get("ACCOUNT_SELECT_HEADER");
                    string content = ScriptLocalization.Get("ACCOUNT_SELECT_CONTENT");
                    PopupController.Instance.ShowPlainText(title, content, delegate (bool ok)
                    {
                        if (Utils.IsSplashScreen(null))
                        {
                            AccountHelper.GotoAccountMenu = true;
                            SplashMenuController.Instance.OnPlayButton();
                            return;
                        }
                        if (Utils.IsMainMenu(null))
                        {
                            MenuStateController.Instance.OpenMenu(MenuState.ACCOUNT_SELECT);
                            return;
                        }
                    }, true, true);
                    return;
                }
                // One linked account means binding to that account's device; no linked account
                // means binding to this device. For example, a single entry with device "D1" gives
                // OverrideDeviceAndBind("D1"), and an empty list gives
                // SystemInfo.deviceUniqueIdentifier.
                string device = accountList.Count > 0 ? ((JsonObject)accountList[0]).GetString("device", string.Empty) : SystemInfo.deviceUniqueIdentifier;
                AccountHelper.OverrideDeviceAndBind(device, delegate (bool s2)
                {
                    PopupController.Instance.Hide();
                    if (callback != null)
                    {
                        callback(s2);
                    }
                });
            });
        });
    }

    /// <summary>
    /// Every path in this class that ends at the backend goes through here. The true argument is
    /// passed straight on to StartupHelper.BackendLogin.
    /// </summary>
    private static void BackendLogin(Action<bool> callback = null)
    {
        Debug.Log("AccountHelper.BackendLogin");
        StartupHelper.Instance.BackendLogin(delegate (bool success)
        {
            // Synced: later refreshes read the device's save (/login), keeping local grants.
            if (success) AccountHelper.OnRealLogin = false;
            if (callback != null)
            {
                callback(success);
            }
        }, true);
    }

    /// <summary>
    /// Server tokens are reset before any provider login, so the login after this one starts
    /// without a session. GUEST is not a bindable type and reports false at once.
    /// </summary>
    public static void Login(AccountHelper.LoginType type, Action<bool> callback)
    {
        Debug.Log("AccountHelper.Login " + type);
        Backend.Instance.ResetTokens();
        if (type == AccountHelper.LoginType.FACEBOOK)
        {
            AccountHelper.FacebookLogin(callback);
        }
        else if (type == AccountHelper.LoginType.SOCIAL)
        {
            AccountHelper.SocialLogin(callback);
        }
        else
        {
            Debug.LogError(type + " not valid to bind");
            callback(false);
        }
    }

    /// <summary>
    /// myDevice holds the target device only while BindAccount is called. It is restored as soon as
    /// that call returns, whether or not the bind callback has run yet. The bind reply is not
    /// inspected: the backend login always follows, with AllowOldSave set.
    /// </summary>
    public static void OverrideDeviceAndBind(string device, Action<bool> callback)
    {
        Debug.Log("Account was changed to " + device + "! Re-login");
        string myDevice = Backend.Instance.myDevice;
        Backend.Instance.myDevice = device;
        Backend.Instance.BindAccount(delegate(Backend.JsonResponse bindResponse)
        {
            AccountHelper.AllowOldSave = true;
            AccountHelper.BackendLogin(callback);
        });
        Backend.Instance.myDevice = myDevice;
    }

    /// <summary>
    /// Clearing the synced-offline flag makes the next InitLogin set OnRealLogin true, so the
    /// player goes through a full login after the kick-out. OnLogoutSuc also resets AccountStates
    /// to Normal, which stops the popup in AccountStatesCheck.
    /// </summary>
    public static void TokenErrorBackToSplash()
    {
        Debug.Log("Rowan : TokenErrorBackToSplash");
        SplashMenuController.isKickOut = true;
        LocalDataManager.Instance.SetSyncedOffline(false);
        AccountHelper.OnLogoutSuc();
        SceneManager.LoadScene(Singleton.initScene);
        MenuStateController.ResetMenu();
        MenuStateController.initMainMenu = false;
    }

    /// <summary>
    /// Sequence: wait popup, save and sync, then guest login. The init scene is reloaded only when
    /// the guest login succeeds while on the main menu. A failure at either step shows the
    /// offline-logout popup.
    /// </summary>
    public static void LogoutAndToSplash(bool save = true)
    {
        PopupController.Instance.ShowWaitForServer(ScriptLocalization.Get("LOGOUT"), ScriptLocalization.Get("ASYNC_DATA"), null);
        AccountHelper.LogoutNew(delegate(bool suc)
        {
            if (suc)
            {
                AccountHelper.LoginGuest(delegate (bool success)
                {
                    if (success)
                    {
                        if (Utils.IsMainMenu(null))
                        {
                            SceneManager.LoadScene("init");
                            MenuStateController.ResetMenu();
                            MenuStateController.initMainMenu = false;
                        }
                    }
                    else
                    {
                        PopupController.Instance.ShowPlainText(ScriptLocalization.Get("OFFLINE_LOGOUT"), ScriptLocalization.Get("OFFLINE_LOGOUT_CONTENT"), null, true, true);
                    }
                });
            }
            else
            {
                PopupController.Instance.ShowPlainText(ScriptLocalization.Get("OFFLINE_LOGOUT"), ScriptLocalization.Get("OFFLINE_LOGOUT_CONTENT"), null, true, true);
            }
        });
    }

    /// <summary>
    /// Needs a completed backend login and no provider login in progress. Each unmet condition is
    /// logged separately before false is returned.
    /// </summary>
    public static bool CanDoLogin()
    {
        if (!Backend.HasLoggedIn || AccountHelper.IsLoggingIn)
        {
            if (!Backend.HasLoggedIn)
            {
                UnityEngine.Debug.LogError("Cannot login because backend not logged in");
            }
            if (AccountHelper.IsLoggingIn)
            {
                UnityEngine.Debug.LogError("Cannot login because accounthelper is logging in");
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// The network check comes first and shows its own popup when offline; only then are the login
    /// preconditions checked.
    /// </summary>
    public static bool CanLogin()
    {
        if (UI.CheckNetErrorAndShow(true, ScriptLocalization.Get("OFFLINE_LOGIN"), ScriptLocalization.Get("OFFLINE_LOGIN_CONTENT")))
        {
            return false;
        }
        return AccountHelper.CanDoLogin();
    }

    public static bool CanLoginOut()
    {
        if (UI.CheckNetErrorAndShow(true, ScriptLocalization.Get("OFFLINE_LOGOUT"), ScriptLocalization.Get("OFFLINE_LOGOUT_CONTENT")))
        {
            return false;
        }
        return AccountHelper.CanDoLogin();
    }

    /// <summary>
    /// The callback fires exactly once: with false when a precondition fails, with the result from
    /// LoginAndBind after a successful logout sync, or with false from the check at the end when
    /// the sync failed. OnRealLogin is cleared again once the login finishes.
    /// </summary>
    public static void OnLoginButton(AccountHelper.LoginType type, Action<bool> callback = null)
    {
        if (!AccountHelper.CanLogin())
        {
            if (callback != null)
            {
                callback(false);
            }
            return;
        }
        AccountHelper.LogoutNew(delegate(bool suc)
        {
            if (suc)
            {
                AccountHelper.OnRealLogin = true;
                AccountHelper.LoginAndBind(type, delegate (bool success)
                {
                    AccountHelper.OnRealLogin = false;
                    if (success)
                    {
                        MenuStateController.Instance.PreviousMenu();
                    }
                    else
                    {
                        PopupController.Instance.ShowPlainText(ScriptLocalization.Get("OFFLINE_LOGIN"), ScriptLocalization.Get("OFFLINE_LOGIN_CONTENT"), null, true, true);
                    }
                    if (callback != null)
                    {
                        callback(success);
                    }
                }, true);
            }
            else
            {
                PopupController.Instance.ShowPlainText(ScriptLocalization.Get("OFFLINE_LOGIN"), ScriptLocalization.Get("OFFLINE_LOGIN_CONTENT"), null, true, true);
            }
            if (!suc && callback != null)
            {
                callback(suc);
            }
        });
    }

    /// <summary>
    /// The static events are tied to this instance here and untied in OnDestroy, so they never call
    /// a destroyed object. InitLogin waits for Facebook init, so FB.IsLoggedIn is meaningful by the
    /// time it runs.
    /// </summary>
    private void Awake()
    {
        Debug.Log("has used social: " + AccountHelper.HasUsedSocial);
        Debug.Log("has used facebook: " + AccountHelper.HasUsedFacebook);
        AccountHelper.OnAccountInvalid += this._OnAccountInvalid;
        AccountHelper.OnAccountSwitch += this._OnAccountSwitch;
        AccountHelper.OnAccountInUse += this._OnAccountInUse;
        AccountHelper.OnAccountBanned += this._OnAccountBanned;
        SettingsManager.Setting.OnSettingChanged += this.OnSettingsChanged;
        HttpHelper.OnRequestCompleted += this.OnRequestCompleted;

        AccountHelper.ActivateGooglePlay();

        Singleton<NetCheckCommand>.Instance.init();
        Singleton<NetCacheDataManager>.Instance.writeJson(true, "netcheckcommand init");

        AccountHelper.ActivateFacebook(delegate
        {
            InitLogin();
        });
    }

    private void OnDestroy()
    {
        SettingsManager.Setting.OnSettingChanged -= this.OnSettingsChanged;
        HttpHelper.OnRequestCompleted -= this.OnRequestCompleted;
        AccountHelper.OnAccountInvalid -= this._OnAccountInvalid;
        AccountHelper.OnAccountSwitch -= this._OnAccountSwitch;
        AccountHelper.OnAccountInUse -= this._OnAccountInUse;
        AccountHelper.OnAccountBanned -= this._OnAccountBanned;
    }

    /// <summary>
    /// 设置当前登录ID
    /// </summary>
    public static void SetCurLoggedID()
    {
        // Fills the ID only when it is still empty and the data was synced offline. The value
        // comes from the cached player info, with Facebook checked before social and the device ID
        // as the fallback.
        if (!string.IsNullOrEmpty(AccountHelper.CurLoggedID))
            return;

        if (!LocalDataManager.Instance.GetSyncedOffline())
            return;

        if (AccountHelper.HasUsedFacebook)
        {
            AccountHelper.CurLoggedID = Singleton<NetCacheDataManager>.Instance.playerInfo._facebook;
        }
        else if (AccountHelper.HasUsedSocial)
        {
            AccountHelper.CurLoggedID = Singleton<NetCacheDataManager>.Instance.playerInfo._social;
        }
        else
        {
            AccountHelper.CurLoggedID = Singleton<NetCacheDataManager>.Instance.playerInfo._device;
        }
    }

    /// <summary>
    /// Runs once per startup after Facebook init. Unlike CurrentLoginType, it checks the social
    /// flag before the Facebook flag, and each provider path passes no callback. With no provider
    /// flag set, it goes straight to a guest backend login.
    /// </summary>
    public static void InitLogin()
    {
        SetCurLoggedID();

        Debug.Log("Rowan : initLogin");
        if (StartupHelper.IsFirstLaunch)
        {
            Debug.Log("Clear device because first launch");
            // On first launch the device is reset to this hardware's ID, so no device left over
            // from an earlier bind is reused.
            Backend.Instance.myDevice = SystemInfo.deviceUniqueIdentifier;
        }

        // A full login with account fetch is needed only when the data has not been synced
        // offline.
        AccountHelper.OnRealLogin = !LocalDataManager.Instance.GetSyncedOffline();
        if (AccountHelper.OnRealLogin)
        {
            PopupController.Instance.ShowWaitForServer(ScriptLocalization.Get("ASYNC_DATA"), ScriptLocalization.Get("OFFLINE_LOGIN_CONTENT"), null);
        }

        if (AccountHelper.HasUsedSocial)
        {
            AccountHelper.NewLoggedInType = AccountHelper.LoginType.SOCIAL;
            AccountHelper.LoginAndBind(AccountHelper.LoginType.SOCIAL, null, false);
        }
        else if (AccountHelper.HasUsedFacebook)
        {
            AccountHelper.NewLoggedInType = AccountHelper.LoginType.FACEBOOK;
            AccountHelper.LoginAndBind(AccountHelper.LoginType.FACEBOOK, null, false);
        }
        else
        {
            AccountHelper.NewLoggedInType = AccountHelper.LoginType.GUEST;
            AccountHelper.BackendLogin(null);
        }
    }

    /// <summary>
    /// Only the profilePicture key is handled. When it is "On" and a provider is in use, both
    /// current provider IDs are published (an empty string for a provider with no session);
    /// otherwise both are cleared. The cloud prefs are then saved.
    /// </summary>
    private void OnSettingsChanged(string key)
    {
        if (key == "profilePicture")
        {
            if (SettingsManager.GetString(key) == "On" && AccountHelper.CurrentLoginType != AccountHelper.LoginType.GUEST)
            {
                ProfileHelper.SetObject("facebook", AccountHelper.GetFacebookId(), false);
                ProfileHelper.SetObject("social", AccountHelper.GetSocialId(), false);
            }
            else
            {
                ProfileHelper.SetObject("facebook", string.Empty, false);
                ProfileHelper.SetObject("social", string.Empty, false);
            }
            CloudPlayerPrefs.Instance.Save();
        }
    }

    /// <summary>
    /// Runs every frame. While the state is not Normal, it shows the popup that matches the state,
    /// and the popup is kept open. Confirming calls TokenErrorBackToSplash, whose OnLogoutSuc
    /// resets the state to Normal. Any unlisted state returns without a popup.
    /// </summary>
    private void AccountStatesCheck()
    {
        if(Backend.AccountStates != AccountState.Normal)
        {
            string title = string.Empty;
            string content = string.Empty;

            switch (Backend.AccountStates)
            {
                case AccountState.InUse:
                    {
                        title = ScriptLocalization.Get("ACCOUNT_IN_USE");
                        content = ScriptLocalization.Get("ACCOUNT_LOCKED");
                        break;
                    }
                case AccountState.InSwitched:
                    {
                        title = ScriptLocalization.Get("ACCOUNT_TITLE_CHANGED");
                        content = ScriptLocalization.Get("ACCOUNT_CHANGED");
                        break;
                    }
                case AccountState.InOverdue:
                    {
                        title = ScriptLocalization.Get("ACCOUNT_TITLE_OVERDUE");
                        content = ScriptLocalization.Get("ACCOUNT_OVERDUE");
                        break;
                    }
                case AccountState.Banned:
                    {
                        title = ScriptLocalization.Get("ERROR");
                        content = ScriptLocalization.Get("HACK_BANNED");
                        break;
                    }
                default:
                    return;
            }
            PopupController.Instance.ShowPlainText(title, content, delegate (bool ok)
            {
                TokenErrorBackToSplash();

            }, true, true);
            PopupController.ForceKeepOpen = true;

        }

    }

    private void Update()
    {
        AccountStatesCheck();
    }

    // Backend has already set the state from the reply (a session check included); this raises the matching event.
    private void OnRequestCompleted(WebRequest req)
    {
        SimpleJson.JsonObject json = req.ResponseText.ToJson();
        if (Backend.CheckBanned(json) && AccountHelper.OnAccountBanned != null) AccountHelper.OnAccountBanned();
        // The in-use event is raised only when the reply reports in-use and the stored state is
        // already InUse. Both conditions must hold.
        if (Backend.CheckAccountInUse(json) && Backend.AccountStates == AccountState.InUse && AccountHelper.OnAccountInUse != null) AccountHelper.OnAccountInUse();
    }

    /// <summary>
    /// GUEST is the first member, so it is also the default value of NewLoggedInType before
    /// anything is assigned.
    /// </summary>
    public enum LoginType
    {
        GUEST,
        FACEBOOK,
        SOCIAL
    }

    /// <summary>
    /// Cache for CurLoggedID; an empty value makes the getter read the persisted copy again.
    /// </summary>
    private static string _curLoggedID = string.Empty;

    private static bool afterLogout;

    private static bool afterLogin;

    /// <summary>
    /// Set by _login when the player must choose among several accounts from the splash screen; the
    /// flow started by OnPlayButton reads it.
    /// </summary>
    public static bool GotoAccountMenu;

    /// <summary>
    /// Set true right before backend logins in LoginGuest and OverrideDeviceAndBind; read outside
    /// this class.
    /// </summary>
    public static bool AllowOldSave;

    private static bool m_bIsLoginGameCenter;

    private static bool m_bWaitGCTimeOut;

    private static float m_fWaitTime = 0f;

    private static Action<bool> pendingLoginCallback;

    private static Action pendingLoginAction;

    private static Action<bool> pendingBindCallback;

    private static Action<bool> pendingLogoutCallback;
}
