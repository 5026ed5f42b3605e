/*
 * Replaces the designer layout of the login form with a fixed-size two-panel screen: a branding
 * panel on the left and a sign-in card on the right. Build finds the existing designer controls by
 * name and hides every top-level control. It then reparents the username and password boxes, the
 * login button, the version label and the loader into the card, so the same control instances and
 * any handlers already attached to them remain. Text creates the labels. Field wraps each text box
 * in a panel whose border is redrawn when focus changes. The DesktopVersionMessage label and the
 * btnLogin name are what DesktopVersion.ShowLogin looks up later.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ValreDex.Utils
{
    internal static class LoginDesign
    {
        private static readonly Color Ink = Color.FromArgb(21, 40, 60);
        private static readonly Color Muted = Color.FromArgb(86, 105, 124);
        private static readonly Color Blue = Color.FromArgb(0, 139, 219);

        /// <summary>
        /// Converts points to pixels at a fixed 96 DPI, for example 12 pt gives 16 px and 9 pt
        /// gives 12 px. Because of GraphicsUnit.Pixel and AutoScaleMode.None, text does not follow
        /// the system DPI setting.
        /// </summary>
        private static Font Face(float points, bool bold = false)
        {
            return new Font("Segoe UI", points * 96f / 72f,
                bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Creates a label that is not auto-sized and has fixed bounds and a transparent
        /// background. The label is added to parent, and its name makes it findable through
        /// Controls.Find.
        /// </summary>
        private static Label Text(Control parent, string name, string text, int x, int y,
                                  int w, int h, float size, Color color, bool bold = false)
        {
            var label = new Label
            {
                Name = name,
                Text = text,
                AutoSize = false,
                Bounds = new Rectangle(x, y, w, h),
                Font = Face(size, bold),
                ForeColor = color,
                BackColor = Color.Transparent
            };
            parent.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// The form must already contain txtUsername, txtPassword, btnLogin, label9 and imgLoader.
        /// Indexing [0] throws if any of them is missing, and the casts throw if the control types
        /// differ.
        /// </summary>
        internal static void Build(Form root)
        {
            var username = (TextBox)root.Controls.Find("txtUsername", true)[0];
            var password = (TextBox)root.Controls.Find("txtPassword", true)[0];
            var login = (Button)root.Controls.Find("btnLogin", true)[0];
            var versionLabel = root.Controls.Find("label9", true)[0];
            var loader = root.Controls.Find("imgLoader", true)[0];

            // Layout stays suspended while the whole screen is rebuilt, and ResumeLayout(true) at
            // the end applies it once.
            root.SuspendLayout();
            // Hide the designer layout; the controls still needed are reparented below.
            foreach (Control control in root.Controls) { control.Visible = false; }
            root.Tag = "modern-ui";
            // With scaling off, the hard-coded bounds hold at any DPI. The 900-pixel width splits
            // into the 336-pixel brand panel and the 564-pixel card.
            root.AutoScaleMode = AutoScaleMode.None;
            root.ClientSize = new Size(900, 570);
            root.BackColor = Color.White;
            // A fixed border and no maximize button keep the window at the size the absolute
            // coordinates assume.
            root.FormBorderStyle = FormBorderStyle.FixedSingle;
            root.MaximizeBox = false;

            var brand = new Panel
            {
                Name = "LoginBrandPanel",
                Bounds = new Rectangle(0, 0, 336, 570),
                BackColor = Color.FromArgb(237, 247, 253),
                Tag = "modern-ui"
            };
            root.Controls.Add(brand);
            brand.Controls.Add(new PictureBox
            {
                Name = "ValreDexLogo",
                AccessibleName = "ValreDex logo",
                Image = LightTheme.Wordmark,
                SizeMode = PictureBoxSizeMode.Zoom,
                Bounds = new Rectangle(34, 37, 245, 53),
                TabStop = false
            });
            // Line breaks in these texts rely on the fixed label heights, because the labels do
            // not auto-size.
            Text(brand, "BrandTitle", "Parking.\nMade simple.", 34, 148, 274, 110, 26, Ink, true);
            Text(brand, "BrandSubtitle", "One workspace for every\narrival, exit and payment.", 36, 265, 270, 60, 12, Muted);
            var rule = new Panel { Bounds = new Rectangle(36, 352, 264, 4), BackColor = Blue };
            brand.Controls.Add(rule);
            Text(brand, "BrandFlow", "VEHICLE IN   /   VEHICLE OUT", 36, 379, 272, 22, 9, Ink, true);
            Text(brand, "BrandPayment", "FASTag  ·  Cash  ·  UPI", 36, 409, 272, 28, 11, Muted);
            Text(brand, "SupportLabel", "Need help?\nsupport@valredex.example", 36, 493, 275, 45, 9, Muted);

            var card = new Panel
            {
                Name = "LoginCard",
                Bounds = new Rectangle(336, 0, 564, 570),
                BackColor = Color.White,
                Tag = "modern-ui"
            };
            root.Controls.Add(card);

            // Reuses the designer label as the version caption. ToString(3) shows three
            // components, so a four-part version is shown without its last part, and it throws if
            // fewer than three are defined.
            versionLabel.Parent = card;
            versionLabel.Visible = true;
            versionLabel.AutoSize = false;
            versionLabel.SetBounds(48, 31, 468, 28);
            versionLabel.Text = "DESKTOP APP  /  v" + DesktopUpdates.CurrentVersion.ToString(3);
            versionLabel.Font = Face(9, true);
            versionLabel.ForeColor = Blue;
            versionLabel.BackColor = Color.White;
            Text(card, "WelcomeHeading", "Welcome back", 48, 76, 468, 45, 26, Ink, true);
            Text(card, "LoginSubtitle", "Sign in to your parking workspace.", 50, 128, 466, 26, 11, Muted);

            // Captions sit at top and frames at top + 27, so the username frame spans y 204–246
            // and the password frame spans y 290–332. The frames carry tab order 0 and 1, followed
            // by the checkbox (2), the button (3) and the link (4).
            Field(card, username, "Email or mobile number", 177, 0);
            Field(card, password, "Password", 263, 1);
            password.UseSystemPasswordChar = true;
            var showPassword = new CheckBox
            {
                Name = "ShowLoginPassword", Text = "Show password",
                Bounds = new Rectangle(50, 342, 205, 24), Font = Face(9),
                ForeColor = Muted, BackColor = Color.White, TabIndex = 2,
                Cursor = Cursors.Hand
            };
            // A checked box shows the password in plain text, and unchecking masks it again.
            showPassword.CheckedChanged += delegate { password.UseSystemPasswordChar = !showPassword.Checked; };
            card.Controls.Add(showPassword);

            // The designer button is moved rather than replaced, so its click handling and its use
            // as AcceptButton stay tied to one instance.
            login.Parent = card;
            login.Visible = true;
            login.SetBounds(50, 381, 464, 44);
            login.Font = Face(11, true);
            login.Text = "Sign in";
            login.FlatStyle = FlatStyle.Flat;
            login.FlatAppearance.BorderSize = 0;
            login.BackColor = Blue;
            login.ForeColor = Color.White;
            login.UseVisualStyleBackColor = false;
            login.Cursor = Cursors.Hand;
            login.TabIndex = 3;
            login.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 120, 198);
            login.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 103, 175);

            // Placeholder text. DesktopVersion.ShowLogin later replaces its text and colour by
            // looking up this name.
            Text(card, "DesktopVersionMessage", "Checking app version…", 50, 438, 464, 58, 9, Muted);

            var downloadLink = new LinkLabel
            {
                Name = "DesktopUpdateLink",
                Text = "Download latest update",
                Bounds = new Rectangle(50, 507, 464, 21),
                Font = Face(9, true),
                LinkColor = Blue,
                ActiveLinkColor = Ink,
                VisitedLinkColor = Blue,
                TabIndex = 4
            };
            // Opens the address through the shell. If that throws, the address is shown in the
            // message label as a non-blocked message, which leaves the login button unchanged.
            downloadLink.LinkClicked += delegate
            {
                try
                {
                    var info = new ProcessStartInfo(
                        "https://valredex.example/downloads/desktop/")
                    { UseShellExecute = true };
                    Process.Start(info);
                }
                catch
                {
                    DesktopVersion.ShowLogin(root,
                        "Open https://valredex.example/downloads/desktop/", false);
                }
            };
            card.Controls.Add(downloadLink);
            Text(card, "DesktopServerUrl",
                "https://valredex.example/downloads/desktop/",
                50, 532, 464, 20, 8.5f, Muted);

            // The 24-pixel loader at x 488–512, y 387–411 falls inside the button's 50–514 by
            // 381–425 area. It starts hidden, and BringToFront keeps it drawn above the button.
            loader.Parent = card;
            loader.Visible = false;
            loader.SetBounds(488, 387, 24, 24);
            loader.BringToFront();
            // Pressing Enter in any field triggers the login button.
            root.AcceptButton = login;
            root.ResumeLayout(true);
        }

        /// <summary>
        /// Puts a bold caption above a 464×42 panel and places the borderless text box inside it at
        /// offset 13,9. The text box gets TabIndex 0 within its panel, so the panel's own index
        /// sets the order.
        /// </summary>
        private static void Field(Control card, TextBox input, string caption, int top, int tab)
        {
            Text(card, input.Name + "Caption", caption, 50, top, 464, 22, 9, Ink, true);
            var shell = new Panel
            {
                Name = input.Name + "Frame", Bounds = new Rectangle(50, top + 27, 464, 42),
                BackColor = Color.White, TabIndex = tab
            };
            shell.Paint += delegate(object sender, PaintEventArgs e)
            {
                // Draws a 2-pixel blue border while the box has focus, and a 1-pixel grey one
                // otherwise. The 1-pixel inset and the width/height minus 3 keep even the thicker
                // pen inside the panel.
                using (var pen = new Pen(input.Focused ? Blue : Color.FromArgb(207, 219, 230),
                                         input.Focused ? 2 : 1))
                { e.Graphics.DrawRectangle(pen, 1, 1, shell.Width - 3, shell.Height - 3); }
            };
            input.Parent = shell;
            input.Visible = true;
            input.BorderStyle = BorderStyle.None;
            input.Font = Face(12, false);
            input.BackColor = Color.White;
            input.ForeColor = Ink;
            input.SetBounds(13, 9, 438, 25);
            input.TabIndex = 0;
            input.AccessibleName = caption;
            // Focus changes do not repaint the panel on their own, so Enter and Leave invalidate
            // it to swap the border.
            input.Enter += delegate { shell.Invalidate(); };
            input.Leave += delegate { shell.Invalidate(); };
            card.Controls.Add(shell);
        }
    }
}
