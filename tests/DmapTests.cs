/*
 * Checks ContentParser.Parse on a hand-built DMAP reply. Node encodes each element, a container's
 * content is its children's encodings concatenated, and the test reads the parsed tree back by
 * content-code name.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using Dmap;
using Xunit;

namespace HSPI_ITUNES_DAAP.Tests
{
    public class DmapTests
    {
        /// <summary>
        /// Writes the four-character code, the content length as a 4-byte big-endian int, then the
        /// content. For example, Node("caps", {4}) gives "caps", 00 00 00 01, 04: nine bytes.
        /// </summary>
        private static byte[] Node(string code, params byte[][] value)
        {
            var content = value.SelectMany(v => v).ToArray();
            return Encoding.ASCII.GetBytes(code).Concat(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(content.Length))).Concat(content).ToArray();
        }

        [Fact]
        public void Parse_TypesTheKnownCodesAndKeepsAnUnknownOneRaw()
        {
            var reply = Node("cmst", Node("mstt", BitConverter.GetBytes(IPAddress.HostToNetworkOrder(200))), Node("zzzz", new byte[] { 1, 2, 3 }),
                Node("caps", new byte[] { 4 }), Node("cann", Encoding.UTF8.GetBytes("Été")), Node("msma", BitConverter.GetBytes(IPAddress.HostToNetworkOrder(0x1A2B3C4D5E6FL))));

            // With the last argument false, the unknown "zzzz" passes through as raw bytes. With
            // true, the same reply must throw.
            var status = ContentParser.Parse(ContentCodeBag.Default, reply, false);

            // GetChild on the root returns the root itself when asked for its own name.
            Assert.Same(status, status.GetChild("dmcp.status"));
            Assert.Equal(200, (int)status.GetChild("dmap.status").Value);
            Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])status.GetChild("zzzz").Value);
            Assert.Equal((byte)4, (byte)status.GetChild("dacp.state").Value);
            Assert.Equal("Été", (string)status.GetChild("dacp.nowplayingname").Value);
            Assert.Equal(0x1A2B3C4D5E6FL, (long)status.GetChild("dmap.speakermachineaddress").Value);
            // A known name that is absent from the reply gives null.
            Assert.Null(status.GetChild("dacp.nowplaying"));
            Assert.Throws<FormatException>(() => ContentParser.Parse(ContentCodeBag.Default, reply, true));
        }
    }
}
