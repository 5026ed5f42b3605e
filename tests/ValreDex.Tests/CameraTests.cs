using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DrabeVio.Screens;
using Newtonsoft.Json.Linq;
using ValreDex.Hardware;
using Xunit;

namespace ValreDex.Tests
{
    /// <summary>The IN page's IP camera through the camera SDK stand-in, and the camera rules.</summary>
    [Collection("GlobalData")]
    public class CameraTests
    {
        [Fact]
        public void InCameraShowsPreviewTakesSnapshotFillsAFedPlateAndExplainsAWrongPassword()
        {
            using (var rig = new CameraRig("gate-pass")) UiThread.Run(async () =>
            {
                await CameraRig.SignIn();
                rig.Link();
                Settings1.Default.camera_ipaddress = "127.0.0.1";
                Settings1.Default.camera_port = rig.CameraPort.ToString();
                Settings1.Default.camera_username = "admin";
                Settings1.Default.camera_password = "wrong";
                using (var host = new Form())
                {
                    UC_VehicleIn page = await VehicleInTests.Open(host);
                    var camera = ParkingCameraPanel.Find(page);
                    await UiThread.Until(() => CameraRig.Text(camera).Contains(CameraConnection.Failure("Camera login", 1)), "wrong password advice");

                    Settings1.Default.camera_password = "gate-pass";
                    CameraRig.All(camera).OfType<Button>().Single(b => b.Text == "Reconnect camera").PerformClick();
                    Control live = camera.Controls["CameraLiveView"];
                    await UiThread.Until(() => CameraRig.Text(camera).Contains("Live · ANPR ready") && live.BackgroundImage != null, "camera preview");

                    string captures = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreDex", "Desktop", "Captures");
                    string[] before = Directory.Exists(captures) ? Directory.GetFiles(captures) : new string[0];
                    UiThread.Find<Button>(page, "btnImageCapture").PerformClick();
                    await UiThread.Until(() => UiThread.Find<Label>(page, "lblMessage").Text.StartsWith("Snapshot saved on this PC."), "snapshot");
                    string photo = Directory.GetFiles(captures).Except(before).Single();
                    Assert.Equal(".jpg", Path.GetExtension(photo));
                    Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(photo).Take(2));

                    string plate = CameraRig.Plate("KA");
                    rig.Feed(plate);
                    await UiThread.Until(() => UiThread.Find<TextBox>(page, "txtVehicleNumber").Text == plate, "fed plate in the number field");
                }
            });
        }

        [Fact]
        public void DetectionPriorityKeepsRfidAndManualAheadOfCameraReads()
        {
            Assert.Equal("MH12AB1234", DetectionPriority.Number(" mh 12 ab 1234 "));
            Assert.Null(DetectionPriority.Number("ABCDEF"));
            Assert.Null(DetectionPriority.Number("A1B2"));

            var now = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
            var priority = new DetectionPriority();
            priority.Camera("KA01AB1234", now);
            Assert.Null(priority.TakeCamera(now.AddMilliseconds(1000), false, ""));
            Assert.Equal("KA01AB1234", priority.TakeCamera(now.AddMilliseconds(1300), false, ""));
            Assert.Equal("ANPR", priority.Source);

            priority.Reset();
            priority.Camera("KA01AB1234", now);
            Assert.True(priority.Rfid(false));
            priority.RfidResult(true);
            Assert.Null(priority.TakeCamera(now.AddSeconds(2), false, ""));
            Assert.Equal("RFID", priority.Source);

            priority.Reset();
            priority.ConfirmedLocal("KA01AB1234", now, "session:7");
            Assert.Null(priority.TakeCamera(now, false, "TYPED1"));
            Assert.Null(priority.TakeCamera(now.AddSeconds(5), false, ""));
            priority.ConfirmedLocal("KA01AB9999", now, "session:8");
            Assert.Equal("KA01AB9999", priority.TakeCamera(now, false, ""));
            Assert.Equal("session:8", priority.ReadKey);

            priority.Reset();
            priority.Manual("TYPED1");
            priority.ConfirmedCamera("KA01AB1234", now);
            Assert.Null(priority.TakeCamera(now, false, ""));
        }

        [Fact]
        public void CameraLiveRulesPageFramesAndBuildEscapedStreamUrls()
        {
            var devices = new JArray(Enumerable.Range(0, 9).Select(i => new JObject { ["key"] = "k" + i }));
            Assert.Equal(new[] { "k4", "k5", "k6", "k7" }, CameraLiveRules.Page(devices, 1).Select(d => (string)d["key"]));
            Assert.Equal("k8", (string)CameraLiveRules.Page(devices, 2).Single()["key"]);

            Assert.True(CameraLiveRules.Fresh(1000 - 3.9, 1000));
            Assert.False(CameraLiveRules.Fresh(1000 - 4.1, 1000));
            Assert.False(CameraLiveRules.Fresh(1000.6, 1000));

            string jpeg;
            using (var bitmap = new System.Drawing.Bitmap(8, 8))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                jpeg = Convert.ToBase64String(stream.ToArray());
            }
            var frame = new JObject { ["generation"] = 3, ["captured_at"] = 999.0, ["jpeg"] = jpeg };
            using (var image = CameraLiveRules.Decode(frame, 3, 1000)) Assert.Equal(8, image.Width);
            Assert.Null(CameraLiveRules.Decode(frame, 4, 1000));
            Assert.Null(CameraLiveRules.Decode(frame, 3, 1010));
            Assert.Null(CameraLiveRules.Decode(new JObject { ["generation"] = 3, ["captured_at"] = 999.0, ["status"] = "Camera unreachable" }, 3, 1000));
            Assert.Null(CameraLiveRules.Decode(new JObject { ["generation"] = 3, ["captured_at"] = 999.0, ["jpeg"] = "bm90IGFuIGltYWdl" }, 3, 1000));

            Assert.Equal("rtsps://admin:p%40ss%20w%3A1@192.168.1.20:322/cam/realmonitor?channel=2&subtype=1",
                CameraLiveRules.CameraUrl("192.168.1.20", 322, "admin", "p@ss w:1", 2, true));
            Assert.StartsWith("rtsp://op:x@10.0.0.5:554/", CameraLiveRules.CameraUrl("10.0.0.5", 554, "op", "x", 1, false));
        }

        [Fact]
        public void AuditRulesJudgeSightingsAgainstBookings()
        {
            double now = 1800000000;
            AuditObservation Row(string id, double seen, bool complete, double checkedAt, params string[] bookings) => new AuditObservation
            {
                Id = id, Journal = "j", Lane = "IN", Plate = "KA01AB1234", FirstSeen = seen, Complete = complete, CheckedAt = checkedAt,
                Bookings = bookings.Select(b => new AuditBooking { Id = b, Time = seen }).ToList()
            };
            var all = new List<AuditObservation>();
            Assert.Equal("Clock needs review", AuditRules.Status(Row("a", now + 31, true, now), all, now));
            Assert.Equal("Verification pending", AuditRules.Status(Row("a", now - 10, false, now), all, now));
            Assert.Equal("Matched", AuditRules.Status(Row("a", now - 10, true, now, "11"), all, now));
            Assert.Equal("Ambiguous - review", AuditRules.Status(Row("a", now - 10, true, now, "11", "12"), all, now));
            all.Add(Row("b", now - 20, true, now, "11"));
            Assert.Equal("Ambiguous - review", AuditRules.Status(Row("a", now - 10, true, now, "11"), all, now));
            Assert.Equal("Waiting for booking", AuditRules.Status(Row("a", now - 100, true, now), all, now));
            Assert.Equal("Verification pending", AuditRules.Status(Row("a", now - 400, true, now - 200), all, now));
            Assert.Equal("Review IN - no booking", AuditRules.Status(Row("a", now - 400, true, now - 50), all, now));

            var row = Row("a", now, false, 0);
            var match = new JObject { ["booking_id"] = "55", ["plate"] = "KA01AB1234", ["recorded_at"] = now + 60 };
            AuditRules.Apply(row, new JObject { ["id"] = "a", ["complete"] = true, ["bookings"] = new JArray(match, match.DeepClone()) }, now);
            Assert.Equal(new[] { "55" }, row.Bookings.Select(b => b.Id));
            Assert.True(row.Complete);
            foreach (var bad in new[] { new JObject { ["booking_id"] = "56", ["plate"] = "KA01AB9999", ["recorded_at"] = now },
                                        new JObject { ["booking_id"] = "56", ["plate"] = "KA01AB1234", ["recorded_at"] = now + 302 } })
                Assert.Throws<InvalidDataException>(() => AuditRules.Apply(row, new JObject { ["id"] = "a", ["complete"] = true, ["bookings"] = new JArray(bad) }, now));
            Assert.Equal("55", row.Bookings.Single().Id);

            Assert.Equal("\"' =HYPERLINK(\"\"x\"\")\"", AuditRules.Cell(" =HYPERLINK(\"x\")"));
        }
    }
}
