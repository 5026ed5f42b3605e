using System;
using ValreDex.ResponseModals.VehicleDetailByTag;

namespace DrabeVio.Utils
{
    /// <summary>Which RFID reads are FASTags, and when the bank's answer still fits the form.</summary>
    public static class FastagScanPolicy
    {
        public static bool IsCandidate(string epc)
        {
            throw new NotSupportedException("FASTag reads are not available yet.");
        }

        public static bool Matches(string tagId, string plate, string bankTag, string bankVehicle)
        {
            throw new NotSupportedException("FASTag reads are not available yet.");
        }

        public static bool Confirmed(string tag, VehicleDetailByTagResponse reply)
        {
            throw new NotSupportedException("FASTag reads are not available yet.");
        }
    }
}
