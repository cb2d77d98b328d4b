/*
 * Wraps a TcpClient whose connect runs on a task-pool thread and whose reads happen when another
 * thread calls Poll. Results reach listeners through UnityThreadDispatcher, so the static events
 * and Connect's callback run during Update on the main thread. A failed connect, read or write
 * calls Close, after which IsConnected is false and Poll returns at once.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEngine;

namespace VallaNex
{
    /// <summary>
    /// A TCP connection to a chat server. Connect runs in the background; the events are raised on
    /// the main thread. Server's thread calls Poll to read.
    /// </summary>
    public class TcpConnection
    {
        /// <summary>
        /// Static, so one handler hears every connection; the connection is passed so the handler
        /// can tell which one the bytes came from.
        /// </summary>
        public static event Action<TcpConnection, byte[]> OnDataReceived;
        public static event Action<TcpConnection, bool> OnConnected;

        private TcpClient client;
        private NetworkStream stream;

        public bool IsConnected
        {
            get { return client != null && client.Connected && stream != null; }
        }

        public void Connect(string host, int port, Action<bool> done)
        {
            // Connect returns at once; client and stream are assigned later, on the worker thread.
            Task.Run(() =>
            {
                bool ok;
                try
                {
                    client = new TcpClient();
                    client.Connect(host, port);
                    stream = client.GetStream();
                    ok = true;
                }
                catch (Exception e)
                {
                    Debug.Log("Chat connect failed: " + e.Message);
                    // Discards the partly built client so IsConnected reads false after a failed
                    // attempt.
                    Close();
                    ok = false;
                }
                UnityThreadDispatcher.RunOnMainThread(() =>
                {
                    if (OnConnected != null)
                    {
                        OnConnected(this, ok);
                    }
                    // done runs after OnConnected with the same result, on failure as well as
                    // success.
                    done(ok);
                });
            });
        }

        public void Write(byte[] data)
        {
            try
            {
                stream.Write(data, 0, data.Length);
            }
            catch (Exception e)
            {
                Debug.LogError("Chat write failed: " + e.Message);
                Close();
            }
        }

        /// <summary>Reads what has arrived, without blocking.</summary>
        public void Poll()
        {
            if (!IsConnected)
            {
                return;
            }
            try
            {
                // Available counts bytes already received, so reading that many does not wait;
                // zero means nothing to deliver on this poll.
                int available = client.Available;
                if (available <= 0)
                {
                    return;
                }
                byte[] buffer = new byte[available];
                int read = stream.Read(buffer, 0, available);
                if (read <= 0)
                {
                    return;
                }
                // Trims the array when Read returned fewer bytes than were available, for example
                // 120 available and 80 read gives an 80-byte array.
                Array.Resize(ref buffer, read);
                UnityThreadDispatcher.RunOnMainThread(() =>
                {
                    if (OnDataReceived != null)
                    {
                        OnDataReceived(this, buffer);
                    }
                });
            }
            catch (Exception e)
            {
                Debug.LogError("Chat read failed: " + e.Message);
                Close();
            }
        }

        public void Close()
        {
            if (client != null)
            {
                client.Close();
            }
            // With both fields null, IsConnected is false and a second Close skips the client.
            client = null;
            stream = null;
        }
    }
}
