/*
 * Runs a separate hub executable and answers its requests over a named pipe. Start copies the hub
 * and its JSON library into the shared folder when their contents differ, then starts the Accept
 * loop. It launches the hub with this process id, the pipe name and the folder, and waits up to 8
 * seconds for a ready file whose pid and pin check out. Accept hands each connected pipe to Serve,
 * which reads one request, passes its data to the handle delegate and writes back one reply. The
 * pipes dictionary tracks open instances so Dispose can close them along with the hub process and
 * the ready file.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ValreDex.Hardware
{
    sealed class HubRelay : IDisposable
    {
        readonly Func<JObject, HubPacket> handle;
        /// <summary>
        /// A fresh 32-digit hex Guid per instance; it names both the pipe and the ready file, so
        /// each relay has its own pair.
        /// </summary>
        readonly string name = "ValreDex.Hardware." + Guid.NewGuid().ToString("N");
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Used as a concurrent set of pipe instances not yet closed; the byte value is ignored.
        /// </summary>
        readonly ConcurrentDictionary<NamedPipeServerStream, byte> pipes = new ConcurrentDictionary<NamedPipeServerStream, byte>();
        Process process;
        string readyFile;

        internal static string ExecutablePath => Path.Combine(HardwareHub.Folder, "Host", "ValreDex-Hardware-Hub.exe");
        internal string Pin { get; private set; }
        /// <summary>
        /// HasExited can throw; any failure counts as not alive.
        /// </summary>
        internal bool Alive { get { try { return process != null && !process.HasExited; } catch { return false; } } }

        internal HubRelay(Func<JObject, HubPacket> handle) => this.handle = handle;

        static void InstallFile(string source, string destination)
        {
            if (!File.Exists(source)) throw new FileNotFoundException("Shared hardware files need the latest ValreDex setup.");
            // Skips the copy when the destination already has the same content, compared by hash.
            if (File.Exists(destination) && HubProtocol.Hash(File.ReadAllBytes(source)) == HubProtocol.Hash(File.ReadAllBytes(destination))) return;
            // Copies to a uniquely named temp file first so the destination is swapped in whole;
            // File.Replace keeps the old file as .previous.
            var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.Copy(source, temporary);
            try
            {
                if (File.Exists(destination)) File.Replace(temporary, destination, destination + ".previous");
                else File.Move(temporary, destination);
            }
            finally
            {
                // Removes the temp file when Replace or Move threw and left it behind.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        internal void Start()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ExecutablePath));
            InstallFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HardwareTools", "ValreDex-Hardware-Hub.exe"), ExecutablePath);
            InstallFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Newtonsoft.Json.dll"), Path.Combine(Path.GetDirectoryName(ExecutablePath), "Newtonsoft.Json.dll"));
            readyFile = Path.Combine(HardwareHub.Folder, name + ".ready.json");
            // The accept loop starts before the hub is launched, so pipe instances are already
            // being created when it starts.
            _ = Task.Run(Accept);
            process = Process.Start(new ProcessStartInfo(ExecutablePath, Process.GetCurrentProcess().Id + " " + name + " \"" + HardwareHub.Folder + "\"")
            {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
            });
            var timer = Stopwatch.StartNew();
            // Polls every 100 ms until about 80 checks reach the 8000 ms limit. The ready file
            // must name the launched process id and carry a pin of 64 lowercase hex characters,
            // otherwise Start throws; a loop that ends without the file throws too.
            for (; timer.ElapsedMilliseconds < 8000 && !process.HasExited && !stop.IsCancellationRequested; Thread.Sleep(100))
                if (File.Exists(readyFile)) { var reply = LocalAnprConnection.ReadFile(readyFile); int? sender = (int?)reply?["pid"]; if (sender != process.Id || !Regex.IsMatch((string)reply?["pin"] ?? "", "^[a-f0-9]{64}$")) throw new IOException("Shared hardware listener did not verify."); Pin = (string)reply["pin"]; return; }
            throw new IOException("Another ValreDex window owns this PC's shared hardware listener.");
        }

        async Task Accept()
        {
            var security = new PipeSecurity();
            // Drops inherited rules, so the only access rule left is full control for the current
            // user.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            while (!stop.IsCancellationRequested)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 64, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous, 65536, 65536, security);
                    // Registered before waiting so Dispose can close an instance that is still
                    // waiting for a client.
                    pipes[pipe] = 0;
                    await pipe.WaitForConnectionAsync(stop.Token);
                    var current = pipe;
                    _ = Task.Run(() => Serve(current));
                }
                catch
                {
                    if (pipe != null) { pipes.TryRemove(pipe, out _); pipe.Dispose(); }
                    // A failed create or wait is retried after 100 ms unless the relay is
                    // stopping.
                    if (!stop.IsCancellationRequested) await Task.Delay(100);
                }
                pipe = null;
            }
        }

        void Serve(NamedPipeServerStream pipe)
        {
            // Closes the pipe after 6 seconds, so a client that stalls mid-request makes the read
            // or write fail; the using stops the timer once Serve returns.
            using (new Timer(_ => { try { pipe.Dispose(); } catch { } }, null, 6000, Timeout.Infinite))
            try
            {
                var request = HubProtocol.Read(pipe, 0);
                HubPacket response;
                // Handler failures still get a reply with ok set to false; an
                // UnauthorizedAccessException gets its own error text.
                try { response = handle(request.Data); }
                catch (UnauthorizedAccessException)
                {
                    response = new HubPacket(new JObject { ["ok"] = false, ["error"] = "Shared hardware authorization expired. Reconnecting..." });
                }
                catch
                {
                    response = new HubPacket(new JObject { ["ok"] = false, ["error"] = "Hardware is reconnecting. Retry shortly." });
                }
                HubProtocol.Write(pipe, response);
            }
            catch { }
            finally { pipes.TryRemove(pipe, out _); pipe.Dispose(); }
        }

        public void Dispose()
        {
            // Cancelling first ends the accept loop and its wait; disposing the listed pipes then
            // breaks any pending reads.
            stop.Cancel();
            foreach (var pipe in pipes.Keys) pipe.Dispose();
            try { if (process != null && !process.HasExited) process.Kill(); } catch { }
            process?.Dispose();
            try { if (readyFile != null && File.Exists(readyFile)) File.Delete(readyFile); } catch { }
        }
    }
}
