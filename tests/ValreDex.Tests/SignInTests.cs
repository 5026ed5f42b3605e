/*
 * Signs in against the parking web API in two ways: directly through SessionSignInClient, and by
 * filling and clicking the Login form on the UI thread. It then checks what sign-in puts into
 * GlobalData and RememberedGate. The last test signs the token out, expects AppAccess.Refresh to
 * fail and the Dashboard's session banner to show, and then restores the session through
 * SessionSignInForm.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrabeVio;
using DrabeVio.Utils;
using ValreDex.Utils;
using Xunit;

namespace ValreDex.Tests
{
    /// <summary>Sign-in against the parking web API stand-in (stubs/start-server).</summary>
    [Collection("GlobalData")]
    public class SignInTests
    {
        [Fact]
        public async Task SeedAccountSignsInAndWrongPasswordIsRefused()
        {
            DesktopSession session = await new SessionSignInClient().Authenticate("asha", "asha-pass-21", 0, 0, CancellationToken.None);
            Assert.Equal("21", session.Profile.staff_id);
            // Valid is judged against the current UTC time passed in.
            Assert.True(session.Valid(DateTime.UtcNow));

            // A wrong password ends in an InvalidOperationException carrying the staff-facing
            // message, not in a returned session.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(
                () => new SessionSignInClient().Authenticate("asha", "wrong-password", 0, 0, CancellationToken.None));
            Assert.Equal("Sign-in was not accepted. Check your staff login and password.", refused.Message);
        }

        /// <summary>Signs in through the sign-in form as staff do; returns once it closed with OK.</summary>
        static async Task SignIn(string user, string password)
        {
            // Without this, the form signs in the session that an earlier test left remembered.
            DesktopSession.Clear();
            // Controls exist once the form is constructed, so the fields are filled before Show.
            using (var login = new Login())
            {
                UiThread.Find<TextBox>(login, "txtUsername").Text = user;
                UiThread.Find<TextBox>(login, "txtPassword").Text = password;
                login.Show();
                UiThread.Find<Button>(login, "btnLogin").PerformClick();
                // Polls every 50 ms for up to 20 seconds. SignIn is only awaited inside
                // UiThread.Run, where the form's handlers get pumped.
                await UiThread.Until(() => login.DialogResult == DialogResult.OK, "sign-in");
            }
        }

        [Fact]
        public void SignInFormFillsTheSignedInStaff() => UiThread.Run(async () =>
        {
            DesktopSession.Clear();
            using (var login = new Login())
            {
                login.Show();
                var button = UiThread.Find<Button>(login, "btnLogin");
                // No login or password is set here, so this click must be refused.
                button.PerformClick();
                // The button is disabled while the attempt runs; once it is enabled again, the
                // refusal message is in place.
                await UiThread.Until(() => button.Enabled, "the refusal");
                Assert.Equal("Enter your staff login and password.", UiThread.Find<Label>(login, "DesktopVersionMessage").Text);
                // DialogResult None means the form stayed open.
                Assert.Equal(DialogResult.None, login.DialogResult);
            }
            await SignIn("asha", "asha-pass-21");
            Assert.Equal(21, GlobalData.StaffId);
            Assert.Equal(7, GlobalData.VendorId);
            // The token is exactly 64 lowercase hex characters.
            Assert.Matches("^[a-f0-9]{64}$", GlobalData.AuthToken);
            // Same checks for one shared string instance, not merely equal text.
            Assert.Same(RememberedGate.Current.Token, GlobalData.AuthToken);
            Assert.False(string.IsNullOrEmpty(GlobalData.StaffName));
            Assert.False(string.IsNullOrEmpty(GlobalData.ParkingName));
            Assert.False(string.IsNullOrEmpty(GlobalData.ParkingAddress));
            // The following values come with the signed-in vendor's settings, not from the form.
            Assert.Equal("Out", GlobalData.PayScreen);
            Assert.Equal("1", GlobalData.MonthlyPass);
            Assert.Contains("car", GlobalData.fare_info_price.Keys);
        });

        [Fact]
        public void RejectedSessionShowsTheMainWindowsSignInUntilStaffSignInAgain() => UiThread.Run(async () =>
        {
            await SignIn("ravi", "ravi-pass-22");
            string rejected = GlobalData.AuthToken;
            using (var dashboard = new Dashboard())
            {
                // The hardware and camera duties of the Shown handler belong to other tests.
                dashboard.Shown -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), dashboard, typeof(Dashboard).GetMethod("Dashboard_Shown", BindingFlags.NonPublic | BindingFlags.Instance));
                dashboard.Show();
                // Signing the token out means the next Refresh is refused, which sets
                // SessionRecovery.Required and brings up the banner.
                await RememberedGate.SignOut(rejected);
                Assert.False(await AppAccess.Refresh());
                Assert.True(SessionRecovery.Required);
                var banner = UiThread.Find<Panel>(dashboard, "panelSession");
                await UiThread.Until(() => banner.Visible, "the session banner");
                var signIn = UiThread.Find<Button>(banner, "btnSessionSignIn");
                // The sign-in button must lie wholly inside the banner's client area, not clipped.
                Assert.True(banner.ClientRectangle.Contains(signIn.Bounds));

                // The click is posted so the dialog can open while this method waits for it.
                dashboard.BeginInvoke((Action)(() => signIn.PerformClick()));
                await UiThread.Until(() => Application.OpenForms.OfType<SessionSignInForm>().Any(f => f.Visible), "the sign-in dialog");
                var restore = Application.OpenForms.OfType<SessionSignInForm>().Single();
                UiThread.Find<TextBox>(restore, "StaffLogin").Text = "ravi";
                UiThread.Find<TextBox>(restore, "StaffPassword").Text = "ravi-pass-22";
                // The dialog has exactly one Button; Single would throw otherwise.
                restore.Controls.OfType<Button>().Single().PerformClick();
                await UiThread.Until(() => !banner.Visible, "the banner to close");
            }
            Assert.False(SessionRecovery.Required);
            // Restoring issues a new token, and access loads again with it.
            Assert.NotEqual(rejected, GlobalData.AuthToken);
            Assert.True(await AppAccess.Refresh());
            // Rejected again by another request: a renewal that cannot be made yet (503) loads no access.
            SessionRecovery.Reject(GlobalData.AuthToken);
            Assert.False(await AppAccess.Refresh());
        });
    }
}
