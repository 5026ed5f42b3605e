/*
 * Keeps a per-account, per-day log of camera plate reads at the IN and OUT lanes, matches each
 * read against booking verification results, and exports the log as CSV. Import takes a batch from
 * one camera journal and checks its schema, scope, cursor continuity and every record. It then
 * merges the records into day files keyed by IST date, carrying over earlier verification fields,
 * saves those days and only then advances the cursor. Apply folds a verification response into one
 * observation, Status turns the result into a review label, and Csv writes one row per
 * observation. Whole-file writes go through Write, which swaps a temp file into place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValreDex.Hardware
{
    internal static class AuditRules
    {
        internal static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        internal static double Now { get { return (DateTime.UtcNow - Epoch).TotalSeconds; } }
        /// <summary>
        /// Adds 330 minutes (UTC+5:30) so day boundaries and printed times follow Indian Standard
        /// Time; the result still carries DateTimeKind.Utc.
        /// </summary>
        internal static DateTime India(double time) { return Epoch.AddSeconds(time).AddMinutes(330); }
        internal static string Day(double time) { return India(time).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        /// <summary>
        /// For a day D, returns D-1, D and D+1, correctly crossing month and year ends.
        /// </summary>
        internal static IEnumerable<string> ContextDays(string day)
        {
            DateTime date = DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            return new[] { -1, 0, 1 }.Select(offset => date.AddDays(offset).ToString("yyyy-MM-dd"));
        }
        /// <summary>
        /// Produces 64 lowercase hex characters, the exact form CameraAuditStore accepts, so each
        /// endpoint and vendor pair gets its own folder.
        /// </summary>
        internal static string Scope(string endpoint, int vendor)
        {
            if (vendor <= 0) throw new InvalidDataException("Log in to a parking account first.");
            using (SHA256 hash = SHA256.Create()) return string.Concat(
                hash.ComputeHash(Encoding.UTF8.GetBytes(endpoint + "|" + vendor))
                    .Select(b => b.ToString("x2")));
        }
        /// <summary>
        /// The checks run in priority order. For example, with FirstSeen 1000 and no bookings, now
        /// 1200 gives "Waiting for booking". At now 1400, CheckedAt 1250 gives "Verification
        /// pending" because the last check fell inside the 300 s window. CheckedAt 1350 gives
        /// "Review IN - no booking".
        /// </summary>
        internal static string Status(AuditObservation row, IEnumerable<AuditObservation> all, double now)
        {
            if (row.FirstSeen > now + 30) return "Clock needs review";
            if (!row.Complete) return "Verification pending";
            // A booking is ambiguous when its id also appears on another observation in the same
            // lane with a different Key.
            if (row.Bookings.Count > 1 || row.Bookings.Any(b => all.Any(other => other.Key != row.Key &&
                other.Lane == row.Lane && other.Bookings.Any(c => c.Id == b.Id)))) return "Ambiguous - review";
            if (row.Bookings.Count == 1) return "Matched";
            if (now < row.FirstSeen + 300) return "Waiting for booking";
            return row.CheckedAt < row.FirstSeen + 300 ? "Verification pending" : "Review " + row.Lane + " - no booking";
        }
        /// <summary>
        /// Every check runs before the row is touched, so a bad response throws and leaves the row
        /// unchanged.
        /// </summary>
        internal static void Apply(AuditObservation row, JObject result, double checkedAt)
        {
            if ((string)result["id"] != row.Id || !(result["bookings"] is JArray) || result["complete"] == null ||
                result["complete"].Type != JTokenType.Boolean)
                throw new InvalidDataException("Invalid audit verification response.");
            var bookings = new List<AuditBooking>();
            foreach (JObject b in (JArray)result["bookings"])
            {
                // A missing recorded_at becomes 0, which then fails the 301 s window for any
                // FirstSeen that Import accepts.
                double recorded = ((double?)b["recorded_at"]).GetValueOrDefault();
                string id = (string)b["booking_id"];
                if (!Regex.IsMatch(id ?? "", "^[0-9]{1,20}$") || (string)b["plate"] != row.Plate ||
                    double.IsNaN(recorded) || double.IsInfinity(recorded) || Math.Abs(recorded - row.FirstSeen) > 301)
                    throw new InvalidDataException("Booking does not match this observation.");
                // Duplicate booking ids are dropped, and the first recorded time is kept.
                if (bookings.All(v => v.Id != id)) bookings.Add(new AuditBooking { Id = id, Time = recorded });
            }
            row.Bookings = bookings;
            row.Complete = (bool)result["complete"];
            row.CheckedAt = checkedAt;
        }
        /// <summary>
        /// Rows are sorted by FirstSeen. When context is given, it replaces the exported rows as
        /// the set searched for shared booking ids.
        /// </summary>
        internal static string Csv(IEnumerable<AuditObservation> rows, string account, double now,
            IEnumerable<AuditObservation> context = null)
        {
            var list = rows.OrderBy(r => r.FirstSeen).ToList();
            var output = new StringBuilder();
            output.AppendLine("Account,Camera time IST,Last seen IST,Lane,Vehicle number,Status,Booking ID,Recorded time IST,OCR confidence,Repeat reads,Checked at IST,Review note");
            foreach (AuditObservation row in list)
                output.AppendLine(string.Join(",", new[] { account, India(row.FirstSeen).ToString("yyyy-MM-dd HH:mm:ss"),
                    India(row.LastSeen).ToString("yyyy-MM-dd HH:mm:ss"), row.Lane, row.Plate,
                    Status(row, context ?? list, now),
                    string.Join(" / ", row.Bookings.Select(b => b.Id)),
                    string.Join(" / ", row.Bookings.Select(b => India(b.Time).ToString("yyyy-MM-dd HH:mm:ss"))),
                    row.Confidence.ToString("P0", CultureInfo.InvariantCulture), row.Reads.ToString(),
                    row.CheckedAt > 0 ? India(row.CheckedAt).ToString("yyyy-MM-dd HH:mm:ss") : "", row.Note
                }.Select(Cell)));
            return output.ToString();
        }
        /// <summary>
        /// Guards against spreadsheet formulas by adding an apostrophe when the text, after
        /// optional leading whitespace, starts with =, +, -, @, tab or CR. "-5" becomes "'-5".
        /// Quotes are doubled, and every cell is wrapped in quotes.
        /// </summary>
        internal static string Cell(string value) { value = value ?? ""; if (Regex.IsMatch(value, @"^\s*[=+\-@\t\r]")) value = "'" + value; return "\"" + value.Replace("\"", "\"\"") + "\""; }
    }
    internal sealed class CameraAuditStore
    {
        internal readonly string Folder, Scope;
        /// <summary>
        /// Serialises file access within one store instance. Monitor locks are re-entrant, so
        /// Import can call Read and Save while holding the lock.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Requiring the 64-hex form from Scope keeps the folder name a single plain path segment
        /// under root.
        /// </summary>
        internal CameraAuditStore(string root, string scope) { if (!Regex.IsMatch(scope ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("Invalid audit account."); Scope = scope; Folder = Path.Combine(root, scope); Directory.CreateDirectory(Folder); }
        /// <summary>
        /// Validating the date keeps arbitrary text out of the file name.
        /// </summary>
        private string DayPath(string day) { if (!DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) throw new InvalidDataException("Invalid report date."); return Path.Combine(Folder, day + ".json"); }
        /// <summary>
        /// A day with no file reads as an empty list. A file whose scope or schema differs is
        /// rejected rather than merged.
        /// </summary>
        internal List<AuditObservation> Read(string day) { lock (gate) { string path = DayPath(day); if (!File.Exists(path)) return new List<AuditObservation>(); var doc = JObject.Parse(File.ReadAllText(path)); if ((string)doc["scope"] != Scope || (int?)doc["schema"] != 1) throw new InvalidDataException("Audit file belongs to another account."); return doc["records"].ToObject<List<AuditObservation>>(); } }
        internal void Save(string day, List<AuditObservation> rows) { lock (gate) { Write(DayPath(day), new JObject { ["schema"] = 1, ["scope"] = Scope, ["records"] = JArray.FromObject(rows) }.ToString(Formatting.None)); } }
        /// <summary>
        /// Returns the last committed revision for this lane and journal, or 0 when nothing has
        /// been imported yet.
        /// </summary>
        internal long Cursor(string lane, string journal) { if (!Regex.IsMatch(journal ?? "", "^[a-f0-9]{32}$") || (lane != "IN" && lane != "OUT")) throw new InvalidDataException("Invalid camera journal."); string path = Path.Combine(Folder, "cursor-" + lane + "-" + journal + ".txt"); return File.Exists(path) ? long.Parse(File.ReadAllText(path), CultureInfo.InvariantCulture) : 0; }
        /// <summary>
        /// The batch must start exactly at the stored cursor, must not go backwards, and may hold
        /// at most 50 records. Each revision must lie in (after, next]. A row whose Key already
        /// exists is replaced but keeps its note, bookings and check fields. Any invalid record
        /// throws before a day is saved, and the cursor is written last. If a save succeeds but the
        /// cursor write does not, the batch replays and replaces rows by Key.
        /// </summary>
        internal void Import(string lane, JObject batch) { lock (gate) { string journal = (string)batch["journal"]; if ((int?)batch["schema"] != 1 || (string)batch["scope"] != Scope || !Regex.IsMatch(journal ?? "", "^[a-f0-9]{32}$") || !(batch["records"] is JArray)) throw new InvalidDataException("Invalid camera audit feed."); long after = Cursor(lane, journal), next = (long)batch["next"]; if ((long)batch["after"] != after || next < after || ((JArray)batch["records"]).Count > 50) throw new InvalidDataException("Audit cursor changed."); var days = new Dictionary<string, List<AuditObservation>>(); foreach (JObject r in (JArray)batch["records"]) { var row = new AuditObservation { Id = (string)r["id"], Journal = journal, Lane = (string)r["lane"], Plate = (string)r["plate"], FirstSeen = (double)r["first_seen"], LastSeen = (double)r["last_seen"], Confidence = (double)r["confidence"], Revision = (long)r["revision"], Reads = (int)r["reads"], Evidence = (bool)r["has_evidence"] }; if (!Regex.IsMatch(row.Id ?? "", "^[a-f0-9]{32}$") || !Regex.IsMatch(row.Plate ?? "", "^[A-Z0-9]{6,12}$") || (row.Lane != "IN" && row.Lane != "OUT") || row.FirstSeen < 1577836800 || row.FirstSeen > AuditRules.Now + 30 || row.LastSeen < row.FirstSeen || row.LastSeen > AuditRules.Now + 30 || row.Revision <= after || row.Revision > next || row.Reads < 1 || double.IsNaN(row.Confidence) || row.Confidence < .9 || row.Confidence > 1) throw new InvalidDataException("Invalid camera observation."); string day = AuditRules.Day(row.FirstSeen); if (!days.ContainsKey(day)) days[day] = Read(day); var old = days[day].FirstOrDefault(v => v.Key == row.Key); if (old != null) { row.Note = old.Note; row.Bookings = old.Bookings; row.CheckedAt = old.CheckedAt; row.Complete = old.Complete; row.CloudRevision = old.CloudRevision; row.CloudEvidence = old.CloudEvidence; row.CloudCheckedAt = old.CloudCheckedAt; days[day].Remove(old); } days[day].Add(row); } foreach (var day in days) Save(day.Key, day.Value); Write(Path.Combine(Folder, "cursor-" + lane + "-" + journal + ".txt"), next.ToString(CultureInfo.InvariantCulture)); } }
        /// <summary>
        /// Appends in place rather than through Write, adding one line per call to that IST day's
        /// coverage file.
        /// </summary>
        internal void Coverage(string lane, string state, double at) { lock (gate) { File.AppendAllText(Path.Combine(Folder, AuditRules.Day(at) + "-coverage.csv"), string.Join(",", new[] { AuditRules.India(at).ToString("yyyy-MM-dd HH:mm:ss"), lane, state }.Select(AuditRules.Cell)) + Environment.NewLine, Encoding.UTF8); } }
        /// <summary>
        /// Generates a random 32-hex id on first use and returns the same stored value afterwards.
        /// </summary>
        internal string Source() { lock (gate) { string path = Path.Combine(Folder, "cloud-source.txt"); if (!File.Exists(path)) Write(path, Guid.NewGuid().ToString("N")); string value = File.ReadAllText(path).Trim(); if (!Regex.IsMatch(value, "^[a-f0-9]{32}$")) throw new InvalidDataException("Invalid cloud source."); return value; } }
        /// <summary>
        /// Keeps only date-named files. The yyyy-MM-dd form makes string order match chronological
        /// order.
        /// </summary>
        internal IEnumerable<string> Days() { return Directory.EnumerateFiles(Folder, "*.json").Select(Path.GetFileNameWithoutExtension).Where(day => Regex.IsMatch(day, @"^[0-9]{4}-[0-9]{2}-[0-9]{2}$")).OrderBy(day => day); }
        /// <summary>
        /// The temp file sits in the target's directory, so File.Replace or File.Move swaps it in
        /// whole. The finally block removes the temp file if it is left behind. Content is UTF-8
        /// with a BOM.
        /// </summary>
        internal static void Write(string path, string content) { string temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), "write-" + Guid.NewGuid().ToString("N") + ".tmp"); try { File.WriteAllText(temp, content, new UTF8Encoding(true)); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); } finally { if (File.Exists(temp)) File.Delete(temp); } }
    }
}
