// Stand-in for the parking web API used by ValreDex in local tests, not the real service: photos, camera audit/review, hardware hub.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using static ParkingServer.Api;

namespace ParkingServer;

static class DeviceRoutes
{
    const int Window = 300;

    public static void Map(WebApplication app)
    {
        app.On("POST", "portal.example/staff/api/desktop_vehicle_photo.php", UploadPhoto);
        app.On("GET", "portal.example/staff/api/desktop_vehicle_photo.php", GetPhoto);
        app.On("POST", "www.lotportal.example/staff/api/desktop_camera_audit.php", CameraAudit);
        app.On("POST", "parking-service.example/staff/api/desktop_camera_review.php", CameraReview);
        app.On("POST", "hub.example/staff/api/desktop_hardware_hub.php", Hub);
    }

    static IResult Error(string message, int status) => Json(new { error = message }, status);

    // ---- vehicle photos ----

    /// <summary>multipart: capture_id, booking_id, direction in|out, captured_at?, vehicle_image (JPEG).</summary>
    static async Task<IResult> UploadPhoto(HttpContext c)
    {
        var session = Required(c);
        if (session == null) return Unauthorized();
        if (!c.Request.HasFormContentType) return Error("Send multipart/form-data.", 400);
        var form = await c.Request.ReadFormAsync();
        string captureId = form["capture_id"].ToString(), bookingId = form["booking_id"].ToString(), direction = form["direction"].ToString();
        var file = form.Files["vehicle_image"];
        if (!Guid.TryParseExact(captureId, "D", out _) || direction is not ("in" or "out") || file == null || file.Length is < 4 or > 8 << 20)
            return Error("capture_id (GUID), direction in|out and a vehicle_image up to 8 MiB are required.", 400);
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        byte[] jpeg = buffer.ToArray();
        if (jpeg[0] != 0xFF || jpeg[1] != 0xD8) return Error("vehicle_image must be a JPEG.", 400);
        double.TryParse(form["captured_at"].ToString(), System.Globalization.CultureInfo.InvariantCulture, out double capturedAt);
        lock (State.Lock)
        {
            if (!State.Bookings.Any(b => b.VendorId == session.VendorId && b.Id.ToString() == bookingId)) return Error("Unknown booking.", 404);
            if (State.Photos.TryGetValue(captureId, out var old) && old.BookingId != bookingId) return Error("capture_id belongs to another booking.", 409);
            State.Photos[captureId] = new Photo { CaptureId = captureId, BookingId = bookingId, VendorId = session.VendorId, Direction = direction, CapturedAt = capturedAt, Jpeg = jpeg };
        }
        return Json(new { saved = true, capture_id = captureId, booking_id = bookingId, direction });
    }

    /// <summary>?booking_id=n lists the photos (newest first); ?capture_id=guid returns the JPEG.</summary>
    static Task<IResult> GetPhoto(HttpContext c)
    {
        var session = Required(c);
        if (session == null) return Task.FromResult(Unauthorized());
        string bookingId = c.Request.Query["booking_id"].ToString(), captureId = c.Request.Query["capture_id"].ToString();
        lock (State.Lock)
        {
            if (captureId != "")
                return Task.FromResult(State.Photos.TryGetValue(captureId, out var photo) && photo.VendorId == session.VendorId
                    ? Results.Bytes(photo.Jpeg, "image/jpeg") : Error("Unknown photo.", 404));
            if (!State.Bookings.Any(b => b.VendorId == session.VendorId && b.Id.ToString() == bookingId))
                return Task.FromResult(Error("Unknown booking.", 404));
            var photos = State.Photos.Values.Where(p => p.BookingId == bookingId && p.VendorId == session.VendorId)
                .OrderByDescending(p => p.CapturedAt).Take(100)
                .Select(p => new { direction = p.Direction, capture_id = p.CaptureId, captured_at = p.CapturedAt }).ToList();
            return Task.FromResult(Json(new { booking_id = bookingId, vendor_id = session.VendorId, photos }));
        }
    }

    // ---- camera audit and review ----

    /// <summary>Bearer session whose staff and vendor match the body, with Vehicle history permission.</summary>
    static async Task<(Session? session, JsonObject? req, IResult? error)> AuditCaller(HttpContext c)
    {
        var session = Required(c);
        if (session == null) return (null, null, Unauthorized());
        var req = await BodyRequest(c);
        if (req == null) return (null, null, Error("Malformed request.", 400));
        if (S(req, "vendor_id") != session.VendorId || S(req, "staff_id") != session.StaffId)
            return (null, null, Error("vendor_id and staff_id must match the signed-in staff.", 403));
        if (Staff(session.StaffId)?.May("vehicle_history") != true)
            return (null, null, Error("Camera audit needs Vehicle history permission.", 403));
        return (session, req, null);
    }

    /// <summary>Bookings of this plate whose IN (lane IN) or OUT (lane OUT) time lies within the window of at.</summary>
    static List<(Booking b, long time)> Near(string vendor, string plate, string lane, double at) =>
        State.Bookings.Where(b => b.VendorId == vendor && Norm(b.Plate) == Norm(plate))
            .Select(b => (b, time: lane == "OUT" ? b.OutEpoch ?? 0 : b.InEpoch))
            .Where(x => x.time > 0 && Math.Abs(x.time - at) <= Window).ToList();

    static async Task<IResult> CameraAudit(HttpContext c)
    {
        var (session, req, error) = await AuditCaller(c);
        if (error != null) return error;
        string vendor = session!.VendorId;
        double now = Now;
        lock (State.Lock)
        {
            if (S(req, "action") == "sync")
            {
                var acknowledged = new JsonArray();
                foreach (var item in (req!["uploads"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    string key = vendor + "|" + S(item, "journal") + "|" + S(item, "id");
                    long revision = (long)(double)item["revision"]!;
                    if (!State.Audit.TryGetValue(key, out var row) || row.Revision <= revision)
                    {
                        row ??= new AuditUpload { VendorId = vendor, Journal = S(item, "journal"), Id = S(item, "id") };
                        row.Lane = S(item, "lane"); row.Plate = S(item, "plate"); row.Revision = revision;
                        row.FirstSeen = (double)item["first_seen"]!; row.LastSeen = (double)item["last_seen"]!;
                        row.Confidence = (double)item["confidence"]!; row.Reads = (long)(double)item["reads"]!;
                        if (S(item, "jpeg") is { Length: > 0 } jpeg) row.Jpeg = Convert.FromBase64String(jpeg);
                        State.Audit[key] = row;
                    }
                    acknowledged.Add(new JsonObject { ["journal"] = row.Journal, ["id"] = row.Id, ["revision"] = row.Revision, ["has_evidence"] = row.Jpeg != null });
                }
                State.Coverage[vendor + "|" + S(req, "source_id")] = req["coverage"]?.DeepClone() ?? new JsonObject();
                return Json(new { schema = 1, vendor_id = vendor, synced_at = now, acknowledged });
            }
            // Verify; an empty observation list is the desktop's permission probe.
            var results = (req!["observations"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Take(50).Select(o =>
            {
                double at = (double)o["timestamp"]!;
                var bookings = Near(vendor, S(o, "plate"), S(o, "lane"), at)
                    .Select(x => new { booking_id = x.b.Id.ToString(), plate = S(o, "plate"), recorded_at = x.time }).ToList();
                return new { id = S(o, "id"), complete = bookings.Count > 0 || now >= at + Window, bookings };
            }).ToList();
            return Json(new { schema = 1, vendor_id = vendor, window_seconds = Window, checked_at = now, results });
        }
    }

    static async Task<IResult> CameraReview(HttpContext c)
    {
        var (session, req, error) = await AuditCaller(c);
        if (error != null) return error;
        string vendor = session!.VendorId, journal = S(req, "journal");
        IResult Ok(object extra) => Json(Merge(new JsonObject { ["schema"] = 1, ["vendor_id"] = vendor }, extra));
        lock (State.Lock)
        {
            var row = State.Audit.GetValueOrDefault(vendor + "|" + journal + "|" + S(req, "event_id"));
            switch (S(req, "action"))
            {
                case "queue":
                    if (!DateOnly.TryParseExact(S(req, "date"), "yyyy-MM-dd", out var day)) return Error("date must be yyyy-MM-dd.", 400);
                    int page = Math.Max(1, int.TryParse(S(req, "page"), out var p) ? p : 1);
                    var rows = State.Audit.Values.Where(r => r.VendorId == vendor && Day((long)r.FirstSeen) == day)
                        .OrderBy(r => r.FirstSeen).Select(r => (r, status: Status(r))).Where(x => x.status != "matched").ToList();
                    return Ok(new { rows = rows.Skip((page - 1) * 100).Take(100).Select(x => QueueRow(x.r, x.status)), total = rows.Count, page, complete = true });
                case "photo":
                    return row?.Jpeg == null ? Error("No photo for this entry.", 404) : Ok(new { jpeg = Convert.ToBase64String(row.Jpeg) });
                case "save":
                    if (row == null) return Error("Unknown review entry.", 404);
                    string plate = Norm(S(req, "corrected_plate")), reason = S(req, "reason");
                    if (S(req, "confirmed") != "yes" || plate.Length < 7 || reason.Length < 5) return Error("Confirm, and give a plate and a reason.", 400);
                    if (S(req, "version") != row.ReviewVersion.ToString()) return Error("This entry changed. Refresh before correcting.", 409);
                    (row.CorrectedPlate, row.Reason, row.CorrectedBy) = (plate, reason, session.StaffId);
                    row.ReviewVersion++;
                    return Ok(new { saved = new { status = Status(row), event_id = row.Id, review_version = row.ReviewVersion } });
                case "scenes":
                    var acks = new JsonArray();
                    foreach (var record in (req!["records"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    {
                        State.Scenes[vendor + "|" + journal + "|" + S(record, "id")] = S(record, "sha256");
                        acks.Add(new JsonObject { ["id"] = S(record, "id"), ["sha256"] = S(record, "sha256") });
                    }
                    return Ok(new { acks });
                case "clip":
                    string sha = S(req, "sha256");
                    byte[] mp4 = Convert.FromBase64String(S(req, "mp4"));
                    if (Convert.ToHexStringLower(SHA256.HashData(mp4)) != sha) return Error("Clip checksum mismatch.", 422);
                    State.Clips[vendor + "|" + journal + "|" + S(req, "event_id")] = sha;
                    return Ok(new { ack = new { event_id = S(req, "event_id"), sha256 = sha, status = "ready" } });
                default:
                    return Error("Unknown action.", 400);
            }
        }
    }

    /// <summary>matched = exactly one booking of the (corrected) plate in the window; ambiguous = several; else review.</summary>
    static string Status(AuditUpload r) => Near(r.VendorId, r.MatchPlate, r.Lane, r.FirstSeen).Count switch
    {
        1 => "matched",
        0 => "review",
        _ => "ambiguous",
    };

    static object QueueRow(AuditUpload r, string status) => new
    {
        status, match_plate = r.MatchPlate, plate = r.Plate, lane = r.Lane, first_seen = r.FirstSeen, confidence = r.Confidence,
        // Bookings on the same lane around that time, under other plates: likely misreads.
        suggestions = State.Bookings.Where(b => b.VendorId == r.VendorId && Norm(b.Plate) != Norm(r.MatchPlate)
                && Math.Abs((r.Lane == "OUT" ? b.OutEpoch ?? 0 : b.InEpoch) - r.FirstSeen) <= Window)
            .Take(5).Select(b => new { plate = b.Plate, id = b.Id.ToString() }),
        has_evidence = r.Jpeg != null ? 1 : 0, journal = r.Journal, event_id = r.Id, review_version = r.ReviewVersion,
    };

    static Task<IResult> Hub(HttpContext c) =>
        Task.FromResult(Required(c) == null ? Unauthorized() : Json(new { schema = 1, enabled = false }));
}
