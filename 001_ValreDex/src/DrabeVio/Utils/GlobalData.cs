using System.Collections.Generic;
using ValreDex.Utils;

namespace DrabeVio.Utils
{
    /// <summary>
    /// State of the signed-in staff member, filled at sign-in (or from the remembered session)
    /// and cleared at logout. Pages read it when they are created.
    /// </summary>
    public static class GlobalData
    {
        /// <summary>Design/preview mode: no HTTP, hardware or payment.</summary>
        public static bool PreviewOnly;
        /// <summary>Bearer token from sign-in, 64 lowercase hex.</summary>
        public static string AuthToken;
        public static int StaffId;
        public static int VendorId;
        public static string StaffName;
        public static string ParkingName;
        public static string ParkingAddress;
        /// <summary>"1" shows the Pass option (vendor_active_plan.monthly_pass).</summary>
        public static string MonthlyPass;
        /// <summary>"In" or "Out": the lane where the fare is taken (vendor_details.payment_type).</summary>
        public static string PayScreen;
        public static Dictionary<string, List<FareInfo>> fare_info_price;
        /// <summary>Automatic IN after a FASTag lookup; mirrors the auto_inout setting.</summary>
        public static bool AutoInOut;
        public static bool AutoClose;
        /// <summary>Slip date and time on separate lines; mirrors the date_separate setting.</summary>
        public static bool ShowSeparateDateTime;
    }
}
