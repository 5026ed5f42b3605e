/*
 * Coordinates the desktop hub with the local ANPR camera services for the IN and OUT lanes.
 * WriteFence publishes an owner lease, with a deadline converted from Stopwatch ticks to seconds,
 * to the hub folder and to each local lane's runtime folder. WorkerAllowed checks a worker against
 * the hub copy by parent PID, lease format and a deadline at most 15 seconds ahead. Lane settings
 * come from LocalAnprConnection and feed StopCameras, ServicesSafe and Proxy. StopCameras can also
 * end a service older than 0.4.6 found listening on its lane's loopback port. Proxy forwards only
 * allowlisted routes: JPEG preview and snapshot over a direct HTTP request, everything else
 * through LocalRequest.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ValreDex.Hardware
{
    static class HubLocal
    {
        /// <summary>
        /// Only failing fence checks write this, so it keeps the reason from the most recent
        /// failure even after a later check passes.
        /// </summary>
        internal static string LastFenceFailure;
        [DllImport("iphlpapi.dll", SetLastError = true)]
        static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, uint reserved);
        internal static JObject Camera(string lane)
        {
            // Any failure reading or resolving a lane's settings gives null, which callers treat
            // as "no camera for this lane".
            try { return LocalAnprConnection.Resolve(LocalAnprConnection.ReadSettings(LocalAnprConnection.SettingsPath, lane)); }
            catch { return null; }
        }
        internal static void WriteFence(string lease, long deadline)
        {
            // The deadline is in Stopwatch ticks and is stored as seconds, so 30,000,000 ticks at
            // a frequency of 10,000,000 becomes 3.0.
            WriteLeaseFile(Path.Combine(HardwareHub.Folder, "owner-fence.json"), new JObject {
                ["schema"] = 1, ["lease"] = lease,
                ["deadline"] = (double)deadline / System.Diagnostics.Stopwatch.Frequency,
                ["pid"] = System.Diagnostics.Process.GetCurrentProcess().Id
            });
            // Each lane is written on its own, and a failing lane is skipped silently so that it
            // cannot block the other lane.
            foreach (string lane in new[] { "IN", "OUT" })
                try {
                    var studio = (string)LocalAnprConnection.ReadSettings(LocalAnprConnection.SettingsPath, lane)?["studio_folder"];
                    // Lanes whose studio folder is not a local path get no lane fence file.
                    if (!LocalAnprConnection.LocalPath(studio)) continue;
                    var folder = Path.Combine(LocalAnprConnection.RuntimeFolder(studio), lane);
                    // A lane the workstation may not serve gets an empty lease and deadline 0;
                    // WorkerAllowedFor's checks would reject both, because the lease fails the
                    // 32-hex pattern and the remaining time is not above zero.
                    bool granted = !LaneWorkstation.Enabled || LaneWorkstation.Allows(lane);
                    WriteLeaseFile(Path.Combine(folder, "desktop-hub-fence.json"), new JObject {
                        ["schema"] = 1, ["lease"] = granted ? lease : "",
                        ["deadline"] = granted ? (double)deadline / System.Diagnostics.Stopwatch.Frequency : 0,
                        ["pid"] = System.Diagnostics.Process.GetCurrentProcess().Id
                    });
                } catch {}
        }
        internal static void WriteLeaseFile(string path, JObject value)
        {
            // Makes up to ten attempts, 10 ms apart, on IOException only; the tenth IOException is
            // rethrown, and any other exception propagates at once.
            for (int attempt = 0;; attempt++) try { LocalAnprConnection.Write(path, value); break; }
                                              catch (IOException) { if (attempt >= 9) throw; Thread.Sleep(10); }
        }
        internal static bool WorkerAllowed(int parent)
        {
            // Stopwatch timestamp in seconds, on the same clock as the deadline written by
            // WriteFence.
            return WorkerAllowedFor(Path.Combine(HardwareHub.Folder, "owner-fence.json"),
                                    parent, (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency);
        }
        internal static bool WorkerAllowedFor(string path, int parent, double now)
        {
            // Keep the lease file read tightly bounded before parsing it.
            var observed = System.Diagnostics.Stopwatch.StartNew();
            // IOException, for example a file locked during a concurrent WriteLeaseFile, is
            // retried every 5 ms until 250 ms have passed; any other exception fails at once.
            for (int attempt = 0;; attempt++) try {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Files over 4096 bytes are refused before they are read at all.
                    if (stream.Length > 4096) return false;
                    using (var reader = new StreamReader(stream))
                    {
                        var lease = JObject.Parse(reader.ReadToEnd());
                        // Time reading the file counts against the lease: with deadline 100.0, now
                        // 95.0 and 0.01 s elapsed, 4.99 s remain, which is valid.
                        double local = (double)lease["deadline"] - now - observed.Elapsed.TotalSeconds;
                        // All must hold: schema 1, pid equal to the caller's parent, a lease of
                        // exactly 32 lowercase hex characters, and a remaining time above 0 and no
                        // more than 15 s.
                        bool valid = (int?)lease["schema"] == 1 && (int?)lease["pid"] == parent &&
                                     Regex.IsMatch((string)lease["lease"] ?? "", "^[a-f0-9]{32}$") &&
                                     local > 0 && local <= 15d;
                        if (!valid) LastFenceFailure = "metadata or deadline";
                        return valid;
                    }
                }
            } catch (IOException error) {
                if (observed.ElapsedMilliseconds < 250) { Thread.Sleep(5); continue; }
                LastFenceFailure = error.GetType().Name + ":" + error.HResult; return false;
            } catch (Exception error) { LastFenceFailure = error.GetType().Name + ":" + error.HResult; return false; }
        }
        internal static async Task StopCameras()
        {
            // Both lanes run in parallel, and each swallows its own errors, so the returned task
            // completes without faulting.
            await Task.WhenAll(new[] { "IN", "OUT" }.Select(lane => Task.Run(() => {
                try {
                    var settings = Camera(lane); if (settings == null) return;
                    var state = LocalAnprConnection.LocalRequest(settings, "/api/desktop/camera");
                    // Stops only an active session in camera mode fixed to this same lane, echoing
                    // back its session and run_id.
                    if ((bool?)state["state"]?["active"] == true && (string)state["state"]["mode"] == "camera" &&
                        (string)state["state"]["fixed_lane"] == lane)
                        LocalAnprConnection.LocalRequest(settings, "/api/desktop/camera", new JObject {
                            ["action"] = "stop", ["session"] = (string)state["session"], ["run_id"] = (long)state["run_id"] });
                    // Runs whether or not a stop was sent.
                    UpgradeOldService(settings, lane);
                } catch {}
            })));
        }
        static int ListenerPid(int port)
        {
            // The first call, with a null buffer, only reports the needed size; sizes outside 4
            // bytes to 1 MiB give 0.
            int size = 0; GetExtendedTcpTable(IntPtr.Zero, ref size, false, 2, 3, 0);
            if (size < 4 || size > 1048576) return 0;
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try {
                // Family 2 and table class 3 request the IPv4 listener table with owning PIDs: a
                // row count followed by 24-byte rows.
                if (GetExtendedTcpTable(buffer, ref size, false, 2, 3, 0) != 0) return 0;
                byte[] bytes = new byte[size]; Marshal.Copy(buffer, bytes, 0, size);
                int rows = BitConverter.ToInt32(bytes, 0);
                // The bound keeps each row inside the copied bytes even if the row count is
                // larger.
                for (int i = 0; i < rows && 4 + (i + 1) * 24 <= size; i++) {
                    int offset = 4 + i * 24;
                    if (BitConverter.ToInt32(bytes, offset) == 2 && bytes[offset + 4] == 127 && bytes[offset + 5] == 0 &&
                        bytes[offset + 6] == 0 && bytes[offset + 7] == 1 && bytes[offset + 8] * 256 + bytes[offset + 9] == port)
                        return BitConverter.ToInt32(bytes, offset + 20);
                }
            } finally { Marshal.FreeHGlobal(buffer); }
            // 0 means no matching listener or a failed query, and callers stop there.
            return 0;
        }
        static void UpgradeOldService(JObject connection, string lane)
        {
            Version current;
            // A version that is missing or unparsable also leaves the service alone; only versions
            // below 0.4.6 go on.
            if (!Version.TryParse((string)LocalAnprConnection.LocalRequest(connection, "/api/state")["version"], out current) ||
                current >= new Version(0, 4, 6))
                return;
            // IN must be on 41832 and OUT on 41833, as in ServicesSafeFor.
            int port = (int)connection["port"]; if (port != (lane == "IN" ? 41832 : 41833)) return;
            int pid = ListenerPid(port); if (pid <= 0) return;
            using (var process = System.Diagnostics.Process.GetProcessById(pid)) {
                var official = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                            "ValreDex", "Desktop", "App") + Path.DirectorySeparatorChar;
                var executable = Path.GetFullPath(process.MainModule.FileName);
                // The listener must be a python.exe or pythonw.exe under
                // LocalApplicationData\ValreDex\Desktop\App\<x.y.z>\ANPR\.venv\Scripts.
                if (!executable.StartsWith(official, StringComparison.OrdinalIgnoreCase) ||
                    !Regex.IsMatch(executable.Substring(official.Length),
                                   @"^\d+\.\d+\.\d+\\ANPR\\\.venv\\Scripts\\python(?:w)?\.exe$",
                                   RegexOptions.IgnoreCase)) return;
                // Identity and exact session must both stand immediately before taking ownership.
                if ((string)LocalAnprConnection.LocalRequest(connection, "/api/state")["session"] != (string)connection["session"] ||
                    ListenerPid(port) != pid) return;
                // Waits at most 2 s for the killed process to exit.
                process.Kill(); process.WaitForExit(2000);
            }
        }
        internal static bool ServicesSafe()
        {
            try {
                var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
                // The listening lookup here always answers true or false, never null.
                return ServicesSafeFor(Camera, port => listeners.Any(endpoint => endpoint.Port == port),
                                       connection => LocalAnprConnection.LocalRequest(connection, "/api/state"));
            } catch { return false; }
        }
        /// <summary>
        /// Returns true only if, for both lanes, the configured port matches the lane's expected
        /// port and the lane either has no listener or serves version 0.4.6 or later.
        /// </summary>
        internal static bool ServicesSafeFor(Func<string, JObject> camera, Func<int, bool?> listening,
                                             Func<JObject, JObject> readState)
        {
            foreach (string lane in new[] { "IN", "OUT" }) try {
                int port = lane == "IN" ? 41832 : 41833;
                var listening_state = listening(port);
                var connection = camera(lane);
                // A configured port that differs from the expected one fails even when nothing is
                // listening.
                if (connection != null && (int?)connection["port"] != port) return false;
                if (listening_state == false) continue;
                // An unknown listening state, or a listener with no readable settings, counts as
                // unsafe.
                if (listening_state != true || connection == null) return false;
                // For example, an IN listener reporting 0.4.5 makes the whole check false.
                if (!Version.TryParse((string)readState(connection)["version"], out Version current) ||
                    current < new Version(0, 4, 6)) return false;
            } catch { return false; }
            return true;
        }
        internal static HubPacket Proxy(string lane, string route, JObject command)
        {
            var connection = Camera(lane); if (connection == null) throw new IOException("Camera reconnecting.");
            if (route == "/api/preview" || route == "/api/snapshot") {
                // Image routes take no command body.
                if (command != null) throw new InvalidDataException();
                var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + (int)connection["port"] + route);
                request.Proxy = null; request.AllowAutoRedirect = false;
                // The same 1500 ms limit applies to connecting and to reading.
                request.ReadWriteTimeout = request.Timeout = 1500;
                request.Headers["X-ValreDex-Token"] = (string)connection["token"];
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var source = response.GetResponseStream()) {
                    // Rejected unless the body is 4 to MaxBytes of JPEG and the session and lane
                    // headers match this connection and lane.
                    if (response.ContentLength < 4 || response.ContentLength > LocalAnprPreview.MaxBytes ||
                        response.ContentType != "image/jpeg" || response.Headers["X-ValreDex-Session"] != (string)connection["session"] ||
                        response.Headers["X-ValreDex-Lane"] != lane) throw new InvalidDataException();
                    // Reads exactly ContentLength bytes; a stream that ends early throws.
                    var bytes = new byte[(int)response.ContentLength]; int offset = 0, read;
                    while (offset < bytes.Length && (read = source.Read(bytes, offset, bytes.Length - offset)) > 0) offset += read;
                    if (offset != bytes.Length) throw new EndOfStreamException();
                    var headers = new JObject();
                    // Copies only these six response headers into the packet metadata.
                    foreach (var name in new[] { "Session", "Source", "Lane", "Active", "Forwarding", "Captured-At" })
                        headers["X-ValreDex-" + name] = response.Headers["X-ValreDex-" + name];
                    return new HubPacket(new JObject { ["ok"] = true, ["headers"] = headers, ["mime"] = "image/jpeg" }, bytes);
                }
            }
            string scope = AuditRules.Scope("https://www.lot-portal.example/staff/api/", DrabeVio.Utils.GlobalData.VendorId);
            // Reads take no command: state, desktop camera, events after a cursor of up to 18
            // digits, and audit list or evidence within this vendor's scope.
            bool publicRead = (route == "/api/state" || route == "/api/desktop/camera" ||
                               Regex.IsMatch(route ?? "", @"^/api/events\?after=[0-9]{1,18}$") ||
                               Regex.IsMatch(route ?? "", @"^/api/audit\?scope=" + scope + @"&after=[0-9]{1,18}$") ||
                               Regex.IsMatch(route ?? "", @"^/api/audit/evidence\?scope=" + scope + @"&id=[a-f0-9]{32}$")) && command == null;
            // The one allowed write is an audit bind whose body has exactly one property, a scope
            // equal to this vendor's.
            bool privateCommand = route == "/api/audit/bind" && command != null && command.Count == 1 && (string)command["scope"] == scope;
            if (!publicRead && !privateCommand) throw new UnauthorizedAccessException();
            return new HubPacket(new JObject { ["ok"] = true, ["result"] = LocalAnprConnection.LocalRequest(connection, route, command) }, null);
        }
    }
}
