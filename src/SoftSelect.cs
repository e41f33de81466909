/*
 * Draws a single-line chooser showing the selected string and a down caret, and on left mouse down
 * builds a fresh context menu of all items beneath itself. A menu click goes through
 * SelectedIndex, which clamps and raises SelectedIndexChanged only on change; SetItems replaces
 * the list without raising it. The padding properties rescale on every read, so TextRect,
 * CaretRect and FitWidth share one formula, which the internal Test members check against measured
 * text widths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LiteGet
{
    /// <summary>
    /// 自绘的列表选择框，替代原生 ComboBox：圆角边框、右侧小箭头，点击时弹出菜单选择选项。
    /// </summary>
    internal class SoftSelect : FlatControl
    {
        private bool _hover;
        private bool _open;

        public event EventHandler SelectedIndexChanged;

        private readonly List<string> _items = new List<string>();
        private int _index = -1;

        public SoftSelect()
        {
            Font = Theme.T9;
            Cursor = Cursors.Hand;
            TabStop = false;
            Height = 30;
        }

        /// <summary>
        /// Multiplies an unscaled pixel value by Theme.K and rounds it to whole pixels.
        /// </summary>
        private int Sc(float v) { return (int)Math.Round(v * Theme.K(this)); }
        private int PadLeft { get { return Sc(12f); } }
        private int PadRight { get { return Sc(9f); } }
        private int CaretBox { get { return Sc(10f); } }
        private int CaretGap { get { return Sc(9f); } }
        /// <summary>文本区宽度：总宽减去左边距、文字与箭头的间距、箭头和右边距。</summary>
        internal int TextRectWidth { get { return Width - PadLeft - CaretGap - CaretBox - PadRight; } }
        /// <summary>文本矩形。</summary>
        internal Rectangle TextRect { get { return new Rectangle(PadLeft, 0, TextRectWidth, Height); } }
        /// <summary>下拉箭头所在的小方块。</summary>
        internal Rectangle CaretRect { get { return new Rectangle(Width - PadRight - CaretBox, (Height - CaretBox) / 2, CaretBox, CaretBox); } }

        // 测试钉子：公开给测试脚本读取选项。
        internal string[] Items { get { return _items.ToArray(); } }

        /// <summary>按最宽的选项收宽，宽度公式跟 TextRect/CaretRect 对齐。</summary>
        public void FitWidth()
        {
            // The text part is at least 26*k and the control at least 66*k; at k = 1 an empty list
            // gives 12 + 26 + 9 + 10 + 9 = 66, and a 70-px widest item gives 110.
            int w = Sc(26f);
            using (Graphics g = CreateGraphics())
                foreach (string s in _items) { int tw = Gfx.TextWFit(g, s, Font); if (tw > w) w = tw; }
            Width = Math.Max(Sc(66f), PadLeft + w + CaretGap + CaretBox + PadRight);
        }

        /// <summary>测试钉子：最宽的选项能否在 TextRect 内完整展示。</summary>
        internal bool TestWidestFits()
        {
            int w = 0;
            using (Graphics g = CreateGraphics())
                foreach (string s in _items) { int tw = Gfx.TextWFit(g, s, Font); if (tw > w) w = tw; }
            return w <= TextRectWidth;
        }

        /// <summary>测试钉子：返回最宽选项与各项布局指标的可读值。</summary>
        internal string TestMetrics()
        {
            string widestItem = string.Empty;
            int w = 0;
            using (Graphics g = CreateGraphics())
                foreach (string s in _items) { int tw = Gfx.TextWFit(g, s, Font); if (tw > w) { w = tw; widestItem = s; } }
            Rectangle tr = TextRect, cr = CaretRect;
            return "w=" + Width + " widest=\"" + widestItem + "\"(" + w + ")" +
                   " textRect=" + tr.Width + " caretLeft=" + cr.Left + " gapAfterText=" + (cr.Left - (tr.X + w)) +
                   " overhang=" + (cr.Left - tr.Right);
        }

        /// <summary>测试钉子：给定宽度的最宽项是否放得下，且与箭头至少隔 4px。</summary>
        internal bool TestSafe(string widest, int widestWidth)
        {
            Rectangle tr = TextRect, cr = CaretRect;
            // TextRect already ends CaretGap, 9*k, before the caret, so the 4*k clearance holds
            // whenever the width fits TextRect.
            return widestWidth <= tr.Width && tr.X + widestWidth + Sc(4f) <= cr.Left;
        }

        /// <summary>一次性替换选项列表，并把已有选中下标保持在合法范围里。</summary>
        public void SetItems(params string[] items)
        {
            _items.Clear();
            foreach (string s in items) _items.Add(s);
            // A selection still inside the new list is kept; otherwise it becomes -1, then 0 if
            // there are items, so a non-empty list always ends with a selection. Example: index 3
            // with two new items ends at 0.
            if (_index >= _items.Count) _index = -1;
            if (_index < 0 && _items.Count > 0) _index = 0;
            Invalidate();
        }

        /// <summary>当前选中的下标；外部也可以设置。</summary>
        public int SelectedIndex
        {
            get { return _index; }
            set
            {
                int v = value;
                if (v < -1) v = -1;
                // Out-of-range values are clamped, not rejected: -5 becomes -1 and 9 with three
                // items becomes 2; with an empty list every value ends at -1.
                if (v >= _items.Count) v = _items.Count - 1;
                if (v == _index) return;
                _index = v;
                Invalidate();
                EventHandler h = SelectedIndexChanged;
                if (h != null) h(this, EventArgs.Empty);
            }
        }

        public string SelectedText
        {
            get { return (_index < 0 || _index >= _items.Count) ? string.Empty : _items[_index]; }
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            ShowList();
        }

        private void ShowList()
        {
            if (_items.Count == 0) return;
            ContextMenuStrip menu = Ui.MakeMenu();
            menu.MinimumSize = new Size(Width, 0); // 下拉框不能比选框本身更窄
            for (int i = 0; i < _items.Count; i++)
            {
                // A per-iteration copy is needed because a for loop's variable is shared by all
                // iterations and the handlers run after the loop ends.
                int idx = i;
                ToolStripMenuItem mi = Ui.MenuItem(_items[i], i == _index ? Glyph.Check : Glyph.None);
                mi.Click += delegate(object s, EventArgs ev) { SelectedIndex = idx; };
                menu.Items.Add(mi);
            }
            // _open keeps the highlighted look while the menu is up and is reset however the menu
            // closes.
            menu.Closed += delegate(object s, ToolStripDropDownClosedEventArgs ev) { _open = false; Invalidate(); };
            _open = true;
            Invalidate();
            menu.Show(this, new Point(0, Height + 3));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle rect = new Rectangle(0, 0, Width, Height);
            Color bg = (_hover || _open) ? Theme.Hover : Color.White;
            // Disabled overrides the hover and open backgrounds.
            if (!Enabled) bg = Theme.Track;
            Gfx.FillRound(g, rect, 7, bg);
            Gfx.StrokeRound(g, rect, 7, (_hover || _open) ? Theme.BorderStrong : Theme.Border, 1f);

            Color ink = Enabled ? Theme.Ink : Theme.InkFaint;
            // TextRect stops short of the caret on the right.
            Gfx.TxtV(g, SelectedText, Font, ink, TextRect, TextFormatFlags.Default);

            Icons.Draw(g, Glyph.CaretDown, CaretRect, Theme.InkSub, 1.3f);
        }
    }
}
