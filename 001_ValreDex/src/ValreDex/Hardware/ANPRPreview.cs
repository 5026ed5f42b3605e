/*
 * Fetches one camera frame for display, either over loopback HTTP from the local camera service or
 * as a packet relayed by the hardware hub when the connection is marked shared. Request picks the
 * path and then hands the body and headers to Read. Read turns the session, source, lane, active
 * and timestamp headers into either a decoded image or a message-only frame. Callers can pass the
 * previous capture time so an identical frame comes back marked unchanged without being decoded
 * again.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValreDex.Hardware {
    /// <summary>
    /// Result of one fetch. Image is null for message-only and unchanged frames, and Unchanged
    /// tells the caller to keep showing its last image. The caller owns the bitmap and must dispose
    /// the frame.
    /// </summary>
    internal sealed class LocalAnprFrame : IDisposable {
        internal Bitmap Image; internal DateTime CapturedUtc; internal string Message; internal string Lane; internal bool Unchanged;
        public void Dispose() { if (Image != null) Image.Dispose(); Image = null; }
    }
    internal static class LocalAnprPreview {
        internal const int MaxBytes = 2097152;
        /// <summary>
        /// A managed hub always counts as selected and a missing file never does. Otherwise only an
        /// explicit enabled=false turns it off: a missing key, an oversized file (ReadFile returns
        /// null) or a parse error all give true.
        /// </summary>
        internal static bool Selected(string settingsPath) {
            if (HardwareHub.Managed) return true;
            if (!File.Exists(settingsPath)) return false;
            try { return (bool?)LocalAnprConnection.ReadFile(settingsPath)?["enabled"] != false; }
            catch { return true; }
        }
        internal static bool Same(JObject first, JObject second) {
            return first != null && second != null && (string)first["token"] == (string)second["token"] &&
                (string)first["session"] == (string)second["session"] && (int?)first["port"] == (int?)second["port"];
        }
        /// <summary>
        /// Allows half a second of clock skew into the future and four seconds of age. For example,
        /// a frame captured at 12:00:00 is fresh at 12:00:03 and stale at 12:00:05.
        /// </summary>
        internal static bool Fresh(DateTime capturedUtc, DateTime now) {
            double age = (now.ToUniversalTime() - capturedUtc).TotalSeconds;
            return age >= -0.5 && age <= 4.0;
        }
        /// <summary>
        /// The connection must resolve, and the lane must be IN, OUT or ANY. A shared connection
        /// serves only its own lane or ANY.
        /// </summary>
        internal static LocalAnprFrame Request(JObject connection, string lane, bool snapshot = false, DateTime? previousCapturedUtc = null) {
            if (LocalAnprConnection.Resolve(connection) == null || (lane != "IN" && lane != "OUT" && lane != "ANY")) throw new InvalidDataException("Open ANPR Setup and connect to Studio.");
            if ((bool?)connection["shared"] == true) {
                if (lane != (string)connection["lane"] && lane != "ANY") throw new InvalidDataException("Camera lane changed.");
                HubPacket packet = HardwareHub.ExchangePacket("camera", new JObject { ["lane"] = (string)connection["lane"], ["route"] = snapshot ? "/api/snapshot" : "/api/preview" }, (snapshot ? "snapshot-" : "preview-") + (string)connection["lane"]);
                // The hub exchange can take time, so the camera is revalidated after it in case
                // the shared assignment changed meanwhile.
                if (!HardwareHub.ValidCamera(connection)) throw new IOException("Shared camera changed. Reconnecting...");
                WebHeaderCollection headers = new WebHeaderCollection();
                foreach (var pair in (JObject)packet.Data["headers"]) headers[pair.Key] = (string)pair.Value;
                using (MemoryStream input = new MemoryStream(packet.Bytes, false)) {
                    // No previous capture time is passed, so shared frames are always fully
                    // decoded and never reported as unchanged.
                    LocalAnprFrame shared = Read(input, packet.Bytes.Length, (string)packet.Data["mime"], headers, (string)connection["session"], lane, DateTime.UtcNow);
                    if (shared.Image != null) shared.Message = "Shared camera live";
                    return shared;
                }
            }
            if (HardwareHub.Managed && !HardwareHub.IsOwner) throw new IOException("Shared camera reconnecting.");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + (int)connection["port"] + (snapshot ? "/api/snapshot" : "/api/preview"));
            request.Proxy = null; request.AllowAutoRedirect = false; request.Timeout = request.ReadWriteTimeout = 1500;
            request.Headers["X-ValreDex-Token"] = (string)connection["token"];
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream()) {
                if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("ANPR camera preview unavailable.");
                // Snapshots drop the previous capture time, so they always return a real image.
                return Read(stream, response.ContentLength, response.ContentType, response.Headers, (string)connection["session"], lane, DateTime.UtcNow, snapshot ? null : previousCapturedUtc);
            }
        }
        /// <summary>
        /// Checks run in a fixed order. A missing or different session throws so the caller
        /// reconnects. Setup problems (wrong source, lane, inactive camera or stale frame) return a
        /// message-only frame. Malformed data throws.
        /// </summary>
        internal static LocalAnprFrame Read(Stream stream, long length, string mime, WebHeaderCollection headers, string session, string lane, DateTime now, DateTime? previousCapturedUtc = null) {
            if (headers["X-ValreDex-Session"] == null) throw new InvalidDataException("Update ANPR Studio to 0.3.2 for desktop video.");
            if (headers["X-ValreDex-Session"] != session) throw new InvalidDataException("ANPR session changed. Reconnecting...");
            if (headers["X-ValreDex-Source"] != "camera") return new LocalAnprFrame { Message = "Select LAN camera in ANPR Studio." };
            string frameLane = headers["X-ValreDex-Lane"];
            // && binds tighter than ||, so this rejects a frame lane other than IN or OUT, and
            // also a requested IN or OUT lane that differs from the frame's lane.
            if (frameLane != "IN" && frameLane != "OUT" || (lane != "ANY" && frameLane != lane)) return new LocalAnprFrame { Message = "Select the " + lane + " lane in ANPR Studio." };
            if (headers["X-ValreDex-Active"] != "1") return new LocalAnprFrame { Message = "Start the camera in ANPR Studio." };
            double capturedUnix;
            // Rejects unparseable, non-finite, negative and over-range values before AddSeconds
            // can throw on them.
            if (!double.TryParse(headers["X-ValreDex-Captured-At"], NumberStyles.Float, CultureInfo.InvariantCulture, out capturedUnix) || double.IsNaN(capturedUnix) || double.IsInfinity(capturedUnix) || capturedUnix < 0 || capturedUnix > 253402300799)
                throw new InvalidDataException("Invalid ANPR frame timestamp.");
            DateTime capturedUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(capturedUnix);
            if (!Fresh(capturedUtc, now)) return new LocalAnprFrame { Message = "Waiting for a fresh camera frame..." };
            // An unknown content length (-1) fails the length < 4 test, so the body must always
            // declare its size.
            if (length < 4 || length > MaxBytes || !string.Equals(mime, "image/jpeg", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid ANPR preview image.");
            byte[] data = new byte[(int)length]; int offset = 0;
            // Read may return fewer bytes than asked for, so it loops until the buffer is full or
            // the stream ends. A short body then fails the offset check below.
            while (offset < data.Length) { int read = stream.Read(data, offset, data.Length - offset); if (read <= 0) break; offset += read; }
            if (offset != data.Length || data[0] != 255 || data[1] != 216) throw new InvalidDataException("Incomplete ANPR preview image.");
            // This comes after the full body is read and its header bytes checked, so an unchanged
            // frame is still validated and skips only the decode.
            if (previousCapturedUtc.HasValue && capturedUtc == previousCapturedUtc.Value)
                return new LocalAnprFrame {
                    Unchanged = true, CapturedUtc = capturedUtc, Lane = frameLane,
                    Message = headers["X-ValreDex-Forwarding"] == "1" ? "Local ANPR live · forwarding on" : "Local ANPR live · forwarding off"
                };
            using (MemoryStream input = new MemoryStream(data, false)) using (Image source = Image.FromStream(input, false, true)) {
                // Besides the per-side cap, the total area is capped. A 4096×1000 image has
                // 4,096,000 pixels and is rejected even though both sides are within 4096.
                if (source.RawFormat.Guid != ImageFormat.Jpeg.Guid || source.Width > 4096 || source.Height > 4096 || (long)source.Width * source.Height > 4000000) throw new InvalidDataException("ANPR preview image is too large.");
                return new LocalAnprFrame {
                    Image = new Bitmap(source), CapturedUtc = capturedUtc, Lane = frameLane,
                    Message = headers["X-ValreDex-Forwarding"] == "1" ? "Local ANPR live · forwarding on" : "Local ANPR live · forwarding off"
                };
            }
        }
    }
}
