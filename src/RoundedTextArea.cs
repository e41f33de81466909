/*
 * Hosts a borderless multiline TextBox inside a panel that paints its own white rounded frame,
 * with a Label laid over the start of the text as a placeholder. Focus changes on the box drive
 * both the frame stroke and the placeholder, and text changes re-check the placeholder. OnResize
 * places both children inside the padding and keeps the label on top.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LiteGet
{
    /// <summary>
    /// 多行输入：用一个原生 TextBox 去掉它自带的 3D 边框，然后由本控件自己画一个白底圆角描边外壳 +
    /// 获得焦点变强调色描边。占位提示是一个叠在文字起点上的 Label，无文字且无焦点时显示，否则隐藏。
    /// </summary>
    internal class RoundedTextArea : FlatPanel
    {
        /// <summary>
        /// Set from Box's Enter and Leave events rather than queried, and read by both SyncHint and
        /// OnPaint.
        /// </summary>
        private bool _focus;
        /// <summary>内嵌的多行输入框：.Multiline=true 且 .WordWrap=false。</summary>
        public readonly TextBox Box = new TextBox();
        /// <summary>占位提示：单独盖在文本框上面的 Label。</summary>
        private readonly Label _hint = new Label();
        /// <summary>
        /// Radius is read on each paint, while a change to Pad applies only at the next resize.
        /// </summary>
        public int Radius = 9;
        public int Pad = 11;

        public RoundedTextArea()
        {
            Box.BorderStyle = BorderStyle.None;
            Box.Multiline = true;
            Box.WordWrap = false;
            Box.BackColor = Color.White;
            Box.ForeColor = Theme.Ink;
            Box.Font = Theme.T9;
            Box.ScrollBars = ScrollBars.Vertical;
            Box.AcceptsReturn = true;
            Box.AcceptsTab = true;

            Box.Enter += delegate(object s, EventArgs e) { _focus = true; Invalidate(); SyncHint(); };
            Box.Leave += delegate(object s, EventArgs e) { _focus = false; Invalidate(); SyncHint(); };
            Box.TextChanged += delegate(object s, EventArgs e) { SyncHint(); };
            Controls.Add(Box);

            _hint.BackColor = Color.White;      // 跟 TextBox 同色，视觉上看起来像是同一块文字，不会冒出一块单独的白框
            _hint.ForeColor = Theme.InkFaint;
            _hint.Font = Theme.T9;
            _hint.TextAlign = ContentAlignment.TopLeft;
            _hint.AutoSize = false;
            _hint.UseMnemonic = false;           // 提示文字里的 & 不当作快捷键
            _hint.Cursor = Cursors.IBeam;
            // Clicking the placeholder focuses the box, and the Enter handler then hides the
            // placeholder.
            _hint.Click += delegate(object s, EventArgs e) { Box.Focus(); };
            Controls.Add(_hint);
            _hint.BringToFront();               // 必须盖在文本框上面（不然看不见）
        }

        /// <summary>占位提示文字。</summary>
        public string Placeholder
        {
            get { return _hint.Text; }
            set { _hint.Text = value; SyncHint(); }
        }

        public override string Text
        {
            get { return Box.Text; }
            // Setting Box.Text raises TextChanged, which re-checks the placeholder.
            set { Box.Text = value; }
        }

        private void SyncHint()
        {
            // Focusing an empty box hides the hint as well, so it shows only when the box is both
            // empty and unfocused.
            _hint.Visible = Box.TextLength == 0 && !_focus;
        }

        // 测试钉子：外部探针能拿到真 Label.Visible
        internal bool HintVisible { get { return _hint.Visible; } }
        // 只给内部测试/辅助代码强制刷一次
        internal void HintSync() { SyncHint(); }
        // 测试钉子：打印布局诊断信息，方便确认控件树 z 轴/可见性/布局正确
        internal string HintDebug()
        {
            return "hint.Visible=" + _hint.Visible
                + " bounds=" + _hint.Bounds
                + " parent=" + (_hint.Parent == null ? "null" : _hint.Parent.GetType().Name)
                + " zindex=" + (_hint.Parent == null ? -1 : _hint.Parent.Controls.GetChildIndex(_hint))
                + " boxZ=" + Controls.GetChildIndex(Box)
                + " panelVisible=" + Visible
                + " panelBounds=" + Bounds
                + " boxBounds=" + Box.Bounds
                + " hintTextLen=" + _hint.Text.Length;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            float k = Theme.K(this);
            int pad = (int)Math.Round(Pad * k);
            // Example with Pad 11 at k = 1 and a 300 by 120 panel: w = 278, h = 98, the box spans
            // (11, 10, 278, 99) and the hint starts at (12, 11). The floors of 10 and 20 keep a
            // tiny panel from giving the children zero or negative sizes.
            int w = Math.Max(10, Width - pad * 2);
            int h = Math.Max(20, Height - pad * 2);
            Box.SetBounds(pad, pad - 1, w, h + 1);          // 文本框纵向抬 1px，让首行视觉上对齐提示文字
            // The hint is at most three lines of the T9 font tall, so a long placeholder is cut
            // off instead of covering the whole box.
            _hint.SetBounds(pad + 1, pad, w, Math.Min(h, Theme.T9.Height * 3));
            _hint.BringToFront();
            SyncHint();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics gr = e.Graphics;
            gr.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle rect = new Rectangle(0, 0, Width, Height);
            Gfx.FillRound(gr, rect, Radius, Color.White);
            Gfx.StrokeRound(gr, rect, Radius, _focus ? Theme.AccentLine : Theme.BorderStrong, _focus ? 1.4f : 1f);
        }
    }
}
