/*
 * Lets the user collect links, run them and follow their progress. Links from the paste box and
 * from an imported file are merged without duplicates into a Batch, which gets its own Downloader,
 * and its tasks go to the front of the shared list. Downloader events can arrive off the UI
 * thread, so TaskChanged only sets _dirty for a 150 ms timer to redraw, and Finished is posted
 * back, where it becomes paused, stopped or finished. A finished batch may be zipped on a pool
 * thread, after which its original files are deleted and its tasks marked as packed. The flags
 * _busy, _paused, _packing and _stop together gate every button and list command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace LiteGet
{
    /// <summary>
    /// 主窗口：粘贴 / 导入链接，选项，开始 / 暂停 / 取消，任务列表和状态栏。
    /// 这个文件放行为和测试钉子；外观、布局和绘制在 MainForm.Layout.cs。
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        /// <summary>One Downloader and the tasks it was made for.</summary>
        private sealed class Batch
        {
            /// <summary>
            /// Dl is created per batch with the save directory current at Start; Dir keeps that
            /// directory for packing and the notice even if the setting changes later.
            /// </summary>
            public Downloader Dl;
            public string Dir;
            public readonly List<DownloadTask> Tasks = new List<DownloadTask>();
        }

        private readonly Settings _set = Settings.Load();
        private readonly List<DownloadTask> _tasks = new List<DownloadTask>();
        /// <summary>
        /// Maps every task to the batch that created it, so retries and removal reach the right
        /// Downloader and directory.
        /// </summary>
        private readonly Dictionary<DownloadTask, Batch> _batchOf = new Dictionary<DownloadTask, Batch>();
        // 原始文件已经打进压缩包（并删除）的任务
        private readonly HashSet<DownloadTask> _packed = new HashSet<DownloadTask>();
        /// <summary>
        /// A Forms timer, so its Tick always runs on the UI thread.
        /// </summary>
        private readonly System.Windows.Forms.Timer _tick = new System.Windows.Forms.Timer();
        /// <summary>
        /// The batch that the buttons, counts and progress refer to; RetryFailed and the Retry
        /// command can switch it to an older batch.
        /// </summary>
        private Batch _cur;
        // true from Start until the UI has handled Finished (and the packing after it)
        private bool _busy, _paused, _packing, _closing, _inSettings;
        // what the running batch was asked to do: 0 nothing, 1 pause, 2 cancel
        private int _stop;
        /// <summary>
        /// Set from TaskChanged, which can come from a worker thread; volatile, so the timer tick
        /// sees the write.
        /// </summary>
        private volatile bool _dirty;
        private LinkList _pasteList = new LinkList();
        /// <summary>
        /// Null while no file is imported; every reader checks for that.
        /// </summary>
        private LinkList _import;
        private string _importName = string.Empty;
        /// <summary>
        /// Full path of the last zip made, empty until a pack succeeds; it also decides whether the
        /// zip button is shown.
        /// </summary>
        private string _zip = string.Empty;
        /// <summary>
        /// The last message shown or path opened, kept even when UiQuiet suppresses the dialog.
        /// </summary>
        private string _last = string.Empty;
        // status line and completion notice are kept as functions so a language switch redraws them
        private Func<string> _status = () => Lang.T("就绪");
        /// <summary>
        /// Both are null while no notice is shown; Measure and OnPaint test _noticeHead for that.
        /// </summary>
        private Func<string> _noticeHead, _noticeSub;
        private string _noticeDir = string.Empty;

        public MainForm()
        {
            SetupChrome();
            Build();
            // Progress is redrawn at most every 150 ms, however often tasks report.
            _tick.Interval = 150;
            _tick.Tick += delegate { if (_dirty) { _dirty = false; OnProgress(); } };
            _tick.Start();
            // VersionCheck.Start posts its dialog with BeginInvoke before Application.Run: the handle must exist.
            IntPtr h = Handle;
            // Sets every text, the right-to-left state and the button state once all controls
            // exist.
            Retranslate();
        }

        // ---- messages -------------------------------------------------------------------------

        private void Say(Func<string> text)
        {
            // The function is kept so that later repaints and language switches rebuild the line,
            // while _last keeps the text as it reads now.
            _status = text;
            _last = text();
            // Only the status strip is repainted.
            Invalidate(StatusRect());
        }

        private void Say(string key) { Say(() => Lang.T(key)); }

        private void Tell(string text, string caption, MessageBoxIcon icon)
        {
            _last = text;
            // With UiQuiet set, the message is only recorded, so the caller goes on without
            // waiting for a dialog.
            if (!UiQuiet) MessageBox.Show(this, text, caption, MessageBoxButtons.OK, icon);
        }

        private void Shell(string path)
        {
            _last = path;
            if (UiQuiet) return;
            // 这里没有 xdg-open 之类时会失败，吞掉
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Runs the action later on the UI thread; it does nothing if the handle is gone, and a
        /// failing BeginInvoke is swallowed.
        /// </summary>
        private void Post(Action a)
        {
            if (!IsHandleCreated || IsDisposed) return;
            try { BeginInvoke(a); } catch { }
        }

        /// <summary>
        /// A failing save is ignored; the in-memory setting still applies.
        /// </summary>
        private void SaveSettings() { try { _set.Save(); } catch { } }

        // ---- paste / import ---------------------------------------------------------------------

        private void OnPasteChanged()
        {
            // Reparsed on every edit. The ready message appears only when idle and at least one
            // link exists, from either source.
            _pasteList = SheetReader.ParseText(_paste.Text);
            if (!_busy && !_paused && LinkCount() > 0) Say("准备就绪，点「开始下载」");
            Invalidate(CountRect());
        }

        /// <summary>
        /// Counts both sources including links that appear in both; StartClicked drops those, so
        /// the number of tasks can be lower.
        /// </summary>
        private int LinkCount() { return _pasteList.Urls.Count + (_import == null ? 0 : _import.Urls.Count); }

        private string Summary()
        {
            int n = LinkCount();
            if (n == 0) return Lang.T("还没有链接");
            string s = Lang.F("已识别 {0} 个链接", n);
            if (_import != null && _import.Urls.Count > 0) s += " · " + Lang.F("Excel {0} 个", _import.Urls.Count);
            // Duplicates and ignored lines are the figures each parser reported within its own
            // list.
            int dup = _pasteList.Duplicates + (_import == null ? 0 : _import.Duplicates);
            int ign = _pasteList.Ignored + (_import == null ? 0 : _import.Ignored);
            if (dup > 0) s += " · " + Lang.F("重复 {0}", dup);
            if (ign > 0) s += " · " + Lang.F("忽略 {0} 行", ign);
            return s;
        }

        private void FromClipboard()
        {
            string text = null;
            try { if (Clipboard.ContainsText()) text = Clipboard.GetText(); } catch { }
            if (string.IsNullOrEmpty(text)) { Say("剪贴板里没有文本内容"); return; }
            string old = _paste.Text;
            // Puts a line break before the pasted text unless the box is empty or already ends
            // with a newline.
            _paste.Text = old.Length == 0 || old.EndsWith("\n") ? old + text : old + "\r\n" + text;
        }

        private void ChooseImport()
        {
            if (UiQuiet) return;
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = Lang.T("选择要导入的清单文件");
                dlg.Filter = Lang.T("表格文件") + "|*.xlsx;*.csv;*.txt|" + Lang.T("Excel 工作簿") + "|*.xlsx|"
                    + Lang.T("CSV 文件") + "|*.csv|" + Lang.T("文本文件") + "|*.txt|" + Lang.T("所有文件") + "|*.*";
                if (dlg.ShowDialog(this) == DialogResult.OK) Import(dlg.FileName);
            }
        }

        private void Import(string path)
        {
            // A null path becomes an empty string, which fails the extension test.
            string ext = Path.GetExtension(path ?? string.Empty).ToLowerInvariant();
            // .xls 交给 SheetReader，它有自己的说明（另存为 .xlsx / .csv）
            if (ext != ".xlsx" && ext != ".csv" && ext != ".txt" && ext != ".xls")
            {
                Tell(Lang.T("只支持 .xlsx / .csv / .txt 清单文件。"), Lang.T("无法导入"), MessageBoxIcon.Warning);
                return;
            }
            LinkList list;
            // Reader errors, including its own message for .xls, are shown as a warning, and the
            // earlier import stays in place.
            try { list = SheetReader.Read(path); }
            catch (Exception ex)
            {
                Tell(ex.Message, Lang.T("导入失败"), MessageBoxIcon.Warning);
                return;
            }
            string name = Path.GetFileName(path);
            // A file without links also leaves the earlier import in place.
            if (list.Urls.Count == 0)
            {
                Say("这个文件里没有找到链接");
                return;
            }
            _import = list;
            _importName = name;
            ShowImport();
            // name and list are captured, so the message is rebuilt in the new language after a
            // switch.
            Say(() => Lang.F("已从 {0} 读取 {1} 个链接", name, list.Urls.Count));
            Invalidate(CountRect());
        }

        private void ShowImport()
        {
            _zone.FileName = _import == null ? string.Empty : _importName;
            // The column is mentioned only when the links were not found in column 1.
            _zone.Detail = _import == null ? string.Empty : Lang.F("{0} 个链接", _import.Urls.Count)
                + (_import.Column != 1 ? Lang.F("（第 {0} 列）", _import.Column) : string.Empty);
        }

        private void ClearImport()
        {
            _import = null;
            _importName = string.Empty;
            ShowImport();
            Invalidate(CountRect());
        }

        private void SaveTemplate()
        {
            if (UiQuiet) return;
            string path;
            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = Lang.T("保存下载清单模板");
                dlg.FileName = Lang.T("下载清单模板.xlsx");
                dlg.Filter = Lang.T("Excel 工作簿") + "|*.xlsx";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                path = dlg.FileName;
            }
            try
            {
                // Writing errors are shown in a dialog instead of being thrown.
                SheetReader.WriteTemplate(path);
                Tell(Lang.F("模板已保存到：\n{0}\n\n打开它，在 A 列填上下载链接，保存后再回到这里点「选择文件」导入。", path),
                    Lang.T("模板已生成"), MessageBoxIcon.Information);
            }
            catch (Exception ex) { Tell(ex.Message, Lang.T("模板保存失败"), MessageBoxIcon.Error); }
        }

        // ---- options ----------------------------------------------------------------------------

        private void ChooseFolder()
        {
            if (UiQuiet) return;
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = Lang.T("选择下载文件的保存位置");
                dlg.SelectedPath = _set.SaveDir;
                if (dlg.ShowDialog(this) == DialogResult.OK) SetSaveDir(dlg.SelectedPath);
            }
        }

        private void SetSaveDir(string dir)
        {
            // Affects only batches started after this; earlier batches keep their own Batch.Dir.
            _set.SaveDir = dir;
            SaveSettings();
            Invalidate();
        }

        private void OpenSaveDir()
        {
            // The folder is created first so a not-yet-used save directory still opens; if
            // creation fails, Shell is still tried and ignores its own errors.
            try { Directory.CreateDirectory(_set.SaveDir); } catch { }
            Shell(_set.SaveDir);
        }

        private void OnPackChanged()
        {
            _set.Pack = _pack.Checked;
            SaveSettings();
            if (_set.Pack) Say(() => Lang.F("完成后会打包成 {0}.zip，只保留压缩包", ZipPacker.DefaultName));
            else Say("已关闭打包");
            // Layout reruns because the zip button's visibility depends on this setting.
            LayoutUi();
        }

        private void OpenSettings()
        {
            if (UiQuiet) return;
            // The flag holds off ApplyRtl in Retranslate while the dialog is open; the finally
            // resets it even if the dialog throws, and right-to-left is applied once it is closed.
            _inSettings = true;
            try
            {
                using (var dlg = new SettingsDialog(_set, _busy))
                {
                    dlg.LanguageChanged = Retranslate;
                    dlg.ShowDialog(this);
                }
            }
            finally { _inSettings = false; }
            ApplyRtl();
        }

        // ---- start / pause / cancel ----------------------------------------------------------

        private void StartClicked()
        {
            if (_busy) return;
            // After a pause, Start resumes the same tasks with the batch's existing Downloader
            // instead of building a new batch.
            if (_paused && _cur != null)
            {
                Run(_cur.Tasks, "继续下载…");
                return;
            }
            var urls = new List<string>();
            var names = new List<string>();
            // The first occurrence wins, so a link both pasted and imported gives one task
            // carrying the pasted list's new name.
            var seen = new HashSet<string>();
            foreach (LinkList l in new[] { _pasteList, _import })
            {
                if (l == null) continue;
                for (int i = 0; i < l.Urls.Count; i++)
                    if (seen.Add(l.Urls[i])) { urls.Add(l.Urls[i]); names.Add(l.NewNames[i]); }
            }
            if (urls.Count == 0)
            {
                Tell(Lang.T("请先粘贴下载链接，或导入 Excel 清单"), Lang.T("开始下载"), MessageBoxIcon.Information);
                return;
            }
            string dir = _set.SaveDir;
            // Probes by writing and deleting a temporary file, because an existing folder can
            // still refuse writes.
            if (!Writable(dir))
            {
                Tell(Lang.F("保存目录不可用，请重新选择：\n{0}", dir), Lang.T("无法写入"), MessageBoxIcon.Warning);
                return;
            }
            var b = new Batch { Dir = dir, Dl = new Downloader(_set, dir) };
            for (int i = 0; i < urls.Count; i++)
            {
                // Index counts from 1 in link order within each batch.
                var t = new DownloadTask(urls[i], names[i]) { Index = i + 1 };
                b.Tasks.Add(t);
                _batchOf[t] = b;
            }
            // Handlers are attached before Start so the first events are not missed; Finished is
            // posted because it can come from another thread.
            b.Dl.TaskChanged += delegate { _dirty = true; };
            b.Dl.Finished += delegate { Post(OnFinished); };
            // New batches go to the top of the list, above earlier ones.
            _tasks.InsertRange(0, b.Tasks);
            _cur = b;
            _list.ScrollToTop();
            Run(b.Tasks, "开始下载…");
        }

        private static bool Writable(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".bd-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        private void Run(List<DownloadTask> tasks, string key)
        {
            // Resets the per-run state and clears the previous notice before the engine starts;
            // setting _dirty forces a progress redraw on the next tick.
            _busy = true;
            _paused = false;
            _stop = 0;
            _noticeHead = _noticeSub = null;
            Say(key);
            _cur.Dl.Start(tasks);
            _dirty = true;
            UpdateButtons();
        }

        private void PauseClicked()
        {
            // Ignored unless a batch is running, not packing, and no stop has been asked for yet.
            if (!_busy || _packing || _stop != 0) return;
            _stop = 1;
            // The engine stops on its own time; the paused state is entered only when its Finished
            // reaches OnFinished.
            _cur.Dl.Pause();
            UpdateButtons();
        }

        private void CancelClicked()
        {
            // While paused, the engine is idle, so the form settles the states itself: a task with
            // some bytes received becomes Canceled, one with none becomes Skipped, and ended tasks
            // keep their state.
            if (_paused && !_busy)
            {
                // 已暂停时引擎不在跑：照引擎取消的规则收尾，.part 保留
                foreach (DownloadTask t in _cur.Tasks)
                {
                    if (Ended(t.State)) continue;
                    if (t.Received > 0) { t.State = DlState.Canceled; t.Error = Lang.T("已取消（未完成的部分保留，可继续）"); }
                    else t.State = DlState.Skipped;
                }
                _paused = false;
                Stopped();
                return;
            }
            // Otherwise cancel is sent only once per run and never while packing.
            if (!_busy || _packing || _stop == 2) return;
            _stop = 2;
            Say("正在取消…");
            _cur.Dl.Cancel();
            UpdateButtons();
        }

        private void Stopped()
        {
            int total, done, failed;
            Counts(out total, out done, out failed);
            // done and total are captured now, so the line keeps these numbers after a language
            // switch.
            Say(() => Lang.F("已停止 · 完成 {0} / {1}", done, total));
            UpdateButtons();
            _list.Invalidate();
            Invalidate();
        }

        private static bool Ended(DlState s)
        {
            // Any other state counts as still to do.
            return s == DlState.Done || s == DlState.Failed || s == DlState.Canceled || s == DlState.Skipped;
        }

        /// <summary>
        /// Counts only the current batch, skipping removed tasks; a task in a state other than Done
        /// or Failed adds to total only.
        /// </summary>
        private void Counts(out int total, out int done, out int failed)
        {
            total = done = failed = 0;
            if (_cur == null) return;
            foreach (DownloadTask t in _cur.Tasks)
            {
                if (t.Removed) continue;
                total++;
                if (t.State == DlState.Done) done++;
                else if (t.State == DlState.Failed) failed++;
            }
        }

        /// <summary>Timer tick after a TaskChanged: list, bar and status line follow the batch.</summary>
        private void OnProgress()
        {
            _list.Invalidate();
            Invalidate(ListHeadRect());
            if (_cur == null) { _bar.Value = 0; return; }
            double sum = 0;
            int total, done, failed;
            Counts(out total, out done, out failed);
            foreach (DownloadTask t in _cur.Tasks)
            {
                if (t.Removed) continue;
                // For the bar, failed tasks count as complete, partial ones by their bytes, and
                // tasks of unknown size as zero. For example, one done, one failed, one at 50 of
                // 200 bytes and one unknown give (1 + 1 + 0.25 + 0) / 4 = 0.5625.
                if (t.State == DlState.Done || t.State == DlState.Failed) sum += 1;
                else if (t.Total > 0) sum += Math.Min(1.0, (double)t.Received / t.Total);
            }
            _bar.Value = total == 0 ? 0 : sum / total;
            // The queue line is written only during a normal run, so pause, cancel and packing
            // messages stay visible.
            if (_busy && _stop == 0 && !_packing)
                Say(() => Lang.F("队列 {0} 个任务", total) + Lang.F(" · 已完成 {0}", done)
                    + (failed > 0 ? Lang.F(" · 失败 {0}", failed) : string.Empty));
        }

        private void OnFinished()
        {
            // A Finished post that arrives after closing began, or after the list was cleared, is
            // dropped.
            if (IsDisposed || _closing || _cur == null) return;
            // _stop is read and reset before the pending progress is flushed, so the decision
            // below uses the request made during this run.
            int stop = _stop;
            _stop = 0;
            _dirty = false;
            OnProgress();
            bool left = false;
            foreach (DownloadTask t in _cur.Tasks) if (!t.Removed && !Ended(t.State)) left = true;
            // A pause that arrives after every task has already ended counts as a normal end, so
            // packing and the notice still happen.
            if (stop == 1 && left)
            {
                _busy = false;
                _paused = true;
                Say("已暂停 · 所有任务已停止");
                UpdateButtons();
            }
            else if (stop == 2)
            {
                _busy = false;
                Stopped();
            }
            else EndOfBatch();
        }

        private void EndOfBatch()
        {
            int total, done, failed;
            Counts(out total, out done, out failed);
            // done and failed are captured, so every later status built from end keeps this
            // batch's numbers.
            Func<string> end = () => failed == 0
                ? Lang.F("全部完成 · 共 {0} 个文件", done)
                : Lang.F("下载结束 · 成功 {0} 个，失败 {1} 个（可点「重试失败项」）", done, failed);
            var files = new List<string>();
            var packing = new List<DownloadTask>();
            // Only Done tasks whose file still exists and which were not packed before are zipped,
            // so a retried batch packs just its new files.
            if (_set.Pack)
                foreach (DownloadTask t in _cur.Tasks)
                    if (!t.Removed && t.State == DlState.Done && !_packed.Contains(t) && File.Exists(t.FilePath))
                    {
                        files.Add(t.FilePath);
                        packing.Add(t);
                    }
            if (files.Count == 0)
            {
                if (_set.Pack) Say(() => end() + " · " + Lang.T("没有可打包的文件"));
                else Say(end);
                Notice(done, failed, false);
                _busy = false;
                UpdateButtons();
                return;
            }
            // _packing disables Pause and Cancel and makes closing skip the download prompt; _busy
            // stays true until the posted callback below.
            _packing = true;
            int n = files.Count;
            Say(() => Lang.F("正在把 {0} 个文件打包成压缩包…", n));
            UpdateButtons();
            // The worker reads only these locals, and every field is changed back on the UI thread
            // through Post.
            string dir = _cur.Dir;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string zip = string.Empty, error = null;
                try
                {
                    int count;
                    // An empty result counts as no zip; the originals are deleted only after a
                    // non-empty path is returned, and any file that cannot be deleted is left
                    // where it is.
                    zip = ZipPacker.Pack(dir, files, out count);
                    // 打包成功才清理本批的原始文件
                    if (zip.Length > 0) foreach (string f in files) { try { File.Delete(f); } catch { } }
                }
                catch (Exception ex) { error = ex.Message; }
                Post(delegate
                {
                    _packing = false;
                    _busy = false;
                    // On success the tasks are marked as packed, so Open points to the zip and
                    // they are not packed again.
                    if (zip.Length > 0)
                    {
                        _zip = zip;
                        foreach (DownloadTask t in packing) _packed.Add(t);
                        Say(() => end() + " · " + Lang.T("已打包成压缩包") + Lang.T("，原始文件已清理"));
                        Notice(done, failed, true);
                    }
                    else
                    {
                        // An empty path without an error is reported as nothing to pack.
                        Say(() => end() + " · " + Lang.T(error == null ? "没有可打包的文件" : "打包失败"));
                        Notice(done, failed, false);
                        if (error != null) Tell(error, Lang.T("打包失败"), MessageBoxIcon.Error);
                    }
                    UpdateButtons();
                });
            });
        }

        /// <summary>
        /// Builds the notice as functions of the captured counts; its folder is the zip's folder
        /// when packed, otherwise the batch directory.
        /// </summary>
        private void Notice(int done, int failed, bool packed)
        {
            if (packed)
            {
                _noticeHead = () => Lang.T("压缩包已生成并保存") + Lang.F(" · 共 {0} 个文件", done);
                _noticeSub = () => Lang.T("原始文件已清理 · 点击打开文件夹");
                _noticeDir = Path.GetDirectoryName(_zip);
            }
            else
            {
                _noticeHead = () => Lang.T("下载完成") + " · " + (failed == 0
                    ? Lang.F("共 {0} 个文件已保存", done) : Lang.F("成功 {0} 个 · 失败 {1} 个", done, failed));
                _noticeSub = () => Lang.T(done > 0 ? "点击打开所在文件夹" : "点击打开保存目录");
                _noticeDir = _cur.Dir;
            }
            // Layout reruns because the notice strip takes room from the list.
            LayoutUi();
        }

        private void OpenZip()
        {
            if (_zip.Length == 0) { Say("还没有生成压缩包"); return; }
            Shell(Path.GetDirectoryName(_zip));
        }

        // ---- list -------------------------------------------------------------------------------

        private void RetryFailed()
        {
            if (_busy) return;
            Batch b = null;
            var failed = new List<DownloadTask>();
            foreach (DownloadTask t in _tasks)
            {
                if (t.Removed || t.State != DlState.Failed) continue;
                // 一次只跑一个批次：取第一个失败任务所在的批次
                if (b == null) b = _batchOf[t];
                if (_batchOf[t] == b) failed.Add(t);
            }
            // No failed task exists in any batch.
            if (b == null) { Say("没有失败的任务"); return; }
            // Only that batch's failed tasks run now; failures in other batches wait for a later
            // retry.
            _cur = b;
            Run(failed, "开始下载…");
        }

        private void ClearList()
        {
            if (_busy) return;
            // Ignored while busy but allowed while paused, which drops the paused batch and the
            // chance to resume it.
            _tasks.Clear();
            _batchOf.Clear();
            _packed.Clear();
            _cur = null;
            _paused = false;
            _noticeHead = _noticeSub = null;
            _bar.Value = 0;
            Say("列表已清空");
            UpdateButtons();
            LayoutUi();
        }

        private void OnCommand(DownloadTask t, TaskCommand cmd)
        {
            switch (cmd)
            {
                case TaskCommand.Open:
                    // Packed originals were deleted, so that check must come before the state and
                    // file checks.
                    if (_packed.Contains(t)) Say("原始文件已打进压缩包，点状态栏的「打开压缩包」查看");
                    else if (t.State != DlState.Done) Say("文件还没下载完");
                    else if (!File.Exists(t.FilePath)) Say("文件已被移动或删除");
                    else Shell(t.FilePath);
                    break;
                case TaskCommand.OpenFolder:
                    // The directory is derived only when the task has a path.
                    string dir = t.FilePath.Length == 0 ? string.Empty : Path.GetDirectoryName(t.FilePath);
                    if (t.FilePath.Length == 0) Say("这个任务还没有保存路径");
                    else if (!Directory.Exists(dir)) Say("文件所在目录不存在");
                    else Shell(dir);
                    break;
                case TaskCommand.CopyLink:
                    Copy(t.Url, "已复制下载链接");
                    break;
                case TaskCommand.CopyPath:
                    if (t.FilePath.Length == 0) Say("这个任务还没有保存路径");
                    else Copy(t.FilePath, "已复制保存路径");
                    break;
                case TaskCommand.Retry:
                    // Blocked while a batch runs or is paused, so _cur is not switched under it.
                    if (_busy || _paused) { Say("请等待当前任务结束后再重试"); break; }
                    _packed.Remove(t);
                    // 引擎跳过已完成的任务：重新下载时当作新任务（另取文件名）
                    if (t.State == DlState.Done) { t.State = DlState.Pending; t.FilePath = string.Empty; t.Received = 0; }
                    // The task's own batch becomes current, so its Downloader and directory are
                    // used.
                    _cur = _batchOf[t];
                    Run(new List<DownloadTask> { t }, "开始下载…");
                    break;
                case TaskCommand.Remove:
                    // Only unfinished tasks of the running or paused batch are protected; other
                    // tasks are just flagged Removed and stay in _tasks.
                    if ((_busy || _paused) && _batchOf[t] == _cur && !Ended(t.State)) { Say("这个任务正在下载，无法移除"); break; }
                    t.Removed = true;
                    _list.Invalidate();
                    Invalidate(ListHeadRect());
                    break;
            }
        }

        private void Copy(string text, string okKey)
        {
            // Mono / Xvfb 下剪贴板偶尔不可用
            try { Clipboard.SetText(text); Say(okKey); }
            catch { Say("复制失败，请稍后再试"); }
        }

        // ---- closing ----------------------------------------------------------------------------

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Asks only while the engine is actually downloading; when idle or packing, the form
            // closes without a prompt.
            if (_busy && !_packing && _cur != null && _cur.Dl.Running)
            {
                int n = 0;
                foreach (DownloadTask t in _cur.Tasks) if (!t.Removed && !Ended(t.State)) n++;
                string msg = Lang.F("还有 {0} 个任务正在下载。\n\n退出后未完成的部分会保留为 .part 文件，下次可以续传。", n);
                _last = msg;
                if (!UiQuiet && MessageBox.Show(this, msg, Lang.T("确定要退出吗？"), MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                // _closing is set before pausing, so OnFinished drops the Finished post that the
                // pause triggers.
                _closing = true;
                // 暂停 = 停下所有任务并保留 .part
                _cur.Dl.Pause();
                _cur.Dl.Wait(3000);
            }
            // Set on every path, so any late Finished is dropped, and the timer stops redrawing.
            _closing = true;
            _tick.Stop();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Only the timer and the tooltip are disposed here; child controls are disposed with
            // the base form.
            if (disposing) { _tick.Dispose(); _tip.Dispose(); }
            base.Dispose(disposing);
        }

        // ---- test hooks (--uitest / --shot* / --clicktest and the tests) ------------------------
        internal bool UiQuiet { get; set; }
        /// <summary>
        /// These members drive the form without dialogs: UiQuiet suppresses message boxes, file
        /// dialogs and shell launches, while _last still records what would have been shown or
        /// opened.
        /// </summary>
        internal string UiLastMessage { get { return _last; } }
        internal string UiStatusText { get { return _status(); } }
        internal void UiPaste(string text) { _paste.Text = text; }
        internal string UiLinkSummary { get { return Summary(); } }
        internal void UiImport(string path) { Import(path); }
        internal void UiSetSaveDir(string dir) { SetSaveDir(dir); }
        internal void UiSetNaming(int mode) { _naming.SelectedIndex = mode; }
        internal void UiSetPack(bool on) { _pack.Checked = on; }
        internal void UiStart() { StartClicked(); }
        internal void UiPause() { PauseClicked(); }
        internal void UiCancel() { CancelClicked(); }
        internal void UiRetryFailed() { RetryFailed(); }
        internal void UiClearList() { ClearList(); }
        internal void UiCommand(DownloadTask t, TaskCommand cmd) { OnCommand(t, cmd); }
        internal bool UiRunning { get { return _busy; } }
        internal List<DownloadTask> UiTasks { get { return _tasks; } }
        internal string UiZipPath { get { return _zip; } }
        internal void UiRetranslate() { Retranslate(); }
        internal System.Drawing.Rectangle[] UiCaptionScreenRects()
        {
            // Screen rectangles of the three caption buttons, in the order minimise, maximise,
            // close.
            return new[] { _btnMin, _btnMax, _btnClose }.Select(b => b.RectangleToScreen(b.ClientRectangle)).ToArray();
        }
        internal TaskListView UiTaskList { get { return _list; } }
        internal FileDropZone UiDropZone { get { return _zone; } }
        internal SoftSelect UiNamingSelect { get { return _naming; } }
        internal RoundedTextArea UiPasteBox { get { return _paste; } }
    }
}
