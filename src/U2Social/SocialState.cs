/*
 * Turns a player's status code into an idle check and a localized label for the friend screens;
 * only Main counts as idle, so Racing and Room players are not free for invites.
 */
using I2.Loc;

namespace U2Social
{
    /// <summary>Reads a player's status code (a SocialActState value).</summary>
    public static class SocialState
    {
        /// <summary>Online in the menus, so free to be invited.</summary>
        public static bool IsIdle(int status)
        {
            return status == (int)SocialActState.Main;
        }

        public static string GetStateDesc(int status)
        {
            switch ((SocialActState)status)
            {
                case SocialActState.Main:
                    return ScriptLocalization.Get("FRIEND_STATE_ONLINE");
                case SocialActState.Racing:
                    return ScriptLocalization.Get("FRIEND_STATE_RACING");
                case SocialActState.Room:
                    return ScriptLocalization.Get("FRIEND_STATE_ROOM");
                // Offline (0) and any code outside Main, Racing and Room get the offline label;
                // for example, status 1002 matches no case and reads as offline.
                default:
                    return ScriptLocalization.Get("FRIEND_STATE_OFFLINE");
            }
        }
    }
}
