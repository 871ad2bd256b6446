/*
 * Runs the web-protection service end to end against stubbed system commands, then tests the cloud
 * lookup and the blocklist updater on their own. The first test writes config, blocklist and flag
 * files, starts the service through mono-service with a fake netsh state file, and then toggles
 * enabled.flag, reload.flag and web-full.flag. After each change it polls the adapter record, DNS
 * answers and output files until they match. The other two tests call the lookup and updater
 * classes directly against local helper servers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BrateLin.WebProtect;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Putting this class in the "dns" collection with the tray tests stops xUnit from running them
    /// in parallel, because both rewrite flag files in the same Data folder.
    /// </summary>
    [Collection("dns")]
    public class WebProtectServiceTests
    {
        /// <summary>
        /// The folder is machine-wide rather than per run, and the tray test reads it through this
        /// field.
        /// </summary>
        internal static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRATELIN", "WebProtect");
        /// <summary>
        /// The quarantine log sits beside Data under the same parent, so deleting that parent
        /// clears both.
        /// </summary>
        private static readonly string QLog = Path.Combine(Path.GetDirectoryName(Data), "quarantine", "quarantine_log.jsonl");

        /// <summary>
        /// Reads the stub's adapter record so assertions can compare its exact text.
        /// </summary>
        private static string State(string state) { return File.ReadAllText(state); }

        [Fact]
        public void Service_filters_when_enabled_reloads_and_restores_dns_when_disabled()
        {
            // Clearing the parent removes earlier stats, activity and quarantine entries, so the
            // count of one block asserted below starts from nothing.
            if (Directory.Exists(Path.GetDirectoryName(Data))) Directory.Delete(Path.GetDirectoryName(Data), true);
            Directory.CreateDirectory(Path.Combine(Data, "blocklists"));
            File.WriteAllText(Path.Combine(Data, "blocklists", "malware.txt"), "bad.test\n");
            // cloudLookup is false, so only the malware list decides here; later the test expects
            // upstream-dns.txt to hold the adapter's address, not this upstream value.
            File.WriteAllText(Path.Combine(Data, "config.json"), "{ \"upstream\": \"127.0.0.9\", \"safeSearch\": true, \"cloudLookup\": false,"
                + " \"categories\": { \"malware\": { \"enabled\": true, \"file\": \"blocklists/malware.txt\" } } }");
            // Deleting this file later drives the restore path.
            File.WriteAllText(Path.Combine(Data, "enabled.flag"), "");
            // A unique path per run; its ".lock" sibling goes to mono-service, and the finally
            // reads a process id from it.
            string state = Path.Combine(Path.GetTempPath(), "sec-netsh-" + Guid.NewGuid().ToString("N"));
            // The starting adapter record uses DHCP with its own DNS, and every restore check
            // compares the whole file against this same text.
            File.WriteAllText(state, "Ethernet\t127.0.0.2\tdhcp\t\n");
            // The finally kills the service by the id in the lock file, so the WaitForExit here is
            // not what keeps the service running.
            var psi = new ProcessStartInfo("mono-service", "-l:" + state + ".lock -d:" + Run.Dir + " BrateLinWebProtect.exe --service") { UseShellExecute = false };
            // Stub commands come before the real ones on PATH, and NETSH_STATE names the file they
            // work on.
            psi.EnvironmentVariables["PATH"] = Run.Stubs() + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["NETSH_STATE"] = state;
            Process.Start(psi).WaitForExit();
            // The tray's watcher shows what the service signals.
            var blocks = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // blocks collects "category host" for each WebBlock event the watcher raises from the
            // quarantine log.
            var watcher = new BrateLin.Tray.DetectionWatcher(QLog);
            watcher.WebBlock += (cat, host, proc) => blocks.Enqueue(cat + " " + host);
            watcher.Start();
            try
            {
                // Enabled: upstream captured from the adapter, adapter pointed at the filter, blocks logged and signalled.
                Assert.True(Run.Until(() => State(state).Contains("static\t127.0.0.1")));
                Assert.Equal("127.0.0.2", File.ReadAllText(Path.Combine(Data, "upstream-dns.txt")).Trim());
                // RCODE 3 is NXDOMAIN, so a subdomain of a listed domain is blocked too.
                Assert.Equal(3, Dns.Rcode(Dns.Udp("x.bad.test")));
                Assert.Equal("192.0.2.10", Dns.LastA(Dns.Udp("good.test")));
                // Basic edition: no SafeSearch.
                Assert.Equal("192.0.2.99", Dns.LastA(Dns.Udp("www.google.com")));
                // Waits until stats.json shows exactly one block, from x.bad.test, and
                // webstats.json exists, before reading both files.
                Assert.True(Run.Until(() => File.Exists(Path.Combine(Data, "webstats.json")) && File.ReadAllText(Path.Combine(Data, "stats.json")).Contains("\"blocked\":1")));
                Assert.Contains("\"malware\":1", File.ReadAllText(Path.Combine(Data, "webstats.json")));
                Assert.Contains("\"cat\":\"malware\",\"host\":\"x.bad.test\"", File.ReadAllText(Path.Combine(Data, "activity.jsonl")));
                // The quarantine entry names bad.test, the listed domain, while activity.jsonl
                // keeps the full x.bad.test that was queried.
                Assert.Contains("{\"type\":\"web-block\",\"cat\":\"malware\",\"host\":\"bad.test\"", File.ReadAllText(QLog));
                Assert.True(Run.Until(() => blocks.Contains("malware bad.test")));

                // reload.flag rebuilds the filter: the custom list and the full edition's SafeSearch now apply.
                File.WriteAllText(Path.Combine(Data, "blocklists", "blocklist.txt"), "custom.test\n");
                // With web-full.flag present, the rebuild should apply SafeSearch, which the basic
                // check above showed was not applied.
                File.WriteAllText(Path.Combine(Data, "web-full.flag"), "");
                File.WriteAllText(Path.Combine(Data, "reload.flag"), "");
                // The service removes reload.flag once it takes it. Until the rebuilt filter
                // answers, lookups may fail or still resolve, so both count as not yet.
                Assert.True(Run.Until(() => !File.Exists(Path.Combine(Data, "reload.flag"))));
                Assert.True(Run.Until(() => { try { return Dns.Rcode(Dns.Udp("custom.test")) == 3; } catch { return false; } }));
                Assert.Equal("216.239.38.120", Dns.LastA(Dns.Udp("www.google.com")));

                // A rebuild that cannot bind :53 (a plain socket takes it the moment the old filter lets
                // go) puts the adapter's own DNS back until a later tick can bind.
                string grab = Path.Combine(Path.GetTempPath(), "sec-grab53.py");
                // The script retries the bind until the old filter frees port 53, then holds it,
                // so the rebuild cannot bind.
                File.WriteAllText(grab, "import socket, time\nwhile True:\n    s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)\n"
                    + "    try:\n        s.bind(('127.0.0.1', 53)); break\n    except OSError:\n        s.close()\ntime.sleep(60)\n");
                var holder = Run.Python(grab);
                try
                {
                    File.WriteAllText(Path.Combine(Data, "reload.flag"), "");
                    // When the bind fails, the adapter must go back to exactly its original DHCP
                    // record.
                    Assert.True(Run.Until(() => State(state) == "Ethernet\t127.0.0.2\tdhcp\t\n"));
                }
                finally { holder.Kill(); }
                // With the holder killed, a later tick binds and points the adapter at the filter
                // again.
                Assert.True(Run.Until(() => State(state).Contains("static\t127.0.0.1")));

                // Disabled: DNS restored, filtering stops.
                File.Delete(Path.Combine(Data, "enabled.flag"));
                Assert.True(Run.Until(() => State(state) == "Ethernet\t127.0.0.2\tdhcp\t\n"));
                // Success here means a query fails, showing nothing answers at the filter any
                // more.
                Assert.True(Run.Until(() => { try { Dns.Udp("good.test"); return false; } catch { return true; } }));
            }
            finally
            {
                watcher.Dispose();
                // Errors are ignored in case the lock file is missing or the process has already
                // exited.
                try { Process.GetProcessById(int.Parse(File.ReadAllText(state + ".lock").Trim())).Kill(); } catch { }
            }
            // Checked after cleanup, so the log holds the gate message written by the disable
            // step.
            Assert.Contains("[gate] Web Protection not licensed — stopping filtering + restoring DNS", File.ReadAllText(Path.Combine(Data, "service.log")));
        }

        [Fact]
        public void Cloud_verdict_blocks_only_when_strict()
        {
            // Only the folder is needed; the finally removes the cloud-baseurl.txt that points the
            // lookup at the local cloud.
            Directory.CreateDirectory(Data);
            var cloud = Run.Cloud(Data, "phish.test phishing\n127.0.0.3 phishing\n");
            try
            {
                // The constructor's callback does nothing here.
                var lookup = new MisaTroDomainLookup(_ => { });
                Assert.Null(lookup.CheckBlock("a.phish.test", false));
                // The verdict for a.phish.test comes from its listed parent phish.test, and only
                // when the second argument is true.
                Assert.Equal("phishing", lookup.CheckBlock("a.phish.test", true));
                Assert.Null(lookup.CheckBlock("good.test", true));
                // The expected result is null even though the cloud lists this address as
                // phishing.
                Assert.Null(lookup.CheckBlock("127.0.0.3", true));   // the cloud's own host is never asked about
                cloud.Kill(); cloud.WaitForExit();
                // Cached verdicts stay; a name the cloud never answered gets none.
                Assert.Equal("phishing", lookup.CheckBlock("a.phish.test", true));
                Assert.Null(lookup.CheckBlock("other.test", true));
            }
            finally { try { cloud.Kill(); } catch { } File.Delete(Path.Combine(Data, "cloud-baseurl.txt")); }
        }

        [Fact]
        public void Updater_swaps_in_a_list_whose_hash_matches_and_keeps_the_old_one_on_mismatch()
        {
            // The data folder is private to this run, so the shared Data folder is left alone.
            string data = Path.Combine(Path.GetTempPath(), "sec-upd-" + Guid.NewGuid().ToString("N")), srv = data + "-srv";
            Directory.CreateDirectory(Path.Combine(data, "blocklists")); Directory.CreateDirectory(srv);
            File.WriteAllText(Path.Combine(data, "enabled.flag"), "");
            File.WriteAllText(Path.Combine(data, "blocklists", "malware.txt"), "bad.test\n");
            File.WriteAllText(Path.Combine(data, "blocklists", "ads.txt"), "ads.example\n");
            File.WriteAllText(Path.Combine(srv, "malware.txt"), "bad.test\nworse.test\n");
            File.WriteAllText(Path.Combine(srv, "ads.txt"), "changed.test\n");
            string sha;
            using (var h = System.Security.Cryptography.SHA256.Create())
                sha = string.Concat(h.ComputeHash(File.ReadAllBytes(Path.Combine(srv, "malware.txt"))).Select(b => b.ToString("x2")));
            // Only malware gets the real hash of its served file, so only malware should be
            // swapped in.
            File.WriteAllText(Path.Combine(srv, "manifest.json"), "{\"version\":\"7\",\"malware\":{\"sha256\":\"" + sha + "\"},\"ads\":{\"sha256\":\"" + new string('0', 64) + "\"}}");
            File.WriteAllText(Path.Combine(data, "webprotect-baseurl.txt"), "http://127.0.0.4:18081\n");
            var http = Run.Python("-m http.server 18081 --bind 127.0.0.4 --directory " + srv);
            try
            {
                // The reload.flag poll waits until the updater has finished and signalled the
                // service.
                new BlockListUpdater(data, _ => { }).CheckNow();
                Assert.True(Run.Until(() => File.Exists(Path.Combine(data, "reload.flag"))));
                Assert.Equal("bad.test\nworse.test\n", File.ReadAllText(Path.Combine(data, "blocklists", "malware.txt")));
                // The ads hash did not match, so the old local list stays.
                Assert.Equal("ads.example\n", File.ReadAllText(Path.Combine(data, "blocklists", "ads.txt")));
                Assert.Equal("7", File.ReadAllText(Path.Combine(data, "blocklists-version.txt")));
            }
            finally { http.Kill(); }
        }
    }
}
