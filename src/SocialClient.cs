using UnityEngine;

/// <summary>
/// The social session of the logged-in player. The friend features go through Backend's HTTP
/// routes; the session is opened after each login (loading the friend list) and closed on logout.
/// </summary>
public class SocialClient : SingletonMono<SocialClient>
{
    public bool IsConnect { get; private set; }

    public void Connect()
    {
        IsConnect = Backend.HasLoggedIn;
        if (IsConnect)
        {
            Singleton<U2Social.SocialFriend>.Instance.LoadFriends();
        }
    }

    public void DisConnect()
    {
        IsConnect = false;
    }
}
