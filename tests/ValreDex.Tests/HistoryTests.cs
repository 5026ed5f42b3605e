using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrabeVio;
using DrabeVio.Screens;
using Newtonsoft.Json.Linq;
using ValreDex.Utils;
using Xunit;

namespace ValreDex.Tests
{
    /// <summary>The history page in a host form, against the stand-in server.</summary>
    [Collection("GlobalData")]
    public class HistoryTests
    {
        /// <summary>
        /// The recorder is also registered for the vendor host, so Sent and LastSent can see
        /// app_access.php calls.
        /// </summary>
        static HistoryTests() => WebRequest.RegisterPrefix("https://www.vendor-host.example/", new VehicleInTests.Recorder());

        static JObject LastSent() => VehicleInTests.LastSent("app_access.php");

        /// <summary>
        /// Only vendor-host requests are counted. The refusal checks compare this count before and
        /// after to show that the page sent nothing.
        /// </summary>
        static int Sent => VehicleInTests.Sent.Count(x => x.Host == "www.vendor-host.example");

        /// <summary>Picks the range and selects View records; returns the page's feedback line.</summary>
        static async Task<string> View(UC_History page, DateTime from, DateTime to)
        {
            UiThread.Find<DateTimePicker>(page, "dtpicker_from").Value = from;
            UiThread.Find<DateTimePicker>(page, "dtpicker_to").Value = to;
            var submit = UiThread.Find<Button>(page, "btnSubmit");
            submit.PerformClick();
            // The test takes the re-enabled button as the end of the load, whether the load was
            // accepted or refused.
            await UiThread.Until(() => submit.Enabled, "the history load");
            return UiThread.Find<Label>(page, "HistoryFeedback").Text;
        }

        [Fact]
        public void OneDayAndLongerRangesAreSentAsTheDaysTheyCoverAndListTheBookings() => UiThread.Run(async () =>
        {
            Login.Apply(await new SessionSignInClient().Authenticate("asha", "asha-pass-21", 0, 0, CancellationToken.None));
            // A random plate lets repeated runs find their own booking. Single below fails if the
            // plate is listed twice.
            string plate = "HS" + new Random().Next(100000, 999999);
            new RestClient("https://api.backend-one.example/staff/api/vehicle_in.php").MakeJsonRequest(new { staff_id = "21", vendor_id = "7",
                vehicle_number = plate, vehicle_type = "car", payment_type = "Cash", amount = "40", parking_type = "Normal" });
            using (var host = new Form { Width = 1100, Height = 760 })
            {
                var page = new UC_History { Dock = DockStyle.Fill };
                host.Controls.Add(page);
                host.Show();
                var grid = UiThread.Find<DataGridView>(page, "dgView");
                DateTime today = DateTime.Today;

                // Same day, other times: the day and the next are sent.
                Assert.EndsWith(" records · Select a row for visit details", await View(page, today.AddHours(8), today.AddHours(20)));
                // A range from 08:00 to 20:00 today is sent as today and tomorrow, in yyyy-MM-dd.
                // The times of day are dropped.
                Assert.Equal(new[] { today.ToString("yyyy-MM-dd"), today.AddDays(1).ToString("yyyy-MM-dd") },
                    new[] { (string)LastSent()["start_date"], (string)LastSent()["end_date"] });
                // The grid binds the model row, and vehicle_number carries the type in
                // parentheses, as in "HS123456 (car)".
                var row = grid.Rows.Cast<DataGridViewRow>().Single(r => ((HistoryModal.VehicleHistoryModal)r.DataBoundItem).vehicle_number == plate + " (car)");
                // The stand-in sends a null qr_type for a booking that is not a pass.
                Assert.Equal("Direct", row.Cells["qr_type"].Value);
                // Selecting a row fills the detail label with the receipt id, the plate and the IN
                // line.
                grid.CurrentCell = row.Cells["vehicle_number"];
                Assert.StartsWith("Receipt " + row.Cells["id"].Value + "  ·  " + plate + " (car)\nIN: ", UiThread.Find<Label>(page, "HistoryDetail").Text);

                await View(page, today.AddDays(-2), today);
                // A range of several days is sent as its own first and last day, with no day
                // added.
                Assert.Equal(new[] { today.AddDays(-2).ToString("yyyy-MM-dd"), today.ToString("yyyy-MM-dd") },
                    new[] { (string)LastSent()["start_date"], (string)LastSent()["end_date"] });

                // An inverted range is refused on the page itself, so the vendor-host count stays
                // the same.
                int sent = Sent;
                Assert.Equal("From date must be on or before To date.", await View(page, today, today.AddDays(-1)));
                Assert.Equal(sent, Sent);
            }
        });

        [Fact]
        public void StaffWithoutTheHistoryPermissionIsRefused() => UiThread.Run(async () =>
        {
            Login.Apply(await new SessionSignInClient().Authenticate("meena", "meena-pass-23", 0, 0, CancellationToken.None));
            using (var host = new Form())
            {
                var page = new UC_History { Dock = DockStyle.Fill };
                host.Controls.Add(page);
                host.Show();
                // The count is read after sign-in, so only the page's own requests can change it.
                int sent = Sent;
                Assert.Equal("Your parking administrator has not enabled Parking History for your staff account.",
                    await View(page, DateTime.Today, DateTime.Today));
                Assert.Equal(sent, Sent);
            }
        });
    }
}
