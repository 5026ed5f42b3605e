using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrabeVio;
using DrabeVio.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValreDex.Hardware;
using Xunit;

namespace ValreDex.Tests
{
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

        public AnprTests(StudioFixture studio) { rig = studio.Rig; }

        private static string VehicleIn(string plate)
        {
            string json = new RestClient("https://api.backend-one.example/staff/api/vehicle_in.php", HttpVerb.GET).MakeRequest("?request=" + new JObject {
                ["vendor_id"] = GlobalData.VendroId.ToString(), ["staff_id"] = GlobalData.StaffId.ToString(), ["vehicle_number"] = plate,
                ["vehicle_type"] = "car", ["payment_type"] = "Cash", ["parking_type"] = "Normal", ["amount"] = "" }.ToString(Formatting.None));
            Assert.Equal(200, (int)JObject.Parse(json)["response"]["error_code"]);
            return (string)JObject.Parse(json)["response"]["booking_id"];
        }

        [Fact]
        public void StudioReadSavesAVehicleInWithItsPhotoAfterTheCountdownAndCancelStopsTheNext()
        {
            CameraRig.SignIn();
            rig.StartCamera(rig.Link());
            AutoParkingController.DefaultStore().Save(AutoParkingController.Scope(), new AutoParkingOptions { Enabled = true, DelaySeconds = 2 });
            using (CameraRig.Ui())
            using (var page = new Form())
            {
                var camera = new ParkingCameraPanel("in") { Dock = DockStyle.Right, Width = 420 };
                var number = new TextBox();
                page.Controls.Add(camera);
                page.Controls.Add(number);
                var detection = new VehicleDetection(page, () => false, () => number.Text, plate => number.Text = plate);
                var bookings = new List<string>();
                string photo = null;
                new AutoParkingController(page, () => new AutoParkingSnapshot {
                    Lane = "IN", SourceLane = detection.LocalReadLane, Plate = number.Text, ReadKey = detection.LocalReadKey, ReadUtc = detection.LocalReadUtc,
                    LocalConfirmed = detection.LocalReadKey != null, Visible = page.Visible, VehicleType = "car", TypeChosen = true, BookingTypeAllowed = true,
                    PaymentScreen = GlobalData.PayScreen, CashSelected = true, Amount = "" }, async () =>
                {
                    photo = await OptionalVehiclePhoto.Capture(camera.CaptureAsync);
                    string plate = number.Text, booking = await Task.Run(() => VehicleIn(plate));
                    bookings.Add(booking);
                    PhotoQueue.Save(photo, booking, "in");
                    return true;
                });
                page.Show();
                CameraRig.Until(() => CameraRig.Text(camera).Contains("Local ANPR live · forwarding on"), "Studio preview");

                string first = CameraRig.Plate("KA");
                rig.Feed(first);
                CameraRig.Until(() => bookings.Count == 1, "automatic Vehicle IN");
                Assert.Equal(first, number.Text);
                Assert.Contains("Vehicle IN saved", CameraRig.Text(camera));
                Assert.NotNull(photo);
                CameraRig.Until(() => !File.Exists(Path.Combine(PhotoQueue.Folder, Path.GetFileNameWithoutExtension(photo) + ".json")), "photo upload");
                using (var photos = new BookingPhotosForm(bookings[0], first))
                {
                    photos.Show();
                    CameraRig.Until(() => CameraRig.Text(photos).Contains("Saved on server · Booking " + bookings[0]), "IN photo from the server");
                    Assert.Contains(CameraRig.All(photos).OfType<PictureBox>(), p => p.Image != null);
                }

                number.Text = "";
                detection.Reset();
                rig.Feed(CameraRig.Plate("TN"));
                CameraRig.Until(() => CameraRig.Text(camera).Contains("Auto-IN in"), "countdown");
                CameraRig.All(camera).OfType<Button>().Single(b => b.Name == "CancelAutomaticParking").PerformClick();
                var wait = DateTime.UtcNow.AddSeconds(4);
                CameraRig.Until(() => DateTime.UtcNow > wait, "pause");
                Assert.Single(bookings);
                Assert.Contains("Automatic action cancelled", CameraRig.Text(camera));
            }
        }

        [Fact]
        public void AuditListsASightingWithItsDailyCsvAndReviewMatchesTheCorrectedPlate()
        {
            CameraRig.SignIn();
            var connection = rig.Link();
            rig.StartCamera(connection);
            string booked = CameraRig.Plate("MH"), misread = CameraRig.Plate("GJ");
            VehicleIn(booked);
            rig.Feed(misread);
            CameraRig.Until(() => LocalAnprConnection.Request(connection, "/api/events?after=0")["events"].Any(e => (string)e["plate"] == misread), "Studio sighting");
            using (CameraRig.Ui())
            using (var monitor = new CameraAuditMonitor())
            {
                string day = AuditRules.Day(AuditRules.Now);
                CameraRig.Until(() => monitor.CloudStatus.StartsWith("Vendor panel synced") && monitor.Store.Read(day).Any(r => r.Plate == misread), "audit import and sync");
                string csv = Path.Combine(monitor.Store.Folder, day + "-daily-audit.csv");
                CameraRig.Until(() => File.Exists(csv) && File.ReadAllText(csv).Contains(misread), "daily audit CSV");
                using (var audit = new CameraAuditForm(monitor))
                {
                    audit.Show();
                    var grid = CameraRig.All(audit).OfType<DataGridView>().Single();
                    CameraRig.Until(() => grid.Rows.Cast<DataGridViewRow>().Any(r => (string)r.Cells[0].Value == misread), "audit row");
                }
                using (var review = new CameraReviewForm(monitor))
                {
                    review.Show();
                    var grid = CameraRig.All(review).OfType<DataGridView>().Single();
                    DataGridViewRow row = null;
                    CameraRig.Until(() => (row = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string)r.Cells[0].Value == misread)) != null, "review row");
                    grid.CurrentCell = row.Cells[0];
                    var boxes = CameraRig.All(review).OfType<TextBox>().ToList();
                    boxes.Single(b => b.MaxLength == 12).Text = booked;
                    boxes.Single(b => b.MaxLength == 240).Text = "Plate misread, photo checked";
                    CameraRig.All(review).OfType<CheckBox>().Single().Checked = true;
                    CameraRig.All(review).OfType<Button>().Single(b => b.Text == "Save correction & match").PerformClick();
                    CameraRig.Until(() => CameraRig.Text(review).Contains("Saved. Booking matched and removed from review."), "matched correction");
                }
            }
        }

        [Fact]
        public void CameraLiveShowsTheStudiosCameraWithLiveFrames()
        {
            CameraRig.SignIn();
            rig.Link();
            using (CameraRig.Ui())
            using (var live = new CameraLiveForm())
            {
                live.Show();
                CameraRig.Until(() => CameraRig.Text(live).Contains("LAN scan is off in this ANPR Studio."), "camera catalog");
                Assert.Contains("IN gate", CameraRig.Text(live));
                CameraRig.Until(() => CameraRig.Text(live).Contains("● LIVE") && CameraRig.All(live).OfType<PictureBox>().Any(p => p.Image != null), "live frame");
                live.Close();
            }
        }
    }
}
