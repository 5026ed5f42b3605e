using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ValreDex.Hardware
{
    /// <summary>Backend of the camera live wall.</summary>
    internal sealed class CameraLiveBridge : IDisposable
    {
        const string Pending = "Camera live is not available yet.";
        internal string Error => throw new NotSupportedException(Pending);
        internal Task<JObject> Request(JObject command) => throw new NotSupportedException(Pending);
        internal IEnumerable<KeyValuePair<string, JObject>> TakeFrames() => throw new NotSupportedException(Pending);
        public void Dispose() { }
    }

    /// <summary>Paging, frame and URL rules of the camera live wall.</summary>
    internal static class CameraLiveRules
    {
        const string Pending = "Camera live is not available yet.";
        internal static IEnumerable<JObject> Page(JArray devices, int page) => throw new NotSupportedException(Pending);
        internal static Image Decode(JObject frame, int generation, double nowUnix) => throw new NotSupportedException(Pending);
        internal static bool Fresh(double capturedAt, double nowUnix) => throw new NotSupportedException(Pending);
        internal static string CameraUrl(string host, int port, string user, string password, int channel, bool secure) => throw new NotSupportedException(Pending);
    }
}
