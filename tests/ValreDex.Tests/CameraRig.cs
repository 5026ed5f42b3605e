using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrabeVio;
using DrabeVio.Utils;
using Newtonsoft.Json.Linq;
using ValreDex.Hardware;
using ValreDex.Utils;
using Xunit;

namespace ValreDex.Tests
{
    /// <summary>The stand-in camera and ANPR Studio as processes, and the signed-in IN lane they serve.</summary>
    internal sealed class CameraRig : IDisposable
    {
        private readonly List<Process> started = new List<Process>();
        internal readonly int CameraPort = FreePort();
        internal JObject Studio;

        internal CameraRig(string password = "admin")
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "IPCamera"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            Start("python3", "\"" + Path.Combine(root, "stubs", "IPCamera", "camera_device.py") + "\" --name \"IN GATE\" --password " + password + " --port " + CameraPort, null, "camera listening");
        }

        /// <summary>Starts the Studio from the app's ANPR folder with one saved IN camera, the way ValreDex launches it.</summary>
        internal CameraRig WithStudio()
        {
            string studio = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ANPR"), runtime = Path.Combine(studio, "runtime", "IN");
            Directory.CreateDirectory(runtime);
            File.WriteAllText(Path.Combine(runtime, "camera-profiles.json"), new JObject { ["schema"] = 1, ["profiles"] = new JArray(new JObject {
                ["id"] = new string('a', 32), ["name"] = "IN gate", ["lane"] = "IN", ["url"] = "rtsp://admin:admin@127.0.0.1:" + CameraPort + "/" }) }.ToString());
            Start("python3", "-m valredex_anpr.server --lane IN --no-scan --port " + FreePort(), studio, "ANPR Studio stand-in");
            Studio = JObject.Parse(File.ReadAllText(Path.Combine(runtime, "desktop-connection.json")));
            return this;
        }

        private void Start(string program, string arguments, string folder, string ready)
        {
            var process = Process.Start(new ProcessStartInfo(program, arguments) { WorkingDirectory = folder ?? "", UseShellExecute = false, RedirectStandardOutput = true });
            started.Add(process);
            var line = process.StandardOutput.ReadLineAsync();
            if (line.Wait(10000) && line.Result != null && line.Result.StartsWith(ready)) return;
            Dispose();
            Assert.Fail(program + " " + arguments + " did not start");
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A vehicle passes the camera.</summary>
        internal void Feed(string plate)
        {
            using (var client = new TcpClient("127.0.0.1", CameraPort))
            using (var stream = client.GetStream())
            {
                byte[] line = Encoding.UTF8.GetBytes(new JObject { ["op"] = "plate", ["plate"] = plate }.ToString(Newtonsoft.Json.Formatting.None) + "\n");
                stream.Write(line, 0, line.Length);
                Assert.Contains("\"ok\": true", new StreamReader(stream).ReadLine());
            }
        }

        /// <summary>The desk's link settings: the Studio's port, token and session on the IN lane, or the IP camera alone.</summary>
        internal JObject Link()
        {
            var lane = Studio == null ? null : new JObject { ["enabled"] = true, ["lane"] = "IN", ["studio_folder"] = "C:\\ValreDex\\ANPR",
                ["port"] = Studio["port"], ["token"] = Studio["token"], ["session"] = Studio["session"] };
            LocalAnprConnection.Write(LocalAnprConnection.SettingsPath, new JObject { ["enabled"] = lane != null, ["dual_camera"] = true, ["lanes"] = new JObject { ["IN"] = lane } });
            return LocalAnprConnection.Load(LocalAnprConnection.SettingsPath, "IN");
        }

        /// <summary>Starts the saved camera with forwarding, as ANPR setup's Start camera does.</summary>
        internal void StartCamera(JObject connection)
        {
            var page = LocalAnprConnection.Request(connection, "/api/desktop/camera");
            if ((bool)page["state"]["active"]) return;
            LocalAnprConnection.Request(connection, "/api/desktop/camera", new JObject { ["session"] = page["session"], ["run_id"] = page["run_id"],
                ["action"] = "start", ["profile_id"] = page["profiles"][0]["id"], ["forward"] = true });
        }

        /// <summary>Signs in the seed staff and makes this PC the IN lane, as a running lane workstation does.</summary>
        internal static async Task SignIn()
        {
            Login.Apply(await new SessionSignInClient().Authenticate("asha", "asha-pass-21", 0, 0, CancellationToken.None));
            var fields = typeof(LaneWorkstation);
            fields.GetField("vendor", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, LaneWorkstation.Vendor);
            fields.GetField("role", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, "IN");
            fields.GetField("running", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, true);
        }

        internal static string Plate(string prefix) => prefix + new Random().Next(10, 99) + "ZQ" + new Random().Next(1000, 9999);

        internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        internal static string Text(Control root) => string.Join("\n", All(root).OfType<Label>().Select(l => l.Text));

        public void Dispose()
        {
            foreach (var process in started) { try { process.Kill(); } catch { } process.Dispose(); }
            started.Clear();
            // Pages opened by later tests connect no camera.
            typeof(LaneWorkstation).GetField("running", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, false);
        }
    }
}
