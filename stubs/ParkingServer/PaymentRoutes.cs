// Stand-in for the parking web API used by ValreDex in local tests, not the real service: vehicle OUT, UPI and FASTag.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using static ParkingServer.Api;

namespace ParkingServer;

static class PaymentRoutes
{
    const int CheckoutSeconds = 900;

    public static void Map(WebApplication app)
    {
        app.On("GET", "www.parking-service.example/parking/staff/api/vehicle_out.php", PaymentVehicleOut);
        // HOSTS.md: the cash/FASTag exit host is not in the tree; the same route is served on the IN host too.
        app.On("GET", "api.backend-one.example/staff/api/vehicle_out.php", RestVehicleOut);
        app.On("POST", "www.parking-service.example/parking/staff/api/zoho_payments.php", CreateUpi);
        app.On("GET", "www.parking-service.example/parking/staff/api/zoho_payments.php", UpiStatus);
        app.On("POST", "www.parking-service.example/__test/mark_paid", MarkPaid);
        app.On("GET", "payments.zoho.in/hostedcheckout/{id}", Checkout);
        app.On("GET", "api.backend-two.example/staff/api/vehicleInSync.php", BankLookup);
        app.On("GET", "api.backend-two.example/staff/api/fastag_pay.php", FastagPay);
        app.On("GET", "api.backend-two.example/staff/api/fastag_status.php", FastagStatus);
    }

    static Task<IResult> Done(IResult result) => Task.FromResult(result);

    // ---- vehicle OUT ----

    /// <summary>PaymentClient.Complete: bearer required, staff from the token.</summary>
    static Task<IResult> PaymentVehicleOut(HttpContext c)
    {
        var session = Required(c);
        if (session == null) return Done(Unauthorized());
        var req = QueryRequest(c);
        if (req == null) return Done(Reply(400, "Malformed request.", status: 400));
        var staff = Who(req, session);
        return Done(staff == null ? Reply(403, "Request does not match the signed-in staff.", status: 403) : VehicleOut(req, staff));
    }

    static Task<IResult> RestVehicleOut(HttpContext c)
    {
        var req = QueryRequest(c);
        var (staff, error) = Caller(c, req);
        return Done(error ?? VehicleOut(req!, staff!));
    }

    /// <summary>
    /// Closes the plate's open booking. Upi needs a succeeded attempt for this booking
    /// (zoho_order_id), Fastag a recorded debit when anything is due, "" nothing due; Staff
    /// makes the stay free. A repeat of a completed OUT (same booking_id and transaction_id)
    /// answers 200 again instead of "not in parking".
    /// </summary>
    static IResult VehicleOut(JsonNode req, StaffAccount staff)
    {
        string vendor = Seed.Vendor.VendorId, plate = S(req, "vehicle_number"), bookingId = S(req, "booking_id");
        string transaction = S(req, "transaction_id"), order = S(req, "zoho_order_id");
        string? pay = PaymentType(S(req, "payment_type"));
        if (pay == null) return Reply(400, "Unknown payment type '" + S(req, "payment_type") + "'.");
        decimal amount = 0;
        if (pay != "Staff" && S(req, "amount") != "" && !Amount(S(req, "amount"), out amount))
            return Reply(400, "Amount must be a plain number.");
        lock (State.Lock)
        {
            var done = State.Bookings.FirstOrDefault(b => !b.Open && b.VendorId == vendor && b.Id.ToString() == bookingId
                && transaction != "" && b.OutTransactionId == transaction);
            if (done != null) return Reply(200, "Vehicle Out already recorded.", Receipt(done));
            var booking = OpenByPlate(vendor, plate);
            if (booking == null) return Reply(400, "Vehicle " + plate + " is not in parking.");
            if (bookingId != "" && bookingId != booking.Id.ToString())
                return Reply(409, "Booking " + bookingId + " is not the open booking of " + booking.Plate + ".");
            var (total, due) = Price(booking);
            string reference = transaction;
            switch (pay)
            {
                case "Upi":
                    var attempt = State.Upi.GetValueOrDefault(order != "" ? order : transaction);
                    if (attempt == null || attempt.VendorId != vendor || attempt.BookingId != booking.Id.ToString())
                        return Reply(409, "No UPI payment for this booking.");
                    if (attempt.Status != "succeeded") return Reply(409, "UPI payment is " + attempt.Status + ", not paid.");
                    if (S(req, "amount") != "" && amount != attempt.Amount) return Reply(409, "Amount differs from the UPI payment (Rs. " + attempt.Amount + ").");
                    (amount, reference) = (attempt.Amount, attempt.PaymentId!);
                    break;
                case "Fastag":
                    var debit = State.Debits.FirstOrDefault(d => d.BookingId == booking.Id);
                    if (debit == null && due > 0) return Reply(409, "No FASTag debit recorded for this booking.");
                    if (debit != null) (amount, reference) = (debit.Amount, debit.MessageId);
                    break;
                case "Staff":
                    total = 0;
                    break;
                case "":
                    if (due > 0) return Reply(400, "Choose a payment type: Rs. " + due + " is due.");
                    break;
            }
            booking.OutEpoch = Now;
            booking.Total = total;
            booking.OutPaymentType = pay;
            booking.OutTransactionId = transaction;
            Pay(booking, amount, pay, reference);
            return Reply(200, "Vehicle Out Successfully", Receipt(booking));
        }
    }

    static object Receipt(Booking b) => new
    {
        booking_id = b.Id.ToString(), vehicle_number = b.Plate, vehicle_in_epoch = b.InEpoch, vehicle_out_epoch = b.OutEpoch,
        vehicle_in_date_time = Text(b.InEpoch), vehicle_out_date_time = Text(b.OutEpoch), payment_type = b.OutPaymentType,
        total_parking_price = b.Total, paid_amount = b.Payments.Sum(p => p.Amount),
    };

    // ---- UPI provider (Zoho) ----

    static object UpiReceipt(UpiAttempt a)
    {
        long age = Now - a.Created;
        bool pending = a.Status == "pending";
        return new
        {
            order_id = a.Id, reference_id = a.Id, payment_id = a.PaymentId, status = a.Status, amount = a.Amount,
            currency = "INR", checkout_url = "https://payments.zoho.in/hostedcheckout/" + a.Id,
            checkout_expired = a.Status == "expired" || (pending && age >= CheckoutSeconds),
            checkout_remaining_seconds = pending ? (int?)Math.Max(0, CheckoutSeconds - age) : null,
            booking_id = a.BookingId, vehicle_number = a.Plate,
        };
    }

    /// <summary>{client_request_id, vehicle_type "vehicle_out", amount, vehicle_number, booking_id}; repeats return the same attempt.</summary>
    static async Task<IResult> CreateUpi(HttpContext c)
    {
        var session = Required(c);
        if (session == null) return Unauthorized();
        var req = await BodyRequest(c);
        string id = S(req, "client_request_id"), plate = S(req, "vehicle_number"), bookingId = S(req, "booking_id");
        if (!Guid.TryParseExact(id, "D", out _)) return Reply(400, "client_request_id must be a GUID.", status: 400);
        if (S(req, "vehicle_type") != "vehicle_out") return Reply(400, "vehicle_type must be vehicle_out.", status: 400);
        if (!decimal.TryParse(S(req, "amount"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount)
            || amount < 1 || amount > 100000 || decimal.Truncate(amount) != amount)
            return Reply(400, "Amount must be whole rupees between 1 and 100000.", status: 400);
        amount = decimal.Truncate(amount);
        lock (State.Lock)
        {
            if (State.Upi.TryGetValue(id, out var existing))
                return existing.BookingId == bookingId && existing.Amount == amount && existing.VendorId == session.VendorId
                    ? Json(UpiReceipt(existing)) : Reply(409, "client_request_id was used for another payment.", status: 409);
            var booking = OpenByPlate(session.VendorId, plate);
            if (booking == null || booking.Id.ToString() != bookingId)
                return Reply(409, "Booking " + bookingId + " is not open for " + plate + ".", status: 409);
            var attempt = new UpiAttempt { Id = id, VendorId = session.VendorId, StaffId = session.StaffId, BookingId = bookingId, Plate = booking.Plate, Amount = amount, Created = Now };
            State.Upi[id] = attempt;
            return Json(UpiReceipt(attempt));
        }
    }

    static Task<IResult> UpiStatus(HttpContext c)
    {
        var session = Required(c);
        if (session == null) return Done(Unauthorized());
        lock (State.Lock)
        {
            var attempt = State.Upi.GetValueOrDefault(c.Request.Query["id"].ToString());
            return Done(attempt == null || attempt.VendorId != session.VendorId
                ? Reply(404, "Unknown payment.", status: 404) : Json(UpiReceipt(attempt)));
        }
    }

    /// <summary>Test-only settlement; the app never calls it. status defaults to succeeded.</summary>
    static Task<IResult> MarkPaid(HttpContext c)
    {
        string status = c.Request.Query["status"].ToString() is { Length: > 0 } s ? s : "succeeded";
        if (status is not ("succeeded" or "failed" or "expired")) return Done(Json(new { error = "status must be succeeded, failed or expired" }, 400));
        lock (State.Lock)
        {
            var attempt = State.Upi.GetValueOrDefault(c.Request.Query["id"].ToString());
            if (attempt == null) return Done(Json(new { error = "unknown attempt id" }, 404));
            attempt.Status = status;
            if (status == "succeeded") attempt.PaymentId ??= "pay_" + RandomNumberGenerator.GetHexString(16, lowercase: true);
            return Done(Json(UpiReceipt(attempt)));
        }
    }

    /// <summary>
    /// Unlike a real hosted checkout page, where the customer pays, this page only shows the
    /// attempt's plate, amount and current status and never changes it. Here an attempt becomes
    /// succeeded, failed or expired only through the test mark_paid route.
    /// </summary>
    static Task<IResult> Checkout(HttpContext c)
    {
        UpiAttempt? attempt;
        lock (State.Lock) attempt = State.Upi.GetValueOrDefault(c.Request.RouteValues["id"]?.ToString() ?? "");
        string body = attempt == null ? "<p>Unknown checkout.</p>"
            : $"<h1>Stand-in checkout</h1><p>Vehicle {WebUtility.HtmlEncode(attempt.Plate)} · INR {attempt.Amount} · {attempt.Status}</p>";
        return Done(Results.Content("<!doctype html><html><head><meta charset=\"utf-8\"><title>Stand-in checkout</title></head><body>"
            + body + "</body></html>", "text/html; charset=utf-8", null, attempt == null ? 404 : 200));
    }

    // ---- FASTag ----

    static FastagTag? Tag(string id) =>
        Seed.FastagTags.FirstOrDefault(t => string.Equals(t.TagId, id.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Bank lookup {vendor_id, staff_id, tag_id} (ids in either order); a new msgId every call.</summary>
    static Task<IResult> BankLookup(HttpContext c)
    {
        var req = QueryRequest(c);
        var (_, error) = Caller(c, req);
        if (error != null) return Done(error);
        var tag = Tag(S(req, "tag_id"));
        if (tag == null) return Done(Reply(404, "Tag is not registered with the bank.", new { data = (object?)null }));
        string msgId = Guid.NewGuid().ToString();
        lock (State.Lock)
        {
            if (!State.TagMessages.TryGetValue(tag.TagId, out var ids)) State.TagMessages[tag.TagId] = ids = new HashSet<string>();
            ids.Add(msgId);
        }
        return Done(Reply(200, "Tag details fetched.", new
        {
            data = new
            {
                tag_id = tag.TagId, vehicle_number = tag.VehicleNumber, vehicle_type = tag.VehicleType, parking_type = tag.ParkingType,
                msgId, status = tag.Status, exc_code = tag.ExcCode, annual_pass = tag.AnnualPass, low_balance = tag.LowBalance,
                requestPayAllowed = tag.RequestPayAllowed, debitAllowed = tag.DebitAllowed,
            },
        }));
    }

    static IResult PayReply(int code, string response, string message, Debit? d = null, int status = 200)
    {
        var body = new JsonObject { ["error_code"] = code, ["response"] = response, ["message"] = message };
        if (d != null) { body["booking_id"] = d.BookingId.ToString(); body["message_id"] = d.MessageId; body["amount"] = d.Amount; }
        return Json(body, status);
    }

    /// <summary>RM_PayAsync (+ optional booking_id): one debit per booking, accepted at once.</summary>
    static Task<IResult> FastagPay(HttpContext c)
    {
        var req = QueryRequest(c);
        var (staff, denied) = Check(c, req);
        if (denied is { } no) return Done(PayReply(no.code, "failed", no.message, status: no.status));
        var tag = Tag(S(req, "tagId"));
        string plate = S(req, "vehicle_number"), bookingId = S(req, "booking_id");
        if (tag == null) return Done(PayReply(404, "failed", "Tag is not registered with the bank."));
        if (!tag.Debitable) return Done(PayReply(400, "failed", "Bank refused the debit: tag status " + tag.Status + "."));
        if (Norm(tag.VehicleNumber) != Norm(plate)) return Done(PayReply(400, "failed", "FASTag belongs to another vehicle."));
        if (!Amount(S(req, "amount"), out var amount) || amount <= 0 || amount > 100000)
            return Done(PayReply(400, "failed", "Amount must be between 1 and 100000."));
        lock (State.Lock)
        {
            var booking = OpenByPlate(Seed.Vendor.VendorId, plate);
            if (booking == null || (bookingId != "" && bookingId != booking.Id.ToString()))
                return Done(PayReply(404, "failed", "No open booking for " + plate + "."));
            var debit = State.Debits.FirstOrDefault(d => d.BookingId == booking.Id);
            if (debit == null)
            {
                debit = new Debit { MessageId = Guid.NewGuid().ToString(), VendorId = booking.VendorId, StaffId = staff!.StaffId,
                    TagId = tag.TagId, Plate = booking.Plate, BookingId = booking.Id, Amount = amount, Created = Now };
                State.Debits.Add(debit);
            }
            return Done(PayReply(200, "accepted", "Debit request accepted by the bank.", debit));
        }
    }

    /// <summary>RM_FastagStatus {vendor_id, tagId} + optional booking_id, vehicle_number; flat FastagStatusReply.</summary>
    static Task<IResult> FastagStatus(HttpContext c)
    {
        var req = QueryRequest(c);
        string vendor = S(req, "vendor_id"), tagId = S(req, "tagId"), bookingId = S(req, "booking_id"), plate = S(req, "vehicle_number");
        IResult Flat(int code, string message, Debit? d = null, Booking? b = null) => Json(new
        {
            error_code = code, booking_id = d?.BookingId.ToString() ?? bookingId, vendor_id = vendor,
            vehicle_number = d == null || (plate != "" && Norm(plate) == Norm(d.Plate)) ? plate : d.Plate,
            tagId = d?.TagId ?? tagId, message_id = d?.MessageId, vehicle_status = b == null ? null : b.Open ? "In" : "Out",
            response = d == null ? "failed" : "accepted", status_code = d == null ? null : "0", message,
            accepted = d != null, can_complete_out = b?.Open == true, can_complete_pending_out = false,
        }, code == 401 && Bearer(c).present ? 401 : 200);
        if (VendorCaller(c, req) is { } denied) return Done(Flat(denied.code, denied.message));
        lock (State.Lock)
        {
            var debit = State.Debits.Where(d => d.VendorId == vendor && string.Equals(d.TagId, tagId, StringComparison.OrdinalIgnoreCase)
                    && (bookingId == "" || d.BookingId.ToString() == bookingId) && (plate == "" || Norm(d.Plate) == Norm(plate)))
                .OrderByDescending(d => d.Created).FirstOrDefault();
            if (debit == null) return Done(Flat(404, "No FASTag debit request for this booking."));
            var booking = State.Bookings.First(b => b.Id == debit.BookingId);
            return Done(Flat(200, "Debit accepted by the bank.", debit, booking));
        }
    }
}
