using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Xunit;

namespace AlroLin_Wifi_sharing_to_LAN.Tests {
    // The server broadcasts to 255.255.255.255: these run only in the README's private network namespace.
    public class DhcpServerTests : IDisposable {
        private readonly List<string> _log = new List<string>();
        private readonly DhcpServer _server;
        private readonly UdpClient _client;

        // Tests that start the DHCP server call this first.
        internal static void RequirePrivateNamespace() {
            // Only interfaces that are up count; loopback and interfaces that are down pass.
            Assert.False(NetworkInterface.GetAllNetworkInterfaces().Any(i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback && i.OperationalStatus == OperationalStatus.Up),
                "An interface but loopback is up: run the tests with the README's test command, in a private network namespace (unshare -n).");
        }

        public DhcpServerTests() {
            RequirePrivateNamespace();
            // Log lines are added under a lock on the list, and the assertions that read the list
            // take the same lock.
            _server = new DhcpServer(IPAddress.Parse("192.168.137.1"), IPAddress.Parse("255.255.255.0"), new[] { IPAddress.Parse("9.9.9.9") }, 1,
                                     line => { lock (_log) _log.Add(line); });
            _server.Start();
            // EnableBroadcast is needed so Send may address 255.255.255.255.
            _client = new UdpClient(new IPEndPoint(IPAddress.Any, 68)) { EnableBroadcast = true };
            _client.Client.ReceiveTimeout = 2000;
        }

        public void Dispose() { _client.Dispose(); _server.Stop(); }

        /// <summary>
        /// Builds a 300-byte request: op, htype 1, hlen 6, xid CA FE 00 mac, chaddr
        /// 02-00-00-00-00-mac, the magic cookie at 236, option 53 carrying msgType, then the end
        /// option 255. Only the first length bytes are sent; for example, 239 stops inside the
        /// cookie.
        /// </summary>
        private void Send(byte op, byte msgType, byte mac, int length = 300) {
            var p = new byte[300];
            p[0] = op; p[1] = 1; p[2] = 6; p[4] = 0xCA; p[5] = 0xFE; p[7] = mac;
            p[28] = 2; p[33] = mac;
            p[236] = 99; p[237] = 130; p[238] = 83; p[239] = 99;
            p[240] = 53; p[241] = 1; p[242] = msgType; p[243] = 255;
            _client.Send(p, length, new IPEndPoint(IPAddress.Broadcast, 67));
        }

        // The reply's yiaddr and options, after checking that it answers this client's xid and MAC.
        private (string yiaddr, Dictionary<byte, byte[]> options) Receive(byte mac) {
            IPEndPoint from = null;
            byte[] r = _client.Receive(ref from);
            // Op must be 2 (reply), with htype 1, hlen 6 and the request's xid CA FE 00 mac.
            Assert.Equal(new byte[] { 2, 1, 6, 0, 0xCA, 0xFE, 0, mac }, r.Take(8));
            Assert.Equal(new byte[] { 2, 0, 0, 0, 0, mac }, r.Skip(28).Take(6));
            Assert.Equal(new byte[] { 99, 130, 83, 99 }, r.Skip(236).Take(4));
            var options = new Dictionary<byte, byte[]>();
            // Options are read as code, length and value until code 255. For example, 53,1,2
            // stores {2} under key 53 and moves p ahead by 3.
            for (int p = 240; r[p] != 255; p += 2 + r[p + 1]) options[r[p]] = r.Skip(p + 2).Take(r[p + 1]).ToArray();
            // yiaddr, the offered address, sits at offset 16.
            return (new IPAddress(r.Skip(16).Take(4).ToArray()).ToString(), options);
        }

        [Fact]
        public void DiscoverGetsOfferRequestGetsAckReleaseDropsTheLease() {
            // Op 1 with message type 1 is a DISCOVER, and the expected reply is an OFFER (type 2).
            Send(1, 1, 0xA);
            var offer = Receive(0xA);
            Assert.Equal("192.168.137.100", offer.yiaddr);
            Assert.Equal(new byte[] { 2 }, offer.options[53]);
            Assert.Equal(new byte[] { 192, 168, 137, 1 }, offer.options[54]);
            // Lease time 0x00015180 is 86400 seconds, one day.
            Assert.Equal(new byte[] { 0, 1, 0x51, 0x80 }, offer.options[51]);
            Assert.Equal(new byte[] { 255, 255, 255, 0 }, offer.options[1]);
            Assert.Equal(new byte[] { 192, 168, 137, 1 }, offer.options[3]);
            Assert.Equal(new byte[] { 9, 9, 9, 9 }, offer.options[6]);

            // Type 3 is a REQUEST; the ACK (type 5) must confirm the same .100 address.
            Send(1, 3, 0xA);
            var ack = Receive(0xA);
            Assert.Equal(("192.168.137.100", 5), (ack.yiaddr, (int)ack.options[53][0]));

            // A second MAC is given the next pool address.
            Send(1, 1, 0xB);
            Assert.Equal("192.168.137.101", Receive(0xB).yiaddr);

            // Type 7 is a RELEASE. After it, A's new DISCOVER is expected to get .102, the next
            // address in sequence, and not the freed .100.
            Send(1, 7, 0xA);
            Send(1, 1, 0xA);
            Assert.Equal("192.168.137.102", Receive(0xA).yiaddr);
            lock (_log) Assert.Contains("DHCP RELEASE from 02-00-00-00-00-0A", _log);
        }

        [Fact]
        public void ShortPacketsAndBootRepliesGetNoAnswer() {
            // The first packet is cut before its options, and the second has op 2, a server reply;
            // neither may be answered.
            Send(1, 1, 0xA, 239);
            Send(2, 1, 0xA);
            Send(1, 1, 0xB);
            // The first answer is to B, and gets the pool's first address: nothing was assigned before.
            Assert.Equal("192.168.137.100", Receive(0xB).yiaddr);
        }
    }
}
