namespace ValreDex.ResponseModals.VehicleDetailByTag
{
    /// <summary>vehicleInSync.php reply: the bank's details of a FASTag.</summary>
    public class VehicleDetailByTagResponse
    {
        public Response response { get; set; }
    }

    public class Response
    {
        public Data data { get; set; }
    }

    public class Data
    {
        public string vehicle_number { get; set; }
        public string vehicle_type { get; set; }
        public string parking_type { get; set; }
        /// <summary>Bank message id; required for a FASTag entry.</summary>
        public string msgId { get; set; }
        public string status { get; set; }
        public string exc_code { get; set; }
        public bool? annual_pass { get; set; }
        public bool? low_balance { get; set; }
        /// <summary>Absent stays null, so a missing flag does not block the debit.</summary>
        public bool? requestPayAllowed { get; set; }
        public bool? debitAllowed { get; set; }
    }
}
