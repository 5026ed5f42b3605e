/*
 * Checks controller identity replies and lists candidate controller addresses on the local IPv4
 * network. Door59Identity.Parse accepts a reply only when it echoes the queried address and port
 * and carries a well-formed serial, and it returns the normalised address. Door59Network.Targets
 * turns this computer's own address and mask into the host addresses to probe.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace ValreDex.Hardware
{
    /// <summary>Structured response boundary for a Door-59 ZK reader/controller.</summary>
    internal sealed class Door59Identity
    {
        internal string Address;
        internal string Serial;
        internal int Port;
        internal static Door59Identity Parse(string queriedAddress, int queriedPort,
            string reportedAddress, int reportedPort, string serial)
        {
            string queried = ZktIdentity.ValidateAddress(queriedAddress);
            // Both addresses go through ZktIdentity.ValidateAddress and the results must be equal.
            // The ports must match and lie within 1–65535. The serial must be exactly 16 letters,
            // digits or hyphens. Any other reply throws InvalidDataException.
            if (ZktIdentity.ValidateAddress(reportedAddress) != queried ||
                queriedPort != reportedPort || reportedPort < 1 || reportedPort > 65535 ||
                !Regex.IsMatch(serial ?? "", "^[A-Za-z0-9-]{16}$"))
                throw new InvalidDataException("Controller identity response does not match this address.");
            return new Door59Identity { Address = queried, Port = reportedPort, Serial = serial };
        }
    }
    /// <summary>One usable IPv4 host on this computer's connected network.</summary>
    internal sealed class Door59Network
    {
        internal string Address;
        internal string Mask;
        public override string ToString() { return Address; }
        internal static System.Collections.Generic.IEnumerable<string> Targets(string local, string mask)
        {
            byte[] address = System.Net.IPAddress.Parse(ZktIdentity.ValidateAddress(local)).GetAddressBytes();
            System.Net.IPAddress ipMask;
            if (!System.Net.IPAddress.TryParse(mask, out ipMask) || ipMask.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                throw new InvalidDataException("Invalid local network mask.");
            byte[] subnet = ipMask.GetAddressBytes();
            // Only the last octet varies; the first three are copied from the local address. The
            // mask must be IPv4, nonzero and contiguous. The inverse test checks this, since
            // inverse+1 shares no bit with inverse only when inverse is a run of low ones.
            uint maskBits = (uint)(subnet[0] << 24 | subnet[1] << 16 | subnet[2] << 8 | subnet[3]);
            uint inverse = ~maskBits;
            if (maskBits == 0 || (inverse & (inverse + 1)) != 0)
                throw new InvalidDataException("Invalid local network mask.");
            for (int host = 1; host < 255; host++)
            {
                if (host == address[3]) continue;
                if ((host & subnet[3]) != (address[3] & subnet[3])) continue;
                if (subnet[3] != 0 && (host & ~subnet[3]) == 0) continue;
                if (subnet[3] != 0 && (host & ~subnet[3]) == (255 & ~subnet[3])) continue;
                yield return address[0] + "." + address[1] + "." + address[2] + "." + host;
            }
        }
    }
}
