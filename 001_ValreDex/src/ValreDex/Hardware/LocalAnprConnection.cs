/*
 * Locates, validates, stores and uses the settings for a loopback camera service. The settings
 * JSON sits under the user's local application data and may point at a handshake file inside a
 * studio runtime folder. With dual_camera set, it holds separate IN and OUT lane entries. Load
 * runs ReadSettings, SettingsFor and Resolve to produce a connection with a checked port, token
 * and session, or null. Request, LocalRequest and ClipBytes send that token and reject replies
 * whose session differs. When a hub is managed, a non-owner PC gets hub-supplied shared cameras
 * and its requests go through hub packets instead. Save and SaveStartup persist through Write.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValreDex.Hardware {
    internal static class LocalAnprConnection {
        internal static string SettingsPath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreDex", "Desktop", "Anpr", "connection.json"); }
        }
        /// <summary>
        /// Returns null for a missing file or one over 4096 bytes. JSON parse errors propagate to
        /// the caller, which is why Selected, DualCamera and Load catch them.
        /// </summary>
        internal static JObject ReadFile(string path) {
            if (!File.Exists(path) || new FileInfo(path).Length > 4096) return null;
            return JObject.Parse(File.ReadAllText(path));
        }
        /// <summary>
        /// Accepts only drive-letter absolute paths such as C:\x or C:/x, so relative and UNC paths
        /// fail. The length &gt; 3 test rejects a bare root like C:\, and any exception from
        /// GetFullPath yields false.
        /// </summary>
        internal static bool LocalPath(string path) {
            try { return !string.IsNullOrWhiteSpace(path) && System.Text.RegularExpressions.Regex.IsMatch(path, @"^[a-zA-Z]:[\\/]") && Path.GetFullPath(path).Length > 3; }
            catch { return false; }
        }
        internal static JObject Resolve(JObject settings) {
            // A shared entry is accepted only while the hub still validates it. None of the port,
            // token or session checks below apply to it.
            if ((bool?)settings?["shared"] == true) return HardwareHub.ValidCamera(settings) ? settings : null;
            if (settings == null || (bool?)settings["enabled"] != true) return null;
            JObject connection = settings; string file = (string)settings["connection_file"];
            if (file != null) {
                // The handshake file must be local and named exactly desktop-connection.json,
                // ignoring case. Its contents then replace the settings, so the file itself must
                // also say enabled=true.
                if (!LocalPath(file) || !string.Equals(Path.GetFileName(file), "desktop-connection.json", StringComparison.OrdinalIgnoreCase)) return null;
                connection = ReadFile(file);
            }
            if (connection == null || (bool?)connection["enabled"] != true) return null;
            int port = (int?)connection["port"] ?? 0; string token = (string)connection["token"] ?? ""; string session = (string)connection["session"] ?? "";
            // Missing values default to 0 or an empty string, so they fail here. For example, port
            // 80 fails the range check. A token must be 32 to 128 letters, digits, _ or -, and a
            // session exactly 32 lowercase hex digits.
            if (port < 1024 || port > 65535 || !System.Text.RegularExpressions.Regex.IsMatch(token, @"^[a-zA-Z0-9_-]{32,128}$") || !System.Text.RegularExpressions.Regex.IsMatch(session, @"^[a-f0-9]{32}$")) return null;
            return connection;
        }
        internal static bool DualCamera() {
            if (HardwareHub.Managed) return true;
            try { return (bool?)ReadFile(SettingsPath)?["dual_camera"] == true; }
            catch { return false; }
        }
        internal static JObject SettingsFor(JObject settings, string lane) {
            // Outside dual mode the lane is ignored and the settings come back as they are,
            // including null.
            if ((bool?)settings?["dual_camera"] != true) return settings;
            if (lane != "IN" && lane != "OUT") return null;
            JObject selected = settings["lanes"]?[lane] as JObject;
            if (selected == null || (string)selected["lane"] != lane) return null;
            // The entry is deep-cloned so callers can edit it without touching the root until they
            // write it back. A disabled root forces the clone disabled, so one flag switches off
            // both lanes.
            JObject connection = (JObject)selected.DeepClone();
            if ((bool?)settings["enabled"] != true) connection["enabled"] = false;
            return connection;
        }
        internal static JObject ReadSettings(string path, string lane = null) { return SettingsFor(ReadFile(path), lane); }
        internal static string Handshake(string studio, string lane = null) {
            if (lane != null && lane != "IN" && lane != "OUT") throw new InvalidDataException("Invalid camera lane.");
            string root = RuntimeFolder(studio);
            // For example, lane IN gives <runtime>\IN\desktop-connection.json, and no lane gives
            // the file directly in the runtime folder.
            return lane == null ? Path.Combine(root, "desktop-connection.json") : Path.Combine(root, lane, "desktop-connection.json");
        }
        internal static string RuntimeFolder(string studio) {
            string marker = Path.Combine(studio, "runtime-root.txt");
            // A runtime-root.txt marker in the studio folder can redirect the runtime folder to
            // another local absolute path. Without it, the runtime folder is the runtime
            // subfolder.
            if (!File.Exists(marker)) return Path.Combine(studio, "runtime");
            if (new FileInfo(marker).Length > 1024) throw new InvalidDataException("Invalid ANPR settings folder.");
            string path = File.ReadAllText(marker).Trim();
            if (!LocalPath(path)) throw new InvalidDataException("Invalid ANPR settings folder.");
            return Path.GetFullPath(path);
        }
        internal static JObject Load(string path, string lane = null) {
            // A lane workstation that does not allow this lane gets no connection. A non-owner on
            // a managed hub gets hub cameras only for IN or OUT. Any read or parse failure yields
            // null.
            if (LaneWorkstation.Enabled && !LaneWorkstation.Allows(lane)) return null;
            if (HardwareHub.Managed && !HardwareHub.IsOwner) return lane == "IN" || lane == "OUT" ? HardwareHub.Camera(lane) : null;
            try { return Resolve(ReadSettings(path, lane)); } catch { return null; }
        }
        internal static void Save(string path, string studio, bool enabled, string lane = null) {
            if (!LocalPath(studio)) throw new InvalidDataException("Choose a local ANPR Studio folder.");
            string studioPath = Path.GetFullPath(studio);
            string handshake = Handshake(studioPath, lane);
            JObject connection = new JObject { ["enabled"] = enabled, ["studio_folder"] = studioPath, ["connection_file"] = handshake };
            JObject current = ReadFile(path);
            JObject same = lane == null ? current : SettingsFor(current, lane);
            // Auto-start keys carry over only when the studio folder is unchanged (ignoring case).
            // Pointing at a different folder drops them.
            if (string.Equals((string)same?["studio_folder"], studioPath, StringComparison.OrdinalIgnoreCase)) {
                string[] legacy = { "auto_start", "auto_start_profile", "auto_start_forward" };
                foreach (string key in legacy) if (same[key] != null) connection[key] = same[key].DeepClone();
            }
            if (lane != null) {
                // A lane save needs existing dual-camera settings that already contain that lane.
                // A missing file also fails here because current is null.
                if ((bool?)current?["dual_camera"] != true || current["lanes"]?[lane] == null) throw new InvalidDataException("Configure both camera lanes first.");
                connection["lane"] = lane; current["lanes"][lane] = connection; Write(path, current);
            } else {
                // Dual-camera keys also survive only for the same folder, so switching folders in
                // a single save leaves dual mode.
                if (string.Equals((string)same?["studio_folder"], studioPath, StringComparison.OrdinalIgnoreCase)) {
                    string[] dual = { "dual_camera", "lanes" };
                    foreach (string key in dual) if (same[key] != null) connection[key] = same[key].DeepClone();
                }
                Write(path, connection);
            }
        }
        internal static void SaveStartup(string path, string studio, string profile, bool enabled, bool forward, string lane = null) {
            JObject root = ReadFile(path), entry = SettingsFor(root, lane);
            // The target entry must exist and point at this studio folder. For lane saves,
            // SettingsFor returns a clone, so edits go to the clone before it is written back.
            if (entry == null || !LocalPath(studio) || !string.Equals((string)entry["studio_folder"], Path.GetFullPath(studio), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Connect this ANPR Studio folder first.");
            // Enabling auto-start needs an enabled link and a 32-character lowercase hex profile.
            // Disabling removes the profile and forward keys.
            if (enabled && ((bool?)entry["enabled"] != true || !System.Text.RegularExpressions.Regex.IsMatch(profile ?? "", @"^[a-f0-9]{32}$"))) throw new InvalidDataException("Enable the desktop link and select a saved camera.");
            entry["auto_start"] = enabled;
            if (enabled) { entry["auto_start_profile"] = profile; entry["auto_start_forward"] = forward; } else { entry.Remove("auto_start_profile"); entry.Remove("auto_start_forward"); }
            // A lane entry goes back with its own stored enabled flag, not the clone's root
            // override; single-camera settings are the root itself.
            if (entry != root) { entry["enabled"] = root["lanes"][lane]["enabled"]; root["lanes"][lane] = entry; Write(path, root); } else Write(path, entry);
        }
        /// <summary>
        /// Writes the full text to a uniquely named temp file beside the target and then swaps it
        /// in, so readers see the old or the new file, never a partial one. The finally block
        /// removes the temp file if Replace or Move threw. The text is UTF-8 without a BOM.
        /// </summary>
        internal static void Write(string path, JObject data) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, data.ToString(), new UTF8Encoding(false));
            try { if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        internal static JObject Request(JObject connection, string route, JObject command = null) {
            // Shared requests are keyed per lane. The camera is validated before and after the
            // exchange, and the reply's session must match.
            if ((bool?)connection?["shared"] == true) {
                if (!HardwareHub.ValidCamera(connection)) throw new IOException("Shared camera changed. Reconnecting...");
                JObject reply = HardwareHub.ExchangePacket("camera", new JObject { ["lane"] = (string)connection["lane"], ["route"] = route, ["command"] = command }, "json-" + (string)connection["lane"]).Data["result"] as JObject;
                if (!HardwareHub.ValidCamera(connection) || reply == null || (string)reply["session"] != (string)connection["session"]) throw new IOException("Shared camera changed. Reconnecting...");
                return reply;
            }
            if (HardwareHub.Managed && !HardwareHub.IsOwner) throw new IOException("This PC is receiving shared cameras.");
            return LocalRequest(connection, route, command);
        }
        internal static JObject LocalRequest(JObject connection, string route, JObject command = null) {
            // Allows only fixed routes plus query forms with a 64-character hex scope, a numeric
            // after value and a 32-character hex id. For example, /api/events?after=12 passes but
            // /api/events?after= fails. A command body is allowed on just four routes.
            if (Resolve(connection) == null || (
                route != "/api/state" && route != "/api/desktop/camera" && route != "/api/audit/bind" && route != "/api/audit/scenes/ack" &&
                !System.Text.RegularExpressions.Regex.IsMatch(route, @"^/api/audit/scenes\?scope=[a-f0-9]{64}$") && route != "/api/audit/clip/ack" &&
                !System.Text.RegularExpressions.Regex.IsMatch(route, @"^/api/audit/clips\?scope=[a-f0-9]{64}$") &&
                !System.Text.RegularExpressions.Regex.IsMatch(route, @"^/api/events\?after=[0-9]+$") &&
                !System.Text.RegularExpressions.Regex.IsMatch(route, @"^/api/audit\?scope=[a-f0-9]{64}&after=[0-9]+$") && !System.Text.RegularExpressions.Regex.IsMatch(route, @"^/api/audit/evidence\?scope=[a-f0-9]{64}&id=[a-f0-9]{32}$")) ||
                (command != null && route != "/api/desktop/camera" && route != "/api/audit/bind" && route != "/api/audit/clip/ack" && route != "/api/audit/scenes/ack")) throw new InvalidDataException("Invalid local ANPR request");
            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:" + (int)connection["port"] + route);
            request.Proxy = null; request.AllowAutoRedirect = false; request.Timeout = request.ReadWriteTimeout = 1500; request.Headers["X-ValreDex-Token"] = (string)connection["token"];
            if (command != null) {
                byte[] body = Encoding.UTF8.GetBytes(command.ToString(Formatting.None));
                if (body.Length > 4096) throw new InvalidDataException("Invalid camera command.");
                request.Method = "POST"; request.ContentType = "application/json"; request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            }
            // Only scene listings may be large. Every other reply is capped at 65536.
            int limit = route.StartsWith("/api/audit/scenes?", StringComparison.Ordinal) ? 800000 : 65536;
            using (var response = (System.Net.HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                // The content length must be declared and within the limit.
                if (response.StatusCode != System.Net.HttpStatusCode.OK || response.ContentLength < 0 || response.ContentLength > limit) throw new InvalidDataException("Invalid local ANPR response");
                // The buffer holds one character more than the limit, so a body longer than its
                // declared length shows up as count > limit instead of being cut off silently.
                char[] data = new char[limit + 1]; int count = 0;
                while (count < data.Length) { int read = reader.Read(data, count, data.Length - count); if (read <= 0) break; count += read; }
                if (count > limit) throw new InvalidDataException("Oversized local ANPR response");
                JObject result = JObject.Parse(new string(data, 0, count));
                if ((string)result["session"] != (string)connection["session"]) throw new InvalidDataException("ANPR session changed");
                return result;
            }
        }
        internal static byte[] ClipBytes(JObject connection, string scope, string id) {
            // Clips are fetched only over a direct local connection, never for shared entries. The
            // scope and id must match the same hex formats LocalRequest uses.
            if ((bool?)connection?["shared"] == true || Resolve(connection) == null || !System.Text.RegularExpressions.Regex.IsMatch(scope ?? "", "^[a-f0-9]{64}$") || !System.Text.RegularExpressions.Regex.IsMatch(id ?? "", "^[a-f0-9]{32}$")) throw new InvalidDataException("Invalid clip connection.");
            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:" + (int)connection["port"] + "/api/audit/clip?scope=" + scope + "&id=" + id);
            request.Proxy = null; request.AllowAutoRedirect = false; request.Timeout = request.ReadWriteTimeout = 5000; request.Headers["X-ValreDex-Token"] = (string)connection["token"];
            using (var response = (System.Net.HttpWebResponse)request.GetResponse()) {
                if (response.StatusCode != System.Net.HttpStatusCode.OK || response.ContentLength < 100 || response.ContentLength > 4194304 || response.Headers["X-ValreDex-Session"] != (string)connection["session"]) throw new InvalidDataException("Invalid clip response.");
                // The copy also enforces the size cap while reading, so a body longer than its
                // declared length still stops before the total passes the cap.
                using (Stream source = response.GetResponseStream()) using (MemoryStream target = new MemoryStream()) { byte[] buffer = new byte[65536]; int read; while ((read = source.Read(buffer, 0, buffer.Length)) > 0) { if (target.Length + read > 4194304) throw new InvalidDataException("Clip exceeds limit."); target.Write(buffer, 0, read); } return target.ToArray(); }
            }
        }
    }
}
