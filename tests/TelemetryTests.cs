/*
 * Exercises Telemetry reporting and VersionCheck against an in-process ReportServer whose address
 * is given through an environment variable. Stub deletes the saved state file, and Clean clears
 * both variables and then writes or deletes the config file. Both call Telemetry.ResetConfigCache,
 * since settings are cached and changes would otherwise go unseen. Run swaps Console.Out to
 * capture what a command-line mode prints alongside its exit code. The tests cover install and
 * download reports, background Start/Stop against a server that never answers, version-check exit
 * codes and its dialog, version comparison, and config precedence.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using ReportServerStub;
using Xunit;

namespace LiteGet.Tests
{
    public class TelemetryTests
    {
        /// <summary>
        /// These variables are set process-wide, so every test resets them through Clean in a
        /// finally block.
        /// </summary>
        private const string UrlVar = "BATCHDOWNLOAD_REPORT_URL", NoCheckVar = "BATCHDOWNLOAD_NO_VERSION_CHECK";

        // 起一个进程内 stub，环境变量指向它；state 从头开始
        private static ReportServer Stub(string min)
        {
            TestEnv.Init();
            File.Delete(Telemetry.StatePath);
            // Tests pass 9.0.0 as min where they expect an upgrade prompt, and 1.0.0 where they
            // only need reporting.
            var s = new ReportServer(0, min, null, null, null);
            s.Start();
            Environment.SetEnvironmentVariable(UrlVar, s.BaseUrl);
            Telemetry.ResetConfigCache();
            return s;
        }

        private static void Clean(string configJson = null)
        {
            Environment.SetEnvironmentVariable(UrlVar, null);
            Environment.SetEnvironmentVariable(NoCheckVar, null);
            // A JSON string replaces the config file; null deletes it, and then the built-in
            // defaults apply.
            if (configJson != null) File.WriteAllText(Telemetry.ConfigPath, configJson);
            else File.Delete(Telemetry.ConfigPath);
            Telemetry.ResetConfigCache();
        }

        private static int Run(Func<string[], int> mode, out string output, params string[] args)
        {
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            // Output is read in the finally block after Console.Out is restored, so the out
            // parameter is filled even when the mode throws.
            try { return mode(args); }
            finally { Console.SetOut(old); output = sw.ToString(); }
        }

        [Fact]
        public void ReportOnceSendsTheInstallOnceAndForceSendsItAgain()
        {
            string o;
            using (var s = Stub("1.0.0"))
                try
                {
                    Assert.Equal(0, Run(Telemetry.RunOnce, out o, "--report-once"));
                    long before = s.Downloads;   // 其他测试留下的完成数随第一次一起报掉
                    // A second plain run must not resend the install: InstallReports stays 1 and
                    // the output says there is nothing (无) to send.
                    Assert.Equal(0, Run(Telemetry.RunOnce, out o, "--report-once"));
                    Assert.Equal(1, s.InstallReports);
                    Assert.Contains("无", o);
                    // --force sends the install again, but InstallIds stays 1, so the same install
                    // id is reused.
                    Assert.Equal(0, Run(Telemetry.RunOnce, out o, "--report-once", "--force"));
                    Assert.Equal(2, s.InstallReports);
                    Assert.Equal(1, s.InstallIds);
                    // The next run delivers both counted downloads, so the stub's total rises by
                    // exactly 2 over the baseline.
                    Telemetry.AddDownload(); Telemetry.AddDownload();
                    Assert.Equal(0, Run(Telemetry.RunOnce, out o, "--report-once"));
                    Assert.Equal(before + 2, s.Downloads);
                    Assert.Equal(0, Run(Telemetry.ShowStatus, out o, "--report-status"));
                    Assert.Contains("已上报", o);
                    // The status mode shows that the last send of 2 downloads succeeded.
                    Assert.Contains("downloads 2 → 成功", o);
                }
                finally { Clean(); }
        }

        [Fact]
        public void StartAndStopReportInTheBackgroundAndStopWaitsAtMostMs()
        {
            // Bound to a free loopback port; once started it queues incoming connections, but
            // nothing ever reads from them or replies.
            var mute = new TcpListener(IPAddress.Loopback, 0);
            using (var s = Stub("1.0.0"))
                try
                {
                    // startupDelayMs 0 makes Start report at once; Clean clears the URL variable,
                    // so it is set again right after.
                    Clean("{\"startupDelayMs\":0}");
                    Environment.SetEnvironmentVariable(UrlVar, s.BaseUrl);
                    Telemetry.ResetConfigCache();
                    Telemetry.Start();
                    // Polls up to 100 times at 50 ms each, about 5 s, for the background install
                    // report.
                    for (int i = 0; i < 100 && s.InstallReports == 0; i++) Thread.Sleep(50);
                    Assert.Equal(1, s.InstallReports);
                    Telemetry.Stop(3000);   // 等 Start 那次报完
                    long before = s.Downloads;
                    for (int i = 0; i < 3; i++) Telemetry.AddDownload();
                    // Stop(3000) has to deliver the three pending downloads before it returns,
                    // because the count is checked immediately afterwards.
                    Telemetry.Stop(3000);
                    Assert.Equal(before + 3, s.Downloads);

                    // 服务端收下连接却不回：Stop 也只等 ms
                    mute.Start();
                    Environment.SetEnvironmentVariable(UrlVar, "http://127.0.0.1:" + ((IPEndPoint)mute.LocalEndpoint).Port);
                    Telemetry.ResetConfigCache();
                    Telemetry.AddDownload();
                    var sw = Stopwatch.StartNew();
                    Telemetry.Stop(300);
                    // 1500 ms leaves room over the 300 ms limit but still fails if Stop waits for
                    // the hanging request.
                    Assert.True(sw.ElapsedMilliseconds < 1500, sw.ElapsedMilliseconds + " ms");
                }
                finally { mute.Stop(); Telemetry.Stop(6000); Clean(); }   // 等后台那次失败收尾，免得它之后再写状态文件
        }

        [Fact]
        public void VersionCheckRunOnceExitCodes()
        {
            string o;
            // Two stubs run at once: high, at 9.0.0, is the one the variable points to, and low is
            // reached only through --url.
            using (var high = Stub("9.0.0"))
            using (var low = new ReportServer(0, "1.2.8", "1.3.0", null, null))
                try
                {
                    low.Start();
                    // Exit codes: 2 when an upgrade is needed, 0 when it is not, 3 when the
                    // no-check variable is set, and 1 once both servers are disposed and no answer
                    // comes.
                    Assert.Equal(2, Run(VersionCheck.RunOnce, out o, "--version-check"));
                    Assert.Contains("需要升级（会弹窗）", o);
                    Assert.Equal(0, Run(VersionCheck.RunOnce, out o, "--version-check", "--url", low.BaseUrl));
                    Assert.Contains("无需升级", o);
                    // The output names the full address asked, BaseUrl followed by /app/version.
                    Assert.Contains(low.BaseUrl + "/app/version", o);
                    Environment.SetEnvironmentVariable(NoCheckVar, "1");
                    Assert.Equal(3, Run(VersionCheck.RunOnce, out o, "--version-check"));
                    Environment.SetEnvironmentVariable(NoCheckVar, null);
                    high.Dispose(); low.Dispose();
                    Assert.Equal(1, Run(VersionCheck.RunOnce, out o, "--version-check"));
                }
                finally { Clean(); }
        }

        [Fact]
        public void VersionCheckStartOpensTheDialogAndClosingItClosesTheWindow()
        {
            bool seen = false;
            using (var s = Stub("9.0.0"))
            using (var form = new Form())
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                try
                {
                    Clean("{\"startupDelayMs\":0}");
                    Environment.SetEnvironmentVariable(UrlVar, s.BaseUrl);
                    Telemetry.ResetConfigCache();
                    // The WinForms timer ticks on the UI thread during the DoEvents loop, finds
                    // the UpdateDialog and closes it; VersionCheck must then close and dispose the
                    // owner form.
                    timer.Tick += (a, b) =>
                    {
                        foreach (Form f in Application.OpenForms)
                            if (f is UpdateDialog) { seen = true; f.Close(); return; }
                    };
                    timer.Start();
                    form.Show();
                    VersionCheck.Start(form);
                    // Pumps messages up to 200 times at 50 ms each, about 10 s, and stops early
                    // once the form is disposed.
                    for (int i = 0; i < 200 && !form.IsDisposed; i++) { Application.DoEvents(); Thread.Sleep(50); }
                    Assert.True(seen);
                    Assert.True(form.IsDisposed);
                    // Closing the dialog is logged as the user choosing to exit.
                    Assert.Contains("用户选择退出", File.ReadAllText(Telemetry.LogPath));
                }
                finally { Clean(); }
        }

        [Fact]
        public void CompareAndShouldPromptRules()
        {
            // Missing parts count as zero, 1.10 beats 1.9 numerically, a leading v and a -beta
            // suffix are ignored, an empty string is below 0.0.1, and a part too large for int
            // still compares as larger.
            Assert.Equal(0, VersionCheck.Compare("1.2", "1.2.0"));
            Assert.Equal(1, VersionCheck.Compare("1.10", "1.9"));
            Assert.Equal(0, VersionCheck.Compare("v1.2.8-beta", "1.2.8"));
            Assert.Equal(-1, VersionCheck.Compare("", "0.0.1"));
            Assert.Equal(1, VersionCheck.Compare("99999999999", "2"));
            // No policy never prompts. UpgradeRequired prompts even when 2.0 is above Minimum 1.0.
            // Otherwise a prompt comes only when the current version is below Minimum, so an equal
            // 1.2.8 or an empty policy gives none.
            Assert.False(VersionCheck.ShouldPrompt(null, "1.0"));
            Assert.True(VersionCheck.ShouldPrompt(new VersionPolicy { UpgradeRequired = true, Minimum = "1.0" }, "2.0"));
            Assert.True(VersionCheck.ShouldPrompt(new VersionPolicy { Minimum = "1.3" }, "1.2.8"));
            Assert.False(VersionCheck.ShouldPrompt(new VersionPolicy { Minimum = "1.2.8" }, "1.2.8"));
            Assert.False(VersionCheck.ShouldPrompt(new VersionPolicy(), "0.1"));
        }

        [Fact]
        public void UpdateDialogLayoutIsSaneAndAnyCloseRequestsExit()
        {
            // The 400-character message cannot fit, so the fitted body must end in an ellipsis.
            var p = new VersionPolicy { Current = "1.2.8", Minimum = "9.0.0", Latest = "9.1.0", Message = new string('x', 400) };
            using (var dlg = new UpdateDialog(p))
            {
                dlg.Show();
                Assert.True(dlg.UiLayoutSane(), dlg.UiMetrics());
                Assert.EndsWith("…", dlg.UiFittedBody);
                // Both ways of closing, Close here and the confirm button below, set
                // ExitRequested.
                dlg.Close();
                Assert.True(dlg.ExitRequested);
            }
            using (var dlg = new UpdateDialog(p))
            {
                dlg.Show();
                dlg.UiTriggerConfirm();
                Assert.True(dlg.ExitRequested);
            }
        }

        [Fact]
        public void ConfigRules()
        {
            TestEnv.Init();
            try
            {
                // With no config file and no variables set, the built-in defaults are reported as
                // the source.
                Clean();
                Assert.Contains("内置默认值", Telemetry.ConfigSource);
                Assert.Equal("https://batchdownload.example", Telemetry.Endpoint);
                Assert.True(Telemetry.VersionCheckAllowed);
                Environment.SetEnvironmentVariable(NoCheckVar, "1");
                Telemetry.ResetConfigCache();
                Assert.False(Telemetry.VersionCheckAllowed);
                Environment.SetEnvironmentVariable(NoCheckVar, null);

                // The file's endpoint loses its trailing slash, and checkVersion given as the
                // string false turns the check off; the URL variable set afterwards overrides the
                // file's endpoint.
                Clean("{\"endpoint\":\"http://127.0.0.1:1/\",\"versionPath\":\"/v\",\"checkVersion\":\"false\"}");
                Assert.Equal(Telemetry.ConfigPath, Telemetry.ConfigSource);
                Assert.Equal("http://127.0.0.1:1", Telemetry.Endpoint);
                Assert.Equal("/v", Telemetry.Config.VersionPath);
                Assert.False(Telemetry.VersionCheckAllowed);
                Environment.SetEnvironmentVariable(UrlVar, "http://127.0.0.1:2");
                Telemetry.ResetConfigCache();
                Assert.Equal("http://127.0.0.1:2", Telemetry.Endpoint);

                // enabled false also turns off version checking, and report-once then exits with
                // 1.
                Clean("{\"enabled\":false}");
                Assert.False(Telemetry.VersionCheckAllowed);
                string o;
                Assert.Equal(1, Run(Telemetry.RunOnce, out o, "--report-once"));

                // Unparseable JSON is reported in ConfigSource, and the defaults apply, so Enabled
                // is true.
                Clean("{broken");
                Assert.Contains("读取失败", Telemetry.ConfigSource);
                Assert.True(Telemetry.Config.Enabled);
            }
            finally { Clean(); }
        }
    }
}
