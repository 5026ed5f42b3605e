using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using DrabeVio;
using DrabeVio.Utils;
using Newtonsoft.Json;
using ValreDex.Payments;
using ValreDex.Utils;
using Xunit;
using static ValreDex.Tests.TrafficLedTests;

namespace ValreDex.Tests
{
    /// <summary>The customer monitor and its dialog.</summary>
    [Collection("GlobalData")]
    public class CustomerDisplayTests
    {
        static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        [Fact]
        public void CustomerScreenShowsTheParkingWithItsLogoThenFollowsAVehicleIn()
        {
            int port; var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            using (var http = new HttpListener())
            using (var host = new Form())
            using (var screen = new CustomerPaymentScreen())
            {
                http.Prefixes.Add("http://127.0.0.1:" + port + "/"); http.Start();
                http.GetContextAsync().ContinueWith(t =>
                {
                    using (var logo = new Bitmap(64, 32)) logo.Save(t.Result.Response.OutputStream, ImageFormat.Png);
                    t.Result.Response.Close();
                });
                GlobalData.PreviewOnly = false; GlobalData.ParkingName = "City Mall";
                GlobalData.fare_info_price = JsonConvert.DeserializeObject<Dictionary<string, List<FareInfo>>>("{\"car\":[{\"initial_hr\":\"0\",\"ending_hr\":\"2\",\"amount\":\"40\",\"hr_status\":\"bs_fare\"}]}");
                RememberedGate.Current = new DesktopSession { Profile = new LoginModal.Result { vendor_details = new LoginModal.VendorDetails { profile_image = "http://127.0.0.1:" + port + "/logo.png" } } };
                CustomerTv.State.Idle(GlobalData.ParkingName);
                CustomerBranding.Initialize(host);
                screen.Show();
                Until(() => All(screen).OfType<PictureBox>().Any(p => p.Image != null && p.Image.Size == new Size(64, 32)));
                var idle = All(screen).OfType<Label>().Select(l => l.Text).ToList();
                Assert.Contains("City Mall", idle); Assert.Contains("Parking charges · CAR", idle);

                ParkingConfirmation.Show(new Panel(), ParkingConfirmation.Visit(ParkingConfirmation.Create("IN", "ka01ab1234", "Car", "40", "Cash", false, null, "991"), "55", "2026-12-13 10:00", null));
                Until(() => All(screen).OfType<Label>().Any(l => l.Text == "KA01AB1234"));
                var receipt = All(screen).OfType<Label>().Select(l => l.Text).ToList();
                Assert.Contains("✓  Paid by Cash", receipt);
                Assert.Contains("Serial: 55\nIN: 2026-12-13 10:00\nOUT: —", receipt);
                RememberedGate.Current = null;
            }
        }

        [Fact]
        public void DialogListsTheMonitorsAndSavesTheChoice()
        {
            string saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreDex", "Desktop", "customer-display.txt");
            int listed = 0, ticks = 0;
            using (var main = new Form())
            using (var timer = new Timer { Interval = 200 })
            {
                main.Show();
                timer.Tick += (s, e) =>
                {
                    var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "ValreDex · Customer display");
                    if (dialog == null) { if (++ticks > 50) timer.Stop(); return; }
                    timer.Stop();
                    var choices = dialog.Controls.OfType<ComboBox>().Single(); listed = choices.Items.Count;
                    choices.SelectedIndex = 1;
                    dialog.Controls.OfType<Button>().Single(b => b.Text == "Apply display").PerformClick();
                };
                timer.Start();
                CustomerDisplay.Configure(main);
            }
            Assert.Equal(2 + Screen.AllScreens.Length, listed);
            Assert.Equal("off", File.ReadAllText(saved));
        }
    }
}
