/*
 * Keeps a staff member's UPI vehicle-exit payment in a per-user encrypted file, from before the
 * create request until it is settled or discarded, so a restart or lost reply does not lead to a
 * second charge. PendingPayments stores PaymentAttempt records, PaymentClient sends create, status
 * and completion requests to the staff API, and PaymentRules checks plates, amounts, URLs and
 * receipts before they are relied on. ReconcileVehicle re-reads the saved attempts for a plate,
 * deletes ones never sent or ended by the provider, and saves the latest state of the first one
 * left. UpiQrExpiry and FastagFollowUp are small timers for a QR deadline and a three-minute
 * FASTag polling window, and FastagStatusReply decides whether a tag reply allows the exit to be
 * completed.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using static DrabeVio.RequestModals;
using DrabeVio.Utils;
using ValreDex.Utils;

namespace ValreDex.Payments
{
    /// <summary>
    /// Field names are in snake_case so Json.NET maps the service's keys onto them by name.
    /// </summary>
    sealed class FastagStatusReply
    {
        public int error_code;
        public string booking_id, vendor_id, vehicle_number, tagId, message_id, vehicle_status;
        public string response, status_code, message;
        public bool accepted, can_complete_out, can_complete_pending_out;
        /// <summary>
        /// Malformed JSON yields null rather than an exception, so callers must null-check before
        /// calling the predicates below.
        /// </summary>
        internal static FastagStatusReply Parse(string json)
        {
            try { return JsonConvert.DeserializeObject<FastagStatusReply>(json); } catch { return null; }
        }
        /// <summary>
        /// Needs error_code 200 and all four caller values non-blank, then ordinal equality for
        /// booking and vendor, while plate and tag are trimmed and compared ignoring case; a reply
        /// plate " ka01ab1234 " matches "KA01AB1234", but a reply with another booking id fails
        /// even when the plate agrees.
        /// </summary>
        internal bool Matches(string booking, string vendor, string plate, string tag)
        {
            return error_code == 200
                && !string.IsNullOrWhiteSpace(booking)
                && !string.IsNullOrWhiteSpace(tag)
                && !string.IsNullOrWhiteSpace(vendor)
                && !string.IsNullOrWhiteSpace(plate)
                && booking_id == booking
                && vendor_id == vendor
                // The service reports the trimmed plate already displayed to staff;
                // an alternate plate, different booking or different tag must not enable
                // accounting exit.
                && string.Equals(vehicle_number?.Trim(), plate?.Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(tagId?.Trim(), tag?.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// On top of Matches, every provider flag must agree: accepted and can_complete_out set, a
        /// message id present, status_code exactly "0", the vehicle still "In", and
        /// FastagJournal.Accepted approving the error code and response text.
        /// </summary>
        internal bool CanComplete(string booking, string vendor, string plate, string tag)
        {
            return Matches(booking, vendor, plate, tag) && accepted
                && can_complete_out && !string.IsNullOrWhiteSpace(message_id)
                && status_code == "0"
                && string.Equals(vehicle_status, "In", StringComparison.OrdinalIgnoreCase)
                && FastagJournal.Accepted(error_code, response);
        }
        /// <summary>
        /// Exit while the tag charge is still "Processing": accepted and status_code are not
        /// required here, but can_complete_pending_out, a message id and an "In" vehicle are.
        /// </summary>
        internal bool CanExitPending(string booking, string vendor, string plate, string tag)
        {
            return Matches(booking, vendor, plate, tag) && can_complete_pending_out
                && !string.IsNullOrWhiteSpace(message_id)
                && string.Equals(vehicle_status, "In", StringComparison.OrdinalIgnoreCase)
                && string.Equals(response?.Trim(), "Processing", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Tracks one scope at a time: Schedule puts the next poll 3 seconds ahead and sets a fresh
    /// 3-minute deadline only for a new scope or a manual request, so automatic reschedules of the
    /// same scope keep the first deadline. Scheduled at t, the deadline is t+180 s; an automatic
    /// reschedule at t+178 s sets next to t+181 s, and Due is then false because the deadline has
    /// passed.
    /// </summary>
    sealed class FastagFollowUp
    {
        DateTime deadline, next;
        internal string Scope { get; private set; }

        internal void Schedule(string scope, DateTime now, bool manual)
        {
            if (Scope != scope || manual) deadline = now.AddMinutes(3);
            Scope = scope;
            next = now.AddSeconds(3);
        }

        /// <summary>
        /// With no scope nothing counts as expired, so Stop also silences expiry.
        /// </summary>
        internal bool Expired(DateTime now)
        {
            return Scope != null && now >= deadline;
        }

        /// <summary>
        /// Due only for the same scope, once the 3-second gap has passed and before the deadline.
        /// </summary>
        internal bool Due(string scope, DateTime now)
        {
            return Scope != null && Scope == scope && now >= next && !Expired(now);
        }

        /// <summary>
        /// Deadline and next are left as they are; because Scope becomes null, the next Schedule
        /// sees a changed scope and always starts a new 3-minute window.
        /// </summary>
        internal void Stop() { Scope = null; }

        /// <summary>
        /// A reply the service received but has not accepted yet; unlike CanExitPending it does not
        /// compare booking, vendor, plate or tag.
        /// </summary>
        internal static bool Pending(FastagStatusReply reply)
        {
            return reply != null && reply.error_code == 200 && !reply.accepted && !string.IsNullOrWhiteSpace(reply.message_id)
                && string.Equals(reply.vehicle_status, "In", StringComparison.OrdinalIgnoreCase)
                && string.Equals(reply.response?.Trim(), "Processing", StringComparison.OrdinalIgnoreCase);
        }
    }

    static class PaymentRules
    {
        /// <summary>
        /// Uppercases, removes all whitespace, then requires 2–24 characters of A–Z, digits or
        /// hyphen, so "ka 01 ab 1234" becomes "KA01AB1234". The lookups below normalize saved
        /// plates too, so one invalid saved plate makes them throw.
        /// </summary>
        public static string Vehicle(string value)
        {
            string normalized = Regex.Replace((value ?? "").ToUpperInvariant(), @"\s+", "");
            if (!Regex.IsMatch(normalized, @"^[A-Z0-9-]{2,24}$")) throw new InvalidOperationException("Search for a valid vehicle first.");
            return normalized;
        }
        /// <summary>
        /// Only a decimal point is allowed: no sign, thousands separator or surrounding space,
        /// parsed with invariant culture. "250.00" gives 250, while "250.5", "0" and "100001" are
        /// rejected.
        /// </summary>
        public static decimal Amount(string value)
        {
            decimal amount;
            if (!decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount)
                || amount < 1 || amount > 100000 || decimal.Truncate(amount) != amount)
                throw new InvalidOperationException("UPI requires a whole-rupee amount between ₹1 and ₹100,000. Refresh the vehicle details.");
            return amount;
        }
        /// <summary>
        /// Requires https, the exact payments host, the default port and no user info, with a path
        /// of /hostedcheckout/ plus one segment of letters, digits, underscore or hyphen; query and
        /// fragment are not part of AbsolutePath and are not checked.
        /// </summary>
        public static bool CheckoutUrl(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Host == "payments.zoho.in" && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo) && Regex.IsMatch(uri.AbsolutePath, @"^/hostedcheckout/[A-Za-z0-9_-]+$");
        }
        /// <summary>
        /// Looser than CheckoutUrl: any path under /hostedcheckout/, or /charge/ followed by digits
        /// only.
        /// </summary>
        public static bool ProviderPage(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Host == "payments.zoho.in" && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo)
                && (uri.AbsolutePath.StartsWith("/hostedcheckout/", StringComparison.Ordinal) || Regex.IsMatch(uri.AbsolutePath, @"^/charge/[0-9]+$"));
        }
        /// <summary>
        /// The receipt must echo the attempt id as both order and reference id, be in INR, match
        /// the saved amount re-parsed by Amount, say "succeeded" and carry a payment id; an invalid
        /// saved amount makes Amount throw instead of returning false.
        /// </summary>
        public static bool Verified(PaymentReceipt receipt, PaymentAttempt attempt)
        {
            return receipt != null && receipt.order_id == attempt.Id && receipt.reference_id == attempt.Id && receipt.currency == "INR"
                && receipt.amount == Amount(attempt.Out.amount) && receipt.status == "succeeded" && !string.IsNullOrWhiteSpace(receipt.payment_id);
        }
    }

    /// <summary>
    /// Serialized whole into the protected file; FilePath is not stored because Read sets it from
    /// the file's location. CreateMayHaveBeenSent starts false and becomes true just before the
    /// create request leaves.
    /// </summary>
    sealed class PaymentAttempt
    {
        public string Id { get; set; }
        public DateTime CreatedUtc { get; set; }
        public RM_VehicleOut Out { get; set; }
        public Dictionary<string, string> PrintData { get; set; }
        public string State { get; set; }
        public string ProviderPaymentId { get; set; }
        public string PhotoPath { get; set; }
        public bool? CreateMayHaveBeenSent { get; set; }
        [JsonIgnore] public string FilePath { get; set; }
    }

    static class PendingPayments
    {
        /// <summary>
        /// Under local application data, so each Windows user has a separate folder.
        /// </summary>
        internal static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreDex", "Desktop", "PendingUpi");
        /// <summary>
        /// Passed to both Protect and Unprotect; changing these bytes makes existing files fail to
        /// decrypt, which Read reports as needing support review.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ValreDex.Desktop.UPI.v1");
        /// <summary>
        /// File names begin with the vendor and staff ids, so each staff member sees only their own
        /// attempts; leftover ".new" temp files do not match the pattern, and one unreadable file
        /// makes the whole call throw.
        /// </summary>
        public static List<PaymentAttempt> ForStaff()
        {
            if (!Directory.Exists(Folder)) return new List<PaymentAttempt>();
            string prefix = GlobalData.VendorId + "-" + GlobalData.StaffId + "-";
            return Directory.GetFiles(Folder, prefix + "*.payment").Select(Read).ToList();
        }
        /// <summary>
        /// Decrypts under the current user scope and needs a record with Out and a GUID id; every
        /// failure, decryption included, becomes one message telling staff not to collect again.
        /// </summary>
        static PaymentAttempt Read(string path)
        {
            try
            {
                byte[] protectedData = File.ReadAllBytes(path);
                byte[] data = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
                PaymentAttempt result = JsonConvert.DeserializeObject<PaymentAttempt>(Encoding.UTF8.GetString(data));
                Guid id;
                if (result == null || result.Out == null || !Guid.TryParse(result.Id, out id)) throw new InvalidDataException();
                result.FilePath = path;
                return result;
            }
            catch { throw new InvalidOperationException("A saved UPI payment needs support review. Do not collect payment again."); }
        }
        /// <summary>
        /// A saved attempt with the same normalized plate is resumed instead of starting a new id,
        /// and one from a different booking stops the flow rather than mixing two visits.
        /// </summary>
        public static PaymentAttempt GetOrCreate(RM_VehicleOut request, Dictionary<string, string> printData)
        {
            var existing = ForStaff().FirstOrDefault(x => PaymentRules.Vehicle(x.Out.vehicle_number) == PaymentRules.Vehicle(request.vehicle_number));
            if (existing != null)
            {
                if (existing.Out.booking_id != request.booking_id) throw new InvalidOperationException("An earlier visit has an unresolved UPI payment. Check the earlier booking before collecting again.");
                return existing;
            }
            // Out is the caller's request object itself, so the ids set next also appear on the
            // caller's request.
            var attempt = new PaymentAttempt { Id = Guid.NewGuid().ToString("D"), CreatedUtc = DateTime.UtcNow, Out = request, PrintData = new Dictionary<string, string>(printData), State = "creating", CreateMayHaveBeenSent = false };
            attempt.Out.zoho_order_id = attempt.Id;
            attempt.Out.transaction_id = attempt.Id;
            attempt.FilePath = Path.Combine(Folder, GlobalData.VendorId + "-" + GlobalData.StaffId + "-" + attempt.Id + ".payment");
            // Saved before returning, so the id is on disk before any network call uses it.
            Save(attempt);
            return attempt;
        }
        /// <summary>
        /// Writes the encrypted bytes to a ".new" sibling and flushes them to disk, then swaps it
        /// in with Replace or Move, so an interrupted write leaves the previous file whole.
        /// </summary>
        public static void Save(PaymentAttempt value)
        {
            Directory.CreateDirectory(Folder);
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)), Entropy, DataProtectionScope.CurrentUser);
            string temp = value.FilePath + ".new";
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { output.Write(protectedBytes, 0, protectedBytes.Length); output.Flush(true); }
            if (File.Exists(value.FilePath)) File.Replace(temp, value.FilePath, null); else File.Move(temp, value.FilePath);
        }
        public static void Remove(PaymentAttempt value)
        {
            File.Delete(value.FilePath);
        }

        /// <summary>
        /// Only an attempt certainly never sent qualifies: the flag must be exactly false (null
        /// does not count), State still "creating" and no provider payment id.
        /// </summary>
        internal static bool CanDiscardUnsent(PaymentAttempt value)
        {
            return value != null && value.CreateMayHaveBeenSent == false
                && value.State == "creating" && string.IsNullOrWhiteSpace(value.ProviderPaymentId);
        }

        internal static bool DiscardUnsent(PaymentAttempt value)
        {
            if (!CanDiscardUnsent(value)) return false;
            // The file is checked as well, because a later save, such as the one just before
            // sending, may have set the flag on disk while this in-memory copy still says false.
            if (File.Exists(value.FilePath) && !CanDiscardUnsent(Read(value.FilePath))) return false;
            Remove(value); return true;
        }
        public static bool HasVehicle(string plate)
        {
            return ForStaff().Any(x => PaymentRules.Vehicle(x.Out.vehicle_number) == PaymentRules.Vehicle(plate));
        }
        /// <summary>
        /// Saved attempts for the plate are handled in file order: unsent ones are deleted, and the
        /// rest are checked with the service, which must echo id, INR and amount or the method
        /// throws. Failed, expired or creation_failed attempts are deleted and skipped; the first
        /// other attempt gets its status saved and is returned, and null means none are left.
        /// </summary>
        public static async Task<PaymentAttempt> ReconcileVehicle(string plate, PaymentClient client = null)
        {
            var saved = ForStaff().Where(x => PaymentRules.Vehicle(x.Out.vehicle_number) == PaymentRules.Vehicle(plate)).ToList();
            foreach (var attempt in saved)
            {
            if (DiscardUnsent(attempt)) continue;
            // Without a client a new PaymentClient is built per attempt; all of them share the
            // static HttpClient.
            var receipt = await (client ?? new PaymentClient()).Status(attempt, CancellationToken.None);
            if (receipt == null || receipt.order_id != attempt.Id || receipt.reference_id != attempt.Id
                || receipt.currency != "INR" || receipt.amount != PaymentRules.Amount(attempt.Out.amount))
                throw new InvalidOperationException("Previous UPI details could not be verified. Retry the vehicle status check or ask the manager to verify the reference.");
            if (receipt.status == "failed" || receipt.status == "expired" || receipt.status == "creation_failed") { Remove(attempt); continue; }
            attempt.State = receipt.status;
            // The provider payment id is kept only when the full receipt check passes, so State
            // can be "succeeded" while ProviderPaymentId stays empty.
            if (PaymentRules.Verified(receipt, attempt)) attempt.ProviderPaymentId = receipt.payment_id;
            Save(attempt);
            return attempt;
            }
            return null;
        }
    }

    /// <summary>
    /// The deadline only ever moves earlier until it is reset.
    /// </summary>
    sealed class UpiQrExpiry
    {
        internal DateTime Deadline { get; private set; }
        internal bool Expired { get; private set; }

        internal bool ImmediateCheckPending { get; private set; }

        /// <summary>
        /// Reports outside 1–900 seconds or after expiry are ignored; the candidate is capped by
        /// the checkout deadline when one is set, and the earliest wins. A report of 300 at t gives
        /// t+300; a later 400 at t+10 would give t+410 and is ignored. Returns whether time is
        /// still left.
        /// </summary>
        internal bool Observe(int seconds, DateTime now, DateTime checkoutDeadline)
        {
            if (Expired || seconds < 1 || seconds > 900) return false;
            DateTime candidate = now.AddSeconds(seconds);
            if (checkoutDeadline != default(DateTime) && checkoutDeadline < candidate)
                candidate = checkoutDeadline;
            if (Deadline == default(DateTime) || candidate < Deadline) Deadline = candidate;
            return now < Deadline;
        }

        /// <summary>
        /// Due when either its own deadline or the checkout deadline has passed, with unset ones
        /// skipped.
        /// </summary>
        internal bool IsDue(DateTime now, DateTime checkoutDeadline)
        {
            return !Expired && ((Deadline != default(DateTime) && now >= Deadline)
                || (checkoutDeadline != default(DateTime) && now >= checkoutDeadline));
        }

        /// <summary>
        /// Rounds up, so 0.2 s left shows as 1; 0 once expired or with no deadline.
        /// </summary>
        internal int Remaining(DateTime now)
        {
            return !Expired && Deadline != default(DateTime)
                ? Math.Max(0, (int)Math.Ceiling((Deadline - now).TotalSeconds)) : 0;
        }

        /// <summary>
        /// Fires once: a repeat returns false, and the first call asks for one immediate status
        /// check.
        /// </summary>
        internal bool MarkExpired()
        {
            if (Expired) return false;
            Expired = true;
            ImmediateCheckPending = true;
            return true;
        }

        /// <summary>
        /// Only clears the request after expiry; before it this does nothing.
        /// </summary>
        internal void CheckedExpiredPayment()
        {
            if (!Expired) return;
            ImmediateCheckPending = false;
        }

        /// <summary>
        /// Clears everything so the next Observe can set a later deadline than before.
        /// </summary>
        internal void ResetForVerifiedRefresh()
        {
            Deadline = default(DateTime);
            Expired = false;
            ImmediateCheckPending = false;
        }
    }

    sealed class PaymentServiceException : InvalidOperationException
    {
        /// <summary>
        /// Set by Send for 5xx, 408 and 429 codes and for unreadable bodies.
        /// </summary>
        internal bool Retryable { get; private set; }
        internal PaymentServiceException(string message, bool retryable) : base(message) { Retryable = retryable; }
    }

    sealed class PaymentReceipt
    {
        public string order_id { get; set; }
        public string reference_id { get; set; }
        public string payment_id { get; set; }
        public string status { get; set; }
        /// <summary>
        /// Decimal, so the JSON amount compares exactly with the parsed saved amount.
        /// </summary>
        public decimal amount { get; set; }
        public string currency { get; set; }
        public string checkout_url { get; set; }
        public bool checkout_expired { get; set; }
        public int? checkout_remaining_seconds { get; set; }
    }

    sealed class PaymentClient
    {
        /// <summary>
        /// Redirects are not followed, so a 3xx reaches the status checks in Send; the 35-second
        /// timeout applies to every call through the shared client.
        /// </summary>
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(35) };
        readonly HttpClient client;
        /// <summary>
        /// Adds TLS 1.2 to the process-wide protocol setting on each construction without removing
        /// others.
        /// </summary>
        internal PaymentClient(HttpClient testClient = null) { client = testClient ?? Http; ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
        /// <summary>
        /// The attempt id is sent as the client request id so the service can tie repeats to one
        /// attempt.
        /// </summary>
        public async Task<PaymentReceipt> Create(PaymentAttempt attempt, CancellationToken cancellation)
        {
            var request = new { client_request_id = attempt.Id, vehicle_type = "vehicle_out", amount = attempt.Out.amount, vehicle_number = attempt.Out.vehicle_number, booking_id = attempt.Out.booking_id };
            // This callback saves the sent flag before the request goes out, so after a crash or
            // timeout DiscardUnsent will keep the attempt for a status check.
            string json = await Send("zoho_payments.php", HttpMethod.Post, new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"), cancellation,
                () => { attempt.CreateMayHaveBeenSent = true; PendingPayments.Save(attempt); });
            return JsonConvert.DeserializeObject<PaymentReceipt>(json);
        }
        public async Task<PaymentReceipt> Status(PaymentAttempt attempt, CancellationToken cancellation)
        { return JsonConvert.DeserializeObject<PaymentReceipt>(await Send("zoho_payments.php?id=" + Uri.EscapeDataString(attempt.Id), HttpMethod.Get, null, cancellation)); }
        /// <summary>
        /// The whole Out object, with the ids set by GetOrCreate, is sent as JSON in the query
        /// string.
        /// </summary>
        public async Task<CommonResponse> Complete(PaymentAttempt attempt, CancellationToken cancellation)
        { string request = Uri.EscapeDataString(JsonConvert.SerializeObject(attempt.Out)); return JsonConvert.DeserializeObject<CommonResponse>(await Send("vehicle_out.php?request=" + request, HttpMethod.Get, null, cancellation)); }
        /// <summary>
        /// Refuses in preview mode, without a 64-character lowercase hex token, or while sign-in is
        /// required. The cancellation check sits before beforeSend, so a request cancelled at that
        /// point never marks the attempt as sent.
        /// </summary>
        async Task<string> Send(string relative, HttpMethod method, HttpContent content, CancellationToken cancellation, Action beforeSend = null)
        {
            if (GlobalData.PreviewOnly) throw new InvalidOperationException("Preview mode cannot create or complete a payment.");
            string sentToken = GlobalData.AuthToken ?? "";
            if (!Regex.IsMatch(sentToken, "^[a-f0-9]{64}$")) { SessionRecovery.Reject(sentToken); throw new PaymentServiceException("Select Sign in to confirm your staff access. Vehicle details and pending payment references are kept.", false); }
            if (SessionRecovery.Required) throw new PaymentServiceException("Select Sign in to confirm your staff access. Vehicle details and pending payment references are kept.", false);
            using (HttpRequestMessage request = DesktopVersion.Request(method, "https://www.parking-service.example/parking/staff/api/" + relative))
            {
                request.Content = content;
                request.Headers.Add("X-ValreDex-Time", "server-v1");
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", sentToken);
                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                cancellation.ThrowIfCancellationRequested();
                if (beforeSend != null) beforeSend();
                using (HttpResponseMessage response = await client.SendAsync(request, cancellation))
                {
                    string body = await response.Content.ReadAsStringAsync();
                    // Observed with the token actually sent, before any status is turned into an
                    // error.
                    SessionRecovery.Observe(sentToken, (int)response.StatusCode, body);
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw new PaymentServiceException("Select Sign in to confirm your staff access. Vehicle details and pending payment references are kept.", false);
                    Newtonsoft.Json.Linq.JObject parsed;
                    try { parsed = Newtonsoft.Json.Linq.JObject.Parse(body); }
                    catch { throw new PaymentServiceException("Payment service returned an unreadable response. Retry the same payment; do not pay again.", true); }
                    // The body may wrap its fields in a "response" object; otherwise the top level
                    // is read.
                    Newtonsoft.Json.Linq.JObject payload = parsed["response"] as Newtonsoft.Json.Linq.JObject ?? parsed;
                    // A body error_code overrides the HTTP status: HTTP 200 carrying 429 throws a
                    // retryable error, and HTTP 503 with no error_code uses 503, also retryable.
                    int code = (int?)payload["error_code"] ?? (int)response.StatusCode;
                    if (!response.IsSuccessStatusCode || code >= 400)
                        throw new PaymentServiceException(code == 401 ? "Select Sign in to confirm your staff access. Vehicle details and pending payment references are kept." : ((string)payload["message"] ?? "Payment is not confirmed. Retry without paying again."), code >= 500 || code == 408 || code == 429);
                    // Returns the raw body, so callers deserialize the top level, not the payload
                    // chosen above.
                    return body;
                }
            }
        }
    }
}
