/*
 * Keeps a per-install record of usage counts and sends install and download events to a
 * configurable server. The config is loaded lazily once from a JSON file beside the executable,
 * and an environment variable can override the endpoint. AddDownload counts finished downloads in
 * memory, and Report folds that count into a JSON state file. Start calls Report in the background
 * after a delay, Stop calls it on exit with a bounded wait, and RunOnce calls it in the
 * foreground. Report does all of its state-file work under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LiteGet
{
    /// <summary>
    /// 上报 / 版本策略的服务端配置。exe 旁的 BatchDownload.report.json 可覆盖，键名同字段（首字母小写）。
    /// </summary>
    internal sealed class TelemetryConfig
    {
        /// <summary>
        /// These defaults apply when no config file exists or it fails to load; the paths are
        /// appended to Endpoint as they stand.
        /// </summary>
        public string Endpoint = "https://batchdownload.example";
        public string VersionPath = "/app/version";
        public string ReportPath = "/app/report";
        public int StartupDelayMs = 3000;
        public bool Enabled = true;
        public bool CheckVersion = true;
    }

    /// <summary>
    /// 安装 / 下载量上报。协议：POST {Endpoint}{ReportPath}，JSON
    ///   {"event":"install"|"downloads","install_id":…,"name":"BatchDownload","version":…,"count":N}
    /// 服务端 2xx 即成功。状态（安装 id、是否已报、已报/待报下载量、上次结果）存在 StatePath。
    /// </summary>
    internal static class Telemetry
    {
        public const string ConfigFileName = "BatchDownload.report.json";
        private const int TimeoutMs = 5000;
        private static readonly object _configLock = new object();
        private static readonly object _stateLock = new object();
        private static readonly object _logLock = new object();
        private static TelemetryConfig _config;
        private static string _configSource = string.Empty;
        // 本进程里下载完成、还没并入状态文件的个数
        private static int _pending;

        public static string ConfigPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName); } }
        public static string StatePath { get { return Path.Combine(Settings.Dir, "report-state.json"); } }
        public static string LogPath { get { return Path.Combine(Settings.Dir, "report.log"); } }

        public static TelemetryConfig Config
        {
            get
            {
                lock (_configLock)
                {
                    // Loaded on first access only; later edits to the file are seen only after
                    // ResetConfigCache.
                    if (_config == null) _config = LoadConfig(out _configSource);
                    return _config;
                }
            }
        }

        /// <summary>
        /// Reading Config first forces the lazy load so the source text is filled in. Monitor locks
        /// are reentrant, so the nested lock inside Config does not block.
        /// </summary>
        public static string ConfigSource { get { lock (_configLock) { var c = Config; return _configSource; } } }
        public static string Endpoint { get { return Config.Endpoint; } }

        public static void ResetConfigCache() { lock (_configLock) _config = null; }

        public static bool VersionCheckAllowed
        {
            get
            {
                // The environment switch turns off only the version check; Enabled=false turns off
                // both the check and reporting.
                if (Environment.GetEnvironmentVariable("BATCHDOWNLOAD_NO_VERSION_CHECK") == "1") return false;
                return Config.Enabled && Config.CheckVersion;
            }
        }

        private static TelemetryConfig LoadConfig(out string source)
        {
            var c = new TelemetryConfig();
            var path = ConfigPath;
            source = "内置默认值（没有 " + path + "）";
            try
            {
                if (File.Exists(path))
                {
                    // A value that is not a JSON object throws here and lands in the catch, which
                    // discards any fields already copied.
                    var o = Json.Parse(File.ReadAllText(path, Encoding.UTF8));
                    c.Endpoint = Json.GetString(o, "endpoint", c.Endpoint);
                    c.VersionPath = Json.GetString(o, "versionPath", c.VersionPath);
                    c.ReportPath = Json.GetString(o, "reportPath", c.ReportPath);
                    // A missing or unparsable value keeps the default; zero or a negative delay
                    // makes Start skip waiting.
                    c.StartupDelayMs = Json.GetInt(o, "startupDelayMs", c.StartupDelayMs);
                    c.Enabled = Json.GetBool(o, "enabled", c.Enabled);
                    c.CheckVersion = Json.GetBool(o, "checkVersion", c.CheckVersion);
                    source = path;
                }
            }
            catch (Exception ex)
            {
                c = new TelemetryConfig();
                source = "内置默认值（" + path + " 读取失败：" + Describe(ex) + "）";
            }
            var env = Environment.GetEnvironmentVariable("BATCHDOWNLOAD_REPORT_URL");
            // The environment variable replaces the endpoint even when the file failed to load.
            if (!string.IsNullOrEmpty(env)) c.Endpoint = env;
            c.Endpoint = c.Endpoint.TrimEnd('/');
            return c;
        }

        /// <summary>带时间戳追加一行到 LogPath，从不抛异常。</summary>
        public static void Log(string text)
        {
            try
            {
                lock (_logLock)
                {
                    Directory.CreateDirectory(Settings.Dir);
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch { }
        }

        /// <summary>一行原因：HTTP 状态码和说明、WebException 状态，或异常消息。</summary>
        public static string Describe(Exception ex)
        {
            if (ex == null) return string.Empty;
            string s;
            var we = ex as WebException;
            var resp = we == null ? null : we.Response as HttpWebResponse;
            // An HTTP error response gives its status code and description. A WebException without
            // a response, such as a timeout, gives its Status name and message.
            if (resp != null) s = "HTTP " + (int)resp.StatusCode + " " + resp.StatusDescription;
            else if (we != null) s = we.Status + ": " + we.Message;
            else s = ex.Message;
            return s.Replace("\r", " ").Replace("\n", " ");
        }

        public static bool TryGetJson(string path, string query, out Dictionary<string, object> obj, out string message)
        {
            obj = null;
            string text;
            // A transport failure or a non-2xx status returns false with its reason; a 2xx body
            // that is not a JSON object fails separately below.
            try { text = Http(Endpoint + path + "?" + query, null); }
            catch (Exception ex) { message = Describe(ex); return false; }
            try { obj = Json.Parse(text); }
            catch (Exception ex) { message = "响应不是 JSON 对象：" + Describe(ex); return false; }
            message = "ok";
            return true;
        }

        // postJson 为 null 时 GET，否则 POST；非 2xx 抛 WebException
        private static string Http(string url, string postJson)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            req.UserAgent = "BatchDownload/" + AppInfo.Number;
            if (postJson != null)
            {
                var bytes = Encoding.UTF8.GetBytes(postJson);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.ContentLength = bytes.Length;
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            // GetResponse throws WebException for a non-2xx status, so returning a body here means
            // success.
            using (var resp = req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return r.ReadToEnd();
        }

        /// <summary>引擎每完成一个任务调用一次；只加计数，不抛不阻塞。</summary>
        public static void AddDownload()
        {
            // Atomic, so concurrent download threads each add exactly one; the total waits for the
            // next Report to pick it up.
            Interlocked.Increment(ref _pending);
        }

        /// <summary>启动后延迟 StartupDelayMs，在后台报该报的（安装、上次没报出去的下载量）。</summary>
        public static void Start()
        {
            try
            {
                // With reporting off nothing is scheduled. Stop also returns early then, so this
                // session's in-memory count is never written out.
                if (!Config.Enabled) { Log("上报未启用，跳过"); return; }
                int delay = Config.StartupDelayMs;
                // The task is not awaited, and any exception inside it is caught and only logged.
                Task.Run(async () =>
                {
                    try
                    {
                        if (delay > 0) await Task.Delay(delay).ConfigureAwait(false);
                        // With install=true and force=false, the install is sent only if the state
                        // file does not yet record it, plus any pending downloads.
                        Report(true, false, null);
                    }
                    catch (Exception ex) { Log("上报异常（已忽略）：" + Describe(ex)); }
                });
            }
            catch (Exception ex) { Log("启动上报失败（已忽略）：" + Describe(ex)); }
        }

        /// <summary>退出时在后台报待报下载量，最多等 ms 毫秒。</summary>
        public static void Stop(int ms)
        {
            try
            {
                if (!Config.Enabled) return;
                var t = Task.Run(() =>
                {
                    try { Report(false, false, null); }
                    catch (Exception ex) { Log("退出上报异常（已忽略）：" + Describe(ex)); }
                });
                // Waits at most ms milliseconds; a send still running after that is not waited
                // for.
                t.Wait(ms);
            }
            catch { }
        }

        /// <summary>`--report-once [--force]`：立刻上报并打印结果；0 成功，1 失败。</summary>
        public static int RunOnce(string[] args)
        {
            try
            {
                // IndexOf > 0 accepts --force anywhere after the first argument, which is the
                // command itself.
                bool force = Array.IndexOf(args, "--force") > 0;
                Console.WriteLine("配置文件 : " + ConfigSource);
                Console.WriteLine("上报地址 : " + Endpoint + Config.ReportPath);
                Console.WriteLine("状态文件 : " + StatePath);
                if (!Config.Enabled)
                {
                    Console.WriteLine("结果     : 上报已关闭（enabled=false）");
                    return 1;
                }
                // Console.WriteLine is the say callback, so Send prints the request body and the
                // server's answer.
                return Report(true, force, Console.WriteLine) ? 0 : 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("结果     : 异常 " + Describe(ex));
                return 1;
            }
        }

        /// <summary>`--report-status`：打印状态文件，不联网。</summary>
        public static int ShowStatus(string[] args)
        {
            Console.WriteLine("状态文件 : " + StatePath + (File.Exists(StatePath) ? "" : "（还没有）"));
            // A missing or corrupt file yields an empty dictionary, so each line shows its
            // placeholder; nothing is sent.
            var st = LoadState();
            Console.WriteLine("安装 id  : " + Json.GetString(st, "install_id", "(未生成)"));
            Console.WriteLine("安装上报 : " + (Json.GetBool(st, "install_reported", false) ? "已上报" : "未上报"));
            Console.WriteLine("已报下载 : " + Json.GetInt(st, "downloads_sent", 0));
            Console.WriteLine("待报下载 : " + Json.GetInt(st, "downloads_pending", 0));
            Console.WriteLine("上次结果 : " + Json.GetString(st, "last_result", "(无)"));
            Console.WriteLine("上次时间 : " + Json.GetString(st, "last_time", "(无)"));
            return 0;
        }

        // 报该报的：install 为真且未报过（或 force）时报安装；有待报下载量时报下载量。结果进日志和状态文件。
        private static bool Report(bool install, bool force, Action<string> say)
        {
            lock (_stateLock)
            {
                // The whole read-modify-write of the state file runs under _stateLock, so a
                // startup report and an exit report in this process cannot merge the same counts
                // twice.
                var st = LoadState();
                string id = Json.GetString(st, "install_id", "");
                // The install id is created on the first report and stored by SaveState below.
                if (id.Length == 0) st["install_id"] = id = Guid.NewGuid().ToString("N");
                // Exchange takes the in-memory count and zeroes it in one step, so downloads that
                // finish meanwhile wait for the next report. Example: 4 pending on file plus 3 in
                // memory gives 7.
                int pending = Json.GetInt(st, "downloads_pending", 0) + Interlocked.Exchange(ref _pending, 0);
                // The merged count is stored before sending, so a failed send still leaves it on
                // disk for the next attempt.
                st["downloads_pending"] = pending;
                bool ok = true, due = install && (force || !Json.GetBool(st, "install_reported", false));
                if (due)
                {
                    ok = Send(st, "install", id, 0, say);
                    if (ok) st["install_reported"] = true;
                }
                if (pending > 0)
                {
                    // The download report is tried even if the install report just failed; ok ends
                    // false if either one failed.
                    bool sent = Send(st, "downloads", id, pending, say);
                    if (sent)
                    {
                        st["downloads_sent"] = Json.GetInt(st, "downloads_sent", 0) + pending;
                        st["downloads_pending"] = 0;
                    }
                    ok &= sent;
                }
                else if (!due && say != null) say("发送     : 无（安装已上报，没有待报下载量）");
                // State is saved whether or not the sends succeeded, keeping last_result and any
                // unsent count.
                SaveState(st);
                return ok;
            }
        }

        private static bool Send(Dictionary<string, object> st, string evt, string id, int count, Action<string> say)
        {
            var body = Json.Write(new Dictionary<string, object>
            {
                { "event", evt }, { "install_id", id }, { "name", "BatchDownload" },
                { "version", AppInfo.Number }, { "count", count },
            });
            bool ok;
            string answer;
            // Any failure, non-2xx included, becomes a false result with its described reason
            // instead of an exception.
            try { answer = Http(Endpoint + Config.ReportPath, body).Trim(); ok = true; }
            catch (Exception ex) { answer = Describe(ex); ok = false; }
            // Example: a successful send of 5 downloads reads "downloads 5 → 成功 " followed by the
            // server's trimmed reply.
            string result = evt + (evt == "downloads" ? " " + count : "") + " → " + (ok ? "成功 " : "失败 ") + answer;
            st["last_result"] = result;
            st["last_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Log("上报 " + result);
            if (say != null) { say("发送     : " + body); say("服务端   : " + (ok ? answer : "失败 - " + answer)); }
            return ok;
        }

        private static Dictionary<string, object> LoadState()
        {
            // A missing file starts fresh silently. A corrupt one is logged and also starts fresh,
            // which means a new install id and another install report.
            try { if (File.Exists(StatePath)) return Json.Parse(File.ReadAllText(StatePath, Encoding.UTF8)); }
            catch (Exception ex) { Log("状态文件损坏，重新开始：" + Describe(ex)); }
            return new Dictionary<string, object>();
        }

        private static void SaveState(Dictionary<string, object> st)
        {
            try
            {
                Directory.CreateDirectory(Settings.Dir);
                // Write failures are logged and swallowed, so the next LoadState reads the
                // previous file.
                File.WriteAllText(StatePath, Json.Write(st), new UTF8Encoding(false));
            }
            catch (Exception ex) { Log("写状态文件失败：" + Describe(ex)); }
        }
    }
}
