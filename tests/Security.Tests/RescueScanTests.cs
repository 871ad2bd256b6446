/*
 * Drives the rescue scanner executable through each of its stages (folders, running processes,
 * registry, kernel drivers, memory), then tests the Quarantine store and the scanner's menu parser
 * directly. Every test begins with Fresh, which wipes the shared data folder and writes the
 * signature database, so counts and the last lines of the JSONL logs reflect only the current
 * test. Results are read from the scanner's exit code and printed text, and from the quarantine
 * log, scan history and detections log under the data folder. Registry values, services and child
 * processes the tests create are removed in finally blocks, so a failed assertion does not leave
 * them behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BrateLin.Engine;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another; the tray and web protection classes use
    /// the same name, since they all reset the same data folder.
    /// </summary>
    [Collection("dns")]
    public class RescueScanTests
    {
        /// <summary>
        /// Root of all scanner state. Fresh deletes it recursively, so settings, the quarantine
        /// vault and logs from earlier tests do not survive into the next one.
        /// </summary>
        private static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRATELIN");
        /// <summary>
        /// One record per line, tab-separated as name, hex signature, category. The folder test
        /// shows a trojan-category hit being quarantined and the virus-category W32.Sality.AE hit
        /// being cured in place.
        /// </summary>
        private const string Db = "Trojan.Test.A\t4556494c5f5041594c4f4144\ttrojan\nW32.Sality.AE\t53414c4954595f4d41524b\tvirus\n";

        /// <summary>A fresh data folder with the stand-in database; returns a scratch folder.</summary>
        private static string Fresh(bool db = true)
        {
            // The wipe must come first. Otherwise "Threats: 3" and the Last() history line could
            // include results left by an earlier run.
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
            Directory.CreateDirectory(Path.Combine(Data, "engine"));
            // With db false the engine folder stays empty, which is how the no-database test
            // reaches exit code 2.
            if (db) File.WriteAllText(Path.Combine(Data, "engine", "tiq.db"), Db);
            // The Guid "N" format gives 32 hex digits without dashes, so each call gets its own
            // scratch folder. The folder is never removed afterwards.
            string d = Path.Combine(Path.GetTempPath(), "sec-rescue-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Item1 is the scanner's exit code and Item2 its printed output. Arguments are joined into
        /// one string, so the paths passed in contain no spaces.
        /// </summary>
        private static Tuple<int, string> Scan(string args) { return Run.Exe("tqrpscan.exe", args); }
        /// <summary>
        /// Reads the whole quarantine log on every access, so it includes every record written up
        /// to that point.
        /// </summary>
        private static string QLog { get { return File.ReadAllText(Path.Combine(Data, "quarantine", "quarantine_log.jsonl")); } }

        [Fact]
        public void Folder_stage_leaves_clean_files_quarantines_infected_and_cures_file_infectors()
        {
            string d = Fresh();
            File.WriteAllText(Path.Combine(d, "clean.txt"), "hello");
            File.WriteAllText(Path.Combine(d, "bad.bin"), "xx EVIL_PAYLOAD yy");
            File.WriteAllText(Path.Combine(d, "host.exe"), "host SALITY_MARK body");
            // A core image's name outside the Windows folder is no system file.
            File.WriteAllText(Path.Combine(d, "svchost.exe"), "EVIL_PAYLOAD");
            // Expected counts traced from the files: 4 scanned; 3 threats (bad.bin, host.exe,
            // svchost.exe); 1 cured (host.exe); 2 quarantined (bad.bin, svchost.exe).
            var r = Scan("--folders " + d);
            Assert.Equal(0, r.Item1);
            Assert.Contains("Done. Scanned 4 file(s). Threats: 3. Cured: 1. Quarantined: 2.", r.Item2);
            // Although named like a core Windows image, this file sits in the scratch folder, so
            // it is quarantined like any other hit.
            Assert.False(File.Exists(Path.Combine(d, "svchost.exe")));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(d, "clean.txt")));
            Assert.False(File.Exists(Path.Combine(d, "bad.bin")));
            // A cure cuts out only the matched bytes. "host SALITY_MARK body" becomes "host
            // body", keeping the spaces on both sides of the marker.
            Assert.Equal("host  body", File.ReadAllText(Path.Combine(d, "host.exe")));
            // Checks the field order of a quarantine record. A folder-stage hit is tagged with
            // source "rescue".
            Assert.Contains("\"malware\":\"Trojan.Test.A\",\"category\":\"trojan\",\"original\":\"" + Path.Combine(d, "bad.bin") + "\",\"source\":\"rescue\",\"status\":\"quarantined\"", QLog);
            // Only the last history line is checked, because it belongs to this run. Fresh removed
            // the earlier lines.
            string history = File.ReadAllLines(Path.Combine(Data, "scan_history.jsonl")).Last();
            Assert.Contains("\"threats\":3", history);
            Assert.Contains("\"action\":\"cured\"", history);
            Assert.Contains("W32.Sality.AE", File.ReadAllText(Path.Combine(Data, "logs", "detections.jsonl")));
        }

        [Fact]
        public void Process_stage_kills_a_running_infected_program_with_its_children_and_quarantines_it()
        {
            string d = Fresh();
            string evil = Path.Combine(d, "evilshell");
            // The copy still runs as bash, but its file bytes end with the signature text, so it
            // counts as infected on disk.
            File.WriteAllBytes(evil, File.ReadAllBytes("/bin/bash").Concat(Encoding.ASCII.GetBytes("EVIL_PAYLOAD")).ToArray());
            Process.Start("chmod", "+x " + evil).WaitForExit();
            // The trailing "; true" keeps bash alive as the parent of sleep instead of replacing
            // itself with it. That gives the kill a child process to take down too.
            var p = Process.Start(evil, "-c \"sleep 300; true\"");
            string child = "";
            // pgrep -P prints the process ids whose parent is bash. The loop waits until sleep has
            // been started, so the scan sees a parent with a child.
            Assert.True(Run.Until(() =>
            {
                var pg = Process.Start(new ProcessStartInfo("pgrep", "-P " + p.Id) { UseShellExecute = false, RedirectStandardOutput = true });
                child = pg.StandardOutput.ReadToEnd().Trim();
                return child.Length > 0;
            }, 5));
            try
            {
                var r = Scan("--process");
                // Running hits are printed as the threat name, two spaces, then the executable
                // path.
                Assert.Contains("THREAT (running): Trojan.Test.A  " + evil, r.Item2);
                Assert.Contains("Processes killed: 1.", r.Item2);
                Assert.True(p.WaitForExit(5000));
                // Gone, or a zombie waiting to be reaped.
                Assert.True(Run.Until(() => { try { return File.ReadAllText("/proc/" + child + "/stat").Contains(") Z "); } catch { return true; } }, 5));
                Assert.False(File.Exists(evil));
            }
            finally { try { p.Kill(); } catch { } Process.Start("kill", child).WaitForExit(); }
        }

        [Fact]
        public void Registry_stage_removes_confirmed_entries_keeps_review_ones_and_scans_autostart_targets()
        {
            string d = Fresh();
            string target = Path.Combine(d, "autorun.exe");
            File.WriteAllText(target, "EVIL_PAYLOAD");
            // This Run value points at a file that does not exist, yet regdb lists it with H. It
            // is removed without any file confirmation.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                k.SetValue("secbad", "/nonexistent/x.exe");
            // This value is not listed in regdb. It is caught only because the autostart stage
            // scans the file it points to, which is then quarantined.
            using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run")) k.SetValue("secauto", target);
            // Listed with M in regdb and pointing to no file. It is expected to stay, as the test
            // name calls it a review entry.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\SecTest\Pup")) k.SetValue("x", "1");
            // An unquoted server command whose folder name holds a space.
            string server = Path.Combine(d, "with space", "srv.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(server));
            File.WriteAllText(server, "EVIL_PAYLOAD");
            // The " -Embedding" argument follows the path with no quotes. The scanner has to take
            // "with space/srv.exe" as one path, not stop at "with".
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\SecTest\Srv")) k.SetValue("cmd", server + " -Embedding");
            // regdb.tqdb is gzip-compressed text. It starts with a "REGDB 1" header line, then
            // tab-separated lines of mark, category, kind and key path, with an optional "|value"
            // suffix. Keys use the HKCU short form.
            using (var gz = new GZipStream(File.Create(Path.Combine(Data, "engine", "regdb.tqdb")), CompressionMode.Compress))
            {
                var b = Encoding.UTF8.GetBytes("REGDB 1\nH\tadware\treg\tHKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run|secbad\nM\tpup\treg\tHKCU\\Software\\SecTest\\Pup\n"
                    + "M\ttrojan\treg\tHKCU\\Software\\SecTest\\Srv|cmd\n");
                gz.Write(b, 0, b.Length);
            }
            try
            {
                var r = Scan("--reg");
                // Output spells out the full hive name, even though regdb uses HKCU.
                Assert.Contains("REGISTRY: HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run|secbad  (adware) — removed", r.Item2);
                Assert.Contains("THREAT (autostart): Trojan.Test.A  " + target, r.Item2);
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.Null(k.GetValue("secbad"));
                // Only the key's existence is checked. An M entry whose target is not confirmed
                // infected is left in place.
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\SecTest\Pup")) Assert.NotNull(k);
                Assert.False(File.Exists(target));
                // The server file is found in full, confirmed infected, and its entry removed.
                Assert.Contains("REGISTRY: HKEY_CURRENT_USER\\Software\\SecTest\\Srv|cmd  (trojan) — removed", r.Item2);
                Assert.False(File.Exists(server));
            }
            finally
            {
                // Passing false makes the delete calls succeed quietly if the scanner already
                // removed the value or key.
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true)) k.DeleteValue("secauto", false);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\SecTest", false);
            }
        }

        [Fact]
        public void Driver_stage_disables_an_infected_kernel_driver_and_quarantines_its_file()
        {
            string d = Fresh();
            string sys = Path.Combine(d, "secdrv.sys");
            File.WriteAllText(sys, "EVIL_PAYLOAD");
            string sys2 = Path.Combine(d, "secdrv2.sys");
            File.WriteAllText(sys2, "EVIL_PAYLOAD");
            const string key = @"SYSTEM\CurrentControlSet\Services\secdrv", key2 = key + "2";
            // A plain path, and the quoted native form with an environment variable.
            foreach (var kv in new[] { Tuple.Create(key, sys), Tuple.Create(key2, "\"\\??\\%SECDRV_DIR%/secdrv2.sys\"") })
                using (var k = Registry.LocalMachine.CreateSubKey(kv.Item1))
                { k.SetValue("Type", 1, RegistryValueKind.DWord); k.SetValue("Start", 1, RegistryValueKind.DWord); k.SetValue("ImagePath", kv.Item2); }
            try
            {
                // SECDRV_DIR is set only in the scanner's environment, not in the test's, so it is
                // the scanner that expands %SECDRV_DIR%.
                var r = Run.Exe("tqrpscan.exe", "--drivers", p => p.EnvironmentVariables["SECDRV_DIR"] = d);
                Assert.Contains("THREAT (driver): Trojan.Test.A  secdrv -> " + sys, r.Item2);
                Assert.Contains("THREAT (driver): Trojan.Test.A  secdrv2 -> " + sys2, r.Item2);
                // Start 4 means disabled. Both services are switched off, whichever ImagePath form
                // they used.
                using (var k = Registry.LocalMachine.OpenSubKey(key)) Assert.Equal(4, k.GetValue("Start"));
                using (var k = Registry.LocalMachine.OpenSubKey(key2)) Assert.Equal(4, k.GetValue("Start"));
                Assert.False(File.Exists(sys));
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(key, false); Registry.LocalMachine.DeleteSubKeyTree(key2, false); }
        }

        [Fact]
        public void Memory_stage_kills_a_process_holding_a_signature_only_in_executable_memory()
        {
            string d = Fresh();
            // Adds a signature that the helper receives as a command-line argument, so it appears
            // in the process's memory but not in any file.
            File.AppendAllText(Path.Combine(Data, "engine", "tiq.db"), "Backdoor.MemOnly\t4d454d5f4f4e4c595f534947\tbackdoor\n");
            string helper = Path.Combine(d, "memhold");
            // memhold.c is compiled into the scratch folder. Its source is found relative to the
            // folder Run.Stubs() returns.
            Process.Start("gcc", "-O2 -o " + helper + " " + Path.Combine(Run.Stubs(), "..", "tests", "Security.Tests", "memhold.c")).WaitForExit();
            Func<string, Process> hold = hex =>
            {
                var p = Process.Start(new ProcessStartInfo(helper, hex) { UseShellExecute = false, RedirectStandardOutput = true });
                // Reading one line waits until the helper has printed its first line, so the scan
                // does not start before it.
                p.StandardOutput.ReadLine();
                return p;
            };
            // bad receives the hex listed for Backdoor.MemOnly. good receives a different hex
            // string that is in no database entry.
            Process bad = hold("4d454d5f4f4e4c595f534947"), good = hold("434c45414e5f425954455321");
            try
            {
                var r = Scan("--mem");
                Assert.Contains("THREAT (in memory): Backdoor.MemOnly  memhold  " + helper, r.Item2);
                Assert.True(bad.WaitForExit(5000));
                // The process holding unlisted bytes must survive, which shows the kill is tied to
                // the match.
                Assert.False(good.HasExited);
                Assert.Contains("\"path\":\"" + helper + "\",\"action\":\"killed-in-memory\"", File.ReadAllLines(Path.Combine(Data, "scan_history.jsonl")).Last());
                // The helper binary itself stays on disk. Only the process is killed, recorded
                // with the action "killed-in-memory".
                Assert.True(File.Exists(helper));
            }
            finally { try { bad.Kill(); } catch { } try { good.Kill(); } catch { } }
        }

        [Fact]
        public void No_database_ends_with_exit_code_2()
        {
            Fresh(false);
            var r = Scan("--folders /tmp");
            // A missing tiq.db ends the run with exit code 2 before any scan.
            Assert.Equal(2, r.Item1);
            Assert.Contains("virus database (tiq.db) not found", r.Item2);
        }

        [Fact]
        public void Saved_rescue_targets_narrow_a_full_run()
        {
            string d = Fresh();
            // Saved settings restrict "--all" to the registry stage, so the progress counter reads
            // [1/1].
            var s = new BrateLinSettings { RescueTargets = "registry" };
            s.Save();
            var r = Scan("--all");
            Assert.Contains("[1/1] Scanning registry & startup entries", r.Item2);
            Assert.DoesNotContain("running programs", r.Item2);
        }

        [Fact]
        public void Quarantine_store_restores_with_an_exclusion_deletes_and_keeps()
        {
            string d = Fresh();
            var q = new Quarantine(Path.Combine(Data, "quarantine"));
            string a = Path.Combine(d, "a.bin"), b = Path.Combine(d, "b.bin");
            File.WriteAllText(a, "EVIL_PAYLOAD a"); File.WriteAllText(b, "EVIL_PAYLOAD b");
            string result;
            // Apply takes the result, an action, a source, an out status and the killed-process
            // text, and returns the vault path. The vault copy must not contain the payload as
            // plain text.
            string vault = q.Apply(new ScanResult { FilePath = a, Verdict = ScanVerdict.Infected, MalwareName = "Trojan.Test.A" }, "quarantine", "realtime", out result, "evil.exe (pid 7)");
            Assert.Equal("quarantined", result);
            Assert.DoesNotContain("EVIL_PAYLOAD", File.ReadAllText(vault));
            // With the "ask" action the file is still moved to the vault, but with status
            // "review". Later, GetItems still lists b.
            q.Apply(new ScanResult { FilePath = b, Verdict = ScanVerdict.Infected, MalwareName = "Trojan.Test.A" }, "ask", "realtime", out result, null);
            Assert.Equal("review", result);
            // Contains looks items up by their original path.
            Assert.True(q.Contains(a));

            var settings = BrateLinSettings.Load();
            var ia = q.GetItems().Single(x => x.OriginalPath == a);
            string msg;
            // Restore writes the original bytes back and adds the path to the saved exclusions.
            // The settings are reloaded to see that change.
            Assert.True(q.Restore(ia, settings, out msg));
            Assert.Equal("EVIL_PAYLOAD a", File.ReadAllText(a));
            Assert.True(BrateLinSettings.Load().IsExcluded(a));
            var ib = q.GetItems().Single();
            Assert.True(q.Keep(ib, out msg));
            // Keep and Delete work in sequence on the same item. After Delete, neither the vault
            // entry nor the original file at b remains.
            Assert.True(q.Delete(ib, out msg));
            Assert.Empty(q.GetItems());
            Assert.False(File.Exists(b));
            // The offset 10 skips the nine characters of "status": plus the opening quote. The
            // split at the next quote then leaves the bare value, such as quarantined.
            var statuses = QLog.Split('\n').Where(l => l.Length > 0).Select(l => l.Substring(l.IndexOf("\"status\":") + 10).Split('"')[0]).ToArray();
            // The log holds one record per action, in the order they happened: two Apply calls,
            // then restore, keep and delete.
            Assert.Equal(new[] { "quarantined", "review", "restored", "keep", "deleted" }, statuses);
            Assert.Contains("\"killed\":\"evil.exe (pid 7)\"", QLog);
        }

        [Fact]
        public void A_file_that_cannot_be_deleted_now_is_vaulted_and_removed_at_reboot()
        {
            // The pending list goes next to the scratch folder, named after it with ".pending"
            // added.
            string d = Fresh(), pending = Path.Combine(d, "..", Path.GetFileName(d) + ".pending");
            string locked = Path.Combine("/var/tmp", "sec-locked-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(locked);
            string f = Path.Combine(locked, "in-use.bin");
            File.WriteAllText(f, "EVIL_PAYLOAD");
            // Set in this process because Quarantine runs in-process here. It tells the store
            // where to record deletes that must wait for a reboot.
            Environment.SetEnvironmentVariable("KERNEL32_PENDING", pending);
            Process.Start("chattr", "+i " + locked).WaitForExit();   // even root cannot delete in it now
            try
            {
                var q = new Quarantine(Path.Combine(Data, "quarantine"));
                string result;
                // No Verdict is set, and Apply still acts. It returns a vault path even though the
                // original cannot be removed yet.
                Assert.NotNull(q.Apply(new ScanResult { FilePath = f, MalwareName = "Trojan.Test.A" }, "quarantine", "realtime", out result, null));
                Assert.Equal("reboot-delete", result);
                // The pending line is the path, a tab, and an empty second field.
                Assert.Equal(f + "\t", File.ReadAllText(pending).TrimEnd('\n'));
                // The threat name is recorded so a reboot prompt can list it.
                Assert.Contains("Trojan.Test.A", RebootFlag.Names());
            }
            finally { Process.Start("chattr", "-i " + locked).WaitForExit(); Directory.Delete(locked, true); }
        }

        [Fact]
        public void Log_action_keeps_the_file_and_delete_action_erases_it()
        {
            string d = Fresh();
            var q = new Quarantine(Path.Combine(Data, "quarantine"));
            string a = Path.Combine(d, "a.bin");
            File.WriteAllText(a, "EVIL_PAYLOAD");
            string result;
            // "log" only records the hit. It returns no vault path and leaves the file in place.
            Assert.Null(q.Apply(new ScanResult { FilePath = a, MalwareName = "Trojan.Test.A" }, "log", "realtime", out result, null));
            Assert.Equal("logged", result);
            Assert.True(File.Exists(a));
            // "delete" erases the file directly, and nothing is added to the quarantine store.
            Assert.Null(q.Apply(new ScanResult { FilePath = a, MalwareName = "Trojan.Test.A" }, "delete", "realtime", out result, null));
            Assert.Equal("deleted", result);
            Assert.False(File.Exists(a));
            Assert.Empty(q.GetItems());
        }

        [Fact]
        public void Menu_picks_map_to_stages_and_fall_back_to_full()
        {
            // AskMenu is private and static, so it is reached by reflection. Its single parameter
            // comes back through args[0] as a bool that flags removable drives.
            var menu = System.Reflection.Assembly.Load("tqrpscan").GetType("MisaTro.RepairScan.Program")
                .GetMethod("AskMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Func<string, string> pick = line =>
            {
                var input = Console.In; var output = Console.Out;
                // The menu reads one scripted line from console input, and its prompt text is
                // discarded. Both streams are restored in finally, so later tests keep the real
                // console.
                Console.SetIn(new StringReader(line)); Console.SetOut(TextWriter.Null);
                try { var args = new object[1]; return menu.Invoke(null, args) + (((bool)args[0]) ? "+drives" : ""); }
                finally { Console.SetIn(input); Console.SetOut(output); }
            };
            // Expected picks: empty input and the out-of-range 9 fall back to Full; "2, 4"
            // combines two stages; "12" yields Process alone; 7 gives Files with the drives flag.
            Assert.Equal("Full", pick("\n"));
            Assert.Equal("Process, Registry", pick("2, 4\n"));
            Assert.Equal("Process", pick("12\n"));
            Assert.Equal("Files+drives", pick("7\n"));
            Assert.Equal("Full", pick("9\n"));
        }
    }
}
