/*
 * Polls a local ANPR service every 100 ms for plate events of one lane and passes at most one
 * accepted plate per poll to a callback. LocalAnprClient loads the connection settings and
 * requests events after the cursor's last id. It discards the reply if the page visibility, the
 * settings or the lane changed while the request was in flight. LocalAnprCursor validates each
 * batch and tracks the session and last event id, so an event is considered once. It reports a
 * plate only when every event that passes its filters names the same plate.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace ValreDex.Hardware
{
    internal sealed class LocalAnprCursor
    {
        /// <summary>
        /// The session the cursor was last based on. Null after Reset, which forces the next batch
        /// to re-base instead of report.
        /// </summary>
        private string session;
        private long cursor;
        internal long After { get { return cursor; } }
        internal DateTime? FirstSeenUtc { get; private set; }
        internal string ReadKey { get; private set; }
        internal string ReadLane { get; private set; }

        internal void Reset() { session = null; cursor = 0; FirstSeenUtc = null; ReadKey = null; ReadLane = null; }

        /// <summary>
        /// The per-read outputs are cleared first, so a rejected batch never leaves values from an
        /// earlier read.
        /// </summary>
        internal string Read(JObject batch, string expectedSession, string lane, DateTime now)
        {
            FirstSeenUtc = null;
            ReadKey = null; ReadLane = null;
            // The batch is accepted only with schema 1, a session equal to the expected one, and
            // an expected session of exactly 32 lowercase hex characters.
            if ((int?)batch["schema"] != 1 || (string)batch["session"] != expectedSession ||
                !Regex.IsMatch(expectedSession ?? "", "^[a-f0-9]{32}$"))
            { Reset(); return null; }
            long last = (long?)batch["last_id"] ?? -1;
            var events = batch["events"] as JArray;
            // A missing or negative last_id, a missing events array or more than 50 events
            // invalidates the batch.
            if (last < 0 || events == null || events.Count > 50) { Reset(); return null; }
            // A new session or a last_id lower than the cursor only re-bases, so older events are
            // never replayed. For example, with the cursor at 0 and no session, a batch with
            // last_id 120 sets the cursor to 120 and reports nothing.
            if (session != expectedSession || last < cursor) { session = expectedSession; cursor = last; return null; }
            long after = cursor;
            cursor = last;
            // This is the current time in Unix seconds, to compare with captured_at.
            double unixNow = (now.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            var observations = events.OfType<JObject>().Where(e =>
            {
                long id = (long?)e["id"] ?? -1;
                double confidence = (double?)e["confidence"] ?? 0;
                double captured = (double?)e["captured_at"] ?? 0;
                return id > after && id <= last && (string)e["lane"] == lane &&
                    (string)e["source"] == "camera" && (bool?)e["eligible_for_desktop"] == true &&
                    (bool?)e["requires_confirmation"] == true && confidence >= 0.9 && confidence <= 1 &&
                    unixNow - captured >= -0.5 && unixNow - captured <= 3;
            }).Where(e => ValidPlate((string)e["plate"])).ToArray();
            // No matching plate, or two different ones, reports nothing. The cursor has already
            // advanced, so those events are not retried.
            var plates = observations.Select(e => (string)e["plate"]).Distinct().ToArray();
            if (plates.Length != 1) return null;
            // The newest matching event supplies the read key, such as "<session>:57".
            var best = observations.OrderByDescending(e => (long)e["id"]).First();
            ReadKey = expectedSession + ":" + ((long)best["id"]).ToString();
            ReadLane = lane;
            double? firstSeen = (double?)best["first_seen_at"];
            double? captured = (double?)best["captured_at"];
            // first_seen_at is used only if it is finite, positive, not after captured_at and at
            // most 10 s before it. Otherwise FirstSeenUtc stays null.
            if (firstSeen.HasValue && captured.HasValue && !double.IsNaN(firstSeen.Value) && !double.IsInfinity(firstSeen.Value)
                && firstSeen.Value > 0 && firstSeen.Value <= captured.Value && captured.Value - firstSeen.Value <= 10)
                FirstSeenUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(firstSeen.Value);
            return plates[0];
        }

        private static bool ValidPlate(string plate)
        {
            return Regex.IsMatch(plate ?? "", @"^(?:(?:AN|AP|AR|AS|BR|CG|CH|DD|DL|DN|GA|GJ|HP|HR|JH|JK|KA|KL|LA|LD|MH|ML|MN|MP|MZ|NL|OD|OR|PB|PY|RJ|SK|TN|TR|TS|TG|UK|UP|UT|WB)[0-9]{1,2}[A-Z]{1,3}[0-9]{4}|[0-9]{2}BH[0-9]{4}[A-HJ-NP-Z]{1,2})$");
        }
    }

    internal sealed class LocalAnprClient : IDisposable
    {
        private readonly Control owner;
        private readonly string lane;
        private readonly Action<string> receive;
        private readonly Func<string> sourceLane;
        /// <summary>
        /// This is a Windows Forms timer, so ticks and the callback run on the UI thread.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 100 };
        private readonly LocalAnprCursor cursor = new LocalAnprCursor();
        private bool polling;
        private bool disposed;
        /// <summary>
        /// Bumped on every visibility change and on Dispose. A poll compares it after its await to
        /// detect changes made meanwhile.
        /// </summary>
        private int visibilityVersion;
        /// <summary>
        /// The last seen port:session:token triple. When it changes, the cursor resets.
        /// </summary>
        private string identity;
        internal DateTime? FirstSeenUtc { get { return cursor.FirstSeenUtc; } }
        internal string ReadKey { get { return cursor.ReadKey; } }
        internal string ReadLane { get { return cursor.ReadLane; } }

        internal LocalAnprClient(Control page, string direction, Action<string> onPlate, Func<string> cameraLane = null)
        {
            owner = page;
            lane = direction;
            receive = onPlate;
            sourceLane = cameraLane;
            // Ticks keep firing while a poll awaits its request. The polling flag makes
            // overlapping ticks return at once.
            timer.Tick += async delegate { await Poll(); };
            owner.VisibleChanged += VisibilityChanged;
            timer.Start();
        }

        private void VisibilityChanged(object sender, EventArgs e)
        {
            visibilityVersion++;
            cursor.Reset();
        }

        private async System.Threading.Tasks.Task Poll()
        {
            if (polling || disposed || owner.IsDisposed || !owner.Visible || !owner.Enabled) return;
            polling = true;
            int visibility = visibilityVersion;
            try
            {
                var config = LocalAnprConnection.Load(LocalAnprConnection.SettingsPath, lane);
                if (config == null) { cursor.Reset(); return; }
                string session = (string)config["session"];
                string configuration = (string)config["port"] + ":" + session + ":" + (string)config["token"];
                if (identity != configuration)
                {
                    identity = configuration;
                    cursor.Reset();
                }
                long after = cursor.After;
                string eventLane = sourceLane == null ? lane : sourceLane();
                // A lane other than IN or OUT from the callback skips the poll without sending any
                // request.
                if (eventLane != "IN" && eventLane != "OUT") return;
                // The request runs on a worker thread so a slow service does not block the UI.
                JObject batch = await System.Threading.Tasks.Task.Run(() =>
                    LocalAnprConnection.Request(config, "/api/events?after=" + after, null));
                // State is rechecked after the await. A hidden, disabled or disposed page, or a
                // visibility change during the request, drops the batch.
                if (disposed || owner.IsDisposed || !owner.Visible || !owner.Enabled || visibility != visibilityVersion)
                { cursor.Reset(); return; }
                // Settings are reloaded so that a session, token or port change during the request
                // discards the batch.
                var current = LocalAnprConnection.Load(LocalAnprConnection.SettingsPath, lane);
                if (current == null || (string)current["session"] != session ||
                    (string)current["token"] != (string)config["token"] || (int)current["port"] != (int)config["port"])
                { cursor.Reset(); return; }
                // The proposal lane is read again. If it changed, the batch belongs to the wrong
                // lane.
                if (eventLane != (sourceLane == null ? lane : sourceLane()))
                { cursor.Reset(); return; }
                var plate = cursor.Read(batch, session, eventLane, DateTime.UtcNow);
                if (plate != null)
                    receive(plate);
            }
            catch
            {
                // Any failure resets the cursor, so the next good batch re-bases instead of
                // reporting.
                cursor.Reset();
            }
            finally
            {
                polling = false;
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // The bump makes a poll still awaiting its request discard its result.
            visibilityVersion++;
            timer.Stop();
            timer.Dispose();
            owner.VisibleChanged -= VisibilityChanged;
        }
    }
}
