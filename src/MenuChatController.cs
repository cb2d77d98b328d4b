using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Chat panel of the custom race lobby: the messages shown for one chat channel.
/// </summary>
public class MenuChatController : MonoBehaviour
{
    /// <summary>
    /// The chat channel (room id) whose messages are shown.
    /// </summary>
    public string channelID = string.Empty;

    public readonly List<string> messages = new List<string>();

    public void SetChannel(string channel)
    {
        if (channelID != channel)
        {
            ClearMessages();
        }
        channelID = channel;
    }

    public void ClearMessages()
    {
        messages.Clear();
    }
}
