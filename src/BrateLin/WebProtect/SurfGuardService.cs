using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace BrateLin.WebProtect
{
    // Web Protection (DNS filtering) Windows service: binds the loopback DNS
    // proxy to :53, points the active adapters at 127.0.0.1, and re-evaluates
    // every tick so an enable/disable or a Settings change is picked up
    // automatically.
    public sealed class SurfGuardService : ServiceBase
    {
        public const string InstalledServiceName = "SoldaVikProtect";

        private DnsProxy _proxy;
        private Timer _watch;
        private Timer _statsTimer;
        private BlockListUpdater _updater;
        private WebStatsStore _webStore;
        private MisaTroDomainLookup _cloud;
        private StreamWriter _log;
        private StreamWriter _activity;       // structured per-block JSON lines -> activity.jsonl
        private string _dataDir;
        private readonly WebMetrics _metrics = new WebMetrics();
        // Toast dedup: last-shown registrable domain per category and the last
        // toast time overall, so a site making many requests yields one toast.
        private readonly Dictionary<string, DateTime> _toastDedup = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private DateTime _lastToastUtc = DateTime.MinValue;
        private readonly object _toastLock = new object();
        private readonly object _stateLock = new object();
        private readonly object _logLock = new object();
        private readonly object _actLock = new object();

        // ---- Service Control Manager interop (used to set the display name) ----
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint access);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr scm, string serviceName, uint access);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ChangeServiceConfig(IntPtr svc, uint type, uint start, uint error,
            string binPath, string loadOrderGroup, IntPtr tagId, string dependencies,
            string startName, string password, string displayName);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ChangeServiceConfig2(IntPtr svc, uint infoLevel, ref SERVICE_DESCRIPTION desc);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);
        private const uint SC_MANAGER_CONNECT = 0x0001;
        private const uint SERVICE_QUERY_CONFIG = 0x0001;
        private const uint SERVICE_CHANGE_CONFIG = 0x0002;
        private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
        private const uint SERVICE_CONFIG_DESCRIPTION = 0x00000001;
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SERVICE_DESCRIPTION
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpDescription;
        }

        // One-time rename: set the installed service's display name to "TQWG"
        // (and a neutral description). Runs at OnStart, off the critical
        // path. Idempotent — skips if already TQWG. Logs each result.
        private void EnsureDisplayName()
        {
            try
            {
                new Thread(() =>
                {
                    try
                    {
                        string cur = null;
                        // If the current name cannot be read, cur stays null and the rename is
                        // attempted anyway.
                        try { using (var sc = new ServiceController(InstalledServiceName)) { cur = sc.DisplayName; } } catch { }
                        if (string.Equals(cur, "TQWG",
                                          StringComparison.Ordinal)) return;
                        IntPtr scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
                        if (scm == IntPtr.Zero) { Log("[rename] OpenSCManager failed err=" + Marshal.GetLastWin32Error()); return; }
                        try
                        {
                            IntPtr svc = OpenService(scm, InstalledServiceName,
                                SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);
                            if (svc == IntPtr.Zero) { Log("[rename] OpenService failed err=" + Marshal.GetLastWin32Error()); return; }
                            try
                            {
                                // SERVICE_NO_CHANGE for type, start and error control, together
                                // with null strings, leaves every other setting as it is; only the
                                // display name changes.
                                if (!ChangeServiceConfig(svc, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE,
                                        SERVICE_NO_CHANGE, null, null, IntPtr.Zero, null, null, null, "TQWG"))
                                    Log("[rename] ChangeServiceConfig failed err=" + Marshal.GetLastWin32Error());
                                else
                                {
                                    var desc = new SERVICE_DESCRIPTION { lpDescription = "MisaTro core networking component" };
                                    // The result of setting the description is not checked. Only
                                    // the display-name change decides success.
                                    ChangeServiceConfig2(svc, SERVICE_CONFIG_DESCRIPTION, ref desc);
                                    Log("[rename] service display name set to TQWG (was: " + (cur ?? "?") + ")");
                                }
                            }
                            finally { CloseServiceHandle(svc); }
                        }
                        finally { CloseServiceHandle(scm); }
                    }
                    catch (Exception ex) { Log("[rename] error: " + ex.Message); }
                })
                { IsBackground = true }.Start();
            }
            catch { }
        }

        // Self-heal: remove any DependOnService value from this service's own
        // registry record so it starts independently of the main antivirus
        // service. Runs on a background thread at start.
        private void ClearDependencyOnMainService()
        {
            try
            {
                new Thread(() =>
                {
                    try
                    {
                        using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                            @"SYSTEM\CurrentControlSet\Services\SoldaVikProtect", true))
                        {
                            if (k == null) return;
                            string[] cur = k.GetValue("DependOnService") as string[];
                            // The value is deleted only when it exists and is non-empty, so
                            // repeated starts log nothing.
                            if (cur != null && cur.Length > 0)
                            {
                                k.DeleteValue("DependOnService", false);
                                Log("[depend] cleared DependOnService (was: " + string.Join(",", cur) + ") — SoldaVik now independent of the AV service");
                            }
                        }
                    }
                    catch (Exception ex) { Log("[depend] clear failed: " + ex.Message); }
                })
                { IsBackground = true }.Start();
            }
            catch { }
        }

        public SurfGuardService()
        {
            ServiceName = InstalledServiceName;
            CanStop = true;
            CanShutdown = true;
        }

        private DateTime _bootUtc = DateTime.UtcNow;     // process start (boot-window for DNS heartbeat)
        private int _hbTick;                              // heartbeat counter (logs DNS health every N ticks)

        protected override void OnStart(string[] args)
        {
            try
            {
            _dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "BRATELIN", "WebProtect");
            // The data directory must exist before the two log writers below open their files
            // inside it.
            if (!Directory.Exists(_dataDir)) Directory.CreateDirectory(_dataDir);
            _log = new StreamWriter(Path.Combine(_dataDir, "service.log"), append: true) { AutoFlush = true };
            _activity = new StreamWriter(Path.Combine(_dataDir, "activity.jsonl"), append: true) { AutoFlush = true };

            // Let everyone read the data directory (the GUI shows status from it).

#pragma warning disable CA1416
            try
            {
                // A new DirectorySecurity holding only this rule is applied. Whether inherited
                // entries survive depends on how SetAccessControl merges it; only the Everyone
                // read/execute grant is guaranteed.
                var sec = new DirectorySecurity();
                sec.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    FileSystemRights.ReadAndExecute,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                var di = new DirectoryInfo(_dataDir); di.SetAccessControl(sec);
            }
            catch { }
#pragma warning restore CA1416

            // This is reset here so the 120-second heartbeat window counts from OnStart, not from
            // construction.
            _bootUtc = DateTime.UtcNow;
            Log("=== MisaTro Web Protection service starting ===");
            try { Log("[boot] adapter DNS at start: " + DescribeAdapterDns()); } catch { }

            // SCM/self-heal tasks run on background threads — never on the
            // critical OnStart path.
            EnsureDisplayName();
            ClearDependencyOnMainService();

            // Seeding runs before the first Evaluate and before the updater, so both see the
            // current pack and lists.
            try { SeedManagedListsFromApp(); }   // must run before blocklist updater/eval
            catch (Exception ex) { Log("[seed] " + ex.Message); }
            Evaluate();
            // The first Evaluate runs synchronously above. The timer then checks again every 5 s,
            // and _stateLock keeps ticks from overlapping.
            _watch = new System.Threading.Timer(_ => { try { Evaluate(); } catch (Exception ex) { Log("[watch] " + ex.Message); } }, null, 5000, 5000);

            // Background auto-updater, started after the lists are seeded.
            try { _updater = new BlockListUpdater(_dataDir, Log); _updater.Start(); }
            catch (Exception ex) { Log("[lists] updater start failed: " + ex.Message); }
            }
            catch (Exception ex) { Log("[FATAL] OnStart: " + ex); throw; }
        }

        private void Evaluate()
        {
            lock (_stateLock)
            {
                bool licensed = File.Exists(Path.Combine(_dataDir, "enabled.flag"));
                if (licensed && _proxy == null)
                {
                    Log("[gate] Web Protection enabled — starting DNS filtering");
                    DnsSwitch.CaptureUpstream(_dataDir, Log);
                    DnsProxy proxy;
                    if (BootstrapFromBaseDir(_dataDir, out proxy))
                    { _proxy = proxy; DnsSwitch.PointAdapters(Log); NudgeDnsClient(); DohPolicy.Apply(Log); Log("[READY] filtering on 127.0.0.1:53"); }
                    else Log("[gate] bootstrap failed — will retry on next tick");
                }
                else if (!licensed && _proxy != null)
                {
                    // Protection switched off — restore DNS first, then stop the
                    // proxy, so the adapters are never left on a dead resolver.
                    Log("[gate] Web Protection not licensed — stopping filtering + restoring DNS");
                    // _statsTimer is disposed after the proxy stops so the timer no longer reads
                    // counters from a proxy that has been dropped.
                    DnsSwitch.Restore(Log);
                    DohPolicy.Revert(Log);
                    try { _proxy.Stop(); } catch { }
                    _proxy = null;
                    if (_statsTimer != null) { try { _statsTimer.Dispose(); } catch { } _statsTimer = null; }
                }
                else if (licensed && _proxy != null)
                {
                    // Hot-apply a saved config (category/upstream/safesearch) by
                    // rebuilding the proxy when reload.flag appears.
                    string reload = Path.Combine(_dataDir, "reload.flag");
                    if (File.Exists(reload))
                    {
                        // The flag is deleted before rebuilding. A failed bootstrap puts the
                        // adapters' own DNS back; the next tick then sees licensed && _proxy == null
                        // and starts filtering again through the first branch.
                        try { File.Delete(reload); } catch { }
                        Log("[reload] config changed — rebuilding filter");
                        try { _proxy.Stop(); } catch { }
                        _proxy = null;
                        DnsProxy rebuilt;
                        // The adapters keep pointing at loopback across a successful rebuild; only
                        // the listener is replaced.
                        if (BootstrapFromBaseDir(_dataDir, out rebuilt))
                        {
                            _proxy = rebuilt;
                            // The DNS cache is flushed so answers cached under the old categories
                            // or upstream are not served after the new filter applies.
                            FlushDns();
                            Log("[reload] applied + DNS cache flushed");
                        }
                        else { Log("[reload] bootstrap failed — restoring DNS, will retry"); DnsSwitch.Restore(Log); }
                    }
                }
            }
        }

        protected override void OnStop()
        {
            // User-initiated stop: tear filtering down and restore DNS, unless an
            // upgrade is in progress.
            try
            {
                Log("=== MisaTro Web Protection service stopping ===");
                // Totals are saved before the timers are disposed, so the last counts reach
                // webprotect-totals.json.
                try { if (_webStore != null) _webStore.Save(); } catch { }
                if (_watch != null) { _watch.Dispose(); _watch = null; }
                if (_statsTimer != null) { try { _statsTimer.Dispose(); } catch { } _statsTimer = null; }
                if (_updater != null) { try { _updater.Dispose(); } catch { } _updater = null; }
                lock (_stateLock)
                {
                    if (_proxy != null)
                    {
                        // This is checked only when a proxy is running. If filtering is already
                        // off there is nothing to keep pinned or restore.
                        if (UpgradeInProgress())
                        {
                            // Upgrade path: the new build is about to claim :53 — keep
                            // DNS pinned so the protection gap stays short.
                            Log("[stop] upgrade in progress — keeping DNS pinned (new build will re-bind :53)");
                            try { _proxy.Stop(); } catch { }
                        }
                        else
                        {
                            DnsSwitch.Restore(Log);
                            DohPolicy.Revert(Log);
                            try { _proxy.Stop(); } catch { }
                        }
                        _proxy = null;
                    }
                }
                // _activity is not closed here; only the service log is flushed and closed.
                lock (_logLock) if (_log != null) { _log.Flush(); _log.Close(); _log = null; }
            }
            catch { }
        }

        // True when an upgrade is underway. The marker is a sibling of _dataDir
        // (%PROGRAMDATA%\BRATELIN\) and counts only while younger than 10 minutes.
        private bool UpgradeInProgress()
        {
            try
            {
                var parent = Directory.GetParent(_dataDir);
                if (parent == null) return false;
                string marker = Path.Combine(parent.FullName, "upgrade-in-progress.flag");
                if (!File.Exists(marker)) return false;
                // The marker counts only if written within the last 10 minutes. An older marker is
                // treated as absent, so a stale flag cannot stop DNS from ever being restored on a
                // normal stop.
                return DateTime.UtcNow - File.GetLastWriteTimeUtc(marker) < TimeSpan.FromMinutes(10);
            }
            catch { return false; }
        }

        protected override void OnShutdown()
        {
            // Host reboot / shutdown: never restore DNS. The adapters stay pointed
            // at the loopback filter, and the next OnStart reads enabled.flag and
            // re-arms filtering.
            try
            {
                Log("=== MisaTro Web Protection service shutting down (DNS kept pinned — filtering stays active across reboot) ===");
                try { if (_webStore != null) _webStore.Save(); } catch { }
                lock (_stateLock)
                {
                    // Only the listener is stopped. DnsSwitch.Restore and DohPolicy.Revert are
                    // never called here, which leaves the adapters pinned to loopback through the
                    // reboot.
                    if (_proxy != null) { try { _proxy.Stop(); } catch { } _proxy = null; }
                }
                lock (_logLock) if (_log != null) { _log.Flush(); _log.Close(); _log = null; }
            }
            catch { }
        }

        // First non-comment, non-loopback entry (host or IP) of upstream-manual.txt:
        // an admin-chosen upstream override.
        private static string ReadManualUpstream(string baseDir)
        {
            try
            {
                string fp = Path.Combine(baseDir, "upstream-manual.txt");
                if (!File.Exists(fp)) return null;
                foreach (string l in File.ReadAllLines(fp))
                {
                    string t = l.Trim();
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    // Loopback is skipped here for the same reason as in upstream-dns.txt: it
                    // would forward into this proxy.
                    if (t == "127.0.0.1" || t == "::1") continue;
                    return t;
                }
            }
            catch { }
            return null;
        }

        // Resolves a host name to an IPv4 address; the last good answer is cached
        // in upstream-resolved.txt and used when live resolution fails.
        private string ResolveHostToIp(string hostOrIp, string baseDir)
        {
            IPAddress direct;
            // An IP literal is returned as-is and never written to the last-good cache.
            if (IPAddress.TryParse(hostOrIp, out direct)) return hostOrIp;
            string lastGood = Path.Combine(baseDir, "upstream-resolved.txt");
            try
            {
                foreach (IPAddress a in Dns.GetHostAddresses(hostOrIp))
                {
                    if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        // Only the first IPv4 address is used and cached. IPv6-only names fall
                        // through to the cache.
                        try { File.WriteAllText(lastGood, hostOrIp + "\t" + a.ToString()); } catch { }
                        return a.ToString();
                    }
                }
            }
            catch { }
            // live resolve failed — fall back to last good cache
            try
            {
                if (File.Exists(lastGood))
                {
                    string[] parts = File.ReadAllText(lastGood).Split('\t');
                    // The cache holds one "host<TAB>ip" line and is used only for the same host,
                    // compared case-insensitively.
                    if (parts.Length == 2 && parts[0].Trim().Equals(hostOrIp, StringComparison.OrdinalIgnoreCase)
                        && IPAddress.TryParse(parts[1].Trim(), out direct))
                        return parts[1].Trim();
                }
            }
            catch { }
            return null;
        }

        private bool ValidateResolver(string ip)
        {
            try
            {
                IPAddress ep;
                if (!IPAddress.TryParse(ip, out ep)) return false;
                // one minimal A-query for dns.google to confirm it answers
                byte[] q = new byte[] { 0x12,0x34, 0x01,0x00, 0x00,0x01, 0x00,0x00, 0x00,0x00, 0x00,0x00,
                    3,(byte)'d',(byte)'n',(byte)'s', 6,(byte)'g',(byte)'o',(byte)'o',(byte)'g',(byte)'l',(byte)'e', 0,
                    0x00,0x01, 0x00,0x01 };
                using (var udp = new System.Net.Sockets.UdpClient())
                {
                    // The 1.5 s receive timeout bounds how long one bootstrap can wait for an
                    // unresponsive manual upstream.
                    udp.Client.ReceiveTimeout = 1500;
                    udp.Send(q, q.Length, new IPEndPoint(ep, 53));
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] resp = udp.Receive(ref remote);
                    return resp != null && resp.Length >= 12;
                }
            }
            catch { return false; }
        }

        // Stand up the filter using config + lists found in `baseDir`.
        // Returns false if the bind step fails.
        private bool BootstrapFromBaseDir(string baseDir, out DnsProxy proxy)
        {
            proxy = null;
            var cfg = Config.Load(Path.Combine(baseDir, "config.json"));

            var matcher = new DomainMatcher();
            // Prefer the first real resolver in upstream-dns.txt (captured before
            // the adapters were pointed at us), else cfg.Upstream. Loopback entries
            // are skipped so we never forward through ourselves.
            string chosen = cfg.Upstream;
            string udns = Path.Combine(baseDir, "upstream-dns.txt");
            if (File.Exists(udns))
                foreach (string l in File.ReadAllLines(udns))
                {
                    string t = l.Trim();
                    if (t.Length == 0 || t.StartsWith("#") || t == "127.0.0.1" || t == "::1") continue;
                    IPAddress tip; if (IPAddress.TryParse(t, out tip)) { chosen = t; break; }
                }
            proxy = new DnsProxy(matcher, IPAddress.Parse(chosen));
            // SafeSearch is only available in the full web edition (web-full.flag);
            // the basic edition is malware/phishing-only.
            bool webFull = File.Exists(Path.Combine(baseDir, "web-full.flag"));
            proxy.SafeSearchEnabled = cfg.SafeSearch && webFull;
            Log("[INIT] SafeSearch: " + (proxy.SafeSearchEnabled ? "ON" : "off")
                + (webFull ? "" : " (basic web edition — malware/phishing only)"));
            if (cfg.CloudLookup)
            {
                // _cloud is created once and reused across proxy rebuilds. strict is copied into a
                // local so the lambda keeps the value from this bootstrap.
                if (_cloud == null) _cloud = new MisaTroDomainLookup(Log);
                bool strict = cfg.CloudStrict;
                MisaTroDomainLookup cloud = _cloud;
                // Only the local cloud is captured, not _cloud. A later change to the field does
                // not affect this proxy.
                proxy.CloudCheck = host => cloud.CheckBlock(host, strict);
                Log("[INIT] cloud lookup: ON" + (strict ? " (strict)" : ""));
            }
            else Log("[INIT] cloud lookup: off");

            // _webStore survives rebuilds, so all-time totals keep counting across reloads. The
            // OnBlock handler reads the field, not a copy.
            if (_webStore == null) _webStore = new WebStatsStore(Path.Combine(_dataDir, "webprotect-totals.json"));
            proxy.OnBlock += (host, who, cat) =>
            {
                Log("[BLOCKED] [" + cat + "] " + host);
                WriteActivity(cat, host);
                _metrics.RecordBlock(cat, host);
                _webStore.RecordBlock(cat);
                // Threat categories -> toast.
                if (cat == "malware" || cat == "adult" || cat == "custom") MaybeToast(cat, host);
            };
            proxy.OnError += msg => Log("[warn] " + msg);
            try { proxy.LoadCache(Path.Combine(_dataDir, "dns-cache.bin")); } catch { }
            // The bind runs before any list loads. If it fails, the method returns false before
            // the stats timer or the pack and list loading, and Evaluate does not point the
            // adapters.
            try
            {
                // Bind before the adapters are pointed at us: if :53 is taken, return
                // false so the adapters are never left on a dead loopback resolver.
                proxy.Start(IPAddress.Loopback, 53);
            }
            catch (Exception ex)
            {
                Log("[FATAL] bind :53 failed: " + ex.Message);
                proxy = null;
                return false;
            }
            // :53 is bound — forwarding is live while the lists load.
            Log("[READY] listening on 127.0.0.1:53 (fail-open — forwarding while lists load) · upstream " + chosen);

            // Apply a manually-chosen upstream from upstream-manual.txt AFTER the proxy
            // is listening; it is used only if it resolves and answers a test query.
            try
            {
                string manual = ReadManualUpstream(baseDir);
                if (!string.IsNullOrEmpty(manual))
                {
                    string rip = ResolveHostToIp(manual, baseDir);
                    IPAddress mip;
                    // rip is parsed again because ResolveHostToIp may return the cached text from
                    // upstream-resolved.txt. The cached text is also checked against hostOrIp
                    // before use.
                    if (rip != null && ValidateResolver(rip) && IPAddress.TryParse(rip, out mip))
                    { proxy.SetUpstream(mip); Log("[INIT] using admin upstream '" + manual + "' -> " + rip + " (validated)"); }
                    else Log("[INIT] admin upstream '" + manual + "' did not resolve/answer -> keeping " + chosen);
                }
            }
            catch (Exception ex) { Log("[INIT] manual upstream skipped: " + ex.Message); }
            // Domain-aware DNS: internal suffixes (detected plus internal-suffixes.txt)
            // are forwarded to the domain DNS and never filtered.
            try
            {
                var ds = DomainInfo.InternalSuffixes();
                string sfx = Path.Combine(baseDir, "internal-suffixes.txt");
                if (File.Exists(sfx))
                    foreach (string l in File.ReadAllLines(sfx))
                    {
                        // Leading and trailing dots are trimmed, so ".corp.local." and
                        // "corp.local" count as the same suffix. Duplicates of detected suffixes
                        // are skipped.
                        string t = l.Trim().TrimStart('.').TrimEnd('.');
                        if (t.Length > 0 && !t.StartsWith("#") && !ds.Contains(t)) ds.Add(t);
                    }
                // With no suffixes, InternalSuffixes keeps the proxy's own default.
                if (ds.Count > 0)
                {
                    proxy.InternalSuffixes = ds.ToArray();
                    Log("[INIT] domain-aware DNS: internal suffixes [" + string.Join(", ", ds)
                        + "] -> forwarded to the domain DNS only (never public); public names stay fully filtered");
                }
            }
            catch (Exception ex) { Log("[INIT] domain detection skipped: " + ex.Message); }

            // Category names requested from the encrypted pack.
            var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in cfg.Categories) if (e.Enabled) wanted.Add(e.Name);
            // Basic web edition: only the malware category is requested.
            if (!webFull)
            {
                // In the basic edition, any enabled category other than malware is removed from
                // the pack request. Those categories can still load from their list files in the
                // loop below.
                wanted.IntersectWith(new[] { "malware" });
                Log("[INIT] web categories limited to malware/phishing (basic edition)");
            }

            // Categories found in the encrypted pack; the rest load from their list files.
            string packPath = Path.Combine(baseDir, "blocklists", "webdb.tqwd");
            // LoadEncryptedPack returns the names it actually loaded. Anything in wanted that is
            // absent from the pack falls through to its plain list file.
            var packLoaded = new HashSet<string>(matcher.LoadEncryptedPack(packPath, wanted), StringComparer.OrdinalIgnoreCase);
            if (packLoaded.Count > 0) Log("[INIT] encrypted pack: " + packLoaded.Count + " categories loaded (no plain-text on disk)");
            foreach (var e in cfg.Categories)
            {
                if (!e.Enabled) { Log("[INIT] " + e.Name + " (disabled)"); continue; }
                if (packLoaded.Contains(e.Name))
                {
                    int pc; matcher.Counts.TryGetValue(e.Name, out pc);
                    Log("[INIT] " + e.Name.PadRight(10) + " " + pc.ToString().PadLeft(7) + " domains (encrypted pack)");
                    continue;
                }
                // Relative list paths resolve against baseDir, for example "blocklists\ads.txt"
                // becomes "<baseDir>\blocklists\ads.txt".
                string lp = Path.IsPathRooted(e.File) ? e.File : Path.Combine(baseDir, e.File);
                matcher.LoadCategory(e.Name, lp);
                int c; matcher.Counts.TryGetValue(e.Name, out c);
                Log("[INIT] " + e.Name.PadRight(10) + " " + c.ToString().PadLeft(7) + " domains");
            }
            // Always load local custom blocklist + unsafe-resolver list
            matcher.LoadCategory("custom", Path.Combine(baseDir, "blocklists", "blocklist.txt"));
            int ccount; matcher.Counts.TryGetValue("custom", out ccount);
            if (ccount > 0) Log("[INIT] custom-block " + ccount + " domains");
            matcher.LoadCategory("security", Path.Combine(baseDir, "blocklists", "doh.txt"));
            int dohCount; matcher.Counts.TryGetValue("security", out dohCount);
            if (dohCount > 0) Log("[INIT] doh-block " + dohCount + " resolvers");

            // The allowlist loads after every block category, so the full block set is in place
            // when it is read.
            matcher.LoadAllowlist(Path.Combine(baseDir, "blocklists", "allowlist.txt"));
            if (matcher.AllowCount > 0) Log("[INIT] allowlist " + matcher.AllowCount + " domains");
            Log("[INIT] total blocked: " + matcher.TotalCount);

            // Arm/disarm the TLD-based adult heuristic per Settings.
            bool adultOn = false;
            // If several entries are named "adult", the last one wins. Strict mode is armed only
            // when the adult category is enabled.
            foreach (var ent in cfg.Categories)
                if (string.Equals(ent.Name, "adult", StringComparison.OrdinalIgnoreCase)) adultOn = ent.Enabled;
            matcher.SetAdultHeuristics(adultOn, adultOn && cfg.StrictAdult);
            Log("[INIT] adult heuristics: TLD=" + (adultOn ? "on" : "off")
                + " strict=" + (adultOn && cfg.StrictAdult ? "on" : "off"));

            // This is set last, so full enforcement starts only after every list, the allowlist
            // and the heuristics are loaded.
            proxy.FilteringReady = true;    // flip proxy to full enforcement
            Log("[READY] filtering active — 127.0.0.1:53");

            string statsPath = Path.Combine(_dataDir, "stats.json");
            // proxyRef pins the proxy this timer reports on. Any earlier timer is disposed first
            // so two timers never write stats.json at once.
            DnsProxy proxyRef = proxy;
            if (_statsTimer != null)
            {
                try { _statsTimer.Dispose(); } catch { }
                _statsTimer = null;
            }
            _statsTimer = new System.Threading.Timer(_ =>
            {
                try
                {
                    // DNS-health heartbeat: logged every tick during the boot
                    // window (<120s uptime), then every 7 ticks (~21s).
                    if ((DateTime.UtcNow - _bootUtc).TotalSeconds < 120 || (++_hbTick % 7) == 0)
                        DnsHeartbeat(proxyRef);
                    // Persist the DNS cache periodically.
                    if ((_hbTick % 10) == 0) { try { proxyRef.SaveCache(Path.Combine(_dataDir, "dns-cache.bin")); } catch { } }
                    // Web Protection all-time block totals -> webprotect-totals.json.
                    if ((_hbTick % 10) == 0) { try { if (_webStore != null) _webStore.Save(); } catch { } }
                }
                catch { }
                try
                {
                    string json = "{\"queries\":" + proxyRef.Queries + ",\"blocked\":" + proxyRef.Blocked
                                + ",\"cloudBlocked\":" + proxyRef.CloudBlocked
                                + ",\"forwarded\":" + proxyRef.Forwarded + ",\"ts\":\"" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\"}";
                    File.WriteAllText(statsPath, json);
                    // The file gets an explicit Everyone read ACL after each write, so the
                    // unprivileged GUI can read it. Failures are ignored.
                    try { var fs = new FileSecurity(); fs.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.ReadAndExecute, AccessControlType.Allow)); new FileInfo(statsPath).SetAccessControl(fs); } catch { }

                    // webstats.json refreshed every tick.
                    try
                    {
                        _metrics.SampleTotals(proxyRef.Queries, proxyRef.Blocked);
                        string wjpath = Path.Combine(_dataDir, "webstats.json");
                        File.WriteAllText(wjpath, _metrics.ToJson());
                        try { var fs = new FileSecurity(); fs.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.ReadAndExecute, AccessControlType.Allow)); new FileInfo(wjpath).SetAccessControl(fs); } catch { }
                    } catch { }
                }
                catch { }
            }, null, 1000, 3000);   // 3s: near-live data for webstats + stats

            // Reclaim startup garbage now.
            try
            {
                // This is a forced, blocking, compacting full collection. It runs on the bootstrap
                // path, which holds _stateLock when called from Evaluate.
                System.GC.Collect(System.GC.MaxGeneration, GCCollectionMode.Forced, true, true);
                System.GC.WaitForPendingFinalizers();
            }
            catch { }

            return true;
        }

        private void Log(string msg)
        {
            lock (_logLock)
                if (_log != null) _log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg);
        }

        // One-line snapshot of each adapter with its currently configured DNS
        // servers (or DHCP), logged at service start.
        private static string DescribeAdapterDns()
        {
            try
            {
                var psi = new ProcessStartInfo("netsh", "interface ipv4 show dnsservers")
                { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, WindowStyle = ProcessWindowStyle.Hidden };
                string outp;
                using (var p = Process.Start(psi))
                {
                    // The output is read to the end before waiting, so a full pipe buffer cannot
                    // block netsh.
                    outp = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(4000)) { try { p.Kill(); } catch { } }
                }
                var sb = new System.Text.StringBuilder();
                string cur = ""; string line;
                foreach (string l in outp.Split('\n'))
                {
                    string t = l.Trim();
                    if (t.StartsWith("Configuration for interface", StringComparison.OrdinalIgnoreCase))
                        cur = t.Substring(t.IndexOf('"') + 1).TrimEnd('"');
                    // A server alone on its line, or the first one after the static label.
                    else if (t.IndexOf("DHCP", StringComparison.OrdinalIgnoreCase) < 0
                             && System.Text.RegularExpressions.Regex.IsMatch(t, @"(^|\s)\d{1,3}(\.\d{1,3}){3}$"))
                        sb.Append(cur).Append('=').Append(t.Substring(t.LastIndexOf(' ') + 1)).Append("  ");
                    else if (t.IndexOf("DHCP", StringComparison.OrdinalIgnoreCase) >= 0 && cur.Length > 0)
                    { sb.Append(cur).Append("=DHCP  "); cur = ""; }
                }
                line = sb.ToString().Trim();
                return line.Length > 0 ? line : "(none parsed)";
            }
            catch (Exception ex) { return "err:" + ex.Message; }
        }

        // Live DNS-path heartbeat: counters, readiness and the age of the last
        // successful forward, in one log line.
        private void DnsHeartbeat(DnsProxy p)
        {
            try
            {
                if (p == null) return;
                double up = (DateTime.UtcNow - _bootUtc).TotalSeconds;
                // DateTime.MinValue marks that no forward has succeeded yet.
                string lastOk = p.LastForwardOkUtc == DateTime.MinValue ? "never"
                    : ((int)(DateTime.UtcNow - p.LastForwardOkUtc).TotalSeconds).ToString() + "s-ago(" + p.LastResolverOk + ")";
                Log("[dns-hb] up=" + ((int)up) + "s ready=" + p.FilteringReady
                    + " q=" + p.Queries + " fwd=" + p.Forwarded + " blk=" + p.Blocked + " cname=" + p.CnameBlocks
                    + " hit=" + p.CacheHits + " fwdFail=" + p.ForwardFails + " fallback=" + p.FallbackUses
                    + " stale=" + p.CacheServed + " lastOk=" + lastOk);
            }
            catch { }
        }

        private void WriteActivity(string cat, string host)
        {
            lock (_actLock)
            {
                if (_activity == null) return;
                var sb = new StringBuilder(128);
                sb.Append("{\"ts\":\"").Append(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
                sb.Append("\",\"cat\":\"").Append(cat);
                // Only the host is escaped; cat comes from the proxy's own category names.
                sb.Append("\",\"host\":\"").Append(EscapeJson(host)).Append("\"}");
                _activity.WriteLine(sb.ToString());
            }
        }

        // After we rebind the adapter, flush the cache and restart the Windows DNS
        // Client so apps see the new nameserver immediately.
        private void NudgeDnsClient()
        {
            FlushDns();
            try
            {
                // Restart the DNS Client so per-app stub resolvers rebind.
                RunSc("stop Dnscache");
                RunSc("start Dnscache");
                FlushDns();
                Log("[dns] nudged DNS Client (flush + Dnscache restart) to adopt 127.0.0.1 immediately");
            }
            catch { }
        }

        private void RunSc(string args)
        {
            try
            {
                var psi = new ProcessStartInfo("sc.exe", args)
                    { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
                using (var p = Process.Start(psi))
                    if (p != null && !p.WaitForExit(5000)) { try { p.Kill(); } catch { } }
            }
            catch { }
        }

        private static void FlushDns()
        {
            try
            {
                var psi = new ProcessStartInfo("ipconfig", "/flushdns")
                    { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
                using (var p = Process.Start(psi))
                    if (p != null && !p.WaitForExit(4000)) { try { p.Kill(); } catch { } }
            }
            catch { }
        }

        internal static string EscapeJson(string s)
        {
            // Only backslash and double quote are escaped; control characters pass through
            // unchanged.
            if (s == null) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static readonly string[] ManagedLists = new string[]
        {
            "ads.txt", "malware.txt", "trackers.txt", "annoyances.txt", "adult.txt", "doh.txt"
        };

        // First start / post-update: populate %PROGRAMDATA%\BRATELIN\WebProtect
        // from the install dir. When a pre-built .tqwd pack ships, only the pack
        // and doh.txt are seeded and plain category lists are removed.
        private void SeedManagedListsFromApp()
        {
            string appRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "webprotect", "blocklists");
            if (!Directory.Exists(appRoot)) return;
            string bl = Path.Combine(_dataDir, "blocklists");
            Directory.CreateDirectory(bl);
            // The pack's presence in the install directory decides the mode. In pack mode the
            // plain category lists are deleted from both the install and data directories.
            bool packPresent = File.Exists(Path.Combine(appRoot, "webdb.tqwd"));
            // Pack build: never seed category .txt/.tqwh back onto disk.
            string[] mList = packPresent ? new[] { "webdb.tqwd", "doh.txt" } : ManagedLists;
            if (packPresent)
            {
                foreach (string disc in new[] { "ads.txt", "malware.txt", "trackers.txt", "annoyances.txt", "adult.txt", "avdb.tqwh" })
                {
                    try { string sp = Path.Combine(appRoot, disc); if (File.Exists(sp)) File.Delete(sp); } catch { }
                    try { string dp = Path.Combine(bl, disc); if (File.Exists(dp)) File.Delete(dp); } catch { }
                }
            }

            int refreshed = 0;
            foreach (string f in mList)
            try
            {
                string src = Path.Combine(appRoot, f);
                if (!File.Exists(src)) continue;
                string dest = Path.Combine(bl, f);
                // Refresh when missing OR differs (size + hash check via FilesEqual).
                if (File.Exists(dest) && FilesEqual(src, dest)) continue;
                File.Copy(src, dest, true);
                refreshed++;
                Log("[seed] refreshed " + f + " from install dir");
            }
            catch (Exception ex) { Log("[seed] " + f + ": " + ex.Message); }
            if (refreshed > 0) Log("[seed] " + refreshed + " managed list(s) updated");
        }

        private static bool FilesEqual(string a, string b)
        {
            try
            {
                var ia = new FileInfo(a); var ib = new FileInfo(b);
                // A size mismatch returns early without hashing. Any read error counts as
                // different, which forces a copy.
                if (ia.Length != ib.Length) return false;
                using (var ha = SHA256.Create())
                using (var hb = SHA256.Create())
                using (var fa = File.OpenRead(a))
                using (var fb = File.OpenRead(b))
                {
                    var da = ha.ComputeHash(fa); var db = hb.ComputeHash(fb);
                    // Equal digests from the two SHA-256 computations mean equal content.
                    for (int i = 0; i < da.Length; i++) if (da[i] != db[i]) return false;
                    return true;
                }
            }
            catch { return false; }
        }

        // Registrable domain = last two labels (e.g. evil.bad.com -> bad.com).
        private static string RegistrableDomain(string host)
        {
            if (string.IsNullOrEmpty(host)) return host;
            host = host.TrimEnd('.');
            int last = host.LastIndexOf('.');
            // last <= 0 covers hosts with no dot and hosts whose only dot is leading, for example
            // ".com".
            if (last <= 0) return host; // single-label host (shouldn't happen)
            // This searches backwards from the character before the last dot. For "evil.bad.com",
            // last = 8 and prev = 4, which gives "bad.com".
            int prev = host.LastIndexOf('.', last - 1);
            // With no earlier dot the host already has two labels, for example "bad.com", and is
            // returned unchanged.
            return prev >= 0 ? host.Substring(prev + 1) : host;
        }

        // Throttled block-event signaller: appends web-block records to the
        // shared quarantine log, where a user-side watcher shows the popup. No UI
        // is spawned from the service itself.
        private void MaybeToast(string cat, string host)
        {
            try
            {
                string domain = RegistrableDomain(host);
                DateTime now = DateTime.UtcNow;
                lock (_toastLock)
                {
                    // Per (cat, domain) dedup over a window: a site making many
                    // requests yields exactly ONE event.
                    string key = cat + "|" + domain;
                    DateTime prev;
                    if (_toastDedup.TryGetValue(key, out prev))
                        if ((now - prev).TotalSeconds < 120) return;
                    // Global throttle so a page's many requests can't yield a burst.
                    if ((now - _lastToastUtc).TotalSeconds < 15) return;
                    _toastDedup[key] = now;
                    _lastToastUtc = now;
                    // Bound the map: drop it wholesale on growth to avoid unbounded memory.
                    if (_toastDedup.Count > 512) _toastDedup.Clear();
                }
                // The quarantine log sits beside WebProtect under %PROGRAMDATA%\BRATELIN, not
                // inside _dataDir.
                string baseDir = Path.GetDirectoryName(_dataDir);
                if (string.IsNullOrEmpty(baseDir)) return;
                string qdir = Path.Combine(baseDir, "quarantine");
                try { Directory.CreateDirectory(qdir); } catch { }
                string log = Path.Combine(qdir, "quarantine_log.jsonl");
                string ts = now.ToString("o");
                string record = "{\"type\":\"web-block\",\"cat\":\"" + EscapeJson(cat)
                    + "\",\"host\":\"" + EscapeJson(domain) + "\",\"ts\":\"" + ts + "\"}";
                // The write happens outside _toastLock. Concurrent blocks can append lines
                // interleaved in time, but each call writes one whole record.
                File.AppendAllText(log, record + Environment.NewLine);
                Log("[toast] web-block signalled -> " + cat + " " + domain);
            }
            catch { /* popup is best-effort; never crash the service */ }
        }
    }
}
