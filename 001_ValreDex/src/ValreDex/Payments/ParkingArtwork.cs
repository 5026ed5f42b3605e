/*
 * A WinForms control that paints an illustration for a mode string set through Mode and redraws on
 * each change. When VehicleImages has a picture for the mode, it draws that picture over a soft
 * circular glow. Otherwise it draws line art on a 300×300 grid scaled to the control: a bike, an
 * unknown vehicle, a bus or truck, a tick, or a car topped with FASTag arcs, a ₹ or a P.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ValreDex.Utils;

namespace ValreDex.Payments
{
    /// Parking illustrations. Vector drawings are used when no vehicle image is available.
    internal sealed class ParkingArtwork : Control
    {
        private string mode = "welcome";
        /// <summary>
        /// Write-only; setting it invalidates the control, so the next paint uses the new mode.
        /// </summary>
        internal string Mode { set { mode = value; Invalidate(); } }

        internal ParkingArtwork()
        {
            // Double buffering stops each repaint from flickering when Mode changes.
            DoubleBuffered = true;
            BackColor = LightTheme.Canvas;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Image wallpaper = VehicleImages.ForKind(mode);
            if (wallpaper != null)
            {
                // Bike uses its own glow colour, and every other mode shares one.
                using (var glow = new SolidBrush(mode == "bike" ? Color.FromArgb(240, 234, 255) : Color.FromArgb(233, 243, 255)))
                {
                    // The glow is 90% of the shorter side, centred: a 400×300 control gets a
                    // 270-pixel circle at (65, 15).
                    float side = Math.Min(Width, Height) * 0.90f;
                    g.FillEllipse(glow, (Width - side) / 2f, (Height - side) / 2f, side, side);
                }
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(wallpaper, VehicleImages.Fit(wallpaper, new RectangleF(0, 0, Width, Height)));
                return;
            }

            // Every later coordinate is on a 300×300 grid stretched to the control. The axes scale
            // separately, so a 600×450 control scales by 2 and 1.5 and the art is stretched
            // unevenly.
            g.ScaleTransform(Width / 300f, Height / 300f);
            // "received" and "fastag" take their menu colours, and every other mode uses the theme
            // accent.
            Color accent = mode == "received" ? LightTheme.MenuColor("vehiclein")
                : mode == "fastag" ? LightTheme.MenuColor("fasttag")
                : LightTheme.Accent;

            using (var glow = new SolidBrush(LightTheme.Tint(accent, .91f)))
                g.FillEllipse(glow, 10, 10, 280, 280);

            // Each mode branch returns after drawing, so only one figure is painted.
            using (var pen = new Pen(accent, 7f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                if (mode == "bike")
                {
                    g.DrawEllipse(pen, 45, 170, 65, 65);
                    g.DrawEllipse(pen, 192, 170, 65, 65);
                    g.DrawLines(pen, new[] { new Point(78, 203), new Point(125, 133), new Point(180, 203), new Point(78, 203) });
                    g.DrawLine(pen, 180, 203, 210, 117);
                    g.DrawLine(pen, 210, 117, 232, 117);
                    g.DrawLine(pen, 111, 130, 142, 130);
                    return;
                }

                // "vehicle" shows an outlined box with a question mark.
                if (mode == "vehicle") { g.DrawRectangle(pen, 75, 80, 150, 145); using (var f = new Font("Segoe UI", 52f, FontStyle.Bold)) using (var b = new SolidBrush(accent)) g.DrawString("?", f, b, 120, 105); return; }
                if (mode == "bus" || mode == "truck") { g.DrawRectangle(pen, 55, 95, 190, 115); g.DrawRectangle(pen, 72, 110, 42, 35); g.DrawRectangle(pen, 136, 110, 42, 35); g.DrawEllipse(pen, 78, 197, 30, 30); g.DrawEllipse(pen, 194, 197, 30, 30); return; }
                if (mode == "received")
                {
                    g.DrawEllipse(pen, 72, 72, 156, 156);
                    g.DrawLines(pen, new[] { new Point(106, 150), new Point(139, 182), new Point(198, 116) });
                    return;
                }

                // All remaining modes, including any unrecognised string, get the car: a rounded
                // white body, roof line, lights and wheels.
                using (var body = new SolidBrush(Color.White))
                using (var path = SurfaceCard.Shape(new Rectangle(65, 151, 174, 72), 18))
                {
                    g.FillPath(body, path);
                    g.DrawPath(pen, path);
                }
                g.DrawLines(pen, new[] { new Point(79, 151), new Point(104, 111), new Point(191, 111), new Point(221, 151) });
                g.DrawLine(pen, 97, 181, 112, 181);
                g.DrawLine(pen, 192, 181, 207, 181);
                g.DrawLine(pen, 91, 224, 91, 237);
                g.DrawLine(pen, 213, 224, 213, 237);
                // "fastag" adds two arcs above the roof, "upi" draws ₹, and every other mode draws
                // P.
                if (mode == "fastag")
                {
                    g.DrawArc(pen, 104, 29, 92, 92, 220, 100);
                    g.DrawArc(pen, 123, 48, 54, 54, 220, 100);
                }
                else using (var f = new Font("Segoe UI", 35f, FontStyle.Bold)) using (var b = new SolidBrush(accent)) g.DrawString(mode == "upi" ? "₹" : "P", f, b, 130, 38);
            }
        }
    }
}
