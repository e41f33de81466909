/*
 * Draws a scrollable list of download tasks as single-line rows under a fixed header, and turns
 * mouse input into task commands. Painting and hit-testing both go through Metrics, which lays
 * columns out from the right edge and drops the size and progress columns when the width runs
 * short, so what is drawn and what is clickable share one geometry. Rows are addressed by their
 * index among tasks not marked Removed, while the selection and the context-menu target hold task
 * references. Menu clicks, open-button presses and double clicks all report through the Command
 * event, and the wheel, the scrollbar and painting all read and clamp the same scroll offset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace LiteGet
{
    /// <summary>Task list — single-line rows, scrollable, right-click menu.</summary>
    internal sealed class TaskListView : FlatControl
    {
        /// <summary>
        /// Owners fill this list directly. Tasks marked Removed stay in it but are skipped by every
        /// row count, hit-test and paint, and changing the list does not repaint by itself.
        /// </summary>
        public List<DownloadTask> Items = new List<DownloadTask>();
        /// <summary>
        /// _hoverRow is an index into the non-removed rows, or -1 for none. _scroll is the pixel
        /// offset of the rows below the header and is clamped to 0..MaxScroll wherever it is
        /// written.
        /// </summary>
        private int _hoverRow = -1, _scroll;
        /// <summary>
        /// True while the pointer is over the open button of the hovered row; it selects the
        /// highlighted button look and the hand cursor.
        /// </summary>
        private bool _hoverOpen;
        /// <summary>
        /// Kept as a task reference rather than a row index, so the highlight stays on the same
        /// task when rows above it are removed.
        /// </summary>
        private DownloadTask _selected;
        /// <summary>
        /// Set when a left press lands on the scrollbar thumb and cleared on any mouse up; while it
        /// is set, mouse moves scroll instead of tracking hover.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// Distance from the thumb's top to the press point, so the thumb does not jump under the
        /// pointer when a drag starts.
        /// </summary>
        private int _dragOffset;

        /// <summary>
        /// Raised with the task and the chosen action; the control itself performs none of the
        /// actions.
        /// </summary>
        public event Action<DownloadTask, TaskCommand> Command;

        public TaskListView() { BackColor = Color.Transparent; Cursor = Cursors.Default; BuildMenu(); }

        private ContextMenuStrip _menu;
        /// <summary>
        /// The task the open menu acts on. It is set on each right click over a row and read when
        /// an item is clicked, so it is the row that was under the pointer when the menu opened.
        /// </summary>
        private DownloadTask _menuTarget;

        private void BuildMenu()
        {
            // Assigns a fresh menu to _menu on every call; Retranslate relies on this to swap in a
            // new menu.
            _menu = Ui.MakeMenu();
            AddItem(Lang.T("打开文件"), Glyph.Open, TaskCommand.Open);
            AddItem(Lang.T("打开所在文件夹"), Glyph.Folder, TaskCommand.OpenFolder);
            _menu.Items.Add(new ToolStripSeparator());
            AddItem(Lang.T("复制下载链接"), Glyph.Link, TaskCommand.CopyLink);
            AddItem(Lang.T("复制保存路径"), Glyph.Clipboard, TaskCommand.CopyPath);
            _menu.Items.Add(new ToolStripSeparator());
            AddItem(Lang.T("重新下载"), Glyph.Retry, TaskCommand.Retry);
            AddItem(Lang.T("从列表移除"), Glyph.Trash, TaskCommand.Remove);
            // Enablement is recomputed on each opening because task state and the file on disk can
            // change between openings.
            _menu.Opening += delegate(object s, CancelEventArgs e)
            {
                // Open needs a Done state and a file still on disk. Items are addressed by index:
                // 0 Open, 1 Folder, 4 CopyPath, 6 Retry, 7 Remove. Indices 2 and 5 are separators
                // and 3 (CopyLink) is left enabled. Reordering AddItem calls breaks this mapping.
                bool done = _menuTarget != null && _menuTarget.State == DlState.Done && System.IO.File.Exists(_menuTarget.FilePath);
                // An empty FilePath disables Folder and CopyPath.
                bool hasPath = _menuTarget != null && _menuTarget.FilePath.Length > 0;
                _menu.Items[0].Enabled = done;
                _menu.Items[1].Enabled = hasPath;
                _menu.Items[4].Enabled = hasPath;
                _menu.Items[6].Enabled = _menuTarget != null;
                _menu.Items[7].Enabled = _menuTarget != null;
            };
        }

        /// <summary>Rebuilds the row context menu from the current language — its labels would
        /// otherwise stay in the old language. The old menu is disposed.</summary>
        internal void Retranslate()
        {
            _openTextW = -1; _pillTextW = -1;   // language change → re-measure the "打开"/status columns
            // The old menu is set aside because BuildMenu overwrites _menu. It is disposed only
            // after its replacement exists, and any failure while disposing is ignored.
            ContextMenuStrip old = _menu;
            BuildMenu();
            if (old != null) { try { old.Dispose(); } catch { } }
            Invalidate();
        }
        private void AddItem(string text, Glyph glyph, TaskCommand cmd)
        {
            ToolStripMenuItem it = Ui.MenuItem(text, glyph);
            // The handler reads _menuTarget at click time, not at build time, so one set of items
            // serves every row; nothing is raised without both a target and a listener.
            it.Click += delegate(object s, EventArgs e) { if (Command != null && _menuTarget != null) Command(_menuTarget, cmd); };
            _menu.Items.Add(it);
        }

        /// <summary>
        /// Setting this only repaints. Selection changes, including clicks, raise no event.
        /// </summary>
        public DownloadTask Selected { get { return _selected; } set { _selected = value; Invalidate(); } }

        // geometry — every size scales with the DPI so rows, the open button and the scrollbar stay
        // proportionate at 125–200% (identical pixels at 96 DPI)
        private int RowH { get { return (int)Math.Round(46 * Theme.K(this)); } }  // row height constant, independent of scroll
        private int HeadH { get { return (int)Math.Round(30 * Theme.K(this)); } }
        private int BarW { get { return (int)Math.Round(8 * Theme.K(this)); } }

        /// <summary>Width-adaptive column layout (computed during paint and mouse hit-tests).
        /// When the width runs short, the size column is dropped first, then the progress bar,
        /// and the name gets the room.</summary>
        private struct Cols
        {
            /// <summary>
            /// barW is the width of the scrollbar strip (BarW + 2), or 0 when there is nothing to
            /// scroll, so columns use the full width.
            /// </summary>
            public int rowH, pad, iconBox, gap, gapS, barW, headH;
            public int openW, openH, openX;              // open action column
            public int pillW, pillH, pillX;              // status column
            public int progW, progX;                     // progress bar column
            public int sizeW, sizeX;                     // size column
            public int nameX, nameW;                     // name column
            /// <summary>
            /// showSize is only ever true when showProg is true.
            /// </summary>
            public bool showSize, showProg;
        }

        /// <summary>
        /// -1 means not yet measured. Retranslate resets both caches because the captions change
        /// with the language.
        /// </summary>
        private int _openTextW = -1;   // widest "打开" caption, measured once at the fixed font
        private int _pillTextW = -1;   // widest status caption

        private int MeasureOpenTextW()
        {
            if (_openTextW < 0)
            {
                int w = 0;
                // The result is cached until the next reset. If measuring throws, a fixed 34px
                // width scaled by DPI is used instead.
                try { using (Graphics g = CreateGraphics()) { w = Gfx.TextWFit(g, Lang.T("打开"), Theme.T825); } }
                catch { w = (int)Math.Round(34 * Theme.K(this)); }
                _openTextW = w;
            }
            return _openTextW;
        }
        private int MeasurePillTextW()
        {
            if (_pillTextW < 0)
            {
                int w = 0;
                try
                {
                    // Takes the widest caption over all seven states, so the pill column keeps one
                    // width while tasks change state.
                    using (Graphics g = CreateGraphics())
                        foreach (DlState st in new[] { DlState.Pending, DlState.Preparing, DlState.Running, DlState.Done, DlState.Failed, DlState.Canceled, DlState.Skipped })
                            w = Math.Max(w, Gfx.TextWFit(g, StateStyle.Text(st), Theme.T825));
                }
                catch { w = (int)Math.Round(52 * Theme.K(this)); }
                _pillTextW = w;
            }
            return _pillTextW;
        }

        /// <summary>
        /// Example at k = 1, width 600, no scrollbar, captions within the defaults: openX 534,
        /// pillX 456, progX 326, sizeX 202. Both optional columns show, and nameW = 202 − 12 − 51 =
        /// 139.
        /// </summary>
        private Cols Metrics()
        {
            float k = Theme.K(this);
            Cols c = new Cols();
            c.rowH = RowH;
            c.headH = HeadH;
            // The extra 2px matches the strip that OnMouseDown treats as the scrollbar.
            c.barW = MaxScroll > 0 ? BarW + 2 : 0;                       // the scrollbar steals its strip
            c.pad = (int)Math.Round(14 * k);
            c.iconBox = (int)Math.Round(26 * k);
            c.gap = (int)Math.Round(11 * k);
            c.gapS = (int)Math.Round(12 * k);
            c.openW = (int)Math.Round(52 * k); c.openH = (int)Math.Round(26 * k);
            c.pillW = (int)Math.Round(66 * k); c.pillH = (int)Math.Round(22 * k);
            c.progW = (int)Math.Round(118 * k);
            c.sizeW = (int)Math.Round(112 * k);
            // the width the captions actually need — the fixed 52/66px columns clip translations
            c.openW = Math.Max(c.openW, MeasureOpenTextW() + (int)Math.Round(20 * k));
            c.pillW = Math.Max(c.pillW, MeasurePillTextW() + (int)Math.Round(20 * k));

            // Columns are placed right to left from this edge: open, then status, progress and
            // size, each separated by gapS.
            int right = Width - c.pad - c.barW;
            c.openX = right - c.openW;
            c.pillX = c.openX - c.gapS - c.pillW;
            c.progX = c.pillX - c.gapS - c.progW;
            c.sizeX = c.progX - c.gapS - c.sizeW;
            // optional columns drop in priority order — size first, then the progress bar — so the
            // name always keeps a usable minimum width
            c.nameX = c.pad + c.iconBox + c.gap;
            // At k = 1 this gives need = 51 + 90 = 141; an optional column shows only if its left
            // edge lies beyond this point.
            int need = c.nameX + (int)Math.Round(90 * k);
            c.showProg = c.progX > need;
            c.showSize = c.showProg && c.sizeX > need;
            // At width 300 and k = 1: openX 234, pillX 156, progX 26, so both optional columns
            // hide, nameRight is 156 and nameW = 156 − 12 − 51 = 93.
            int nameRight = c.showSize ? c.sizeX : (c.showProg ? c.progX : c.pillX);
            // The name never gets less than 60*k, however narrow the control is.
            c.nameW = Math.Max((int)Math.Round(60 * k), nameRight - c.gapS - c.nameX);
            return c;
        }

        private int ContentH
        {
            get
            {
                int n = 0;
                foreach (DownloadTask t in Items) if (!t.Removed) n++;
                // Counts only non-removed tasks, matching the rows VisibleItems yields.
                return n * RowH;
            }
        }
        private int ViewH { get { return Math.Max(0, Height - HeadH); } }
        /// <summary>
        /// 0 when every row fits. In that case the scrollbar is neither drawn nor hit-tested, and
        /// Metrics reserves no strip for it.
        /// </summary>
        private int MaxScroll { get { return Math.Max(0, ContentH - ViewH); } }

        /// <summary>Wheel scrolling, shared by the list itself and whatever it is nested in (the
        /// page): the list scrolls exactly one row per notch no matter how many tasks there are.</summary>
        public void Wheel(int delta)
        {
            // Integer division by 120 means a delta below one notch scrolls nothing. Example at k
            // = 1: delta −240 from scroll 0 gives 92, then clamped to MaxScroll.
            int ns = _scroll - (delta / 120) * RowH;
            ns = Math.Max(0, Math.Min(MaxScroll, ns));
            if (ns != _scroll) { _scroll = ns; Invalidate(); }
        }

        /// <summary>Snaps the viewport back to the first row.</summary>
        public void ScrollToTop() { _scroll = 0; Invalidate(); }

        /// <summary>
        /// Keeps the order of Items. Every row index in this control (hover, clicks, painting) is a
        /// position in this list.
        /// </summary>
        private List<DownloadTask> VisibleItems()
        {
            var list = new List<DownloadTask>();
            foreach (DownloadTask t in Items) if (!t.Removed) list.Add(t);
            return list;
        }

        /// <summary>
        /// Example with HeadH 30, scroll 46 and RowH 46: Y = 100 gives y = 116 and index 2. Returns
        /// -1 over the header or below the last row.
        /// </summary>
        private int RowAt(Point p)
        {
            if (p.Y < HeadH) return -1;
            int y = p.Y - HeadH + _scroll;
            int idx = y / RowH;
            List<DownloadTask> vis = VisibleItems();
            if (idx < 0 || idx >= vis.Count) return -1;
            return idx;
        }

        private Rectangle RowRect(int index)         // viewport coords of a visible row
        {
            return new Rectangle(0, HeadH - _scroll + index * RowH, Width, RowH);
        }

        /// <summary>
        /// Centred vertically in the row. Both painting and hit-testing use this rectangle, so the
        /// clickable area matches the drawn button.
        /// </summary>
        private Rectangle OpenRect(int index, Cols c)
        {
            Rectangle row = RowRect(index);
            return new Rectangle(c.openX, row.Y + (row.Height - c.openH) / 2, c.openW, c.openH);
        }

        private bool HitOpen(int index, Point p)
        {
            // Does not check the task state, so a press on the greyed button of an unfinished task
            // still raises Open.
            return OpenRect(index, Metrics()).Contains(p);
        }

        // test hook: checks whether a point offset within a row's open button hits it
        internal bool TestOpenHit(int index, int dx, int dy)
        {
            // dx and dy are measured from the button's top-left corner.
            Rectangle r = OpenRect(index, Metrics());
            return r.Contains(new Point(r.X + dx, r.Y + dy));
        }
        internal string TestGeometry(int index)
        {
            // Reports the computed layout as one string for tests, using the same Metrics call as
            // paint.
            Cols c = Metrics();
            return "row=" + RowRect(index).ToString() + " open=" + OpenRect(index, c).ToString() +
                   " nameW=" + c.nameW + " showSize=" + c.showSize + " showProg=" + c.showProg +
                   " width=" + Width + " height=" + Height;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging)
            {
                int max = MaxScroll;
                if (max > 0)
                {
                    int vh = ViewH;
                    // The thumb height is proportional to the visible share, with a floor of 24*k.
                    // Example: vh 400 and ContentH 920 give 160000 / 920 = 173.
                    int th = Math.Max((int)(24 * Theme.K(this)), vh * vh / Math.Max(1, ContentH));
                    int track = Math.Max(1, vh - th);
                    int y = e.Y - HeadH - _dragOffset;
                    // Maps the thumb position over the free track onto 0..max. Continuing the
                    // example (track 227, max 520), a thumb 100px down sets scroll to 100 * 520 /
                    // 227 = 229.
                    _scroll = Math.Max(0, Math.Min(track, y)) * max / track;
                    Invalidate();
                }
                // Returns early so hover and cursor are not updated during a drag.
                return;
            }
            int row = RowAt(e.Location);
            bool ho = row >= 0 && HitOpen(row, e.Location);
            // Repaints only when the hovered row or the open-button hover state actually changes.
            if (row != _hoverRow || ho != _hoverOpen)
            {
                _hoverRow = row; _hoverOpen = ho; Invalidate();
            }
            Cursor = ho ? Cursors.Hand : Cursors.Default;
        }
        /// <summary>
        /// Clears hover so no row stays highlighted after the pointer leaves.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hoverRow = -1; _hoverOpen = false; Invalidate(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                int max = MaxScroll;
                // This strip is exactly the width Metrics reserves as barW.
                if (max > 0 && e.X >= Width - BarW - 2)            // scrollbar strip
                {
                    int vh = ViewH;
                    int th = Math.Max((int)(24 * Theme.K(this)), vh * vh / Math.Max(1, ContentH));
                    // Same thumb formula as OnPaint, so the press is tested against the drawn
                    // thumb.
                    int top = HeadH + _scroll * (vh - th) / max;
                    if (e.Y >= top && e.Y <= top + th) { _dragging = true; _dragOffset = e.Y - top; }
                    else { _scroll = Math.Max(0, Math.Min(max, e.Y < top ? _scroll - ViewH : _scroll + ViewH)); Invalidate(); }
                    return;
                }
                int row = RowAt(e.Location);
                if (row >= 0)
                {
                    List<DownloadTask> vis = VisibleItems();
                    // The row is selected first, then a press inside its open button also raises
                    // Open.
                    _selected = vis[row];
                    Invalidate();
                    if (HitOpen(row, e.Location))
                    {
                        Raise(vis[row], TaskCommand.Open);
                    }
                }
            }
            else if (e.Button == MouseButtons.Right)
            {
                int row = RowAt(e.Location);
                if (row >= 0)
                {
                    List<DownloadTask> vis = VisibleItems();
                    // Right click selects the row too, so the highlighted row is the one the menu
                    // acts on.
                    _menuTarget = vis[row];
                    _selected = _menuTarget; Invalidate();
                    _menu.Show(this, e.Location);
                }
            }
        }

        /// <summary>
        /// Ends a drag on release of any button.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _dragging = false; }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            int row = RowAt(e.Location);
            if (row < 0) return;
            List<DownloadTask> vis = VisibleItems();
            // Double click raises Open for a task in any state; handlers decide what to do with
            // it.
            Raise(vis[row], TaskCommand.Open);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Uses the same Wheel path that an enclosing page calls.
            Wheel(e.Delta);
            base.OnMouseWheel(e);
        }

        private void Raise(DownloadTask task, TaskCommand cmd)
        {
            // With no listener the command is ignored.
            if (Command != null) Command(task, cmd);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float k = Theme.K(this);
            // The whole control is filled white before drawing.
            using (SolidBrush b = new SolidBrush(Color.White)) g.FillRectangle(b, new Rectangle(0, 0, Width, Height));

            List<DownloadTask> vis = VisibleItems();
            // Removed rows or a taller control shrink the range, so the offset is pulled back into it.
            _scroll = Math.Max(0, Math.Min(MaxScroll, _scroll));
            Cols c = Metrics();
            int headH = c.headH;

            // Header captions use the same column rectangles as the rows, so hidden columns also
            // lose their captions.
            Gfx.TxtV(g, Lang.T("任务"), Theme.T825, Theme.InkFaint, new Rectangle(c.nameX, 0, c.nameW, headH), TextFormatFlags.Default);
            if (c.showSize)
                Gfx.TxtV(g, Lang.T("大小"), Theme.T825, Theme.InkFaint, new Rectangle(c.sizeX, 0, c.sizeW, headH), TextFormatFlags.Right);
            if (c.showProg)
                Gfx.TxtV(g, Lang.T("进度"), Theme.T825, Theme.InkFaint, new Rectangle(c.progX, 0, c.progW, headH), TextFormatFlags.Right);
            Gfx.TxtV(g, Lang.T("状态"), Theme.T825, Theme.InkFaint, new Rectangle(c.pillX, 0, c.pillW, headH), TextFormatFlags.HorizontalCenter);
            Gfx.HLine(g, c.pad, Width - c.pad, headH - 1, Theme.Border);

            // With no visible rows a centred placeholder is drawn and painting stops, so no
            // scrollbar appears.
            if (vis.Count == 0)
            {
                int cx = Width / 2, cy = headH + (Height - headH) / 2;
                int tr = (int)Math.Round(30 * k);
                Gfx.FillRound(g, new Rectangle(cx - tr, cy - tr - (int)(26 * k), tr * 2, tr * 2), tr, Theme.AccentSoft);
                Icons.Draw(g, Glyph.Download, new RectangleF(cx - (int)(14 * k), cy - (int)(40 * k), (int)(28 * k), (int)(28 * k)), Theme.Accent, 1.7f * k);
                Gfx.TxtV(g, Lang.T("还没有任务"), Theme.T95B, Theme.InkSub, new Rectangle(0, cy + (int)(6 * k), Width, (int)(20 * k)), TextFormatFlags.HorizontalCenter);
                Gfx.TxtV(g, Lang.T("粘贴下载链接或导入 Excel 清单，然后点「开始下载」"), Theme.T85, Theme.InkFaint, new Rectangle(0, cy + (int)(26 * k), Width, (int)(18 * k)), TextFormatFlags.HorizontalCenter);
                return;
            }

            // rows clip to the area below the header
            Region oldClip = g.Clip;
            g.SetClip(new Rectangle(0, headH, Width, Math.Max(0, Height - headH)));
            for (int i = 0; i < vis.Count; i++)
            {
                // Same rectangle as RowRect, built from the cached metrics.
                Rectangle op = new Rectangle(0, c.headH - _scroll + i * c.rowH, Width, c.rowH);
                if (op.Bottom < headH || op.Y > Height) continue;      // off-screen cull
                DownloadTask t = vis[i];
                bool hover = _hoverRow == i;
                // Selection takes priority over hover and adds an accent bar at the row's left
                // edge.
                if (_selected == t)
                {
                    Gfx.FillRound(g, new Rectangle(6, op.Y + 1, op.Width - 12, op.Height - 2), 7, Theme.AccentSoft);
                    Gfx.FillRound(g, new Rectangle(6, op.Y + (int)(10 * k), (int)Math.Round(3 * k), op.Height - (int)(20 * k)), 2, Theme.Accent);
                }
                else if (hover)
                {
                    Gfx.FillRound(g, new Rectangle(6, op.Y + 1, op.Width - 12, op.Height - 2), 7, Color.FromArgb(247, 249, 252));
                }

                // status icon box
                int iy = op.Y + (c.rowH - c.iconBox) / 2;
                Gfx.FillRound(g, new Rectangle(c.pad, iy, c.iconBox, c.iconBox), (int)Math.Round(8 * k), StateStyle.Soft(t.State));
                int gs = (int)Math.Round(13 * k);
                Icons.Draw(g, StateStyle.IconOf(t.State), new RectangleF(c.pad + (c.iconBox - gs) / 2, iy + (c.iconBox - gs) / 2, gs, gs), StateStyle.Ink(t.State), 1.5f * k);

                // name + secondary line
                int ty = op.Y + (int)Math.Round(7 * k);
                int th = (int)Math.Round(17 * k);
                // Canceled tasks show a dimmer title.
                Gfx.TxtV(g, t.Title, Theme.T9, t.State == DlState.Canceled ? Theme.InkSub : Theme.Ink, new Rectangle(c.nameX, ty, c.nameW, th), TextFormatFlags.PathEllipsis);
                Gfx.TxtV(g, SubLine(t), Theme.T825, SubColor(t), new Rectangle(c.nameX, ty + th - (int)Math.Round(1 * k), c.nameW, th), TextFormatFlags.PathEllipsis);

                // size column
                if (c.showSize)
                    Gfx.TxtV(g, SizeLine(t), Theme.Mono, t.State == DlState.Running ? Theme.Ink : Theme.InkSub, new Rectangle(c.sizeX, op.Y, c.sizeW, c.rowH), TextFormatFlags.Right);

                // progress column
                if (c.showProg)
                {
                    double pct = Percent(t);
                    // A pending task that already received bytes counts as a partial transfer and
                    // gets a grey bar.
                    bool transfer = t.State == DlState.Pending && t.Received > 0;
                    if (t.State == DlState.Running || t.State == DlState.Preparing || t.State == DlState.Canceled || transfer)
                    {
                        int barH = (int)Math.Round(6 * k);
                        int by = op.Y + (c.rowH - barH) / 2;
                        Gfx.FillRound(g, new Rectangle(c.progX, by, c.progW, barH), barH / 2, Theme.Track);
                        // With an unknown total a fixed 34% fill is drawn; for example progW 118
                        // gives 40px.
                        int fw = t.Total <= 0 ? (int)Math.Round(c.progW * 0.34) : (int)Math.Round(c.progW * pct);
                        if (fw > 0)
                        {
                            Color fillCol = (t.State == DlState.Canceled || transfer) ? Theme.InkFaint : Theme.Accent;
                            // The fill is at least barH wide so small values still show a round
                            // dot, and never wider than the track.
                            Gfx.FillRound(g, new Rectangle(c.progX, by, Math.Max(barH, Math.Min(c.progW, fw)), barH), barH / 2, fillCol);
                        }
                    }
                    else if (t.State == DlState.Done)
                    {
                        int barH = (int)Math.Round(6 * k);
                        int by = op.Y + (c.rowH - barH) / 2;
                        // Finished tasks show a full bar in the Ok colour.
                        Gfx.FillRound(g, new Rectangle(c.progX, by, c.progW, barH), barH / 2, Theme.Ok);
                    }
                }

                // status pill
                Rectangle pill = new Rectangle(c.pillX, op.Y + (c.rowH - c.pillH) / 2, c.pillW, c.pillH);
                Gfx.FillRound(g, pill, c.pillH / 2, StateStyle.Soft(t.State));
                Gfx.TxtV(g, StateStyle.Text(t.State), Theme.T825, StateStyle.Ink(t.State), pill, TextFormatFlags.HorizontalCenter);

                // open button — always reserved so the column stays visually stable
                Rectangle ob = OpenRect(i, c);
                // The button is drawn on every row, but only Done rows get the active look and
                // hover highlight.
                if (t.State == DlState.Done)
                {
                    bool h = hover && _hoverOpen;
                    int or = (int)Math.Round(7 * k);
                    Gfx.FillRound(g, ob, or, h ? Theme.AccentSoft2 : Theme.AccentSoft);
                    Gfx.StrokeRound(g, ob, or, h ? Theme.Accent : Theme.AccentLine, 1f);
                    Gfx.TxtV(g, Lang.T("打开"), Theme.T85, Theme.AccentDeep, ob, TextFormatFlags.HorizontalCenter);
                }
                else
                {
                    Gfx.FillRound(g, ob, (int)Math.Round(7 * k), Theme.Track);
                    Gfx.TxtV(g, Lang.T("打开"), Theme.T85, Theme.InkFaint, ob, TextFormatFlags.HorizontalCenter);
                }
            }
            // Restores the clip saved before the rows.
            g.Clip = oldClip;

            // scrollbar
            int max = MaxScroll;
            if (max > 0)
            {
                int vh = ViewH;
                int th = Math.Max((int)(24 * k), vh * vh / Math.Max(1, ContentH));
                // The thumb top moves from headH at scroll 0 to headH + vh − th at max.
                int top = headH + _scroll * (vh - th) / max;
                Rectangle track = new Rectangle(Width - BarW - 3, headH + (int)(3 * k), BarW, vh - (int)(6 * k));
                Gfx.FillRound(g, track, BarW / 2, Color.FromArgb(242, 243, 246));
                Gfx.FillRound(g, new Rectangle(track.X, top, BarW, th), BarW / 2, Theme.BorderStrong);
            }
        }

        /// <summary>
        /// Clamps to 0..1: Received 150 of Total 100 gives 1, and an unknown or zero total gives 0.
        /// </summary>
        private static double Percent(DownloadTask t)
        {
            if (t.Total <= 0) return 0;
            double p = (double)t.Received / t.Total;
            if (p < 0) p = 0; if (p > 1) p = 1;
            return p;
        }

        private string SubLine(DownloadTask t)
        {
            switch (t.State)
            {
                case DlState.Running:
                {
                    string sp = Names.FmtSpeed(t.Speed);
                    string basePart = t.Total > 0 ? ((int)Math.Round(Percent(t) * 100)) + "%" : Lang.F("已收到 {0}", Names.FmtSize(t.Received));
                    // A remaining time is added only with a known total and a speed above 50;
                    // otherwise, or if the formatted time is empty, the line falls back to percent
                    // (or bytes received) and speed.
                    if (t.Total > 0 && t.Speed > 50)
                    {
                        string left = Names.FmtTime((t.Total - t.Received) / t.Speed);
                        if (left.Length > 0) return basePart + " · " + sp + Lang.F(" · 剩余 {0}", left);
                    }
                    return sp.Length > 0 ? basePart + " · " + sp : basePart;
                }
                case DlState.Done: return t.FilePath;
                case DlState.Failed: return t.Error.Length > 0 ? t.Error : Lang.T("下载失败");
                // Attempt 1 or less reads as connecting; later attempts show the retry number.
                case DlState.Preparing: return t.Attempt <= 1 ? Lang.T("正在连接服务器…") : Lang.F("正在重试（第 {0} 次）…", t.Attempt);
                case DlState.Canceled: return t.Error.Length > 0 ? t.Error : Lang.T("已取消");
                case DlState.Pending:
                    // a pending task that already has part of a known size shows its percent
                    if (t.Total > 0 && t.Received > 0) return ((int)Math.Round(Percent(t) * 100)) + "%";
                    return t.Url;
                default: return t.Url;
            }
        }

        private static Color SubColor(DownloadTask t)
        {
            switch (t.State)
            {
                case DlState.Done: return Theme.InkFaint;
                case DlState.Failed: return Theme.Err;
                default: return Theme.InkSub;
            }
        }

        /// <summary>
        /// Running tasks show received/total, or just received when the total is unknown. Failed
        /// and canceled tasks show received bytes if any, and everything else shows a dash.
        /// </summary>
        private static string SizeLine(DownloadTask t)
        {
            switch (t.State)
            {
                case DlState.Running: return t.Total > 0 ? (Names.FmtSize(t.Received) + "/" + Names.FmtSize(t.Total)) : Names.FmtSize(t.Received);
                case DlState.Done: return Names.FmtSize(t.Received);
                case DlState.Failed:
                case DlState.Canceled: return t.Received > 0 ? Names.FmtSize(t.Received) : "—";
                default: return "—";
            }
        }
    }
}
