// Stand-in for Google Play Games (GooglePlayGames, GooglePlayGames.BasicApi): sign-in itself goes through Social.localUser (see SocialStandIn).
using UnityEngine;
using UnityEngine.SocialPlatforms;

namespace GooglePlayGames
{
    public class PlayGamesPlatform
    {
        static PlayGamesPlatform instance;

        public static bool DebugLogEnabled { get; set; }

        internal GooglePlayGames.BasicApi.PlayGamesClientConfiguration configuration;

        public static PlayGamesPlatform Instance
        {
            get
            {
                if (instance == null)
                    instance = new PlayGamesPlatform();
                return instance;
            }
        }

        public static void InitializeInstance(GooglePlayGames.BasicApi.PlayGamesClientConfiguration configuration)
        {
            Instance.configuration = configuration;
        }

        /// <summary>Makes Play Games the platform behind Social.localUser (the stand-in's only platform).</summary>
        public static PlayGamesPlatform Activate()
        {
            // Unlike the library's Activate, which sets Social.Active to this platform, this stub
            // changes no Social state and only logs and returns Instance.
            if (DebugLogEnabled)
                Debug.Log("[GooglePlayGames] activated");
            return Instance;
        }

        public void SignOut()
        {
            SocialStandIn.SignOut();
        }
    }
}

namespace GooglePlayGames.BasicApi
{
    public struct PlayGamesClientConfiguration
    {
        public class Builder
        {
            public PlayGamesClientConfiguration Build()
            {
                return new PlayGamesClientConfiguration();
            }
        }
    }
}
