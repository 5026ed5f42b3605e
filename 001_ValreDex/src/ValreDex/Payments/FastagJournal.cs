/*
 * Keeps one JSON file per booking on local disk that records a FASTag request's progress. Begin
 * creates the file exclusively, and Read refuses a file that is malformed or in an unknown state.
 * Save rewrites it through a temp file and File.Replace, and ArchiveUnsent moves an unsent request
 * aside so the booking can start over.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using DrabeVio.Utils;

namespace ValreDex.Payments
{
    internal sealed class FastagEntry
    {
        public string Booking, Tag, State, MessageId;
        public DateTime CreatedUtc;
    }

    internal static class FastagJournal
    {
        internal static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreDex", "Desktop", "Fastag");

        /// <summary>
        /// The booking must be all digits, which also keeps path separators out of the file name.
        /// "12345" maps to "&lt;vendor&gt;-12345.json" in Folder, while null, "" or "12a" throw.
        /// </summary>
        private static string FileFor(string booking)
        {
            if (!Regex.IsMatch(booking ?? "", "^[0-9]+$")) throw new InvalidOperationException("Search the vehicle again before requesting FASTag.");
            return Path.Combine(Folder, GlobalData.VendorId + "-" + booking + ".json");
        }

        /// <summary>
        /// True only for HTTP 200 with the body "accepted", ignoring case and surrounding
        /// whitespace: " Accepted\n" passes, a 202 does not.
        /// </summary>
        internal static bool Accepted(int code, string response)
        {
            return code == 200 && string.Equals(response?.Trim(), "accepted", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null when no file exists. A file for another booking, without a tag, or in a
        /// state other than the three listed throws instead of being reused.
        /// </summary>
        internal static FastagEntry Read(string booking)
        {
            string path = FileFor(booking);
            if (!File.Exists(path)) return null;
            FastagEntry entry = JsonConvert.DeserializeObject<FastagEntry>(File.ReadAllText(path));
            if (entry == null || entry.Booking != booking || string.IsNullOrWhiteSpace(entry.Tag) || (entry.State != "request_pending" && entry.State != "accepted" && entry.State != "out_saved_debit_pending")) throw new InvalidDataException("Saved FASTag request needs support review. Do not collect payment again.");
            return entry;
        }

        /// <summary>
        /// FileMode.CreateNew throws if the booking already has a file, so a second Begin for the
        /// same booking fails instead of overwriting. Flush(true) pushes the entry to disk before
        /// returning.
        /// </summary>
        internal static FastagEntry Begin(string booking, string tag)
        {
            Directory.CreateDirectory(Folder);
            FastagEntry entry = new FastagEntry { Booking = booking, Tag = tag, State = "request_pending", CreatedUtc = DateTime.UtcNow };
            using (var stream = new FileStream(FileFor(booking), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(JsonConvert.SerializeObject(entry));
                writer.Flush();
                stream.Flush(true);
            }
            return entry;
        }

        internal static void ArchiveUnsent(FastagEntry entry)
        {
            // The entry on disk must still match this one, with the same time, the same tag and
            // the "request_pending" state, before it is moved.
            FastagEntry committed = Read(entry.Booking);
            if (committed == null || committed.CreatedUtc != entry.CreatedUtc || committed.Tag != entry.Tag || committed.State != "request_pending" || entry.State != "request_pending") throw new InvalidOperationException("Pending FASTag request changed. Check its status before another payment.");
            string path = FileFor(entry.Booking);
            // The random suffix keeps each archived file distinct. With the original path gone,
            // Read returns null and Begin can create a new file.
            File.Move(path, path + ".blocked-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Writes a .tmp file first and swaps it in with File.Replace, so the journal file is
        /// replaced whole rather than rewritten in place. File.Replace needs the target to exist,
        /// so Save follows Begin.
        /// </summary>
        internal static void Save(FastagEntry entry)
        {
            string path = FileFor(entry.Booking), temp = path + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(JsonConvert.SerializeObject(entry));
                writer.Flush();
                stream.Flush(true);
            }
            File.Replace(temp, path, null);
        }
    }
}
