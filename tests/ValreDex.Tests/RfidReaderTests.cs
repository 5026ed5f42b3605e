/*
 * Runs ValreDex.exe as a child process in its RFID worker and probe modes against a ReaderStandIn
 * listening on loopback, then parses the JSON the child writes to standard output: one object per
 * line for the worker, one whole object for the probe. Child starts every process the same way,
 * from the test output directory with standard output redirected. The last test checks lane
 * assignment through LaneWorkstation's saved role file, and what RfidReaders reports when this
 * process never started a lane.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using RfidReaderStandIn;
using ValreDex.Hardware;
using Xunit;

namespace ValreDex.Tests
{
    /// <summary>The reader child processes as the program starts them: ValreDex.exe itself, run by Mono.</summary>
    [Collection("GlobalData")]
    public class RfidReaderTests
    {
        /// <summary>
        /// Fed on every round. The swnet row expects Tid and Signature echoed back; the reader18
        /// row expects both empty.
        /// </summary>
        const string Tag = "34161FA820328E4000000002", Tid = "E2801160600002054A31B2C1", Signature = "0011223344556677";

        /// <summary>
        /// RedirectStandardOutput needs UseShellExecute set to false. The caller owns the returned
        /// Process and must dispose it, and kill it if it may still be running.
        /// </summary>
        static Process Child(string arguments) => Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValreDex.exe"), arguments)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });

        [Theory]
        [InlineData("swnet", Tid, Signature)]
        [InlineData("reader18", "", "")]
        public void WorkerWritesAJsonLineForEachTagTheReaderSends(string protocol, string tid, string signature)
        {
            // The worker gets host, the port the reader reports, this test process's id and the
            // protocol, in that order.
            using (var reader = new ReaderStandIn(protocol, 0))
            using (Process worker = Child("--rfid-worker 127.0.0.1 " + reader.Port + " " + Process.GetCurrentProcess().Id + " " + protocol))
            {
                try
                {
                    // The synchronous read blocks until the worker's first line, which must be the
                    // Connected status.
                    Assert.Equal("Connected - waiting for tag", (string)JObject.Parse(worker.StandardOutput.ReadLine())["Status"]);
                    // The worker clears the reader's buffer just after it reports Connected, so the
                    // tag stays in front of the reader (fed again) until the worker reports it.
                    var next = worker.StandardOutput.ReadLineAsync();
                    // At most 20 rounds of one feed and a 500 ms wait, so about 10 seconds before
                    // the assert below fails.
                    for (int i = 0; i < 20 && !next.IsCompleted; i++) { reader.Feed(Tag, Tid, Signature); next.Wait(500); }
                    Assert.True(next.IsCompleted, "no tag line from the worker");
                    JObject line = JObject.Parse(next.Result);
                    // A tag line carries no Status, so that key must read as null.
                    Assert.Equal(new[] { Tag, tid, signature, null }, new[] { "EPC", "TID", "Signature", "Status" }.Select(x => (string)line[x]));
                }
                finally { worker.Kill(); }
            }
        }

        [Fact]
        public void ProbeConfirmsAReaderThatAnswersAndNotAPortWithoutOne()
        {
            using (var reader = new ReaderStandIn("swnet", 0))
            {
                // The port is kept and its reader disposed, so nothing listens there when the
                // third case probes it.
                int closed = reader.Port;
                reader.Dispose();
                using (var found = new ReaderStandIn("swnet", 0))
                    foreach (var (port, protocol, success, message) in new[] {
                        (found.Port, "swnet", true, "SWNet · firmware 3 · hardware 2 · ID "),
                        (found.Port, "reader18", false, "Reader did not confirm this protocol."),
                        (closed, "swnet", false, "Reader did not confirm this protocol.") })
                        using (Process probe = Child("--rfid-probe 127.0.0.1 " + port + " " + protocol))
                        {
                            // Every case, including the port with no listener, must finish within
                            // 5 seconds.
                            Assert.True(probe.WaitForExit(5000));
                            var result = JObject.Parse(probe.StandardOutput.ReadToEnd()).ToObject<ReaderProbeResult>();
                            Assert.Equal((success, protocol), (result.Success, result.Protocol));
                            // Compared by prefix because the swnet success message continues after
                            // "ID ".
                            Assert.StartsWith(message, result.Message);
                        }
            }
        }

        [Fact]
        public void ReadersServeOnlyTheExactLaneOfThisPcWhileItRuns()
        {
            // A fresh GUID folder gives each run its own station.json.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "station.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            LaneWorkstation.SaveRole(path, "7", "IN");
            Assert.Equal("IN", LaneWorkstation.ReadRole(path, "7"));
            // A role saved for vendor "7" is not read back for vendor "8"; it throws instead of
            // returning a value.
            Assert.Throws<InvalidDataException>(() => LaneWorkstation.ReadRole(path, "8"));
            Assert.True(LaneWorkstation.AllowsRole("IN", "IN"));
            Assert.False(LaneWorkstation.AllowsRole("IN", "OUT"));
            // Only an exact match is allowed: "Both" does not cover "IN".
            Assert.False(LaneWorkstation.AllowsRole("IN", "Both"));
            Assert.False(LaneWorkstation.AllowsRole("DEVELOPMENT", "IN"));
            // Not started in this process: no lane is served and a saved reader stays off.
            Assert.False(LaneWorkstation.Allows("IN"));
            Assert.StartsWith("Off · assigned to another PC", RfidReaders.Status(new ReaderProfile { IP = "127.0.0.1", Lane = "IN" }));
        }
    }
}
