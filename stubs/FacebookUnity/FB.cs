// Stand-in for the Facebook Unity SDK (Facebook.Unity): nobody is logged in unless a test's own FBStandIn.SignIn(userId, token); callbacks come on a later frame.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Facebook.Unity
{
    public delegate void InitDelegate();

    public delegate void HideUnityDelegate(bool isUnityShown);

    public delegate void FacebookDelegate<T>(T result) where T : IResult;

    public enum HttpMethod
    {
        GET,
        POST,
        DELETE
    }

    public interface IResult
    {
        string Error { get; }
        bool Cancelled { get; }
        string RawResult { get; }
    }

    public interface ILoginResult : IResult
    {
    }

    public interface IGraphResult : IResult
    {
    }

    public class AccessToken
    {
        /// <summary>The logged-in user's token; null while nobody is logged in.</summary>
        public static AccessToken CurrentAccessToken { get; internal set; }

        public string UserId { get; private set; }
        public string TokenString { get; private set; }

        internal AccessToken(string userId, string tokenString)
        {
            UserId = userId;
            TokenString = tokenString;
        }
    }

    public static class FB
    {
        public static bool IsInitialized { get; internal set; }

        public static bool IsLoggedIn
        {
            get { return AccessToken.CurrentAccessToken != null; }
        }

        public static void Init(InitDelegate onInitComplete = null, HideUnityDelegate onHideUnity = null, string authResponse = null)
        {
            // onHideUnity is never called and authResponse is ignored here; the SDK calls
            // onHideUnity when its own screens cover or uncover the game.
            FBStandIn.Post(() =>
            {
                IsInitialized = true;
                Debug.Log("[Facebook] initialized");
                if (onInitComplete != null)
                    onInitComplete();
            });
        }

        public static void ActivateApp()
        {
            // Only counts the call; the SDK logs an app activation event to Facebook.
            FBStandIn.AppActivations++;
        }

        /// <summary>Succeeds with the account a test signed in; otherwise the dialog is cancelled.</summary>
        public static void LogInWithReadPermissions(IEnumerable<string> permissions = null, FacebookDelegate<ILoginResult> callback = null)
        {
            // The permissions are ignored here and the login succeeds with whatever account a test
            // signed in, whereas the SDK asks the player for those permissions.
            FBStandIn.Post(() =>
            {
                StandInResult result;
                if (IsInitialized && FBStandIn.account != null)
                {
                    AccessToken.CurrentAccessToken = FBStandIn.account;
                    result = new StandInResult(null, false, "{\"user_id\":\"" + FBStandIn.account.UserId + "\"}");
                }
                else
                {
                    result = new StandInResult("not signed in", true, "{\"cancelled\":true}");
                }
                Debug.Log("[Facebook] login " + (IsLoggedIn ? "as " + AccessToken.CurrentAccessToken.UserId : "cancelled"));
                if (callback != null)
                    callback(result);
            });
        }

        public static void LogOut()
        {
            AccessToken.CurrentAccessToken = null;
        }

        /// <summary>Graph calls: "/me/friends" answers the friends a test gave the signed-in account, in one page.</summary>
        public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback = null, IDictionary<string, string> formData = null)
        {
            // Only GET "/me/friends" gets data here and formData is ignored; the SDK sends any
            // Graph request, with its form data, to Facebook.
            FBStandIn.Post(() =>
            {
                string path = query.Split('?')[0];
                StandInResult result;
                if (!IsLoggedIn)
                {
                    result = new StandInResult("not logged in", false, "{\"error\":{\"message\":\"not logged in\"}}");
                }
                else if (method == HttpMethod.GET && path == "/me/friends")
                {
                    StringBuilder sb = new StringBuilder("{\"data\":[");
                    for (int i = 0; i < FBStandIn.friends.Count; i++)
                        sb.Append(i == 0 ? "" : ",").Append("{\"id\":\"").Append(FBStandIn.friends[i]).Append("\"}");
                    sb.Append("],\"paging\":{\"cursors\":{}}}");
                    result = new StandInResult(null, false, sb.ToString());
                }
                else
                {
                    result = new StandInResult("unsupported request " + path, false, "{\"error\":{\"message\":\"unsupported request\"}}");
                }
                if (callback != null)
                    callback(result);
            });
        }
    }

    class StandInResult : ILoginResult, IGraphResult
    {
        public string Error { get; private set; }
        public bool Cancelled { get; private set; }
        public string RawResult { get; private set; }

        public StandInResult(string error, bool cancelled, string rawResult)
        {
            Error = error;
            Cancelled = cancelled;
            RawResult = rawResult;
        }
    }

    /// <summary>Stand-in-only controls for tests, and the frame-later delivery of the SDK's callbacks.</summary>
    public static class FBStandIn
    {
        internal static AccessToken account;
        internal static readonly List<string> friends = new List<string>();
        static Runner runner;
        static readonly Queue<Action> pending = new Queue<Action>();

        /// <summary>How many times the game called FB.ActivateApp.</summary>
        public static int AppActivations { get; internal set; }

        /// <summary>Test-only: a Facebook account is signed in on the device; the next login succeeds with it, and "/me/friends" lists friendIds.</summary>
        public static void SignIn(string userId, string token, params string[] friendIds)
        {
            account = new AccessToken(userId, token);
            friends.Clear();
            friends.AddRange(friendIds);
        }

        /// <summary>Test-only: back to an uninitialised SDK with no account and nobody logged in.</summary>
        public static void Reset()
        {
            account = null;
            friends.Clear();
            AccessToken.CurrentAccessToken = null;
            FB.IsInitialized = false;
            AppActivations = 0;
            pending.Clear();
        }

        internal static void Post(Action callback)
        {
            pending.Enqueue(callback);
            if (runner == null)
            {
                GameObject go = new GameObject("UnityFacebookSDKPlugin");
                UnityEngine.Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<Runner>();
            }
        }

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
