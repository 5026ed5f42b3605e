/*
 * Two owner-drawn header controls painted with LightTheme colours and icons. HeaderAvatar draws a
 * filled accent circle with a centred white staff icon. HeaderActionButton sets hover and pressed
 * flags from the mouse events and calls Invalidate after each change. OnPaint then redraws a
 * rounded tile whose fill tint follows those flags, with an icon, optional text and a focus
 * rectangle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ValreDex.Utils;

namespace DrabeVio {
    internal sealed class HeaderAvatar : Control {
        internal HeaderAvatar() {
            DoubleBuffered = true;
            Tag = "modern-ui";
            TabStop = false;
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var brush = new SolidBrush(LightTheme.Accent))
                e.Graphics.FillEllipse(brush, 0, 0, Width - 1, Height - 1);
            // The offsets centre a 24-pixel icon, so a 40-pixel avatar draws it at (8, 8); the
            // icon is disposed after every paint.
            using (var icon = LightTheme.Icon("staff", Color.White))
                e.Graphics.DrawImageUnscaled(icon, (Width - 24) / 2, (Height - 24) / 2);
        }
    }

    internal sealed class HeaderActionButton : Button {
        private readonly string symbol;
        private readonly Color tone;
        private bool hovered, pressed;

        internal HeaderActionButton(string name, string text, string icon, Color color) {
            Name = name;
            Text = text;
            // Gives accessibility tools a readable name, since the label is drawn by OnPaint
            // rather than by the stock button.
            AccessibleName = text;
            symbol = icon;
            tone = color;
            Tag = "modern-ui";
            BackColor = Color.White;
            Cursor = Cursors.Hand;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnMouseEnter(EventArgs e) {
            hovered = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e) {
            // Clears pressed as well, so a press dragged off the button is not left drawn as
            // pressed.
            hovered = pressed = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            pressed = true;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics graphics = e.Graphics;
            graphics.Clear(BackColor);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Below 22 pixels in either direction, only the background is cleared and nothing else
            // is drawn.
            if (Width < 22 || Height < 22) return;
            Color paint = Enabled ? tone : LightTheme.Muted;
            // The shape is inset by one pixel and shrunk by three so the outline pen stays inside
            // the control. Pressed wins over hover: the fill tint factor is 0.82 when pressed,
            // 0.91 when only hovered and 0.97 otherwise.
            using (var shape = SurfaceCard.Shape(new Rectangle(1, 1, Width - 3, Height - 3), 10))
            using (var fill = new SolidBrush(LightTheme.Tint(paint, pressed ? 0.82F :
                                                            hovered ? 0.91F : 0.97F)))
            using (var outline = new Pen(LightTheme.Tint(paint, 0.78F))) {
                graphics.FillPath(fill, shape);
                graphics.DrawPath(outline, shape);
            }
            // With text, the 20-pixel icon sits at x = 10. Without text it is centred, e.g. (44 -
            // 20) / 2 = 12 on a 44-pixel button.
            using (var image = LightTheme.Icon(symbol, paint))
                graphics.DrawImage(image, string.IsNullOrEmpty(Text) ? (Width - 20) / 2 : 10,
                                   (Height - 20) / 2, 20, 20);
            // Text fills the band from x = 33, just right of the icon, to 6 pixels before the
            // right edge, and is cut with an ellipsis when too long.
            if (!string.IsNullOrEmpty(Text))
                TextRenderer.DrawText(graphics, Text, Font,
                                     new Rectangle(33, 0, Width - 39, Height),
                                     paint, TextFormatFlags.NoPrefix |
                                     TextFormatFlags.VerticalCenter |
                                     TextFormatFlags.EndEllipsis |
                                     TextFormatFlags.HorizontalCenter);
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(graphics,
                    new Rectangle(5, 5, Width - 11, Height - 11), paint, BackColor);
        }
    }
}
