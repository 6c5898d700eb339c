/*
 * Animates an indeterminate progress strip. While the bar is active, a timer moves a phase from 0
 * to 1 and repaints on each tick. OnPaint then slides a gradient segment across a pale rounded
 * track and clips it to that shape. Stop clears the flag, so the bar paints nothing over its
 * transparent background.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Welraro.ProjectorTool
{
    internal sealed class ActivityBar : Control
    {
        private readonly Timer _timer;
        private float _phase;
        private bool _active;

        public ActivityBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Height = 4;
            TabStop = false;
            _timer = new Timer();
            // This gives about 30 ticks per second; at 0.035 per tick, one sweep takes roughly 29
            // ticks, close to one second.
            _timer.Interval = 33;
            _timer.Tick += Timer_Tick;
        }

        public void Start()
        {
            _active = true;
            _phase = 0;
            _timer.Start();
            Invalidate();
        }

        public void Stop()
        {
            _active = false;
            _timer.Stop();
            Invalidate();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            _phase += 0.035f;
            // Subtracting keeps the small overshoot rather than snapping back to zero, so the
            // motion stays even across the wrap.
            if (_phase > 1) _phase -= 1;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (!_active) return;
            float scale = Theme.Scale(this);
            Theme.Prepare(e.Graphics);
            RectangleF rect = new RectangleF(0, 0, Width, Height);
            Theme.FillRounded(e.Graphics, rect, Height / 2f, Color.FromArgb(229, 240, 238));
            using (GraphicsPath clip = Theme.RoundedRect(rect, Height / 2f))
            {
                // Saved here so the finally block can put the original clip back and dispose this
                // Region, even if filling throws.
                Region oldClip = e.Graphics.Clip;
                try
                {
                    e.Graphics.SetClip(clip, CombineMode.Intersect);
                    // The segment is 24% of the width, but never narrower than 40 scaled pixels.
                    float segment = Math.Max(40 * scale, Width * 0.24f);
                    // Phase 0 puts the segment fully off the left edge and phase 1 just past the
                    // right; e.g. width 200 at scale 1 gives segment 48, and phase 0.5 gives x =
                    // 248 × 0.5 − 48 = 76.
                    float position = (Width + segment) * _phase - segment;
                    RectangleF segmentRect = new RectangleF(position, 0, segment, Height);
                    // The brush bounds are held at least 2 in each direction, because a gradient
                    // brush cannot take a zero-sized rectangle; the blend below replaces both
                    // endpoint colors.
                    using (LinearGradientBrush brush = new LinearGradientBrush(new RectangleF(segmentRect.X, 0, Math.Max(2, segmentRect.Width), Math.Max(2, segmentRect.Height)), Color.FromArgb(0, Theme.Accent), Color.FromArgb(0, Theme.Accent), LinearGradientMode.Horizontal))
                    {
                        ColorBlend blend = new ColorBlend();
                        blend.Colors = new Color[] { Color.FromArgb(0, Theme.Accent), Theme.Accent, Theme.Teal, Color.FromArgb(0, Theme.Teal) };
                        blend.Positions = new float[] { 0f, 0.25f, 0.75f, 1f };
                        brush.InterpolationColors = blend;
                        e.Graphics.FillRectangle(brush, segmentRect);
                    }
                }
                finally { e.Graphics.Clip = oldClip; oldClip.Dispose(); }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
