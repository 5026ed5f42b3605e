namespace ValreDex.Utils
{
    /// <summary>
    /// One fare band of a vehicle type: hr_status is bs_fare (base fare), per_hr or max; the
    /// numbers are invariant decimal strings.
    /// </summary>
    public class FareInfo
    {
        public string initial_hr { get; set; }
        public string ending_hr { get; set; }
        public string amount { get; set; }
        public string hr_status { get; set; }
    }
}
