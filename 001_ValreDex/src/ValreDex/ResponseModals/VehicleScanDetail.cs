/*
 * Mirrors the nested scan reply: response carries error_code, message and result, and result
 * carries the vehicle with its customer and booking details.
 */
namespace ValreDex.ResponseModals.VehicleScanDetail
{
    /// <summary>scan_vehicle_qr_new.php reply.</summary>
    public class VehicleScanDetailResponse
    {
        public Response response { get; set; }
    }

    /// <summary>
    /// This class has the same name as the Response class of the tag reply, so code that imports
    /// both namespaces must qualify it.
    /// </summary>
    public class Response
    {
        public int error_code { get; set; }
        public string message { get; set; }
        public Result result { get; set; }
    }

    public class Result
    {
        public string vehicle_number { get; set; }
        public string vehicle_type { get; set; }
        public CustomerDetails customer_details { get; set; }
        public BookingDetails booking_details { get; set; }
    }

    public class CustomerDetails
    {
        public string mobile_number { get; set; }
    }

    public class BookingDetails
    {
        public string parking_type { get; set; }
        public string vehicle_image { get; set; }
    }
}
