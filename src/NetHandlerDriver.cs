using UnityEngine;

/// <summary>
/// Drives NetHandler from the player loop, as a persistent object of the init scene: starts the net
/// SDK and its HTTP loop on Awake, delivers what the task loops received (and the websocket
/// heartbeats) every frame, and passes application pause and quit on.
/// </summary>
public class NetHandlerDriver : MonoBehaviour
{
    private void Awake()
    {
        NetHandler.Instance.onStart();
        NetHandler.Instance.StartHttp();
    }

    private void Update()
    {
        NetHandler.Instance.onUpdate();
    }

    private void OnApplicationPause(bool isPause)
    {
        NetHandler.Instance.onAppPause(isPause);
    }

    private void OnApplicationQuit()
    {
        NetHandler.Instance.onAppQuit();
    }
}
