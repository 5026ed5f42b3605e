/*
 * Internal interface over device SDK calls: setup, a login that returns an int and fills the
 * caller's device-info struct through ref, and an error code.
 */
namespace ValreDex.Hardware {
    internal interface ICameraConnectionSdk {
        bool            Initialize();
        void            Configure();
        int             Login(string address, ushort port, string username,
                              string password, ref IPCamera_DevSdkByCS.NET_SDK_DEVICEINFO info);
        uint            LastError();
    }
}
