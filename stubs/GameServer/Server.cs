// Plain stand-in for the game's servers: one process bound to 127.0.0.1 only, state kept in memory
// (and, when given a state file, kept there across starts), every answer computed from the request
// and that state. Each area of routes is a file of its own
// (a part of this partial class) that fills one of the Map*Routes methods below.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace GameServer
{
    /// <summary>A request as a route sees it.</summary>
    public sealed class Call
    {
        public string Method;
        public string Host;
        public string Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];

        public string Text => Encoding.UTF8.GetString(Body);

        /// <summary>The body parsed as JSON, or null when it is not JSON.</summary>
        public JsonNode Json
        {
            get
            {
                try { return Body.Length == 0 ? null : JsonNode.Parse(Body); }
                catch (System.Text.Json.JsonException) { return null; }
            }
        }

        public string Header(string name) => Headers.TryGetValue(name, out string value) ? value : null;
    }

    /// <summary>What a route answers.</summary>
    public sealed class Reply
    {
        public int Status = 200;
        public string ContentType = "application/json";
        public byte[] Body = new byte[0];

        public static Reply Json(JsonNode node, int status = 200) =>
            new Reply { Status = status, Body = Encoding.UTF8.GetBytes(node == null ? "null" : node.ToJsonString()) };

        public static Reply Text(string text, int status = 200) =>
            new Reply { Status = status, ContentType = "text/plain", Body = Encoding.UTF8.GetBytes(text) };

        public static Reply Bytes(byte[] body, int status = 200) =>
            new Reply { Status = status, ContentType = "application/octet-stream", Body = body };
    }

    /// <summary>A player as the servers keep it; each area adds what it keeps in a part of its own.</summary>
    public sealed partial class PlayerRecord
    {
        public string Id;
        public string Device;
        public string Token;
    }

    public sealed partial class Server : IDisposable
    {
        private readonly WebApplication app;
        private readonly List<(string method, string path, Func<Call, Reply> handler)> routes = new List<(string, string, Func<Call, Reply>)>();
        private readonly Dictionary<string, Func<WebSocket, Call, Task>> sockets = new Dictionary<string, Func<WebSocket, Call, Task>>();
        private readonly List<IDisposable> services = new List<IDisposable>();

        /// <summary>Taken around every HTTP route, so routes read and change the state one at a time.</summary>
        public readonly object Sync = new object();

        /// <summary>Players by id.</summary>
        public readonly Dictionary<string, PlayerRecord> Players = new Dictionary<string, PlayerRecord>();

        public int Port { get; private set; }
        public string Url => "http://127.0.0.1:" + Port;

        /// <summary>The file the state is kept in across starts; null keeps it in memory only.</summary>
        public string StateFile { get; private set; }
        private string savedState;

        partial void MapAccountRoutes();
        partial void MapSocialRoutes();
        partial void MapEconomyRoutes();
        partial void MapShopRoutes();
        partial void MapAnalyticsRoutes();
        partial void MapChestRoutes();
        partial void MapRoomRoutes();
        partial void MapSocketRoutes();

        /// <summary>Starts the servers on 127.0.0.1; port 0 takes a free one. A state file's state is loaded, and kept up to date.</summary>
        public static Server Start(int port = 0, string stateFile = null)
        {
            return new Server(port, stateFile);
        }

        private Server(int port, string stateFile)
        {
            MapAccountRoutes();
            MapSocialRoutes();
            MapEconomyRoutes();
            MapShopRoutes();
            MapAnalyticsRoutes();
            MapChestRoutes();
            MapRoomRoutes();
            MapSocketRoutes();
            StateFile = stateFile;
            if (stateFile != null && File.Exists(stateFile)) LoadState();

            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, port));
            app = builder.Build();
            app.UseWebSockets();
            app.Run(Handle);
            app.StartAsync().GetAwaiter().GetResult();
            Port = new Uri(app.Urls.First()).Port;
        }

        /// <summary>Answers method and path (a path ending in '*' matches by prefix).</summary>
        public void Map(string method, string path, Func<Call, Reply> handler)
        {
            routes.Add((method, path, handler));
        }

        /// <summary>Accepts WebSocket sessions on a path.</summary>
        public void MapWebSocket(string path, Func<WebSocket, Call, Task> session)
        {
            sockets[path] = session;
        }

        /// <summary>Keeps a listener of another protocol (UDP, TCP) to stop with the servers.</summary>
        public void AddService(IDisposable service)
        {
            services.Add(service);
        }

        private async Task Handle(HttpContext context)
        {
            HttpRequest request = context.Request;
            var call = new Call { Method = request.Method, Host = request.Host.Host, Path = request.Path.Value ?? "/" };
            foreach (var pair in request.Query) call.Query[pair.Key] = pair.Value.ToString();
            foreach (var pair in request.Headers) call.Headers[pair.Key] = pair.Value.ToString();

            if (context.WebSockets.IsWebSocketRequest && sockets.TryGetValue(call.Path, out var session))
            {
                using (WebSocket socket = await context.WebSockets.AcceptWebSocketAsync())
                {
                    await session(socket, call);
                }
                return;
            }

            using (var body = new MemoryStream())
            {
                await request.Body.CopyToAsync(body);
                call.Body = body.ToArray();
            }

            var route = routes.FirstOrDefault(r => r.method == call.Method && Matches(r.path, call.Path));
            Reply reply;
            if (route.handler == null)
            {
                reply = Reply.Json(new JsonObject { ["status"] = "error", ["message"] = "no route " + call.Method + " " + call.Path }, 404);
            }
            else
            {
                lock (Sync)
                {
                    reply = route.handler(call);
                    SaveState();
                }
            }
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            await context.Response.Body.WriteAsync(reply.Body);
        }

        /// <summary>What is kept across starts: every player with all its public fields, the scores (their players by id) and the shared save.</summary>
        private sealed class State
        {
            public List<PlayerRecord> Players;
            public List<Score> Scores;
            public Dictionary<int, string> ScorePlayers;
            public byte[] SharedSave;
        }

        private static readonly JsonSerializerOptions StateOptions = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>Writes the state file when a route changed the state.</summary>
        private void SaveState()
        {
            if (StateFile == null) return;
            string text = JsonSerializer.Serialize(new State { Players = Players.Values.ToList(), Scores = Scores, ScorePlayers = Scores.ToDictionary(s => s.Id, s => s.Player.Id), SharedSave = SharedSave }, StateOptions);
            if (text == savedState) return;
            File.WriteAllText(StateFile, text);
            savedState = text;
        }

        private void LoadState()
        {
            State state = JsonSerializer.Deserialize<State>(savedState = File.ReadAllText(StateFile), StateOptions);
            foreach (PlayerRecord player in state.Players) Players[player.Id] = player;
            foreach (Score score in state.Scores)
            {
                score.Player = Players[state.ScorePlayers[score.Id]];
                Scores.Add(score);
            }
            SharedSave = state.SharedSave;
        }

        private static bool Matches(string pattern, string path)
        {
            return pattern.EndsWith("*") ? path.StartsWith(pattern.Substring(0, pattern.Length - 1)) : pattern == path;
        }

        public void Dispose()
        {
            foreach (IDisposable service in services) service.Dispose();
            app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)app).Dispose();
        }
    }
}
