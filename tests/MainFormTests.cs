/*
 * Tests that open the real MainForm with settings saved beforehand and then drive it only through
 * its Ui* members: pasting, importing, starting, pausing, cancelling, per-task commands and
 * switching language. Outcomes are read back from UiLastMessage, UiStatusText, UiTasks and files
 * on disk, and expected texts are built through Lang. Wait pumps the form's messages on the test
 * thread until a condition holds. Each test owns a TestServer and disposes both the server and the
 * form at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LiteGet.Tests
{
    /// <summary>The real main window under Xvfb, driven through its Ui* hooks against TestServer.</summary>
    public class MainFormTests
    {
        private static MainForm Open(string dir, int retry)
        {
            TestEnv.Init();
            // The settings are saved before the form is built, so the form starts with this save
            // folder and retry count.
            new Settings { SaveDir = dir, Retry = retry }.Save();
            var f = new MainForm();
            f.Show();
            f.UiQuiet = true;
            return f;
        }

        private static void Wait(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            // Application.DoEvents runs the form's queued messages on this thread between 10 ms
            // sleeps. After 20 s the final assert fails instead of letting the test hang.
            while (!done() && sw.ElapsedMilliseconds < 20000) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done());
        }

        private static void Run(MainForm f)
        {
            f.UiStart();
            // UiRunning is already true when UiStart returns, so Run can wait for it to become
            // false.
            Assert.True(f.UiRunning);
            Wait(() => !f.UiRunning);
        }

        [Fact]
        public void PastedLinksDownloadIntoTheChosenFolder()
        {
            string dir = TestEnv.NewDir();
            using (var srv = new TestServer())
            using (var f = Open(Path.Combine(dir, "none"), 2))
            {
                srv.Start();
                f.UiStart();
                // Starting with no links only produces a message.
                Assert.Equal(Lang.T("请先粘贴下载链接，或导入 Excel 清单"), f.UiLastMessage);
                string u = srv.BaseUrl;
                f.UiPaste(u + "small.txt\n" + u + "big.bin\nnot a link\n" + u + "range.bin\n" + u + "small.txt");
                // Of the five lines, three are distinct links, one repeats small.txt and one is
                // not a link.
                Assert.Equal(Lang.F("已识别 {0} 个链接", 3) + " · " + Lang.F("重复 {0}", 1) + " · " + Lang.F("忽略 {0} 行", 1), f.UiLinkSummary);
                File.WriteAllText(Path.Combine(dir, "file"), "x");
                // A folder under a regular file can never exist. Start therefore refuses with a
                // message that begins with the template, followed by the path, and creates no
                // tasks.
                f.UiSetSaveDir(Path.Combine(dir, "file", "sub"));
                f.UiStart();
                Assert.StartsWith(Lang.F("保存目录不可用，请重新选择：\n{0}", ""), f.UiLastMessage);
                Assert.Empty(f.UiTasks);

                f.UiSetSaveDir(dir);
                f.UiSetNaming(1);
                // UiSetNaming saves the setting straight away.
                Assert.Equal(1, Settings.Load().Naming);
                Run(f);
                Assert.Equal(3, f.UiTasks.Count);
                Assert.All(f.UiTasks, t => Assert.Equal(DlState.Done, t.State));
                Assert.All(f.UiTasks, t => Assert.Equal(dir, Path.GetDirectoryName(t.FilePath)));
                Assert.Equal(TestServer.BigSize, new FileInfo(f.UiTasks[1].FilePath).Length);
                // The status line reports all three files as done.
                Assert.Equal(Lang.F("全部完成 · 共 {0} 个文件", 3), f.UiStatusText);
            }
        }

        [Fact]
        public void ImportReadsACsvAndRefusesOtherTypes()
        {
            string dir = TestEnv.NewDir();
            using (var srv = new TestServer())
            using (var f = Open(dir, 2))
            {
                srv.Start();
                string pdf = Path.Combine(dir, "list.pdf");
                File.WriteAllText(pdf, "x");
                // A .pdf list is refused with the general type message, and an old .xls gets its
                // own message.
                f.UiImport(pdf);
                Assert.Equal(Lang.T("只支持 .xlsx / .csv / .txt 清单文件。"), f.UiLastMessage);
                string xls = Path.Combine(dir, "old.xls");
                File.WriteAllText(xls, "x");
                f.UiImport(xls);
                Assert.Equal(Lang.T("不支持旧版 .xls 格式。请在 Excel 中另存为 .xlsx 或 .csv 后再导入。"), f.UiLastMessage);

                string csv = Path.Combine(dir, "list.csv");
                // The CSV's second column gives the file name, and an empty second column leaves
                // the name to the download.
                File.WriteAllText(csv, srv.BaseUrl + "small.txt,first.txt\n" + srv.BaseUrl + "big.bin,\n");
                f.UiImport(csv);
                Assert.Equal("list.csv", f.UiDropZone.FileName);
                Assert.Equal(Lang.F("已从 {0} 读取 {1} 个链接", "list.csv", 2), f.UiStatusText);
                Run(f);
                Assert.Equal("first.txt", f.UiTasks[0].NewName);
                Assert.All(f.UiTasks, t => Assert.True(File.Exists(t.FilePath)));
                f.UiClearList();
                // UiClearList empties the task list.
                Assert.Empty(f.UiTasks);
            }
        }

        [Fact]
        public void PackingKeepsOnlyTheZip()
        {
            string dir = TestEnv.NewDir();
            using (var srv = new TestServer())
            using (var f = Open(dir, 2))
            {
                srv.Start();
                f.UiPaste(srv.BaseUrl + "small.txt\n" + srv.BaseUrl + "big.bin");
                f.UiSetPack(true);
                // Turning packing on announces the zip name before anything starts.
                Assert.Equal(Lang.F("完成后会打包成 {0}.zip，只保留压缩包", ZipPacker.DefaultName), f.UiStatusText);
                Run(f);
                // After packing, the zip is the only file left in the folder, so the downloaded
                // originals have been deleted.
                Assert.Equal(new[] { f.UiZipPath }, Directory.GetFiles(dir));
                using (var zip = System.IO.Compression.ZipFile.OpenRead(f.UiZipPath)) Assert.Equal(2, zip.Entries.Count);
                f.UiCommand(f.UiTasks[0], TaskCommand.Open);
                // Opening a packed task points the user to the zip instead.
                Assert.Equal(Lang.T("原始文件已打进压缩包，点状态栏的「打开压缩包」查看"), f.UiLastMessage);
            }
        }

        [Fact]
        public void PauseResumeAndCancelASlowDownload()
        {
            string dir = TestEnv.NewDir();
            using (var srv = new TestServer())
            using (var f = Open(dir, 2))
            {
                srv.Start();
                f.UiPaste(srv.BaseUrl + "slow.bin");
                f.UiStart();
                DownloadTask t = f.UiTasks[0];
                // A received count above zero shows the download is actually under way.
                Wait(() => t.Received > 0);
                // 下载中：重试、移除、打开都要说明原因
                f.UiCommand(t, TaskCommand.Retry);
                Assert.Equal(Lang.T("请等待当前任务结束后再重试"), f.UiLastMessage);
                f.UiCommand(t, TaskCommand.Remove);
                Assert.Equal(Lang.T("这个任务正在下载，无法移除"), f.UiLastMessage);
                f.UiCommand(t, TaskCommand.Open);
                Assert.Equal(Lang.T("文件还没下载完"), f.UiLastMessage);

                f.UiPause();
                Wait(() => !f.UiRunning);
                Assert.Equal(Lang.T("已暂停 · 所有任务已停止"), f.UiStatusText);
                // The pause puts the task back to Pending, and Run then resumes it to the full
                // size.
                Assert.Equal(DlState.Pending, t.State);
                Run(f);
                Assert.Equal(DlState.Done, t.State);
                Assert.Equal(TestServer.SlowSize, new FileInfo(t.FilePath).Length);

                // The query suffix makes this a distinct link. UiTasks[0] is the new task, and the
                // 0 / 1 status shows that a paste replaces the list.
                f.UiPaste(srv.BaseUrl + "slow.bin?2");
                f.UiStart();
                t = f.UiTasks[0];
                Wait(() => t.Received > 0);
                f.UiCancel();
                Wait(() => !f.UiRunning);
                Assert.Equal(DlState.Canceled, t.State);
                Assert.Equal(Lang.F("已停止 · 完成 {0} / {1}", 0, 1), f.UiStatusText);

                // 下载中关窗：先问，再停下引擎，.part 留着
                f.UiPaste(srv.BaseUrl + "slow.bin?3");
                f.UiStart();
                t = f.UiTasks[0];
                Wait(() => t.Received > 0);
                f.Close();
                // Close has already stopped the engine when it returns, because the checks on the
                // .part file and the task state run without waiting.
                Assert.Equal(Lang.F("还有 {0} 个任务正在下载。\n\n退出后未完成的部分会保留为 .part 文件，下次可以续传。", 1), f.UiLastMessage);
                Assert.True(File.Exists(t.FilePath + ".part"));
                Assert.NotEqual(DlState.Running, t.State);
            }
        }

        [Fact]
        public void RetryFailedRunsTheFailedTaskAgain()
        {
            string dir = TestEnv.NewDir();
            // Retry 0 makes flaky.bin fail on the first run.
            using (var srv = new TestServer())
            using (var f = Open(dir, 0))
            {
                srv.Start();
                // With no failed tasks, this only gives a message.
                f.UiRetryFailed();
                Assert.Equal(Lang.T("没有失败的任务"), f.UiLastMessage);
                f.UiPaste(srv.BaseUrl + "flaky.bin\n" + srv.BaseUrl + "small.txt");
                Run(f);
                DownloadTask flaky = f.UiTasks[0], small = f.UiTasks[1];
                Assert.Equal(DlState.Failed, flaky.State);
                Assert.Equal(Lang.F("下载结束 · 成功 {0} 个，失败 {1} 个（可点「重试失败项」）", 1, 1), f.UiStatusText);
                // Retrying the failed items runs flaky.bin again, and on that second request it
                // succeeds.
                f.UiRetryFailed();
                Wait(() => !f.UiRunning);
                Assert.Equal(DlState.Done, flaky.State);
                string first = flaky.FilePath;
                // Retrying a finished task downloads it again, and the new file must not overwrite
                // the first, so its path differs.
                f.UiCommand(flaky, TaskCommand.Retry);
                Wait(() => !f.UiRunning);
                Assert.Equal(DlState.Done, flaky.State);
                Assert.NotEqual(first, flaky.FilePath);

                // 完成后的任务命令
                File.Delete(small.FilePath);
                f.UiCommand(small, TaskCommand.Open);
                Assert.Equal(Lang.T("文件已被移动或删除"), f.UiLastMessage);
                f.UiCommand(small, TaskCommand.CopyLink);
                // Either the success message or the failure message for the clipboard is accepted.
                Assert.Contains(f.UiLastMessage, new[] { Lang.T("已复制下载链接"), Lang.T("复制失败，请稍后再试") });
                // Deleting the whole folder is what triggers the missing-folder message.
                Directory.Delete(dir, true);
                f.UiCommand(small, TaskCommand.OpenFolder);
                Assert.Equal(Lang.T("文件所在目录不存在"), f.UiLastMessage);
                // Remove on a finished task succeeds and marks it Removed, unlike during a
                // download.
                f.UiCommand(small, TaskCommand.Remove);
                Assert.True(small.Removed);
            }
        }

        [Fact]
        public void LanguageSwitchRetranslatesAndMirrors()
        {
            using (var f = Open(TestEnv.NewDir(), 2))
            {
                try
                {
                    Lang.Set("ar");
                    f.UiRetranslate();
                    // Arabic mirrors the form. The naming box and the status line show the
                    // translated keys.
                    Assert.Equal(RightToLeft.Yes, f.RightToLeft);
                    Assert.Equal(Lang.T("保留原文件名"), f.UiNamingSelect.SelectedText);
                    Assert.Equal(Lang.T("就绪"), f.UiStatusText);
                    // Caption rectangle 2 lying left of rectangle 0 shows that the caption buttons
                    // were mirrored.
                    Assert.True(f.UiCaptionScreenRects()[2].X < f.UiCaptionScreenRects()[0].X);
                    Lang.Set("zh");
                    f.UiRetranslate();
                    Assert.Equal(RightToLeft.No, f.RightToLeft);
                    // Under zh the form returns to left-to-right, and these keys are shown exactly
                    // as written.
                    Assert.Equal("就绪", f.UiStatusText);
                    Assert.Equal("还没有链接", f.UiLinkSummary);
                }
                finally { Lang.Set("en"); }
            }
        }
    }
}
