// Plain stand-in for the game's socket services: the WebSocket endpoint (binary frames of a 2-byte
// little-endian code and a payload; the heartbeat code is answered) and a UDP service on 127.0.0.1
// that relays datagrams between its peers. Other areas fill SocketHandlers and UdpRelay.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace GameServer
{
    /// <summary>One client's WebSocket session.</summary>
    public sealed class SocketSession
    {
        private readonly WebSocket socket;
        private readonly Channel<byte[]> outbox = Channel.CreateUnbounded<byte[]>();

        /// <summary>The upgrade request (path, query, headers).</summary>
        public readonly Call Call;
        /// <summary>What a handler keeps for this session (player, room).</summary>
        public object State;
        /// <summary>Heartbeat frames answered.</summary>
        public int Heartbeats;

        internal SocketSession(WebSocket socket, Call call)
        {
            this.socket = socket;
            Call = call;
        }

        /// <summary>Queues a frame: the code, then the payload.</summary>
        public void Send(short code, byte[] payload)
        {
            byte[] frame = new byte[2 + (payload?.Length ?? 0)];
            BitConverter.GetBytes(code).CopyTo(frame, 0);
            payload?.CopyTo(frame, 2);
            outbox.Writer.TryWrite(frame);
        }

        /// <summary>Drops the connection, as a server that goes away does.</summary>
        public void Drop()
        {
            socket.Abort();
        }

        internal async Task WriteLoop()
        {
            try
            {
                await foreach (byte[] frame in outbox.Reader.ReadAllAsync())
                    await socket.SendAsync(frame, WebSocketMessageType.Binary, true, CancellationToken.None);
            }
            catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException || e is OperationCanceledException)
            {
            }
        }

        internal void Complete() => outbox.Writer.TryComplete();
    }

    public sealed partial class Server
    {
        /// <summary>GameConfig.WS_Heart: answered with the same frame, over WebSocket and UDP.</summary>
        public const short SocketHeartbeat = 10000;

        /// <summary>Client frames by code (GameConfig's WS codes), called under Sync with the payload.</summary>
        public readonly Dictionary<int, Action<SocketSession, byte[]>> SocketHandlers = new Dictionary<int, Action<SocketSession, byte[]>>();
        /// <summary>Called under Sync when a session ends.</summary>
        public Action<SocketSession> SocketClosed;
        /// <summary>Open WebSocket sessions (read under Sync).</summary>
        public readonly List<SocketSession> SocketSessions = new List<SocketSession>();

        /// <summary>The UDP service's port on 127.0.0.1.</summary>
        public int UdpPort { get; private set; }
        /// <summary>Every address that has sent a datagram (read under Sync).</summary>
        public readonly List<IPEndPoint> UdpPeers = new List<IPEndPoint>();
        /// <summary>Where a datagram goes, called under Sync with its sender; unset, to every other peer.</summary>
        public Func<IPEndPoint, byte[], IEnumerable<IPEndPoint>> UdpRelay;

        partial void MapSocketRoutes()
        {
            // WS_GetNetTime: the server's clock, milliseconds since 1970 (unless the room area answers it).
            SocketHandlers.TryAdd(5, (session, payload) => session.Send(5, BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())));
            MapWebSocket("/", RunSocket);
            AddService(new OnDispose(() =>
            {
                lock (Sync) foreach (SocketSession session in SocketSessions) session.Drop();
            }));

            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            UdpPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            AddService(udp);
            Task.Run(() => RelayUdp(udp));
        }

        private async Task RunSocket(WebSocket socket, Call call)
        {
            var session = new SocketSession(socket, call);
            lock (Sync) SocketSessions.Add(session);
            Task writer = session.WriteLoop();
            var buffer = new byte[65536];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        break;
                    }
                    byte[] frame = message.ToArray();
                    if (frame.Length < 2) continue;
                    short code = BitConverter.ToInt16(frame, 0);
                    byte[] payload = frame.Skip(2).ToArray();
                    lock (Sync)
                    {
                        if (code == SocketHeartbeat)
                        {
                            session.Heartbeats++;
                            session.Send(code, payload);
                        }
                        else if (SocketHandlers.TryGetValue(code, out var handler))
                        {
                            handler(session, payload);
                        }
                    }
                }
            }
            catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException || e is OperationCanceledException)
            {
            }
            finally
            {
                session.Complete();
                lock (Sync)
                {
                    SocketSessions.Remove(session);
                    SocketClosed?.Invoke(session);
                }
            }
            await writer;
        }

        private sealed class OnDispose : IDisposable
        {
            private readonly Action action;
            public OnDispose(Action action) { this.action = action; }
            public void Dispose() => action();
        }

        private async Task RelayUdp(UdpClient udp)
        {
            while (true)
            {
                UdpReceiveResult datagram;
                try
                {
                    datagram = await udp.ReceiveAsync();
                }
                catch (SocketException e) when (e.SocketErrorCode != SocketError.OperationAborted && e.SocketErrorCode != SocketError.Interrupted)
                {
                    continue;
                }
                catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
                {
                    return;
                }
                IPEndPoint from = datagram.RemoteEndPoint;
                byte[] data = datagram.Buffer;
                List<IPEndPoint> to;
                lock (Sync)
                {
                    if (!UdpPeers.Contains(from)) UdpPeers.Add(from);
                    bool heartbeat = data.Length >= 2 && BitConverter.ToInt16(data, 0) == SocketHeartbeat;
                    to = heartbeat ? new List<IPEndPoint> { from }
                        : (UdpRelay != null ? UdpRelay(from, data) : UdpPeers.Where(peer => !peer.Equals(from))).ToList();
                }
                foreach (IPEndPoint peer in to)
                {
                    try { await udp.SendAsync(data, data.Length, peer); }
                    catch (SocketException) { }
                }
            }
        }
    }
}
