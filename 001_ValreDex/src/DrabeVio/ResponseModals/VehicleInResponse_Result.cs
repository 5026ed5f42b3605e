/*
 * Shape of the vehicle_in.php reply, with Response nested inside the result class.
 */
namespace DrabeVio.ResponseModals
{
    /// <summary>vehicle_in.php reply.</summary>
    public class VehicleInResponse_Result
    {
        public Response response { get; set; }

        public class Response
        {
            public int error_code { get; set; }
            public string booking_id { get; set; }
            public string serial_number { get; set; }
            public string note { get; set; }
            /// <summary>Server IN time, Unix seconds.</summary>
            public long? vehicle_in_epoch { get; set; }
            public string message { get; set; }
            public string parking_type { get; set; }
            public string pass_id { get; set; }
        }
    }
}
