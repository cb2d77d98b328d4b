using SimpleJson;

namespace U2Social
{
    public enum FriendType
    {
        Friend,
        Invite,
        Recommended,
        LatelyPlayed
    }

    public enum SearchType
    {
        Global,
        Recommended
    }

    /// <summary>A player as the friend lists and searches return it.</summary>
    public class BasePlayer
    {
        public int playerId;
        public string userName = string.Empty;
        public int rank;
        public int level;
        /// <summary>A SocialActState code.</summary>
        public int status;
        /// <summary>Why the player was suggested (see SocialFriend.GetSocialReason).</summary>
        public int introReason;
        /// <summary>True when the player came from a text search rather than a suggestion.</summary>
        public bool IsSearchPlayer;

        public void Parse(JsonObject json, SearchType type)
        {
            playerId = json.GetInt("id", 0);
            userName = json.GetString("username", string.Empty);
            rank = json.GetInt("rank", 0);
            level = json.GetInt("level", 0);
            status = json.GetInt("status", 0);
            introReason = json.GetInt("reason", 0);
            IsSearchPlayer = type == SearchType.Global;
        }
    }
}
