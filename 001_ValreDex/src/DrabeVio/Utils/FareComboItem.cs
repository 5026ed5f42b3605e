using System;
using System.Collections.Generic;
using ValreDex.Utils;

namespace DrabeVio.Utils
{
    /// <summary>One vehicle type of the vendor's fares, as an item of the vehicle-type combo.</summary>
    public class FareComboItem
    {
        public string DisplayText { get; set; }
        public string VehicleType { get; set; }
        public FareInfo Fare { get; set; }

        public static List<FareComboItem> FromServer(Dictionary<string, List<FareInfo>> fares)
        {
            throw new NotSupportedException("Vehicle types are not available yet.");
        }
    }
}
