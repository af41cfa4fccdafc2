/*
 * Does source NAT in user mode for hosts on 192.168.137.x using the WinDivert driver. Start opens
 * two handles, each read by its own background thread. On the forward handle, HandleOutbound sets
 * the source to the host's public IP and, for TCP, UDP and ICMP echo, swaps the port or ID for one
 * from Allocate. On the network handle, HandleInbound looks up inbound packets to that IP and maps
 * them back to the client, or passes them through unchanged. Both threads share the mapping tables
 * under one lock and reinject rewritten packets through the network handle after recalculating
 * checksums.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace AlroLin_Wifi_sharing_to_LAN {
    // A user-mode L3 NAT built on WinDivert.
    //
    //   FORWARD layer sees packets from the client subnet (192.168.137.x)
    //   headed elsewhere. They are rewritten: src client:P → host.public:X,
    //   remembering (proto,X) = (client, P).
    //
    //   NETWORK layer sees inbound packets to host.public on the NAT port
    //   range. Matching ones are rewritten dst host.public:X → client:P and
    //   reinjected; everything else is passed through unchanged.
    public class WinDivertNat {
        private const int LAYER_NETWORK = 0;
        private const int LAYER_NETWORK_FORWARD = 1;

        /// <summary>
        /// Public ports and ICMP IDs handed out by Allocate span both ends inclusive, giving 10001
        /// values before any is reused.
        /// </summary>
        private const ushort PortMin = 50000;
        private const ushort PortMax = 60000;

        [DllImport("WinDivert.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr WinDivertOpen(string filter, int layer, short priority, ulong flags);

        [DllImport("WinDivert.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool WinDivertRecv(IntPtr handle, byte[] pPacket, uint packetLen, out uint recvLen, ref WinDivertAddress addr);

        [DllImport("WinDivert.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool WinDivertSend(IntPtr handle, byte[] pPacket, uint packetLen, out uint sendLen, ref WinDivertAddress addr);

        [DllImport("WinDivert.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool WinDivertClose(IntPtr handle);

        [DllImport("WinDivert.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool WinDivertHelperCalcChecksums(byte[] pPacket, uint packetLen, ref WinDivertAddress addr, ulong flags);

        /// <summary>
        /// Sequential layout lets this struct be passed by ref to the native calls. This class
        /// reads or writes only Flags, and only through Outbound.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinDivertAddress {
            public long Timestamp;
            public uint Flags;   // bit 17 = outbound
            public uint Reserved2;
            public uint IfIdx, SubIfIdx;
            public uint p0, p1, p2, p3, p4, p5, p6, p7, p8, p9, p10, p11, p12, p13;
            public bool Outbound {
                get { return (Flags >> 17 & 1) != 0; }
                set { Flags = value ? (Flags | (1u << 17)) : (Flags & ~(1u << 17)); }
            }
        }

        private IntPtr _hFwd = IntPtr.Zero;
        private IntPtr _hNet = IntPtr.Zero;
        private readonly byte[] _hostPubIp;
        private readonly uint _hostPubIpVal;
        private readonly Action<string> _log;
        /// <summary>
        /// Both loop threads reinject through _hNet, so checksum calculation and the send are done
        /// under this lock.
        /// </summary>
        private readonly object _sendLock = new object();

        /// <summary>
        /// _fwd maps a client flow key to its public port, and _rev maps a protocol-and-port key
        /// back to the client. Allocate keeps the two tables inverse to each other, and every
        /// access to either locks _fwd. _next is shared by TCP, UDP and ICMP.
        /// </summary>
        private readonly Dictionary<string, ushort> _fwd = new Dictionary<string, ushort>();
        private readonly Dictionary<int, NatEntry> _rev = new Dictionary<int, NatEntry>();
        private int _next = PortMin;
        private Thread _tFwd, _tNet;
        private volatile bool _running;
        // Diagnostics: packet counters reported in the log.
        private long _outCount, _inCount, _unmatched;

        public WinDivertNat(byte[] hostPublicIp, Action<string> log) {
            _hostPubIp = hostPublicIp;
            _hostPubIpVal = ((uint)hostPublicIp[0] << 24) | ((uint)hostPublicIp[1] << 16) | ((uint)hostPublicIp[2] << 8) | hostPublicIp[3];
            _log = log;
        }

        public void Start() {
            string hostIpStr = $"{_hostPubIp[0]}.{_hostPubIp[1]}.{_hostPubIp[2]}.{_hostPubIp[3]}";
            // FORWARD layer: packets from the client subnet to anywhere outside it.
            string fwdFilter = "ip and ip.SrcAddr >= 192.168.137.1 and ip.SrcAddr <= 192.168.137.254 and (ip.DstAddr < 192.168.137.0 or ip.DstAddr > 192.168.137.255)";
            // NETWORK layer: inbound to host.public on our port range; we'll
            // just check ports in the callback, filter is coarse.
            string netFilter = $"inbound and ip and ip.DstAddr == {hostIpStr} and (" +
                               $"(tcp.DstPort >= {PortMin} and tcp.DstPort <= {PortMax}) or " +
                               $"(udp.DstPort >= {PortMin} and udp.DstPort <= {PortMax}) or icmp)";

            _hFwd = WinDivertOpen(fwdFilter, LAYER_NETWORK_FORWARD, 0, 0);
            if (Bad(_hFwd)) throw new Exception("WinDivertOpen(FORWARD) failed, error " + Marshal.GetLastWin32Error() + ". Ensure WinDivert.dll + WinDivert64.sys are next to the .exe and you run as admin (x64 build).");
            _hNet = WinDivertOpen(netFilter, LAYER_NETWORK, 0, 0);
            if (Bad(_hNet)) {
                WinDivertClose(_hFwd);
                throw new Exception("WinDivertOpen(NETWORK) failed, error " + Marshal.GetLastWin32Error());
            }

            _running = true;
            _tFwd = new Thread(() => Loop(_hFwd, true)) { IsBackground = true, Name = "WinDivertNat-fwd" };
            _tNet = new Thread(() => Loop(_hNet, false)) { IsBackground = true, Name = "WinDivertNat-net" };
            _tFwd.Start(); _tNet.Start();
            _log?.Invoke($"WinDivert NAT started (host public IP {hostIpStr}, ports {PortMin}-{PortMax}).");
        }

        public void Stop() {
            // Closing the handles makes any pending WinDivertRecv fail. Because _running is
            // already false, each Loop then returns instead of retrying.
            _running = false;
            try { if (_hFwd != IntPtr.Zero) WinDivertClose(_hFwd); } catch { }
            try { if (_hNet != IntPtr.Zero) WinDivertClose(_hNet); } catch { }
            _hFwd = _hNet = IntPtr.Zero;
            try { _tFwd?.Join(1500); } catch { }
            try { _tNet?.Join(1500); } catch { }
            _log?.Invoke($"WinDivert NAT stopped (out={_outCount}, in={_inCount}, unmatched={_unmatched}).");
        }

        private static bool Bad(IntPtr h) { return h == IntPtr.Zero || h == new IntPtr(-1); }

        /// <summary>
        /// Each thread owns its buffer and address record. A received packet's record is handed
        /// back unchanged on pass-through, so it is reinjected in the direction it was captured.
        /// </summary>
        private void Loop(IntPtr handle, bool isForward) {
            byte[] buffer = new byte[65535];
            WinDivertAddress addr = new WinDivertAddress();
            while (_running) {
                uint recv;
                bool ok = WinDivertRecv(handle, buffer, (uint)buffer.Length, out recv, ref addr);
                if (!ok) { if (!_running) return; continue; }
                try {
                    // A forward packet that HandleOutbound rejects, or that throws, is not sent
                    // again, so it is dropped.
                    if (isForward) HandleOutbound(buffer, (int)recv);
                    else HandleInbound(buffer, (int)recv, handle, ref addr);
                } catch {
                    // If anything blew up on the inbound path, pass the packet through
                    // rather than let it get lost.
                    if (!isForward) {
                        try {
                            uint sent;
                            WinDivertSend(handle, buffer, recv, out sent, ref addr);
                        } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// The header length is the low nibble of byte 0 times four; for example, 0x45 gives 20
        /// bytes, which locates the port fields or the ICMP header. The source address is always
        /// replaced. A port or echo ID is remapped only for TCP, UDP and echo requests, so other
        /// traffic cannot be matched back inbound.
        /// </summary>
        private void HandleOutbound(byte[] p, int len) {
            if (len < 20) return;
            if ((p[0] >> 4) != 4) return;
            int ihl = (p[0] & 0xF) * 4;
            byte proto = p[9];
            uint srcIp = ReadIp(p, 12);

            if (proto == 6 || proto == 17) {
                ushort srcPort = ReadU16(p, ihl);
                ushort assigned = Allocate(proto, srcIp, srcPort);
                WriteIp(p, 12, _hostPubIp);
                WriteU16(p, ihl, assigned);
            } else if (proto == 1) { // ICMP echo request: rewrite ID
                // Type 8 is an echo request. The identifier at offset 4 of the ICMP header stands
                // in for a port, so the echo reply can be mapped back.
                if (p[ihl] == 8) {
                    ushort id = ReadU16(p, ihl + 4);
                    ushort assigned = Allocate(proto, srcIp, id);
                    WriteIp(p, 12, _hostPubIp);
                    WriteU16(p, ihl + 4, assigned);
                } else WriteIp(p, 12, _hostPubIp);
            } else WriteIp(p, 12, _hostPubIp);

            long n = Interlocked.Increment(ref _outCount);
            if (n == 1 || n % 100 == 0) _log?.Invoke($"WinDivert: client→net packets NAT'd = {n}");
            // Checksums are stale at this point; SendLocalOutbound recalculates them after the
            // rewrite.
            SendLocalOutbound(p, len);
        }

        private void HandleInbound(byte[] p, int len, IntPtr handle, ref WinDivertAddress addr) {
            // Packets that are too short or not IPv4 are reinjected as captured, so the host's own
            // traffic still flows.
            if (len < 20) { PassThrough(handle, p, len, ref addr); return; }
            if ((p[0] >> 4) != 4) { PassThrough(handle, p, len, ref addr); return; }
            int ihl = (p[0] & 0xF) * 4;
            byte proto = p[9];
            NatEntry match = null;

            if (proto == 6 || proto == 17) {
                ushort dstPort = ReadU16(p, ihl + 2);
                if (TryLookup(proto, dstPort, out match)) {
                    WriteIp(p, 16, IpBytes(match.ClientIp));
                    WriteU16(p, ihl + 2, match.ClientPort);
                }
            } else if (proto == 1) {
                if (p[ihl] == 0) { // Echo reply → rewrite ID
                    ushort id = ReadU16(p, ihl + 4);
                    if (TryLookup(proto, id, out match)) {
                        WriteIp(p, 16, IpBytes(match.ClientIp));
                        WriteU16(p, ihl + 4, match.ClientPort);
                    }
                }
            }

            if (match != null) {
                // Log the first packet and every 100th.
                long n = Interlocked.Increment(ref _inCount);
                if (n == 1 || n % 100 == 0) _log?.Invoke($"WinDivert: net→client packets NAT'd = {n}");
                SendLocalOutbound(p, len);
            } else {
                // Not for us — put it back on the wire exactly as it arrived.
                Interlocked.Increment(ref _unmatched);
                PassThrough(handle, p, len, ref addr);
            }
        }

        private void SendLocalOutbound(byte[] p, int len) {
            // Reinject on NETWORK layer with direction outbound so the kernel
            // routes it onward.
            WinDivertAddress addr = new WinDivertAddress();
            addr.Outbound = true;
            lock (_sendLock) {
                // Checksums are recalculated because the IP, TCP and UDP checksums cover the
                // address and port fields that were just rewritten.
                WinDivertHelperCalcChecksums(p, (uint)len, ref addr, 0);
                uint dummy;
                WinDivertSend(_hNet, p, (uint)len, out dummy, ref addr);
            }
        }

        private void PassThrough(IntPtr handle, byte[] p, int len, ref WinDivertAddress addr) {
            uint dummy;
            WinDivertSend(handle, p, (uint)len, out dummy, ref addr);
        }

        // ---- allocation ----

        private ushort Allocate(byte proto, uint clientIp, ushort clientPort) {
            // A known flow keeps its public port. A new flow takes _next, which then advances and
            // wraps from 60000 back to 50000. If that port still maps to an older flow of the same
            // protocol, the older flow's _fwd entry is removed, and its next packet gets a fresh
            // port.
            string fk = FwdKey(proto, clientIp, clientPort);
            lock (_fwd) {
                ushort existing;
                if (_fwd.TryGetValue(fk, out existing)) return existing;
                ushort p = (ushort)_next;
                _next++;
                if (_next > PortMax) _next = PortMin;
                // A port used again is taken from the flow that held it.
                NatEntry old;
                if (_rev.TryGetValue(Key(proto, p), out old)) _fwd.Remove(FwdKey(proto, old.ClientIp, old.ClientPort));
                _fwd[fk] = p;
                _rev[Key(proto, p)] = new NatEntry { ClientIp = clientIp, ClientPort = clientPort };
                return p;
            }
        }

        private bool TryLookup(byte proto, ushort port, out NatEntry entry) {
            lock (_fwd) return _rev.TryGetValue(Key(proto, port), out entry);
        }

        /// <summary>
        /// Puts the protocol above the 16-bit port, so the same number under different protocols
        /// gives distinct keys. For example, UDP (17) port 50000 gives 17*65536+50000 = 1164112.
        /// </summary>
        private static int Key(byte proto, ushort port) { return (proto << 16) | port; }
        private static string FwdKey(byte proto, uint clientIp, ushort clientPort) { return $"{proto}:{clientIp}:{clientPort}"; }
        /// <summary>
        /// These helpers read and write in big-endian order, the order used in packet headers.
        /// </summary>
        private static uint ReadIp(byte[] b, int off) { return ((uint)b[off] << 24) | ((uint)b[off + 1] << 16) | ((uint)b[off + 2] << 8) | b[off + 3]; }
        private static void WriteIp(byte[] b, int off, byte[] ip) { b[off] = ip[0]; b[off + 1] = ip[1]; b[off + 2] = ip[2]; b[off + 3] = ip[3]; }
        private static byte[] IpBytes(uint ip) { return new byte[] { (byte)(ip >> 24), (byte)(ip >> 16), (byte)(ip >> 8), (byte)ip }; }
        private static ushort ReadU16(byte[] b, int off) { return (ushort)((b[off] << 8) | b[off + 1]); }
        private static void WriteU16(byte[] b, int off, ushort v) { b[off] = (byte)(v >> 8); b[off + 1] = (byte)v; }

        private class NatEntry {
            public uint ClientIp;
            public ushort ClientPort;
        }
    }
}
