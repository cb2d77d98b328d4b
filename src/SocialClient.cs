using UnityEngine;

/// <summary>
/// The social session of the logged-in player. The friend features go through Backend's HTTP
/// routes; the session is opened after each login and closed on logout.
/// </summary>
public class SocialClient : SingletonMono<SocialClient>
{
    public bool IsConnect { get; private set; }

    public void Connect()
    {
        IsConnect = Backend.HasLoggedIn;
    }

    public void DisConnect()
    {
        IsConnect = false;
    }
}
