/*
 * Shapes used to deserialize the vehicle_detail.php reply: Root wraps Response, which carries the
 * error code, the message and one VehicleDetail with its optional PassDetails.
 */
namespace DrabeVio.ResponseModals.GetVehicleDetails
{
    /// <summary>vehicle_detail.php reply.</summary>
    public class Root
    {
        public Response response { get; set; }
    }

    public class Response
    {
        public int error_code { get; set; }
        public string message { get; set; }
        public VehicleDetail vehicle_detail { get; set; }
    }

    public class VehicleDetail
    {
        public string booking_id { get; set; }
        public string serial_number { get; set; }
        public string vehicle_number { get; set; }
        public string vehicle_type { get; set; }
        public string mobile_number { get; set; }
        /// <summary>FASTag recorded with the booking at IN, if any.</summary>
        public string tagId { get; set; }
        public string vehicle_in_date_time { get; set; }
        public string vehicle_out_date_time { get; set; }
        public string vehicle_status { get; set; }
        public string previous_paid { get; set; }
        public string parking_type { get; set; }
        /// <summary>
        /// The two amounts are decimals so they keep their fractions exactly. Dates, ids and the
        /// previous payment stay strings.
        /// </summary>
        public decimal due_parking_price { get; set; }
        public decimal total_parking_price { get; set; }
        /// <summary>
        /// This stays null when the reply carries no pass_details.
        /// </summary>
        public PassDetails pass_details { get; set; }
    }

    public class PassDetails
    {
        public string company_name { get; set; }
        public string id { get; set; }
    }
}
