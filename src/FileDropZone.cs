/*
 * Shows a clickable, file-droppable rounded area that reports what happened through events instead
 * of changing its own state. A left click raises Choose, a left click on the round clear button
 * raises Cleared, and a file drop raises FileDropped with the first path. Which layout is drawn
 * depends only on whether FileName is non-empty, and the caller sets FileName and Detail.
 * BuildGroup recomputes the row on every paint and also stores _clearRect, which OnMouseUp
 * hit-tests afterwards. The internal Test members rerun the same layout through ProbeGroup.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LiteGet
{
    /// <summary>
    /// 文件拖拽/选择区。未选文件时显示图标 + 提示 + 说明；选中后显示图标、文件名、说明和右侧的清除按钮。
    /// 图标与文字组成的整体水平居中，太宽时靠左并截断。
    /// </summary>
    internal class FileDropZone : FlatControl
    {
        public event EventHandler Choose;
        public event EventHandler Cleared;
        public event Action<string> FileDropped;

        /// <summary>
        /// True only while a drag carrying files hovers over the zone; it switches the background
        /// and dashed border to accent colours and is reset on leave or drop.
        /// </summary>
        private bool _over;
        /// <summary>
        /// Only the filled-state branch of BuildGroup writes this, so it keeps its last value while
        /// no file is shown.
        /// </summary>
        private Rectangle _clearRect;
        /// <summary>
        /// Minimum left margin in unscaled pixels; a centred row that would start left of it is
        /// pinned here and marked clamped.
        /// </summary>
        private const int PadXL = 16;
        // 未选文件时的提示与说明文字。
        public string LabelText = Lang.T("点击选择 Excel / CSV 文件");
        public string SubText = Lang.T("也可以把文件直接拖到这里");
        // 选中文件后显示的文件名与说明。
        private string _fileName = string.Empty;
        private string _detail = string.Empty;

        public FileDropZone()
        {
            AllowDrop = true;
            Cursor = Cursors.Hand;
            DragEnter += OnDragEnter;
            DragLeave += delegate(object s, EventArgs e) { _over = false; Invalidate(); };
            DragDrop += OnDragDrop;
        }

        /// <summary>
        /// Null is stored as an empty string because layout and hit testing use _fileName.Length to
        /// pick the filled state.
        /// </summary>
        public string FileName { get { return _fileName; } set { _fileName = value ?? string.Empty; Invalidate(); } }
        public string Detail   { get { return _detail;   } set { _detail   = value ?? string.Empty; Invalidate(); } }

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            // Only file-list data gets the Copy effect; anything else gets None, so no drop
            // arrives for it.
            if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop)) { e.Effect = DragDropEffects.Copy; _over = true; Invalidate(); }
            else e.Effect = DragDropEffects.None;
        }
        private void OnDragDrop(object sender, DragEventArgs e)
        {
            // The highlight is cleared before validation, so a rejected drop still repaints the
            // normal look.
            _over = false; Invalidate();
            if (e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length == 0) return;
            Action<string> fn = FileDropped;
            // Only the first path is passed on when several files are dropped; FileName is left
            // for the handler to set.
            if (fn != null) fn(paths[0]);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            // Clearing needs both a shown file and a point inside the button from the latest
            // filled layout; any other left click, including one on the file name, raises Choose.
            if (_fileName.Length > 0 && _clearRect.Contains(e.Location))
            {
                // 点中清除按钮：只通知 Cleared，不再触发选择文件。
                EventHandler onClear = Cleared;
                if (onClear != null) onClear(this, EventArgs.Empty);
                return;
            }
            EventHandler fn = Choose;
            if (fn != null) fn(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics gr = e.Graphics;
            gr.SmoothingMode = SmoothingMode.AntiAlias;
            float k = Theme.K(this);
            Color bg = _over ? Theme.AccentSoft : Theme.CardSubtle;
            Gfx.FillRound(gr, new Rectangle(0, 0, Width, Height), 9, bg);

            // 虚线圆角边框
            // The path is one pixel smaller than the control so that the right and bottom edges of
            // the stroke are not clipped.
            using (GraphicsPath gp = Gfx.Round(new Rectangle(0, 0, Width - 1, Height - 1), 9))
            using (Pen p = new Pen(_over ? Theme.Accent : (_fileName.Length > 0 ? Theme.AccentLine : Theme.BorderStrong), 1.2f))
            {
                p.DashStyle = DashStyle.Dash;
                // GDI+ reads dash pattern entries as multiples of the pen width, so with the 1.2
                // pen the dashes are about 4.2 px and the gaps 3.6 px.
                p.DashPattern = MakePattern();
                gr.DrawPath(p, gp);
            }

            DrawGroup(gr, BuildGroup(gr, k), k);
        }

        // 算出的 group 位置既用于绘制，也供 ProbeGroup 和 Test* 钉子诊断。
        private Group BuildGroup(Graphics g, float k)
        {
            Group gr = default(Group);
            // Spacing is unscaled pixels times k, rounded; at k = 1 the margin is 16, the
            // icon-to-text gap 11 and the gap between texts 10.
            int b = (int)Math.Round(PadXL * k), gap = (int)Math.Round(11f * k), subGap = (int)Math.Round(10f * k);
            gr.filled = _fileName.Length > 0;
            gr.gapL = gap; gr.gapS = subGap;
            if (!gr.filled)
            {
                // 空状态：小图标 + 提示 + 说明排成一行，整体左右居中
                gr.tileSize = (int)Math.Round(20f * k);
                int labelW = Gfx.TextWFit(g, LabelText, Theme.T95);
                int subW   = Gfx.TextWFit(g, SubText,   Theme.T825);
                int groupW = gr.tileSize + gap + labelW + subGap + subW;
                // Example at k = 1 and Width 400 with a 150-px label and 120-px sub text: groupW =
                // 311, left = 44, x1 = 75, x2 = 235, right = 355. This branch has no right limit,
                // and DrawGroup's ellipsis handles an overlong sub text.
                int left = (Width - groupW) / 2;
                if (left < b) { left = b; gr.clamped = true; }
                gr.left = left; gr.right = left + groupW;
                gr.tile = left;
                gr.x1 = left + gr.tileSize + gap;           gr.w1 = labelW;
                gr.x2 = gr.x1 + labelW + subGap;            gr.w2 = subW;
                return gr;
            }

            // 选中态：图标 + 文件名 + 说明（同一行），整体左右居中；右端是圆形清除按钮
            gr.tileSize = (int)Math.Round(30f * k);
            int clearSize = (int)Math.Round(20f * k);
            // At k = 1 and Width 400 the 20-px button spans x 368 to 388, vertically centred.
            _clearRect = new Rectangle(Width - clearSize - (int)Math.Round(12f * k), (Height - clearSize) / 2, clearSize, clearSize);
            int nameW = Gfx.TextWFit(g, _fileName, Theme.T95);
            int detW = _detail.Length > 0 ? Gfx.TextWFit(g, _detail, Theme.T825) : 0;
            int nameA = nameW, detA = detW;
            int groupW2 = gr.tileSize + gap + nameA + (detA > 0 ? subGap + detA : 0);
            int rightWall = _clearRect.Left - (int)Math.Round(10f * k);
            // rightWall sits 10*k left of the button; minRow is the room from the margin to it,
            // never under 40*k. At Width 400 these are 358 and 342.
            int minRow = Math.Max((int)Math.Round(40f * k), rightWall - b);
            int left2 = (Width - groupW2) / 2;
            if (left2 < b || left2 + groupW2 > rightWall)   // 太宽或会压到清除按钮：靠左，截断文件名和说明
            {
                left2 = b; gr.clamped = true;
                // Example with a 300-px name and 100-px detail: groupW2 = 451, left2 = -25, so the
                // row is pinned at 16. avail = 342 - 30 - 11 = 301, nameA = 300, and the detail
                // gets 301 - 300 - 10 = -9, raised to 0, so the name takes the room before the
                // detail gets any.
                int avail = Math.Max((int)Math.Round(40f * k), minRow - gr.tileSize - gap);
                nameA = Math.Min(nameW, avail);
                detA = Math.Max(0, Math.Min(detW, avail - nameA - subGap));
                groupW2 = gr.tileSize + gap + nameA + (detA > 0 ? subGap + detA : 0);
            }
            gr.left = left2; gr.right = left2 + groupW2;
            gr.tile = left2;
            gr.x1 = left2 + gr.tileSize + gap;          gr.w1 = nameA;
            gr.x2 = gr.x1 + nameA + subGap;             gr.w2 = detA;
            return gr;
        }

        private void DrawGroup(Graphics g, Group gr, float k)
        {
            if (!gr.filled)
            {
                Icons.Draw(g, Glyph.Sheet, new Rectangle(gr.tile, (Height - gr.tileSize) / 2, gr.tileSize, gr.tileSize), Theme.Accent, 1.5f);
                // The label box is 4*k wider than the measured text as slack; the sub text box
                // runs to 16*k from the right edge, is at least 20*k wide, and ends in an
                // ellipsis.
                Gfx.TxtV(g, LabelText, Theme.T95, Theme.Ink, new Rectangle(gr.x1, 0, gr.w1 + (int)Math.Round(4f * k), Height), TextFormatFlags.Default);
                Gfx.TxtV(g, SubText,   Theme.T825, Theme.InkFaint, new Rectangle(gr.x2, 0, Math.Max((int)Math.Round(20f * k), Width - gr.x2 - (int)Math.Round(16f * k)), Height), TextFormatFlags.EndEllipsis);
                return;
            }
            // 选中态：圆角方块图标（柔和强调色底）+ 文件名 + 说明 + 右侧圆形清除按钮
            int ic = (int)Math.Round(18f * k), csz = _clearRect.Width;
            Rectangle tile = new Rectangle(gr.tile, (Height - gr.tileSize) / 2, gr.tileSize, gr.tileSize);
            Gfx.FillRound(g, tile, 8, Theme.AccentSoft);
            Icons.Draw(g, Glyph.Sheet, new Rectangle(tile.X + (tile.Width - ic) / 2, tile.Y + (tile.Height - ic) / 2, ic, ic), Theme.Accent, 1.5f);
            // PathEllipsis trims inside the name rather than at its end when the clamped width is
            // too small.
            Gfx.TxtV(g, _fileName, Theme.T95, Theme.Ink, new Rectangle(gr.x1, 0, gr.w1 + (int)Math.Round(4f * k), Height), TextFormatFlags.PathEllipsis);
            if (_detail.Length > 0 && gr.w2 > 0)
                Gfx.TxtV(g, _detail, Theme.T825, Theme.InkSub, new Rectangle(gr.x2, 0, gr.w2 + (int)Math.Round(4f * k), Height), TextFormatFlags.EndEllipsis);
            // 圆形清除按钮
            Gfx.FillRound(g, _clearRect, _clearRect.Width / 2, Theme.Track);
            // The close glyph fills the middle 36 % of the button, inset 32 % on each side.
            Icons.Draw(g, Glyph.Close, new RectangleF(_clearRect.X + csz * 0.32f, _clearRect.Y + csz * 0.32f, csz * 0.36f, csz * 0.36f), Theme.InkSub, 1.3f);
        }

        private static float[] MakePattern()
        {
            return new[] { 3.5f, 3f };
        }

        private Group ProbeGroup()
        {
            // Measures with a temporary Graphics and disposes it; in the filled state this also
            // refreshes _clearRect as a paint would.
            using (Graphics g = CreateGraphics())
                return BuildGroup(g, Theme.K(this));
        }

        internal string TestGroup()
        {
            Group gr = ProbeGroup();
            return "group=" + gr.left + ".." + gr.right + " groupCenter=" + ((gr.left + gr.right) / 2) +
                   " zoneCenter=" + (Width / 2) + " clamped=" + gr.clamped + " filled=" + gr.filled;
        }

        // 测试钉子：整体是否居中（被夹在边距时视为通过）
        internal bool TestGroupCentered()
        {
            Group gr = ProbeGroup();
            // An empty row fails and a clamped row passes; otherwise the two midpoints may differ
            // by up to 2 px to absorb integer halving.
            if (gr.right <= gr.left) return false;
            if (gr.clamped) return true;
            return Math.Abs((gr.left + gr.right) / 2 - Width / 2) <= 2;
        }

        // 测试钉子：输出图标与两段文字的位置和宽度
        internal string TestLineCenters()
        {
            Group gr = ProbeGroup();
            return "tile=" + gr.tile + " size=" + gr.tileSize + " main=(" + gr.x1 + "," + gr.w1 + ") sub=(" + gr.x2 + "," + gr.w2 + ")" +
                   " gapL=" + gr.gapL + " gapS=" + gr.gapS + " group=" + gr.left + ".." + gr.right +
                   " groupCenter=" + ((gr.left + gr.right) / 2) + " zoneCenter=" + (Width / 2);
        }

        internal bool TestRowLayout()
        {
            Group gr = ProbeGroup();
            if (gr.w1 <= 0) return false;
            // Clamped rows are checked only for this start position since their widths were cut;
            // unclamped, the second text must follow at gapS and end by right.
            if (gr.x1 != gr.left + gr.tileSize + gr.gapL) return false;
            if (gr.clamped) return true;   // 超长被截断时不再检查后续位置
            if (gr.w2 > 0 && gr.x2 != gr.x1 + gr.w1 + gr.gapS) return false;
            if (gr.w2 > 0 && gr.x2 + gr.w2 > gr.right) return false;
            return true;
        }

        /// <summary>
        /// Layout result in control coordinates: left and right bound the row, tile is the icon x,
        /// x1/w1 and x2/w2 position the two texts, and clamped marks a row pinned to the margin.
        /// </summary>
        private struct Group
        {
            public bool filled;
            public bool clamped;
            public int left, right;
            public int tile, tileSize, x1, w1, x2, w2, gapL, gapS;
        }
    }
}
