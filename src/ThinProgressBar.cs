/*
 * Draws a thin rounded track with an accent fill, either as the fraction in Value or, while
 * Indeterminate is on, as a segment moved by a Windows Forms timer advancing _phase every 28 ms.
 * The timer runs only in indeterminate mode and is disposed with the control.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LiteGet
{
    /// <summary>
    /// 细进度条：可显示确定的进度值，也可切换为往返滑动的不定进度。
    /// </summary>
    internal class ThinProgressBar : FlatControl
    {
        private double _value;
        private bool _indeterminate;
        private readonly Timer _timer;
        private int _phase;

        public ThinProgressBar()
        {
            Height = 6;
            _timer = new Timer();
            _timer.Interval = 28;
            _timer.Tick += OnTick;
        }

        private void OnTick(object sender, EventArgs e)
        {
            // The phase steps through 0, 4, up to 136 and wraps, so one sweep takes 35 ticks,
            // about 0.98 s.
            _phase = (_phase + 4) % 140;
            Invalidate();
        }

        /// <summary>0..1。</summary>
        public double Value
        {
            get { return _value; }
            set
            {
                double v = value;
                if (v < 0) v = 0;
                if (v > 1) v = 1;
                // Input is clamped to 0..1 first; changes under 0.0005 cause no repaint.
                if (Math.Abs(v - _value) < 0.0005) return;
                _value = v;
                Invalidate();
            }
        }

        /// <summary>无法量化总量时开：一段滑动的短条。</summary>
        public bool Indeterminate
        {
            get { return _indeterminate; }
            set
            {
                if (_indeterminate == value) return;
                _indeterminate = value;
                if (value) _timer.Start(); else _timer.Stop();
                Invalidate();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int h = Math.Max(4, Height), rad = h / 2;
            Rectangle trackR = new Rectangle(0, 0, Width, h);
            Gfx.FillRound(g, trackR, rad, Theme.Track);
            if (_indeterminate)
            {
                int segW = Math.Max(40, Width / 4);
                double range = Width + segW;
                // The segment starts just off the left end and moves right, drawn only where it
                // overlaps the track. Example at Width 200: segW 50, range 250; phase 70 gives
                // segX 75 and a fill from 75 to 125, while phase 0 gives segX -50 and nothing.
                double segX = _phase / 140.0 * range - segW;
                int x1 = (int)Math.Max(0, segX), x2 = (int)Math.Min(Width, segX + segW);
                if (x2 > x1) Gfx.FillRound(g, new Rectangle(x1, 0, x2 - x1, h), rad, Theme.Accent);
            }
            else
            {
                int w = (int)Math.Round(Width * _value);
                // A tiny non-zero fill is widened to the bar height so its rounded ends still form
                // a pill: Width 200 at 0.01 gives w = 2, drawn 6 wide at the default height.
                if (w > 0) Gfx.FillRound(g, new Rectangle(0, 0, Math.Max(h, w), h), rad, Theme.Accent);
            }
        }
    }
}
