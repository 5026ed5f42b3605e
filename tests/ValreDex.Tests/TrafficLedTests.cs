/*
 * Drives LED board settings and messages on a PC made to look like the running IN lane, against an
 * LedBoard on loopback whose Shown collection yields each line the board received. StartLane sets
 * LaneWorkstation's private static vendor, role and running fields by reflection, and the first
 * test undoes that with LaneWorkstation.Stop in finally. The second test calls
 * TrafficLedOptions.Validate alone.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using DrabeVio.Utils;
using ValreDex.Hardware;
using ValreDex.Utils;
using Xunit;

namespace ValreDex.Tests
{
    /// <summary>LED boards on the IN lane PC, against the stand-in board (stubs/LedBoard).</summary>
    [Collection("GlobalData")]
    public class TrafficLedTests
    {
        /// <summary>
        /// Blocks the calling thread but pumps its messages every 50 ms, so forms made on this
        /// non-UI test thread keep handling events. Throws TimeoutException after the given
        /// seconds, 10 by default.
        /// </summary>
        internal static void Until(Func<bool> done, int seconds = 10)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); System.Threading.Thread.Sleep(50))
            {
                Application.DoEvents();
                if (DateTime.UtcNow > end) throw new TimeoutException();
            }
        }

        /// <summary>This PC runs the IN lane of vendor 7, as a running lane workstation does.</summary>
        static void StartLane()
        {
            GlobalData.VendorId = 7; GlobalData.StaffId = 21; GlobalData.PreviewOnly = false;
            // The names must match the private static fields; GetField returns null for a renamed
            // field and SetValue then throws NullReferenceException.
            foreach (var field in new[] { ("vendor", (object)"7"), ("role", "IN"), ("running", true) })
                typeof(LaneWorkstation).GetField(field.Item1, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, field.Item2);
        }

        /// <summary>
        /// Waits up to 8 seconds for the next line the board showed; fails the test if none
        /// arrives.
        /// </summary>
        static string Next(LedBoard board) { Assert.True(board.Shown.TryTake(out string line, 8000)); return line; }

        [Fact]
        public void SettingsSaveABoardThatAcknowledgesTestAndVehicleIn()
        {
            using (var board = new LedBoard(IPAddress.Loopback, 0))
            try
            {
                // Saved before the settings form opens, so the form starts with this parking name,
                // which the board shows upper-cased.
                new TrafficLedStore(null).Save(new TrafficLedOptions { ParkingName = "City Mall" });
                StartLane();
                using (var settings = new TrafficLedSettings(false))
                {
                    Control Find(string name) => settings.Controls.Find(name, true).Single();
                    settings.Show();
                    Find("LedIp1").Text = "127.0.0.1"; ((NumericUpDown)Find("LedPort1")).Value = board.Port; Find("LedIp2").Text = "";
                    // The first CheckBox of the settings' first child control is ticked; the saved
                    // options then report Enabled.
                    settings.Controls[0].Controls.OfType<CheckBox>().First().Checked = true;
                    ((Button)Find("SaveLedSettings")).PerformClick();
                    // Saving sends the welcome message to the board first.
                    Assert.Equal("SHOW WELCOME|CITY MALL", Next(board));
                    Until(() => Find("SaveLedSettings").Enabled);
                    var saved = new TrafficLedStore(null).Load();
                    Assert.True(saved.Enabled); Assert.Equal(board.Port, saved.Displays.Single().Port); Assert.Equal("IN", saved.Displays[0].Lane);

                    ((Button)Find("TestLedIn")).PerformClick();
                    Assert.Equal("SHOW IN DEMO1234|50 CASH", Next(board));
                    Until(() => Find("LedStatus1").Text.StartsWith("Vehicle message acknowledged"));
                    // After the vehicle message is acknowledged, the board goes back to the
                    // welcome line.
                    Assert.Equal("SHOW WELCOME|CITY MALL", Next(board));
                }
                // Once the settings form is closed, an IN confirmation still reaches the board,
                // with the plate upper-cased and PROCESSING.
                ParkingConfirmation.Show(new Panel(), ParkingConfirmation.Create("IN", "ka01ab1234", "Car", "40", "UPI", false, null, "991"));
                Assert.Equal("SHOW IN KA01AB1234|PROCESSING", Next(board));
            }
            finally { LaneWorkstation.Stop(); }
        }

        [Fact]
        public void OptionsAcceptTwoDistinctBoardsWithALane()
        {
            TrafficLedOptions With(params TrafficLedEndpoint[] boards) => new TrafficLedOptions { Displays = boards.ToList() };
            // Two boards, each with its own IP and a lane, pass.
            With(new TrafficLedEndpoint { IP = "192.168.0.7", Lane = "IN" }, new TrafficLedEndpoint { IP = "192.168.0.8", Lane = "BOTH" }).Validate();
            // Every set here must be refused. Compared with the valid pair, each one adds a third
            // board, sets Lane to null, uses an IPv6 address, sets Port to 0, or repeats an IP.
            var wrong = new[]
            {
                With(new TrafficLedEndpoint { IP = "192.168.0.7" }, new TrafficLedEndpoint { IP = "192.168.0.8" }, new TrafficLedEndpoint { IP = "192.168.0.9" }),
                With(new TrafficLedEndpoint { IP = "192.168.0.7", Lane = null }),
                With(new TrafficLedEndpoint { IP = "fe80::1" }),
                With(new TrafficLedEndpoint { IP = "192.168.0.7", Port = 0 }),
                With(new TrafficLedEndpoint { IP = "192.168.0.7" }, new TrafficLedEndpoint { IP = "192.168.0.7", Lane = "OUT" }),
            };
            foreach (var options in wrong) Assert.Throws<InvalidOperationException>(() => options.Validate());
        }
    }
}
