/*
 * Keeps one chat connection per room. Server supplies a TcpConnection for a room, AddServer maps
 * it and announces the user, and SendChatMessage writes serialized messages, connecting first when
 * the room has no mapping. Incoming bytes from every connection arrive in OnDataReceived, which
 * reassembles messages, replaces the room's client roster on INFO commands and appends plain
 * messages to a capped per-room history. The server thread runs only while the main menu scene is
 * active and the app is not paused.
 */
using System;
using System.Collections.Generic;
using SimpleJson;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VallaNex
{
    public class ChatClient : MonoBehaviour
    {
        public static ChatClient Instance;
        public static event Action<string> OnJoinedChannel;
        public static event Action<ChatMessage> OnMessageSent;
        public static event Action<ChatMessage> OnMessageReceived;
        public JsonObject userData;
        /// <summary>
        /// Per-room history length; when it is exceeded, the oldest messages are removed from the
        /// front.
        /// </summary>
        public int messageLimit = 50;
        
        /// <summary>
        /// Maps each room to its connection; SendChatMessage writes only to rooms present here.
        /// </summary>
        Dictionary<string, TcpConnection> connections = new Dictionary<string, TcpConnection>();
        /// <summary>
        /// Room roster from the latest INFO command, replaced whole each time.
        /// </summary>
        Dictionary<string, JsonArray> clients = new Dictionary<string, JsonArray>();
        Dictionary<string, List<ChatMessage>> messages = new Dictionary<string, List<ChatMessage>>();
        /// <summary>
        /// Each connection's unfinished tail, passed by ref to ParseMessages on that connection's
        /// next receive.
        /// </summary>
        Dictionary<TcpConnection, Byte[]> overflow = new Dictionary<TcpConnection, Byte[]>();

        /// <summary>
        /// An empty room name gets a fresh list that is not stored. Any other room's list is
        /// created on first use and returned live, so callers see later additions.
        /// </summary>
        public List<ChatMessage> GetMessages(string room)
        {
            if (string.IsNullOrEmpty(room))
            {
                return new List<ChatMessage>();
            }
            if (!messages.ContainsKey(room))
            {
                messages[room] = new List<ChatMessage>();
            }
            return messages[room];
        }

        public JsonArray GetClients(string room)
        {
            if (string.IsNullOrEmpty(room))
            {
                return new JsonArray();
            }
            if (!clients.ContainsKey(room))
            {
                clients[room] = new JsonArray();
            }
            return clients[room];
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // The server thread runs only in the main menu; every other scene stops it.
            if (scene.name == Singleton.mainmenuScene)
            {
                Server.StartThread();
            }
            else
            {
                Server.StopThread();
            }
        }
        
        void Awake()
        {
            // Only the first instance subscribes and starts the thread; a later copy stays inert,
            // and OnDestroy unsubscribes only for the active instance.
            if (Instance == null)
            {
                Instance = this;
                TcpConnection.OnDataReceived += OnDataReceived;
                TcpConnection.OnConnected += OnConnected;
                SceneManager.sceneLoaded += OnSceneLoaded;
                Server.StartThread();
            }
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                TcpConnection.OnDataReceived -= OnDataReceived;
                TcpConnection.OnConnected -= OnConnected;
                SceneManager.sceneLoaded -= OnSceneLoaded;
                Server.StopThread();
            }
        }
        
        /// <summary>
        /// On a successful connect, the history of every room mapped to this connection is dropped.
        /// </summary>
        private void OnConnected(TcpConnection conn, bool ok)
        {
            if (ok)
            {
                foreach (var item in connections)
                {
                    if (conn == item.Value)
                    {
                        messages.Remove(item.Key);
                    }
                }
            }
        }

        /// <summary>
        /// True when every server in Server.allServers reports connected, including when there are
        /// none.
        /// </summary>
        bool CheckIfConnected()
        {
            foreach (var server in Server.allServers)
            {
                if (!server.connection.IsConnected)
                {
                    return false;
                }
            }
            return true;
        }

        public void SetUserData(string room, JsonObject userData)
        {
            this.userData = userData;
            SendChatMessage(ChatMessage.CreateCommand(room, "PROP", userData));
        }

        public void LeaveRoom(string room)
        {
            if (string.IsNullOrEmpty(room))
            {
                return;
            }
            var server = Server.Find(room);
            if (server == null)
            {
                return;
            }
            // The leave command is sent while the room is still mapped, since SendChatMessage
            // needs that mapping.
            SendChatMessage(ChatMessage.CreateCommand(room, "LVE", null));
            Server.RemoveRoom(room);
            connections.Remove(room);
        }

        public void AddServer(string room, Action<Server> callback)
        {
            Server.GetServer(room, server =>
            {
                // Only a connected server is mapped. Its connection is announced with the user
                // properties if they are known, or with a PNG command otherwise, and the callback
                // runs in either case.
                if (server.connection.IsConnected)
                {
                    connections[room] = server.connection;
                    if (userData != null)
                    {
                        SetUserData(room, userData);
                    }
                    else
                    {
                        SendChatMessage(ChatMessage.CreateCommand(room, "PNG", null));
                    }
                }
                callback(server);
            });
        }
        
        void OnDataReceived(TcpConnection conn, byte[] data)
        {
            Byte[] rest;
            overflow.TryGetValue(conn, out rest);
            // Bytes left over from an incomplete message on this connection are fed back in, and
            // the new remainder is saved for the next receive.
            var messages = ChatMessage.ParseMessages(data, ref rest);
            overflow[conn] = rest;
            foreach (var msg in messages)
            {
                var json = msg.MessageJson;
                string command = json.GetString("command", string.Empty);
                // Commands other than INFO are ignored; messages without a command are chat.
                if (!string.IsNullOrEmpty(command))
                {
                    if (command == "INFO")
                    {
                        clients[msg.Room] = json.GetArray("clients");
                        Debug.Log("Clients in " + msg.Room + " = " + clients[msg.Room].Count);
                    }
                }
                else
                {
                    var list = GetMessages(msg.Room);
                    list.Add(msg);
                    // Trims from the oldest: with a limit of 50 and 52 entries, the first two are
                    // removed.
                    if (list.Count > messageLimit)
                    {
                        list.RemoveRange(0, list.Count - messageLimit);
                    }
                    if (OnMessageReceived != null)
                    {
                        OnMessageReceived(msg);
                    }
                }
            }
        }
        
        public void SendChatMessage(ChatMessage msg)
        {
            if (connections.ContainsKey(msg.Room))
            {
                byte[] data = msg.Serialize();
                connections[msg.Room].Write(data);
                if (OnMessageSent != null)
                {
                    OnMessageSent(msg);
                }
            }
            else
            {
                // Without a mapping, the message is resent once AddServer connects the room, and
                // dropped if the connection is not up. The error is logged every time this branch
                // runs.
                AddServer(msg.Room, server =>
                {
                    if (server.connection.IsConnected)
                    {
                        SendChatMessage(msg);
                    }
                });
                Debug.LogError("Not connected on server with room " + msg.Room);
            }
        }

        /// <summary>
        /// Looks up the device in the room's last INFO roster; a room with no roster gives false.
        /// </summary>
        public bool IsPlayerOnline(string room, string device)
        {
            if (clients.ContainsKey(room))
            {
                foreach (JsonObject item in clients[room])
                {
                    if (item.GetString("device", string.Empty) == device)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        void OnApplicationPause(bool pause)
        {
            // Only in the main menu does pausing stop the server thread and resuming restart it.
            if (SceneManager.GetActiveScene().name == Singleton.mainmenuScene)
            {
                if (pause)
                {
                    Server.StopThread();
                }
                else
                {
                    Server.StartThread();
                }
            }
        }
    }
}
