using System;
using System.Collections.Generic;
using System.Threading;

namespace VallaNex
{
    /// <summary>
    /// A chat server connection serving one room. A background thread reads every connection
    /// while it runs. The chat host and port are settings the host program sets.
    /// </summary>
    public class Server
    {
        public static string chatHost = "chat.racegame.example";
        public static int chatPort = 7000;

        public static List<Server> allServers = new List<Server>();

        private static Thread thread;
        private static volatile bool running;

        public string room;
        public TcpConnection connection = new TcpConnection();

        public static void StartThread()
        {
            // Taken here, on the main thread, so the connection events can be delivered.
            var dispatcher = UnityThreadDispatcher.Instance;
            if (running)
            {
                return;
            }
            running = true;
            thread = new Thread(Loop);
            thread.IsBackground = true;
            thread.Start();
        }

        public static void StopThread()
        {
            running = false;
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
            thread = null;
        }

        private static void Loop()
        {
            while (running)
            {
                Server[] servers;
                lock (allServers)
                {
                    servers = allServers.ToArray();
                }
                foreach (Server server in servers)
                {
                    server.connection.Poll();
                }
                Thread.Sleep(10);
            }
        }

        public static Server Find(string room)
        {
            lock (allServers)
            {
                return allServers.Find(s => s.room == room);
            }
        }

        public static void RemoveRoom(string room)
        {
            Server server = Find(room);
            if (server == null)
            {
                return;
            }
            lock (allServers)
            {
                allServers.Remove(server);
            }
            server.connection.Close();
        }

        /// <summary>
        /// Gives the room's server, connecting a new one first. The callback runs on the main
        /// thread, connected or not.
        /// </summary>
        public static void GetServer(string room, Action<Server> callback)
        {
            Server server = Find(room);
            if (server != null && server.connection.IsConnected)
            {
                callback(server);
                return;
            }
            if (server == null)
            {
                server = new Server { room = room };
                lock (allServers)
                {
                    allServers.Add(server);
                }
            }
            server.connection.Connect(chatHost, chatPort, ok => callback(server));
        }
    }
}
