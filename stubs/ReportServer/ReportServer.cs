// Stand-in for the vendor's report / version server (the real one cannot be had here). It listens on
// 127.0.0.1 only and speaks the protocol BatchDownload's Telemetry and VersionCheck use:
//   GET  /app/version?name=&version=  → ok, latest_version, min_version, download_url, message and
//                                       upgrade_required (asked version below --min, by its own comparison)
//   POST /app/report  {"event":"install"|"downloads","install_id","name","version","count"}
//                                     → keeps install ids and download counts in memory, prints each report
// Run: mono ReportServer.exe --port 8765 --min 1.0.0 [--latest V] [--download-url U] [--message M]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ReportServerStub
{
    public sealed class ReportServer : IDisposable
    {
        public const string VersionPath = "/app/version";
        public const string ReportPath = "/app/report";
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private readonly HashSet<string> _installIds = new HashSet<string>();
        private readonly Dictionary<string, long> _downloads = new Dictionary<string, long>();
        private readonly string _min, _latest, _downloadUrl, _message;
        private int _installReports;

        // port 0 = a free port
        public ReportServer(int port, string min, string latest, string downloadUrl, string message)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            _min = min ?? "";
            _latest = string.IsNullOrEmpty(latest) ? _min : latest;
            _downloadUrl = downloadUrl ?? "";
            _message = message ?? "";
        }

        public int Port { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port; } }
        public int InstallReports { get { lock (_lock) return _installReports; } }
        public int InstallIds { get { lock (_lock) return _installIds.Count; } }

        public long Downloads
        {
            get { lock (_lock) { long n = 0; foreach (var v in _downloads.Values) n += v; return n; } }
        }

        public void Start()
        {
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            var t = new Thread(Loop) { IsBackground = true };
            t.Start();
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch { }
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                try { Handle(ctx); }
                catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
                finally { try { ctx.Response.Close(); } catch { } }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var answer = new Dictionary<string, object>();
            int status = 200;
            if (req.HttpMethod == "GET" && req.Url.AbsolutePath == VersionPath)
            {
                string asked = req.QueryString["version"];
                if (string.IsNullOrEmpty(asked)) { status = 400; answer["ok"] = false; answer["error"] = "version missing"; }
                else
                {
                    answer["ok"] = true;
                    answer["name"] = req.QueryString["name"] ?? "";
                    answer["latest_version"] = _latest;
                    answer["min_version"] = _min;
                    answer["download_url"] = _downloadUrl;
                    answer["message"] = _message;
                    answer["upgrade_required"] = _min.Length > 0 && Older(asked, _min);
                }
                Console.WriteLine("version: " + req.QueryString["name"] + " " + asked + " -> upgrade_required=" + (answer.ContainsKey("upgrade_required") ? answer["upgrade_required"] : "-"));
            }
            else if (req.HttpMethod == "POST" && req.Url.AbsolutePath == ReportPath)
            {
                string body;
                using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                Console.WriteLine("report: " + body);
                Dictionary<string, object> rep = null;
                try { rep = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body); } catch { }
                object evt, id, count;
                if (rep == null || !rep.TryGetValue("event", out evt) || !rep.TryGetValue("install_id", out id) || id == null)
                {
                    status = 400; answer["ok"] = false; answer["error"] = "event and install_id required";
                }
                else lock (_lock)
                {
                    string key = id.ToString();
                    if ((evt as string) == "install") { _installIds.Add(key); _installReports++; }
                    else if ((evt as string) == "downloads" && rep.TryGetValue("count", out count))
                    {
                        long had;
                        _downloads.TryGetValue(key, out had);
                        _downloads[key] = had + Convert.ToInt64(count);
                    }
                    else { status = 400; answer["error"] = "unknown event"; }
                    answer["ok"] = status == 200;
                    answer["installs"] = _installIds.Count;
                    long mine;
                    _downloads.TryGetValue(key, out mine);
                    answer["downloads"] = mine;
                }
            }
            else { status = 404; answer["ok"] = false; answer["error"] = "not found"; }

            var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(answer));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        // asked < min? Every run of digits is a number; missing ones count as 0.
        public static bool Older(string asked, string min)
        {
            var a = Numbers(asked);
            var b = Numbers(min);
            for (int i = 0; i < Math.Max(a.Count, b.Count); i++)
            {
                long x = i < a.Count ? a[i] : 0, y = i < b.Count ? b[i] : 0;
                if (x != y) return x < y;
            }
            return false;
        }

        private static List<long> Numbers(string v)
        {
            var list = new List<long>();
            long n = -1;
            foreach (char c in v + ".")
            {
                if (char.IsDigit(c)) n = (n < 0 ? 0 : n * 10) + (c - '0');
                else if (n >= 0) { list.Add(n); n = -1; }
            }
            return list;
        }

        public static int Main(string[] args)
        {
            int port = 8765;
            string min = "", latest = "", url = "", message = "";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--min": min = args[i + 1]; break;
                    case "--latest": latest = args[i + 1]; break;
                    case "--download-url": url = args[i + 1]; break;
                    case "--message": message = args[i + 1]; break;
                    default: Console.WriteLine("unknown argument " + args[i]); return 2;
                }
            }
            var server = new ReportServer(port, min, latest, url, message);
            server.Start();
            Console.WriteLine("ReportServer on " + server.BaseUrl + " (min " + min + ", latest " + server._latest + ")");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
