/*
 * Keeps a paired TV on the local network showing the customer display. The pairing (address, key,
 * token) is stored per Windows user, loaded at startup, and drives a background pump that sends
 * display snapshots over a TvLanWire link. Start and Stop swap the session cancellation source and
 * active link under Gate, and only the current session may change the status. The Configure dialog
 * finds a TV, checks its key, pairs with the 6-digit code, saves the pairing and restarts the
 * pump. Status changes raise Changed, which the open dialog uses to refresh its label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace ValreDex.Payments{
/// <summary>Automatically mirrors the customer display to a trusted ValreDex TV on the LAN.</summary>
internal static class TvLan{
 /// <summary>
 /// The file holds JSON protected with DPAPI for the current user, so only the same Windows account
 /// can read it back.
 /// </summary>
 static readonly string Preference=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ValreDex","Desktop","tv-lan.dat");
 /// <summary>
 /// Gate guards lifetime, active and the file write. lifetime identifies the current pump session,
 /// and active holds that session's link so Stop can dispose it.
 /// </summary>
 static readonly object Gate=new object();static CancellationTokenSource lifetime;static TvLanWire active;static TvLanSaved saved;
 static event Action Changed;static string status="Open ValreDex TV on your television.";
 /// <summary>
 /// The key must be exactly 64 lowercase hex characters, so uppercase is rejected. The token must
 /// decode to exactly 32 bytes. A null token or bad base64 throws, which is caught as false.
 /// </summary>
 internal static bool ValidSaved(TvLanSaved value){try{return value!=null&&TvLanWire.LocalAddress(value.Address)&&value.Key!=null&&value.Key.Length==64&&value.Key.All(c=>"0123456789abcdef".Contains(c))&&Convert.FromBase64String(value.Token).Length==32;}catch{return false;}}
 internal static void Initialize(Form owner){
  // Any read, decrypt or parse failure clears saved, so a damaged file counts as no pairing.
  try{if(File.Exists(Preference))saved=JsonConvert.DeserializeObject<TvLanSaved>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Preference),null,DataProtectionScope.CurrentUser)));}catch{saved=null;}
  if(!ValidSaved(saved))saved=null;if(saved!=null&&saved.Enabled)Start();
  owner.FormClosed+=(_,__)=>Stop();}
 static void Save(){lock(Gate){Directory.CreateDirectory(Path.GetDirectoryName(Preference));var encrypted=ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(saved)),null,DataProtectionScope.CurrentUser);
   // The data goes to a .tmp file first, then File.Replace or File.Move puts it in place. This
   // swaps the old file whole instead of overwriting it in place.
   var temp=Preference+".tmp";File.WriteAllBytes(temp,encrypted);if(File.Exists(Preference))File.Replace(temp,Preference,null);else File.Move(temp,Preference);}}
 /// <summary>
 /// Changed fires only on a real change, on the caller's thread, which may be a background thread
 /// holding Gate.
 /// </summary>
 static void SetStatus(string value){if(status==value)return;status=value;Changed?.Invoke();}
 /// <summary>
 /// After Stop or a new Start, an old pump's session is no longer lifetime, or is cancelled, so its
 /// late messages are dropped.
 /// </summary>
 static void SessionStatus(CancellationTokenSource session,string value){lock(Gate)if(ReferenceEquals(lifetime,session)&&!session.IsCancellationRequested)SetStatus(value);}
 static void Stop(){lock(Gate){lifetime?.Cancel();lifetime=null;active?.Dispose();active=null;}}
 static void Start(){
  // Stop runs under the same lock, which is allowed because Monitor locks are reentrant.
  lock(Gate){Stop();if(!ValidSaved(saved))return;SetStatus("Connecting to saved TV…");var cancel=new CancellationTokenSource();lifetime=cancel;
   // The pump gets a copy, so it can move choice.Address after rediscovery without changing saved
   // or the file.
   var choice=new TvLanSaved{Address=saved.Address,Key=saved.Key,Token=saved.Token};_=Task.Run(()=>Pump(choice,cancel));}}
 /// <summary>
 /// Checks run in this order: idle, QR stage, vehicle activity, FASTag method, then the default.
 /// For example, {"activity":true,"direction":"OUT"} gives "Vehicle OUT", and any other direction
 /// shows IN.
 /// </summary>
 internal static string DisplayCaption(JObject frame)=>((bool?)frame["idle"])==true?"Welcome":(string)frame["stage"]=="qr"?"UPI QR":((bool?)frame["activity"])==true?$"Vehicle {((string)frame["direction"]=="OUT"?"OUT":"IN")}":((string)frame["method"]??"").StartsWith("FASTag",StringComparison.Ordinal)?"FASTag request":"Payment status";
 internal static bool RetryFrame(JObject reply)=>(string)reply["error"]=="Invalid display frame.";
 static async Task Pump(TvLanSaved choice,CancellationTokenSource session){
  CancellationToken cancel=session.Token;
  DateTime nextDiscovery=DateTime.MinValue;
  while(!cancel.IsCancellationRequested){
   try{using(var link=new TvLanWire()){
    // The link becomes active only if this session is still current. Otherwise break leaves the
    // outer loop.
    lock(Gate){if(cancel.IsCancellationRequested||!ReferenceEquals(lifetime,session))break;active=link;}
    await link.Open(choice.Address,choice.Key,false);
    if(cancel.IsCancellationRequested)break;
    while(!cancel.IsCancellationRequested){
     // Each pass sends a fresh snapshot together with the pairing token.
     var frame=JObject.Parse(CustomerTv.State.Snapshot(out var _));var reply=await link.Exchange(("frame",choice.Token,frame));
     if(cancel.IsCancellationRequested)break;
     if(((bool?)reply["ok"])!=true){
      // A rejected frame is retried after 1 s. Any other refusal ends the pump with return, and it
      // stays stopped until Start runs again.
      if(RetryFrame(reply)){SessionStatus(session,"TV rejected this display. Update ValreDex TV; waiting for the next screen…");await Task.Delay(1000,cancel);continue;}
      SessionStatus(session,(string)reply["error"]=="Another display connection is active."?"Another desktop display is using this TV. Close the other connection, then reconnect.":"Pair this PC again using the code on the TV.");return;}
     // While the TV accepts frames, one is sent every 500 ms.
     SessionStatus(session,$"Connected to TV · {choice.Address} · {DisplayCaption(frame)}");await Task.Delay(500,cancel);}}}
   catch(OperationCanceledException){break;}
   catch(AuthenticationException){SessionStatus(session,"TV key changed. Verify and pair the TV again.");break;}
   catch{
    // Any other failure while cancelled ends the pump quietly. Otherwise it reports the TV as
    // offline.
    if(cancel.IsCancellationRequested)return;SessionStatus(session,"TV offline · Open ValreDex TV; reconnecting automatically…");
    // Discovery runs at most once every 30 s. It follows the TV to a new address only if that TV's
    // key matches. If nothing matches, found is the default pair and its Key is null.
    if(DateTime.UtcNow>=nextDiscovery){
     nextDiscovery=DateTime.UtcNow.AddSeconds(30);
     var found=(await TvLanWire.Discover()).FirstOrDefault(p=>TvLanWire.SameKey(p.Value,choice.Key));if(found.Key!=null)choice.Address=found.Key;}}
   // Reconnects are spaced 5 s apart, and cancellation during the wait ends the loop.
   try{await Task.Delay(5000,cancel);}catch(OperationCanceledException){break;}}
 }
 internal static void Configure(Form owner){using(var dialog=new Form{Text="ValreDex · Connect TV",ClientSize=new Size(610,490),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false}){
  var title=new Label{Text="Connect your customer TV",Bounds=new Rectangle(24,18,560,38),Font=new Font("Segoe UI",20,FontStyle.Bold)};
  var intro=new Label{Text="Open ValreDex TV on the television, then select Pair PC.\nAfter pairing, this PC reconnects while the TV app is open.",Bounds=new Rectangle(24,65,560,44)};
  var address=new ComboBox{Bounds=new Rectangle(24,123,345,30),Text=saved?.Address??"",DropDownStyle=ComboBoxStyle.DropDown};
  var scan=new Button{Text="Find TV",Bounds=new Rectangle(385,119,196,38)};
  var probe=new Button{Text="Verify TV key",Bounds=new Rectangle(24,166,180,38)};
  var key=new Label{Text="TV key will appear here",Bounds=new Rectangle(220,172,365,30),Font=new Font("Segoe UI",12,FontStyle.Bold)};
  var verify=new CheckBox{Text="This key matches the key shown on my TV",Bounds=new Rectangle(24,211,560,30),Enabled=false};
  var pinLabel=new Label{Text="6-digit code shown on the TV",Bounds=new Rectangle(24,250,300,24)};
  var pin=new TextBox{Bounds=new Rectangle(24,278,180,34),MaxLength=6,Font=new Font("Segoe UI",18),TextAlign=HorizontalAlignment.Center};
  var connect=new Button{Text="Pair & connect",Bounds=new Rectangle(220,275,361,42),Enabled=false};
  var info=new Label{Text=status,Bounds=new Rectangle(24,337,560,56)};
  var disconnect=new Button{Text="Disconnect",Bounds=new Rectangle(24,420,165,40)};
  var reconnect=new Button{Text="Reconnect saved TV",Bounds=new Rectangle(204,420,211,40),Enabled=saved!=null};
  var close=new Button{Text="Done",Bounds=new Rectangle(430,420,151,40)};
  dialog.Controls.AddRange(new Control[]{title,intro,address,scan,probe,key,verify,pinLabel,pin,connect,info,disconnect,reconnect,close});
  Utils.LightTheme.Apply(dialog);
  // verifiedAddress and verifiedKey record the last successful key check. busy locks the inputs
  // while async work runs.
  string verifiedAddress=null,verifiedKey=null;bool busy=false;
  // Changed may fire on a background thread, so the label update is posted with BeginInvoke. If
  // the handle goes away between the check and the call, the InvalidOperationException is ignored.
  Action refresh=()=>{if(!dialog.IsDisposed&&dialog.IsHandleCreated)try{dialog.BeginInvoke(new Action(()=>{if(!dialog.IsDisposed)info.Text=status;}));}catch(InvalidOperationException){}};
  // Pairing stays enabled only while the address text still equals the address whose key was
  // verified.
  Action eligible=()=>connect.Enabled=!busy&&verify.Checked&&verifiedKey!=null&&address.Text.Trim()==verifiedAddress&&pin.Text.Length==6&&pin.Text.All(char.IsDigit);
  Action<bool> setBusy=value=>{busy=value;address.Enabled=scan.Enabled=probe.Enabled=pin.Enabled=disconnect.Enabled=!value;reconnect.Enabled=!value&&saved!=null;verify.Enabled=!value&&verifiedKey!=null;eligible();};
  // Any edit to the address throws away the earlier verification.
  address.TextChanged+=(_,__)=>{verifiedKey=null;verify.Checked=false;verify.Enabled=false;key.Text="Verify the TV key first";eligible();};
  verify.CheckedChanged+=(_,__)=>eligible();pin.TextChanged+=(_,__)=>eligible();
  // When exactly one TV is found, setting address.Text raises TextChanged, which also clears any
  // verification.
  Func<Task>search=async()=>{setBusy(true);try{var found=await TvLanWire.Discover();if(dialog.IsDisposed)return;address.Items.Clear();foreach(var ip in found.Keys)address.Items.Add(ip);if(found.Count==1)address.Text=found.Keys.First();
   // A live "Connected to TV" status is kept rather than replaced by the scan result.
   info.Text=status.StartsWith("Connected to TV",StringComparison.Ordinal)?status:(found.Count>0?"TV found. Select Verify TV key, or reconnect your saved TV.":"No TV found. Enter the TV IP shown in its Pair PC screen.");}finally{if(!dialog.IsDisposed)setBusy(false);}};
  scan.Click+=async(_,__)=>await search();dialog.Shown+=async(_,__)=>await search();
  probe.Click+=async(_,__)=>{var ip=address.Text.Trim();if(!TvLanWire.LocalAddress(ip)){info.Text="Enter the local IP shown on the TV, such as 192.168.1.6.";return;}
   verifiedKey=null;verify.Checked=false;setBusy(true);
   // The receiver must report product ValreDexTV, version 1, and a key equal to the link's own
   // Key, or the probe fails with that message.
   try{using(var link=new TvLanWire()){await link.Open(ip,null,true);var identity=await link.Exchange(new ValueTuple<string>("info"));
     if((string)identity["product"]!="ValreDexTV"||((int?)identity["version"])!=1||!TvLanWire.SameKey((string)identity["key"],link.Key))throw new IOException("This is not a supported ValreDex TV receiver.");
     // If the address changed while the probe ran, the result is dropped. The key is shown as its
     // first 16 characters in four uppercase groups, such as "ABCD 1234 EF56 7890".
     if(dialog.IsDisposed||address.Text.Trim()!=ip)return;verifiedAddress=ip;verifiedKey=link.Key;key.Text=string.Join(" ",Enumerable.Range(0,4).Select(i=>link.Key.Substring(i*4,4).ToUpperInvariant()));info.Text="Match the TV key, then enter the current 6-digit pairing code.";}}
   catch(Exception ex) {if(!dialog.IsDisposed)info.Text=ex.Message;}finally{if(!dialog.IsDisposed)setBusy(false);}};
  // Address, key and PIN are captured before the first await, so edits made during pairing don't
  // change what is paired.
  connect.Click+=async(_,__)=>{var chosenAddress=verifiedAddress;var chosenKey=verifiedKey;var chosenPin=pin.Text;setBusy(true);
   try{using(var link=new TvLanWire()){await link.Open(chosenAddress,chosenKey,false);var reply=await link.Exchange(("pair",chosenPin,Environment.MachineName));
    if(((bool?)reply["ok"])!=true)throw new IOException((string)reply["error"]??"Pairing failed.");var token=(string)reply["token"];
    // The returned token must pass the same 32-byte check that ValidSaved applies.
    if(string.IsNullOrEmpty(token)||Convert.FromBase64String(token).Length!=32)throw new IOException("Invalid pairing response.");
    // saved is written to disk before Start, and Start cancels any pump that is already running.
    saved=new TvLanSaved{Address=chosenAddress,Key=chosenKey,Token=token,Enabled=true};Save();if(!owner.IsDisposed)Start();
    if(!dialog.IsDisposed){pin.Clear();verify.Checked=false;reconnect.Enabled=true;info.Text="Paired. Automatic connection is on.";}}}
   catch(Exception ex){if(!dialog.IsDisposed)info.Text=ex.Message;}finally{if(!dialog.IsDisposed)setBusy(false);}};
  // Disconnect keeps the pairing but turns off auto-connect. A failure to save is ignored.
  disconnect.Click+=(_,__)=>{Stop();if(saved!=null){saved.Enabled=false;try{Save();}catch{}}SetStatus("Disconnected. Select Reconnect saved TV to enable auto-connect.");};
  reconnect.Click+=(_,__)=>{if(saved==null)return;try{saved.Enabled=true;Save();Start();}catch(Exception ex){info.Text=ex.Message;}};
  close.Click+=(_,__)=>dialog.Close();
  // The handler is removed in finally, so the static event doesn't keep a reference to the closed
  // dialog.
  Action notify=()=>refresh();Changed+=notify;try{dialog.ShowDialog(owner);}finally{Changed-=notify;}
 }}
}
}
