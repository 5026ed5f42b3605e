/*
 * Exercises three parts of the hardware hub. HubProtocol framing is checked over a real named pipe
 * pair. HubProtocol.Claims is checked against tickets signed by the local Ticket helper, covering
 * signature, lease and expiry. The Shared hardware window is opened from the Dashboard tools menu
 * on the UI thread. Ticket builds the token as base64url JSON claims, a dot, and the lowercase hex
 * HMAC-SHA256 of that body.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrabeVio;
using DrabeVio.Utils;
using Newtonsoft.Json.Linq;
using ValreDex.Hardware;
using Xunit;

namespace ValreDex.Tests
{
    /// <summary>The shared hardware hub: its framing, its tickets and its window.</summary>
    [Collection("GlobalData")]
    public class SharedHardwareTests
    {
        [Fact]
        public async Task PacketWrittenToTheRelayPipeIsReadBackWhole()
        {
            // A GUID in the name keeps this pipe apart from any other run or a live hub.
            string name = "ValreDex.Hardware." + Guid.NewGuid().ToString("N");
            using (var relay = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            using (var helper = new NamedPipeClientStream(".", name, PipeDirection.InOut))
            {
                // Accepting starts before Connect, and the server is asynchronous, so
                // Connect(5000) can complete on this thread.
                var accepted = relay.WaitForConnectionAsync();
                helper.Connect(5000);
                await accepted;
                // The 200000 bytes follow the pattern i * 7 cut to a byte, so lost, repeated or
                // reordered chunks would change the array. The ₹ in the JSON takes three bytes in
                // UTF-8, so a length counted in characters would not round-trip.
                byte[] jpeg = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray();
                var sent = new HubPacket(new JObject { ["ok"] = true, ["mime"] = "image/jpeg", ["plate"] = "KA01AB1234 ₹" }, jpeg);
                // Write runs on a pool thread while this thread reads. A 200000-byte write made
                // before any read could otherwise stall with nobody draining the pipe.
                var writing = Task.Run(() => HubProtocol.Write(relay, sent));
                HubPacket read = HubProtocol.Read(helper, 0);
                await writing;
                Assert.Equal(sent.Data.ToString(), read.Data.ToString());
                Assert.Equal(jpeg, read.Bytes);
            }
        }

        static string Ticket(JObject claims, string secret)
        {
            // base64url: padding is trimmed and + and / become - and _. The HMAC is then taken
            // over the ASCII bytes of this body.
            string body = Convert.ToBase64String(Encoding.UTF8.GetBytes(claims.ToString())).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
                return body + "." + BitConverter.ToString(hmac.ComputeHash(Encoding.ASCII.GetBytes(body))).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void TicketIsTakenOnlyWithTheHubSignatureForThisLeaseUntilItExpires()
        {
            string lease = new string('a', 32), secret = "hub-secret";
            var claims = new JObject { ["vendor"] = "7", ["lease"] = lease, ["expires_at"] = 1000.5, ["lanes"] = new JArray("IN"), ["device"] = new string('b', 32), ["configuration"] = false };
            string ticket = Ticket(claims, secret);
            Assert.Equal(new[] { "IN" }, ((JArray)HubProtocol.Claims(ticket, secret, "7", lease, 1000)["lanes"]).Values<string>());

            // Only the last hex digit of the signature changes, so the body and claims stay
            // intact.
            string forged = ticket.Substring(0, ticket.Length - 1) + (ticket.EndsWith("0") ? "1" : "0");
            Assert.Throws<UnauthorizedAccessException>(() => HubProtocol.Claims(forged, secret, "7", lease, 1000));
            Assert.Throws<UnauthorizedAccessException>(() => HubProtocol.Claims(Ticket(claims, "other-secret"), secret, "7", lease, 1000));
            // A lease of the same length but different content is refused.
            Assert.Throws<UnauthorizedAccessException>(() => HubProtocol.Claims(ticket, secret, "7", new string('c', 32), 1000));
            Assert.Throws<UnauthorizedAccessException>(() => HubProtocol.Claims(ticket, secret, "7", lease, 1001));
        }

        [Fact]
        public void MainWindowOpensSharedHardwareShowingThisPcsOwnConnection() => UiThread.Run(async () =>
        {
            GlobalData.VendorId = 7; GlobalData.StaffId = 21; GlobalData.PreviewOnly = false;
            using (var dashboard = new Dashboard())
            {
                // Rebuilding a delegate over the same instance and private method makes an equal
                // delegate, so -= removes the real Dashboard_Shown handler before Show.
                dashboard.Shown -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), dashboard, typeof(Dashboard).GetMethod("Dashboard_Shown", BindingFlags.NonPublic | BindingFlags.Instance));
                dashboard.Show();
                var tools = (ContextMenuStrip)typeof(Dashboard).GetField("toolsMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dashboard);
                // The click is posted as its own message, so this method reaches Until even if the
                // click does not return until the window closes.
                dashboard.BeginInvoke((Action)(() => tools.Items.Cast<ToolStripItem>().Single(i => i.Text == "Shared hardware").PerformClick()));
                await UiThread.Until(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == "ValreDex · Shared hardware" && f.Visible), "the Shared hardware window");
                var window = Application.OpenForms.Cast<Form>().Single(f => f.Text == "ValreDex · Shared hardware");
                string text = window.Controls.OfType<Label>().Single().Text;
                window.Close();
                // The label starts with the hub's own status, then a blank line and the waiting
                // text. No list of other PCs is shown.
                Assert.StartsWith(HardwareHub.Status + "\n\nWaiting for shared parking settings", text);
                Assert.DoesNotContain("Other PCs connected", text);
            }
        });
    }
}
