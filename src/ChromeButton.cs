/*
 * Draws a flat button that tracks mouse hover and left-button press. While either is set, it fills
 * a rounded highlight, then draws a white glyph on top. Minimize gets a dash and every other value
 * gets a cross.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Welraro.ProjectorTool
{
    internal sealed class ChromeButton : Control
    {
        private bool _hover;
        private bool _pressed;
        public ChromeGlyph Glyph;
        public ChromeButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Size = new Size(45, 40);
            TabStop = false;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.PushButton;
        }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        /// <summary>
        /// Leaving the control cancels a press, so a later release outside cannot count as a click.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; _pressed = false; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left)
            {
                // This counts as a click only if the press started on this control and the release
                // point lies within the client area.
                bool inside = _pressed && ClientRectangle.Contains(e.Location);
                _pressed = false;
                Invalidate();
                if (inside) OnClick(EventArgs.Empty);
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            float scale = Theme.Scale(this);
            Theme.Prepare(e.Graphics);
            if (_hover || _pressed)
            {
                // Close gets a solid red that darkens while pressed. Other glyphs get translucent
                // white, alpha 24 on hover and 38 when pressed, blended over whatever shows
                // through the transparent background.
                Color color = Glyph == ChromeGlyph.Close ? (_pressed ? Color.FromArgb(174, 40, 43) : Color.FromArgb(202, 65, 68)) : Color.FromArgb(_pressed ? 38 : 24, 255, 255, 255);
                // The highlight is inset by 4 scaled pixels on each side of the control.
                RectangleF rect = new RectangleF(4 * scale, 4 * scale, Width - 8 * scale, Height - 8 * scale);
                Theme.FillRounded(e.Graphics, rect, 7 * scale, color);
            }
            float cx = Width / 2f;
            float cy = Height / 2f;
            using (Pen pen = new Pen(Color.White, 1.4f * scale))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                switch (Glyph)
                {
                    case ChromeGlyph.Minimize:
                        // At scale 1 this is a 10-pixel dash, nudged half a pixel below center.
                        e.Graphics.DrawLine(pen, cx - 5 * scale, cy + 0.5f * scale, cx + 5 * scale, cy + 0.5f * scale);
                        break;
                    // Any glyph other than Minimize, Close included, draws a cross 9 pixels across
                    // at scale 1.
                    default:
                        e.Graphics.DrawLine(pen, cx - 4.5f * scale, cy - 4.5f * scale, cx + 4.5f * scale, cy + 4.5f * scale);
                        e.Graphics.DrawLine(pen, cx + 4.5f * scale, cy - 4.5f * scale, cx - 4.5f * scale, cy + 4.5f * scale);
                        break;
                }
            }
        }
    }
}
