using System;
using System.Collections.Generic;

namespace DrabeVio.Utils
{
    /// <summary>Booking (parking) types the vendor allows, from booking_types.php.</summary>
    public class BookingTypeCatalog
    {
        public IList<string> Names { get; private set; }
        public string Default { get; private set; }

        public static BookingTypeCatalog Parse(string json)
        {
            throw new NotSupportedException("Booking types are not available yet.");
        }

        public string Match(string name)
        {
            throw new NotSupportedException("Booking types are not available yet.");
        }
    }
}
