/*
 * Decides whether a boom-barrier relay may be pulsed, either after a parking save or on a manual
 * request. BarrierControl picks the path. Accounts set up in ZktSetupStore go to
 * ZktBarrierControl. Otherwise BarrierPolicy checks the booking, payment, options and controller
 * digest against the stored BarrierOptions. Options live in per-account JSON files named by hash.
 * BarrierStore.Reserve writes an attempt file before any dispatch, so on this path an error or
 * crash afterwards never leads to a second automatic pulse for that booking and lane.
 * BarrierPulseGate separately limits how often each controller can be driven within one process.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using DrabeVio;
using DrabeVio.Utils;

namespace ValreDex.Hardware
{
    /// <summary>Per-account local Door-59 boom-barrier configuration and crash-safe one-pulse journal.</summary>
    internal sealed class BarrierOptions
    {
        internal bool Enabled;
        /// <summary>
        /// Relay numbers run from 1 to 4; 0 means no barrier is wired for that lane.
        /// </summary>
        internal int InChannel;
        internal int OutChannel;
        /// <summary>
        /// When enabled, this must be 64 lowercase hex characters, the same shape Digest produces.
        /// Open and Manual compare it with the dashboard's current BarrierTarget to detect a
        /// changed controller.
        /// </summary>
        internal string Target = "";
        internal int Channel(string lane)
        {
            // Any lane other than exactly "IN" or "OUT" maps to 0, which callers treat as not
            // connected.
            return lane == "IN" ? InChannel : lane == "OUT" ? OutChannel : 0;
        }
        internal void Validate()
        {
            // Both lanes may be 0, but two equal nonzero relays are rejected. For example, IN=2,
            // OUT=2 throws, while IN=2, OUT=0 passes. A disabled configuration needs no relay or
            // target, so the default options pass.
            if (InChannel < 0 || InChannel > 4 || OutChannel < 0 || OutChannel > 4 ||
                (InChannel != 0 && InChannel == OutChannel))
                throw new InvalidDataException("Choose separate IN and OUT relays. Use Not connected for an unwired barrier.");
            if (Enabled && (InChannel + OutChannel == 0 ||
                !Regex.IsMatch(Target ?? "", "^[a-f0-9]{64}$")))
                throw new InvalidDataException("Configure the controller and at least one connected barrier first.");
        }
    }
    internal sealed class BarrierStore
    {
        private readonly string folder;
        internal BarrierStore(string path) { folder = Path.GetFullPath(path); }
        /// <summary>
        /// Hashes the UTF-8 text with SHA-256 and returns 64 lowercase hex characters. The result
        /// is used for both account names and attempt names.
        /// </summary>
        internal static string Digest(string value)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }
        private string Account(string scope)
        {
            if (string.IsNullOrWhiteSpace(scope)) throw new InvalidDataException("Sign in before configuring barriers.");
            // The hashed scope is the base name for the account's .json options file and also for
            // the folder holding its attempt files.
            return Path.Combine(folder, Digest(scope));
        }
        internal BarrierOptions Load(string scope)
        {
            string path = Account(scope) + ".json";
            if (!File.Exists(path)) return new BarrierOptions();
            // A missing file gives default, disabled options. An oversized file, a schema other
            // than 1, a missing or mistyped key (the explicit casts throw) or values that fail
            // Validate all raise instead of returning partial options.
            if (new FileInfo(path).Length > 8192) throw new InvalidDataException("Review the barrier settings.");
            JObject root = JObject.Parse(File.ReadAllText(path));
            if ((int?)root["schema"] != 1) throw new InvalidDataException("Review the barrier settings.");
            BarrierOptions value = new BarrierOptions
            {
                Enabled = (bool)root["enabled"], InChannel = (int)root["in_channel"],
                OutChannel = (int)root["out_channel"], Target = (string)root["target"]
            };
            value.Validate();
            return value;
        }
        internal void Save(string scope, BarrierOptions value)
        {
            value.Validate();
            string finalPath = Account(scope) + ".json";
            Directory.CreateDirectory(folder);
            // A uniquely named temp file, opened with CreateNew, is written and flushed to disk.
            // It is then swapped in with File.Replace or moved into place, so readers see either
            // the old or the new complete file. The finally block deletes the temp file only when
            // the swap did not consume it.
            string temp = finalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                JObject root = new JObject
                {
                    ["schema"] = 1, ["enabled"] = value.Enabled, ["in_channel"] = value.InChannel,
                    ["out_channel"] = value.OutChannel, ["target"] = value.Target
                };
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(root.ToString());
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (File.Exists(finalPath)) File.Replace(temp, finalPath, null);
                else File.Move(temp, finalPath);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>Returns false when the same booking/lane was already attempted; success is never repeated automatically.</summary>
        internal bool Reserve(string scope, string lane, string booking, int channel)
        {
            string root = Account(scope);
            Directory.CreateDirectory(root);
            // There is one attempt file per lane and booking, named by a digest of "lane|booking";
            // IN and OUT for booking 42 get separate files. BarrierStore never deletes them, so a
            // later call for the same pair returns false.
            string path = Path.Combine(root, Digest(lane + "|" + booking) + ".attempt");
            if (File.Exists(path)) return false;
            try
            {
                // CreateNew makes the creation itself the reservation. If another caller created
                // the file first, the IOException path finds it and returns false. Any other IO
                // failure is rethrown.
                using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("O") + "|" + lane + "|" + channel);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                return true;
            }
            catch (IOException)
            {
                if (File.Exists(path)) return false;
                throw;
            }
        }
    }
    internal static class BarrierPolicy
    {
        internal static async Task<string> Open(BarrierStore store, BarrierOptions options,
            string scope, string lane, string booking, bool saved, bool paymentClear,
            bool preview, string target, Func<int,Task<string>> dispatch)
        {
            options.Validate();
            // Each check returns a held reason, in this order: unconfirmed booking, bad lane,
            // relay off, unpaid, malformed booking, changed controller. Only after all of them
            // pass is the reservation made. Invalid options throw before any of these checks.
            if (preview || !saved) return "Barrier held · booking is not confirmed";
            if (lane != "IN" && lane != "OUT") return "Barrier held · invalid lane";
            if (!options.Enabled || options.Channel(lane) == 0) return lane + " barrier auto-open is off";
            if (!paymentClear) return lane + " barrier held · payment confirmation pending";
            // The booking must be 1–20 digits with no leading zero: "42" passes, while "042" and
            // "" are held.
            if (!Regex.IsMatch(booking ?? "", "^[1-9][0-9]{0,19}$")) return "Barrier held · booking reference unavailable";
            if (string.IsNullOrEmpty(target) || options.Target != target) return "Barrier held · controller changed; review Barrier settings";
            // Reserving before dispatch makes the pulse one-shot. If dispatch throws or the
            // process stops mid-command, the attempt file already exists and every later call
            // reports that no repeat was sent.
            if (!store.Reserve(scope, lane, booking, options.Channel(lane))) return lane + " barrier command already attempted · no repeat sent";
            try
            {
                string result = await dispatch(options.Channel(lane));
                return lane + " barrier · " + result;
            }
            catch
            {
                return lane + " barrier response unconfirmed · check the controller; no automatic retry";
            }
        }
    }

    internal static class BarrierControl
    {
        /// <summary>
        /// Null when no vendor is signed in; otherwise a fixed prefix joined with the vendor id,
        /// which BarrierStore then hashes into file names.
        /// </summary>
        internal static string Scope
        {
            get
            {
                return GlobalData.VendorId <= 0 ? null
                    : "https://parking.example/staff/api/|" + GlobalData.VendorId;
            }
        }
        internal static BarrierStore Store
        {
            get
            {
                return new BarrierStore(Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "ValreDex", "Desktop", "Barriers"));
            }
        }
        internal static async Task<string> AfterSave(System.Windows.Forms.Control page,
            string scope, string lane, string booking, bool paymentClear)
        {
            try
            {
                // These checks repeat conditions that may have changed since the save started:
                // this PC's lane, preview mode, the signed-in account and whether the page is
                // still shown.
                if (!LaneWorkstation.Allows(lane)) return "Barrier held · this PC does not control the " + lane + " lane";
                if (GlobalData.PreviewOnly || scope == null || scope != Scope)
                    return "Barrier held · account changed";
                if (page.IsDisposed || !page.Visible) return "Barrier held · parking page is no longer active";
                // Accounts configured in ZktSetupStore are handled entirely by ZktBarrierControl,
                // and the local options below are not consulted.
                if (ZktSetupStore.ForAccount(scope).Configured)
                    return await ZktBarrierControl.AfterSave(page, scope, lane, booking, paymentClear);
                Dashboard dashboard = page.FindForm() as Dashboard;
                if (dashboard == null) return "Barrier controller unavailable";
                // saved is passed as true because this runs after a save. Both the controller
                // target and the pulse come from the Dashboard hosting the page.
                return await BarrierPolicy.Open(Store, Store.Load(scope), scope, lane,
                    booking, true, paymentClear, GlobalData.PreviewOnly,
                    dashboard.BarrierTarget(),
                    channel => dashboard.SendBarrierPulse(channel));
            }
            catch { return "Barrier held · check Barrier settings and controller connection"; }
        }
        /// <summary>
        /// Manual opening skips the Enabled flag, payment and booking checks, and Reserve, so these
        /// pulses are not journaled. It still requires a wired relay and an unchanged controller
        /// target.
        /// </summary>
        internal static async Task<string> Manual(System.Windows.Forms.Control page, string lane)
        {
            try
            {
                if (!LaneWorkstation.Allows(lane)) return "Barrier held · this PC does not control the " + lane + " lane";
                if (GlobalData.PreviewOnly || Scope == null) return "Sign in to open a barrier";
                if (ZktSetupStore.ForAccount(Scope).Configured)
                    return await ZktBarrierControl.Manual(page, Scope, lane);
                Dashboard dashboard = page.FindForm() as Dashboard;
                if (dashboard == null) return "Barrier controller unavailable";
                BarrierOptions configured = Store.Load(Scope);
                int channel = configured.Channel(lane);
                if (channel == 0) return "Set the connected " + lane + " relay in Barrier settings first";
                if (configured.Target != dashboard.BarrierTarget())
                    return "Controller changed · review Barrier settings first";
                string result = await dashboard.SendBarrierPulse(channel);
                return lane + " barrier · " + result;
            }
            catch { return "Barrier response unconfirmed · check its position and the controller"; }
        }
    }
    /// <summary>Process-local cooldown guard per controller.</summary>
    internal sealed class BarrierPulseGate
    {
        internal const string BusyMessage = "Opening already requested · wait a few seconds; no extra command sent";
        private readonly Func<double> clock;
        private readonly double cooldown;
        private readonly object sync = new object();
        private readonly System.Collections.Generic.Dictionary<string, State> states =
            new System.Collections.Generic.Dictionary<string, State>(StringComparer.Ordinal);
        /// <summary>
        /// The shared gate measures time in seconds from Stopwatch ticks and holds each controller
        /// for 5 seconds after its request ends.
        /// </summary>
        internal static readonly BarrierPulseGate Shared = new BarrierPulseGate(delegate {
            return (double)System.Diagnostics.Stopwatch.GetTimestamp() /
                System.Diagnostics.Stopwatch.Frequency; }, 5);
        internal BarrierPulseGate(Func<double> clock, double cooldownSeconds)
        {
            if (clock == null) throw new ArgumentNullException("clock");
            if (cooldownSeconds <= 0 || double.IsInfinity(cooldownSeconds) || double.IsNaN(cooldownSeconds))
                throw new ArgumentOutOfRangeException("cooldownSeconds");
            this.clock = clock;
            this.cooldown = cooldownSeconds;
        }
        /// <summary>
        /// Returns false for a blank controller name, while a request for that controller is still
        /// open, or before its cooldown ends. On success the caller owns the returned request and
        /// must dispose it to release the controller.
        /// </summary>
        internal bool TryEnter(string controller, out IDisposable request)
        {
            request = null;
            if (String.IsNullOrWhiteSpace(controller)) return false;
            lock (sync)
            {
                State state;
                if (!states.TryGetValue(controller, out state))
                {
                    state = new State();
                    states.Add(controller, state);
                }
                // Cooldown runs from release, not from entry. With a 5-second gate, a request
                // disposed at clock 100 blocks TryEnter until the clock reads 105, however long
                // the request was held.
                if (state.Active || clock() < state.Until) return false;
                state.Active = true;
                request = new Request(this, state);
                return true;
            }
        }
        private sealed class State { internal bool Active; internal double Until; }
        private sealed class Request : IDisposable
        {
            private readonly BarrierPulseGate owner;
            private State state;
            internal Request(BarrierPulseGate owner, State state)
            {
                this.owner = owner; this.state = state;
            }
            public void Dispose()
            {
                lock (owner.sync)
                {
                    // Clearing state makes a second Dispose do nothing, so disposing twice cannot
                    // push the cooldown later.
                    if (state == null) return;
                    state.Until = owner.clock() + owner.cooldown;
                    state.Active = false;
                    state = null;
                }
            }
        }
    }
}
