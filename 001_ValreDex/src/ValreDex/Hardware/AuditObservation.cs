/*
 * Holds one plate observation as a plain record that Newtonsoft.Json serializes. It carries read
 * counts, confidence and timing, separate revision, check-time and evidence fields for a local and
 * a cloud copy, and the list of bookings tied to the observation.
 */
using Newtonsoft.Json;

namespace ValreDex.Hardware
{
    internal sealed class AuditObservation
    {
        public string Id;
        public string Journal;
        /// <summary>
        /// Key joins Journal and Id with a colon, so Journal "A" and Id "7" give "A:7". It is left
        /// out of JSON because it is always derived from those two fields.
        /// </summary>
        [JsonIgnore]
        public string Key { get { return Journal + ":" + Id; } }
        public string Lane;
        public string Plate;
        public double FirstSeen;
        public double LastSeen;
        public double Confidence;
        public double CheckedAt;
        public long Revision;
        public long CloudRevision;
        public double CloudCheckedAt;
        public int Reads;
        public bool Evidence;
        public bool Complete;
        public bool CloudEvidence;
        public string Note = "";
        public System.Collections.Generic.List<AuditBooking> Bookings = new System.Collections.Generic.List<AuditBooking>();
    }

    internal sealed class AuditBooking
    {
        public string Id;
        public double Time;
    }
}
