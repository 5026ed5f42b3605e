/*
 * Runs the UPI step of a vehicle OUT: the operator's dialog asks the server to create or look up
 * the payment, checks the receipt against the attempt, and then either completes the OUT, shows
 * the QR or ends as not paid. The QR is not drawn locally. A hidden WebView2 opens the
 * server-supplied checkout page, and a script injected into it posts JSON messages (or is polled
 * by ReadFrames) that ApplyQr checks, decodes and shows, also forwarding it to CustomerDisplay. A
 * one-second timer drives the countdown, expiry through UpiQrExpiry, and the periodic status
 * checks. Shared flags (busy, finished, allowQr) stop re-entrant checks, end all work after a
 * terminal outcome and decide whether page messages may change the QR. Work starts only once the
 * form is shown, and closing cancels outstanding requests and disposes the browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static DrabeVio.RequestModals;
using DrabeVio.Utils;
using ValreDex.Utils;

namespace ValreDex.Payments
{
    internal sealed class UpiPaymentForm : Form
    {
        /// <summary>
        /// One environment task shared by every instance; WarmEnvironment replaces it only when it
        /// is missing or finished with a null result, so a failed creation is retried on the next
        /// request.
        /// </summary>
        private static Task<CoreWebView2Environment> sharedEnvironment;

        private readonly PaymentAttempt attempt;
        private readonly PaymentClient client = new PaymentClient(null);
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, so the async Tick handler can touch
        /// controls directly, but its awaits let further ticks and clicks run in between.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
        private readonly PictureBox qr = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
        private readonly Label status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true };
        private readonly Label countdown = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        private readonly Button retry = new Button { Text = "Check payment", Dock = DockStyle.Fill };
        private readonly Button refresh = new Button { Text = "Refresh QR", Dock = DockStyle.Fill, Enabled = false };
        private readonly Button closePayment = new Button { Name = "CancelUpiPayment", Text = "Close", Dock = DockStyle.Fill };
        private readonly TableLayoutPanel layout;
        private readonly Label qrHint;
        /// <summary>
        /// Substituted into the injected script; ApplyQr drops any message whose session field
        /// differs, so only messages from this form's own script can change the QR.
        /// </summary>
        private readonly string bridgeId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Key passed to every CustomerDisplay call so the customer-facing screen is tied to this
        /// dialog.
        /// </summary>
        private readonly string customerSession = Guid.NewGuid().ToString("N");
        private WebView2 browser;
        /// <summary>
        /// Frames are added on FrameCreated and removed on Destroyed; ReadFrames iterates a copy
        /// because these events can change the list while a script call is awaited.
        /// </summary>
        private readonly List<CoreWebView2Frame> checkoutFrames = new List<CoreWebView2Frame>();
        private string qrScript;
        /// <summary>
        /// Set while ReadFrames runs, so a tick that arrives during its awaits does not start a
        /// second pass over the frames.
        /// </summary>
        private bool readingFrames;
        /// <summary>
        /// busy marks a Check in progress; created means a receipt was validated, so later checks
        /// ask for status instead of creating; finished is terminal and makes every handler return;
        /// allowQr gates page messages; checkoutNavigated makes the checkout load only once.
        /// </summary>
        private bool busy, created, finished, allowQr, checkoutNavigated;
        /// <summary>
        /// Cached initialisation task; see EnsureBrowserReady for when it is replaced.
        /// </summary>
        private Task<bool> browserReady;
        /// <summary>
        /// Started only on Shown outside preview mode; TraceStage writes nothing unless it is
        /// running, and logs its elapsed milliseconds with each stage.
        /// </summary>
        private readonly Stopwatch preparation = new Stopwatch();
        /// <summary>
        /// Whether a QR has appeared since the checkout loaded or was refreshed; it drives the
        /// one-time "qr-visible" trace and the single automatic reload.
        /// </summary>
        private bool firstQr;
        /// <summary>
        /// Set when the whole checkout, not just one QR, has expired (from the server or the page).
        /// It is only ever OR-ed in, and once set it keeps Refresh QR disabled.
        /// </summary>
        private bool checkoutExpired;
        private readonly UpiQrExpiry expiry = new UpiQrExpiry();
        /// <summary>
        /// Cleared at the start of every Check and set only by a pending receipt; the Refresh QR
        /// handler reloads the page only if its own Check left this true.
        /// </summary>
        private bool lastReceiptAllowsRefresh;
        /// <summary>
        /// Counts reloads made without the operator; Check allows one, and only while it is still
        /// zero.
        /// </summary>
        private int automaticReloads;
        private DateTime checkoutStarted;
        /// <summary>
        /// default(DateTime) means the server has not yet given a remaining time; once set, it only
        /// moves earlier.
        /// </summary>
        private DateTime checkoutDeadline;
        private DateTime nextStatusCheck;
        /// <summary>
        /// Consecutive retryable failures, capped at 5; it is the exponent of the retry back-off
        /// and is reset by any validated receipt.
        /// </summary>
        private int connectionFailures;
        /// <summary>
        /// Data URI of the QR now decoded into the PictureBox, so an unchanged image is not decoded
        /// again; cleared on every navigation start.
        /// </summary>
        private string lastImage;
        /// <summary>
        /// Last health summary written to the log, so only changes are appended.
        /// </summary>
        private string lastQrHealth;
        /// <summary>
        /// True when the dialog reopens an existing attempt: it never creates a payment and may
        /// discard one that was never sent.
        /// </summary>
        private readonly bool resumeOnly;

        /// <summary>
        /// Non-null only after Complete returned error code 200; it decides the dialog result and
        /// whether closing ends the customer display session.
        /// </summary>
        public CommonResponse CompletedResponse { get; private set; }
        public PaymentAttempt Attempt => attempt;

        public UpiPaymentForm(PaymentAttempt payment) : this(payment, false) { }

        /// <summary>
        /// Builds the layout and wires every event; no network or browser work starts until Shown.
        /// </summary>
        public UpiPaymentForm(PaymentAttempt payment, bool checkExistingOnly)
        {
            resumeOnly = checkExistingOnly;
            attempt = payment;
            Text = "ValreDex · UPI payment";
            StartPosition = FormStartPosition.Manual;
            Size = new Size(520, 720);
            MinimumSize = new Size(360, 420);
            MaximizeBox = true;
            BackColor = LightTheme.Canvas;
            ForeColor = LightTheme.Ink;
            Font = new Font("Segoe UI", 10F);

            qrHint = new Label
            {
                Text = "Preparing your QR…\nPlease wait a moment",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = LightTheme.Muted,
                BackColor = Color.White,
                Font = new Font("Segoe UI", 11F)
            };
            layout = new TableLayoutPanel
            {
                Name = "UpiPaymentLayout",
                Dock = DockStyle.Fill,
                Padding = new Padding(16),
                ColumnCount = 1,
                RowCount = 8,
                BackColor = LightTheme.Canvas
            };
            // A negative height marks the single percent row that holds the QR card. This row
            // order must match both arrays in LayoutForHeight, which change heights by index.
            foreach (var height in new[] { 34, 52, 26, -1, 24, 48, 44, 42 })
                layout.RowStyles.Add(height < 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, height));
            layout.Controls.Add(new PictureBox
            {
                Image = LightTheme.Wordmark,
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom
            }, 0, 0);
            layout.Controls.Add(new Label
            {
                Text = "₹ " + payment.Out.amount,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 28, FontStyle.Bold)
            }, 0, 1);
            layout.Controls.Add(new Label
            {
                Text = payment.Out.vehicle_number + "  ·  Scan & pay with UPI",
                UseMnemonic = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = LightTheme.Muted
            }, 0, 2);
            // The card stacks the hint label and the QR picture in the same space; the picture is
            // brought to the front but starts hidden.
            var qrCard = new SurfaceCard
            {
                Name = "PaymentQrCard",
                Dock = DockStyle.Fill,
                Padding = new Padding(10),
                Margin = new Padding(28, 5, 28, 5)
            };
            qrCard.Controls.Add(qrHint);
            qrCard.Controls.Add(qr);
            qr.BringToFront();
            qr.Visible = false;
            // Keeps exactly one of the two visible: every show or hide of the QR flips the hint
            // the other way.
            qr.VisibleChanged += delegate { qrHint.Visible = !qr.Visible; };
            layout.Controls.Add(qrCard, 0, 3);
            layout.Controls.Add(countdown, 0, 4);
            layout.Controls.Add(status, 0, 5);
            countdown.ForeColor = Color.FromArgb(21, 143, 84);
            countdown.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            status.ForeColor = LightTheme.Muted;
            status.Font = new Font("Segoe UI", 9F);
            var actions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty
            };
            for (var index = 0; index < 3; index++)
                actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3333F));
            actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            actions.Controls.Add(refresh, 0, 0);
            actions.Controls.Add(retry, 1, 0);
            actions.Controls.Add(closePayment, 2, 0);
            layout.Controls.Add(actions, 0, 6);
            layout.Controls.Add(new Label
            {
                Text = "OUT saves after payment confirmation. Closing keeps this payment pending.\nReference: " + attempt.Id,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 8F),
                ForeColor = LightTheme.Muted
            }, 0, 7);
            Controls.Add(layout);
            LightTheme.Apply(this);
            Tag = "modern-ui";
            // Set after LightTheme.Apply so these colours and fonts are the ones left on the
            // controls.
            layout.BackColor = LightTheme.Canvas;
            countdown.ForeColor = Color.FromArgb(21, 143, 84);
            status.ForeColor = LightTheme.Muted;
            refresh.BackColor = Color.FromArgb(235, 229, 250);
            refresh.ForeColor = LightTheme.MenuColor("upi");
            closePayment.BackColor = Color.White;
            closePayment.ForeColor = LightTheme.Muted;
            retry.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            refresh.Font = closePayment.Font = new Font("Segoe UI", 9F);
            // Escape goes through the same Close click handler, so it gets the same dialog result.
            CancelButton = closePayment;
            closePayment.Click += delegate
            {
                // Closing before completion gives Cancel; the attempt stays pending, as the footer
                // text tells the operator.
                DialogResult = CompletedResponse == null ? DialogResult.Cancel : DialogResult.OK;
                Close();
            };
            SizeChanged += delegate { LayoutForHeight(); };
            // Fits the dialog onto the owner's screen and, when possible, over the owner window.
            Load += delegate { FitToPage(Screen.FromControl(Owner ?? this).WorkingArea, Owner == null ? Rectangle.Empty : Owner.Bounds); };
            // In preview mode no timing, customer display or browser warm-up happens, but the
            // first Check still runs. Outside preview mode the browser starts initialising here so
            // it is ready by the time a pending receipt arrives.
            Shown += async delegate
            {
                if (!GlobalData.PreviewOnly)
                {
                    preparation.Start();
                    TraceStage("opened");
                    CustomerDisplay.Begin(customerSession, "upi", attempt.Out.vehicle_number, attempt.Out.amount);
                    EnsureBrowserReady();
                }
                await Check(!resumeOnly);
            };
            // Creates the payment only if no receipt has been validated yet and the form was not
            // opened for an existing attempt; otherwise it asks for status.
            retry.Click += async delegate { await Check(!created && !resumeOnly); };
            // First re-checks the server, then reloads the same checkout page only when the
            // payment is still pending, the whole checkout has not expired and the browser is on a
            // provider page. No new payment is created.
            refresh.Click += async delegate
            {
                try
                {
                    await Check(false);
                    if (!finished && lastReceiptAllowsRefresh && !checkoutExpired && attempt.State == "pending" && browser?.CoreWebView2 != null && browser.Source != null && PaymentRules.ProviderPage(browser.Source.AbsoluteUri))
                    {
                        // Restarts the QR timing, allows page messages again and clears firstQr,
                        // so the reloaded page counts as a new first QR.
                        expiry.ResetForVerifiedRefresh();
                        allowQr = true;
                        firstQr = false;
                        countdown.Text = "";
                        countdown.ForeColor = Color.FromArgb(21, 143, 84);
                        qrHint.Text = "Preparing your QR…\nPlease wait a moment";
                        status.Text = "Refreshing the same payment QR…";
                        status.ForeColor = LightTheme.Muted;
                        checkoutStarted = DateTime.UtcNow;
                        browser.CoreWebView2.Reload();
                        timer.Start();
                    }
                }
                catch
                {
                    // Only exceptions raised directly here reach this point, such as the reload
                    // call; Check handles its own.
                    if (!finished) ConnectionFailure("QR could not refresh. Check the same payment again.");
                }
            };
            // Each tick first applies due expiry, then polls frames for a QR, then either keeps
            // checking an expired QR's payment status or updates the countdown and schedules
            // normal checks.
            timer.Tick += async delegate
            {
                if (finished) return;
                if (expiry.IsDue(DateTime.UtcNow, checkoutDeadline))
                    ExpireQr(checkoutDeadline != default(DateTime) && DateTime.UtcNow >= checkoutDeadline);
                if (!expiry.Expired)
                    await ReadFrames();
                if (finished) return;
                if (expiry.Expired)
                {
                    countdown.Text = "QR expired";
                    // After expiry, checks run as soon as the expiry tracker asks for an immediate
                    // one, or when nextStatusCheck is reached.
                    if (!busy
                        && (expiry.ImmediateCheckPending || DateTime.UtcNow >= nextStatusCheck))
                        await Check(false, true);
                    return;
                }
                var remaining = expiry.Remaining(DateTime.UtcNow);
                // For example, 125 seconds left shows "QR valid for 02:05"; zero or less shows
                // nothing.
                countdown.Text = remaining > 0 ? "QR valid for " + TimeSpan.FromSeconds(remaining).ToString(@"mm\:ss") : "";
                // A QR whose time has run out is hidden even before expiry is formally marked.
                if (remaining == 0) HideQr();
                if (!busy && DateTime.UtcNow >= nextStatusCheck)
                    await Check(!created && !resumeOnly, true);
            };
            // finished is set before cancelling, so awaits that resume after cancellation return
            // instead of updating disposed controls. The customer display is ended only when
            // payment did not complete.
            FormClosed += delegate
            {
                if (CompletedResponse == null) CustomerDisplay.End(customerSession);
                finished = true;
                timer.Stop();
                cancellation.Cancel();
                timer.Dispose();
                browser?.Dispose();
                qr.Image?.Dispose();
                cancellation.Dispose();
                // Exceptions from discarding the attempt are ignored so closing always completes.
                try { PendingPayments.DiscardUnsent(attempt); } catch { }
            };
        }

        /// <summary>
        /// Centres the dialog inside the overlap of the screen's working area and the owner,
        /// falling back to the whole working area if that overlap is smaller than 360×420. Example:
        /// a 1920×1040 working area and no owner becomes 1904×1024 at (8,8) after the 8-pixel
        /// inset, so the 520×720 dialog lands at (700,160).
        /// </summary>
        internal void FitToPage(Rectangle workingArea, Rectangle ownerBounds)
        {
            var visible = ownerBounds.IsEmpty ? workingArea : Rectangle.Intersect(workingArea, ownerBounds);
            if (visible.Width < 360 || visible.Height < 420)
                visible = workingArea;
            visible.Inflate(-8, -8);
            // Math.Max keeps both sizes at least 1 even if the inset area is empty.
            var width = Math.Max(1, Math.Min(520, visible.Width));
            var height = Math.Max(1, Math.Min(720, visible.Height));
            // The minimum size is lowered on small screens; otherwise it would stop the computed
            // Bounds from taking effect.
            MinimumSize = new Size(Math.Min(360, width), Math.Min(420, height));
            Bounds = new Rectangle(
                visible.Left + (visible.Width - width) / 2,
                visible.Top + (visible.Height - height) / 2,
                width,
                height);
            LayoutForHeight();
        }

        /// <summary>
        /// Switches to tighter padding and row heights when the client area is under 560 pixels
        /// high; the percent row (-1) is skipped, so the QR card takes whatever height is left.
        /// </summary>
        private void LayoutForHeight()
        {
            // Returns when the layout has not been built yet.
            if (layout == null) return;
            var compact = ClientSize.Height < 560;
            layout.Padding = new Padding(compact ? 12 : 16);
            var heights = compact
                ? new[] { 24, 38, 22, -1, 20, 44, 40, 38 }
                : new[] { 34, 52, 26, -1, 24, 48, 44, 42 };
            for (var index = 0; index < heights.Length; index++)
                if (heights[index] >= 0) layout.RowStyles[index].Height = heights[index];
        }

        /// <summary>
        /// One round trip to the server. It validates the receipt, saves the attempt's state and
        /// then acts on the status: verified completes the OUT, pending shows or keeps the QR,
        /// failed/expired/creation_failed ends the dialog as not paid, and any other status waits
        /// for a manual check.
        /// </summary>
        async Task Check(bool create, bool automatic = false)
        {
            // Also blocks overlapping calls from the timer and the buttons, since each of them
            // awaits Check.
            if (busy || finished) return;
            var wasExpired = expiry.Expired;
            // If the QR was already expired on entry, this check is reported to the expiry tracker
            // now; the pending and error paths report it later only when expiry happened during
            // this call.
            if (wasExpired) expiry.CheckedExpiredPayment();
            lastReceiptAllowsRefresh = false;
            busy = true;
            retry.Enabled = false;
            refresh.Enabled = false;
            try
            {
                // When resuming, a true result from DiscardUnsent is treated as "no UPI request
                // was sent", so the dialog ends and sends the operator back to choose a method.
                if (resumeOnly && PendingPayments.DiscardUnsent(attempt))
                {
                    finished = true;
                    timer.Stop();
                    allowQr = false;
                    HideQr();
                    qrHint.Text = "UPI was not started\nChoose another payment method";
                    countdown.Text = "No UPI request sent";
                    status.Text = "Close this window to continue with Cash, UPI or FASTag.";
                    closePayment.Text = "Choose payment";
                    return;
                }
                // Automatic checks after expiry keep the current expired message instead of
                // replacing it with "Checking payment…".
                status.Text = create ? "Preparing your UPI QR…" : (!automatic || !expiry.Expired) ? "Checking payment…" : status.Text;
                var receipt = create
                    ? await client.Create(attempt, cancellation.Token)
                    : await client.Status(attempt, cancellation.Token);
                // The form can close while the request is awaited; finished is then already set.
                if (finished) return;
                if (create) TraceStage("server-ready");
                // Both identifiers must equal the attempt id, the currency must be INR and the
                // amount must equal the normalised OUT amount. A mismatch throws an exception that
                // is not retryable, so automatic checks stop.
                if (receipt == null || receipt.order_id != attempt.Id || receipt.reference_id != attempt.Id
                    || receipt.currency != "INR" || receipt.amount != PaymentRules.Amount(attempt.Out.amount))
                    throw new InvalidOperationException("Payment details do not match. Contact support with this reference.");
                created = true;
                connectionFailures = 0;
                // The latest server status is saved before branching, so a crash afterwards leaves
                // the pending record current.
                attempt.State = receipt.status;
                PendingPayments.Save(attempt);
                if (PaymentRules.Verified(receipt, attempt))
                {
                    // The provider payment id is saved before Complete is called; if Complete
                    // fails, ConnectionFailure sees it and shows "payment received" instead of
                    // offering a new payment.
                    attempt.ProviderPaymentId = receipt.payment_id;
                    PendingPayments.Save(attempt);
                    allowQr = false;
                    HideQr();
                    timer.Stop();
                    qrHint.Text = "Payment received\n₹ " + attempt.Out.amount;
                    countdown.Text = "Payment received";
                    countdown.ForeColor = Color.FromArgb(21, 143, 84);
                    status.Text = "Payment received. Saving Vehicle OUT…";
                    status.ForeColor = Color.FromArgb(21, 143, 84);
                    CustomerDisplay.Status(customerSession, "Payment received\nSaving Vehicle OUT…", true, 20);
                    var response = await client.Complete(attempt, cancellation.Token);
                    if (finished) return;
                    // Anything other than a response with error code 200 counts as not saved; the
                    // exception lands in the generic catch, where the saved payment id keeps the
                    // received view.
                    if (response == null || response.response?.error_code != 200)
                        throw new InvalidOperationException("Payment received; OUT is awaiting confirmation. Retry this reference without paying again.");
                    CompletedResponse = response;
                    CustomerDisplay.Status(customerSession, "Payment received · Thank you!\nभुगतान प्राप्त हुआ · धन्यवाद", true, 12);
                    // The pending record is removed only after the OUT is confirmed.
                    PendingPayments.Remove(attempt);
                    finished = true;
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                if (receipt.status == "pending")
                {
                    checkoutExpired |= receipt.checkout_expired;
                    if (receipt.checkout_remaining_seconds.HasValue)
                    {
                        // The server's remaining time is clamped to 0–900 seconds, and the
                        // deadline only moves earlier. Example: 1200 becomes 900 (now + 15 min); a
                        // later 300 replaces it with now + 5 min, but a later 600 would not.
                        var serverRemaining = Math.Max(0, Math.Min(900, receipt.checkout_remaining_seconds.Value));
                        var serverDeadline = DateTime.UtcNow.AddSeconds(serverRemaining);
                        if (checkoutDeadline == default(DateTime)
                            || serverDeadline < checkoutDeadline)
                            checkoutDeadline = serverDeadline;
                        // A server remaining time of zero marks the whole checkout expired, which
                        // disables refresh.
                        checkoutExpired |= serverRemaining == 0;
                    }
                    if (checkoutExpired || expiry.IsDue(DateTime.UtcNow, checkoutDeadline))
                        ExpireQr(checkoutExpired);
                    if (expiry.Expired)
                    {
                        if (!wasExpired) expiry.CheckedExpiredPayment();
                        // After a QR expiry the same checkout can still be refreshed unless the
                        // whole checkout has expired.
                        lastReceiptAllowsRefresh = !checkoutExpired;
                        refresh.Enabled = lastReceiptAllowsRefresh;
                        ShowExpiredPending();
                        nextStatusCheck = DateTime.UtcNow.AddSeconds(2);
                        timer.Start();
                    }
                    else
                    {
                        lastReceiptAllowsRefresh = true;
                        nextStatusCheck = DateTime.UtcNow.AddSeconds(2);
                        allowQr = true;
                        status.ForeColor = LightTheme.Muted;
                        if (!qr.Visible) CustomerDisplay.Status(customerSession, "Preparing UPI QR…\nकृपया प्रतीक्षा करें", false, 0);
                        // Once 30 seconds pass since the checkout loaded without a visible QR, the
                        // text changes to suggest refreshing or checking.
                        status.Text = (qr.Visible || checkoutStarted == default(DateTime)
                            || (DateTime.UtcNow - checkoutStarted).TotalSeconds <= 30)
                            ? "Scan the QR with any UPI app. Waiting for payment…"
                            : "QR could not be displayed. Use Refresh QR to reload this same payment, or Check payment if already paid.";
                        // Navigates only on the first pending receipt; later calls just
                        // re-validate the address.
                        await PrepareCheckout(receipt.checkout_url);
                        // One automatic reload is allowed when no QR has appeared 12 seconds after
                        // loading. Resetting checkoutStarted restarts both the 12-second and the
                        // 30-second measures.
                        if (!finished && !checkoutExpired && !firstQr && automaticReloads == 0
                            && browser?.CoreWebView2 != null
                            && checkoutStarted != default(DateTime)
                            && (DateTime.UtcNow - checkoutStarted).TotalSeconds > 12)
                        {
                            automaticReloads++;
                            checkoutStarted = DateTime.UtcNow;
                            TraceStage("same-checkout-retry");
                            browser.CoreWebView2.Reload();
                        }
                        if (finished) return;
                        refresh.Enabled = true;
                        timer.Start();
                    }
                }
                else if (receipt.status == "failed" || receipt.status == "expired" || receipt.status == "creation_failed")
                {
                    allowQr = false;
                    HideQr();
                    timer.Stop();
                    PendingPayments.Remove(attempt);
                    var notPaidTitle = receipt.status == "expired" ? "QR expired · Not paid" : "Payment failed";
                    qrHint.Text = notPaidTitle + "\nChoose another payment method";
                    countdown.Text = notPaidTitle;
                    countdown.ForeColor = Color.FromArgb(185, 28, 28);
                    status.Text = "Server confirms no completed payment. Choose payment to continue with Cash or FASTag.";
                    closePayment.Text = "Choose payment";
                    status.ForeColor = Color.FromArgb(185, 28, 28);
                    CustomerDisplay.Status(customerSession, "Payment not completed\nPlease speak to the operator", false, 30);
                    finished = true;
                    retry.Text = "Not paid";
                }
                else
                {
                    // Any other status stops the timer, so nothing is checked automatically; the
                    // Retry button stays enabled because finished is not set.
                    allowQr = false;
                    HideQr();
                    timer.Stop();
                    if (expiry.Expired)
                        ShowExpiredPending();
                    else
                    {
                        qrHint.Text = "Payment confirmation pending\nCheck this payment again";
                        status.Text = "Payment is still being prepared. Check again; do not create another payment.";
                    }
                }
            }
            catch (OperationCanceledException)
            {
                if (!finished)
                {
                    if (!wasExpired && expiry.Expired) expiry.CheckedExpiredPayment();
                    ConnectionFailure("Connection timed out. Payment is not confirmed yet.");
                }
            }
            catch (Exception exception)
            {
                if (!finished)
                {
                    if (!wasExpired && expiry.Expired) expiry.CheckedExpiredPayment();
                    // Only HTTP errors and service errors marked retryable keep the timer running;
                    // any other message, such as a receipt mismatch, stops automatic checks.
                    ConnectionFailure(exception.Message, exception is HttpRequestException
                        || exception is PaymentServiceException service && service.Retryable);
                }
            }
            finally
            {
                busy = false;
                // The form may already be disposed after Close on the completion path.
                if (!IsDisposed) retry.Enabled = !finished;
            }
        }

        /// <summary>
        /// Marks the current QR expired; wholeCheckout also marks the whole checkout expired. If
        /// the tracker was already expired, it only disables Refresh when the whole checkout has
        /// now expired.
        /// </summary>
        private void ExpireQr(bool wholeCheckout = false)
        {
            checkoutExpired |= wholeCheckout;
            if (!expiry.MarkExpired())
            {
                if (checkoutExpired) refresh.Enabled = false;
                return;
            }
            allowQr = false;
            HideQr();
            refresh.Enabled = false;
            qrHint.Text = "QR expired\nDo not scan this QR";
            countdown.Text = "QR expired";
            countdown.ForeColor = Color.FromArgb(180, 83, 9);
            status.Text = "QR expired. Checking the final payment status…";
            status.ForeColor = Color.FromArgb(180, 83, 9);
            CustomerDisplay.Status(customerSession, "QR expired\nChecking payment status", false, 0);
            // MinValue makes the next tick check the status at once.
            nextStatusCheck = DateTime.MinValue;
            timer.Start();
        }

        private void ShowExpiredPending()
        {
            allowQr = false;
            HideQr();
            qrHint.Text = "QR expired\nPayment confirmation pending";
            countdown.Text = "QR expired";
            countdown.ForeColor = Color.FromArgb(180, 83, 9);
            status.Text = "Bank confirmation pending · Automatically checking. Do not collect again.";
            status.ForeColor = Color.FromArgb(180, 83, 9);
            CustomerDisplay.Status(customerSession, "QR expired · Payment pending\nPlease speak to the operator", false, 0);
        }

        /// <summary>
        /// Shows a failed check. A recorded provider payment id means the money was already
        /// verified, so the QR stays hidden, the timer stops and the operator must press Check
        /// payment, which asks for status, verifies again and calls Complete.
        /// </summary>
        private void ConnectionFailure(string message, bool retryAutomatically = true)
        {
            if (!string.IsNullOrWhiteSpace(attempt.ProviderPaymentId))
            {
                allowQr = false;
                HideQr();
                timer.Stop();
                qrHint.Text = "Payment received\nVehicle OUT confirmation pending";
                countdown.Text = "Payment received";
                countdown.ForeColor = Color.FromArgb(21, 143, 84);
                status.Text = "Payment received. Use Check payment to finish OUT; do not pay again.";
                status.ForeColor = Color.FromArgb(21, 143, 84);
                return;
            }
            // With an expired QR the expired-pending view is kept and only its status line
            // changes; otherwise the generic failure view is shown.
            if (expiry.Expired) { ShowExpiredPending(); status.Text = retryAutomatically ? "Connection interrupted · Automatically retrying. Do not collect again." : message; }
            else ShowFailure(message);
            if (retryAutomatically)
            {
                connectionFailures = Math.Min(5, connectionFailures + 1);
                // The back-off doubles from 2 seconds: failures 1–4 wait 2, 4, 8 and 16 seconds,
                // and the fifth and later wait 30 (min of 30 and 32).
                nextStatusCheck = DateTime.UtcNow.AddSeconds(Math.Min(30, 2 * Math.Pow(2, connectionFailures - 1)));
                timer.Start();
            }
            else timer.Stop();
        }

        /// <summary>
        /// Stops the timer itself, but ConnectionFailure restarts it afterwards when the failure is
        /// retryable.
        /// </summary>
        private void ShowFailure(string message)
        {
            allowQr = false;
            timer.Stop();
            HideQr();
            qrHint.Text = "QR unavailable\nCheck this payment again";
            status.Text = message;
            retry.Text = "Check payment";
            CustomerDisplay.Status(customerSession, "Payment confirmation pending\nPlease speak to the operator", false, 0);
        }

        /// <summary>
        /// Also clears the countdown and removes the QR from the customer display; the decoded
        /// image stays in the PictureBox.
        /// </summary>
        private void HideQr()
        {
            qr.Visible = false;
            countdown.Text = "";
            CustomerDisplay.HideQr(customerSession);
        }

        /// <summary>
        /// Can be called before any dialog exists to start creating the environment early; callers
        /// share one task. IsCompleted is tested before Result so a running task is never blocked
        /// on.
        /// </summary>
        internal static Task<CoreWebView2Environment> WarmEnvironment()
        {
            if (sharedEnvironment == null || (sharedEnvironment.IsCompleted && sharedEnvironment.Result == null)) sharedEnvironment = CreateEnvironment();
            return sharedEnvironment;
        }

        private static async Task<CoreWebView2Environment> CreateEnvironment()
        {
            try
            {
                // The browser profile lives under the user's local application data folder; any
                // creation failure becomes a null result, which callers treat as unavailable.
                return await CoreWebView2Environment.CreateAsync(null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreDex", "Desktop", "WebView"));
            }
            catch { return null; }
        }

        /// <summary>
        /// Loads the server-supplied checkout page once, after the address passes
        /// PaymentRules.CheckoutUrl.
        /// </summary>
        private async Task PrepareCheckout(string address)
        {
            if (finished) return;
            // Validated on every call, even after navigation, so every receipt's address is
            // checked.
            if (!PaymentRules.CheckoutUrl(address))
                throw new InvalidOperationException("The server returned an invalid checkout address.");
            if (checkoutNavigated) return;
            if (!await EnsureBrowserReady())
            {
                if (!finished)
                    throw new InvalidOperationException("QR could not open. Install or update Microsoft Edge WebView2 Runtime, then retry the same payment.");
                return;
            }
            // The form may close, or another call may navigate, while the browser initialises.
            if (finished || checkoutNavigated) return;
            browser.CoreWebView2.Navigate(address);
            checkoutNavigated = true;
            checkoutStarted = DateTime.UtcNow;
            TraceStage("checkout-loading");
        }

        private Task<bool> EnsureBrowserReady()
        {
            // Retry only after an actual failure.  A concurrent pre-check and
            // preparation attempt must keep waiting on the same task instead of
            // racing two CoreWebView2 controls into the same form.
            if (browserReady == null || (browserReady.IsCompleted && !browserReady.Result))
                browserReady = InitializeBrowser();
            return browserReady;
        }

        /// <summary>
        /// Creates the hidden browser, locks it down, installs the QR script and message handlers,
        /// and returns false on any failure after disposing the control, so EnsureBrowserReady can
        /// try again.
        /// </summary>
        private async Task<bool> InitializeBrowser()
        {
            try
            {
                browser = new WebView2
                {
                    Bounds = new Rectangle(0, 0, 480, 640)
                };
                // The browser is added outside the layout and sent to the back, behind the docked
                // layout; the fixed 480×640 size gives the page room to lay out.
                Controls.Add(browser);
                browser.SendToBack();
                var environment = await WarmEnvironment();
                if (finished || IsDisposed) return false;
                if (environment == null) throw new InvalidOperationException("WebView2 initialization failed.");
                await browser.EnsureCoreWebView2Async(environment);
                if (finished || IsDisposed) return false;
                // Dev tools, context menus, the status bar and autofill are turned off; new
                // windows are absorbed, downloads cancelled and permission requests denied.
                browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                browser.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                browser.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                browser.CoreWebView2.NewWindowRequested += delegate (object sender, CoreWebView2NewWindowRequestedEventArgs args)
                {
                    args.Handled = true;
                };
                browser.CoreWebView2.DownloadStarting += delegate (object sender, CoreWebView2DownloadStartingEventArgs args) { args.Cancel = true; };
                browser.CoreWebView2.PermissionRequested += delegate (object sender, CoreWebView2PermissionRequestedEventArgs args) { args.State = CoreWebView2PermissionState.Deny; };
                browser.CoreWebView2.NavigationStarting += delegate (object sender, CoreWebView2NavigationStartingEventArgs args)
                {
                    // Navigation away from provider pages is cancelled. Every navigation hides the
                    // QR and forgets the last image, so an old QR is never shown for a new page.
                    if (!PaymentRules.ProviderPage(args.Uri)) args.Cancel = true;
                    HideQr();
                    lastImage = null;
                };
                // Messages from the top document and from every child frame go to the same
                // handler.
                browser.CoreWebView2.WebMessageReceived += ReceiveQr;
                browser.CoreWebView2.FrameCreated += delegate (object sender, CoreWebView2FrameCreatedEventArgs args)
                {
                    var frame = args.Frame;
                    checkoutFrames.Add(frame);
                    frame.WebMessageReceived += ReceiveQr;
                    frame.Destroyed += delegate { checkoutFrames.Remove(frame); };
                    // The script is also run in each frame when its DOM loads; failures are
                    // ignored.
                    frame.DOMContentLoaded += async delegate
                    {
                        try
                        {
                            if (!finished) await frame.ExecuteScriptAsync(qrScript);
                        }
                        catch { }
                    };
                };
                using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("ValreDex.UpiQrReader.js")))
                    qrScript = reader.ReadToEnd().Replace("__PARKING_QR_SESSION__", bridgeId);
                await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(qrScript);
                if (finished || IsDisposed) return false;
                TraceStage("browser-ready");
                return true;
            }
            catch
            {
                // Resetting the browser and frame list lets the next EnsureBrowserReady call build
                // a fresh control.
                browser?.Dispose();
                browser = null;
                checkoutFrames.Clear();
                TraceStage("browser-unavailable");
                return false;
            }
        }

        /// <summary>
        /// Appends "timestamp stage elapsed-ms" lines to a timing log, emptying the file once it
        /// grows past 65,536 bytes; all I/O errors are ignored.
        /// </summary>
        private void TraceStage(string stage)
        {
            if (!preparation.IsRunning || GlobalData.PreviewOnly) return;
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreDex", "Desktop", "QrTiming.log");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (File.Exists(path) && new FileInfo(path).Length > 65536) File.WriteAllText(path, "");
                File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " " + stage + " " + preparation.ElapsedMilliseconds + "ms" + Environment.NewLine);
            }
            catch { }
        }

        private void ReceiveQr(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            // The message's source page is checked here and again in ApplyQr; any exception hides
            // the QR instead of leaving a stale one.
            if (finished || !allowQr || !PaymentRules.ProviderPage(args.Source)) return;
            try { ApplyQr(args.Source, args.TryGetWebMessageAsString()); }
            catch { HideQr(); }
        }

        /// <summary>
        /// Polling fallback run on each tick: it asks every known frame for the current QR through
        /// the page script's read function.
        /// </summary>
        private async Task ReadFrames()
        {
            if (readingFrames || !allowQr || finished) return;
            readingFrames = true;
            try
            {
                foreach (var frame in checkoutFrames.ToArray())
                {
                    try
                    {
                        // The script returns null unless the frame is on the expected provider
                        // origin, its path is /charge/ followed by digits and the reader object
                        // exists; otherwise it returns the page address and the read value.
                        const string code = "(function(){if(location.origin!=='https://payments.zoho.in'||!/^\\/charge\\/[0-9]+$/.test(location.pathname)||!window.ParkingQr||!window.ParkingQr.read)return null;"
                            + "return {source:location.href,value:window.ParkingQr.read()};})()";
                        var value = await frame.ExecuteScriptAsync(code);
                        // ExecuteScriptAsync returns JSON text, so a null result arrives as the
                        // string "null".
                        if (finished || value == "null") continue;
                        var result = JObject.Parse(value);
                        ApplyQr((string)result["source"], result["value"].ToString());
                    }
                    catch { /* cross-origin checkout frames are not QR readable */ }
                }
            }
            finally { readingFrames = false; }
        }

        /// <summary>
        /// Accepts a QR message only if it comes from a provider page, carries this form's session
        /// and is in the "ready" state with 1–900 seconds left and a base64 PNG data URI; anything
        /// else hides the QR.
        /// </summary>
        private void ApplyQr(string source, string text)
        {
            if (finished || !allowQr || !PaymentRules.ProviderPage(source)) return;
            try
            {
                // The raw message is capped at 182,000 characters before parsing, and the image at
                // 180,000.
                if (text.Length > 182000) return;
                var value = JObject.Parse(text);
                if ((string)value["session"] != bridgeId) return;
                // Either expired state from the page expires the QR; only "checkout_expired" also
                // marks the whole checkout expired.
                if ((string)value["state"] == "checkout_expired" || (string)value["state"] == "qr_expired")
                {
                    ExpireQr((string)value["state"] == "checkout_expired");
                    TraceStage("checkout-expired");
                    return;
                }
                var health = value["health"];
                // A compact health summary is logged only when it changes, in a log capped the
                // same way as the timing log.
                var healthJson = health == null ? null
                    : JsonConvert.SerializeObject(new
                    {
                        imageWidth = (int?)health["imageWidth"],
                        imageHeight = (int?)health["imageHeight"],
                        timerFound = (bool?)health["timerFound"],
                        timerValid = (bool?)health["timerValid"],
                        imageVisible = (bool?)health["imageVisible"],
                        body = (string)value["state"] == "ready"
                    });
                if (healthJson != null && healthJson != lastQrHealth)
                {
                    lastQrHealth = healthJson;
                    try
                    {
                        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreDex", "Desktop", "QrDisplay.log");
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        if (File.Exists(path) && new FileInfo(path).Length > 65536) File.WriteAllText(path, "");
                        File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " " + healthJson + Environment.NewLine);
                    }
                    catch { }
                }
                var seconds = (int?)value["seconds"] ?? 0;
                var image = (string)value["image"] ?? "";
                if (string.Equals((string)value["state"], "ready", StringComparison.Ordinal) && seconds > 0 && seconds <= 900
                    && image.Length <= 180000 && Regex.IsMatch(image, "^data:image/png;base64,[A-Za-z0-9+/=]+$"))
                {
                    // A new image is decoded only when the data URI changes; a non-square image,
                    // or one outside 64–2048 pixels wide, returns without changing the shown
                    // image.
                    if (image != lastImage)
                    {
                        var bytes = Convert.FromBase64String(image.Substring(image.IndexOf(',') + 1));
                        using (var stream = new MemoryStream(bytes))
                        using (var decoded = Image.FromStream(stream))
                        {
                            if (decoded.Width < 64 || decoded.Width > 2048 || decoded.Height != decoded.Width) return;
                            var old = qr.Image;
                            // The image is copied into a new Bitmap because an image from
                            // Image.FromStream needs its stream kept open; the old one is disposed
                            // only after the swap.
                            qr.Image = new Bitmap(decoded);
                            old?.Dispose();
                        }
                        lastImage = image;
                    }
                    // The page's remaining seconds go to the expiry tracker, and a false result
                    // expires the QR instead of showing it.
                    if (!expiry.Observe(seconds, DateTime.UtcNow, checkoutDeadline))
                    {
                        ExpireQr(false);
                        return;
                    }
                    qr.Visible = true;
                    if (!firstQr) { firstQr = true; TraceStage("qr-visible"); }
                    // The customer display receives the same image and the tracker's deadline.
                    CustomerDisplay.Qr(customerSession, qr.Image, expiry.Deadline);
                }
                else HideQr();
            }
            catch { HideQr(); }
        }
    }
}
