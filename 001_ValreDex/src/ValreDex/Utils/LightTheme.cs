/*
 * Skins Windows Forms screens with a fixed light palette and draws small icons for navigation,
 * action and payment buttons. Install hooks the application's idle event so each open form not yet
 * styled gets Apply, which walks the whole control tree recursively; the Styled set is shared with
 * direct Apply calls so a form is styled once and is forgotten on close. Navigation and
 * PaymentIcon build bitmaps through Icon and PaymentArtwork and keep them in per-control
 * dictionaries, so a replaced bitmap is disposed and the current one is released with its control.
 * Accent colours come from MenuColor, which matches substrings of a control or icon name, and Tint
 * lightens them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace ValreDex.Utils
{
    /// <summary>Light-theme skin + navigation icons for the POS.</summary>
    internal static class LightTheme
    {
        /// <summary>
        /// Forms already styled; HashSet.Add returning false is how both Install and Apply skip a
        /// form they have seen.
        /// </summary>
        private static readonly HashSet<Form> Styled = new HashSet<Form>();
        /// <summary>
        /// Current generated bitmap for each navigation button, kept so the next Navigation call or
        /// the button's disposal can dispose it.
        /// </summary>
        private static readonly Dictionary<Button, Bitmap> NavigationIcons = new Dictionary<Button, Bitmap>();
        /// <summary>
        /// Registered payment radio buttons and their current composed icon; the key alone marks
        /// registration, and the value stays null for the two owner-painted brand choices.
        /// </summary>
        private static readonly Dictionary<RadioButton, Bitmap> PaymentIcons = new Dictionary<RadioButton, Bitmap>();
        // One font each for active and other menu buttons, shared by every Navigation call.
        private static readonly Font NavigationFont = new Font("Segoe UI", 10F, FontStyle.Regular), NavigationActiveFont = new Font("Segoe UI", 10F, FontStyle.Bold);
        /// <summary>
        /// These load once, on first use of the class; an exception thrown while loading surfaces
        /// as a TypeInitializationException on any later access to LightTheme.
        /// </summary>
        private static readonly Image NetcFastagLogo = LoadNetcFastagLogo();
        internal static readonly Image UpiLogo = LoadUpiLogo();
        private static readonly Icon BrandIcon = LoadBrandIcon();
        internal static readonly Image Wordmark = LoadWordmark();
        /// <summary>
        /// Shared palette; Tint derives the lighter hover, selected and border shades from these
        /// and from MenuColor accents.
        /// </summary>
        public static readonly Color Accent = Color.FromArgb(30, 100, 221);
        public static readonly Color Ink = Color.FromArgb(25, 39, 59);
        public static readonly Color Muted = Color.FromArgb(91, 108, 130);
        public static readonly Color Canvas = Color.FromArgb(245, 248, 252);
        public static readonly Color Border = Color.FromArgb(221, 229, 239);
        internal static readonly Color Hover = Color.FromArgb(235, 241, 248);
        internal static readonly Color Pressed = Color.FromArgb(219, 230, 244);

        private static Image LoadNetcFastagLogo()
        {
            // The decoded image is copied into a new Bitmap so the result does not depend on the
            // resource stream, which is closed when the using block ends.
            using (Stream s = typeof(LightTheme).Assembly.GetManifestResourceStream("ValreDex.NetcFastag.png"))
            using (Image image = Image.FromStream(s)) return new Bitmap(image);
        }

        private static Image LoadUpiLogo()
        {
            using (Stream s = typeof(LightTheme).Assembly.GetManifestResourceStream("ValreDex.Upi.png"))
            using (Image image = Image.FromStream(s)) return new Bitmap(image);
        }

        private static Image LoadWordmark()
        {
            using (Stream s = typeof(LightTheme).Assembly.GetManifestResourceStream("ValreDex.Wordmark"))
            using (Image image = Image.FromStream(s)) return new Bitmap(image);
        }

        private static Icon LoadBrandIcon()
        {
            // The icon is cloned for the same reason, since the stream it was read from is
            // disposed on return.
            using (Stream s = typeof(LightTheme).Assembly.GetManifestResourceStream("ValreDex.AppIcon"))
            using (Icon icon = new Icon(s)) return (Icon)icon.Clone();
        }

        /// <summary>
        /// Every call adds another idle handler, so call it once at start-up; forms opened later
        /// are styled the next time the message loop goes idle.
        /// </summary>
        public static void Install()
        {
            Application.Idle += (s, e) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (Styled.Add(form))
                    {
                        Apply(form);
                        // Dropping the form on close keeps the set from holding a strong reference
                        // to closed forms.
                        form.FormClosed += (sender, args) => Styled.Remove(form);
                    }
                }
            };
        }

        /// <summary>
        /// Styles one control and then all its descendants; type checks are independent, so a
        /// control can match more than one block.
        /// </summary>
        public static void Apply(Control control)
        {
            Form owner = control as Form;
            if (owner != null)
            {
                // Forms styled directly are recorded so the idle pass does not style them a second
                // time, and dropped again on close, as the idle pass does.
                if (Styled.Add(owner)) owner.FormClosed += (sender, args) => Styled.Remove(owner);
                // The brand icon is set before the opt-out check below, so even a form tagged
                // "modern-ui" gets it.
                owner.Icon = BrandIcon;
            }
            // Returning here skips the recursion too, so a "modern-ui" tag or a PictureBox leaves
            // its whole subtree untouched.
            if (Equals(control.Tag, "modern-ui") || control is PictureBox) return;
            control.ForeColor = Ink;
            if (control is Form || control is UserControl) control.BackColor = Canvas;
            else if (control is Panel || control is GroupBox || control is TabPage)
            {
                // Tag "camera-live" gives a dark surface, "light-canvas" the canvas colour, and
                // any other panel, group box or tab page plain white.
                control.BackColor = Equals(control.Tag, "camera-live") ? Color.FromArgb(30, 40, 50) : Equals(control.Tag, "light-canvas") ? Canvas : Color.White;
                control.BackgroundImage = null;
            }
            if (control is Label || control is CheckBox || control is RadioButton)
            {
                control.BackColor = Color.Transparent;
                // Only the direct parent's tag is checked, so labels nested one level deeper
                // inside a camera-live panel still get Ink text.
                control.ForeColor = control.Parent != null && Equals(control.Parent.Tag, "camera-live") ? Color.WhiteSmoke : Ink;
            }
            Button button = control as Button;
            if (button != null)
            {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderSize = 1;
                button.FlatAppearance.BorderColor = Border;
                button.BackColor = Color.White;
                button.ForeColor = Ink;
                button.FlatAppearance.MouseOverBackColor = Hover;
                button.FlatAppearance.MouseDownBackColor = Pressed;
                button.UseVisualStyleBackColor = false;
                button.Cursor = Cursors.Hand;
            }
            TextBox text = control as TextBox;
            // Read-only text boxes take the canvas colour so they read differently from editable
            // white ones.
            if (text != null) { text.BorderStyle = BorderStyle.FixedSingle; text.BackColor = text.ReadOnly ? Canvas : Color.White; }
            ComboBox combo = control as ComboBox;
            if (combo != null) { combo.FlatStyle = FlatStyle.Flat; combo.BackColor = Canvas; }
            DataGridView grid = control as DataGridView;
            if (grid != null)
            {
                grid.BackgroundColor = Color.White;
                grid.BorderStyle = BorderStyle.None;
                grid.GridColor = Border;
                // Header colours set below take effect only with header visual styles turned off.
                grid.EnableHeadersVisualStyles = false;
                grid.ColumnHeadersDefaultCellStyle.BackColor = Canvas;
                grid.ColumnHeadersDefaultCellStyle.ForeColor = Muted;
                grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Canvas;
                grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Ink;
                grid.RowHeadersDefaultCellStyle.BackColor = Canvas;
                grid.RowHeadersDefaultCellStyle.ForeColor = Ink;
                grid.DefaultCellStyle.BackColor = Color.White;
                grid.DefaultCellStyle.ForeColor = Ink;
                // Selection colours are set on every style layer that can carry its own, so a more
                // specific layer cannot bring back the system highlight.
                foreach (DataGridViewCellStyle style in new[] { grid.DefaultCellStyle, grid.RowsDefaultCellStyle, grid.AlternatingRowsDefaultCellStyle, grid.RowHeadersDefaultCellStyle, grid.RowTemplate.DefaultCellStyle })
                    ReadableSelection(style);
                foreach (DataGridViewColumn column in grid.Columns)
                    ReadableSelection(column.DefaultCellStyle);
                // Only rows present now are visited; rows added later rely on the grid defaults
                // and row template set here.
                foreach (DataGridViewRow row in grid.Rows)
                {
                    ReadableSelection(row.DefaultCellStyle);
                    foreach (DataGridViewCell cell in row.Cells)
                    {
                        // HasStyle is tested first because reading Style creates a style object
                        // for a cell that had none.
                        if (cell.HasStyle) ReadableSelection(cell.Style);
                    }
                }
                grid.AlternatingRowsDefaultCellStyle.BackColor = Canvas;
                // The template height applies to rows created after this point.
                grid.RowTemplate.Height = 30;
            }
            foreach (Control child in control.Controls) Apply(child);
            RadioButton radio = control as RadioButton;
            // Runs after the generic radio styling above, so the payment colours replace the
            // transparent background set there.
            if (radio != null && PaymentIcons.ContainsKey(radio)) StylePaymentChoice(radio);
        }

        /// <summary>
        /// Selected cells show the pale pressed colour with dark text instead of the system
        /// highlight.
        /// </summary>
        private static void ReadableSelection(DataGridViewCellStyle style)
        {
            style.SelectionBackColor = Pressed;
            style.SelectionForeColor = Ink;
        }

        /// <summary>
        /// Can be called again to switch a button between active and inactive; each call redraws
        /// its icon in the colour MenuColor picks from the button name. Example: "btnHistory" gives
        /// (115, 74, 194), and Tint at .91 gives an active background of (242, 238, 249).
        /// </summary>
        public static void Navigation(Button button, bool active)
        {
            Bitmap previous;
            if (NavigationIcons.TryGetValue(button, out previous)) previous.Dispose();
            else button.Disposed += (sender, args) => { Bitmap disposed; if (NavigationIcons.TryGetValue(button, out disposed)) { disposed.Dispose(); NavigationIcons.Remove(button); } };
            Bitmap icon = Icon(button.Name, MenuColor(button.Name));
            NavigationIcons[button] = icon;
            button.Image = icon;
            button.ImageAlign = ContentAlignment.MiddleLeft;
            button.TextImageRelation = TextImageRelation.ImageBeforeText;
            button.TextAlign = ContentAlignment.MiddleLeft;
            button.Padding = new Padding(10, 0, 0, 0);
            button.BackColor = active ? Tint(MenuColor(button.Name), .91F) : Color.White;
            button.ForeColor = Ink;
            // The two shared fonts are reused, not created per call, so repeated toggling
            // allocates no fonts.
            button.Font = active ? NavigationActiveFont : NavigationFont;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Tint(MenuColor(button.Name), .94F);
            button.FlatAppearance.MouseDownBackColor = Pressed;
        }

        /// <summary>
        /// The icon colour is read from ForeColor at call time, so set the button colour first;
        /// later colour changes do not recolour the icon.
        /// </summary>
        public static void ActionIcon(Button button, string name)
        {
            button.Image = Icon(name, button.ForeColor);
            button.ImageAlign = ContentAlignment.MiddleLeft;
            button.TextImageRelation = TextImageRelation.ImageBeforeText;
            button.Padding = new Padding(8, 0, 4, 0);
        }

        /// <summary>
        /// Registers a radio button once and restyles it on every call; the event handlers capture
        /// the name from the first call.
        /// </summary>
        public static void PaymentIcon(RadioButton radio, string name)
        {
            if (!PaymentIcons.ContainsKey(radio))
            {
                PaymentIcons[radio] = null;
                radio.CheckedChanged += (sender, args) => UpdatePaymentIcon(radio, name);
                radio.SizeChanged += (sender, args) => UpdatePaymentIcon(radio, name);
                radio.EnabledChanged += (sender, args) => StylePaymentChoice(radio);
                // The two brand choices are painted by hand on top of the default drawing, and
                // focus changes invalidate them so the focus rectangle is drawn or erased.
                if (name == "rBtnFastTag" || name == "rBtnUPI")
                {
                    radio.Paint += (sender, args) => PaintBrandedChoice(radio, args.Graphics, name == "rBtnUPI" ? UpiLogo : NetcFastagLogo);
                    radio.GotFocus += (sender, args) => radio.Invalidate();
                    radio.LostFocus += (sender, args) => radio.Invalidate();
                    radio.AccessibleName = name == "rBtnUPI" ? "UPI" : "FASTag";
                }
                // The null-conditional dispose covers the brand choices, whose stored value stays
                // null.
                radio.Disposed += (sender, args) => { Bitmap disposed; if (PaymentIcons.TryGetValue(radio, out disposed)) { disposed?.Dispose(); PaymentIcons.Remove(radio); } };
            }
            radio.Appearance = Appearance.Button;
            radio.FlatStyle = FlatStyle.Flat;
            radio.UseVisualStyleBackColor = false;
            radio.Cursor = Cursors.Hand;
            radio.ImageAlign = ContentAlignment.MiddleLeft;
            radio.TextImageRelation = TextImageRelation.ImageBeforeText;
            radio.TextAlign = ContentAlignment.MiddleCenter;
            radio.Padding = new Padding(1);
            radio.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            // Draws the first icon and applies the colours now, without waiting for a check or
            // size change.
            UpdatePaymentIcon(radio, name);
        }

        /// <summary>
        /// Colours come from radio.Name, not the name given to PaymentIcon. Example: a name
        /// containing "cash" gives accent (10, 106, 96); checked, Tint at .89 gives (228, 238,
        /// 237), and the border widens from 1 to 2.
        /// </summary>
        private static void StylePaymentChoice(RadioButton radio)
        {
            Color accent = MenuColor(radio.Name);
            radio.BackColor = radio.Checked ? Tint(accent, .89F) : Tint(accent, .97F);
            radio.ForeColor = Ink;
            radio.FlatAppearance.BorderSize = radio.Checked ? 2 : 1;
            radio.FlatAppearance.BorderColor = radio.Checked ? accent : Tint(accent, .8F);
            radio.FlatAppearance.CheckedBackColor = Tint(accent, .89F);
            radio.FlatAppearance.MouseOverBackColor = Tint(accent, .85F);
            radio.FlatAppearance.MouseDownBackColor = Tint(accent, .8F);
            radio.AccessibleDescription = !radio.Enabled ? "Payment type unavailable" : radio.Checked ? "Selected payment type" : "Payment type";
            radio.Cursor = radio.Enabled ? Cursors.Hand : Cursors.Default;
            radio.Invalidate();
        }

        /// <summary>
        /// Builds the icon, with a check badge when selected, and swaps it in; the brand choices
        /// only restyle because their Paint handler draws everything.
        /// </summary>
        private static void UpdatePaymentIcon(RadioButton radio, string name)
        {
            if (name == "rBtnFastTag" || name == "rBtnUPI")
            {
                StylePaymentChoice(radio);
                return;
            }
            // Narrow buttons under 90 px get 22 px art, others 30 px; the 32 px tall bitmap
            // centres it, with a top offset of (32 - 30) / 2 = 1 for the larger size.
            int size = radio.Width < 90 ? 22 : 30;
            Bitmap result = new Bitmap(size + 2, 32);
            using (Graphics g = Graphics.FromImage(result))
            using (Bitmap icon = PaymentArtwork(name, size))
            {
                g.DrawImageUnscaled(icon, 0, (32 - size) / 2);
                if (radio.Checked)
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // The badge sits at the bottom right of the art and spills into the 2 extra
                    // pixels of width. For size 30 it spans x 20 to 32 and y 21 to 32, and the
                    // tick runs from (23, 26) through (25, 28) to (29, 24).
                    Rectangle badge = new Rectangle(size - 10, 21, 12, 11);
                    using (SolidBrush fill = new SolidBrush(MenuColor(name))) g.FillEllipse(fill, badge);
                    using (Pen border = new Pen(Color.White, 1.2F)) g.DrawEllipse(border, badge);
                    using (Pen tick = new Pen(Color.White, 1.6F))
                    {
                        tick.StartCap = tick.EndCap = LineCap.Round;
                        g.DrawLines(tick, new[] { new Point(size - 7, 26), new Point(size - 5, 28), new Point(size - 1, 24) });
                    }
                }
            }
            // The new image is assigned before the old one is disposed, so the control never holds
            // a disposed bitmap.
            Bitmap previous = PaymentIcons[radio];
            PaymentIcons[radio] = result;
            radio.Image = result;
            previous?.Dispose();
            StylePaymentChoice(radio);
        }

        /// <summary>
        /// Repaints the whole client area of a brand choice as a rounded card holding the logo;
        /// below 24 by 20 px it leaves the default drawing.
        /// </summary>
        private static void PaintBrandedChoice(RadioButton radio, Graphics g, Image logo)
        {
            if (radio.Width < 24 || radio.Height < 20) return;
            g.Clear(radio.Parent?.BackColor ?? Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color accent = MenuColor(radio.Name);
            Rectangle card = new Rectangle(1, 1, radio.Width - 3, radio.Height - 3);
            using (GraphicsPath shape = SurfaceCard.Shape(card, 7))
            using (SolidBrush fill = new SolidBrush(Color.White))
            using (Pen border = new Pen(!radio.Enabled ? Border : radio.Checked ? accent : Tint(accent, .65F), radio.Checked && radio.Enabled ? 2 : 1))
            {
                g.FillPath(fill, shape);
                g.DrawPath(border, shape);
            }
            // The logo is fitted inside a 6 px side and 4 px top margin, and 14 px more is
            // reserved on the right for the check mark when it shows.
            Rectangle bounds = new Rectangle(6, 4, radio.Width - 12, radio.Height - 8);
            if (radio.Checked && radio.Enabled) bounds.Width -= 14;
            // Uniform scaling keeps the logo's aspect ratio. Example: a 120 by 40 checked radio
            // gives bounds 94 by 32; a 200 by 80 logo scales by min(0.47, 0.4) = 0.4 to 80 by 32
            // and is drawn at x 13, y 4.
            float scale = Math.Min(bounds.Width / (float)logo.Width, bounds.Height / (float)logo.Height);
            int width = (int)(logo.Width * scale), height = (int)(logo.Height * scale);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(logo, new Rectangle(bounds.Left + (bounds.Width - width) / 2, bounds.Top + (bounds.Height - height) / 2, width, height));
            if (radio.Checked && radio.Enabled)
                using (Pen tick = new Pen(accent, 2)) g.DrawLines(tick, new[] { new Point(radio.Width - 18, radio.Height / 2), new Point(radio.Width - 14, radio.Height / 2 + 4), new Point(radio.Width - 8, radio.Height / 2 - 4) });
            if (!radio.Enabled)
                using (Pen lockPen = new Pen(Muted, 1.2F))
                {
                    // A disabled choice gets a small padlock, an arc over a rectangle, near the
                    // top right corner.
                    g.DrawArc(lockPen, radio.Width - 14, 7, 6, 7, 180, 180);
                    g.DrawRectangle(lockPen, radio.Width - 15, 10, 8, 6);
                }
            if (radio.Focused) ControlPaint.DrawFocusRectangle(g, new Rectangle(4, 4, radio.Width - 9, radio.Height - 9), accent, Color.White);
        }

        /// <summary>
        /// Draws a payment image on a 64-unit grid scaled to the requested size; the first matching
        /// name wins, so a name containing both "cash" and "upi" draws cash. A null name becomes
        /// empty and falls to the last branch, which draws a tile with the default arrow glyph in
        /// the Accent colour.
        /// </summary>
        internal static Bitmap PaymentArtwork(string name, int size)
        {
            name = (name ?? "").ToLowerInvariant();
            Bitmap image = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(image)) { g.SmoothingMode = SmoothingMode.AntiAlias; g.ScaleTransform(size / 64F, size / 64F);
            if (name.Contains("cash"))
            {
                PaymentTile(g, new Rectangle(3, 6, 58, 52), Color.FromArgb(223, 247, 231), Color.FromArgb(238, 251, 243), 15);
                PaymentTile(g, new Rectangle(8, 17, 44, 29), Color.FromArgb(60, 184, 123), Color.FromArgb(21, 134, 82), 5);
                PaymentTile(g, new Rectangle(13, 23, 44, 29), Color.FromArgb(53, 182, 116), Color.FromArgb(15, 135, 80), 5);
                using (Pen edge = new Pen(Color.FromArgb(159, 235, 184), 1.5F)) g.DrawRectangle(edge, 17, 27, 36, 20);
                using (SolidBrush watermark = new SolidBrush(Color.FromArgb(231, 255, 240))) g.FillEllipse(watermark, 25, 27, 17, 20);
                using (SolidBrush mark = new SolidBrush(Color.FromArgb(13, 118, 69)))
                using (Font font = new Font("Segoe UI", 17, FontStyle.Bold, GraphicsUnit.Pixel)) g.DrawString("₹", font, mark, 27, 26);
                using (SolidBrush coin = new SolidBrush(Color.FromArgb(255, 193, 64))) g.FillEllipse(coin, 44, 40, 17, 17);
                using (Pen coinEdge = new Pen(Color.FromArgb(224, 150, 30), 1.5F)) g.DrawEllipse(coinEdge, 47, 43, 11, 11);
            }
            else if (name.Contains("upi"))
            {
                // The logo spans 60 units wide with its height kept in proportion, centred
                // vertically. Example: a 200 by 80 logo is 24 units high at y 20.
                float height = 60F * UpiLogo.Height / UpiLogo.Width;
                g.DrawImage(UpiLogo, 2, (64 - height) / 2, 60, height);
            }
            else if (name.Contains("fasttag") || name.Contains("fastag"))
            {
                float height = 60F * NetcFastagLogo.Height / NetcFastagLogo.Width;
                g.DrawImage(NetcFastagLogo, 2, (64 - height) / 2, 60, height);
            }
            else
            {
                PaymentTile(g, new Rectangle(3, 6, 58, 52), Color.FromArgb(226, 239, 255), Color.FromArgb(243, 248, 255), 15);
                // Caller owns both bitmaps: the glyph is disposed here, and the returned image
                // belongs to the caller.
                using (Bitmap item = Icon(name, MenuColor(name))) g.DrawImage(item, 15, 15, 34, 34);
            }
            }
            return image;
        }

        /// <summary>
        /// Fills a rounded rectangle with a vertical gradient from the top colour to the bottom
        /// colour.
        /// </summary>
        private static void PaymentTile(Graphics g, Rectangle area, Color top, Color bottom, int radius)
        {
            using (GraphicsPath shape = SurfaceCard.Shape(area, radius))
            using (LinearGradientBrush fill = new LinearGradientBrush(area, top, bottom, 90))
                g.FillPath(fill, shape);
        }

        /// <summary>
        /// Blends each channel toward white by the given fraction: 0 leaves the colour unchanged
        /// and 1 gives white. Example: R 115 at .91 becomes 115 + 140 × .91 = 242.4, truncated to
        /// 242; fractions outside 0 to 1 can push a channel past 255, which FromArgb rejects.
        /// </summary>
        internal static Color Tint(Color color, float white) { return Color.FromArgb((int)(color.R + (255 - color.R) * white), (int)(color.G + (255 - color.G) * white), (int)(color.B + (255 - color.B) * white)); }

        /// <summary>
        /// Picks an accent by case-insensitive substring in the order listed, so the first match
        /// wins; "button1" matches only as the whole name, and anything unmatched gets Accent.
        /// </summary>
        internal static Color MenuColor(string name)
        {
            name = name.ToLowerInvariant();
            if (name.Contains("cash")) return Color.FromArgb(10, 106, 96);
            if (name.Contains("upi")) return Color.FromArgb(119, 72, 207);
            if (name.Contains("vehiclein")) return Color.FromArgb(17, 112, 65);
            if (name.Contains("vehicleout") || name.Contains("door") || name == "button1") return Color.FromArgb(163, 73, 14);
            if (name.Contains("history")) return Color.FromArgb(115, 74, 194);
            if (name.Contains("camera")) return Color.FromArgb(200, 66, 123);
            if (name.Contains("reader") || name.Contains("rfid") || name.Contains("fasttag")) return Color.FromArgb(6, 109, 135);
            if (name.Contains("logout")) return Color.FromArgb(195, 66, 76);
            return Accent;
        }

        /// <summary>
        /// Draws a 24 px line glyph with a 1.8 px round-capped stroke, choosing the shape by the
        /// first matching substring; the caller owns the returned bitmap.
        /// </summary>
        internal static Bitmap Icon(string name, Color color)
        {
            Bitmap image = new Bitmap(24, 24);
            using (Graphics g = Graphics.FromImage(image))
            using (Pen stroke = new Pen(color, 1.8F))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias; stroke.StartCap = stroke.EndCap = LineCap.Round;
                name = name.ToLowerInvariant();
                if (name.Contains("display"))
                {
                    g.DrawRectangle(stroke, 2, 3, 20, 14); g.DrawLine(stroke, 12, 18, 12, 21); g.DrawLine(stroke, 7, 21, 17, 21);
                }
                else if (name.Contains("cash"))
                {
                    g.DrawRectangle(stroke, 2, 5, 20, 14);
                    g.DrawEllipse(stroke, 9, 8, 6, 8);
                }
                else if (name.Contains("upi"))
                {
                    // Three corner squares have filled centres, and a fourth, plain square fills
                    // the bottom right.
                    foreach (Point p in new[] { new Point(2, 2), new Point(15, 2), new Point(2, 15) })
                    {
                        g.DrawRectangle(stroke, p.X, p.Y, 7, 7);
                        using (SolidBrush fill = new SolidBrush(color)) g.FillRectangle(fill, p.X + 2, p.Y + 2, 3, 3);
                    }
                    g.DrawRectangle(stroke, 15, 15, 7, 7);
                }
                else if (name.Contains("fasttag"))
                {
                    g.DrawRectangle(stroke, 2, 9, 20, 11); g.DrawArc(stroke, 6, 1, 12, 12, 210, 120); g.DrawArc(stroke, 9, 4, 6, 6, 210, 120);
                }
                else if (name.Contains("staff"))
                {
                    g.DrawEllipse(stroke, 8, 2, 8, 8); g.DrawArc(stroke, 4, 11, 16, 14, 180, 180);
                }
                else if (name.Contains("history"))
                {
                    g.DrawEllipse(stroke, 3, 3, 17, 17); g.DrawLines(stroke, new[] { new Point(12, 7), new Point(12, 12), new Point(16, 14) });
                }
                else if (name.Contains("camera"))
                {
                    g.DrawRectangle(stroke, 3, 7, 18, 13); g.DrawEllipse(stroke, 8, 10, 8, 8); g.DrawLines(stroke, new[] { new Point(7, 7), new Point(9, 3), new Point(15, 3), new Point(17, 7) });
                }
                else if (name.Contains("reader") || name.Contains("rfid"))
                {
                    g.DrawArc(stroke, 3, 3, 18, 18, 220, 100); g.DrawArc(stroke, 6, 6, 12, 12, 220, 100); g.DrawRectangle(stroke, 8, 12, 8, 9);
                }
                else if (name.Contains("dashboard"))
                {
                    g.DrawRectangle(stroke, 3, 3, 7, 7); g.DrawRectangle(stroke, 14, 3, 7, 7);
                    g.DrawRectangle(stroke, 3, 14, 7, 7); g.DrawRectangle(stroke, 14, 14, 7, 7);
                }
                else if (name.Contains("refresh") || name.Contains("update"))
                {
                    g.DrawArc(stroke, 4, 4, 16, 16, 20, 300); g.DrawLines(stroke, new[] { new Point(16, 3), new Point(20, 5), new Point(19, 10) });
                }
                else if (name.Contains("search"))
                {
                    g.DrawEllipse(stroke, 3, 3, 12, 12); g.DrawLine(stroke, 14, 14, 21, 21);
                }
                else if (name.Contains("print"))
                {
                    g.DrawRectangle(stroke, 6, 2, 12, 6); g.DrawRectangle(stroke, 3, 8, 18, 10); g.DrawRectangle(stroke, 6, 14, 12, 8);
                }
                else if (name.Contains("door") || name == "button1")
                {
                    g.DrawRectangle(stroke, 5, 3, 14, 18); g.DrawLine(stroke, 15, 12, 16, 12);
                }
                else
                {
                    // Unmatched names get a bracket open to the right with a horizontal arrow. For
                    // "vehiclein" the arrow runs from x 21 to 8 with its head at 8 pointing into
                    // the bracket; otherwise it runs from 8 to 21 and points out.
                    g.DrawLines(stroke, new[] { new Point(9, 3), new Point(3, 3), new Point(3, 21), new Point(9, 21) });
                    bool entry = name.Contains("vehiclein");
                    int start = entry ? 21 : 8, end = entry ? 8 : 21;
                    g.DrawLine(stroke, start, 12, end, 12); g.DrawLines(stroke, new[] { new Point(end + (entry ? 4 : -4), 8), new Point(end, 12), new Point(end + (entry ? 4 : -4), 16) });
                }
            }
            return image;
        }
        }
}
