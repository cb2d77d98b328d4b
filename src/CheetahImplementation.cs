using System.Net;
using System.Net.Sockets;
using UnityEngine;

/// <summary>
/// Resolves game server domains for the room connections.
/// </summary>
public class CheetahImplementation : Singleton<CheetahImplementation>
{
    /// <summary>
    /// "host[:port]" with the host replaced by its first IPv4 address; the input unchanged when
    /// it is empty or cannot be resolved.
    /// </summary>
    public string GetIPByDomain(string domain)
    {
        if (string.IsNullOrEmpty(domain))
        {
            return domain;
        }
        int colon = domain.LastIndexOf(':');
        string host = colon >= 0 ? domain.Substring(0, colon) : domain;
        string port = colon >= 0 ? domain.Substring(colon) : string.Empty;
        try
        {
            foreach (IPAddress address in Dns.GetHostAddresses(host))
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return address + port;
                }
            }
        }
        catch (SocketException e)
        {
            Debug.Log("GetIPByDomain failed for " + host + ": " + e.Message);
        }
        return domain;
    }
}
