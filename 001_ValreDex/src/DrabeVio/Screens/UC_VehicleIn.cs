/*
 * Records a vehicle entering the car park. Plates reach the form in four ways: typed by hand, read
 * by the camera through ReceiveAnpr and VehicleDetection, scanned from a QR code in
 * VehicleScanByCode, or read from RFID tags whose details are checked with the bank in
 * LookUpTagWithBank before they fill the form. VehicleIn checks the form and sends the entry
 * request; on success it prints a receipt, updates the customer display and runs the barrier step,
 * and AutoParkingController can call the same method through its callbacks. The flags
 * entrySaveBusy, inRequestBusy, tagLookupBusy and entryReady keep scans, lookups and saves from
 * overlapping. tagLookupVersion lets a late bank reply see that the form has moved on. Booking
 * types load from the server on first use, and an entry cannot be saved until they are present.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ValreDex.Hardware;
using ValreDex.Properties;
using ValreDex.Payments;
using ValreDex.Utils;
using DrabeVio.ResponseModals;
using DrabeVio.ResponseModals.GetVehicleDetails;
using DrabeVio.Utils;
using RequestModals = DrabeVio.RequestModals;

namespace DrabeVio.Screens
{
    public class UC_VehicleIn : UserControl
    {
        /// <summary>
        /// Handle returned by CustomerDisplay.Scan, kept so later calls update or cancel that same
        /// activity on the customer display; customerPlate is the plate the activity was started
        /// for.
        /// </summary>
        string customerActivity;
        string customerPlate;
        /// <summary>
        /// Server catalogue of allowed booking types. It stays null until a load succeeds, and
        /// VehicleIn refuses to save unless the selected booking type matches an entry in it.
        /// </summary>
        BookingTypeCatalog bookingTypes;
        /// <summary>
        /// The load currently running, shared by concurrent callers of LoadBookingTypes so only one
        /// request is in flight.
        /// </summary>
        Task bookingLoadTask;
        /// <summary>
        /// Booking type suggested by a tag or QR lookup; SelectBookingType prefers it over the
        /// catalogue default while it is set.
        /// </summary>
        string serverBookingType;
        VehicleDetection detection;
        AutoParkingController automaticParking;
        /// <summary>
        /// Goes up by one on each successful save; the automatic save callback compares it before
        /// and after VehicleIn to learn whether an entry was recorded.
        /// </summary>
        int automaticSaved;
        /// <summary>
        /// Scope current when the camera filled the plate; AutomaticSnapshot treats the read as
        /// locally confirmed only while this still equals the current scope.
        /// </summary>
        string automaticReadScope;
        /// <summary>
        /// Tag, vehicle and bank message ID from the last accepted bank reply. VehicleIn sends a
        /// tag entry only when the current tag and plate still match these and the message ID is
        /// present.
        /// </summary>
        string bankConfirmedTag;
        string bankConfirmedVehicle;
        string bankConfirmedMessage;
        /// <summary>
        /// True while a bank tag lookup runs; it blocks another lookup and feeds the busy checks
        /// used by detection and the automatic controller.
        /// </summary>
        bool inRequestBusy;
        private IContainer components;
        private Panel panelMain;
        private TextBox txtMobileNumber;
        private Label lblMobileNumber;
        private TextBox txtVehicleNumber;
        private Label lblVehicleNumber;
        private PictureBox imgVehicle;
        private Button btnImageCapture;
        private Button btnVehicleIn;
        private RadioButton rBtnUPI;
        private RadioButton rBtnCash;
        private TextBox txtAmount;
        private Label lblAmountCollect;
        private Label lblVehicleType;
        private Label lblBaseFare;
        private Label lblAmount;
        private Panel panelPayment;
        private CheckBox chkBaseFare;
        private PictureBox imgLoader;
        private Button btnGetDetail;
        private TextBox txtTagId;
        private Label lblTagId;
        private PictureBox picBoxSignal;
        private RadioButton rBtnFastTag;
        private Label lblTagStatus;
        public System.Windows.Forms.Timer rfidPollTimer;
        private Button btnPrint;
        private Label lblMessage;
        private Button btnScanAgain;
        private RadioButton rBtnStaff;
        private ComboBox ddnType;
        private Button btnOpenDoor;
        private Label lblVehicleNoByCamera;
        private ComboBox cmbVehicleType;
        /// <summary>
        /// Shows the plate being entered on the customer display. A trimmed plate under 6
        /// characters cancels any open activity. A new or changed plate starts a fresh Scan
        /// activity, and the same plate only refreshes that activity with the current tag status.
        /// Nothing happens while hidden, in preview mode, during a bank lookup or while an entry is
        /// being sent.
        /// </summary>
        void CustomerEntryPreview()
        {
            if (!Visible || GlobalData.PreviewOnly || inRequestBusy || !entryReady) return;
            string plate = txtVehicleNumber.Text.Trim();
            if (plate.Length < 6)
            {
                CustomerDisplay.CancelActivity(customerActivity); customerActivity = null; customerPlate = null; return;
            }
            // Null when no vehicle type is selected; the display then receives no type.
            string vehicle = (cmbVehicleType.SelectedItem as FareComboItem)?.VehicleType;
            // Example: the plate changes from ABC123 to ABC1234, so customerPlate no longer
            // matches and a new Scan activity replaces the stored handle.
            if (customerActivity == null || customerPlate != plate)
            {
                customerPlate = plate;
                customerActivity = CustomerDisplay.Scan("IN", plate, vehicle, "ready",
                    "Please confirm vehicle details with the operator", "", "");
                return;
            }
            CustomerDisplay.Activity(customerActivity, plate, vehicle, "ready",
                "Please confirm vehicle details with the operator", lblTagStatus.Text, TAGSTATUS == "Active" ? "ok" : "warn");
        }
        public Dictionary<string, List<FareInfo>> fare_info_price { get; set; }
        public string TAGSTATUS { get; set; }
        public string TAGSignature { get { return _TAGSignature; } set { _TAGSignature = value; } }
        public string fare_amount { get { return _fare_amount; } set { _fare_amount = value; } }
        List<string> arrCode = new List<string>();
        /// <summary>
        /// Maps a tag EPC to the local time it was last accepted. The reader callback and
        /// txtTagId_TextChanged ignore the same tag for 10 seconds after that time.
        /// ClearEntryFields, QR scans and a form reset empty it.
        /// </summary>
        public Dictionary<string, DateTime> code_time = new Dictionary<string, DateTime>();
        /// <summary>
        /// Receipt fields for the Print button, filled by a successful save or by getVehicleDetail;
        /// ClearEntryFields leaves them untouched so a reprint still works after the form is
        /// cleared.
        /// </summary>
        private Dictionary<string, string> _printData = new Dictionary<string, string>();
        /// <summary>
        /// Stored copy of the last saved IN receipt, keyed by vendor and staff; PrintReceipt falls
        /// back to it when _printData has no booking ID.
        /// </summary>
        readonly ReceiptCopy lastInReceipt = new ReceiptCopy();
        private string _TAGSignature = "";
        private string _fare_amount = "";
        /// <summary>
        /// False while an entry request is being sent; VehicleIn clears it before sending and
        /// SetEntrySaveBusy(false) sets it back.
        /// </summary>
        public bool entryReady = true;
        /// <summary>
        /// True for the whole save, including the barrier step, so tag reads, clears and lookups
        /// wait until the entry finishes.
        /// </summary>
        bool entrySaveBusy;
        /// <summary>
        /// Enabled state of each control that SetEntrySaveBusy disabled, so release puts back each
        /// control's earlier state instead of enabling everything.
        /// </summary>
        readonly Dictionary<System.Windows.Forms.Control, bool> entryControlStates = new Dictionary<System.Windows.Forms.Control, bool>();
        /// <summary>
        /// The tag of the last saved entry, the scope it was saved in, and a UTC deadline 10
        /// seconds after the save. Together they ignore re-reads of that tag while the vehicle is
        /// still near the reader.
        /// </summary>
        string completedTag;
        string completedEntryScope;
        DateTime completedTagUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Busy mode finds the named controls anywhere in the tree, records each one's Enabled
        /// value and then disables it; names that are not found are skipped. Release restores the
        /// recorded values, skips disposed controls and empties the map. The calls must come in
        /// pairs: a second busy call before release would record the already-disabled state.
        /// VehicleIn keeps them paired through its finally block.
        /// </summary>
        void SetEntrySaveBusy(bool busy)
        {
            entrySaveBusy = busy;
            entryReady = !busy;
            if (busy)
            {
                foreach (string name in new[] { "ParkingFields", "PaymentChoices", "btnVehicleIn", "btnImageCapture" })
                {
                    Control control = Controls.Find(name, true).FirstOrDefault();
                    if (control == null) continue;
                    entryControlStates[control] = control.Enabled;
                    control.Enabled = false;
                }
                return;
            }
            foreach (KeyValuePair<Control, bool> state in entryControlStates) if (!state.Key.IsDisposed) state.Key.Enabled = state.Value;
            entryControlStates.Clear();
        }
        /// <summary>
        /// True only when the tag matches the last saved tag (trimmed, case-insensitive), the scope
        /// has not changed and the deadline has not passed. Example: a save at 12:00:00 UTC ignores
        /// a re-read at 12:00:05; a read at 12:00:11 goes through.
        /// </summary>
        bool CompletedTagCoolingDown(string tag)
        {
            return !String.IsNullOrWhiteSpace(tag) && completedEntryScope == AutoParkingController.Scope()
                && String.Equals(completedTag, tag.Trim(), StringComparison.OrdinalIgnoreCase) && DateTime.UtcNow < completedTagUntilUtc;
        }
        /// <summary>
        /// Starts the 10-second cooldown for the saved tag. If a control named LastSavedEntry
        /// exists, it also writes a summary there, with the plate cut by Clean at 40 and the
        /// booking at 80. An empty formatted server time is shown as "Server time unavailable".
        /// </summary>
        void RecordCompletedEntry(string plate, string booking, string tag, long? serverEpoch)
        {
            completedEntryScope = AutoParkingController.Scope(); completedTag = (tag ?? "").Trim(); completedTagUntilUtc = DateTime.UtcNow.AddSeconds(10);
            Control marker = Controls.Find("LastSavedEntry", true).FirstOrDefault();
            if (marker != null)
                marker.Text = "Last saved IN: " + ParkingConfirmation.Clean(plate, 40) + " | Booking: " + ParkingConfirmation.Clean(booking, 80) + " | " + (ServerBookingTime.Format(serverEpoch) == "" ? "Server time unavailable" : ServerBookingTime.Format(serverEpoch));
        }
        /// <summary>
        /// The constructor wires the reader, camera and automatic-parking callbacks, then loads the
        /// vehicle-type list and sets up booking-type loading.
        /// </summary>
        public UC_VehicleIn()
        {
            InitializeComponent();
            txtTagId.ReadOnly = true; txtTagId.AccessibleDescription = "Read automatically from the RFID reader. Read-only; can be copied.";
            // Hiding the control raises tagLookupVersion, so a bank reply still in flight is
            // discarded, and cancels the customer display activity.
            VisibleChanged += (s,e)=>{ if(!Visible){tagLookupVersion++;CustomerDisplay.CancelActivity(customerActivity);customerActivity=null;}};
            RfidReaders.Bind(this, "IN", tag =>
            {
                // Reads are dropped while a save runs, during the post-save cooldown, when the EPC
                // fails the FASTag candidate check, when the same EPC was accepted in the last 10
                // seconds, or when detection refuses the read through Rfid().
                if (entrySaveBusy || CompletedTagCoolingDown(tag.EPC)) return;
                if (!FastagScanPolicy.IsCandidate(tag.EPC)) return;
                if (code_time.TryGetValue(tag.EPC, out DateTime seen) && seen.AddSeconds(10) > DateTime.Now) return;
                if (detection == null || !detection.Rfid()) return;
                TAGSignature = tag.Signature;
                // Setting identical text raises no TextChanged. Clearing first makes a repeat of
                // the same EPC still fire the event that starts the bank lookup.
                if (txtTagId.Text == tag.EPC) txtTagId.Text = "";
                txtTagId.Text = tag.EPC;
            });
            DesktopLayout.Parking(this, false);
            // VehicleDetection gets a busy check, a way to read the current plate, and a handler
            // for a camera plate. The handler resets all tag state and falls back to cash before
            // writing the plate, so a camera read never carries over an earlier tag.
            detection = new VehicleDetection(this, () => entrySaveBusy || tagLookupBusy || inRequestBusy || !entryReady, () => txtVehicleNumber.Text, plate =>
            {
                TAGSTATUS = null; TAGSignature = txtTagId.Text = ""; rBtnFastTag.Checked = false; rBtnFastTag.Enabled = false; rBtnCash.Checked = true;
                txtVehicleNumber.Text = plate; automaticReadScope = AutoParkingController.Scope();
                PrepareAutomaticCar();
                lblMessage.Text = automaticParking?.EntryEnabled==true ? "ANPR car detected · automatic entry checks in progress." : "ANPR number filled. Review vehicle type and press Vehicle In."; });
            // The controller receives a snapshot builder and a save delegate that reports whether
            // automaticSaved changed. It also gets the car preparation step, a reader for the
            // current message, the existing-entry check, and a message sink that also turns the
            // signal red.
            automaticParking = new AutoParkingController(this, AutomaticSnapshot, async () => { int before = automaticSaved; await VehicleIn(); return automaticSaved != before; }, PrepareAutomaticCar, () => lblMessage.Text, CheckExistingAutomaticEntry, message =>
            {
                lblMessage.Text = message;
                showSignal(0);
            });
            Customization.TextBoxColorBorder(txtAmount);
            Customization.TextBoxColorBorder(txtMobileNumber);
            Customization.TextBoxColorBorder(txtVehicleNumber);
            Customization.TextBoxColorBorder(txtTagId);
            Customization.ComboBoxColorBorder(cmbVehicleType);
            picBoxSignal.Image = Resources.signal_red;
            // The Staff payment option is shown only when the MonthlyPass setting is exactly "1".
            if(GlobalData.MonthlyPass !="1")
            {
                rBtnStaff.Visible = false;
            }
            rBtnFastTag.Enabled=false;
            rBtnFastTag.Checked=false;
            cmbVehicleType.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbVehicleType.DisplayMember = "DisplayText";
            cmbVehicleType.ValueMember = "VehicleType";
            // Vehicle types come from the server fare table; DisplayMember and ValueMember are set
            // before DataSource so the list binds with them.
            cmbVehicleType.DataSource = FareComboItem.FromServer(GlobalData.fare_info_price);
            // Changing the type refreshes the amount, which is filled only when the base-fare box
            // is checked, and refreshes the customer display preview.
            cmbVehicleType.SelectedIndexChanged+=(object sender, EventArgs args)=>{getBaseFare();CustomerEntryPreview();};
            // The designer's fixed booking-type items are cleared; the dropdown stays empty and
            // disabled until SetBookingTypes fills it from the server.
            ddnType.Items.Clear();
            ddnType.DropDownStyle = ComboBoxStyle.DropDownList;
            ddnType.Enabled = false;
            // Booking types load on Load and again on first becoming visible; LoadBookingTypes
            // makes sure a second trigger joins the running load instead of starting another.
            VisibleChanged += async (object sender,EventArgs args)=>{if(Visible && !GlobalData.PreviewOnly && bookingTypes== null)await LoadBookingTypes();};
            Load+=async (object sender, EventArgs args)=>{ if(!GlobalData.PreviewOnly)await LoadBookingTypes();};
            // The image path is the executable's folder with the literal "bin\debug\" segment
            // removed; the picture is set only when the file exists there.
            string startupPath = Path.GetDirectoryName(Application.ExecutablePath).Replace(@"bin\debug\", string.Empty);
            startupPath += "/" + "vehicleImage.jpg";
            if (File.Exists(startupPath))
            {
                imgVehicle.Image = Image.FromFile(startupPath);
            }
            lblVehicleNoByCamera.Visible = false;
        }
        /// <summary>
        /// Does nothing during a save. It clears the entry fields, and if the scope has changed
        /// since the last save it also forgets the cooldown tag and blanks the last-saved marker;
        /// within the same scope both are kept.
        /// </summary>
        public void ClearData()
        {
            if (entrySaveBusy) return;
            ClearEntryFields();
            if (completedEntryScope != AutoParkingController.Scope()) { completedTag = null; Control marker = Controls.Find("LastSavedEntry", true).FirstOrDefault(); if (marker != null) marker.Text = ""; }
        }
        /// <summary>
        /// Returns the form to a blank state with no tag. Raising tagLookupVersion discards any
        /// pending bank reply, and clearing the bank confirmations means a later tag must be
        /// verified again. The vehicle type selection and _printData are left as they are.
        /// </summary>
        void ClearEntryFields()
        {
            CustomerDisplay.CancelActivity(customerActivity); customerActivity=null; customerPlate=null;
            tagLookupVersion++;
            bankConfirmedTag = bankConfirmedVehicle = bankConfirmedMessage = null; TAGSignature = ""; TAGSTATUS = null;
            txtVehicleNumber.Text = "";
            txtMobileNumber.Text = "";
            txtAmount.Text = "";
            txtTagId.Text = "";
            lblTagStatus.Text = "";
            chkBaseFare.Checked = false;
            lblMessage.Text = "";
            lblTagStatus.Text = "";
            code_time.Clear();
            serverBookingType = null;
            SelectBookingType();
            detection?.Reset();
            picBoxSignal.Image = Resources.signal_red;
        }
        /// <summary>
        /// Takes a snapshot through the camera panel found for this control; no panel, or a null
        /// result, shows the unavailable message.
        /// </summary>
        private async void btnImageCapture_Click(object sender, EventArgs e)
        {
            ParkingCameraPanel camera = ParkingCameraPanel.Find(this);
            string result = camera == null ? null : await camera.CaptureAsync();
            lblMessage.Text = result == null
                ? "Camera snapshot unavailable. Check Camera settings."
                : "Snapshot saved on this PC. IN/OUT captures are uploaded with the booking.";
        }
        private void UC_VehicleIn_ControlRemoved(object sender, ControlEventArgs e)
        {

        }
        /// <summary>
        /// Any automatic attempt is cancelled first so the manual save does not race it.
        /// </summary>
        async private void btnVehicleIn_Click(object sender, EventArgs e)
        {
            automaticParking?.CancelCurrent();
            if (entryReady)
            {
                await VehicleIn();
                lblVehicleNoByCamera.Visible = false;
            }
        }
        /// <summary>
        /// Returns a finished task in preview mode or once the catalogue exists. Otherwise it
        /// returns the running load, or starts one, so concurrent callers all await the same
        /// request.
        /// </summary>
        Task LoadBookingTypes()
        {
            if (GlobalData.PreviewOnly || bookingTypes != null) return Task.CompletedTask;
            return bookingLoadTask ?? (bookingLoadTask = LoadBookingTypesCore());
        }
        /// <summary>
        /// Staff and vendor are captured before the first await so the reply can be checked against
        /// the account that asked for it.
        /// </summary>
        async Task LoadBookingTypesCore()
        {
            int staff = GlobalData.StaffId, vendor = GlobalData.VendorId;
            // Yielding makes the method return its task before the body runs. Without it a load
            // that finished at once would run the finally block and clear bookingLoadTask before
            // LoadBookingTypes stores the finished task.
            await Task.Yield();
            try
            {
                string parameters = JsonConvert.SerializeObject(new { vendor_id = vendor, staff_id = staff });
                string endpoint = "https://api.backend-one.example/staff/api/booking_types.php";
                RestClient restClient = new RestClient(endpoint, HttpVerb.GET);
                parameters = "?request=" + parameters;
                string json = await Task.Run(() => restClient.MakeRequest(parameters));
                // The reply is dropped if the control was disposed or the signed-in staff or
                // vendor changed during the request, so another account's catalogue is never
                // shown.
                if (IsDisposed || staff != GlobalData.StaffId || vendor != GlobalData.VendorId) return;
                SetBookingTypes(BookingTypeCatalog.Parse(json));
            }
            catch
            {
                // Any failure leaves bookingTypes null, so the next VehicleIn tries the load again
                // through LoadBookingTypes.
                if (!IsDisposed) lblMessage.Text = "Booking types unavailable. Press Vehicle In to retry; check connection or sign in again.";
            }
            finally
            {
                // Clearing this after both success and failure lets a later call start a fresh
                // load; after a success the non-null bookingTypes ends those calls early.
                bookingLoadTask = null;
            }
        }
        /// <summary>
        /// Replaces the dropdown contents with the catalogue names and enables the dropdown only
        /// when there is at least one name.
        /// </summary>
        void SetBookingTypes(BookingTypeCatalog catalogue)
        {
            bookingTypes = catalogue;
            ddnType.Items.Clear();
            ddnType.Items.AddRange(catalogue.Names.Cast<object>().ToArray());
            ddnType.Enabled = catalogue.Names.Count > 0;
            SelectBookingType();
        }
        /// <summary>
        /// With no catalogue, the selection is cleared. With no server suggestion, the catalogue
        /// default is selected. Otherwise Match maps the suggestion onto a catalogue entry, and a
        /// null result leaves nothing selected.
        /// </summary>
        void SelectBookingType() { ddnType.SelectedItem = bookingTypes == null ? null : (String.IsNullOrWhiteSpace(serverBookingType) ? bookingTypes.Default : bookingTypes.Match(serverBookingType)); }
        /// <summary>
        /// Saves one entry. It leaves early while busy, and rejects a tag that does not match the
        /// bank-confirmed tag and vehicle before taking the busy state. Inside the try it checks
        /// the fare and booking type, builds and sends the request and, on code 200, records the
        /// save, prints and clears the form. The finally block reports failure to the customer
        /// display, runs the barrier only after a save, and always releases the busy state.
        /// </summary>
        async Task VehicleIn() 
        {
            if (entrySaveBusy || !entryReady) return;
            if (!String.IsNullOrWhiteSpace(txtTagId.Text) && !FastagScanPolicy.Matches(txtTagId.Text, txtVehicleNumber.Text, bankConfirmedTag, bankConfirmedVehicle))
            {
                lblMessage.Text = "Verify this FASTag with the bank before Vehicle IN.";
                return;
            }
            SetEntrySaveBusy(true);
            bool entrySaved = false;
            string barrierBooking = null;
            // Both scopes are captured before any await so the barrier action and the saved record
            // use the scope in force when the save began.
            string barrierScope = BarrierControl.Scope;
            string automaticSaveScope = AutoParkingController.Scope();
            bool barrierPaymentClear = false;
            string customerEntrySession = null;
            string entryActivity = null;
            try
            {
            // Checked once before the booking-type await and again after it, because the operator
            // can change the selection while the load runs.
            if((cmbVehicleType.SelectedItem as FareComboItem)?.Fare==null)
                throw new InvalidOperationException("Select a vehicle type with a configured parking rate.");
            fare_amount = (cmbVehicleType.SelectedItem as FareComboItem)?.Fare?.amount;
            // Radio buttons map to payment names in the order Cash, Upi, Fastag, Staff; with none
            // checked the payment type is an empty string.
            string payType = rBtnCash.Checked ? "Cash" : rBtnUPI.Checked ? "Upi" : rBtnFastTag.Checked ? "Fastag" : rBtnStaff.Checked ? "Staff" : "";
            // A blank or whitespace plate skips the request; control passes straight to finally,
            // which only releases the busy state and reports no saved entry.
            if (txtVehicleNumber.Text != "" && txtVehicleNumber.Text.Trim()!="")
            {
                string entryPlate = txtVehicleNumber.Text;
                await LoadBookingTypes();
                // The plate is captured before the await; if the operator edited it meanwhile, the
                // exception's text becomes the message through the catch block.
                if (entryPlate != txtVehicleNumber.Text) throw new InvalidOperationException("Vehicle number changed. Review the details and press Vehicle In again.");
                if((cmbVehicleType.SelectedItem as FareComboItem)?.Fare==null)throw new InvalidOperationException("Select a vehicle type with a configured parking rate.");
                fare_amount = (cmbVehicleType.SelectedItem as FareComboItem)?.Fare?.amount;
                payType = rBtnCash.Checked ? "Cash" : rBtnUPI.Checked ? "Upi" : rBtnFastTag.Checked ? "Fastag" : rBtnStaff.Checked ? "Staff" : "";
                string bookingType = bookingTypes?.Match(ddnType.SelectedItem as string);
                if (bookingType == null) throw new InvalidOperationException("Select a booking type allowed by the server before Vehicle In.");
                // Fare rows are captured at save time so the receipt shows the rates that applied
                // to this entry.
                string receiptFare = EntryTicket.CaptureFare(GlobalData.fare_info_price, (cmbVehicleType.SelectedItem as FareComboItem).VehicleType);
                // Clearing entryReady blocks detection and automatic triggers from starting
                // another save while this request is in flight.
                entryReady = false;
                imgLoader.Visible = true;
                RequestModals.RM_VehicleIn rmVehicleIn = new RequestModals.RM_VehicleIn();
                rmVehicleIn.staff_id = Convert.ToString(GlobalData.StaffId);
                rmVehicleIn.vendor_id = Convert.ToString(GlobalData.VendorId);
                rmVehicleIn.vehicle_number = txtVehicleNumber.Text;
                rmVehicleIn.mobile_number = txtMobileNumber.Text;
                rmVehicleIn.vehicle_type = (cmbVehicleType.SelectedItem as FareComboItem).VehicleType;
                rmVehicleIn.vehicle_in_time = null;
                // FASTag amounts come from FastagEntryAmount using the pay screen, fare and typed
                // amount. Staff always sends "0". Other payment types send the typed text as is,
                // which may be empty.
                if (String.Equals(payType, "Fastag", StringComparison.OrdinalIgnoreCase))
                    rmVehicleIn.amount = FastagEntryAmount.Resolve(GlobalData.PayScreen, fare_amount, txtAmount.Text);
                else
                    rmVehicleIn.amount = payType == "Staff" ? "0" : txtAmount.Text;
                rmVehicleIn.parking_type = bookingType;
                rmVehicleIn.payment_type = payType;
                // Tag fields are sent only with a tag present. They require the bank-confirmed tag
                // and vehicle to match, plus a reader signature and a bank message ID; if any is
                // missing the save stops with the rescan message.
                if (txtTagId.Text != "")
                {
                    if (!FastagScanPolicy.Matches(txtTagId.Text, txtVehicleNumber.Text, bankConfirmedTag, bankConfirmedVehicle) || String.IsNullOrWhiteSpace(TAGSignature) || String.IsNullOrWhiteSpace(bankConfirmedMessage))
                        throw new InvalidOperationException("FASTag entry requires Tag ID, reader TagSignature and bank message ID. Rescan and check Tag Details again.");
                    rmVehicleIn.tagId = txtTagId.Text;
                    rmVehicleIn.tagSignature = TAGSignature;
                    rmVehicleIn.fastag_entry_msg_id = bankConfirmedMessage;
                }
                string parameters = JsonConvert.SerializeObject(rmVehicleIn);
                // Stored in both fields so the success and failure paths, and later previews,
                // update this same "saving" activity.
                customerActivity = entryActivity = CustomerDisplay.Scan("IN", rmVehicleIn.vehicle_number, rmVehicleIn.vehicle_type, "saving", "Recording vehicle entry…",
                    lblTagStatus.Text, TAGSTATUS == "Active" ? "ok" : "warn");
                parameters = "?request=" + parameters;
                ParkingCameraPanel cameraForEntry = ParkingCameraPanel.Find(this);
                // The photo is optional; with no camera panel a null delegate is passed.
                string photo = await OptionalVehiclePhoto.Capture(cameraForEntry == null ? null : new Func<Task<string>>(cameraForEntry.CaptureAsync)); 
                string endpoint = "https://api.backend-one.example/staff/api/vehicle_in.php";
                RestClient restClient = new RestClient(endpoint, HttpVerb.GET);
                string json = "";
                // A customer payment session opens only for FASTag when payment is taken on the In
                // screen and the amount parses as a positive decimal. For example "50" opens one,
                // while "0", "" or "abc" do not.
                if (payType == "Fastag" && String.Equals(GlobalData.PayScreen, "In", StringComparison.OrdinalIgnoreCase) && decimal.TryParse(rmVehicleIn.amount, out decimal recordedAmount) && recordedAmount > 0m)
                {
                    customerEntrySession = Guid.NewGuid().ToString("N");
                    CustomerDisplay.Begin(customerEntrySession, "fastag", rmVehicleIn.vehicle_number, rmVehicleIn.amount);
                }
                // The blocking request runs on the thread pool while the UI thread waits without
                // freezing.
                await Task.Run(() => { json = restClient.MakeRequest(parameters); return json; });
                imgLoader.Visible = false;
                // An empty response means the outcome is unknown; the client's LastFailure text is
                // shown when present, otherwise a prompt to check History before retrying.
                if (json == "")
                {
                    lblMessage.Text=restClient.LastFailure ?? "Entry response unavailable · check History before retrying.";
                }
                else
                {
                    VehicleInResponse_Result vehicleInResponse_Result = JsonConvert.DeserializeObject<VehicleInResponse_Result>(json);
                    // The payment session shown to the customer reflects whether the server
                    // accepted the entry.
                    if (customerEntrySession!=null) CustomerDisplay.Status(customerEntrySession, vehicleInResponse_Result?.response?.error_code==200
                        ? "Request recorded\nPlease wait for bank confirmation" : "Payment not confirmed\nPlease speak to the operator", false, 60);
                    if(vehicleInResponse_Result.response.error_code== 200)
                    {
                        entrySaved = true; barrierBooking = Convert.ToString(vehicleInResponse_Result.response.booking_id);
                        RecordCompletedEntry(rmVehicleIn.vehicle_number, barrierBooking, rmVehicleIn.tagId, vehicleInResponse_Result.response.vehicle_in_epoch);
                        // The barrier may open without waiting for payment when payment is taken
                        // on the Out screen, when payment is cash, or when AutoParkingRules.Zero
                        // treats the amount as zero.
                        barrierPaymentClear = String.Equals(GlobalData.PayScreen, "Out", StringComparison.OrdinalIgnoreCase) || payType == "Cash" || AutoParkingRules.Zero(rmVehicleIn.amount, true);
                        // This increment is how the automatic save delegate learns the entry was
                        // recorded.
                        automaticSaved++;
                        AutoParkingController.RecordSaved(automaticSaveScope, "IN", rmVehicleIn.vehicle_number, Convert.ToString(vehicleInResponse_Result.response.booking_id));
                        CustomerDisplay.Recorded("IN", rmVehicleIn.vehicle_number, rmVehicleIn.vehicle_type);
                        CustomerDisplay.Activity(entryActivity, rmVehicleIn.vehicle_number, rmVehicleIn.vehicle_type, "complete", "Vehicle IN recorded · welcome", lblTagStatus.Text, TAGSTATUS == "Active" ? "ok" : "warn");
                        bool photoQueued = PhotoQueue.Save(photo, Convert.ToString(vehicleInResponse_Result.response.booking_id), "in");
                        btnPrint.Enabled = true;
                        // Receipt fields come from the response where the server assigns them and
                        // from the request otherwise. With amount "50", advance_amount becomes
                        // "Rs. 50" and collected_cash "Rs.50"; with a blank amount they become "0"
                        // and "Rs.0".
                        _printData["serial_number"] = vehicleInResponse_Result.response.serial_number;
                        _printData["booking_id"] = vehicleInResponse_Result.response.booking_id;
                        _printData["vehicle_number"] = rmVehicleIn.vehicle_number + " - " + rmVehicleIn.vehicle_type;
                        ServerBookingTime.Apply(_printData, vehicleInResponse_Result.response.vehicle_in_epoch, null, "In");
                        _printData["book_by"] = GlobalData.StaffName;
                        _printData["status"] = "In "+(rmVehicleIn.payment_type!=""?"- "+rmVehicleIn.payment_type:"");
                        _printData["advance_amount"] = rmVehicleIn.amount == "" ? "0" : "Rs. " + rmVehicleIn.amount;
                        _printData["due_amount"] = "";
                        _printData["collected_cash"] = "Rs." + (rmVehicleIn.amount != "" ? rmVehicleIn.amount : "0");
                        _printData["price_list"] = "Base fare: INR " + fare_amount;
                        _printData["fare_rows"] = receiptFare;
                        _printData["fare_vehicle_type"] = rmVehicleIn.vehicle_type;
                        _printData["payType"] = payType;
                        _printData["night_charges"] = vehicleInResponse_Result.response.note;
                        _printData["parking_type"] = vehicleInResponse_Result.response.parking_type;
                        _printData["slip_direction"] = "In";
                        _printData["pass_id"] = vehicleInResponse_Result.response.pass_id;
                        lblMessage.Text = vehicleInResponse_Result.response.message;
                        // Printing happens before ClearEntryFields. Clearing blanks lblMessage, so
                        // the message is rebuilt afterwards with the photo and print results
                        // added.
                        string receiptResult = PrintSavedInReceipt();
                        ClearEntryFields();
                        lblMessage.Text = vehicleInResponse_Result.response.message + (photoQueued ? " Camera photo queued for upload." : " Saved without a camera photo.") + receiptResult;
                        showSignal(1);
                        ParkingConfirmation.Show(this, ParkingConfirmation.Visit(ParkingConfirmation.Create("IN", rmVehicleIn.vehicle_number, rmVehicleIn.vehicle_type, rmVehicleIn.amount, payType, false, null, Convert.ToString(vehicleInResponse_Result.response.booking_id)), vehicleInResponse_Result.response.serial_number, ServerBookingTime.Format(vehicleInResponse_Result.response.vehicle_in_epoch), null), true);
                    }
                    else
                    {
                        // Any code other than 200 lands here; AutoParkingRules builds the message
                        // from the server text and the plate.
                        lblMessage.Text = AutoParkingRules.EntryResultMessage(vehicleInResponse_Result.response.message, rmVehicleIn.vehicle_number);
                    }
                }
            }
            }
            catch(Exception ex)
            {
                // Validation throws and request or parsing errors end here with the exception text
                // shown; SetEntrySaveBusy(false) in finally restores entryReady.
                imgLoader.Visible = false;
                lblMessage.Text = ex.Message;
            }
            finally
            {
                // The inner try/finally makes sure the busy state is released even if the display
                // or barrier calls throw. The barrier call is awaited inside the busy window, so
                // no new entry starts until it returns.
                try { if(!entrySaved)CustomerDisplay.Activity(entryActivity, txtVehicleNumber.Text, (cmbVehicleType.SelectedItem as FareComboItem)?.VehicleType, "error", "Entry not confirmed · please see the operator", lblTagStatus.Text, "warn");
                if (customerEntrySession!=null && !entrySaved) CustomerDisplay.Status(customerEntrySession,"Payment not confirmed\nPlease speak to the operator", false, 60);
                imgLoader.Visible = false;
                // The barrier result is added to the message only while the control is still
                // alive.
                if (entrySaved) { string barrierResult = await BarrierControl.AfterSave(this, barrierScope, "IN", barrierBooking, barrierPaymentClear); if (!IsDisposed) lblMessage.Text += " " + barrierResult; }
                } finally { SetEntrySaveBusy(false); }
            }
        }
        /// <summary>
        /// Polls the reader buffer directly and is used only when no bound reader is active (see
        /// rfidPollTimer_Tick). Each record starts with a length byte, and j advances by that length plus
        /// one to reach the next record.
        /// </summary>
        void recvData()
        {
            try
            {
                byte[] buffer =new byte[64000];
                int strLen = 0;
                int ResultCount=0;
                byte flags = 0;

                // Return values 0 and 1 end the poll without reading the buffer; any other value
                // continues with ResultCount records.
                flags = SWNetApi.SWNet_GetTagBuf(buffer, out strLen, out ResultCount);

                if (1 == flags)
                    return;

                if (0 == flags)
                    return;

                int i = 0, nLen, j = 0, k;
                int TotalLen = ResultCount;
                if (TotalLen == 0)
                    return;
                string tagHex;
                for (i = 0; i < TotalLen; i++)
                {
                    int recordLen = buffer[j];
                    string log;

                    string byteHex;
                    string EPCstring;
                    //get Type
                    log = "";
                    byteHex = buffer[1 + j].ToString("X2");
                    log = log + "Type:" + byteHex + " ";                   

                    // When the high bit of the type byte is set, 7 bytes are excluded from the tag
                    // length, otherwise 1. Example: record length 20 with type 0x81 gives nLen 13,
                    // so k runs from 2 to 12 and copies 11 bytes.
                    if ((buffer[1 + j] & 0x80) == 0x80)
                        nLen = recordLen - 7;
                    else
                        nLen = recordLen - 1;

                    byteHex = buffer[1 + j + 1].ToString("X2");
                    log = log + "Ant:" + byteHex + " ";     

                    log = log + "Tag:";

                    EPCstring = "";
                    for (k = 2; k < nLen; k++)
                    {
                        byteHex = buffer[1 + j + k].ToString("X2");
                        EPCstring = EPCstring + byteHex + " ";
                    }
                    log+=EPCstring;

                    // After the loop k equals nLen whenever nLen is above 2, so this reads the
                    // byte just after the copied tag bytes.
                    byteHex = buffer[1 + j + k].ToString("X2");
                    log = log + "RSSI:" + byteHex + "\r\n";
                    

                    // The next record begins after this record's bytes plus its one length byte.
                    j = j + recordLen + 1;

                    // The "Type:01 Ant:01 Tag:" prefix is removed, so only those records begin
                    // with bare hex; the "RSSI:XX\r\n" suffix, 9 characters, stays at the end.
                    tagHex = log.Replace("Type:01 Ant:01 Tag:", "");
                    tagHex = tagHex.Replace(" ", "");
                    if (tagHex.Length >= 24)
                    {
                        // The first 24 hex characters (12 bytes) are used as the EPC; the read is
                        // used only when more than 48 characters remain.
                        if (tagHex.Length > 48)
                        {
                            if (CompletedTagCoolingDown(tagHex.Substring(0, 24))) continue;
                            var matches = code_time.Where(r=>r.Key==txtTagId.Text);
                            // With nothing recorded the new tag is applied at once. Otherwise a
                            // read only clears the displayed tag and code_time once 15 seconds
                            // have passed since the shown tag was recorded, and the new tag is
                            // picked up on a later poll.
                            if (code_time.Count()==0)
                            {
                                // The signature is the text from character 48 up to the
                                // 9-character RSSI suffix, so the length subtracts 48 + 9 = 57.
                                // Example: 69 characters give Substring(48, 12).
                                TAGSignature = tagHex.Substring(48, tagHex.Length - 57);
                                rBtnFastTag.Enabled = true;
                                txtTagId.Text = "";
                                // Clearing and then setting makes TextChanged fire even for a
                                // repeated EPC.
                                txtTagId.Text = tagHex.Substring(0, 24);
                            }
                            else
                            {
                                if (matches != null && matches.Count() > 0)
                                {
                                    DateTime dateTime = matches.ToList()[0].Value;
                                    if(dateTime.AddSeconds(15)<=DateTime.Now)
                                    {
                                        txtTagId.Text = "";
                                        code_time.Clear();
                                    }
                                }
                                
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                lblMessage.Text = ex.Message;
            }
        }
        private void rfidPollTimer_Tick(object sender, EventArgs e)
        {
            // Direct polling runs only when no bound reader is active, and only while visible,
            // enabled, not in preview and not saving.
            if (entrySaveBusy || GlobalData.PreviewOnly || RfidReaders.Active || !Visible || !Enabled) return;
            recvData();
        }
        /// <summary>
        /// Asks the server whether this plate already has an open entry. A block message is
        /// returned and recorded as a saved IN so the controller does not retry it. A scope
        /// mismatch, preview mode, a timeout after 4 seconds or any other failure returns null,
        /// which means not blocked.
        /// </summary>
        async Task<string> CheckExistingAutomaticEntry(AutoParkingSnapshot value)
        {
            if (GlobalData.PreviewOnly || value.Scope != AutoParkingController.Scope()) return null;
            var request = new { staff_id = Convert.ToString(GlobalData.StaffId), vendor_id = Convert.ToString(GlobalData.VendorId), vehicle_number = value.Plate };
            try
            {
                const string endpoint = "https://api.backend-one.example/staff/api/vehicle_detail.php";
                RestClient client = new RestClient(endpoint,HttpVerb.GET) { TimeoutMilliseconds = 4000 };
                string json = await Task.Run(()=>client.MakeJsonRequest(request));
                JObject result = JObject.Parse(json);
                string block = AutoParkingRules.ExistingEntryMessage(value.Plate, result);
                if (block != null) AutoParkingController.RecordSaved(value.Scope, "IN", value.Plate, (string)result["response"]["vehicle_detail"]["booking_id"]);
                return block;
            }
            catch { return null; }
        }
        /// <summary>
        /// Runs only when automatic entry is enabled and detection holds a local read key.
        /// </summary>
        void PrepareAutomaticCar()
        {
            if (automaticParking?.EntryEnabled != true || string.IsNullOrEmpty(detection?.LocalReadKey)) return;
            SelectAutomaticCarRate();
        }
        /// <summary>
        /// A car fare is chosen only when exactly one car type with a configured fare exists; with
        /// none or several the selection is cleared for the operator. Unchecking the base-fare box
        /// makes getBaseFare clear the amount.
        /// </summary>
        void SelectAutomaticCarRate()
        {
            var cars = cmbVehicleType.Items.OfType<FareComboItem>().Where(item => AutoParkingRules.IsCar(item.VehicleType) && item.Fare != null).ToArray();
            cmbVehicleType.SelectedItem = cars.Length == 1 ? cars[0] : null;
            chkBaseFare.Checked = false;
            getBaseFare();
        }
        /// <summary>
        /// Captures the form state for the automatic controller. BookingTypeAllowed mirrors
        /// VehicleIn's Match check, Busy uses the same flags as detection, and PaymentPending is
        /// true when PendingPayments already holds this plate.
        /// </summary>
        AutoParkingSnapshot AutomaticSnapshot()
        {
            var fare = cmbVehicleType.SelectedItem as FareComboItem;
            return new AutoParkingSnapshot { Lane = "IN", SourceLane = detection?.LocalReadLane, Plate = txtVehicleNumber.Text, ReadKey = detection?.LocalReadKey, ReadUtc = detection?.LocalReadUtc ?? DateTime.MinValue,
                LocalConfirmed = !String.IsNullOrEmpty(detection?.LocalReadKey) && automaticReadScope == AutoParkingController.Scope(), Visible = Visible, Busy = entrySaveBusy || tagLookupBusy || inRequestBusy || !entryReady,
                VehicleType = fare?.VehicleType, TypeChosen = fare?.Fare != null, BookingType = ddnType.SelectedItem as string, BookingTypeAllowed = bookingTypes?.Match(ddnType.SelectedItem as string) != null,
                PaymentScreen = GlobalData.PayScreen, CashSelected = rBtnCash.Checked, Amount = txtAmount.Text, PaymentPending = !String.IsNullOrWhiteSpace(txtVehicleNumber.Text) && PendingPayments.HasVehicle(txtVehicleNumber.Text) };
        }

        /// <summary>
        /// Starts a bank lookup only when idle and the trimmed text is at least 20 characters.
        /// Invalid candidates clear the tag details. The cooldown and the 10-second repeat check
        /// report a failed read to detection.
        /// </summary>
        private async void txtTagId_TextChanged(object sender, EventArgs e)
        {
            if (entrySaveBusy || tagLookupBusy || !entryReady || txtTagId.Text.Trim().Length<20)
            {
                return;
            }
            if (!FastagScanPolicy.IsCandidate(txtTagId.Text.Trim()))
            {
                ClearTagVehicleDetails(); TAGSignature = ""; lblMessage.Text = "RFID ignored: not a valid FASTag."; detection?.RfidResult(false); return;
            }
            string key = txtTagId.Text.Trim();
            if (CompletedTagCoolingDown(key))
            {
                detection?.RfidResult(false); return;
            }
            if (code_time.TryGetValue(key, out DateTime seen) && seen.AddSeconds(10) > DateTime.Now)
            {
                detection?.RfidResult(false); return;
            }
            // The time is recorded before the lookup so a second read during the lookup counts as
            // a repeat.
            code_time[key] = DateTime.Now;
            // When detection exists, has no pending read and refuses this one, the method returns
            // without a lookup and without reporting a result.
            if (detection != null && !detection.RfidPending && !detection.Rfid()) return;
            rfidFound = false;
            tagLookupBusy = true;
            txtTagId.ReadOnly = true;
            try
            {
                lblVehicleNoByCamera.Visible = false;
                await LookUpTagWithBank();
            }
            finally
            {
                tagLookupBusy = false;
                txtTagId.ReadOnly = true;
                // Detection learns whether the bank returned a vehicle number for this tag.
                detection?.RfidResult(rfidFound);
            }
        }
        /// <summary>
        /// Removes everything an earlier tag filled in, including the bank confirmations, and falls
        /// back to cash with FASTag disabled. It runs before each lookup so a failed lookup leaves
        /// no earlier vehicle on screen.
        /// </summary>
        void ClearTagVehicleDetails()
        {
            rfidFound = false; bankConfirmedTag = bankConfirmedVehicle = bankConfirmedMessage = null; TAGSTATUS = null;
            serverBookingType = null; SelectBookingType();
            txtVehicleNumber.Text = "";
            txtMobileNumber.Text = "";
            cmbVehicleType.SelectedIndex = -1;
            txtAmount.Text = "";
            lblTagStatus.Text = "";
            lblMessage.Text = "";
            rBtnFastTag.Checked = false;
            rBtnFastTag.Enabled = false;
            rBtnCash.Checked = true;
        }

        /// <summary>
        /// FASTag is enabled and pre-selected only when the bank allows a debit and a reader
        /// signature is present; otherwise cash is selected. rfidFound is true only when the bank
        /// returned a plate. Setting customerPlate afterwards makes later previews update the
        /// current display activity instead of opening a new one.
        /// </summary>
        void ApplyTagVehicleDetails(ValreDex.ResponseModals.VehicleDetailByTag.Data tagData)
        {
            TagPaymentStatus displayStatus = TagPaymentStatus.Read(tagData);
            TAGSTATUS = displayStatus.Status; bool bankReady = displayStatus.DebitAllowed;
            lblTagStatus.Text = displayStatus.Display;
            lblTagStatus.ForeColor = bankReady ? System.Drawing.Color.Green : System.Drawing.Color.Red;
            rBtnFastTag.Enabled = bankReady && !string.IsNullOrWhiteSpace(TAGSignature);
            if (rBtnFastTag.Enabled) rBtnFastTag.Checked = true; else rBtnCash.Checked = true;
            rBtnCash.Enabled = true;
            rBtnUPI.Enabled = true;
            rfidFound = !string.IsNullOrWhiteSpace(tagData.vehicle_number);
            txtVehicleNumber.Text = tagData.vehicle_number ?? "";
            SelectVehicleType(tagData.vehicle_type);
            serverBookingType = tagData.parking_type; SelectBookingType(); customerPlate = tagData.vehicle_number;
            CustomerDisplay.Activity(customerActivity, tagData.vehicle_number, tagData.vehicle_type, "ready", "Vehicle identified · awaiting operator", displayStatus.Display, displayStatus.DebitAllowed ? "ok" : "warn");
            lblMessage.Text = !rfidFound ? "No vehicle number returned for this tag. Rescan or use ANPR/manual entry." :
                (cmbVehicleType.SelectedItem == null ? "Tag vehicle loaded. Select its type from the vendor's server catalogue." : "Tag vehicle details loaded.");
        }
        /// <summary>
        /// Goes up on each lookup, each hide and each clear; a reply is used only if the number
        /// captured at its start still matches.
        /// </summary>
        int tagLookupVersion;
        bool tagLookupBusy;
        /// <summary>
        /// Captures the version, staff, vendor and auth token, and drops the reply if any of them,
        /// or the tag text, changed while waiting. An accepted tag can trigger VehicleIn directly
        /// when the control is visible and enabled, a plate and type are set, AutoInOut is on,
        /// HardwareHub can connect directly, and detection does not ask for confirmation.
        /// </summary>
        private async Task LookUpTagWithBank()
        {
            if (entrySaveBusy || inRequestBusy) return;
            string tag = txtTagId.Text.Trim();
            if (!FastagScanPolicy.IsCandidate(tag)) return;
            inRequestBusy = true;
            int epoch = ++tagLookupVersion, staff = GlobalData.StaffId, vendor = GlobalData.VendorId;
            string auth = GlobalData.AuthToken;
            ClearTagVehicleDetails();
            lblMessage.Text = "Verifying FASTag with bank...";
            customerActivity = CustomerDisplay.Scan("IN", "", "", "verifying", "FASTag detected · reading vehicle details", "Checking with bank", "checking");
            btnVehicleIn.Enabled = false;
            // The plate box's ReadOnly state is remembered so finally can restore it; the tag box
            // is always left read-only.
            bool vehicleReadOnly = txtVehicleNumber.ReadOnly;
            txtTagId.ReadOnly = true;
            txtVehicleNumber.ReadOnly = true;
            try
            {
                string parameters = JsonConvert.SerializeObject(new { vendor_id = vendor.ToString(), staff_id = staff.ToString(), tag_id = tag });
                string endpoint = "https://api.backend-two.example/staff/api/vehicleInSync.php";
                RestClient restClient = new RestClient(endpoint, HttpVerb.GET);
                string json = await Task.Run(() => restClient.MakeRequest("?request=" + parameters));
                if (IsDisposed || epoch != tagLookupVersion || txtTagId.Text.Trim() != tag || staff != GlobalData.StaffId || vendor != GlobalData.VendorId || auth != GlobalData.AuthToken) return;
                ValreDex.ResponseModals.VehicleDetailByTag.VehicleDetailByTagResponse result = JsonConvert.DeserializeObject<ValreDex.ResponseModals.VehicleDetailByTag.VehicleDetailByTagResponse>(json);
                if (!AcceptBankTag(tag, result)) return;
                if (Visible && Enabled && rfidFound && cmbVehicleType.SelectedItem != null && GlobalData.AutoInOut && HardwareHub.CanConnectDirect && detection?.RequiresConfirmation != true) await VehicleIn();
            }
            catch (Exception)
            {
                // Errors clear the form only while this lookup is still the latest; a stale
                // failure leaves newer state alone.
                if (!IsDisposed && epoch == tagLookupVersion) { ClearTagVehicleDetails(); TAGSignature = ""; txtTagId.Text = ""; lblMessage.Text = "FASTag verification unavailable. Rescan when the bank responds, or use manual/QR entry."; CustomerDisplay.Activity(customerActivity, "", "", "error", "Bank verification unavailable", "Not confirmed", "warn"); }
            }
            finally
            {
                inRequestBusy = false;
                if (!IsDisposed) { btnVehicleIn.Enabled = true; txtTagId.ReadOnly = true; txtVehicleNumber.ReadOnly = vehicleReadOnly; }
            }
        }
        /// <summary>
        /// Needs FastagScanPolicy.Confirmed and a non-blank bank message ID. A rejection clears the
        /// tag and the form. An acceptance stores the confirmations before applying the details, so
        /// the Matches check in VehicleIn succeeds for this tag and plate.
        /// </summary>
        bool AcceptBankTag(string tag, ValreDex.ResponseModals.VehicleDetailByTag.VehicleDetailByTagResponse result)
        {
            if (!FastagScanPolicy.Confirmed(tag, result) || string.IsNullOrWhiteSpace(result?.response?.data?.msgId))
            {
                ClearTagVehicleDetails(); TAGSignature = ""; txtTagId.Text = ""; lblMessage.Text = "RFID ignored: bank has not confirmed a valid FASTag for this vehicle."; CustomerDisplay.Activity(customerActivity, "", "", "error", "Tag could not be verified", "Not confirmed", "warn"); return false;
            }
            bankConfirmedTag = tag; bankConfirmedVehicle = result.response.data.vehicle_number; bankConfirmedMessage = result.response.data.msgId;
            ApplyTagVehicleDetails(result.response.data);
            return true;
        }
        /// <summary>
        /// Manual retry of the bank lookup for the tag in the box; afterwards FASTag stays disabled
        /// and unchecked if no reader signature is held.
        /// </summary>
        private async void btnGetDetail_Click(object sender, EventArgs e)
        {
            if (entrySaveBusy) return;
            if (txtTagId.Text != "")
            {
                new EPC_ID_Splitter();
                if (FastagScanPolicy.IsCandidate(txtTagId.Text)) await LookUpTagWithBank();
                else { ClearTagVehicleDetails(); TAGSignature = ""; lblMessage.Text = "RFID ignored: not a valid FASTag. Use Scan QR for a parking pass."; }
                if(TAGSignature=="")
                {
                    rBtnFastTag.Enabled = false;
                    rBtnFastTag.Checked = false;
                }
            }
        }
        /// <summary>
        /// Fetches the current booking for a plate and fills the receipt fields for reprinting. A
        /// null plate returns at once, and an empty plate sends the request without a vehicle
        /// number. FASTag is selected only when the tag status is "active" (case-insensitive) and
        /// the due amount is above zero; otherwise cash.
        /// </summary>
        async Task getVehicleDetail(string vehicle_number = null)
        {
            if (entrySaveBusy) return;
            if (vehicle_number==null)
            {
                return;
            }
            try
            {
                imgLoader.Visible = true;
                string _vehicle_number = vehicle_number;
                string _vendor_id = Convert.ToString(GlobalData.VendorId);
                string _staff_id = Convert.ToString(GlobalData.StaffId);
                RequestModals.RM_VehicleDetail rmVehicleDetail = new RequestModals.RM_VehicleDetail();
                rmVehicleDetail.staff_id = _staff_id;
                rmVehicleDetail.vendor_id = _vendor_id;
                if(_vehicle_number != "")
                {
                    rmVehicleDetail.vehicle_number = _vehicle_number;
                }
                
                string parameters = JsonConvert.SerializeObject(rmVehicleDetail);
                string endpoint = "https://api.backend-one.example/staff/api/vehicle_detail.php";
                RestClient restClient = new RestClient(endpoint, HttpVerb.GET);
                parameters = "?request=" + parameters;

                string json = "";

                await Task.Run(() => {
                    json = restClient.MakeRequest(parameters);
                    return json;
                });

                // An empty response shows a generic error and clears the form through ClearData.
                if (json == "")
                {
                    lblMessage.Text="Something went wrong";
                    ClearData();
                    imgLoader.Visible = false;
                    return;
                }
                Root model = JsonConvert.DeserializeObject<DrabeVio.ResponseModals.GetVehicleDetails.Root>(json);

                if (model != null && model.response != null && model.response.error_code == 200)
                {
                    if(TAGSignature == "")
                    {
                        rBtnFastTag.Enabled=false;
                       
                    }
                    VehicleDetail vehicleDetail = model.response.vehicle_detail;
                    if (vehicleDetail.pass_details != null && vehicleDetail.pass_details.company_name != null)
                    {
                        _printData["company_name"] = vehicleDetail.pass_details.company_name;
                    }
                    imgLoader.Visible = false;
                    _printData["serial_number"] = "";
                    _printData["booking_id"] = vehicleDetail.booking_id;
                    _printData["vehicle_number"] = vehicleDetail.vehicle_number + " - " + vehicleDetail.vehicle_type;
                    _printData["in_time"] = vehicleDetail.vehicle_in_date_time;
                    _printData["out_time"] = vehicleDetail.vehicle_out_date_time;
                    _printData["book_by"] = GlobalData.StaffName;
                    _printData["status"] = vehicleDetail.vehicle_status;
                    _printData["advance_amount"] = vehicleDetail.previous_paid == "" ? "" : "Rs. " + vehicleDetail.previous_paid; ;
                    _printData["due_amount"] = "Rs. " + vehicleDetail.due_parking_price.ToString();
                    _printData["collected_cash"] = "Rs. "+vehicleDetail.total_parking_price.ToString();
                    _printData["price_list"] = "";
                    _printData["night_charges"] = "";
                    _printData["parking_type"] = vehicleDetail.parking_type;
                    _printData["pass_id"] = vehicleDetail.pass_details?.id;
                    if (TAGSTATUS != null && TAGSTATUS.ToLower() == "active" && vehicleDetail.due_parking_price > 0)
                    {
                        rBtnFastTag.Enabled = true;
                        rBtnFastTag.Checked = true;
                    }else if (TAGSTATUS != null && TAGSTATUS.ToLower() == "active" && vehicleDetail.due_parking_price == 0)
                    {
                        rBtnFastTag.Checked = false;
                        rBtnCash.Checked = true;
                    }
                    else
                    {
                        rBtnFastTag.Checked = false;
                        rBtnCash.Checked = true;
                    }
                }else if(model != null && model.response!=null && model.response.error_code== 400)
                {
                    imgLoader.Visible = false;
                    lblMessage.Text=model.response.message;
                }
                else
                {
                    imgLoader.Visible = false;
                    if (model != null && model.response != null)
                    {
                        lblMessage.Text=model.response.message;
                    }
                }
            }catch (Exception ex)
            {
                imgLoader.Visible = false;
                lblMessage.Text = ex.Message;
            }
        }

        private void panelMain_Paint(object sender, PaintEventArgs e)
        {
            Customization.ColorBorder(sender, e);
        }
        /// <summary>
        /// Prints _printData when it holds a non-blank booking_id, otherwise the stored last IN
        /// receipt for the current vendor and staff; without either it points the operator to
        /// Vehicle history.
        /// </summary>
        private void PrintReceipt()
        {
            string bookingId;
            Dictionary<string, string> receipt = _printData.TryGetValue("booking_id", out bookingId) && !String.IsNullOrWhiteSpace(bookingId)
                ? _printData : lastInReceipt.Read(GlobalData.VendorId, GlobalData.StaffId);
            if (receipt == null) { lblMessage.Text = "No receipt available. Search the booking in Vehicle history to reprint."; return; }
            try { lblMessage.Text = ValreDex.Utils.PrintReceipt.Send(receipt); }
            catch (Exception exe) { lblMessage.Text = ValreDex.Utils.PrintReceipt.Failure(exe); }
        }
        /// <summary>
        /// Saves the receipt first and then prints the stored copy, so the first print and any
        /// later reprint use the same data; the returned status text is added to the save message.
        /// </summary>
        string PrintSavedInReceipt()
        {
            try
            {
                lastInReceipt.Save(_printData, GlobalData.VendorId, GlobalData.StaffId);
                return ValreDex.Utils.PrintReceipt.Send(lastInReceipt.Read(GlobalData.VendorId, GlobalData.StaffId));
            }
            catch (Exception exe) { return ValreDex.Utils.PrintReceipt.Failure(exe); }
        }
        private void btnPrint_Click(object sender, EventArgs e)
        {
            PrintReceipt();
        }

        /// <summary>
        /// Fills the form from a QR code. Clearing code_time stops the next RFID read from being
        /// treated as a repeat. Code 200 fills the plate, mobile, type, booking type and image.
        /// Code 401 still fills the details when a result is present and shows the server text in
        /// the tag status label. Other codes show the message.
        /// </summary>
        public async Task VehicleScanByCode(String code)
        {
            if (entrySaveBusy) return;
            try
            {
                code_time.Clear();
                imgLoader.Visible = true;
                RequestModals.RM_VehicleScanQr scanQr = new RequestModals.RM_VehicleScanQr();
                scanQr.staff_id = Convert.ToString(GlobalData.StaffId);
                scanQr.vendor_id = Convert.ToString(GlobalData.VendorId);
                scanQr.qr_code = code;


                string parameters = JsonConvert.SerializeObject(scanQr);
                string endpoint = "https://api.backend-one.example/staff/api/scan_vehicle_qr_new.php";
                RestClient restClient = new RestClient(endpoint, HttpVerb.GET);
                parameters = "?request=" + parameters;

                string json = "";

                await Task.Run(() => {
                    json = restClient.MakeRequest(parameters);
                    return json;
                });

                // An empty response clears the form through ClearData.
                if (json == "")
                {
                    lblMessage.Text="Something went wrong";
                    ClearData();
                    return;
                }
                else
                {
                    txtTagId.Text = "";
                    ValreDex.ResponseModals.VehicleScanDetail.VehicleScanDetailResponse response = JsonConvert.DeserializeObject<ValreDex.ResponseModals.VehicleScanDetail.VehicleScanDetailResponse>(json);
                    imgLoader.Visible = false;
                    if (response.response.error_code == 200)
                    {
                        var result = response.response.result;
                        serverBookingType = result.booking_details?.parking_type; SelectBookingType();
                        txtVehicleNumber.Text = result.vehicle_number;
                        txtMobileNumber.Text = result.customer_details != null && result.customer_details.mobile_number != null ? result.customer_details.mobile_number : "";
                        if(result.vehicle_type!=null)SelectVehicleType(result.vehicle_type);
                        if (result.booking_details != null && result.booking_details.vehicle_image != null && result.booking_details.vehicle_image != "")
                        {
                            imgVehicle.Load(result.booking_details.vehicle_image);
                        }
                    }else if(response.response.error_code == 401)
                    {
                        ValreDex.ResponseModals.VehicleScanDetail.Result resultData = response.response.result;
                        if (resultData != null)
                        {
                            serverBookingType = resultData.booking_details?.parking_type; SelectBookingType();
                            txtVehicleNumber.Text = resultData.vehicle_number != null ? resultData.vehicle_number : "";
                            txtMobileNumber.Text = resultData.customer_details != null && resultData.customer_details.mobile_number != null ? resultData.customer_details.mobile_number : "";
                            SelectVehicleType(resultData.vehicle_type);
                        }
                        lblTagStatus.Text = response.response.message;
                    }
                    else
                    {
                        lblMessage.Text=response.response.message;
                    }
                }
            }
            catch (Exception ex)
            {
                imgLoader.Visible = false;
                // Exceptions here appear in a message box instead of the status label.
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Any change, typed or set by code, turns the signal red and is passed to detection as an
        /// edit before the preview refreshes.
        /// </summary>
        private void txtVehicleNumber_TextChanged(object sender, EventArgs e)
        {
            showSignal(0);
            detection?.ManualEdit();
            CustomerEntryPreview();
            lblVehicleNoByCamera.Visible = false;
        }
        /// <summary>
        /// Matches the type by trimmed, case-insensitive comparison; a null type compares as "",
        /// and no match clears the selection.
        /// </summary>
        void SelectVehicleType(string vehicleType)
        {
            var options = cmbVehicleType.DataSource as List<FareComboItem>;
            cmbVehicleType.SelectedItem = options?.FirstOrDefault(option => string.Equals(option.VehicleType.Trim(), (vehicleType ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// The fare fills the amount only while the base-fare box is checked; unchecking clears the
        /// amount, including anything typed. Example: a fare of "30" with the box checked gives an
        /// amount of "30".
        /// </summary>
        void getBaseFare()
        {
            if (chkBaseFare.Checked)
            {
                var item = cmbVehicleType.SelectedItem as FareComboItem;
                txtAmount.Text = item?.Fare?.amount ?? "";
            }
            else
            {
                txtAmount.Text = "";
            }
        }

        private void chkBaseFare_CheckedChanged(object sender, EventArgs e)
        {
            getBaseFare();
        }

        bool rfidFound = false;

        private void rBtn2w_CheckedChanged(object sender, EventArgs e)
        {
            getBaseFare();
        }

        private void rBtn4w_CheckedChanged(object sender, EventArgs e)
        {
            getBaseFare();
        }

        /// <summary>
        /// 0 shows the red signal; any other value shows green.
        /// </summary>
        void showSignal(int typ)
        {
            if (typ == 0)
            {
                picBoxSignal.Image = Resources.signal_red;
            }
            else {
                picBoxSignal.Image = Resources.signal_green;
            }
        }

        private void btnScanAgain_Click(object sender, EventArgs e)
        {
            ClearData();
        }
        private void btnOpenDoor_Click(object sender, EventArgs e)
        {
            OpenBarrier();
        }
        /// <summary>
        /// The button is disabled during the call so repeated presses do not queue barrier
        /// commands, and is re-enabled unless the control was disposed.
        /// </summary>
        public async void OpenBarrier()
        {
            if (!btnOpenDoor.Enabled) return;
            btnOpenDoor.Enabled = false;
            try { lblMessage.Text = await BarrierControl.Manual(this, "IN"); }
            finally { if (!IsDisposed) btnOpenDoor.Enabled = true; }
        }
        /// <summary>
        /// Public entry point that runs the same tag lookup as the Get Detail button.
        /// </summary>
        public async void GetTagDetails(bool skip = false)
        {
            if (entrySaveBusy) return;
            if (txtTagId.Text != "")
            {
                new EPC_ID_Splitter();
                if (FastagScanPolicy.IsCandidate(txtTagId.Text)) await LookUpTagWithBank();
                else { ClearTagVehicleDetails(); TAGSignature = ""; lblMessage.Text = "RFID ignored: not a valid FASTag. Use Scan QR for a parking pass."; }
                if(TAGSignature=="")
                {
                    rBtnFastTag.Enabled = false;
                    rBtnFastTag.Checked = false;
                }
            }
            
        }
        /// <summary>
        /// Besides clearing, this enables the poll timer and empties the tag box; it does nothing
        /// while a save runs.
        /// </summary>
        public void ResetVehicleInForm()
        {
            if (entrySaveBusy) return;
            code_time.Clear();
            ClearData();
            this.Refresh();
            rfidPollTimer.Enabled = true;
            txtTagId.Text = String.Empty;
            lblVehicleNoByCamera.Visible = false;
        }
        /// <summary>
        /// Passes a camera plate to detection, which decides whether it reaches the form through
        /// the handler set in the constructor.
        /// </summary>
        internal void ReceiveAnpr(string plate){detection?.Camera(plate);}
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Builds the layout. The constructor then replaces the booking-type items, makes the tag
        /// box read-only and binds the vehicle types. The poll timer is created here but only
        /// started when ResetVehicleInForm enables it.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            panelMain = new Panel();
            cmbVehicleType = new ComboBox();
            lblVehicleNoByCamera = new Label();
            btnOpenDoor = new Button();
            ddnType = new ComboBox();
            btnScanAgain = new Button();
            lblMessage = new Label();
            txtVehicleNumber = new TextBox();
            lblTagStatus = new Label();
            picBoxSignal = new PictureBox();
            imgLoader = new PictureBox();
            chkBaseFare = new CheckBox();
            panelPayment = new Panel();
            rBtnStaff = new RadioButton();
            rBtnFastTag = new RadioButton();
            rBtnCash = new RadioButton();
            rBtnUPI = new RadioButton();
            imgVehicle = new PictureBox();
            btnImageCapture = new Button();
            btnGetDetail = new Button();
            btnPrint = new Button();
            btnVehicleIn = new Button();
            txtAmount = new TextBox();
            txtMobileNumber = new TextBox();
            lblAmountCollect = new Label();
            lblVehicleType = new Label();
            lblBaseFare = new Label();
            lblAmount = new Label();
            lblMobileNumber = new Label();
            txtTagId = new TextBox();
            lblTagId = new Label();
            lblVehicleNumber = new Label();
            rfidPollTimer = new System.Windows.Forms.Timer(components);
            panelMain.SuspendLayout();
            ((ISupportInitialize)picBoxSignal).BeginInit();
            ((ISupportInitialize)imgLoader).BeginInit();
            panelPayment.SuspendLayout();
            ((ISupportInitialize)imgVehicle).BeginInit();
            SuspendLayout();
            // panelMain
            panelMain.Controls.Add(cmbVehicleType);
            panelMain.Controls.Add(lblVehicleNoByCamera);
            panelMain.Controls.Add(btnOpenDoor);
            panelMain.Controls.Add(ddnType);
            panelMain.Controls.Add(btnScanAgain);
            panelMain.Controls.Add(lblMessage);
            panelMain.Controls.Add(txtVehicleNumber);
            panelMain.Controls.Add(lblTagStatus);
            panelMain.Controls.Add(picBoxSignal);
            panelMain.Controls.Add(imgLoader);
            panelMain.Controls.Add(chkBaseFare);
            panelMain.Controls.Add(panelPayment);
            panelMain.Controls.Add(imgVehicle);
            panelMain.Controls.Add(btnImageCapture);
            panelMain.Controls.Add(btnGetDetail);
            panelMain.Controls.Add(btnPrint);
            panelMain.Controls.Add(btnVehicleIn);
            panelMain.Controls.Add(txtAmount);
            panelMain.Controls.Add(txtMobileNumber);
            panelMain.Controls.Add(lblAmountCollect);
            panelMain.Controls.Add(lblVehicleType);
            panelMain.Controls.Add(lblBaseFare);
            panelMain.Controls.Add(lblAmount);
            panelMain.Controls.Add(lblMobileNumber);
            panelMain.Controls.Add(txtTagId);
            panelMain.Controls.Add(lblTagId);
            panelMain.Controls.Add(lblVehicleNumber);
            panelMain.Dock = DockStyle.Fill;
            panelMain.Location = new Point(0, 0);
            panelMain.Name = "panel1";
            panelMain.Size = new Size(741, 535);
            panelMain.TabIndex = 0;
            panelMain.Paint += new PaintEventHandler(panelMain_Paint);
            // cmbVehicleType
            cmbVehicleType.FormattingEnabled = true;
            cmbVehicleType.Location = new Point(140, 161);
            cmbVehicleType.Name = "cmbVehicleType";
            cmbVehicleType.Size = new Size(281, 21);
            cmbVehicleType.TabIndex = 27;
            // lblVehicleNoByCamera
            lblVehicleNoByCamera.AutoSize = true;
            lblVehicleNoByCamera.Font = new Font("Verdana", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            lblVehicleNoByCamera.ForeColor = Color.Red;
            lblVehicleNoByCamera.Location = new Point(426, 71);
            lblVehicleNoByCamera.Name = "lblVehicleNoByCamera";
            lblVehicleNoByCamera.Size = new Size(261, 17);
            lblVehicleNoByCamera.TabIndex = 26;
            lblVehicleNoByCamera.Text = "Vehicle Number Scanned By Camera";
            lblVehicleNoByCamera.Visible = false;
            // btnOpenDoor
            btnOpenDoor.BackColor = Color.FromArgb(4, 164, 252);
            btnOpenDoor.FlatStyle = FlatStyle.Flat;
            btnOpenDoor.Font = new Font("Verdana", 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            btnOpenDoor.ForeColor = Color.White;
            btnOpenDoor.Location = new Point(21, 432);
            btnOpenDoor.Name = "btnOpenDoor";
            btnOpenDoor.Size = new Size(126, 38);
            btnOpenDoor.TabIndex = 25;
            btnOpenDoor.Text = "Open Door";
            btnOpenDoor.UseVisualStyleBackColor = false;
            btnOpenDoor.Click += new EventHandler(btnOpenDoor_Click);
            // ddnType
            ddnType.FormattingEnabled = true;
            ddnType.Items.AddRange(new object[] { "Parking Type", "Staff", "Police", "Press" });
            ddnType.Location = new Point(282, 323);
            ddnType.Name = "ddnType";
            ddnType.Size = new Size(163, 21);
            ddnType.TabIndex = 24;
            // btnScanAgain
            btnScanAgain.BackColor = Color.FromArgb(4, 164, 252);
            btnScanAgain.FlatStyle = FlatStyle.Flat;
            btnScanAgain.Font = new Font("Verdana", 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            btnScanAgain.ForeColor = Color.White;
            btnScanAgain.Location = new Point(610, 20);
            btnScanAgain.Name = "btnScanAgain";
            btnScanAgain.Size = new Size(106, 38);
            btnScanAgain.TabIndex = 23;
            btnScanAgain.Text = "NewScan";
            btnScanAgain.UseVisualStyleBackColor = false;
            btnScanAgain.Click += new EventHandler(btnScanAgain_Click);
            // lblMessage
            lblMessage.AutoSize = true;
            lblMessage.Font = new Font("Verdana", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            lblMessage.ForeColor = Color.FromArgb(0, 0, 64);
            lblMessage.Location = new Point(245, 450);
            lblMessage.Name = "lblMessage";
            lblMessage.Size = new Size(26, 18);
            lblMessage.TabIndex = 21;
            lblMessage.Text = "...";
            // txtVehicleNumber
            txtVehicleNumber.BorderStyle = BorderStyle.None;
            txtVehicleNumber.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            txtVehicleNumber.Location = new Point(140, 70);
            txtVehicleNumber.Name = "txtVehicleNumber";
            txtVehicleNumber.Size = new Size(281, 19);
            txtVehicleNumber.TabIndex = 1;
            txtVehicleNumber.TextChanged += new EventHandler(txtVehicleNumber_TextChanged);
            // lblTagStatus
            lblTagStatus.AutoSize = true;
            lblTagStatus.Font = new Font("Verdana", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            lblTagStatus.ForeColor = Color.FromArgb(0, 0, 64);
            lblTagStatus.Location = new Point(243, 401);
            lblTagStatus.Name = "lblTagStatus";
            lblTagStatus.Size = new Size(103, 18);
            lblTagStatus.TabIndex = 20;
            lblTagStatus.Text = "Tag Status";
            // picBoxSignal
            picBoxSignal.Location = new Point(636, 148);
            picBoxSignal.Name = "picBoxSignal";
            picBoxSignal.Size = new Size(62, 121);
            picBoxSignal.SizeMode = PictureBoxSizeMode.AutoSize;
            picBoxSignal.TabIndex = 18;
            picBoxSignal.TabStop = false;
            picBoxSignal.Tag = "0";
            // imgLoader
            imgLoader.Image = Resources.loading_gif;
            imgLoader.Location = new Point(282, 157);
            imgLoader.Name = "imgLoader";
            imgLoader.Size = new Size(150, 150);
            imgLoader.SizeMode = PictureBoxSizeMode.StretchImage;
            imgLoader.TabIndex = 16;
            imgLoader.TabStop = false;
            imgLoader.Visible = false;
            // chkBaseFare
            chkBaseFare.AutoSize = true;
            chkBaseFare.Location = new Point(148, 248);
            chkBaseFare.Name = "chkBaseFare";
            chkBaseFare.Size = new Size(15, 14);
            chkBaseFare.TabIndex = 6;
            chkBaseFare.UseVisualStyleBackColor = true;
            chkBaseFare.CheckedChanged += new EventHandler(chkBaseFare_CheckedChanged);
            // panelPayment
            panelPayment.Controls.Add(rBtnStaff);
            panelPayment.Controls.Add(rBtnFastTag);
            panelPayment.Controls.Add(rBtnCash);
            panelPayment.Controls.Add(rBtnUPI);
            panelPayment.Location = new Point(148, 288);
            panelPayment.Name = "panel3";
            panelPayment.Size = new Size(297, 29);
            panelPayment.TabIndex = 6;
            // rBtnStaff
            rBtnStaff.AutoSize = true;
            rBtnStaff.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            rBtnStaff.ForeColor = Color.FromArgb(0, 0, 64);
            rBtnStaff.Location = new Point(202, 4);
            rBtnStaff.Name = "rBtnStaff";
            rBtnStaff.Size = new Size(55, 21);
            rBtnStaff.TabIndex = 10;
            rBtnStaff.TabStop = true;
            rBtnStaff.Text = "Staff";
            rBtnStaff.UseVisualStyleBackColor = true;
            // rBtnFastTag
            rBtnFastTag.AutoSize = true;
            rBtnFastTag.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            rBtnFastTag.ForeColor = Color.FromArgb(0, 0, 64);
            rBtnFastTag.Location = new Point(116, 4);
            rBtnFastTag.Name = "rBtnFastTag";
            rBtnFastTag.Size = new Size(82, 21);
            rBtnFastTag.TabIndex = 9;
            rBtnFastTag.TabStop = true;
            rBtnFastTag.Text = "Fast Tag";
            rBtnFastTag.UseVisualStyleBackColor = true;
            // rBtnCash
            rBtnCash.AutoSize = true;
            rBtnCash.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            rBtnCash.ForeColor = Color.FromArgb(0, 0, 64);
            rBtnCash.Location = new Point(4, 5);
            rBtnCash.Name = "rBtnCash";
            rBtnCash.Size = new Size(58, 21);
            rBtnCash.TabIndex = 7;
            rBtnCash.Text = "Cash";
            rBtnCash.UseVisualStyleBackColor = true;
            // rBtnUPI
            rBtnUPI.AutoSize = true;
            rBtnUPI.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            rBtnUPI.ForeColor = Color.FromArgb(0, 0, 64);
            rBtnUPI.Location = new Point(62, 5);
            rBtnUPI.Name = "rBtnUPI";
            rBtnUPI.Size = new Size(48, 21);
            rBtnUPI.TabIndex = 8;
            rBtnUPI.TabStop = true;
            rBtnUPI.Text = "UPI";
            rBtnUPI.UseVisualStyleBackColor = true;
            // imgVehicle
            imgVehicle.Location = new Point(451, 148);
            imgVehicle.Name = "imgVehicle";
            imgVehicle.Size = new Size(139, 169);
            imgVehicle.SizeMode = PictureBoxSizeMode.StretchImage;
            imgVehicle.TabIndex = 4;
            imgVehicle.TabStop = false;
            imgVehicle.Visible = false;
            // btnImageCapture
            btnImageCapture.BackColor = Color.FromArgb(4, 164, 252);
            btnImageCapture.FlatStyle = FlatStyle.Flat;
            btnImageCapture.Font = new Font("Verdana", 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            btnImageCapture.ForeColor = Color.White;
            btnImageCapture.Location = new Point(451, 335);
            btnImageCapture.Name = "btnImageCapture";
            btnImageCapture.Size = new Size(139, 38);
            btnImageCapture.TabIndex = 9;
            btnImageCapture.Text = "Capture Image";
            btnImageCapture.UseVisualStyleBackColor = false;
            btnImageCapture.Visible = false;
            btnImageCapture.Click += new EventHandler(btnImageCapture_Click);
            // btnGetDetail
            btnGetDetail.BackColor = Color.FromArgb(4, 164, 252);
            btnGetDetail.FlatStyle = FlatStyle.Flat;
            btnGetDetail.Font = new Font("Verdana", 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            btnGetDetail.ForeColor = Color.White;
            btnGetDetail.Location = new Point(464, 20);
            btnGetDetail.Name = "btnGetDetail";
            btnGetDetail.Size = new Size(126, 38);
            btnGetDetail.TabIndex = 10;
            btnGetDetail.Text = "Get Detail";
            btnGetDetail.UseVisualStyleBackColor = false;
            btnGetDetail.Click += new EventHandler(btnGetDetail_Click);
            // btnPrint
            btnPrint.BackColor = Color.FromArgb(4, 164, 252);
            btnPrint.Enabled = false;
            btnPrint.FlatStyle = FlatStyle.Flat;
            btnPrint.Font = new Font("Verdana", 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            btnPrint.ForeColor = Color.White;
            btnPrint.Location = new Point(21, 388);
            btnPrint.Name = "btnPrint";
            btnPrint.Size = new Size(126, 38);
            btnPrint.TabIndex = 10;
            btnPrint.Text = "Print";
            btnPrint.UseVisualStyleBackColor = false;
            btnPrint.Click += new EventHandler(btnPrint_Click);
            // btnVehicleIn
            btnVehicleIn.BackColor = Color.FromArgb(4, 164, 252);
            btnVehicleIn.FlatStyle = FlatStyle.Flat;
            btnVehicleIn.Font = new Font("Verdana", 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            btnVehicleIn.ForeColor = Color.White;
            btnVehicleIn.Location = new Point(21, 344);
            btnVehicleIn.Name = "btnVehicleIn";
            btnVehicleIn.Size = new Size(126, 38);
            btnVehicleIn.TabIndex = 10;
            btnVehicleIn.Text = "Vehicle in";
            btnVehicleIn.UseVisualStyleBackColor = false;
            btnVehicleIn.Click += new EventHandler(btnVehicleIn_Click);
            // txtAmount
            txtAmount.BorderStyle = BorderStyle.None;
            txtAmount.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            txtAmount.Location = new Point(148, 205);
            txtAmount.Name = "txtAmount";
            txtAmount.Size = new Size(219, 19);
            txtAmount.TabIndex = 5;
            // txtMobileNumber
            txtMobileNumber.BorderStyle = BorderStyle.None;
            txtMobileNumber.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            txtMobileNumber.Location = new Point(140, 113);
            txtMobileNumber.Name = "txtMobileNumber";
            txtMobileNumber.Size = new Size(281, 19);
            txtMobileNumber.TabIndex = 2;
            // lblAmountCollect
            lblAmountCollect.AutoSize = true;
            lblAmountCollect.Font = new Font("Verdana", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            lblAmountCollect.ForeColor = Color.FromArgb(0, 0, 64);
            lblAmountCollect.Location = new Point(18, 294);
            lblAmountCollect.Name = "label6";
            lblAmountCollect.Size = new Size(115, 17);
            lblAmountCollect.TabIndex = 0;
            lblAmountCollect.Text = "Amount Collect";
            // lblVehicleType
            lblVehicleType.AutoSize = true;
            lblVehicleType.Font = new Font("Verdana", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            lblVehicleType.ForeColor = Color.FromArgb(0, 0, 64);
            lblVehicleType.Location = new Point(18, 162);
            lblVehicleType.Name = "label3";
            lblVehicleType.Size = new Size(93, 17);
            lblVehicleType.TabIndex = 0;
            lblVehicleType.Text = "Vehicle Type";
            // lblBaseFare
            lblBaseFare.AutoSize = true;
            lblBaseFare.Font = new Font("Verdana", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            lblBaseFare.ForeColor = Color.FromArgb(0, 0, 64);
            lblBaseFare.Location = new Point(18, 248);
            lblBaseFare.Name = "label5";
            lblBaseFare.Size = new Size(76, 17);
            lblBaseFare.TabIndex = 0;
            lblBaseFare.Text = "Base Fare";
            // lblAmount
            lblAmount.AutoSize = true;
            lblAmount.Font = new Font("Verdana", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            lblAmount.ForeColor = Color.FromArgb(0, 0, 64);
            lblAmount.Location = new Point(18, 205);
            lblAmount.Name = "label4";
            lblAmount.Size = new Size(64, 17);
            lblAmount.TabIndex = 0;
            lblAmount.Text = "Amount";
            // lblMobileNumber
            lblMobileNumber.AutoSize = true;
            lblMobileNumber.Font = new Font("Verdana", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            lblMobileNumber.ForeColor = Color.FromArgb(0, 0, 64);
            lblMobileNumber.Location = new Point(18, 114);
            lblMobileNumber.Name = "label2";
            lblMobileNumber.Size = new Size(111, 17);
            lblMobileNumber.TabIndex = 0;
            lblMobileNumber.Text = "Mobile Number";
            // txtTagId
            txtTagId.BorderStyle = BorderStyle.None;
            txtTagId.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            txtTagId.Location = new Point(140, 27);
            txtTagId.Name = "txtTagId";
            txtTagId.Size = new Size(281, 19);
            txtTagId.TabIndex = 1;
            txtTagId.TextChanged += new EventHandler(txtTagId_TextChanged);
            // lblTagId
            lblTagId.AutoSize = true;
            lblTagId.Font = new Font("Verdana", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            lblTagId.ForeColor = Color.FromArgb(0, 0, 64);
            lblTagId.Location = new Point(18, 28);
            lblTagId.Name = "label7";
            lblTagId.Size = new Size(75, 17);
            lblTagId.TabIndex = 0;
            lblTagId.Text = "Fastag ID";
            // lblVehicleNumber
            lblVehicleNumber.AutoSize = true;
            lblVehicleNumber.Font = new Font("Verdana", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            lblVehicleNumber.ForeColor = Color.FromArgb(0, 0, 64);
            lblVehicleNumber.Location = new Point(19, 71);
            lblVehicleNumber.Name = "label1";
            lblVehicleNumber.Size = new Size(115, 17);
            lblVehicleNumber.TabIndex = 0;
            lblVehicleNumber.Text = "Vehicle Number";
            // rfidPollTimer
            rfidPollTimer.Tick += new EventHandler(rfidPollTimer_Tick);
            // UC_VehicleIn
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(panelMain);
            Name = "UC_VehicleIn";
            Size = new Size(741, 535);
            ControlRemoved += new ControlEventHandler(UC_VehicleIn_ControlRemoved);
            panelMain.ResumeLayout(false);
            panelMain.PerformLayout();
            ((ISupportInitialize)picBoxSignal).EndInit();
            ((ISupportInitialize)imgLoader).EndInit();
            panelPayment.ResumeLayout(false);
            panelPayment.PerformLayout();
            ((ISupportInitialize)imgVehicle).EndInit();
            ResumeLayout(false);
        }
    }
}
