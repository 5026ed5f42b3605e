/*
 * Serves a customer-display page to a smart-TV browser on the local network, using a small
 * hand-written HTTP/1.1 responder on a TcpListener. The browser loads the page, posts to /pair to
 * get a random bearer token and a six-digit code, and polls /state with that token. Once the
 * operator types the code into the Configure dialog, Approve keeps the token's SHA-256 hash and
 * /state starts returning the display snapshot. Pending codes, the approved hash, the last poll
 * time and open connections all sit behind one lock. TvBrowser holds the single server, starts it
 * at launch when enabled, and saves enabled state and hash in a per-user ProtectedData file.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Windows.Forms;
using ValreDex.Utils;

namespace ValreDex.Payments
{
    internal sealed class TvBrowserServer : IDisposable
    {
        /// <summary>
        /// Fixed listening port for real servers; test servers bind an ephemeral port on loopback
        /// instead.
        /// </summary>
        internal const int Port = 41829;
        private readonly TcpListener listener;
        private readonly TvDisplayState state;
        private readonly byte[] html, logo, car, bike;
        private readonly object gate = new object();
        private readonly List<Pending> pending = new List<Pending>();
        private readonly HashSet<TcpClient> connections = new HashSet<TcpClient>();
        /// <summary>
        /// Set for test servers; LocalPeer then rejects every non-loopback peer.
        /// </summary>
        private readonly bool loopbackOnly;
        /// <summary>
        /// Written by Dispose and read by the accept loop and thread-pool workers.
        /// </summary>
        private volatile bool stopped;
        private string approvedHash;
        /// <summary>
        /// Updated on each approved /state poll; Connected reports true for four seconds after it,
        /// and Approve, Forget and Dispose reset it.
        /// </summary>
        private DateTime lastSeen;
        internal string[] Urls { get; private set; }
        internal string ApprovedHash { get { lock (gate) return approvedHash; } }
        internal bool Connected { get { lock (gate) return lastSeen != default(DateTime) && DateTime.UtcNow - lastSeen < TimeSpan.FromSeconds(4); } }

        /// <summary>
        /// A remembered hash is reused only when it has the exact 64-lowercase-hex form that Hash
        /// produces. The port is read back from the listener because test servers ask for port 0.
        /// Accept is started without awaiting and runs until Dispose.
        /// </summary>
        internal TvBrowserServer(TvDisplayState value, string remembered = null, bool testOnly = false)
        {
            state = value; loopbackOnly = testOnly;
            approvedHash = ValidHash(remembered) ? remembered : null;
            html = Resource("ValreDex.BrowserTv.html"); logo = Resource("ValreDex.Wordmark");
            car = Resource("ValreDex.VehicleCar3D"); bike = Resource("ValreDex.VehicleBike3D");
            listener = new TcpListener(testOnly ? IPAddress.Loopback : IPAddress.Any, testOnly ? 0 : Port);
            listener.Start(8);
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Urls = (testOnly ? new[] { "127.0.0.1" } : Addresses())
                .Select(ip => "http://" + ip + ":" + port + "/").ToArray();
            Accept();
        }
        /// <summary>
        /// GetManifestResourceStream returns null for a missing name, so CopyTo throws and the
        /// constructor fails rather than serving an empty page.
        /// </summary>
        private static byte[] Resource(string name)
        {
            using (var input = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (var output = new MemoryStream()) { input.CopyTo(output); return output.ToArray(); }
        }
        /// <summary>
        /// IPv4 addresses of up, non-loopback adapters that TvLanWire.LocalAddress accepts, without
        /// duplicates; they form Urls, which in turn limit the Host header Serve accepts.
        /// </summary>
        internal static string[] Addresses() => System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && TvLanWire.LocalAddress(a.Address.ToString()))
            .Select(a => a.Address.ToString()).Distinct().ToArray();

        private bool LocalPeer(IPAddress peer)
        {
            if (IPAddress.IsLoopback(peer)) return true;
            if (loopbackOnly || !TvLanWire.LocalAddress(peer.ToString())) return false;
            var remote = peer.GetAddressBytes();
            foreach (var adapter in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up))
                foreach (var unicast in adapter.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)) {
                    var ip = unicast.Address.GetAddressBytes(); var mask = unicast.IPv4Mask.GetAddressBytes();
                    if (Enumerable.Range(0, 4).All(i => (ip[i] & mask[i]) == (remote[i] & mask[i]))) return true;
                }
            return false;
        }

        /// <summary>
        /// Admits at most 16 open connections from local peers and serves each on the thread pool.
        /// An accept failure that comes before stopped is set disposes the whole server, which ends
        /// the loop.
        /// </summary>
        private async Task Accept()
        {
            while (!stopped)
            {
                try {
                    var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    // A peer that is already gone is dropped alone; the server keeps listening.
                    IPAddress peer; try { peer = ((IPEndPoint)client.Client.RemoteEndPoint).Address; } catch { client.Dispose(); continue; }
                    bool accepted; lock (gate) { accepted = !stopped && connections.Count < 16 && LocalPeer(peer); if (accepted) connections.Add(client); }
                    if (!accepted) { client.Dispose(); continue; }
                    Task.Run(() => Serve(client));
                } catch { if (!stopped) Dispose(); }
            }
        }
        /// <summary>
        /// Hex-encoded SHA-256 of the UTF-8 token in lowercase, 64 characters; a null token hashes
        /// like an empty one.
        /// </summary>
        private static string Hash(string token) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(token ?? ""))).Replace("-", "").ToLowerInvariant(); }
        private static bool ValidHash(string value) => value != null && value.Length == 64 && value.All(c => "0123456789abcdef".Contains(c));
        /// <summary>
        /// The code must match an unexpired pending entry. Success replaces any earlier approved
        /// hash, drops every other pending request, and clears lastSeen, so Connected waits for the
        /// newly paired browser's first poll.
        /// </summary>
        internal bool Approve(string code) { lock (gate) { var p = pending.FirstOrDefault(x => x.Code == code && x.Until > DateTime.UtcNow); if (p == null) return false; approvedHash = p.Hash; lastSeen = default(DateTime); pending.Clear(); return true; } }
        internal void Forget() { lock (gate) { approvedHash = null; lastSeen = default(DateTime); pending.Clear(); } }
        /// <summary>
        /// Drops expired requests and caps outstanding ones at 16 (null leads to a 429). The token
        /// is 32 random bytes in unpadded base64url. The code is the first four of fresh random
        /// bytes modulo 1,000,000, zero-padded (42 gives "000042"), redrawn until unique among
        /// pending requests. Only the token's hash is kept, and both expire after two minutes,
        /// which matches Timeout.
        /// </summary>
        private object BeginPair()
        {
            lock (gate)
            {
                pending.RemoveAll(p => p.Until <= DateTime.UtcNow);
                if (pending.Count >= 16) return null;
                var raw = new byte[32]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(raw);
                string token = Convert.ToBase64String(raw).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                string code; do { using (var random = RandomNumberGenerator.Create()) random.GetBytes(raw); code = (BitConverter.ToUInt32(raw, 0) % 1000000).ToString("D6"); } while (pending.Any(p => p.Code == code));
                pending.Add(new Pending { Hash = Hash(token), Code = code, Until = DateTime.UtcNow.AddMinutes(2) });
                return new { Token = token, Code = code, Timeout = 120 };
            }
        }
        /// <summary>
        /// Reads the request head one byte at a time until the blank CRLF CRLF line, giving up at
        /// 4096 bytes or after three seconds; a blocked read throws after the two-second timeout
        /// and the outer catch drops the connection. Requests with a body, duplicate header names
        /// or an unexpected Host or Origin get no content.
        /// </summary>
        private void Serve(TcpClient client)
        {
            try { using (client) {
                client.ReceiveTimeout = client.SendTimeout = 2000; using (var stream = client.GetStream()) {
                    var data = new List<byte>(); var wait = DateTime.UtcNow.AddSeconds(3);
                    while (data.Count < 4096 && DateTime.UtcNow < wait) { int b = stream.ReadByte(); if (b < 0) return; data.Add((byte)b); int n = data.Count; if (n >= 4 && data[n - 4] == 13 && data[n - 3] == 10 && data[n - 2] == 13 && data[n - 1] == 10) break; }
                    if (data.Count >= 4096 || DateTime.UtcNow >= wait) return;
                    var text = Encoding.ASCII.GetString(data.ToArray()); var lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None); var first = lines[0].Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var line in lines.Skip(1)) { int i = line.IndexOf(':'); if (i > 0) { var key = line.Substring(0, i); if (headers.ContainsKey(key)) return; headers[key] = line.Substring(i + 1).Trim(); } }
                    string host;
                    if (first.Length != 3 || !headers.TryGetValue("Host", out host) || !Urls.Any(u => new Uri(u).Authority == host)
                        || (headers.TryGetValue("Origin", out var origin) && origin != "http://" + host) || headers.ContainsKey("Transfer-Encoding") || (headers.TryGetValue("Content-Length", out var contentLength) && contentLength != "0")) { Reply(stream, 403, "text/plain", new byte[0]); return; }
                    var path = first[1];
                    if (first[0] == "GET" && path == "/") { Reply(stream, 200, "text/html; charset=utf-8", html); return; }
                    if (first[0] == "GET" && path == "/logo") { Reply(stream, 200, "image/png", logo); return; }
                    if (first[0] == "GET" && path == "/art/car-3d-v1.png") { Reply(stream, 200, "image/png", car, true); return; }
                    if (first[0] == "GET" && path == "/art/bike-3d-v1.png") { Reply(stream, 200, "image/png", bike, true); return; }
                    // Only the page and its images are served without the X-ValreDex-TV: 1
                    // header. Pairing and state calls need it.
                    if (!headers.TryGetValue("X-ValreDex-TV", out var marker) || marker != "1") { Reply(stream, 403, "text/plain", new byte[0]); return; }
                    // Pairing is the only POST and needs no token; the 429 reply carries a JSON
                    // error for the TV page.
                    if (first[0] == "POST" && path == "/pair") { var pair = BeginPair(); Json(stream, pair == null ? 429 : 200, pair ?? (object)new { error = "Wait two minutes before requesting another code." }); return; }
                    if (first[0] != "GET" || path != "/state") { Reply(stream, 404, "text/plain", new byte[0]); return; }
                    // The token is everything after the 7-character "Bearer " prefix; headers over
                    // 100 characters are refused before hashing.
                    if (!headers.TryGetValue("Authorization", out var auth) || !auth.StartsWith("Bearer ") || auth.Length > 100) { Reply(stream, 401, "text/plain", new byte[0]); return; }
                    var digest = Hash(auth.Substring(7));
                    lock (gate) {
                        // An approved token gets the state snapshot and refreshes lastSeen. A
                        // still-pending token gets 202 with its code and remaining seconds, so the
                        // TV keeps showing the code until the operator approves it.
                        if (approvedHash != null && TvLanWire.SameKey(digest, approvedHash)) { lastSeen = DateTime.UtcNow; Reply(stream, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(state.Snapshot(out var _))); return; }
                        var match = pending.FirstOrDefault(p => TvLanWire.SameKey(p.Hash, digest) && p.Until > DateTime.UtcNow);
                        if (match != null) { Json(stream, 202, new { pairingCode = match.Code, timeoutSeconds = (int)(match.Until - DateTime.UtcNow).TotalSeconds }); return; }
                    }
                    // Unknown or expired tokens fall through to 401, and the TV page can request a
                    // new pairing.
                    Reply(stream, 401, "text/plain", new byte[0]);
                }
            } } catch { } finally { lock (gate) connections.Remove(client); }
        }
        private static void Json(Stream stream, int status, object value) => Reply(stream, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)));
        /// <summary>
        /// Every reply closes the connection; the two art images may be cached long-term, and
        /// everything else is marked no-store.
        /// </summary>
        private static void Reply(Stream stream, int status, string type, byte[] body, bool staticArt = false)
        {
            var header = "HTTP/1.1 " + status + " " + (status == 202 ? "Accepted" : status == 200 ? "OK" : "Unavailable") + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\nCache-Control: " + (staticArt ? "private, max-age=31536000, immutable" : "no-store") + "\r\nReferrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; img-src 'self' data:; connect-src 'self'; frame-ancestors 'none'; base-uri 'none'\r\n\r\n";
            var bytes = Encoding.ASCII.GetBytes(header); stream.Write(bytes, 0, bytes.Length); stream.Write(body, 0, body.Length);
        }
        /// <summary>
        /// Stopping the listener ends the accept loop, and open clients are closed. The approved
        /// hash is kept, although this instance is not reused after Dispose.
        /// </summary>
        public void Dispose() { stopped = true; listener.Stop(); lock (gate) { foreach (var c in connections) c.Close(); connections.Clear(); pending.Clear(); lastSeen = default(DateTime); } }
        private sealed class Pending { internal string Hash, Code; internal DateTime Until; }
    }

    /// <summary>
    /// Owns the single browser-TV server for the process and the stored preference behind it.
    /// </summary>
    internal static class TvBrowser
    {
        /// <summary>
        /// Per-user ProtectedData-encrypted JSON holding Enabled and the approved token hash.
        /// </summary>
        private static readonly string Preference = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreDex", "Desktop", "tv-browser.dat");
        private sealed class Settings { public bool Enabled; public string Hash; }
        private static Settings saved = new Settings();
        private static TvBrowserServer server;

        internal static void Initialize(Form owner)
        {
            // A missing, unreadable or undecryptable file, or a failed start, is swallowed and
            // leaves the TV server off; the server is stopped when the owner form closes.
            try { if (File.Exists(Preference)) saved = JsonConvert.DeserializeObject<Settings>(Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(Preference), null, System.Security.Cryptography.DataProtectionScope.CurrentUser))) ?? new Settings(); if (saved.Enabled) Start(); } catch { }
            owner.FormClosed += (s, e) => Stop();
        }
        /// <summary>
        /// Writes to a .tmp file first, then replaces or moves it, so the existing preference is
        /// swapped only after the new bytes are fully written.
        /// </summary>
        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Preference));
            var bytes = System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(saved)), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var temporary = Preference + ".tmp"; File.WriteAllBytes(temporary, bytes);
            if (File.Exists(Preference)) File.Replace(temporary, Preference, null); else File.Move(temporary, Preference);
        }
        /// <summary>
        /// Does nothing while a server exists; passes the saved hash so a TV paired earlier keeps
        /// working after a restart.
        /// </summary>
        private static void Start() { if (server == null) server = new TvBrowserServer(CustomerTv.State, saved.Hash); }
        internal static void Stop() { server?.Dispose(); server = null; }
        /// <summary>
        /// OK opens the browser setup here; Yes hands off to the Android TV setup in TvLan.
        /// </summary>
        internal static void Choose(Form owner)
        {
            using (var dialog = new Form { Text = "ValreDex · Connect TV", ClientSize = new System.Drawing.Size(610, 230), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            {
                var title = new Label { Text = "Choose how to connect your TV", Bounds = new System.Drawing.Rectangle(24, 20, 560, 36), Font = new System.Drawing.Font("Segoe UI", 18, System.Drawing.FontStyle.Bold) };
                var intro = new Label { Text = "Welcome, UPI QR and FASTag status on your customer TV.", Bounds = new System.Drawing.Rectangle(24, 65, 560, 32) };
                var browser = new Button { Text = "Smart TV browser\nOpen a LAN link · no installation", Bounds = new System.Drawing.Rectangle(24, 112, 270, 80), DialogResult = DialogResult.OK };
                var android = new Button { Text = "Android / Google TV app\nInstall ValreDex TV once", Bounds = new System.Drawing.Rectangle(310, 112, 276, 80), DialogResult = DialogResult.Yes };
                dialog.Controls.AddRange(new Control[] { title, intro, browser, android }); LightTheme.Apply(dialog);
                var result = dialog.ShowDialog(owner);
                if (result == DialogResult.OK) Configure(owner); else if (result == DialogResult.Yes) TvLan.Configure(owner);
            }
        }
        internal static void Configure(Form owner)
        {
            using (var dialog = new Form { Text = "ValreDex · Browser TV", ClientSize = new System.Drawing.Size(630, 430), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            {
                var title = new Label { Text = "Connect any TV with a web browser", Bounds = new System.Drawing.Rectangle(24, 18, 580, 34), Font = new System.Drawing.Font("Segoe UI", 17, System.Drawing.FontStyle.Bold) };
                var steps = new Label { Text = "1. Keep the TV on this PC's router / LAN.\n2. Open the link below in the TV browser.\n3. Enter the 6-digit code shown on that TV.", Bounds = new System.Drawing.Rectangle(24, 67, 580, 64) };
                var urls = new ComboBox { Bounds = new System.Drawing.Rectangle(24, 145, 580, 32), DropDownStyle = ComboBoxStyle.DropDownList, Font = new System.Drawing.Font("Segoe UI", 14) };
                var code = new TextBox { Bounds = new System.Drawing.Rectangle(24, 200, 170, 38), MaxLength = 6, Font = new System.Drawing.Font("Segoe UI", 18), TextAlign = HorizontalAlignment.Center };
                var pair = new Button { Text = "Pair this TV", Bounds = new System.Drawing.Rectangle(212, 197, 190, 43) };
                var forget = new Button { Text = "Forget paired TV", Bounds = new System.Drawing.Rectangle(418, 197, 186, 43) };
                var status = new Label { Text = "", Bounds = new System.Drawing.Rectangle(24, 262, 580, 65) };
                var start = new Button { Text = "Start / reconnect", Bounds = new System.Drawing.Rectangle(24, 357, 180, 42) };
                var stop = new Button { Text = "Disconnect", Bounds = new System.Drawing.Rectangle(220, 357, 180, 42) };
                var close = new Button { Text = "Done", Bounds = new System.Drawing.Rectangle(416, 357, 188, 42) };
                dialog.Controls.AddRange(new Control[] { title, steps, urls, code, pair, forget, status, start, stop, close }); LightTheme.Apply(dialog);
                // Pairing needs a running server and exactly six digits; forgetting needs an
                // approved hash.
                Action refresh = () => { if (dialog.IsDisposed) return; pair.Enabled = server != null && code.Text.Length == 6 && code.Text.All(char.IsDigit); forget.Enabled = server != null && server.ApprovedHash != null; };
                // Runs when the dialog is shown and on Start / reconnect. A start failure shows
                // its message, and an empty address list means the PC has no usable LAN address.
                Action enable = () => { try { Start(); saved.Enabled = true; Save(); urls.Items.Clear(); urls.Items.AddRange(server.Urls); if (urls.Items.Count > 0) urls.SelectedIndex = 0; status.Text = urls.Items.Count == 0 ? "Connect this PC to your router / LAN first." : "Open this link on TV. If it cannot open, allow ValreDex Desktop on your private Windows network."; } catch (Exception ex) { status.Text = ex.Message; } refresh(); };
                // If saving the new hash fails, the pairing is undone in memory, so the running
                // server and the stored file stay in agreement.
                pair.Click += (s, e) => { if (server == null) return; if (!server.Approve(code.Text)) { status.Text = "Code not found or expired. Use the current code shown on your TV."; return; } try { saved.Hash = server.ApprovedHash; Save(); status.Text = "Paired. Keep the TV browser open for automatic display."; code.Clear(); } catch (Exception ex) { server.Forget(); saved.Hash = null; status.Text = "Pairing was not saved: " + ex.Message; } refresh(); };
                forget.Click += (s, e) => { server?.Forget(); saved.Hash = null; try { Save(); status.Text = "TV pairing removed. Pair a TV again to show requests."; } catch (Exception ex) { status.Text = ex.Message; } refresh(); };
                start.Click += (s, e) => enable();
                // A failed save is ignored here, so Enabled may still read true at the next
                // launch.
                stop.Click += (s, e) => { Stop(); saved.Enabled = false; try { Save(); } catch { } status.Text = "TV display stopped. Select Start / reconnect to resume."; refresh(); };
                code.TextChanged += (s, e) => refresh();
                close.Click += (s, e) => { dialog.Close(); };
                dialog.Shown += (s, e) => enable();
                // Polls once a second while the modal dialog is open and overwrites the status
                // only while Connected is true; the timer is disposed when the dialog closes.
                using (var timer = new System.Windows.Forms.Timer { Interval = 1000 })
                {
                    timer.Tick += (s, e) => { if (server != null && server.Connected) status.Text = "TV connected · Keep its browser open. Reconnects automatically after a brief interruption."; };
                    timer.Start();
                    dialog.ShowDialog(owner);
                }
            }
        }
    }
}
