/*
 * Shows a customer-facing page on a TV by serving it from a loopback-only HTTP server and
 * mirroring the Chrome tab that displays it through Google Cast. TvPageServer returns the embedded
 * page at "/" and, for requests that carry the bearer token from the page URL's fragment, the logo
 * and a versioned JSON snapshot of TvDisplayState. TvCastController launches Chrome with a fresh
 * profile and a remote-debugging port, finds the tab showing that URL, and drives it with DevTools
 * commands over a WebSocket. A background receive loop matches replies to pending commands by id
 * and turns Cast sink events into Sinks and Status, raising Changed. Start must have found sinks
 * before Connect can mirror to one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValreDex.Payments {
    internal sealed class TvPageServer : IDisposable {
        readonly TcpListener listener;
        readonly TvDisplayState state;
        readonly byte[] html, logo;
        readonly string token;
        /// <summary>
        /// Volatile because Dispose sets it on one thread while the accept loop reads it on
        /// another.
        /// </summary>
        volatile bool stopped;
        /// <summary>
        /// Count of connections being served, raised in Accept and lowered in the finally of Serve.
        /// </summary>
        int clients;
        internal string Url { get; private set; }
        internal TvPageServer(TvDisplayState value) {
            state = value;
            // 32 random bytes encode to 44 Base64 characters ending in one '='; trimming it and
            // swapping '+' and '/' gives a 43-character URL-safe token.
            var bytes = new byte[32];
            using(var cryptography = RandomNumberGenerator.Create()) cryptography.GetBytes(bytes);
            token = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // GetManifestResourceStream returns null for a missing resource name, so both embedded
            // resources must exist or the constructor throws at CopyTo.
            using(var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValreDex.CustomerTv.html"))
            using(var output = new MemoryStream()) { input.CopyTo(output); html = output.ToArray(); }
            using(var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValreDex.Wordmark"))
            using(var output = new MemoryStream()) { input.CopyTo(output); logo = output.ToArray(); }
            // Port 0 lets the OS pick a free port, which is read back on the next line; 8 is the
            // pending-connection backlog.
            listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(8);
            // Browsers do not send the fragment with HTTP requests, so "/" is fetched without the
            // token and every other path needs it returned in the Authorization header.
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/#" + token;
            // Not awaited: the accept loop runs in the background for the life of the server.
            Accept();
        }
        async Task Accept() {
            while(!stopped) {
                // When Dispose stops the listener, the pending accept throws and stopped ends the
                // loop quietly; any other accept failure disposes the server.
                try {
                    var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    // Allows at most 8 concurrent connections; a ninth is closed at once and its
                    // increment undone here, since Serve never runs for it.
                    if(Interlocked.Increment(ref clients) > 8) { Interlocked.Decrement(ref clients); client.Dispose(); continue; }
                    Task.Run(() => Serve(client));
                }
                catch { if(!stopped) Dispose(); break; }
            }
        }
        void Serve(TcpClient client) {
            try { using(client) {
                // Three-second read and write timeouts stop a silent client from holding one of
                // the 8 slots indefinitely.
                client.ReceiveTimeout = client.SendTimeout = 3000;
                NetworkStream stream = client.GetStream();
                var bytes = new List<byte>();
                // Reads one byte at a time until the blank line (CR LF CR LF) ending the headers;
                // any body is never read.
                while(bytes.Count < 8192) {
                    int b = stream.ReadByte(); if(b < 0) return; bytes.Add((byte)b);
                    int n = bytes.Count; if(n >= 4 && bytes[n - 4] == 13 && bytes[n - 3] == 10 && bytes[n - 2] == 13 && bytes[n - 1] == 10) break;
                }
                // A header block of 8192 bytes or more is dropped without a reply, even one whose
                // terminator falls exactly on byte 8192.
                if(bytes.Count >= 8192) return;
                string[] lines = Encoding.ASCII.GetString(bytes.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
                // The request line must split into exactly three parts (method, path, version),
                // checked below.
                string[] request = lines[0].Split(' ');
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach(var line in lines.Skip(1)) {
                    int colon = line.IndexOf(':');
                    if(colon > 0) {
                        // A repeated header name, compared case-insensitively, closes the
                        // connection without a reply; lines without a colon, or starting with one,
                        // are ignored.
                        string name=line.Substring(0,colon); if(headers.ContainsKey(name))return; headers[name] = line.Substring(colon + 1).Trim();
                    }
                }
                string authority = new Uri(Url).Authority; string origin;
                if(request.Length != 3 || request[0] != "GET" || !headers.TryGetValue("Host", out var sentHost) || sentHost != authority || (headers.TryGetValue("Origin", out origin) && origin != "http://" + authority)) {
                    Reply(stream, 403, "text/plain", new byte[0]); return;
                }
                // Only the bare path "/" skips the token check; "/?x" falls through to it and then
                // to 404.
                if(request[1] == "/") { Reply(stream, 200, "text/html; charset=utf-8", html); return; }
                string authorization;
                if(!headers.TryGetValue("Authorization", out authorization) || !SameToken(authorization, "Bearer " + token)) {
                    Reply(stream, 403, "text/plain", new byte[0]); return;
                }
                if(request[1] == "/logo") { Reply(stream, 200, "image/png", logo); return; }
                if(request[1] == "/state") {
                    string version;
                    string body = state.Snapshot(out version);
                    string etag;
                    // The If-None-Match value is compared as a raw string with the version from
                    // Snapshot, so a match yields 304 with an empty body and the same ETag.
                    if(headers.TryGetValue("If-None-Match", out etag) && etag == version) Reply(stream, 304, "application/json", new byte[0], version);
                    else Reply(stream, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(body), version); return;
                }
                Reply(stream, 404, "text/plain", new byte[0]);
            }} catch { /* A disconnected customer TV does not affect POS. */ } finally { Interlocked.Decrement(ref clients); }
        }
        /// <summary>
        /// Compares in time that depends only on length: every character pair is XORed into diff,
        /// so the position of the first mismatch is not revealed. For "ab" and "ac", diff becomes
        /// 'b'^'c' = 1 and the result is false.
        /// </summary>
        static bool SameToken(string a,string b) {
            if(a.Length != b.Length) return false;
            int diff=0;
            for(int i=0;i<a.Length;i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
        /// <summary>
        /// Writes status line and headers as ASCII; reason text is "OK" for 200, "Not Modified" for
        /// 304 and "Unavailable" for every other status.
        /// </summary>
        static void Reply(Stream stream, int status, string type, byte[] body, string etag = null) {
            string head = "HTTP/1.1 " + status + " " + (status == 200 ? "OK" : status == 304 ? "Not Modified" : "Unavailable") +
                "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length +
                "\r\nConnection: close\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; img-src 'self' data: blob:; connect-src 'self'; frame-ancestors 'none'; base-uri 'none'\r\n" +
                (etag == null ? "" : "ETag: " + etag + "\r\n") + "\r\n";
            byte[] bytes = Encoding.ASCII.GetBytes(head);
            stream.Write(bytes, 0, bytes.Length);
            // Empty bodies are skipped; Content-Length 0 already tells the client there is nothing
            // to read.
            if(body.Length > 0) stream.Write(body, 0, body.Length);
        }
        /// <summary>
        /// stopped is set before Stop so the exception from the pending accept is read as shutdown
        /// rather than failure.
        /// </summary>
        public void Dispose() { stopped = true; listener.Stop(); }
    }

    /// <summary>
    /// Owns one Chrome process, its page server and its DevTools WebSocket, and exposes discovered
    /// Cast sinks and a user-facing status.
    /// </summary>
    internal sealed class TvCastController : IDisposable {
        readonly TvDisplayState state;
        /// <summary>
        /// Cancelled by Dispose to end polling delays, sends and the receive loop.
        /// </summary>
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// A ClientWebSocket allows only one send at a time, so Command and the closing message in
        /// Dispose take this lock.
        /// </summary>
        readonly SemaphoreSlim sends = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Maps command ids to completions: Command adds an entry before sending, Receive completes
        /// it, Command removes it in finally.
        /// </summary>
        readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> pending = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        TvPageServer page;
        Process chrome;
        ClientWebSocket socket;
        int sequence;
        bool disposed;
        /// <summary>
        /// Set by Connect so later sink updates can keep reporting the connection while that sink
        /// has a session.
        /// </summary>
        string connectedSink;
        internal bool DiagnosticLogging { get; set; }
        internal bool Closed { get; private set; }
        internal TvSink[] Sinks { get; private set; } = new TvSink[0];
        internal string Status { get; private set; } = "Searching for TVs…";
        internal event Action Changed;
        internal TvCastController(TvDisplayState value) { state = value; }
        /// <summary>
        /// Checks the three usual Chrome install locations in order and returns the first that
        /// exists, or null.
        /// </summary>
        internal static string ChromePath() {
            return new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe")
            }.FirstOrDefault(File.Exists);
        }
        internal async Task Start() {
            if(disposed) throw new InvalidOperationException("Search again to reconnect TV.");
            // With a live socket, a repeated search only re-enables Cast discovery instead of
            // launching another browser.
            if(socket != null && socket.State == WebSocketState.Open) { await Command("Cast.enable", new { }); return; }
            var path = ChromePath();
            if(path == null) throw new InvalidOperationException("Install Google Chrome on this PC to connect the TV. No browser is needed on the TV.");
            page = new TvPageServer(state);
            // A new profile per start keeps each launch separate and gives Chrome a known folder
            // for its DevToolsActivePort file.
            string profile = Path.Combine(Path.GetTempPath(), "ValreDex-Customer-TV", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(profile);
            // Written before launch so the setting is already in the profile when Chrome opens it.
            if(DiagnosticLogging) File.WriteAllText(Path.Combine(profile, "Local State"), "{\"internal_only_uis_enabled\":true}");
            string diagnostic = DiagnosticLogging ? " --enable-logging=stderr --vmodule=cast_socket*=2,cast_auth_util*=2,cast_media_sink_service_impl*=2" : "";
            // With --remote-debugging-port=0 Chrome chooses the port itself and writes it to
            // DevToolsActivePort, which is polled below.
            chrome = Process.Start(new ProcessStartInfo(path, "--user-data-dir=\"" + profile + "\" --remote-debugging-address=127.0.0.1 --remote-debugging-port=0 --no-first-run --no-default-browser-check --disable-background-timer-throttling --disable-renderer-backgrounding --window-size=1280,800" + diagnostic + " --new-window \"" + page.Url + "\"") { UseShellExecute = false, WindowStyle = ProcessWindowStyle.Minimized });
            string portFile = Path.Combine(profile, "DevToolsActivePort");
            string[] data = null;
            // Polls up to 100 times, 100 ms apart (about 10 s); read errors while Chrome is still
            // writing are ignored, and at least two lines are required, the first being the port.
            for(int attempt = 0; attempt < 100; attempt++) {
                lifetime.Token.ThrowIfCancellationRequested();
                try { if(File.Exists(portFile)) data = File.ReadAllLines(portFile); } catch(IOException) { }
                if(data != null && data.Length >= 2) break;
                await Task.Delay(100, lifetime.Token);
            }
            int discoveredPort;
            if(data == null || !int.TryParse(data[0], out discoveredPort) || discoveredPort < 1 || discoveredPort > 65535) throw new InvalidOperationException("TV connection could not start. Close the customer TV window and search again.");
            JObject target = null;
            using(var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }){Timeout = TimeSpan.FromSeconds(3)}) {
                string port = discoveredPort.ToString();
                // Retries up to 50 times for the page target whose URL equals page.Url exactly,
                // fragment token included.
                for(int retry = 0; retry < 50; retry++) {
                    string targets = await http.GetStringAsync("http://127.0.0.1:" + port + "/json/list");
                    target = JArray.Parse(targets).OfType<JObject>().FirstOrDefault(t => (string)t["type"] == "page" && (string)t["url"] == page.Url);
                    if(target != null) break;
                    await Task.Delay(100, lifetime.Token);
                }
            }
            Uri debugSocket;
            // The debugger URL must be ws, loopback and on the discovered port before it is
            // connected to.
            if(target == null || !Uri.TryCreate((string)target["webSocketDebuggerUrl"], UriKind.Absolute, out debugSocket) || debugSocket.Scheme != "ws" || !debugSocket.IsLoopback || debugSocket.Port != discoveredPort) throw new InvalidOperationException("The customer TV window is not ready. Search again.");
            socket = new ClientWebSocket();
            socket.Options.Proxy = null;
            await socket.ConnectAsync(debugSocket, lifetime.Token);
            // Started before the first Command so that replies are routed to pending completions;
            // not awaited.
            Receive();
            JObject documentState = null;
            // Polls until the page has loaded completely and contains the element with id
            // 'client'; the checks after the loop report what was last seen.
            for(int retry = 0; retry < 50; retry++) {
                var evaluation = await Command("Runtime.evaluate", new { expression = "({ready:document.readyState,customerPage:!!document.getElementById('client'),secure:window.isSecureContext,presentation:typeof PresentationRequest,origin:location.origin})", returnByValue = true }, 12000);
                documentState = evaluation["result"]?["result"]?["value"] as JObject;
                if(documentState?["customerPage"] != null && (bool)documentState["customerPage"] && (string)documentState["ready"] == "complete") break;
                await Task.Delay(100, lifetime.Token);
            }
            if(documentState?["customerPage"] == null || !(bool)documentState["customerPage"]) throw new InvalidOperationException("Customer TV page did not load: " + documentState);
            if((string)documentState["presentation"] != "function") throw new InvalidOperationException("Chrome presentation support is unavailable: " + documentState);
            // Turns on Cast sink discovery in the browser; results arrive as Cast.sinksUpdated
            // events handled in Receive.
            await Command("Cast.enable", new { });
            // awaitPromise is false so the command returns immediately; a later rejection is kept
            // in window.castDiscoveryError for the check below.
            var discovery = await Command("Runtime.evaluate", new { expression = "new PresentationRequest('cast:CC1AD845').start().catch(function(e){window.castDiscoveryError=e.name+': '+e.message;});", returnByValue = true, awaitPromise = false });
            // Only a synchronous exception appears in exceptionDetails here; only its first line
            // is shown.
            string discoveryError = (string)discovery["result"]?["exceptionDetails"]?["exception"]?["description"];
            if(!string.IsNullOrWhiteSpace(discoveryError)) throw new InvalidOperationException("TV discovery could not start: " + discoveryError.Split('\n')[0]);
            // Gives sink events 2.5 s to arrive; if none did, the stored discovery error, if any,
            // becomes the status.
            await Task.Delay(2500, lifetime.Token);
            if(Sinks.Length == 0) {
                var error = await Command("Runtime.evaluate", new { expression = "window.castDiscoveryError || ''", returnByValue = true });
                string message = (string)error["result"]?["result"]?["value"];
                Status = string.IsNullOrEmpty(message) ? "No TV found yet. Keep Mi TV on, enable Chromecast / Google Cast, and use the same router. Search again." : "TV discovery: " + message;
                Changed?.Invoke();
            }
        }
        internal async Task Connect(TvSink sink) {
            // CanMirror comes from TvSink and gates the request before anything is sent.
            if(sink == null || !sink.CanMirror) throw new InvalidOperationException("TV is visible only for video sites. Google Cast is not accepting customer-screen mirroring. Restart or update Google Cast on the TV, then search again.");
            var duplicates = Sinks.Where(s => s.Id == sink.Id && s.Name == sink.Name).ToArray();
            // Mirroring is requested by sink name, so the chosen sink must match exactly one
            // current entry by id and name and be the only one with that name.
            if(duplicates.Length != 1 || Sinks.Count(s => s.Name == sink.Name) != 1) throw new InvalidOperationException("Select a uniquely named TV from the current search results.");
            // Mirroring gets a 45-second timeout instead of the default 12 seconds.
            await Command("Cast.startTabMirroring", new { sinkName = sink.Name }, 45000);
            connectedSink = sink.Id;
            Status = "Connected to " + sink.Name;
            Changed?.Invoke();
        }
        async Task<JObject> Command(string method,object args,int timeoutMs=12000) {
            // The completion is registered before sending so a fast reply cannot be missed;
            // asynchronous continuations keep callers off the receive loop.
            int id=Interlocked.Increment(ref sequence); var completion=new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously); pending[id]=completion;
            try { var data=Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new{id,method,@params=args}));
                await sends.WaitAsync(lifetime.Token); try { await socket.SendAsync(new ArraySegment<byte>(data),WebSocketMessageType.Text,true,lifetime.Token); } finally { sends.Release(); }
                // If the delay finishes first, including when lifetime is cancelled, the command
                // fails with a retry message.
                if(await Task.WhenAny(completion.Task,Task.Delay(timeoutMs,lifetime.Token))!= completion.Task) throw new InvalidOperationException("TV did not respond. Keep it on and search again.");
                // A DevTools reply containing "error" becomes a user-facing exception instead of a
                // result.
                var response=await completion.Task; if(response["error"] != null) throw new InvalidOperationException("Google Cast could not connect. Check that the TV is available on this LAN and search again."); return response;
            } finally { TaskCompletionSource<JObject> ignored; pending.TryRemove(id,out ignored); }
        }
        /// <summary>
        /// Joins frames into one message of at most 1 MiB (1048576 bytes); a Close frame or an
        /// oversized message throws, and any exception marks the controller Closed, sets a status
        /// unless disposing, and fails every pending command.
        /// </summary>
        async Task Receive(){ try { var buffer=new byte[16384]; while(!lifetime.IsCancellationRequested) { using(var message=new MemoryStream()){ WebSocketReceiveResult part; do { part=await socket.ReceiveAsync(new ArraySegment<byte>(buffer),lifetime.Token); if(part.MessageType==WebSocketMessageType.Close)throw new IOException();message.Write(buffer,0,part.Count);if(message.Length>1048576)throw new IOException();}while(!part.EndOfMessage);
                    var text=Encoding.UTF8.GetString(message.ToArray()); var json=JObject.Parse(text); TaskCompletionSource<JObject> entry;
                    // Replies carry the id of their command; events have no id and go to the
                    // checks below.
                    if(json["id"]!=null && pending.TryGetValue((int)json["id"],out entry))entry.TrySetResult(json);
                    // Replaces Sinks wholesale, dropping entries with a blank id or name. Status
                    // priority: the connected sink still having a session, then any mirrorable
                    // sink, then any sink at all, then still searching.
                    if((string)json["method"]=="Cast.sinksUpdated") { Sinks=(((JArray)json["params"]?["sinks"])??new JArray()).OfType<JObject>().Select(s=>new TvSink{Id=(string)s["id"],Name=(string)s["name"],Session=(string)s["session"]}).Where(s=>!string.IsNullOrWhiteSpace(s.Id) && !string.IsNullOrWhiteSpace(s.Name)).ToArray(); var connected=Sinks.FirstOrDefault(s=>s.Id==connectedSink); Status=connected!=null && !string.IsNullOrEmpty(connected.Session)?"Connected to " + connected.Name:Sinks.Any(s=>s.CanMirror)?"Select your TV, then click Connect TV.":Sinks.Length>0?"TV found, but available only for video sites. Restart or update Google Cast on the TV, then search again.":"Searching for TVs on this LAN…"; Changed?.Invoke(); }
                    // Issue messages override Status only when they contain text.
                    if((string)json["method"]=="Cast.issueUpdated") { string reason=(string)json["params"]?["issueMessage"]; if(!string.IsNullOrWhiteSpace(reason)) { Status="TV connection: " + reason; Changed?.Invoke(); } }
                }
            } }
            catch(Exception error){Closed=true;if(!disposed){Status="TV connection closed. Search again to reconnect.";Changed?.Invoke();}foreach(var entry in pending.Values)entry.TrySetException(new IOException("TV connection closed (" + error.GetType().Name + ").", error));}
        }
        /// <summary>
        /// Runs once: stops the page server, sends Browser.close if the send lock frees within 500
        /// ms (waiting up to 1 s for the send), then cancels work, closes the socket and asks
        /// Chrome to close its main window.
        /// </summary>
        public void Dispose() {
            if(disposed) return;
            disposed=true;
            page?.Dispose();
            try{
                if(socket!=null && socket.State==WebSocketState.Open && sends.Wait(500)) {
                    try{var bytes=Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new{id=Interlocked.Increment(ref sequence),method="Browser.close"}));socket.SendAsync(new ArraySegment<byte>(bytes),WebSocketMessageType.Text,true,CancellationToken.None).Wait(1000);}finally{sends.Release();}
                }
            }catch{}
            lifetime.Cancel(); socket?.Dispose();
            try{if(chrome!=null&&!chrome.HasExited)chrome.CloseMainWindow();}catch{}
            // Pending commands are cancelled after lifetime, so callers still waiting see
            // cancellation rather than hanging.
            foreach(var entry in pending.Values)entry.TrySetCanceled(); chrome?.Dispose();
        }
    }
}
