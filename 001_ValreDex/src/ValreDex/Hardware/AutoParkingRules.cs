/*
 * Decides whether an ANPR reading may start automatic parking entry or paid exit, runs a short
 * countdown before acting, and stores per-scope settings and an attempt journal as JSON files.
 * Hold returns a message to show while the action must wait, or null once every check passes.
 * AutoParkingCountdown calls Hold on each tick and restarts its timer whenever the snapshot
 * fingerprint or the settings revision changes. Journal records are reserved with Reserve and
 * resolved by Complete, ConfirmSaved or ClearReviewed; Complete needs a prior Reserve with the
 * same ReadKey. Journal access for one scope is serialised by a named mutex.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
namespace ValreDex.Hardware
{
    internal static class AutoParkingRules
    {
        /// <summary>
        /// Returns a notice only when the reply has error_code 200 and its vehicle detail shows
        /// status "In" for this same plate with a positive numeric booking id; any other reply
        /// returns null. The serial is appended only when it is a positive integer string, e.g.
        /// "Vehicle already IN · ABC1234 · Serial 17".
        /// </summary>
        internal static string ExistingEntryMessage(string plate, JObject reply)
        {
            var response = reply?["response"];
            var item = response?["vehicle_detail"];
            if ((int?)response?["error_code"] != 200 || item == null) return null;
            var status = (string)item["vehicle_status"];
            if (!string.Equals(status, "In", StringComparison.OrdinalIgnoreCase)) return null;
            // The plate must be 6–12 uppercase letters or digits, but it is compared with
            // vehicle_number ignoring case.
            if (!Regex.IsMatch(plate ?? "", "^[A-Z0-9]{6,12}$") ||
                !string.Equals((string)item["vehicle_number"], plate, StringComparison.OrdinalIgnoreCase) ||
                !Regex.IsMatch((string)item["booking_id"] ?? "", "^[1-9][0-9]{0,19}$")) return null;
            var serial = (string)item["serial_number"];
            return "Vehicle already IN · " + plate +
                (Regex.IsMatch(serial ?? "", "^[1-9][0-9]{0,19}$") ? " · Serial " + serial : "");
        }
        /// <summary>
        /// Maps both server wordings for a duplicate entry (trimmed, case-insensitive) onto the
        /// same notice that ExistingEntryMessage gives; any other message, null included, is
        /// returned unchanged.
        /// </summary>
        internal static string EntryResultMessage(string message, string plate)
        { return string.Equals((message ?? "").Trim(), "Vehicle Already in Parking", StringComparison.OrdinalIgnoreCase) ||
                string.Equals((message ?? "").Trim(), "Vehicle Already IN", StringComparison.OrdinalIgnoreCase)
                ? "Vehicle already IN · " + plate : message; }
        internal static bool IsCar(string type)
        {
            // Uppercasing and then removing whitespace, underscores and hyphens lets "4-wheeler"
            // and "Four Wheeler" match; null becomes empty and is not a car.
            var normalized = Regex.Replace((type ?? "").ToUpperInvariant(), @"[\s_-]", "");
            return Array.IndexOf(new[] { "4W", "CAR", "4WHEELER", "FOURWHEELER" }, normalized) >= 0;
        }
        /// <summary>
        /// True only when the text parses as exactly zero, such as "0" or "0.00"; signs, thousands
        /// separators and surrounding spaces fail the parse. Null or blank text counts as zero only
        /// when emptyAllowed is set.
        /// </summary>
        internal static bool Zero(string value, bool emptyAllowed = false)
        {
            if (emptyAllowed && string.IsNullOrWhiteSpace(value)) return true;
            decimal amount;
            return decimal.TryParse(value, NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out amount) && amount == decimal.Zero;
        }
        /// <summary>
        /// The checks run in a fixed order and the first one that fails supplies the message, so
        /// the earliest blocking reason is shown. The enable check runs before lane validation, so
        /// any lane other than "IN" is judged by the PaidExit switch.
        /// </summary>
        internal static string Hold(AutoParkingOptions options, AutoParkingSnapshot value, DateTime now)
        {
            if (!options.Enabled || (value.Lane == "IN" ? !options.Entry : !options.PaidExit)) return "Automatic " + value.Lane + " is off";
            if (value.Lane != "IN" && value.Lane != "OUT") return "Select an IN or OUT lane";
            if (!value.Visible || value.Busy) return "Waiting for the current operation";
            // ReadKey must be 32 lowercase hex characters, a colon and a positive integer.
            if (!value.LocalConfirmed || !Regex.IsMatch(value.ReadKey ?? "", "^[a-f0-9]{32}:[1-9][0-9]*$") ||
                !Regex.IsMatch(value.Plate ?? "", "^[A-Z0-9]{6,12}$")) return "Waiting for a fresh ANPR reading";
            // Without single-camera mode the camera's lane must equal the selected lane; with it,
            // either camera direction is accepted.
            if ((value.SourceLane != "IN" && value.SourceLane != "OUT") ||
                (!options.SingleCamera && value.SourceLane != value.Lane)) return "Camera direction does not match this lane";
            // A reading more than 60 s old, or more than half a second in the future, is rejected:
            // read at 10:00:00 and checked at 10:01:01 gives age 61, which is expired.
            var age = (now - value.ReadUtc).TotalSeconds;
            if (age < -0.5 || age > 60) return "Reading expired · rescan the vehicle";
            if (!IsCar(value.VehicleType)) return "Car-only lane · check the configured 4W rate / booking";
            if (value.PaymentPending) return "Payment pending · automatic parking is on hold";
            if (value.Lane == "IN")
            {
                if (!value.TypeChosen) return "Car rate is unavailable · check parking rates";
                if (!value.BookingTypeAllowed) return "Select a permitted booking type";
                // Entry proceeds only on the "Out" payment screen, with cash selected and an
                // amount that is zero or blank.
                if (!string.Equals(value.PaymentScreen, "Out", StringComparison.OrdinalIgnoreCase) ||
                    !value.CashSelected || !Zero(value.Amount, true)) return "Entry payment needs operator confirmation";
                return null;
            }
            // For exit, the booking id must be a positive integer of up to 20 digits, and the
            // lookup must be for the same plate as the reading.
            if (!Regex.IsMatch(value.BookingId ?? "", "^[1-9][0-9]{0,19}$") ||
                value.LookupPlate != value.Plate) return "Waiting for this vehicle's active booking";
            // The booking lookup may be at most 20 s old, and any future lookup time blocks.
            var lookupAge = (now - value.LookupUtc).TotalSeconds;
            if (lookupAge < 0 || lookupAge > 20) return "Refresh booking details before automatic OUT";
            if (value.Admin) return "Admin exit needs operator confirmation";
            // Due and fare must both parse as zero; unlike the entry amount, blank is not
            // accepted.
            if (!value.CashSelected || !Zero(value.Due) || !Zero(value.Fare)) return "Collect payment · OUT follows confirmed payment";
            return null;
        }
    }
    /// <summary>
    /// Holds one countdown at a time; cancelled keeps the ReadKey the operator cancelled, so that
    /// same reading stays at null until a new ReadKey arrives.
    /// </summary>
    internal sealed class AutoParkingCountdown
    {
        private string fingerprint, revision, cancelled;
        private DateTime ready;
        internal void Cancel(string key) { cancelled = key; Reset(); }
        internal void Reset() { fingerprint = null; }
        /// <summary>
        /// Returns null while held or cancelled, otherwise the whole seconds left, rounded up. With
        /// DelaySeconds 3 and a first call at t, ready becomes t+3 and the call returns 3; at t+2.1
        /// it returns 1 (the ceiling of 0.9); from t+3 onward it returns 0.
        /// </summary>
        internal int? Remaining(AutoParkingOptions options, AutoParkingSnapshot value, DateTime now)
        {
            if (AutoParkingRules.Hold(options, value, now) != null || value.ReadKey == cancelled)
            { Reset(); return null; }
            // A changed fingerprint or a newly saved settings revision restarts the full delay.
            if (fingerprint != value.Fingerprint || revision != options.Revision)
            {
                fingerprint = value.Fingerprint; revision = options.Revision;
                ready = now.AddSeconds(options.DelaySeconds);
            }
            return Math.Max(0, (int)Math.Ceiling((ready - now).TotalSeconds));
        }
    }
    /// <summary>
    /// Each scope maps to files named after the SHA-256 of the scope, so scope text never appears
    /// in a path.
    /// </summary>
    internal sealed class AutoParkingStore
    {
        internal readonly string Folder;
        internal AutoParkingStore(string folder) { Folder = Path.GetFullPath(folder); }
        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 text, always 64 characters.
        /// </summary>
        internal static string Digest(string value)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }
        private string FileFor(string scope, string suffix)
        {
            if (string.IsNullOrWhiteSpace(scope) || scope.Length > 250) throw new InvalidDataException("Sign in to configure automatic parking.");
            return Path.Combine(Folder, Digest(scope) + suffix + ".json");
        }
        private static JObject Read(string path)
        {
            if (!File.Exists(path)) return new JObject();
            // Files over 256 KiB are refused before any parsing.
            if (new FileInfo(path).Length > 262144) throw new InvalidDataException("Automatic parking file is too large.");
            return JObject.Parse(File.ReadAllText(path));
        }
        private static void Write(string path, JObject data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writes a uniquely named temp file, flushes it to disk, then replaces or moves it
            // over the target, so readers see either the old file or the complete new one. The
            // finally block removes the temp file if the swap did not happen.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var bytes = Encoding.UTF8.GetBytes(data.ToString()); file.Write(bytes, 0, bytes.Length); file.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        internal AutoParkingOptions Load(string scope)
        {
            var data = Read(FileFor(scope, ""));
            // A missing or empty file yields default options.
            if (!data.HasValues) return new AutoParkingOptions();
            // A file with a different schema, scope or vehicle_type is rejected instead of loaded;
            // single_camera and the receipt fields fall back to defaults when absent.
            if ((int?)data["schema"] != 1 || (string)data["scope"] != scope || (string)data["vehicle_type"] != "car_only")
                throw new InvalidDataException("Automatic parking settings need review.");
            var value = new AutoParkingOptions
            {
                Enabled = (bool)data["enabled"], Entry = (bool)data["entry"], PaidExit = (bool)data["paid_exit"],
                DelaySeconds = (int)data["delay_seconds"], SingleCamera = (bool?)data["single_camera"] == true,
                ReceiptPrinter = (string)data["receipt_printer"] ?? "", ReceiptPaperMm = (int?)data["receipt_paper_mm"] ?? 0,
                CooldownSeconds = (int)data["cooldown_seconds"], Revision = (string)data["revision"]
            };
            Validate(value); return value;
        }
        private static void Validate(AutoParkingOptions value)
        {
            // The delay must be 1–10 s and the repeat guard 60–600 s; paper width must be 0, 58 or
            // 80 mm.
            if (value.DelaySeconds < 1 || value.DelaySeconds > 10 || value.CooldownSeconds < 60 || value.CooldownSeconds > 600)
                throw new InvalidDataException("Choose a 1-10 second delay and 60-600 second repeat guard.");
            if ((value.ReceiptPrinter ?? "").Length > 250 || (value.ReceiptPrinter ?? "").Any(char.IsControl) ||
                (value.ReceiptPaperMm != 0 && value.ReceiptPaperMm != 58 && value.ReceiptPaperMm != 80))
                throw new InvalidDataException("Choose a valid receipt printer and paper width.");
        }
        internal void Save(string scope, AutoParkingOptions options)
        {
            Validate(options);
            // Each save assigns a new revision on the caller's options object, which makes a
            // running AutoParkingCountdown restart.
            options.Revision = Guid.NewGuid().ToString("N");
            Write(FileFor(scope, ""), new JObject { ["schema"] = 1, ["scope"] = scope, ["enabled"] = options.Enabled,
                ["entry"] = options.Entry, ["paid_exit"] = options.PaidExit, ["single_camera"] = options.SingleCamera,
                ["receipt_printer"] = options.ReceiptPrinter ?? "", ["receipt_paper_mm"] = options.ReceiptPaperMm,
                ["delay_seconds"] = options.DelaySeconds, ["cooldown_seconds"] = options.CooldownSeconds,
                ["revision"] = options.Revision, ["vehicle_type"] = "car_only" });
        }
        /// <summary>
        /// Loads the scope's attempts file, lets operation change it in place, and writes it back
        /// while holding a session-local mutex named from the path digest. It waits up to 1.5 s and
        /// throws IOException if the lock is not obtained; an abandoned mutex is taken over. The
        /// file is rewritten even when nothing changed, and nothing is written if operation throws.
        /// </summary>
        private T Journal<T>(string scope, Func<JObject, T> operation)
        {
            var path = FileFor(scope, ".attempts");
            using (var guard = new Mutex(false, "Local\\ValreDexAuto-" + Digest(path).Substring(0, 24)))
            {
                bool locked = false;
                try
                {
                    try { locked = guard.WaitOne(1500); } catch (AbandonedMutexException) { locked = true; }
                    if (!locked) throw new IOException("Another counter is handling automatic parking.");
                    var data = Read(path); var result = operation(data); Write(path, data); return result;
                }
                finally { if (locked) guard.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Entry attempts are keyed by lane and plate only; exit keys also include the booking id,
        /// so a new booking for the same plate gets its own record.
        /// </summary>
        private static string AttemptKey(AutoParkingSnapshot value)
        { return Digest(value.Lane + "|" + value.Plate + "|" + (value.Lane == "OUT" ? value.BookingId : "")); }
        /// <summary>
        /// Refuses when a record exists for the key, unless it is saved and at least
        /// CooldownSeconds old; pending and review records block until they are resolved. With a
        /// cooldown of 120 and a record saved at 10:00:00, a reading at 10:01:30 (90 s) is refused
        /// and one at 10:02:00 is accepted. On success it stores a pending record tagged with
        /// ReadKey.
        /// </summary>
        internal bool Reserve(AutoParkingSnapshot value, AutoParkingOptions options, DateTime now)
        {
            return Journal(value.Scope, data =>
            {
                var digest = AttemptKey(value);
                var existing = data[digest];
                if (existing != null)
                {
                    DateTime at;
                    if ((string)existing["state"] != "saved" ||
                        !DateTime.TryParse((string)existing["at"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out at) ||
                        (now - at).TotalSeconds < options.CooldownSeconds) return false;
                }
                // Prune only saved records on modification; pending/review records stay visible.
                foreach (var item in data.Properties().Where(p => (string)p.Value["state"] == "saved" &&
                         DateTime.TryParse((string)p.Value["at"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var old) && now - old > TimeSpan.FromDays(1)).ToArray()) item.Remove();
                // Once 1000 records remain after pruning, new keys are refused, but an existing
                // key may still be replaced.
                if (data.Count >= 1000 && data[digest] == null) throw new IOException("Review automatic parking attempts before continuing.");
                data[digest] = new JObject { ["state"] = "pending", ["event"] = value.ReadKey, ["at"] = now.ToString("O") };
                return true;
            });
        }
        internal void Complete(AutoParkingSnapshot value, bool saved, string failure = null)
        {
            Journal(value.Scope, data =>
            {
                // Requires the record's event to equal this ReadKey, so a newer reservation for
                // the same key is never overwritten by a stale result.
                var item = data[AttemptKey(value)]; if (item == null || (string)item["event"] != value.ReadKey) throw new InvalidDataException("Automatic attempt changed.");
                item["state"] = saved ? "saved" : "review"; item["reason"] = saved ? null : CleanReason(failure); return true;
            });
        }
        internal static string CleanReason(string reason)
        {
            // Collapses runs of whitespace to single spaces and cuts the text to 240 characters;
            // null becomes empty.
            var clean = Regex.Replace(reason ?? "", @"\s+", " ").Trim();
            return clean.Length <= 240 ? clean : clean.Substring(0, 240);
        }
        internal string BlockedReason(AutoParkingSnapshot value)
        {
            // Reads without taking the mutex and explains why Reserve refused this key.
            var item = Read(FileFor(value.Scope, ".attempts"))[AttemptKey(value)];
            if ((string)item?["state"] == "saved") return "Repeated reading · waiting for the next visit";
            var reason = CleanReason((string)item?["reason"]);
            if (reason.Length > 0) return "Previous attempt: " + reason + " · check History";
            return "Earlier result unconfirmed · check History before retrying";
        }
        /// <summary>
        /// Marks a pending or review attempt as saved once the server has the booking, restarting
        /// the cooldown from now. It returns false for malformed input or when no unresolved record
        /// exists; for exit the key uses this bookingId, so it must match the one that was
        /// reserved.
        /// </summary>
        internal bool ConfirmSaved(string scope, string lane, string plate, string bookingId, DateTime now)
        {
            if ((lane != "IN" && lane != "OUT") || !Regex.IsMatch(plate ?? "", "^[A-Z0-9]{6,12}$") ||
                !Regex.IsMatch(bookingId ?? "", "^[1-9][0-9]{0,19}$")) return false;
            var value = new AutoParkingSnapshot { Scope = scope, Lane = lane, Plate = plate, BookingId = bookingId };
            return Journal(scope, data =>
            {
                var item = data[AttemptKey(value)];
                if (item == null || ((string)item["state"] != "review" && (string)item["state"] != "pending")) return false;
                item["state"] = "saved"; item["booking_id"] = bookingId; item["at"] = now.ToString("O");
                item["confirmed_by"] = "server_saved_booking"; item["reason"] = null; return true;
            });
        }
        internal void ClearReviewed(string scope)
        {
            Journal(scope, data =>
            {
                // Removes every record that is not saved, pending ones included.
                foreach (var item in data.Properties().Where(p => (string)p.Value["state"] != "saved").ToArray()) item.Remove();
                return true;
            });
        }
    }
}
