/*
 * The staff sign-in form. On load it checks the desktop version, then reuses a session stored on
 * this PC and closes with OK without any typing. Otherwise the Login button authenticates the
 * typed credentials, saves the session if it can and closes with OK. Apply copies a session into
 * RememberedGate and GlobalData, and Clear empties them again; Dashboard calls Clear after a
 * logout. The lifetime token cancels an in-flight sign-in when the form closes, and signingIn
 * allows one attempt at a time.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using DrabeVio.Utils;
using ValreDex.Utils;

namespace DrabeVio
{
    /// <summary>
    /// Staff sign-in. Closes with OK once GlobalData holds a signed-in session, either from the
    /// remembered session of this PC or from the typed login.
    /// </summary>
    public class Login : Form
    {
        /// <summary>
        /// Cancelled and disposed in FormClosed, so an Authenticate still waiting on it ends with
        /// OperationCanceledException.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private bool signingIn;
        private Label lblUsername;
        private Label lblPassword;
        private Label lblVersion;
        private TextBox txtUsername;
        private TextBox txtPassword;
        private Button btnLogin;
        private PictureBox imgLoader;

        public Login()
        {
            InitializeComponent();
            LoginDesign.Build(this);
            Load += Login_Load;
            FormClosed += (s, e) => { lifetime.Cancel(); lifetime.Dispose(); };
        }

        private async void Login_Load(object sender, EventArgs e)
        {
            try
            {
                await DesktopVersion.Check();
                DesktopVersion.ShowLogin(this, "This app version is up to date.", false);
            }
            catch (Exception ex)
            {
                // When an update is required, the stored session is not used and the form stays
                // open with the message.
                bool blocked = ex is DesktopUpdateRequiredException || DesktopVersion.UpdateRequired;
                DesktopVersion.ShowLogin(this, ex is HttpRequestException
                    ? "Could not check the desktop version. Check the connection and retry sign-in." : ex.Message, blocked);
                if (blocked) return;
            }
            // The form can close while the version check is awaited.
            if (IsDisposed) return;
            DesktopSession remembered = DesktopSession.Read();
            // With no stored session, the form waits for a typed login.
            if (remembered == null) return;
            Apply(remembered);
            DialogResult = DialogResult.OK;
            Close();
        }

        private async void btnLogin_Click(object sender, EventArgs e)
        {
            // A second click while a request runs, or any click once an update is required, is
            // ignored.
            if (signingIn || DesktopVersion.UpdateRequired) return;
            signingIn = true;
            btnLogin.Enabled = false;
            imgLoader.Visible = true;
            try
            {
                DesktopSession session = await new SessionSignInClient()
                    .Authenticate(txtUsername.Text, txtPassword.Text, 0, 0, lifetime.Token);
                // The form may have closed during the request, and then nothing is applied.
                if (IsDisposed) return;
                // The session stays in memory for this run even when this PC cannot store it.
                try { DesktopSession.Save(session); } catch { }
                Apply(session);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (OperationCanceledException)
            {
                if (!IsDisposed) DesktopVersion.ShowLogin(this, "Sign-in timed out. Try again when the connection is available.", false);
            }
            catch (HttpRequestException)
            {
                if (!IsDisposed) DesktopVersion.ShowLogin(this, "Could not reach the server. Check the connection and try again.", false);
            }
            catch (Exception ex)
            {
                // InvalidOperationException messages are shown as they are, while other errors get
                // a generic text. Only DesktopUpdateRequiredException blocks further sign-in.
                if (!IsDisposed) DesktopVersion.ShowLogin(this, ex is InvalidOperationException ? ex.Message
                    : "Sign-in could not complete. Please try again.", ex is DesktopUpdateRequiredException);
            }
            finally
            {
                if (!IsDisposed)
                {
                    // The password is cleared after every outcome, and the button stays disabled
                    // if an update is now required.
                    txtPassword.Clear();
                    imgLoader.Visible = false;
                    btnLogin.Enabled = !DesktopVersion.UpdateRequired;
                    signingIn = false;
                }
            }
        }

        /// <summary>Makes the session the signed-in one: token, profile and the saved slip options.</summary>
        internal static void Apply(DesktopSession session)
        {
            LoginModal.Result profile = session.Profile;
            RememberedGate.Current = session;
            GlobalData.AuthToken = session.Token;
            // int.Parse throws on a missing or non-numeric id. By then RememberedGate and the
            // token are already set.
            GlobalData.StaffId = int.Parse(profile.staff_id);
            GlobalData.VendorId = int.Parse(profile.vendor_id);
            GlobalData.StaffName = profile.staff_name;
            GlobalData.ParkingName = profile.vendor_details.parking_name;
            GlobalData.ParkingAddress = profile.vendor_details.address;
            // Missing payment type, monthly pass or fares become empty values, so later readers of
            // GlobalData get no null.
            GlobalData.PayScreen = profile.vendor_details.payment_type ?? "";
            GlobalData.MonthlyPass = profile.vendor_active_plan?.monthly_pass ?? "";
            GlobalData.fare_info_price = profile.fare_info_price ?? new Dictionary<string, List<FareInfo>>();
            // The slip options come from this PC's saved settings, not from the profile.
            GlobalData.AutoInOut = ValreDex.Properties.Settings.Default.auto_inout;
            GlobalData.AutoClose = ValreDex.Properties.Settings.Default.auto_close;
            GlobalData.ShowSeparateDateTime = ValreDex.Properties.Settings.Default.date_separate;
            SessionRecovery.Reset();
        }

        /// <summary>Clears the signed-in staff member.</summary>
        internal static void Clear()
        {
            // The slip options in GlobalData are left as they are; Apply sets them again at the
            // next sign-in.
            RememberedGate.Current = null;
            GlobalData.AuthToken = null;
            GlobalData.StaffId = 0;
            GlobalData.VendorId = 0;
            GlobalData.StaffName = null;
            GlobalData.ParkingName = null;
            GlobalData.ParkingAddress = null;
            GlobalData.PayScreen = null;
            GlobalData.MonthlyPass = null;
            GlobalData.fare_info_price = null;
        }

        /// <summary>
        /// The loader image stays hidden until a sign-in starts, and the version label gets no text
        /// here.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblUsername = new Label();
            this.lblPassword = new Label();
            this.lblVersion = new Label();
            this.txtUsername = new TextBox();
            this.txtPassword = new TextBox();
            this.btnLogin = new Button();
            this.imgLoader = new PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.imgLoader)).BeginInit();
            this.SuspendLayout();
            this.lblUsername.Location = new System.Drawing.Point(40, 40);
            this.lblUsername.Name = "label1";
            this.lblUsername.Size = new System.Drawing.Size(200, 20);
            this.lblUsername.Text = "Username";
            this.txtUsername.Location = new System.Drawing.Point(40, 62);
            this.txtUsername.MaxLength = 150;
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(300, 22);
            this.lblPassword.Location = new System.Drawing.Point(40, 96);
            this.lblPassword.Name = "label2";
            this.lblPassword.Size = new System.Drawing.Size(200, 20);
            this.lblPassword.Text = "Password";
            this.txtPassword.Location = new System.Drawing.Point(40, 118);
            this.txtPassword.MaxLength = 256;
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(300, 22);
            this.txtPassword.UseSystemPasswordChar = true;
            this.btnLogin.Location = new System.Drawing.Point(40, 156);
            this.btnLogin.Name = "btnLogin";
            this.btnLogin.Size = new System.Drawing.Size(300, 32);
            this.btnLogin.Text = "Login";
            this.btnLogin.Click += new EventHandler(this.btnLogin_Click);
            this.imgLoader.Image = ValreDex.Properties.Resources.loading_gif;
            this.imgLoader.Location = new System.Drawing.Point(346, 160);
            this.imgLoader.Name = "imgLoader";
            this.imgLoader.Size = new System.Drawing.Size(24, 24);
            this.imgLoader.SizeMode = PictureBoxSizeMode.Zoom;
            this.imgLoader.Visible = false;
            this.lblVersion.Location = new System.Drawing.Point(40, 200);
            this.lblVersion.Name = "label9";
            this.lblVersion.Size = new System.Drawing.Size(300, 20);
            this.ClientSize = new System.Drawing.Size(400, 240);
            this.Controls.Add(this.lblUsername);
            this.Controls.Add(this.txtUsername);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.btnLogin);
            this.Controls.Add(this.imgLoader);
            this.Controls.Add(this.lblVersion);
            this.Name = "Login";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "ValreDex · Sign in";
            ((System.ComponentModel.ISupportInitialize)(this.imgLoader)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
