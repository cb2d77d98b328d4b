namespace U2Social
{
    /// <summary>What the local player is doing, as the social service shows it to friends.</summary>
    public enum SocialActState
    {
        Offline = 0,
        Main = 1001,
        Racing = 2000,
        Room = 3000
    }

    /// <summary>The activity codes as ints (SocialPlayer.ActState is an int).</summary>
    public static class ActivityState
    {
        public const int Main = (int)SocialActState.Main;
        public const int Racing = (int)SocialActState.Racing;
    }

    /// <summary>The local player's social presence.</summary>
    public class SocialPlayer : Singleton<SocialPlayer>
    {
        /// <summary>A SocialActState code: main menu, racing, in a room.</summary>
        public int ActState { get; set; }
    }
}
