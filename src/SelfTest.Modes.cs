/*
 * Command-line test modes: an engine self-test against a local TestServer, window-level UI tests,
 * real mouse clicks on the caption buttons, screenshots, and an offline install diagnostic. Every
 * mode feeds its checks into a Report, which prints and collects PASS/FAIL lines and turns them
 * into an exit code. Guard wraps each check so that an exception counts as a failure instead of
 * ending the run. The window modes share ShowMain, Pump/PumpUntil (which drive the message loop
 * from the test thread) and KeepSettings, which puts the settings file and UI language back
 * afterwards. Temporary folders come from TempDir and are deleted on a best-effort basis.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace LiteGet
{
    /// <summary>
    /// 命令行自检：--selftest / --uitest / --clicktest / --shot* / --diag，以及未处理异常的跟踪日志。
    /// 每项检查打印一行 PASS / FAIL，最后一行汇总；全部通过才返回 0。
    /// </summary>
    internal static partial class SelfTest
    {
        /// <summary>
        /// Both logs live under Settings.Dir, not in the temporary test folders, so they survive
        /// the cleanup at the end of a run.
        /// </summary>
        public static string TracePath { get { return Path.Combine(Settings.Dir, "trace.log"); } }
        public static string LogPath { get { return Path.Combine(Settings.Dir, "selftest.log"); } }

        /// <summary>带时间戳追加一行到 trace.log；绝不抛异常。</summary>
        public static void Trace(string text)
        {
            try
            {
                // The folder is created before appending because a trace may be the first write of
                // a session. The empty catch lets callers such as exception handlers trace without
                // risking a second exception.
                Directory.CreateDirectory(Settings.Dir);
                File.AppendAllText(TracePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + text + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        // 一行一项检查，同时记进日志
        private sealed class Report
        {
            /// <summary>
            /// Mirrors everything printed to the console so End can write the same text to the log
            /// file.
            /// </summary>
            private readonly StringBuilder _text = new StringBuilder();
            /// <summary>
            /// Tallies that End uses for the summary line and the exit code.
            /// </summary>
            private int _pass, _fail;

            public void Line(string s) { Console.WriteLine(s); _text.AppendLine(s); }

            public bool Check(string name, bool ok, string detail)
            {
                // Produces lines such as "FAIL  404：…  | reason". The "  | " part is left out when
                // detail is null or empty.
                Line((ok ? "PASS  " : "FAIL  ") + name + (string.IsNullOrEmpty(detail) ? string.Empty : "  | " + detail));
                if (ok) _pass++; else _fail++;
                return ok;
            }

            // 出异常的检查记为 FAIL，其余检查照常进行
            public void Guard(string name, Action body)
            {
                // A check that fails normally is counted once inside body. If body throws, an
                // extra FAIL is recorded under the guard's own name and the caller carries on with
                // the next guard.
                try { body(); }
                catch (Exception ex) { Check(name, false, ex.GetType().Name + ": " + ex.Message); }
            }

            public int End(string logPath)
            {
                // The summary is added through Line, so it also lands in the log text written
                // below.
                Line("合计：通过 " + _pass + " 项，失败 " + _fail + " 项 -> " + (_fail == 0 ? "全部通过" : "有失败"));
                // Passing null skips the log file. UiTest and ClickTest do this and only print to
                // the console.
                if (logPath != null)
                {
                    try
                    {
                        // Creates the log's folder first, because the settings folder may not
                        // exist yet on a fresh machine.
                        Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                        File.WriteAllText(logPath, _text.ToString(), Encoding.UTF8);
                        Console.WriteLine("日志 : " + logPath);
                    }
                    catch (Exception ex) { Console.WriteLine("日志写入失败：" + ex.Message); }
                }
                // Exit code 0 only when no check failed, otherwise 1, whatever the number of
                // passes.
                return _fail == 0 ? 0 : 1;
            }
        }

        // ---- --selftest -------------------------------------------------------------------------

        public static int Run(string[] args)
        {
            var r = new Report();
            r.Line("BatchDownload " + AppInfo.Number + " 自检  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // A fresh random folder under the system temp path, so leftovers from earlier runs
            // cannot turn a download into a renamed duplicate.
            string dir = TempDir("selftest");
            using (var srv = new TestServer())
            {
                srv.Start();
                string b = srv.BaseUrl;
                // Three parallel downloads make the seven links overlap. Retry 2 leaves room for
                // the flaky link's second attempt. The naming mode is the one the per-task file
                // name checks below expect.
                var set = new Settings { Concurrency = 3, Retry = 2, TimeoutSec = 10, Naming = 0 };
                var tasks = new List<DownloadTask>();
                r.Guard("引擎：一批 7 个链接", delegate
                {
                    foreach (string u in new[] { "small.txt", "big.bin", "range.bin", "named", "html.jpg", "flaky.bin", "missing.bin" })
                        tasks.Add(new DownloadTask(b + u, string.Empty) { Index = tasks.Count + 1 });
                    var dl = new Downloader(set, dir);
                    dl.Start(tasks);
                    // Wait returns false when the batch is still running after 60 s, which is
                    // reported as a failure rather than thrown.
                    r.Check("引擎：一批 7 个链接在 60 秒内结束", dl.Wait(60000), b);
                });
                // If the engine guard threw before all seven tasks were added, the per-task checks
                // are skipped, because they index the list by position.
                if (tasks.Count == 7)
                {
                    r.Guard("small", () => r.Check("small：/small.txt 完成，内容一致",
                        IsDone(tasks[0]) && File.ReadAllText(tasks[0].FilePath, Encoding.UTF8) == "hello liteget 小文件", Show(tasks[0])));
                    r.Guard("big", () => r.Check("big：/big.bin 完成，200000 字节逐字节正确",
                        IsDone(tasks[1]) && Pattern(tasks[1].FilePath, TestServer.BigSize), Show(tasks[1])));
                    // Besides correct bytes, the server must have received at least one Range
                    // request and a non-empty Referer header.
                    r.Guard("range", () => r.Check("range：/range.bin 分段下载（RangeRequests > 0，带 Referer），逐字节正确",
                        IsDone(tasks[2]) && Pattern(tasks[2].FilePath, TestServer.RangeSize) && srv.RangeRequests > 0 && srv.LastReferer.Length > 0,
                        Show(tasks[2]) + " RangeRequests=" + srv.RangeRequests + " Referer=" + srv.LastReferer));
                    r.Guard("named", () => r.Check("named：/named 按 Content-Disposition 取名 季度报告.pdf",
                        IsDone(tasks[3]) && Path.GetFileName(tasks[3].FilePath) == "季度报告.pdf", Show(tasks[3])));
                    r.Guard("html", () => r.Check("html：/html.jpg 返回网页 -> 失败并说明",
                        tasks[4].State == DlState.Failed && tasks[4].Error.Contains(Lang.T("服务器返回的是网页（拦截页 / 需要登录 / 链接已失效），不是目标文件")), Show(tasks[4])));
                    // Attempt == 2 proves that the first attempt got the 500 and the second one
                    // succeeded.
                    r.Guard("flaky", () => r.Check("flaky：/flaky.bin 先 500 后 200 -> 重试一次后完成",
                        IsDone(tasks[5]) && tasks[5].Attempt == 2 && File.ReadAllText(tasks[5].FilePath) == "recovered on retry", Show(tasks[5])));
                    r.Guard("404", () => r.Check("404：未知路径 -> 失败，原因含 404",
                        tasks[6].State == DlState.Failed && tasks[6].Error.Contains("404"), Show(tasks[6])));
                }
                // The cancel-and-resume test gets its own Downloader and subfolder but still runs
                // inside the server's using block.
                r.Guard("slow", () => SlowCancelResume(r, set, Path.Combine(dir, "slow"), b + "slow.bin"));
            }
            r.Guard("ZipPacker", delegate
            {
                string zipDir = Path.Combine(dir, "zip");
                // Two files share the name a.txt in different folders, and nope.bin is never
                // created, which covers both the rename rule and the skip rule.
                string a = Path.Combine(dir, "a.txt"), c = Path.Combine(dir, "sub", "a.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(c));
                File.WriteAllText(a, "a"); File.WriteAllText(c, "c");
                int count;
                // The archive should hold "a.txt;a (1).txt;", with the missing file left out.
                string zip = ZipPacker.Pack(zipDir, new List<string> { a, c, Path.Combine(dir, "nope.bin") }, out count);
                string names = string.Empty;
                using (ZipArchive z = ZipFile.OpenRead(zip))
                    foreach (ZipArchiveEntry e in z.Entries) names += e.FullName + ";";
                // A list containing only missing files must return an empty path and leave no
                // archive behind, so zipDir must still hold exactly one file.
                string empty = ZipPacker.Pack(zipDir, new List<string> { Path.Combine(dir, "nope.bin") }, out count);
                r.Check("ZipPacker：同名文件改名入包、缺失文件跳过、无文件时不留空包",
                    names == "a.txt;a (1).txt;" && empty.Length == 0 && Directory.GetFiles(zipDir).Length == 1, zip + " -> " + names);
            });
            r.Guard("SheetReader", delegate
            {
                string p = Path.Combine(dir, "tpl", "template.xlsx");
                // Writes the template to disk and reads it back through the same reader that
                // imports user lists.
                SheetReader.WriteTemplate(p);
                LinkList l = SheetReader.Read(p);
                r.Check("SheetReader：模板写出后读回两条示例链接和新名字",
                    l.Urls.Count == 2 && l.NewNames.Count == 2 && l.NewNames[0] == Lang.T("示例-产品手册.pdf") && l.NewNames[1] == Lang.T("示例-数据表.xlsx"),
                    string.Join(" ", l.Urls) + " / " + string.Join(" ", l.NewNames));
            });
            // Worked cases: 8 < 10 segment by segment, 10 > 9 rather than a text comparison,
            // "v1.2" padded to "1.2.0", and a "-beta" suffix ignored when compared with the app's
            // own number.
            r.Guard("VersionCheck.Compare", () => r.Check("VersionCheck.Compare：逐段按数字比较，缺段补零，v 前缀和后缀忽略",
                VersionCheck.Compare("1.2.8", "1.2.10") < 0 && VersionCheck.Compare("1.10", "1.9") > 0
                && VersionCheck.Compare("v1.2", "1.2.0") == 0 && VersionCheck.Compare("1.2.8-beta", AppInfo.Number) == 0, null));
            r.Guard("Names", delegate
            {
                // Creating n.txt first forces Unique to choose "n (1).txt".
                File.WriteAllText(Path.Combine(dir, "n.txt"), "x");
                r.Check("Names：FmtSize / Sanitize / Unique",
                    Names.FmtSize(512) == "512 B" && Names.FmtSize(1536) == "1.5 KB" && Names.Sanitize("a<b>:c?. ") == "abc"
                    && Path.GetFileName(Names.Unique(dir, "n.txt")) == "n (1).txt", Names.FmtSize(1536) + " " + Names.Sanitize("a<b>:c?. "));
            });
            r.Guard("Lang", delegate
            {
                // The Chinese UI is the key language, so it must have no translation table. The
                // baseline count must match the baseline key set.
                r.Check("Lang：英文基线 " + Lang.BaseCount + " 条，中文无表", Lang.BaseCount == Lang.BaseKeys.Count && Lang.TableOf("zh") == null, null);
                foreach (LangDef d in Lang.All)
                {
                    // For each language, MissingKeys only reports entries; ExtraKeys decides pass
                    // or fail.
                    List<string> miss = Lang.MissingKeys(d.Code), extra = Lang.ExtraKeys(d.Code);
                    // 缺的条目退回英文显示，只列出；多出的（基线里没有的）条目算错
                    r.Check("Lang " + d.Code + "：缺 " + miss.Count + " 条（退回英文），多余 " + extra.Count + " 条", extra.Count == 0,
                        (miss.Count > 0 ? "缺：" + string.Join(" | ", miss) : string.Empty) + (extra.Count > 0 ? " 多余：" + string.Join(" | ", extra) : string.Empty));
                }
            });
            // Cleanup failures are ignored. The log is written afterwards to Settings.Dir, so it
            // does not depend on this folder.
            try { Directory.Delete(dir, true); } catch { }
            return r.End(LogPath);
        }

        // 取消 /slow.bin 时保留 .part，再次开始时接着下完
        private static void SlowCancelResume(Report r, Settings set, string dir, string url)
        {
            // A single task in its own list, so the same list can be started again after the
            // cancel.
            var t = new DownloadTask(url, string.Empty) { Index = 1 };
            var list = new List<DownloadTask> { t };
            var dl = new Downloader(set, dir);
            dl.Start(list);
            var sw = Stopwatch.StartNew();
            while (t.Received == 0 && sw.ElapsedMilliseconds < 10000) Thread.Sleep(20);
            dl.Cancel();
            bool ended = dl.Wait(10000);
            // Exactly one .part file is expected. A missing folder counts as zero files rather
            // than throwing.
            string[] parts = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.part") : new string[0];
            r.Check("slow：/slow.bin 下载中取消 -> 已取消，.part 保留", ended && t.State == DlState.Canceled && parts.Length == 1,
                Show(t) + " part=" + (parts.Length > 0 ? parts[0] + " (" + new FileInfo(parts[0]).Length + " B)" : "无"));
            // Restarts the same task objects, so the downloader must pick up the kept .part file
            // and finish to SlowSize with no .part file left.
            dl.Start(list);
            ended = dl.Wait(30000);
            r.Check("slow：再次开始 -> 完成，1200000 字节，不留 .part",
                ended && IsDone(t) && new FileInfo(t.FilePath).Length == TestServer.SlowSize && Directory.GetFiles(dir, "*.part").Length == 0, Show(t));
        }

        /// <summary>
        /// Requires the file to exist on disk as well as the Done state, so a task marked Done with
        /// no output still fails.
        /// </summary>
        private static bool IsDone(DownloadTask t) { return t.State == DlState.Done && File.Exists(t.FilePath); }

        private static string Show(DownloadTask t)
        {
            // Used as the detail text of a check: state, path, received/total, attempt number and
            // any error.
            return t.State + " " + t.FilePath + " " + t.Received + "/" + t.Total + " 第" + t.Attempt + "次" + (t.Error.Length > 0 ? " " + t.Error : string.Empty);
        }

        // TestServer 的 i % 251 字节规律
        private static bool Pattern(string path, long size)
        {
            // Checks the length first, then that byte i equals i mod 251. For example, byte 251
            // must be 0 and byte 252 must be 1.
            byte[] b = File.ReadAllBytes(path);
            if (b.Length != size) return false;
            for (int i = 0; i < b.Length; i++) if (b[i] != (byte)(i % 251)) return false;
            return true;
        }

        private static string TempDir(string name)
        {
            // Eight hex characters of a new GUID keep parallel or repeated runs from sharing a
            // folder.
            string d = Path.Combine(Path.GetTempPath(), "BatchDownload-" + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        // ---- 窗口的共用部分 ---------------------------------------------------------------------

        private static void Pump(int ms)
        {
            // The do-while pumps at least once even when ms is 0. Each round yields for 15 ms so
            // the UI and background threads can make progress.
            var sw = Stopwatch.StartNew();
            do { Application.DoEvents(); Thread.Sleep(15); } while (sw.ElapsedMilliseconds < ms);
        }

        /// <summary>
        /// The condition is tested before each pump, so a condition that already holds returns true
        /// at once. A timeout returns false instead of throwing.
        /// </summary>
        private static bool PumpUntil(Func<bool> done, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                Application.DoEvents();
                Thread.Sleep(15);
            }
            return true;
        }

        // 窗口会改的设置文件和界面语言，结束后原样放回
        private static int KeepSettings(Func<int> body)
        {
            // Takes a byte-for-byte snapshot of the settings file, or null if it does not exist
            // yet.
            string path = Settings.FilePath, code = Lang.Code;
            byte[] saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
            try { return body(); }
            finally
            {
                // A file that did not exist before the test is deleted so the run leaves none
                // behind. Restore errors are swallowed so they cannot hide the body's result or
                // exception.
                try { if (saved != null) File.WriteAllBytes(path, saved); else File.Delete(path); } catch { }
                // The finally block runs even when body throws, so the UI language is always reset
                // to the code captured at entry.
                Lang.Set(code);
            }
        }

        private static MainForm ShowMain()
        {
            var form = new MainForm();
            // UiQuiet is set before Show; the 400 ms pump then lets the window appear and lay
            // itself out before any test touches it.
            form.UiQuiet = true;
            form.Show();
            Pump(400);
            return form;
        }

        // ---- --uitest ---------------------------------------------------------------------------

        public static int UiTest(string[] args)
        {
            var r = new Report();
            r.Line("BatchDownload " + AppInfo.Number + " 窗口级测试  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            string dir = TempDir("uitest");
            // Everything that changes settings or language runs inside KeepSettings, so the user's
            // own configuration is put back even after a crash in the middle.
            int code = KeepSettings(delegate
            {
                using (var srv = new TestServer())
                using (MainForm form = ShowMain())
                {
                    srv.Start();
                    r.Guard("主窗口：下载", () => UiDownload(r, form, srv.BaseUrl, dir));
                    r.Guard("主窗口：导入", delegate
                    {
                        string csv = Path.Combine(dir, "list.csv");
                        // A header row plus two rows, one with a new name and one without. The
                        // UTF-8 encoding is created without a BOM.
                        File.WriteAllText(csv, "url,name\r\n" + srv.BaseUrl + "small.txt,a.txt\r\n" + srv.BaseUrl + "big.bin,\r\n", new UTF8Encoding(false));
                        form.UiImport(csv);
                        Pump(200);
                        // Only the drop zone's displayed file name is checked here; the status
                        // text is added to the detail for diagnosis.
                        r.Check("导入 .csv：拖放区显示文件名", form.UiDropZone.FileName == "list.csv", form.UiDropZone.FileName + " · " + form.UiStatusText);
                    });
                    r.Guard("设置对话框", () => UiDialogs(r, form));
                    form.Close();
                }
                return 0;
            });
            try { Directory.Delete(dir, true); } catch { }
            r.Line("已放回设置文件和界面语言（" + Lang.Code + "）");
            // A non-zero code from KeepSettings wins; otherwise the report decides. No log file is
            // written for this mode.
            return code != 0 ? code : r.End(null);
        }

        private static void UiDownload(Report r, MainForm form, string b, string dir)
        {
            RoundedTextArea box = form.UiPasteBox;
            box.HintSync();
            // The placeholder must be visible exactly when the box is empty and unfocused, checked
            // before anything is pasted.
            r.Check("粘贴框：占位提示只在空且无焦点时显示", box.HintVisible == (box.Box.TextLength == 0 && !box.Box.Focused), box.HintDebug());
            form.UiSetSaveDir(dir);
            // Naming mode 1 is the mode whose "index_name" file names are expected below.
            form.UiSetNaming(1);
            // Six lines: small.txt appears twice (one duplicate) and one line has no link
            // (ignored), leaving 4 distinct links, which matches the summary check.
            form.UiPaste(b + "small.txt\r\n" + b + "big.bin\r\n" + b + "named\r\n" + b + "small.txt\r\n这一行没有链接\r\n" + b + "missing.bin\r\n");
            Pump(200);
            string sum = form.UiLinkSummary;
            r.Check("粘贴框：有文字后占位提示隐藏", !box.HintVisible, box.HintDebug());
            r.Check("粘贴：4 个链接、1 个重复、忽略 1 行", sum.Contains(Lang.F("已识别 {0} 个链接", 4)) && sum.Contains(Lang.F("重复 {0}", 1)) && sum.Contains(Lang.F("忽略 {0} 行", 1)), sum);
            form.UiStart();
            // Waits up to 60 s for the run to end; the extra 300 ms pump lets the final status
            // text and list refresh.
            bool ended = PumpUntil(() => !form.UiRunning, 60000);
            Pump(300);
            List<DownloadTask> tasks = form.UiTasks;
            r.Check("开始下载：4 个任务，60 秒内结束", ended && tasks.Count == 4, tasks.Count + " 个任务 · " + form.UiStatusText);
            // Stops early because the checks below index tasks 0 to 3.
            if (tasks.Count != 4) return;
            // The index is zero-padded to three digits, and the third file takes its name from the
            // server's Content-Disposition header.
            string[] want = { "001_small.txt", "002_big.bin", "003_季度报告.pdf" };
            for (int i = 0; i < 3; i++)
                r.Check("任务 " + (i + 1) + "：完成，按「序号_文件名」保存为 " + want[i], IsDone(tasks[i]) && Path.GetFileName(tasks[i].FilePath) == want[i]
                    && Path.GetDirectoryName(tasks[i].FilePath) == dir, Show(tasks[i]));
            r.Check("任务 4：/missing.bin 失败（404）", tasks[3].State == DlState.Failed && tasks[3].Error.Contains("404"), Show(tasks[3]));
            r.Check("状态栏：成功 3 个，失败 1 个", form.UiStatusText.Contains(Lang.F("下载结束 · 成功 {0} 个，失败 {1} 个（可点「重试失败项」）", 3, 1)), form.UiStatusText);
            TaskListView list = form.UiTaskList;
            // Offset (3, 3) on the first row must hit the Open button and (-3, -3) must not.
            r.Check("任务列表：第一行「打开」按钮内点得中、外点不中", list.TestOpenHit(0, 3, 3) && !list.TestOpenHit(0, -3, -3), list.TestGeometry(0));
        }

        // 设置对话框逐个切换语言；每种语言下检查主窗口、设置对话框和升级对话框的布局
        private static void UiDialogs(Report r, MainForm form)
        {
            // An upgrade-required policy with fixed version numbers, so the dialog's texts can be
            // compared exactly.
            var policy = new VersionPolicy { UpgradeRequired = true, Current = AppInfo.Number, Minimum = "2.0.0", Latest = "2.1.0", DownloadUrl = "https://home.example/download" };
            using (var dlg = new SettingsDialog(Settings.Load(), false))
            {
                // Wiring LanguageChanged lets the main window retranslate while the settings
                // dialog switches languages.
                dlg.LanguageChanged = form.UiRetranslate;
                dlg.Show(form);
                Pump(300);
                r.Check("设置：3 个页签，" + dlg.UiAllTabs, dlg.UiTabCount == 3 && dlg.UiAllTabs == dlg.UiTabText(0) + " / " + dlg.UiTabText(1) + " / " + dlg.UiTabText(2), null);
                r.Check("设置：版本号和官网", dlg.UiVersionText == AppInfo.Number && dlg.UiSiteText.StartsWith("https://"), dlg.UiVersionText + " " + dlg.UiSiteText + " · " + dlg.UiGeneralText);
                dlg.UiSetTab(2);
                Rectangle link = dlg.UiLinkBox();
                r.Check("设置：关于页的官网链接在对话框内", dlg.UiTab == 2 && link.Width > 0 && new Rectangle(Point.Empty, dlg.ClientSize).Contains(link), link + " card=" + dlg.UiCardSize);
                dlg.UiSetTab(1);
                // The list holds every language plus "follow system" at index 0, so language i is
                // selected as i + 1 below.
                r.Check("设置：语言页显示语言选择，" + dlg.UiLanguageCount + " 项（含跟随系统）", dlg.UiTab == 1 && dlg.UiLanguageVisible && dlg.UiLanguageCount == Lang.All.Length + 1, null);
                for (int i = 0; i < Lang.All.Length; i++)
                {
                    LangDef d = Lang.All[i];
                    dlg.UiSelectLanguage(i + 1);
                    Pump(150);
                    string tag = "[" + d.Code + "] ";
                    // A switch counts only if it is applied, remembered by the dialog, written to
                    // the settings file, and shown in the language's own name.
                    r.Check(tag + "切换语言：已应用并保存", Lang.Code == d.Code && dlg.UiSavedLang == d.Code && Settings.Load().Lang == d.Code && dlg.UiLanguageText == d.Native,
                        Lang.Code + " " + dlg.UiSavedLang + " " + dlg.UiLanguageText);
                    // 已打开的对话框只重译语言页；新开一个，看这门语言下的整套布局
                    using (var fresh = new SettingsDialog(Settings.Load(), false))
                    {
                        fresh.Show(form);
                        Pump(100);
                        // The tab text must equal the current translations of the three tab names
                        // joined with " / ".
                        r.Check(tag + "设置：页签已翻译，下拉框放得下最宽的选项", fresh.UiAllTabs == Lang.T("通用") + " / " + Lang.T("语言") + " / " + Lang.T("关于")
                            && fresh.UiSelectsFit(), fresh.UiAllTabs + " · " + fresh.UiSelectMetrics());
                        r.Check(tag + "设置：居中于主窗口", fresh.UiCenteredOnOwner(), fresh.UiPlacementText);
                        fresh.Close();
                    }
                    r.Check(tag + "命名下拉框：最宽选项放得下且离箭头足够远", SelectSafe(form.UiNamingSelect), form.UiNamingSelect.TestMetrics());
                    FileDropZone zone = form.UiDropZone;
                    string file = zone.FileName;
                    // The drop zone is checked empty and then with a file name, and its original
                    // name is put back so later checks see the form unchanged.
                    zone.FileName = string.Empty;
                    r.Check(tag + "拖放区（空）：整体居中、一行排开", zone.TestGroupCentered() && zone.TestRowLayout(), zone.TestLineCenters());
                    // Falls back to a sample name when nothing was imported, so the filled layout
                    // is always exercised.
                    zone.FileName = file.Length > 0 ? file : "下载清单.xlsx";
                    r.Check(tag + "拖放区（有文件）：整体居中、一行排开", zone.TestGroupCentered() && zone.TestRowLayout(), zone.TestGroup() + " " + zone.TestLineCenters());
                    zone.FileName = file;
                    r.Check(tag + "任务列表：「打开」按钮点得中", form.UiTaskList.TestOpenHit(0, 3, 3), form.UiTaskList.TestGeometry(0));
                    // Every language gets the layout checks only; the full text and button checks
                    // run once after the loop.
                    r.Guard(tag + "升级对话框", () => UiUpdate(r, form, policy, tag, false));
                }
                // Index 0 means follow the system: nothing is saved and the active language must
                // equal Lang.Detect().
                dlg.UiSelectLanguage(0);
                r.Check("切换回「跟随系统」：不保存语言，按系统检测", dlg.UiSavedLang.Length == 0 && Lang.Code == Lang.Detect(), Lang.Code);
                r.Guard("升级对话框", () => UiUpdate(r, form, policy, string.Empty, true));
                dlg.Close();
            }
        }

        private static bool SelectSafe(SoftSelect sel)
        {
            // Measures every item with Gfx.TextWFit and keeps the widest one and its width, then
            // hands both to the control's own safety check.
            string widest = string.Empty;
            int w = 0;
            using (Graphics g = sel.CreateGraphics())
                foreach (string s in sel.Items) { int tw = Gfx.TextWFit(g, s, sel.Font); if (tw > w) { w = tw; widest = s; } }
            return sel.TestWidestFits() && sel.TestSafe(widest, w);
        }

        private static void UiUpdate(Report r, MainForm form, VersionPolicy p, string tag, bool full)
        {
            using (var u = new UpdateDialog(p))
            {
                u.Show(form);
                Pump(150);
                r.Check(tag + "升级对话框：布局合理，正文 3 行内", u.UiLayoutSane() && u.UiFits(3), u.UiMetrics());
                r.Check(tag + "升级对话框：居中于主窗口", u.UiCenteredOnOwner(), u.UiPlacementText);
                r.Check(tag + "升级对话框：按钮文字", u.UiGoButtonText == Lang.T("前往官网下载") && u.UiConfirmButtonText == Lang.T("确定"), u.UiGoButtonText + " / " + u.UiConfirmButtonText);
                // The full checks, which end by confirming and so close the dialog, run only once;
                // otherwise the dialog is simply closed.
                if (full)
                {
                    r.Check("升级对话框：标题、版本、地址", u.UiTitleText == Lang.T("有可用更新") && u.UiCurrentVersion == "v" + AppInfo.Number
                        && u.UiLatestVersion == "v2.1.0" && u.UiTargetUrl == p.DownloadUrl, u.UiCurrentVersion + " -> " + u.UiLatestVersion + " " + u.UiTargetUrl);
                    r.Check("升级对话框：正文、最低版本、提示", u.UiBodyText.Contains("2.1.0") && u.UiFittedBody.Length > 0
                        && u.UiMinimumText == Lang.F("官方最低支持版本 v{0}", "2.0.0") && u.UiHintText == Lang.T("本版本已停止服务；关闭本窗口将退出程序"),
                        u.UiFittedBody + " / " + u.UiMinimumText + " / " + u.UiHintText);
                    // Confirming must both hide the dialog and set ExitRequested, since this
                    // policy marks the current version as no longer supported.
                    u.UiTriggerConfirm();
                    Pump(100);
                    r.Check("升级对话框：「确定」关闭对话框并要求退出", u.ExitRequested && !u.Visible, null);
                }
                else u.Close();
            }
        }

        // ---- --clicktest ------------------------------------------------------------------------

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
        /// <summary>
        /// Xlib/XTest entry points are used off Windows and user32 on Windows; only the set for the
        /// current platform is ever called.
        /// </summary>
        [DllImport("libX11.so.6")] private static extern int XFlush(IntPtr display);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
        [DllImport("libXtst.so.6")] private static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, UIntPtr delay);
        [DllImport("libXtst.so.6")] private static extern int XTestFakeButtonEvent(IntPtr display, uint button, bool press, UIntPtr delay);
        [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] private static extern void mouse_event(uint flags, int dx, int dy, uint data, UIntPtr extra);

        public static int ClickTest(string[] args)
        {
            var r = new Report();
            // The platform check decides between sending real input through user32 and through an
            // X display connection.
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            IntPtr dpy = IntPtr.Zero;
            if (!windows)
            {
                // A missing X library throws at the first call. Both that case and a null display
                // end the mode with exit code 1 before any window opens.
                try { dpy = XOpenDisplay(IntPtr.Zero); } catch (Exception ex) { Console.WriteLine("XTest 不可用：" + ex.Message); }
                if (dpy == IntPtr.Zero) { Console.WriteLine("打不开 X 显示（DISPLAY=" + Environment.GetEnvironmentVariable("DISPLAY") + "），无法模拟鼠标"); return 1; }
            }
            r.Line("真实鼠标点击标题栏按钮（" + (windows ? "user32" : "XTest") + "），每个按钮只点一下");
            try
            {
                KeepSettings(delegate
                {
                    using (MainForm form = ShowMain())
                    {
                        r.Line("窗口：" + form.Bounds + " 屏幕工作区：" + Screen.FromControl(form).WorkingArea);
                        // Remembers the normal bounds so the restore click can be checked against
                        // them.
                        Rectangle normal = form.Bounds;
                        int n = ClickCaption(dpy, form, 1);
                        // Mono 在窗口管理器把窗口放大后仍可能报 Normal：铺满工作区也算最大化
                        bool max = form.WindowState == FormWindowState.Maximized || form.Bounds == Screen.FromControl(form).WorkingArea;
                        r.Check("最大化：点一下", max, Seen(form, n));
                        n = ClickCaption(dpy, form, 1);
                        // Restore is only judged when maximize worked; otherwise the detail text
                        // says why it could not be checked.
                        r.Check("还原：点一下", max && form.WindowState == FormWindowState.Normal && form.Bounds == normal, (max ? "" : "窗口没能最大化，还原无从检验；") + Seen(form, n));
                        // Forces the Normal state so the next click starts from a known window
                        // state even after a failed step.
                        if (form.WindowState != FormWindowState.Normal) { form.WindowState = FormWindowState.Normal; Pump(400); }
                        n = ClickCaption(dpy, form, 0);
                        r.Check("最小化：点一下", form.WindowState == FormWindowState.Minimized, Seen(form, n));
                        if (form.WindowState != FormWindowState.Normal) { form.WindowState = FormWindowState.Normal; Pump(400); }
                        // Activates the window before the close click so the click reaches a
                        // window that is in front.
                        form.Activate();
                        n = ClickCaption(dpy, form, 2);
                        // Either disposed or hidden counts as closed; Visible is read only when
                        // the form is not disposed.
                        r.Check("关闭：点一下", form.IsDisposed || !form.Visible, "按钮收到 " + n + " 次 Click · Visible=" + (!form.IsDisposed && form.Visible));
                    }
                    return 0;
                });
            }
            finally { if (dpy != IntPtr.Zero) XCloseDisplay(dpy); }
            return r.End(null);
        }

        private static string Seen(Form f, int clicks)
        {
            return "按钮收到 " + clicks + " 次 Click · WindowState=" + f.WindowState + " Bounds=" + f.Bounds;
        }

        // 0 最小化 / 1 最大化·还原 / 2 关闭：把指针移到按钮中心，按下、松开各一次；返回按钮收到的 Click 次数
        private static int ClickCaption(IntPtr dpy, MainForm form, int which)
        {
            // The caption rectangles are indexed 0 minimize, 1 maximize/restore, 2 close, in
            // screen coordinates; the click goes to their center.
            Rectangle b = form.UiCaptionScreenRects()[which];
            Point p = new Point(b.X + b.Width / 2, b.Y + b.Height / 2);
            Control hit = form;
            // Walks down from the form through GetChildAtPoint to the deepest control under the
            // point, so the Click counter sits on the control that will actually receive the
            // click.
            for (Control c = form; c != null; c = c.GetChildAtPoint(c.PointToClient(p))) hit = c;
            int clicks = 0;
            // Counts every Click raised on that control while this method waits.
            hit.Click += delegate { clicks++; };
            Console.WriteLine("  点击 " + new[] { "最小化", "最大化/还原", "关闭" }[which] + " @ " + p + "  按钮 " + b + " -> " + hit.GetType().Name);
            if (dpy != IntPtr.Zero)
            {
                // Moves the pointer first and pumps so hover state settles, then sends the press
                // and release of button 1 with a pause between them; each event is flushed so it
                // is sent at once.
                XTestFakeMotionEvent(dpy, -1, p.X, p.Y, UIntPtr.Zero);
                XFlush(dpy);
                Pump(200);
                XTestFakeButtonEvent(dpy, 1, true, UIntPtr.Zero);
                XFlush(dpy);
                Pump(80);
                XTestFakeButtonEvent(dpy, 1, false, UIntPtr.Zero);
                XFlush(dpy);
            }
            else
            {
                SetCursorPos(p.X, p.Y);
                Pump(200);
                mouse_event(0x0002, 0, 0, 0, UIntPtr.Zero);   // MOUSEEVENTF_LEFTDOWN
                Pump(80);
                mouse_event(0x0004, 0, 0, 0, UIntPtr.Zero);   // MOUSEEVENTF_LEFTUP
            }
            // Gives the click and any window-state change 700 ms to land before the count is read.
            Pump(700);
            return clicks;
        }

        // ---- --shot / --shot-live / --shot-dialog -----------------------------------------------

        public static int Shot(string[] args)
        {
            return Shoot(delegate
            {
                using (MainForm form = ShowMain())
                {
                    // The address is only pasted to fill the link summary for the picture; no
                    // download is started.
                    string b = "http://127.0.0.1:8080/";
                    form.UiPaste(b + "files/report-2024.pdf\r\n" + b + "files/photos.zip\r\n" + b + "files/data.xlsx\r\n" + b + "files/photos.zip\r\n");
                    // args[1], if present, is the output path; otherwise a default name is used.
                    SavePng(form, args.Length > 1 ? args[1] : "shot.png");
                    form.Close();
                }
            });
        }

        public static int ShotLive(string[] args)
        {
            return Shoot(delegate
            {
                string dir = TempDir("shot");
                using (var srv = new TestServer())
                using (MainForm form = ShowMain())
                {
                    srv.Start();
                    string b = srv.BaseUrl;
                    form.UiSetSaveDir(dir);
                    // Two slow downloads, the second made a distinct URL by its query string, give
                    // the list running rows to show alongside a quick small file and the big file.
                    form.UiPaste(b + "slow.bin\r\n" + b + "slow.bin?part=2\r\n" + b + "small.txt\r\n" + b + "big.bin\r\n");
                    form.UiStart();
                    // 等到有一个 slow.bin 下到两成以上再拍
                    PumpUntil(() => form.UiTasks.Exists(t => t.State == DlState.Running && t.Received > TestServer.SlowSize / 5), 20000);
                    SavePng(form, args.Length > 1 ? args[1] : "shot-live.png");
                    // Cancels after the picture and waits up to 10 s for the run to stop before
                    // the window closes.
                    form.UiCancel();
                    PumpUntil(() => !form.UiRunning, 10000);
                    form.Close();
                }
                try { Directory.Delete(dir, true); } catch { }
            });
        }

        public static int ShotDialog(string[] args)
        {
            // Defaults to the settings dialog; anything other than "settings" or "update" prints
            // usage and exits with 2.
            string kind = args.Length > 1 ? args[1].ToLowerInvariant() : "settings";
            if (kind != "settings" && kind != "update")
            {
                Console.WriteLine("用法：--shot-dialog [settings|update] [out.png]");
                return 2;
            }
            // The default output name follows the kind, for example "shot-update.png".
            string path = args.Length > 2 ? args[2] : "shot-" + kind + ".png";
            return Shoot(delegate
            {
                using (MainForm form = ShowMain())
                {
                    Form dlg = kind == "update"
                        ? (Form)new UpdateDialog(new VersionPolicy { UpgradeRequired = true, Current = AppInfo.Number, Minimum = "2.0.0", Latest = "2.1.0" })
                        : new SettingsDialog(Settings.Load(), false);
                    using (dlg)
                    {
                        dlg.Show(form);
                        SavePng(dlg, path);
                        dlg.Close();
                    }
                    form.Close();
                }
            });
        }

        private static int Shoot(Action body)
        {
            // KeepSettings restores the user's configuration before the catch runs; any exception
            // is printed in full and mapped to exit code 1.
            try { return KeepSettings(delegate { body(); return 0; }); }
            catch (Exception ex) { Console.WriteLine("截图失败：" + ex); return 1; }
        }

        // 等窗口画完，按它在屏幕上的范围截图
        private static void SavePng(Form f, string path)
        {
            // A relative path is resolved against the current directory and its folder is created
            // first.
            path = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // DrawToBitmap 在 Mono 下不画子控件，所以截屏；窗口有一部分在屏幕外时先挪进来
            Rectangle screen = Screen.FromControl(f).Bounds;
            if (!screen.Contains(f.Bounds))
                f.Location = new Point(Math.Max(screen.Left, Math.Min(f.Left, screen.Right - f.Width)), Math.Max(screen.Top, Math.Min(f.Top, screen.Bottom - f.Height)));
            // Brings the window to the front and waits 500 ms so the captured pixels are the
            // finished window and not whatever covered it.
            f.Activate();
            Pump(500);
            using (var bmp = new Bitmap(f.Width, f.Height))
            {
                // Copies the screen area under the window into a bitmap of the same size, so
                // anything still on top of the window is captured too.
                using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(f.Location, Point.Empty, f.Size);
                bmp.Save(path, ImageFormat.Png);
            }
            Console.WriteLine("截图 -> " + path + "  (" + f.Width + "x" + f.Height + ")");
        }

        // ---- --diag -----------------------------------------------------------------------------

        public static int Diag()
        {
            Settings s = Settings.Load();
            // Looks up the Mono runtime type by reflection. Its non-public static GetDisplayName
            // supplies the version text; without that type the runtime is reported as .NET
            // Framework.
            Type mono = Type.GetType("Mono.Runtime");
            MethodInfo monoName = mono == null ? null : mono.GetMethod("GetDisplayName", BindingFlags.NonPublic | BindingFlags.Static);
            Console.WriteLine("BatchDownload 安装诊断（不联网）");
            Console.WriteLine("版本     : " + AppInfo.Number);
            Console.WriteLine("程序     : " + Assembly.GetExecutingAssembly().Location);
            Console.WriteLine("运行时   : " + (monoName != null ? "Mono " + monoName.Invoke(null, null) : ".NET Framework") + " · CLR " + Environment.Version + (Environment.Is64BitProcess ? " · 64 位" : " · 32 位"));
            Console.WriteLine("系统     : " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " · 64 位" : " · 32 位"));
            // Shows the active language, the saved choice (empty means follow system) and what
            // system detection would pick.
            Console.WriteLine("界面语言 : 当前 " + Lang.Code + " · 已保存 " + (s.Lang.Length == 0 ? "(跟随系统)" : s.Lang) + " · 系统检测 " + Lang.Detect());
            Console.WriteLine("设置文件 : " + Settings.FilePath + (File.Exists(Settings.FilePath) ? "" : "（不存在，使用默认值）"));
            Console.WriteLine("           lang=" + s.Lang + " concurrency=" + s.Concurrency + " retry=" + s.Retry + " timeout=" + s.TimeoutSec
                + " naming=" + s.Naming + " pack=" + (s.Pack ? 1 : 0));
            // The save folder is tested by actually writing to it, not only by checking that it
            // exists.
            Console.WriteLine("保存目录 : " + s.SaveDir + " · " + Writable(s.SaveDir));
            Console.WriteLine("上报配置 : " + Telemetry.ConfigSource);
            Console.WriteLine("上报地址 : " + Telemetry.Endpoint);
            Console.WriteLine("状态文件 : " + Telemetry.StatePath + (File.Exists(Telemetry.StatePath) ? "" : "（还没有）"));
            Console.WriteLine("上报日志 : " + Telemetry.LogPath);
            Console.WriteLine("跟踪日志 : " + TracePath);
            Console.WriteLine("自检日志 : " + LogPath);
            return 0;
        }

        // 写一个探针文件再删掉
        private static string Writable(string dir)
        {
            // A missing folder is reported without trying to create it.
            if (!Directory.Exists(dir)) return "不存在";
            try
            {
                // A GUID in the probe name avoids clashing with an existing file; the probe is
                // deleted right after it is written.
                string probe = Path.Combine(dir, ".batchdownload-probe-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "x");
                File.Delete(probe);
                return "可写";
            }
            catch (Exception ex) { return "不可写（" + ex.Message + "）"; }
        }
    }
}
