/*
 * Runs a one-shot rescue scan from a console. Main reads the flags, or shows a menu, or falls back
 * to a full run when nobody can answer. It then loads the saved settings for the size limit, the
 * target list and the scan configuration, and loads the engine from a private copy of the virus
 * database. The selected stages always run in the same order: running programs, process memory,
 * registry and autostart entries, kernel drivers, then folders or drives. Infected files go
 * through HandleThreat, which tries an in-place cure for file-infector names and otherwise
 * quarantines; drivers are disabled and quarantined directly, and in-memory hits kill the host
 * process. All stages share static counters, a JSON threat list, the quarantine store and the scan
 * configuration, which Main must set up before the first stage, and the history record, log line
 * and console summary are built from them at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using TQScanEngine = BrateLin.Engine.TQScanEngine;

namespace MisaTro.RepairScan
{
    /// <summary>
    /// tqrpscan — the Rescue Scan engine, compiled as its own CUI executable so it gets a REAL console
    /// window (.NET Framework WinExe apps cannot own console I/O; launching it through ShellExecute
    /// against a GUI exe produced a detached console). This thin shell owns the console and drives
    /// BrateLin.Engine.TQScanEngine directly.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Upper size limit for files in the folder stage. Main replaces this default from the
        /// saved settings before any stage runs, so the 1 GiB value is never what the scan actually
        /// uses.
        /// </summary>
        static long MaxFileBytes = 1024L * 1024 * 1024;

        /// <summary>
        /// Bit flags let several stages be combined with |=. Main tests each bit on its own and
        /// runs the matching stages in a fixed order, whatever order the arguments came in.
        /// </summary>
        [Flags]
        enum Targets
        {
            None    = 0,
            Process = 1 << 0,   // running programs
            Memory  = 1 << 1,   // in-memory injected code
            Registry= 1 << 2,   // registry / WMI persistence
            Drivers = 1 << 3,   // kernel drivers (.sys)
            Files   = 1 << 4,   // folder/drive file scan
            /// <summary>
            /// CountFlags leaves this bit out, and the argument parsing below never sets it; the
            /// all-drives choice travels in a separate bool instead.
            /// </summary>
            Drives  = 1 << 5,   // with Files: scan every fixed drive
            /// <summary>
            /// Full covers the five stages but not Drives, so a full run scans the drop-zone
            /// folders unless --drives or menu choice 7 is also given.
            /// </summary>
            Full    = Process | Memory | Registry | Drivers | Files
        }

        /// <summary>
        /// Running totals shared by every stage and by HandleThreat. They start at zero for each
        /// process run and are read only at the end, for the summary, the log line and the history
        /// record. _scanned grows only in the driver and folder stages.
        /// </summary>
        static int _scanned, _threats, _killed, _cured, _quarantined, _lockedForReboot;
        static int _regRemoved, _driversDisabled;
        /// <summary>
        /// Assigned in Main before the first stage runs. HandleThreat and ScanDrivers use it
        /// without a null check; ScanFolder checks it.
        /// </summary>
        static BrateLin.Engine.Quarantine _quar;
        /// <summary>
        /// Built once by BuildRescueConfig and passed unchanged to every ScanFile call. It is null
        /// when building the configuration failed.
        /// </summary>
        static string _scanCfg;
        static BrateLin.Engine.BrateLinSettings _settings;
        /// <summary>
        /// Each entry is an already serialized JSON object from ThreatJson. WriteScanHistory joins
        /// them with commas into the record's array.
        /// </summary>
        static readonly List<string> _threatList = new List<string>();

        // Name fragments of file-infecting virus families; a match makes the rescue try a cure
        // before falling back to quarantine.
        static readonly string[] FileInfectorKeys =
        {
            "sality","virut","ramnit","expiro","xpiro","floxif","neshta","polip","viking",
            "parite","madang","alman","fileinfector","file-infector",".virus",":virus","virus."
        };

        /// <summary>
        /// The machine-wide common application data folder, for example C:\ProgramData\BRATELIN. The
        /// log, quarantine, rescue database copy, cure backups and scan history all live below it.
        /// </summary>
        static string DataDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRATELIN");
        static string RescueDir => Path.Combine(DataDir, "rescue");
        static string LogPath => Path.Combine(DataDir, "logs", "tqrpscan.log");

        /// <summary>
        /// Returns 0 after a normal run or when nothing was selected, and 2 when the engine cannot
        /// be loaded.
        /// </summary>
        static int Main(string[] args)
        {
            // ── parse flags ──
            var customFolders = new List<string>();
            Targets requested = Targets.None;
            bool allDrives = false;

            // Arguments are matched case-insensitively, and unknown dash options are ignored. Any
            // other argument naming an existing directory becomes a custom folder and switches on
            // Files; for example "--reg D:\Shares" gives Registry|Files with one custom folder.
            foreach (var a in (args ?? new string[0]))
            {
                switch ((a ?? "").ToLowerInvariant())
                {
                    case "--all": case "--full": requested |= Targets.Full; break;
                    case "--process": case "--processes": requested |= Targets.Process; break;
                    case "--mem": case "--memory": requested |= Targets.Memory; break;
                    case "--reg": case "--registry": requested |= Targets.Registry; break;
                    case "--drivers": case "--driver": requested |= Targets.Drivers; break;
                    case "--folders": case "--files": requested |= Targets.Files; break;
                    // --drives also selects Files. The allDrives flag only matters when no folder
                    // path was given, because custom folders take precedence at the Files step.
                    case "--drives": requested |= Targets.Files; allDrives = true; break;
                    // Selects exactly the Process stage, the same as --process.
                    case "--kill-only": requested |= Targets.Process; break;
                    default:
                        if (!a.StartsWith("-") && Directory.Exists(a))
                        { customFolders.Add(a); requested |= Targets.Files; }
                        break;
                }
            }

            Console.WriteLine("MisaTro Repair Scan (rescue scanner)");
            Console.WriteLine("===================================");

            // An empty selection means no recognised flag and no folder path. Only an interactive
            // session with real console input gets the menu.
            if (requested == Targets.None)
            {
                // No flags: if an operator can answer, show the menu; otherwise (scheduled/headless)
                // run everything without stalling on Console.ReadLine.
                if (Environment.UserInteractive && !Console.IsInputRedirected)
                    requested = AskMenu(out allDrives);
                else
                    requested = Targets.Full;
            }
            if (requested == Targets.None) { Console.WriteLine("Nothing selected."); return 0; }

            // Rescue options from the saved settings.
            try { _settings = BrateLin.Engine.BrateLinSettings.Load(); }
            catch { _settings = new BrateLin.Engine.BrateLinSettings(); }
            // For example, RescueMaxMB = 50 gives 52,428,800 bytes. Zero or a negative value
            // removes the limit by using long.MaxValue.
            MaxFileBytes = _settings.RescueMaxMB > 0 ? (long)_settings.RescueMaxMB * 1024 * 1024 : long.MaxValue;

            // A full run takes the saved target list when there is one.
            if (requested == Targets.Full)
            {
                // Only an exactly Full selection is replaced: from --all, a headless run without
                // flags, or menu choice 1/Enter. A saved list "processes,files" turns it into
                // Process|Files, and the step total becomes 2; an empty or unrecognised list keeps
                // Full.
                var fromSettings = ParseTargetCsv(_settings.RescueTargets);
                if (fromSettings != Targets.None) requested = fromSettings;
            }

            // The Flags enum prints combined values as names, for example "Process, Registry", or
            // "Full" when all five stage bits are set.
            Log("=== tqrpscan started · targets=" + requested + (allDrives ? "+drives" : "") + " ===");
            var sw = Stopwatch.StartNew();

            // ── engine + isolated rescue VDB ──
            TQScanEngine engine;
            // Engine failure ends the run with exit code 2 before any stage runs, so no history
            // record is written; Pause keeps the window open so the error can be read.
            try { engine = InitEngine(); }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: could not load the scan engine: " + ex.Message);
                Log("[fatal] engine init failed: " + ex.Message);
                Pause();
                return 2;
            }

            try
            {
                // Rescue has its own quarantine store.
                _quar = new BrateLin.Engine.Quarantine(Path.Combine(DataDir, "quarantine"));
                // Built after the quarantine store and before the stage loop, because every
                // ScanFile call in the stages reads _scanCfg.
                _scanCfg = BuildRescueConfig();
                // total counts only the selected stages, and step is incremented as each one runs,
                // so the numbering has no gaps. For example, Registry plus Files prints [1/2] and
                // then [2/2].
                int step = 0, total = CountFlags(requested);

                // The process stage always comes first, so running threats are stopped before
                // memory, registry, drivers and files are examined.
                if ((requested & Targets.Process) != 0)
                {
                    Console.WriteLine($"\n[{++step}/{total}] Stopping active threats (running programs)…");
                    ScanProcesses(engine);
                }
                if ((requested & Targets.Memory) != 0)
                {
                    Console.WriteLine($"\n[{++step}/{total}] Scanning process memory (fileless/injected)…");
                    ScanMemory(engine);
                }
                if ((requested & Targets.Registry) != 0)
                {
                    Console.WriteLine($"\n[{++step}/{total}] Scanning registry & startup entries…");
                    ScanRegistry(engine);
                }
                if ((requested & Targets.Drivers) != 0)
                {
                    Console.WriteLine($"\n[{++step}/{total}] Scanning kernel drivers…");
                    ScanDrivers(engine);
                }
                if ((requested & Targets.Files) != 0)
                {
                    // Explicit folders win over --drives. With none given, the stage scans every
                    // fixed drive root when allDrives is set and the default drop zones otherwise.
                    if (customFolders.Count == 0)
                        customFolders = allDrives ? FixedDriveRoots() : DefaultDropZones();
                    Console.WriteLine($"\n[{++step}/{total}] Scanning {customFolders.Count} location(s)…");
                    foreach (var folder in customFolders) ScanFolder(engine, folder);
                }
            }
            finally
            {
                // Runs on every exit from the try block. Its own exceptions are swallowed so they
                // cannot replace one thrown by a stage.
                try { engine.Dispose(); } catch { }
            }

            sw.Stop();
            // The record is taken after the stopwatch stops and before the console summary; a
            // failure to write it is only logged.
            WriteScanHistory(sw);

            Console.WriteLine("\n-----------------------------------");
            Console.WriteLine($"Done. Scanned {_scanned} file(s). Threats: {_threats}. " +
                              $"Cured: {_cured}. Quarantined: {_quarantined}. Processes killed: {_killed}. " +
                              $"Registry entries removed: {_regRemoved}. Drivers disabled: {_driversDisabled}. " +
                              $"Locked (removed on reboot): {_lockedForReboot}.");
            Log($"=== done: scanned={_scanned} threats={_threats} cured={_cured} quar={_quarantined} killed={_killed} " +
                $"reg={_regRemoved} drv={_driversDisabled} reboot={_lockedForReboot} ===");
            // A disabled driver only had its Start value changed, so it stays loaded until the
            // next boot. Locked files are likewise pending removal at restart.
            if (_lockedForReboot > 0 || _driversDisabled > 0)
                Console.WriteLine("Some items are in use — restart the PC to finish removing them.");
            Console.WriteLine("Quarantined items are in MisaTro → Tools → Quarantine.");
            // Returns at once in non-interactive or redirected runs, so scheduled runs exit
            // without waiting.
            Pause();
            return 0;
        }

        /// <summary>No-flag launch: let the operator choose what to scan.</summary>
        static Targets AskMenu(out bool drives)
        {
            // Stays false unless choice 7 is picked.
            drives = false;
            Console.WriteLine();
            Console.WriteLine("What should the rescue scan check?");
            Console.WriteLine("  [1] Full rescue  — everything below (recommended)");
            Console.WriteLine("  [2] Processes    — running programs");
            Console.WriteLine("  [3] Memory       — fileless / injected code");
            Console.WriteLine("  [4] Registry     — startup & persistence entries");
            Console.WriteLine("  [5] Drivers      — kernel drivers (.sys)");
            Console.WriteLine("  [6] Files        — common drop-zone folders");
            Console.WriteLine("  [7] Drives       — scan every fixed drive (slow)");
            Console.Write("Choose (Enter = Full): ");
            string pick = null;
            // A failed read leaves pick null, which is then treated the same as pressing Enter.
            try { pick = Console.ReadLine(); } catch { }
            pick = (pick ?? "").Trim();
            // Only an empty answer or a lone "1" gives Full. In a combined pick such as "12", the
            // 1 matches no case below and only Process is selected.
            if (pick == "" || pick == "1") return Targets.Full;
            var t = Targets.None;
            // Commas and spaces are removed, so "2, 4", "2 4" and "24" all give Process|Registry.
            // Each remaining character counts as one choice, and unknown characters are ignored.
            foreach (var c in pick.Replace(",", " ").Replace(" ", ""))
            {
                switch (c)
                {
                    case '2': t |= Targets.Process; break;
                    case '3': t |= Targets.Memory; break;
                    case '4': t |= Targets.Registry; break;
                    case '5': t |= Targets.Drivers; break;
                    case '6': t |= Targets.Files; break;
                    case '7': t |= Targets.Files; drives = true; break;
                }
            }
            // A pick with no valid digit, such as "9", falls back to Full rather than None, so the
            // menu path always scans something.
            return t != Targets.None ? t : Targets.Full;
        }

        /// <summary>"processes,registry,files" (settings value) → Targets; null/empty → None.</summary>
        static Targets ParseTargetCsv(string csv)
        {
            var t = Targets.None;
            if (string.IsNullOrWhiteSpace(csv)) return t;
            // Parts are trimmed and lowercased before matching, and unknown words are skipped. For
            // example, " Processes, REG ,foo" gives Process|Registry.
            foreach (var part in csv.Split(','))
                switch (part.Trim().ToLowerInvariant())
                {
                    case "process": case "processes": t |= Targets.Process; break;
                    case "memory": case "mem": t |= Targets.Memory; break;
                    case "reg": case "registry": t |= Targets.Registry; break;
                    case "drivers": case "driver": t |= Targets.Drivers; break;
                    case "folders": case "files": t |= Targets.Files; break;
                }
            return t;
        }

        /// <summary>Rescue settings → engine scan configuration.</summary>
        static string BuildRescueConfig()
        {
            try
            {
                // When settings loaded, s is the same object as _settings, so the overrides below
                // stay on the shared instance for the rest of the run.
                var s = _settings ?? new BrateLin.Engine.BrateLinSettings();
                // Only "smart", in any case, turns full mode off. Any other value, including null
                // or empty, gives full mode.
                bool full = !string.Equals(s.RescueIntensity, "smart", StringComparison.OrdinalIgnoreCase);
                // Honour the rescue's own archive option instead of the on-demand one.
                s.OnDemandScanArchives = s.RescueScanArchives;
                // Zero or a negative rescue extract limit keeps the existing OdMaxExtractMB.
                if (s.RescueExtractMB > 0) s.OdMaxExtractMB = s.RescueExtractMB;
                if (full)
                {
                    // A chained assignment that sets all seven engine switches to true.
                    s.OdEngineBoot = s.OdEngineDotNetUnpack = s.OdEngineDotNet = s.OdEngineJs =
                        s.OdEngineExe64 = s.OdEngineExe32 = s.OdEnginePcode = true;
                    s.OdAdwareScan = true;
                    s.OdLowMemoryMode = false;   // rescue is dedicated
                }
                Log($"[cfg] rescue config: intensity={s.RescueIntensity} archives={s.RescueScanArchives} " +
                    $"maxMB={s.RescueMaxMB} extractMB={s.OdMaxExtractMB}");
                return s.BuildScanConfig(false);
            }
            catch (Exception ex) { Log("[cfg] rescue config build failed: " + ex.Message); return null; }
        }

        /// <summary>
        /// Counts the five stage bits only, so --drives still counts as a single Files step.
        /// </summary>
        static int CountFlags(Targets t)
        {
            int n = 0;
            foreach (Targets f in new[] { Targets.Process, Targets.Memory, Targets.Registry, Targets.Drivers, Targets.Files })
                if ((t & f) != 0) n++;
            return n;
        }

        // ───────────────────────────────── engine ─────────────────────────────────

        static TQScanEngine InitEngine()
        {
            // Created first because the database copy and the cure backups are both placed below
            // it.
            Directory.CreateDirectory(RescueDir);
            // Looks for the database in the shared data folder first and falls back to the
            // executable's own folder; with neither present, init fails and Main exits with code
            // 2.
            string src = Path.Combine(DataDir, "engine", "tiq.db");
            if (!File.Exists(src)) src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tiq.db");
            if (!File.Exists(src)) throw new FileNotFoundException("virus database (tiq.db) not found", src);

            // Work on an own copy of the database so this process owns its file handle.
            string dbPath = Path.Combine(RescueDir, "tiq.db");
            // The copy is refreshed when it is missing, when its size differs from the source, or
            // when it is older than the source. For example, both at 10 MB but the source
            // rewritten later means a recopy; equal size and a copy that is not older keeps the
            // existing copy.
            if (!File.Exists(dbPath) || new FileInfo(dbPath).Length != new FileInfo(src).Length ||
                File.GetLastWriteTimeUtc(dbPath) < File.GetLastWriteTimeUtc(src))
            {
                Console.WriteLine("Preparing rescue virus database (own copy)…");
                File.Copy(src, dbPath, true);
                // The performance cache beside the copy is deleted whenever the copy is refreshed;
                // a failed delete is ignored.
                try { var cache = Path.Combine(RescueDir, "vdb-perf.cache"); if (File.Exists(cache)) File.Delete(cache); } catch { }
            }

            var engine = new TQScanEngine();
            engine.Init(dbPath);
            string info = null;
            // Version info is optional; if the call throws, the ready line simply omits it.
            try { info = engine.GetVdbInfoJson(); } catch { }
            Console.WriteLine("Engine ready." + (info != null ? "  VDB: " + info : ""));
            Log("engine ready, vdb=" + dbPath + " info=" + (info ?? "?"));
            return engine;
        }

        // ───────────────────────────────── STEP: processes ─────────────────────────────────

        static void ScanProcesses(TQScanEngine engine)
        {
            // The set named killed holds every image path already examined, because paths are
            // added before scanning. A program running as several processes is therefore scanned
            // and handled once; comparison ignores case.
            var killed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var procPaths = new List<string>();
            try
            {
                // If the list cannot be obtained, procPaths stays empty and the stage does
                // nothing.
                foreach (var p in BrateLin.Engine.ProcessKiller.RunningImagePaths())
                    if (!string.IsNullOrEmpty(p)) procPaths.Add(p);
            }
            catch { }
            foreach (var path in procPaths)
            {
                // Add returns false for a repeated path. Missing files and system-critical images
                // are skipped as well.
                if (!killed.Add(path) || !File.Exists(path) || BrateLin.Engine.ProtectionPolicy.IsSystemCritical(path)) continue;
                BrateLin.Engine.ScanResult r;
                // A scan exception skips that one process.
                try { r = engine.ScanFile(path, _scanCfg); } catch { continue; }
                if (r == null || r.Verdict != BrateLin.Engine.ScanVerdict.Infected) continue;
                // Running-process detections raise _threats but not _scanned.
                _threats++;
                Console.WriteLine("  THREAT (running): " + (r.MalwareName ?? "malware") + "  " + path);
                Log("[proc] " + r.MalwareName + " -> " + path);
                // The process tree is killed before HandleThreat, so cure or quarantine runs after
                // the kill attempt. A failed kill does not stop the handling.
                try { if (BrateLin.Engine.ProcessKiller.KillTreeForFile(path).AnyKilled) _killed++; } catch { }
                HandleThreat(r, engine);
            }
        }

        // ───────────────────────────────── STEP: memory ─────────────────────────────────

        static void ScanMemory(TQScanEngine engine)
        {
            Process[] procs;
            // Without a process list the stage ends without output.
            try { procs = Process.GetProcesses(); } catch { return; }
            foreach (var p in procs)
            {
                int pid; string procName;
                // A process may exit between listing and reading its properties; such a process is
                // skipped.
                try { pid = p.Id; procName = p.ProcessName; } catch { continue; }
                // Skips pid 0 and pid 4, and any pid up to 4.
                if (pid <= 4) continue; // System / Idle

                string backing = null;
                try { backing = BrateLin.Engine.ProcessKiller.ImagePathForPid(pid); } catch { }
                // Hosts whose image is system-critical are skipped entirely. Processes whose image
                // path cannot be read are still memory-scanned.
                if (!string.IsNullOrEmpty(backing) && BrateLin.Engine.ProtectionPolicy.IsSystemCritical(backing)) continue;
                string threat;
                // A non-empty return is the threat name. Log is passed so the scanner writes into
                // this program's log.
                try { threat = BrateLin.Engine.ProcessMemoryScanner.ScanPrivateExec(pid, engine, _scanCfg, Log); }
                catch { continue; }
                if (string.IsNullOrEmpty(threat)) continue;

                _threats++;
                Console.WriteLine("  THREAT (in memory): " + threat + "  " + (procName ?? ("pid " + pid)) +
                                  (backing != null ? "  " + backing : ""));
                Log("[mem] " + threat + " -> pid " + pid + " " + (backing ?? procName));
                // Injected code has no file of its own, so the host is killed by pid.
                try { string info; if (BrateLin.Engine.ProcessKiller.KillByPid(pid, out info)) _killed++; } catch { }
                // No file result exists here, so the category is derived from the threat name
                // alone.
                var mcat = BrateLin.Engine.Detections.Category(threat);
                // When no image path is known, the list records "pid:1234"-style text instead of a
                // path.
                _threatList.Add(ThreatJson(threat, mcat, backing ?? ("pid:" + pid), "killed-in-memory"));
                try { BrateLin.Engine.Detections.Log("Rescue Scan", threat, mcat, backing ?? ("pid " + pid + " " + procName), "Killed (in memory)"); } catch { }
                // If the host still HAS an image on disk we can scan, get it quarantined for real.
                if (!string.IsNullOrEmpty(backing) && File.Exists(backing) && !BrateLin.Engine.ProtectionPolicy.IsSystemCritical(backing))
                {
                    try
                    {
                        // The host image gets its own file scan. Only an infected verdict sends it
                        // to HandleThreat; a clean image is left alone after its process was
                        // killed.
                        var br = engine.ScanFile(backing, _scanCfg);
                        if (br != null && br.Verdict == BrateLin.Engine.ScanVerdict.Infected)
                            HandleThreat(br, engine);
                    }
                    catch { }
                }
            }
        }

        // ───────────────────────────────── STEP: registry ─────────────────────────────────

        static void ScanRegistry(TQScanEngine engine)
        {
            // (a) RegDb value matching — the same scan the full scan runs.
            int regsigs = 0;
            // Load returns the number of signatures. A failure counts as zero, and part (a) is
            // then skipped.
            try { regsigs = BrateLin.Engine.RegDb.RegDbStore.Load(null); } catch { }
            Log("[reg] regdb loaded " + regsigs + " signatures");
            if (regsigs > 0)
            {
                try
                {
                    // Each hit is delivered to the handler below. An exception escaping ScanAll is
                    // logged, and part (b) still runs.
                    BrateLin.Engine.RegDb.RegDbMatch.ScanAll(() => false, (BrateLin.Engine.RegDb.RegDbHit hit) =>
                    {
                        if (hit == null) return;
                        string target = hit.TargetFile;
                        bool confirmed = false;
                        // The hit's target file is scanned only when it exists and is not
                        // system-critical. An infected verdict counts a threat and runs
                        // HandleThreat before the registry entry itself is decided.
                        if (!string.IsNullOrEmpty(target) && File.Exists(target) && !BrateLin.Engine.ProtectionPolicy.IsSystemCritical(target))
                        {
                            try
                            {
                                var r = engine.ScanFile(target, _scanCfg);
                                confirmed = r != null && r.Verdict == BrateLin.Engine.ScanVerdict.Infected;
                                if (confirmed) { _threats++; HandleThreat(r, engine); }
                            }
                            catch { }
                        }
                        // Hits without a category are labelled PUP.
                        string hcat = hit.Category ?? "PUP";
                        // Only act on high-confidence hits: confirmed-tier entries, or any hit whose
                        // target file the engine confirmed infected. Anything else is listed for review.
                        if (confirmed || hit.Tier == BrateLin.Engine.RegDb.RegDbTier.High)
                        {
                            // The removal result decides whether the hit counts in _regRemoved and
                            // whether the list records it as removed or for review.
                            bool removed = RemoveRegEntry(hit);
                            if (removed) _regRemoved++;
                            string where = hit.Location;
                            Console.WriteLine("  REGISTRY: " + where + "  (" + hcat + ")" + (removed ? " — removed" : ""));
                            Log("[reg] hit " + where + " cat=" + hcat + " confirmed=" + confirmed + " removed=" + removed);
                            _threatList.Add(ThreatJson(hcat + " (registry)", hcat, where, removed ? "removed" : "review"));
                            try
                            {
                                BrateLin.Engine.Detections.Log("Rescue Scan", hcat + " startup entry", hcat, where,
                                    removed ? "Removed" : "Review");
                            }
                            catch { }
                        }
                        else
                        {
                            // Lower-tier hits whose target was not confirmed leave the registry
                            // untouched; they only reach the log and the detections list.
                            Log("[reg] review-only " + hit.Location + " cat=" + hcat);
                            try { BrateLin.Engine.Detections.Log("Rescue Scan", hcat + " startup entry", hcat, hit.Location, "Review"); } catch { }
                        }
                    });
                }
                catch (Exception ex) { Log("[reg] scan error: " + ex.Message); }
            }

            // (b) Autostart targets — one verdict per physical file (a file can back several autostarts).
            var onceTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            IEnumerable<string> targets = null;
            // If enumeration fails, targets stays null and part (b) does nothing.
            try { targets = BrateLin.Engine.AutorunEnumerator.ResolvedTargetFiles(); } catch { }
            if (targets != null) foreach (var path in targets)
            {
                // For example, one executable referenced by both a Run value and a service is
                // scanned once; comparison ignores case.
                if (string.IsNullOrEmpty(path) || !onceTargets.Add(path) || !File.Exists(path) ||
                    BrateLin.Engine.ProtectionPolicy.IsSystemCritical(path)) continue;
                BrateLin.Engine.ScanResult r;
                try { r = engine.ScanFile(path, _scanCfg); } catch { continue; }
                if (r == null || r.Verdict != BrateLin.Engine.ScanVerdict.Infected) continue;
                _threats++;
                Console.WriteLine("  THREAT (autostart): " + (r.MalwareName ?? "malware") + "  " + path);
                Log("[reg-autostart] " + r.MalwareName + " -> " + path);
                // The same kill-then-handle order as the process stage.
                try { if (BrateLin.Engine.ProcessKiller.KillTreeForFile(path).AnyKilled) _killed++; } catch { }
                HandleThreat(r, engine);
            }
        }

        /// <summary>Best-effort removal of one registry persistence entry described by a RegDb hit.</summary>
        static bool RemoveRegEntry(BrateLin.Engine.RegDb.RegDbHit hit)
        {
            try
            {
                var sig = hit.Sig;
                if (sig == null) return false;
                var hive = sig.Root;
                // Hits found under WOW64 open the 32-bit registry view; all others open the 64-bit
                // view.
                var view = hit.Wow64 ? Microsoft.Win32.RegistryView.Registry32 : Microsoft.Win32.RegistryView.Registry64;
                using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
                {
                    // Value signature: delete just the named value (e.g. an entry inside a Run key).
                    if (sig.Type == BrateLin.Engine.RegDb.RegDbType.Registry && !string.IsNullOrEmpty(sig.ValueName))
                    {
                        using (var key = root.OpenSubKey(sig.Key, true))
                        {
                            if (key == null) return false;
                            // The old data is written to the log before deletion, as the only
                            // record of what was removed. A failed read does not block the delete.
                            try { var keep = key.GetValue(sig.ValueName); Log("[reg-backup] " + sig.Key + "|" + sig.ValueName + " = " + (keep != null ? keep.ToString() : null)); } catch { }
                            // With throwOnMissingValue false, a value that is already gone raises
                            // no error, so true is returned whenever the key opened for writing.
                            key.DeleteValue(sig.ValueName, false);
                            return true;
                        }
                    }
                    // Key signature: remove the whole subkey tree.
                    if (!string.IsNullOrEmpty(sig.Key))
                    {
                        // Reached for key signatures and also for value signatures with an empty
                        // ValueName, which therefore remove the whole key. A missing subkey does
                        // not throw here, so the result is still true.
                        try { root.DeleteSubKeyTree(sig.Key, false); return true; }
                        catch { /* fall through → failure */ }
                    }
                }
            }
            catch (Exception ex) { Log("[reg-remove] error " + (hit?.Location) + ": " + ex.Message); }
            // False when there is no signature, the key cannot be opened, or deletion throws.
            return false;
        }

        // ───────────────────────────────── STEP: drivers ─────────────────────────────────

        static void ScanDrivers(TQScanEngine engine)
        {
            Microsoft.Win32.RegistryKey services = null;
            try
            {
                // The 64-bit view makes a 32-bit process read the real services key on 64-bit
                // Windows instead of a redirected one.
                services = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
            }
            catch { }
            // If the services key cannot be opened, the driver stage is skipped.
            if (services == null) return;

            string sysRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // SafeSubKeys yields nothing when the names cannot be read.
            foreach (var svcName in SafeSubKeys(services))
            {
                Microsoft.Win32.RegistryKey key = null;
                try { key = services.OpenSubKey(svcName); } catch { }
                if (key == null) continue;
                try
                {
                    object typeObj = key.GetValue("Type");
                    if (typeObj == null) continue;
                    int type = Convert.ToInt32(typeObj);
                    if (type != 1 && type != 2) continue; // kernel (1) or filesystem (2) drivers only
                    string img = key.GetValue("ImagePath") as string;
                    // Turns the stored ImagePath into a file path, or null when none can be found.
                    string driverPath = ResolveDriverPath(img, sysRoot, svcName);
                    if (driverPath == null || !File.Exists(driverPath)) continue;
                    if (BrateLin.Engine.ProtectionPolicy.IsSystemCritical(driverPath)) continue;

                    // Drivers count toward _scanned, unlike the process and memory stages.
                    _scanned++;
                    BrateLin.Engine.ScanResult r;
                    try { r = engine.ScanFile(driverPath, _scanCfg); } catch { continue; }
                    if (r == null || r.Verdict != BrateLin.Engine.ScanVerdict.Infected) continue;

                    _threats++;
                    Console.WriteLine("  THREAT (driver): " + (r.MalwareName ?? "malware") + "  " + svcName + " -> " + driverPath);
                    Log("[drv] " + r.MalwareName + " -> " + svcName + " " + driverPath);

                    // Disable autostart first so the driver does not load again.
                    bool disabled = false;
                    try
                    {
                        // Start = 4 is the disabled start type. A failed write leaves disabled
                        // false, but quarantine is still attempted.
                        using (var w = services.OpenSubKey(svcName, true))
                            if (w != null) { w.SetValue("Start", 4, Microsoft.Win32.RegistryValueKind.DWord); disabled = true; }
                    }
                    catch { }
                    if (disabled) _driversDisabled++;

                    // The engine's category is used when present; otherwise one is derived from
                    // the malware name.
                    var dcat = string.IsNullOrEmpty(r.Category)
                        ? BrateLin.Engine.Detections.Category(r.MalwareName ?? "")
                        : r.Category;
                    try
                    {
                        // Same result mapping as HandleThreat: "quarantined" and "review" count as
                        // quarantined; "reboot-delete", "force-removed" and "shadow-vaulted" count
                        // as locked for reboot; any other result counts in neither.
                        string vaultPath = _quar.Apply(r, "quarantine", "rescue", out string result, null);
                        if (result == "quarantined" || result == "review") _quarantined++;
                        else if (result == "reboot-delete" || result == "force-removed" || result == "shadow-vaulted") _lockedForReboot++;
                        _threatList.Add(ThreatJson(r.MalwareName ?? "driver", dcat, driverPath, (disabled ? "disabled+" : "") + (result ?? "quarantined")));
                        try
                        {
                            BrateLin.Engine.Detections.Log("Rescue Scan", r.MalwareName ?? "Malicious driver", dcat, driverPath,
                                "Driver disabled" + (vaultPath != null ? " + quarantined" : ""));
                        }
                        catch { }
                        // Prints "disabled (failed)" when the Start value could not be written.
                        Console.WriteLine("    -> disabled" + (disabled ? "" : " (failed)") + ", " + (result ?? "quarantined"));
                    }
                    catch (Exception ex) { Log("[drv-quar] " + driverPath + ": " + ex.Message); }
                }
                finally { try { key.Dispose(); } catch { } }
            }
            // Disposed after all service subkeys are done; each subkey is disposed in the finally
            // above, including on every continue.
            try { services.Dispose(); } catch { }
        }

        static IEnumerable<string> SafeSubKeys(Microsoft.Win32.RegistryKey k)
        {
            string[] names = null;
            try { names = k.GetSubKeyNames(); } catch { }
            // A null result becomes an empty array, so callers can loop without checks.
            return names ?? new string[0];
        }

        /// <summary>
        /// Driver ImagePath is stored in weird NT forms. Normalize it to a real file path.
        /// </summary>
        static string ResolveDriverPath(string imagePath, string sysRoot, string serviceName)
        {
            // A blank ImagePath falls back to a guess from the service name, for example "foo"
            // gives C:\Windows\System32\drivers\foo.sys. The guess is returned only if that file
            // exists.
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                string guess = Path.Combine(sysRoot, "System32", "drivers", serviceName + ".sys");
                return File.Exists(guess) ? guess : null;
            }
            // Surrounding quotes are stripped and environment variables such as %SystemRoot% are
            // expanded before the prefixes are checked.
            string p = imagePath.Trim().Trim('"');
            try { p = Environment.ExpandEnvironmentVariables(p); } catch { }
            // Examples with Windows at C:\Windows: "\SystemRoot\System32\drivers\a.sys" gives
            // C:\Windows\System32\drivers\a.sys; "\??\D:\x\a.sys" gives D:\x\a.sys;
            // "System32\drivers\a.sys" gives C:\Windows\System32\drivers\a.sys; a bare "a.sys" is
            // placed in System32\drivers.
            if (p.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                p = Path.Combine(sysRoot, p.Substring(@"\SystemRoot\".Length));
            else if (p.StartsWith(@"\??\", StringComparison.OrdinalIgnoreCase))
                p = p.Substring(4);
            else if (p.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase) ||
                     p.StartsWith(@"system32/", StringComparison.OrdinalIgnoreCase))
                p = Path.Combine(sysRoot, p);
            else if (!Path.IsPathRooted(p))
                p = Path.Combine(sysRoot, "System32", "drivers", p);
            // GetFullPath normalises the path; if it throws, the unnormalised path is returned and
            // the caller's File.Exists check decides.
            try { return Path.GetFullPath(p); } catch { return p; }
        }

        // ───────────────────────────────── STEP: files / folders ─────────────────────────────────

        static void ScanFolder(TQScanEngine engine, string folder)
        {
            // SafeEnumerate yields files lazily, so scanning starts before the whole tree is
            // listed.
            foreach (var file in SafeEnumerate(folder))
            {
                try
                {
                    // Files the quarantine store already holds are skipped, so they are not
                    // scanned or handled twice.
                    if (_quar != null && _quar.Contains(file)) continue; // already quarantined
                    var fi = new FileInfo(file);
                    // Empty and oversized files are skipped without counting toward _scanned.
                    if (!fi.Exists || fi.Length == 0 || fi.Length > MaxFileBytes) continue;
                    _scanned++;

                    // Every 200th counted file rewrites one progress line in place with a carriage
                    // return.
                    if (_scanned % 200 == 0)
                        Console.Write($"\r  scanned {_scanned} files, {_threats} threat(s)   ");

                    BrateLin.Engine.ScanResult r;
                    try { r = engine.ScanFile(file, _scanCfg); } catch { continue; }
                    // Clean, unscannable or failed files are dropped here; only infected verdicts
                    // go on.
                    if (r == null || r.Verdict != BrateLin.Engine.ScanVerdict.Infected) continue;
                    // System-critical files are only logged, never touched.
                    if (BrateLin.Engine.ProtectionPolicy.IsSystemCritical(file))
                    {
                        // System-critical files are still scanned and counted in _scanned, but not
                        // in _threats.
                        Log("[skip-sysfile] " + r.MalwareName + " -> " + file);
                        continue;
                    }
                    _threats++;
                    // The leading newline moves the threat line off the progress line.
                    Console.WriteLine("\n  THREAT: " + (r.MalwareName ?? "malware") + "  " + file);
                    Log("[file] " + r.MalwareName + " -> " + file);
                    try { if (BrateLin.Engine.ProcessKiller.KillTreeForFile(file).AnyKilled) _killed++; } catch { }
                    HandleThreat(r, engine);
                }
                catch { }
            }
            // Returns the cursor to the line start so the next output begins at column zero.
            Console.Write("\r"); // clear progress line
        }

        /// <summary>
        /// Cure in place when the name looks like a file infector and the cure takes (TQCure32);
        /// otherwise quarantine.
        /// </summary>
        static void HandleThreat(BrateLin.Engine.ScanResult r, TQScanEngine engine)
        {
            string name = r.MalwareName ?? "malware";
            // The engine's category wins; otherwise one is derived from the name, which defaults
            // to "malware".
            string cat = string.IsNullOrEmpty(r.Category) ? BrateLin.Engine.Detections.Category(name) : r.Category;

            // A cure is attempted only for infector names. On success the file stays in place and
            // is not quarantined; any failure falls through to quarantine.
            if (LooksLikeFileInfector(name) && TryCure(r.FilePath, engine))
            {
                _cured++;
                _threatList.Add(ThreatJson(name, cat, r.FilePath, "cured"));
                try { BrateLin.Engine.Detections.Log("Rescue Scan", name, cat, r.FilePath, "Cured"); } catch { }
                Console.WriteLine("    -> repaired (cured in place)");
                Log("[cured] " + name + " -> " + r.FilePath);
                return;
            }

            try
            {
                // "quarantined" and "review" count as quarantined; "reboot-delete",
                // "force-removed" and "shadow-vaulted" count as locked for reboot; other results
                // count in neither total.
                string vaultPath = _quar.Apply(r, "quarantine", "rescue", out string result, null);
                if (result == "quarantined" || result == "review") _quarantined++;
                else if (result == "reboot-delete" || result == "force-removed" || result == "shadow-vaulted") _lockedForReboot++;
                _threatList.Add(ThreatJson(name, cat, r.FilePath, result ?? "quarantined"));
                try
                {
                    // The detection is logged as "Quarantined" when a vault path came back, and
                    // otherwise with the result text.
                    BrateLin.Engine.Detections.Log("Rescue Scan", name, cat, r.FilePath,
                        vaultPath == null ? (result ?? "Removed") : "Quarantined");
                }
                catch { }
                Console.WriteLine("    -> " + (result ?? "quarantined"));
                Log("[quar] " + name + " -> " + r.FilePath + " (" + result + ")");
            }
            catch (Exception ex) { Log("[quar-error] " + r.FilePath + ": " + ex.Message); }
        }

        /// <summary>Back up the file, ask TQCure32 to cure it, and re-verify. Restores the backup if it didn't take.</summary>
        static bool TryCure(string file, TQScanEngine engine)
        {
            // The cure tool is expected next to this executable. Without it the method returns
            // false and the caller quarantines.
            string cure = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TQCure32.exe");
            if (!File.Exists(cure)) { Log("[cure] TQCure32.exe not present — cannot cure, will quarantine"); return false; }

            // Back it up before the cure touches it.
            string backup = null;
            try
            {
                string dir = Path.Combine(RescueDir, "cure-backup");
                Directory.CreateDirectory(dir);
                // The GUID prefix keeps backups of same-named files apart, for example two
                // different setup.exe files.
                backup = Path.Combine(dir, Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(file));
                File.Copy(file, backup, true);
            }
            catch { backup = null; }

            try
            {
                // The tool's output is ignored; success is judged only by the rescan below.
                RunTool(cure, "cure \"" + file + "\"");
                // If the cure removed the file, the method returns false and the caller goes on to
                // quarantine a path that no longer exists.
                if (!File.Exists(file)) return false;
                var rescan = engine.ScanFile(file, _scanCfg);
                // Only a Clean verdict counts as cured; any other verdict leads to the restore
                // below.
                if (rescan != null && rescan.Verdict == BrateLin.Engine.ScanVerdict.Clean) return true;

                // Cure ran but the file is not clean — put the original back so it can be quarantined.
                if (backup != null && File.Exists(backup))
                {
                    // The original infected file is put back so the caller's quarantine acts on
                    // it. Without a backup, the cure-modified file stays in place.
                    try { File.Copy(backup, file, true); } catch { }
                }
                return false;
            }
            catch (Exception ex)
            {
                Log("[cure] error: " + ex.Message);
                // Same restore on an exception from the tool run or the rescan.
                if (backup != null && File.Exists(backup)) { try { File.Copy(backup, file, true); } catch { } }
                return false;
            }
        }

        /// <summary>
        /// Returns the tool's trimmed standard output, or null when it cannot start, times out or
        /// throws.
        /// </summary>
        static string RunTool(string exe, string args)
        {
            try
            {
                var psi = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (var p = Process.Start(psi))
                {
                    if (p == null) return null;
                    // Both pipes are drained while the tool runs, so a full pipe cannot stall it.
                    var output = p.StandardOutput.ReadToEndAsync();
                    p.StandardError.ReadToEndAsync();
                    // Waits at most 30,000 ms (30 s); a tool still running is killed and null is
                    // returned.
                    if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } return null; }
                    return (output.Result ?? "").Trim();
                }
            }
            catch { return null; }
        }

        static bool LooksLikeFileInfector(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Any name containing a file-infection family or marker triggers a cure attempt;
            // the caller falls back to quarantine when the cure does not take.
            string n = name.ToLowerInvariant();
            // Plain substring match on the lowercased name; for example "W32.Sality.AE" contains
            // "sality" and returns true.
            foreach (var k in FileInfectorKeys) if (n.Contains(k)) return true;
            return false;
        }

        static List<string> FixedDriveRoots()
        {
            var list = new List<string>();
            try
            {
                // Only fixed drives that are ready are included; removable, network and optical
                // drives are left out, for example giving C:\ and D:\.
                foreach (var d in DriveInfo.GetDrives())
                    if (d.DriveType == DriveType.Fixed && d.IsReady) list.Add(d.RootDirectory.FullName);
            }
            catch { }
            return list;
        }

        /// <summary>High-value drop zones — where malware actually lands and self-starts from.</summary>
        static List<string> DefaultDropZones()
        {
            var list = new List<string>();
            // Only existing folders are added, so profiles lacking a folder add nothing for it.
            void add(string p) { if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) list.Add(p); }

            // Takes the first three characters of the Windows folder as the drive root, so
            // C:\Windows gives C:\Users.
            string usersRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows).Substring(0, 3), "Users");
            try
            {
                // Every profile directory is visited, including shared ones; a failure to list
                // profiles leaves only Windows\Temp.
                foreach (var user in Directory.GetDirectories(usersRoot))
                {
                    add(Path.Combine(user, "Downloads"));
                    add(Path.Combine(user, "Desktop"));
                    add(Path.Combine(user, "Documents"));
                    add(Path.Combine(user, @"AppData\Local\Temp"));
                    add(Path.Combine(user, @"AppData\Roaming"));
                    add(Path.Combine(user, @"AppData\Local\Microsoft\Windows\Start Menu\Programs\Startup"));
                }
            }
            catch { }
            // The machine-wide Windows Temp folder is always checked in addition to the per-user
            // folders.
            add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"));
            return list;
        }

        /// <summary>Enumerate files without dying on the first protected directory.</summary>
        static IEnumerable<string> SafeEnumerate(string root)
        {
            // Depth-first walk with an explicit stack, so deep trees need no recursion. An
            // unreadable directory yields nothing and the walk goes on.
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                string dir = stack.Pop();
                string[] subs = null, files = null;
                try { subs = Directory.GetDirectories(dir); } catch { }
                try { files = Directory.GetFiles(dir); } catch { }
                // A directory's files come before its subdirectories are pushed; the stack then
                // visits the last pushed subdirectory first.
                if (files != null) foreach (var f in files) yield return f;
                if (subs != null) foreach (var s in subs) stack.Push(s);
            }
        }

        // ───────────────────────────────── history & logging ─────────────────────────────────

        static void WriteScanHistory(Stopwatch sw)
        {
            try
            {
                string path = Path.Combine(DataDir, "scan_history.jsonl");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var ts = sw.Elapsed;
                // Minutes are not wrapped into hours: 125.4 s gives "2:05", and 75 minutes gives
                // "75:00".
                string elapsed = ((int)ts.TotalMinutes).ToString() + ":" + ts.Seconds.ToString("00");
                var sb = new StringBuilder("{");
                // The id is the UTC time as digits down to milliseconds; ts is the same moment in
                // round-trip format.
                sb.Append("\"id\":\"").Append(DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")).Append('"');
                sb.Append(",\"ts\":\"").Append(DateTime.UtcNow.ToString("o")).Append('"');
                sb.Append(",\"mode\":\"rescue\"");
                sb.Append(",\"target\":\"Rescue Scan\"");
                sb.Append(",\"scanned\":").Append(_scanned);
                sb.Append(",\"threats\":").Append(_threats);
                // A sum of all action counters, so one threat can count more than once, for
                // example a killed process whose file was then quarantined.
                sb.Append(",\"neutralized\":").Append(_cured + _quarantined + _lockedForReboot + _killed + _regRemoved + _driversDisabled);
                sb.Append(",\"elapsed\":\"").Append(elapsed).Append('"');
                sb.Append(",\"status\":\"done\"");
                sb.Append(",\"threatList\":[").Append(string.Join(",", _threatList)).Append(']');
                // One newline-terminated JSON object per run is appended, so the file holds one
                // record per line.
                sb.Append('}').Append('\n');
                File.AppendAllText(path, sb.ToString());
            }
            catch (Exception ex) { Log("[history] " + ex.Message); }
        }

        static string ThreatJson(string name, string cat, string path, string action)
        {
            // All four fields pass through Esc, so backslashes in paths and quotes in names keep
            // the object valid.
            return "{\"name\":\"" + Esc(name) + "\",\"category\":\"" + Esc(cat) +
                   "\",\"path\":\"" + Esc(path) + "\",\"action\":\"" + Esc(action) + "\"}";
        }
        /// <summary>
        /// Backslashes are escaped before quotes, so the backslash added for a quote is not
        /// doubled; for example C:\a"b becomes C:\\a\"b. Null becomes an empty string.
        /// </summary>
        static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }

        static void Log(string msg)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                // Lines use local time; the folder is created on each call, and any write failure
                // is swallowed so logging never stops a scan.
                File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine);
            }
            catch { }
        }

        static void Pause()
        {
            // A hidden/scheduled run with no real console must NOT block on ReadKey.
            if (Environment.UserInteractive && !Console.IsInputRedirected)
            {
                Console.WriteLine("\nPress any key to close…");
                try { Console.ReadKey(true); } catch { }
            }
        }
    }
}
