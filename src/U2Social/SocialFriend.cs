using System;
using System.Collections.Generic;
using I2.Loc;

namespace U2Social
{
    /// <summary>
    /// The local player's friends and the players whose status the friend screens follow.
    /// </summary>
    public class SocialFriend : Singleton<SocialFriend>
    {
        /// <summary>Raised when another player asks to become a friend.</summary>
        public static event Action<BasePlayer> OnOtherInviteToFriend;

        private readonly HashSet<int> friends = new HashSet<int>();
        private readonly HashSet<int> concerned = new HashSet<int>();

        public bool IsMyFriend(int playerId)
        {
            return friends.Contains(playerId);
        }

        public bool DelFriend(int playerId)
        {
            throw new NotImplementedException("B11");
        }

        public bool InviteToRoom(int playerId)
        {
            throw new NotImplementedException("B11");
        }

        /// <summary>Stops following the status of these players.</summary>
        public void UnConcernPlayers(int[] playerIds)
        {
            concerned.ExceptWith(playerIds);
        }

        public static string GetSocialReason(int reason)
        {
            return ScriptLocalization.Get("FRIEND_REASON_" + reason);
        }
    }
}
