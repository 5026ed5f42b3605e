/*
 * Tags requests to the staff API with the app's four-part version and a platform header, and turns
 * server replies that demand a newer desktop build into a blocking message. IsApi decides which
 * URIs get the headers, and the Request and Create overloads apply them to HttpClient and
 * WebRequest requests. Check calls the version endpoint, hands the raw body to ThrowIfBlocked, and
 * clears RequiredMessage only when the server states that no update is needed. RequiredMessage is
 * shared static state: ThrowIfBlocked sets it, Check clears it, and UpdateRequired reads it.
 * ShowLogin shows the outcome on the login screen that LoginDesign builds, finding its controls by
 * name.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using DrabeVio.Utils;

namespace ValreDex.Utils
{
    /// <summary>
    /// ValreDex staff API calls carry the fully qualified desktop version
    /// in a header.
    /// </summary>
    internal static class DesktopVersion
    {
        internal const string Header = "X-ValreDex-Desktop-Version";
        internal const string Download = "https://valredex.example/downloads/desktop/";
        /// <summary>
        /// Redirects are not followed, so a 3xx reply reaches Check as a non-success status instead
        /// of being chased to another location. The 12-second timeout bounds how long the check can
        /// hold up sign-in.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(
            new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(12) };

        /// <summary>
        /// Set by ThrowIfBlocked when a block is detected, and reset to null only when Check
        /// completes successfully.
        /// </summary>
        internal static string RequiredMessage { get; private set; }
        internal static bool UpdateRequired =>
            !string.IsNullOrEmpty(RequiredMessage);

        /// <summary>
        /// A URI qualifies only if it uses https, its host (compared in lower case) is one of the
        /// two API hosts, and its path starts with that host's staff API prefix. The prefix check
        /// is case-sensitive, so "/Staff/api/" or any http URL returns false.
        /// </summary>
        internal static bool IsApi(Uri uri)
        {
            if (uri == null || uri.Scheme != "https") { return false; }
            var host = uri.Host.ToLowerInvariant();
            var valreDexApi =
                (host == "valredex.example" || host == "www.valredex.example")
                && uri.AbsolutePath.StartsWith("/staff/api/",
                                              StringComparison.Ordinal);
            var legacyApi =
                (host == "legacy.example" || host == "www.legacy.example")
                && uri.AbsolutePath.StartsWith("/legacy/staff/api/",
                                              StringComparison.Ordinal);
            return valreDexApi || legacyApi;
        }

        internal static HttpRequestMessage Request(HttpMethod method, string url) =>
            Request(method, new Uri(url));
        /// <summary>
        /// Headers are added only for API URIs, so other hosts never receive the version.
        /// Version.ToString(4) throws if CurrentVersion defines fewer than four components.
        /// </summary>
        internal static HttpRequestMessage Request(HttpMethod method, Uri uri)
        {
            var request = new HttpRequestMessage(method, uri);
            if (IsApi(uri))
            {
                request.Headers.Add(
                    Header, DesktopUpdates.CurrentVersion.ToString(4));
                request.Headers.Add("X-ValreDex-Desktop", "windows");
            }
            return request;
        }

        internal static WebRequest Create(string url) =>
            Create(new Uri(url));
        /// <summary>
        /// WebRequest counterpart of Request, with the same header rules for callers that use the
        /// older request API.
        /// </summary>
        internal static WebRequest Create(Uri uri)
        {
            var request = WebRequest.Create(uri);
            if (IsApi(uri))
            {
                request.Headers[Header] =
                    DesktopUpdates.CurrentVersion.ToString(4);
                request.Headers["X-ValreDex-Desktop"] = "windows";
            }
            return request;
        }

        /// <summary>
        /// Reads fields from a "response" wrapper object if one is present, otherwise from the root
        /// object. Returns null for unparseable JSON, or when neither error_code 426 nor
        /// update_required true is set. minimum_version must be three or four dot-separated groups
        /// of 1–4 digits: "1.3.0" is kept, while "1.3" or "1.3.0-beta" is replaced by the built-in
        /// minimum.
        /// </summary>
        internal static string UpdateMessage(string raw)
        {
            try
            {
                var root = JObject.Parse(raw);
                var data = root["response"] as JObject ?? root;
                if (!((int?)data["error_code"] == 426
                    || (bool?)data["update_required"] == true))
                {
                    return null;
                }
                var minimum = (string)data["minimum_version"];
                if (!System.Text.RegularExpressions.Regex.IsMatch(
                    minimum ?? "", @"\A[0-9]{1,4}(\.[0-9]{1,4}){2,3}\z"))
                {
                    minimum = "1.2.80";
                }
                return "Update required: ValreDex " + minimum + " or newer.\n"
                    + "Install the latest update and reopen ValreDex.\nhttps://valredex.example/downloads/desktop/";
            }
            catch { return null; }
        }

        /// <summary>
        /// The message is stored before throwing, so UpdateRequired stays true even if a caller
        /// catches the exception.
        /// </summary>
        internal static void ThrowIfBlocked(string raw)
        {
            var text = UpdateMessage(raw);
            if (text == null) { return; }
            RequiredMessage = text;
            throw new DesktopUpdateRequiredException(text);
        }

        /// <summary>
        /// Does nothing in preview mode, and testClient replaces the shared client. A 426 body
        /// blocks sign-in even with a non-success HTTP status, because ThrowIfBlocked runs first.
        /// Success otherwise needs a 2xx status, error_code exactly 200 and update_required exactly
        /// false inside "response". A missing field or a missing wrapper fails the check.
        /// </summary>
        internal static async Task Check(HttpClient testClient = null)
        {
            if (GlobalData.PreviewOnly) { return; }
            // The OR adds TLS 1.2 to the process-wide protocol set and leaves protocols that are
            // already enabled in place.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (var request = Request(HttpMethod.Get,
                "https://www.legacy.example/legacy/staff/api/desktop_version.php"))
            using (var response = await (testClient ?? Http).SendAsync(request))
            {
                var raw = await response.Content.ReadAsStringAsync();
                ThrowIfBlocked(raw);
                var data = JObject.Parse(raw)["response"];
                if (!response.IsSuccessStatusCode
                    || (int?)data?["error_code"] != 200
                    || (bool?)data?["update_required"] != false)
                {
                    throw new InvalidOperationException(
                        "Could not check the desktop version. Check the connection and retry sign-in.");
                }
                RequiredMessage = null;
            }
        }

        /// <summary>
        /// Does nothing on a disposed form, and changes a control only when exactly one control
        /// with that name exists anywhere in the tree. A blocked call turns the text red, then
        /// relabels and disables the login button. A non-blocked call changes only the message and
        /// never re-enables the button.
        /// </summary>
        internal static void ShowLogin(Form root, string text, bool blocked)
        {
            if (root.IsDisposed) { return; }
            var label = root.Controls.Find("DesktopVersionMessage", true);
            if (label.Length == 1)
            {
                label.Single().Text = text;
                label.Single().ForeColor = blocked
                    ? System.Drawing.Color.Firebrick
                    : System.Drawing.Color.FromArgb(72, 90, 108);
            }
            var login = root.Controls.Find("btnLogin", true);
            if (login.Length == 1 && blocked)
            {
                login.Single().Text = "Update required";
                login.Single().Enabled = false;
            }
        }
    }

    /// <summary>
    /// A separate subtype, so callers can tell a version block apart from the plain
    /// InvalidOperationException that Check throws when it cannot verify the version.
    /// </summary>
    internal sealed class DesktopUpdateRequiredException
        : InvalidOperationException
    {
        internal DesktopUpdateRequiredException(string text) : base(text) { }
    }

}
