// Stand-in for the DoNetDrive door-controller SDK: the types and members that ValreDex calls, not the vendor's library.
// Each command is one text line over TCP to the controller ("<serial|-> <password|-> SEARCH <code>" or
// "... OPEN <four 0/1 door flags>"); the controller answers one line: "OK ..." or "ERR AUTH" / "ERR <reason>".
// stubs/FcController is the controller side.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

// ValreDex imports these two namespaces without using a type from them.
namespace DoNetDrive.Core.Devices { internal static class NamespaceMarker { } }
namespace DoNetDrive.Protocol.Door.Parameters { internal static class NamespaceMarker { } }

namespace DoNetDrive.Core.Command
{
    public class CommandEventArgs : EventArgs
    {
        public object Result { get; set; }
    }

    public interface INCommandDetail
    {
        int Timeout { get; set; }
        int RestartCount { get; set; }
        event EventHandler<CommandEventArgs> CommandCompleteEvent;
        event EventHandler<CommandEventArgs> CommandProcessEvent;
        event EventHandler<CommandEventArgs> CommandTimeout;
        event EventHandler<CommandEventArgs> CommandErrorEvent;
        event EventHandler<CommandEventArgs> AuthenticationErrorEvent;
    }

    public interface INCommand
    {
        INCommandDetail Detail { get; }
    }

    /// <summary>Where and as whom a command is sent; raises one outcome event per command unless stopped.</summary>
    internal sealed class TcpCommandDetail : INCommandDetail
    {
        internal string IP, Serial, Password;
        internal int Port;
        internal readonly CancellationTokenSource Stopped = new CancellationTokenSource();
        public int Timeout { get; set; } = 5000;
        public int RestartCount { get; set; }
        public event EventHandler<CommandEventArgs> CommandCompleteEvent;
        // The single-line replies carry no progress, so this event is never raised.
#pragma warning disable CS0067
        public event EventHandler<CommandEventArgs> CommandProcessEvent;
#pragma warning restore CS0067
        public event EventHandler<CommandEventArgs> CommandTimeout;
        public event EventHandler<CommandEventArgs> CommandErrorEvent;
        public event EventHandler<CommandEventArgs> AuthenticationErrorEvent;

        internal void Raise(string outcome, object result)
        {
            if (Stopped.IsCancellationRequested) return;
            var handler = outcome == "OK" ? CommandCompleteEvent : outcome == "TIMEOUT" ? CommandTimeout : outcome == "AUTH" ? AuthenticationErrorEvent : CommandErrorEvent;
            handler?.Invoke(this, new CommandEventArgs { Result = result });
        }
    }

    /// <summary>A command that is one request line and reads one reply line.</summary>
    internal interface ILineCommand
    {
        string Request { get; }
        object Result(string[] reply);
    }
}

namespace DoNetDrive.Core
{
    using DoNetDrive.Core.Command;

    public class ConnectorAllocator
    {
        static readonly ConnectorAllocator shared = new ConnectorAllocator();

        public static ConnectorAllocator GetAllocator() => shared;

        /// <summary>Starts the command; its outcome arrives later as one of the detail's events.</summary>
        public void AddCommand(INCommand command)
        {
            var line = (ILineCommand)command;
            var detail = (TcpCommandDetail)command.Detail;
            // The first connection is made on the caller's thread.
            var ignored = Send(line, detail, new TcpClient(), 0);
        }

        /// <summary>Abandons the command: its connection closes and no further event is raised.</summary>
        public void StopCommand(INCommandDetail detail) => ((TcpCommandDetail)detail).Stopped.Cancel();

        static async Task Send(ILineCommand command, TcpCommandDetail detail, TcpClient client, int attempt)
        {
            bool timedOut;
            using (client)
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(detail.Stopped.Token))
            using (limit.Token.Register(client.Close))
            {
                limit.CancelAfter(detail.Timeout);
                try
                {
                    await client.ConnectAsync(detail.IP, detail.Port);
                    var stream = client.GetStream();
                    var request = Encoding.ASCII.GetBytes(Field(detail.Serial) + " " + Field(detail.Password) + " " + command.Request + "\n");
                    await stream.WriteAsync(request, 0, request.Length);
                    string reply = await new StreamReader(stream, Encoding.ASCII).ReadLineAsync();
                    if (reply == null) throw new IOException("The controller closed the connection.");
                    var parts = reply.Split(' ');
                    if (parts[0] == "OK") detail.Raise("OK", command.Result(parts));
                    else detail.Raise(reply == "ERR AUTH" ? "AUTH" : "ERROR", reply);
                    return;
                }
                catch (Exception ex)
                {
                    if (detail.Stopped.IsCancellationRequested) return;
                    timedOut = limit.IsCancellationRequested;
                    if (!timedOut) { detail.Raise("ERROR", ex.Message); return; }
                }
            }
            if (attempt < detail.RestartCount) await Send(command, detail, new TcpClient(), attempt + 1);
            else detail.Raise("TIMEOUT", null);
        }

        static string Field(string value) => string.IsNullOrEmpty(value) ? "-" : value;
    }
}

namespace DoNetDrive.Protocol
{
    using DoNetDrive.Core.Command;

    public static class CommandDetailFactory
    {
        public enum ConnectType { TCP }
        public enum ControllerType { FC }

        public static INCommandDetail CreateDetail(ConnectType connect, string ip, int port, ControllerType controller, string serial, string password)
            => new TcpCommandDetail { IP = ip, Port = port, Serial = serial, Password = password };
    }
}

namespace DoNetDrive.Protocol.Door.Door8800
{
    public class DoorDetail<T>
    {
        internal readonly T[] Doors = new T[4];

        public void SetDoor(int door, T value)
        {
            if (door < 1 || door > 4) throw new ArgumentOutOfRangeException(nameof(door));
            Doors[door - 1] = value;
        }
    }
}

namespace DoNetDrive.Protocol.Door.Door8800.Door
{
    using System.Linq;
    using DoNetDrive.Core.Command;

    public class OpenDoor_Parameter
    {
        internal readonly DoorDetail<bool> Doors;
        public OpenDoor_Parameter(DoorDetail<bool> doors) { Doors = doors ?? throw new ArgumentNullException(nameof(doors)); }
    }

    /// <summary>Pulses the relay of each door set in the parameter; completes with no result.</summary>
    public class OpenDoor : INCommand, ILineCommand
    {
        readonly OpenDoor_Parameter parameter;
        public OpenDoor(INCommandDetail detail, OpenDoor_Parameter parameter) { Detail = detail; this.parameter = parameter; }
        public INCommandDetail Detail { get; }
        string ILineCommand.Request => "OPEN " + string.Concat(parameter.Doors.Doors.Select(open => open ? "1" : "0"));
        object ILineCommand.Result(string[] reply) => null;
    }
}

namespace DoNetDrive.Protocol.Door.Door8800.SystemParameter.SearchControltor
{
    using DoNetDrive.Core.Command;

    public class SearchControltor_Parameter
    {
        internal readonly int Code;
        public SearchControltor_Parameter(int code) { Code = code; }
    }

    public class SearchControltor_Result
    {
        public string SN { get; set; }
        public TCPDetail TCP { get; set; }
    }

    public class TCPDetail
    {
        public string mIP { get; set; }
        public int mTCPPort { get; set; }
    }

    /// <summary>Asks the controller for its serial and TCP address; the reply is "OK &lt;serial&gt; &lt;ip&gt; &lt;port&gt;".</summary>
    public class SearchControltor : INCommand, ILineCommand
    {
        readonly SearchControltor_Parameter parameter;
        public SearchControltor(INCommandDetail detail, SearchControltor_Parameter parameter) { Detail = detail; this.parameter = parameter; }
        public INCommandDetail Detail { get; }
        string ILineCommand.Request => "SEARCH " + parameter.Code;
        object ILineCommand.Result(string[] reply)
        {
            int port;
            if (reply.Length != 4 || !int.TryParse(reply[3], out port)) throw new InvalidDataException("Unreadable search reply.");
            return new SearchControltor_Result { SN = reply[1], TCP = new TCPDetail { mIP = reply[2], mTCPPort = port } };
        }
    }
}
