/// <summary>
/// Connection state of one network channel. NET_DisConnet is the default, so a new channel may connect.
/// </summary>
public enum NETState
{
    NET_DisConnet = 0,
    NET_Conneting = 1,
    NET_Opend = 2
}
