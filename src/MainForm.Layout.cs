/*
 * Gives the borderless main window its look and its frame behaviour. SetupChrome and Build create
 * every control and wire it to handlers in the other part of the form. Measure derives the card
 * rectangles from the client size, and LayoutUi places the controls inside them; it runs again on
 * every Resize, button update and notice change. All geometry is kept in left-to-right coordinates
 * scaled by _k through S(), and M() mirrors each rectangle only when it is applied or painted, if
 * the language reads right to left. OnPaint draws the cards, labels, counts and completion notice
 * directly on the form, and WndProc turns the title strip and the edges into drag and resize
 * areas.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LiteGet
{
    /// <summary>主窗口的外观：无边框、标题条、Theme.Bg 上的圆角卡片；尺寸都经 S() 按 DPI 放大。</summary>
    internal sealed partial class MainForm
    {
        /// <summary>
        /// The system sends this message to ask which part of the window a screen point lies on;
        /// WndProc answers it because the window has no native frame.
        /// </summary>
        private const int WM_NCHITTEST = 0x0084;
        /// <summary>
        /// PreserveSig makes a failing attribute call return an error code instead of throwing,
        /// while a missing dwmapi.dll still throws, which is why the call in OnHandleCreated is
        /// wrapped in a catch.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// TitleH also bounds the drag area in WndProc and the title strip painted in OnPaint;
        /// StatusH is the height of the bottom status strip.
        /// </summary>
        private const int TitleH = 46;      // nominal 100% sizes
        private const int StatusH = 36;
        private const int Pad = 18;
        private const int Gap = 12;
        /// <summary>
        /// OnLoad scales both pairs and clips them to the working area of the screen under the
        /// cursor, so on a small screen the minimum can end up below MinW by MinH.
        /// </summary>
        private const int NominalW = 1000, NominalH = 740;
        private const int MinW = 900, MinH = 660;

        private readonly ToolTip _tip = new ToolTip();
        /// <summary>
        /// Scale factor from Theme.K. It is 1 until OnLoad and is refreshed by every Measure, so
        /// S() values taken before the first layout are unscaled.
        /// </summary>
        private float _k = 1f;
        private CaptionButton _btnSettings, _btnMin, _btnMax, _btnClose;
        private RoundedTextArea _paste;
        private SoftButton _btnClip, _btnClearPaste, _btnTemplate, _btnFolder, _btnOpenDir;
        private SoftButton _btnStart, _btnPause, _btnCancel, _btnRetry, _btnClearList, _btnZip, _btnOpenSave;
        private FileDropZone _zone;
        private SoftSelect _naming;
        private SoftCheck _pack;
        private ThinProgressBar _bar;
        private TaskListView _list;
        // layout in left-to-right coordinates; M() mirrors them for Arabic
        private Rectangle _pasteCard, _importCard, _optCard, _listCard, _notice, _statusBar;
        /// <summary>
        /// _pathBox is painted, not a control: LayoutUi sizes it between the save label and the
        /// folder buttons, and OnPaint draws the save directory inside it.
        /// </summary>
        private Rectangle _saveLabel, _nameLabel, _pathBox;

        /// <summary>
        /// With no border, OnPaint and WndProc must supply the frame, the title strip and edge
        /// resizing, so the form is set up for full custom drawing.
        /// </summary>
        private void SetupChrome()
        {
            Text = "BatchDownload";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Bg;
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // scaling by hand through S()
            AutoScaleMode = AutoScaleMode.None;
            // Unscaled starting size; OnLoad replaces it once the scale factor is known.
            ClientSize = new Size(NominalW, NominalH);
        }

        /// <summary>
        /// Creates every control once, hooks it to a handler in the behaviour part of the form and
        /// adds it to Controls; texts come from Retranslate and positions from LayoutUi.
        /// </summary>
        private void Build()
        {
            _btnSettings = Caption(Glyph.Settings, delegate { OpenSettings(); });
            _btnMin = Caption(Glyph.Minus, delegate { WindowState = FormWindowState.Minimized; });
            _btnMax = Caption(Glyph.Maximize, delegate { ToggleMaximize(); });
            _btnClose = Caption(Glyph.Close, delegate { Close(); });
            _btnClose.CloseStyle = true;

            _paste = new RoundedTextArea { BackColor = Theme.Card };
            // Every edit reparses the whole text into _pasteList, including the programmatic edits
            // made by FromClipboard and the clear button.
            _paste.Box.TextChanged += delegate { OnPasteChanged(); };
            Controls.Add(_paste);
            _btnClip = Button(BtnKind.Ghost, Glyph.Clipboard, Theme.Card, delegate { FromClipboard(); });
            _btnClearPaste = Button(BtnKind.Ghost, Glyph.Trash, Theme.Card, delegate { _paste.Text = string.Empty; });

            _zone = new FileDropZone { BackColor = Theme.Card };
            _zone.Choose += delegate { ChooseImport(); };
            // Dropped paths go straight to Import, so they get the same extension check as files
            // chosen in the dialog.
            _zone.FileDropped += Import;
            _zone.Cleared += delegate { ClearImport(); };
            Controls.Add(_zone);
            _btnTemplate = Button(BtnKind.Tint, Glyph.Sheet, Theme.Card, delegate { SaveTemplate(); });

            _btnFolder = Button(BtnKind.Secondary, Glyph.FolderPlus, Theme.Card, delegate { ChooseFolder(); });
            _btnOpenDir = Button(BtnKind.Secondary, Glyph.Open, Theme.Card, delegate { OpenSaveDir(); });
            _naming = new SoftSelect { BackColor = Theme.Card };
            // Placeholder items let SelectedIndex take the saved value before Retranslate supplies
            // the translated names; both calls pass four entries, so the saved index stays in
            // range.
            _naming.SetItems("0", "1", "2", "3");
            _naming.SelectedIndex = _set.Naming;
            // The setting stores the index itself, so the item order in Retranslate must stay
            // aligned with the saved values.
            _naming.SelectedIndexChanged += delegate { _set.Naming = _naming.SelectedIndex; SaveSettings(); };
            Controls.Add(_naming);
            _pack = new SoftCheck { BackColor = Theme.Card, Checked = _set.Pack };
            _pack.CheckedChanged += delegate { OnPackChanged(); };
            Controls.Add(_pack);
            _btnStart = Button(BtnKind.Primary, Glyph.Download, Theme.Card, delegate { StartClicked(); });
            _btnPause = Button(BtnKind.Secondary, Glyph.Pause, Theme.Card, delegate { PauseClicked(); });
            _btnCancel = Button(BtnKind.Danger, Glyph.Stop, Theme.Card, delegate { CancelClicked(); });

            _btnRetry = Button(BtnKind.Ghost, Glyph.Retry, Theme.Card, delegate { RetryFailed(); });
            _btnClearList = Button(BtnKind.Ghost, Glyph.Trash, Theme.Card, delegate { ClearList(); });
            _bar = new ThinProgressBar { BackColor = Theme.Card };
            Controls.Add(_bar);
            _list = new TaskListView();
            _list.Items = _tasks;
            _list.Command += OnCommand;
            Controls.Add(_list);

            // These two buttons sit on the status strip, so they take Theme.Bg instead of the card
            // colour.
            _btnZip = Button(BtnKind.Ghost, Glyph.Sheet, Theme.Bg, delegate { OpenZip(); });
            _btnOpenSave = Button(BtnKind.Ghost, Glyph.Folder, Theme.Bg, delegate { OpenSaveDir(); });
            // Runs on every size change, including the Bounds change made by ToggleMaximize, and
            // swaps the glyph so the button offers restore while Maximised is true.
            Resize += delegate { _btnMax.Icon = Maximised ? Glyph.Restore : Glyph.Maximize; LayoutUi(); };
        }

        /// <summary>
        /// Both factories add the new control to Controls immediately; text and tooltips are
        /// assigned later by Retranslate.
        /// </summary>
        private CaptionButton Caption(Glyph icon, EventHandler click)
        {
            var b = new CaptionButton { Icon = icon };
            b.Click += click;
            Controls.Add(b);
            return b;
        }

        private SoftButton Button(BtnKind kind, Glyph icon, Color back, EventHandler click)
        {
            var b = new SoftButton { Kind = kind, Icon = icon, BackColor = back };
            b.Click += click;
            Controls.Add(b);
            return b;
        }

        /// <summary>Every text of the window in the current language (SettingsDialog.LanguageChanged).</summary>
        private void Retranslate()
        {
            // changing RightToLeft recreates the window's handle, which would take the open settings
            // dialog with it: OpenSettings applies it once the dialog is closed
            if (!_inSettings) ApplyRtl();
            // All texts and tooltips are reassigned on each language switch; SetToolTip replaces
            // the earlier tip for the same control.
            _tip.SetToolTip(_btnSettings, Lang.T("设置：并发数、重试次数、超时时间，以及版本信息"));
            _tip.SetToolTip(_btnClose, Lang.T("关闭"));
            _paste.Placeholder = Lang.T("一行一个链接，也可以整段复制粘贴");
            _btnClip.Text = Lang.T("从剪贴板");
            _btnClearPaste.Text = Lang.T("清空");
            _zone.LabelText = Lang.T("点击选择文件");
            _zone.SubText = Lang.T("或把文件拖到这里");
            // ShowImport rebuilds the drop zone detail, which contains a translated link count.
            ShowImport();
            _btnTemplate.Text = Lang.T("下载 Excel 模板");
            _tip.SetToolTip(_btnTemplate, Lang.T("下载一份填好格式的 Excel 清单模板"));
            _btnFolder.Text = Lang.T("选择文件夹");
            _tip.SetToolTip(_btnFolder, Lang.T("选择文件保存位置"));
            _btnOpenDir.Text = Lang.T("打开");
            _tip.SetToolTip(_btnOpenDir, Lang.T("在资源管理器中打开保存目录"));
            // The order of these four names must match the indices already saved in _set.Naming.
            _naming.SetItems(Lang.T("保留原文件名"), Lang.T("序号_文件名"), Lang.T("只用序号"), Lang.T("随机命名"));
            _pack.Text = Lang.T("下载完打包为压缩包");
            _tip.SetToolTip(_pack, Lang.T("打包成功后只保留那个压缩包，本批下载的原始文件会被清理"));
            _tip.SetToolTip(_btnStart, Lang.T("开始下载队列里的全部任务"));
            _btnPause.Text = Lang.T("暂停");
            _btnCancel.Text = Lang.T("取消");
            _btnRetry.Text = Lang.T("重试失败项");
            _btnClearList.Text = Lang.T("清空列表");
            _btnZip.Text = Lang.T("打开压缩包");
            _tip.SetToolTip(_btnZip, Lang.T("打开刚打包好的压缩包所在位置"));
            _btnOpenSave.Text = Lang.T("打开保存目录");
            _list.Retranslate();
            // UpdateButtons comes last because it sets the start button text for the paused state
            // and reruns LayoutUi, which refits button widths to the new texts.
            UpdateButtons();
            // Passing true repaints the child controls as well, because they draw translated text
            // too.
            Invalidate(true);
        }

        /// <summary>
        /// Only the control property changes here; the mirroring of the form's own geometry is done
        /// separately by M() from Lang.Rtl.
        /// </summary>
        private void ApplyRtl() { RightToLeft = Lang.Rtl ? RightToLeft.Yes : RightToLeft.No; }

        /// <summary>
        /// Example: while packing, _busy and _packing are both true, so Start, Pause, Cancel, Retry
        /// and Clear are all disabled; after a pause request (_stop 1) Pause turns off but Cancel
        /// stays on.
        /// </summary>
        private void UpdateButtons()
        {
            _btnStart.Text = Lang.T(_paused ? "继续下载" : "开始下载");
            _btnStart.Icon = _paused ? Glyph.Play : Glyph.Download;
            _btnStart.Enabled = !_busy;
            _btnPause.Enabled = _busy && !_packing && _stop == 0;
            _btnCancel.Enabled = _paused || (_busy && !_packing && _stop != 2);
            _btnRetry.Enabled = !_busy;
            _btnClearList.Enabled = !_busy;
            // Layout reruns because the start button's text, and so its fitted width, may have
            // changed.
            LayoutUi();
        }

        // Bounds before the window filled the working area itself; Empty while it does not. Mono under X11
        // neither maximises a borderless window without a window manager nor reports the state back.
        private Rectangle _restore;

        /// <summary>
        /// True in either maximised form: the system state, or the manual fill that ToggleMaximize
        /// records in _restore.
        /// </summary>
        private bool Maximised { get { return WindowState == FormWindowState.Maximized || !_restore.IsEmpty; } }

        /// <summary>
        /// There are three cases: undo a real maximise; restore the saved bounds of a manual fill,
        /// clearing _restore first so that Maximised already reads false when Resize fires; or save
        /// the bounds and fill the working area of the current screen.
        /// </summary>
        private void ToggleMaximize()
        {
            if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal;
            else if (!_restore.IsEmpty) { Rectangle r = _restore; _restore = Rectangle.Empty; Bounds = r; }
            // 无边框窗口最大化时别盖住任务栏
            else { _restore = Bounds; Bounds = Screen.FromHandle(Handle).WorkingArea; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Every size below is scaled and then clipped to the working area. For example, at a
            // factor of 1.5 the nominal 1000 by 740 becomes 1500 by 1110, which a 1366 by 728
            // working area clips to 1366 by 728.
            _k = Theme.K(this);
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            MinimumSize = new Size(Math.Min(S(MinW), wa.Width), Math.Min(S(MinH), wa.Height));
            ClientSize = new Size(Math.Min(S(NominalW), wa.Width), Math.Min(S(NominalH), wa.Height));
            // Centres the window on the screen that holds the cursor; Width and Height equal the
            // client size here because the form has no border.
            Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
            LayoutUi();
            // 不把焦点放进粘贴框，好让占位提示看得见
            ActiveControl = _list;
        }

        /// <summary>CS_DROPSHADOW for the borderless window.</summary>
        protected override CreateParams CreateParams
        {
            // The flag is OR-ed onto the class style the base class builds, so the base's other
            // class styles are kept.
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x20000; return cp; }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // Runs each time a handle is created, including the recreation a RightToLeft change
            // causes, so the corner attribute is applied again.
            base.OnHandleCreated(e);
            // rounded corners on Windows 11; fails elsewhere
            try { int v = 2; DwmSetWindowAttribute(Handle, 33, ref v, 4); }
            catch { }
        }

        /// <summary>Drag by the title strip, resize by the edges (the window has no border of its own).</summary>
        protected override void WndProc(ref Message m)
        {
            // Default handling runs first, and only points it reports as client area (1) are
            // reclassified; every other result passes through unchanged.
            if (m.Msg == WM_NCHITTEST)
            {
                base.WndProc(ref m);
                if ((int)m.Result == 1)
                {
                    // The point arrives in screen coordinates, x in the low word and y in the high
                    // word; casting through short keeps the negative values found on monitors left
                    // of or above the primary one.
                    int x = unchecked((short)m.LParam.ToInt64());
                    int y = unchecked((short)(m.LParam.ToInt64() >> 16));
                    Point c = PointToClient(new Point(x, y));
                    // The resize band reaches 6 scaled pixels in from each edge, for example 9
                    // pixels at a factor of 1.5.
                    int grip = S(6);
                    // There is no resize band in either maximised form, so the edges of a filled
                    // window behave like content or title.
                    if (!Maximised && WindowState == FormWindowState.Normal)
                    {
                        // Top and bottom are tested first and left or right only refines them, so
                        // corners win over edges: a point 3 pixels from both the top and the left
                        // edge gets the top-left code.
                        bool l = c.X < grip, r = c.X >= ClientSize.Width - grip;
                        bool t = c.Y < grip, b = c.Y >= ClientSize.Height - grip;
                        // HTLEFT 10, HTRIGHT 11, HTTOP 12, HTTOPLEFT 13, HTTOPRIGHT 14, HTBOTTOM 15, HTBOTTOMLEFT 16, HTBOTTOMRIGHT 17
                        int hit = t ? (l ? 13 : r ? 14 : 12) : b ? (l ? 16 : r ? 17 : 15) : l ? 10 : r ? 11 : 0;
                        if (hit != 0) { m.Result = (IntPtr)hit; return; }
                    }
                    // Outside the bands, everything above the title height drags the window, even
                    // when maximised. The caption buttons are separate child windows, so they
                    // still receive their own clicks.
                    if (c.Y < S(TitleH)) m.Result = (IntPtr)2; // HTCAPTION → drag
                }
                // The base call above already handled this message, so returning here keeps it
                // from being processed twice and keeps the changed Result.
                return;
            }
            base.WndProc(ref m);
        }

        // ---- layout -----------------------------------------------------------------------------

        private int S(double v) { return (int)Math.Round(v * _k); }

        /// <summary>
        /// Mirrors a rectangle within the client width. With width 1000, a rectangle at X 18 with
        /// width 300 (Right 318) moves to X 682, so its gap to the right edge equals its old gap to
        /// the left edge.
        /// </summary>
        private Rectangle M(Rectangle r)
        {
            return Lang.Rtl ? new Rectangle(ClientSize.Width - r.Right, r.Y, r.Width, r.Height) : r;
        }

        /// <summary>
        /// Every control placement goes through M(), so the layout code never deals with
        /// right-to-left itself.
        /// </summary>
        private void Place(Control c, Rectangle r) { c.Bounds = M(r); }

        private int TextW(string s, Font f)
        {
            // Measures with a temporary Graphics; if that fails, it estimates 8 scaled pixels per
            // character, so 4 characters at a factor of 1.25 give 40.
            try { using (Graphics g = CreateGraphics()) return Gfx.TextWFit(g, s, f); }
            catch { return (int)Math.Round(s.Length * 8 * _k); }
        }

        /// <summary>
        /// These are invalidation rectangles for partial repaints. They come from the last Measure
        /// and are mirrored like everything painted.
        /// </summary>
        private Rectangle StatusRect() { return M(_statusBar); }
        /// <summary>
        /// The bottom 38 scaled pixels of the paste card, where OnPaint writes Summary().
        /// </summary>
        private Rectangle CountRect() { return M(new Rectangle(_pasteCard.X, _pasteCard.Bottom - S(38), _pasteCard.Width, S(38))); }
        /// <summary>
        /// The top 44 scaled pixels of the list card, which hold the title, the task-count chip and
        /// the progress text.
        /// </summary>
        private Rectangle ListHeadRect() { return M(new Rectangle(_listCard.X, _listCard.Y, _listCard.Width, S(44))); }

        /// <summary>
        /// Rebuilds all card rectangles from top to bottom: the paste and import cards share the
        /// first row, the options card comes next, the status bar is pinned to the bottom, and the
        /// list card takes what is left.
        /// </summary>
        private void Measure()
        {
            _k = Theme.K(this);
            int w = ClientSize.Width, h = ClientSize.Height, pad = S(Pad), gap = S(Gap);
            int inner = w - pad * 2, y = S(TitleH) + S(8);
            // The paste card gets 56% of the row after the gap. At width 1000 and factor 1, inner
            // is 964 and leftW is (964 - 12) * 56 / 100 = 533, which leaves 419 for the import
            // card.
            int leftW = (inner - gap) * 56 / 100;
            _pasteCard = new Rectangle(pad, y, leftW, S(222));
            _importCard = new Rectangle(pad + leftW + gap, y, inner - leftW - gap, S(222));
            _optCard = new Rectangle(pad, _pasteCard.Bottom + gap, inner, S(102));
            _statusBar = new Rectangle(0, h - S(StatusH), w, S(StatusH));
            y = _optCard.Bottom + gap;
            // The list card keeps at least 140 scaled pixels, even when that pushes it into the
            // status bar on a short window.
            _listCard = new Rectangle(pad, y, inner, Math.Max(S(140), _statusBar.Y - S(6) - y));
            // The notice strip exists only while a completion notice is set; it takes the bottom
            // of the list card, inset by 14 on each side.
            _notice = _noticeHead == null ? Rectangle.Empty
                : new Rectangle(_listCard.X + S(14), _listCard.Bottom - S(68), _listCard.Width - S(28), S(54));
            // Both labels get the wider of the two translated widths, so the path box and the
            // naming selector start at the same x.
            int lab = Math.Max(TextW(Lang.T("保存到"), Theme.T9), TextW(Lang.T("命名"), Theme.T9));
            _saveLabel = new Rectangle(_optCard.X + S(18), _optCard.Y + S(15), lab, S(32));
            _nameLabel = new Rectangle(_optCard.X + S(18), _optCard.Y + S(57), lab, S(32));
        }

        private void LayoutUi()
        {
            // Returns until Build has created the controls this method places, so earlier calls do
            // nothing.
            if (_btnOpenSave == null) return;
            Measure();
            int w = ClientSize.Width, cb = S(44), ch = S(32), bh = S(30);
            // Caption buttons run leftwards from the right edge: close, maximise, minimise, then
            // settings with 8 extra pixels of gap (14 instead of 6).
            Place(_btnClose, new Rectangle(w - S(6) - cb, S(7), cb, ch));
            Place(_btnMax, new Rectangle(w - S(6) - cb * 2, S(7), cb, ch));
            Place(_btnMin, new Rectangle(w - S(6) - cb * 3, S(7), cb, ch));
            Place(_btnSettings, new Rectangle(w - S(14) - cb * 4, S(7), cb, ch));

            Rectangle p = _pasteCard;
            // RightRow places its buttons from right to left, so the clear button ends up
            // rightmost with the clipboard button to its left.
            RightRow(p.Right - S(12), p.Y + S(10), S(28), S(4), _btnClearPaste, _btnClip);
            // The text area fills the card below the 46-pixel header and above the 40-pixel strip
            // kept for the summary line.
            Place(_paste, new Rectangle(p.X + S(16), p.Y + S(46), p.Width - S(32), p.Height - S(46) - S(40)));

            Rectangle im = _importCard;
            Place(_zone, new Rectangle(im.X + S(16), im.Y + S(64), im.Width - S(32), S(74)));
            _btnTemplate.FitWidth();
            Place(_btnTemplate, new Rectangle(im.X + S(16), im.Y + S(152), _btnTemplate.Width, bh));

            Rectangle o = _optCard;
            // x is the left end of the folder buttons. The path box stretches from the label to 8
            // pixels before x but is never narrower than 60 scaled pixels.
            int x = RightRow(o.Right - S(16), o.Y + S(16), bh, S(8), _btnOpenDir, _btnFolder);
            int px = _saveLabel.Right + S(14);
            _pathBox = new Rectangle(px, o.Y + S(16), Math.Max(S(60), x - S(8) - px), bh);
            _naming.FitWidth();
            Place(_naming, new Rectangle(px, o.Y + S(58), _naming.Width, bh));
            _pack.FitWidth();
            // The pack checkbox follows the fitted selector, so its position moves with the width
            // of the translated item names.
            Place(_pack, new Rectangle(px + _naming.Width + S(22), o.Y + S(61), _pack.Width, S(24)));
            RightRow(o.Right - S(16), o.Y + S(57), S(32), S(8), _btnStart, _btnPause, _btnCancel);

            Rectangle l = _listCard;
            RightRow(l.Right - S(12), l.Y + S(10), S(28), S(4), _btnClearList, _btnRetry);
            Place(_bar, new Rectangle(l.X + S(18), l.Y + S(46), l.Width - S(36), S(5)));
            // The list stops above the notice when one is shown, otherwise 8 pixels above the card
            // bottom, and is never shorter than 40 scaled pixels.
            int lb = _notice.IsEmpty ? l.Bottom - S(8) : _notice.Y - S(6);
            Place(_list, new Rectangle(l.X + S(4), l.Y + S(58), l.Width - S(8), Math.Max(S(40), lb - l.Y - S(58))));

            // The zip button shows when packing is on or a zip already exists, which is why
            // OnPackChanged reruns the layout.
            _btnZip.Visible = _set.Pack || _zip.Length > 0;
            int sy = _statusBar.Y + (_statusBar.Height - S(28)) / 2;
            // The status buttons are centred vertically in the status bar and drawn right to left
            // from near the right edge.
            if (_btnZip.Visible) RightRow(w - S(Pad) + S(6), sy, S(28), S(2), _btnOpenSave, _btnZip);
            else RightRow(w - S(Pad) + S(6), sy, S(28), S(2), _btnOpenSave);
            Invalidate();
        }

        /// <summary>Places buttons from the right edge leftwards; returns the left end of the row.</summary>
        private int RightRow(int right, int y, int h, int gap, params SoftButton[] buttons)
        {
            foreach (SoftButton b in buttons)
            {
                b.FitWidth();
                right -= b.Width;
                Place(b, new Rectangle(right, y, b.Width, h));
                right -= gap;
            }
            // Adds the last gap back, so the result is the left edge of the leftmost button; with
            // no buttons it returns right unchanged.
            return right + gap;
        }

        // ---- paint ------------------------------------------------------------------------------

        private void Txt(Graphics g, string s, Font f, Color c, Rectangle r, TextFormatFlags fl)
        {
            // Under right-to-left, text that is not explicitly centred is right-aligned and laid
            // out right to left inside its mirrored box.
            if (Lang.Rtl && (fl & TextFormatFlags.HorizontalCenter) == 0) fl |= TextFormatFlags.Right | TextFormatFlags.RightToLeft;
            Gfx.TxtV(g, s, f, c, M(r), fl);
        }

        private void Card(Graphics g, Rectangle r)
        {
            // Every card uses the same radius and border and is drawn at its mirrored position.
            Gfx.FillRound(g, M(r), S(10), Theme.Card);
            Gfx.StrokeRound(g, M(r), S(10), Theme.Border, 1f);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int w = ClientSize.Width, titleH = S(TitleH);
            using (var b = new SolidBrush(Theme.Bg)) g.FillRectangle(b, ClientRectangle);
            var end = TextFormatFlags.EndEllipsis;

            // title strip
            int logo = S(24);
            Icons.Logo(g, M(new Rectangle(S(Pad), (titleH - logo) / 2, logo, logo)), S(7));
            // The title is measured so that the tagline can start right after it.
            int tx = S(Pad) + logo + S(10), nw = TextW("BatchDownload", Theme.T105B);
            Txt(g, "BatchDownload", Theme.T105B, Theme.Ink, new Rectangle(tx, 0, nw + S(4), titleH), TextFormatFlags.Default);
            Txt(g, AppInfo.Tagline, Theme.T825, Theme.InkFaint, new Rectangle(tx + nw + S(12), 0, S(260), titleH), end);
            Gfx.HLine(g, 0, w, titleH - 1, Theme.Border);

            // 粘贴链接
            Rectangle p = _pasteCard;
            Card(g, p);
            Txt(g, Lang.T("粘贴链接"), Theme.T95B, Theme.Ink, new Rectangle(p.X + S(18), p.Y + S(12), p.Width / 2, S(24)), end);
            // Summary() runs on every paint, so the counts always follow the current paste and
            // import lists.
            Txt(g, Summary(), Theme.T825, Theme.InkSub, new Rectangle(p.X + S(18), p.Bottom - S(34), p.Width - S(36), S(24)), end);

            // 从 Excel 导入
            Rectangle im = _importCard;
            Card(g, im);
            Txt(g, Lang.T("从 Excel 导入"), Theme.T95B, Theme.Ink, new Rectangle(im.X + S(18), im.Y + S(12), im.Width - S(36), S(24)), end);
            Txt(g, Lang.T("读取表格里的下载链接（.xlsx / .csv）"), Theme.T825, Theme.InkFaint, new Rectangle(im.X + S(18), im.Y + S(36), im.Width - S(36), S(18)), end);
            Txt(g, Lang.T("模板里 A 列填链接，B 列可留空"), Theme.T825, Theme.InkFaint, new Rectangle(im.X + S(18), im.Y + S(190), im.Width - S(36), S(18)), end);

            // options
            Card(g, _optCard);
            Txt(g, Lang.T("保存到"), Theme.T9, Theme.InkSub, _saveLabel, TextFormatFlags.Default);
            Txt(g, Lang.T("命名"), Theme.T9, Theme.InkSub, _nameLabel, TextFormatFlags.Default);
            Gfx.FillRound(g, M(_pathBox), S(7), Theme.CardSubtle);
            Gfx.StrokeRound(g, M(_pathBox), S(7), Theme.Border, 1f);
            // PathEllipsis shortens the middle of a long path, so its start and its last folder
            // stay visible.
            Txt(g, _set.SaveDir, Theme.T9, Theme.Ink, new Rectangle(_pathBox.X + S(10), _pathBox.Y, _pathBox.Width - S(20), _pathBox.Height), TextFormatFlags.PathEllipsis);

            // 任务列表
            Rectangle l = _listCard;
            Card(g, l);
            string title = Lang.T("任务列表");
            int ttw = TextW(title, Theme.T95B);
            Txt(g, title, Theme.T95B, Theme.Ink, new Rectangle(l.X + S(18), l.Y + S(12), ttw + S(4), S(24)), TextFormatFlags.Default);
            int n = 0;
            // Removed tasks stay in _tasks but are left out of the count.
            foreach (DownloadTask t in _tasks) if (!t.Removed) n++;
            string chip = Lang.F("{0} 个任务", n);
            // The chip sits right after the measured title and is as wide as its own text plus 8
            // pixels on each side.
            Rectangle cr = new Rectangle(l.X + S(18) + ttw + S(10), l.Y + S(14), TextW(chip, Theme.T825) + S(16), S(20));
            Gfx.FillRound(g, M(cr), S(10), Theme.Track);
            Txt(g, chip, Theme.T825, Theme.InkSub, cr, TextFormatFlags.HorizontalCenter);
            int total, done, failed;
            Counts(out total, out done, out failed);
            if (_cur != null)
            {
                string prog = Lang.F("已完成 {0} / {1}", done, total);
                if (_busy) prog = Lang.T("正在下载") + " · " + prog;
                if (failed > 0) prog += " · " + Lang.F("失败 {0}", failed);
                // _btnRetry.Bounds are already mirrored, so M() maps them back into the
                // left-to-right coordinates in which the progress box is built; the box stops 10
                // pixels before that button.
                int right = M(_btnRetry.Bounds).X - S(10);
                Txt(g, prog, Theme.T825, Theme.InkSub, new Rectangle(cr.Right + S(12), l.Y + S(12), Math.Max(0, right - cr.Right - S(12)), S(24)), end);
            }

            // completion notice
            if (_noticeHead != null)
            {
                Rectangle nr = _notice;
                // The notice uses fixed green tones instead of Theme colours.
                Gfx.FillRound(g, M(nr), S(9), Color.FromArgb(236, 248, 241));
                Gfx.StrokeRound(g, M(nr), S(9), Color.FromArgb(188, 228, 204), 1f);
                Rectangle tile = new Rectangle(nr.X + S(12), nr.Y + (nr.Height - S(30)) / 2, S(30), S(30));
                Gfx.FillRound(g, M(tile), S(8), Theme.Ok);
                Rectangle ic = M(new Rectangle(tile.X + S(8), tile.Y + S(8), S(14), S(14)));
                Icons.Draw(g, Glyph.Check, ic, Color.White, 1.8f * _k);
                int nx = tile.Right + S(12);
                // Head and sub are functions evaluated at each paint, so they always come out in
                // the current language.
                Txt(g, _noticeHead(), Theme.T95B, Theme.Ink, new Rectangle(nx, nr.Y + S(8), nr.Right - S(12) - nx, S(20)), end);
                Txt(g, _noticeSub(), Theme.T825, Theme.InkSub, new Rectangle(nx, nr.Y + S(28), nr.Right - S(12) - nx, S(18)), end);
            }

            // status bar
            Gfx.HLine(g, 0, w, _statusBar.Y, Theme.Border);
            // As with the retry button, M() maps the mirrored bounds back to layout coordinates;
            // the status text ends 12 pixels before the leftmost status button.
            int sr = (_btnZip.Visible ? M(_btnZip.Bounds).X : M(_btnOpenSave.Bounds).X) - S(12);
            Txt(g, _status(), Theme.T85, Theme.InkSub, new Rectangle(S(Pad), _statusBar.Y, Math.Max(0, sr - S(Pad)), _statusBar.Height), end);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The hand cursor marks the notice as clickable. The test uses the mirrored rectangle
            // because e.Location is in real client coordinates.
            Cursor = _noticeHead != null && M(_notice).Contains(e.Location) ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A left click on the notice opens the folder that Notice() stored.
            if (e.Button == MouseButtons.Left && _noticeHead != null && M(_notice).Contains(e.Location)) Shell(_noticeDir);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // the list scrolls itself when the wheel is over it; the rest of its card scrolls it too
            if (M(_listCard).Contains(e.Location) && !_list.Bounds.Contains(e.Location)) _list.Wheel(e.Delta);
        }
    }
}
