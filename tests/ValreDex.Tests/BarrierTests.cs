/*
 * Checks barrier controller setup and opening through the main window. Each test effectively runs
 * twice. The outer run (no marker variable) creates a network namespace and a data folder, re-runs
 * only that test inside the namespace with dotnet test, and passes only if the inner run passed.
 * The inner run (marker set) runs the async flow on its own STA thread with a message loop, so
 * modal forms, BeginInvoke and polling work as they do in the app. Flows sign in by setting
 * GlobalData and private LaneWorkstation fields through reflection, reach settings forms through
 * Open, and wait with Until. The FC test starts a controller process and collects the pulses it
 * prints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrabeVio;
using DrabeVio.Screens;
using DrabeVio.Utils;
using ValreDex.Hardware;
using Xunit;

namespace ValreDex.Tests
{
    /// <summary>
    /// Barrier controllers through the main window. Controllers sit at private addresses, so each
    /// test runs again in its own process inside a network namespace made for it (needs root and
    /// iproute2): 192.168.77.2 on its loopback, no other interface, nothing reaches the host network.
    /// </summary>
    [Collection("GlobalData")]
    public class BarrierTests
    {
        /// <summary>
        /// The presence of this environment variable marks the inner run; its value is the
        /// namespace name.
        /// </summary>
        const string Inside = "VALREDEX_BARRIER_NETNS";
        /// <summary>
        /// Message expected on the IN page whenever an opening command is acknowledged.
        /// </summary>
        const string Acknowledged = "IN barrier · controller acknowledged opening command";

        [Fact]
        public void DoorSetupSavesTheControllerAndEachInOpeningSendsOnePulse() => InNamespace(async () =>
        {
            var pulses = new List<string>();
            var dashboard = SignedInMainWindow();
            Dashboard restarted = null;
            // The controller starts before the try, so the finally always kills it and waits for
            // it to exit. That frees the address and port for the second controller below.
            using (var controller = FcController("FC59STANDIN00001", pulses))
            try
            {
                // No barrier target exists before Door Setup is saved.
                Assert.Null(dashboard.BarrierTarget());
                // Boom barrier settings → Door59 / FC controller → Door Setup at 192.168.77.2:8000.
                var page = Find<UC_VehicleIn>(dashboard);
                var settings = await BoomBarrierSettings(page);
                var setup = await Open<Door59Setup>(() => Find<Button>(settings, "LaneControllerConnection").PerformClick());
                Find<TextBox>(setup, "DoorAddress").Text = "192.168.77.2";
                Find<TextBox>(setup, "DoorPort").Text = "8000";
                Find<Button>(setup, "SaveDoorSetup").PerformClick();
                await Until(() => setup.IsDisposed);
                string target = dashboard.BarrierTarget();
                // The expected target is built from the address, port and the serial that the
                // running controller reports. Saving setup must therefore have read
                // FC59STANDIN00001 from it.
                Assert.Equal(new Door59Controller { Address = "192.168.77.2", Port = 8000, Serial = "FC59STANDIN00001" }.Target, target);
                // Channel index 1 matches the "relay 1 pulse" lines checked below.
                Find<ComboBox>(settings, "InBarrierChannel").SelectedIndex = 1;
                Find<CheckBox>(settings, "EnableAutoBarriers").Checked = true;
                Find<Button>(settings, "SaveBarrierSettings").PerformClick();
                await Until(() => settings.IsDisposed);
                await CloseAutomaticParking();
                Assert.Equal(target, BarrierControl.Store.Load(BarrierControl.Scope).Target);

                // A saved Vehicle IN pulses relay 1 once; its booking is never pulsed again, and
                // Open barrier during the cooldown sends nothing.
                Assert.Equal(Acknowledged, await BarrierControl.AfterSave(page, BarrierControl.Scope, "IN", "501", true));
                // Opening the barrier right after the automatic pulse falls inside the pulse
                // gate's busy period, so it sends nothing.
                Assert.Equal("IN barrier · " + BarrierPulseGate.BusyMessage, await OpenBarrier(page));
                // Waits 5.2 seconds so the busy period is over before the repeat check and the
                // manual open.
                await Task.Delay(5200);
                // Booking 501 was already attempted, so a second save of it sends no command even
                // after the wait.
                Assert.Equal("IN barrier command already attempted · no repeat sent", await BarrierControl.AfterSave(page, BarrierControl.Scope, "IN", "501", true));
                Assert.Equal(Acknowledged, await OpenBarrier(page));
                await Until(() => pulses.Count == 2);
                // Exactly two pulses reach relay 1: one from the saved entry and one from the
                // manual open. The busy and repeat cases added none.
                Assert.Equal(new[] { "relay 1 pulse", "relay 1 pulse" }, pulses.ToArray());

                // The lane start takes up the saved controller again.
                restarted = new Dashboard();
                restarted.RestoreLaneController();
                Assert.Equal(target, restarted.BarrierTarget());
                Assert.Equal("Connected · 192.168.77.2:8000", await restarted.CheckLaneController());
            }
            finally { controller.Kill(); controller.WaitForExit(); }
            // Another controller answering at that address is not used.
            using (var other = FcController("FC59STANDIN00002", pulses))
            try
            {
                // A controller with a different serial at the same address is refused, and the
                // target is cleared.
                Assert.Equal("Controller identity changed · review Door Setup", await restarted.CheckLaneController());
                Assert.Null(restarted.BarrierTarget());
            }
            finally { other.Kill(); other.WaitForExit(); }
        });

        [Fact]
        public void ZktSetupIsCommissionedAndThenTheInBarrierOpens() => InNamespace(async () =>
        {
            var dashboard = SignedInMainWindow();
            var page = Find<UC_VehicleIn>(dashboard);
            var settings = await BoomBarrierSettings(page);
            var setup = await Open<ZktControllerSetup>(() => Find<Button>(settings, "ZktControllerSetup").PerformClick());
            Find<TextBox>(setup, "ZktAddress").Text = "192.168.77.20";
            Find<Button>(setup, "CheckZktConnection").PerformClick();
            // Save is enabled only after the connection check succeeds, so the test waits for it
            // before clicking.
            await Until(() => Find<Button>(setup, "SaveZktSetup").Enabled);
            Find<Button>(setup, "SaveZktSetup").PerformClick();
            await Until(() => settings.IsDisposed);
            await CloseAutomaticParking();
            // Before commissioning, the ZKT barrier is held and does not open.
            Assert.Equal("ZKT barrier held · independent relay verification pending", await OpenBarrier(page));

            // The installer pulses Main and AUX once each and confirms both booms.
            settings = await BoomBarrierSettings(page);
            var check = await Open<ZktCommissioning>(() => Find<Button>(settings, "ZktCommissioning").PerformClick());
            Find<Button>(check, "PulseZktMain").PerformClick();
            await Until(() => Find<Button>(check, "PulseZktMain").Enabled);
            // After only the Main pulse, the confirmation stays disabled; it enables only once AUX
            // has also been pulsed.
            Assert.False(Find<CheckBox>(check, "ConfirmZktRelays").Enabled);
            Find<Button>(check, "PulseZktAux").PerformClick();
            await Until(() => Find<CheckBox>(check, "ConfirmZktRelays").Enabled);
            Find<CheckBox>(check, "ConfirmZktRelays").Checked = true;
            Find<Button>(check, "RecordZktCommissioning").PerformClick();
            await Until(() => settings.IsDisposed);
            await CloseAutomaticParking();

            Assert.Equal(Acknowledged, await OpenBarrier(page));
            // The log read from PLCOMMPRO_LOG must show, in order, the Main and AUX pulses from
            // commissioning and one lock pulse from the open. The held open before commissioning
            // left no line.
            Assert.Equal(new[] { "192.168.77.20 lock 1 1s", "192.168.77.20 aux 1 1s", "192.168.77.20 lock 1 1s" },
                File.ReadAllLines(Environment.GetEnvironmentVariable("PLCOMMPRO_LOG")));
        });

        /// <summary>Staff 21 of vendor 7 signed in on this PC's IN lane; the main window shows the IN page.</summary>
        static Dashboard SignedInMainWindow()
        {
            // Signs in staff 21 of vendor 7 by setting fields directly. The private static
            // LaneWorkstation fields are found by name, so renaming one makes GetField return null
            // and SetValue throw.
            GlobalData.VendorId = 7; GlobalData.StaffId = 21; GlobalData.PreviewOnly = false;
            foreach (var field in new[] { ("vendor", (object)"7"), ("role", "IN"), ("running", true) })
                typeof(LaneWorkstation).GetField(field.Item1, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, field.Item2);
            var dashboard = new Dashboard();
            // The lane devices of the Shown handler belong to other tests.
            dashboard.Shown -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), dashboard, typeof(Dashboard).GetMethod("Dashboard_Shown", BindingFlags.NonPublic | BindingFlags.Instance));
            dashboard.Show();
            ((Button)dashboard.Controls["panelMenu"].Controls["btnVehicleIn"]).PerformClick();
            return dashboard;
        }

        /// <summary>IN page → Auto IN / OUT settings → Boom barrier settings.</summary>
        static async Task<BarrierSettings> BoomBarrierSettings(UC_VehicleIn page)
        {
            var automatic = await Open<AutoParkingSettings>(() => Find<Button>(page, "AutomaticParkingSettings").PerformClick());
            return await Open<BarrierSettings>(() => Find<Button>(automatic, "BarrierSettings").PerformClick());
        }

        static async Task CloseAutomaticParking()
        {
            // The Auto IN / OUT form is still open after Boom barrier settings closes; exactly one
            // must be open.
            var automatic = Application.OpenForms.OfType<AutoParkingSettings>().Single();
            automatic.Close();
            await Until(() => automatic.IsDisposed);
        }

        /// <summary>The IN page's Open barrier and the message it shows.</summary>
        static async Task<string> OpenBarrier(UC_VehicleIn page)
        {
            var message = Find<Label>(page, "lblMessage");
            // Clears the label first, so the wait below sees the new message even when it repeats
            // the previous one.
            message.Text = "";
            page.OpenBarrier();
            await Until(() => message.Text != "");
            return message.Text;
        }

        static Process FcController(string serial, List<string> pulses)
        {
            var started = new ManualResetEventSlim();
            var process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FcController.exe") + "\" 192.168.77.2 8000 " + serial)
                { UseShellExecute = false, RedirectStandardOutput = true });
            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                // A line containing "listening" marks the controller as ready. Every other line is
                // a pulse, with its first 13 characters cut off to leave text such as "relay 1
                // pulse". The lock is needed because this handler runs off the test thread.
                if (e.Data.Contains("listening")) started.Set();
                else lock (pulses) pulses.Add(e.Data.Substring(13));
            };
            process.BeginOutputReadLine();
            Assert.True(started.Wait(20000), "The controller stand-in did not start.");
            return process;
        }

        /// <summary>
        /// Depth-first search in child order: returns the first control of type T whose name
        /// matches (any name when name is null), or null. Select is lazy, so the search stops at
        /// the first hit.
        /// </summary>
        static T Find<T>(Control root, string name = null) where T : Control =>
            root.Controls.Cast<Control>().Select(child => child is T match && (name == null || child.Name == name) ? match : Find<T>(child, name)).FirstOrDefault(found => found != null);

        /// <summary>Runs what opens a modal form after the current step and returns the form once shown.</summary>
        static async Task<T> Open<T>(Action open) where T : Form
        {
            // The flow runs on the UI thread, and a click that opens a modal form would block
            // until it closed. Queuing the click through the last open form lets this method keep
            // polling while the dialog's loop runs.
            var owner = Application.OpenForms.Cast<Form>().Last();
            owner.BeginInvoke(open);
            // Waits for a visible form of type T and returns the last one open.
            await Until(() => Application.OpenForms.OfType<T>().Any(form => form.Visible));
            return Application.OpenForms.OfType<T>().Last();
        }

        static async Task Until(Func<bool> done)
        {
            // Polls every 50 ms and throws once more than 20 seconds have passed. The await yields
            // the UI thread, so forms keep handling messages between checks.
            for (var waited = 0; !done(); waited += 50)
            {
                if (waited > 20000) throw new TimeoutException("Condition not reached.");
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Outside: makes the namespace and data folder and runs this test again inside it.
        /// Inside: runs the flow on this process's UI thread.
        /// </summary>
        static void InNamespace(Func<Task> flow, [CallerMemberName] string test = null)
        {
            // Inner run: execute the flow here instead of starting another process.
            if (Environment.GetEnvironmentVariable(Inside) != null) { OnUiThread(flow); return; }
            // The namespace name combines the process id with the first four letters of the test
            // name. For example, process 4242 running DoorSetup… gives vdxb4242Door, so parallel
            // runs and the two tests get different namespaces.
            string name = "vdxb" + Process.GetCurrentProcess().Id + test.Substring(0, 4), data = Path.Combine(Path.GetTempPath(), name);
            Command("ip", "netns add " + name);
            Directory.CreateDirectory(data);
            try
            {
                Command("ip", "-n " + name + " link set lo up");
                Command("ip", "-n " + name + " addr add 192.168.77.2/24 dev lo");
                // Re-runs exactly this test by its fully qualified name, inside the namespace.
                var start = new ProcessStartInfo("ip", "netns exec " + name + " dotnet test \"" + typeof(BarrierTests).Assembly.Location + "\" --filter FullyQualifiedName=" + typeof(BarrierTests).FullName + "." + test)
                    { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                start.EnvironmentVariables[Inside] = name;
                // Points the inner run's per-user data at the temp folder, so saved settings start
                // empty and are deleted with the folder.
                start.EnvironmentVariables["XDG_DATA_HOME"] = data;
                start.EnvironmentVariables["PLCOMMPRO_LOG"] = Path.Combine(data, "plcommpro.log");
                using (var inner = Process.Start(start))
                {
                    // Standard error is read asynchronously while standard output is read to the
                    // end, so neither pipe can fill up and stall the child.
                    var errors = inner.StandardError.ReadToEndAsync();
                    string output = inner.StandardOutput.ReadToEnd();
                    inner.WaitForExit();
                    // Requires exit code 0 and the "Passed:     1," line, so an inner run that ran
                    // no test also fails. The failure message includes both outputs.
                    Assert.True(inner.ExitCode == 0 && output.Contains("Passed:     1,"), output + errors.Result);
                }
            }
            finally
            {
                // Deletes the namespace and the data folder even when the inner run failed.
                Command("ip", "netns del " + name);
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
        }

        static void Command(string file, string arguments)
        {
            // Runs a command and fails the test with its standard error if the exit code is not 0.
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, file + " " + arguments + ": " + error);
            }
        }

        static void OnUiThread(Func<Task> flow)
        {
            Exception failure = null;
            var done = new ManualResetEventSlim();
            // An exception escaping a window's handler fails the flow.
            Application.ThreadException += (s, e) => failure = failure ?? e.Exception;
            // A fresh STA thread runs a message loop. A hidden control created on that thread
            // gives BeginInvoke a target, and the queued flow starts once Application.Run begins
            // pumping.
            var ui = new Thread(() =>
            {
                var start = new Control();
                start.CreateControl();
                start.BeginInvoke((Action)(async () =>
                {
                    // The async lambda runs as an Action, so its exceptions are caught here rather
                    // than lost. done is set and the loop ends in every case.
                    try { await flow(); }
                    catch (Exception ex) { failure = ex; }
                    done.Set();
                    Application.ExitThread();
                }));
                Application.Run();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Allows the flow 2 minutes. The thread is a background thread, so a hung loop does
            // not keep the process alive.
            Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "The barrier flow did not finish.");
            // Rethrows the recorded failure on the test thread, keeping its original stack trace.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
