// Plain stand-in for the game's servers: the performance report service (CheetahPerformance's
// /agent/report, reached by its host name through http_proxy). It checks the Sign and keeps each report.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GameServer
{
    /// <summary>One accepted performance report: its fields and the parsed content.</summary>
    public sealed class PerformanceReport
    {
        public Dictionary<string, string> Fields;
        public JsonNode Content;
    }

    public sealed partial class Server
    {
        public readonly List<PerformanceReport> PerformanceReports = new List<PerformanceReport>();

        partial void MapAnalyticsRoutes()
        {
            Map("POST", "/agent/report", ReceivePerformanceReport);
        }

        /// <summary>
        /// The body is "k=v&amp;...&amp;Sign=S", unencoded; S is the upper-case MD5 of all that comes before
        /// "&amp;Sign=". The content value is JSON and may hold '&amp;', so the fields are split by name.
        /// </summary>
        private Reply ReceivePerformanceReport(Call call)
        {
            string body = call.Text;
            int at = body.LastIndexOf("&Sign=", StringComparison.Ordinal);
            if (at < 0)
            {
                return Reply.Json(new JsonObject { ["status"] = "error", ["message"] = "no Sign" }, 400);
            }
            string signed = body.Substring(0, at);
            string expected = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(signed)));
            if (body.Substring(at + "&Sign=".Length) != expected)
            {
                return Reply.Json(new JsonObject { ["status"] = "error", ["message"] = "bad Sign" }, 403);
            }

            var fields = new Dictionary<string, string>();
            int contentAt = signed.IndexOf("&content=", StringComparison.Ordinal);
            string head = contentAt < 0 ? signed : signed.Substring(0, contentAt);
            foreach (string pair in head.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) fields[pair.Substring(0, eq)] = pair.Substring(eq + 1);
            }
            JsonNode content = null;
            if (contentAt >= 0)
            {
                fields["content"] = signed.Substring(contentAt + "&content=".Length);
                content = JsonNode.Parse(fields["content"]);
            }
            PerformanceReports.Add(new PerformanceReport { Fields = fields, Content = content });
            return Reply.Json(new JsonObject { ["status"] = "ok", ["events"] = content?["list"]?.AsArray().Count ?? 0 });
        }
    }
}
