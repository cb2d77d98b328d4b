using UnityEngine;
using VallaNex;

/// <summary>
/// Keeps the chat client joined to the current room's chat channel.
/// </summary>
public class ChatController : MonoBehaviour
{
    public static ChatController Instance;

    void Awake()
    {
        Instance = this;
    }

    /// <summary>Connects the chat client to the room's channel unless it is connected already.</summary>
    public void ConnectIfNeeded(string roomId)
    {
        if (string.IsNullOrEmpty(roomId) || ChatClient.Instance == null)
        {
            return;
        }
        Server server = Server.Find(roomId);
        if (server != null && server.connection != null && server.connection.IsConnected)
        {
            return;
        }
        ChatClient.Instance.AddServer(roomId, delegate(Server s)
        {
            Debug.Log("Chat " + roomId + " connected: " + s.connection.IsConnected);
        });
    }
}
