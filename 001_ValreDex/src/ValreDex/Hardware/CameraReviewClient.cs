/*
 * Posts a JSON payload to the camera review service on behalf of the vendor, staff and token
 * captured when the instance was created, and returns the parsed reply. Current compares those
 * captured values with GlobalData before sending and again after the reply, so a login change or
 * preview mode makes Request throw. A reply is accepted only if it is within the size limit, has
 * schema 1 and carries the same vendor id. For HTTP errors, the reply's "error" text becomes the
 * exception message.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using ValreDex.Utils;
using DrabeVio.Utils;

namespace ValreDex.Hardware
{
    internal sealed class CameraReviewClient
    {
        private readonly string vendor = Convert.ToString(GlobalData.VendorId), staff = Convert.ToString(GlobalData.StaffId), token = GlobalData.AuthToken;
        internal bool Current { get { return !GlobalData.PreviewOnly && !string.IsNullOrEmpty(token) && token == GlobalData.AuthToken && vendor == Convert.ToString(GlobalData.VendorId) && staff == Convert.ToString(GlobalData.StaffId); } }

        internal JObject Request(JObject payload)
        {
            if (!Current) throw new InvalidOperationException("Login changed. Reopen Camera review.");
            // Overwrites any vendor or staff ids the caller put in the payload.
            payload["vendor_id"] = vendor; payload["staff_id"] = staff;
            var request = (HttpWebRequest)DesktopVersion.Create("https://parking-service.example/staff/api/desktop_camera_review.php");
            request.Method = "POST"; request.AllowAutoRedirect = false; request.ContentType = "application/json"; request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token; request.Timeout = request.ReadWriteTimeout = 45000;
            byte[] body = Encoding.UTF8.GetBytes(payload.ToString(Newtonsoft.Json.Formatting.None));
            // The limit applies to the UTF-8 byte length, not the character count.
            if (body.Length > 5700000) throw new InvalidDataException("Movement clip too large.");
            request.ContentLength = body.Length;
            try
            {
                using (Stream output = request.GetRequestStream()) output.Write(body, 0, body.Length);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    JObject result = Read(response);
                    if (!Current) throw new InvalidOperationException("Login changed. Reopen Camera review.");
                    if (result["schema"] == null || (int?)result["schema"] != 1 || (string)result["vendor_id"] != vendor) throw new InvalidDataException("Invalid camera response.");
                    return result;
                }
            }
            catch (WebException exception)
            {
                // Only a WebException comes here. Exceptions thrown inside the try pass through
                // unchanged, and an unreadable error reply falls back to the generic message.
                using (HttpWebResponse response = exception.Response as HttpWebResponse)
                {
                    string message = "Camera service unavailable. Refresh and retry.";
                    if (response != null) try { message = (string)Read(response)["error"] ?? message; } catch { }
                    throw new InvalidOperationException(message);
                }
            }
        }

        private static JObject Read(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // Reading stops once the buffer is full, and a full buffer is rejected. The
                // longest accepted reply is therefore one character shorter than the buffer.
                char[] buffer = new char[1048577]; int used = 0, read;
                while (used < buffer.Length && (read = reader.Read(buffer, used, buffer.Length - used)) > 0) used += read;
                if (used == buffer.Length) throw new InvalidDataException("Oversized camera response.");
                return JObject.Parse(new string(buffer, 0, used));
            }
        }
    }
}
