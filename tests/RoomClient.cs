using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using GameServer;

/// <summary>Another player's client as the room service sees it: the join over HTTP, then its WebSocket session.</summary>
public sealed class RoomClient
{
    private static readonly HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false });
    private readonly ClientWebSocket socket = new ClientWebSocket();
    private readonly List<(short code, string text)> frames = new List<(short, string)>();

    /// <summary>Joins the room "lobby" (GameConfig's code 6); null, with the service's code, when it refuses.</summary>
    public static RoomClient Join(Server server, int userId, string device, out int code, int maxPlayers = 8)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, server.Url + "/room") { Content = new StringContent("{\"codeId\":6,\"roomId\":\"lobby\",\"device\":\"" + device + "\",\"maxPlayers\":" + maxPlayers + ",\"userId\":" + userId + "}") };
        request.Headers.Host = new Uri(GameConfig.GetHttpUrl("us")).Host;
        code = (int)System.Text.Json.Nodes.JsonNode.Parse(http.Send(request).Content.ReadAsStringAsync().Result)["code"];
        if (code != 0) return null;
        var client = new RoomClient();
        client.socket.Options.Proxy = null;
        client.socket.ConnectAsync(new Uri("ws://127.0.0.1:" + server.Port + "/?userId=" + userId), CancellationToken.None).Wait();
        client.Send(6, "");
        return client;
    }

    public void Send(short code, string text)
    {
        byte[] frame = BitConverter.GetBytes(code).Concat(Encoding.UTF8.GetBytes(text)).ToArray();
        socket.SendAsync(frame, WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
    }

    /// <summary>Whether a frame with this code and text came (or comes within 5 s).</summary>
    public bool Received(short code, string text)
    {
        var buffer = new byte[65536];
        while (!frames.Any(f => f.code == code && f.text.Contains(text)))
        {
            var read = socket.ReceiveAsync(buffer, new CancellationTokenSource(5000).Token).Result;
            frames.Add((BitConverter.ToInt16(buffer, 0), Encoding.UTF8.GetString(buffer, 2, read.Count - 2)));
        }
        return true;
    }

    public void Abort()
    {
        socket.Abort();
    }
}
