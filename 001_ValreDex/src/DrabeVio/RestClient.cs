/*
 * Sends one HTTP request with HttpWebRequest and returns the reply body as a string. On failure it
 * returns an empty string, with LastFailure and LastStatusCode explaining why. Set EndPoint,
 * Method, ContentType and PostData, then call MakeRequest or MakeJsonRequest; every call clears
 * both Last values first, so read them straight after the call. Preview mode, a session needing
 * sign-in and blocked vehicle-out payments get a local reply in the {"response":{error_code,
 * message}} envelope, with no network call. The bearer token and session expiry go through
 * GlobalData and SessionRecovery.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrabeVio
{
    public class RestClient
    {
        public string EndPoint { get; set; }
        public HttpVerb Method { get; set; }
        public string ContentType { get; set; }
        public string PostData { get; set; }
        public string LastFailure { get; private set; }
        public int? LastStatusCode { get; private set; }
        /// <summary>
        /// Clamped on each request to the range 1000 to 30000 ms, so 500 becomes 1000 and 60000
        /// becomes 30000.
        /// </summary>
        public int TimeoutMilliseconds { get; set; } = 30000;

        public RestClient()
        {
            EndPoint = "";
            Method = HttpVerb.GET;
            ContentType = "application/json";
            PostData = "";
        }

        public RestClient(string endpoint)
        {
            EndPoint = endpoint;
            Method = HttpVerb.GET;
            ContentType = "application/json";
            PostData = "";
        }

        public RestClient(string endpoint, HttpVerb method)
        {
            EndPoint = endpoint;
            Method = method;
            ContentType = "application/json";
            PostData = "";
        }

        public RestClient(string endpoint, HttpVerb method, string postData)
        {
            EndPoint = endpoint;
            Method = method;
            ContentType = "application/json";
            PostData = postData;
        }


        public string MakeRequest()
        {
            return MakeRequest("");
        }

        public string MakeJsonRequest(object data)
        {
            // Serializes data with Json.NET and adds the ?request= prefix. MakeRequest then
            // percent-encodes the JSON, so {"vendor_id":"7"} is sent as
            // ?request=%7B%22vendor_id%22%3A%227%22%7D.
            return MakeRequest("?request=" + JsonConvert.SerializeObject(data));
        }

        public string MakeRequest(string parameters)
        {
            LastFailure = null;
            string authenticationToken = null;
            LastStatusCode = null;
            // Preview mode answers with a 503 envelope before any network setup, so LastFailure
            // and LastStatusCode stay null.
            if (DrabeVio.Utils.GlobalData.PreviewOnly)
                return "{\"response\":{\"error_code\":503," +
                    "\"message\":\"Preview mode: no live requests are sent.\"}}";

            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            try
            {
                // Substring(9) drops the nine characters of "?request=" so only the JSON part is
                // escaped. Any other parameters string is appended unchanged, and a null one
                // throws and ends in the general catch.
                HttpWebRequest request = (HttpWebRequest)ValreDex.Utils.DesktopVersion.Create(EndPoint +
                    (parameters.StartsWith("?request=") ?
                     "?request=" + Uri.EscapeDataString(parameters.Substring(9)) :
                     parameters));
                request.Timeout = Math.Max(1000, Math.Min(30000, TimeoutMilliseconds));
                request.ReadWriteTimeout = request.Timeout;
                request.AllowAutoRedirect = false;
                Uri endpoint = new Uri(EndPoint);
                if (ValreDex.Utils.ServerBookingTime.IsParkingApi(endpoint))
                {
                    request.Headers["X-ValreDex-Time"] = "server-v1";
                }

                // Staff API requests on the parking host carry the bearer token
                // issued by the website login.
                if (endpoint.Scheme == "https" &&
                    (endpoint.Host == "www.lotservice.example" ||
                     endpoint.Host == "lotservice.example") &&
                    endpoint.AbsolutePath.StartsWith("/lotservice/staff/api/", StringComparison.Ordinal) &&
                    !string.IsNullOrEmpty(DrabeVio.Utils.GlobalData.AuthToken))
                {
                    // authenticationToken is set only when the bearer header is attached. Later
                    // steps check that it is non-null to decide whether a reply is checked with
                    // SessionRecovery.
                    authenticationToken = DrabeVio.Utils.GlobalData.AuthToken;
                    // If SessionRecovery already requires sign-in, nothing is sent: the call
                    // reports 401 and returns the local session-expired envelope.
                    if (ValreDex.Utils.SessionRecovery.Required)
                    {
                        LastStatusCode = (int)HttpStatusCode.Unauthorized;
                        LastFailure = "Select Sign in to confirm your staff access. Vehicle details and "
                            + "pending payment references are kept.";
                        return SessionExpiredResponse();
                    }
                    request.Headers[HttpRequestHeader.Authorization] =
                        "Bearer " + authenticationToken;
                }
                // Only vehicle-out calls built with the ?request= prefix are inspected. Invalid
                // JSON makes JObject.Parse throw, which ends in the general catch with an empty
                // result.
                if (endpoint.AbsolutePath.EndsWith("/vehicle_out.php", StringComparison.Ordinal) &&
                    parameters.StartsWith("?request="))
                {
                    var requestObject = JObject.Parse(parameters.Substring(9));
                    // A missing payment_type casts to null and does not match. Both "UPI" and
                    // "upi" return a local 409 without sending.
                    if (string.Equals((string)requestObject["payment_type"], "upi",
                                      StringComparison.OrdinalIgnoreCase))
                        return "{\"response\":{\"error_code\":409," +
                            "\"message\":\"Choose UPI to open verified payment checkout.\"}}";
                    string vehicle = (string)requestObject["vehicle_number"];
                    // A vehicle that PendingPayments reports also gets a local 409, whose message
                    // points to the saved UPI status.
                    if (!string.IsNullOrEmpty(vehicle) &&
                        ValreDex.Payments.PendingPayments.HasVehicle(vehicle))
                        return "{\"response\":{\"error_code\":409," +
                            "\"message\":\"Check the saved UPI status for this vehicle before collecting again.\"}}";
                }
                request.Method = Method.ToString();
                // ContentLength starts at 0, so a GET or an empty body sends no bytes; only a POST
                // with PostData writes its UTF-8 bytes.
                request.ContentLength = 0;
                request.ContentType = ContentType;
                if (!string.IsNullOrEmpty(PostData) && Method == HttpVerb.POST)
                {
                    var bytes = Encoding.UTF8.GetBytes(PostData);
                    request.ContentLength = bytes.Length;
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(bytes, 0, bytes.Length);
                    }
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    string responseValue = string.Empty;

                    // A reply that did not throw but is not 200 becomes an ApplicationException
                    // and ends in the general catch. Examples are 204, or a 3xx, which is returned
                    // rather than followed because redirects are off.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new ApplicationException(
                            string.Format("Request failed. Received HTTP {0}",
                                          response.StatusCode));
                    }
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        if (responseStream != null)
                        {
                            using (StreamReader reader = new StreamReader(responseStream))
                            {
                                responseValue = reader.ReadToEnd();
                            }
                        }
                        // When Observe returns true for this token, status and body, the body is
                        // discarded and the local 401 envelope is returned instead.
                        if (authenticationToken != null &&
                            ValreDex.Utils.SessionRecovery.Observe(
                                authenticationToken, (int)response.StatusCode, responseValue))
                        {
                            LastStatusCode = (int)HttpStatusCode.Unauthorized;
                            LastFailure = "Select Sign in to confirm your staff access. Vehicle details and "
                                + "pending payment references are kept.";
                            return SessionExpiredResponse();
                        }
                        return responseValue;
                    }
                }
            }
            catch (WebException webEx)
            {
                var errorResponse = webEx.Response as HttpWebResponse;
                if (errorResponse != null)
                {
                    LastStatusCode = (int)errorResponse.StatusCode;
                    LastFailure = "Server returned HTTP " + ((int)errorResponse.StatusCode).ToString() + ".";
                    // For 422 and 426 the body is returned as data through ValidationBody.
                    // LastStatusCode and LastFailure stay set, so callers can tell this reply
                    // apart from a 200.
                    if (LastStatusCode == 422 || LastStatusCode == 426)
                    {
                        using (errorResponse)
                        using (Stream errorStream = errorResponse.GetResponseStream())
                            return ValidationBody(errorStream);
                    }
                    errorResponse.Dispose();
                    // A 401 on a bearer request is passed to SessionRecovery with no body and
                    // answered with the local envelope. Other statuses fall through to an empty
                    // string.
                    if (authenticationToken != null && LastStatusCode == 401)
                    {
                        ValreDex.Utils.SessionRecovery.Observe(authenticationToken, 401, null);
                        LastFailure = "Select Sign in to confirm your staff access. Vehicle details and "
                            + "pending payment references are kept.";
                        return SessionExpiredResponse();
                    }
                }
                else
                {
                    // With no HTTP reply, only a timeout gets its own message; DNS, connection and
                    // TLS failures all share the connection message.
                    LastFailure = webEx.Status == WebExceptionStatus.Timeout ?
                        "The server request timed out." :
                        "Could not reach the server. Check the internet connection.";
                }
            }
            catch (Exception)
            {
                LastFailure = "The server request could not be completed.";
            }
            return "";
        }

        private static string ValidationBody(Stream stream)
        {
            if (stream == null)
                return "";
            using (StreamReader reader = new StreamReader(stream))
            {
                // The buffer holds one character more than the 65536 limit, so an over-long body
                // fills it to 65537 and is rejected without reading the rest.
                char[] payload = new char[65537];
                int count = 0, read;
                while (count < payload.Length && (read = reader.Read(payload, count,
                                                                      payload.Length - count)) > 0)
                    count += read;
                string body = new string(payload, 0, count);
                // Only a body of at most 65536 characters whose first non-space character is '{'
                // is returned. A 70000-character body or an HTML error page yields an empty
                // string.
                if (count > 65536 || !body.TrimStart().StartsWith("{"))
                    return "";
                return body;
            }
        }

        private static string SessionExpiredResponse()
        {
            return JsonConvert.SerializeObject(new
            {
                response = new
                {
                    error_code = 401,
                    message = "Select Sign in to confirm your staff access. Vehicle details and "
                        + "pending payment references are kept.",
                }
            });
        }
    }
}
