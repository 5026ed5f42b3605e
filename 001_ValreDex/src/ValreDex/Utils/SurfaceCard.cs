/*
 * Paints the panel as a rounded rectangle of radius 10, filled and outlined with a one-pixel pen.
 * The path comes from Shape, which is public so other code can use it too.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ValreDex.Utils
{
    /// <summary>Rounded card panel: Fill painted inside an Edge outline.</summary>
    public class SurfaceCard : Panel
    {
        public Color Fill { get; set; } = Color.White;
        public Color Edge { get; set; } = LightTheme.Border;

        public SurfaceCard()
        {
            // Double buffering and redrawing on resize keep the rounded edges whole as the size
            // changes, and the transparent back color lets the parent show through at the cut
            // corners.
            DoubleBuffered = true; ResizeRedraw = true; BackColor = Color.Transparent; Tag = "modern-ui";
        }

        /// <summary>Rounded rectangle of the bounds; the caller disposes the path.</summary>
        public static GraphicsPath Shape(Rectangle bounds, int radius)
        {
            var path = new GraphicsPath();
            // The corner diameter is capped by the shorter side and kept at least 1: radius 10 on
            // a 100 by 15 rectangle gives min(20, 15) = 15.
            int diameter = System.Math.Max(1, System.Math.Min(radius * 2, System.Math.Min(bounds.Width, bounds.Height)));
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Width < 4 || Height < 4) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Width - 1 and Height - 1 keep the outline's right and bottom pixels inside the
            // control.
            using (var path = Shape(new Rectangle(0, 0, Width - 1, Height - 1), 10))
            using (var fill = new SolidBrush(Fill))
            using (var edge = new Pen(Edge))
            {
                // The fill is drawn first so that the outline stays on top.
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(edge, path);
            }
        }
    }
}
