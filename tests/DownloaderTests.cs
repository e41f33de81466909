/*
 * End-to-end tests of Downloader against TestServer, an in-process HTTP server with fixed paths,
 * and against a raw TcpListener for servers that stall or cut the body short. Each test gets a new
 * server from the constructor, which Dispose stops, and writes into a fresh folder from
 * TestEnv.NewDir. Get starts the tasks, allows 20 s for them to finish and checks that the engine
 * has stopped. Error texts are compared as built through Lang.T and Lang.F, so they follow the
 * current language. File contents are compared byte for byte with Pattern.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace LiteGet.Tests
{
    public class DownloaderTests : IDisposable
    {
        private readonly TestServer _srv = new TestServer();

        public DownloaderTests()
        {
            // as Program.Main sets it; the in-process server sleeps on pool threads
            ServicePointManager.DefaultConnectionLimit = 64;
            ThreadPool.SetMinThreads(32, 32);
            _srv.Start();
        }

        public void Dispose() { _srv.Dispose(); }

        private static Settings Opts(int retry = 0, int naming = 0, int timeout = 30)
        {
            // A concurrency of 3 means the tests with up to three links start every task at once.
            return new Settings { Retry = retry, Naming = naming, TimeoutSec = timeout, Concurrency = 3 };
        }

        private static List<DownloadTask> Tasks(params string[] urls)
        {
            // Index counts from 1. Naming modes 1 and 2 turn that index into the 002 prefix for
            // the second link.
            return urls.Select((u, i) => new DownloadTask(u, string.Empty) { Index = i + 1 }).ToList();
        }

        private static List<DownloadTask> Get(Settings s, string dir, params string[] urls)
        {
            var tasks = Tasks(urls);
            var d = new Downloader(s, dir);
            d.Start(tasks);
            // Wait returns false on timeout. After a true result, Running must also be false.
            Assert.True(d.Wait(20000));
            Assert.False(d.Running);
            return tasks;
        }

        // TestServer's bytes: i % 251, restarting every `period` bytes (/slow.bin repeats a 50,000-byte chunk)
        private static byte[] Pattern(long size, int period)
        {
            var b = new byte[size];
            // For example, with a period of 50000 the byte at index 50001 is 1 % 251 = 1. With
            // int.MaxValue the pattern never restarts, so index 300 is 300 % 251 = 49.
            for (int i = 0; i < b.Length; i++) b[i] = (byte)(i % period % 251);
            return b;
        }

        [Fact]
        public void SmallFileAndServerNamedFileComeDown()
        {
            string dir = TestEnv.NewDir();
            var t = Get(Opts(), dir, _srv.BaseUrl + "small.txt", _srv.BaseUrl + "named");
            Assert.All(t, x => Assert.Equal(DlState.Done, x.State));
            Assert.Equal("hello liteget 小文件", File.ReadAllText(Path.Combine(dir, "small.txt")));
            // The /named path holds no file name, so the name 季度报告.pdf must come from the server's
            // answer, and the task's Title follows it.
            Assert.Equal(Path.Combine(dir, "季度报告.pdf"), t[1].FilePath);
            Assert.Equal("季度报告.pdf", t[1].Title);
            Assert.True(File.Exists(t[1].FilePath));
            // A finished download leaves no .part file behind.
            Assert.Empty(Directory.GetFiles(dir, "*.part"));
        }

        [Fact]
        public void RangedFileIsSegmentedAndRangeIgnoringFileStillComesWhole()
        {
            string dir = TestEnv.NewDir();
            var t = Get(Opts(), dir, _srv.BaseUrl + "range.bin", _srv.BaseUrl + "big.bin");
            Assert.All(t, x => Assert.Equal(DlState.Done, x.State));
            // At least one Range request shows that range.bin was fetched in segments. The Referer
            // sent equals the server root.
            Assert.True(_srv.RangeRequests > 0);
            Assert.Equal(_srv.BaseUrl, _srv.LastReferer);
            Assert.Equal(Pattern(TestServer.RangeSize, int.MaxValue), File.ReadAllBytes(t[0].FilePath));
            // big.bin must still arrive complete and in order, even though the test name says its
            // server ignores Range.
            Assert.Equal(Pattern(TestServer.BigSize, int.MaxValue), File.ReadAllBytes(t[1].FilePath));
        }

        [Fact]
        public void FailuresCarryTheTableWordsAndRetryRecovers()
        {
            string dir = TestEnv.NewDir();
            var t = Get(Opts(), dir, _srv.BaseUrl + "html.jpg", _srv.BaseUrl + "missing.bin", _srv.BaseUrl + "flaky.bin");
            // With Retry 0, every one of the three links fails on its first answer.
            Assert.All(t, x => Assert.Equal(DlState.Failed, x.State));
            Assert.Equal(Lang.T("服务器返回的是网页（拦截页 / 需要登录 / 链接已失效），不是目标文件"), t[0].Error);
            Assert.Equal(Lang.F("服务器返回 {0} {1}", 404, "Not Found"), t[1].Error);
            Assert.Equal(Lang.F("服务器返回 {0} {1}", 500, "Internal Server Error"), t[2].Error);
            // Failed downloads leave nothing in the folder, not even .part files.
            Assert.Empty(Directory.GetFiles(dir));

            // How flaky.bin answers depends on the server instance, so a new one is used. With one
            // retry, the task must succeed on attempt 2.
            using (var fresh = new TestServer())
            {
                fresh.Start();
                var ok = Get(Opts(retry: 1), dir, fresh.BaseUrl + "flaky.bin")[0];
                Assert.Equal(DlState.Done, ok.State);
                Assert.Equal(2, ok.Attempt);
                Assert.Equal("recovered on retry", File.ReadAllText(ok.FilePath));
            }
        }

        [Fact]
        public void SilentOrShortServerFails()
        {
            // answers /headers with headers and then nothing, /quiet with nothing at all, /short with 10 of 1000 bytes
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Accepted clients are kept in this list so that /headers and /quiet stay open until
            // the finally block closes them.
            var held = new List<TcpClient>();
            new Thread(() =>
            {
                try
                {
                    for (;;)
                    {
                        var c = listener.AcceptTcpClient();
                        held.Add(c);
                        var s = c.GetStream();
                        var head = new StringBuilder();
                        while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)s.ReadByte());
                        // /quiet gets no reply at all, so the downloader has to give up on the
                        // connection itself.
                        if (head.ToString().Contains("/quiet")) continue;
                        byte[] h = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: 1000\r\n\r\n");
                        s.Write(h, 0, h.Length);
                        // For /short, the first 10 bytes of the header array are sent again as the
                        // body, and then the socket is closed with 990 bytes still owed.
                        if (head.ToString().Contains("/short")) { s.Write(h, 0, 10); c.Close(); }
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            try
            {
                string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
                // A 1 s timeout keeps the stalled connections from holding up the test.
                var t = Get(Opts(timeout: 1), TestEnv.NewDir(), url + "headers.bin", url + "quiet.bin", url + "short.bin");
                Assert.Equal(DlState.Failed, t[0].State);
                Assert.Equal(Lang.F("下载超时（{0} 秒没有收到数据）", 1), t[0].Error);
                Assert.Equal(Lang.T("连接服务器超时"), t[1].Error);
                Assert.Equal(Lang.F("连接被提前中断，已收到 {0} / {1}", "10 B", "1000 B"), t[2].Error);
            }
            finally
            {
                // Stopping the listener makes AcceptTcpClient throw, and the empty catch ends the
                // thread.
                listener.Stop();
                foreach (var c in held) c.Close();
            }
        }

        [Fact]
        public void PauseAndCancelKeepThePartAndLaterStartsFinish()
        {
            string dir = TestEnv.NewDir();
            var s = Opts();
            // With only one slot, small.txt waits behind slow.bin. That is why it is still Pending
            // after the pause and Skipped after the cancel.
            s.Concurrency = 1;
            var tasks = Tasks(_srv.BaseUrl + "slow.bin", _srv.BaseUrl + "small.txt");
            var d = new Downloader(s, dir);
            var slow = tasks[0];
            Action<Action> runUntilBytes = stop =>
            {
                d.Start(tasks);
                // past the first segment's share: the single stream that follows the 200 to a Range is running
                for (int i = 0; i < 400 && (slow.State != DlState.Running || slow.Received <= TestServer.SlowSize / 4); i++) Thread.Sleep(10);
                stop();
                Assert.True(d.Wait(10000));
            };

            // A pause puts the running task back to Pending and keeps both its received count and
            // its .part file.
            runUntilBytes(d.Pause);
            Assert.Equal(DlState.Pending, slow.State);
            Assert.True(slow.Received > 0);
            Assert.True(File.Exists(slow.FilePath + ".part"));
            Assert.Equal(DlState.Pending, tasks[1].State);

            // A cancel marks the running task Canceled, still keeping the .part file, and marks
            // the task that never started as Skipped.
            runUntilBytes(d.Cancel);
            Assert.Equal(DlState.Canceled, slow.State);
            Assert.Equal(Lang.T("已取消（未完成的部分保留，可继续）"), slow.Error);
            Assert.True(File.Exists(slow.FilePath + ".part"));
            Assert.Equal(DlState.Skipped, tasks[1].State);

            // A third Start continues from the .part file. The finished file must match the
            // 50,000-byte repeating pattern, and the .part file must be gone.
            d.Start(tasks);
            Assert.True(d.Wait(20000));
            Assert.All(tasks, x => Assert.Equal(DlState.Done, x.State));
            Assert.Equal(Pattern(TestServer.SlowSize, TestServer.SlowChunkBytes), File.ReadAllBytes(slow.FilePath));
            Assert.False(File.Exists(slow.FilePath + ".part"));

            // a .part left by an earlier run of the same link is continued with Range (206 → append)
            string dir2 = TestEnv.NewDir();
            // This writes the first 20000 bytes of range.bin as a .part file, so the download
            // should resume from byte 20000.
            File.WriteAllBytes(Path.Combine(dir2, "range.bin.part"), Pattern(20000, int.MaxValue));
            int before = _srv.RangeRequests;
            var r = Get(Opts(), dir2, _srv.BaseUrl + "range.bin")[0];
            Assert.Equal(DlState.Done, r.State);
            // Exactly one new Range request means the remainder came as a single appended stream,
            // not in new segments.
            Assert.Equal(before + 1, _srv.RangeRequests);
            Assert.Equal(Pattern(TestServer.RangeSize, int.MaxValue), File.ReadAllBytes(r.FilePath));
        }

        [Fact]
        public void NamingModesNewNamesAndUniqueNames()
        {
            string u = _srv.BaseUrl;
            string dir = TestEnv.NewDir();
            var keep = Tasks(u + "small.txt", u + "small.txt?again", u + "named");
            keep[2].NewName = "报告";
            var d = new Downloader(Opts(), dir);
            d.Start(keep);
            Assert.True(d.Wait(20000));
            // Both links end in small.txt, so one of them gets " (1)". Which one gets it is not
            // fixed, so the titles are sorted before comparing. The new name 报告 takes its .pdf
            // extension from the server's name.
            Assert.Equal(new[] { "small (1).txt", "small.txt", "报告.pdf" }, keep.Select(x => x.Title).OrderBy(x => x, StringComparer.Ordinal));

            // Mode 1 puts a three-digit index before the original name, and mode 2 keeps only the
            // index and the extension. Mode 3 gives a random name that keeps the extension.
            Assert.Equal("002_small.txt", Path.GetFileName(Get(Opts(naming: 1), dir, u + "named", u + "small.txt")[1].FilePath));
            Assert.Equal("002.txt", Path.GetFileName(Get(Opts(naming: 2), dir, u + "named", u + "small.txt")[1].FilePath));
            string random = Path.GetFileName(Get(Opts(naming: 3), dir, u + "small.txt")[0].FilePath);
            Assert.EndsWith(".txt", random);
            Assert.DoesNotContain("small", random);
        }
    }
}
