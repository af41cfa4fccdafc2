/*
 * Runs a small DHCP server that gives each client MAC an address made of the server's first three
 * address bytes plus a last byte from 100 to 200. Start binds UDP port 67 and runs ListenLoop on a
 * background thread. Each datagram goes to HandlePacket, which reads the transaction ID, MAC and
 * message type; GetOrAssign picks the address, and SendReply broadcasts an OFFER or ACK to port
 * 68. The lease table and the next-host counter are used only from that listener thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AlroLin_Wifi_sharing_to_LAN {
    // Minimal built-in DHCP server (RFC 2131/2132). Listens on UDP/67 on the
    // shared interface and serves .100-.200 addresses with gateway = server,
    // DNS = configured upstreams.
    public class DhcpServer {
        private const int ServerPort = 67;
        private const int ClientPort = 68;
        private const uint MagicCookie = 0x63825363;

        private readonly IPAddress _serverIp;
        private readonly IPAddress _subnetMask;
        private readonly IPAddress[] _dnsServers;
        private readonly int _interfaceIndex;
        private readonly Action<string> _log;

        private Socket _socket;
        private Thread _thread;
        private volatile bool _running;

        private readonly Dictionary<string, IPAddress> _leases = new Dictionary<string, IPAddress>();
        private int _nextHost = 100;

        public DhcpServer(IPAddress serverIp, IPAddress subnetMask, IPAddress[] dnsServers, int interfaceIndex, Action<string> log) {
            _serverIp = serverIp;
            _subnetMask = subnetMask;
            // A null or empty DNS list falls back to two public resolvers, so option 6 in a reply
            // never has zero addresses.
            _dnsServers = dnsServers != null && dnsServers.Length > 0 ? dnsServers : new[] { IPAddress.Parse("8.8.8.8"), IPAddress.Parse("8.8.4.4") };
            _interfaceIndex = interfaceIndex;
            _log = log;
        }

        public void Start() {
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _socket.EnableBroadcast = true;
            // Send through the shared interface (IP_UNICAST_IF).
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) // Windows-only option
                _socket.SetSocketOption(SocketOptionLevel.IP, (SocketOptionName)31 /* IP_UNICAST_IF */, IPAddress.HostToNetworkOrder(_interfaceIndex));
            // Binding to Any lets broadcast DISCOVERs from clients that have no address reach the
            // socket. Replies are kept on the shared interface by the IP_UNICAST_IF option above,
            // which takes its index in network byte order.
            _socket.Bind(new IPEndPoint(IPAddress.Any, ServerPort));

            _running = true;
            _thread = new Thread(ListenLoop) { IsBackground = true, Name = "DhcpServer" };
            _thread.Start();
            _log?.Invoke($"DHCP server started on {_serverIp} (pool .100-.200, iface idx {_interfaceIndex}).");
        }

        public void Stop() {
            // Clearing _running before Close lets ListenLoop see that the resulting receive
            // failure means shutdown, so it returns instead of retrying.
            _running = false;
            try { _socket?.Close(); } catch { }
            try { _thread?.Join(1500); } catch { }
            _log?.Invoke("DHCP server stopped.");
        }

        private void ListenLoop() {
            byte[] buf = new byte[1500];
            while (_running) {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                int len;
                try {
                    len = _socket.ReceiveFrom(buf, ref remote);
                } catch {
                    if (!_running) return;
                    continue;
                }
                try { HandlePacket(buf, len); }
                catch (Exception ex) { _log?.Invoke("DHCP handle error: " + ex.Message); }
            }
        }

        private void HandlePacket(byte[] data, int len) {
            // 240 bytes is the fixed BOOTP header plus the 4-byte magic cookie, the least a packet
            // can have before its options start.
            if (len < 240) return;
            if (data[0] != 1) return; // BOOTP request only
            // xid: offset 4..8
            byte[] xid = new byte[4];
            Array.Copy(data, 4, xid, 0, 4);
            // chaddr (Ethernet MAC) starts at byte 28 in the BOOTP layout
            // (12-byte fixed header + ciaddr/yiaddr/siaddr/giaddr).
            byte[] mac = new byte[6];
            Array.Copy(data, 28, mac, 0, 6);
            // The MAC becomes a hyphenated hex string, such as "00-11-22-33-44-55", which keys the
            // lease table.
            string macKey = BitConverter.ToString(mac);

            // Find DHCP message type option (53)
            int msgType = 0;
            // Options are type-length-value triples. Pad (0) is a single byte with no length, End
            // (255) stops the walk, and any other option skips its length byte plus optLen data
            // bytes.
            int p = 240;
            while (p < len) {
                byte opt = data[p++];
                if (opt == 255) { break; }   // End
                if (opt == 0) { continue; }  // Pad
                if (p >= len) break;
                byte optLen = data[p++];
                // If option 53 appears twice, the last one wins. Without it, msgType stays 0 and
                // no reply is sent.
                if (opt == 53 && optLen >= 1) msgType = data[p];
                p += optLen;
            }

            // Only DISCOVER (1), REQUEST (3) and RELEASE (7) are handled; other message types are
            // ignored without a reply.
            switch (msgType) {
                case 1: // DISCOVER
                    IPAddress offer = GetOrAssign(macKey);
                    SendReply(2, xid, mac, offer);
                    _log?.Invoke($"DHCP DISCOVER from {macKey} → OFFER {offer}");
                    break;
                case 3: // REQUEST
                    IPAddress ack = GetOrAssign(macKey);
                    SendReply(5, xid, mac, ack);
                    _log?.Invoke($"DHCP REQUEST from {macKey} → ACK {ack}");
                    break;
                case 7: // RELEASE — nothing to send back, drop the lease
                    _leases.Remove(macKey);
                    _log?.Invoke($"DHCP RELEASE from {macKey}");
                    break;
            }
        }

        /// <summary>
        /// A MAC that already has a lease gets the same address back. Otherwise the scan starts at
        /// _nextHost and walks forward, wrapping from 200 to 100, until no lease holds the address.
        /// For example, with .100 and .101 leased and _nextHost at 100, it picks .102 and leaves
        /// _nextHost at 103.
        /// </summary>
        private IPAddress GetOrAssign(string mac) {
            if (_leases.TryGetValue(mac, out var ip)) return ip;
            byte[] ipBytes = _serverIp.GetAddressBytes();
            // Pass over addresses still leased to another client while a free one is left.
            for (int tries = 0; tries <= 100; tries++) {
                ipBytes[3] = (byte)_nextHost;
                if (!_leases.ContainsValue(new IPAddress(ipBytes))) break;
                if (++_nextHost > 200) _nextHost = 100;
            }
            ipBytes[3] = (byte)_nextHost;
            _nextHost++;
            if (_nextHost > 200) _nextHost = 100; // recycle — simple policy
            var assigned = new IPAddress(ipBytes);
            _leases[mac] = assigned;
            return assigned;
        }

        /// <summary>
        /// Builds a zero-filled 300-byte BOOTREPLY that echoes the client's xid and MAC so the
        /// client can match it to its request. Options are appended in a fixed order ending with
        /// End, and only the first p bytes are sent.
        /// </summary>
        private void SendReply(byte msgType, byte[] xid, byte[] mac, IPAddress yiaddr) {
            byte[] reply = new byte[300];
            reply[0] = 2; // BOOTREPLY
            reply[1] = 1; // Ethernet
            reply[2] = 6; // hlen
            reply[3] = 0; // hops
            Array.Copy(xid, 0, reply, 4, 4);
            // yiaddr (offset 16..20) = the IP we're assigning
            Array.Copy(yiaddr.GetAddressBytes(), 0, reply, 16, 4);
            // siaddr (offset 20..24) = server IP (for legacy BOOTP)
            Array.Copy(_serverIp.GetAddressBytes(), 0, reply, 20, 4);
            // chaddr (offset 28..34) = client MAC
            Array.Copy(mac, 0, reply, 28, 6);
            // Magic cookie at 236..240
            reply[236] = 99; reply[237] = 130; reply[238] = 83; reply[239] = 99;

            int p = 240;
            // Option 53: DHCP message type
            reply[p++] = 53; reply[p++] = 1; reply[p++] = msgType;
            // Option 54: DHCP server identifier
            reply[p++] = 54; reply[p++] = 4;
            Array.Copy(_serverIp.GetAddressBytes(), 0, reply, p, 4); p += 4;
            // Option 51: lease time 86400s (1 day)
            reply[p++] = 51; reply[p++] = 4; reply[p++] = 0; reply[p++] = 1; reply[p++] = 0x51; reply[p++] = 0x80;
            // Option 1: subnet mask
            reply[p++] = 1; reply[p++] = 4;
            Array.Copy(_subnetMask.GetAddressBytes(), 0, reply, p, 4); p += 4;
            // Option 3: router (default gateway)
            reply[p++] = 3; reply[p++] = 4;
            Array.Copy(_serverIp.GetAddressBytes(), 0, reply, p, 4); p += 4;
            // Option 6: DNS servers
            reply[p++] = 6; reply[p++] = (byte)(4 * _dnsServers.Length);
            foreach (var dns in _dnsServers) { Array.Copy(dns.GetAddressBytes(), 0, reply, p, 4); p += 4; }
            // End
            reply[p++] = 255;

            // The reply is broadcast to port 68 rather than sent to yiaddr, since the client has
            // not configured that address yet.
            _socket.SendTo(reply, 0, p, SocketFlags.None,
                new IPEndPoint(IPAddress.Broadcast, ClientPort));
        }
    }
}
