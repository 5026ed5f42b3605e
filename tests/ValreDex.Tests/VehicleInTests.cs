/*
 * Opens the Vehicle IN page (UC_VehicleIn) in a host Form after a real sign-in and drives its
 * controls on the UI thread. Recorder, registered for both API hosts, queues every request URI in
 * Sent, so LastSent can decode the JSON the page put in a request's query string. Detail and
 * TakeOut call the server directly, to check a booking and to move a seed vehicle out so a test
 * can run again. VehicleInRulesTests checks the helpers behind the page, with no form or server:
 * FastagScanPolicy, FastagEntryAmount, BookingTypeCatalog and FareComboItem.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrabeVio;
using DrabeVio.Screens;
using DrabeVio.Utils;
using Newtonsoft.Json.Linq;
using RfidReaderStandIn;
using ValreDex.ResponseModals.VehicleDetailByTag;
using ValreDex.Utils;
using Xunit;

namespace ValreDex.Tests
{
    /// <summary>The Vehicle IN page in a host form, signed in as asha against the stand-in server.</summary>
    [Collection("GlobalData")]
    public class VehicleInTests
    {
        /// <summary>
        /// Static and never emptied, so it holds requests from every test. Checks take the last
        /// matching entry or compare counts before and after.
        /// </summary>
        internal static readonly ConcurrentQueue<Uri> Sent = new ConcurrentQueue<Uri>();

        /// <summary>Records every request the page sends to the IN hosts, then sends it as usual.</summary>
        internal sealed class Recorder : IWebRequestCreate
        {
            /// <summary>
            /// CreateDefault builds the ordinary request without looking at registered prefixes, so
            /// this does not call itself again.
            /// </summary>
            public WebRequest Create(Uri uri) { Sent.Enqueue(uri); return WebRequest.CreateDefault(uri); }
        }

        /// <summary>
        /// Runs once, before the class is first used. Prefix registration is process-wide, so
        /// requests to these hosts from any code in the process are recorded from then on.
        /// </summary>
        static VehicleInTests()
        {
            WebRequest.RegisterPrefix("https://api.backend-one.example/", new Recorder());
            WebRequest.RegisterPrefix("https://api.backend-two.example/", new Recorder());
        }

        /// <summary>The request JSON of the last call to the route.</summary>
        internal static JObject LastSent(string route)
        {
            // Matches by the end of the path, so the route can be given without its folder.
            // Returns null when no such call was recorded.
            Uri uri = Sent.LastOrDefault(x => x.AbsolutePath.EndsWith(route));
            // Skips the 9 characters of "?request=" and unescapes the rest as JSON; a query in any
            // other form would break the parse.
            return uri == null ? null : JObject.Parse(Uri.UnescapeDataString(uri.Query.Substring("?request=".Length)));
        }

        internal static async Task<UC_VehicleIn> Open(Form host)
        {
            // Login.Apply fills the application's session state from the session, as form sign-in
            // does, before the page is built.
            Login.Apply(await new SessionSignInClient().Authenticate("asha", "asha-pass-21", 0, 0, CancellationToken.None));
            var page = new UC_VehicleIn { Dock = DockStyle.Fill };
            host.Size = new Size(1100, 760);
            host.Controls.Add(page);
            host.Show();
            // Booking types load after the page is shown; waiting for them also ensures the
            // booking_types request is in Sent.
            await UiThread.Until(() => UiThread.Find<ComboBox>(page, "ddnType").Items.Count > 0, "booking types");
            return page;
        }

        static JObject Detail(string plate)
        {
            string json = new RestClient("https://api.backend-one.example/staff/api/vehicle_detail.php")
                .MakeJsonRequest(new { staff_id = "21", vendor_id = "7", vehicle_number = plate });
            // Throws if the reply has no response.vehicle_detail.
            return (JObject)JObject.Parse(json)["response"]["vehicle_detail"];
        }

        /// <summary>Takes a seed vehicle out again (as a staff exit), so the test can be repeated.</summary>
        static void TakeOut(string plate)
        {
            // The reply is discarded.
            new RestClient("https://api.backend-one.example/staff/api/vehicle_out.php")
                .MakeJsonRequest(new { staff_id = "21", vendor_id = "7", vehicle_number = plate, payment_type = "Staff", amount = "0" });
        }

        /// <summary>
        /// The item is picked from the combo's own DataSource, which must be a
        /// List&lt;FareComboItem&gt; holding exactly one item of that type.
        /// </summary>
        static void Choose(UC_VehicleIn page, string type) =>
            UiThread.Find<ComboBox>(page, "cmbVehicleType").SelectedItem = ((List<FareComboItem>)UiThread.Find<ComboBox>(page, "cmbVehicleType").DataSource).Single(x => x.VehicleType == type);

        [Fact]
        public void CashEntryIsSavedAndSlippedEmptyPlateSendsNothingAndAParkedPlateIsRefused() => UiThread.Run(async () =>
        {
            using (var host = new Form())
            {
                UC_VehicleIn page = await Open(host);
                JObject types = LastSent("booking_types.php");
                Assert.Equal(7, (int)types["vendor_id"]);
                Assert.Equal(21, (int)types["staff_id"]);
                Label message = UiThread.Find<Label>(page, "lblMessage");
                Button confirm = UiThread.Find<Button>(page, "btnVehicleIn");

                // Counted before and after a click with no plate; after 500 ms no new vehicle_in
                // request may have been sent.
                int before = Sent.Count(x => x.AbsolutePath.EndsWith("vehicle_in.php"));
                Choose(page, "car");
                confirm.PerformClick();
                await Task.Delay(500);
                Assert.Equal(before, Sent.Count(x => x.AbsolutePath.EndsWith("vehicle_in.php")));

                // A random plate from TS100000 to TS999998 keeps this entry apart from earlier
                // runs.
                string plate = "TS" + new Random().Next(100000, 999999);
                UiThread.Find<TextBox>(page, "txtVehicleNumber").Text = plate;
                UiThread.Find<RadioButton>(page, "rBtnCash").Checked = true;
                UiThread.Find<CheckBox>(page, "chkBaseFare").Checked = true;
                confirm.PerformClick();
                Label saved = UiThread.Find<Label>(page, "LastSavedEntry");
                await UiThread.Until(() => saved.Text.Contains(plate), "the saved entry");
                JObject sent = LastSent("vehicle_in.php");
                // With cash and the base-fare box ticked for a car, the page sends amount "40" and
                // parking type "Normal".
                Assert.Equal(new[] { "21", "7", "car", "Cash", "40", "Normal" },
                    new[] { "staff_id", "vendor_id", "vehicle_type", "payment_type", "amount", "parking_type" }.Select(x => (string)sent[x]));
                JObject booking = Detail(plate);
                Assert.Equal("In", (string)booking["vehicle_status"]);
                Assert.Contains("Booking: " + booking["booking_id"], saved.Text);
                Assert.StartsWith("Vehicle In Successfully", message.Text);

                // The slip the page prints and reprints: the server's serial (its QR) and IN time.
                var slip = (Dictionary<string, string>)typeof(UC_VehicleIn).GetField("_printData", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(page);
                Assert.Equal((string)booking["serial_number"], slip["serial_number"]);
                ServerBookingTime.RequireReceiptTimes(slip);
                UiThread.Find<Button>(page, "btnPrint").PerformClick();
                Assert.Contains("Slip", message.Text);

                UiThread.Find<TextBox>(page, "txtVehicleNumber").Text = plate;
                confirm.PerformClick();
                // Entering the same plate again while it is in is refused with this exact message.
                await UiThread.Until(() => message.Text == "Vehicle already IN · " + plate, "the refusal");
            }
        });

        [Fact]
        public void FastagReadThroughTheSwnetReaderFillsTheFormAndEntersByFastag() => UiThread.Run(async () =>
        {
            const string tag = "34161FA820328E4000000001", plate = "KA01AB1234";
            // Takes the seed plate out first, so a run left over from before does not make this
            // entry a duplicate.
            TakeOut(plate);
            using (var reader = new ReaderStandIn("swnet", 0))
            using (var host = new Form())
            {
                UC_VehicleIn page = await Open(host);
                // Opens the device on the reader's loopback port; finally closes it and takes the
                // plate out again.
                Assert.True(SWNetApi.SWNet_OpenDevice("127.0.0.1", (ushort)reader.Port));
                try
                {
                    page.ResetVehicleInForm();
                    reader.Feed(tag, "E2801160600002054A31B2C1", "0011223344556677");
                    // The plate appears only after the page has looked the tag up through
                    // vehicleInSync.php.
                    await UiThread.Until(() => UiThread.Find<TextBox>(page, "txtVehicleNumber").Text == plate, "the bank lookup");
                    JObject lookup = LastSent("vehicleInSync.php");
                    Assert.Equal(new[] { "7", "21", tag }, new[] { "vendor_id", "staff_id", "tag_id" }.Select(x => (string)lookup[x]));
                    Assert.Equal("car", ((FareComboItem)UiThread.Find<ComboBox>(page, "cmbVehicleType").SelectedItem).VehicleType);
                    RadioButton fastag = UiThread.Find<RadioButton>(page, "rBtnFastTag");
                    // After the confirmed lookup, the FASTag option must be both enabled and
                    // chosen.
                    Assert.True(fastag.Enabled && fastag.Checked);

                    UiThread.Find<Button>(page, "btnVehicleIn").PerformClick();
                    await UiThread.Until(() => UiThread.Find<Label>(page, "LastSavedEntry").Text.Contains(plate), "the FASTag entry");
                    JObject booking = Detail(plate);
                    Assert.Equal("Fastag", (string)booking["payment_type"]);
                    Assert.Equal(tag, (string)booking["tagId"]);
                }
                finally { SWNetApi.SWNet_CloseDevice(); TakeOut(plate); }
            }
        });

        [Fact]
        public void PassQrCodeFillsTheForm() => UiThread.Run(async () =>
        {
            using (var host = new Form())
            {
                UC_VehicleIn page = await Open(host);
                await page.VehicleScanByCode("VPASS-7-0001");
                Assert.Equal("KA03PQ7777", UiThread.Find<TextBox>(page, "txtVehicleNumber").Text);
                Assert.Equal("9811111111", UiThread.Find<TextBox>(page, "txtMobileNumber").Text);
                Assert.Equal("car", ((FareComboItem)UiThread.Find<ComboBox>(page, "cmbVehicleType").SelectedItem).VehicleType);
                // ddnType holds plain strings, so the selected item compares to "Pass" directly.
                Assert.Equal("Pass", UiThread.Find<ComboBox>(page, "ddnType").SelectedItem);
            }
        });
    }

    public class VehicleInRulesTests
    {
        [Fact]
        public void FastagScanPolicyTakesOnlyNetcTagsAndTheFormTheBankConfirmed()
        {
            // Accepts the 24-character tag even with surrounding spaces and lowercase letters.
            // Refuses the TID from the reader tests, the tag cut to 22 characters, and null.
            Assert.True(FastagScanPolicy.IsCandidate(" 34161fa820328e4000000001 "));
            Assert.False(FastagScanPolicy.IsCandidate("E2801160600002054A31B2C1"));
            Assert.False(FastagScanPolicy.IsCandidate("34161FA820328E40000000"));
            Assert.False(FastagScanPolicy.IsCandidate(null));
            // Plates compare ignoring case and surrounding spaces. A different plate, or null for
            // the confirmed pair, does not match.
            Assert.True(FastagScanPolicy.Matches("34161FA820328E4000000001", "ka01ab1234 ", "34161FA820328E4000000001", "KA01AB1234"));
            Assert.False(FastagScanPolicy.Matches("34161FA820328E4000000001", "KA01AB9999", "34161FA820328E4000000001", "KA01AB1234"));
            Assert.False(FastagScanPolicy.Matches("34161FA820328E4000000001", "KA01AB1234", null, null));
            var reply = new VehicleDetailByTagResponse { response = new Response { data = new Data { vehicle_number = "KA01AB1234" } } };
            // Needs a tag that IsCandidate accepts and a reply with data.vehicle_number. An empty
            // response or a null reply is refused.
            Assert.True(FastagScanPolicy.Confirmed("34161FA820328E4000000001", reply));
            Assert.False(FastagScanPolicy.Confirmed("34161FA820328E4000000001", new VehicleDetailByTagResponse { response = new Response() }));
            Assert.False(FastagScanPolicy.Confirmed("34161FA820328E4000000001", null));
            Assert.False(FastagScanPolicy.Confirmed("E2801160600002054A31B2C1", reply));
        }

        [Fact]
        public void FastagAmountIsTheInScreensBaseFareWhenSetElseTheAdvance()
        {
            // For "In", a set base fare "40.00" gives "40", and an empty one falls back to the
            // advance "50". "Out" always takes the advance. A non-numeric base fare, or an advance
            // of 2000.01, throws.
            Assert.Equal("40", FastagEntryAmount.Resolve("In", "40.00", "50"));
            Assert.Equal("50", FastagEntryAmount.Resolve("In", "", "50"));
            Assert.Equal("50", FastagEntryAmount.Resolve("Out", "40", "50"));
            Assert.Throws<InvalidOperationException>(() => FastagEntryAmount.Resolve("In", "abc", "50"));
            Assert.Throws<InvalidOperationException>(() => FastagEntryAmount.Resolve("Out", "", "2000.01"));
        }

        [Fact]
        public void BookingTypesFromTheServerAndFailedReplies()
        {
            // The default "Gold" is not among the names, so Default falls back to the first one,
            // "Normal". Match trims and ignores case, and gives null for null or an unknown name.
            var catalogue = BookingTypeCatalog.Parse("{\"response\":{\"error_code\":200,\"booking_types\":[\"Normal\",\"VIP\"],\"default\":\"Gold\"}}");
            Assert.Equal(new[] { "Normal", "VIP" }, catalogue.Names);
            Assert.Equal("Normal", catalogue.Default);
            Assert.Equal("VIP", catalogue.Match(" vip "));
            Assert.Null(catalogue.Match(null));
            Assert.Null(catalogue.Match("Press"));
            // Empty text, a non-200 error_code, and a 200 reply without booking_types all throw.
            foreach (string failed in new[] { "", "{\"response\":{\"error_code\":403,\"message\":\"Unknown staff.\"}}", "{\"response\":{\"error_code\":200}}" })
                Assert.ThrowsAny<Exception>(() => BookingTypeCatalog.Parse(failed));
        }

        [Fact]
        public void VehicleTypesFollowTheFareKeysWithTheirBaseFare()
        {
            // Items follow the dictionary's key order. "car" is shown as "Car" while "4W" stays as
            // is. Fare is the bs_fare entry, null when a type has none, and a null dictionary
            // yields an empty list.
            var items = FareComboItem.FromServer(new Dictionary<string, List<FareInfo>>
            {
                ["car"] = new List<FareInfo> { new FareInfo { hr_status = "per_hr", amount = "20" }, new FareInfo { hr_status = "bs_fare", amount = "40" } },
                ["4W"] = new List<FareInfo> { new FareInfo { hr_status = "max", amount = "300" } },
            });
            Assert.Equal(new[] { "car", "4W" }, items.Select(x => x.VehicleType));
            Assert.Equal(new[] { "Car", "4W" }, items.Select(x => x.DisplayText));
            Assert.Equal("40", items[0].Fare.amount);
            Assert.Null(items[1].Fare);
            Assert.Empty(FareComboItem.FromServer(null));
        }
    }
}
