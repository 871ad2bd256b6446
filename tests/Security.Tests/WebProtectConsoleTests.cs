/*
 * Tests the web protection DNS filter. The ConsoleFilter fixture starts the filter once for the
 * whole class from a config and block lists in Run.Dir, and it collects the filter's output lines.
 * Tests query it through the Dns helper, where rcode 3 (NXDOMAIN) marks a blocked name. Separate
 * classes check the encrypted category pack built by --pack and verified by --verify-pack. Another
 * class checks that --reset-dns restores adapter DNS settings recorded in the NETSH_STATE file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BrateLin.WebProtect;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    /// <summary>The console filter (no arguments) started from its own config.json, lists and allowlist.</summary>
    public sealed class ConsoleFilter : IDisposable
    {
        /// <summary>
        /// The filter process runs until Dispose. Its output is collected asynchronously into Out,
        /// which is read only through Text under a lock.
        /// </summary>
        public readonly Process P;
        public readonly StringBuilder Out = new StringBuilder();

        public ConsoleFilter()
        {
            string bl = Path.Combine(Run.Dir, "blocklists");
            Directory.CreateDirectory(bl);
            // The ads list mixes a comment, a bare domain and a hosts-file line with 0.0.0.0. Both
            // entries count, which is why the console reports "2 domains".
            File.WriteAllText(Path.Combine(bl, "ads.txt"), "# ads\nads.example\n0.0.0.0 tracker.test\n");
            File.WriteAllText(Path.Combine(bl, "malware.txt"), "bad.test\n");
            File.WriteAllText(Path.Combine(bl, "allowlist.txt"), "ok.ads.example\n");
            // Three unique blocked domains follow from this config: two from ads and one from
            // malware. adult is disabled, so its missing file is never read.
            File.WriteAllText(Path.Combine(Run.Dir, "config.json"), "{ \"upstream\": \"127.0.0.2\", \"safeSearch\": true, \"categories\": {"
                + " \"ads\": { \"enabled\": true, \"file\": \"blocklists/ads.txt\" },"
                + " \"malware\": { \"enabled\": true, \"file\": \"blocklists/malware.txt\" },"
                + " \"adult\": { \"enabled\": false, \"file\": \"blocklists/adult.txt\" } } }");
            P = Process.Start(Run.Mono("BrateLinWebProtect.exe", ""));
            P.OutputDataReceived += (s, e) => { lock (Out) Out.AppendLine(e.Data); };
            P.BeginOutputReadLine();
            // Waits up to 100 × 100 ms = 10 s for "[READY]". If it never appears, the fixture
            // carries on and the tests fail on their own checks.
            for (int i = 0; i < 100 && !Text.Contains("[READY]"); i++) Thread.Sleep(100);
        }

        public string Text { get { lock (Out) return Out.ToString(); } }

        /// <summary>
        /// Kill errors are ignored if the filter has already exited. The block list files are left
        /// in Run.Dir; only config.json is removed.
        /// </summary>
        public void Dispose() { try { P.Kill(); P.WaitForExit(); } catch { } File.Delete(Path.Combine(Run.Dir, "config.json")); }
    }

    [Collection("dns")]
    public class WebProtectConsoleTests : IClassFixture<ConsoleFilter>
    {
        private readonly ConsoleFilter _f;
        public WebProtectConsoleTests(ConsoleFilter f) { _f = f; }

        [Fact]
        public void Console_blocks_listed_names_and_forwards_the_rest()
        {
            Assert.Contains("[INIT] ads              2 domains", _f.Text);
            Assert.Contains("[INIT] adult  (disabled)", _f.Text);
            Assert.Contains("[INIT] Total unique blocked domains: 3", _f.Text);
            var blocked = Dns.Udp("www.ads.example");
            Assert.Equal(3, Dns.Rcode(blocked));
            Assert.Equal("192.0.2.10", Dns.LastA(Dns.Udp("good.test")));
            // Output lines arrive asynchronously, so the pause lets the [BLOCKED] line reach Out
            // before it is checked.
            Thread.Sleep(200);
            Assert.Contains("[BLOCKED] [ads       ] www.ads.example", _f.Text);
        }

        [Fact]
        public void Allowlist_wins_over_a_listed_parent_domain()
        {
            Assert.Equal("192.0.2.11", Dns.LastA(Dns.Udp("ok.ads.example")));
            // The hosts-file style line in ads.txt blocks tracker.test just like a bare domain.
            Assert.Equal(3, Dns.Rcode(Dns.Udp("tracker.test")));
        }

        [Fact]
        public void Answer_that_cnames_onto_a_blocked_name_is_nxdomain()
        {
            Assert.Equal(3, Dns.Rcode(Dns.Udp("alias.test")));
        }

        [Fact]
        public void SafeSearch_forces_the_restricted_address_and_empties_AAAA()
        {
            Assert.Equal("216.239.38.120", Dns.LastA(Dns.Udp("www.google.com")));
            // Type 28 is AAAA. SafeSearch answers it with NOERROR and zero answers, rather than
            // NXDOMAIN.
            var aaaa = Dns.Udp("www.google.com", 28);
            Assert.Equal(0, Dns.Rcode(aaaa));
            Assert.Equal(0, Dns.Answers(aaaa));
        }

        [Fact]
        public void Tcp_path_filters_like_udp()
        {
            Assert.Equal(3, Dns.Rcode(Dns.Tcp("bad.test")));
            var ok = Dns.Tcp("good.test");
            Assert.Equal(0x12, ok[0]);
            Assert.Equal("192.0.2.10", Dns.LastA(ok));
            // The retry over TCP after a truncated UDP answer gets the whole record set.
            Assert.NotEqual(0, Dns.Udp("big.test", 16)[2] & 0x02);
            var big = Dns.Tcp("big.test", 16);
            Assert.Equal(0, big[2] & 0x02);
            Assert.Equal(8, Dns.Answers(big));
        }

        [Fact]
        public void Internal_names_go_to_an_ipv6_device_dns_only()
        {
            // fd00::53 is added to loopback; nodad skips duplicate address detection so the
            // address can be used at once. dnsmasq then answers only host.corp.test there.
            Process.Start("ip", "-6 addr add fd00::53/128 dev lo nodad").WaitForExit();
            var dm = Process.Start(new ProcessStartInfo("dnsmasq", "-k --no-resolv --no-hosts --listen-address=fd00::53 --bind-interfaces"
                + " --address=/host.corp.test/192.0.2.77") { UseShellExecute = false });
            // FilteringReady is set directly since no lists are loaded. Names ending in the
            // internal suffix go to the fd00::53 server, which is the only source of 192.0.2.77.
            var proxy = new DnsProxy(new DomainMatcher(), System.Net.IPAddress.Parse("fd00::53")) { FilteringReady = true, InternalSuffixes = new[] { "corp.test" } };
            try
            {
                Thread.Sleep(500);
                // The proxy listens on port 5353, away from the console filter the fixture already
                // started.
                proxy.Start(System.Net.IPAddress.Loopback, 5353);
                Assert.Equal("192.0.2.77", Dns.LastA(Dns.Udp("host.corp.test", 1, 5353)));
            }
            finally { proxy.Stop(); dm.Kill(); }
        }
    }

    public class WebProtectPackTests
    {
        private static string Lists()
        {
            string d = Path.Combine(Path.GetTempPath(), "sec-pack-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(d, "ads.txt"), "ads.example\ntracker.test\n");
            File.WriteAllText(Path.Combine(d, "malware.txt"), "bad.test\n");
            return d;
        }

        [Fact]
        public void Pack_round_trip_loads_only_wanted_categories_and_holds_no_plain_text()
        {
            string d = Lists(), pack = Path.Combine(d, "webdb.tqwd");
            // Empty items in "ads,,malware," are skipped, so the output reports two categories.
            var r = Run.Exe("BrateLinWebProtect.exe", "--pack " + d + " " + pack + " ads,,malware,");
            Assert.Equal(0, r.Item1);
            Assert.Contains("packed 2 categories", r.Item2);
            // The ASCII view of the pack must not contain the domain names as plain text.
            Assert.DoesNotContain("ads.example", Encoding.ASCII.GetString(File.ReadAllBytes(pack)));
            var m = new DomainMatcher();
            // Only the requested category is loaded. Ads names then match nothing, while
            // subdomains of bad.test match malware.
            var loaded = m.LoadEncryptedPack(pack, new[] { "malware" });
            Assert.Equal(new[] { "malware" }, loaded.ToArray());
            Assert.Equal("malware", m.MatchCategory("x.bad.test"));
            Assert.Null(m.MatchCategory("ads.example"));
        }

        [Fact]
        public void Verify_pack_exit_codes_match_mismatch_and_error()
        {
            string d = Lists(), pack = Path.Combine(d, "webdb.tqwd");
            Assert.Equal(0, Run.Exe("BrateLinWebProtect.exe", "--pack " + d + " " + pack + " ads,malware").Item1);
            var ok = Run.Exe("BrateLinWebProtect.exe", "--verify-pack " + d + " " + pack + " ads,malware");
            Assert.Equal(0, ok.Item1);
            Assert.Contains("text total=3  pack total=3  cats=2  MATCH=True", ok.Item2);
            // Verifying against the ads list alone gives a text total of 2 against the pack's 3,
            // which is a mismatch and exit code 2. An unreadable pack gives exit code 1.
            Assert.Equal(2, Run.Exe("BrateLinWebProtect.exe", "--verify-pack " + d + " " + pack + " ads").Item1);
            File.WriteAllText(pack, "garbage");
            Assert.Equal(1, Run.Exe("BrateLinWebProtect.exe", "--verify-pack " + d + " " + pack + " ads").Item1);
        }
    }

    public class WebProtectResetDnsTests
    {
        [Fact]
        public void Reset_dns_restores_the_captured_adapter_dns_and_reverts_doh_policies()
        {
            string state = Path.Combine(Path.GetTempPath(), "sec-netsh-" + Guid.NewGuid().ToString("N"));
            // Each line lists an adapter name, its address, its mode and a comma-separated DNS
            // list, separated by tabs. The dhcp adapter has an empty list and a name containing a
            // space.
            File.WriteAllText(state, "Ethernet\t10.1.1.1\tstatic\t10.9.9.9,10.9.9.8\nWi-Fi 2\t10.2.2.2\tdhcp\t\n");
            string data = Path.Combine(Path.GetTempPath(), "sec-wp-" + Guid.NewGuid().ToString("N"));
            string oldPath = Environment.GetEnvironmentVariable("PATH");
            // Putting the Run.Stubs() folder first on PATH makes its netsh run instead of any
            // other. That netsh reads and writes the NETSH_STATE file.
            Environment.SetEnvironmentVariable("PATH", Run.Stubs() + ":" + oldPath);
            Environment.SetEnvironmentVariable("NETSH_STATE", state);
            try
            {
                DnsSwitch.CaptureUpstream(data, _ => { });
                // The static adapter contributes its listed servers. The dhcp adapter, with no
                // list, contributes the address in its second field.
                Assert.Equal(new[] { "10.9.9.9", "10.9.9.8", "10.2.2.2" }, File.ReadAllLines(Path.Combine(data, "upstream-dns.txt")));
                DnsSwitch.PointAdapters(_ => { });
                DohPolicy.Apply(_ => { });
                // After pointing, every adapter is static and uses only 127.0.0.1.
                Assert.All(File.ReadAllLines(state), l => Assert.EndsWith("static\t127.0.0.1", l));
                // A second capture while pinned keeps the saved DNS.
                DnsSwitch.CaptureUpstream(data, _ => { });

                // PATH and NETSH_STATE are handed to the child process, so --reset-dns edits the
                // same state file.
                var r = Run.Exe("BrateLinWebProtect.exe", "--reset-dns", p => { p.EnvironmentVariables["PATH"] = Run.Stubs() + ":" + oldPath; p.EnvironmentVariables["NETSH_STATE"] = state; });
                Assert.Equal(0, r.Item1);
                // The original lines come back exactly, including the dhcp mode and its empty DNS
                // field.
                Assert.Equal(new[] { "Ethernet\t10.1.1.1\tstatic\t10.9.9.9,10.9.9.8", "Wi-Fi 2\t10.2.2.2\tdhcp\t" }, File.ReadAllLines(state));
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Google\Chrome"))
                    Assert.Null(k == null ? null : k.GetValue("DnsOverHttpsMode"));
            }
            finally
            {
                // PATH is restored for later tests. NETSH_STATE stays set, and the temp state and
                // data folders are left behind.
                Environment.SetEnvironmentVariable("PATH", oldPath);
                string backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRATELIN", "WebProtect", "dns-backup.txt");
                // dns-backup.txt sits in the shared data folder, not in the temp one, so it is
                // removed so that later runs do not start with it present.
                File.Delete(backup);
            }
        }
    }
}
