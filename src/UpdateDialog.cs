/*
 * Shows a borderless, self-painted modal telling the user that this build is below what the server
 * supports, with two buttons that both end by closing the form. The constructor creates the
 * buttons. Measure computes every drawing rectangle from the client size and the DPI factor, and
 * caches them in fields. OnPaint redraws the brand strip, card, version chips, body and hints from
 * those fields. Any close sets ExitRequested, which the caller reads after ShowDialog returns. The
 * internal Ui* members expose the texts, rectangles and layout checks for inspection.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LiteGet
{
    /// <summary>
    /// 升级提示对话框。仅在服务端要求强制升级时弹出。
    ///
    /// 关键约定：
    ///   - 用户关闭本窗口意味着退出程序；不存在「继续使用」分支
    ///   - 官网下载按钮同样退出程序（先打开下载页再关闭）
    ///
    /// 布局：标题、版本卡片、说明、按钮各有自己的区域，按钮固定贴底并保留安全边距。
    /// </summary>
    internal sealed class UpdateDialog : Form
    {
        // 品牌条高度（逻辑 px，Measure 内再乘 DPI 系数 _k）
        private const int TitleH = 46;
        // 水平留白
        private const int PadX = 18;
        // 设计稿基线（逻辑尺寸）：仅作 ClientSize 初值，OnLoad 里再按 DPI 放大
        private const int NominalW = 460;
        private const int NominalH = 330;
        // 正文最多 3 行
        private const int MaxBodyLines = 3;
        /// <summary>
        /// Never null, because a null policy is replaced by an empty one, so the text helpers can
        /// read its fields directly.
        /// </summary>
        private readonly VersionPolicy _policy;
        private readonly ToolTip _tip = new ToolTip();
        /// <summary>
        /// DPI factor from Theme.K. It starts at 1 so S() works before OnLoad, and each Measure
        /// call refreshes it.
        /// </summary>
        private float _k = 1f;
        /// <summary>
        /// Height of one body or hint line, S(16), set by Measure and used to size the body, hint
        /// and divider areas.
        /// </summary>
        private int _lineH;
        /// <summary>
        /// Written only in OnFormClosing, so every close path reports true.
        /// </summary>
        private bool _exitRequested;
        private SoftButton _btnConfirm;
        private SoftButton _btnGo;
        /// <summary>
        /// Layout rectangles written only by Measure and read by OnPaint and the Ui* checks; they
        /// hold the values of the last Measure call.
        /// </summary>
        private Rectangle _card;
        private Rectangle _iconTile;
        private Rectangle _title;
        private Rectangle _chipFrom;
        private Rectangle _arrowBox;
        private Rectangle _chipTo;
        private Rectangle _body;
        private Rectangle _hint1;
        private Rectangle _hint2;
        private Rectangle _divider;

        internal bool ExitRequested { get { return _exitRequested; } }

        public UpdateDialog(VersionPolicy policy)
        {
            _policy = policy ?? new VersionPolicy();
            Text = Lang.T("发现新版本");
            // 自绘标题栏 + 卡片式正文，去掉系统边框
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Bg;
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer, true);
            // 容器不走整体系数，否则 ClientSize 初值与 OnLoad 的手动放大叠乘
            AutoScaleMode = AutoScaleMode.None;
            KeyPreview = true;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            // 初值用逻辑尺寸；OnLoad 再按 DPI 放大到物理像素
            ClientSize = new Size(NominalW, NominalH);

            // Must run before any layout, because Measure positions _btnGo and _btnConfirm; the
            // Resize handler is attached only after this.
            Build();
            // 没有「继续使用」分支，对话框上也不要暗示它能跳过

            KeyDown += (s, e) =>
            {
                // Escape uses the same close path as the buttons, so it also leaves ExitRequested
                // true.
                if (e.KeyCode == Keys.Escape) { RequestExit(); e.Handled = true; }
            };
            // Both handlers recompute every region, because the rectangles are cached fields that
            // go stale when size or DPI changes.
            // Mono has no DpiChanged: the hook lives in its own method, so only that call fails there.
            try { FollowDpi(); } catch { }
            Resize += (a, b) => LayoutUi();
        }

        private void FollowDpi() { DpiChanged += (a, b) => LayoutUi(); }

        private void OnConfirm()
        {
            // 不存在「我知道了继续使用」：确认即退出
            RequestExit();
        }

        private void RequestExit()
        {
            // 走正常关闭事件，ExitRequested 交给调用方统一处理退出动作
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Set before the base handler on every close, whether it comes from a button, Escape
            // or a system close.
            _exitRequested = true;
            base.OnFormClosing(e);
        }

        private void Build()
        {
            _btnConfirm = new SoftButton { Kind = BtnKind.Secondary, Text = Lang.T("确定") };
            _btnConfirm.Click += (a, b) => OnConfirm();
            Controls.Add(_btnConfirm);
            _tip.SetToolTip(_btnConfirm, Lang.T("退出程序（必须升级后才能继续使用）"));

            _btnGo = new SoftButton { Kind = BtnKind.Primary, Icon = Glyph.Download, Text = Lang.T("前往官网下载") };
            // The page is opened before closing; OpenTarget catches its own errors, so the close
            // still happens if the browser fails to start.
            _btnGo.Click += (a, b) => { OpenTarget(); RequestExit(); };
            Controls.Add(_btnGo);
            // 退出前先把下载页打开；进程随即退出，浏览器继续显示页面
            _tip.SetToolTip(_btnGo, Lang.T("打开下载页并退出程序：") + TargetUrl());
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The factor must be known before scaling ClientSize; at 1.5 the nominal 460×330
            // becomes 690×495.
            _k = Theme.K(this);
            // 标准 WinForms 做法：设计坐标按 DPI 系数放大后，在视口里居中。
            ClientSize = new Size(S(NominalW), S(NominalH));
            // Centering reads Width and Height, so it has to follow the resize above.
            CenterOnOwner();
            LayoutUi();
        }

        private void CenterOnOwner()
        {
            // 不用 CenterParent：它和 Location 会相互打架。
            Rectangle ownerRect;
            if (Owner != null && !Owner.IsDisposed) ownerRect = Owner.Bounds;
            else
                ownerRect = Screen.FromPoint(Cursor.Position).WorkingArea;

            // Example: owner bounds (100,100,800,600) and a 460×330 dialog give left 100+170=270
            // and top 100+135=235.
            var left = ownerRect.Left + (ownerRect.Width - Width) / 2;
            var top = ownerRect.Top + (ownerRect.Height - Height) / 2;
            Location = new Point(left, top);
        }

        private string TargetUrl()
        {
            // 下载地址兜底只在 VersionCheck.TargetUrl 一处
            return VersionCheck.TargetUrl(_policy);
        }

        /// <summary>
        /// Falls back to the running build's number when the policy has no current version; the
        /// result always starts with "v".
        /// </summary>
        private string CurrentText() { var v = _policy.Current; return "v" + (string.IsNullOrEmpty(v) ? AppInfo.Number : v); }
        private string LatestText()
        {
            var v = _policy.Latest;
            // A missing latest version falls back to the minimum, and then to "?".
            if (string.IsNullOrEmpty(v)) v = _policy.Minimum;
            return "v" + (string.IsNullOrEmpty(v) ? "?" : v);
        }

        private string BodyText()
        {
            // The server's message wins after trimming; otherwise a generic text is used, with "
            // v" plus the version appended, or only a full stop when no version is known.
            if (!string.IsNullOrEmpty(_policy.Message)) return _policy.Message.Trim();
            var v = _policy.Latest;
            if (string.IsNullOrEmpty(v)) v = _policy.Minimum;
            return Lang.F("这个版本已经不再维护，为了让下载功能保持稳定，请前往官网下载最新版本{0}",
                (string.IsNullOrEmpty(v) ? "。" : " v" + v + "。"));
        }

        private string MinimumText()
        {
            return string.IsNullOrEmpty(_policy.Minimum)
                ? Lang.T("当前版本已低于官方支持范围")
                : Lang.F("官方最低支持版本 v{0}", _policy.Minimum);
        }

        // 更新提示强调“升级后才能用”，不谈按钮名
        private string HintText()
        {
            return Lang.T("本版本已停止服务；关闭本窗口将退出程序");
        }

        // 样式尺寸统一走 S()（乘逻辑 DPI 系数）；字体度量走 Gfx
        private int S(double v) { return (int)Math.Round(v * _k); }

        // 截断度量：安全包装见 Gfx.TextWFit
        private int TextW(Graphics g, string s, Font f)
        {
            // Empty text measures 0, so an empty chip is just its 20 logical px of padding.
            if (string.IsNullOrEmpty(s)) return 0;
            return Gfx.TextWFit(g, s, f);
        }

        private int TextW(string s, Font f)
        {
            // When no Graphics can be created, width is estimated at 10 logical px per character.
            try { using (var g = CreateGraphics()) return TextW(g, s, f); }
            catch { return (int)Math.Round(s.Length * 10 * _k); }
        }

        private void Measure()
        {
            // The factor is re-read here, so a DPI change is picked up on the next layout or
            // paint.
            _k = Theme.K(this);
            _lineH = S(16);
            // --- 区域 1：品牌条（46 逻辑 px）---
            // --- 区域 2：版本卡片（标题 + 版本胶囊）---
            int cardTop = S(TitleH + 14);
            // At k=1 and 460×330: cardTop=60, and the card is (18,60,424,252), so its bottom is
            // 312 and its right edge 442; content starts at cx=38 with width cw=384.
            _card = new Rectangle(S(PadX), cardTop, Math.Max(S(200), ClientSize.Width - S(PadX) * 2), Math.Max(S(120), ClientSize.Height - cardTop - S(PadX)));
            int cx = _card.X + S(20);
            int cw = Math.Max(S(120), _card.Width - S(40));
            _iconTile = new Rectangle(cx, _card.Y + S(18), S(44), S(44));
            int tx = _iconTile.Right + S(14);
            int tw = Math.Max(S(60), _card.Right - S(20) - tx);

            _title = new Rectangle(tx, _iconTile.Y, tw, S(20));
            int chipH = S(22);
            int chipY = _iconTile.Y + S(23);
            using (var g = CreateGraphics())
            {
                // Each chip is its text width plus 20 logical px; the 18 px arrow box sits between
                // the two chips.
                int lw = TextW(g, CurrentText(), Theme.T825) + S(20);
                _chipFrom = new Rectangle(tx, chipY, lw, chipH);
                _arrowBox = new Rectangle(_chipFrom.Right, chipY, S(18), chipH);
                int rw = TextW(g, LatestText(), Theme.T825) + S(20);
                _chipTo = new Rectangle(_arrowBox.Right, chipY, rw, chipH);
            }

            // --- 底部按钮区高度：说明文永远不能侵入这里 ---
            int btnH = S(32);
            // Bottom margin 20, button 32, gap 18, two hint lines and a gap of 14; at k=1 this is
            // 20+32+18+32+14=116.
            int reserved = S(20) + btnH + S(18) + _lineH * 2 + S(14);

            // --- 区域 3：正文（最多 3 行）---
            int bodyTop = _iconTile.Bottom + S(18);
            int bodyAvail = _card.Bottom - reserved - bodyTop;
            // The body is clamped to between two and three lines; at k=1, bodyTop=140 and
            // bodyAvail=312-116-140=56, so the height is min(48,56)=48.
            int bodyMax = Math.Max(_lineH * 2, Math.Min(_lineH * MaxBodyLines, bodyAvail));
            _body = new Rectangle(cx, bodyTop, cw, bodyMax);

            // --- 区域 4：提示文字 + 分隔线 ---
            int hintTop = _body.Bottom + S(12);
            _hint1 = new Rectangle(cx, hintTop, cw, _lineH);
            _hint2 = new Rectangle(cx, hintTop + _lineH, cw, _lineH);
            // The divider sits 8 px below the second hint; at k=1 the hints start at 200, so the
            // divider is at y=240.
            _divider = new Rectangle(cx, hintTop + _lineH * 2 + S(8), cw, 1);

            // --- 区域 5：底部按钮（固定贴底，主按钮靠右）---
            int btnY = _card.Bottom - S(20) - btnH;
            // FitWidth runs first so Width reflects the text; the go button sits 20 px inside the
            // card's right edge and confirm sits 10 px to its left, both at btnY=260 when k=1.
            _btnGo.FitWidth(); _btnGo.SetBounds(_card.Right - S(20) - _btnGo.Width, btnY, _btnGo.Width, btnH);
            _btnConfirm.FitWidth(); _btnConfirm.SetBounds(_btnGo.Left - S(10) - _btnConfirm.Width, btnY, _btnConfirm.Width, btnH);
        }

        private void LayoutUi()
        {
            Measure();
            // Passing true also repaints the child buttons.
            Invalidate(true);
        }

        // 按卡片可用宽度截到 MaxBodyLines 行，避免 UI 生硬切断
        private string FittedBody(Graphics g)
        {
            var t = BodyText();
            // The width of one CJK glyph is the per-character unit; Max(1) keeps the division
            // below from hitting zero.
            int unit = Math.Max(1, TextW(g, "字", Theme.T85));
            // This is a character-count estimate, not real wrapping; for a 384 px body and a 12 px
            // glyph, cap is 32×3=96.
            int cap = Math.Max(8, _body.Width / unit) * MaxBodyLines;
            if (t.Length <= cap) return t;
            // Keeps cap-1 characters plus the ellipsis, so the result is never longer than cap.
            return t.Substring(0, Math.Max(1, cap - 1)).TrimEnd() + "…";
        }

        /// <summary>
        /// 无边框窗体补上系统投影（CS_DROPSHADOW）。
        /// </summary>
        protected override CreateParams CreateParams
        {
            get { var c = base.CreateParams; c.ClassStyle |= 0x00020000; return c; }
        }

        // 请求系统圆角（DWMWA_WINDOW_CORNER_PREFERENCE = 圆角），不支持的系统上静默忽略
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            try { int v = 2; DwmSetWindowAttribute(Handle, 33, ref v, 4); } catch { }
        }

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        protected override void OnPaint(PaintEventArgs e)
        {
            // Recomputed on every paint, so rectangles and button bounds match the current size
            // even without a Resize event.
            Measure();
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int w = ClientSize.Width;
            int h = ClientSize.Height;
            int titleH = S(TitleH);

            // --- 区域 1：品牌条 ---
            using (var hb = new SolidBrush(Theme.Bg))
                g.FillRectangle(hb, new Rectangle(0, 0, w, h));
            var mark = S(24);
            Icons.Logo(g, new Rectangle(S(PadX), (titleH - mark) / 2, mark, mark), S(7));
            int tx = S(PadX) + mark + S(10);
            // The title is measured so the subtitle starts 10 px after it.
            int titleW = TextW(Lang.T("发现新版本"), Theme.T105B);
            Gfx.TxtV(g, Lang.T("发现新版本"), Theme.T105B, Theme.Ink,
                new Rectangle(tx, 0, titleW + S(8), titleH), TextFormatFlags.Left);
            Gfx.TxtV(g, "BatchDownload", Theme.T825, Theme.InkFaint,
                new Rectangle(tx + titleW + S(10), 0, S(240), titleH), TextFormatFlags.Left);
            Gfx.HLine(g, 0, w, titleH - 1, Theme.Border);
            Gfx.FillRound(g, _card, S(10), Theme.Card);
            Gfx.StrokeRound(g, _card, S(10), Theme.Border, 1f);
            Icons.Logo(g, _iconTile, 0);
            Gfx.TxtV(g, Lang.T("有可用更新"), Theme.T11B, Theme.Ink, _title, TextFormatFlags.Left);

            Gfx.FillRound(g, _chipFrom, S(6), Theme.Track);
            Gfx.TxtV(g, CurrentText(), Theme.T825, Theme.InkSub, _chipFrom, TextFormatFlags.HorizontalCenter);
            Gfx.TxtV(g, "→", Theme.T85, Theme.InkFaint, _arrowBox, TextFormatFlags.HorizontalCenter);
            Gfx.FillRound(g, _chipTo, S(6), Theme.AccentSoft);
            Gfx.TxtV(g, LatestText(), Theme.T825, Theme.AccentDeep, _chipTo, TextFormatFlags.HorizontalCenter);

            // --- 区域 3：正文（最多 3 行，自动换行，不压按钮）---
            var body = FittedBody(g);
            Gfx.Txt(g, body, Theme.T85, Theme.InkSub, _body, TextFormatFlags.WordBreak);

            // --- 区域 4：提示文字 + 分隔线（位于正文之下、按钮之上）---
            Gfx.TxtV(g, MinimumText(), Theme.T825, Theme.InkFaint, _hint1, TextFormatFlags.Left);
            Gfx.TxtV(g, HintText(), Theme.T825, Theme.InkFaint, _hint2, TextFormatFlags.Left);
            using (var pen = new Pen(Theme.Border))
                g.DrawLine(pen, _divider.X, _divider.Y, _divider.Right, _divider.Y);
        }

        // 用系统默认浏览器打开下载页
        private void OpenTarget()
        {
            try
            {
                var url = TargetUrl();
                // An empty or non-http(s) address is replaced by the fixed default before
                // Process.Start.
                if (string.IsNullOrEmpty(url)) url = "https://home.example";
                Uri uri;
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    url = "https://home.example";
                // UseShellExecute must be true for a URL to open in the default browser.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                Telemetry.Log("升级提示：打开 " + url);
            }
            catch (Exception ex) { Telemetry.Log("打开升级地址失败：" + Telemetry.Describe(ex)); }
        }

        /// <summary>
        /// 顶部 46px 品牌条透传为标题栏拖动。
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            const int WM_NCHITTEST = 0x0084;
            if (m.Msg == WM_NCHITTEST)
            {
                // The base handler runs first; only hits it reports as client area are turned into
                // caption hits.
                base.WndProc(ref m);
                if ((int)m.Result == 1 /*HTCLIENT*/)
                {
                    // LParam packs screen x and y as signed 16-bit values; the short casts keep
                    // coordinates negative on monitors left of or above the primary one.
                    int x = unchecked((short)(long)m.LParam);
                    int y = unchecked((short)((long)m.LParam >> 16));
                    var p = PointToClient(new Point(x, y));
                    if (p.Y < S(TitleH)) m.Result = (IntPtr)2; // HTCAPTION
                }
                return;
            }
            base.WndProc(ref m);
        }

        internal string UiTitleText { get { return Lang.T("有可用更新"); } }
        internal string UiCurrentVersion { get { return CurrentText(); } }
        internal string UiLatestVersion { get { return LatestText(); } }
        internal string UiTargetUrl { get { return TargetUrl(); } }
        internal string UiBodyText { get { return BodyText(); } }
        /// <summary>
        /// Uses the _body width from the last Measure.
        /// </summary>
        internal string UiFittedBody { get { using (var g = CreateGraphics()) return FittedBody(g); } }
        internal string UiMinimumText { get { return MinimumText(); } }
        internal string UiHintText { get { return HintText(); } }
        internal string UiGoButtonText { get { return _btnGo.Text; } }
        internal string UiConfirmButtonText { get { return _btnConfirm.Text; } }
        internal void UiTriggerConfirm() { OnConfirm(); }

        /// <summary>
        /// Runs Measure first, then dumps the rectangles, the factor and the result of the layout
        /// check.
        /// </summary>
        internal string UiMetrics()
        {
            Measure();
            return "card=" + _card + " tile=" + _iconTile + " body=" + _body
                + " hint2=" + _hint2 + " divider=" + _divider
                + " chipFrom=" + _chipFrom + " chipTo=" + _chipTo
                + " go=" + _btnGo.Bounds + " later=" + _btnConfirm.Bounds
                + " k=" + _k + (UiLayoutIssue().Length == 0 ? "  [layout ok]" : "  [layout BAD: " + UiLayoutIssue() + "]");
        }

        internal bool UiLayoutSane() { return UiLayoutIssue().Length == 0; }
        /// <summary>
        /// Runs Measure and returns the first broken rule in this fixed order, or an empty string;
        /// the k=1 nominal layout passes the spacing checks (body bottom 188 &lt; divider 240 &lt;
        /// buttons 260).
        /// </summary>
        internal string UiLayoutIssue()
        {
            Measure();
            if (!_card.Contains(_iconTile)) return "iconTile 越出卡片";
            if (_body.Right > _card.Right - S(10)) return "body 右边界贴边";
            if (!_card.Contains(_body)) return "body 越出卡片";
            if (!_card.Contains(_hint1)) return "hint1 越出卡片";
            if (!_card.Contains(_hint2)) return "hint2 越出卡片";
            if (!_card.Contains(_divider)) return "divider 越出卡片";
            if (!_card.Contains(_btnGo.Bounds)) return "go 按钮越出卡片";
            if (!_card.Contains(_btnConfirm.Bounds)) return "later 按钮越出卡片";
            if (_btnConfirm.Left < _card.Left + S(10)) return "later 按钮贴左边界";
            if (_divider.Y <= _body.Bottom) return "divider 与正文重叠";
            if (_btnGo.Top < _divider.Y) return "按钮压在说明区上";
            if (_chipTo.Right > _card.Right - S(20)) return "版本 chip 越出卡片";
            return string.Empty;
        }

        /// <summary>
        /// Same character-count estimate as FittedBody, but with a line count supplied by the
        /// caller.
        /// </summary>
        internal bool UiFits(int lines)
        {
            using (var g = CreateGraphics())
            {
                var t = FittedBody(g);
                int unit = Math.Max(1, TextW(g, "字", Theme.T85));
                int cap = Math.Max(8, _body.Width / unit) * lines;
                return t.Length <= cap;
            }
        }

        /// <summary>按主窗体 Bounds 中心得到的期望屏幕坐标（与 CenterOnOwner 同一公式）。</summary>
        internal Rectangle UiExpectedLocation()
        {
            // Same formula as CenterOnOwner, so the two can be compared directly.
            Rectangle r;
            if (Owner != null && !Owner.IsDisposed) r = Owner.Bounds;
            else r = Screen.FromPoint(Cursor.Position).WorkingArea;
            return new Rectangle(r.Left + (r.Width - Width) / 2, r.Top + (r.Height - Height) / 2, Width, Height);
        }

        internal bool UiCenteredOnOwner()
        {
            // Returns false when there is no owner, even if the dialog is centered on the screen.
            if (Owner == null) return false;
            return Location == UiExpectedLocation().Location;
        }

        internal string UiPlacementText { get { return "dlg=" + Bounds + " owner=" + (Owner == null ? Rectangle.Empty : Owner.Bounds) + " expected=" + UiExpectedLocation(); } }
    }
}
