// Stand-in for the Unity engine (UnityEngine.Networking.UnityWebRequest and its handlers): real HTTP through the shared client, run on the thread pool.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        // Requests whose operations still have to finish on the main thread.
        static readonly ConcurrentQueue<UnityWebRequest> s_Finished = new ConcurrentQueue<UnityWebRequest>();

        readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource m_Abort = new CancellationTokenSource();
        UnityWebRequestAsyncOperation m_Operation;
        WebResult m_Response;
        volatile bool m_Done;

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public int timeout { get; set; }   // seconds; 0 waits forever
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }

        public bool isDone { get { return m_Done; } }
        public long responseCode { get { return m_Done && m_Response.error == null ? m_Response.code : 0; } }
        public Result result
        {
            get
            {
                if (!m_Done) return Result.InProgress;
                if (m_Response.error != null) return Result.ConnectionError;
                return m_Response.code >= 400 ? Result.ProtocolError : Result.Success;
            }
        }

        // null on success; the transport failure, or the status line ("HTTP/1.1 404 Not Found") for an HTTP error.
        public string error
        {
            get
            {
                switch (result)
                {
                    case Result.ConnectionError: return m_Response.error;
                    case Result.ProtocolError: return "HTTP/" + m_Response.version + " " + m_Response.code + " " + m_Response.reason;
                    default: return null;
                }
            }
        }

        public void SetRequestHeader(string name, string value) { m_RequestHeaders[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            m_Operation = new UnityWebRequestAsyncOperation();
            EngineLoop.OnPhysicsStep -= FinishOperations;
            EngineLoop.OnPhysicsStep += FinishOperations;
            var headers = new Dictionary<string, string>(m_RequestHeaders, StringComparer.OrdinalIgnoreCase);
            byte[] body = uploadHandler?.data;
            if (body != null && !headers.ContainsKey("Content-Type")) headers["Content-Type"] = "application/octet-stream";
            Task.Run(async () =>
            {
                WebResult r = await Web.Send(url, method, body, headers, timeout, m_Abort.Token).ConfigureAwait(false);
                if (downloadHandler != null) downloadHandler.m_Data = r.data;
                m_Response = r;
                m_Done = true;
                s_Finished.Enqueue(this);
            });
            return m_Operation;
        }

        // On the main thread: the operation completes (isDone, completed) at a player-loop step.
        static void FinishOperations()
        {
            while (s_Finished.TryDequeue(out UnityWebRequest req)) req.m_Operation.Finish();
        }

        /// <summary>
        /// Only cancels the pending send; Unity's Dispose also disposes the attached download and
        /// upload handlers by default.
        /// </summary>
        public void Dispose() { m_Abort.Cancel(); }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { }
    }

    public class DownloadHandler
    {
        internal volatile byte[] m_Data;

        public byte[] data { get { return m_Data; } }
        public string text { get { return m_Data == null ? null : Encoding.UTF8.GetString(m_Data); } }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler
    {
        public byte[] data { get; protected set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
