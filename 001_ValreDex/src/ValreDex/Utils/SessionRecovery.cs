/*
 * Tracks whether the server has rejected the current sign-in token, and restores the session
 * through a sign-in dialog. SessionRecovery records one rejected token under a lock and reports
 * Required only while that token is still GlobalData.AuthToken; Reject and Reset raise Changed.
 * SessionSignInForm collects credentials and passes them to SessionSignInClient, which posts them
 * with a freshly generated device key and returns a validated DesktopSession. The form then saves
 * that session, installs it in RememberedGate and GlobalData, and calls Reset. TagPaymentStatus is
 * a separate helper that turns a tag lookup's status text and codes into a display status and a
 * debit decision.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows.Forms;
using DrabeVio.Utils;

namespace ValreDex.Utils
{
    // Session loss is also a server permission decision. Keep vehicle details and
    // pending payment references while the desk re-authenticates.
    internal static class SessionRecovery
    {
        internal const string Message =
            "Select Sign in to confirm your staff access. Vehicle details and pending payment references are kept.";
        /// <summary>
        /// Raised when Reject records a new token and on every Reset.
        /// </summary>
        internal static event Action Changed;

        /// <summary>
        /// Lock guarding rejectedToken; Required, Reject and Reset all take it.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Null when nothing is rejected. Because the token itself is kept rather than a flag, a
        /// later sign-in with a different token no longer matches and Required turns false without
        /// a Reset.
        /// </summary>
        private static string rejectedToken;

        /// <summary>
        /// A null current token is compared as an empty string, the same normalization Reject
        /// applies.
        /// </summary>
        internal static bool Required
        {
            get
            {
                lock (Gate)
                    return rejectedToken != null
                        && rejectedToken == (GlobalData.AuthToken ?? "");
            }
        }

        /// <summary>
        /// Decides whether a reply means the token was rejected. A 401 status is decisive without
        /// parsing. Otherwise the body's error_code, taken from a "response" wrapper if present or
        /// else from the top level, overrides the status. Example: status 200 with
        /// {"response":{"error_code":401}} rejects. Status 200 with a body that is not JSON returns
        /// false, and status 500 with an empty body returns false.
        /// </summary>
        internal static bool Observe(string token, int status, string body)
        {
            int effective = status;
            if (status != 401 && !string.IsNullOrEmpty(body))
            {
                try
                {
                    JObject envelope = JObject.Parse(body);
                    JToken response
                        = envelope["response"] ?? envelope;
                    effective = response["error_code"]?.Value<int?>() ?? status;
                }
                catch { return false; }
            }
            if (effective == 401) Reject(token);
            return effective == 401;
        }

        /// <summary>
        /// Does nothing when no staff is signed in, when the token is no longer current (a late
        /// reply for an old sign-in), or when that token is already recorded, so Changed fires once
        /// per rejected token.
        /// </summary>
        internal static void Reject(string token)
        {
            lock (Gate)
            {
                if (GlobalData.StaffId <= 0
                    || token != (GlobalData.AuthToken ?? "")
                    || rejectedToken == token)
                    return;
                rejectedToken = token;
            }
            Notify();
        }

        /// <summary>
        /// Clears any rejection and always notifies, even when nothing was recorded.
        /// </summary>
        internal static void Reset()
        {
            lock (Gate) { rejectedToken = null; }
            Notify();
        }

        /// <summary>
        /// Called after the lock is released. Each handler is invoked separately and its exceptions
        /// are swallowed, so one failing subscriber cannot stop the others or make Reject or Reset
        /// throw.
        /// </summary>
        private static void Notify()
        {
            Action handlers = Changed;
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); } catch { }
            }
        }
    }

    // Signs a staff member in and registers this PC with a new remembered key.
    internal sealed class SessionSignInClient
    {
        /// <summary>
        /// Shared client with a 25 second timeout and redirects disabled, used unless a test client
        /// is passed in.
        /// </summary>
        private static readonly HttpClient
            Http;

        private readonly HttpClient client;

        static SessionSignInClient()
        {
            Http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false
            })
            { Timeout = TimeSpan.FromSeconds(25) };
        }

        internal SessionSignInClient(
            HttpClient testClient = null)
        {
            client = testClient ?? Http;
        }

        /// <summary>
        /// Checks the input, generates a new device key and posts the login as a single form field
        /// named request that holds JSON. Server-side failures become InvalidOperationException
        /// with text meant for staff. Network failures and cancellation or timeout surface as
        /// HttpRequestException and OperationCanceledException for the form to report.
        /// </summary>
        internal async System.Threading.Tasks.Task<DesktopSession> Authenticate(
            string username, string password,
            int staff, int vendor,
            System.Threading.CancellationToken cancellation)
        {
            if (GlobalData.PreviewOnly)
                throw new InvalidOperationException("Preview mode cannot sign in.");
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
                throw new InvalidOperationException(
                    "Enter your staff login and password.");
            // Adds TLS 1.2 to the process-wide enabled protocols without removing the others; the
            // setting applies to the whole process, not just this request.
            ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

            // A new key for every sign-in; it ends up in the session only after the server reports
            // desktop_remembered.
            string remembered = RememberedGate.NewKey();
            string payload = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                identity = username.Trim(),
                password,
                device_key = remembered
            });
            using (HttpRequestMessage request = DesktopVersion.Request(
                HttpMethod.Post,
                "https://api.vehicledesk.example/staff/api/login.php"))
            {
                request.Content = new System.Net.Http.FormUrlEncodedContent(
                    new[] { new System.Collections.Generic.KeyValuePair<string, string>(
                        "request", payload) });

                using (System.Net.Http.HttpResponseMessage reply =
                    await client.SendAsync(request, cancellation))
                {
                    string body = await reply.Content.ReadAsStringAsync();
                    // Runs before the status check, so anything it raises takes precedence over
                    // the generic failure message below.
                    DesktopVersion.ThrowIfBlocked(body);
                    if (!reply.IsSuccessStatusCode)
                        throw new InvalidOperationException(
                            "Sign-in could not complete. Check your login and connection, then try again.");

                    DrabeVio.LoginModal.LoginResponse parsed;
                    try
                    {
                        parsed = Newtonsoft.Json.JsonConvert
                            .DeserializeObject<DrabeVio.LoginModal.LoginResponse>(body);
                    }
                    catch
                    {
                        throw new InvalidOperationException(
                            "The server returned an unreadable login response. Try again.");
                    }

                    // Anything other than error_code 200 with a result, including wrong
                    // credentials, produces this one message.
                    if (parsed?.response?.error_code != 200
                        || parsed.response.result == null)
                    {
                        throw new InvalidOperationException(
                            "Sign-in was not accepted. Check your staff login and password.");
                    }
                    if (!parsed.response.desktop_remembered)
                        throw new InvalidOperationException(
                            "This PC could not be registered. Please retry sign-in.");

                    DesktopSession session =
                        DesktopSession.FromLogin(parsed.response);
                    // Set after FromLogin, which leaves DeviceKey empty; with a key present, Valid
                    // no longer applies the seven-day age limit.
                    session.DeviceKey = remembered;
                    if (!session.Valid(DateTime.UtcNow))
                        throw new InvalidOperationException(
                            "The server did not return a valid session. Please try again.");

                    // Optional safety check: the user must return to the same staff
                    // account rather than authenticate as another profile.
                    if ((staff != 0 || vendor != 0)
                        && (session.Profile.staff_id != staff.ToString()
                            || session.Profile.vendor_id != vendor.ToString()))
                    {
                        // Reached when either expected id is nonzero and either returned id
                        // differs as text; when both expected ids are zero, any account is
                        // accepted.
                        throw new InvalidOperationException(
                            "Use the same staff account shown above. Your current vehicle details have been kept.");
                    }
                    return session;
                }
            }
        }
    }

    // Modal dialog that restores a rejected staff session.
    internal sealed class SessionSignInForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Blocks a second Click or Enter while a sign-in is still awaiting; the finally block
        /// clears it.
        /// </summary>
        private bool signingIn;

        /// <summary>
        /// True only when the new session was written to disk; a failed save still completes
        /// sign-in for the running app.
        /// </summary>
        internal bool Remembered { get; private set; }

        private readonly System.Windows.Forms.TextBox username
            = new System.Windows.Forms.TextBox { Name = "StaffLogin", MaxLength = 150 };
        private readonly System.Windows.Forms.TextBox password
            = new System.Windows.Forms.TextBox
            {
                Name = "StaffPassword",
                UseSystemPasswordChar = true,
                MaxLength = 256
            };
        private readonly System.Windows.Forms.Label status
            = new System.Windows.Forms.Label { AutoSize = false };
        private readonly System.Windows.Forms.Button submit
            = new System.Windows.Forms.Button
            {
                Text = "Sign in & keep vehicle details"
            };
        /// <summary>
        /// Cancelled when the form closes, which aborts an in-flight request through the token
        /// passed to Authenticate.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource lifetime
            = new System.Threading.CancellationTokenSource();

        internal SessionSignInForm()
        {
            Text = "ValreDex · Restore staff session";
            ClientSize = new System.Drawing.Size(480, 390);
            Font = new System.Drawing.Font("Segoe UI", 10);
            BackColor = System.Drawing.Color.White;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            AddLabel("Sign in to continue", 24, 20, 430, 32, 17, true);
            AddLabel(GlobalData.StaffName + " · " + GlobalData.ParkingName,
                24, 57, 430, 28, 10, true);
            AddLabel("Your vehicle details and pending payment references stay here.\nAfter sign-in, review the status before confirming IN / OUT.",
                24, 92, 430, 48, 9, false);
            AddLabel("Staff login", 24, 149, 430, 22, 9, true);
            username.SetBounds(24, 174, 432, 30);
            AddLabel("Password", 24, 214, 430, 22, 9, true);
            password.SetBounds(24, 239, 432, 30);
            status.SetBounds(24, 279, 432, 48);
            status.ForeColor = System.Drawing.Color.FromArgb(170, 54, 33);
            status.Font = new System.Drawing.Font("Segoe UI", 9);
            submit.SetBounds(24, 336, 432, 36);
            submit.BackColor = System.Drawing.Color.FromArgb(35, 112, 210);
            submit.ForeColor = System.Drawing.Color.White;
            submit.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            submit.FlatAppearance.BorderSize = 0;
            Controls.AddRange(new System.Windows.Forms.Control[]
            { username, password, status, submit });
            AcceptButton = submit;
            // AcceptButton makes Enter click submit as well, so both paths go through SignIn and
            // its signingIn guard.
            submit.Click += async (s, e) => await SignIn();
            FormClosed += (s, e) =>
            {
                // Cancelling makes a pending Authenticate end with OperationCanceledException; a
                // request that already returned is stopped by the IsCancellationRequested check in
                // SignIn.
                lifetime.Cancel();
                // Do not keep the password in the text box after closing.
                password.Clear();
                lifetime.Dispose();
            };
        }

        private void AddLabel(string text, int x, int y, int w, int h,
            float size, bool bold)
        {
            Controls.Add(new System.Windows.Forms.Label
            {
                Text = text,
                Bounds = new System.Drawing.Rectangle(x, y, w, h),
                Font = new System.Drawing.Font("Segoe UI", size,
                    bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular),
                ForeColor = System.Drawing.Color.FromArgb(30, 45, 65)
            });
        }

        /// <summary>
        /// Captures the staff, vendor and token before the await and refuses the result if any of
        /// them changed meanwhile, so a session for one account is not installed over another
        /// sign-in. On success it saves the session where possible, publishes the new token and
        /// profile values to GlobalData, clears the rejection and closes with OK. On failure it
        /// shows a message and enables the button again.
        /// </summary>
        private async System.Threading.Tasks.Task SignIn()
        {
            if (signingIn) return;
            signingIn = true;
            submit.Enabled = false;
            status.Text = "Checking staff login…";

            int staff = GlobalData.StaffId;
            int vendor = GlobalData.VendorId;
            string token = GlobalData.AuthToken;
            try
            {
                DesktopSession session = await new SessionSignInClient()
                    .Authenticate(username.Text, password.Text, staff, vendor,
                        lifetime.Token);
                // The dialog closed while the request ran; the result is dropped and nothing is
                // installed.
                if (IsDisposed || lifetime.IsCancellationRequested) return;
                if (staff != GlobalData.StaffId || vendor != GlobalData.VendorId
                    || token != GlobalData.AuthToken)
                    throw new InvalidOperationException(
                        "The active account changed. Close this dialog and try again.");

                try
                {
                    DesktopSession.Save(session);
                    Remembered = true;
                }
                catch { Remembered = false; }

                // AppAccess renews with RememberedGate.Current, so this supplies the new token and
                // device key for later checks.
                RememberedGate.Current = session;
                GlobalData.AuthToken = session.Token;
                GlobalData.MonthlyPass
                    = session.Profile.vendor_active_plan?.monthly_pass ?? "";
                GlobalData.fare_info_price
                    = session.Profile.fare_info_price
                    ?? new System.Collections.Generic.Dictionary<
                        string, System.Collections.Generic.List<FareInfo>>();
                GlobalData.PayScreen
                    = session.Profile.vendor_details.payment_type ?? "";
                // Called after GlobalData holds the new token, so Changed handlers already see the
                // restored session.
                SessionRecovery.Reset();
                DialogResult = System.Windows.Forms.DialogResult.OK;
                Close();
            }
            catch (System.OperationCanceledException)
            {
                if (!IsDisposed)
                    status.Text = "Sign-in timed out. Try again when the connection is available.";
            }
            catch (System.Net.Http.HttpRequestException)
            {
                if (!IsDisposed)
                    status.Text = "Could not reach the server. Check the connection and try again.";
            }
            catch (Exception ex)
            {
                // Only InvalidOperationException messages are shown as they are, since
                // Authenticate words them for staff; any other exception gets a generic line.
                if (!IsDisposed)
                    status.Text = ex is InvalidOperationException
                        ? ex.Message : "Sign-in could not complete. Please try again.";
            }
            finally
            {
                // The password is cleared after every attempt, successful or not, while the form
                // still exists.
                if (!IsDisposed)
                {
                    password.Clear();
                    submit.Enabled = true;
                    signingIn = false;
                }
            }
        }
    }

    // Derives the displayed tag status and whether a debit is allowed.
    internal sealed class TagPaymentStatus
    {
        /// <summary>
        /// The single chosen state; Display may add an "Annual Pass + " prefix to it.
        /// </summary>
        internal string Status;
        internal string Display;
        internal bool DebitAllowed;

        /// <summary>
        /// Combines three sources: two-digit codes taken from exc_code, case-insensitive keywords
        /// in the status text, and a few boolean fields. The first state that holds, in the order
        /// Hotlist, Blacklisted, Closed, E-notice, Low Balance, Debit blocked, Active, becomes
        /// Status; if none holds, the raw text is used. Debit is allowed only when the tag is
        /// active and none of the blocking conditions hold.
        /// </summary>
        internal static TagPaymentStatus Read(
            ValreDex.ResponseModals.VehicleDetailByTag.Data data)
        {
            // A null data or status reads as "Unknown", which matches no keyword and, with no
            // codes, is not active.
            string raw = (data?.status ?? "Unknown").Trim();
            // Takes only standalone two-digit runs; the lookarounds skip digits inside longer
            // numbers. Example: "07,00 123" gives ["07","00"], and "123" alone gives none.
            string[] codes = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Cast<System.Text.RegularExpressions.Match>(
                        System.Text.RegularExpressions.Regex.Matches(
                            data?.exc_code ?? "", "(?<!\\d)\\d{2}(?!\\d)")),
                    m => m.Value));
            var annual = data?.annual_pass == true
                || System.Linq.Enumerable.Contains(codes, "07")
                || raw.IndexOf("annual pass", StringComparison.OrdinalIgnoreCase) >= 0;
            var hotlist = System.Linq.Enumerable.Contains(codes, "01")
                || raw.IndexOf("hotlist", StringComparison.OrdinalIgnoreCase) >= 0;
            var blacklist = System.Linq.Enumerable.Contains(codes, "05")
                || raw.IndexOf("blacklist", StringComparison.OrdinalIgnoreCase) >= 0;
            var closed = System.Linq.Enumerable.Contains(codes, "06")
                || raw.IndexOf("closed", StringComparison.OrdinalIgnoreCase) >= 0;
            var lowBalance = data?.low_balance == true
                || System.Linq.Enumerable.Contains(codes, "03")
                || raw.IndexOf("low balance", StringComparison.OrdinalIgnoreCase) >= 0;
            var eNotice = System.Linq.Enumerable.Contains(codes, "08")
                || raw.IndexOf("e-notice", StringComparison.OrdinalIgnoreCase) >= 0;
            // By codes, at least one 07 is needed and every code must be 00 or 07, so ["07","00"]
            // is active and ["07","03"] is not. By text, the status must equal Active or Annual
            // Pass + Active exactly, ignoring case.
            bool active = System.Linq.Enumerable.Contains(codes, "07")
                    && System.Linq.Enumerable.All(codes, c => c == "00" || c == "07")
                || string.Equals(raw,
                    "Active", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw,
                    "Annual Pass + Active", StringComparison.OrdinalIgnoreCase);
            // Only an explicit false blocks; a null field or null data leaves the decision to the
            // other checks.
            bool debitBlocked = (data?.requestPayAllowed == false || data?.debitAllowed == false);
            string current = hotlist ? "Hotlist"
                : blacklist ? "Blacklisted"
                : closed ? "Closed"
                : eNotice ? "E-notice"
                : lowBalance ? "Low Balance"
                : debitBlocked ? "Debit blocked"
                : active ? "Active"
                : raw;
            // The annual prefix is added unless the status already starts with Annual Pass.
            // Example: raw "Annual Pass + Active" with codes ["07"] gives Status "Active" and
            // Display "Annual Pass + Active". Raw "Annual pass only" with no codes is not active,
            // so Display keeps the raw text unchanged and DebitAllowed is false.
            return new TagPaymentStatus
            {
                Status = current,
                Display = annual
                    ? (current.StartsWith("Annual Pass", StringComparison.OrdinalIgnoreCase)
                        ? current : "Annual Pass + " + current)
                    : current,
                DebitAllowed = active && !hotlist && !blacklist && !closed
                    && !lowBalance && !eNotice && !debitBlocked
            };
        }
    }
}
