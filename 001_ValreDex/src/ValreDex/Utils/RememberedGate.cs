/*
 * Renews or ends a remembered-PC session through the desktop-session endpoint, and creates new
 * device keys. Renew lets one caller in at a time through a single-slot semaphore, caches a
 * successful check per token for six hours, and allows at most one attempt per token every ten
 * seconds. It maps the outcome onto status codes: 204 when nothing is sent, 200 on success, 401
 * only for an explicit rejection, 426 for a blocked desktop version and 503 for everything else.
 * Send adds the bearer token and JSON body used by both renewal and sign-out.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DrabeVio.Utils;

namespace ValreDex.Utils
{
    // Renews the remembered-PC session with the server.
    internal static class RememberedGate
    {
        /// <summary>
        /// Shared client with redirects disabled and a 12 second timeout, created once in the
        /// static constructor.
        /// </summary>
        private static readonly HttpClient Http;
        /// <summary>
        /// Single slot, so the cache and throttle fields below are read and written by one renewal
        /// at a time.
        /// </summary>
        private static readonly SemaphoreSlim Renewal;

        /// <summary>
        /// Token and time of the last successful renewal, used for the six-hour cache.
        /// </summary>
        private static string checkedToken;
        private static DateTime checkedUtc;
        /// <summary>
        /// Token and time of the last attempt, successful or not, used for the ten-second throttle.
        /// </summary>
        private static string lastAttemptToken;
        private static DateTime lastAttemptUtc;

        internal static DesktopSession Current { get; set; }

        /// <summary>
        /// 32 random bytes rendered as 64 lowercase hex characters, the exact form
        /// DesktopSession.HasDeviceKey accepts.
        /// </summary>
        internal static string NewKey()
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        static RememberedGate()
        {
            Http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false
            })
            { Timeout = TimeSpan.FromSeconds(12) };
            Renewal = new SemaphoreSlim(1);
        }

        // Only an explicit JSend 401 clears the gate; transport or HTTP errors
        // fail open so a temporary outage cannot log staff out.
        internal static bool Rejected(int status, string json)
        {
            // Any status other than 200 or 401 is not a rejection; for those two, the body must
            // parse and carry response.error_code 401, and an unparsable body gives false.
            if (status != 200 && status != 401) return false;
            try
            {
                return JObject.Parse(json)["response"]?["error_code"]?.Value<int>() == 401;
            }
            catch { return false; }
        }

        // Returns the HTTP-like JSend status for a synchronous gate decision.
        internal static async Task<int> Renew(
            DesktopSession session, bool force,
            HttpClient testClient = null)
        {
            // Nothing can be renewed in preview mode or without a device key; 204 means no request
            // was sent.
            if (GlobalData.PreviewOnly || session == null || !session.HasDeviceKey)
                return 204;
            await Renewal.WaitAsync();
            try
            {
                DateTime now = DateTime.UtcNow;
                // A forced call skips the cache; the now >= checkedUtc test keeps a clock moved
                // backwards from stretching the six hours.
                if (!force && checkedToken == session.Token
                    && now >= checkedUtc
                    && now - checkedUtc < TimeSpan.FromHours(6))
                    return 200;
                // Attempts for the same token are not retried in a tight loop.
                if (lastAttemptToken == session.Token
                    && now >= lastAttemptUtc
                    && now - lastAttemptUtc < TimeSpan.FromSeconds(10))
                    return 503;
                // Recorded before sending, so a failed or throwing attempt still counts toward the
                // throttle.
                lastAttemptToken = session.Token;
                lastAttemptUtc = now;
                using (HttpResponseMessage reply = await Send(
                    session.Token,
                    new
                    {
                        rest_service = "renew",
                        device_key = session.DeviceKey
                    },
                    testClient))
                {
                    string body = await reply.Content.ReadAsStringAsync();
                    // Runs before any status check; a DesktopUpdateRequiredException raised here
                    // is turned into 426 by the catch below.
                    DesktopVersion.ThrowIfBlocked(body);
                    if (Rejected((int)reply.StatusCode, body)) return 401;
                    if (reply.StatusCode != HttpStatusCode.OK) return 503;
                    JToken response = JObject.Parse(body)["response"];
                    // Even an HTTP 200 reply becomes 503 unless it reports error_code 200 with the
                    // same staff and vendor ids as the stored profile.
                    if (response?["error_code"]?.Value<int?>() != 200
                        || (string)response["staff_id"] != session.Profile.staff_id
                        || (string)response["vendor_id"] != session.Profile.vendor_id)
                        return 503;
                    checkedToken = session.Token;
                    checkedUtc = now;
                    return 200;
                }
            }
            catch (DesktopUpdateRequiredException) { return 426; }
            catch { return 503; }
            finally { Renewal.Release(); }
        }

        /// <summary>
        /// The reply is disposed unread. HttpRequestException and TaskCanceledException, which
        /// includes the client timeout, are swallowed; other exceptions reach the caller.
        /// </summary>
        internal static async Task SignOut(string token)
        {
            if (GlobalData.PreviewOnly || string.IsNullOrEmpty(token)) return;
            try
            {
                using (await Send(
                    token,
                    new { rest_service = "logout" }))
                { }
            }
            catch (Exception ex) when (ex is HttpRequestException
                || ex is TaskCanceledException) { }
        }

        /// <summary>
        /// Uses testClient when one is given, otherwise the shared client. The request is disposed
        /// once SendAsync returns, and the caller owns and must dispose the returned response.
        /// </summary>
        private static async Task<HttpResponseMessage> Send(
            string token, object payload, HttpClient testClient = null)
        {
            using (HttpRequestMessage request = DesktopVersion.Request(
                HttpMethod.Post,
                "https://api.vehicledesk.example/staff/api/desktop_session.php"))
            {
                request.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", token);
                request.Content = new StringContent(
                    JsonConvert.SerializeObject(payload),
                    Encoding.UTF8, "application/json");
                return await (testClient ?? Http).SendAsync(request);
            }
        }
    }
}
