/*
 * Keeps a map of staff feature permissions loaded from the server for one sign-in token, and
 * answers whether a feature key is granted. Refresh first renews the remembered-PC session through
 * RememberedGate and clears or keeps a SessionRecovery rejection based on that renewal's status.
 * Only then does it fetch and parse the permissions. The results are stored only while the token
 * captured at the start still equals GlobalData.AuthToken, so a sign-in change during a request
 * discards the answer. Changed fires when the map is replaced or cleared, and Message holds the
 * text for the latest outcome.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrabeVio;
using DrabeVio.Utils;

namespace ValreDex.Utils
{
    // Server-owned access to optional staff features.
    internal static class AppAccess
    {
        /// <summary>
        /// Raised after a refresh stores a new map or clears it on failure; not raised when the
        /// token changed during the refresh.
        /// </summary>
        internal static event Action Changed;

        /// <summary>
        /// Null until a refresh succeeds and set back to null when one fails, so Allows denies
        /// every key in those states.
        /// </summary>
        private static Dictionary<string, bool> permissions;
        /// <summary>
        /// The token the map was loaded under; Allows compares it with the current token so
        /// permissions do not carry over to a different sign-in.
        /// </summary>
        private static string verifiedToken;
        /// <summary>
        /// The refresh still in progress; overlapping callers share it instead of starting a second
        /// request.
        /// </summary>
        private static Task<bool> refreshing;
        /// <summary>
        /// Grants a key only outside preview mode, when the map belongs to the current token, and
        /// when the key is present with the value true; a missing key or a stale token gives false.
        /// </summary>
        internal static bool Allows(string key)
        {
            bool granted;
            return !GlobalData.PreviewOnly
                && verifiedToken == GlobalData.AuthToken
                && permissions != null
                && permissions.TryGetValue(key, out granted)
                && granted;
        }

        /// <summary>
        /// Rejects the response unless error_code is 200 and staff_id and vendor_id echo the
        /// requested ids, so permissions for another account are not stored. A property maps to
        /// true only when its JSON value is the boolean true. Example: {"vehicle_history": true,
        /// "payments": "yes"} gives vehicle_history=true and payments=false.
        /// </summary>
        internal static Dictionary<string, bool> Parse(JObject response, string staff, string vendor)
        {
            if (response?["error_code"]?.Value<int?>() != 200
                || (string)response["staff_id"] != staff
                || (string)response["vendor_id"] != vendor)
                throw new InvalidOperationException(
                    "Staff access could not be verified. Sign in again.");
            JObject values = response["staff_permissions"] as JObject;
            if (values == null)
                throw new InvalidOperationException(
                    "Staff access could not be verified. Please retry.");

            Dictionary<string, bool> result = new Dictionary<string, bool>();
            foreach (JProperty property in values.Properties())
                result[property.Name] = property.Value.Type == JTokenType.Boolean
                    && (bool)property.Value;
            return result;
        }

        /// <summary>
        /// While the stored task has not completed, every caller gets that same task; after it
        /// completes, the next call starts a new refresh.
        /// </summary>
        internal static Task<bool> Refresh()
        {
            if (refreshing != null && !refreshing.IsCompleted) return refreshing;
            return refreshing = RefreshCore();
        }

        private static async Task<bool> RefreshCore()
        {
            // Snapshot of the identity; later steps compare this token with the current one to
            // detect a sign-in or sign-out that happened during an await.
            string token = GlobalData.AuthToken,
                staff = GlobalData.StaffId.ToString(),
                vendor = GlobalData.VendorId.ToString();
            RestClient client = null;
            try
            {
                if (GlobalData.PreviewOnly || string.IsNullOrEmpty(token))
                    throw new InvalidOperationException("Sign in to check staff access.");

                // Renew the remembered-PC session first; a rejected session must
                // renew successfully before the permissions are loaded.
                bool wasRejected = SessionRecovery.Required;
                int sessionStatus = await RememberedGate.Renew(
                    RememberedGate.Current, wasRejected);
                // The token changed while renewing, so the result belongs to an old session and is
                // dropped without touching any state.
                if (token != GlobalData.AuthToken) return false;
                // RememberedGate returns 426 when the desktop version is blocked; the catch below
                // then prefers DesktopVersion.RequiredMessage when it is set.
                if (sessionStatus == 426)
                    throw new DesktopUpdateRequiredException(DesktopVersion.RequiredMessage);
                if (sessionStatus == 401)
                {
                    // Records the current token as rejected, so SessionRecovery.Required becomes
                    // true for it.
                    SessionRecovery.Reject(token);
                    throw new InvalidOperationException("Sign in required.");
                }
                // A status of 204 or 503 leaves an earlier rejection in place and loads no
                // permissions; only a successful renewal clears it.
                if (wasRejected && sessionStatus == 200)
                    SessionRecovery.Reset();
                else if (wasRejected)
                    throw new InvalidOperationException("Sign in required.");

                client = new RestClient(
                    "https://api.vehicledesk.example/staff/api/app_access.php",
                    HttpVerb.GET)
                {
                    TimeoutMilliseconds = 10000
                };
                // The synchronous request runs on a pool thread, so the caller is not blocked for
                // up to the 10 second timeout.
                string json = await Task.Run(() => client.MakeJsonRequest(new
                {
                    rest_service = "permissions",
                    staff_id = staff,
                    vendor_id = vendor
                }));
                JObject body = JObject.Parse(json);
                Dictionary<string, bool> loaded = Parse(
                    body["response"] as JObject, staff, vendor);
                // Checked again after the network wait, so a late answer for an older sign-in
                // neither replaces the map nor raises Changed.
                if (token != GlobalData.AuthToken) return false;
                permissions = loaded;
                verifiedToken = token;
                Message = "Staff access updated.";
                Changed?.Invoke();
                return true;
            }
            catch
            {
                // Failures clear the state only for the still-current token, so a late failure
                // from an old sign-in cannot wipe permissions loaded for a newer one.
                if (token == GlobalData.AuthToken)
                {
                    permissions = null;
                    verifiedToken = null;
                    Message = DesktopVersion.RequiredMessage
                        ?? "Access could not be checked. Check your connection or sign in again.";
                    Changed?.Invoke();
                }
                return false;
            }
        }

        internal static async Task<bool> Require(string capability)
        {
            // Always refresh when opening management pages. This removes access
            // when the administrator changes it while the app is open.
            if (!await Refresh()) return false;
            // The refresh succeeded but the key is missing or false; the message names the
            // feature, and any key other than vehicle_history is reported as the payment pages.
            if (Allows(capability)) return true;
            Message = "Your parking administrator has not enabled "
                + (capability == "vehicle_history"
                    ? "Parking History"
                    : "Payment History / Summary") + " for your staff account.";
            return false;
        }
        /// <summary>
        /// Starts as a checking text; each refresh or denial replaces it, so read it after Refresh
        /// or Require completes.
        /// </summary>
        internal static string Message { get; private set; }
            = "Checking staff access…";
    }
}
