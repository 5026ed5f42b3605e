// Stand-in for the parking web API used by ValreDex in local tests, not the real service: sign-in, session, version, permissions.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static ParkingServer.Api;

namespace ParkingServer;

static class SessionRoutes
{
    public static void Map(WebApplication app)
    {
        app.On("POST", "api.vehicledesk.example/staff/api/login.php", Login);
        app.On("POST", "api.vehicledesk.example/staff/api/desktop_session.php", DesktopSession);
        app.On("GET", "www.legacy.example/legacy/staff/api/desktop_version.php", DesktopVersion);
        app.On("GET", "valredex.example/staff/api/desktop_version.php", DesktopVersion);
        app.On("GET", "api.vehicledesk.example/staff/api/app_access.php", Permissions);
    }

    /// <summary>Form field "request" = {identity, password, device_key}; identity is the login, e-mail or mobile.</summary>
    static async Task<IResult> Login(HttpContext c)
    {
        if (!c.Request.HasFormContentType) return Reply(400, "Send the sign-in as the form field request.");
        var req = ParseObject((await c.Request.ReadFormAsync())["request"]);
        string identity = S(req, "identity"), deviceKey = S(req, "device_key");
        string password = (req?["password"] as JsonValue)?.ToString() ?? "";
        var staff = Seed.Staff.FirstOrDefault(s => identity.Length > 0 && s.Password == password &&
            (string.Equals(s.Login, identity, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(s.Email, identity, StringComparison.OrdinalIgnoreCase) || s.Mobile == identity));
        if (staff == null) return Reply(401, "Invalid login or password.", new { result = (object?)null });
        if (!Regex.IsMatch(deviceKey, "^[a-f0-9]{64}$")) return Reply(400, "device_key must be 64 lowercase hex characters.");

        var vendor = Seed.Vendor;
        string token = RandomNumberGenerator.GetHexString(64, lowercase: true);
        lock (State.Lock)
            State.Sessions[token] = new Session { Token = token, StaffId = staff.StaffId, VendorId = vendor.VendorId, DeviceKey = deviceKey, Created = Now };
        return Reply(200, "Login successful.", new
        {
            token,
            desktop_remembered = true,
            result = new
            {
                staff_id = staff.StaffId,
                vendor_id = vendor.VendorId,
                user_id = vendor.UserId,
                staff_name = staff.StaffName,
                staff_email = staff.Email,
                staff_mobile_number = staff.Mobile,
                login_status = "1",
                active_status = "1",
                last_login = Text(Now),
                fare_info_price = Seed.Fares.ToDictionary(f => f.Key, f => f.Value.Select(b => b.Json()).ToList()),
                vendor_active_plan = new { vendor_id = vendor.VendorId, monthly_pass = vendor.MonthlyPass },
                vendor_details = new
                {
                    id = vendor.VendorId,
                    parking_name = vendor.ParkingName,
                    address = vendor.Address,
                    profile_image = vendor.ProfileImage,
                    payment_type = vendor.PaymentType,
                },
            },
        });
    }

    /// <summary>Bearer; JSON {"rest_service":"renew","device_key"} or {"rest_service":"logout"}.</summary>
    static async Task<IResult> DesktopSession(HttpContext c)
    {
        var session = Required(c);
        if (session == null) return Unauthorized();
        var req = await BodyRequest(c);
        switch (S(req, "rest_service"))
        {
            case "renew":
                // The remembered PC is the one that signed in with this device key.
                if (S(req, "device_key") != session.DeviceKey) return Unauthorized();
                return Reply(200, "Session renewed.", new { staff_id = session.StaffId, vendor_id = session.VendorId });
            case "logout":
                lock (State.Lock) State.Sessions.Remove(session.Token);
                return Reply(200, "Signed out.");
            default:
                return Reply(400, "rest_service must be renew or logout.", status: 400);
        }
    }

    /// <summary>Blocks (426) only when X-ValreDex-Desktop-Version is below the seed's minimum.</summary>
    static Task<IResult> DesktopVersion(HttpContext c)
    {
        string minimum = Seed.MinimumDesktopVersion;
        bool old = Version.TryParse(c.Request.Headers["X-ValreDex-Desktop-Version"].ToString(), out var sent)
            && Version.TryParse(minimum, out var least) && sent < least;
        return Task.FromResult(old
            ? Reply(426, "Update required.", new { update_required = true, minimum_version = minimum }, 426)
            : Reply(200, "Desktop version is supported.", new { update_required = false, minimum_version = minimum }));
    }

    /// <summary>RestClient ?request={"rest_service":"permissions","staff_id","vendor_id"}; echoes the ids.</summary>
    static Task<IResult> Permissions(HttpContext c)
    {
        var req = QueryRequest(c);
        var (staff, error) = Caller(c, req);
        if (error != null) return Task.FromResult(error);
        if (S(req, "rest_service") != "permissions") return Task.FromResult(Reply(400, "rest_service must be permissions."));
        return Task.FromResult(Reply(200, "Staff permissions.", new
        {
            staff_id = S(req, "staff_id"),
            vendor_id = S(req, "vendor_id"),
            staff_permissions = staff!.Permissions,
        }));
    }
}
