/*
 * Data shapes for the vehicle history reply, plus one flat row type for display. HistoryResponse
 * wraps Response, whose vehicle_history list holds one VehicleHistory per record, with fare slabs,
 * payments and customer details nested inside. VehicleHistoryModal is a separate, flatter row
 * whose DisplayName attributes supply column headers. No code here copies values from one type to
 * the other.
 */
using System.Collections.Generic;

namespace DrabeVio
{
    public class HistoryModal
    {
        public class FaresInfo
        {
            public string id { get; set; }
            public string user_id { get; set; }
            public string initial_hr { get; set; }
            public string ending_hr { get; set; }
            public string amount { get; set; }
            public string hr_status { get; set; }
            public string veh_type { get; set; }
        }

        public class PaymentHistory
        {
            public string id { get; set; }
            public string amount { get; set; }
            public string payment_type { get; set; }
            public string transaction_id { get; set; }
            public string payment_date_time { get; set; }
        }

        public class Response
        {
            public int error_code { get; set; }
            public string message { get; set; }
            /// <summary>
            /// Stays null when a reply has no vehicle_history key, as with the error envelopes
            /// RestClient builds locally.
            /// </summary>
            public List<VehicleHistory> vehicle_history { get; set; }
        }

        public class HistoryResponse
        {
            public Response response { get; set; }
        }

        public class VehicleHistory
        {
            public string id { get; set; }
            public string customer_id { get; set; }
            public string staff_name { get; set; }
            public string parking_name { get; set; }
            public string parking_address { get; set; }
            public string vehicle_status { get; set; }
            public string vehicle_number { get; set; }
            public string vehicle_type { get; set; }
            public string qr_type { get; set; }
            public string staff_vehicle_type { get; set; }
            public string vehicle_in_date_time { get; set; }
            public string vehicle_out_date_time { get; set; }
            public string vehicle_in_diff { get; set; }
            public int time_in_days { get; set; }
            public int time_in_hours { get; set; }
            public int time_in_minutes { get; set; }
            public int total_parking_price { get; set; }
            public int due_parking_price { get; set; }
            /// <summary>
            /// This is the only nullable int here, so a null or missing base fare is kept as null,
            /// whereas the other int fields need a number.
            /// </summary>
            public int? base_fare_amount { get; set; }
            public int advance_amount { get; set; }
            /// <summary>
            /// Fare slabs given by initial_hr, ending_hr and amount, all kept as strings.
            /// </summary>
            public List<FaresInfo> fares_info { get; set; }
            public List<PaymentHistory> payment_history { get; set; }
            public CustomerDetails customer_details { get; set; }
        }

        public class CustomerDetails
        {
            public string customer_id { get; set; }
            public string first_name { get; set; }
            public string last_name { get; set; }
            public string mobile_number { get; set; }
            public string address { get; set; }
            public string state { get; set; }
            public string city { get; set; }
        }

        public class VehicleHistoryModal
        {
            [System.ComponentModel.DisplayName("Booking ID")]
            public string id { get; set; }

            [System.ComponentModel.DisplayName("Vehicle Number")]
            public string vehicle_number { get; set; }

            /// <summary>
            /// A single string, unlike the nested CustomerDetails on VehicleHistory.
            /// </summary>
            [System.ComponentModel.DisplayName("Customer")]
            public string customer { get; set; }

            [System.ComponentModel.DisplayName("In")]
            public string vehicle_in_date_time { get; set; }

            [System.ComponentModel.DisplayName("Out")]
            public string vehicle_out_date_time { get; set; }

            /// <summary>
            /// This property has no DisplayName, so a generated column header falls back to the
            /// property name Duration.
            /// </summary>
            public string Duration { get; set; }

            /// <summary>
            /// Shown as Amount, but it holds base_fare_amount, not total_parking_price or
            /// due_parking_price.
            /// </summary>
            [System.ComponentModel.DisplayName("Amount")]
            public int? base_fare_amount { get; set; }

            [System.ComponentModel.DisplayName("Staffs")]
            public string staff_name { get; set; }

            [System.ComponentModel.DisplayName("Book Type")]
            public string qr_type { get; set; }

            [System.ComponentModel.DisplayName("Status")]
            public string vehicle_status { get; set; }
        }
    }
}
