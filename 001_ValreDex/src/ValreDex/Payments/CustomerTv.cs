/*
 * Holds the text, QR and stage shown on a customer-facing second screen, and turns them into JSON
 * for display clients. TvDisplayState guards every field with one lock. Vehicle-read progress goes
 * through StartActivity and Activity, payment sessions go through Begin, Qr, Status, HideQr and
 * End, and Completed shows a receipt; each visible change bumps a version counter. A clearAt
 * deadline decides when Snapshot drops back to the welcome screen. CustomerTv owns the single
 * shared state, turns QR bitmaps into cached PNG data URLs, and runs the dialog that finds and
 * connects TVs through a cast controller.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Globalization;
using ValreDex.Utils;
using DrabeVio.Utils;

namespace ValreDex.Payments
{
    /// <summary>
    /// Every mutator and Snapshot lock sync, so callers on different threads always see one
    /// consistent screen. Idle is also called from inside other locked methods, which works because
    /// a C# lock is re-entrant for the thread holding it.
    /// </summary>
    internal sealed class TvDisplayState
    {
        private readonly object sync = new object();
        private string session;
        private string client;
        private string method;
        private string amount;
        private string vehicle;
        private string status;
        private string heading;
        private string help;
        private string art;
        private string qr;
        private string direction = "";
        private string stage = "welcome";
        private string vehicleType = "";
        private string tagStatus = "";
        private string tagTone = "";
        private string movement = "";
        private string receiptReference = "";
        private string visit = "";
        /// <summary>
        /// expires is the QR deadline checked in Snapshot. clearAt is the moment a live session or
        /// activity is dropped to idle: default means nothing is live to protect, and
        /// DateTime.MaxValue means the screen never clears on its own.
        /// </summary>
        private DateTime expires;
        private DateTime clearAt;
        /// <summary>
        /// version rises with each visible change and forms the first half of the ETag, so an
        /// unchanged screen keeps the same tag.
        /// </summary>
        private long version;
        private bool paid;
        private string activity;
        /// <summary>
        /// Set once an activity reaches "complete" or "error"; after that, Activity and
        /// CancelActivity calls for the same id are ignored.
        /// </summary>
        private bool activityDone;

        /// <summary>
        /// Trims and caps text for the screen. Null becomes "", and a 200-character message keeps
        /// only its first 160 characters.
        /// </summary>
        private static string Bounded(string value, int limit = 160)
        {
            value = (value ?? "").Trim();
            return value.Length <= limit ? value : value.Substring(0, limit);
        }

        /// <summary>
        /// Starts a new vehicle-read screen and returns its id, which the caller passes on to
        /// Activity and CancelActivity. It returns null without changing anything while a payment
        /// session is live and its clearAt has not passed.
        /// </summary>
        internal string StartActivity(string parking, string lane, string plate, string type, string step, string message, string tag = "", string tone = "")
        {
            lock (sync)
            {
                // Never reset an actual UPI/FASTag collection because a later
                // camera read or device message is still being processed.
                if (session != null && DateTime.UtcNow < clearAt) return null;
                // Idle clears session, activity and clearAt, so the Activity call below passes its
                // own guard for the fresh id.
                Idle(parking);
                activity = Guid.NewGuid().ToString("N");
                // Any lane other than "OUT" is shown as entry.
                direction = lane == "OUT" ? "OUT" : "IN";
                Activity(activity, plate, type, step, message, tag, tone);
                return activity;
            }
        }

        /// <summary>
        /// Updates the screen only for the current, unfinished activity while no payment session
        /// exists. A stale id from an earlier vehicle, or any call made after a payment Begin, is
        /// dropped.
        /// </summary>
        internal void Activity(string id, string plate, string type, string step, string message, string tag = "", string tone = "")
        {
            lock (sync)
            {
                if (string.IsNullOrEmpty(id) || activity != id || session != null || activityDone) return;
                vehicle = Bounded(plate, 40).ToUpperInvariant();
                vehicleType = Bounded(type, 48);
                stage = Bounded(step, 24);
                tagStatus = Bounded(tag, 80);
                // Unknown or empty tones fall back to "checking".
                tagTone = tone == "ok" ? "ok" : tone == "warn" ? "warn" : "checking";
                method = "VEHICLE " + direction;
                amount = direction == "IN" ? "Entry lane" : "Exit lane";
                status = Bounded(message, 160);
                // Any stage not listed here shows "Vehicle identified".
                heading = stage == "complete" ? (direction == "IN" ? "Entry recorded" : "Exit recorded")
                    : stage == "error" ? "Please see the operator"
                    : stage == "verifying" ? "Checking FASTag"
                    : stage == "saving" ? "Recording your vehicle"
                    : stage == "scanning" ? "Reading your vehicle"
                    : "Vehicle identified";
                help = stage == "complete" ? "Please follow the operator’s signal"
                    : stage == "verifying" ? "Checking tag details with the bank"
                    : stage == "scanning" ? "Please wait while we read the vehicle details"
                    : "Please wait for the operator";
                art = "vehicle";
                // A finished activity stays up for 12 seconds and a running one for 45 seconds
                // after its latest update; Snapshot idles the screen once that time passes. For
                // example, a read stuck at "scanning" clears 45 seconds after its last message.
                activityDone = stage == "complete" || stage == "error";
                clearAt = DateTime.UtcNow.AddSeconds(activityDone ? 12 : 45);
                version++;
            }
        }

        internal void CancelActivity(string id)
        {
            // Returns the screen to welcome, keeping the current client name. This happens only
            // when this exact activity is still running and no payment has begun.
            lock (sync) if (session == null && activity == id && !activityDone) Idle(client);
        }

        /// <summary>
        /// Marks the shown vehicle's movement as recorded without touching the stage or the
        /// deadline. A plate that differs from the one on screen, compared case-insensitively, is
        /// ignored.
        /// </summary>
        internal void Recorded(string lane, string plate, string type)
        {
            lock (sync)
            {
                if (!string.Equals(vehicle, plate, StringComparison.OrdinalIgnoreCase)) return;
                direction = lane == "OUT" ? "OUT" : "IN";
                vehicleType = Bounded(type, 48);
                movement = direction + " recorded";
                version++;
            }
        }

        /// <summary>
        /// Shows a receipt for 18 seconds. It replaces whatever is on screen unless a session or
        /// activity for a different plate is still before its deadline, so a receipt for the plate
        /// already shown always goes through.
        /// </summary>
        internal void Completed(string parking, ParkingConfirmation receipt)
        {
            lock (sync)
            {
                // While another vehicle's screen is still live, a completion
                // for a different plate does not replace it.
                if (DateTime.UtcNow < clearAt && (session != null || activity != null)
                    && !string.Equals(vehicle, receipt.Plate, StringComparison.OrdinalIgnoreCase)) return;
                // Resetting first clears any QR and session. A new, already-finished activity id
                // then makes Snapshot report an activity, and Activity calls for older ids are
                // refused.
                Idle(parking);
                activity = Guid.NewGuid().ToString("N");
                activityDone = true;
                direction = receipt.Direction;
                vehicle = receipt.Plate;
                vehicleType = receipt.VehicleType;
                stage = "complete";
                paid = receipt.Paid;
                method = receipt.PaymentCaption;
                amount = receipt.Amount;
                movement = receipt.Heading;
                status = receipt.Status;
                heading = "Thank you!";
                receiptReference = receipt.ReferenceText;
                visit = receipt.VisitText;
                help = receipt.ReferenceText + "\n" + (direction == "IN" ? "Entry recorded · Welcome. Park safely." : "Exit recorded · Have a safe journey.");
                art = "vehicle";
                clearAt = DateTime.UtcNow.AddSeconds(18);
                version++;
            }
        }

        /// <summary>
        /// Puts up the welcome screen and forgets any session, activity, QR and deadlines. The
        /// parking name falls back to a default when it is null or blank.
        /// </summary>
        internal void Idle(string parking)
        {
            lock (sync)
            {
                session = null;
                activity = null;
                activityDone = false;
                receiptReference = "";
                visit = "";
                direction = "";
                stage = "welcome";
                vehicleType = "";
                tagStatus = "";
                tagTone = "";
                movement = "";
                client = Bounded(string.IsNullOrWhiteSpace(parking) ? "ValreDex Parking" : parking);
                method = "SMART PARKING";
                amount = "Welcome";
                vehicle = "UPI · FASTag";
                status = "Your payment details will appear here.\nभुगतान की जानकारी यहाँ दिखेगी";
                heading = "Park easy. Pay easy.";
                help = "A smoother parking experience\nसुरक्षित सफ़र, आसान पार्किंग";
                art = "P";
                qr = null;
                paid = false;
                // Both deadlines go to default, so Snapshot has nothing to expire and the next
                // StartActivity is not blocked.
                expires = clearAt = default(DateTime);
                version++;
            }
        }

        /// <summary>
        /// Opens a payment session under the caller's id; a blank id is ignored before the lock is
        /// taken. For "upi" the screen waits for a QR, and any other method is shown as FASTag.
        /// </summary>
        internal void Begin(string id, string parking, string paymentMethod, string plate, string value)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            lock (sync)
            {
                // Vehicle details from the activity are kept only when the payment is for the
                // plate on screen and that screen has not expired. They must be copied out before
                // Idle overwrites vehicle and the tag fields.
                bool preserveActivity = string.Equals(vehicle, plate, StringComparison.OrdinalIgnoreCase)
                    && DateTime.UtcNow < clearAt;
                string preservedType = preserveActivity ? vehicleType : "";
                string preservedTag = preserveActivity ? tagStatus : "";
                string preservedTone = preserveActivity ? tagTone : "";
                string preservedDirection = preserveActivity ? direction : "";
                Idle(parking);
                vehicleType = preservedType;
                tagStatus = preservedTag;
                tagTone = preservedTone;
                direction = preservedDirection;
                stage = "request";
                session = id;
                method = paymentMethod == "upi" ? "UPI · SCAN & PAY" : "FASTag PAYMENT";
                decimal parsed;
                // The value is parsed with invariant culture and shown in Indian format, so
                // "1234.5" becomes "₹ 1,234.50"; an unparseable value leaves the amount blank.
                amount = decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) ? "₹ " + parsed.ToString("N2", CultureInfo.GetCultureInfo("en-IN")) : "";
                vehicle = plate;
                status = paymentMethod == "upi" ? "Preparing your QR…" : "Sending payment request…";
                heading = paymentMethod == "upi" ? "Getting your QR ready" : "FASTag payment";
                help = "Please wait a moment\nकृपया प्रतीक्षा करें";
                art = paymentMethod == "upi" ? "₹" : "FASTag";
                // A UPI screen has no deadline of its own until Status or End changes it. A FASTag
                // screen clears five minutes later if no status arrives.
                clearAt = paymentMethod == "upi" ? DateTime.MaxValue : DateTime.UtcNow.AddMinutes(5);
                version++;
            }
        }

        /// <summary>
        /// Applies a payment status only for the current session id. A received payment switches to
        /// the thank-you view and drops the QR. Otherwise the headings change only when no QR is
        /// showing, so a pending status keeps the scan headings in place.
        /// </summary>
        internal void Status(string id, string value, bool received, int clearAfter)
        {
            lock (sync)
            {
                if (session == null || session != id) return;
                status = value;
                stage = received ? "paid" : "pending";
                if (received)
                {
                    paid = true;
                    qr = null;
                    expires = default(DateTime);
                    heading = "Thank you!";
                    help = "Payment received\nभुगतान प्राप्त हुआ";
                    art = "✓";
                }
                else if (qr == null)
                {
                    heading = method.StartsWith("FASTag") ? "FASTag payment" : "Payment status";
                    help = "Please follow the operator’s instructions\nकृपया ऑपरेटर के निर्देश का पालन करें";
                }
                // clearAfter is in seconds: 10 clears the screen at the first Snapshot ten seconds
                // later, while zero or less keeps it until End or another Status.
                clearAt = clearAfter > 0 ? DateTime.UtcNow.AddSeconds(clearAfter) : DateTime.MaxValue;
                version++;
            }
        }

        /// <summary>
        /// Shows a QR for the current session until its expiry. It is refused after payment, when
        /// already expired, when empty, or when longer than 180000 characters; an accepted QR
        /// removes any deadline and moves the stage to "qr".
        /// </summary>
        internal void Qr(string id, string png, DateTime expiry)
        {
            lock (sync)
            {
                if (session == null || session != id || paid || expiry <= DateTime.UtcNow || string.IsNullOrEmpty(png) || png.Length > 180000) return;
                // Polling repeatedly encodes the same UPI intent into a new PNG.
                // Do not re-render the browser for that same QR; TV flicker is
                // visible even when valid base64 data is unchanged.
                if (qr == png && Math.Abs((expires - expiry).TotalMilliseconds) < 1500) return;
                // Reached only for new text or a moved expiry. Identical text whose expiry differs
                // by 1.2 seconds is skipped above, while a 2-second difference lands here and
                // bumps the version.
                qr = png;
                expires = expiry;
                clearAt = DateTime.MaxValue;
                stage = "qr";
                heading = "Scan to pay";
                help = "Use any UPI app · किसी भी UPI ऐप से स्कैन करें";
                status = "Check the amount, then scan to pay.\nराशि जाँचकर भुगतान करें";
                version++;
            }
        }

        /// <summary>
        /// Removes the current session's QR but leaves its headings and deadline as they are.
        /// </summary>
        internal void HideQr(string id)
        {
            lock (sync)
            {
                if (session == null || session != id || qr == null) return;
                qr = null;
                expires = default(DateTime);
                version++;
            }
        }

        /// Cancel the exact in-flight request. A newer request has a different
        /// identifier and therefore cannot be cleared by an older operator.
        internal void End(string id)
        {
            lock (sync) if (session != null && session == id) Idle(client);
        }

        /// <summary>
        /// Builds the JSON the screen renders and returns its ETag through etag. Before
        /// serialising, it idles a session or activity whose clearAt has passed and swaps an
        /// expired QR for a "QR expired" message, so stale screens clear on the next poll without
        /// any other call.
        /// </summary>
        internal string Snapshot(out string etag)
        {
            lock (sync)
            {
                // An abandoned UPI/FASTag screen must not hide the customer
                // screen during the next vehicle visit.
                if ((session != null || activity != null) && DateTime.UtcNow >= clearAt) Idle(client);
                // QR expiry changes only the QR text; the session itself stays until its own
                // clearAt.
                if (qr != null && DateTime.UtcNow >= expires)
                {
                    qr = null;
                    heading = "QR expired";
                    help = "Please ask the operator for a fresh QR";
                    status = "QR expired";
                    version++;
                }
                Newtonsoft.Json.Linq.JObject branding = CustomerBranding.Snapshot(session == null && activity == null);
                // The ETag joins the state version and the branding revision inside double quotes:
                // version 42 and revision 7 give "42-7" quoted, so a change on either side yields
                // a new tag.
                etag = "\"" + version.ToString(CultureInfo.InvariantCulture) + "-" + (string)branding["revision"] + "\"";
                string clientLogo = (string)branding["clientLogo"];
                string tariff = (string)branding["tariff"];
                string tariffPage = (string)branding["tariffPage"];
                string tariffStatus = (string)branding["tariffStatus"];
                // Remaining QR lifetime in milliseconds, clamped at zero and zero when no QR is
                // shown; 30 seconds left gives 30000.
                int ttl = qr == null ? 0 : Math.Max(0, (int)(expires - DateTime.UtcNow).TotalMilliseconds);
                // complete reports paid, visitLine carries visit, and activity and idle are
                // booleans derived from which of session and activity are set.
                return Newtonsoft.Json.JsonConvert.SerializeObject(new {
                    clientLogo, tariff, tariffPage, tariffStatus,
                    client, method, amount, vehicle, status,
                    heading, help, art, qr, direction,
                    stage, complete = paid, vehicleType, tagStatus, tagTone,
                    movement,
                    receiptReference, visitLine = visit,
                    activity = activity != null, idle = session == null && activity == null, ttlMs = ttl
                });
            }
        }
    }

    /// <summary>
    /// Process-wide entry point for the customer screen: one shared state, a cast controller
    /// created on demand, and a cache of the last QR image's PNG text.
    /// </summary>
    internal static class CustomerTv
    {
        internal static readonly TvDisplayState State = new TvDisplayState();
        private static TvCastController controller;
        internal static readonly bool CastAvailable = false;
        internal static readonly bool LanAvailable = true;
        /// <summary>
        /// lastImage and lastPng cache the last QR conversion by object reference; Stop clears
        /// them.
        /// </summary>
        private static Image lastImage;
        private static string lastPng;

        /// <summary>
        /// Sets up branding and the welcome state with the configured parking name before the LAN
        /// and browser parts start. When the owner closes, the screen returns to welcome and any
        /// controller is disposed.
        /// </summary>
        internal static void Initialize(Form owner)
        {
            CustomerBranding.Initialize(owner);
            State.Idle(GlobalData.ParkingName);
            TvLan.Initialize(owner);
            TvBrowser.Initialize(owner);
            owner.FormClosed += delegate { State.Idle(GlobalData.ParkingName); Stop(); };
        }

        /// <summary>
        /// Encodes the bitmap to a PNG data URL only when a different Image instance arrives.
        /// Passing the same instance again reuses the cached string, and its identical text lets
        /// State.Qr skip the update; a null image is ignored.
        /// </summary>
        internal static void Qr(string id, Image image, DateTime expiry)
        {
            if (image == null) return;
            // Keep the already-assigned base64 string across polls. Rebuilding
            // and reassigning it caused the browser image to re-render.
            if (!ReferenceEquals(lastImage, image))
            {
                using (MemoryStream stream = new MemoryStream()) { image.Save(stream, ImageFormat.Png); lastPng = "data:image/png;base64," + Convert.ToBase64String(stream.ToArray()); lastImage = image; }
            }
            State.Qr(id, lastPng, expiry);
        }

        /// <summary>
        /// Disposes any cast controller and forgets the cached QR, so the next Qr call re-encodes
        /// even the same image.
        /// </summary>
        internal static void Stop() { controller?.Dispose(); controller = null; lastImage = null; lastPng = null; }

        internal static void Configure(Form owner) { TvBrowser.Choose(owner); }

        /// Search for Google Cast TVs and connect/disconnect from the main app.
        internal static void ConfigureCast(Form owner)
        {
            // Modal dialog for finding and connecting TVs. The controller it creates lives in the
            // static field, so a connection outlives the dialog until Disconnect or Stop.
            using (Form dialog = new Form { Text = "ValreDex · Connect TV", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(560, 310), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            {
                Label heading = new Label { Text = "Connect your Mi / Google TV", Location = new Point(24, 22), Size = new Size(510, 34), Font = new Font("Segoe UI", 19f, FontStyle.Bold) };
                Label help = new Label { Text = "Keep the TV on and connected to the same router / LAN.\nWelcome, UPI QR and FASTag status appear automatically on TV.", Location = new Point(24, 64), Size = new Size(510, 48) };
                ComboBox choices = new ComboBox { Location = new Point(24, 126), Size = new Size(510, 30), DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Name" };
                Label status = new Label { Text = "Searching for Cast-enabled TVs…", Location = new Point(24, 170), Size = new Size(510, 64) };
                Button scan = new Button { Text = "Search again", Location = new Point(24, 250), Size = new Size(142, 38) };
                Button disconnect = new Button { Text = "Disconnect TV", Location = new Point(177, 250), Size = new Size(166, 38) };
                Button connect = new Button { Text = "Connect TV", Location = new Point(354, 250), Size = new Size(180, 38), Enabled = false };
                dialog.Controls.AddRange(new Control[] { heading, help, choices, status, scan, disconnect, connect });
                LightTheme.Apply(dialog);
                // Rebuilds the TV list through BeginInvoke on the dialog's UI thread, so it can be
                // raised from the controller's Changed event. It does nothing once the dialog is
                // disposed or before its handle exists.
                Action update = () => {
                    if (dialog.IsDisposed || !dialog.IsHandleCreated) return;
                    dialog.BeginInvoke(new Action(() => {
                        if (dialog.IsDisposed) return;
                        // The selected TV's Id is saved before the list is cleared and reselected
                        // afterwards, so a refresh keeps the choice. With no prior choice and
                        // exactly one TV, that TV is picked.
                        string selected = (choices.SelectedItem as TvSink)?.Id;
                        choices.Items.Clear();
                        foreach (TvSink sink in controller?.Sinks ?? new TvSink[0]) choices.Items.Add(sink);
                        for (int i = 0; i < choices.Items.Count; i++) if (((TvSink)choices.Items[i]).Id == selected) choices.SelectedIndex = i;
                        if (choices.SelectedIndex < 0 && choices.Items.Count == 1) choices.SelectedIndex = 0;
                        connect.Enabled = (choices.SelectedItem as TvSink)?.CanMirror == true;
                        status.Text = controller?.Status ?? "Disconnected";
                    }));
                };
                // Disables the scan button while it runs and replaces a closed controller. The
                // handler is detached, then attached, so it is registered once; any failure shows
                // its message and drops the controller, so the next search starts fresh.
                Func<System.Threading.Tasks.Task> search = async () => {
                    scan.Enabled = false;
                    try {
                        if (controller != null && controller.Closed) { controller.Dispose(); controller = null; }
                        // This dialog's handler is attached to a controller kept from an earlier
                        // dialog as well, once.
                        if (controller == null) controller = new TvCastController(State);
                        controller.Changed -= update; controller.Changed += update;
                        await controller.Start(); update();
                    } catch (Exception ex) { if (!dialog.IsDisposed) status.Text = ex.Message; controller?.Dispose(); controller = null; }
                    finally { if (!dialog.IsDisposed) scan.Enabled = true; }
                };
                // The search runs once when the dialog appears and again on each "Search again"
                // click.
                dialog.Shown += async delegate { await search(); };
                scan.Click += async delegate { await search(); };
                choices.SelectedIndexChanged += delegate { connect.Enabled = (choices.SelectedItem as TvSink)?.CanMirror == true; };
                // Connect uses the shared controller and shows its errors in the status label.
                // Afterwards the button's state again follows the current selection.
                connect.Click += async delegate {
                    TvSink sink = choices.SelectedItem as TvSink; if (sink == null) return;
                    connect.Enabled = false; status.Text = "Connecting to " + sink.Name + "…";
                    try { await controller.Connect(sink); update(); } catch (Exception ex) { status.Text = ex.Message; }
                    finally { if (!dialog.IsDisposed) connect.Enabled = (choices.SelectedItem as TvSink)?.CanMirror == true; }
                };
                // Disconnect only stops casting; the display state and the other display paths are
                // left untouched.
                disconnect.Click += delegate {
                    Stop();
                    choices.Items.Clear();
                    connect.Enabled = false;
                    status.Text = "TV disconnected. The local second display keeps working.";
                };
                // Closing detaches this dialog's handler from the surviving controller, so it no
                // longer refreshes disposed controls.
                dialog.FormClosed += delegate { if (controller != null) controller.Changed -= update; };
                dialog.ShowDialog(owner);
            }
        }
    }

    /// <summary>
    /// One TV reported by the controller and listed by Name in the dialog.
    /// </summary>
    internal sealed class TvSink
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Session { get; set; }
        /// <summary>
        /// True only for Ids starting with "cast:" under an ordinal, case-sensitive match;
        /// "cast:1a" qualifies, while a null Id does not.
        /// </summary>
        internal bool CanMirror { get { return Id != null && Id.StartsWith("cast:", StringComparison.Ordinal); } }
    }
}
