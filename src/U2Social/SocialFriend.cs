using System;
using System.Collections.Generic;
using I2.Loc;
using SimpleJson;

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

        /// <summary>Reloads the friend ids from the friend list; the social session calls it after each login.</summary>
        public void LoadFriends()
        {
            Backend.Instance.Social_GetFriends(0, 100, delegate(Backend.JsonResponse res)
            {
                if (!res.success)
                {
                    return;
                }
                friends.Clear();
                foreach (object o in res.json.GetArray("data"))
                {
                    JsonObject json = o as JsonObject;
                    if (json != null)
                    {
                        friends.Add(json.GetInt("id", 0));
                    }
                }
            });
        }

        /// <summary>
        /// Ends the friendship at once and tells the server; false when offline or not a friend. A
        /// refused request makes the player a friend again.
        /// </summary>
        public bool DelFriend(int playerId)
        {
            if (!SingletonMono<SocialClient>.Instance.IsConnect || !friends.Remove(playerId))
            {
                return false;
            }
            Backend.Instance.RequestJSON("/friend/delete", new JsonObject { { "id", playerId } }, delegate(Backend.JsonResponse res)
            {
                if (!res.success)
                {
                    friends.Add(playerId);
                }
            });
            return true;
        }

        /// <summary>Sends the player an invite to the current room; false when offline or in no room.</summary>
        public bool InviteToRoom(int playerId)
        {
            if (!SingletonMono<SocialClient>.Instance.IsConnect || GameRoom.CurrentRoom == null)
            {
                return false;
            }
            Backend.Instance.RequestJSON("/friend/inviteRoom", new JsonObject { { "id", playerId }, { "roomId", GameRoom.CurrentRoom.ID } }, null);
            return true;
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
