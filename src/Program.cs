/*
 * Takes the host's public IP, the LAN interface index and optional DNS servers from the arguments.
 * It starts the NAT and then the DHCP server, waits for Enter on the console, and stops them in
 * reverse order.
 */
using System;
using System.Linq;
using System.Net;

namespace AlroLin_Wifi_sharing_to_LAN {
    // Console start: shares the host's connection with the LAN until Enter.
    public static class Program {
        public static void Main(string[] args) {
            // With fewer than two arguments only the usage line is printed; nothing is created or
            // started.
            if (args.Length < 2) {
                Console.WriteLine("Usage: AlroLin_Wifi_sharing_to_LAN <host public IP> <LAN interface index> [DNS server ...]");
                return;
            }
            Action<string> log = line => Console.WriteLine(line);
            var nat = new WinDivertNat(IPAddress.Parse(args[0]).GetAddressBytes(), log);
            // 192.168.137.1/24 is the host's address on the shared subnet.
            var dhcp = new DhcpServer(IPAddress.Parse("192.168.137.1"), IPAddress.Parse("255.255.255.0"),
                                      args.Skip(2).Select(IPAddress.Parse).ToArray(), int.Parse(args[1]), log);
            nat.Start();
            dhcp.Start();
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            dhcp.Stop();
            nat.Stop();
        }
    }
}
