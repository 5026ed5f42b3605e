/*
 * Configures RFID readers and runs each one in its own child process. RfidReaders loads and saves
 * reader profiles as JSON, and Start relaunches this executable with worker arguments for each
 * enabled endpoint. Inside the child, RfidWorker.Run opens the reader through ReaderProtocols,
 * polls it, and writes each tag or status as one JSON line on standard output. The parent parses
 * those lines, stamps them with the profile's name and lane, records per-endpoint status and
 * raises TagRead, which Bind delivers to a page's UI thread. Static maps keyed by endpoint are
 * shared under locks, and output counts only while its process is still the one registered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace ValreDex.Hardware
{
    internal sealed class ReaderProfile
    {
        public string Name { get; set; }
        public string Brand { get; set; } = "Unspecified / OEM";
        public string Protocol { get; set; } = "swnet";
        public string IP { get; set; }
        public int Port { get; set; } = 60000;
        public string Lane { get; set; } = "Both";
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Status is kept only at runtime and is not written to readers.json.
        /// </summary>
        [JsonIgnore] public string Status { get; set; } = "Disconnected";
    }

    internal sealed class ReaderTag
    {
        public string EPC, TID, Signature, Lane, Reader, Status;
        /// <summary>
        /// Set on the receiving side to report whether the source of this tag is still the active
        /// one; it is never serialized.
        /// </summary>
        [JsonIgnore] internal Func<bool> IsCurrent;
    }

    internal static class TagParser
    {
        /// <summary>
        /// Walks up to count length-prefixed records in the first length bytes of buffer; each
        /// record is its first byte plus that many following bytes, and the hex data starts three
        /// bytes in.
        /// </summary>
        internal static IEnumerable<ReaderTag> Parse(byte[] buffer, int length, int count)
        {
            // Bad arguments end the sequence with no tags rather than throwing.
            if (buffer == null || length < 0 || length > buffer.Length || count < 0) yield break;
            for (int offset = 0, n = 0; n < count && offset < length; n++)
            {
                int packet = buffer[offset];
                // A length byte under 3, or a record running past length, stops parsing; tags
                // already yielded still stand.
                if (packet < 3 || offset + packet + 1 > length) yield break;
                // When the high bit of the record's second byte is set, six bytes are held back
                // from the hex data.
                int tidLen = (buffer[offset + 1] & 0x80) != 0 ? 6 : 0;
                int epcLen = packet - 3 - tidLen;
                // Records with fewer than 12 data bytes yield nothing, but they still advance the
                // offset and still use up one of count.
                if (epcLen >= 12)
                {
                    // For example, packet 15 without the flag gives epcLen 12 and 24 hex
                    // characters, all of which go to EPC. With 24 data bytes, the 48 characters
                    // split into a 24-character EPC and a 24-character TID. Anything past 48
                    // characters becomes Signature.
                    string full = BitConverter.ToString(buffer, offset + 3, epcLen).Replace("-", "");
                    yield return new ReaderTag
                    {
                        EPC = full.Substring(0, 24),
                        TID = full.Length >= 48 ? full.Substring(24, 24) : "",
                        Signature = full.Length > 48 ? full.Substring(48) : ""
                    };
                }
                // Skips the length byte and its packet bytes to reach the next record.
                offset += packet + 1;
            }
        }
    }

    internal static class RfidWorker
    {
        /// <summary>
        /// Runs inside the child process. After args[0] come the IP, port, parent process id, an
        /// optional protocol (default swnet) and an optional 'shared' flag; invalid arguments
        /// return with no output.
        /// </summary>
        internal static void Run(string[] args)
        {
            if ((args.Length != 4 && args.Length != 5 && args.Length != 6)
                || !IPAddress.TryParse(args[1], out IPAddress _) || !ushort.TryParse(args[2], out ushort port)
                || port == 0 || !int.TryParse(args[3], out int parent) || parent <= 0)
                return;
            string protocol = args.Length >= 5 ? args[4] : "swnet";
            // AutoFlush makes each JSON line reach the parent's line reader at once.
            var output = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            if (!ReaderProtocols.Supported(protocol))
            {
                output.WriteLine(JsonConvert.SerializeObject(new ReaderTag
                { Status = "Unsupported protocol - check reader setup" }));
                return;
            }
            // In shared mode a background thread polls HubLocal.WorkerAllowed every 150 ms and
            // exits the whole process once it returns false. Any sixth argument other than
            // 'shared' ends the worker at once.
            if (args.Length == 6)
            {
                if (args[5] != "shared") return;
                new Thread(() =>
                {
                    while (true)
                    {
                        if (!HubLocal.WorkerAllowed(parent)) Environment.Exit(0);
                        Thread.Sleep(150);
                    }
                })
                { IsBackground = true }.Start();
            }
            // open tracks a verified connection, last is when the reader last proved alive, and
            // failures counts consecutive failed Identify probes.
            bool open = false; var last = DateTime.MinValue; int failures = 0; IReaderConnection reader = null;
            while (true)
            {
                // The loop ends once the parent has exited or can no longer be looked up, so a
                // worker without a parent stops.
                try { if (Process.GetProcessById(parent).HasExited) break; } catch { break; }
                // Any exception while connecting or reading is caught below: the worker reports
                // 'Reader unavailable', marks the connection closed so the next pass reopens it,
                // and waits 2 seconds.
                try
                {
                    if (!open)
                    {
                        if (reader != null) reader.Dispose();
                        reader = ReaderProtocols.Create(protocol);
                        open = reader.Open(args[1], port);
                        // A connection only counts once Identify answers; otherwise it is dropped,
                        // 'Reconnecting' is reported, and it is retried after 2 seconds.
                        if (open && reader.Identify() == null) { reader.Dispose(); open = false; }
                        output.WriteLine(JsonConvert.SerializeObject(new ReaderTag { Status = open ? "Connected - waiting for tag" : "Reconnecting" }));
                        if (!open) { Thread.Sleep(2000); continue; }
                        failures = 0; last = DateTime.UtcNow; reader.StartReading();
                    }
                    // After 10 seconds without a tag or a successful probe, Identify is tried;
                    // three failures in a row, about 30 seconds of silence, force a reconnect.
                    if ((DateTime.UtcNow - last).TotalSeconds >= 10)
                    {
                        last = DateTime.UtcNow;
                        failures = reader.Identify() != null ? 0 : failures + 1;
                        if (failures >= 3) { reader.Dispose(); open = false; continue; }
                    }
                    var tags = reader.Read();
                    foreach (var tag in tags) output.WriteLine(JsonConvert.SerializeObject(tag));
                    // Any tag read is proof of life, so it resets both the failure count and the
                    // probe timer.
                    if (tags.Count > 0) { failures = 0; last = DateTime.UtcNow; }
                }
                catch { output.WriteLine(JsonConvert.SerializeObject(new ReaderTag { Status = "Reader unavailable" })); open = false; Thread.Sleep(2000); }
                // Each pass pauses 120 ms before polling again.
                Thread.Sleep(120);
            }
            if (reader != null) reader.Dispose();
        }
    }

    internal static class RfidReaders
    {
        /// <summary>
        /// Profiles are stored per Windows user under local application data.
        /// </summary>
        internal static readonly string PathName = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ValreDex", "Desktop", "readers.json");
        /// <summary>
        /// All three maps are keyed by Endpoint. Workers holds the child process, Configurations
        /// the protocol|lane|name it was started with, and States the last status text;
        /// Configurations is only changed under the Workers lock.
        /// </summary>
        private static readonly Dictionary<string, Process> Workers = new Dictionary<string, Process>();
        private static readonly Dictionary<string, string> Configurations = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> States = new Dictionary<string, string>();
        internal static event Action<ReaderTag> TagRead;
        /// <summary>
        /// Parsing and re-printing the address gives one key per address however it was typed;
        /// Parse throws if IP is not an address.
        /// </summary>
        internal static string Endpoint(ReaderProfile p) { return IPAddress.Parse(p.IP).ToString() + ":" + p.Port; }
        /// <summary>
        /// A change to the protocol, lane or name makes Start restart that endpoint's worker.
        /// </summary>
        private static string Configuration(ReaderProfile p) { return p.Protocol + "|" + p.Lane + "|" + p.Name; }
        internal static bool IsRunning(ReaderProfile p)
        { lock (Workers) return Workers.TryGetValue(Endpoint(p), out Process process) && !process.HasExited; }
        /// <summary>
        /// Lists the distinct IPs that have a registered worker, whether or not the process is
        /// still running.
        /// </summary>
        internal static string[] RunningIPs()
        { lock (Workers) return Workers.Keys.Select(x => x.Split(':')[0]).Distinct().ToArray(); }
        internal static string Status(ReaderProfile profile)
        {
            // Checks run in order: a lane this PC may not use, then an unparsable IP, then a
            // hub-managed non-owner, which asks HardwareHub. Only after those is the local status
            // map used.
            if (!LaneWorkstation.Allows(profile.Lane)) return "Off · assigned to another PC / choose an exact lane";
            if (!IPAddress.TryParse(profile.IP, out IPAddress _)) return "Not configured";
            if (HardwareHub.Managed && !HardwareHub.IsOwner) return HardwareHub.ReaderStatus(Endpoint(profile));
            lock (States) return States.TryGetValue(Endpoint(profile), out string state) ? state : "Disconnected";
        }
        internal static void ReceiveShared(ReaderTag tag)
        {
            // Shared tags are accepted only on a hub-managed non-owner, and only when IsCurrent is
            // set and returns true.
            if (HardwareHub.Managed && !HardwareHub.IsOwner && tag.IsCurrent != null && tag.IsCurrent())
                TagRead?.Invoke(tag);
        }
        private static void SetStatus(ReaderProfile profile, string value)
        { profile.Status = value; lock (States) States[Endpoint(profile)] = value; }
        internal static bool Active { get { lock (Workers) return Workers.Count > 0; } }

        internal static List<ReaderProfile> Load()
        {
            // An existing readers.json wins, and a file holding JSON null yields an empty list.
            // Otherwise one profile is built from the Settings1 IP and port, falling back to the
            // project settings when Settings1 has no IP; an unparsable port becomes 60000.
            if (File.Exists(PathName))
                return JsonConvert.DeserializeObject<List<ReaderProfile>>(File.ReadAllText(PathName)) ?? new List<ReaderProfile>();
            string ip = Settings1.Default.rfid_ipaddress;
            string portText = Settings1.Default.rfid_port;
            if (string.IsNullOrWhiteSpace(ip))
            {
                ip = ValreDex.Properties.Settings.Default.rfid_ipaddress;
                portText = ValreDex.Properties.Settings.Default.rfid_port;
            }
            var list = new List<ReaderProfile>();
            if (!string.IsNullOrWhiteSpace(ip))
                list.Add(new ReaderProfile
                {
                    Name = "Existing reader",
                    IP = ip,
                    Port = int.TryParse(portText, out int p) ? p : 60000
                });
            return list;
        }

        internal static void Validate(IEnumerable<ReaderProfile> profiles)
        {
            var endpoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in profiles)
            {
                // Each profile needs a name, an IPv4 address, a port from 1 to 65535, and a lane
                // of exactly IN, OUT or Both (case-sensitive); the first failure throws a message
                // meant for the user.
                if (p == null || string.IsNullOrWhiteSpace(p.Name) || !IPAddress.TryParse(p.IP, out IPAddress ip)
                    || ip.AddressFamily != AddressFamily.InterNetwork || p.Port < 1 || p.Port > 65535
                    || !new[] { "IN", "OUT", "Both" }.Contains(p.Lane))
                    throw new InvalidOperationException("Enter a name, valid IPv4 address, port 1–65535 and lane for every reader.");
                // Disabled profiles may keep an unsupported protocol; only enabled ones are
                // checked.
                if (p.Enabled && !ReaderProtocols.Supported(p.Protocol))
                    throw new InvalidOperationException("Check the new reader protocol before switching it On.");
                // Endpoints must be unique whatever the brand or protocol, because every map here
                // is keyed by endpoint.
                if (!endpoints.Add(Endpoint(p)))
                    throw new InvalidOperationException("A reader IP and port can only be added once, even under another brand.");
            }
        }
        internal static void Save(List<ReaderProfile> profiles)
        {
            Validate(profiles);
            Directory.CreateDirectory(Path.GetDirectoryName(PathName));
            // Writes a .new file and then swaps it in, keeping the previous file as .bak, so a
            // failed write leaves readers.json as it was.
            string temp = PathName + ".new";
            File.WriteAllText(temp, JsonConvert.SerializeObject(profiles, Formatting.Indented));
            if (File.Exists(PathName)) File.Replace(temp, PathName, PathName + ".bak");
            else File.Move(temp, PathName);
        }

        internal static void Start(List<ReaderProfile> profiles)
        {
            Validate(profiles);
            // Validation runs first, so invalid profiles throw even when preview mode or hub
            // settings keep any worker from starting.
            if (DrabeVio.Utils.GlobalData.PreviewOnly || !HardwareHub.CanConnectDirect) return;
            // Profiles for lanes this PC may not use are dropped, so the pass below stops their
            // workers as unwanted.
            profiles = profiles.Where(x => LaneWorkstation.Allows(x.Lane)).ToList();
            // ToDictionary throws on a duplicate endpoint, which Validate has already ruled out.
            var wanted = profiles.Where(x => x.Enabled).ToDictionary(Endpoint);
            lock (Workers)
            {
                // First pass: a worker is killed and forgotten when its endpoint is no longer
                // wanted, its process has exited, or its recorded configuration differs. Renaming
                // a reader or changing its lane is enough.
                foreach (var endpoint in Workers.Keys.ToArray())
                {
                    var process = Workers[endpoint];
                    if (!wanted.TryGetValue(endpoint, out ReaderProfile profile) || process.HasExited
                        || !Configurations.TryGetValue(endpoint, out string configured) || configured != Configuration(profile))
                    {
                        Workers.Remove(endpoint); Configurations.Remove(endpoint);
                        try { if (!process.HasExited) process.Kill(); } catch { }
                        process.Dispose();
                        lock (States) States.Remove(endpoint);
                    }
                }
            }

            // Second pass: each enabled endpoint without a live worker gets a new one.
            foreach (var profile in profiles.Where(x => x.Enabled))
            {
                if (IsRunning(profile)) continue;
                // A JSON round trip gives the handlers their own copy, so later edits to the
                // caller's profile do not change the name, lane or endpoint they report.
                var config = JsonConvert.DeserializeObject<ReaderProfile>(JsonConvert.SerializeObject(profile));
                // The child is this same executable, given IP, port, this process's id and the
                // protocol, plus 'shared' when the hub is managed or lane workstation mode is on.
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo(
                        Application.ExecutablePath,
                        "--rfid-worker " + IPAddress.Parse(config.IP) + " " + config.Port.ToString() + " "
                        + Process.GetCurrentProcess().Id.ToString() + " " + config.Protocol
                        + ((HardwareHub.Managed || LaneWorkstation.Enabled) ? " shared" : ""))
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardOutput = true, RedirectStandardError = true,
                        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                    },
                    EnableRaisingEvents = true
                };
                process.OutputDataReceived += (s, e) =>
                {
                    if (string.IsNullOrWhiteSpace(e.Data)) return;
                    // Lines from a process that is no longer the registered worker for this
                    // endpoint, such as one replaced by Start, are ignored.
                    lock (Workers) { if (!Workers.TryGetValue(Endpoint(config), out Process current) || !ReferenceEquals(current, process)) return; }
                    try
                    {
                        // A malformed line throws and is dropped by the empty catch.
                        var value = JsonConvert.DeserializeObject<ReaderTag>(e.Data);
                        if (value == null) return;
                        value.Reader = config.Name;
                        value.Lane = config.Lane;
                        // IsCurrent lets consumers drop a tag that was queued before this worker
                        // was replaced or stopped.
                        value.IsCurrent = () => { lock (Workers) return Workers.TryGetValue(Endpoint(config), out Process current) && ReferenceEquals(current, process); };
                        if (!LaneWorkstation.Allows(config.Lane)) return;
                        // A status line updates the endpoint's status. A line with an EPC stamps a
                        // 'Read' status with local time and raises TagRead on this output thread,
                        // not the UI thread.
                        if (value.Status != null) SetStatus(config, value.Status);
                        else if (!string.IsNullOrWhiteSpace(value.EPC))
                        {
                            SetStatus(config, "Read " + DateTime.Now.ToString("HH:mm:ss"));
                            TagRead?.Invoke(value);
                        }
                    }
                    catch { }
                };
                process.Exited += (s, e) =>
                {
                    // Only the still-registered process may mark its endpoint Disconnected, so an
                    // old worker killed during a restart cannot overwrite the new worker's status.
                    lock (Workers) { if (Workers.TryGetValue(Endpoint(config), out Process current) && ReferenceEquals(current, process)) SetStatus(config, "Disconnected"); }
                };
                SetStatus(config, "Connecting");
                // The process is registered before it starts, so output arriving right after
                // launch already matches the registered process.
                lock (Workers) { Workers[Endpoint(config)] = process; Configurations[Endpoint(config)] = Configuration(config); }
                // If launching fails, the registration is undone and the status becomes 'Could not
                // start reader'.
                try { process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine(); }
                catch { lock (Workers) { Workers.Remove(Endpoint(config)); Configurations.Remove(Endpoint(config)); } process.Dispose(); SetStatus(config, "Could not start reader"); }
            }
        }

        /// <summary>
        /// Kills every worker and clears all three maps; Exited events from the killed processes no
        /// longer match any registered worker, so States stays empty.
        /// </summary>
        internal static void Stop()
        {
            lock (Workers)
            {
                var old = Workers.Values.ToArray(); Workers.Clear(); Configurations.Clear();
                foreach (var process in old)
                {
                    try { if (!process.HasExited) process.Kill(); } catch { }
                    process.Dispose();
                }
            }
            lock (States) States.Clear();
        }

        /// <summary>
        /// Subscribes callback to tags whose lane matches direction (compared case-insensitively)
        /// or is Both, until page is disposed.
        /// </summary>
        internal static void Bind(Control page, string direction, Action<ReaderTag> callback)
        {
            string last = null; var lastAt = DateTime.MinValue;
            Action<ReaderTag> handler = tag =>
            {
                // Cheap checks run on the reading thread; IsCurrent is checked again on the UI
                // thread, because the worker may change before the posted call runs.
                if (page.IsDisposed || !page.IsHandleCreated || (tag.IsCurrent != null && !tag.IsCurrent())
                    || (tag.Lane != "Both" && !string.Equals(tag.Lane, direction, StringComparison.OrdinalIgnoreCase))) return;
                try
                {
                    // BeginInvoke throws InvalidOperationException if the handle is destroyed
                    // after the checks; that tag is then dropped.
                    page.BeginInvoke(new Action(() =>
                    {
                        if (!page.Visible || !page.Enabled || (tag.IsCurrent != null && !tag.IsCurrent())
                            || (last == tag.EPC && (DateTime.UtcNow - lastAt).TotalSeconds < 3)) return;
                        last = tag.EPC; lastAt = DateTime.UtcNow; callback(tag);
                    }));
                }
                catch (InvalidOperationException) { }
            };
            TagRead += handler;
            // Unsubscribing on Disposed stops the static event from keeping the page alive.
            page.Disposed += (s, e) => TagRead -= handler;
        }
    }
}
