/*
 * Drives the vehicle OUT screen end to end and checks the rules its payment paths rest on. Each
 * VehicleOutTests test signs in, points the FASTag journal and saved UPI payments at its own temp
 * folder, and parks a vehicle through the parking API. It then hosts the OUT page in a real
 * window, searches, picks a payment radio button and clicks OUT, while a WinForms timer answers
 * any modal dialog. Results are read back from the status label, the saved files and, for cash,
 * the printed slip. VehicleOutRuleTests calls the underlying helpers directly with fixed inputs
 * and no UI, and both classes join the GlobalData collection, which xUnit runs serially, because
 * they set static folders and ids.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrabeVio;
using DrabeVio.Screens;
using DrabeVio.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValreDex.Payments;
using ValreDex.Utils;
using Xunit;

namespace ValreDex.Tests
{
    /// <summary>The Vehicle OUT page against the parking web API stand-in, one test per payment path.</summary>
    [Collection("GlobalData")]
    public class VehicleOutTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh, uniquely named
        /// folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "vdx-out-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Created lazily by the first Search call and disposed in Dispose; it stays null in a test
        /// that never searches.
        /// </summary>
        Form host;
        UC_VehicleOut page;

        public VehicleOutTests()
        {
            // Booking ids restart with the stand-in, so journals and saved payments start empty.
            FastagJournal.Folder = Path.Combine(folder, "Fastag");
            // These folders are static settings shared by the whole process, which is why the
            // class sits in a serial collection.
            PendingPayments.Folder = Path.Combine(folder, "PendingUpi");
            // Task.Run moves the await off the constructor's thread, so the blocking Wait cannot
            // deadlock on a captured context.
            Task.Run(async () => Login.Apply(await new SessionSignInClient().Authenticate("ravi", "ravi-pass-22", 0, 0, CancellationToken.None))).Wait();
        }

        public void Dispose()
        {
            // The window was created on the UI thread, so it is disposed there too.
            if (host != null) UiThread.Run(() => { host.Dispose(); return Task.CompletedTask; });
            Login.Clear();
        }

        /// <summary>
        /// Sends the anonymous object as the JSON body of a GET and returns the raw reply text.
        /// </summary>
        static string Server(string url, object request) =>
            new RestClient(url, HttpVerb.GET).MakeJsonRequest(request);

        /// <summary>Records the vehicle IN through vehicle_in.php (freeing the plate first) and returns its reply.</summary>
        static JObject Park(string plate, string type, string tag = null)
        {
            // The API takes the ids as strings.
            string staff = GlobalData.StaffId.ToString(), vendor = GlobalData.VendorId.ToString();
            // Closes the plate first as a Staff OUT so a vehicle left IN by an earlier run cannot
            // block the new IN; the reply is ignored, so a plate that was not parked does no harm.
            Server("https://api.backend-one.example/staff/api/vehicle_out.php", new { staff_id = staff, vendor_id = vendor, vehicle_number = plate, payment_type = "Staff" });
            // Only a tagged vehicle gets an entry-sync call, whose msgId is passed to vehicle_in
            // as fastag_entry_msg_id; without a tag both values stay null.
            string message = tag == null ? null : (string)JObject.Parse(Server("https://api.backend-two.example/staff/api/vehicleInSync.php", new { vendor_id = vendor, staff_id = staff, tag_id = tag }))["response"]["data"]["msgId"];
            // Payment type, amount and parking type are left empty because the charge is settled
            // at OUT.
            var reply = JObject.Parse(Server("https://api.backend-one.example/staff/api/vehicle_in.php", new { staff_id = staff, vendor_id = vendor, vehicle_number = plate, vehicle_type = type, payment_type = "", amount = "", parking_type = "", tagId = tag, fastag_entry_msg_id = message }));
            // Tests read booking_id and serial_number from the returned response object.
            Assert.Equal(200, (int)reply["response"]["error_code"]);
            return (JObject)reply["response"];
        }

        /// <summary>
        /// Next's upper bound is exclusive, so plates run from TS10OUT1000 to TS98OUT9998, for
        /// example TS42OUT5170.
        /// </summary>
        static string Plate() => "TS" + new Random().Next(10, 99) + "OUT" + new Random().Next(1000, 9999);

        /// <summary>
        /// Searches the page recursively; Single throws if the name is missing or appears twice.
        /// </summary>
        T Find<T>(string name) where T : Control => (T)page.Controls.Find(name, true).Single();

        /// <summary>Opens the page in a window, searches the text and waits for the booking or the server's message.</summary>
        async Task<string> Search(string text)
        {
            // Only the first search builds the 1200 by 800 window; later searches in the same test
            // reuse the same page.
            if (page == null)
            {
                host = new Form { Width = 1200, Height = 800 };
                host.Controls.Add(page = new UC_VehicleOut { Dock = DockStyle.Fill });
                host.Show();
            }
            // txtVehicleNumber1 is the search box; txtVehicleNumber is the field the page fills
            // from the found booking.
            Find<TextBox>("txtVehicleNumber1").Text = text;
            Find<Button>("btnOutDetails").PerformClick();
            // The wait ends as soon as the label holds any text, and that text is returned as the
            // result.
            await UiThread.Until(() => Find<Control>("lblMessage").Text != "", "the search");
            return Find<Control>("lblMessage").Text;
        }

        /// <summary>Runs an action on each tick while a dialog's modal loop is running.</summary>
        static System.Windows.Forms.Timer OnDialog(Action tick)
        {
            // A Forms timer ticks through the UI message loop, so it keeps firing inside a
            // dialog's modal loop, where the test's clicks must happen.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate { tick(); };
            timer.Start();
            return timer;
        }

        async Task<string> ConfirmOut(string payment, Action duringDialog = null)
        {
            Find<RadioButton>(payment).Checked = true;
            // A null resource is allowed in using, so no timer runs when no dialog answer is
            // given; otherwise disposing the timer stops it once OUT ends.
            using (duringDialog == null ? null : OnDialog(duringDialog))
            {
                Find<Button>("btnVehicleOut").PerformClick();
                // OUT is treated as finished when the page re-enables its button; the label then
                // holds the outcome.
                await UiThread.Until(() => Find<Button>("btnVehicleOut").Enabled, "the OUT");
            }
            return Find<Control>("lblMessage").Text;
        }

        const string SlipQueue = "/var/spool/valredex-slips";

        /// <summary>
        /// A missing folder yields an empty array, so Except in PrintedSlip still works.
        /// </summary>
        static string[] Slips() => Directory.Exists(SlipQueue) ? Directory.GetFiles(SlipQueue, "job-*.ps") : new string[0];

        /// <summary>Waits for a new job at the stand-in printer (stubs/setup-printer) whose text, read by ps2ascii, holds the plate.</summary>
        static async Task<string> PrintedSlip(string[] before, string plate)
        {
            // Up to 100 passes 100 ms apart, about ten seconds; the delay is awaited in the loop's
            // increment after each pass.
            for (int i = 0; i < 100; i++, await Task.Delay(100))
                foreach (string job in Slips().Except(before))
                {
                    // ps2ascii turns the PostScript job into plain text on standard output.
                    var reader = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ps2ascii", "\"" + job + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
                    // Output is read to the end before WaitForExit, so a full pipe cannot stall
                    // the child process.
                    string text = reader.StandardOutput.ReadToEnd();
                    reader.WaitForExit();
                    // Jobs from other runs may also be new, so only a slip containing this plate
                    // counts.
                    if (text.Contains(plate)) return text;
                }
            throw new TimeoutException("No slip with " + plate + " reached " + SlipQueue + ".");
        }

        [Fact]
        public void CashAsksTheCashQuestionNoKeepsTheVehicleInYesClosesItAndPrints() => UiThread.Run(async () =>
        {
            string plate = Plate();
            Park(plate, "car");
            // Searching in lower case checks that plate lookup ignores case.
            Assert.Equal("Vehicle found.", await Search(plate.ToLowerInvariant()));
            // Under an hour on the car bands: the 0-2 h base fare.
            Assert.Equal("40", Find<TextBox>("txtDueParkingAmount").Text);
            // Joins the dialog's labels with "|" so a single Contains can check them in order.
            string asked = null;
            Assert.Equal("Cash not collected · vehicle stays IN.", await ConfirmOut("rBtnCash", () =>
            {
                var dialog = Application.OpenForms.OfType<CashCollectionDialog>().FirstOrDefault();
                // The timer also ticks before the dialog opens; those ticks do nothing.
                if (dialog == null) return;
                asked = string.Join("|", dialog.Controls[0].Controls.OfType<Label>().Select(l => l.Text));
                ((Button)dialog.Controls.Find("btnCashNotReceived", true)[0]).PerformClick();
            }));
            Assert.Contains("Vehicle: " + plate + "|Cash to collect: ₹40", asked);
            // After No the booking must still be found, proving the vehicle stayed IN.
            Assert.Equal("Vehicle found.", await Search(plate));
            // Resets the customer display to idle, so the check at the end shows it did not move
            // on while the cash question was open.
            CustomerTv.State.Idle(GlobalData.ParkingName);
            string screen = null;
            // Records the existing jobs so PrintedSlip only considers slips created by this OUT.
            string[] jobs = Slips();
            string done = await ConfirmOut("rBtnCash", () =>
            {
                var dialog = Application.OpenForms.OfType<CashCollectionDialog>().FirstOrDefault();
                if (dialog == null) return;
                // What the customer sees while the cashier is asked about the cash.
                screen = (string)JObject.Parse(CustomerTv.State.Snapshot(out _))["method"];
                dialog.Controls.Find("btnCashReceived", true).Cast<Button>().Single().PerformClick();
            });
            Assert.Equal("SMART PARKING", screen);
            Assert.StartsWith("Vehicle Out Successfully", done);
            Assert.Contains(" Slip sent to ", done);
            // The exit slip as the printer stand-in received it, read back as text.
            string slip = await PrintedSlip(jobs, plate);
            // One or more spaces are allowed between Cash and the amount to absorb the slip's
            // column padding.
            Assert.Matches(@"Cash +INR 40\.00", slip);
            Assert.DoesNotContain("server time", done);
            // A closed booking is no longer found by plate.
            Assert.Equal("Vehicle is not in parking.", await Search(plate));
        });

        [Fact]
        public void UpiStaysPendingWhileUnpaidAndCheckPaymentCompletesOutOncePaid() => UiThread.Run(async () =>
        {
            string plate = Plate();
            Park(plate, "car");
            await Search(plate);
            // pending holds the attempt id seen on the previous eligible tick; null means no check
            // has been clicked yet.
            string pending = null, shown = null;
            bool keptWhileUnpaid = false;
            string done = await ConfirmOut("rBtnUPI", () =>
            {
                var checkout = Application.OpenForms.OfType<UpiPaymentForm>().FirstOrDefault();
                // The labels beside the QR card are reached through its parent; both lookups are
                // null while no checkout is open.
                var texts = checkout?.Controls.Find("PaymentQrCard", true).Single().Parent.Controls.OfType<Label>().Select(l => l.Text);
                var check = checkout?.Controls.Find("UpiPaymentLayout", false).Single().Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Check payment");
                // Ticks are ignored unless an attempt is pending and Check payment is enabled, so
                // each check round gets exactly one click.
                if (checkout == null || checkout.Attempt.State != "pending" || !check.Enabled) return;
                // The first eligible tick only records the id and clicks Check; the next one finds
                // the attempt still unpaid, records what was saved and shown, marks it paid, and
                // clicks Check again.
                if (pending != null)
                {
                    // Still unpaid after a check: the attempt stays saved, then the test route pays it.
                    keptWhileUnpaid = PendingPayments.HasVehicle(plate);
                    shown = string.Join("|", texts.Concat(checkout.Controls.Find("PaymentQrCard", true).Single().Controls.OfType<Label>().Select(l => l.Text)));
                    // Blocks the tick until the mark-paid request is posted, so the following
                    // check sees the payment.
                    Task.Run(() => new HttpClient().PostAsync("https://www.parking-service.example/__test/mark_paid?id=" + pending, null)).Wait();
                }
                pending = checkout.Attempt.Id;
                check.PerformClick();
            });
            Assert.True(keptWhileUnpaid);
            Assert.Contains("QR could not open. Install or update Microsoft Edge WebView2 Runtime", shown);
            Assert.Contains("QR unavailable", shown);
            Assert.StartsWith("Vehicle Out Successfully", done);
            // A completed OUT removes the saved attempt for the plate.
            Assert.False(PendingPayments.HasVehicle(plate));
        });

        [Fact]
        public void FastagVehicleCompletesOutThroughTheBanksStatusReply() => UiThread.Run(async () =>
        {
            // Fixed values are usable on every run because Park frees the plate before parking it
            // again.
            const string plate = "KA05MX4321", tag = "34161FA820328E4000000002";
            string booking = (string)Park(plate, "bike", tag)["booking_id"];
            await Search(plate);
            // The search is expected to fill the tag and preselect FASTag from the booking.
            Assert.Equal(tag, Find<TextBox>("txtTagId").Text);
            Assert.True(Find<RadioButton>("rBtnFastTag").Checked);
            Assert.StartsWith("Vehicle Out Successfully", await ConfirmOut("rBtnFastTag"));
            // The journal is keyed by booking id and must record the accepted debit with its
            // message id.
            FastagEntry entry = FastagJournal.Read(booking);
            Assert.Equal("accepted", entry.State);
            Assert.False(string.IsNullOrEmpty(entry.MessageId));
        });

        [Fact]
        public void TicketSerialFindsTheBookingAndPassClosesIt() => UiThread.Run(async () =>
        {
            string plate = Plate();
            // Searches by the serial_number from the IN reply instead of the plate.
            Assert.Equal("Vehicle found.", await Search((string)Park(plate, "car")["serial_number"]));
            Assert.Equal(plate, Find<TextBox>("txtVehicleNumber").Text);
            Assert.StartsWith("Vehicle Out Successfully", await ConfirmOut("rBtnStaff"));
        });
    }

    /// <summary>Rules the OUT payment paths rest on.</summary>
    [Collection("GlobalData")]
    public class VehicleOutRuleTests
    {
        /// <summary>
        /// Builds a reply for booking 1001, vendor 7 and a fixed plate and tag; accepted sets both
        /// accepted and can_complete_out, and pendingOut sets can_complete_pending_out.
        /// </summary>
        static FastagStatusReply Reply(string response, bool accepted, bool pendingOut = false) => FastagStatusReply.Parse(JsonConvert.SerializeObject(new
        {
            error_code = 200, booking_id = "1001", vendor_id = "7", vehicle_number = "KA05MX4321", tagId = "34161FA820328E4000000002", message_id = "m-1",
            vehicle_status = "In", response, status_code = "0", accepted, can_complete_out = accepted, can_complete_pending_out = pendingOut,
        }));

        [Fact]
        public void FastagStatusReplyCompletesOnlyThisBookingsAcceptedDebit()
        {
            var accepted = Reply("accepted", true);
            // The plate and tag match after trimming and ignoring case.
            Assert.True(accepted.CanComplete("1001", "7", " ka05mx4321 ", "34161fa820328e4000000002"));
            // A different booking, a plate one character off, or an empty tag all refuse
            // completion.
            Assert.False(accepted.CanComplete("1002", "7", "KA05MX4321", "34161FA820328E4000000002"));
            Assert.False(accepted.CanComplete("1001", "7", "KA05MX4322", "34161FA820328E4000000002"));
            Assert.False(accepted.CanComplete("1001", "7", "KA05MX4321", ""));
            Assert.False(FastagFollowUp.Pending(accepted));
            // A processing reply with a pending-out flag cannot complete but may exit pending, and
            // it keeps follow-up polling alive.
            var processing = Reply("Processing", false, true);
            Assert.False(processing.CanComplete("1001", "7", "KA05MX4321", "34161FA820328E4000000002"));
            Assert.True(processing.CanExitPending("1001", "7", "KA05MX4321", "34161FA820328E4000000002"));
            Assert.True(FastagFollowUp.Pending(processing));
            Assert.False(Reply("Processing", false).CanExitPending("1001", "7", "KA05MX4321", "34161FA820328E4000000002"));
            // A body that is not JSON parses to null.
            Assert.Null(FastagStatusReply.Parse("<html>"));
        }

        [Fact]
        public void FastagFollowUpPollsEveryThreeSecondsForThreeMinutes()
        {
            var followUp = new FastagFollowUp();
            var start = new DateTime(2030, 1, 1, 10, 0, 0);
            followUp.Schedule("1001|tag", start, true);
            // A poll scheduled at the start is due from 3 seconds, not at 2, and only for its own
            // key.
            Assert.False(followUp.Due("1001|tag", start.AddSeconds(2)));
            Assert.True(followUp.Due("1001|tag", start.AddSeconds(3)));
            Assert.False(followUp.Due("1002|tag", start.AddSeconds(3)));
            // Automatic reschedules keep the first deadline; a manual check restarts it.
            followUp.Schedule("1001|tag", start.AddMinutes(2), false);
            Assert.True(followUp.Expired(start.AddMinutes(3)));
            // True restarts the deadline at the 3-minute mark, so it has not expired 2 minutes
            // later.
            followUp.Schedule("1001|tag", start.AddMinutes(3), true);
            Assert.False(followUp.Expired(start.AddMinutes(5)));
            followUp.Stop();
            // After Stop nothing is due.
            Assert.False(followUp.Due("1001|tag", start.AddMinutes(4)));
        }

        [Fact]
        public void FastagJournalKeepsOneRequestPerBookingUntilArchived()
        {
            FastagJournal.Folder = Path.Combine(Path.GetTempPath(), "vdx-fastag-" + Guid.NewGuid().ToString("N"));
            var entry = FastagJournal.Begin("1001", "TAG1");
            // A second Begin for the same booking fails because its entry already exists.
            Assert.ThrowsAny<IOException>(() => FastagJournal.Begin("1001", "TAG1"));
            Assert.Equal("request_pending", FastagJournal.Read("1001").State);
            // Archiving an unsent request frees the booking, so Read returns null and Begin
            // succeeds again.
            FastagJournal.ArchiveUnsent(entry);
            Assert.Null(FastagJournal.Read("1001"));
            entry = FastagJournal.Begin("1001", "TAG1");
            entry.State = "accepted"; FastagJournal.Save(entry);
            // Once the state is accepted, archiving as unsent is refused.
            Assert.Throws<InvalidOperationException>(() => FastagJournal.ArchiveUnsent(FastagJournal.Read("1001")));
            // An id containing a path segment is rejected before any file is read.
            Assert.Throws<InvalidOperationException>(() => FastagJournal.Read("../1001"));
        }

        [Fact]
        public void TicketSerialMustComeBackAsAnActiveBookingWithTheSameSerial()
        {
            // All zeros and a plate are both rejected as serials.
            Assert.Null(EntryTicket.Serial("000"));
            Assert.Null(EntryTicket.Serial("KA01AB1234"));
            var booking = JObject.Parse("{serial_number:'17',vehicle_status:'In',booking_id:'1001',vehicle_number:'KA01AB1234',vehicle_type:'car',total_parking_price:40,due_parking_price:40}");
            // The serial is trimmed before it is compared.
            Assert.True(EntryTicket.ActiveBooking(" 17 ", booking));
            Assert.False(EntryTicket.ActiveBooking("18", booking));
            // A due amount above the total price (41 against 40) rejects the booking.
            booking["due_parking_price"] = 41;
            Assert.False(EntryTicket.ActiveBooking("17", booking));
            // Even with nothing due, a booking whose status is Out is rejected.
            booking["due_parking_price"] = 0; booking["vehicle_status"] = "Out";
            Assert.False(EntryTicket.ActiveBooking("17", booking));
        }

        [Fact]
        public void CashQuestionIsAskedOnlyForCashDueAndOnlyYesCollects()
        {
            string asked = null;
            // answer returns a stub that records the question and replies with the given result.
            Func<string, DialogResult> answer(DialogResult result) => question => { asked = question; return result; };
            // A non-cash payment or zero due returns true without asking anything.
            Assert.True(CashCollection.Confirm(null, "KA01AB1234", "Fastag", "40", answer(DialogResult.No)));
            Assert.True(CashCollection.Confirm(null, "KA01AB1234", "Cash", "0", answer(DialogResult.No)));
            Assert.Null(asked);
            Assert.False(CashCollection.Confirm(null, "KA01AB1234", "Cash", "40", answer(DialogResult.No)));
            Assert.Contains("Cash to collect: ₹40", asked);
            // The payment type matches case-insensitively, and only Yes returns true.
            Assert.True(CashCollection.Confirm(null, "KA01AB1234", "cash", "40", answer(DialogResult.Yes)));
            // An empty amount throws instead of being treated as zero.
            Assert.Throws<InvalidOperationException>(() => CashCollection.Confirm(null, "KA01AB1234", "Cash", "", answer(DialogResult.Yes)));
        }

        [Fact]
        public void SavedUpiAttemptIsReusedPerPlateAndBlocksAnotherBooking()
        {
            PendingPayments.Folder = Path.Combine(Path.GetTempPath(), "vdx-upi-" + Guid.NewGuid().ToString("N"));
            GlobalData.VendorId = 7; GlobalData.StaffId = 22;
            try
            {
                var first = PendingPayments.GetOrCreate(new DrabeVio.RequestModals.RM_VehicleOut { vehicle_number = "KA01AB1234", booking_id = "1001", amount = "40" }, new System.Collections.Generic.Dictionary<string, string>());
                // The attempt's id doubles as the transaction id of its OUT request.
                Assert.Equal(first.Id, first.Out.transaction_id);
                // The same booking under a differently spaced and cased plate returns the same
                // saved attempt.
                Assert.Equal(first.Id, PendingPayments.GetOrCreate(new DrabeVio.RequestModals.RM_VehicleOut { vehicle_number = "ka01 ab1234", booking_id = "1001" }, new System.Collections.Generic.Dictionary<string, string>()).Id);
                // The same plate with a different booking is refused while an attempt is saved.
                Assert.Throws<InvalidOperationException>(() => PendingPayments.GetOrCreate(new DrabeVio.RequestModals.RM_VehicleOut { vehicle_number = "KA01AB1234", booking_id = "1002" }, new System.Collections.Generic.Dictionary<string, string>()));
                Assert.True(PendingPayments.HasVehicle("KA01 AB1234"));
                // Never sent to the provider: reconciling drops it without a network call.
                Assert.Null(PendingPayments.ReconcileVehicle("KA01AB1234").Result);
                Assert.False(PendingPayments.HasVehicle("KA01AB1234"));
            }
            finally { Login.Clear(); }
        }
    }
}
