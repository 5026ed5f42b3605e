using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValreDex.Hardware
{
    /// <summary>
    /// Backend of the camera live wall. ANPR Studio, found through the handshake in one of the
    /// runtime folders given at init, lists, finds, pairs and streams the cameras
    /// (POST /api/live); frames of the watched cameras are polled from it (GET /api/live/frames).
    /// </summary>
    internal sealed class CameraLiveBridge : IDisposable
    {
        private readonly Dictionary<string, JObject> frames = new Dictionary<string, JObject>();
        private readonly CancellationTokenSource closing = new CancellationTokenSource();
        private JObject studio;
        private bool polling;
        internal string Error { get; private set; }

        internal Task<JObject> Request(JObject command)
        {
            string action = (string)command["action"];
            return Task.Run(() =>
            {
                if (action == "init") studio = Find(command["roots"] as JArray);
                if (studio == null) throw new InvalidOperationException("Start ANPR Studio on this PC to use Camera Live.");
                // A LAN scan waits for every address to answer or time out.
                JObject reply = Send("/api/live", command, action == "catalog" ? 30000 : 8000);
                if (reply["error"] != null) throw new InvalidOperationException((string)reply["error"]);
                if (action == "watch" && !polling) { polling = true; Task.Run(() => Poll()); }
                return reply;
            });
        }

        /// <summary>The latest frame of each watched camera since the last call.</summary>
        internal IEnumerable<KeyValuePair<string, JObject>> TakeFrames()
        {
            lock (frames)
            {
                var taken = frames.ToList();
                frames.Clear();
                return taken;
            }
        }

        private static JObject Find(JArray roots)
        {
            foreach (string root in (roots ?? new JArray()).Values<string>().Take(12))
            {
                try
                {
                    JObject connection = LocalAnprConnection.Resolve(LocalAnprConnection.ReadFile(Path.Combine(root, "desktop-connection.json")));
                    if (connection != null && Send(connection, "/api/state", null, 1500) != null) return connection;
                }
                catch { }
            }
            return null;
        }

        private void Poll()
        {
            while (!closing.IsCancellationRequested)
            {
                try
                {
                    JObject reply = Send("/api/live/frames", null, 3000);
                    lock (frames)
                        foreach (var frame in (reply["frames"] as JObject ?? new JObject()).Properties())
                            if (frame.Value is JObject value) frames[frame.Name] = value;
                    Error = null;
                }
                catch (InvalidOperationException error) { Error = error.Message; }
                closing.Token.WaitHandle.WaitOne(250);
            }
        }

        private JObject Send(string route, JObject body, int timeout)
        {
            try { return Send(studio, route, body, timeout); }
            catch (Exception error) when (error is WebException || error is IOException || error is InvalidDataException || error is JsonException)
            {
                throw new InvalidOperationException("ANPR Studio stopped answering. Reopen Camera Live after starting it.");
            }
        }

        private static JObject Send(JObject connection, string route, JObject body, int timeout)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + (int)connection["port"] + route);
            // Loopback only: no proxy, and no redirect takes the token elsewhere.
            request.Proxy = null; request.AllowAutoRedirect = false; request.Timeout = request.ReadWriteTimeout = timeout;
            request.Headers["X-ValreDex-Token"] = (string)connection["token"];
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                request.Method = "POST"; request.ContentType = "application/json"; request.ContentLength = data.Length;
                using (Stream output = request.GetRequestStream()) output.Write(data, 0, data.Length);
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                JObject reply = JObject.Parse(reader.ReadToEnd());
                if ((string)reply["session"] != (string)connection["session"]) throw new InvalidDataException("ANPR session changed");
                return reply;
            }
        }

        public void Dispose()
        {
            closing.Cancel();
            // Studio stops streaming the wall's cameras once nothing is watched.
            if (studio != null)
                Task.Run(() => { try { Send(studio, "/api/live", new JObject { ["action"] = "watch", ["keys"] = new JArray(), ["generation"] = -1 }, 1500); } catch { } });
        }
    }

    /// <summary>Paging, frame and URL rules of the camera live wall.</summary>
    internal static class CameraLiveRules
    {
        /// <summary>Four cameras per page; page 0 is the first.</summary>
        internal static IEnumerable<JObject> Page(JArray devices, int page)
        {
            return devices.OfType<JObject>().Skip(page * 4).Take(4);
        }

        /// <summary>
        /// The frame's JPEG, or null when it belongs to another watch generation, is not fresh or
        /// holds no image.
        /// </summary>
        internal static Image Decode(JObject frame, int generation, double nowUnix)
        {
            if ((int?)frame["generation"] != generation || !Fresh((double?)frame["captured_at"] ?? 0, nowUnix)
                || frame["jpeg"]?.Type != JTokenType.String) return null;
            try
            {
                using (var stream = new MemoryStream(Convert.FromBase64String((string)frame["jpeg"])))
                using (var image = Image.FromStream(stream)) return new Bitmap(image);
            }
            catch (Exception error) when (error is FormatException || error is ArgumentException) { return null; }
        }

        /// <summary>Captured at most 4 s ago, allowing 0.5 s of clock skew ahead.</summary>
        internal static bool Fresh(double capturedAt, double nowUnix)
        {
            double age = nowUnix - capturedAt;
            return age >= -0.5 && age <= 4.0;
        }

        /// <summary>The camera's sub-stream URL with escaped credentials; RTSPS is the encrypted stream.</summary>
        internal static string CameraUrl(string host, int port, string user, string password, int channel, bool secure)
        {
            return (secure ? "rtsps://" : "rtsp://") + Uri.EscapeDataString(user ?? "") + ":" + Uri.EscapeDataString(password ?? "")
                + "@" + host + ":" + port + "/cam/realmonitor?channel=" + channel + "&subtype=1";
        }
    }
}
