using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ValreDex.Payments;
using Xunit;

namespace ValreDex.Tests
{
    /// <summary>The browser TV page server and the link to the TV receiver (stubs/TvReceiver).</summary>
    [Collection("GlobalData")]
    public class CustomerTvTests
    {
        /// <summary>One raw HTTP request on loopback: status code and body.</summary>
        static (int, string) Http(int port, string request)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var bytes = Encoding.ASCII.GetBytes(request.Replace("HOST", "Host: 127.0.0.1:" + port) + "\r\n\r\n");
                client.GetStream().Write(bytes, 0, bytes.Length);
                var reply = new StreamReader(client.GetStream()).ReadToEnd();
                return (reply.Length > 12 ? int.Parse(reply.Substring(9, 3)) : 0, reply.Substring(reply.IndexOf("\r\n\r\n") + 4));
            }
        }

        [Fact]
        public void BrowserTvPairsWithTheShownCodeThenGetsTheLiveState()
        {
            CustomerTv.State.Idle("City Mall");
            using (var server = new TvBrowserServer(CustomerTv.State, null, true))
            {
                int port = new Uri(server.Urls[0]).Port;
                var page = Http(port, "GET / HTTP/1.1\r\nHOST");
                Assert.Equal(200, page.Item1); Assert.Contains("id=\"client\"", page.Item2); Assert.Contains("'/pair'", page.Item2);
                Assert.Equal(403, Http(port, "POST /pair HTTP/1.1\r\nHOST").Item1);
                Assert.Equal(403, Http(port, "POST /pair HTTP/1.1\r\nHost: 192.168.1.5:41829\r\nX-ValreDex-TV: 1").Item1);
                Assert.Equal(403, Http(port, "POST /pair HTTP/1.1\r\nHOST\r\nX-ValreDex-TV: 1\r\nContent-Length: 4").Item1);

                var pair = Http(port, "POST /pair HTTP/1.1\r\nHOST\r\nX-ValreDex-TV: 1\r\nContent-Length: 0");
                Assert.Equal(200, pair.Item1);
                string token = (string)JObject.Parse(pair.Item2)["Token"], code = (string)JObject.Parse(pair.Item2)["Code"];
                Func<string, (int, string)> state = bearer => Http(port, "GET /state HTTP/1.1\r\nHOST\r\nX-ValreDex-TV: 1\r\nAuthorization: Bearer " + bearer);
                var waiting = state(token);
                Assert.Equal(202, waiting.Item1); Assert.Equal(code, (string)JObject.Parse(waiting.Item2)["pairingCode"]);
                Assert.Equal(401, state("someone-else").Item1);
                Assert.False(server.Approve(code == "000000" ? "000001" : "000000"));
                string other = (string)JObject.Parse(Http(port, "POST /pair HTTP/1.1\r\nHOST\r\nX-ValreDex-TV: 1").Item2)["Token"];

                Assert.True(server.Approve(code));
                var live = state(token);
                Assert.Equal(200, live.Item1); Assert.Equal("City Mall", (string)JObject.Parse(live.Item2)["client"]);
                Assert.Equal(401, state(other).Item1);
            }
        }

        [Fact]
        public void KeysMatchOnlyWhenEqualHexAndReceiversOnlyOnPrivateLans()
        {
            string key = new string('a', 63) + "1";
            Assert.True(TvLanWire.SameKey(key, string.Copy(key)));
            Assert.False(TvLanWire.SameKey(key, new string('a', 64)));
            Assert.False(TvLanWire.SameKey(key, key.Substring(1)));
            Assert.False(TvLanWire.SameKey(null, key)); Assert.False(TvLanWire.SameKey(key, null));
            Assert.False(TvLanWire.SameKey("zz", "zz"));
            foreach (var ip in new[] { "10.0.0.5", "172.16.4.2", "172.31.255.1", "192.168.1.6" }) Assert.True(TvLanWire.LocalAddress(ip), ip);
            foreach (var ip in new[] { "127.0.0.1", "8.8.8.8", "172.32.0.1", "192.169.1.1", "192.168.1", "10", "192.168.1.6 ", null }) Assert.False(TvLanWire.LocalAddress(ip), ip ?? "null");
        }

        [Fact]
        public async Task ReceiverLinkPinsTheTvKeyAndPairsWithItsCode()
        {
            using (var tv = new TvReceiver(IPAddress.Loopback, 41830, TvReceiver.Certificate(Path.Combine(Path.GetTempPath(), "valredex-tests-tv"))))
            {
                using (var wrong = new TvLanWire())
                    await Assert.ThrowsAsync<AuthenticationException>(() => wrong.Open("127.0.0.1", new string('0', 64), false));
                using (var probe = new TvLanWire())
                {
                    await probe.Open("127.0.0.1", null, true);
                    Assert.Equal(tv.Key, probe.Key);
                    Assert.Equal(tv.Key, (string)(await probe.Exchange(new ValueTuple<string>("info")))["key"]);
                }
                using (var link = new TvLanWire())
                {
                    await link.Open("127.0.0.1", tv.Key, false);
                    Assert.False((bool)(await link.Exchange(("pair", tv.Pin == "000000" ? "000001" : "000000", "PC")))["ok"]);
                    var paired = await link.Exchange(("pair", tv.Pin, "PC"));
                    Assert.Equal(32, Convert.FromBase64String((string)paired["token"]).Length);
                    CustomerTv.State.Idle("City Mall");
                    Assert.True((bool)(await link.Exchange(("frame", (string)paired["token"], JObject.Parse(CustomerTv.State.Snapshot(out var _)))))["ok"]);
                    Assert.Contains("City Mall", tv.Shown.Take());
                }
            }
        }
    }
}
