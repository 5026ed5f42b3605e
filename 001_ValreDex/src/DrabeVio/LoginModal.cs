/*
 * Data shapes for the login reply. LoginResponse wraps Response, which carries the session token,
 * the desktop_remembered flag, error_code, message and a Result. That Result describes the
 * signed-in staff member, their vendor and the vendor's active plan. Fare tables arrive in
 * Result.fare_info_price as lists keyed by a string, while FareInfoPrice, _2W, _4W and VehicleFare
 * describe the same slab fields as fixed named lists. Nearly every value, including amounts, dates
 * and plan settings, is typed as a string, so consumers convert values themselves.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DrabeVio
{
    internal class LoginModal
    {
        /// <summary>
        /// Each slab holds initial_hr, ending_hr, amount and hr_status as strings, the same four
        /// fields as _2W and _4W.
        /// </summary>
        public class VehicleFare
        {
            public string initial_hr { get; set; }
            public string ending_hr { get; set; }
            public string amount { get; set; }
            public string hr_status { get; set; }
        }

        /// <summary>
        /// Named with a leading underscore because a C# identifier cannot start with a digit.
        /// </summary>
        public class _2W
        {
            public string initial_hr { get; set; }
            public string ending_hr { get; set; }
            public string amount { get; set; }
            public string hr_status { get; set; }
        }

        public class _4W
        {
            public string initial_hr { get; set; }
            public string ending_hr { get; set; }
            public string amount { get; set; }
            public string hr_status { get; set; }
        }

        public class FareInfoPrice
        {
            /// <summary>
            /// JsonProperty maps the JSON key "4W", which is not a valid C# name, onto _4W. Without
            /// it, Json.NET would look for a key named _4W and leave the list null.
            /// </summary>
            [JsonProperty("4W")]
            public List<_4W> _4W { get; set; }

            [JsonProperty("2W")]
            public List<_2W> _2W { get; set; }

            [JsonProperty("VehicleFare")]
            public List<VehicleFare> VehicleFare { get; set; }
        }

        public class Response
        {
            /// <summary>
            /// The token sits on Response, beside result rather than inside Result.
            /// </summary>
            public string token { get; set; }
            public bool desktop_remembered { get; set; }
            /// <summary>
            /// Read together with message; the local error replies RestClient builds use 401, 409
            /// and 503 here.
            /// </summary>
            public int error_code { get; set; }
            public Result result { get; set; }
            public string message { get; set; }
        }

        public class Result
        {
            public string staff_id { get; set; }
            public string user_id { get; set; }
            public string staff_name { get; set; }
            public string staff_email { get; set; }
            public string staff_mobile_number { get; set; }
            public string staff_dob { get; set; }
            public string staff_added { get; set; }
            public string vendor_id { get; set; }
            public string password { get; set; }
            public string profile_image { get; set; }
            public string address { get; set; }
            public string state { get; set; }
            public string city { get; set; }
            public string login_status { get; set; }
            public string active_status { get; set; }
            public string last_login { get; set; }
            public string access_permission { get; set; }
            public string api_permission { get; set; }
            public string login_type { get; set; }
            public VendorDetails vendor_details { get; set; }
            /// <summary>
            /// Keyed by a string, with each key holding its own list of ValreDex.Utils.FareInfo
            /// slabs. A key missing from the reply is also missing from the dictionary, so look
            /// keys up with TryGetValue.
            /// </summary>
            public Dictionary<string, List<ValreDex.Utils.FareInfo>> fare_info_price { get; set; }
            public VendorActivePlan vendor_active_plan { get; set; }
        }

        public class LoginResponse
        {
            public Response response { get; set; }
        }

        /// <summary>
        /// Plan settings and capacities are all strings, so fields such as wallet or
        /// sms_notification are compared as text. Json.NET still fills them from JSON numbers or
        /// booleans by converting those values to text.
        /// </summary>
        public class VendorActivePlan
        {
            public string id { get; set; }
            public string subscription_plan_id { get; set; }
            public string vendor_id { get; set; }
            public string staff_capacity { get; set; }
            public string report_export_capacity { get; set; }
            public string duration { get; set; }
            public string self_parking { get; set; }
            public string monthly_pass { get; set; }
            public string pre_booking { get; set; }
            public string sms_notification { get; set; }
            public string auto_email { get; set; }
            public string daily_report { get; set; }
            public string monthly_report { get; set; }
            public string wanted_notification { get; set; }
            public string block_vehicle { get; set; }
            public string wallet { get; set; }
            public string vendor_logo { get; set; }
            public string fare_info { get; set; }
            public string subscription_amount { get; set; }
            public string subscription_start_date { get; set; }
            public string subscription_end_date { get; set; }
            public string date_time { get; set; }
            public string payment_type { get; set; }
            public string merchantTxnId { get; set; }
            public string txnId { get; set; }
            public string status { get; set; }
            public string is_paid { get; set; }
        }

        /// <summary>
        /// Vendor profile with location, opening hours and capacities, all as strings; latitude and
        /// longitude need parsing before any numeric use.
        /// </summary>
        public class VendorDetails
        {
            public string id { get; set; }
            public string user_email { get; set; }
            public string user_pass { get; set; }
            public string otp { get; set; }
            /// <summary>
            /// fcm_id and note are typed object, so they accept any JSON value, including null,
            /// without a conversion error.
            /// </summary>
            public object fcm_id { get; set; }
            public string first_name { get; set; }
            public string last_name { get; set; }
            public string mobile_number { get; set; }
            public object note { get; set; }
            public string user_role { get; set; }
            public string date_of_birth { get; set; }
            public string os { get; set; }
            public string social_type { get; set; }
            public string user_status { get; set; }
            public string register_date { get; set; }
            public string referral_code { get; set; }
            public string profile_image { get; set; }
            public string adhar_image { get; set; }
            public string pan_card_image { get; set; }
            public string parking_logo { get; set; }
            public string wallet_amount { get; set; }
            public string parking_name { get; set; }
            public string parking_type { get; set; }
            public string address { get; set; }
            public string state { get; set; }
            public string city { get; set; }
            public string police_station { get; set; }
            public string latitude { get; set; }
            public string longitude { get; set; }
            public string open_time { get; set; }
            public string close_time { get; set; }
            public string parking_capacity { get; set; }
            public string online_booking_capacity { get; set; }
            public string subtype { get; set; }
            public string laneType { get; set; }
            public string orgId { get; set; }
            public string payment_type { get; set; }
        }
    }
}
