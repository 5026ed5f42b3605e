/*
 * Decides which source fills the vehicle number: an RFID tag, manual entry or a camera plate read
 * (ANPR). A camera read is held as a single pending plate with a ready time and a four-second
 * expiry. TakeCamera releases it only when no source has claimed the number yet and the field is
 * empty. RFID and manual entry block or discard the pending plate. Source records the winner, and
 * holds "RFID lookup" while a tag lookup is running.
 */
using System;
using System.Text.RegularExpressions;

namespace ValreDex.Hardware
{
    internal sealed class DetectionPriority
    {
        private string pending;
        private string beforeRfid;
        private string pendingReadKey;
        internal string Source { get; private set; } = "";
        internal string ReadKey { get; private set; }
        private DateTime ready;
        private DateTime expires;

        /// <summary>
        /// Uppercases the text and removes whitespace. The result must be 5–16 characters of
        /// letters, digits or hyphens, with at least one letter and one digit. For example, "ka 01
        /// ab 1234" becomes "KA01AB1234", while "ABCDE" gives null.
        /// </summary>
        internal static string Number(string value)
        {
            var plate = Regex.Replace((value ?? "").ToUpperInvariant(), @"\s+", "");
            return Regex.IsMatch(plate, "^[A-Z0-9-]{5,16}$") && Regex.IsMatch(plate, "[A-Z]") && Regex.IsMatch(plate, "[0-9]") ? plate : null;
        }

        internal void Camera(string value, DateTime now)
        {
            // Unconfirmed camera reads wait a 1200 ms grace period before TakeCamera can accept
            // them.
            QueueCamera(value, now, 1200, null);
        }

        internal void ConfirmedCamera(string value, DateTime now)
        {
            ConfirmedLocal(value, now, null);
        }

        internal void ConfirmedLocal(string value, DateTime now, string key)
        {
            QueueCamera(value, now, 0, key);
        }

        private void QueueCamera(string value, DateTime now, int graceMs, string key)
        {
            var plate = Number(value);
            // A repeat of the same pending plate returns early, so repeated reads do not push back
            // its ready time or expiry. A new plate replaces the old one.
            if (plate == null || Source == "RFID" || Source == "Manual" || Source == "ANPR" || plate == pending) return;
            pending = plate;
            pendingReadKey = key;
            ready = now.AddMilliseconds(graceMs);
            expires = now.AddSeconds(4);
        }

        internal bool Rfid(bool busy)
        {
            if (busy || Source == "RFID" || Source == "RFID lookup" || Source == "Manual") return false;
            // The previous source is kept so it can be restored if the tag turns out to be
            // unknown.
            beforeRfid = Source;
            Source = "RFID lookup";
            return true;
        }

        internal void RfidResult(bool found)
        {
            // A result only applies while the lookup is still current. A miss restores the earlier
            // source, or "" if there was none.
            if (Source == "RFID lookup") Source = found ? "RFID" : beforeRfid ?? "";
            if (found) { pending = null; ReadKey = null; }
        }

        internal string TakeCamera(DateTime now, bool busy, string current)
        {
            // A plate queued at time t is dropped after t+4 s even if it was never taken.
            if (pending != null && now > expires) pending = null;
            // Nothing is taken while the caller is busy, any source already holds the number, the
            // grace period has not passed, or the field already has text.
            if (busy || Source != "" || pending == null || now < ready || !string.IsNullOrWhiteSpace(current)) return null;
            Source = "ANPR";
            ReadKey = pendingReadKey;
            string accepted = pending;
            pending = null;
            return accepted;
        }

        internal void Manual(string current)
        {
            ReadKey = null;
            // Clearing the field keeps the current source and only drops ReadKey. Non-empty text
            // claims the number as Manual.
            if (!string.IsNullOrWhiteSpace(current)) { Source = "Manual"; pending = null; }
        }

        internal void Reset()
        { Source = ""; pending = null; pendingReadKey = null; ReadKey = null; }
    }
}
