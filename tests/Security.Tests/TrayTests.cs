/*
 * Tests tray-side parts. DetectionWatcher tails the quarantine log and raises Threat events.
 * SciterBridgeDispatch routes a method name plus a JSON-array argument string to RtBridge.
 * TierChangeWatcher reports and clears a tier-change marker file. The Quarantined helper wipes the
 * shared data folder and quarantines one temp file, so the log starts with exactly one record.
 * Watchers are disposed through using blocks, so none keeps polling into the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrateLin.Engine;
using BrateLin.Tray;
using MisaTro.AntiMalware.Sciter;
using Xunit;

namespace Security.Tests
{
    [Collection("dns")]
    public class TrayTests
    {
        private static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRATELIN");
        /// <summary>
        /// The quarantine folder and its JSONL log are the watcher's only input.
        /// </summary>
        private static readonly string QDir = Path.Combine(Data, "quarantine");
        private static readonly string QLog = Path.Combine(QDir, "quarantine_log.jsonl");

        /// <summary>A fresh data folder and a quarantined file; returns the quarantine store.</summary>
        private static Quarantine Quarantined(out string file)
        {
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
            // The temp file sits outside the data folder, so it survives the wipe at the start of
            // the next Quarantined call.
            file = Path.Combine(Path.GetTempPath(), "sec-tray-" + Guid.NewGuid().ToString("N") + ".exe");
            File.WriteAllText(file, "EVIL_PAYLOAD");
            var q = new Quarantine(QDir);
            string result;
            // The category and killed-process text are passed so the watcher's event arguments can
            // be checked against them.
            q.Apply(new ScanResult { FilePath = file, Verdict = ScanVerdict.Infected, MalwareName = "Trojan.Test.A", Category = "trojan" }, "quarantine", "realtime", out result, "evil.exe (pid 7)");
            return q;
        }

        private static DetectionWatcher Watch(List<string> seen)
        {
            var w = new DetectionWatcher(QLog);
            // Six of the eight event arguments are joined with "|"; id and preview are dropped.
            // The list is locked here and wherever the test reads it, because events arrive while
            // the test polls.
            w.Threat += (malware, original, source, status, id, killed, category, preview) => { lock (seen) seen.Add(malware + "|" + original + "|" + source + "|" + status + "|" + killed + "|" + category); };
            w.Start();
            return w;
        }

        [Fact]
        public void Detection_watcher_raises_a_threat_for_a_new_quarantine_record_and_none_for_a_restore()
        {
            // The log does not exist when the watcher starts, so the first quarantine record is
            // new to it and is reported.
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
            var seen = new List<string>();
            using (Watch(seen))
            {
                string file;
                var q = Quarantined(out file);
                Assert.True(Run.Until(() => { lock (seen) return seen.Count == 1; }));
                Assert.Equal("Trojan.Test.A|" + file + "|realtime|quarantined|evil.exe (pid 7)|trojan", seen[0]);
                string msg;
                q.Restore(q.GetItems().Single(), BrateLinSettings.Load(), out msg);
                Assert.Contains("\"status\":\"restored\"", File.ReadAllText(QLog));
                // Waits long enough for the watcher to poll again. Only then does the count check
                // show that the "restored" record raised no Threat.
                System.Threading.Thread.Sleep(2500);
                Assert.Single(seen);
            }
        }

        [Fact]
        public void Detection_watcher_resumes_at_its_saved_position_and_never_repeats_a_detection_after_a_restart()
        {
            string a, b;
            // This record is written before the watcher starts. It is not reported, which is why
            // the count reaches 1 only after Old.A.
            var q = Quarantined(out a);
            var seen = new List<string>();
            using (Watch(seen))
            {
                // A first start begins at the end of the log: only what comes next counts.
                File.AppendAllText(QLog, "{\"id\":\"1\",\"malware\":\"Old.A\",\"original\":\"/x/a\",\"status\":\"quarantined\"}\n");
                Assert.True(Run.Until(() => { lock (seen) return seen.Count == 1; }));
            }
            // Logged while the tray was down: reported on the next start.
            File.AppendAllText(QLog, "{\"id\":\"2\",\"malware\":\"New.B\",\"original\":\"/x/b\",\"status\":\"review\"}\n");
            using (Watch(seen))
            {
                Assert.True(Run.Until(() => { lock (seen) return seen.Count == 2; }));
                // The record has no source field, yet it is reported as "realtime". A "review"
                // status counts as a threat too.
                Assert.StartsWith("New.B|/x/b|realtime|review", seen[1]);
                // A rotated log is read again from its start, but nothing already shown comes back.
                File.WriteAllText(QLog, "{\"id\":\"1\",\"malware\":\"Old.A\",\"original\":\"/x/a\",\"status\":\"quarantined\"}\n");
                System.Threading.Thread.Sleep(2500);
                Assert.Equal(2, seen.Count);
            }
        }

        [Fact]
        public void Bridge_calls_allow_a_blocked_site_list_the_history_and_restore_a_quarantined_file()
        {
            string file;
            var q = Quarantined(out file);
            var dispatch = new SciterBridgeDispatch(new RtBridge(q, null));
            Assert.Equal("", dispatch.Invoke("WebProtectAllow", "[\"https://www.Shop.test/cart\"]"));
            Assert.Equal("shop.test", File.ReadAllText(Path.Combine(Data, "WebProtect", "blocklists", "allowlist.txt")).Trim());
            Assert.True(File.Exists(Path.Combine(Data, "WebProtect", "reload.flag")));

            string history = dispatch.Invoke("GetHistory", null);
            string id = q.GetItems().Single().Id;
            // History entries carry only the file name, not its full path, along with the record
            // id used for restores.
            Assert.Contains("{\"id\":\"" + id + "\",\"file\":\"" + Path.GetFileName(file) + "\",\"threat\":\"Trojan.Test.A\",\"category\":\"trojan\",\"source\":\"realtime\"", history);
            Assert.False(File.Exists(file));
            // The ids go inside one JSON string. The trailing newline escape is accepted and still
            // restores the item.
            dispatch.Invoke("RestoreMany", "[\"" + id + "\\n\"]");
            Assert.Equal("EVIL_PAYLOAD", File.ReadAllText(file));
            Assert.Empty(q.GetItems());
        }

        [Fact]
        public void Ask_answer_ignore_restores_without_an_exclusion_and_allow_restores_and_excludes()
        {
            string file, result;
            var q = Quarantined(out file);
            var dispatch = new SciterBridgeDispatch(new RtBridge(q, null));
            // "ignore" restores the file without adding an exclusion. "allow" restores it and
            // excludes the path, as the saved settings show.
            dispatch.Invoke("Apply", "[\"" + q.GetItems().Single().Id + "\",\"ignore\"]");
            Assert.Equal("EVIL_PAYLOAD", File.ReadAllText(file));
            Assert.False(BrateLinSettings.Load().IsExcluded(file));

            // The file is quarantined again because the "ignore" answer above had already restored
            // it.
            q.Apply(new ScanResult { FilePath = file, Verdict = ScanVerdict.Infected, MalwareName = "Trojan.Test.A", Category = "trojan" }, "quarantine", "realtime", out result, null);
            dispatch.Invoke("Apply", "[\"" + q.GetItems().Single().Id + "\",\"allow\"]");
            Assert.Equal("EVIL_PAYLOAD", File.ReadAllText(file));
            Assert.True(BrateLinSettings.Load().IsExcluded(file));
        }

        [Fact]
        public void Dispatcher_picks_the_overload_by_argument_count_converts_numbers_and_fills_optional_parameters()
        {
            var bridge = new RtBridge(null, null);
            var calls = new List<string>();
            bridge.OnResizeTo = (w, h) => calls.Add(w + "x" + h);
            bridge.OnOpenActivity = ids => calls.Add("ids=" + ids);
            var dispatch = new SciterBridgeDispatch(bridge);
            // The 160.0 number is converted to an integer, which is why the callback prints
            // "452x160".
            dispatch.Invoke("ResizeTo", "[452, 160.0]");
            // The method name is matched regardless of case. The missing optional argument leaves
            // ids empty or null, which prints as "ids=" either way.
            dispatch.Invoke("openActivity", "[]");
            dispatch.Invoke("OpenActivity", "[\"a,b\"]");
            Assert.Equal(new[] { "452x160", "ids=", "ids=a,b" }, calls);
            // GetUsbScanState() finds the drive being scanned; GetUsbScanState(string) takes it.
            Directory.CreateDirectory(Data);
            string state = "{\"status\":\"scanning\",\"started\":\"2026-01-01T00:00:00Z\"}";
            // The state file is named after the drive letter, so both lookups below resolve to E.
            File.WriteAllText(Path.Combine(Data, "usb-scan-state-E.json"), state);
            Assert.Equal(state, dispatch.Invoke("GetUsbScanState", null));
            // After JSON unescaping the argument is "e:\". A lower-case letter with a trailing
            // backslash still maps to drive E. F has no state file and yields "".
            Assert.Equal(state, dispatch.Invoke("GetUsbScanState", "[\"e:\\\\\"]"));
            Assert.Equal("", dispatch.Invoke("GetUsbScanState", "[\"F:\"]"));
            // Methods not exposed by the bridge, and argument counts no overload takes, both throw
            // MissingMethodException.
            Assert.Throws<MissingMethodException>(() => dispatch.Invoke("ToString", "[]"));
            Assert.Throws<MissingMethodException>(() => dispatch.Invoke("ResizeTo", "[1, 2, 3]"));
        }

        [Fact]
        public void Tier_change_marker_raises_the_banner_and_is_acknowledged()
        {
            Directory.CreateDirectory(Data);
            string marker = Path.Combine(Data, "tier-change.marker");
            // The marker in the form LicenseManager.ApplyKey writes after a key changes the tier.
            File.WriteAllText(marker, "{\"fromTier\":0,\"toTier\":3,\"fromName\":\"Free\",\"toName\":\"Pro \\\"Plus\\\"\",\"whenUtc\":\"2026-12-18T00:00:00Z\"}");
            var changes = new System.Collections.Concurrent.ConcurrentQueue<string>();
            using (var tier = new TierChangeWatcher())
            {
                tier.Changed += (from, to) => changes.Enqueue(from + " -> " + to);
                tier.Start();
                // The watcher deletes the marker once it has reported it, so the marker's
                // disappearance is the acknowledgement being waited for.
                Assert.True(Run.Until(() => !File.Exists(marker)));
            }
            Assert.Equal(new[] { "Free -> Pro \"Plus\"" }, changes.ToArray());
        }
    }
}
