using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BrateLin.IpGuard;
using Xunit;

namespace Security.Tests
{
    [Collection("dns")]
    public class IpGuardTests
    {
        /// <summary>
        /// The program's real data folder; every test deletes and recreates it.
        /// </summary>
        private static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRATELIN", "IpGuard");

        private static void Fresh()
        {
            // A recursive delete, so caches, logs and lists left by an earlier test cannot affect
            // the next one.
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
            Directory.CreateDirectory(Data);
        }

        /// <summary>An open connection from this process to ip:9000 (ip put on lo), kept while the test runs.</summary>
        private static TcpClient Connect(string ip, out TcpListener server)
        {
            // Adds the address as a /32 on loopback so a listener can bind it and traffic stays
            // local. The exit code is not checked, so adding an address already present does not
            // stop the test.
            Process.Start("ip", "addr add " + ip + "/32 dev lo").WaitForExit();
            server = new TcpListener(IPAddress.Parse(ip), 9000);
            server.Start();
            var c = new TcpClient(ip, 9000);
            // The accepted server-side socket is dropped; the connection stays open while the
            // returned client does.
            server.AcceptTcpClient();
            return c;
        }

        [Fact]
        public void Check_reports_allowlisted_known_bad_and_a_late_cloud_verdict()
        {
            Fresh();
            // The one known-bad address for this test.
            File.WriteAllText(Path.Combine(Data, "badips.txt"), "203.0.113.4\n");
            var cloud = Run.Cloud(Data, "198.51.100.7 malicious\n");
            try
            {
                // A 10.x private address is allowlisted before any list or cloud lookup.
                Assert.Contains("10.1.2.3 -> ALLOWLISTED", Run.Exe("BrateLinIpGuard.exe", "--check 10.1.2.3").Item2);
                Assert.Contains("203.0.113.4 -> Block", Run.Exe("BrateLinIpGuard.exe", "--check 203.0.113.4").Item2);
                // The IPv4-mapped IPv6 form of a listed address is blocked as well.
                Assert.Contains("::ffff:203.0.113.4 -> Block", Run.Exe("BrateLinIpGuard.exe", "--check ::ffff:203.0.113.4").Item2);
                // The first check of a cloud-listed address prints Unknown at once, and the
                // cloud's answer then shows up as a "late" line in the same run's output.
                var first = Run.Exe("BrateLinIpGuard.exe", "--check 198.51.100.7").Item2;
                Assert.Contains("198.51.100.7 -> Unknown", first);
                Assert.Contains("late: 198.51.100.7 bad=True", first);
                // The verdict cache answers the next run at once.
                Assert.Contains("198.51.100.7 -> Block", Run.Exe("BrateLinIpGuard.exe", "--check 198.51.100.7").Item2);
            }
            finally { cloud.Kill(); }
        }

        [Fact]
        public void Console_blocks_a_live_connection_to_a_known_bad_address_with_a_wfp_filter()
        {
            Fresh();
            File.WriteAllText(Path.Combine(Data, "badips.txt"), "203.0.113.4\n");
            // A unique state-file path per test, so blocks from other runs cannot match.
            string fwp = Path.Combine(Path.GetTempPath(), "sec-fwp-" + Guid.NewGuid().ToString("N"));
            TcpListener server;
            using (Connect("203.0.113.4", out server))
            {
                var psi = Run.Mono("BrateLinIpGuard.exe", "--console");
                psi.EnvironmentVariables["FWP_STATE"] = fwp;
                // Console mode keeps running, so output is read asynchronously. The handler runs
                // on another thread, which is why every access to output takes a lock.
                var p = Process.Start(psi);
                var output = new StringBuilder();
                p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                try
                {
                    Assert.True(Run.Until(() => { lock (output) return output.ToString().Contains("[ipmon] BLOCK 203.0.113.4 (known-bad) <- "); }));
                    // The last filter line written ends with the connect layer and the blocked
                    // address.
                    Assert.EndsWith(" ALE_AUTH_CONNECT_V4 203.0.113.4", File.ReadAllText(fwp).Trim());
                }
                finally { p.Kill(); server.Stop(); }
            }
        }

        [Fact]
        public void Service_blocks_what_the_cloud_calls_bad_and_its_filters_go_on_stop()
        {
            Fresh();
            var cloud = Run.Cloud(Data, "198.51.100.9 malicious\n");
            string fwp = Path.Combine(Path.GetTempPath(), "sec-fwp-" + Guid.NewGuid().ToString("N"));
            TcpListener server;
            using (Connect("198.51.100.9", out server))
            {
                // mono-service starts the exe as a daemon: -l names a lock file that receives the
                // daemon's pid and -d sets its directory. WaitForExit returns when the launcher
                // exits while the daemon keeps running.
                var psi = new ProcessStartInfo("mono-service", "-l:" + fwp + ".lock -d:" + Run.Dir + " BrateLinIpGuard.exe") { UseShellExecute = false };
                psi.EnvironmentVariables["FWP_STATE"] = fwp;
                Process.Start(psi).WaitForExit();
                // Run as a service, the program logs to this file instead of the console.
                string log = Path.Combine(Data, "ipguard.log");
                try
                {
                    Assert.True(Run.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("[ipmon] BLOCK 198.51.100.9 (cloud verdict) <- ")));
                    Assert.Contains("198.51.100.9", File.ReadAllText(fwp));
                    // A plain kill (SIGTERM) to the pid from the lock file makes the service stop.
                    Process.Start("kill", File.ReadAllText(fwp + ".lock").Trim()).WaitForExit();
                    // On stop the service must report removing its one filter and delete the state
                    // file, which the next line checks.
                    Assert.True(Run.Until(() => File.ReadAllText(log).Contains("[stop] stopped; 1 block filter(s) removed")));
                    Assert.False(File.Exists(fwp));
                }
                finally { cloud.Kill(); server.Stop(); }
            }
        }

        [Fact]
        public void Reserved_ranges_and_the_user_allowlist_are_never_checked()
        {
            Fresh();
            File.WriteAllText(Path.Combine(Data, "allowlist.txt"), "# mine\n198.51.100.1\n");
            var rep = new IpReputation(Data, null);
            // Private, shared (100.64/10), link-local, loopback, unspecified and multicast IPv4,
            // plus IPv6 loopback, link-local, unique-local and a mapped private address, all count
            // as allowlisted.
            foreach (var ip in new[] { "10.0.0.1", "172.16.0.1", "192.168.1.1", "100.64.0.1", "169.254.1.1", "127.0.0.1", "0.0.0.0", "224.0.0.1",
                                       "::1", "fe80::1", "fd00::1", "::ffff:192.168.1.1", "198.51.100.1" })
                Assert.True(rep.IsAllowlisted(ip), ip);
            foreach (var ip in new[] { "203.0.113.4", "172.32.0.1", "100.128.0.1", "8.8.8.8", "2001:db8::1", "::ffff:8.8.8.8", "not-an-ip" })
                Assert.False(rep.IsAllowlisted(ip), ip);
        }

        [Fact]
        public void Strict_mode_also_blocks_a_suspicious_verdict()
        {
            Fresh();
            var cloud = Run.Cloud(Data, "198.51.100.8 suspicious\n");
            try
            {
                var rep = new IpReputation(Data, null);
                bool? late = null;
                // An uncached address gives Unknown immediately with strict off; the callback
                // fires once the cloud answers.
                Assert.Equal(IpReputation.Verdict.Unknown, rep.CheckNow("198.51.100.8", false, (ip, bad) => late = bad));
                Assert.True(Run.Until(() => late.HasValue));
                // In non-strict mode a suspicious verdict reaches the callback as not bad.
                Assert.False(late.Value);
                // With the verdict now cached, the same address is Allow when not strict and Block
                // when strict.
                Assert.Equal(IpReputation.Verdict.Allow, rep.CheckNow("198.51.100.8", false, null));
                Assert.Equal(IpReputation.Verdict.Block, rep.CheckNow("198.51.100.8", true, null));
            }
            finally { cloud.Kill(); }
        }
    }
}
