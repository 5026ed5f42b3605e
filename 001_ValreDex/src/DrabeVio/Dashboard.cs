/*
 * The main staff window shown after sign-in. The constructor builds the header, the session
 * banner, the navigation column and four pages, then fills the header's Settings menu with tool
 * dialogs. Hardware, the customer display, the audit monitor and the photo queue start only once
 * the window is on screen. Closing removes the session subscription and disposes the pages and the
 * monitor. Every navigation button goes through ShowPage, which toggles Visible. Logout signs out
 * remotely, clears the stored session and stops hardware before closing. LoggedOut then tells the
 * caller to bring back sign-in, and FormClosed clears the GlobalData account.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrabeVio.Screens;
using DrabeVio.Utils;
using ValreDex.Hardware;
using ValreDex.Payments;
using ValreDex.Utils;

namespace DrabeVio
{
    /// <summary>
    /// Main window: a header with the staff and parking, the navigation column and the pages,
    /// which are switched by Visible and created for the signed-in account.
    /// </summary>
    public partial class Dashboard : Form
    {
        private Panel panelHeader;
        private Panel panelMenu;
        private Panel panelContent;
        private Panel panelSession;
        private Label lblSession;
        private Button btnSessionSignIn;
        private Label lblParkingName;
        private Label lblStaffName;
        private HeaderAvatar avatar;
        private HeaderActionButton btnScanQr;
        private HeaderActionButton btnTools;
        private HeaderActionButton btnLogout;
        private ContextMenuStrip toolsMenu;
        private Button btnDashboard;
        private Button btnVehicleIn;
        private Button btnVehicleOut;
        private Button btnHistory;
        private UC_Dashboard home;
        private UC_VehicleIn vehicleIn;
        private UC_VehicleOut vehicleOut;
        private UC_History history;
        private CameraAuditMonitor auditMonitor;

        /// <summary>True when the window closed through Logout, so the sign-in form comes back.</summary>
        public bool LoggedOut { get; private set; }

        public Dashboard()
        {
            InitializeComponent();
            // Both labels copy GlobalData once, when the window is built, and this form never
            // refreshes them, so the account must already be applied.
            lblParkingName.Text = GlobalData.ParkingName;
            lblStaffName.Text = GlobalData.StaffName;
            // Each page starts hidden. ShowPage reveals the home page, and UC_Dashboard loads its
            // counts whenever it becomes visible.
            home = new UC_Dashboard { Dock = DockStyle.Fill, Visible = false };
            vehicleIn = new UC_VehicleIn { Dock = DockStyle.Fill, Visible = false };
            vehicleOut = new UC_VehicleOut { Dock = DockStyle.Fill, Visible = false };
            history = new UC_History { Dock = DockStyle.Fill, Visible = false };
            panelContent.Controls.AddRange(new Control[] { home, vehicleIn, vehicleOut, history });
            ShowPage(btnDashboard);
            // Tools menu: the forms that nothing else opens.
            AddTool("Camera settings", () => { using (var settings = new CameraSettingsForm()) settings.ShowDialog(this); });
            AddTool("Hardware settings", () => { using (var settings = new LaneWorkstationSettings(this)) settings.ShowDialog(this); });
            AddTool("ANPR setup", () => { try { using (var setup = new LocalAnprSettings()) setup.ShowDialog(this); } catch (InvalidOperationException error) { MessageBox.Show(this, error.Message, "ANPR setup"); } });
            AddTool("Camera live", () => { using (var live = new CameraLiveForm()) live.ShowDialog(this); });
            // The lambda reads auditMonitor when the item is clicked, so it gets the monitor
            // created in Dashboard_Shown rather than the null the field holds during construction.
            AddTool("Camera audit", () => { using (var audit = new CameraAuditForm(auditMonitor)) audit.ShowDialog(this); });
            AddTool("Camera review", () => { using (var review = new CameraReviewForm(auditMonitor)) review.ShowDialog(this); });
            AddTool("Customer display", () => CustomerDisplay.Configure(this));
            AddTool("Customer TV", () => CustomerTv.Configure(this));
            AddTool("LED boards", () => { using (var settings = new TrafficLedSettings()) settings.ShowDialog(this); });
            AddTool("Shared hardware", () => HubNetwork.Show(this));
            // The event is static and can fire off the UI thread. FormClosed unsubscribes so the
            // closed window is not kept alive or called.
            SessionRecovery.Changed += SessionChanged;
            Shown += Dashboard_Shown;
            FormClosed += Dashboard_FormClosed;
        }

        private void Dashboard_Shown(object sender, EventArgs e)
        {
            // Shown fires once, after the handle exists, so SessionChanged's BeginInvoke can work
            // from here on.
            HardwareHub.Start(this);
            CustomerDisplay.Initialize(this);
            auditMonitor = new CameraAuditMonitor();
            // The flush result is kept only to discard it; the handler does not wait for it.
            var ignored = PhotoQueue.Flush();
            // Changes raised before the handle existed were dropped by SessionChanged, so this
            // call brings the banner up to date.
            SessionChanged();
        }

        /// <summary>Shows the page of the navigation button and hides the others.</summary>
        private void ShowPage(Button selected)
        {
            // Each page's Visible is a comparison with the selected button, so passing one of the
            // four navigation buttons leaves exactly its page showing.
            home.Visible = selected == btnDashboard;
            vehicleIn.Visible = selected == btnVehicleIn;
            vehicleOut.Visible = selected == btnVehicleOut;
            history.Visible = selected == btnHistory;
            foreach (Button button in new[] { btnDashboard, btnVehicleIn, btnVehicleOut, btnHistory })
                LightTheme.Navigation(button, button == selected);
        }

        /// <summary>Adds an entry to the header's tools menu.</summary>
        private void AddTool(string text, Action open)
        {
            // The menu's click handler ignores sender and arguments and just runs the stored
            // action.
            toolsMenu.Items.Add(text, null, (s, e) => open());
        }

        /// <summary>
        /// Scan QR: the QR scanner types the pass code into the box and ends it with Enter; the
        /// Vehicle In page fills itself from the code.
        /// </summary>
        private async void btnScanQr_Click(object sender, EventArgs e)
        {
            string code;
            using (var scan = new Form { Name = "ScanQr", Text = "Scan QR", ClientSize = new Size(420, 130), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false })
            {
                var box = new TextBox { Name = "txtQrCode", Bounds = new Rectangle(16, 40, 388, 26) };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(304, 82, 100, 32) };
                scan.Controls.AddRange(new Control[] { new Label { Text = "Scan the parking pass QR code.", Bounds = new Rectangle(16, 12, 388, 24) }, box, ok });
                scan.AcceptButton = ok;
                // Cancelling, or confirming an empty or whitespace code, returns before anything
                // changes, so the current page stays.
                if (scan.ShowDialog(this) != DialogResult.OK || box.Text.Trim() == "") return;
                code = box.Text.Trim();
            }
            // The Vehicle In page is shown first so the scan's result appears where the operator
            // is looking.
            ShowPage(btnVehicleIn);
            await vehicleIn.VehicleScanByCode(code);
        }

        /// <summary>Raised off the UI thread: the banner follows SessionRecovery.Required.</summary>
        private void SessionChanged()
        {
            // BeginInvoke needs a window handle. Calls made before the handle exists or after
            // disposal are dropped.
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke((Action)(() =>
            {
                // The window can close between posting and running, so disposal is checked again
                // on the UI thread.
                if (IsDisposed) return;
                lblSession.Text = SessionRecovery.Message;
                panelSession.Visible = SessionRecovery.Required;
            }));
        }

        private async void btnSessionSignIn_Click(object sender, EventArgs e)
        {
            // Without an applied account, for example after Login.Clear set both ids to 0, the
            // banner's button does nothing.
            if (GlobalData.StaffId <= 0 || GlobalData.VendorId <= 0) return;
            using (var signIn = new SessionSignInForm())
                if (signIn.ShowDialog(this) != DialogResult.OK) return;
            SessionChanged();
            await AppAccess.Refresh();
        }

        private async void btnLogout_Click(object sender, EventArgs e)
        {
            // Disabling the button first stops a second click from starting another sign-out while
            // the first is awaited.
            btnLogout.Enabled = false;
            // The remote sign-out uses the token before FormClosed's Login.Clear nulls it, which
            // is why it is awaited first.
            await RememberedGate.SignOut(GlobalData.AuthToken);
            DesktopSession.Clear();
            HardwareHub.Stop();
            LoggedOut = true;
            Close();
        }

        private void Dashboard_FormClosed(object sender, FormClosedEventArgs e)
        {
            SessionRecovery.Changed -= SessionChanged;
            LocalAnprStartup.Cancel();
            auditMonitor?.Dispose();
            auditMonitor = null;
            foreach (Control page in new Control[] { home, vehicleIn, vehicleOut, history }) page.Dispose();
            // Only a logout clears the account. Any other close leaves GlobalData as it was.
            if (LoggedOut) Login.Clear();
        }

        private Button NavigationButton(string name, string text, int top)
        {
            var button = new Button
            {
                Name = name,
                Text = text,
                FlatStyle = FlatStyle.Flat,
                Bounds = new Rectangle(10, top, 200, 44),
                Cursor = Cursors.Hand
            };
            // All four buttons share this handler, which casts sender back to the clicked button.
            button.Click += (s, e) => ShowPage((Button)s);
            panelMenu.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Docked controls are laid out from the last added back to the first. The header therefore
        /// takes the top edge, the session banner sits under it, the menu takes the left side and
        /// the content fills the rest.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelHeader = new Panel();
            this.panelMenu = new Panel();
            this.panelContent = new Panel();
            this.panelSession = new Panel();
            this.lblSession = new Label();
            this.btnSessionSignIn = new Button();
            this.lblParkingName = new Label();
            this.lblStaffName = new Label();
            this.avatar = new HeaderAvatar();
            this.btnScanQr = new HeaderActionButton("btnScanQr", "Scan QR", "upi", LightTheme.Accent);
            this.btnTools = new HeaderActionButton("btnTools", "Settings", "settings", LightTheme.Accent);
            this.btnLogout = new HeaderActionButton("btnLogout", "Logout", "logout", Color.FromArgb(195, 66, 76));
            this.toolsMenu = new ContextMenuStrip();
            this.SuspendLayout();
            this.panelHeader.Dock = DockStyle.Top;
            this.panelHeader.Size = new Size(1100, 64); // the client width, so the right-anchored buttons keep their place
            this.panelHeader.Name = "panelHeader";
            this.avatar.Bounds = new Rectangle(16, 12, 40, 40);
            this.lblParkingName.Bounds = new Rectangle(66, 8, 420, 28);
            this.lblParkingName.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
            this.lblParkingName.Name = "lblParkingName";
            this.lblStaffName.Bounds = new Rectangle(68, 36, 420, 22);
            this.lblStaffName.Name = "lblStaffName";
            this.btnScanQr.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnScanQr.Bounds = new Rectangle(680, 12, 130, 40);
            this.btnScanQr.Click += new EventHandler(this.btnScanQr_Click);
            this.btnTools.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnTools.Bounds = new Rectangle(820, 12, 130, 40);
            this.btnTools.Click += (s, e) => this.toolsMenu.Show(this.btnTools, new Point(0, this.btnTools.Height));
            this.btnLogout.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnLogout.Bounds = new Rectangle(960, 12, 120, 40);
            this.btnLogout.Click += new EventHandler(this.btnLogout_Click);
            this.panelHeader.Controls.AddRange(new Control[] { this.avatar, this.lblParkingName, this.lblStaffName, this.btnScanQr, this.btnTools, this.btnLogout });
            this.panelSession.Dock = DockStyle.Top;
            this.panelSession.Size = new Size(1100, 44); // as the header: the Sign in button keeps its place
            this.panelSession.Name = "panelSession";
            this.panelSession.Visible = false;
            this.panelSession.BackColor = Color.FromArgb(253, 236, 200);
            this.lblSession.Bounds = new Rectangle(16, 0, 860, 44);
            this.lblSession.TextAlign = ContentAlignment.MiddleLeft;
            this.lblSession.Name = "lblSession";
            this.btnSessionSignIn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnSessionSignIn.Bounds = new Rectangle(960, 6, 120, 32);
            this.btnSessionSignIn.Name = "btnSessionSignIn";
            this.btnSessionSignIn.Text = "Sign in";
            this.btnSessionSignIn.Click += new EventHandler(this.btnSessionSignIn_Click);
            this.panelSession.Controls.AddRange(new Control[] { this.lblSession, this.btnSessionSignIn });
            this.panelMenu.Dock = DockStyle.Left;
            this.panelMenu.Width = 220;
            this.panelMenu.Name = "panelMenu";
            this.btnDashboard = NavigationButton("btnDashboard", "Dashboard", 12);
            this.btnVehicleIn = NavigationButton("btnVehicleIn", "Vehicle In", 62);
            this.btnVehicleOut = NavigationButton("btnVehicleOut", "Vehicle Out", 112);
            this.btnHistory = NavigationButton("btnHistory", "History", 162);
            this.panelContent.Dock = DockStyle.Fill;
            this.panelContent.Name = "panelContent";
            this.ClientSize = new Size(1100, 720);
            this.MinimumSize = new Size(1000, 680);
            this.Controls.Add(this.panelContent);
            this.Controls.Add(this.panelMenu);
            this.Controls.Add(this.panelSession);
            this.Controls.Add(this.panelHeader);
            this.Name = "Dashboard";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "ValreDex";
            this.WindowState = FormWindowState.Maximized;
            this.ResumeLayout(false);
        }
    }
}
