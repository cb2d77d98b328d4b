// Stand-in for the Unity engine (UnityEngine.WWW.EscapeURL, WWWForm): URL escaping and form bodies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    // Only the escaping is called; requests go through UnityWebRequest.
    public sealed class WWW
    {
        /// <summary>
        /// Private here, so a WWW can never be built, unlike Unity, where new WWW(url) starts a
        /// download.
        /// </summary>
        WWW() { }

        public static string EscapeURL(string s) { return Web.Escape(s); }
    }

    // Fields only: urlencoded; once binary data is added: multipart/form-data.
    public class WWWForm
    {
        readonly List<(string name, byte[] data, string fileName, string mime)> m_Fields = new List<(string, byte[], string, string)>();
        readonly string m_Boundary = "----UnityForm" + Guid.NewGuid().ToString("N");
        bool m_Multipart;

        public void AddField(string fieldName, string value) { m_Fields.Add((fieldName, Encoding.UTF8.GetBytes(value ?? string.Empty), null, null)); }

        public void AddBinaryData(string fieldName, byte[] contents, string fileName = null, string mimeType = null)
        {
            m_Multipart = true;
            m_Fields.Add((fieldName, contents, fileName ?? fieldName + ".dat", mimeType ?? "application/octet-stream"));
        }

        public Dictionary<string, string> headers
        {
            get
            {
                return new Dictionary<string, string>
                {
                    ["Content-Type"] = m_Multipart ? "multipart/form-data; boundary=" + m_Boundary : "application/x-www-form-urlencoded"
                };
            }
        }

        public byte[] data
        {
            get
            {
                if (!m_Multipart)
                    return Encoding.UTF8.GetBytes(string.Join("&", m_Fields.Select(f => Web.Escape(f.name) + "=" + Web.Escape(Encoding.UTF8.GetString(f.data)))));
                var ms = new MemoryStream();
                void Write(string s) { byte[] b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }
                foreach (var f in m_Fields)
                {
                    Write("--" + m_Boundary + "\r\n");
                    if (f.fileName == null) Write("Content-Type: text/plain; charset=\"utf-8\"\r\nContent-Disposition: form-data; name=\"" + f.name + "\"\r\n\r\n");
                    else Write("Content-Disposition: form-data; name=\"" + f.name + "\"; filename=\"" + f.fileName + "\"\r\nContent-Type: " + f.mime + "\r\n\r\n");
                    ms.Write(f.data, 0, f.data.Length);
                    Write("\r\n");
                }
                Write("--" + m_Boundary + "--\r\n");
                return ms.ToArray();
            }
        }
    }
}
