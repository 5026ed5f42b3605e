// Stand-in for the parking web API used by ValreDex in local tests, not the real service: vehicle IN, lookups, history, dashboard.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static ParkingServer.Api;

namespace ParkingServer;

static class ParkingRoutes
{
    public static void Map(WebApplication app)
    {
        app.On("GET", "api.backend-one.example/staff/api/booking_types.php", BookingTypes);
        app.On("GET", "api.backend-one.example/staff/api/vehicle_in.php", VehicleIn);
        app.On("GET", "api.backend-one.example/staff/api/vehicle_detail.php", VehicleDetail);
        app.On("GET", "api.backend-one.example/staff/api/scan_vehicle_qr_new.php", ScanQr);
        app.On("GET", "www.vendor-host.example/app/staff/api/app_access.php", History);
        app.On("GET", "www.service-a.example/staff/api/dashboard.php", Dashboard);
    }

    static List<string> AllowedTypes() =>
        Seed.BookingTypes.Names.Where(n => n != "Pass" || Seed.Vendor.MonthlyPass == "1").ToList();

    static VehiclePass? ValidPass(Func<VehiclePass, bool> which, out VehiclePass? any)
    {
        any = Seed.Passes.FirstOrDefault(which);
        return any != null && DateOnly.TryParseExact(any.ValidUntil, "yyyy-MM-dd", out var until) && until >= Day(Now) ? any : null;
    }

    static Task<IResult> Done(IResult result) => Task.FromResult(result);

    /// <summary>Shape documented at the top of Program.cs.</summary>
    static Task<IResult> BookingTypes(HttpContext c)
    {
        var (_, error) = Caller(c, QueryRequest(c));
        if (error != null) return Done(error);
        var names = AllowedTypes();
        string fallback = names.Contains(Seed.BookingTypes.Default) ? Seed.BookingTypes.Default : names.FirstOrDefault() ?? "";
        return Done(Reply(200, "Booking types", new { booking_types = names, @default = fallback }));
    }

    /// <summary>RM_VehicleIn. Stores the booking with the server clock as IN time.</summary>
    static Task<IResult> VehicleIn(HttpContext c)
    {
        var req = QueryRequest(c);
        var (staff, error) = Caller(c, req);
        if (error != null) return Done(error);
        string vendor = Seed.Vendor.VendorId, plate = Norm(S(req, "vehicle_number"));
        if (!Regex.IsMatch(plate, "^[A-Z0-9-]{2,24}$")) return Done(Reply(400, "Enter a valid vehicle number."));
        string? vehicleType = FareKey(S(req, "vehicle_type"));
        if (vehicleType == null) return Done(Reply(400, "No parking rate for vehicle type '" + S(req, "vehicle_type") + "'."));
        string? pay = PaymentType(S(req, "payment_type"));
        if (pay == null) return Done(Reply(400, "Unknown payment type '" + S(req, "payment_type") + "'."));
        string requested = S(req, "parking_type");
        string? parkingType = requested == "" ? Seed.BookingTypes.Default
            : AllowedTypes().FirstOrDefault(n => string.Equals(n, requested, StringComparison.OrdinalIgnoreCase));
        if (parkingType == null) return Done(Reply(400, "Booking type '" + requested + "' is not allowed here."));
        decimal amount = 0;
        if (pay != "Staff" && S(req, "amount") != "" && !Amount(S(req, "amount"), out amount))
            return Done(Reply(400, "Amount must be a plain number."));

        string passId = "";
        if (parkingType == "Pass")
        {
            var pass = ValidPass(p => Norm(p.VehicleNumber) == Norm(plate), out _);
            if (pass == null) return Done(Reply(400, "No valid vehicle pass for " + plate + "."));
            passId = pass.PassId;
        }
        string tagId = S(req, "tagId").ToUpperInvariant();
        if (pay == "Fastag" && tagId == "") return Done(Reply(400, "FASTag payment needs the scanned tag."));
        if (tagId != "")
        {
            var tag = Seed.FastagTags.FirstOrDefault(t => string.Equals(t.TagId, tagId, StringComparison.OrdinalIgnoreCase));
            if (tag == null) return Done(Reply(400, "FASTag is not known to the bank."));
            if (Norm(tag.VehicleNumber) != Norm(plate)) return Done(Reply(400, "FASTag belongs to another vehicle."));
            lock (State.Lock)
                if (!State.TagMessages.TryGetValue(tag.TagId, out var ids) || !ids.Contains(S(req, "fastag_entry_msg_id")))
                    return Done(Reply(400, "FASTag entry needs the bank message id from the tag lookup."));
            tagId = tag.TagId;
        }

        lock (State.Lock)
        {
            if (OpenByPlate(vendor, plate) != null) return Done(Reply(409, "Vehicle Already in Parking"));
            var b = new Booking
            {
                Id = State.NextBooking++, Serial = State.NextSerial++, InEpoch = Now, VendorId = vendor,
                StaffId = staff!.StaffId, StaffName = staff.StaffName, Plate = plate, VehicleType = vehicleType,
                Mobile = S(req, "mobile_number"), ParkingType = parkingType, InPaymentType = pay, TagId = tagId,
                PassId = passId, Advance = amount,
            };
            Pay(b, amount, pay, S(req, "transaction_id"));
            State.Bookings.Add(b);
            return Done(Reply(200, "Vehicle In Successfully", new
            {
                booking_id = b.Id.ToString(), serial_number = b.Serial.ToString(), note = "", vehicle_in_epoch = b.InEpoch,
                vehicle_in_date_time = Text(b.InEpoch), vehicle_number = b.Plate, parking_type = b.ParkingType, pass_id = b.PassId,
            }));
        }
    }

    /// <summary>The vehicle's open booking, by plate or by ticket serial number (serial_number, or a vehicle_number that is a serial).</summary>
    static Task<IResult> VehicleDetail(HttpContext c)
    {
        var req = QueryRequest(c);
        var (_, error) = Caller(c, req);
        if (error != null) return Done(error);
        string vendor = Seed.Vendor.VendorId, plate = S(req, "vehicle_number"), serial = S(req, "serial_number");
        lock (State.Lock)
        {
            var b = plate == "" ? null : OpenByPlate(vendor, plate);
            if (b == null && serial == "" && Regex.IsMatch(plate, "^[0-9]{1,20}$")) serial = plate;
            if (b == null && long.TryParse(serial, out long number))
                b = State.Bookings.FirstOrDefault(x => x.Open && x.VendorId == vendor && x.Serial == number);
            return Done(b == null ? Reply(400, "Vehicle is not in parking.")
                : Reply(200, "Vehicle found.", new { vehicle_detail = Detail(b) }));
        }
    }

    /// <summary>Booking fields read by vehicle_detail callers (GAPS 3.6, EntryTicket.ActiveBooking).</summary>
    static object Detail(Booking b)
    {
        var (total, due) = Price(b);
        decimal paid = b.Payments.Sum(p => p.Amount);
        var pass = b.PassId == "" ? null : Seed.Passes.FirstOrDefault(p => p.PassId == b.PassId);
        return new
        {
            booking_id = b.Id.ToString(), serial_number = b.Serial.ToString(), vehicle_number = b.Plate,
            vehicle_type = b.VehicleType, mobile_number = b.Mobile, vehicle_status = b.Open ? "In" : "Out",
            vehicle_in_date_time = Text(b.InEpoch), vehicle_out_date_time = Text(b.OutEpoch),
            vehicle_in_epoch = b.InEpoch, vehicle_out_epoch = b.OutEpoch,
            parking_type = b.ParkingType, payment_type = b.InPaymentType, tagId = b.TagId,
            staff_vehicle_type = b.InPaymentType == "Staff" ? "yes" : "no",
            hours_charged = Fare.Hours((b.OutEpoch ?? Now) - b.InEpoch),
            previous_paid = paid > 0 ? paid.ToString(CultureInfo.InvariantCulture) : "",
            total_parking_price = total, due_parking_price = due,
            pass_details = pass == null ? null : new { id = pass.PassId, company_name = pass.CompanyName, valid_until = pass.ValidUntil },
        };
    }

    /// <summary>Seed pass QR codes. An expired pass answers 401 with the details, as the desktop expects.</summary>
    static Task<IResult> ScanQr(HttpContext c)
    {
        var req = QueryRequest(c);
        var (_, error) = Caller(c, req);
        if (error != null) return Done(error);
        string code = S(req, "qr_code");
        var valid = ValidPass(p => p.QrCode == code, out var pass);
        if (pass == null) return Done(Reply(404, "Invalid or unknown QR code."));
        var result = new
        {
            vehicle_number = pass.VehicleNumber, vehicle_type = pass.VehicleType,
            customer_details = new { first_name = pass.FirstName, mobile_number = pass.MobileNumber },
            booking_details = new { parking_type = "Pass", vehicle_image = "" },
            pass_details = new { id = pass.PassId, company_name = pass.CompanyName, valid_until = pass.ValidUntil },
        };
        return Done(valid == null ? Reply(401, "Pass expired on " + pass.ValidUntil + ".", new { result })
            : Reply(200, "Pass verified.", new { result }));
    }

    /// <summary>
    /// resource "desktop_history". Date range choice: both ends are INCLUSIVE calendar days of
    /// the site's time zone (seed utc_offset_minutes). UC_History sends end_date = To when the
    /// From and To dates differ (a user picking 1st..3rd means to see the 3rd), and To + 1 day
    /// when both pickers show the same date; inclusive never hides the chosen To day, at the
    /// cost of also listing the following day in that one-day case.
    /// </summary>
    static Task<IResult> History(HttpContext c)
    {
        var req = QueryRequest(c);
        var (staff, error) = Caller(c, req);
        if (error != null) return Done(error);
        if (S(req, "resource") != "desktop_history") return Done(Reply(400, "Unknown resource."));
        if (!staff!.May("vehicle_history")) return Done(Reply(403, "Parking History is not enabled for this staff account."));
        if (!DateOnly.TryParseExact(S(req, "start_date"), "yyyy-MM-dd", out var from) ||
            !DateOnly.TryParseExact(S(req, "end_date"), "yyyy-MM-dd", out var to) || to < from)
            return Done(Reply(400, "start_date and end_date must be yyyy-MM-dd, start first."));
        lock (State.Lock)
        {
            var rows = State.Bookings.Where(b => b.VendorId == Seed.Vendor.VendorId && Day(b.InEpoch) >= from && Day(b.InEpoch) <= to)
                .OrderByDescending(b => b.InEpoch).Select(HistoryRow).ToList();
            return Done(Reply(200, rows.Count + " records", new { vehicle_history = rows }));
        }
    }

    static object HistoryRow(Booking b)
    {
        var (total, due) = Price(b);
        var span = TimeSpan.FromSeconds((b.OutEpoch ?? Now) - b.InEpoch);
        var bands = Fares(b.VehicleType) ?? new List<FareBand>();
        return new
        {
            id = b.Id.ToString(), customer_id = "", staff_name = b.StaffName,
            parking_name = Seed.Vendor.ParkingName, parking_address = Seed.Vendor.Address,
            vehicle_status = b.Open ? "In" : "Out", vehicle_number = b.Plate, vehicle_type = b.VehicleType,
            qr_type = b.ParkingType == "Pass" ? "Pass" : null, staff_vehicle_type = b.InPaymentType == "Staff" ? "yes" : "no",
            vehicle_in_date_time = Text(b.InEpoch), vehicle_out_date_time = Text(b.OutEpoch),
            vehicle_in_diff = $"{(int)span.TotalHours}:{span.Minutes:00}",
            time_in_days = span.Days, time_in_hours = span.Hours, time_in_minutes = span.Minutes,
            total_parking_price = (int)Math.Round(total), due_parking_price = (int)Math.Round(due),
            base_fare_amount = b.FreeEntry ? (int?)null : (int)Math.Round(Fare.BaseFare(bands)),
            advance_amount = (int)Math.Round(b.Advance),
            fares_info = bands.Select((f, i) => new { id = (i + 1).ToString(), user_id = Seed.Vendor.UserId,
                initial_hr = f.InitialHr, ending_hr = f.EndingHr, amount = f.Amount, hr_status = f.HrStatus, veh_type = b.VehicleType }),
            payment_history = b.Payments.Select(p => new { id = p.Id.ToString(), amount = p.Amount.ToString(CultureInfo.InvariantCulture),
                payment_type = p.Type, transaction_id = p.TransactionId, payment_date_time = Text(p.Epoch) }),
            customer_details = b.Mobile == "" ? null : new { customer_id = "", first_name = "", last_name = "", mobile_number = b.Mobile,
                address = "", state = "", city = "" },
        };
    }

    /// <summary>RM_Dashboard {vendor_id}: counts and the ten newest entries, exits and payments.</summary>
    static Task<IResult> Dashboard(HttpContext c)
    {
        var req = QueryRequest(c);
        if (VendorCaller(c, req) is { } denied) return Done(Reply(denied.code, denied.message, status: denied.status));
        string vendor = S(req, "vendor_id");
        lock (State.Lock)
        {
            var all = State.Bookings.Where(b => b.VendorId == vendor).ToList();
            var today = Day(Now);
            bool ThisMonth(long e) => Day(e).Year == today.Year && Day(e).Month == today.Month;
            int activePasses = Seed.Passes.Count(p => DateOnly.TryParseExact(p.ValidUntil, "yyyy-MM-dd", out var u) && u >= today);
            string Customer(Booking b) => b.PassId != "" ? Seed.Passes.First(p => p.PassId == b.PassId).FirstName + " (" + b.Plate + ")" : b.Plate;
            var payments = all.SelectMany(b => b.Payments.Select(p => (b, p))).OrderByDescending(x => x.p.Id).Take(10);
            return Done(Reply(200, "Dashboard", new
            {
                result = new
                {
                    total_parking_vehicle = all.Count,
                    total_park_out_vehicle = all.Count(b => !b.Open),
                    total_park_in_vehicle = all.Count(b => b.Open),
                    today_parking = all.Count(b => Day(b.InEpoch) == today),
                    July_parking = all.Count(b => ThisMonth(b.InEpoch)),
                    total_active_pass = activePasses.ToString(),
                    July_active_pass = activePasses.ToString(),
                    total_online_booking = "0",
                    July_pre_bookings = "0",
                    recent_park_in = all.OrderByDescending(b => b.InEpoch).ThenByDescending(b => b.Id).Take(10).Select(b => new
                        { vehicle_in_date_time = Text(b.InEpoch), parking_name = Seed.Vendor.ParkingName, customer_name = Customer(b) }),
                    recent_park_out = all.Where(b => !b.Open).OrderByDescending(b => b.OutEpoch).ThenByDescending(b => b.Id).Take(10).Select(b => new
                        { vehicle_in_date_time = Text(b.InEpoch), parking_name = Seed.Vendor.ParkingName, customer_name = Customer(b), vehicle_out_date_time = Text(b.OutEpoch) }),
                    recent_payment = payments.Select(x => new
                    {
                        booking_id = x.b.Id.ToString(), customer_name = Customer(x.b), mobile_number = x.b.Mobile,
                        vehicle_number = x.b.Plate, vehicle_type = x.b.VehicleType,
                        amount = x.p.Amount.ToString(CultureInfo.InvariantCulture), payment_type = x.p.Type, payment_date_time = Text(x.p.Epoch),
                    }),
                },
            }));
        }
    }
}
