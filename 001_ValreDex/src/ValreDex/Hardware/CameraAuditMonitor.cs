/*
 * Polls the local camera connections for the IN and OUT lanes on a five-second Windows Forms timer
 * and imports each lane's audit journal into a local CameraAuditStore. It also keeps a readable
 * health line for each lane, and mirrors stored rows, photos and clips to remote services. Poll
 * drives each pass: it checks permission, audits each lane, syncs rows, starts clip upload without
 * awaiting it, verifies readings against bookings, and then writes daily CSV reports. Shared state
 * is kept in the lane dictionaries and in schedule times measured on the AuditRules.Now clock.
 * After every await the code re-checks Current, so a logout, a change of vendor or staff, or
 * Dispose drops results that arrive late.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValreDex.Utils;
using DrabeVio.Utils;

namespace ValreDex.Hardware
{
    // Desktop-only passive camera audit.
    internal sealed class CameraAuditMonitor : IDisposable
    {
        /// <summary>
        /// Each tick starts a Poll; a tick that arrives while a pass is still running returns at
        /// once because of the busy flag.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 5000 };
        /// <summary>
        /// Lane name to the latest coverage text; it is read by CoverageText and sent in each cloud
        /// sync.
        /// </summary>
        private readonly Dictionary<string, string> health = new Dictionary<string, string>();
        /// <summary>
        /// Lane name to the journal id imported last; it is used to look up the stored cursor for
        /// that lane's next audit request.
        /// </summary>
        private readonly Dictionary<string, string> journals = new Dictionary<string, string>();
        /// <summary>
        /// Lane name to the time coverage was last written to the Store, so an unchanged status is
        /// recorded at most once per 60 seconds.
        /// </summary>
        private readonly Dictionary<string, double> lastCoverage = new Dictionary<string, double>();
        /// <summary>
        /// Vendor and staff are captured once; Current compares them with GlobalData, so this
        /// monitor goes idle when the login changes.
        /// </summary>
        private readonly string vendor;
        private readonly string staff;
        private readonly string scope;
        private readonly string account;
        internal readonly CameraAuditStore Store;
        /// <summary>
        /// Stops overlapping Poll passes; it is cleared in Poll's finally block.
        /// </summary>
        private bool busy;
        private bool disposed;
        /// <summary>
        /// The schedule fields below share the AuditRules.Now clock; code adds 30, 300 and 86400 to
        /// it, so they are in seconds.
        /// </summary>
        private double nextCheck;
        private double nextSync;
        private bool clipsBusy;
        private double nextClips;
        /// <summary>
        /// Day shown to the user; Reports and Verify always process it alongside today and
        /// yesterday.
        /// </summary>
        internal string SelectedDay = AuditRules.Day(AuditRules.Now);
        internal string Verification = "Booking verification starts when camera observations arrive.";
        internal string CloudStatus = "Vendor panel sync pending.";
        /// <summary>
        /// Until this time the last permission result is reused: 300 seconds after a server answer,
        /// 30 seconds after a failure.
        /// </summary>
        private double authorizedUntil;
        internal bool Authorized { get; private set; }
        internal string Error;
        internal event Action Changed;

        /// <summary>
        /// The order matters: identity and scope are fixed first, the store is opened under that
        /// scope, and only then does polling start.
        /// </summary>
        internal CameraAuditMonitor()
        {
            vendor = Convert.ToString(GlobalData.VendorId);
            staff = Convert.ToString(GlobalData.StaffId);
            account = GlobalData.ParkingName;
            scope = AuditRules.Scope("https://www.lotportal.example/staff/api/", GlobalData.VendorId);
            string parent = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ValreDex", "Desktop", "CameraAudit");
            Store = new CameraAuditStore(parent, scope);
            timer.Tick += async delegate { await Poll(); };
            timer.Start();
            // The first pass starts right away and is not awaited; Poll catches its own errors.
            Poll();
        }

        /// <summary>
        /// False once disposed, once the vendor or staff differs from the captured values, or once
        /// the auth token is empty.
        /// </summary>
        private bool Current
        {
            get
            {
                return !disposed
                    && vendor == Convert.ToString(GlobalData.VendorId)
                    && staff == Convert.ToString(GlobalData.StaffId)
                    && !string.IsNullOrEmpty(GlobalData.AuthToken);
            }
        }

        /// <summary>
        /// Shows both lanes, for example "IN: Live - audit recording   |   OUT: Not checked".
        /// </summary>
        internal string CoverageText
        {
            get
            {
                return string.Join("   |   ", new[] { "IN", "OUT" }.Select(
                    delegate(string lane) { return lane + ": " + (health.ContainsKey(lane) ? health[lane] : "Not checked"); }));
            }
        }

        /// <summary>
        /// Zeroing nextCheck makes Verify run on the next pass; if a pass is already running, this
        /// call returns at once and the zero stays for the next tick.
        /// </summary>
        internal void Refresh()
        {
            nextCheck = 0;
            Poll();
        }

        /// <summary>
        /// Writes to the Store when the lane is new, when its text changed, or when 60 seconds have
        /// passed. An unchanged "Live" status polled every 5 seconds is therefore stored about once
        /// a minute.
        /// </summary>
        private void Health(string lane, string value)
        {
            if (!health.ContainsKey(lane) || health[lane] != value ||
                !lastCoverage.ContainsKey(lane) || AuditRules.Now - lastCoverage[lane] >= 60)
            {
                Store.Coverage(lane, value, AuditRules.Now);
                lastCoverage[lane] = AuditRules.Now;
            }
            health[lane] = value;
        }

        private async Task Camera(string lane)
        {
            // A lane assigned to another PC gets its text set directly and is not recorded in the
            // Store.
            if (!LaneWorkstation.Allows(lane))
            {
                health[lane] = "Assigned to the " + lane + " PC";
                return;
            }
            JObject connection = LocalAnprConnection.Load(LocalAnprConnection.SettingsPath, lane);
            if (connection == null) { Health(lane, "Not configured / disabled"); return; }
            try
            {
                // The scope is bound on the camera before anything is read, and the bind response
                // is ignored.
                await Task.Run(delegate
                {
                    return LocalAnprConnection.Request(connection, "/api/audit/bind",
                        new JObject { ["scope"] = scope });
                });
                if (!Current) return;
                JObject state = await Task.Run(delegate { return LocalAnprConnection.Request(connection, "/api/state", null); });
                string lastJournal;
                // Asks for entries after the stored cursor of the journal seen last; 0 means from
                // the start.
                long after = journals.TryGetValue(lane, out lastJournal) ? Store.Cursor(lane, lastJournal) : 0;
                JObject audit = await Task.Run(delegate
                {
                    return LocalAnprConnection.Request(connection, "/api/audit?scope=" + scope + "&after=" + after, null);
                });
                if (!Current) return;
                string journal = (string)audit["journal"];
                // If the camera now reports a different journal, the earlier cursor does not
                // apply. For example, after was 1200 under the old journal but the new journal's
                // stored cursor is 0, so the audit is fetched again with after set to 0.
                long current = Store.Cursor(lane, journal);
                if (after != current)
                {
                    after = current;
                    audit = await Task.Run(delegate
                    {
                        return LocalAnprConnection.Request(connection, "/api/audit?scope=" + scope + "&after=" + after, null);
                    });
                }
                if (!Current) return;
                // The journal is remembered only after a successful import; if import throws, the
                // next pass reuses the earlier journal's cursor.
                Store.Import(lane, audit);
                journals[lane] = journal;
                string coverage = (string)state["camera_health"];
                // Storage errors take priority. Then come stopped mode, a lane mismatch, and live
                // recording with scene or movement errors. Otherwise the text depends on whether
                // camera_health is "live".
                if (state["audit_error"] is JValue && ((JValue)state["audit_error"]).Type == JTokenType.String ||
                    audit["error"] is JValue && ((JValue)audit["error"]).Type == JTokenType.String)
                {
                    Health(lane, "Audit storage error"); return;
                }
                if ((string)state["mode"] != "camera" || !((bool?)state["active"] ?? false))
                    Health(lane, "Camera stopped - no coverage");
                else if ((string)state["lane"] != lane)
                    Health(lane, "Source is " + (string)state["lane"] + " lane");
                else if (coverage == "live" && (
                    (state["scene_error"] is JValue && ((JValue)state["scene_error"]).Type == JTokenType.String) ||
                    (state["movement_error"] is JValue && ((JValue)state["movement_error"]).Type == JTokenType.String)))
                    Health(lane, "Camera live - photo or video recording unavailable");
                else
                    Health(lane, coverage == "live" ? "Live - audit recording" : "Offline / reconnecting - coverage gap");
            }
            catch (WebException web)
            {
                // A 404 from the camera is reported as an outdated Studio. Any other web error,
                // including one with no HTTP response, counts as offline.
                using (HttpWebResponse response = web.Response as HttpWebResponse)
                    Health(lane, response != null && response.StatusCode == HttpStatusCode.NotFound
                        ? "Studio update required" : "Offline / audit unavailable");
            }
            catch { Health(lane, "Audit unavailable - check Studio/storage"); }
        }

        private async Task Poll()
        {
            // Ignored while another pass runs or when the session is no longer current.
            if (busy || !Current) return;
            busy = true;
            try
            {
                Error = null;
                // Permission is probed with an empty observation list, which also checks that the
                // server answers with schema 1 for this vendor.
                if (AuditRules.Now >= authorizedUntil)
                {
                    string token = GlobalData.AuthToken;
                    try
                    {
                        JObject empty = await Task.Run(delegate
                        {
                            return VerifyRequest(new JObject {
                                ["vendor_id"] = vendor, ["staff_id"] = staff, ["observations"] = new JArray() }, token);
                        });
                        // The answer is discarded if the token changed while the request was in
                        // flight.
                        if (!Current || token != GlobalData.AuthToken) return;
                        Authorized = ((int?)empty["schema"] ?? 0) == 1 && (string)empty["vendor_id"] == vendor;
                        authorizedUntil = AuditRules.Now + 300; // recheck site permission after 5 minutes
                    }
                    catch (WebException error)
                    {
                        using (HttpWebResponse web = error.Response as HttpWebResponse)
                            if (web != null && (web.StatusCode == HttpStatusCode.Unauthorized ||
                                web.StatusCode == HttpStatusCode.Forbidden)) Authorized = false;
                        authorizedUntil = AuditRules.Now + 30;
                        Verification = "Server unavailable. Camera logging continues for this authorized login; booking checks remain pending.";
                    }
                    catch { Authorized = false; authorizedUntil = AuditRules.Now + 30; }
                }
                if (!Authorized)
                {
                    Verification = "Audit needs a working server connection and Vehicle history permission for this login.";
                    return;
                }
                await Camera("IN");
                if (!Current) return;
                // With a single camera, OUT is given a fixed status instead of being audited.
                if (LocalAnprConnection.DualCamera()) await Camera("OUT");
                else Health("OUT", "Shared camera - only configured lane audited");
                if (!Current) return;
                if (AuditRules.Now >= nextSync)
                {
                    // Keep the parallel cloud record current: every thirty seconds,
                    // or sooner while a full batch of ten rows was just sent.
                    nextSync = AuditRules.Now + 30;
                    // nextSync is set before awaiting, so Sync can still shorten it to 5 seconds
                    // after a full batch.
                    await Sync();
                }
                if (!Current) return;
                // Clip upload is started but not awaited; it runs while this pass continues, and
                // clipsBusy keeps a second run from starting.
                if (!clipsBusy && AuditRules.Now >= nextClips) SyncClips();
                if (AuditRules.Now >= nextCheck)
                {
                    // Booking verification runs at most every 30 seconds unless Refresh resets
                    // nextCheck.
                    nextCheck = AuditRules.Now + 30;
                    await Verify();
                }
            }
            catch { Error = "Audit data could not be saved. Check disk space and reopen Camera audit."; }
            finally
            {
                // Reports are attempted even when the pass above failed; Changed is raised last,
                // after busy is cleared, and not after Dispose.
                try { if (Current && Authorized) Reports(); }
                catch { Error = "Daily audit report could not be saved. Check local storage."; }
                busy = false;
                if (!disposed && Changed != null) Changed();
            }
        }

        private async Task Sync()
        {
            // Picks rows first seen within the last 31,622,400 seconds (366 days). A row qualifies
            // if it has an unsent revision, or if its evidence is not yet in the cloud and was
            // last checked at least 300 seconds ago. Rows with new revisions come first, then the
            // oldest, up to ten.
            AuditObservation[] rows = Store.Days().SelectMany(Store.Read)
                .Where(r => r.FirstSeen >= AuditRules.Now - 31622400 &&
                    (r.CloudRevision < r.Revision ||
                     (r.Evidence && !r.CloudEvidence && AuditRules.Now - r.CloudCheckedAt >= 300)))
                .OrderBy(r => r.CloudRevision >= r.Revision ? 1 : 0).ThenBy(r => r.FirstSeen).Take(10).ToArray();
            var uploads = new JArray();
            foreach (AuditObservation row in rows)
            {
                var item = new JObject {
                    ["id"] = row.Id, ["journal"] = row.Journal, ["lane"] = row.Lane, ["plate"] = row.Plate,
                    ["first_seen"] = row.FirstSeen, ["last_seen"] = row.LastSeen, ["confidence"] = row.Confidence,
                    ["reads"] = row.Reads, ["revision"] = row.Revision };
                // A photo is attached only when one is missing in the cloud and the JPEG is at
                // most 45,000 bytes; fetch errors are ignored and the row is sent without it.
                if (row.Evidence && !row.CloudEvidence) try
                {
                    byte[] jpeg = await Evidence(row);
                    if (jpeg != null && jpeg.Length <= 45000) item["jpeg"] = Convert.ToBase64String(jpeg);
                }
                catch { }
                // Losing the session stops the whole sync, so nothing is sent for this batch.
                if (!Current) return;
                uploads.Add(item);
            }
            var coverage = new JObject();
            foreach (string lane in new[] { "IN", "OUT" })
                coverage[lane] = health.ContainsKey(lane) ? health[lane] : "Not checked";
            var data = new JObject { ["action"] = "sync", ["vendor_id"] = vendor, ["staff_id"] = staff,
                ["source_id"] = Store.Source(), ["uploads"] = uploads, ["coverage"] = coverage };
            string token = GlobalData.AuthToken;
            try
            {
                JObject response = await Task.Run(delegate { return VerifyRequest(data, token); });
                if (!Current || token != GlobalData.AuthToken) return;
                var acknowledged = response["acknowledged"] as JArray;
                double syncedAt = (double?)response["synced_at"] ?? 0;
                // The server must answer with schema 1 for this vendor, give one acknowledgement
                // per row sent, and report a time within 60 seconds of the local clock.
                if (((int?)response["schema"] ?? 0) != 1 || (string)response["vendor_id"] != vendor ||
                    acknowledged == null || acknowledged.Count != rows.Length ||
                    Math.Abs(syncedAt - AuditRules.Now) > 60) throw new InvalidDataException("Invalid cloud acknowledgement.");
                // Every row is checked before any local change. Each row needs an acknowledgement
                // with an integer revision no older than the one sent and a boolean has_evidence.
                // Any gap, or a duplicate that makes SingleOrDefault throw, leaves all rows
                // unsynced.
                foreach (AuditObservation row in rows)
                {
                    JObject ack = acknowledged.OfType<JObject>().SingleOrDefault(a =>
                        (string)a["journal"] == row.Journal && (string)a["id"] == row.Id);
                    if (ack == null || ack["revision"] == null || ack["revision"].Type != JTokenType.Integer ||
                        (long)ack["revision"] < row.Revision || ack["has_evidence"] == null ||
                        ack["has_evidence"].Type != JTokenType.Boolean) throw new InvalidDataException("Incomplete cloud acknowledgement.");
                }
                // Each affected day file is read again, updated by Key and saved. CloudRevision
                // takes the revision that was sent, and CloudCheckedAt takes the server's time.
                foreach (string day in rows.Select(r => AuditRules.Day(r.FirstSeen)).Distinct())
                {
                    List<AuditObservation> stored = Store.Read(day);
                    foreach (AuditObservation row in rows.Where(r => AuditRules.Day(r.FirstSeen) == day))
                    {
                        JObject ack = acknowledged.OfType<JObject>().Single(a =>
                            (string)a["journal"] == row.Journal && (string)a["id"] == row.Id);
                        AuditObservation copy = stored.Single(r => r.Key == row.Key);
                        copy.CloudRevision = row.Revision;
                        copy.CloudEvidence = (bool)ack["has_evidence"];
                        copy.CloudCheckedAt = syncedAt;
                    }
                    Store.Save(day, stored);
                }
                CloudStatus = "Vendor panel synced at " + AuditRules.India(syncedAt).ToString("HH:mm:ss") + " IST.";
                // A full batch of ten suggests more rows are waiting, so the next sync comes after
                // 5 seconds instead of 30.
                if (rows.Length == 10) nextSync = AuditRules.Now + 5;
            }
            catch { CloudStatus = "Vendor panel sync unavailable; readings saved locally and will retry."; }
        }

        /// <summary>
        /// The lane work runs off the calling thread. Scene photos are handled first, then up to
        /// two clips per lane. Any exception stops the remaining work and delays the next try to 30
        /// seconds; success reschedules after 5 seconds.
        /// </summary>
        private async Task SyncClips()
        {
            if (clipsBusy || !Current || !Authorized) return;
            clipsBusy = true;
            var review = new CameraReviewClient();
            try
            {
                await Task.Run(delegate
                {
                    foreach (string lane in new[] { "IN", "OUT" })
                    {
                        if (!Current || !review.Current || !LaneWorkstation.Allows(lane)) continue;
                        JObject settings = LocalAnprConnection.Load(LocalAnprConnection.SettingsPath, lane);
                        if (settings == null) continue;
                        // Shared hardware has no dependable owner. Fail closed; never guess IN or OUT.
                        if ((bool?)settings["shared"] ?? false) continue;
                        JObject scenesResponse = LocalAnprConnection.Request(settings,
                            "/api/audit/scenes?scope=" + scope, null);
                        var scenes = scenesResponse["records"] as JArray ?? new JArray();
                        // The review service must acknowledge exactly as many scenes as were sent,
                        // and each acknowledgement must match a sent record by id and sha256. Only
                        // then are the acknowledgements forwarded to the camera.
                        if (scenes.Count > 0)
                        {
                            if (!Current || !review.Current) return;
                            var sceneResult = review.Request(new JObject {
                                ["action"] = "scenes", ["journal"] = scenesResponse["journal"], ["records"] = scenes });
                            if (!Current || !review.Current) return;
                            var sceneAcks = sceneResult["acks"] as JArray;
                            if (sceneAcks == null || sceneAcks.Count != scenes.Count ||
                                sceneAcks.OfType<JObject>().Any(a => !scenes.OfType<JObject>().Any(r =>
                                    (string)r["id"] == (string)a["id"] && (string)r["sha256"] == (string)a["sha256"])))
                                throw new InvalidDataException("Invalid photo acknowledgement.");
                            LocalAnprConnection.Request(settings, "/api/audit/scenes/ack", new JObject {
                                ["scope"] = scope, ["records"] = sceneAcks });
                        }
                        JObject source = LocalAnprConnection.Request(settings,
                            "/api/audit/clips?scope=" + scope, null);
                        // At most two clips per lane in one pass.
                        foreach (JObject sourceClip in (source["clips"] as JArray ?? new JArray())
                            .OfType<JObject>().Take(2))
                        {
                            if (!Current || !review.Current) return;
                            // The clip's SHA-256 is compared as lowercase hex without dashes to
                            // the checksum the camera listed; a mismatch aborts the run before
                            // upload.
                            string id = (string)sourceClip["id"], sha = (string)sourceClip["sha256"];
                            byte[] bytes = LocalAnprConnection.ClipBytes(settings, scope, id);
                            using (var hash = System.Security.Cryptography.SHA256.Create())
                                if (BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() != sha)
                                    throw new InvalidDataException("Movement checksum mismatch.");
                            var clip = new JObject { ["action"] = "clip", ["journal"] = source["journal"], ["event_id"] = id,
                                ["sha256"] = sha, ["started"] = sourceClip["started"], ["ended"] = sourceClip["ended"],
                                ["partial"] = sourceClip["partial"], ["audio_source"] = sourceClip["audio_source"],
                                ["mp4"] = Convert.ToBase64String(bytes) };
                            var ack = review.Request(clip)["ack"];
                            if (!Current || !review.Current) return;
                            // An acknowledgement is accepted only if it echoes the id and checksum
                            // with status "ready" or "expired"; only then is the camera told
                            // through clip/ack.
                            if ((string)(ack?["event_id"]) != id || (string)(ack?["sha256"]) != sha ||
                                !new[] { "ready", "expired" }.Contains((string)(ack?["status"])))
                                throw new InvalidDataException("Invalid movement acknowledgement.");
                            LocalAnprConnection.Request(settings, "/api/audit/clip/ack",
                                new JObject { ["scope"] = scope, ["id"] = id, ["sha256"] = sha });
                        }
                    }
                });
                nextClips = AuditRules.Now + 5;
            }
            catch { nextClips = AuditRules.Now + 30; }
            finally { clipsBusy = false; }
        }

        /// <summary>
        /// Each CSV file is rewritten on every pass that reaches this point, using
        /// AuditRules.ContextDays rows as context. Days with no rows are skipped, and duplicate
        /// days are written once.
        /// </summary>
        private void Reports()
        {
            // Include yesterday so the previous day also gets a final daily report.
            foreach (string day in new[] { SelectedDay, AuditRules.Day(AuditRules.Now), AuditRules.Day(AuditRules.Now - 86400) }.Distinct())
            {
                List<AuditObservation> rows = Store.Read(day);
                if (rows.Count != 0) CameraAuditStore.Write(Path.Combine(Store.Folder, day + "-daily-audit.csv"),
                    AuditRules.Csv(rows, account, AuditRules.Now,
                        AuditRules.ContextDays(day).SelectMany(Store.Read).ToList()));
            }
        }

        private async Task Verify()
        {
            // The selected day, today and yesterday are each widened by ContextDays and
            // de-duplicated, so bookings near midnight can be matched across days.
            string[] days = new[] { SelectedDay, AuditRules.Day(AuditRules.Now), AuditRules.Day(AuditRules.Now - 86400) }
                .SelectMany(AuditRules.ContextDays).Distinct().ToArray();
            List<AuditObservation> rows = days.SelectMany(Store.Read).ToList();
            // Verify at most a hundred pending observations per pass, in batches of fifty.
            List<AuditObservation> pending = rows.Where(r => AuditRules.Now - r.CheckedAt > 60)
                .OrderBy(r => r.CheckedAt).Take(100).ToList();
            // For example, 73 pending rows are sent as one chunk of 50 and one of 23.
            if (pending.Count == 0) return;
            string token = GlobalData.AuthToken;
            foreach (var chunk in pending.Select((r, i) => new { r, i }).GroupBy(x => x.i / 50).Select(x => x.Select(y => y.r).ToArray()))
            {
                var data = new JObject {
                    ["vendor_id"] = vendor, ["staff_id"] = staff,
                    ["observations"] = JArray.FromObject(chunk.Select(r => new { id = r.Id, plate = r.Plate, lane = r.Lane, timestamp = r.FirstSeen })) };
                JObject response;
                // A web error ends the whole pass; 401 or 403 also revokes permission so it is
                // probed again 30 seconds later. Other exceptions reach Poll's catch.
                try { response = await Task.Run(delegate { return VerifyRequest(data, token); }); }
                catch (WebException error)
                {
                    using (HttpWebResponse web = error.Response as HttpWebResponse)
                        if (web != null && (web.StatusCode == HttpStatusCode.Unauthorized || web.StatusCode == HttpStatusCode.Forbidden))
                        { Authorized = false; authorizedUntil = AuditRules.Now + 30; }
                    Verification = "Server verification unavailable. Unchecked readings stay pending; use Refresh to retry.";
                    return;
                }
                if (!Current || token != GlobalData.AuthToken) return;
                double stamp = (double?)response["checked_at"] ?? 0;
                var results = response["results"] as JArray;
                // Any mismatch leaves this chunk and all later chunks unverified; window_seconds
                // must equal 300.
                if (((int?)response["schema"] ?? 0) != 1 || (string)response["vendor_id"] != vendor ||
                    ((int?)response["window_seconds"] ?? 0) != 300 ||
                    results == null || results.Count != chunk.Length || Math.Abs(stamp - AuditRules.Now) > 60)
                { Verification = "Verification response / PC clock needs review."; return; }
                // Build a complete validated batch before changing any local row.
                List<AuditObservation> copies = chunk.Select(r => JsonConvert.DeserializeObject<AuditObservation>(JsonConvert.SerializeObject(r))).ToList();
                // The copies are deep clones made by a JSON round trip. An id that is missing or
                // appears twice in the results throws before any stored row is touched.
                foreach (AuditObservation copy in copies)
                {
                    JObject[] matches = results.OfType<JObject>().Where(j => (string)j["id"] == copy.Id).ToArray();
                    if (matches.Length != 1) throw new InvalidDataException("Incomplete audit results.");
                    AuditRules.Apply(copy, matches[0], stamp);
                }
                foreach (AuditObservation copy in copies)
                {
                    AuditObservation stored = rows.Single(r => r.Key == copy.Key);
                    stored.Bookings = copy.Bookings; stored.CheckedAt = copy.CheckedAt; stored.Complete = copy.Complete;
                }
                // Every non-empty context day is read again and saved. A row that was chunked but
                // is absent from its day file makes Single throw.
                foreach (string day in days)
                {
                    List<AuditObservation> stored = Store.Read(day);
                    foreach (AuditObservation copy in copies.Where(r => AuditRules.Day(r.FirstSeen) == day))
                    {
                        AuditObservation candidate = stored.Single(r => r.Key == copy.Key);
                        candidate.Bookings = copy.Bookings; candidate.CheckedAt = copy.CheckedAt; candidate.Complete = copy.Complete;
                    }
                    if (stored.Count > 0) Store.Save(day, stored);
                }
                // The status shows the server's check time converted by AuditRules.India, and is
                // updated after each chunk that succeeds.
                Verification = "Verified against this parking's bookings · " +
                    AuditRules.India(stamp).ToString("dd MMM, HH:mm:ss") + " IST";
            }
        }

        /// <summary>
        /// Sends a JSON POST with a bearer token, with redirects disabled and 15-second timeouts.
        /// Request failures throw WebException for callers to handle.
        /// </summary>
        private static JObject VerifyRequest(JObject data, string token)
        {
            HttpWebRequest request = (HttpWebRequest)DesktopVersion.Create(
                "https://www.lotportal.example/staff/api/desktop_camera_audit.php");
            request.Method = "POST"; request.ContentType = "application/json"; request.AllowAutoRedirect = false;
            request.Timeout = request.ReadWriteTimeout = 15000;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            byte[] body = Encoding.UTF8.GetBytes(data.ToString(Formatting.None));
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // The buffer is one character larger than the accepted limit. A 262,144-character
                // body parses, but filling all 262,145 characters counts as oversized.
                char[] text = new char[262145]; int total = 0, read;
                while (total < text.Length && (read = reader.Read(text, total, text.Length - total)) > 0) total += read;
                if (total == text.Length) throw new InvalidDataException("Oversized audit response.");
                return JObject.Parse(new string(text, 0, total));
            }
        }

        /// <summary>
        /// Asks the lane's local camera for a row's photo. It returns null when the session or
        /// permission lapsed, the row has no evidence, the lane has no settings, or no string jpeg
        /// came back.
        /// </summary>
        internal async Task<byte[]> Evidence(AuditObservation row)
        {
            if (!Current || !Authorized || !row.Evidence) return null;
            JObject settings = LocalAnprConnection.Load(LocalAnprConnection.SettingsPath, row.Lane);
            if (settings == null) return null;
            JObject response = await Task.Run(delegate
            {
                return LocalAnprConnection.Request(settings, "/api/audit/evidence?scope=" + scope + "&id=" + row.Id, null);
            });
            return Current && response["jpeg"] is JValue && ((JValue)response["jpeg"]).Type == JTokenType.String
                ? Convert.FromBase64String((string)response["jpeg"]) : null;
        }

        /// <summary>
        /// Setting disposed makes Current false, so in-flight passes stop at their next check and
        /// do not raise Changed.
        /// </summary>
        public void Dispose()
        {
            disposed = true; timer.Stop(); timer.Dispose();
        }
    }
}
