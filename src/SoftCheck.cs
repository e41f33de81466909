/*
 * Draws a clickable check square with an optional label to its right. A left mouse release flips
 * Checked, and the setter repaints and raises CheckedChanged only when the value really changes,
 * whether set by click or by code. With TabStop off, Tab never moves focus here, so the box is
 * toggled by mouse or by code.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LiteGet
{
    /// <summary>
    /// 柔和复选框：圆角方块 + 细描边。选中时由描边变为实心强调色 + 白色对号。勾选状态的任何变化都统一触发
    /// CheckedChanged 事件。
    /// </summary>
    internal class SoftCheck : FlatControl
    {
        private bool _checked;
        private bool _hover;

        public event EventHandler CheckedChanged;

        public SoftCheck()
        {
            Font = Theme.T9;
            Cursor = Cursors.Hand;
            TabStop = false;
            Height = 24;
        }

        public bool Checked
        {
            get { return _checked; }
            set
            {
                if (_checked == value) return;
                _checked = value;
                Invalidate();
                EventHandler h = CheckedChanged;
                if (h != null) h(this, EventArgs.Empty);
            }
        }

        /// <summary>把控件宽度收到 [复选框 + 间距 + 文字] 刚好的宽度。</summary>
        public void FitWidth()
        {
            float k = Theme.K(this);
            // Example at k = 1 with a 60-px text: 15 + 7 + 60 + 2 = 84 px, the 2*k leaving slack
            // after the text.
            int b = (int)Math.Round(15f * k), gap = (int)Math.Round(7f * k);
            int w;
            using (Graphics g = CreateGraphics()) w = Gfx.TextWFit(g, Text, Font);
            Width = b + gap + w + (int)Math.Round(2f * k);
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) Checked = !Checked;
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics gr = e.Graphics;
            gr.SmoothingMode = SmoothingMode.AntiAlias;
            float k = Theme.K(this);
            int b = (int)Math.Round(15f * k);                     // 方块边长
            int y = (Height - b) / 2;
            Rectangle box = new Rectangle(0, y, b, b);
            // Hover only changes the unchecked border; the checked branch ignores it.
            if (_checked)
            {
                Gfx.FillRound(gr, box, (int)Math.Round(4f * k), Theme.Accent);
                // The check mark is inset 2.5*k on every side of the square, and its stroke width
                // is scaled by k too.
                Icons.Draw(gr, Glyph.Check, new RectangleF(box.X + 2.5f * k, box.Y + 2.5f * k, box.Width - 5f * k, box.Height - 5f * k), Color.White, 1.6f * k);
            }
            else
            {
                Gfx.FillRound(gr, box, (int)Math.Round(4f * k), Color.White);
                Gfx.StrokeRound(gr, box, (int)Math.Round(4f * k), _hover ? Theme.AccentLine : Theme.BorderStrong, 1f);
            }
            if (Text.Length > 0)
                Gfx.TxtV(gr, Text, Font, Theme.Ink, new Rectangle(b + (int)(7f * k), 0, Width - b - (int)(7f * k), Height), TextFormatFlags.Default);
        }
    }
}
