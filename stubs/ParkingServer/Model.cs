// Stand-in for the parking web API used by ValreDex in local tests, not the real service: seed data, state and fares.
using System.Globalization;
using System.Text.Json;

namespace ParkingServer;

sealed class SeedFile
{
    public int UtcOffsetMinutes { get; set; } = 330;
    public string MinimumDesktopVersion { get; set; } = "1.0.0.0";
    public Vendor Vendor { get; set; } = new();
    public List<StaffAccount> Staff { get; set; } = new();
    public Dictionary<string, List<FareBand>> Fares { get; set; } = new();
    public BookingTypeList BookingTypes { get; set; } = new();
    public List<FastagTag> FastagTags { get; set; } = new();
    public List<VehiclePass> Passes { get; set; } = new();

    public static SeedFile Load(string path)
    {
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        return JsonSerializer.Deserialize<SeedFile>(File.ReadAllText(path), options)
            ?? throw new InvalidDataException("Empty seed file " + path);
    }
}

sealed class Vendor
{
    public string VendorId { get; set; } = "";
    public string UserId { get; set; } = "";
    public string ParkingName { get; set; } = "";
    public string Address { get; set; } = "";
    public string ProfileImage { get; set; } = "";
    public string PaymentType { get; set; } = "Out";
    public string MonthlyPass { get; set; } = "0";
}

sealed class StaffAccount
{
    public string StaffId { get; set; } = "";
    public string StaffName { get; set; } = "";
    public string Login { get; set; } = "";
    public string Password { get; set; } = "";
    public string Email { get; set; } = "";
    public string Mobile { get; set; } = "";
    public Dictionary<string, bool> Permissions { get; set; } = new();
    public bool May(string permission) => Permissions.TryGetValue(permission, out var granted) && granted;
}

// Field names and string values exactly as the desktop reads FareInfo.
sealed class FareBand
{
    public string InitialHr { get; set; } = "0";
    public string EndingHr { get; set; } = "0";
    public string Amount { get; set; } = "0";
    public string HrStatus { get; set; } = "";
    public object Json() => new { initial_hr = InitialHr, ending_hr = EndingHr, amount = Amount, hr_status = HrStatus };
}

sealed class BookingTypeList
{
    public List<string> Names { get; set; } = new();
    public string Default { get; set; } = "";
}

sealed class FastagTag
{
    public string TagId { get; set; } = "";
    public string VehicleNumber { get; set; } = "";
    public string VehicleType { get; set; } = "";
    public string ParkingType { get; set; } = "Normal";
    public string Status { get; set; } = "Active";
    public string ExcCode { get; set; } = "00";
    public bool AnnualPass { get; set; }
    public bool LowBalance { get; set; }
    public bool RequestPayAllowed { get; set; } = true;
    public bool DebitAllowed { get; set; } = true;

    // Same rule as the desktop's TagPaymentStatus, reduced to the seed's plain cases.
    public bool Debitable => (Status == "Active" || Status == "Annual Pass + Active")
        && DebitAllowed && RequestPayAllowed && !LowBalance;
}

sealed class VehiclePass
{
    public string QrCode { get; set; } = "";
    public string PassId { get; set; } = "";
    public string VehicleNumber { get; set; } = "";
    public string VehicleType { get; set; } = "";
    public string MobileNumber { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public string ValidUntil { get; set; } = "";
}

sealed record PaymentRow(long Id, decimal Amount, string Type, string TransactionId, long Epoch);

sealed class Booking
{
    public long Id, Serial, InEpoch;
    public long? OutEpoch;
    public string VendorId = "", StaffId = "", StaffName = "", Plate = "", VehicleType = "", Mobile = "";
    public string ParkingType = "", InPaymentType = "", TagId = "", PassId = "", OutPaymentType = "", OutTransactionId = "";
    public decimal Advance, Total;
    public List<PaymentRow> Payments = new();
    public bool Open => OutEpoch == null;
    public bool FreeEntry => InPaymentType == "Staff" || ParkingType == "Pass";
}

sealed class Session { public string Token = "", StaffId = "", VendorId = "", DeviceKey = ""; public long Created; }

sealed class UpiAttempt
{
    public string Id = "", VendorId = "", StaffId = "", BookingId = "", Plate = "", Status = "pending";
    public string? PaymentId;
    public decimal Amount;
    public long Created;
}

sealed class Debit { public string MessageId = "", VendorId = "", StaffId = "", TagId = "", Plate = ""; public long BookingId, Created; public decimal Amount; }

sealed class Photo { public string CaptureId = "", BookingId = "", VendorId = "", Direction = ""; public double CapturedAt; public byte[] Jpeg = Array.Empty<byte>(); }

sealed class AuditUpload
{
    public string VendorId = "", Journal = "", Id = "", Lane = "", Plate = "";
    public double FirstSeen, LastSeen, Confidence;
    public long Reads, Revision;
    public byte[]? Jpeg;
    public string? CorrectedPlate, Reason, CorrectedBy;
    public int ReviewVersion;
    public string MatchPlate => CorrectedPlate ?? Plate;
}

// Everything the stand-in remembers, in memory only; callers hold Lock while reading or changing it.
sealed class Store
{
    public readonly object Lock = new();
    public readonly List<Booking> Bookings = new();
    public readonly Dictionary<string, Session> Sessions = new();
    public readonly Dictionary<string, UpiAttempt> Upi = new();
    public readonly List<Debit> Debits = new();
    public readonly Dictionary<string, HashSet<string>> TagMessages = new();
    public readonly Dictionary<string, Photo> Photos = new();
    public readonly Dictionary<string, AuditUpload> Audit = new();
    public readonly Dictionary<string, object> Coverage = new();
    public readonly Dictionary<string, string> Scenes = new();
    public readonly Dictionary<string, string> Clips = new();
    public long NextBooking = 1001, NextSerial = 1, NextPayment = 1;
}

static class Fare
{
    static decimal Num(string? s) => decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 0m;

    /// <summary>Whole hours charged: every started hour counts, at least one.</summary>
    public static int Hours(long seconds) => Math.Max(1, (int)Math.Ceiling(seconds / 3600.0));

    public static decimal BaseFare(List<FareBand> bands) =>
        Num(bands.FirstOrDefault(b => b.HrStatus.Trim().ToLowerInvariant() == "bs_fare")?.Amount);

    /// <summary>
    /// Read the way PrintReceipt.CaptureFare labels the bands: "bs_fare" is the base fare for its
    /// band, each "per_hr" band adds its amount for every charged hour inside that band, and
    /// "max" (when above zero) is the "24-hour charge" cap. Stays longer than a day pay the
    /// capped day charge for each full day plus the capped charge of the remaining hours.
    /// </summary>
    public static decimal Total(List<FareBand> bands, int hours)
    {
        decimal cap = Num(bands.FirstOrDefault(b => b.HrStatus.Trim().ToLowerInvariant() == "max")?.Amount);
        decimal Within24(int h)
        {
            decimal sum = BaseFare(bands);
            foreach (var band in bands.Where(b => b.HrStatus.Trim().ToLowerInvariant() == "per_hr"))
                sum += Num(band.Amount) * Math.Max(0, Math.Min(h, Num(band.EndingHr)) - Num(band.InitialHr));
            return cap > 0 ? Math.Min(cap, sum) : sum;
        }
        int days = hours / 24, rest = hours % 24;
        return days * Within24(24) + (rest > 0 ? Within24(rest) : 0);
    }
}
