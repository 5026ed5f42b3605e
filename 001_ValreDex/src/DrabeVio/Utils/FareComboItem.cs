using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ValreDex.Utils;

namespace DrabeVio.Utils
{
    /// <summary>One vehicle type of the vendor's fares, as an item of the vehicle-type combo.</summary>
    public class FareComboItem
    {
        public string DisplayText { get; set; }
        public string VehicleType { get; set; }
        /// <summary>The base-fare row (hr_status bs_fare); null when the type has no base rate.</summary>
        public FareInfo Fare { get; set; }

        /// <summary>One item per fare key, in the server's order.</summary>
        public static List<FareComboItem> FromServer(Dictionary<string, List<FareInfo>> fares)
        {
            return (fares ?? new Dictionary<string, List<FareInfo>>()).Where(pair => !String.IsNullOrWhiteSpace(pair.Key)).Select(pair => new FareComboItem
            {
                VehicleType = pair.Key,
                DisplayText = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(pair.Key.Trim()),
                Fare = (pair.Value ?? new List<FareInfo>()).FirstOrDefault(rate => rate != null && !String.IsNullOrWhiteSpace(rate.amount)
                    && String.Equals((rate.hr_status ?? "").Trim(), "bs_fare", StringComparison.OrdinalIgnoreCase))
            }).ToList();
        }
    }
}
