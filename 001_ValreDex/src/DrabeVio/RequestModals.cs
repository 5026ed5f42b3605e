/*
 * Request bodies and the small reply shapes that go with them. Each RM_ class lists the keys one
 * call sends. When Json.NET serializes them, the property names become the JSON keys exactly as
 * written, so renaming a property changes what the server receives. CommonResponse and
 * VehicleIn_Response wrap their inner object in the same response envelope that RestClient builds,
 * while PayAsyncResponse is flat, with response as plain text.
 */
namespace DrabeVio
{
    public class RequestModals
    {
        public class RM_Login
        {
            public string user_login { get; set; }
            public string password { get; set; }
        }

        /// <summary>
        /// The date range travels as strings, in whatever format the caller writes.
        /// </summary>
        public class RM_History
        {
            public string staff_id { get; set; }
            public string vendor_id { get; set; }
            public string start_date { get; set; }
            public string end_date { get; set; }
        }

        public class RM_Dashboard
        {
            public string vendor_id { get; set; }
        }

        public class RM_VehicleInAsync
        {
            public string staff_id { get; set; }
            public string vendor_id { get; set; }
            public string tagId { get; set; }
        }

        /// <summary>
        /// Shares most keys with RM_VehicleOut but has no booking_id and none of the split amount
        /// fields.
        /// </summary>
        public class RM_PayAsync
        {
            public string staff_id { get; set; }
            public string vendor_id { get; set; }
            public string vehicle_number { get; set; }
            public string mobile_number { get; set; }
            public string vehicle_type { get; set; }
            /// <summary>
            /// Times travel as strings in whatever format the caller writes; the epoch values in
            /// the replies are separate nullable longs.
            /// </summary>
            public string vehicle_out_time { get; set; }
            public string vehicle_in_time { get; set; }
            public string transaction_id { get; set; }
            public string payment_type { get; set; }
            public string amount { get; set; }
            public string tagId { get; set; }
            public string qr_type { get; set; }
            public string tagSignature { get; set; }
            public string staff_type { get; set; }
        }

        public class RM_VehicleIn
        {
            public string tagSignature { get; set; }
            public string fastag_entry_msg_id { get; set; }
            public string staff_id { get; set; }
            public string vendor_id { get; set; }
            public string vehicle_number { get; set; }
            public string mobile_number { get; set; }
            public string vehicle_type { get; set; }
            public string vehicle_in_time { get; set; }
            public string amount { get; set; }
            public string qr_type { get; set; }
            public string payment_type { get; set; }
            public string transaction_id { get; set; }
            public string staff_type { get; set; }
            public string parking_type { get; set; }
            public string tagId { get; set; }
            public string TID { get; set; }
            public string vehicleRegNo { get; set; }
        }

        /// <summary>
        /// When this body goes through RestClient.MakeJsonRequest to a path ending in
        /// /vehicle_out.php, RestClient reads payment_type and vehicle_number before sending. A
        /// payment_type of upi in any letter case, or a vehicle that PendingPayments reports, gets
        /// a local 409 reply and nothing is sent. Both names must stay as they are for that check
        /// to see them.
        /// </summary>
        public class RM_VehicleOut
        {
            public string zoho_order_id { get; set; }
            public string staff_id { get; set; }
            public string vendor_id { get; set; }
            public string vehicle_number { get; set; }
            public string mobile_number { get; set; }
            public string vehicle_type { get; set; }
            public string vehicle_out_time { get; set; }
            public string vehicle_in_time { get; set; }
            public string transaction_id { get; set; }
            public string payment_type { get; set; }
            public string amount { get; set; }
            public string ct_amount { get; set; }
            public string tagId { get; set; }
            public string qr_type { get; set; }
            public string tagSignature { get; set; }
            public string staff_type { get; set; }
            public string total_parking_amount { get; set; }
            public string adv_parking_amount { get; set; }
            public string parking_type { get; set; }
            public string due_parking_amount { get; set; }
            public string booking_id { get; set; }
        }

        public class RM_FastagStatus
        {
            public string vendor_id { get; set; }
            public string tagId { get; set; }
        }

        public class RM_VehicleScanQr
        {
            public string staff_id { get; set; }
            public string vendor_id { get; set; }
            public string qr_code { get; set; }
        }

        public class RM_VehicleDetail
        {
            public string staff_id { get; set; }
            public string vendor_id { get; set; }
            public string vehicle_number { get; set; }
            public string serial_number { get; set; }
        }

        /// <summary>
        /// vehicle_in_epoch and vehicle_out_epoch are nullable, so a reply without them gives null
        /// rather than 0.
        /// </summary>
        public class Response
        {
            public int error_code { get; set; }
            public string message { get; set; }
            public string note { get; set; }
            public long? vehicle_in_epoch { get; set; }
            public long? vehicle_out_epoch { get; set; }
        }

        /// <summary>
        /// Unlike CommonResponse, response here is a plain string, so a reply whose response is a
        /// JSON object does not fit this shape and fails to deserialize.
        /// </summary>
        public class PayAsyncResponse
        {
            public int error_code { get; set; }
            public string response { get; set; }
            public string message { get; set; }
        }

        public class CommonResponse
        {
            public Response response { get; set; }
        }

        /// <summary>
        /// booking_id is an int here, while the request classes send booking_id as a string.
        /// </summary>
        public class VInnerResponse
        {
            public int error_code { get; set; }
            public int booking_id { get; set; }
            public string serial_number { get; set; }
            public string note { get; set; }
            public long? vehicle_in_epoch { get; set; }
            public long? vehicle_out_epoch { get; set; }
            public string message { get; set; }
            public string parking_type { get; set; }
            public string pass_id { get; set; }
        }

        /// <summary>
        /// Same envelope as CommonResponse, but with VInnerResponse, which adds booking_id,
        /// serial_number, parking_type and pass_id.
        /// </summary>
        public class VehicleIn_Response
        {
            public VInnerResponse response { get; set; }
        }
    }
}
