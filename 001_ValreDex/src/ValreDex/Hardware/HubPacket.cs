/*
 * Pairs a JSON object with a byte payload; a null payload becomes an empty array.
 */
using Newtonsoft.Json.Linq;

namespace ValreDex.Hardware
{
    internal sealed class HubPacket
    {
        internal JObject Data; internal byte[] Bytes = new byte[0];
        internal HubPacket(JObject data, byte[] bytes = null) { Data = data; Bytes = bytes ?? new byte[0]; }
    }
}
