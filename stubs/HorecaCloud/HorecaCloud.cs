// STAND-IN: a small local replacement for the HORECA OS cloud server that WebRepSyncService talks to
// (web_sync_url, web_command_url, X-API-Key). It is not the real server: it keeps what it receives as
// files in its data folder and queues commands in memory, written from the service's calls alone.
// Usage: mono HorecaCloud.exe PORT API_KEY DATA_FOLDER
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace HorecaCloud
{
    public static class Program
    {
        private static string _apiKey;
        private static string _dataDir;
        private static int _nextCommandId = 1;
        private static readonly List<Dictionary<string, object>> _queue = new List<Dictionary<string, object>>();
        private static readonly JavaScriptSerializer _serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public static void Main(string[] args)
        {
            int port = Convert.ToInt32(args[0]);
            _apiKey = args[1];
            _dataDir = args[2];
            Directory.CreateDirectory(Path.Combine(_dataDir, "received"));
            Directory.CreateDirectory(Path.Combine(_dataDir, "results"));

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"HorecaCloud stand-in listening on http://127.0.0.1:{port}/");
            while (true)
            {
                var ctx = listener.GetContext();
                int status;
                try { status = Handle(ctx.Request, ctx.Response); }
                catch (Exception ex) { status = Send(ctx.Response, 500, new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } }); }
                Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.PathAndQuery} {status}");
            }
        }

        private static int Handle(HttpListenerRequest req, HttpListenerResponse resp)
        {
            string path = req.Url.AbsolutePath.TrimEnd('/');
            if (path == "" || path == "/health")
                return Send(resp, 200, new Dictionary<string, object> { { "ok", true }, { "service", "HorecaCloud stand-in" } });
            if (!path.StartsWith("/api/"))
                return Send(resp, 404, new Dictionary<string, object> { { "ok", false }, { "error", "Not Found" } });
            if (req.Headers["X-API-Key"] != _apiKey)
                return Send(resp, 401, new Dictionary<string, object> { { "ok", false }, { "error", "Invalid API key" } });

            if (path == "/api/loyalty/ping")
                return Send(resp, 200, new Dictionary<string, object> { { "ok", true }, { "pong", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") } });

            if (path == "/api/loyalty/sync-cards" || path == "/api/rk7-sync/push-data")
            {
                if (req.HttpMethod != "POST")
                    return Send(resp, 405, new Dictionary<string, object> { { "ok", false }, { "error", "Method Not Allowed" } });
                var body = ReadBody(req);
                if (body == null)
                    return Send(resp, 400, new Dictionary<string, object> { { "ok", false }, { "error", "Invalid JSON" } });
                string name = path.Substring(path.LastIndexOf('/') + 1);
                string received = Path.Combine(_dataDir, "received");
                int n = Directory.GetFiles(received, name + "-*.json").Length + 1;
                File.WriteAllText(Path.Combine(received, $"{name}-{n}.json"), _serializer.Serialize(body), Encoding.UTF8);
                var counts = body.Where(kv => kv.Value is System.Collections.ICollection && !(kv.Value is IDictionary<string, object>))
                    .ToDictionary(kv => kv.Key, kv => (object)((System.Collections.ICollection)kv.Value).Count);
                return Send(resp, 200, new Dictionary<string, object> { { "ok", true }, { "received", counts } });
            }

            const string commands = "/api/loyalty/service-commands";
            if (path == commands && req.HttpMethod == "POST")
            {
                var body = ReadBody(req);
                if (body == null || !body.ContainsKey("restaurant_id") || !body.ContainsKey("command"))
                    return Send(resp, 400, new Dictionary<string, object> { { "ok", false }, { "error", "restaurant_id and command are required" } });
                body["id"] = _nextCommandId++;
                _queue.Add(body);
                return Send(resp, 200, new Dictionary<string, object> { { "ok", true }, { "id", body["id"] } });
            }
            if (path == commands + "/pending")
            {
                string restaurant = req.QueryString["restaurant_id"];
                var pending = _queue.Where(c => Convert.ToString(c["restaurant_id"]) == restaurant).ToList();
                _queue.RemoveAll(pending.Contains);
                return Send(resp, 200, new Dictionary<string, object> { { "commands", pending } });
            }
            if (path.StartsWith(commands + "/") && path.EndsWith("/result") && req.HttpMethod == "POST")
            {
                string id = path.Substring(commands.Length + 1, path.Length - commands.Length - 1 - "/result".Length);
                var body = ReadBody(req);
                if (body == null)
                    return Send(resp, 400, new Dictionary<string, object> { { "ok", false }, { "error", "Invalid JSON" } });
                File.WriteAllText(Path.Combine(_dataDir, "results", id + ".json"), _serializer.Serialize(body), Encoding.UTF8);
                return Send(resp, 200, new Dictionary<string, object> { { "ok", true } });
            }
            return Send(resp, 404, new Dictionary<string, object> { { "ok", false }, { "error", "Not Found" } });
        }

        private static Dictionary<string, object> ReadBody(HttpListenerRequest req)
        {
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
            {
                try { return _serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()); }
                catch { return null; }
            }
        }

        private static int Send(HttpListenerResponse resp, int status, object obj)
        {
            byte[] b = Encoding.UTF8.GetBytes(_serializer.Serialize(obj));
            resp.StatusCode = status;
            resp.ContentType = "application/json; charset=utf-8";
            resp.ContentLength64 = b.Length;
            resp.OutputStream.Write(b, 0, b.Length);
            resp.Close();
            return status;
        }
    }
}
