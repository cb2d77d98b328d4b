// Stand-in for Unity's social API (UnityEngine.Social, UnityEngine.SocialPlatforms): the local user is not signed in unless a test's own SocialStandIn.SignIn(id, name).
using System;
using System.Collections.Generic;
using UnityEngine.SocialPlatforms;

namespace UnityEngine
{
    public static class Social
    {
        public static ILocalUser localUser
        {
            get { return SocialStandIn.localUser; }
        }

        /// <summary>The profiles of these ids that the signed-in user can see (itself and its friends), on the same call.</summary>
        public static void LoadUsers(string[] userIDs, Action<IUserProfile[]> callback)
        {
            List<IUserProfile> users = new List<IUserProfile>();
            if (SocialStandIn.localUser.authenticated)
            {
                List<IUserProfile> known = new List<IUserProfile>(SocialStandIn.accountFriends) { SocialStandIn.account };
                users = known.FindAll(u => Array.IndexOf(userIDs, u.id) >= 0);
            }
            callback(users.ToArray());
        }
    }
}

namespace UnityEngine.SocialPlatforms
{
    public interface IUserProfile
    {
        string userName { get; }
        string id { get; }
        /// <summary>Stand-in: the account's picture; null, as there is no art.</summary>
        Texture2D image { get; }
    }

    public interface ILocalUser : IUserProfile
    {
        bool authenticated { get; }
        IUserProfile[] friends { get; }
        void Authenticate(Action<bool, string> callback);
        void LoadFriends(Action<bool> callback);
    }

    /// <summary>Stand-in-only controls for tests: the account signed in on the device (Google Play Games on Android).</summary>
    public static class SocialStandIn
    {
        internal static readonly LocalUser localUser = new LocalUser();
        internal static UserProfile account;
        internal static UserProfile[] accountFriends = new UserProfile[0];

        /// <summary>Test-only: an account is signed in on the device; the next Authenticate succeeds with it, and LoadFriends lists friendIds.</summary>
        public static void SignIn(string id, string userName, params string[] friendIds)
        {
            account = new UserProfile(id, userName);
            List<UserProfile> list = new List<UserProfile>();
            foreach (string f in friendIds)
                list.Add(new UserProfile(f, f));
            accountFriends = list.ToArray();
        }

        /// <summary>Signs the local user out (what PlayGamesPlatform.SignOut does); the account stays on the device.</summary>
        public static void SignOut()
        {
            localUser.authenticated = false;
            localUser.friends = new IUserProfile[0];
        }

        /// <summary>Test-only: no account on the device and nobody signed in.</summary>
        public static void Reset()
        {
            account = null;
            accountFriends = new UserProfile[0];
            SignOut();
        }
    }

    class UserProfile : IUserProfile
    {
        public string userName { get; private set; }
        public string id { get; private set; }
        public Texture2D image { get { return null; } }

        public UserProfile(string id, string userName)
        {
            this.id = id;
            this.userName = userName;
        }
    }

    /// <summary>id and userName are empty until authenticated.</summary>
    class LocalUser : ILocalUser
    {
        public bool authenticated { get; internal set; }
        public IUserProfile[] friends { get; internal set; } = new IUserProfile[0];
        public string id { get { return authenticated ? SocialStandIn.account.id : string.Empty; } }
        public string userName { get { return authenticated ? SocialStandIn.account.userName : string.Empty; } }
        public Texture2D image { get { return null; } }

        public void Authenticate(Action<bool, string> callback)
        {
            authenticated = SocialStandIn.account != null;
            Debug.Log("[Social] authenticate " + (authenticated ? "as " + id : "failed: not signed in"));
            if (callback != null)
                callback(authenticated, authenticated ? string.Empty : "not signed in");
        }

        public void LoadFriends(Action<bool> callback)
        {
            if (authenticated)
                friends = SocialStandIn.accountFriends;
            if (callback != null)
                callback(authenticated);
        }
    }
}

namespace UnityEngine.SocialPlatforms.GameCenter
{
    // A type-less namespace would not exist in this assembly; the marker makes the import resolve.
    static class ImportedNamespaceMarker { }
}
