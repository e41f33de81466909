/*
 * Runs a borderless settings window that paints its own title strip, tab strip and card, and hosts
 * four SoftSelect pickers as child controls. The constructor builds the pickers at nominal 100%
 * sizes. OnLoad then reads the scale factor, resizes and centres the window, and lays it out.
 * Measure recomputes every rectangle from _k and the client size, and painting, mouse handling and
 * LayoutUi all call it first so they agree on geometry. Each picker change writes a mapped value
 * into the shared Settings object and saves it straight away. A language pick also applies the
 * language, retranslates every visible string and raises LanguageChanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LiteGet
{
    /// <summary>Settings window. Same chrome as the other windows: a borderless dialog, a flat
    /// title strip, a flat tab strip and a rounded card.</summary>
    internal sealed class SettingsDialog : Form
    {
        /// <summary>
        /// WndProc handles this message so that presses in the title strip drag the window, which
        /// has no system border to drag by.
        /// </summary>
        private const int WM_NCHITTEST = 0x0084;
        /// <summary>
        /// Only OnHandleCreated calls this; its status result is ignored.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// These sizes are at 100% scale and always go through S, which multiplies by _k; at 150%
        /// the title strip becomes Math.Round(46 * 1.5) = 69 pixels.
        /// </summary>
        private const int TitleH = 46;      // nominal 100% title strip
        private const int TabH = 42;        // nominal 100% tab strip
        private const int PadX = 18;        // nominal 100% page margin
        private const int RowH = 62;        // nominal 100% setting row height
        private const int NominalW = 440;    // nominal 100% dialog size
        private const int NominalH = 362;

        /// <summary>
        /// Each tab index is a position in both TabTexts and _tabRects, and TabCount sizes the
        /// arrays and loops, so adding a tab means changing all of them together.
        /// </summary>
        private const int TabGeneral = 0;
        private const int TabLanguage = 1;
        private const int TabAbout = 2;
        private const int TabCount = 3;

        // Tab labels are resolved at paint time so a language switch retranslates them without
        // rebuilding the dialog.
        private static string[] TabTexts { get { return new string[] { Lang.T("通用"), Lang.T("语言"), Lang.T("关于") }; } }

        /// <summary>
        /// The caller's Settings object is edited in place and saved on each change, so the caller
        /// sees new values without reading them back.
        /// </summary>
        private readonly Settings _set;
        /// <summary>
        /// This flag only chooses which hint line PaintGeneral draws at the bottom of the card.
        /// </summary>
        private readonly bool _running;
        private readonly ToolTip _tip = new ToolTip();
        /// <summary>
        /// Scale factor from Theme.K. It stays 1 until OnLoad, and Measure re-reads it on every
        /// call so geometry follows DPI changes.
        /// </summary>
        private float _k = 1f;
        private int _tab;
        /// <summary>
        /// A value of -1 means no tab is under the pointer; it is compared with HitTab's result so
        /// a repaint happens only when the value changes.
        /// </summary>
        private int _hoverTab = -1;
        private bool _hoverLink;
        /// <summary>
        /// Retranslate assigns _selLang.SelectedIndex while this flag is set, so any change event
        /// raised by that assignment returns early instead of saving and retranslating a second
        /// time.
        /// </summary>
        private bool _langBusy;         // guards the picker against re-entry while it retranslates
        /// <summary>
        /// Measure fills these each time it runs; OnPaint draws into them and HitTab tests against
        /// them.
        /// </summary>
        private readonly Rectangle[] _tabRects = new Rectangle[TabCount];
        private CaptionButton _btnClose;
        /// <summary>
        /// Concurrency, retry and timeout sit in General rows 0 to 2, and the language picker sits
        /// in row 0 of the Language tab; LayoutUi shows only the set for the current tab.
        /// </summary>
        private SoftSelect _selConc, _selRetry, _selTimeout;
        private SoftSelect _selLang;

        /// <summary>Raised after the language is applied and the window retranslated, so the owning
        /// main window can follow suit.</summary>
        public Action LanguageChanged;

        /// <summary>
        /// _k is still 1 here, so the client size is nominal; OnLoad rescales it once the handle
        /// exists and DPI can be read.
        /// </summary>
        public SettingsDialog(Settings set, bool running)
        {
            _set = set;
            _running = running;
            Text = Lang.T("设置");
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Bg;
            DoubleBuffered = true;
            // With user painting and no border, all chrome is drawn in OnPaint; double buffering
            // keeps the full-window fill from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // WinForms auto-scaling is off because every size is scaled by hand through S; both
            // mechanisms together would scale twice.
            AutoScaleMode = AutoScaleMode.None;
            // KeyPreview lets the form's KeyDown see Escape even while a picker has focus.
            KeyPreview = true;
            ShowInTaskbar = false;
            ClientSize = new Size(NominalW, NominalH);
            Build();
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; } };
            // Mono has no DpiChanged: the hook lives in its own method, so only that call fails there.
            try { FollowDpi(); } catch { }
            // Every resize re-runs LayoutUi, which calls Measure, so the card and picker positions
            // follow the new client size.
            Resize += delegate { LayoutUi(); };
        }

        /// <summary>
        /// DPI changes go through the same LayoutUi path as resizes, and Measure picks up the new
        /// factor there.
        /// </summary>
        private void FollowDpi() { DpiChanged += delegate { LayoutUi(); }; }

        /// <summary>Size + place after handle creation, scaled to the window's DPI.</summary>
        protected override void OnLoad(EventArgs e)
        {
            // The order matters here. _k must be read before ClientSize is set, because S uses it.
            // Centering must follow the resize, because it uses the final Width and Height. At _k
            // = 1.25 the client becomes 550 by 452, since 452.5 rounds to even.
            base.OnLoad(e);
            _k = Theme.K(this);
            ClientSize = new Size(S(NominalW), S(NominalH));
            CenterOnOwner();
            LayoutUi();
        }

        private void CenterOnOwner()
        {
            // A live owner's bounds are used when there is one; otherwise the working area of the
            // screen under the cursor is used. An owner at (100,100) sized 800x600 and a 550x452
            // dialog give (225,174).
            Rectangle place = (Owner != null && !Owner.IsDisposed)
                ? Owner.Bounds : Screen.FromPoint(Cursor.Position).WorkingArea;
            Location = new Point(place.Left + (place.Width - Width) / 2,
                                 place.Top + (place.Height - Height) / 2);
        }

        /// <summary>
        /// Each picker's starting index comes from IndexOf on the current setting, and its handler
        /// maps back through ValueOf using the same value list. Handlers are attached after
        /// MakeSelect, so the initial selection is not written back or saved.
        /// </summary>
        private void Build()
        {
            // Title-strip control, not a Form border button set.
            _btnClose = new CaptionButton();
            _btnClose.Icon = Glyph.Close;
            _btnClose.CloseStyle = true;
            _btnClose.Click += delegate { Close(); };
            Controls.Add(_btnClose);
            _tip.SetToolTip(_btnClose, Lang.T("关闭"));

            // With Concurrency 6, IndexOf returns 4 and the picker shows the fifth item. A stored
            // 5 is not in the list, so it shows index 0, but the setting keeps its 5 until the
            // user picks something.
            _selConc = MakeSelect(ConcItems(),
                IndexOf(_set.Concurrency, 1, 2, 3, 4, 6, 8, 12),
                "同时下载几个文件。开得越大越快，但更容易被服务器限速。");
            _selConc.SelectedIndexChanged += delegate { _set.Concurrency = ValueOf(_selConc, 1, 2, 3, 4, 6, 8, 12); Save(); };

            _selRetry = MakeSelect(RetryItems(),
                IndexOf(_set.Retry, 0, 1, 2, 3, 5),
                "断线或超时后自动重试几次，网络抖动时很有用。");
            _selRetry.SelectedIndexChanged += delegate { _set.Retry = ValueOf(_selRetry, 0, 1, 2, 3, 5); Save(); };

            _selTimeout = MakeSelect(TimeoutItems(),
                IndexOf(_set.TimeoutSec, 15, 30, 60, 120, 300),
                "单个文件多久没有任何数据进来，就判定为失败。");
            _selTimeout.SelectedIndexChanged += delegate { _set.TimeoutSec = ValueOf(_selTimeout, 15, 30, 60, 120, 300); Save(); };

            // Language picker — first entry follows the system, then the supported languages by
            // their native names. Index 0 means "no saved choice" (cleared Lang).
            _selLang = MakeSelect(LanguageItems(), LanguageIndex(_set.Lang),
                "界面语言");
            // The language picker runs through OnLanguagePicked rather than a plain value mapping,
            // because it must also apply the language and retranslate.
            _selLang.SelectedIndexChanged += delegate { OnLanguagePicked(); };
        }

        /// <summary>
        /// Each array must match, position by position, the value list passed to IndexOf and
        /// ValueOf for the same picker in Build.
        /// </summary>
        private static string[] ConcItems() { return new string[] { Lang.T("1 个"), Lang.T("2 个"), Lang.T("3 个"), Lang.T("4 个"), Lang.T("6 个"), Lang.T("8 个"), Lang.T("12 个") }; }
        private static string[] RetryItems() { return new string[] { Lang.T("不重试"), Lang.T("1 次"), Lang.T("2 次"), Lang.T("3 次"), Lang.T("5 次") }; }
        private static string[] TimeoutItems() { return new string[] { Lang.T("15 秒"), Lang.T("30 秒"), Lang.T("60 秒"), Lang.T("2 分钟"), Lang.T("5 分钟") }; }

        /// <summary>
        /// The first entry is the follow-system label plus the native name of the detected
        /// language. The entries after it follow Lang.All order, so item i+1 always stands for
        /// Lang.All[i].
        /// </summary>
        private static string[] LanguageItems()
        {
            System.Collections.Generic.List<string> items = new System.Collections.Generic.List<string>();
            items.Add(Lang.T("跟随系统") + " · " + Lang.Native(Lang.Detect()));
            foreach (LangDef d in Lang.All) items.Add(d.Native);
            return items.ToArray();
        }

        /// <summary>
        /// This is the inverse of the item layout. If the code sits at Lang.All[2] the result is 3,
        /// and an empty or unrecognised code gives 0, the follow-system entry.
        /// </summary>
        private static int LanguageIndex(string saved)
        {
            if (string.IsNullOrEmpty(saved)) return 0;
            for (int i = 0; i < Lang.All.Length; i++)
                if (Lang.All[i].Code == saved) return i + 1;
            return 0;
        }

        /// <summary>Picking a language applies it and retranslates the whole dialog at once.</summary>
        private void OnLanguagePicked()
        {
            // The guard returns when this runs re-entrantly from Retranslate's own index
            // assignment.
            if (_langBusy) return;
            int i = _selLang.SelectedIndex;
            // Index 0 or any out-of-range index stores an empty code, meaning follow the system;
            // any other index stores Lang.All[i - 1].Code. The choice is stored and saved before
            // the language is applied.
            string code = i <= 0 || i > Lang.All.Length ? string.Empty : Lang.All[i - 1].Code;
            _set.Lang = code;
            Save();
            // The flag is raised only around applying and retranslating, and finally clears it
            // even if Lang.Set or Retranslate throws.
            _langBusy = true;
            try
            {
                Lang.Set(Lang.Resolve(code));   // an empty code falls back to the system language
                Retranslate();
                // Exceptions from the listener are swallowed, so a failing owner does not escape
                // from the picker's change event.
                if (LanguageChanged != null) try { LanguageChanged(); } catch { }
            }
            finally { _langBusy = false; }
        }

        /// <summary>Refresh every visible string after a language switch. Rebuilding is not
        /// needed: the SoftSelect controls keep their selected index.</summary>
        private void Retranslate()
        {
            // Tooltips hold already translated text, so each one is set again from its key.
            _tip.SetToolTip(_btnClose, Lang.T("关闭"));
            // SetItems keeps each picker's index, so only the wording changes.
            _selConc.SetItems(ConcItems());
            _selRetry.SetItems(RetryItems());
            _selTimeout.SetItems(TimeoutItems());
            // Each picker's tooltip key was stored in Tag by MakeSelect, which is why the keys can
            // be translated again here.
            foreach (SoftSelect s in new[] { _selConc, _selRetry, _selTimeout, _selLang }) _tip.SetToolTip(s, Lang.T((string)s.Tag));
            // The language items are rebuilt because the follow-system label is itself translated.
            // The index is then restored from the saved code rather than left to SetItems.
            _selLang.SetItems(LanguageItems());
            _selLang.SelectedIndex = LanguageIndex(_set.Lang);
            LayoutUi();   // re-measures tab widths, which depend on the language
            Invalidate(true);
        }

        /// <summary>tip is the Lang key of the tooltip, kept in Tag so Retranslate can look it up again.</summary>
        private SoftSelect MakeSelect(string[] items, int index, string tip)
        {
            // Tag must hold the untranslated key, because Retranslate passes it through Lang.T
            // again on each language switch.
            SoftSelect s = new SoftSelect();
            s.SetItems(items);
            s.SelectedIndex = index;
            Controls.Add(s);
            s.Tag = tip;
            _tip.SetToolTip(s, Lang.T(tip));
            return s;
        }

        /// <summary>
        /// A failed save is ignored; the in-memory Settings keeps the new value for this session.
        /// </summary>
        private void Save() { try { _set.Save(); } catch { } }

        /// <summary>
        /// For the retry list {0,1,2,3,5}, index 3 gives 3 and index 4 gives 5. An index of -1 or
        /// one past the end gives the first value, and an empty list gives 0.
        /// </summary>
        private static int ValueOf(SoftSelect sel, params int[] values)
        {
            int i = sel.SelectedIndex;
            return i >= 0 && i < values.Length ? values[i] : (values.Length > 0 ? values[0] : 0);
        }

        /// <summary>
        /// A value missing from the list maps to index 0, so the picker shows its first item.
        /// </summary>
        private static int IndexOf(int value, params int[] values)
        {
            for (int i = 0; i < values.Length; i++) if (values[i] == value) return i;
            return 0;
        }

        /// <summary>
        /// Rounding is to nearest with ties to even; at _k = 1.75, PadX 18 becomes 31.5, which
        /// rounds to 32.
        /// </summary>
        private int S(double v) { return (int)Math.Round(v * _k); }

        // One GDI path for everything measured here.
        private int TextW(string s, Font f)
        {
            // If creating a Graphics or measuring throws, the width is estimated at ten pixels per
            // character times _k, so a four-character label at _k = 1 counts as 40.
            try { using (Graphics g = CreateGraphics()) return Gfx.TextWFit(g, s, f); }
            catch { return (int)Math.Round(s.Length * 10 * _k); }
        }

        /// <summary>
        /// All geometry is rebuilt from the current client size and scale. At 100% with a 440x362
        /// client, the card sits at (18,110) and measures 404 by 234, with a floor of S(140) by
        /// S(90) on tiny windows.
        /// </summary>
        private void Measure()
        {
            _k = Theme.K(this);
            int titleH = S(TitleH), tabH = S(TabH), pad = S(PadX);
            int cardTop = S(TitleH + TabH + 22);
            _card = new Rectangle(pad, cardTop,
                Math.Max(S(140), ClientSize.Width - pad * 2),
                Math.Max(S(90), ClientSize.Height - cardTop - pad));

            // Tabs run left to right from the page margin. Each is its bold text width plus S(30),
            // with S(4) between tabs, so their widths change with the language.
            int x = pad;
            for (int i = 0; i < TabCount; i++)
            {
                int tw = TextW(TabTexts[i], Theme.T95B) + S(30);
                _tabRects[i] = new Rectangle(x, titleH, tw, tabH);
                x += tw + S(4);
            }

            // _link spans the icon and the text and is the clickable area; _linkText starts S(18)
            // in, and both end at the same right edge.
            int ly = _card.Y + S(170);
            int lw = TextW("https://downloader.example", Theme.T95) + S(18);
            _link = new Rectangle(_card.X + S(20), ly, lw + S(18), S(20));
            _linkText = new Rectangle(_link.X + S(12) + S(6), ly, lw, S(20));
        }

        private Rectangle _card, _link, _linkText;

        /// <summary>
        /// At 100%, row 1 starts at 110 + 16 + 62 = 188, with x at 38 and a width of 404 - 40 =
        /// 364.
        /// </summary>
        private Rectangle RowBox(int index)
        {
            int rowH = S(RowH), top = _card.Y + S(16);
            return new Rectangle(_card.X + S(20), top + rowH * index, _card.Width - S(40), rowH);
        }

        /// <summary>
        /// The Language picker shares row 0 with Concurrency, so only visibility keeps them apart.
        /// On the About tab every picker is hidden.
        /// </summary>
        private void LayoutUi()
        {
            Measure();
            int w = ClientSize.Width;
            int btn = S(44), bh = S(32);
            // At 100% with a width of 440, the close button sits at x = 440 - 18 - 44 + 4 = 382
            // and y = 7, sized 44 by 32.
            _btnClose.SetBounds(w - S(PadX) - btn + S(4), S(7), btn, bh);

            PlaceSelect(_selConc, 0);
            PlaceSelect(_selRetry, 1);
            PlaceSelect(_selTimeout, 2);
            PlaceSelect(_selLang, 0);
            bool general = _tab == TabGeneral;
            _selConc.Visible = general;
            _selRetry.Visible = general;
            _selTimeout.Visible = general;
            _selLang.Visible = _tab == TabLanguage;
            Invalidate(true);
        }

        /// <summary>
        /// FitWidth must run before Width is read, because the picker is right-aligned S(20) inside
        /// the card using its fitted width.
        /// </summary>
        private void PlaceSelect(SoftSelect sel, int row)
        {
            sel.FitWidth();
            Rectangle r = RowBox(row);
            sel.SetBounds(_card.Right - S(20) - sel.Width, r.Y + S(16), sel.Width, S(30));
        }

        /// <summary>Adds CS_DROPSHADOW to the window class.</summary>
        protected override CreateParams CreateParams
        {
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x20000; return cp; }
        }

        /// <summary>Asks DWM for rounded window corners.</summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The status result is ignored and exceptions from the call are caught, so the dialog
            // still opens if the request fails.
            try { int v = 2; DwmSetWindowAttribute(Handle, 33, ref v, 4); }
            catch { }
        }

        // ---- Paint ----------------------------------------------------------------------
        protected override void OnPaint(PaintEventArgs e)
        {
            // Measure runs again here so painting uses the current scale and size, even when a
            // paint arrives before LayoutUi.
            Measure();
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int w = ClientSize.Width, h = ClientSize.Height;
            int titleH = S(TitleH), tabH = S(TabH);

            using (SolidBrush b = new SolidBrush(Theme.Bg)) g.FillRectangle(b, new Rectangle(0, 0, w, h));

            int logoSize = S(24);
            // The logo is centred vertically in the title strip, and the title is measured so the
            // second caption can start S(10) after it.
            Icons.Logo(g, new Rectangle(S(PadX), (titleH - logoSize) / 2, logoSize, logoSize), S(7));
            int tx = S(PadX) + logoSize + S(10);
            int nameW = TextW(Lang.T("设置"), Theme.T105B);
            Gfx.TxtV(g, Lang.T("设置"), Theme.T105B, Theme.Ink, new Rectangle(tx, 0, nameW + S(8), titleH), TextFormatFlags.Default);
            Gfx.TxtV(g, "CyriRa", Theme.T825, Theme.InkFaint, new Rectangle(tx + nameW + S(10), 0, S(240), titleH), TextFormatFlags.Default);

            // Flat tab strip
            Gfx.HLine(g, 0, w, titleH - 1, Theme.Border);
            // Active and hovered tabs are drawn in full ink. Only the active tab gets the accent
            // bar, S(3) high and starting S(5) above the tab bottom.
            string[] tabNames = TabTexts;
            for (int i = 0; i < TabCount; i++)
            {
                Rectangle r = _tabRects[i];
                bool active = i == _tab, hot = i == _hoverTab && !active;
                Color tc = (active || hot) ? Theme.Ink : Theme.InkSub;
                Gfx.TxtV(g, tabNames[i], Theme.T95B, tc, r, TextFormatFlags.HorizontalCenter);
                if (active)
                {
                    int ins = S(5), th = S(3);
                    Gfx.FillRound(g, new Rectangle(r.X, r.Bottom - ins, r.Width, th), S(2), Theme.Accent);
                }
            }
            Gfx.HLine(g, 0, w, titleH + tabH - 1, Theme.Border);

            // Rounded card
            Gfx.FillRound(g, _card, S(10), Theme.Card);
            Gfx.StrokeRound(g, _card, S(10), Theme.Border, 1f);

            // Any tab value other than General or Language paints the About page.
            if (_tab == TabGeneral) PaintGeneral(g);
            else if (_tab == TabLanguage) PaintLanguage(g);
            else PaintAbout(g);
        }

        /// <summary>
        /// Only the labels and the separator are painted here; the picker itself is a child control
        /// that LayoutUi places at the right of this row.
        /// </summary>
        private void PaintLanguage(Graphics g)
        {
            Rectangle row = RowBox(0);
            Gfx.TxtV(g, Lang.T("界面语言"), Theme.T95, Theme.Ink,
                new Rectangle(row.X, row.Y + S(8), row.Width, S(18)), TextFormatFlags.Default);
            Gfx.TxtV(g, Lang.T("语言已切换，界面会立即更新。"), Theme.T825, Theme.InkFaint,
                new Rectangle(row.X, row.Y + S(27), row.Width, S(16)), TextFormatFlags.Default);
            Gfx.HLine(g, row.X, row.Right, row.Bottom - 1, Theme.Border);
        }

        /// <summary>
        /// The three rows match the pickers LayoutUi places in rows 0 to 2. Separators are drawn
        /// under every row except the last.
        /// </summary>
        private void PaintGeneral(Graphics g)
        {
            string[] names = new string[] { Lang.T("并发"), Lang.T("重试"), Lang.T("超时") };
            string[] desc = new string[] { Lang.T("同时下载的文件数量"), Lang.T("失败后自动重试的次数"), Lang.T("单个文件的最长等待时间") };
            for (int i = 0; i < names.Length; i++)
            {
                Rectangle row = RowBox(i);
                Gfx.TxtV(g, names[i], Theme.T95, Theme.Ink,
                    new Rectangle(row.X, row.Y + S(8), row.Width, S(18)), TextFormatFlags.Default);
                Gfx.TxtV(g, desc[i], Theme.T825, Theme.InkFaint,
                    new Rectangle(row.X, row.Y + S(27), row.Width, S(16)), TextFormatFlags.Default);
                if (i < names.Length - 1)
                    Gfx.HLine(g, row.X, row.Right, row.Bottom - 1, Theme.Border);
            }
            // This hint is placed S(36) above the card bottom, below the three rows, at the
            // nominal layout.
            string tip = _running ? Lang.T("当前任务正在下载，新设置会在下次开始下载时生效。") : Lang.T("这些设置会在下次开始下载时生效。");
            Gfx.TxtV(g, tip, Theme.T825, Theme.InkFaint,
                new Rectangle(_card.X + S(20), _card.Bottom - S(36), _card.Width - S(40), S(20)), TextFormatFlags.Default);
        }

        /// <summary>
        /// The About card stacks a logo with the name and tagline, a version chip, a separator,
        /// wrapped intro text, and a labelled site link whose geometry comes from Measure.
        /// </summary>
        private void PaintAbout(Graphics g)
        {
            int pad = S(20);
            int logo = S(48);
            Rectangle lr = new Rectangle(_card.X + pad, _card.Y + pad, logo, logo);
            Icons.Logo(g, lr, S(12));
            int nx = lr.Right + S(14);
            int nw = _card.Right - pad - nx;
            Gfx.TxtV(g, "CyriRa", Theme.T11B, Theme.Ink, new Rectangle(nx, lr.Y + S(1), nw, S(22)), TextFormatFlags.Default);
            Gfx.TxtV(g, AppInfo.Tagline + " · " + Lang.T("免安装单文件"), Theme.T825, Theme.InkSub,
                new Rectangle(nx, lr.Y + S(23), nw, S(18)), TextFormatFlags.Default);

            // Version chip
            string ver = "v" + AppInfo.Number;
            // The chip is the text width plus S(18), right-aligned to the card's inner edge and
            // level with the logo's top.
            int vw = TextW(ver, Theme.T825) + S(18);
            Rectangle vchip = new Rectangle(_card.Right - pad - vw, lr.Y + S(6), vw, S(20));
            Gfx.FillRound(g, vchip, S(10), Theme.AccentSoft);
            Gfx.TxtV(g, ver, Theme.T825, Theme.AccentDeep, vchip, TextFormatFlags.HorizontalCenter);

            int sep = lr.Bottom + S(18);
            Gfx.HLine(g, _card.X + pad, _card.Right - pad, sep, Theme.Border);

            int intro = sep + S(13);
            Gfx.Txt(g, Lang.T("粘贴链接或导入 Excel 清单，一次排队下载多个文件；支持断点续传、失败重试，下载完还能自动打包成一个压缩包。"),
                Theme.T85, Theme.InkSub, new Rectangle(_card.X + pad, intro, _card.Width - pad * 2, S(44)), TextFormatFlags.WordBreak);

            // The label sits S(19) above _link, so moving the link in Measure moves its label with
            // it.
            Gfx.TxtV(g, Lang.T("官方网站"), Theme.T825, Theme.InkFaint,
                new Rectangle(_card.X + pad, _link.Y - S(19), _card.Width - pad * 2, S(16)), TextFormatFlags.Default);
            int iconSize = S(12);
            Icons.Draw(g, Glyph.Open, new RectangleF(_link.X, _link.Y + (_link.Height - iconSize) / 2, iconSize, iconSize),
                Theme.Accent, 1.3f);
            Gfx.TxtV(g, "https://downloader.example", Theme.T95, Theme.Accent, _linkText, TextFormatFlags.Default);
            // The underline spans only the measured text, not the icon area of _link.
            if (_hoverLink)
                Gfx.HLine(g, _linkText.X, _linkText.X + TextW("https://downloader.example", Theme.T95), _linkText.Bottom - S(3), Theme.Accent);

            Gfx.TxtV(g, "© 2026 CyriRa" + Lang.T(" · 保留所有权利"), Theme.T8, Theme.InkFaint,
                new Rectangle(_card.X + pad, _card.Bottom - S(36), _card.Width - pad * 2, S(18)), TextFormatFlags.Default);
        }

        // ---- Hit testing + interaction ------------------------------------------------------
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Hover state is recomputed on every move, but the window repaints and the cursor
            // changes only when the hovered tab or link state actually changes.
            base.OnMouseMove(e);
            Measure();
            int hot = HitTab(e.Location);
            // The link counts as hovered only on the About tab; elsewhere its rectangle is empty
            // space.
            bool hl = _tab == TabAbout && _link.Contains(e.Location);
            if (hot != _hoverTab || hl != _hoverLink)
            {
                _hoverTab = hot; _hoverLink = hl;
                Cursor = (hot >= 0 || hl) ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clearing hover here stops a tab from staying highlighted after the pointer leaves
            // the window between move events.
            if (_hoverTab != -1 || _hoverLink)
            {
                _hoverTab = -1; _hoverLink = false;
                Cursor = Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only a left click is handled; other buttons just get the base behaviour.
            if (e.Button != MouseButtons.Left) return;
            Measure();
            int tab = HitTab(e.Location);
            // Switching tabs returns at once, so the same click can never also open the link. A
            // click on the already active tab falls through to the link test.
            if (tab >= 0 && tab != _tab)
            {
                _tab = tab;
                _hoverLink = false;
                LayoutUi();
                return;
            }
            if (_tab == TabAbout && _link.Contains(e.Location)) OpenSite();
        }

        private int HitTab(Point p)
        {
            // The result is -1 when the point is in no tab.
            for (int i = 0; i < _tabRects.Length; i++) if (_tabRects[i].Contains(p)) return i;
            return -1;
        }

        private void OpenSite()
        {
            // Shell execute hands the address to the system's default handler; any failure to
            // launch is ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://downloader.example") { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>Window dragging via the title strip — see MainForm.WndProc.</summary>
        protected override void WndProc(ref Message m)
        {
            // The base handler answers first. Only its client-area result (HTCLIENT, 1) is turned
            // into HTCAPTION, 2, and only within the title strip, so borders and other results
            // stay untouched.
            if (m.Msg == WM_NCHITTEST)
            {
                base.WndProc(ref m);
                if ((int)m.Result == 1)
                {
                    // LParam carries screen coordinates as signed 16-bit values. The short casts
                    // keep coordinates negative on monitors left of or above the primary one.
                    int x = unchecked((short)m.LParam.ToInt64());
                    int y = unchecked((short)(m.LParam.ToInt64() >> 16));
                    Point c = PointToClient(new Point(x, y));
                    if (c.Y < S(TitleH)) m.Result = (IntPtr)2; // HTCAPTION → drag
                }
                return;
            }
            base.WndProc(ref m);
        }

        // ---- UI self-test hooks ----------------------------------------------------------------
        internal void UiSetTab(int index) { _tab = index; LayoutUi(); }
        /// <summary>
        /// These members expose internal state to the UI self-test; most only read it. UiSetTab and
        /// UiSelectLanguage change the tab or language through the same paths the mouse and picker
        /// use.
        /// </summary>
        internal int UiTab { get { return _tab; } }
        internal int UiTabCount { get { return TabCount; } }
        internal string UiTabText(int i) { return i >= 0 && i < TabCount ? TabTexts[i] : string.Empty; }
        internal string UiAllTabs { get { return string.Join(" / ", TabTexts); } }
        /// <summary>
        /// The count includes the follow-system entry in front of Lang.All.
        /// </summary>
        internal int UiLanguageCount { get { return Lang.All.Length + 1; } }
        internal string UiLanguageText { get { return _selLang.SelectedText; } }
        internal bool UiLanguageVisible { get { return _selLang.Visible; } }
        internal string UiSavedLang { get { return _set.Lang; } }
        internal void UiSelectLanguage(int index)
        {
            // When the index is already selected, OnLanguagePicked is called directly so the pick
            // still takes effect; otherwise assigning SelectedIndex goes through the handler wired
            // in Build.
            if (_selLang.SelectedIndex == index) OnLanguagePicked();
            else _selLang.SelectedIndex = index;
        }
        internal string UiVersionText { get { return AppInfo.Number; } }
        internal string UiSiteText { get { return "https://downloader.example"; } }
        internal string UiGeneralText { get { return "并发 " + _selConc.SelectedText + " · 重试 " + _selRetry.SelectedText + " · 超时 " + _selTimeout.SelectedText; } }
        internal bool UiSelectsFit() { return _selConc.TestWidestFits() && _selRetry.TestWidestFits() && _selTimeout.TestWidestFits(); }
        internal string UiSelectMetrics()
        {
            return "[conc] " + _selConc.TestMetrics() + "  [retry] " + _selRetry.TestMetrics() + "  [timeout] " + _selTimeout.TestMetrics();
        }
        /// <summary>
        /// Measure runs first so the returned rectangles match the current scale and size.
        /// </summary>
        internal Rectangle UiLinkBox() { Measure(); return _link; }
        internal string UiCardSize { get { Measure(); return _card.Width + "x" + _card.Height; } }
        /// <summary>
        /// This repeats CenterOnOwner's formula, so a test can compare it with the actual Location.
        /// </summary>
        internal Rectangle UiExpectedLocation()
        {
            Rectangle place = (Owner != null && !Owner.IsDisposed)
                ? Owner.Bounds : Screen.FromPoint(Cursor.Position).WorkingArea;
            return new Rectangle(place.Left + (place.Width - Width) / 2,
                                 place.Top + (place.Height - Height) / 2, Width, Height);
        }
        /// <summary>
        /// Without an owner the result is false, even though CenterOnOwner would have centred the
        /// dialog on the screen.
        /// </summary>
        internal bool UiCenteredOnOwner() { return Owner != null && Location == UiExpectedLocation().Location; }
        internal string UiPlacementText
        {
            get
            {
                return "dlg=" + Bounds + " owner=" + (Owner == null ? Rectangle.Empty : Owner.Bounds)
                    + " expected=" + UiExpectedLocation();
            }
        }
    }
}
