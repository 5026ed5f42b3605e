using System;
using System.Text.RegularExpressions;
using ValreDex.ResponseModals.VehicleDetailByTag;

namespace DrabeVio.Utils
{
    /// <summary>Which RFID reads are FASTags, and when the bank's answer still fits the form.</summary>
    public static class FastagScanPolicy
    {
        /// <summary>A FASTag EPC: 96 bits (24 hex digits) under the NETC header 34161FA8.</summary>
        public static bool IsCandidate(string epc)
        {
            return Regex.IsMatch((epc ?? "").Trim(), "^34161FA8[0-9A-F]{16}$", RegexOptions.IgnoreCase);
        }

        /// <summary>The form's tag and plate are the ones the bank confirmed, ignoring case and spaces around them.</summary>
        public static bool Matches(string tagId, string plate, string bankTag, string bankVehicle)
        {
            return !String.IsNullOrWhiteSpace(bankTag) && !String.IsNullOrWhiteSpace(bankVehicle)
                && String.Equals((tagId ?? "").Trim(), bankTag.Trim(), StringComparison.OrdinalIgnoreCase)
                && String.Equals((plate ?? "").Trim(), bankVehicle.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The bank answered with the details of a FASTag for this read.</summary>
        public static bool Confirmed(string tag, VehicleDetailByTagResponse reply)
        {
            return IsCandidate(tag) && reply?.response?.data != null;
        }
    }
}
