/*
 * Polls a parking page every 250 ms and, once a vehicle reading has waited out its countdown and
 * passed every rule, saves the IN or OUT automatically through the caller's commit delegate. Each
 * tick reloads options from the per-scope store when needed, asks AutoParkingRules for a hold
 * reason and AutoParkingCountdown for the seconds left, and shows the result in a status bar.
 * After each await it takes a fresh snapshot and reloads options and the camera connection, and it
 * saves only if nothing that matters has changed. A generation counter is bumped by cancel, hide
 * and dispose, so awaited work can tell it has been superseded. The store reserves before every
 * commit and completes after it, even when the commit throws.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrabeVio.Utils;
using ValreDex.Hardware;

namespace ValreDex.Hardware
{
    sealed class AutoParkingController : IDisposable
    {
        /// <summary>
        /// Rooted under the user's local application data folder (see DefaultStore), so options and
        /// reservations are kept per Windows user.
        /// </summary>
        readonly AutoParkingStore store = DefaultStore();
        readonly AutoParkingCountdown countdown = new AutoParkingCountdown();
        readonly Control page;
        readonly Func<AutoParkingSnapshot> snapshot;
        readonly Func<Task<bool>> commit;
        readonly Action configured;
        readonly Func<string> failureMessage;
        readonly Func<AutoParkingSnapshot, Task<string>> existingEntry;
        readonly Action<string> explain;
        /// <summary>
        /// Tick interval in milliseconds; countdown seconds are measured with DateTime.UtcNow, so
        /// this only sets how quickly changes show up.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 250 };
        readonly Label status = new Label
        {
            Name = "AutomaticParkingStatus",
            Dock = DockStyle.Fill,
            Padding = new Padding(6),
            ForeColor = Color.FromArgb(24, 76, 127),
            AutoEllipsis = true
        };
        readonly Button cancel = new Button { Name = "CancelAutomaticParking", Text = "Cancel auto", Dock = DockStyle.Fill, Enabled = false };
        AutoParkingOptions options = new AutoParkingOptions();
        /// <summary>
        /// busy stays set across a tick's awaits, so timer ticks that fire meanwhile return at once
        /// instead of running a second save; editing is set while the settings dialog is open.
        /// </summary>
        bool busy, editing, disposed;
        /// <summary>
        /// ReadKey of the last reading acted on or cancelled; a snapshot carrying the same key
        /// stays idle until a new reading arrives.
        /// </summary>
        string handled;
        /// <summary>
        /// Captured by Tick before its awaits; CancelCurrent and Dispose increment it, and Tick
        /// abandons the reading when the value no longer matches.
        /// </summary>
        int generation;
        /// <summary>
        /// Time and scope of the last options load; MinValue forces a reload on the next tick.
        /// </summary>
        DateTime loaded = DateTime.MinValue;
        string loadedScope = null;

        internal static AutoParkingStore DefaultStore()
        {
            return new AutoParkingStore(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ValreDex", "Desktop", "AutoParking"));
        }

        /// <summary>
        /// Returns null while either id is zero or negative, which callers treat as signed out;
        /// otherwise a fixed prefix joined by "|" with vendor and staff ids (vendor 7, staff 3 ends
        /// in "|7|3"), so settings and reservations never mix between staff sessions.
        /// </summary>
        internal static string Scope()
        {
            if (GlobalData.VendorId <= 0 || GlobalData.StaffId <= 0) return null;
            return "https://www.lotdesk.example/counter/staff/api/|" +
                GlobalData.VendorId + "|" + GlobalData.StaffId;
        }

        /// <summary>
        /// Records a save made outside the timer, but only for the scope that is signed in now and
        /// never in preview mode; any store exception is swallowed, so the caller's save path never
        /// sees it.
        /// </summary>
        internal static void RecordSaved(string scope, string lane, string plate, string bookingId)
        {
            if (GlobalData.PreviewOnly || scope == null || scope != Scope()) return;
            try { DefaultStore().ConfirmSaved(scope, lane, plate, bookingId, DateTime.UtcNow); }
            catch { }
        }

        // Single-camera counters use the same local ANPR for entry and exit.
        internal static bool SharedCamera()
        {
            try
            {
                var options = DefaultStore().Load(Scope());
                // Also false when a dual-camera setup is configured or when loading options
                // throws.
                return !LocalAnprConnection.DualCamera() && !GlobalData.PreviewOnly &&
                    options.Enabled && options.SingleCamera;
            }
            catch { return false; }
        }

        /// <summary>
        /// Loads options from the store on every read instead of using the tick's cached copy; any
        /// load failure reads as disabled.
        /// </summary>
        internal bool EntryEnabled
        {
            get
            {
                try
                {
                    var options = store.Load(Scope());
                    return !GlobalData.PreviewOnly && options.Enabled && options.Entry;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// current must return a fresh snapshot of the page and save must perform the save and
        /// report success. The status bar is added only when the page contains a
        /// ParkingCameraPanel, but the timer starts either way.
        /// </summary>
        internal AutoParkingController(Control owner, Func<AutoParkingSnapshot> current,
            Func<Task<bool>> save, Action onConfigured = null, Func<string> failure = null,
            Func<AutoParkingSnapshot, Task<string>> checkExisting = null,
            Action<string> showMessage = null)
        {
            page = owner; snapshot = current; commit = save; configured = onConfigured;
            failureMessage = failure; existingEntry = checkExisting; explain = showMessage;
            var camera = ParkingCameraPanel.Find(page);
            if (camera != null)
            {
                var bar = new Panel
                {
                    Name = "AutomaticParkingBar",
                    Dock = DockStyle.Bottom,
                    Height = 100,
                    BackColor = Color.FromArgb(233, 242, 255)
                };
                var buttons = new TableLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 35,
                    ColumnCount = 2
                };
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                var setup = new Button
                {
                    Name = "AutomaticParkingSettings",
                    Text = "Auto IN / OUT settings",
                    Dock = DockStyle.Fill
                };
                buttons.Controls.Add(setup, 0, 0);
                buttons.Controls.Add(cancel, 1, 0);
                bar.Controls.Add(status);
                bar.Controls.Add(buttons);
                camera.Controls.Add(bar);
                setup.Click += delegate { Settings(); };
                cancel.Click += delegate { CancelCurrent(); };
            }
            page.VisibleChanged += VisibilityChanged;
            // Ties the controller's lifetime to the page, so the timer stops when the page is
            // disposed.
            page.Disposed += delegate { Dispose(); };
            // Ticks are not awaited by the timer and can fire while an earlier tick awaits; Tick's
            // busy check keeps them from overlapping.
            timer.Tick += async delegate { await Tick(); };
            timer.Start();
        }

        /// <summary>
        /// Cancels by marking the current reading as handled, so the countdown does not restart for
        /// it, and by bumping generation, so a tick already waiting on the camera or entry check
        /// drops its result. If taking the snapshot throws, handled keeps its previous value.
        /// </summary>
        internal void CancelCurrent()
        {
            generation++;
            countdown.Reset();
            try
            {
                handled = snapshot().ReadKey;
                countdown.Cancel(handled);
            }
            catch { }
            status.Text = "Automatic action cancelled · use manual IN / OUT or rescan";
            cancel.Enabled = false;
        }

        void VisibilityChanged(object sender, EventArgs e)
        {
            if (!page.Visible) CancelCurrent();
        }

        /// <summary>
        /// Ignored while a tick is running. Any pending automatic action is cancelled first, and
        /// editing blocks ticks while the dialog is open.
        /// </summary>
        void Settings()
        {
            if (busy) return;
            CancelCurrent();
            editing = true;
            try
            {
                if (GlobalData.PreviewOnly || Scope() == null)
                {
                    MessageBox.Show(page, "Sign in to configure automatic parking for this counter.");
                    return;
                }
                using (var dialog = new AutoParkingSettings(store, Scope(),
                    GlobalData.ParkingName + " · " + GlobalData.StaffName,
                    LocalAnprConnection.DualCamera()))
                {
                    if (dialog.ShowDialog(page.FindForm()) == DialogResult.OK && configured != null)
                        configured();
                }
                // Forces the next tick to reload options even if the dialog saved within the last
                // second.
                loaded = DateTime.MinValue;
            }
            catch { status.Text = "Settings unavailable · keep using manual IN / OUT"; }
            finally { editing = false; }
        }

        /// <summary>
        /// True only when the reply's session id, followed by ":", prefixes the ReadKey, and the
        /// state reports camera mode, the reading's lane (SourceLane, falling back to Lane),
        /// active, export on and camera_health "live". With session "s1", ReadKey "s1:42" passes
        /// the prefix check but "s10:42" does not.
        /// </summary>
        internal static bool CameraReady(JObject reply, AutoParkingSnapshot value)
        {
            var state = reply == null ? null : reply["state"];
            return reply != null && value.ReadKey != null &&
                value.ReadKey.StartsWith((string)reply["session"] + ":", StringComparison.Ordinal) &&
                (string)(state == null ? null : state["mode"]) == "camera" &&
                (string)(state == null ? null : state["lane"]) == (value.SourceLane ?? value.Lane) &&
                (bool?)(state == null ? null : state["active"]) == true &&
                (bool?)(state == null ? null : state["export"]) == true &&
                (string)(state == null ? null : state["camera_health"]) == "live";
        }

        async Task Tick()
        {
            if (busy || editing || disposed || page.IsDisposed || !page.Visible || !page.Enabled)
                return;
            // When another PC owns the shared hardware, this one only shows where saving happens.
            if (HardwareHub.Managed && !HardwareHub.IsOwner)
            {
                countdown.Reset();
                status.Text = "Shared camera / RFID · automatic saving runs on the owning PC";
                return;
            }
            busy = true;
            try
            {
                string scope = Scope();
                if (GlobalData.PreviewOnly || scope == null)
                {
                    status.Text = "Auto IN / OUT · sign in to configure";
                    return;
                }
                // Reloads on a scope change or when more than one second has passed since the last
                // load.
                if (scope != loadedScope || (DateTime.UtcNow - loaded).TotalSeconds > 1)
                {
                    options = store.Load(scope);
                    loaded = DateTime.UtcNow;
                    loadedScope = scope;
                }
                var value = snapshot();
                value.Scope = scope;
                if (!LaneWorkstation.Allows(value.Lane))
                {
                    countdown.Reset();
                    status.Text = "Automatic parking runs on the " + value.Lane + " PC";
                    return;
                }
                string hold = AutoParkingRules.Hold(options, value, DateTime.UtcNow);
                // A reading already handled or cancelled stays idle and hides the cancel button.
                if (value.ReadKey != null && value.ReadKey == handled)
                {
                    countdown.Reset();
                    cancel.Enabled = false;
                    return;
                }
                // null means no countdown applies; the cancel button is enabled only while a
                // countdown is running.
                int? wait = countdown.Remaining(options, value, DateTime.UtcNow);
                status.Text = hold ?? ("CAR ONLY · Auto-" + value.Lane + " in " + wait + " sec\n" + value.Plate);
                cancel.Enabled = wait.HasValue;
                // Only an expired countdown (0) goes on; null and positive values return, since a
                // lifted comparison of null with 0 is true for !=.
                if (wait != 0) return;
                // Values captured before the awaits, compared after them to detect any change to
                // the reading or the options.
                int version = generation;
                string fingerprint = value.Fingerprint, revision = options.Revision;
                string alreadyIn = null;
                // The existing-entry lookup runs only for IN; its message is used only after the
                // stability check below passes.
                if (value.Lane == "IN" && existingEntry != null)
                {
                    status.Text = "Checking existing entry…";
                    alreadyIn = await existingEntry(value);
                    if (disposed || page.IsDisposed || editing || generation != version) return;
                }
                status.Text = "Checking camera before automatic " + value.Lane + "…";
                var connection = LocalAnprConnection.Load(LocalAnprConnection.SettingsPath, value.Lane);
                // A missing connection throws, so the outer catch resets the countdown and shows
                // the paused message.
                if (connection == null) throw new IOException();
                // Runs the camera request on the thread pool so the UI thread keeps pumping while
                // it waits.
                var camera = await Task.Run(() => LocalAnprConnection.Request(connection, "/api/desktop/camera", null));
                if (disposed || page.IsDisposed || editing || generation != version) return;
                var current = snapshot();
                current.Scope = Scope();
                var latest = store.Load(current.Scope);
                var latestConnection = LocalAnprConnection.Load(
                    LocalAnprConnection.SettingsPath, current.Lane);
                // Rechecks everything after the awaits: lane still allowed here, hardware
                // ownership, unchanged fingerprint and options revision, no hold under the latest
                // options, page still enabled, a matching source lane unless single-camera mode
                // applies, identical connection settings, and a ready camera.
                bool stable = LaneWorkstation.Allows(current.Lane) &&
                    (!HardwareHub.Managed || HardwareHub.IsOwner) &&
                    current.Fingerprint == fingerprint &&
                    latest.Revision == revision &&
                    AutoParkingRules.Hold(latest, current, DateTime.UtcNow) == null &&
                    page.Enabled &&
                    ((latest.SingleCamera && !LocalAnprConnection.DualCamera()) ||
                        current.SourceLane == current.Lane) &&
                    latestConnection != null && JToken.DeepEquals(connection, latestConnection) &&
                    CameraReady(camera, current);
                if (!stable)
                {
                    countdown.Reset();
                    status.Text = "Details or camera changed · waiting for a valid reading";
                    return;
                }
                // The reading is marked handled before any outcome, so an existing entry, a
                // blocked reservation or a failed save never retries the same reading.
                handled = current.ReadKey;
                countdown.Cancel(handled);
                cancel.Enabled = false;
                if (alreadyIn != null)
                {
                    status.Text = alreadyIn;
                    if (explain != null) explain(alreadyIn);
                    return;
                }
                // Reserve gets the latest options; when it refuses, the store supplies the reason
                // shown and passed to explain.
                if (!store.Reserve(current, latest, DateTime.UtcNow))
                {
                    status.Text = store.BlockedReason(current);
                    if (explain != null) explain(status.Text);
                    return;
                }
                bool saved = false; string failure = null;
                // Disables the page during the commit so the operator cannot change the details
                // being saved.
                page.Enabled = false;
                // A false result takes its reason from failureMessage, and a throw takes it from
                // the exception message; both pass through CleanReason.
                try { saved = await commit(); if (!saved) failure = AutoParkingStore.CleanReason(failureMessage == null ? null : failureMessage()); }
                catch (Exception ex) { failure = AutoParkingStore.CleanReason(ex.Message); }
                finally
                {
                    // Complete runs after every commit attempt, and the inner finally re-enables
                    // the page even if Complete throws.
                    try { store.Complete(current, saved, failure); }
                    finally { if (!page.IsDisposed) page.Enabled = true; }
                }
                status.Text = saved ? "Vehicle " + current.Lane + " saved · waiting for next car" :
                    store.BlockedReason(current);
            }
            catch { countdown.Reset(); status.Text = "Auto paused · check camera, settings and pending attempts"; cancel.Enabled = false; }
            finally { busy = false; }
        }

        /// <summary>
        /// Can be called more than once, including from the page's Disposed handler. It bumps
        /// generation so a tick that is awaiting returns at its next check.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true; generation++; timer.Stop(); timer.Dispose();
            page.VisibleChanged -= VisibilityChanged;
        }
    }
}
