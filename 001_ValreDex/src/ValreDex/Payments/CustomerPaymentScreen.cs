/*
 * Runs a borderless, always-on-top customer display that shows a welcome screen, a UPI or FASTag
 * payment session with a QR code, a live vehicle activity view or a paid receipt. The state lives
 * in a few fields: Session, activityView, receiptView, qrExpiry and clearAt. Idle, Begin, Status,
 * Qr and HideQr set the texts and these flags, then call Fit, which picks a layout from the flags
 * and places every control on a 1280×720 design grid that is scaled evenly and centred. A
 * one-second timer calls Tick, which polls an activity snapshot while idle or in activity view,
 * returns to idle once clearAt passes, and counts down the QR. Payment calls only take effect when
 * their id matches the id passed to Begin.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using ValreDex.Utils;
using DrabeVio.Utils;

namespace ValreDex.Payments
{
    internal sealed class CustomerPaymentScreen : Form
    {
        private readonly PictureBox logo, qr, clientLogo, tariff;
        /// <summary>
        /// Labels shared by every view; Fit decides, per view, which of them are visible and where
        /// they sit.
        /// </summary>
        private readonly Label method, amount, vehicle, status, countdown, footer, client, eyebrow, greeting, help;
        private readonly Panel rail, surface;
        private readonly SurfaceCard paidCard;
        /// <summary>
        /// Receipt-only labels: paidBadge and paidAmount are children of paidCard, so their bounds
        /// are relative to the card.
        /// </summary>
        private readonly Label paidBadge, paidAmount, receiptReference, visit;
        private readonly PictureBox icici, npci, ihmcl, netc;
        /// <summary>
        /// default(DateTime) means "not set", and Tick skips it; DateTime.MaxValue for clearAt
        /// means the session never clears on its own.
        /// </summary>
        private DateTime qrExpiry, clearAt;
        private readonly ParkingArtwork artwork;
        /// <summary>
        /// The last encoded logo and tariff strings that were decoded, so Fit only decodes and
        /// swaps an image when the snapshot string changes.
        /// </summary>
        private string lastLogo = "", lastTariff = "";
        private readonly SurfaceCard[] welcomeCards = new SurfaceCard[3];
        private readonly Timer clock = new Timer { Interval = 1000 };
        private bool activityView, receiptView;
        internal string Session { get; private set; }
        /// <summary>
        /// Lets the form appear without taking focus from the window the operator is using.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                // Keeps the base window parameters and ORs one extra extended-style bit into them.
                p.ExStyle |= 0x08000000;
                return p;
            }
        }

        internal CustomerPaymentScreen()
        {
            Text = "ValreDex · Customer payment display";
            Name = "CustomerPaymentScreen";
            Tag = "modern-ui";
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; ShowInTaskbar = false; TopMost = true;
            BackColor = LightTheme.Canvas; DoubleBuffered = true; AutoScaleMode = AutoScaleMode.None;

            rail = new Panel { BackColor = Color.White };
            logo = new PictureBox { Image = LightTheme.Wordmark, SizeMode = PictureBoxSizeMode.Zoom };
            eyebrow = Label(11, LightTheme.Muted, FontStyle.Bold); eyebrow.Text = "";
            client = Label(28, LightTheme.Ink, FontStyle.Bold);
            method = Label(18, LightTheme.MenuColor("upi"), FontStyle.Regular);
            amount = Label(46, LightTheme.Ink, FontStyle.Bold);
            vehicle = Label(22, LightTheme.Muted);
            surface = new SurfaceCard { Fill = Color.White, Edge = Color.FromArgb(218, 230, 248) };
            qr = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, Visible = false };
            surface.Controls.Add(qr);
            greeting = Label(30, LightTheme.Ink, FontStyle.Bold);
            help = Label(18, LightTheme.Muted);
            artwork = new ParkingArtwork();
            paidCard = new SurfaceCard { Fill = Color.FromArgb(231, 248, 238), Edge = Color.FromArgb(185, 229, 207), Visible = false };
            paidAmount = Label(42, Color.FromArgb(8, 124, 85), FontStyle.Bold);
            paidAmount.BackColor = Color.Transparent;
            paidCard.Controls.Add(paidAmount);
            clientLogo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
            tariff = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom };
            icici = new PictureBox { Image = CustomerBranding.Resource("Icici.png"), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
            npci = new PictureBox { Image = CustomerBranding.Resource("Npci.png"), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
            ihmcl = new PictureBox { Image = CustomerBranding.Resource("Ihmcl.jpg"), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
            netc = new PictureBox { Image = CustomerBranding.Resource("NetcFastag.png"), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
            Controls.AddRange(new Control[] { clientLogo, tariff, icici, npci, ihmcl, netc });
            paidBadge = Label(27, Color.FromArgb(8, 124, 85), FontStyle.Bold);
            paidBadge.BackColor = Color.Transparent;
            paidCard.Controls.Add(paidBadge);
            receiptReference = Label(16, LightTheme.Muted, FontStyle.Bold); receiptReference.Visible = false;
            visit = Label(16, Color.FromArgb(67, 86, 110)); visit.BackColor = Color.FromArgb(246, 248, 252); visit.Visible = false;
            status = Label(18, LightTheme.Muted);
            countdown = Label(16, LightTheme.MenuColor("vehiclein"), FontStyle.Bold);
            footer = Label(12, LightTheme.Muted); footer.Text = "ValreDex · Parking made simple";

            // The main controls are all direct children of the form; Fit positions them in form
            // coordinates, with the letterbox offset added.
            Controls.AddRange(new Control[] { logo, eyebrow, client, method, amount, vehicle, status, surface, artwork, paidCard, receiptReference, visit, greeting, help, countdown, footer });
            string[] labels = { "01  ·  PARK", "02  ·  PAY", "03  ·  GO" };
            string[] texts = { "Keep your ticket ready", "UPI or FASTag", "Have a safe journey" };
            // Builds three small cards, each with a header docked on top and body text filling the
            // rest; Fit keeps them hidden.
            for (int i = 0; i < 3; i++)
            {
                SurfaceCard card = new SurfaceCard { Padding = new Padding(10), Fill = Color.White, Edge = Color.FromArgb(220, 231, 247) };
                Label header = Label(11, LightTheme.Accent, FontStyle.Bold); header.Text = labels[i]; header.Dock = DockStyle.Top; header.Height = 28; header.BackColor = Color.White;
                Label text = Label(10, LightTheme.Muted); text.Text = texts[i]; text.Dock = DockStyle.Fill; text.BackColor = Color.White;
                // The text is added before the header so that the header takes the top strip first
                // and the text fills the space left below it.
                card.Controls.Add(text); card.Controls.Add(header);
                Controls.Add(card);
                welcomeCards[i] = card;
            }
            // Any resize re-runs the whole layout, so the scale and fonts follow the window size.
            SizeChanged += delegate { Fit(); };
            clock.Tick += delegate { Tick(); };
            clock.Start();
            // On close, the timer and the QR bitmap this form owns are disposed; other images are
            // left as they are.
            FormClosed += delegate { clock.Dispose(); if (qr.Image != null) qr.Image.Dispose(); };
            // Starts in the welcome state; Idle also performs the first layout.
            Idle();
        }

        /// <summary>
        /// Each label gets its own Font instance, because FitFont later replaces it and disposes
        /// the old one. UseMnemonic off makes an '&amp;' in the data show literally.
        /// </summary>
        private static Label Label(float size, Color color, FontStyle weight = FontStyle.Regular)
        {
            return new Label { Font = new Font("Segoe UI", size, weight), ForeColor = color, AutoEllipsis = true, UseMnemonic = false, TextAlign = ContentAlignment.MiddleCenter };
        }

        private void Fit()
        {
            // Returns early if a size event arrives before the constructor has assigned these
            // fields.
            if (rail == null || tariff == null) return;
            // Uses one uniform scale so the 16:9 design is never stretched. For example, at
            // 1920×1200 the scale is min(1.5, 1.667) = 1.5, ox = 0 and oy = (1200 − 1080) / 2 =
            // 60, which leaves 60 px bands above and below.
            float scale = Math.Min(ClientSize.Width / 1280f, ClientSize.Height / 720f);
            int ox = (int)((ClientSize.Width - 1280f * scale) / 2), oy = (int)((ClientSize.Height - 720f * scale) / 2);
            Action<Control, int, int, int, int, float> place = delegate(Control c, int x, int y, int w, int h, float font)
            {
                // Design coordinates are scaled and offset; widths and heights are clamped to at
                // least 1 px so tiny windows still get valid bounds.
                c.SetBounds(ox + (int)(x * scale), oy + (int)(y * scale), Math.Max(1, (int)(w * scale)), Math.Max(1, (int)(h * scale)));
                Label l = c as Label;
                // For labels, the scaled design size becomes the starting font size (at least 8
                // pt), and the font is shrunk until the text fits, down to a floor of 7 pt or 10 ×
                // scale.
                if (l != null) FitFont(l, Math.Max(8, font * scale), Math.Max(7, 10 * scale));
            };
            // Repaints the white header and footer bands drawn in OnPaint at the new scale.
            Invalidate();
            logo.BackColor = Color.White;
            // White backing in a session matches the painted header band; the canvas colour is
            // used while idle.
            client.BackColor = clientLogo.BackColor = Session == null ? LightTheme.Canvas : Color.White;
            // Default header and footer placements; the view branches below move some of these
            // controls again.
            place(logo, 28, 18, 264, 52, 0);
            place(eyebrow, 28, 4, 264, 22, 11);
            eyebrow.BackColor = Color.White; eyebrow.Visible = false;
            place(clientLogo, 380, 8, 152, 80, 0);
            place(client, 540, 16, 690, 64, 27);
            place(icici, 80, 665, 220, 44, 0); place(npci, 340, 663, 146, 45, 0); place(ihmcl, 526, 652, 92, 62, 0); place(netc, 658, 652, 210, 62, 0);
            place(footer, 905, 668, 290, 32, 14); footer.Text = "Cash · UPI · FASTag"; footer.BackColor = Color.White;
            // Visibility defaults come from the flags first, and each branch then hides what its
            // view does not use.
            receiptReference.Visible = visit.Visible = receiptView;
            paidCard.Visible = receiptView;
            amount.Visible = !receiptView;
            method.Visible = true;
            vehicle.Visible = !receiptView;
            status.Visible = Session != null;
            help.Visible = true;
            greeting.Visible = true;
            foreach (SurfaceCard card in welcomeCards) if (card != null) card.Visible = false;

            // Fetched on every Fit; the argument tells the branding source whether the screen is
            // idle.
            JObject snapshot = CustomerBranding.Snapshot(Session == null);
            string logoData = (string)snapshot["clientLogo"];
            // The new image is assigned before the old one is disposed, so the PictureBox never
            // paints a disposed image.
            if (lastLogo != logoData) { lastLogo = logoData; var oldLogo = clientLogo.Image; clientLogo.Image = CustomerBranding.Decode(logoData); if (oldLogo != null) oldLogo.Dispose(); }
            string tariffData = (string)snapshot["tariff"];
            if (lastTariff != tariffData) { lastTariff = tariffData; var oldTariff = tariff.Image; tariff.Image = CustomerBranding.Decode(tariffData); if (oldTariff != null) oldTariff.Dispose(); }
            // The tariff image shows only on the welcome screen, and only if it decoded to an
            // image.
            tariff.Visible = Session == null && tariff.Image != null;
            place(tariff, 48, 224, 1184, 406, 0);
            greeting.BackColor = receiptView ? Color.FromArgb(238, 244, 255) : LightTheme.Canvas;
            // While idle with a client logo, the text is left-aligned beside the logo; otherwise
            // it is centred.
            ContentAlignment staticAlign = Session == null && clientLogo.Image != null ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleCenter;
            help.TextAlign = greeting.TextAlign = client.TextAlign = staticAlign;

            // The branches are tested in order: welcome (no session), receipt, QR on screen,
            // activity, and finally the waiting state of a payment session.
            if (Session == null)
            {
                artwork.Visible = false;
                vehicle.Visible = status.Visible = method.Visible = amount.Visible = false;
                greeting.Text = "Welcome to"; help.Text = "आपका स्वागत है";
                bool hasLogo = clientLogo.Image != null;
                // With a logo placed at x 280–520, the text column starts at 550 and is 600 wide;
                // without one, it spans 140–1140 so it stays centred.
                int welcomeX = hasLogo ? 550 : 140, welcomeW = hasLogo ? 600 : 1000;
                place(clientLogo, 280, 96, 240, 116, 0);
                place(greeting, welcomeX, 92, welcomeW, 32, 23);
                place(client, welcomeX, 126, welcomeW, 58, 40);
                place(help, welcomeX, 185, welcomeW, 30, 20);
                place(icici, 468, 20, 220, 46, 0);
                place(npci, 730, 16, 145, 54, 0);
                place(ihmcl, 900, 8, 100, 70, 0);
                place(netc, 1025, 10, 220, 66, 0);
                place(footer, 400, 670, 480, 30, 14);
                countdown.Visible = true;
                // On the welcome screen the countdown label is reused as a tariff status or page
                // line taken from the snapshot.
                countdown.Text = tariff.Image == null ? (string)snapshot["tariffStatus"] : (string)snapshot["tariffPage"];
                place(countdown, 60, 632, 1160, 18, 11);
            }
            else if (receiptView)
            {
                // Receipt view: receiptView is only set by RefreshActivity, so Session is
                // "@activity" here.
                place(method, 340, 100, 600, 32, 19);
                place(greeting, 120, 141, 1040, 86, 52);
                place(artwork, 215, 242, 310, 185, 0); artwork.Visible = true;
                place(paidCard, 570, 247, 500, 168, 0);
                // Bounds are local to paidCard, so only the scale is applied and the letterbox
                // offset is not; the 16-unit inset is taken from both sides of the card width.
                paidBadge.SetBounds((int)(16*scale), (int)(10*scale), paidCard.Width-(int)(32*scale), (int)(52*scale));
                FitFont(paidBadge, 26*scale, 10*scale);
                paidAmount.SetBounds((int)(16*scale), (int)(65*scale), paidCard.Width-(int)(32*scale), (int)(86*scale));
                FitFont(paidAmount, 50*scale, 12*scale);
                place(status, 60, 422, 1160, 30, 16);
                place(visit, 48, 462, 1184, 80, 18);
                place(receiptReference, 48, 546, 1184, 34, 17);
                place(help, 48, 584, 1184, 64, 25);
            }
            else if (surface.Visible)
            {
                // QR view: the surface card is only visible after Qr accepted an image and before
                // HideQr or a received status.
                artwork.Visible = false;
                greeting.Visible = false;
                place(method, 40, 103, 370, 40, 20); place(amount, 450, 100, 380, 54, 38); place(vehicle, 870, 103, 370, 46, 26);
                place(status, 60, 156, 1160, 38, 15); place(surface, 416, 196, 448, 448, 0);
                // The QR fills the surface card minus a 16-unit margin on every side.
                qr.SetBounds((int)(16 * scale), (int)(16 * scale), surface.Width - (int)(32 * scale), surface.Height - (int)(32 * scale));
                place(help, 20, 570, 370, 60, 16); place(countdown, 884, 577, 370, 38, 18);
            }
            else if (activityView)
            {
                // Live activity view for a vehicle that is in progress and has no receipt yet.
                place(method, 240, 102, 800, 34, 20); place(amount, 160, 145, 960, 52, 30);
                place(artwork, 445, 205, 390, 225, 0); artwork.Visible = true;
                place(greeting, 70, 440, 1140, 80, 49);
                place(vehicle, 170, 521, 940, 30, 18);
                place(status, 50, 555, 1180, 44, 17);
                place(help, 50, 603, 1180, 40, 17);
            }
            else
            {
                // A payment session waiting for a QR or status: method, amount and vehicle are
                // stacked above the artwork.
                place(method, 240, 100, 800, 36, 20);
                place(amount, 280, 139, 720, 62, 42);
                place(vehicle, 120, 205, 1040, 46, 30);
                place(artwork, 460, 260, 360, 218, 0); artwork.Visible = true;
                place(greeting, 80, 485, 1120, 48, 30);
                place(help, 80, 537, 1120, 46, 18);
                place(status, 60, 588, 1160, 54, 18);
                place(countdown, 885, 548, 350, 28, 15);
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Repeats Fit's scale and vertical offset so the bands line up with the controls
            // placed there.
            float scale = Math.Min(ClientSize.Width / 1280f, ClientSize.Height / 720f);
            float oy = (ClientSize.Height - 720f * scale) / 2;
            // White header band of 88 design units and footer band from 650 to 720, both spanning
            // the full width, including the letterbox sides.
            e.Graphics.FillRectangle(Brushes.White, 0, oy, ClientSize.Width, 88 * scale);
            e.Graphics.FillRectangle(Brushes.White, 0, oy + 650 * scale, ClientSize.Width, 70 * scale);
        }

        /// <summary>
        /// Steps down one point at a time from maximum until the word-wrapped text fits inside the
        /// label's width and height. If nothing fits, the loop stops at the first size not above
        /// minimum; for example, with maximum 20 and minimum 7.5 it tries 20 down to 8 and ends at
        /// 7.
        /// </summary>
        private static void FitFont(Label label, float maximum, float minimum)
        {
            float size;
            for (size = maximum; size > minimum; size -= 1)
            {
                using (Font test = new Font("Segoe UI", size, label.Font.Style))
                {
                    // Measures against the label width (at least 10) with unlimited height, so the
                    // wrapped height can be compared with the label's height.
                    Size measured = TextRenderer.MeasureText(label.Text, test, new Size(Math.Max(10, label.Width), int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                    if (measured.Height <= label.Height && measured.Width <= label.Width) break;
                }
            }
            // Leaves the font alone when the size is unchanged; this matters because Tick calls
            // Fit every second while idle.
            if (Math.Abs(label.Font.Size - size) < 0.1) return;
            Font old = label.Font;
            label.Font = new Font("Segoe UI", size, old.Style);
            old.Dispose();
        }

        /// <summary>
        /// Clears every flag, the session and both deadlines, and releases the QR image; clearAt =
        /// default means Tick will not trigger another reset.
        /// </summary>
        internal void Idle()
        {
            activityView = receiptView = false;
            Session = null; qrExpiry = clearAt = default(DateTime); SetImage(null);
            surface.Visible = false; countdown.Visible = false;
            // A blank parking name falls back to the fixed product name; otherwise the name is
            // trimmed.
            client.Text = string.IsNullOrWhiteSpace(GlobalData.ParkingName) ? "ValreDex Parking" : GlobalData.ParkingName.Trim();
            method.Text = "SMART PARKING"; method.ForeColor = LightTheme.Accent;
            amount.Text = "Welcome"; vehicle.Text = "UPI  ·  FASTag";
            status.ForeColor = LightTheme.Muted;
            status.Text = "Your payment details will appear here.\nभुगतान की जानकारी यहाँ दिखेगी";
            countdown.Text = "";
            greeting.Text = "Park easy. Pay easy.";
            help.Text = "A smoother parking experience\nसुरक्षित सफ़र, आसान पार्किंग";
            artwork.Mode = "welcome";
            Fit();
        }

        /// <summary>
        /// Starts a payment session; a blank id is ignored and leaves the current state untouched.
        /// </summary>
        internal void Begin(string id, string paymentMethod, string plate, string value)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            activityView = receiptView = false;
            Session = id;
            // A UPI session never times out here, since Qr or Status set its deadline later; any
            // other method resets to idle after five minutes unless Status changes that.
            clearAt = paymentMethod == "upi" ? DateTime.MaxValue : DateTime.UtcNow.AddMinutes(5);
            qrExpiry = default(DateTime);
            SetImage(null);
            client.Text = string.IsNullOrWhiteSpace(GlobalData.ParkingName) ? "ValreDex Parking" : GlobalData.ParkingName.Trim();
            method.Text = paymentMethod == "upi" ? "UPI · SCAN & PAY" : "FASTag PAYMENT";
            method.ForeColor = LightTheme.MenuColor(paymentMethod == "upi" ? "upi" : "fasttag");
            decimal parsed;
            // The value is parsed with the invariant culture and shown with Indian grouping, for
            // example "123456.5" becomes "₹ 1,23,456.50". Text that does not parse leaves the
            // amount empty.
            amount.Text = decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) ? "₹ " + parsed.ToString("N2", CultureInfo.GetCultureInfo("en-IN")) : "";
            vehicle.Text = plate;
            status.Text = paymentMethod == "upi" ? "Preparing your QR…" : "Sending payment request…\nकृपया प्रतीक्षा करें";
            status.ForeColor = LightTheme.Muted;
            greeting.Text = paymentMethod == "upi" ? "Getting your QR ready" : "FASTag payment";
            help.Text = "Please wait a moment\nकृपया प्रतीक्षा करें";
            artwork.Mode = paymentMethod == "upi" ? "upi" : "fastag";
            surface.Visible = false;
            countdown.Visible = true; countdown.Text = "";
            Fit();
        }

        /// <summary>
        /// Updates for a different or empty id are dropped, so a late message from an old session
        /// cannot overwrite the current one.
        /// </summary>
        internal void Status(string id, string text, bool received, int clearAfter)
        {
            if (string.IsNullOrEmpty(id) || Session != id) return;
            status.Text = text; status.ForeColor = received ? LightTheme.MenuColor("vehiclein") : LightTheme.Muted;
            if (received)
            {
                // A received payment removes the QR; because surface becomes hidden, Fit falls
                // through to the waiting layout with the thank-you text.
                HideQr(id); surface.Visible = false;
                greeting.Text = "Thank you!";
                help.Text = "Payment received\nभुगतान प्राप्त हुआ";
                artwork.Mode = "received";
            }
            else if (!surface.Visible)
            {
                // FASTag is recognised from the method text that Begin set.
                greeting.Text = method.Text.StartsWith("FASTag") ? "FASTag payment" : "Payment status";
                help.Text = "Please follow the operator’s instructions\nकृपया ऑपरेटर के निर्देश का पालन करें";
            }
            // A positive clearAfter schedules the reset, for example 10 means Tick returns to idle
            // 10 s later; zero or less keeps the screen until another call.
            clearAt = clearAfter > 0 ? DateTime.UtcNow.AddSeconds(clearAfter) : DateTime.MaxValue;
            Fit();
        }

        /// <summary>
        /// Rejects a null image, a mismatched session or an expiry already in the past.
        /// </summary>
        internal void Qr(string id, Image image, DateTime expiry)
        {
            if (string.IsNullOrEmpty(id) || Session != id || image == null || expiry <= DateTime.UtcNow) return;
            // Copies the image into a new Bitmap that this form owns and later disposes; while the
            // QR is shown, only its expiry ends it, not clearAt.
            SetImage(new Bitmap(image)); qrExpiry = expiry; clearAt = DateTime.MaxValue;
            surface.Visible = true; qr.Visible = true;
            status.Text = "Check the amount, then scan to pay.\nराशि जाँचकर भुगतान करें";
            greeting.Text = "Scan to pay";
            help.Text = "Use any UPI app · किसी भी UPI ऐप से स्कैन करें";
            // Ticks at once so the countdown text appears without waiting for the next timer
            // interval.
            Fit(); Tick();
        }

        internal void HideQr(string id)
        {
            if (string.IsNullOrEmpty(id) || Session != id) return;
            // Clearing qrExpiry stops Tick's countdown; the session itself stays active.
            SetImage(null); qrExpiry = default(DateTime); countdown.Text = ""; surface.Visible = false; Fit();
        }

        /// <summary>
        /// Swaps the QR image and disposes the previous one after the swap; hides the box when
        /// there is no image.
        /// </summary>
        private void SetImage(Image next)
        {
            Image old = qr.Image;
            qr.Image = next;
            qr.Visible = next != null;
            if (old != null) old.Dispose();
        }

        /// <summary>
        /// Runs every second from the timer, and directly from Qr.
        /// </summary>
        internal void Tick()
        {
            // While idle or in activity view, the activity snapshot is polled first; if it reports
            // activity, the rest of the tick is skipped.
            if (Session == null || activityView)
            {
                RefreshActivity();
                if (activityView) return;
            }
            // When idle, the layout is refreshed every second so branding changes from the
            // snapshot appear.
            if (Session == null) { Fit(); return; }
            if (clearAt != default(DateTime) && DateTime.UtcNow >= clearAt) { Idle(); return; }
            if (qrExpiry != default(DateTime))
            {
                // The remaining time is truncated to whole seconds, for example 90.7 s shows "QR
                // valid for 01:30".
                int remaining = (int)(qrExpiry - DateTime.UtcNow).TotalSeconds;
                // On expiry the QR is removed, and because HideQr clears qrExpiry, later ticks do
                // nothing until a new Qr call.
                if (remaining <= 0) { HideQr(Session); status.Text = "QR expired · Please ask the operator"; greeting.Text = "QR expired"; help.Text = "Ask the operator for a fresh QR\nनए QR के लिए ऑपरेटर से कहें"; Fit(); return; }
                countdown.Text = "QR valid for " + TimeSpan.FromSeconds(remaining).ToString("mm\\:ss");
            }
        }

        /// <summary>
        /// Reads the activity state as JSON on each call; when activity ends, only a screen that
        /// was in activity view goes back to idle.
        /// </summary>
        internal void RefreshActivity()
        {
            string snapshotInfo;
            JObject json = JObject.Parse(CustomerTv.State.Snapshot(out snapshotInfo));
            if (!((bool?)json["activity"] ?? false)) { if (activityView) Idle(); return; }
            activityView = true;
            // The receipt appears only for a completed stage that carries a non-empty receipt
            // reference.
            receiptView = (string)json["stage"] == "complete" && !string.IsNullOrEmpty((string)json["receiptReference"]);
            // The "@activity" session means Status, Qr and HideQr for a real payment id are
            // ignored while activity drives the screen.
            Session = "@activity"; qrExpiry = clearAt = default(DateTime);
            SetImage(null);
            surface.Visible = false;
            countdown.Visible = false;
            client.Text = (string)json["client"];
            method.Text = (string)json["method"];
            // A missing "complete" flag counts as unpaid, which gives the amber badge and card
            // instead of green.
            bool paid = (bool?)json["complete"] ?? false;
            paidAmount.Text = (string)json["amount"];
            paidAmount.ForeColor = paid ? Color.FromArgb(8, 124, 85) : Color.FromArgb(155, 100, 24);
            paidBadge.Text = (paid ? "✓  " : "") + (string)json["method"];
            paidBadge.ForeColor = paid ? Color.FromArgb(8, 124, 85) : Color.FromArgb(155, 100, 24);
            paidCard.Fill = paid ? Color.FromArgb(231, 248, 238) : Color.FromArgb(255, 244, 223);
            paidCard.Edge = paid ? Color.FromArgb(185, 229, 207) : Color.FromArgb(239, 215, 172);
            paidCard.Invalidate();
            receiptReference.Text = (string)json["receiptReference"];
            visit.Text = (string)json["visitLine"];
            // In receipt view, the method line is replaced by the direction, for example "VEHICLE
            // OUT".
            if (receiptView) method.Text = "VEHICLE " + (string)json["direction"];
            method.ForeColor = (string)json["direction"] == "OUT" ? Color.FromArgb(218, 113, 35) : Color.FromArgb(14, 145, 110);
            amount.Text = (string)json["stage"] == "complete" ? (string)json["amount"] : (string)json["heading"];
            vehicle.Text = receiptView ? "Parking fee · " + (string)json["vehicleType"] : (string)json["vehicleType"];
            // The FASTag line is appended only when tagStatus is non-empty.
            status.Text = (string)json["status"] + (!string.IsNullOrEmpty((string)json["tagStatus"]) ? "\nFASTag · " + (string)json["tagStatus"] : "");
            greeting.Text = string.IsNullOrWhiteSpace((string)json["vehicle"]) ? "Reading vehicle…" : (string)json["vehicle"];
            status.ForeColor = receiptView && paid ? Color.FromArgb(8, 124, 85) : LightTheme.Muted;
            help.Text = receiptView ? "Thank you!\n" + ((string)json["direction"] == "IN" ? "Welcome. Park safely." : "Have a safe journey.") : (string)json["help"];
            artwork.Mode = VehicleIcon((string)json["vehicleType"]);
            Fit();
        }

        /// <summary>
        /// Maps free-form vehicle type text to an artwork mode after lowercasing it and removing
        /// spaces, so "2 W" matches "2w".
        /// </summary>
        internal static string VehicleIcon(string type)
        {
            string value = (type ?? "").ToLowerInvariant().Replace(" ", "");
            // The order of the checks matters: "Motor Car" contains "motor" and returns "bike",
            // and "Mini Bus" returns "bus" before the truck and car checks. Null or unmatched text
            // gives "vehicle".
            if (value.Contains("2w") || value.Contains("bike") || value.Contains("motor") || value.Contains("scoot")) return "bike";
            if (value.Contains("bus")) return "bus";
            if (value.Contains("truck") || value.Contains("6w") || value.Contains("heavy")) return "truck";
            if (value.Contains("4w") || value.Contains("car") || value.Contains("suv")) return "car";
            return "vehicle";
        }
    }
}
