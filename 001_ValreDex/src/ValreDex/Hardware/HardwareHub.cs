/*
 * Decides whether this PC drives the parking hardware itself or shares it with other PCs, and in
 * shared mode acts as either the owner that runs the cameras, RFID readers and LED displays or a
 * viewer that reaches them through the owner. Start launches three loops on one cancellation
 * token. Coordinate ticks the server every 4 s to learn the mode, the selected hub and whether
 * this PC holds the lease. Fence demotes the physical devices within about 200 ms once the lease
 * lapses. PollPeers lets a viewer pull camera sessions, device status and RFID tags from the
 * owner, whose relay answers through Handle. Shared fields sit under gate, and device start and
 * stop under physicalGate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValreDex.Utils;
using DrabeVio.Utils;

namespace ValreDex.Hardware
{
    internal static class HardwareHub
    {
        private const string Api="https://hub.example/staff/api/desktop_hardware_hub.php";
        /// <summary>
        /// Holds device-id.txt and one enabled-&lt;vendor&gt;.txt marker per parking;
        /// StandaloneSetup treats any marker as a sign that the mode must wait for the server.
        /// </summary>
        internal static readonly string Folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ValreDex","Desktop","SharedHardware");
        /// <summary>
        /// Demote takes gate while holding physicalGate, so code that holds gate must never then
        /// take physicalGate.
        /// </summary>
        private static readonly object gate=new object(),physicalGate=new object();
        /// <summary>
        /// Keyed by hub lease plus operation or channel, so a new hub lease never reuses an old
        /// connection; ClearWires empties it.
        /// </summary>
        private static readonly ConcurrentDictionary<string,HubWire> wires=new ConcurrentDictionary<string,HubWire>();
        /// <summary>
        /// Owner side: the last 100 local tag reads, each with an increasing id that viewers use as
        /// a cursor.
        /// </summary>
        private static readonly Queue<JObject> tags=new Queue<JObject>();
        /// <summary>
        /// Viewer side: owner-reported status text per reader or display endpoint, replaced whole
        /// on each successful poll.
        /// </summary>
        private static readonly Dictionary<string,string> readStates=new Dictionary<string,string>(),displayStates=new Dictionary<string,string>();
        /// <summary>
        /// Owner side: display message ids with the time received; they are used to drop repeats,
        /// pruned after 30 s and capped at 256.
        /// </summary>
        private static readonly Dictionary<string,double> displayIds=new Dictionary<string,double>();
        /// <summary>
        /// Peer device id mapped to the last time (Now) its ticket was served, kept to at most 128
        /// entries.
        /// </summary>
        private static readonly Dictionary<string,double> peers=new Dictionary<string,double>();
        private static JObject remoteCameras=new JObject();
        private static CancellationTokenSource lifetime;
        private static HubRelay listener;
        /// <summary>
        /// Vendor, staff and auth are captured by Start; Current compares them with GlobalData, so
        /// a sign-in change ends the loops.
        /// </summary>
        private static string device,vendor,staff,auth,lease,ownerKey,secret,info="Checking shared hardware...";
        private static JObject selectedHub;private static string ticket;
        /// <summary>
        /// ownerDeadline is a Stopwatch timestamp, with 0 meaning not owner, read and written
        /// through Interlocked because several loops touch it. serial is the owner's last tag id,
        /// and tagCursor is the viewer's highest forwarded id.
        /// </summary>
        private static long ownerDeadline,serial,tagCursor;
        private static string tagLease;
        /// <summary>
        /// Seconds added to local Unix time so Now follows the server clock; refreshed on every
        /// tick.
        /// </summary>
        private static double serverOffset;
        /// <summary>
        /// physical is true while this PC has the shared devices running as owner; Demote only acts
        /// while it is set.
        /// </summary>
        private static bool managed,decided,physical;
        private static DateTime nextCameraStart=DateTime.MinValue;
        /// <summary>
        /// Bumped when the hub lease changes or imported configuration changes, so callers can
        /// compare it to spot a reload.
        /// </summary>
        private static int generation;
        internal static bool Managed=>!LaneWorkstation.Enabled&&managed;
        internal static bool Decided=>decided;
        /// <summary>
        /// Uses the monotonic timer, so ownership lapses by itself when ticks stop renewing it and
        /// wall-clock changes cannot extend it.
        /// </summary>
        internal static bool IsOwner=>managed&&Interlocked.Read(ref ownerDeadline)>Stopwatch.GetTimestamp();
        /// <summary>
        /// Standalone PCs may open devices once the mode is decided; in shared mode only the
        /// current owner may.
        /// </summary>
        internal static bool CanConnectDirect=>LaneWorkstation.Enabled?LaneWorkstation.Running:decided&&(!managed||IsOwner);
        internal static string Status=>LaneWorkstation.Enabled?LaneWorkstation.Status:info;
        internal static int Generation=>generation;
        /// <summary>
        /// Counts peers seen in the last 30 s; Handle prunes entries older than 60 s.
        /// </summary>
        internal static int PeerCount{get{lock(gate){return peers.Values.Count(t=>Now-t<30);}}}
        /// <summary>
        /// Returns true and fixes local mode only when no enabled marker exists for any vendor;
        /// otherwise the decision waits for the first tick.
        /// </summary>
        internal static bool StandaloneSetup()
        {
            if(LaneWorkstation.Enabled)return false;
            if(Directory.Exists(Folder)&&Directory.GetFiles(Folder,"enabled-*.txt").Length>0)return false;
            decided=true;managed=false;return true;
        }
        /// <summary>
        /// Example: a local Unix time of 1000.0 when a reply carries server_time 1002.5 gives an
        /// offset of 2.5, so later Now values read about 2.5 s ahead of the local clock.
        /// </summary>
        internal static double Now=>(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds+serverOffset;
        private static void StatusText(string value){info=value;}
        private static bool Current=>lifetime!=null&&!lifetime.IsCancellationRequested&&vendor==Convert.ToString(GlobalData.VendorId)&&staff==Convert.ToString(GlobalData.StaffId)&&auth==GlobalData.AuthToken;
        /// <summary>
        /// Calls Stop first so an earlier session's loops are cancelled before new state is set.
        /// Throws when the stored device id is malformed.
        /// </summary>
        internal static void Start(Form owner)
        {
            if(GlobalData.PreviewOnly)return;
            if(LaneWorkstation.Enabled){LaneWorkstation.Start(owner);return;}
            Stop();
            Directory.CreateDirectory(Folder);
            string deviceFile=Path.Combine(Folder,"device-id.txt");
            // Guid format "N" gives 32 lowercase hex characters; an edited file that breaks this
            // pattern makes Start throw.
            if(!File.Exists(deviceFile))File.WriteAllText(deviceFile,Guid.NewGuid().ToString("N"));
            device=File.ReadAllText(deviceFile).Trim();
            if(!Regex.IsMatch(device,"^[a-f0-9]{32}$"))throw new InvalidDataException("Invalid device identity.");
            vendor=Convert.ToString(GlobalData.VendorId);staff=Convert.ToString(GlobalData.StaffId);auth=GlobalData.AuthToken;
            // Takes the marker as an initial guess; decided stays false until the server has
            // answered.
            managed=File.Exists(Path.Combine(Folder,"enabled-"+vendor+".txt"));
            decided=false;
            lifetime=new CancellationTokenSource();
            var thisLifetime=lifetime;
            // Checks that the lifetime is unchanged, so closing a form from an earlier Start does
            // not stop a later session.
            owner.FormClosed+=delegate{if(lifetime==thisLifetime)Stop();};
            RfidReaders.TagRead+=OnLocalTag;
            var stop=lifetime.Token;
            Task.Run(()=>Coordinate(stop));
            Task.Run(()=>PollPeers(stop));
            Task.Run(()=>Fence(stop));
        }
        private static string Address()
        {
            // Picks an address from up Ethernet or Wi-Fi interfaces that HubProtocol.Local
            // accepts, putting 192.168.1.x first. It returns null when there is none, which keeps
            // this PC ineligible to host.
            return NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up&&(n.NetworkInterfaceType==NetworkInterfaceType.Ethernet||n.NetworkInterfaceType==NetworkInterfaceType.Wireless80211)).SelectMany(n=>n.GetIPProperties().UnicastAddresses).Where(a=>HubProtocol.Local(a.Address.ToString())).OrderBy(a=>a.Address.ToString().StartsWith("192.168.1.")?0:1).Select(a=>a.Address.ToString()).FirstOrDefault();
        }
        /// <summary>
        /// Synchronous JSON POST with the bearer token, 3 s timeouts, no redirects and no caching.
        /// The reply is parsed as one JSON object.
        /// </summary>
        private static JObject Server(JObject request)
        {
            var webRequest=(HttpWebRequest)DesktopVersion.Create(Api);webRequest.Method="POST";webRequest.ContentType="application/json";webRequest.AllowAutoRedirect=false;webRequest.Timeout=webRequest.ReadWriteTimeout=3000;
            webRequest.Headers[HttpRequestHeader.Authorization]="Bearer "+auth;webRequest.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            byte[] body=Encoding.UTF8.GetBytes(request.ToString(Formatting.None));webRequest.ContentLength=body.Length;
            using(var stream=webRequest.GetRequestStream())stream.Write(body,0,body.Length);
            // An error status's response is disposed too, so its connection is released.
            HttpWebResponse response;try{response=(HttpWebResponse)webRequest.GetResponse();}catch(WebException error){error.Response?.Dispose();throw;}
            using(response)using(var reader=new StreamReader(response.GetResponseStream()))
            {
                // The buffer is one char longer than the largest allowed body, so a full buffer
                // means at least 32769 chars and is rejected; 32768 chars still parse.
                char[] chars=new char[32769];int count=0;while(count<chars.Length){int n=reader.Read(chars,count,chars.Length-count);if(n==0)break;count+=n;}
                if(count==chars.Length)throw new InvalidDataException("Oversized hub response.");
                return JObject.Parse(new string(chars,0,count));
            }
        }
        /// <summary>
        /// Each pass sends one tick, then applies the reply as local mode, owner or viewer. Any
        /// exception only changes the status text and the loop retries after 4 s. initialized
        /// records that local hardware was shut down once after shared mode was confirmed.
        /// </summary>
        private static async Task Coordinate(CancellationToken stop)
        {
            bool initialized=false;
            bool localStarted=false;
            while(!stop.IsCancellationRequested&&Current)
            {
                try
                {
                    string address=Address();
                    bool eligible=false;
                    // A relay that died is disposed here and rebuilt below on the same pass.
                    if(listener!=null&&!listener.Alive){listener.Dispose();listener=null;}
                    if(HubConfiguration.Ready())HubConfiguration.Bind(vendor);
                    if(address!=null&&(managed||HubConfiguration.Ready()))
                    {
                        if(listener==null)
                        {
                            // If Start fails the relay is disposed and listener stays null, so the
                            // next tick tries again.
                            try{var created=new HubRelay(Handle);try{created.Start();listener=created;}catch{created.Dispose();}}catch{}
                        }
                        HubNetwork.MaybePrepare(false);
                        // Offers to host only with a relay, configuration and network ready. After
                        // the first managed shutdown, a PC that is not owner also needs
                        // HubLocal.ServicesSafe.
                        eligible=listener!=null&&HubConfiguration.Ready()&&HubNetwork.Ready()
                            &&(!managed||!initialized||IsOwner||HubLocal.ServicesSafe());
                    }
                    // Sending back lease and owner_key lets the server recognise the current
                    // owner; pin comes from the relay so viewers can reach it.
                    var request=new JObject{["device"]=device,["action"]="tick",["eligible"]=eligible,["enroll"]=eligible,["address"]=address,["pin"]=listener?.Pin,["lease"]=lease,["owner_key"]=ownerKey};
                    // Times the round trip so the owner lease can be shortened by the request's
                    // latency.
                    var stopwatch=Stopwatch.StartNew();
                    // Server blocks, so it runs on the pool; the checks after the await drop a
                    // reply that arrives after Stop or a sign-in change.
                    var reply=await Task.Run(()=>Server(request)); if(stop.IsCancellationRequested||!Current)break;
                    if((int?)reply["schema"]!=1)throw new InvalidDataException("Invalid hub response.");
                    // Server says sharing is off: demote, start the local devices once, retry
                    // local ANPR at most every 30 s, and tick again after 4 s.
                    if((bool?)reply["enabled"]!=true){managed=false;decided=true;Demote();StatusText("Local hardware connection");
                        if(!localStarted){localStarted=true;LocalAnprStartup.Begin();RfidReaders.Start(RfidReaders.Load());TrafficLed.StartSaved(GlobalData.ParkingName);}
                        if(DateTime.UtcNow>=nextCameraStart){nextCameraStart=DateTime.UtcNow.AddSeconds(30);LocalAnprStartup.Begin();}await Task.Delay(4000,stop);continue;
                    }
                    // Writes the marker so that on later runs StandaloneSetup leaves the choice to
                    // the server.
                    managed=true;decided=true;File.WriteAllText(Path.Combine(Folder,"enabled-"+vendor+".txt"),"1");
                    if((string)reply["vendor_id"]!=vendor)throw new InvalidDataException("Parking changed.");
                    // Local devices started in the disabled branch are stopped before shared mode
                    // takes over.
                    if(localStarted){RfidReaders.Stop();TrafficLed.Stop();localStarted=false;}
                    // On the first managed pass with a relay, all local hardware and the fence are
                    // shut down before any lease is acted on.
                    if(listener!=null&&!initialized)
                    {
                        RfidReaders.Stop(); TrafficLed.Stop();
                        HubLocal.WriteFence("",0);
                        await HubLocal.StopCameras();initialized=true;localStarted=false;
                        if(stop.IsCancellationRequested)break;
                    }
                    // Re-derived on every tick from server_time, ignoring request latency.
                    serverOffset=(double)reply["server_time"]-(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;
                    var hub=reply["hub"] as JObject; bool owner=(bool?)reply["owner"]==true;
                    // A hub must have a local address, a 64-hex pin, port 41835 and a 32-hex
                    // lease; any other value rejects the whole reply.
                    if(hub!=null&&(!HubProtocol.Local((string)hub["address"])||!Regex.IsMatch((string)hub["pin"]??"","^[a-f0-9]{64}$")||(int?)hub["port"]!=41835||!Regex.IsMatch((string)hub["lease"]??"","^[a-f0-9]{32}$")))throw new InvalidDataException("Invalid shared device address.");
                    lock(gate)
                    {
                        // A change of lease, including to or from no hub, drops the old wires,
                        // camera sessions and tag cursor and bumps generation.
                        bool leaseChanged=(string)selectedHub?["lease"]!=(string)hub?["lease"];
                        if(leaseChanged){ClearWires();remoteCameras=new JObject();tagLease=null;generation++;}
                        selectedHub=hub;ticket=(string)reply["ticket"];
                        if(owner)
                        {
                            lease=(string)hub["lease"];ownerKey=(string)reply["owner_key"]??ownerKey;secret=(string)reply["secret"];
                            // Cap the lease life with the local monotonic timer, keeping a safety margin.
                            double localLife=Math.Min(10,(double)hub["expires_at"]-(double)reply["server_time"]-stopwatch.Elapsed.TotalSeconds-3);
                            if(localLife<=0)throw new InvalidDataException("Expired hardware lease.");
                            Interlocked.Exchange(ref ownerDeadline,Stopwatch.GetTimestamp()+(long)(localLife*Stopwatch.Frequency));
                        }
                        else Interlocked.Exchange(ref ownerDeadline,0);
                    }
                    if(owner)
                    {
                        lock(physicalGate)
                        {
                            // Rechecked under physicalGate so a deadline that lapsed during this
                            // pass cannot start devices that Demote is stopping.
                            if(!stop.IsCancellationRequested&&IsOwner)
                            {
                                // The fence is rewritten on every owner tick with the renewed
                                // deadline; the readers are started again each tick as well.
                                HubLocal.WriteFence(lease,Interlocked.Read(ref ownerDeadline));
                                RfidReaders.Start(RfidReaders.Load());
                                // First promotion starts the LED displays and clears the camera
                                // timer so ANPR restarts immediately.
                                if(!physical){physical=true;TrafficLed.StartSaved(GlobalData.ParkingName);nextCameraStart=DateTime.MinValue;}
                                // Self-heal dead local ANPR.
                                if(DateTime.UtcNow>=nextCameraStart){nextCameraStart=DateTime.UtcNow.AddSeconds(10);LocalAnprStartup.RestartForShared();}
                            }
                        }
                        StatusText("This PC connects the shared cameras, RFID and displays");
                    }
                    else
                    {
                        Demote();
                        StatusText(hub==null?"Waiting for an available configured PC":"Shared devices connected through "+hub["address"]);
                        // A viewer with a relay copies the device configuration from the hub; a
                        // successful import that changes it bumps generation, and exchange errors
                        // are ignored.
                        if(hub!=null&&listener!=null)
                        {
                            try{var configReply=Exchange("configuration",new JObject())["configuration"] as JObject;
                                if(configReply!=null)
                                {
                                    try{if(HubConfiguration.Import(configReply,vendor))generation++;}
                                    catch{HubConfiguration.SyncFailed();StatusText("Shared viewing works; saved device settings need review before handover.");}
                                }
                            }catch{}
                        }
                    }
                }
                catch{StatusText(IsOwner?"Server connection delayed; keeping the current hardware lease":"Shared hardware reconnecting · check internet and parking LAN");}
                // Cancellation during the wait ends the loop.
                try{await Task.Delay(4000,stop);}catch(OperationCanceledException){break;}
            }
        }
        /// <summary>
        /// Loops until the token is cancelled and does not check Current, so a lapsed lease stops
        /// the devices within about 200 ms even while Coordinate is blocked on a server call.
        /// </summary>
        private static async Task Fence(CancellationToken stop)
        {
            while(!stop.IsCancellationRequested)
            {
                // Demote is idempotent; run it on every non-owner poll so a passive PC never stays live.
                if(managed&&!IsOwner)Demote();
                try{await Task.Delay(200,stop);}catch{break;}
            }
        }
        /// <summary>
        /// Only acts while physical is set. It clears the fence, stops readers and LED, waits for
        /// cameras to stop ignoring errors, then empties the tag queue and resets serial to 0.
        /// Viewers see that reset as last_tag falling below their cursor and resync.
        /// </summary>
        private static void Demote()
        {
            lock(physicalGate)
            {
                if(!physical)return;physical=false;HubLocal.WriteFence("",0);RfidReaders.Stop();TrafficLed.Stop();
                try{HubLocal.StopCameras().GetAwaiter().GetResult();}catch{}
            lock(gate){tags.Clear();serial=0;}
            }
        }
        /// <summary>
        /// Queues a read only while owner with devices running and a non-empty EPC; the id comes
        /// from ++serial and the time from the server-corrected clock.
        /// </summary>
        private static void OnLocalTag(ReaderTag tag)
        {
            if(!IsOwner||!physical||string.IsNullOrEmpty(tag.EPC))return;
            lock(gate)
            {
                tags.Enqueue(new JObject{["id"]=++serial,["at"]=Now,["epc"]=tag.EPC,["tid"]=tag.TID,["signature"]=tag.Signature,["lane"]=tag.Lane,["reader"]=tag.Reader});
                while(tags.Count>100)tags.Dequeue();
            }
        }
        /// <summary>
        /// Snapshots hub and ticket under gate and throws IOException when either is missing. The
        /// parameters are cloned so the caller's object is left unchanged, and op and ticket
        /// overwrite any keys of the same name.
        /// </summary>
        internal static HubPacket ExchangePacket(string operation,JObject parameters,string channel=null)
        {
            JObject hub;string currentTicket;
            lock(gate){hub=selectedHub;currentTicket=ticket;}
            if(hub==null||String.IsNullOrEmpty(currentTicket))throw new IOException("Shared hardware is reconnecting.");
            // Each operation (or channel) gets its own wire so a slow command does not block unrelated polls.
            string wireKey=(string)hub["lease"]+"|"+(channel??operation);
            // The wire keeps the address and pin of the hub selected when it was created; a lease
            // change clears it through ClearWires.
            var wire=wires.GetOrAdd(wireKey,k=>new HubWire((string)hub["address"],(string)hub["pin"]));
            var args=(JObject)parameters.DeepClone();args["op"]=operation;args["ticket"]=currentTicket;
            return wire.Exchange(args);
        }
        private static JObject Exchange(string operation,JObject parameters)
        {
            return ExchangePacket(operation,parameters).Data;
        }
        /// <summary>
        /// Runs only for a managed viewer with a selected hub, asking the owner every 150 ms for
        /// state after tagCursor.
        /// </summary>
        private static async Task PollPeers(CancellationToken stop)
        {
            while(!stop.IsCancellationRequested&&Current)
            {
                if(managed&&!IsOwner&&selectedHub!=null)
                {
                    // Any failure clears the remote snapshots and tagLease, so the next successful
                    // poll resyncs the cursor instead of replaying tags.
                    try
                    {
                        var state=await Task.Run(()=>Exchange("state",new JObject{["after"]=tagCursor}));
                        // A reply that arrives after stop or after this PC became owner is
                        // discarded.
                        if(stop.IsCancellationRequested||IsOwner)continue;
                        string lease=(string)state["lease"];
                        long last=(long?)state["last_tag"]??0;
                        // State from a lease other than the selected one is stale and ignored.
                        if(lease!=(string)selectedHub?["lease"])continue;
                        lock(gate)
                        {
                            remoteCameras=state["cameras"] as JObject??new JObject();
                            readStates.Clear();foreach(var p in (state["readers"] as JObject??new JObject()).Properties())readStates[p.Name]=(string)p.Value;
                            displayStates.Clear();foreach(var p in (state["displays"] as JObject??new JObject()).Properties())displayStates[p.Name]=(string)p.Value;
                        }
                        // On the first poll for a lease, or when the owner's counter fell back,
                        // the cursor jumps to last without forwarding. Example: cursor 40 and last
                        // 3 set the cursor to 3 and drop this round's tags.
                        if(tagLease!=lease||last<tagCursor){tagLease=lease;tagCursor=last;}
                        else
                        {
                            // Forwards tags with ids in (cursor, last] and times from 0.5 s ahead
                            // to 3 s behind Now. Example: cursor 10, last 12, tags 11 and 12 read
                            // 1 s ago both pass; a tag read 4 s ago is dropped.
                            long cursor=tagCursor;tagCursor=last;
                            foreach(var tag in (state["tags"] as JArray??new JArray()).OfType<JObject>())
                            {
                                if((long?)tag["id"]<=cursor||(long?)tag["id"]>last||Now-(double)tag["at"]>3||Now-(double)tag["at"]<-0.5)continue;
                                string capturedLease=lease;
                                // IsCurrent lets the receiver check later that this PC is still a
                                // viewer of the same lease before acting on the tag.
                                RfidReaders.ReceiveShared(new ReaderTag{EPC=(string)tag["epc"],TID=(string)tag["tid"],Signature=(string)tag["signature"],Lane=(string)tag["lane"],Reader=(string)tag["reader"],IsCurrent=()=>Current&&!IsOwner&&(string)selectedHub?["lease"]==capturedLease});
                            }
                        }
                    }
                    catch
                    {lock(gate){remoteCameras=new JObject();readStates.Clear();displayStates.Clear();}tagLease=null;}
                }
                try{await Task.Delay(150,stop);}catch{break;}
            }
        }
        /// <summary>
        /// Builds a viewer's camera description from the owner's latest state, using the hub lease
        /// as token. Returns null without a hub or a 32-hex session.
        /// </summary>
        internal static JObject Camera(string lane)
        {
            lock(gate)
            {
                var desc=remoteCameras[lane] as JObject; if(desc==null||selectedHub==null||!Regex.IsMatch((string)desc["session"]??"","^[a-f0-9]{32}$"))return null;
                return new JObject{["enabled"]=true,["shared"]=true,["lane"]=lane,["session"]=(string)desc["session"],["port"]=41835,["token"]=(string)selectedHub["lease"],["hub_lease"]=(string)selectedHub["lease"]};
            }
        }
        /// <summary>
        /// Also accepts only the IN and OUT lanes and a 32-hex session, matching what Camera
        /// produces.
        /// </summary>
        internal static bool ValidCamera(JObject value)
        {
            // A cached shared camera description is only valid for a viewer of the current hub lease.
            return Current&&managed&&!IsOwner&&(string)value?["hub_lease"]==(string)selectedHub?["lease"]&&((string)value?["lane"]=="IN"||(string)value?["lane"]=="OUT")&&Regex.IsMatch((string)value?["session"]??"","^[a-f0-9]{32}$");
        }
        /// <summary>
        /// Falls back to the overall Status when the owner has reported nothing for this endpoint.
        /// </summary>
        internal static string ReaderStatus(string endpoint)
        {
            lock(gate)return readStates.TryGetValue(endpoint,out string value)?"Shared · "+value:Status;
        }
        internal static string DisplayStatus(string endpoint)
        {
            lock(gate)return displayStates.TryGetValue(endpoint,out string value)?"Shared · "+value:Status;
        }
        /// <summary>
        /// Fire and forget: the random 32-hex id lets the owner drop repeats, and at lets it reject
        /// messages more than 15 s old. A failure only updates the status text.
        /// </summary>
        internal static void Display(string lane,string plate,string amount,string method,bool paid,bool pending)
        {
            var args=new JObject{["id"]=Guid.NewGuid().ToString("N"),["lane"]=lane,["plate"]=plate,["amount"]=amount,["method"]=method,["paid"]=paid,["pending"]=pending,["at"]=Now};
            Task.Run(()=>{try{Exchange("display",args);}catch{StatusText("Display message not confirmed · shared PC reconnecting");}});
        }
        /// <summary>
        /// Called by the relay on the owner for each peer request. It refuses unless this PC is
        /// current, owner and running the devices, and the ticket's lanes limit what the peer may
        /// see or drive.
        /// </summary>
        private static HubPacket Handle(JObject request)
        {
            if(!Current||!IsOwner||!physical)throw new UnauthorizedAccessException();
            // Verify the ticket claims before serving anything.
            var claims=HubProtocol.Claims((string)request["ticket"],secret,vendor,lease,Now);string[] lanes=((JArray)claims["lanes"]).Values<string>().ToArray();
            string op=(string)request["op"]; string peerDevice=(string)claims["device"];
            // Records other well-formed device ids, pruning entries older than 60 s; a new device
            // is added only while fewer than 128 are tracked.
            if(peerDevice!=device&&Regex.IsMatch(peerDevice??"","^[a-f0-9]{32}$")){lock(gate){foreach(var old in peers.Where(p=>Now-p.Value>60).Select(p=>p.Key).ToArray())peers.Remove(old);if(peers.Count<128||peers.ContainsKey(peerDevice))peers[peerDevice]=Now;}}
            if(op=="state")
            {
                // Reports camera sessions, reader and display status and queued tags, each limited
                // to the claimed lanes. Tags are filtered by the request's after value and cloned
                // out of the queue.
                var cams=new JObject();foreach(var laneName in lanes){var desc=HubLocal.Camera(laneName);if(desc!=null)cams[laneName]=new JObject{["session"]=(string)desc["session"]};}
                var readers=new JObject();foreach(var p in RfidReaders.Load().Where(p=>lanes.Contains(p.Lane)))readers[RfidReaders.Endpoint(p)]=RfidReaders.Status(p);
                var displays=new JObject();foreach(var d in new TrafficLedStore().Load().Displays.Where(p=>lanes.Contains(p.Lane)))displays[d.Key]=TrafficLed.Status(d);
                lock(gate)return new HubPacket(new JObject{["ok"]=true,["lease"]=lease,["cameras"]=cams,["readers"]=readers,["displays"]=displays,["last_tag"]=serial,["tags"]=new JArray(tags.Where(t=>(long)t["id"]>((long?)request["after"]??0)&&lanes.Contains((string)t["lane"])).Select(t=>t.DeepClone()))});
            }
            // Configuration export needs its own claim and no lane check.
            if(op=="configuration"){if((bool?)claims["configuration"]!=true)throw new UnauthorizedAccessException();return new HubPacket(new JObject{["ok"]=true,["configuration"]=HubConfiguration.Export(vendor)});}
            // Every remaining operation names one lane, which must be among the claimed lanes.
            string lane=(string)request["lane"]; if(!lanes.Contains(lane))throw new UnauthorizedAccessException();
            if(op=="camera")return HubLocal.Proxy(lane,(string)request["route"],request["command"] as JObject);
            if(op=="display")
            {
                string id=(string)request["id"];double clock=(double?)request["at"]??0;
                // Rejects ids that are not 32 hex, clocks more than 15 s from Now, plates or
                // amounts over 20 chars and methods over 30.
                if(!Regex.IsMatch(id??"","^[a-f0-9]{32}$")||Math.Abs(Now-clock)>15||((string)request["plate"]??"").Length>20||((string)request["method"]??"").Length>30||((string)request["amount"]??"").Length>20)throw new InvalidDataException();
                lock(gate)
                {
                    // Example: with 256 ids under 30 s old a new message fails as busy. A repeated
                    // id is answered ok without showing it again.
                    foreach(var old in displayIds.Where(p=>Now-p.Value>30).Select(p=>p.Key).ToArray())displayIds.Remove(old);
                    if(displayIds.Count>=256)throw new IOException("Display is busy.");
                    if(!displayIds.ContainsKey(id))
                    {
                        TrafficLed.Completed(lane,(string)request["plate"],(string)request["amount"],(string)request["method"],(bool?)request["paid"]==true,(bool?)request["pending"]==true);
                        displayIds[id]=Now;
                    }
                }
                return new HubPacket(new JObject{["ok"]=true});
            }
            throw new InvalidDataException("Unsupported shared hardware operation.");
        }
        /// <summary>
        /// Each wire is removed before being disposed on the pool, so the caller, which may hold
        /// gate, does not wait on the dispose.
        /// </summary>
        private static void ClearWires(){foreach(string name in wires.Keys)if(wires.TryRemove(name,out HubWire wire))Task.Run(()=>wire.Dispose());}
        /// <summary>
        /// Clears the deadline first so IsOwner is false at once, then cancels the loops,
        /// unsubscribes, stops devices, closes relay and wires and resets all session state,
        /// including decided.
        /// </summary>
        internal static void Stop()
        {
            if(LaneWorkstation.Enabled){LaneWorkstation.Stop();return;}
            Interlocked.Exchange(ref ownerDeadline,0);lifetime?.Cancel();RfidReaders.TagRead-=OnLocalTag;Demote();listener?.Dispose();listener=null;ClearWires();lifetime=null;ticket=null;secret=null;ownerKey=null;lease=null;selectedHub=null;remoteCameras=new JObject();physical=false;decided=false;
        }
    }
}
