/*
 * Finds LED boards on the local network and pushes short two-line text to them.
 * TrafficLedDiscovery builds a list of addresses to probe and confirms boards by a handshake. For
 * saved or fixed addresses that stay silent, it falls back to a single adapter that answers ARP,
 * and Merge folds the chosen board into a copy of the saved options. TrafficLed keeps one Board
 * per endpoint key in a dictionary guarded by gate, with a serial counter per board so that a
 * queued message is skipped once a newer one is posted. Status texts go into a shared states map
 * that the settings form polls. Apply must run before Completed has any board to address, and
 * Close bumps the serial so pending sends return without writing.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValreDex.Hardware
{
    /// <summary>
    /// A probed address with its port, plus the adapter and MAC when it was found through ARP;
    /// Verified is true only for handshake-confirmed boards.
    /// </summary>
    internal sealed class DisplayCandidate
    {
        internal string IP, Mac; internal int Port = 4001; internal TorreRia.LanAdapter Adapter; internal bool Verified;
        /// <summary>
        /// Renders as address:port followed by whether the board is confirmed or still needs LAN
        /// setup.
        /// </summary>
        public override string ToString() { return IP + ":" + Port + "  ·  " + (Verified ? "SE-1050 verified" : "LAN setup needed"); }
    }

    internal static class TrafficLedDiscovery
    {
        /// <summary>
        /// Fills the address map in priority order and never overwrites an existing key, so a saved
        /// port wins. Saved private displays come first, then hosts 1–254 on up to four distinct
        /// local subnets, then two fixed addresses; the last two groups default to port 4001.
        /// Subnet(x) + host is plain concatenation, so each subnet adds 254 addresses.
        /// </summary>
        internal static async Task<System.Collections.Generic.List<DisplayCandidate>> Find(TrafficLedOptions saved, CancellationToken cancel)
        {
            var adapters = TorreRia.DisplayNetwork.Adapters();
            var ips = new System.Collections.Generic.Dictionary<string, int>();
            foreach (var display in saved.Displays.Where(x => TorreRia.DisplayNetwork.Private(x.IP))) ips[display.IP] = display.Port;
            foreach (var subnet in adapters.SelectMany(x => x.Addresses).Select(TorreRia.DisplayNetwork.Subnet).Distinct().Take(4))
                for (int host = 1; host < 255; host++) if (!ips.ContainsKey(subnet + host)) ips[subnet + host] = 4001;
            foreach (var commonSingle in new[] { "192.168.0.7", "192.168.0.8" }) if (!ips.ContainsKey(commonSingle)) ips[commonSingle] = 4001;

            var found = new System.Collections.Generic.List<DisplayCandidate>();
            // Probes every address in parallel, at most 32 at a time; cancellation while waiting
            // for a slot throws out of WhenAll and ends the search.
            using (var limit = new SemaphoreSlim(32))
                await Task.WhenAll(ips.Select(async item =>
                {
                    await limit.WaitAsync(cancel); try
                    {
                        cancel.ThrowIfCancellationRequested();
                        // found is filled by concurrent lambdas, hence the lock.
                        if (await Task.Run(() => TorreRia.DisplayNetwork.IsDisplay(item.Key, item.Value))) lock (found) found.Add(new DisplayCandidate { IP = item.Key, Port = item.Value, Verified = true });
                    }
                    finally { limit.Release(); }
                }));

            // Offer an unverified display only when exactly one adapter outside its subnet answers ARP; otherwise LAN setup is ambiguous.
            foreach (var unverified in ips.Where(x => saved.Displays.Any(d => d.IP == x.Key) || x.Key == "192.168.0.7" || x.Key == "192.168.0.8"))
            {
                // Addresses that already passed the handshake need no ARP fallback.
                cancel.ThrowIfCancellationRequested(); if (found.Any(x => x.IP == unverified.Key)) continue;
                var candidates = new System.Collections.Generic.List<DisplayCandidate>();
                // Each adapter with no address in the candidate's subnet is asked, and every
                // answer records that adapter and the returned MAC.
                foreach (var adapter in adapters.Where(a => !a.Addresses.Any(ip => TorreRia.DisplayNetwork.Subnet(ip) == TorreRia.DisplayNetwork.Subnet(unverified.Key))))
                {
                    var mac = await Task.Run(() => TorreRia.DisplayNetwork.Arp(unverified.Key, adapter.Source));
                    if (mac != null) candidates.Add(new DisplayCandidate { IP = unverified.Key, Port = unverified.Value, Adapter = adapter, Mac = mac });
                }
                // Candidates added here keep Verified false, so Merge refuses them until they pass
                // the handshake.
                if (candidates.Count == 1) found.Add(candidates[0]);
            }
            return found.OrderBy(x => !x.Verified).ThenBy(x => x.IP).ToList();
        }

        /// <summary>
        /// Returns a new options object and leaves current untouched: displays are copied, Enabled
        /// is forced on and ScrollWelcome off. A display with the same IP and port only changes
        /// lane; a new one is added only while fewer than two are saved. Validate runs last, so a
        /// merged set that breaks its rules throws instead of being returned.
        /// </summary>
        internal static TrafficLedOptions Merge(TrafficLedOptions current, DisplayCandidate selected, string lane)
        {
            if (!selected.Verified || !new[] { "IN", "OUT", "BOTH" }.Contains(lane)) throw new InvalidOperationException("Verify the display and choose its lane.");
            var next = new TrafficLedOptions { Enabled = true, ScrollWelcome = false, ParkingName = current.ParkingName, Displays = current.Displays.Select(x => new TrafficLedEndpoint { IP = x.IP, Port = x.Port, Lane = x.Lane }).ToList() };
            // SingleOrDefault throws if the copy already holds two entries with the same IP and
            // port.
            var existing = next.Displays.SingleOrDefault(x => x.IP == selected.IP && x.Port == selected.Port);
            if (existing != null) existing.Lane = lane; else if (next.Displays.Count < 2) next.Displays.Add(new TrafficLedEndpoint { IP = selected.IP, Port = selected.Port, Lane = lane }); else throw new InvalidOperationException("Two boards are already saved. Remove the unused board in LED settings first.");
            next.Validate(); return next;
        }
    }

    /// <summary>
    /// Drives up to two SE-1050 LED boards. Link: one TCP connection per board (default port
    /// 4001), ASCII lines ending in "\n". "HELLO" is answered "SE-1050 &lt;mac&gt;" on any
    /// connection; "SHOW &lt;line&gt;|&lt;line&gt;", "SCROLL &lt;line&gt;|&lt;line&gt;" and "CLEAR"
    /// are answered "ACK" on the connection that holds the board and "BUSY" on any other.
    /// </summary>
    internal static class TrafficLed
    {
        /// <summary>
        /// Client and Reader are null while no connection is open. Locking on the Board instance
        /// serialises every send to one board.
        /// </summary>
        sealed class Board { internal TrafficLedEndpoint Endpoint; internal int Serial; internal bool Closed; internal TcpClient Client; internal StreamReader Reader; }
        static readonly object gate = new object();
        static readonly System.Collections.Generic.Dictionary<string, Board> boards = new System.Collections.Generic.Dictionary<string, Board>();
        /// <summary>
        /// Keyed by endpoint key and read by Status without taking gate.
        /// </summary>
        static readonly ConcurrentDictionary<string, string> states = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Replaced under gate by Apply; Completed takes the welcome text from it.
        /// </summary>
        static TrafficLedOptions active = new TrafficLedOptions();

        /// <summary>Loads the saved boards, records a new parking name and shows the welcome.</summary>
        internal static void StartSaved(string parkingName)
        {
            try
            {
                // Load, save and Apply errors are swallowed, so start-up continues without boards;
                // Apply runs on the thread pool because it waits for every board's answer.
                var store = new TrafficLedStore(null); var options = store.Load();
                if (parkingName != null && parkingName != options.ParkingName) { options.ParkingName = parkingName; store.Save(options); }
                Task.Run(() => { try { Apply(options); } catch { } });
            }
            catch { }
        }

        internal static void Stop()
        {
            // Closing under gate bumps each serial, so Send calls already queued return without
            // writing.
            lock (gate) { foreach (var board in boards.Values) Close(board); boards.Clear(); states.Clear(); }
        }

        internal static string Status(TrafficLedEndpoint endpoint)
        {
            // The lane check comes first. When HardwareHub is managed and this PC isn't the owner,
            // the hub's status is shown; otherwise the local state is.
            if (!LaneWorkstation.Allows(endpoint.Lane)) return "Off · assigned to another PC / choose an exact lane";
            if (HardwareHub.Managed && !HardwareHub.IsOwner) return HardwareHub.DisplayStatus(endpoint.Key);
            return states.TryGetValue(endpoint.Key, out string state) ? state : "Not sending · save and apply";
        }

        /// <summary>Shows a vehicle for five seconds on the boards of its lane, then the welcome again.</summary>
        internal static void Completed(string lane, string plate, string amount, string method, bool paid, bool pending)
        {
            if (HardwareHub.Managed && !HardwareHub.IsOwner) { HardwareHub.Display(lane, plate, amount, method, paid, pending); return; }
            Board[] targets; string welcome;
            // Targets and welcome are snapshotted under gate and sent outside it; a board set to
            // BOTH receives every lane.
            lock (gate) { targets = boards.Values.Where(b => b.Endpoint.Lane == lane || b.Endpoint.Lane == "BOTH").ToArray(); welcome = Welcome(active); }
            // Example: lane IN, plate ab12, paid 50 Cash gives "SHOW IN AB12|50 CASH"; pending
            // shows PROCESSING, and unpaid without pending leaves the second line blank.
            string text = "SHOW " + Line(lane + " " + plate) + "|" + Line(pending ? "PROCESSING" : paid ? amount + " " + method : "");
            foreach (var board in targets)
            {
                int serial = Post(board, text, "Vehicle message");
                // The welcome returns only if no newer message reached this board; a later
                // vehicle's serial turns this continuation into a no-op, and that vehicle gets its
                // own five seconds.
                Task.Delay(5000).ContinueWith(t => { if (Volatile.Read(ref board.Serial) == serial) Post(board, welcome, "Parking name"); });
            }
        }

        /// <summary>
        /// Keeps boards this PC may drive, closes the rest (blanking them when messages are
        /// switched off) and waits until each kept board answered the welcome.
        /// </summary>
        internal static void Apply(TrafficLedOptions options)
        {
            // Throws before any shared state changes.
            options.Validate();
            Board[] kept, dropped;
            lock (gate)
            {
                active = options;
                // A board is wanted only when messages are enabled, its lane is allowed here and
                // HardwareHub permits a direct connection; an existing Board keeps its connection
                // and only gets the new endpoint.
                var wanted = options.Displays.Where(d => options.Enabled && LaneWorkstation.Allows(d.Lane) && HardwareHub.CanConnectDirect).ToDictionary(d => d.Key);
                dropped = boards.Values.Where(b => !wanted.ContainsKey(b.Endpoint.Key)).ToArray();
                foreach (var board in dropped) { boards.Remove(board.Endpoint.Key); states.TryRemove(board.Endpoint.Key, out string _); }
                foreach (var d in wanted.Values) { if (boards.TryGetValue(d.Key, out Board board)) board.Endpoint = d; else boards[d.Key] = new Board { Endpoint = d }; states[d.Key] = "Connecting"; }
                kept = boards.Values.ToArray();
            }
            string welcome = Welcome(options);
            // Each kept board gets a fresh serial with the welcome, which also cancels any queued
            // vehicle message. Dropped boards are blanked with CLEAR only when messages were
            // switched off, then closed. WaitAll blocks until every send has answered or failed.
            Task.WaitAll(kept.Select(b => Task.Run(() => Send(b, Interlocked.Increment(ref b.Serial), welcome, "Parking name")))
                .Concat(dropped.Select(b => Task.Run(() => { if (!options.Enabled) Send(b, Interlocked.Increment(ref b.Serial), "CLEAR", null); Close(b); }))).ToArray());
        }

        /// <summary>
        /// Example: parking "Central Lot" gives "SHOW WELCOME|CENTRAL LOT".
        /// </summary>
        static string Welcome(TrafficLedOptions options) => (options.ScrollWelcome ? "SCROLL " : "SHOW ") + "WELCOME|" + Line(options.ParkingName);

        /// <summary>Upper-case printable ASCII without the line separator, at most 32 characters.</summary>
        static string Line(string text)
        {
            // Characters outside space to tilde and the pipe become spaces before trimming, so
            // "a|b" becomes "A B".
            var clean = new string((text ?? "").ToUpperInvariant().Select(c => c >= ' ' && c <= '~' && c != '|' ? c : ' ').ToArray()).Trim();
            return clean.Length > 32 ? clean.Substring(0, 32) : clean;
        }

        /// <summary>Newest message wins: an older one still waiting is skipped by its serial.</summary>
        static int Post(Board board, string command, string label)
        {
            // The serial is taken before queuing, so Send can tell whether a newer post followed.
            int serial = Interlocked.Increment(ref board.Serial);
            Task.Run(() => Send(board, serial, command, label));
            return serial;
        }

        static void Send(Board board, int serial, string command, string label)
        {
            lock (board)
            {
                // A stale serial means a newer command was posted or the board was closed.
                if (serial != board.Serial) return;
                // A kept connection the board has since dropped gets one fresh connection.
                for (bool retry = board.Client != null; ; retry = false)
                {
                    try
                    {
                        if (board.Client == null)
                        {
                            var client = new TcpClient();
                            // Connecting waits at most 2 s, and reads and writes are then limited
                            // to 2 s each.
                            if (!client.ConnectAsync(board.Endpoint.IP, board.Endpoint.Port).Wait(2000)) { client.Dispose(); throw new TimeoutException("no answer"); }
                            client.ReceiveTimeout = client.SendTimeout = 2000;
                            board.Client = client; board.Reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                        }
                        var data = Encoding.ASCII.GetBytes(command + "\n"); board.Client.GetStream().Write(data, 0, data.Length);
                        string reply = board.Reader.ReadLine();
                        if (reply == "ACK") { if (label != null) SetState(board, label + " acknowledged · " + DateTime.Now.ToString("HH:mm:ss")); return; }
                        // Any reply but ACK closes the connection; BUSY sets its status without a
                        // retry.
                        Drop(board);
                        if (reply == "BUSY") { SetState(board, "Busy · another PC drives this board"); return; }
                        // A null reply means the board closed the stream; the throw lands in the
                        // catch below, which retries once on a reused connection.
                        throw new IOException(reply == null ? "connection closed" : "unknown reply");
                    }
                    catch (Exception error)
                    {
                        Drop(board);
                        // The innermost exception message becomes the status once no retry is
                        // left.
                        if (!retry) { SetState(board, "No reply · " + error.GetBaseException().Message); return; }
                    }
                }
            }
        }

        /// <summary>
        /// Closed keeps a send that finishes after removal from re-adding the board's status.
        /// </summary>
        static void SetState(Board board, string value) { if (!board.Closed) states[board.Endpoint.Key] = value; }
        static void Drop(Board board) { try { board.Client?.Dispose(); } catch { } board.Client = null; board.Reader = null; }
        /// <summary>
        /// The serial bump makes queued sends and pending welcome restores skip this board.
        /// </summary>
        static void Close(Board board) { board.Closed = true; Interlocked.Increment(ref board.Serial); Drop(board); }
    }
}
