/*
 * Drives the desktop app's camera features end to end while a Studio is linked through one shared
 * CameraRig. Each UI test runs as an async flow under UiThread.Run and polls screen text, capture
 * files, Studio events or audit files until the expected state appears. VehicleIn books a plate
 * directly against the backend, so the audit test has a real booking that a misread plate can
 * later be matched to. Two tests need no UI: one checks the repeat guard in AutoParkingStore and
 * one checks what the startup save keeps in the connection file. The GlobalData collection keeps
 * these tests from running in parallel with other tests in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrabeVio;
using DrabeVio.Screens;
using DrabeVio.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValreDex.Hardware;
using Xunit;

namespace ValreDex.Tests
{
    /// <summary>
    /// xUnit builds this fixture once for AnprTests and disposes it after the last test, so every
    /// test here uses the same rig and its Studio.
    /// </summary>
    public sealed class StudioFixture : IDisposable
    {
        internal readonly CameraRig Rig = new CameraRig().WithStudio();
        public void Dispose() => Rig.Dispose();
    }

    /// <summary>The ANPR Studio stand-in linked to the IN lane: automatic entry, audit, review and Camera Live.</summary>
    [Collection("GlobalData")]
    public class AnprTests : IClassFixture<StudioFixture>
    {
        private readonly CameraRig rig;

        /// <summary>
        /// xUnit injects the shared fixture, and the test keeps only its rig.
        /// </summary>
        public AnprTests(StudioFixture studio) { rig = studio.Rig; }

        /// <summary>
        /// Creates a booking for plate through the backend's GET endpoint, without using the UI.
        /// The whole request goes in the query as compact JSON. The method asserts that error_code
        /// is 200 and returns the booking_id from the same reply.
        /// </summary>
        private static string VehicleIn(string plate)
        {
            string json = new RestClient("https://api.backend-one.example/staff/api/vehicle_in.php", HttpVerb.GET).MakeRequest("?request=" + new JObject {
                ["vendor_id"] = GlobalData.VendorId.ToString(), ["staff_id"] = GlobalData.StaffId.ToString(), ["vehicle_number"] = plate,
                ["vehicle_type"] = "car", ["payment_type"] = "Cash", ["parking_type"] = "Normal", ["amount"] = "" }.ToString(Formatting.None));
            Assert.Equal(200, (int)JObject.Parse(json)["response"]["error_code"]);
            return (string)JObject.Parse(json)["response"]["booking_id"];
        }

        [Fact]
        public void StudioReadSavesAVehicleInWithItsPhotoAfterTheCountdownAndCancelStopsTheNext() => UiThread.Run(async () =>
        {
            await CameraRig.SignIn();
            rig.StartCamera(rig.Link());
            // Turns on automatic parking with a 2-second delay for the current scope before the IN
            // page opens. A Studio read should then save a Vehicle IN by itself, and a later read
            // should count down first.
            AutoParkingController.DefaultStore().Save(AutoParkingController.Scope(), new AutoParkingOptions { Enabled = true, DelaySeconds = 2 });
            string captures = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreDex", "Desktop", "Captures");
            // Lists the captures that exist before the read (none if the folder is missing). The
            // new photo can then be found by difference, and Single fails if the read made no
            // photo or more than one.
            string[] before = Directory.Exists(captures) ? Directory.GetFiles(captures, "*.jpg") : new string[0];
            using (var host = new Form())
            {
                UC_VehicleIn page = await VehicleInTests.Open(host);
                var camera = ParkingCameraPanel.Find(page);
                await UiThread.Until(() => CameraRig.Text(camera).Contains("Local ANPR live · forwarding on"), "Studio preview");

                Label saved = UiThread.Find<Label>(page, "LastSavedEntry");
                string first = CameraRig.Plate("KA");
                rig.Feed(first);
                // Passes only once the LastSavedEntry label shows the fed plate, which means the
                // entry was saved without a click.
                await UiThread.Until(() => saved.Text.Contains(first), "automatic Vehicle IN");
                Assert.Contains("Vehicle IN saved", CameraRig.Text(camera));
                // Takes the digits after "Booking: " in the label. For example, "Booking: 4812"
                // gives "4812". With no match it gives an empty string, and the photo check below
                // then fails.
                string booking = Regex.Match(saved.Text, @"Booking: (\d+)").Groups[1].Value;
                string photo = Directory.GetFiles(captures, "*.jpg").Except(before).Single();
                // The upload counts as done once PhotoQueue.Folder no longer has a .json named
                // after the photo. For example, capture X.jpg waits until X.json is gone.
                await UiThread.Until(() => !File.Exists(Path.Combine(PhotoQueue.Folder, Path.GetFileNameWithoutExtension(photo) + ".json")), "photo upload");
                using (var photos = new BookingPhotosForm(booking, first))
                {
                    photos.Show();
                    // The photos form must show the server's copy for this booking, not only a
                    // local image.
                    await UiThread.Until(() => CameraRig.Text(photos).Contains("Saved on server · Booking " + booking), "IN photo from the server");
                    Assert.Contains(CameraRig.All(photos).OfType<PictureBox>(), p => p.Image != null);
                }

                // A second plate starts a new countdown, which Cancel must stop before it ends.
                rig.Feed(CameraRig.Plate("TN"));
                await UiThread.Until(() => CameraRig.Text(camera).Contains("Auto-IN in"), "countdown");
                UiThread.Find<Button>(camera, "CancelAutomaticParking").PerformClick();
                // Waits 4 seconds, which is longer than the 2-second delay. A save that was not
                // cancelled would have replaced the first plate in the label by then.
                await Task.Delay(4000);
                Assert.Contains(first, saved.Text);
                Assert.Contains("Automatic action cancelled", CameraRig.Text(camera));
            }
        });

        [Fact]
        public void AuditListsASightingWithItsDailyCsvAndReviewMatchesTheCorrectedPlate() => UiThread.Run(async () =>
        {
            await CameraRig.SignIn();
            var connection = rig.Link();
            rig.StartCamera(connection);
            // One plate is booked and a different plate is fed to the camera. The review then
            // corrects the misread plate to the booked one and expects a match.
            string booked = CameraRig.Plate("MH"), misread = CameraRig.Plate("GJ");
            VehicleIn(booked);
            rig.Feed(misread);
            // Asks the Studio for all events from the start and waits until one of them has the
            // misread plate.
            await UiThread.Until(() => LocalAnprConnection.Request(connection, "/api/events?after=0")["events"].Any(e => (string)e["plate"] == misread), "Studio sighting");
            using (var monitor = new CameraAuditMonitor())
            {
                // The audit day key comes from AuditRules.Now in yyyy-MM-dd form. It names both
                // the store's day and the daily CSV file.
                string day = AuditRules.Day(AuditRules.Now);
                // Both must hold at once: the vendor panel sync is reported, and the local store
                // has the sighting for that day.
                await UiThread.Until(() => monitor.CloudStatus.StartsWith("Vendor panel synced") && monitor.Store.Read(day).Any(r => r.Plate == misread), "audit import and sync");
                string csv = Path.Combine(monitor.Store.Folder, day + "-daily-audit.csv");
                await UiThread.Until(() => File.Exists(csv) && File.ReadAllText(csv).Contains(misread), "daily audit CSV");
                // The operator picks the audit day (India time), whatever this PC's time zone.
                var picked = DateTime.ParseExact(day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                using (var audit = new CameraAuditForm(monitor))
                {
                    // The day is picked before Show, so the form's first load is already for that
                    // day.
                    CameraRig.All(audit).OfType<DateTimePicker>().Single().Value = picked;
                    audit.Show();
                    var grid = CameraRig.All(audit).OfType<DataGridView>().Single();
                    await UiThread.Until(() => grid.Rows.Cast<DataGridViewRow>().Any(r => (string)r.Cells[0].Value == misread), "audit row");
                }
                using (var review = new CameraReviewForm(monitor))
                {
                    var picker = CameraRig.All(review).OfType<DateTimePicker>().Single();
                    picker.Value = picked;
                    review.Show();
                    var grid = CameraRig.All(review).OfType<DataGridView>().Single();
                    var save = CameraRig.All(review).OfType<Button>().Single(b => b.Text == "Save correction & match");
                    DataGridViewRow row = null;
                    // Looks the row up again on every call and stores it in row. After Refresh
                    // reloads the grid, row then refers to the reloaded row and not a stale one.
                    bool Listed() => (row = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string)r.Cells[0].Value == misread)) != null;
                    await UiThread.Until(() => Listed() && save.Enabled, "review row");
                    // While a load runs, the day cannot change without a load of its own.
                    var refresh = CameraRig.All(review).OfType<Button>().Single(b => b.Text == "Refresh");
                    refresh.PerformClick();
                    // Checked straight after the click: the picker must already be disabled while
                    // the reload runs.
                    Assert.False(picker.Enabled);
                    await UiThread.Until(() => refresh.Enabled && picker.Enabled && Listed() && save.Enabled, "reloaded review row");
                    grid.CurrentCell = row.Cells[0];
                    var boxes = CameraRig.All(review).OfType<TextBox>().ToList();
                    // The two text boxes are told apart only by MaxLength: 12 for the corrected
                    // plate and 240 for the note. Changing either limit breaks these lookups.
                    boxes.Single(b => b.MaxLength == 12).Text = booked;
                    boxes.Single(b => b.MaxLength == 240).Text = "Plate misread, photo checked";
                    CameraRig.All(review).OfType<CheckBox>().Single().Checked = true;
                    save.PerformClick();
                    // This message is the only sign that the correction was saved and matched the
                    // booking.
                    await UiThread.Until(() => CameraRig.Text(review).Contains("Saved. Booking matched and removed from review."), "matched correction");
                }
            }
        });

        [Fact]
        public void RepeatGuardKeepsASavedReadingWhateverTheCulture()
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // Runs under en-GB, where dates are written day first. Any time the store keeps as
            // text must survive that culture. The old culture is restored in finally, even if an
            // assert fails.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
            try
            {
                // A fresh folder named by a new Guid means no earlier records can affect the
                // guard.
                var store = new AutoParkingStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
                var options = new AutoParkingOptions { DelaySeconds = 2, CooldownSeconds = 600 };
                var at = new DateTime(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);
                var first = new AutoParkingSnapshot { Scope = "7|21", Lane = "IN", Plate = "KA01AB1234", ReadKey = "read-1" };
                // First reservation of the plate, then marked as saved.
                Assert.True(store.Reserve(first, options, at));
                store.Complete(first, true);
                // Another plate's reservation prunes only saved records older than a day.
                Assert.True(store.Reserve(new AutoParkingSnapshot { Scope = "7|21", Lane = "IN", Plate = "KA02CD5678", ReadKey = "read-2" }, options, at.AddSeconds(10)));
                first.ReadKey = "read-3";
                // Same scope, lane and plate with a new ReadKey, 20 seconds after a saved reading
                // and well inside the 600-second cooldown. It must be refused.
                Assert.False(store.Reserve(first, options, at.AddSeconds(20)));
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void StartupSaveOfALaneKeepsItsOwnLinkWhileTheRootLinkIsOff()
        {
            // The connection file lives in a new temp folder each run. The Studio folder is a
            // fixed path that is never created here.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "connection.json"), studio = "C:\\ValreDex\\ANPR";
            var lane = new JObject { ["enabled"] = true, ["lane"] = "IN", ["studio_folder"] = Path.GetFullPath(studio), ["auto_start"] = true };
            // The root link is off, while the IN lane has its own link that is enabled and set to
            // start automatically.
            LocalAnprConnection.Write(path, new JObject { ["enabled"] = false, ["dual_camera"] = true, ["lanes"] = new JObject { ["IN"] = lane } });
            LocalAnprConnection.SaveStartup(path, studio, null, false, false, "IN");
            var saved = LocalAnprConnection.ReadFile(path);
            // After the startup save, the lane must still be enabled but no longer auto-start. A
            // missing flag reads as null and fails the comparison.
            Assert.Equal(new bool?[] { true, false }, new[] { (bool?)saved["lanes"]["IN"]["enabled"], (bool?)saved["lanes"]["IN"]["auto_start"] });
        }

        [Fact]
        public void CameraLiveShowsTheStudiosCameraWithLiveFrames() => UiThread.Run(async () =>
        {
            await CameraRig.SignIn();
            rig.Link();
            // With no Studio answering, Camera Live says so and keeps its camera buttons off.
            string handshake = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ANPR", "runtime", "IN", "desktop-connection.json");
            // Moving the IN handshake file aside makes Camera Live find no Studio. The finally
            // puts it back, so the second half of this test and later tests find it again.
            File.Move(handshake, handshake + ".off");
            try
            {
                using (var live = new CameraLiveForm())
                {
                    live.Show();
                    await UiThread.Until(() => CameraRig.Text(live).Contains("Start ANPR Studio on this PC to use Camera Live."), "no Studio");
                    // Whatever the wall would try after a failed init has ended by now.
                    await Task.Delay(500);
                    // Scan LAN must stay disabled even after any retries following the failed
                    // start have ended.
                    Assert.False(CameraRig.All(live).OfType<Button>().Single(b => b.Text == "Scan LAN").Enabled);
                }
            }
            finally { File.Move(handshake + ".off", handshake); }
            // With the handshake restored, the form must list the Studio's IN gate camera, report
            // that LAN scan is off, and show a live frame in a picture box.
            using (var live = new CameraLiveForm())
            {
                live.Show();
                await UiThread.Until(() => CameraRig.Text(live).Contains("LAN scan is off in this ANPR Studio."), "camera catalog");
                Assert.Contains("IN gate", CameraRig.Text(live));
                await UiThread.Until(() => CameraRig.Text(live).Contains("● LIVE") && CameraRig.All(live).OfType<PictureBox>().Any(p => p.Image != null), "live frame");
                live.Close();
            }
        });
    }
}
