// Stand-in for the parking web API used by ValreDex in local tests, not the real service: shared helpers.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ParkingServer;

/// <summary>JSON reply with an explicit Content-Length and no naming policy (keys go out as written).</summary>
sealed class JsonReply(byte[] body, int status) : IResult
{
    public Task ExecuteAsync(HttpContext context)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength = body.Length;
        return context.Response.Body.WriteAsync(body).AsTask();
    }
}

static class Api
{
    public static SeedFile Seed = new();
    public static readonly Store State = new();
    static readonly JsonSerializerOptions Out = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public const string SignInAgain = "Session expired or signed out. Sign in again.";

    /// <summary>
    /// Registers a route for one host and its www./bare twin, e.g.
    /// "api.vehicledesk.example/staff/api/login.php" also answers on www.api.vehicledesk.example.
    /// </summary>
    public static void On(this WebApplication app, string method, string url, Func<HttpContext, Task<IResult>> handler)
    {
        int slash = url.IndexOf('/');
        string host = url[..slash], bare = host.StartsWith("www.") ? host[4..] : host;
        app.MapMethods(url[slash..], new[] { method }, handler).RequireHost(bare, "www." + bare);
    }

    public static IResult Json(object body, int status = 200) => new JsonReply(JsonSerializer.SerializeToUtf8Bytes(body, Out), status);

    /// <summary>The usual envelope: {"response":{"error_code":code,"message":message, ...extra}}.</summary>
    public static IResult Reply(int code, string message, object? extra = null, int status = 200) =>
        Json(new JsonObject { ["response"] = Merge(new JsonObject { ["error_code"] = code, ["message"] = message }, extra) }, status);

    /// <summary>Adds the properties of extra (an anonymous object) after the ones already in head.</summary>
    public static JsonObject Merge(JsonObject head, object? extra)
    {
        if (extra != null && JsonSerializer.SerializeToNode(extra, Out) is JsonObject fields)
            foreach (var name in fields.Select(p => p.Key).ToList())
            {
                var value = fields[name];
                fields.Remove(name);
                head[name] = value;
            }
        return head;
    }

    public static IResult Unauthorized() => Reply(401, SignInAgain, status: 401);

    // ---- reading requests ----

    /// <summary>The RestClient shape: GET ...?request=&lt;escaped JSON&gt;.</summary>
    public static JsonObject? QueryRequest(HttpContext c) => ParseObject(c.Request.Query["request"].ToString());

    public static async Task<JsonObject?> BodyRequest(HttpContext c)
    {
        using var reader = new StreamReader(c.Request.Body);
        return ParseObject(await reader.ReadToEndAsync());
    }

    public static JsonObject? ParseObject(string? text)
    {
        try { return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>A field as trimmed text whether the client sent a string, a number or a bool.</summary>
    public static string S(JsonNode? obj, string key) => obj?[key] is JsonValue v ? v.ToString().Trim() : "";

    public static bool Amount(string text, out decimal amount) =>
        decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount) && amount >= 0;

    // ---- identity ----

    /// <summary>
    /// The session named by "Authorization: Bearer ..."; present is false when no such header
    /// was sent. A header that names no live session gives (true, null).
    /// </summary>
    public static (bool present, Session? session) Bearer(HttpContext c)
    {
        string header = c.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return (false, null);
        lock (State.Lock)
            return (true, State.Sessions.GetValueOrDefault(header[7..].Trim()));
    }

    public static StaffAccount? Staff(string staffId) => Seed.Staff.FirstOrDefault(s => s.StaffId == staffId);

    /// <summary>
    /// The staff account a request speaks for. Some desktop calls (booking_types.php,
    /// vehicleInSync.php) send staff_id and vendor_id the other way round, so either order is
    /// accepted as long as one id is this vendor and the other one of its staff. When a bearer
    /// session came with the request, it must belong to the same staff member.
    /// </summary>
    public static StaffAccount? Who(JsonNode? req, Session? session)
    {
        string a = S(req, "staff_id"), b = S(req, "vendor_id"), vendor = Seed.Vendor.VendorId;
        var staff = b == vendor ? Staff(a) : a == vendor ? Staff(b) : null;
        return staff == null || (session != null && session.StaffId != staff.StaffId) ? null : staff;
    }

    public static bool SignedIn(string staffId)
    {
        lock (State.Lock) return State.Sessions.Values.Any(s => s.StaffId == staffId);
    }

    /// <summary>
    /// Caller of a RestClient route. A bearer token, when sent, must be live; without one the
    /// staff member named in the request must have a live sign-in (logout ends it).
    /// </summary>
    public static (StaffAccount? staff, IResult? error) Caller(HttpContext c, JsonNode? req)
    {
        var (staff, denied) = Check(c, req);
        return (staff, denied is { } d ? Reply(d.code, d.message, status: d.status) : null);
    }

    /// <summary>Caller's checks, leaving the shape of the refusal to the route.</summary>
    public static (StaffAccount? staff, (int code, string message, int status)? denied) Check(HttpContext c, JsonNode? req)
    {
        if (req == null) return (null, (400, "Malformed request.", 200));
        var (present, session) = Bearer(c);
        if (present && session == null) return (null, (401, SignInAgain, 401));
        var staff = Who(req, session);
        if (staff == null) return (null, (403, "Unknown staff account for this parking.", 200));
        if (!present && !SignedIn(staff.StaffId)) return (null, (401, SignInAgain, 200));
        return (staff, null);
    }

    /// <summary>
    /// Caller of a RestClient route that names only the vendor (dashboard, FASTag status):
    /// null when allowed, else the error code, message and HTTP status to send.
    /// </summary>
    public static (int code, string message, int status)? VendorCaller(HttpContext c, JsonNode? req)
    {
        if (req == null) return (400, "Malformed request.", 200);
        var (present, session) = Bearer(c);
        if (present && session == null) return (401, SignInAgain, 401);
        string vendor = S(req, "vendor_id");
        if (vendor != Seed.Vendor.VendorId || (session != null && session.VendorId != vendor)) return (403, "Unknown vendor.", 200);
        lock (State.Lock)
            if (!present && !State.Sessions.Values.Any(s => s.VendorId == vendor)) return (401, SignInAgain, 200);
        return null;
    }

    /// <summary>Session for routes whose client always sends a bearer token.</summary>
    public static Session? Required(HttpContext c) => Bearer(c).session;

    // ---- time and plates ----

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public static DateTimeOffset Local(long epoch) =>
        DateTimeOffset.FromUnixTimeSeconds(epoch).ToOffset(TimeSpan.FromMinutes(Seed.UtcOffsetMinutes));
    public static string Text(long? epoch) => epoch is long e ? Local(e).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "";
    public static DateOnly Day(long epoch) => DateOnly.FromDateTime(Local(epoch).DateTime);

    /// <summary>Plates compare without spaces and case: "ka 01 ab 1234" is KA01AB1234.</summary>
    public static string Norm(string plate) => Regex.Replace(plate.ToUpperInvariant(), @"\s+", "");

    // ---- bookings (callers hold State.Lock) ----

    /// <summary>The seed's fare key for a vehicle type, matched without case ("Car" is "car").</summary>
    public static string? FareKey(string vehicleType) =>
        Seed.Fares.Keys.FirstOrDefault(k => string.Equals(k, vehicleType.Trim(), StringComparison.OrdinalIgnoreCase));

    public static List<FareBand>? Fares(string vehicleType) => FareKey(vehicleType) is { } key ? Seed.Fares[key] : null;

    public static Booking? OpenByPlate(string vendor, string plate) =>
        State.Bookings.FirstOrDefault(b => b.Open && b.VendorId == vendor && Norm(b.Plate) == Norm(plate));

    /// <summary>Total for the stay so far (or up to OUT), and what is still due after payments.</summary>
    public static (decimal total, decimal due) Price(Booking b)
    {
        if (!b.Open || b.FreeEntry)
            return (b.Total, Math.Max(0, b.Total - b.Payments.Sum(p => p.Amount)));
        var bands = Fares(b.VehicleType) ?? new List<FareBand>();
        decimal total = Fare.Total(bands, Fare.Hours(Now - b.InEpoch));
        return (total, Math.Max(0, total - b.Payments.Sum(p => p.Amount)));
    }

    public static void Pay(Booking b, decimal amount, string type, string transaction)
    {
        if (amount > 0) b.Payments.Add(new PaymentRow(State.NextPayment++, amount, type, transaction, Now));
    }

    /// <summary>Payment type as the desktop spells it, or null when unknown. "" stays "".</summary>
    public static string? PaymentType(string value) =>
        new[] { "Cash", "Upi", "Fastag", "Staff", "" }.FirstOrDefault(t => string.Equals(t, value, StringComparison.OrdinalIgnoreCase));
}
