/// <summary>
/// Per-channel state kept by NetHandler.
/// </summary>
public class NetStateClass
{
    public bool isStart;

    public NETState netState = NETState.NET_DisConnet;
}
