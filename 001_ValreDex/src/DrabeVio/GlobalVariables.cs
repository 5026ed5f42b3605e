/*
 * Holds compile-time constant base addresses for two web services and a few specific pages under
 * them. Because they are const, their values are inlined into every assembly that reads them, so
 * changing one needs those callers rebuilt.
 */
namespace DrabeVio
{
    public static class GlobalVariables
    {
        public const string endpoint = "https://www.service-a.example/staff/api/";
        /// <summary>
        /// Names ending in vp resolve to the first host and those ending in dp to the second. The
        /// base addresses end in a slash, so a page name appended by concatenation lands inside
        /// that folder.
        /// </summary>
        public const string endpoint_vp = "https://www.service-a.example/staff/api/";
        public const string endpoint_dp = "https://www.service-b.example/portal/staff/api/";
        public const string endpoint_dp_history = "https://www.service-b.example/portal/staff/api/vehicle_history.php";
        public const string endpoint_dp_vendor = "https://www.service-b.example/portal/vendor/";
        public const string imgUrl = "https://www.service-b.example/portal/vendor/";

        public const string tagSignature = "";

        // For Logout
        public const string endpoint_vp_logout = "https://www.service-a.example/vendor/all-staffs.php";
        public const string endpoint_dp_logout = "https://www.service-b.example/portal/vendor/all-staffs.php";

        public const string current_url = "vp";
        public const string endPoint_Login = "https://www.service-b.example/portal/staff/api/login.php";

        public const string endPoint_LogOut = "https://www.service-b.example/portal/vendor/all-staffs.php";

    }
}
