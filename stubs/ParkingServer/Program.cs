// Stand-in for the parking web API used by ValreDex in local tests, not the real service.
//
// One Kestrel listener (default https://127.0.0.1:443, HTTP/1.1) answers for every host name
// the desktop uses; routes are matched by host name (www. and bare form alike) plus path.
// State is kept in memory only and starts from seed.json on every start.
//
// Usage: ParkingServer [--cert server.crt] [--key server.key] [--seed seed.json] [--listen 127.0.0.1:443]
// or the environment variables VALREDEX_STUB_CERT, VALREDEX_STUB_KEY, VALREDEX_STUB_SEED,
// VALREDEX_STUB_LISTEN. Certificate defaults: /var/lib/valredex-stubs/server.crt and .key.
//
// Routes written for client code that is not in the first commit (shapes fixed here):
//
//   GET https://api.backend-one.example/staff/api/booking_types.php?request={"vendor_id":..,"staff_id":..}
//     ids as strings or numbers, in either order. Reply:
//     {"response":{"error_code":200,"message":"Booking types","booking_types":["Normal","Pass","VIP"],"default":"Normal"}}
//     "booking_types" keeps the seed order; "Pass" is left out unless the vendor's monthly_pass
//     is "1"; "default" is always one of the names. Unknown staff: error_code 403 and message.
//
//   GET https://www.service-a.example/staff/api/dashboard.php?request={"vendor_id":"7"}
//     DashboardModal.DashboardResponse: {"response":{"error_code":200,"message","result":{
//     total_parking_vehicle, total_park_out_vehicle, today_parking, July_parking (this month),
//     total_park_in_vehicle (int), total_active_pass, July_active_pass, total_online_booking,
//     July_pre_bookings (strings), recent_park_in[], recent_park_out[], recent_payment[] (10 newest)}}}
//
//   GET https://api.backend-two.example/staff/api/fastag_pay.php?request=<RM_PayAsync JSON, optional booking_id>
//     Records one FASTag debit for the vehicle's open booking (a repeat returns the same debit).
//     Flat PayAsyncResponse: {"error_code":200,"response":"accepted","message":..,"booking_id":"1001","message_id":"<guid>"}
//     or {"error_code":4xx,"response":"failed","message":..}.
//
//   GET https://api.backend-two.example/staff/api/fastag_status.php?request={"vendor_id","tagId"[,"booking_id","vehicle_number"]}
//     Flat FastagStatusReply: error_code, booking_id, vendor_id, vehicle_number, tagId,
//     message_id, vehicle_status ("In" while parked, "Out" after), response "accepted",
//     status_code "0", message, accepted true, can_complete_out (true while the vehicle is In),
//     can_complete_pending_out false. No debit recorded: error_code 404, accepted false.
//
//   POST https://www.parking-service.example/__test/mark_paid?id=<attempt id>[&status=succeeded|failed|expired]
//     Test-only, never called by the app, no token: settles a UPI attempt; replies with the receipt.
//
// RestClient routes answer HTTP 200 with response.error_code (RestClient drops other bodies).
// They check a bearer token only when one is sent; routes whose client always sends one
// (desktop_session, payments, photos, camera audit/review, hardware hub) require it and answer
// HTTP 401 {"response":{"error_code":401,...}} for an unknown or signed-out token.
using System.Net;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Security.Cryptography.X509Certificates;
using ParkingServer;

string Option(string name, string env, string fallback)
{
    int at = Array.IndexOf(args, "--" + name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : Environment.GetEnvironmentVariable(env) ?? fallback;
}

string cert = Option("cert", "VALREDEX_STUB_CERT", "/var/lib/valredex-stubs/server.crt");
string key = Option("key", "VALREDEX_STUB_KEY", "/var/lib/valredex-stubs/server.key");
string seed = Option("seed", "VALREDEX_STUB_SEED", Path.Combine(AppContext.BaseDirectory, "seed.json"));
string listen = Option("listen", "VALREDEX_STUB_LISTEN", "127.0.0.1:443");

Api.Seed = SeedFile.Load(seed);
var certificate = X509Certificate2.CreateFromPemFile(cert, key);
var endpoint = IPEndPoint.Parse(listen);

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    k.AddServerHeader = false;
    k.Limits.MaxRequestBodySize = 16 * 1024 * 1024;
    k.Listen(endpoint, l => { l.Protocols = HttpProtocols.Http1; l.UseHttps(certificate); });
});
var app = builder.Build();

// A malformed field (say a number sent as text) fails the request with a readable 400, not a bare 500.
app.Use(async (context, next) =>
{
    try { await next(context); }
    catch (Exception e) when (!context.Response.HasStarted)
    {
        int status = e is FormatException or InvalidOperationException or NullReferenceException or ArgumentException ? 400 : 500;
        string message = (status == 400 ? "Malformed request: " : "Stand-in failure: ") + e.Message;
        await Api.Json(new { error = message, response = new { error_code = status, message } }, status).ExecuteAsync(context);
    }
});

SessionRoutes.Map(app);
ParkingRoutes.Map(app);
PaymentRoutes.Map(app);
DeviceRoutes.Map(app);
app.MapFallback((HttpContext c) => Api.Json(new { error = "No stand-in route for " + c.Request.Host + c.Request.Path }, 404));

Console.WriteLine($"Parking stand-in listening on https://{listen} (seed {seed})");
app.Run();
