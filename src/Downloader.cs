using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;

namespace LiteGet
{
    /// <summary>
    /// 下载引擎：按设置的并发数、重试次数和超时，把一批 DownloadTask 下到保存文件夹。
    /// 先写 "&lt;名字&gt;.part"，完整后改名；暂停 / 取消保留 .part，再次 Start 用 Range 续传。
    /// 服务器支持 Range 且文件够大时分段同时下载。两个事件都在工作线程上触发。
    /// </summary>
    internal sealed class Downloader
    {
        // 至少这么大、服务器又声明 Accept-Ranges: bytes 的文件分 Parts 段同时下
        private const long SegMin = 32 * 1024;
        private const int Parts = 4;
        private static readonly string[] PageExts = { ".htm", ".html", ".shtml", ".xhtml", ".php", ".asp", ".aspx", ".jsp" };

        private readonly Settings _settings;
        private readonly string _dir;
        private readonly object _lock = new object();
        private readonly List<Ctx> _active = new List<Ctx>();
        // 本引擎已分给任务的保存路径，同名的两个任务不会写进同一个 .part
        private readonly Dictionary<string, DownloadTask> _claimed = new Dictionary<string, DownloadTask>(StringComparer.OrdinalIgnoreCase);
        private Run _run;

        // 最近一次响应的状态行和类型（--get 打印用）
        internal string LastStatus = string.Empty;
        internal string LastType = string.Empty;

        public event Action<DownloadTask> TaskChanged;
        public event Action Finished;

        public Downloader(Settings settings, string saveDir)
        {
            _settings = settings;
            _dir = saveDir;
        }

        public bool Running { get { lock (_lock) return _run != null && _run.Workers > 0; } }

        public void Start(IList<DownloadTask> tasks)
        {
            // 暂停 / 取消还在收尾时，等它结束再开新的一轮
            Run old;
            lock (_lock) old = _run;
            if (old != null && old.Stop != 0) old.Ended.WaitOne();

            var changed = new List<DownloadTask>();
            Run run;
            bool idle;
            lock (_lock)
            {
                run = _run;
                if (run == null || run.Workers == 0)
                {
                    run = _run = new Run
                    {
                        Concurrency = Math.Max(1, _settings.Concurrency),
                        Retry = Math.Max(0, _settings.Retry),
                        TimeoutSec = Math.Max(1, _settings.TimeoutSec),
                        Naming = _settings.Naming,
                    };
                }
                foreach (var t in tasks)
                {
                    if (t.State == DlState.Done || t.Removed || run.Queue.Contains(t) || run.Busy.Contains(t)) continue;
                    t.State = DlState.Pending;
                    t.Error = string.Empty;
                    t.Speed = 0;
                    run.Queue.Enqueue(t);
                    changed.Add(t);
                }
                int add = Math.Min(run.Concurrency - run.Workers, run.Queue.Count);
                if (run.Workers == 0 && add > 0) run.Watchdog = new Timer(Watch, run, 250, 250);
                for (int i = 0; i < add; i++)
                {
                    run.Workers++;
                    var th = new Thread(Work) { IsBackground = true, Name = "download" };
                    th.Start(run);
                }
                // 没有要下的任务：这一轮当场结束
                idle = run.Workers == 0;
            }
            foreach (var t in changed) Raise(t);
            if (idle) { run.Ended.Set(); RaiseFinished(); }
        }

        public void Pause() { Stop(1); }

        public void Cancel() { Stop(2); }

        public bool Wait(int ms)
        {
            Run r;
            lock (_lock) r = _run;
            return r == null || r.Ended.WaitOne(ms);
        }

        private void Stop(int mode)
        {
            lock (_lock)
            {
                if (_run == null || _run.Workers == 0) return;
                _run.Stop = mode;
                foreach (var c in _active) if (c.Run == _run) c.Abort();
            }
        }

        private void Work(object state)
        {
            var run = (Run)state;
            for (;;)
            {
                DownloadTask t;
                lock (_lock)
                {
                    if (run.Stop != 0 || run.Queue.Count == 0)
                    {
                        if (--run.Workers > 0) return;
                        break;
                    }
                    t = run.Queue.Dequeue();
                    run.Busy.Add(t);
                }
                RunTask(run, t);
                lock (_lock) run.Busy.Remove(t);
            }
            // 最后一个工作线程收尾：取消时没开始的任务记为跳过，暂停时留在等待
            List<DownloadTask> left;
            lock (_lock)
            {
                left = new List<DownloadTask>(run.Queue);
                run.Queue.Clear();
                if (run.Watchdog != null) run.Watchdog.Dispose();
            }
            foreach (var t in left)
            {
                if (run.Stop != 2) continue;
                t.State = DlState.Skipped;
                Raise(t);
            }
            run.Ended.Set();
            RaiseFinished();
        }

        private void RunTask(Run run, DownloadTask t)
        {
            for (int attempt = 1; run.Stop == 0; attempt++)
            {
                t.Attempt = attempt;
                t.State = DlState.Preparing;
                t.Error = string.Empty;
                t.Speed = 0;
                Raise(t);
                var ctx = new Ctx { Run = run, Task = t };
                lock (_lock) _active.Add(ctx);
                string error = null;
                bool final = false;
                try
                {
                    Fetch(ctx);
                }
                catch (Exception ex)
                {
                    error = Describe(ctx, ex);
                    final = ex is DlError && ((DlError)ex).Final;
                }
                finally
                {
                    lock (_lock) _active.Remove(ctx);
                }
                t.Speed = 0;
                if (error == null)
                {
                    t.State = DlState.Done;
                    Raise(t);
                    Telemetry.AddDownload();
                    return;
                }
                if (run.Stop != 0) break;
                if (final || attempt > run.Retry)
                {
                    t.Error = error;
                    t.State = DlState.Failed;
                    Raise(t);
                    return;
                }
            }
            // 暂停：回到等待并保留已收到的字节数；取消：保留 .part，可继续
            if (run.Stop == 2)
            {
                t.Error = Lang.T("已取消（未完成的部分保留，可继续）");
                t.State = DlState.Canceled;
            }
            else t.State = DlState.Pending;
            Raise(t);
        }

        // 一次尝试：取名、续传或从头下载，完整后把 .part 改成正式文件名
        private void Fetch(Ctx ctx)
        {
            DownloadTask t = ctx.Task;
            Directory.CreateDirectory(_dir);
            string path = t.FilePath;
            long from;
            HttpWebRequest req;
            HttpWebResponse resp;
            for (;;)
            {
                from = path.Length > 0 ? PartLength(path) : 0;
                resp = Open(ctx, from, out req);
                if (path.Length > 0) break;
                path = Claim(ctx, resp);
                // 同一链接之前留下的 .part：从它的末尾重新请求
                if (PartLength(path) == 0) break;
                Close(req, resp);
            }
            string part = path + ".part";
            try
            {
                bool append = from > 0 && resp.StatusCode == HttpStatusCode.PartialContent && RangeStart(resp) == from;
                if (!append && resp.StatusCode == HttpStatusCode.PartialContent) throw new DlError(Lang.T("未知错误"), false);
                if (!append) from = 0;
                long total = resp.ContentLength < 0 ? -1 : from + resp.ContentLength;
                t.Total = total;
                t.Received = from;
                t.State = DlState.Running;
                Raise(t);
                bool ranges = string.Equals(resp.Headers["Accept-Ranges"], "bytes", StringComparison.OrdinalIgnoreCase);
                if (from == 0 && ranges && total >= SegMin)
                {
                    if (!Segmented(ctx, resp, req, part, total))
                    {
                        // 分段请求得到的是整个文件（服务器不认 Range）：改用一条连接从头下
                        resp = Open(ctx, 0, out req);
                        t.Received = 0;
                        Single(ctx, resp, part, 0, total);
                    }
                }
                else Single(ctx, resp, part, from, total);
            }
            finally
            {
                Close(req, resp);
            }
            File.Move(part, path);
        }

        private void Single(Ctx ctx, HttpWebResponse resp, string part, long from, long total)
        {
            long done = 0;
            using (var f = new FileStream(part, from > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read))
                Copy(ctx, resp, f, total < 0 ? -1 : total - from, ref done);
        }

        // 分成 Parts 段同时下；第 0 段用已经打开的响应。有一段拿到 200 时返回 false
        private bool Segmented(Ctx ctx, HttpWebResponse first, HttpWebRequest firstReq, string part, long total)
        {
            long size = total / Parts;
            var done = new long[Parts];
            var threads = new Thread[Parts];
            Exception error = null;
            bool fallback = false;
            using (var f = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) f.SetLength(total);
            for (int i = 0; i < Parts; i++)
            {
                int k = i;
                long start = k * size, len = k == Parts - 1 ? total - start : size;
                threads[k] = new Thread(() =>
                {
                    HttpWebRequest req = firstReq;
                    HttpWebResponse r = null;
                    try
                    {
                        r = k == 0 ? first : Open(ctx, start, out req, false);
                        if (k > 0 && (r.StatusCode != HttpStatusCode.PartialContent || RangeStart(r) != start))
                        {
                            fallback = true;
                            ctx.Abort();
                            return;
                        }
                        using (var f = new FileStream(part, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                        {
                            f.Position = start;
                            Copy(ctx, r, f, len, ref done[k]);
                        }
                    }
                    catch (Exception ex)
                    {
                        lock (done) if (error == null) error = ex;
                        ctx.Abort();
                    }
                    finally
                    {
                        // 206 的响应可能一直发到文件末尾：读够本段就断开
                        Close(req, r);
                    }
                }) { IsBackground = true };
                threads[k].Start();
            }
            foreach (var th in threads) th.Join();

            // 只保留从头连续的部分，下次从它的末尾续传
            long prefix = 0;
            for (int i = 0; i < Parts; i++)
            {
                prefix += done[i];
                if (done[i] < (i == Parts - 1 ? total - i * size : size)) break;
            }
            if (prefix == total) return true;
            if (fallback && !ctx.TimedOut && ctx.Run.Stop == 0)
            {
                // 清空而不删：这时暂停，.part 照样留着（从头续传）
                File.WriteAllBytes(part, new byte[0]);
                ctx.Reset();
                return false;
            }
            using (var f = new FileStream(part, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) f.SetLength(prefix);
            ctx.Task.Received = prefix;
            throw error ?? new OperationCanceledException();
        }

        // 从响应读 len 个字节（-1 = 读到流结束），done 记已写的字节
        private void Copy(Ctx ctx, HttpWebResponse resp, Stream to, long len, ref long done)
        {
            var buf = new byte[65536];
            Stream s = resp.GetResponseStream();
            while (len < 0 || done < len)
            {
                int want = len < 0 ? buf.Length : (int)Math.Min(buf.Length, len - done);
                int n;
                try { n = s.Read(buf, 0, want); }
                catch (IOException ex) when (!ctx.Aborted) { throw new DlError(Lang.F("网络连接失败（{0}）", ex.Message), false); }
                if (n <= 0) break;
                to.Write(buf, 0, n);
                done += n;
                Progress(ctx, n);
            }
            if (ctx.Aborted) throw new OperationCanceledException();
            if (len >= 0 && done < len)
                throw new DlError(Lang.F("连接被提前中断，已收到 {0} / {1}", Names.FmtSize(ctx.Task.Received), Names.FmtSize(ctx.Task.Total)), false);
        }

        private HttpWebResponse Open(Ctx ctx, long from, out HttpWebRequest req, bool main = true)
        {
            var uri = new Uri(ctx.Task.Url);
            req = (HttpWebRequest)WebRequest.Create(uri);
            // 很多站点的 CDN 防盗链：带上本站首页作 Referer
            req.Referer = uri.Scheme + "://" + uri.Authority + "/";
            // 超时由看门狗按 TimeoutSec 判定
            req.Timeout = Timeout.Infinite;
            req.ReadWriteTimeout = Timeout.Infinite;
            if (from > 0) req.AddRange(from);
            ctx.Add(req);
            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError && ex.Response is HttpWebResponse)
            {
                var r = (HttpWebResponse)ex.Response;
                Seen(r);
                r.Close();
                throw new DlError(Lang.F("服务器返回 {0} {1}", (int)r.StatusCode, r.StatusDescription), false);
            }
            ctx.GotHeaders = true;
            ctx.Last = Environment.TickCount;
            if (main) Seen(resp);
            string type = resp.ContentType ?? string.Empty;
            if (type.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) && !AsksPage(uri))
            {
                Close(req, resp);
                throw new DlError(Lang.T("服务器返回的是网页（拦截页 / 需要登录 / 链接已失效），不是目标文件"), true);
            }
            return resp;
        }

        private void Seen(HttpWebResponse r)
        {
            LastStatus = (int)r.StatusCode + " " + r.StatusDescription;
            LastType = r.ContentType ?? string.Empty;
        }

        // 链接本身要的就是网页（.html 之类，或以 / 结尾）时，text/html 不算错
        private static bool AsksPage(Uri uri)
        {
            string p = uri.AbsolutePath;
            if (p.EndsWith("/")) return true;
            string seg = p.Substring(p.LastIndexOf('/') + 1);
            int dot = seg.LastIndexOf('.');
            return dot >= 0 && Array.IndexOf(PageExts, seg.Substring(dot).ToLowerInvariant()) >= 0;
        }

        // 定名：服务器给的名字 / 链接末段 / 主机名；清单里的新名字优先；再按命名方式，最后在保存文件夹里去重
        private string Claim(Ctx ctx, HttpWebResponse resp)
        {
            DownloadTask t = ctx.Task;
            Uri uri = resp.ResponseUri;
            string name = Names.Sanitize(FromDisposition(resp.Headers["Content-Disposition"]));
            if (name.Length == 0)
            {
                string p = uri.AbsolutePath;
                name = Names.Sanitize(Uri.UnescapeDataString(p.Substring(p.LastIndexOf('/') + 1)));
            }
            if (name.Length == 0) name = Names.Sanitize(uri.Host);
            string given = Names.Sanitize(t.NewName);
            if (given.Length > 0) name = Path.HasExtension(given) ? given : given + Path.GetExtension(name);
            string ext = Path.GetExtension(name);
            string index = t.Index.ToString("000", CultureInfo.InvariantCulture);
            if (ctx.Run.Naming == 1) name = index + "_" + name;
            else if (ctx.Run.Naming == 2) name = index + ext;
            else if (ctx.Run.Naming == 3) name = Guid.NewGuid().ToString("N").Substring(0, 12) + ext;
            string stem = Path.GetFileNameWithoutExtension(name);
            string path;
            lock (_lock)
            {
                path = Names.Unique(_dir, name);
                DownloadTask owner;
                for (int i = 1; _claimed.TryGetValue(path, out owner) && owner != t; i++)
                    path = Names.Unique(_dir, stem + " (" + i + ")" + ext);
                _claimed[path] = t;
            }
            t.FilePath = path;
            t.Title = Path.GetFileName(path);
            return path;
        }

        // Content-Disposition 里的 filename* (RFC 5987) 或 filename，百分号编码按 UTF-8 解开
        private static string FromDisposition(string h)
        {
            if (string.IsNullOrEmpty(h)) return string.Empty;
            string v = Param(h, "filename*=");
            if (v.Length > 0)
            {
                int q = v.IndexOf("''", StringComparison.Ordinal);
                if (q >= 0) v = v.Substring(q + 2);
            }
            else v = Param(h, "filename=");
            try { return Uri.UnescapeDataString(v); }
            catch { return v; }
        }

        private static string Param(string h, string key)
        {
            int i = h.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return string.Empty;
            string v = h.Substring(i + key.Length);
            int semi = v.IndexOf(';');
            if (semi >= 0) v = v.Substring(0, semi);
            return v.Trim().Trim('"');
        }

        // "bytes 30000-49999/50000" 的起点；没有时 -1
        private static long RangeStart(HttpWebResponse r)
        {
            string cr = r.Headers["Content-Range"] ?? string.Empty;
            int sp = cr.IndexOf(' '), dash = cr.IndexOf('-');
            long v;
            if (sp < 0 || dash < sp) return -1;
            return long.TryParse(cr.Substring(sp + 1, dash - sp - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : -1;
        }

        private static long PartLength(string path)
        {
            var fi = new FileInfo(path + ".part");
            return fi.Exists ? fi.Length : 0;
        }

        private static void Close(HttpWebRequest req, HttpWebResponse resp)
        {
            try { if (req != null) req.Abort(); } catch { }
            try { if (resp != null) resp.Close(); } catch { }
        }

        private void Progress(Ctx ctx, int n)
        {
            DownloadTask t = ctx.Task;
            Interlocked.Add(ref t.Received, n);
            int now = Environment.TickCount;
            ctx.Last = now;
            bool show = false;
            lock (ctx)
            {
                ctx.SpeedBytes += n;
                if (now - ctx.SpeedAt >= 500)
                {
                    t.Speed = ctx.SpeedBytes * 1000.0 / (now - ctx.SpeedAt);
                    ctx.SpeedBytes = 0;
                    ctx.SpeedAt = now;
                }
                if (now - ctx.ShownAt >= 200) { ctx.ShownAt = now; show = true; }
            }
            if (show) Raise(t);
        }

        // 看门狗：TimeoutSec 秒没有收到一个字节就断开这次尝试
        private void Watch(object state)
        {
            var run = (Run)state;
            lock (_lock)
            {
                foreach (var c in _active)
                {
                    if (c.Run != run || c.TimedOut || Environment.TickCount - c.Last <= run.TimeoutSec * 1000) continue;
                    c.TimedOut = true;
                    c.Abort();
                }
            }
        }

        private static string Describe(Ctx ctx, Exception ex)
        {
            if (ctx.TimedOut)
                return ctx.GotHeaders ? Lang.F("下载超时（{0} 秒没有收到数据）", ctx.Run.TimeoutSec) : Lang.T("连接服务器超时");
            if (ex is DlError) return ex.Message;
            if (ex is UnauthorizedAccessException) return Lang.T("没有权限写入文件");
            var w = ex as WebException;
            if (w != null && w.Status == WebExceptionStatus.Timeout) return Lang.T("连接服务器超时");
            if (w != null) return Lang.F("网络连接失败（{0}）", w.Message);
            return Lang.T("未知错误");
        }

        private void Raise(DownloadTask t)
        {
            var h = TaskChanged;
            if (h == null) return;
            try { h(t); } catch { }
        }

        private void RaiseFinished()
        {
            var h = Finished;
            if (h == null) return;
            try { h(); } catch { }
        }

        private sealed class Run
        {
            public readonly Queue<DownloadTask> Queue = new Queue<DownloadTask>();
            public readonly HashSet<DownloadTask> Busy = new HashSet<DownloadTask>();
            public readonly ManualResetEvent Ended = new ManualResetEvent(false);
            public int Workers, Concurrency, Retry, TimeoutSec, Naming;
            public Timer Watchdog;
            // 0 运行 / 1 暂停 / 2 取消
            public volatile int Stop;
        }

        // 一个任务的一次尝试：它的请求（暂停、取消、超时时一起断开）和进度计量
        private sealed class Ctx
        {
            public Run Run;
            public DownloadTask Task;
            public volatile int Last = Environment.TickCount;
            public volatile bool GotHeaders, TimedOut, Aborted;
            public int ShownAt, SpeedAt = Environment.TickCount;
            public long SpeedBytes;
            private readonly List<HttpWebRequest> _reqs = new List<HttpWebRequest>();

            public void Add(HttpWebRequest r)
            {
                lock (_reqs)
                {
                    _reqs.Add(r);
                    if (Aborted) r.Abort();
                }
            }

            public void Abort()
            {
                lock (_reqs)
                {
                    Aborted = true;
                    foreach (var r in _reqs) try { r.Abort(); } catch { }
                }
            }

            public void Reset()
            {
                lock (_reqs)
                {
                    _reqs.Clear();
                    Aborted = Run.Stop != 0 || TimedOut;
                }
            }
        }

        private sealed class DlError : Exception
        {
            // true = 重试也没用（例如拿到的是网页）
            public readonly bool Final;
            public DlError(string message, bool final) : base(message) { Final = final; }
        }
    }
}
