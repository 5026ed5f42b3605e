/*
 * Opens a camera SDK session behind one process-wide lock, turns SDK error codes and
 * native-library exceptions into operator messages, and closes sessions again. Open checks the
 * address and port, initializes the native SDK once per process, applies connection settings and
 * logs in. It packs the user id, device info and message into a CameraLoginResult. An
 * ICameraConnectionSdk double can replace the native calls. Release resets the caller's handle
 * fields before any SDK call, so they already read as closed while the session is being torn down.
 */
using System;
using IPCamera_DevSdkByCS;

namespace ValreDex.Hardware
{
    /// <summary>Thread-safe SDK login with inspectable fault conversion.</summary>
    internal sealed class CameraLoginResult
    {
        /// <summary>
        /// A negative id means no session. Starting at -1 makes a result returned before login
        /// report failure.
        /// </summary>
        internal int UserId = -1;
        /// <summary>
        /// Passed by ref to the SDK login, which fills it in place inside the result.
        /// </summary>
        internal NET_SDK_DEVICEINFO DeviceInfo;
        internal string Message;
        internal bool Success => UserId >= 0;
    }

    internal static class CameraConnection
    {
        // One process-wide gate prevents overlapping native initialization.
        private static readonly object LoginLock = new object();
        /// <summary>
        /// Shared by every NativeSdk instance. It is read and written only in Initialize, which
        /// Open calls while holding LoginLock.
        /// </summary>
        private static bool nativeInitialized;
        /// <summary>
        /// Only -1 means no preview. This is the same value that Release writes back into the
        /// caller's fields.
        /// </summary>
        internal static bool HasPreview(int handle) => handle != -1;

        private sealed class NativeSdk : ICameraConnectionSdk
        {
            public bool Initialize()
            {
                // A failed init leaves the flag false, so the next Open tries again. The
                // assignment's value is returned as the result.
                if (!CameraConnection.nativeInitialized)
                    return CameraConnection.nativeInitialized = DevSdkHelper.NET_SDK_Init();
                return true;
            }
            public void Configure() => DevSdkHelper.NET_SDK_SetConnectTime(2500, 1);
            public int Login(string address, ushort port, string username, string password,
                ref NET_SDK_DEVICEINFO info) => DevSdkHelper.NET_SDK_Login(
                address, port, username, password, ref info);
            public uint LastError() => DevSdkHelper.NET_SDK_GetLastError();
        }

        internal static CameraLoginResult Open(string address, ushort port,
            string username, string password, ICameraConnectionSdk sdk = null)
        {
            var result = new CameraLoginResult();
            // A blank address or port 0 returns before any SDK call, with UserId still -1.
            if (string.IsNullOrWhiteSpace(address) || port == 0)
            {
                result.Message = "Enter the camera IP and SDK port (1-65535) in Camera settings.";
                return result;
            }
            sdk = sdk ?? new NativeSdk();
            // Init, configure and login are held under one lock, so logins from two panels cannot
            // interleave these native calls.
            lock (LoginLock)
            {
                try
                {
                    if (!sdk.Initialize())
                    {
                        result.Message = Failure("Camera SDK initialization", sdk.LastError());
                        return result;
                    }
                    sdk.Configure();
                    // The address is trimmed and null credentials become empty strings.
                    result.UserId = sdk.Login(address.Trim(), port, username ?? "",
                        password ?? "", ref result.DeviceInfo);
                    // LastError is read straight after the failing call and still under the lock,
                    // so another login cannot replace the code first.
                    result.Message = result.Success ? "Camera connected"
                        : Failure("Camera login", sdk.LastError());
                }
                catch (Exception error)
                {
                    // Any exception, such as a missing or mismatched native library on the first
                    // call, becomes a failed result and does not propagate.
                    result.UserId = -1;
                    result.Message = ExceptionMessage(error);
                }
            }
            return result;
        }

        internal static string Failure(string stage, uint code)
        {
            // Example: Failure("Camera login", 8) gives "Camera login failed (SDK 8). Cannot reach
            // the camera data port. Check the IP and SDK port." A code with no branch, such as 4
            // or 13, gets the generic advice at the end.
            string advice = code == 0 ? "The SDK did not report a cause. " +
                "Reconnect the camera; the port and credentials are not confirmed faulty."
                : code == 1 ? "Camera rejected the username/password. Check the saved camera login."
                : code == 2 ? "Camera account does not permit this operation."
                : code == 3 ? "Camera SDK is not initialized."
                : code == 5 ? "Camera connection limit reached. Disconnect an unused camera client."
                : code == 6 ? "Camera refused the SDK login. Check the account and device access settings."
                : code == 7 ? "Camera firmware and SDK versions do not match."
                : code == 8 || code == 9 ? "Cannot reach the camera data port. Check the IP and SDK port."
                : code == 10 || code == 11 || code == 12
                    ? "Camera data connection failed or timed out. Check the SDK port and network."
                    : "Check the camera SDK port and connection settings.";
            return stage + " failed (SDK " + code + "). " + advice;
        }

        internal static void Release(ref int user, ref int live, Action<int> remove,
            Action<int> stop = null, Action<int> logout = null)
        {
            // The handles are copied and then reset, so the caller's fields read -1 from here on.
            int closingUser = user, closingLive = live;
            user = live = -1;
            if (closingUser >= 0) remove(closingUser);
            // The order is: remove the subscription, stop the preview, then log out. A failed stop
            // is swallowed, so logout still runs. When stop or logout is null, the native SDK call
            // is used.
            try { if (HasPreview(closingLive))
                    (stop ?? (id => DevSdkHelper.NET_SDK_StopLivePlay(id)))(closingLive); }
            catch { }
            try { if (closingUser >= 0)
                    (logout ?? (id => DevSdkHelper.NET_SDK_Logout(id)))(closingUser); }
            catch { }
        }

        internal static string ExceptionMessage(Exception error)
        {
            // DLL-missing, wrong-architecture and missing-entry-point exceptions get setup advice.
            // Every other exception gets a generic message.
            if (error is DllNotFoundException) return "Camera SDK or a required DLL is missing. Run the complete ValreDex setup.";
            if (error is BadImageFormatException) return "Camera SDK architecture does not match this app. Use the complete x64 setup.";
            if (error is EntryPointNotFoundException) return "Camera SDK version is incompatible. Run the complete ValreDex setup.";
            return "Camera connection failed. Check the camera SDK port and connection settings.";
        }
    }
}
