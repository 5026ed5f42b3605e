// Stand-in for the DoNetDrive door-controller SDK: the types and members that ValreDex calls, not the vendor's library.
using System;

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
}

namespace DoNetDrive.Core
{
    using DoNetDrive.Core.Command;

    public class ConnectorAllocator
    {
        public static ConnectorAllocator GetAllocator() => throw new NotSupportedException("The door controller SDK is not available yet.");
        public void AddCommand(INCommand command) => throw new NotSupportedException("The door controller SDK is not available yet.");
        public void StopCommand(INCommandDetail detail) => throw new NotSupportedException("The door controller SDK is not available yet.");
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
            => throw new NotSupportedException("The door controller SDK is not available yet.");
    }
}

namespace DoNetDrive.Protocol.Door.Door8800
{
    public class DoorDetail<T>
    {
        public void SetDoor(int door, T value) => throw new NotSupportedException("The door controller SDK is not available yet.");
    }
}

namespace DoNetDrive.Protocol.Door.Door8800.Door
{
    using DoNetDrive.Core.Command;

    public class OpenDoor_Parameter
    {
        public OpenDoor_Parameter(DoorDetail<bool> doors) => throw new NotSupportedException("The door controller SDK is not available yet.");
    }

    public class OpenDoor : INCommand
    {
        public OpenDoor(INCommandDetail detail, OpenDoor_Parameter parameter) => throw new NotSupportedException("The door controller SDK is not available yet.");
        public INCommandDetail Detail => throw new NotSupportedException("The door controller SDK is not available yet.");
    }
}

namespace DoNetDrive.Protocol.Door.Door8800.SystemParameter.SearchControltor
{
    using DoNetDrive.Core.Command;

    public class SearchControltor_Parameter
    {
        public SearchControltor_Parameter(int code) => throw new NotSupportedException("The door controller SDK is not available yet.");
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

    public class SearchControltor : INCommand
    {
        public SearchControltor(INCommandDetail detail, SearchControltor_Parameter parameter) => throw new NotSupportedException("The door controller SDK is not available yet.");
        public INCommandDetail Detail => throw new NotSupportedException("The door controller SDK is not available yet.");
    }
}
