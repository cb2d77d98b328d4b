using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using SimpleJson;
using UnityEngine;
using VallaNex;
using Xunit;

/// <summary>Rooms, room chat and the soak-test bot against the stand-in servers on loopback.</summary>
public class RoomTests : ServerTest
{
    public RoomTests()
    {
        EngineLoop.RealTime = true;
        VallaNex.Server.chatHost = "127.0.0.1";
        VallaNex.Server.chatPort = Server.ChatPort;
    }

    [Fact]
    public void ChatMessagesGoBothWays()
    {
        ChatClient chat = new GameObject("Chat").AddComponent<ChatClient>();
        chat.SetUserData("room1", new JsonObject { { "device", "dev1" } });
        Assert.True(EngineLoop.RunUntil(() => chat.IsPlayerOnline("room1", "dev1"), 5f));

        using TcpClient other = new TcpClient("127.0.0.1", Server.ChatPort);
        StreamReader reader = new StreamReader(other.GetStream(), Encoding.UTF8);
        other.GetStream().ReadTimeout = 5000;
        byte[] frames = Encoding.UTF8.GetBytes("{\"room\":\"room1\",\"message\":{\"command\":\"PROP\",\"device\":\"dev2\"}}\n{\"room\":\"room1\",\"message\":{\"text\":\"hi\"}}\n");
        other.GetStream().Write(frames, 0, frames.Length);
        Assert.True(EngineLoop.RunUntil(() => chat.IsPlayerOnline("room1", "dev2") && chat.GetMessages("room1").Count == 1, 5f));
        Assert.Equal("hi", chat.GetMessages("room1")[0].MessageJson.GetString("text", null));

        chat.SendChatMessage(new ChatMessage("room1", new JsonObject { { "text", "hello" } }));
        string line;
        while ((line = reader.ReadLine()) != null && !line.Contains("hello")) { }
        Assert.Contains("\"room\":\"room1\"", line);

        chat.LeaveRoom("room1");
        while ((line = reader.ReadLine()) != null && !line.Contains("INFO")) { }
        Assert.DoesNotContain("dev1", line);
        Assert.Contains("dev2", line);
    }
}
