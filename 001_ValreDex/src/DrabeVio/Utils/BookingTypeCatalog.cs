using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace DrabeVio.Utils
{
    /// <summary>Booking (parking) types the vendor allows, from booking_types.php.</summary>
    public class BookingTypeCatalog
    {
        public IList<string> Names { get; private set; }
        public string Default { get; private set; }

        /// <summary>Throws on an empty, unreadable or failed reply; the default falls back to the first name.</summary>
        public static BookingTypeCatalog Parse(string json)
        {
            JObject response = String.IsNullOrWhiteSpace(json) ? null : JObject.Parse(json)["response"] as JObject;
            if (response == null || (int?)response["error_code"] != 200 || !(response["booking_types"] is JArray types))
                throw new InvalidOperationException((string)response?["message"] ?? "Booking types unavailable.");
            var catalogue = new BookingTypeCatalog
            {
                Names = types.Select(x => ((string)x ?? "").Trim()).Where(x => x != "").Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            };
            catalogue.Default = catalogue.Match((string)response["default"]) ?? catalogue.Names.FirstOrDefault();
            return catalogue;
        }

        /// <summary>The allowed name equal to the given one, ignoring case and spaces around it; null when none.</summary>
        public string Match(string name)
        {
            return name == null ? null : Names.FirstOrDefault(x => String.Equals(x, name.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
