// Stand-in for the CMPlay share SDK wrapper (CMPShareLoginReceive): room invites shared and rooms joined, kept in memory for tests and logged; nothing leaves the device.
using System.Collections.Generic;
using UnityEngine;

public class CMPShareLoginReceive
{
    public static readonly CMPShareLoginReceive Instance = new CMPShareLoginReceive();

    /// <summary>Stand-in-only: every invite shared so far, as (room id, region).</summary>
    public readonly List<KeyValuePair<string, string>> SentShares = new List<KeyValuePair<string, string>>();

    /// <summary>Stand-in-only: the room the player last joined.</summary>
    public string JoinedRoomId { get; private set; }

    public void OnSendShareMessage(string roomId, string region)
    {
        SentShares.Add(new KeyValuePair<string, string>(roomId, region));
        Debug.Log("[CMPShare] share room " + roomId + " region " + region);
    }

    public void HadJoinRoom(string roomId)
    {
        JoinedRoomId = roomId;
        Debug.Log("[CMPShare] joined room " + roomId);
    }
}
