/*
 * Looks up an open parking booking from a typed plate, ticket digits, an ANPR plate or an OUT-lane
 * RFID tag read, shows its amounts, collects the due amount and records the exit. Lookups all go
 * through FindVehicle, which uses a version counter to drop late replies; FindByTag first asks the
 * bank which plate the tag belongs to and then calls FindVehicle. VehicleOut branches on the
 * selected payment button. UPI goes through a saved payment attempt and a checkout dialog, FASTag
 * through a journaled debit request and status polling, and Cash or Staff through a confirmation
 * and then CompleteOut. Each successful path ends in Finish, and the outBusy flag set by SetBusy
 * keeps these flows from overlapping.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using ValreDex.Hardware;
using ValreDex.Properties;
using ValreDex.Payments;
using ValreDex.Utils;
using DrabeVio.ResponseModals.GetVehicleDetails;
using DrabeVio.Utils;
using RequestModals = DrabeVio.RequestModals;

namespace DrabeVio.Screens
{
    /// <summary>
    /// Vehicle OUT page: finds the open booking by plate, ticket serial or FASTag, collects by
    /// Cash, UPI, FASTag or Pass and records the exit.
    /// </summary>
    public class UC_VehicleOut : UserControl
    {
        /// <summary>
        /// Lookup and exit recording use the first backend; tag lookup, debit request and debit
        /// status use the second.
        /// </summary>
        const string DetailUrl = "https://api.backend-one.example/staff/api/vehicle_detail.php";
        const string OutUrl = "https://api.backend-one.example/staff/api/vehicle_out.php";
        const string BankUrl = "https://api.backend-two.example/staff/api/vehicleInSync.php";
        const string FastagPayUrl = "https://api.backend-two.example/staff/api/fastag_pay.php";
        const string FastagStatusUrl = "https://api.backend-two.example/staff/api/fastag_status.php";
        /// <summary>
        /// The booking now on screen, or null when none is loaded. VehicleOut checks it, but
        /// BuildOut, ExitSlip and FastagOut read it directly, so they run only after that check.
        /// </summary>
        VehicleDetail detail;
        /// <summary>
        /// tagSignature comes with the RFID read and goes out with FASTag debits and exits.
        /// tagPlate is the plate the current tag was resolved to. The two scope fields are captured
        /// when an OUT starts, and automaticReadScope when ANPR fills the search box.
        /// </summary>
        string tagSignature = "", searchedText, tagPlate, photo, barrierScope, automaticScope, automaticReadScope;
        DateTime lookupUtc;
        /// <summary>
        /// lookupVersion rises on every lookup, on hide and in ClearAll, so an older reply no
        /// longer matches. automaticSaved is bumped only by Finish, which lets the automatic save
        /// delegate tell whether an exit was recorded.
        /// </summary>
        int lookupVersion, automaticSaved;
        /// <summary>
        /// outBusy blocks overlapping lookups and exits. tagLookup is true while FindByTag runs.
        /// tagRefused holds the bank's refusal to debit the current tag.
        /// </summary>
        bool outBusy, tagLookup, tagRefused;
        VehicleDetection detection;
        AutoParkingController automaticParking;
        /// <summary>
        /// followUp holds the booking/tag scope and timing of a pending FASTag status poll.
        /// lastOutReceipt keeps the last exit slip per vendor and staff member for reprinting.
        /// </summary>
        readonly FastagFollowUp followUp = new FastagFollowUp();
        readonly ReceiptCopy lastOutReceipt = new ReceiptCopy();
        private IContainer components;
        private Panel panelMain;
        private TextBox txtSearch;
        private TextBox txtVehicleNumber;
        private TextBox txtParkingType;
        private TextBox txtOutTime;
        private TextBox txtVehicleInBy;
        private TextBox txtTagId;
        private TextBox txtMobileNumber;
        private TextBox txtVehicleType;
        private Button btnOutDetails;
        private Button btnScanAgain;
        private ComboBox ddnType;
        private TextBox txtTotalParkingAmount;
        private TextBox txtAdvanceParkingAmount;
        private TextBox txtDueParkingAmount;
        private TextBox txtInTime;
        private TextBox txtSerialNumber;
        private TextBox txtCompanyName;
        private Label lblTagStatus;
        private RadioButton rBtnCash;
        private RadioButton rBtnUPI;
        private RadioButton rBtnFastTag;
        private RadioButton rBtnStaff;
        private Button btnVehicleOut;
        private Button btnOpenDoor;
        private Button btnPrint;
        private Button btnRefresh;
        private PictureBox picBoxSignal;
        private Label lblMessage;
        private PictureBox imgLoader;
        /// <summary>
        /// Ticks once a second (see InitializeComponent) for the whole life of the page and drives
        /// the FASTag follow-up polling.
        /// </summary>
        private System.Windows.Forms.Timer fastagTimer;

        public UC_VehicleOut()
        {
            // Must run first: every handler and callback wired below reads these controls.
            InitializeComponent();
            txtTagId.ReadOnly = true; txtTagId.AccessibleDescription = "Read from the OUT lane RFID reader or the booking. Read-only; can be copied.";
            // Hiding the page discards any lookup still in flight.
            VisibleChanged += (s, e) => { if (!Visible) lookupVersion++; };
            // A tag read is ignored while an exit runs, when FastagScanPolicy rejects the EPC, or
            // when detection does not accept an RFID result now. FindByTag is not awaited; it
            // catches its own exceptions and shows them in the message label.
            RfidReaders.Bind(this, "OUT", tag =>
            {
                if (outBusy || !FastagScanPolicy.IsCandidate(tag.EPC)) return;
                if (detection == null || !detection.Rfid()) return;
                // The signature is stored before the lookup. FindByTag sets tagPlate to the bank's
                // plate, so ShowDetail keeps this signature for the later FASTag debit.
                tagSignature = tag.Signature ?? "";
                var ignored = FindByTag(tag.EPC);
            });
            DesktopLayout.Parking(this, true);
            // Detection sees the page as busy during an exit or a tag lookup, reads the current
            // search text, and hands over a recognised plate through the last callback.
            detection = new VehicleDetection(this, () => outBusy || tagLookup, () => txtSearch.Text, plate =>
            {
                // The account scope is noted at the ANPR read. AutomaticSnapshot reports
                // LocalConfirmed only while the scope is still the same.
                txtSearch.Text = plate; automaticReadScope = AutoParkingController.Scope();
                lblMessage.Text = "ANPR number filled · loading vehicle details.";
                var ignored = FindVehicle(plate);
            });
            // As on the IN page, the save delegate reports success by watching automaticSaved.
            automaticParking = new AutoParkingController(this, AutomaticSnapshot, async () => { int before = automaticSaved; await VehicleOut(); return automaticSaved != before; }, null, () => lblMessage.Text, null, message =>
            {
                // Messages from automatic parking always switch the signal to red.
                lblMessage.Text = message;
                showSignal(0);
            });
            picBoxSignal.Image = Resources.signal_red;
            // FASTag stays disabled until ShowDetail sees a usable tag. Cash is the default
            // method, and the type list only shows the booking's own parking type.
            rBtnFastTag.Enabled = false;
            rBtnCash.Checked = true;
            ddnType.DropDownStyle = ComboBoxStyle.DropDownList;
            ddnType.Enabled = false;
            fastagTimer.Start();
        }

        /// <summary>
        /// Looks up the open booking. Digits alone are a ticket serial and must come back as an
        /// active booking with the same serial; anything else is a plate. A reply that arrives after
        /// a newer search, a Rescan or another sign-in is dropped.
        /// </summary>
        async Task<bool> FindVehicle(string input)
        {
            if (outBusy) return false;
            // A null serial means the input is not ticket digits and is treated as a plate
            // instead.
            string serial = EntryTicket.Serial(input), plate = null;
            // Version, staff and vendor are captured before the await so the reply can be checked
            // against them afterwards.
            int version = ++lookupVersion, staff = GlobalData.StaffId, vendor = GlobalData.VendorId;
            // The old booking is cleared before the request so it cannot be paid while a new
            // lookup is in flight.
            ClearDetails();
            try
            {
                // The plate is normalised by PaymentRules; anything it throws lands in the catch
                // below as the message.
                if (serial == null) plate = PaymentRules.Vehicle(input);
                // Records what was searched so txtSearch_TextChanged can clear the details once
                // the operator edits the text.
                searchedText = txtSearch.Text;
                imgLoader.Visible = true;
                RequestModals.RM_VehicleDetail request = new RequestModals.RM_VehicleDetail { staff_id = Convert.ToString(staff), vendor_id = Convert.ToString(vendor), vehicle_number = plate, serial_number = serial };
                RestClient restClient = new RestClient(DetailUrl, HttpVerb.GET);
                string json = await Task.Run(() => restClient.MakeJsonRequest(request));
                // For example, a search for plate A gets version 1 and a search for B gets version
                // 2. When A's reply arrives, 1 no longer equals 2 and it is dropped. The same
                // happens after a sign-in change or disposal.
                if (IsDisposed || version != lookupVersion || staff != GlobalData.StaffId || vendor != GlobalData.VendorId) return false;
                // An empty reply is treated as a transport failure; LastFailure is shown when the
                // client set it.
                if (json == "") { lblMessage.Text = restClient.LastFailure ?? "Vehicle details unavailable."; return false; }
                JObject reply = JObject.Parse(json);
                Root model = reply.ToObject<Root>();
                VehicleDetail found = model?.response?.vehicle_detail;
                // Success needs both error_code 200 and a vehicle_detail object; otherwise the
                // server's message or a generic text is shown.
                if (model?.response?.error_code != 200 || found == null) { lblMessage.Text = model?.response?.message ?? "Vehicle details unavailable."; return false; }
                // For a ticket serial, the raw JSON detail is checked by
                // EntryTicket.ActiveBooking. For a plate, vehicle_status must be "In" in any
                // letter case.
                if (serial != null ? !EntryTicket.ActiveBooking(serial, reply["response"]["vehicle_detail"] as JObject) : !string.Equals(found.vehicle_status, "In", StringComparison.OrdinalIgnoreCase))
                { lblMessage.Text = "No active IN booking for this " + (serial != null ? "ticket." : "vehicle."); return false; }
                ShowDetail(found, model.response.message);
                return true;
            }
            catch (Exception ex) { if (!IsDisposed) lblMessage.Text = ex.Message; return false; }
            finally { if (!IsDisposed) imgLoader.Visible = false; }
        }

        void ShowDetail(VehicleDetail found, string message)
        {
            // lookupUtc stamps when this booking was loaded, and AutomaticSnapshot reports it.
            detail = found; lookupUtc = DateTime.UtcNow;
            txtVehicleNumber.Text = found.vehicle_number;
            txtMobileNumber.Text = found.mobile_number ?? "";
            txtVehicleType.Text = found.vehicle_type;
            // ClearDetails empties the list first, so the booking's parking type is always the
            // single, selected item.
            if (!string.IsNullOrWhiteSpace(found.parking_type)) { ddnType.Items.Add(found.parking_type); ddnType.SelectedIndex = 0; }
            // Invariant "0.##" drops trailing zeros: 40 shows as "40" and 12.5 as "12.5", whatever
            // the machine's culture.
            txtTotalParkingAmount.Text = found.total_parking_price.ToString("0.##", CultureInfo.InvariantCulture);
            // previous_paid arrives as text and is shown unchanged; a blank value shows as "0".
            txtAdvanceParkingAmount.Text = string.IsNullOrWhiteSpace(found.previous_paid) ? "0" : found.previous_paid;
            txtDueParkingAmount.Text = found.due_parking_price.ToString("0.##", CultureInfo.InvariantCulture);
            txtInTime.Text = found.vehicle_in_date_time ?? "";
            txtSerialNumber.Text = found.serial_number ?? "";
            txtCompanyName.Text = found.pass_details == null ? "" : found.pass_details.company_name + " · Pass " + found.pass_details.id;
            // A tag read for another vehicle is dropped; the booking's own tag is used instead.
            if (tagPlate != found.vehicle_number) { tagSignature = lblTagStatus.Text = ""; tagRefused = false; txtTagId.Text = found.tagId ?? ""; tagPlate = found.vehicle_number; }
            // Example: the bank resolved tag E1 to plate X and the booking is for X, so E1, its
            // signature and its status stay. If the booking were for Y, E1 is dropped and the
            // booking's tagId is shown. FASTag is enabled only when some tag is known and the bank
            // has not refused it.
            rBtnFastTag.Enabled = txtTagId.Text != "" && !tagRefused;
            // The tag payment option is chosen only for a usable tag with an amount due.
            if (rBtnFastTag.Enabled && found.due_parking_price > 0) rBtnFastTag.Checked = true; else rBtnCash.Checked = true;
            lblMessage.Text = message;
            // A saved UPI attempt overrides the choice above, so the operator resumes that payment
            // instead of collecting again.
            if (PendingPayments.HasVehicle(found.vehicle_number))
            {
                rBtnUPI.Checked = true;
                lblMessage.Text = "A UPI payment is saved for this vehicle. Confirm OUT with UPI to check it; do not collect again.";
            }
            showSignal(1);
        }

        /// <summary>
        /// Reads the tag with the bank for its plate and status, then looks up that plate's
        /// booking. The FASTag option follows the bank's debit decision.
        /// </summary>
        async Task FindByTag(string epc)
        {
            // found is reported to detection in the finally block, so a failed tag lookup also
            // reports false.
            bool found = false;
            // While this is true, detection's busy check holds off ANPR lookups that would race
            // this one.
            tagLookup = true;
            try
            {
                // A new tag may belong to another booking, so any pending status poll for the
                // previous one stops.
                followUp.Stop();
                ClearDetails();
                // txtTagId now holds this EPC and serves as the staleness check after the await.
                // tagPlate is cleared until the bank names the plate.
                txtTagId.Text = epc; lblTagStatus.Text = ""; tagPlate = null;
                lblMessage.Text = "Reading FASTag with bank…";
                var request = new { vendor_id = Convert.ToString(GlobalData.VendorId), staff_id = Convert.ToString(GlobalData.StaffId), tag_id = epc };
                RestClient restClient = new RestClient(BankUrl, HttpVerb.GET);
                string json = await Task.Run(() => restClient.MakeJsonRequest(request));
                // If another tag read replaced the EPC during the request, this reply belongs to
                // the old tag and is dropped.
                if (IsDisposed || txtTagId.Text != epc) return;
                var data = JsonConvert.DeserializeObject<ValreDex.ResponseModals.VehicleDetailByTag.VehicleDetailByTagResponse>(json)?.response?.data;
                if (string.IsNullOrWhiteSpace(data?.vehicle_number)) { lblMessage.Text = "No vehicle for this FASTag. Search the plate or ticket."; return; }
                TagPaymentStatus status = TagPaymentStatus.Read(data);
                // The refusal is kept in tagRefused, which ShowDetail reads to keep the FASTag
                // option disabled.
                lblTagStatus.Text = status.Display; tagRefused = !status.DebitAllowed;
                // tagPlate is set before FindVehicle, so ShowDetail sees a matching plate and
                // keeps this tag and signature.
                tagPlate = data.vehicle_number;
                txtSearch.Text = data.vehicle_number;
                found = await FindVehicle(data.vehicle_number);
            }
            catch (Exception ex) { if (!IsDisposed) lblMessage.Text = ex.Message; }
            finally { tagLookup = false; detection?.RfidResult(found); }
        }

        /// <summary>
        /// Collects by the chosen method and records the exit. Both Confirm OUT and automatic exit
        /// call it; scopes are captured at the press so a later account change holds the barrier.
        /// </summary>
        async Task VehicleOut()
        {
            // The detail check below does not set busy, so a missing booking only shows a message.
            if (outBusy) return;
            if (detail == null) { lblMessage.Text = "Get the vehicle details before Vehicle OUT."; return; }
            // Busy is set before the first await so a second press or timer tick cannot start
            // another exit.
            SetBusy(true);
            // The barrier and automatic scopes are fixed at the press, and Finish uses these
            // values even if the account changes mid-payment.
            barrierScope = BarrierControl.Scope; automaticScope = AutoParkingController.Scope();
            // Maps the checked radio button to the server's payment type; with none checked the
            // type is an empty string.
            string payType = rBtnCash.Checked ? "Cash" : rBtnUPI.Checked ? "Upi" : rBtnFastTag.Checked ? "Fastag" : rBtnStaff.Checked ? "Staff" : "";
            // The due amount is read at the press, so the amount sent is the one the operator saw.
            string due = txtDueParkingAmount.Text, customer = null;
            bool saved = false;
            try
            {
                ParkingCameraPanel camera = ParkingCameraPanel.Find(this);
                // Without a camera panel, a null capture delegate is passed and the photo is left
                // to OptionalVehiclePhoto.
                photo = await OptionalVehiclePhoto.Capture(camera == null ? null : new Func<Task<string>>(camera.CaptureAsync));
                // UPI returns early; the finally block still clears busy, and no customer display
                // session was opened.
                if (payType == "Upi") { await UpiOut(due); return; }
                // A customer display session opens only for a FASTag debit with an amount due,
                // under a new 32-character id.
                if (payType == "Fastag" && detail.due_parking_price > 0)
                    CustomerDisplay.Begin(customer = Guid.NewGuid().ToString("N"), "fastag", detail.vehicle_number, due);
                // Staff exits are recorded with amount "0"; Cash and Staff both need
                // CashCollection to confirm first.
                if (payType == "Fastag") saved = await FastagOut(due);
                else if (CashCollection.Confirm(this, detail.vehicle_number, payType, due)) saved = await CompleteOut(payType, payType == "Staff" ? "0" : due, null, true);
                else lblMessage.Text = "Cash not collected · vehicle stays IN.";
            }
            catch (Exception ex) { if (!IsDisposed) lblMessage.Text = ex.Message; }
            finally
            {
                // On success the display shows the thank-you status; otherwise the session is
                // ended so the display does not keep the pending debit.
                if (customer != null) { if (saved) CustomerDisplay.Status(customer, "Payment received · Thank you!", true, 12); else CustomerDisplay.End(customer); }
                SetBusy(false);
            }
        }

        /// <summary>
        /// Reconciles any saved UPI attempt for the plate first: one still open is resumed without
        /// creating another payment. Otherwise a new attempt is saved before checkout opens.
        /// </summary>
        async Task UpiOut(string due)
        {
            string plate = detail.vehicle_number;
            // Reconciliation comes before anything else, so an open attempt for this plate is
            // reused rather than duplicated.
            PaymentAttempt attempt = await PendingPayments.ReconcileVehicle(plate);
            bool resume = attempt != null;
            if (!resume)
            {
                // The result is not used here. If the call throws, no attempt is saved and
                // VehicleOut shows the message.
                PaymentRules.Amount(due);
                // The attempt stores the OUT request and exit slip built now, so Finish can later
                // use exactly what was agreed.
                attempt = PendingPayments.GetOrCreate(BuildOut("Upi", due, null), ExitSlip("Upi", due));
                // The photo path is kept on the attempt so a resumed attempt can restore it at the
                // next line after checkout.
                attempt.PhotoPath = photo; PendingPayments.Save(attempt);
            }
            using (UpiPaymentForm checkout = resume ? new UpiPaymentForm(attempt, true) : new UpiPaymentForm(attempt))
            {
                // Finish runs only when the dialog returns OK together with a completed server
                // response.
                if (checkout.ShowDialog(this) == DialogResult.OK && checkout.CompletedResponse != null)
                {
                    photo = checkout.Attempt.PhotoPath;
                    await Finish(checkout.Attempt.Out, checkout.CompletedResponse, checkout.Attempt.PrintData, true);
                    return;
                }
            }
            // The message depends on whether the attempt is still pending after the dialog, and
            // quotes its reference when it is.
            if (!IsDisposed) lblMessage.Text = PendingPayments.HasVehicle(plate)
                ? "UPI payment pending · Reference " + attempt.Id + ". Confirm OUT with UPI to check it again; do not collect again."
                : "UPI payment not completed. Choose a payment method.";
        }

        /// <summary>
        /// One debit request per booking: the journal entry is written before the request, a
        /// refused request is archived so a later one may start, and OUT follows only the bank's
        /// status reply.
        /// </summary>
        async Task<bool> FastagOut(string due)
        {
            string booking = detail.booking_id, tag = txtTagId.Text.Trim();
            // The exception reaches VehicleOut's catch and is shown as the message; nothing is
            // recorded.
            if (tag == "") throw new InvalidOperationException("Read the vehicle's FASTag on the OUT lane first.");
            FastagEntry entry = FastagJournal.Read(booking);
            // An open journal entry for a different tag blocks a second debit on this booking;
            // tags compare case-insensitively.
            if (entry != null && !string.Equals(entry.Tag, tag, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("This booking has a FASTag request for another tag. Check FASTag before collecting again.");
            // A booking with nothing due and no journal entry exits as FASTag with amount "0" and
            // no bank request.
            if (entry == null && detail.due_parking_price == 0) return await CompleteOut("Fastag", "0", null, true);
            if (entry == null)
            {
                // The journal entry is written before the request, so a failed or lost reply still
                // leaves a record for the status check.
                entry = FastagJournal.Begin(booking, tag);
                lblMessage.Text = "Requesting FASTag debit…";
                RequestModals.RM_PayAsync request = new RequestModals.RM_PayAsync { staff_id = Convert.ToString(GlobalData.StaffId), vendor_id = Convert.ToString(GlobalData.VendorId), vehicle_number = detail.vehicle_number, mobile_number = detail.mobile_number, vehicle_type = detail.vehicle_type, vehicle_in_time = detail.vehicle_in_date_time, payment_type = "Fastag", amount = due, tagId = tag, tagSignature = tagSignature };
                RestClient restClient = new RestClient(FastagPayUrl, HttpVerb.GET);
                string json = await Task.Run(() => restClient.MakeJsonRequest(request));
                RequestModals.PayAsyncResponse debit = json == "" ? null : JsonConvert.DeserializeObject<RequestModals.PayAsyncResponse>(json);
                // Accepted debits mark the entry. A reply that is not accepted archives the entry
                // so a new request can start. No reply leaves the entry as it is.
                if (debit != null && FastagJournal.Accepted(debit.error_code, debit.response)) { entry.State = "accepted"; FastagJournal.Save(entry); }
                else if (debit != null) { FastagJournal.ArchiveUnsent(entry); lblMessage.Text = debit.message ?? "FASTag debit was not accepted. Choose another payment method."; return false; }
                // No reply at all leaves the request pending; only the status reply decides.
            }
            return await CheckFastag(true);
        }

        /// <summary>
        /// Asks the bank for this booking's debit status. A matching accepted reply completes OUT;
        /// a processing reply is polled again by the follow-up for up to three minutes.
        /// </summary>
        async Task<bool> CheckFastag(bool manual)
        {
            // Everything the reply is matched against is captured before the await, because the
            // fields may change during it.
            string booking = detail.booking_id, plate = detail.vehicle_number, tag = txtTagId.Text.Trim(), vendor = Convert.ToString(GlobalData.VendorId), scope = FastagScope();
            FastagEntry entry = FastagJournal.Read(booking);
            RestClient restClient = new RestClient(FastagStatusUrl, HttpVerb.GET);
            RequestModals.RM_FastagStatus request = new RequestModals.RM_FastagStatus { vendor_id = vendor, tagId = tag };
            string json = await Task.Run(() => restClient.MakeJsonRequest(request));
            // If the page was disposed or a different booking is now shown, the reply is ignored.
            if (IsDisposed || detail?.booking_id != booking) return false;
            FastagStatusReply reply = FastagStatusReply.Parse(json);
            // complete means the bank confirms the debit. CanExitPending allows OUT while the
            // debit is unconfirmed, and that exit is recorded with verified false.
            bool complete = reply != null && reply.CanComplete(booking, vendor, plate, tag);
            if (complete || reply != null && reply.CanExitPending(booking, vendor, plate, tag))
            {
                followUp.Stop();
                // The bank's message id is journaled before the exit is recorded and is also sent
                // as the transaction id.
                if (entry != null) { entry.MessageId = reply.message_id; if (complete) entry.State = "accepted"; FastagJournal.Save(entry); }
                bool saved = await CompleteOut("Fastag", txtDueParkingAmount.Text, reply.message_id, complete);
                // An exit saved without a confirmed debit is marked so the journal still shows the
                // debit as open.
                if (saved && !complete && entry != null) { entry.State = "out_saved_debit_pending"; FastagJournal.Save(entry); }
                return saved;
            }
            // A processing reply schedules the next poll for this booking and tag; manual says
            // whether an operator asked.
            if (FastagFollowUp.Pending(reply))
            {
                followUp.Schedule(scope, DateTime.UtcNow, manual);
                lblMessage.Text = "Bank confirmation pending · checking FASTag again.";
                return false;
            }
            followUp.Stop();
            // Falls back from the bank's message to the client's failure text, then to a generic
            // prompt.
            lblMessage.Text = reply?.message ?? restClient.LastFailure ?? "FASTag status unavailable. Press Check FASTag again.";
            return false;
        }

        /// <summary>
        /// Example: booking "B12" with tag "E200" gives "B12|E200". The follow-up polls only while
        /// this scope matches, and with no booking it is null.
        /// </summary>
        string FastagScope() { return detail == null ? null : detail.booking_id + "|" + txtTagId.Text.Trim(); }

        async void fastagTimer_Tick(object sender, EventArgs e)
        {
            // Nothing is polled without a scheduled follow-up or while another flow holds busy.
            if (followUp.Scope == null || outBusy) return;
            if (followUp.Expired(DateTime.UtcNow)) { followUp.Stop(); lblMessage.Text = "No bank confirmation in 3 minutes. Press Check FASTag, or choose another payment method."; return; }
            // Due gets the current scope, so a poll never runs for a booking or tag other than the
            // one scheduled.
            if (!followUp.Due(FastagScope(), DateTime.UtcNow)) return;
            SetBusy(true);
            // The same busy flag and scope capture as VehicleOut, because a successful poll
            // records the exit and opens the barrier.
            barrierScope = BarrierControl.Scope; automaticScope = AutoParkingController.Scope();
            try { await CheckFastag(false); }
            catch (Exception ex) { lblMessage.Text = ex.Message; }
            finally { SetBusy(false); }
        }

        async void btnRefresh_Click(object sender, EventArgs e)
        {
            // Manual status check, for example after the follow-up expired. It needs a loaded
            // booking and a tag.
            if (outBusy) return;
            if (detail == null || txtTagId.Text.Trim() == "") { lblMessage.Text = "Search the vehicle and read its FASTag first."; return; }
            SetBusy(true);
            barrierScope = BarrierControl.Scope; automaticScope = AutoParkingController.Scope();
            try { await CheckFastag(true); }
            catch (Exception ex) { lblMessage.Text = ex.Message; }
            finally { SetBusy(false); }
        }

        /// <summary>Sends vehicle_out.php for Cash, FASTag or Pass; only error_code 200 records the exit.</summary>
        async Task<bool> CompleteOut(string payType, string amount, string transaction, bool verified)
        {
            // The request and slip are built before the await, so later screen changes cannot
            // alter what was sent.
            RequestModals.RM_VehicleOut sent = BuildOut(payType, amount, transaction);
            Dictionary<string, string> slip = ExitSlip(payType, amount);
            lblMessage.Text = "Recording vehicle exit…";
            RestClient restClient = new RestClient(OutUrl, HttpVerb.GET);
            string json = await Task.Run(() => restClient.MakeJsonRequest(sent));
            RequestModals.CommonResponse reply = json == "" ? null : JsonConvert.DeserializeObject<RequestModals.CommonResponse>(json);
            // Anything but 200, including an empty or unparsed reply, leaves the vehicle IN and
            // shows red.
            if (reply?.response?.error_code != 200)
            {
                if (!IsDisposed) { lblMessage.Text = reply?.response?.message ?? restClient.LastFailure ?? "Exit response unavailable · check History before retrying."; showSignal(0); }
                return false;
            }
            await Finish(sent, reply, slip, verified);
            return true;
        }

        /// <summary>
        /// After a confirmed OUT: automatic journal, exit slip (kept for Print receipt), photo,
        /// receipt card, then the OUT barrier, whose result is appended to the message.
        /// </summary>
        async Task Finish(RequestModals.RM_VehicleOut sent, RequestModals.CommonResponse reply, Dictionary<string, string> slip, bool verified)
        {
            // The automatic save delegate compares this counter before and after to see that an
            // exit was recorded.
            automaticSaved++;
            AutoParkingController.RecordSaved(automaticScope, "OUT", sent.vehicle_number, sent.booking_id);
            // Works on a copy, so the caller's dictionary, such as a UPI attempt's PrintData, is
            // left unchanged.
            slip = new Dictionary<string, string>(slip);
            slip["transaction_id"] = sent.transaction_id ?? "";
            // Times on the slip come from the server's epochs, not the local clock.
            ServerBookingTime.Apply(slip, reply.response.vehicle_in_epoch, reply.response.vehicle_out_epoch, "Out");
            string receiptResult;
            // The slip is stored for Print before printing; a failure in either gives the failure
            // text instead.
            try { lastOutReceipt.Save(slip, GlobalData.VendorId, GlobalData.StaffId); receiptResult = ValreDex.Utils.PrintReceipt.Send(slip); }
            catch (Exception exe) { receiptResult = ValreDex.Utils.PrintReceipt.Failure(exe); }
            bool photoQueued = PhotoQueue.Save(photo, sent.booking_id, "out");
            CustomerDisplay.Recorded("OUT", sent.vehicle_number, sent.vehicle_type);
            // The indexers need serial_number and out_time in the slip; in_time is optional.
            ParkingConfirmation.Show(this, ParkingConfirmation.Visit(ParkingConfirmation.Create("OUT", sent.vehicle_number, sent.vehicle_type, sent.amount, sent.payment_type, verified, sent.transaction_id, sent.booking_id), slip["serial_number"], slip.TryGetValue("in_time", out string arrival) ? arrival : null, slip["out_time"]));
            // The confirmation dialog may outlast the page, so nothing on the screen is touched
            // once it is disposed.
            if (IsDisposed) return;
            // Resets the page for the next vehicle, including the tag, search text and any
            // follow-up.
            ClearAll();
            btnPrint.Enabled = true;
            lblMessage.Text = reply.response.message + (photoQueued ? " Camera photo queued for upload." : "") + receiptResult;
            showSignal(1);
            // The barrier uses the scope captured when the OUT began, not the current one; its
            // result is appended once it returns.
            string barrierResult = await BarrierControl.AfterSave(this, barrierScope, "OUT", sent.booking_id, verified);
            if (!IsDisposed) lblMessage.Text += " " + barrierResult;
        }

        RequestModals.RM_VehicleOut BuildOut(string payType, string amount, string transaction)
        {
            // Tag id and signature go out only for FASTag. The amount fields are copied from the
            // displayed text.
            return new RequestModals.RM_VehicleOut
            {
                staff_id = Convert.ToString(GlobalData.StaffId), vendor_id = Convert.ToString(GlobalData.VendorId),
                vehicle_number = detail.vehicle_number, mobile_number = detail.mobile_number, vehicle_type = detail.vehicle_type,
                vehicle_in_time = detail.vehicle_in_date_time, transaction_id = transaction, payment_type = payType, amount = amount,
                tagId = payType == "Fastag" ? txtTagId.Text.Trim() : null, tagSignature = payType == "Fastag" ? tagSignature : null,
                total_parking_amount = txtTotalParkingAmount.Text, adv_parking_amount = txtAdvanceParkingAmount.Text,
                due_parking_amount = txtDueParkingAmount.Text, parking_type = detail.parking_type, booking_id = detail.booking_id
            };
        }

        /// <summary>Exit slip keys read by PrintReceipt; the server times are added once OUT is saved.</summary>
        Dictionary<string, string> ExitSlip(string payType, string amount)
        {
            // Amounts are prefixed "Rs. ". collected_cash uses the amount passed in, so a Staff
            // exit shows "Rs. 0" next to the full due amount. Pass keys are null when the booking
            // has no pass.
            return new Dictionary<string, string>
            {
                ["slip_direction"] = "Out", ["booking_id"] = detail.booking_id, ["serial_number"] = detail.serial_number,
                ["vehicle_number"] = detail.vehicle_number + " - " + detail.vehicle_type, ["book_by"] = GlobalData.StaffName,
                ["status"] = "Out - " + payType, ["payType"] = payType, ["parking_type"] = detail.parking_type,
                ["advance_amount"] = "Rs. " + txtAdvanceParkingAmount.Text, ["due_amount"] = "Rs. " + txtDueParkingAmount.Text,
                ["collected_cash"] = "Rs. " + amount, ["pass_id"] = detail.pass_details?.id, ["company_name"] = detail.pass_details?.company_name
            };
        }

        AutoParkingSnapshot AutomaticSnapshot()
        {
            // The plate comes from the search box, which ANPR fills, not from the booking.
            string plate = txtSearch.Text;
            // Due and Fare are null with no booking loaded. PaymentPending flags a saved UPI
            // attempt so automatic exit does not collect again.
            return new AutoParkingSnapshot { Lane = "OUT", SourceLane = detection?.LocalReadLane, Plate = plate, ReadKey = detection?.LocalReadKey, ReadUtc = detection?.LocalReadUtc ?? DateTime.MinValue,
                LocalConfirmed = !string.IsNullOrEmpty(detection?.LocalReadKey) && automaticReadScope == AutoParkingController.Scope(), Visible = Visible, Busy = outBusy,
                VehicleType = detail?.vehicle_type, BookingType = detail?.parking_type, BookingId = detail?.booking_id, LookupPlate = detail?.vehicle_number, LookupUtc = lookupUtc,
                Due = detail == null ? null : txtDueParkingAmount.Text, Fare = detail == null ? null : txtTotalParkingAmount.Text, CashSelected = rBtnCash.Checked, Admin = rBtnStaff.Checked,
                PaymentPending = !string.IsNullOrWhiteSpace(plate) && PendingPayments.HasVehicle(plate) };
        }

        void SetBusy(bool busy)
        {
            outBusy = busy;
            // Open Door and Print stay usable while busy.
            btnVehicleOut.Enabled = btnOutDetails.Enabled = btnRefresh.Enabled = btnScanAgain.Enabled = !busy;
        }

        /// <summary>Clears the booking shown; the search text and the tag stay.</summary>
        void ClearDetails()
        {
            detail = null; searchedText = null;
            // Only the booking fields are emptied; the search box and tag fields stay for the next
            // lookup.
            foreach (TextBox field in new[] { txtVehicleNumber, txtMobileNumber, txtVehicleType, txtTotalParkingAmount, txtAdvanceParkingAmount, txtDueParkingAmount, txtInTime, txtSerialNumber, txtCompanyName })
                field.Text = "";
            ddnType.Items.Clear();
            lblMessage.Text = "";
            // The method resets to Cash with the signal red until a booking is shown.
            rBtnCash.Checked = true;
            showSignal(0);
        }

        /// <summary>Rescan: also forgets the tag, the search text and any FASTag follow-up.</summary>
        void ClearAll()
        {
            // Bumping the version drops any lookup still in flight.
            lookupVersion++;
            followUp.Stop();
            ClearDetails();
            txtSearch.Text = txtTagId.Text = lblTagStatus.Text = tagSignature = "";
            tagPlate = null; tagRefused = false;
            // With the tag gone, FASTag cannot be chosen until a new tag or a booking with a tagId
            // is shown.
            rBtnFastTag.Enabled = false;
            detection?.Reset();
        }

        void showSignal(int typ)
        {
            // 0 shows red; any other value shows green.
            picBoxSignal.Image = typ == 0 ? Resources.signal_red : Resources.signal_green;
        }

        private async void btnOutDetails_Click(object sender, EventArgs e)
        {
            // A manual search cancels an automatic exit in progress so the two do not run
            // together.
            automaticParking?.CancelCurrent();
            await FindVehicle(txtSearch.Text);
        }

        private async void txtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Ticket scanners end the code with Enter.
            if (e.KeyCode != Keys.Enter) return;
            // Keeps Enter from reaching the text box as a keystroke.
            e.SuppressKeyPress = true;
            await FindVehicle(txtSearch.Text);
        }

        private void txtSearch_TextChanged(object sender, EventArgs e)
        {
            detection?.ManualEdit();
            // Example: after searching "KA01", typing "KA012" differs from the searched text and
            // clears the booking. Text set while no booking is loaded clears nothing.
            if (detail != null && txtSearch.Text != searchedText) ClearDetails();
        }

        private async void btnVehicleOut_Click(object sender, EventArgs e)
        {
            // The press takes over from any automatic exit attempt.
            automaticParking?.CancelCurrent();
            await VehicleOut();
        }

        private void btnScanAgain_Click(object sender, EventArgs e)
        {
            // A rescan is ignored while an exit is running.
            if (!outBusy) ClearAll();
        }

        private async void btnOpenDoor_Click(object sender, EventArgs e)
        {
            if (!btnOpenDoor.Enabled) return;
            // The button stays disabled while the barrier call runs, which blocks double presses.
            btnOpenDoor.Enabled = false;
            try { lblMessage.Text = await BarrierControl.Manual(this, "OUT"); }
            finally { if (!IsDisposed) btnOpenDoor.Enabled = true; }
        }

        /// <summary>Reprints the last exit slip of this staff member.</summary>
        private void btnPrint_Click(object sender, EventArgs e)
        {
            // The copy is keyed by vendor and staff, so after a sign-in change only that person's
            // last slip is offered.
            Dictionary<string, string> receipt = lastOutReceipt.Read(GlobalData.VendorId, GlobalData.StaffId);
            if (receipt == null) { lblMessage.Text = "No receipt available. Search the booking in Vehicle history to reprint."; return; }
            try { lblMessage.Text = ValreDex.Utils.PrintReceipt.Send(receipt); }
            catch (Exception exe) { lblMessage.Text = ValreDex.Utils.PrintReceipt.Failure(exe); }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing components also disposes the timer created with it.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The Print button starts disabled until the first recorded exit. The timer interval is in
        /// milliseconds, and all event handlers are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            panelMain = new Panel();
            txtSearch = new TextBox { Name = "txtVehicleNumber1" };
            txtVehicleNumber = new TextBox { Name = "txtVehicleNumber", ReadOnly = true };
            txtParkingType = new TextBox { Name = "txtParkingType", ReadOnly = true };
            txtOutTime = new TextBox { Name = "txtOutTime", ReadOnly = true };
            txtVehicleInBy = new TextBox { Name = "txtVehicleInBy", ReadOnly = true };
            txtTagId = new TextBox { Name = "txtTagId" };
            txtMobileNumber = new TextBox { Name = "txtMobileNumber", ReadOnly = true };
            txtVehicleType = new TextBox { Name = "txtVehicleType", ReadOnly = true };
            btnOutDetails = new Button { Name = "btnOutDetails", Text = "Get Details" };
            btnScanAgain = new Button { Name = "btnScanAgain", Text = "NewScan" };
            ddnType = new ComboBox { Name = "ddnType" };
            txtTotalParkingAmount = new TextBox { Name = "txtTotalParkingAmount", ReadOnly = true };
            txtAdvanceParkingAmount = new TextBox { Name = "txtAdvanceParkingAmount", ReadOnly = true };
            txtDueParkingAmount = new TextBox { Name = "txtDueParkingAmount", ReadOnly = true };
            txtInTime = new TextBox { Name = "txtInTime", ReadOnly = true };
            txtSerialNumber = new TextBox { Name = "txtSerialNumer", ReadOnly = true };
            txtCompanyName = new TextBox { Name = "txtCompanyName", ReadOnly = true };
            lblTagStatus = new Label { Name = "lblTagStatus" };
            rBtnCash = new RadioButton { Name = "rBtnCash", Text = "Cash" };
            rBtnUPI = new RadioButton { Name = "rBtnUPI", Text = "UPI" };
            rBtnFastTag = new RadioButton { Name = "rBtnFastTag", Text = "Fast Tag" };
            rBtnStaff = new RadioButton { Name = "rBtnStaff", Text = "Staff" };
            btnVehicleOut = new Button { Name = "btnVehicleOut", Text = "Vehicle Out" };
            btnOpenDoor = new Button { Name = "btnOpenDoor", Text = "Open Door" };
            btnPrint = new Button { Name = "btnPrint", Text = "Print", Enabled = false };
            btnRefresh = new Button { Name = "btnRefresh", Text = "Refresh" };
            picBoxSignal = new PictureBox { Name = "picBoxSignal", TabStop = false };
            lblMessage = new Label { Name = "lblMessage", Text = "...", UseMnemonic = false };
            imgLoader = new PictureBox { Name = "imgLoader", Image = Resources.loading_gif, Size = new Size(150, 150), SizeMode = PictureBoxSizeMode.StretchImage, Visible = false, TabStop = false };
            fastagTimer = new System.Windows.Forms.Timer(components) { Interval = 1000 };
            panelMain.SuspendLayout();
            SuspendLayout();
            panelMain.Controls.AddRange(new Control[] { txtSearch, txtVehicleNumber, txtParkingType, txtOutTime, txtVehicleInBy, txtTagId, txtMobileNumber, txtVehicleType, btnOutDetails, btnScanAgain, ddnType,
                txtTotalParkingAmount, txtAdvanceParkingAmount, txtDueParkingAmount, txtInTime, txtSerialNumber, txtCompanyName, lblTagStatus, rBtnCash, rBtnUPI, rBtnFastTag, rBtnStaff,
                btnVehicleOut, btnOpenDoor, btnPrint, btnRefresh, picBoxSignal, lblMessage, imgLoader });
            panelMain.Dock = DockStyle.Fill;
            panelMain.Name = "panel1";
            btnOutDetails.Click += new EventHandler(btnOutDetails_Click);
            btnScanAgain.Click += new EventHandler(btnScanAgain_Click);
            btnVehicleOut.Click += new EventHandler(btnVehicleOut_Click);
            btnOpenDoor.Click += new EventHandler(btnOpenDoor_Click);
            btnPrint.Click += new EventHandler(btnPrint_Click);
            btnRefresh.Click += new EventHandler(btnRefresh_Click);
            txtSearch.KeyDown += new KeyEventHandler(txtSearch_KeyDown);
            txtSearch.TextChanged += new EventHandler(txtSearch_TextChanged);
            fastagTimer.Tick += new EventHandler(fastagTimer_Tick);
            // UC_VehicleOut
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(panelMain);
            Name = "UC_VehicleOut";
            Size = new Size(741, 535);
            panelMain.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
