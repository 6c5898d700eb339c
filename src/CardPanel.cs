/*
 * Paints a panel as a rounded card from public fields for radius, fill, border color and border
 * visibility, with sizes multiplied by the factor from Theme.Scale.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Welraro.ProjectorTool
{
    internal sealed class CardPanel : Panel
    {
        public int Radius = 14;
        public Color FillColor = Theme.White;
        public Color BorderColor = Theme.Border;
        public bool ShowBorder = true;
        public CardPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            float scale = Theme.Scale(this);
            Theme.Prepare(e.Graphics);
            // Inset by half a scaled pixel and shrunk by one so the border stroke stays inside the
            // client area; Math.Max keeps width and height at least 1 on a tiny panel.
            RectangleF rect = new RectangleF(0.5f * scale, 0.5f * scale, Math.Max(1, Width - 1 * scale), Math.Max(1, Height - 1 * scale));
            Theme.FillRounded(e.Graphics, rect, Radius * scale, FillColor);
            if (ShowBorder) Theme.DrawRounded(e.Graphics, rect, Radius * scale, BorderColor, Math.Max(1, scale));
        }
    }
}
