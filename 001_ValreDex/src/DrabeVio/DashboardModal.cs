/*
 * Plain data shapes for the dashboard reply. DashboardResponse wraps Response, which carries
 * error_code, message and a Result with totals and three lists of recent park-ins, park-outs and
 * payments. The outer response property matches the {"response":{...}} envelope that RestClient
 * returns. That includes its locally built error replies, which have no result key and so leave
 * result null.
 */
using System.Collections.Generic;

namespace DrabeVio
{
    internal class DashboardModal
    {
        public class RecentParkIn
        {
            public string vehicle_in_date_time { get; set; }
            public string parking_name { get; set; }
            public string customer_name { get; set; }
        }

        public class RecentParkOut
        {
            public string vehicle_in_date_time { get; set; }
            public string parking_name { get; set; }
            public string customer_name { get; set; }
            public string vehicle_out_date_time { get; set; }
        }
        public class RecentPayment
        {
            public string booking_id { get; set; }
            public string customer_name { get; set; }
            /// <summary>
            /// Typed object rather than string, so it accepts whatever JSON type the value arrives
            /// as (text, number or null); convert it before treating it as text.
            /// </summary>
            public object mobile_number { get; set; }
            public string vehicle_number { get; set; }
            public string vehicle_type { get; set; }
            public string amount { get; set; }
            public string payment_type { get; set; }
            public string payment_date_time { get; set; }
        }

        public class Response
        {
            public int error_code { get; set; }
            public Result result { get; set; }
            public string message { get; set; }
        }

        public class Result
        {
            /// <summary>
            /// These counts are int, while the pass and booking figures below are strings that
            /// callers must parse themselves.
            /// </summary>
            public int total_parking_vehicle { get; set; }
            public int total_park_out_vehicle { get; set; }
            public int today_parking { get; set; }
            public int July_parking { get; set; }
            public string total_active_pass { get; set; }
            public string July_active_pass { get; set; }
            public string total_online_booking { get; set; }
            public string July_pre_bookings { get; set; }
            public int total_park_in_vehicle { get; set; }
            public List<RecentParkIn> recent_park_in { get; set; }
            public List<RecentParkOut> recent_park_out { get; set; }
            public List<RecentPayment> recent_payment { get; set; }
        }

        public class DashboardResponse
        {
            public Response response { get; set; }
        }
    }
}
