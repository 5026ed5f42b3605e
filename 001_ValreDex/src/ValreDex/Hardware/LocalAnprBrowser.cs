/*
 * Hosts the local ANPR Studio setup page in a locked-down WebView2 window, auto-starts a saved
 * camera in each configured Studio instance, and repoints saved Studio settings at the bundled
 * ANPR folder. Begin starts one Run per lane on background tasks under a session-wide mutex. Each
 * Run polls Studio's HTTP API through injected Dependencies and posts a start request only while
 * session, run id and settings stay unchanged. CameraSubscriptions routes the SDK's single
 * subscription callback to per-user handlers, and Plates parses plates from its buffer. PhotoQueue
 * stores captured photos as JSON records, and Flush uploads them, deleting each record once the
 * server echoes it back.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace ValreDex.Hardware
{
    internal sealed class LocalAnprBrowser : Form
    {
        internal static bool Allowed(string address, int port)
        {
            return Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme == "http" && uri.Host == "127.0.0.1" && uri.Port == port && String.IsNullOrEmpty(uri.UserInfo);
        }
        private readonly int port;
        private readonly WebView2 browser = new WebView2 { Dock = DockStyle.Fill };
        /// <summary>
        /// Shows progress, or the failure text set by the Shown handler, above the browser.
        /// </summary>
        private readonly Label feedback = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12), Text = "Opening camera setup..." };
        internal LocalAnprBrowser(int servicePort)
        {
            // Ports below 1024 or above 65535 are rejected before any control is built, so the
            // window only ever pins itself to an unprivileged port.
            if (servicePort < 1024 || servicePort > 65535) throw new ArgumentOutOfRangeException(nameof(servicePort));
            port = servicePort;
            Text = "ValreDex · Camera setup";
            Name = "LocalAnprBrowser";
            Size = new System.Drawing.Size(1100, 740);
            MinimumSize = new System.Drawing.Size(760, 560);
            StartPosition = FormStartPosition.CenterParent;
            // The Fill browser is added before the Top label so that the label keeps its strip and
            // the browser takes the rest.
            Controls.Add(browser);
            Controls.Add(feedback);
            // The handler is async void, so every failure has to be caught inside it. Each await
            // is followed by an IsDisposed check because the user may close the form while the
            // runtime starts.
            Shown += async (s, e) => {
                try
                {
                    // A fixed user data folder under local app data, so browser state is reused
                    // each time this window opens.
                    var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreDex", "Desktop", "AnprWebView");
                    var environment = await CoreWebView2Environment.CreateAsync(null, data, null);
                    if (IsDisposed) return;
                    await browser.EnsureCoreWebView2Async(environment);
                    if (IsDisposed) return;
                    browser.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                    browser.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                    browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    // Any navigation that fails Allowed is cancelled, including link clicks and
                    // redirects. The initial navigation below passes because it uses the same host
                    // and port.
                    browser.CoreWebView2.NavigationStarting += (sender, args) => { if (!Allowed(args.Uri, port)) args.Cancel = true; };
                    // Marking popups handled without supplying a window means they never open.
                    browser.CoreWebView2.NewWindowRequested += (sender, args) => args.Handled = true;
                    // Every permission prompt is refused outright, and the next line cancels every
                    // download.
                    browser.CoreWebView2.PermissionRequested += (sender, args) => args.State = CoreWebView2PermissionState.Deny;
                    browser.CoreWebView2.DownloadStarting += (sender, args) => args.Cancel = true;
                    browser.CoreWebView2.Navigate("http://127.0.0.1:" + port + "/?setup=1");
                    feedback.Visible = false;
                }
                catch { if (!IsDisposed) feedback.Text = "Camera setup could not open. Use Check for Update to repair the app's WebView runtime, then retry."; }
            };
        }
    }
    internal static class LocalAnprStartup
    {
        /// <summary>
        /// Holds the last summary from a Begin pass, one line per lane, or the bundled-settings
        /// error.
        /// </summary>
        internal static string Status { get; private set; } = "";
        /// <summary>
        /// Every outside effect of Run comes through these delegates: settings reads, connection
        /// resolution, HTTP requests, launching, pausing and the cancellation check.
        /// </summary>
        internal sealed class Dependencies
        {
            internal Func<Newtonsoft.Json.Linq.JObject> ReadSettings;
            internal Func<Newtonsoft.Json.Linq.JObject, Newtonsoft.Json.Linq.JObject> Resolve;
            internal Func<Newtonsoft.Json.Linq.JObject, string, Newtonsoft.Json.Linq.JObject, Newtonsoft.Json.Linq.JObject> Request;
            internal Action<string> Launch;
            internal Action Pause;
            internal Func<bool> Cancelled;
        }
        /// <summary>
        /// 0 when idle and 1 while a pass runs. It is swapped with Interlocked so overlapping calls
        /// start only one pass, and it is reset in the finally so a later call can run again.
        /// </summary>
        private static int begun;
        /// <summary>
        /// One source for the process lifetime. Pause waits on its handle, so Cancel wakes a
        /// sleeping Run at once; since the source is never replaced, every Run after Cancel sees
        /// Cancelled as true.
        /// </summary>
        private static readonly System.Threading.CancellationTokenSource stopping = new System.Threading.CancellationTokenSource();
        internal static void Begin()
        {
            if (!HardwareHub.CanConnectDirect || Interlocked.CompareExchange(ref begun, 1, 0) != 0) return;
            // The Local\ mutex extends the one-pass rule to other processes in the same session.
            // WaitOne(0) never waits, and an abandoned mutex counts as owned. Lanes come from the
            // workstation list when enabled, else IN and OUT for a dual camera, else a single null
            // lane. Each lane runs in its own task with its own settings, and Status joins the
            // results in lane order once all tasks finish.
            System.Threading.Tasks.Task.Run(() => { try { using (var gate = new System.Threading.Mutex(false, @"Local\ValreDex.Anpr.CameraStartup")) { bool owned; try { owned = gate.WaitOne(0); } catch (System.Threading.AbandonedMutexException) { owned = true; } if (!owned) return; try { var tasks = (LaneWorkstation.Enabled ? LaneWorkstation.Lanes : (LocalAnprConnection.DualCamera() ? new[] { "IN", "OUT" } : new[] { (string)null })).Select(lane => System.Threading.Tasks.Task.Run(() => Run(new Dependencies { ReadSettings = () => LocalAnprConnection.ReadSettings(LocalAnprConnection.SettingsPath, lane), Resolve = LocalAnprConnection.Resolve, Request = LocalAnprConnection.Request, Launch = directory => LaunchStudio(directory, lane), Pause = () => stopping.Token.WaitHandle.WaitOne(500), Cancelled = () => stopping.IsCancellationRequested || !HardwareHub.CanConnectDirect }))).ToArray(); System.Threading.Tasks.Task.WaitAll(tasks); Status = String.Join("\n", tasks.Select(task => task.Result)); } finally { gate.ReleaseMutex(); } } } catch { Status = "Auto-start unavailable. Open ANPR Setup to check the camera."; } finally { Interlocked.Exchange(ref begun, 0); } });
        }
        internal static void RestartForShared()
        {
            if (HardwareHub.IsOwner) Begin();
        }
        internal static void Cancel()
        {
            stopping.Cancel();
        }
        /// <summary>
        /// Returns null unless auto-start is fully configured: enabled and auto_start are true, the
        /// folder is local, the profile is 32 lowercase hex, forward is a boolean, the lane is
        /// null, IN or OUT, and connection_file matches the Handshake for the full folder and lane,
        /// ignoring case. Otherwise it joins the upper-cased folder, profile, forward (True/False)
        /// and lane with newlines, so Run can spot any relevant change with one string comparison.
        /// </summary>
        private static string Signature(Newtonsoft.Json.Linq.JObject settings)
        {
            if ((bool?)settings?["enabled"]!=true || (bool?)settings?["auto_start"]!=true) return null; var folder = (string)settings["studio_folder"]; var profile = (string)settings["auto_start_profile"]; if (!LocalAnprConnection.LocalPath(folder) || !Regex.IsMatch(profile ?? "", "^[a-f0-9]{32}$") || settings["auto_start_forward"]?.Type != Newtonsoft.Json.Linq.JTokenType.Boolean) return null;
            var lane=(string)settings["lane"]; if (lane != null && lane != "IN" && lane != "OUT") return null;
            if (!string.Equals(LocalAnprConnection.Handshake(Path.GetFullPath(folder), lane), (string)settings["connection_file"], StringComparison.OrdinalIgnoreCase)) return null; return Path.GetFullPath(folder).ToUpperInvariant()+"\n"+profile+"\n"+((bool)settings["auto_start_forward"])+"\n"+lane;
        }
        /// <summary>
        /// Ends after 60 rounds or 30 seconds; with 500 ms pauses, the two limits roughly coincide.
        /// Every path returns a status line. Any exception, such as a failed launch, a failed start
        /// request or a duplicate profile id hitting SingleOrDefault, gives the not-confirmed
        /// message.
        /// </summary>
        internal static string Run(Dependencies io)
        {
            try {
                // saved is read once and drives Resolve and the launch; later reads are only
                // compared through Signature.
                var saved=io.ReadSettings(); var signature=Signature(saved); if(signature==null) return "Auto-start is off."; bool launched=false; bool sawStudio=false; string lastSession=null; long? lastRun=null; var age=System.Diagnostics.Stopwatch.StartNew();
                // Each round re-checks cancellation and the signature. A null resolution or a
                // failed state request leaves version null.
                for(int i=0;i<60&&age.Elapsed<TimeSpan.FromSeconds(30);i++){ if(io.Cancelled()||signature!=Signature(io.ReadSettings())) return "Auto-start cancelled; settings changed or app closed."; var settings=io.Resolve(saved); Newtonsoft.Json.Linq.JObject version=null; if(settings!=null) try{ version=io.Request(settings,"/api/state",null);}catch{}
                // Before Studio first answers, it is launched once and the round is retried after
                // a pause. After Studio has answered, a null version means it went away, so there
                // is no relaunch.
                if(version==null) { if(sawStudio) return "Studio disconnected. Open ANPR Setup to reconnect."; if(!launched) { io.Launch((string)saved["studio_folder"]); launched=true; } io.Pause(); continue; }
                // Studio must be 0.3.3 or later, so "0.3.10" passes and "0.3.2" or an unparsable
                // value stops. The camera page needs a state object, at most 12 profiles, a 32-hex
                // session equal to the resolved settings' session, and a non-negative run id.
                sawStudio=true; if(!Version.TryParse((string)version["version"],out var studioVersion)||studioVersion<new Version(0,3,3)) return "Update ANPR Studio before enabling camera auto-start."; var page=io.Request(settings,"/api/desktop/camera",null);var state=page["state"] as Newtonsoft.Json.Linq.JObject;var profiles=page["profiles"] as Newtonsoft.Json.Linq.JArray;var session=(string)page["session"];var run=(long?)page["run_id"];if(state==null||profiles==null||profiles.Count>12||!Regex.IsMatch(session??"","^[a-f0-9]{32}$")||session!=(string)settings["session"]||run==null||run<0L) return "Camera status unavailable. Open ANPR Setup.";
                // The first valid page fixes session and run id. A change on any later round means
                // Studio was reconfigured meanwhile, so nothing is started.
                if (lastSession != null && (lastSession != session || lastRun != run)) return "Camera changed in Studio; auto-start cancelled."; lastSession = session; lastRun = run;
                // An active source or running probe is left alone. Only idle mode, or camera mode
                // stopped with exactly this source-stopped error, allows a start.
                if((bool?)state["active"]==true || (bool?)state["probe_running"]==true) return "Studio already has an active source; auto-start left it unchanged.";if((string)state["mode"]!="idle" && !((string)state["mode"]=="camera" && (string)state["error"]=="Source stopped. Check the video or camera connection.")) return "Open ANPR Setup to start the saved camera.";
                // Not ready yet: any error text aborts the run, otherwise it waits a round.
                if((bool?)state["ready"]!=true){ if(!String.IsNullOrEmpty((string)state["error"])) return "Studio needs attention. Open ANPR Setup.";io.Pause();continue;}
                // The saved profile must appear exactly once with lane IN or OUT. For a
                // lane-specific setup, both the profile's lane and Studio's fixed_lane must equal
                // the saved lane.
                var selected=profiles.OfType<Newtonsoft.Json.Linq.JObject>().SingleOrDefault(p=>(string)p["id"]==(string)saved["auto_start_profile"]);if(selected==null || ((string)selected["lane"]!="IN" && (string)selected["lane"]!="OUT")) return "Saved startup camera was removed. Select it again in ANPR Setup."; if(saved["lane"]!=null && ((string)selected["lane"]!=(string)saved["lane"] || (string)state["fixed_lane"]!=(string)saved["lane"])) return "Camera lane does not match this setup. Open ANPR Setup.";
                // The final check comes right before the start request, which echoes session and
                // run id. The reply is not inspected, so the message only says that a start was
                // requested.
                if(io.Cancelled()||signature!=Signature(io.ReadSettings())) return "Auto-start cancelled; settings changed or app closed."; var body=new Newtonsoft.Json.Linq.JObject { ["session"]=session, ["run_id"]=run.Value, ["action"]="start", ["profile_id"]=(string)selected["id"], ["forward"]=(bool)saved["auto_start_forward"] }; io.Request(settings,"/api/desktop/camera",body); return "Auto-start requested · "+(string)selected["lane"]+" camera. Check live status above."; }
                return "Studio startup timed out. Open ANPR Setup to try again.";
            } catch { return "Auto-start not confirmed. Check the current camera status in ANPR Setup."; }
        }
        internal static string BundledFolder { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ANPR"); } }
        internal static void InitializeBundled() { try { InitializeBundledAt(LocalAnprConnection.SettingsPath,BundledFolder,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ValreDex","Desktop","App")); } catch { Status="ANPR update could not link saved settings. Open ANPR Setup."; } }
        /// <summary>
        /// Does nothing unless the bundled folder has a usable Python. With no settings file,
        /// settings pointing at the bundled folder are saved. Otherwise the top-level config (if it
        /// names a folder) and, for dual camera, both lane configs are collected; a missing lane
        /// config stops without changes.
        /// </summary>
        internal static void InitializeBundledAt(string settingsPath,string bundled,string appRoot){ if(PythonFor(bundled)==null)return;if(!File.Exists(settingsPath)){LocalAnprConnection.Save(settingsPath,bundled,false,null);return;}var settings=LocalAnprConnection.ReadFile(settingsPath);if(settings==null)return;var active=new System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject>();if(settings["studio_folder"]!=null)active.Add(settings);if((bool?)settings["dual_camera"]==true)foreach(var lane in new[]{"IN","OUT"}){var cfg=settings["lanes"]?[lane] as Newtonsoft.Json.Linq.JObject;if(cfg==null)return;active.Add(cfg);}
 // Every collected folder must be a managed versioned folder under appRoot with one shared
 // RuntimeFolder, else nothing changes. It is also skipped when all configs already use the
 // bundled folder. runtime-root.txt is written when absent, or the bundled RuntimeFolder must
 // already equal that runtime. Only then is each config repointed with a fresh handshake and the
 // file written once.
 string runtime=null;foreach(var cfg in active){var folder=(string)cfg["studio_folder"]; if(!ManagedFolder(folder,appRoot))return; var root=LocalAnprConnection.RuntimeFolder(folder); if(runtime!=null && !string.Equals(runtime,root,StringComparison.OrdinalIgnoreCase))return; runtime=root;} if(runtime==null || active.All(cfg=>string.Equals((string)cfg["studio_folder"],bundled,StringComparison.OrdinalIgnoreCase)))return;var marker=Path.Combine(bundled,"runtime-root.txt");if(File.Exists(marker)){if(!string.Equals(LocalAnprConnection.RuntimeFolder(bundled),runtime,StringComparison.OrdinalIgnoreCase))return;}else File.WriteAllText(marker,runtime,new System.Text.UTF8Encoding(false));foreach(var cfg in active){cfg["studio_folder"]=Path.GetFullPath(bundled);cfg["connection_file"]=LocalAnprConnection.Handshake(bundled,(string)cfg["lane"]);}LocalAnprConnection.Write(settingsPath,settings);}
        /// <summary>
        /// With appRoot ...\App, the path ...\App\1.2.3\ANPR passes, while ...\App\1.2\ANPR fails.
        /// The added trailing separator stops a sibling such as App2 from matching by prefix.
        /// </summary>
        internal static bool ManagedFolder(string folder,string appRoot){if(!LocalAnprConnection.LocalPath(folder))return false;string root=Path.GetFullPath(appRoot).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; folder=Path.GetFullPath(folder); return folder.StartsWith(root,StringComparison.OrdinalIgnoreCase)&&Regex.IsMatch(folder.Substring(root.Length),@"^\d+\.\d+\.\d+\\ANPR$",RegexOptions.IgnoreCase);}
        /// <summary>
        /// Requires the server module and web index. It prefers the folder's own .venv, then a
        /// shared venv under ..\.tools\anpr-venv, and returns null when neither exists.
        /// </summary>
        internal static string PythonFor(string directory)
        {
            if (!LocalAnprConnection.LocalPath(directory) || !File.Exists(Path.Combine(directory, "valredex_anpr", "server.py")) || !File.Exists(Path.Combine(directory, "web", "index.html"))) return null;
            var bundled = Path.Combine(directory, ".venv", "Scripts", "python.exe"); if (File.Exists(bundled)) return bundled;
            var sharedSetup = Path.GetFullPath(Path.Combine(directory, "..", ".tools", "anpr-venv", "Scripts", "python.exe")); return File.Exists(sharedSetup) ? sharedSetup : null;
        }
        /// <summary>
        /// Each lane has a fixed port: no lane uses 41831, IN uses 41832 and OUT uses 41833. Any
        /// other lane throws.
        /// </summary>
        internal static string Arguments(string lane=null){if(lane!=null&&lane!="IN"&&lane!="OUT")throw new InvalidDataException("Invalid camera lane.");return "-m valredex_anpr.server --port "+(lane=="IN"?"41832 --lane IN":lane=="OUT"?"41833 --lane OUT":"41831");}
        /// <summary>
        /// Starts the process hidden and without a shell, then disposes its handle at once. Run
        /// never tracks the process and finds Studio through its API instead.
        /// </summary>
        private static void LaunchStudio(string directory,string lane=null)
        {
            var python = PythonFor(directory); if (python == null) throw new InvalidDataException("ANPR Studio is not installed.");
            var info = new ProcessStartInfo(python, Arguments(lane)) { WorkingDirectory=Path.GetFullPath(directory), UseShellExecute=false, CreateNoWindow=true, WindowStyle=ProcessWindowStyle.Hidden };
            using (Process.Start(info)) { }
        }
    }
    internal static class CameraSubscriptions
    {
        private static readonly System.Collections.Generic.Dictionary<int, IPCamera_DevSdkByCS.SUBSCRIBE_CALLBACK> handlers=new System.Collections.Generic.Dictionary<int, IPCamera_DevSdkByCS.SUBSCRIBE_CALLBACK>();
        /// <summary>
        /// One delegate instance held in a static field is passed to the SDK on every registration
        /// and routes each call by user id.
        /// </summary>
        private static readonly IPCamera_DevSdkByCS.SUBSCRIBE_CALLBACK callback=Dispatch;
        /// <summary>
        /// Rejects negative ids and replaces any earlier handler for the user. If installing the
        /// callback fails, the entry is removed again.
        /// </summary>
        internal static bool Register(int user, IPCamera_DevSdkByCS.SUBSCRIBE_CALLBACK handler)
        { if(user<0)return false;lock(handlers)handlers[user]=handler;if(IPCamera_DevSdkByCS.DevSdkHelper.NET_SDK_SetSubscribCallBack(callback,IntPtr.Zero))return true;Remove(user);return false; }
        internal static void Remove(int user)
        { lock(handlers)handlers.Remove(user); }
        /// <summary>
        /// The handler is looked up under the lock but called outside it, so a slow handler cannot
        /// block Register or Remove. Exceptions are swallowed inside the callback.
        /// </summary>
        private static void Dispatch(int user,int command,IntPtr buffer,uint length,IntPtr context)
        { IPCamera_DevSdkByCS.SUBSCRIBE_CALLBACK handler; lock(handlers)handlers.TryGetValue(user,out handler); try { if(handler!=null)handler(user,command,buffer,length,context);} catch { } }
        internal static System.Collections.Generic.List<string> Plates(IntPtr buffer,uint length)
        { var values=new System.Collections.Generic.List<string>();int head=System.Runtime.InteropServices.Marshal.SizeOf(typeof(IPCamera_DevSdkByCS.NET_SDK_IVE_VEHICE_HEAD_INFO));int item=System.Runtime.InteropServices.Marshal.SizeOf(typeof(IPCamera_DevSdkByCS.NET_SDK_IVE_VEHICE_ITEM_INFO));
 // Rejects a null buffer, a buffer shorter than the header, one over 32 MiB, or more than 64
 // items. Each item plus the larger of its two JPEG lengths must fit. If the header were 16 bytes
 // and an item 100 bytes, items carrying 1000- and 2000-byte images would need at least 3216
 // bytes. Any overrun discards every plate read so far.
 if(buffer==IntPtr.Zero||length<head||length>33554432u)return values;var headInfo=(IPCamera_DevSdkByCS.NET_SDK_IVE_VEHICE_HEAD_INFO)System.Runtime.InteropServices.Marshal.PtrToStructure(buffer,typeof(IPCamera_DevSdkByCS.NET_SDK_IVE_VEHICE_HEAD_INFO));if(headInfo.item_cnt>64)return values;long offset=head;for(int i=0;i<headInfo.item_cnt;i++){if(offset+item>length)return new System.Collections.Generic.List<string>();var info=(IPCamera_DevSdkByCS.NET_SDK_IVE_VEHICE_ITEM_INFO)System.Runtime.InteropServices.Marshal.PtrToStructure(IntPtr.Add(buffer,(int)offset),typeof(IPCamera_DevSdkByCS.NET_SDK_IVE_VEHICE_ITEM_INFO));offset+=item;long jpeg=Math.Max(info.jpeg_len,info.jpeg_vir_len);if(offset+jpeg>length)return new System.Collections.Generic.List<string>();
// Plate bytes are decoded as UTF-8 up to the first NUL and normalized. Null results and repeats
// are skipped, and first-seen order is kept.
var raw=System.Text.Encoding.UTF8.GetString(info.plate??new byte[0]).Split('\0')[0];var plate=DetectionPriority.Number(raw); if(plate!=null&&!values.Contains(plate))values.Add(plate); offset+=jpeg;}return values; }
    }
    /// <summary>
    /// Queued upload record stored as JSON; a CapturedAt of 0 means unknown and is not sent.
    /// </summary>
    internal sealed class PhotoJob { public string Id,Path,Booking,Direction,Vendor,Staff;public double CapturedAt; }
    internal static class PhotoQueue
    {
        internal static string Folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ValreDex","Desktop","PhotoQueue");
        /// <summary>
        /// Flush takes this with a zero timeout, so a second concurrent flush returns at once
        /// instead of queueing.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim Gate=new System.Threading.SemaphoreSlim(1);
        private static readonly System.Net.Http.HttpClient Http=new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(20)};
        internal static bool Save(string photo,string booking,string direction)
        {
            if(photo==null||!File.Exists(photo)||String.IsNullOrEmpty(booking)||global::DrabeVio.Utils.GlobalData.PreviewOnly) return false;
            // The Id is the photo's file name, and an existing record is never rewritten, so each
            // photo is queued once. A .json sidecar, when present, must name the same lane as
            // direction. Writing to .new, flushing to disk and then moving means Flush, which
            // lists only *.json, never reads a half-written record. Flush runs unawaited, so true
            // means queued.
            try{Directory.CreateDirectory(Folder); var job=new PhotoJob{Id=Path.GetFileNameWithoutExtension(photo),Path=photo,Booking=booking,Direction=direction,Vendor=Convert.ToString(global::DrabeVio.Utils.GlobalData.VendorId),Staff=Convert.ToString(global::DrabeVio.Utils.GlobalData.StaffId)}; if(File.Exists(photo+".json")){var capture=Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(photo+".json"));if(!String.Equals((string)capture["lane"],direction,StringComparison.OrdinalIgnoreCase))return false;job.CapturedAt=(double?)capture["captured_at"]??0;} var recordPath=Path.Combine(Folder,job.Id+".json"); if(!File.Exists(recordPath)){var temp=recordPath+".new";using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None))using(var writer=new StreamWriter(stream)){writer.Write(Newtonsoft.Json.JsonConvert.SerializeObject(job));writer.Flush();stream.Flush(true);}File.Move(temp,recordPath);}Flush();return true;}catch{return false;}
        }
        internal static async System.Threading.Tasks.Task Flush()
        {
            // Skips in preview mode, without a token or queue folder, or while another flush holds
            // the gate.
            if(global::DrabeVio.Utils.GlobalData.PreviewOnly||String.IsNullOrEmpty(global::DrabeVio.Utils.GlobalData.AuthToken)||!Directory.Exists(Folder)||!await Gate.WaitAsync(0))return;
            // Records for another vendor or staff, or whose photo is gone, stay queued. A record
            // is deleted only on a success status whose reply has saved true and echoes both ids.
            // Any other outcome or error leaves it for the next flush, and the photo file itself
            // is never deleted here.
            try{foreach(var file in Directory.GetFiles(Folder,"*.json")){try{var job=Newtonsoft.Json.JsonConvert.DeserializeObject<PhotoJob>(File.ReadAllText(file));if(job.Vendor!=Convert.ToString(global::DrabeVio.Utils.GlobalData.VendorId)||job.Staff!=Convert.ToString(global::DrabeVio.Utils.GlobalData.StaffId)||!File.Exists(job.Path))continue;using(var form=new System.Net.Http.MultipartFormDataContent())using(var request=global::ValreDex.Utils.DesktopVersion.Request(System.Net.Http.HttpMethod.Post,"https://portal.example/staff/api/desktop_vehicle_photo.php")){form.Add(new System.Net.Http.StringContent(job.Id),"capture_id");form.Add(new System.Net.Http.StringContent(job.Booking),"booking_id");form.Add(new System.Net.Http.StringContent(job.Direction),"direction");if(job.CapturedAt>0)form.Add(new System.Net.Http.StringContent(job.CapturedAt.ToString("R",System.Globalization.CultureInfo.InvariantCulture)),"captured_at");var image=new System.Net.Http.ByteArrayContent(File.ReadAllBytes(job.Path));image.Headers.ContentType=new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");form.Add(image,"vehicle_image","capture.jpg");request.Content=form;request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",global::DrabeVio.Utils.GlobalData.AuthToken);using(var response=await Http.SendAsync(request)){if(!response.IsSuccessStatusCode)continue;var reply=Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync());if((bool?)reply["saved"]==true&&(string)reply["capture_id"]==job.Id&&(string)reply["booking_id"]==job.Booking)File.Delete(file);}}}catch{}}}catch{}finally{Gate.Release();}
        }
    }
    internal static class OptionalVehiclePhoto
    {
        /// <summary>
        /// A missing delegate or any exception becomes null, so a failed photo never fails the
        /// caller.
        /// </summary>
        internal static async System.Threading.Tasks.Task<string> Capture(Func<System.Threading.Tasks.Task<string>> capture)
        {
            if(capture==null)return null;
            try{return await capture();}
            catch{return null;}
        }
    }
}
