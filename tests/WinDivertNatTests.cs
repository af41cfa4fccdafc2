using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace AlroLin_Wifi_sharing_to_LAN.Tests {
    // Through the WinDivert stand-in: packets go to its NETWORK (47000) and
    // FORWARD (47001) ports on loopback, and what the NAT sends comes back.
    public class WinDivertNatTests : IDisposable {
        private const int Network = 47000, Forward = 47001;
        private readonly List<string> _log = new List<string>();
        private readonly WinDivertNat _nat;
        /// <summary>
        /// Bound to an ephemeral loopback port; whatever the NAT sends back arrives on this socket.
        /// </summary>
        private readonly UdpClient _wire = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        public WinDivertNatTests() {
            _wire.Client.ReceiveTimeout = 2000;
            _nat = new WinDivertNat(IPAddress.Parse("203.0.113.7").GetAddressBytes(), line => { lock (_log) _log.Add(line); });
            _nat.Start();
        }

        public void Dispose() { _nat.Stop(); _wire.Dispose(); }

        /// <summary>
        /// Receive waits up to two seconds; if the NAT sends nothing back, the test fails with a
        /// timeout.
        /// </summary>
        private byte[] Exchange(int layerPort, byte[] packet) {
            _wire.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, layerPort));
            IPEndPoint from = null;
            return _wire.Receive(ref from);
        }

        private static byte[] Packet(byte proto, string src, string dst, byte[] l4) {
            var p = new byte[20 + l4.Length];
            // IHL 5 gives a 20-byte header, the total length is big-endian, TTL is 64, and the
            // header checksum is left zero. AssertChecksums on the output therefore shows that the
            // NAT recomputes it.
            p[0] = 0x45; p[2] = (byte)(p.Length >> 8); p[3] = (byte)p.Length; p[8] = 64; p[9] = proto;
            IPAddress.Parse(src).GetAddressBytes().CopyTo(p, 12);
            IPAddress.Parse(dst).GetAddressBytes().CopyTo(p, 16);
            l4.CopyTo(p, 20);
            return p;
        }

        private static byte[] Tcp(int srcPort, int dstPort) {
            // Ports, then seq 1, ack 0, data offset 5 (0x50), the ACK flag (0x10), window 0xFFFF,
            // a zero checksum and the payload "hi!", 23 bytes in all.
            return new byte[] { (byte)(srcPort >> 8), (byte)srcPort, (byte)(dstPort >> 8), (byte)dstPort,
                                0, 0, 0, 1, 0, 0, 0, 0, 0x50, 0x10, 0xFF, 0xFF, 0, 0, 0, 0, (byte)'h', (byte)'i', (byte)'!' };
        }

        private static byte[] Icmp(byte type, int id) {
            // Type, code 0, a zero checksum, the identifier at bytes 4-5, sequence 1, then "ping".
            return new byte[] { type, 0, 0, 0, (byte)(id >> 8), (byte)id, 0, 1, (byte)'p', (byte)'i', (byte)'n', (byte)'g' };
        }

        private static string Ip(byte[] p, int off) { return new IPAddress(new[] { p[off], p[off + 1], p[off + 2], p[off + 3] }).ToString(); }
        private static int U16(byte[] p, int off) { return p[off] << 8 | p[off + 1]; }

        private static uint Sum(byte[] b, int off, int len, uint s) {
            // Sums big-endian 16-bit words with the ones'-complement end-around carry. An odd
            // final byte, such as the '!' of the 23-byte TCP segment, is padded with a zero low
            // byte.
            for (int i = 0; i < len; i += 2) s += (uint)(b[off + i] << 8 | (i + 1 < len ? b[off + i + 1] : 0));
            while (s >> 16 != 0) s = (s & 0xFFFF) + (s >> 16);
            return s;
        }

        // Valid IPv4 header checksum, and TCP (with its pseudo-header) or ICMP checksum.
        private static void AssertChecksums(byte[] p) {
            int l4 = p.Length - 20;
            Assert.Equal(0xFFFFu, Sum(p, 0, 20, 0));
            // TCP adds the pseudo-header: both addresses (8 bytes at 12), protocol 6 and the
            // segment length. ICMP has no pseudo-header. A correct checksum makes the total
            // 0xFFFF.
            Assert.Equal(0xFFFFu, Sum(p, 20, l4, p[9] == 6 ? Sum(p, 12, 8, 0) + 6u + (uint)l4 : 0));
        }

        [Fact]
        public void ClientToNetRewritesSourceToPublicIpAndPortFrom50000() {
            byte[] got = Exchange(Forward, Packet(6, "192.168.137.100", "198.51.100.1", Tcp(40000, 80)));
            // The first outbound flow takes port 50000, and the destination is left unchanged.
            Assert.Equal(("203.0.113.7", 50000), (Ip(got, 12), U16(got, 20)));
            Assert.Equal(("198.51.100.1", 80), (Ip(got, 16), U16(got, 22)));
            AssertChecksums(got);

            // The same flow keeps 50000, while a new client port takes 50001.
            Assert.Equal(50000, U16(Exchange(Forward, Packet(6, "192.168.137.100", "198.51.100.1", Tcp(40000, 80))), 20));
            Assert.Equal(50001, U16(Exchange(Forward, Packet(6, "192.168.137.100", "198.51.100.1", Tcp(40001, 80))), 20));

            byte[] echo = Exchange(Forward, Packet(1, "192.168.137.100", "198.51.100.1", Icmp(8, 7)));
            // The ICMP identifier at offset 24 is rewritten and draws 50002 from the same counter
            // as the TCP ports.
            Assert.Equal(("203.0.113.7", 50002), (Ip(echo, 12), U16(echo, 24)));
            AssertChecksums(echo);

            // Past 60000 the ports start again at 50000, and the flow that held 50000 lets go of it.
            for (int port = 50003; port <= 60000; port++) Exchange(Forward, Packet(6, "192.168.137.101", "198.51.100.1", Tcp(port, 80)));
            Assert.Equal(50000, U16(Exchange(Forward, Packet(6, "192.168.137.101", "198.51.100.1", Tcp(1, 80))), 20));
            // The original flow lost 50000, so it counts as new and takes the next port, 50001.
            Assert.Equal(50001, U16(Exchange(Forward, Packet(6, "192.168.137.100", "198.51.100.1", Tcp(40000, 80))), 20));
        }

        [Fact]
        public void NetToClientRewritesRepliesBackAndPassesTheRestUnchanged() {
            // Sets up two mappings: TCP 40000 to 50000 and echo identifier 7 to 50001.
            Exchange(Forward, Packet(6, "192.168.137.100", "198.51.100.1", Tcp(40000, 80)));
            Exchange(Forward, Packet(1, "192.168.137.100", "198.51.100.1", Icmp(8, 7)));

            byte[] reply = Exchange(Network, Packet(6, "198.51.100.1", "203.0.113.7", Tcp(80, 50000)));
            // The reply's destination is mapped back to the client address and port 40000.
            Assert.Equal(("192.168.137.100", 40000), (Ip(reply, 16), U16(reply, 22)));
            AssertChecksums(reply);

            // Echo reply identifier 50001 maps back to identifier 7.
            byte[] echoReply = Exchange(Network, Packet(1, "198.51.100.1", "203.0.113.7", Icmp(0, 50001)));
            Assert.Equal(("192.168.137.100", 7), (Ip(echoReply, 16), U16(echoReply, 24)));
            AssertChecksums(echoReply);

            // No flow holds port 50999, so the packet must come back byte for byte.
            byte[] stranger = Packet(6, "198.51.100.1", "203.0.113.7", Tcp(80, 50999));
            Assert.Equal(stranger, Exchange(Network, stranger));

            _nat.Stop();
            // Out counts the two forwarded packets, in counts the two translated replies, and
            // unmatched counts the stranger.
            Assert.Contains("WinDivert NAT stopped (out=2, in=2, unmatched=1).", _log);
        }

        [Fact]
        public void SecondNatWhileTheFirstRunsFailsToOpen() {
            var second = new WinDivertNat(new byte[] { 203, 0, 113, 8 }, null);
            // Assert.Throws requires the exact type Exception, not a subclass.
            var ex = Assert.Throws<Exception>(() => second.Start());
            Assert.Contains("WinDivertOpen(FORWARD) failed", ex.Message);
        }
    }
}
