/*
 * Mirrors payment requests and lane activity to two customer-facing outputs: the CustomerTv state
 * and a CustomerPaymentScreen form on a separate monitor. Initialize must run first with the
 * operator's main form; it loads the saved monitor choice, watches for display changes and opens
 * the form, and closing the main form undoes all of that. Static fields owner, screen and target
 * are shared by every method, and EnsureScreen reconciles the form against the current monitors
 * and target whenever a call needs it. The forwarding methods update CustomerTv and then the form,
 * each inside its own try, so a failure in one output does not stop the other. Configure lets the
 * operator pick and persist the target monitor.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using DrabeVio.Utils;
using ValreDex.Hardware;
using ValreDex.Utils;

namespace ValreDex.Payments
{
    internal static class CustomerDisplay
    {
        /// <summary>
        /// Null until Initialize and again after the main form closes; EnsureScreen does nothing
        /// while it is null.
        /// </summary>
        static Form owner;
        static CustomerPaymentScreen screen;
        /// <summary>
        /// Holds "auto", "off" or a monitor device name, matching the text stored in the
        /// preferences file.
        /// </summary>
        static string target = "auto";
        static readonly string preferences = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ValreDex", "Desktop", "customer-display.txt");
        internal static void Initialize(Form main)
        {
            // In preview mode owner is never set, so every later EnsureScreen call returns early
            // and no customer form opens.
            if (GlobalData.PreviewOnly)
            {
                return;
            }
            owner = main;
            CustomerTv.Initialize(main);
            TrafficLed.StartSaved(GlobalData.ParkingName);
            // A missing or unreadable file leaves target at "auto".
            try
            {
                if (File.Exists(preferences))
                {
                    target = File.ReadAllText(preferences).Trim();
                }
            }
            catch
            {
            }
            SystemEvents.DisplaySettingsChanged += DisplaysChanged;
            // The SystemEvents handler is removed here so display changes after the main form
            // closes no longer reach DisplaysChanged.
            main.FormClosed += (s, e) =>
            {
                SystemEvents.DisplaySettingsChanged -= DisplaysChanged;
                screen?.Close();
                screen = null;
                owner = null;
                TrafficLed.Stop();
            };
            EnsureScreen();
        }
        static void DisplaysChanged(object sender, EventArgs e)
        {
            // BeginInvoke needs a created handle on a live form; the rebuild is queued onto the
            // owner's UI thread instead of running in the event's caller.
            if (owner != null && !owner.IsDisposed && owner.IsHandleCreated)
            {
                owner.BeginInvoke((Action)(() =>
                {
                    // The form is closed and rebuilt so EnsureScreen places it on whatever monitor
                    // now qualifies.
                    screen?.Close();
                    screen = null;
                    EnsureScreen();
                }));
            }
        }
        /// <summary>
        /// Returns the first index that is not the operator's monitor and matches the selection.
        /// With names [A, B, C] and operator A: "auto" gives 1, "C" gives 2, "A" gives -1 because
        /// the operator's monitor is skipped, and "off" or a name no longer attached gives -1.
        /// </summary>
        internal static int SelectTarget(string[] names, string operatorScreen, string selection)
        {
            if (selection == "off")
            {
                return -1;
            }
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i] != operatorScreen && (selection == "auto" || names[i] == selection))
                {
                    return i;
                }
            }
            return -1;
        }
        static void EnsureScreen()
        {
            if (GlobalData.PreviewOnly || owner == null || owner.IsDisposed)
            {
                return;
            }
            Screen[] all = Screen.AllScreens;
            int index = SelectTarget(all.Select(x => x.DeviceName).ToArray(),
                Screen.FromControl(owner).DeviceName, target);
            // No eligible monitor, so any open customer form is closed rather than left on a wrong
            // screen.
            if (index < 0)
            {
                screen?.Close();
                screen = null;
                return;
            }
            // A new form opens directly on the chosen bounds; an existing one is only moved when
            // its bounds differ.
            if (screen == null || screen.IsDisposed)
            {
                screen = new CustomerPaymentScreen() { Bounds = all[index].Bounds };
                screen.Show();
            }
            else if (screen.Bounds != all[index].Bounds)
            {
                // Idle resets the form's content before it moves to the new monitor.
                screen.Idle(); screen.Bounds = all[index].Bounds;
            }
        }
        internal static void Configure(Form main)
        {
            using (Form dialog = new Form
            {
                Text = "ValreDex · Customer display",
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(510, 285),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            })
            {
                Label title = new Label
                {
                    Text = "UPI QR & FASTag requests",
                    Location = new Point(24, 22),
                    Size = new Size(455, 34),
                    Font = new Font("Segoe UI", 17, FontStyle.Bold)
                };
                Label notes = new Label
                {
                    Text = "Use Windows + P → Extend. Choose the customer monitor.\nThe operator’s monitor is always excluded.",
                    Location = new Point(24, 62),
                    Size = new Size(455, 44),
                    Font = new Font("Segoe UI", 10)
                };
                ComboBox choices = new ComboBox
                {
                    Location = new Point(24, 118),
                    Size = new Size(455, 30),
                    DropDownStyle = ComboBoxStyle.DropDownList
                };
                // Kept parallel to the combo items: index 0 is "auto", index 1 is "off", and each
                // monitor's device name sits at the same index as its display text.
                List<string> names = new List<string> { "auto", "off" };
                choices.Items.Add("Automatic · second display");
                choices.Items.Add("Off");
                foreach (Screen display in Screen.AllScreens)
                {
                    names.Add(display.DeviceName);
                    choices.Items.Add(display.DeviceName + " · " + display.Bounds.Width + " × " + display.Bounds.Height);
                }
                // If the saved device name is no longer attached, IndexOf returns -1 and Math.Max
                // falls back to Automatic.
                choices.SelectedIndex = Math.Max(0, names.IndexOf(target));
                Button apply = new Button
                {
                    Text = "Apply display",
                    Location = new Point(314, 171),
                    Size = new Size(165, 38)
                };
                // Disabled in preview mode, where Initialize skips the LED setup.
                Button led = new Button
                {
                    Name = "ConfigureTrafficLed",
                    Text = "LED message boards...",
                    Location = new Point(24, 226),
                    Size = new Size(455, 38),
                    Enabled = !GlobalData.PreviewOnly
                };
                led.Click += (s, e) =>
                {
                    using (TrafficLedSettings settings = new TrafficLedSettings(false))
                    {
                        settings.ShowDialog(dialog);
                    }
                };
                dialog.Controls.AddRange(new Control[] { title, notes, choices, apply, led });
                LightTheme.Apply(dialog);
                apply.Click += (s, e) =>
                {
                    string selection = names[choices.SelectedIndex];
                    // An explicit choice of the operator's own monitor is refused, because
                    // SelectTarget would skip it and leave no customer screen.
                    if (selection != "auto" && selection != "off" &&
                        selection == Screen.FromControl(main).DeviceName)
                    {
                        MessageBox.Show(dialog, "Choose the second monitor for customers.", "Customer display");
                        return;
                    }
                    // The file is written before target changes, so when the write throws, target
                    // keeps its previous value.
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(preferences));
                        File.WriteAllText(preferences, selection);
                        target = selection;
                        screen?.Close();
                        screen = null;
                        EnsureScreen();
                    }
                    catch
                    {
                        MessageBox.Show(dialog, "Display preference could not be saved. Please retry.", "Customer display");
                        return;
                    }
                    // A null screen right after EnsureScreen means SelectTarget found no monitor
                    // other than the operator's.
                    if (selection != "off" && screen == null)
                    {
                        MessageBox.Show(dialog, "Second display not detected. Connect it and select Windows + P → Extend.", "Customer display");
                    }
                    // The dialog stays open on a refused choice or a save error, because those
                    // paths return before this line.
                    dialog.Close();
                };
                dialog.ShowDialog(main);
            }
        }
        /// <summary>
        /// EnsureScreen runs first so a customer form exists, if any monitor qualifies, before the
        /// session is shown.
        /// </summary>
        internal static void Begin(string id, string method, string vehicle, string amount)
        {
            try
            {
                CustomerTv.State.Begin(id, GlobalData.ParkingName,
                    method, vehicle, amount);
            }
            catch
            {
            }
            try
            {
                EnsureScreen();
                screen?.Begin(id, method, vehicle, amount);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Unlike Begin, this does not call EnsureScreen; it only reaches a form that is already
        /// open.
        /// </summary>
        internal static void Status(string id, string text, bool received = false, int clearAfter = 0)
        {
            try
            {
                CustomerTv.State.Status(id, text, received, clearAfter);
            }
            catch
            {
            }
            try
            {
                screen?.Status(id, text, received, clearAfter);
            }
            catch
            {
            }
        }
        /// <summary>
        /// The image goes to CustomerTv.Qr itself rather than to its State, and then to the open
        /// form.
        /// </summary>
        internal static void Qr(string id, Image image, DateTime expiry)
        {
            try
            {
                CustomerTv.Qr(id, image, expiry);
            }
            catch
            {
            }
            try
            {
                screen?.Qr(id, image, expiry);
            }
            catch
            {
            }
        }
        internal static void HideQr(string id)
        {
            try
            {
                CustomerTv.State.HideQr(id);
            }
            catch
            {
            }
            try
            {
                screen?.HideQr(id);
            }
            catch
            {
            }
        }
        /// <summary>
        /// The form is idled only when it still shows this session id, so ending an older session
        /// cannot clear a newer one.
        /// </summary>
        internal static void End(string id)
        {
            try
            {
                CustomerTv.State.End(id);
            }
            catch
            {
            }
            try
            {
                if (screen != null && screen.Session == id)
                {
                    screen.Idle();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns the activity id created by CustomerTv.State.StartActivity for later Activity or
        /// CancelActivity calls, or null in preview mode or when any step throws.
        /// </summary>
        internal static string Scan(string lane, string plate, string type,
            string step, string message, string tag = "", string tone = "")
        {
            try
            {
                if (GlobalData.PreviewOnly)
                {
                    return null;
                }
                string id = CustomerTv.State.StartActivity(GlobalData.ParkingName,
                    lane, plate, type, step, message, tag, tone);
                EnsureScreen();
                // Only the activity area is refreshed; the form reads the new entry from the
                // shared state.
                screen?.RefreshActivity();
                return id;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Updates an activity started by Scan, identified by the id Scan returned.
        /// </summary>
        internal static void Activity(string id, string plate, string type,
            string step, string message, string tag = "", string tone = "")
        {
            try
            {
                CustomerTv.State.Activity(id, plate, type, step, message, tag, tone);
                screen?.RefreshActivity();
            }
            catch
            {
            }
        }
        internal static void CancelActivity(string id)
        {
            try
            {
                CustomerTv.State.CancelActivity(id);
                screen?.RefreshActivity();
            }
            catch
            {
            }
        }
        /// <summary>
        /// The LED call sits outside the try, so an exception from TrafficLed.Completed reaches the
        /// caller; CustomerTv still receives the receipt even when it is null.
        /// </summary>
        internal static void Completed(ParkingConfirmation receipt, bool showLed = true)
        {
            if (!GlobalData.PreviewOnly && showLed && receipt != null)
            {
                TrafficLed.Completed(receipt.Direction, receipt.Plate,
                    receipt.Amount, receipt.Method, receipt.Paid, receipt.Pending);
            }
            try
            {
                CustomerTv.State.Completed(GlobalData.ParkingName, receipt);
                EnsureScreen();
                screen?.RefreshActivity();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Like Activity and CancelActivity, this refreshes only an already open form and does not
        /// call EnsureScreen.
        /// </summary>
        internal static void Recorded(string lane, string plate, string type)
        {
            try
            {
                CustomerTv.State.Recorded(lane, plate, type);
                screen?.RefreshActivity();
            }
            catch
            {
            }
        }
    }
}
