/*
 * Runs Program.Main in process with console output and input redirected to strings. The input text
 * plays the part of the Enter key, and the printed start and stop lines are checked.
 */
using System;
using System.IO;
using Xunit;

// The tests bind the same ports (UDP 67 and 68, the stand-in's 47000 and 47001): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlroLin_Wifi_sharing_to_LAN.Tests {
    public class ProgramTests {
        private static string Run(string input, params string[] args) {
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            Program.Main(args);
            return output.ToString();
        }

        [Fact]
        public void StartsNatAndDhcpServerAndStopsBothOnEnter() {
            DhcpServerTests.RequirePrivateNamespace();
            // The single newline lets ReadLine return at once, so both services stop right after
            // starting and every NAT counter is still zero.
            string text = Run("\n", "203.0.113.7", "1", "1.1.1.1");
            Assert.Contains("WinDivert NAT started (host public IP 203.0.113.7, ports 50000-60000).", text);
            Assert.Contains("DHCP server started on 192.168.137.1 (pool .100-.200, iface idx 1).", text);
            Assert.Contains("DHCP server stopped.", text);
            Assert.Contains("WinDivert NAT stopped (out=0, in=0, unmatched=0).", text);
        }

        [Fact]
        public void FewerThanTwoArgumentsPrintsUsageOnly() {
            // Main returns after the usage line, before any service is constructed or the input is
            // read.
            string text = Run("", "203.0.113.7");
            Assert.StartsWith("Usage: AlroLin_Wifi_sharing_to_LAN <host public IP> <LAN interface index> [DNS server ...]", text);
            Assert.DoesNotContain("started", text);
        }
    }
}
