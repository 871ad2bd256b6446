/*
 * Entry point that picks a mode from the first command-line argument: resetting settings, building
 * or checking an encrypted list pack, running as a Windows service, running a single-instance tray
 * app, or, when no flag matches, a console DNS proxy. In console mode it reads config.json next to
 * the executable and loads each enabled category list plus an allowlist into one DomainMatcher. It
 * then chooses an upstream resolver and hands both to Run, which binds the proxy to loopback port
 * 53 and blocks forever. SafeSearch is a static table from search-engine host names to fixed
 * addresses, looked up after normalising case and a trailing dot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;

namespace BrateLin.WebProtect
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // The flag checks run in order and each returns, so only the first matching flag acts;
            // args[0] is compared case-insensitively.
            if (args != null && args.Length >= 1 && args[0].Equals("--reset-dns", StringComparison.OrdinalIgnoreCase))
            {
                // Console write errors are swallowed so that a missing or closed console cannot
                // abort the reset.
                Action<string> log = m =>
                {
                    try { Console.WriteLine(m); }
                    catch { }
                };
                // Restore runs before Revert, and both report through the same logger.
                DnsSwitch.Restore(log);
                DohPolicy.Revert(log);
                return 0;
            }

            // --pack IN_DIR OUT_FILE cat1,cat2,...   (build encrypted pack)
            if (args != null && args.Length >= 4 &&
                args[0].Equals("--pack", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Categories arrive as one comma-separated argument with empty entries
                    // dropped, so "ads,,malware" gives two categories and prints "packed 2
                    // categories".
                    var cats = args[3].Split(new[] { ',' },
                        StringSplitOptions.RemoveEmptyEntries);
                    // The output path is args[2] but is passed last, after the category names.
                    DomainMatcher.BuildEncryptedPack(args[1], cats, args[2]);
                    Console.WriteLine("packed " + cats.Length + " categories -> " + args[2]);
                    return 0;
                }
                catch (Exception ex)
                {
                    // Any exception from splitting or packing becomes exit code 1 with its
                    // message.
                    Console.WriteLine("pack failed: " + ex.Message);
                    return 1;
                }
            }

            // --verify-pack IN_DIR PACK_FILE cat1,cat2,...
            if (args != null && args.Length >= 4 &&
                args[0].Equals("--verify-pack", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var cats = args[3].Split(new[] { ',' },
                        StringSplitOptions.RemoveEmptyEntries);
                    // Loads each category from IN_DIR/name.txt into one matcher and the pack into
                    // a second, then compares only the totals: 0 means equal, 2 unequal, 1 an
                    // exception. Equal totals do not show that the same domains were loaded.
                    var a = new DomainMatcher();
                    foreach (var c in cats)
                        a.LoadCategory(c, Path.Combine(args[1], c + ".txt"));
                    var b = new DomainMatcher();
                    var loaded = b.LoadEncryptedPack(args[2]);
                    Console.WriteLine("text total=" + a.TotalCount
                                      + "  pack total=" + b.TotalCount
                                      + "  cats=" + loaded.Count
                                      + "  MATCH=" + (a.TotalCount == b.TotalCount));
                    return a.TotalCount == b.TotalCount ? 0 : 2;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("verify failed: " + ex.Message);
                    return 1;
                }
            }

            // ServiceBase.Run blocks until the service stops, so 0 is returned only after
            // shutdown.
            if (args != null && args.Length >= 1 && args[0].Equals("--service", StringComparison.OrdinalIgnoreCase))
            {
                // Windows service entry (run by the SCM, not a console window)
                ServiceBase.Run(new SurfGuardService());
                return 0;
            }

            if (args != null && args.Length >= 1 && args[0].Equals("--tray", StringComparison.OrdinalIgnoreCase))
            {
                // Single-instance guard: only one tray icon at a time.
                bool createdNew;
                // The Local\ prefix scopes the mutex to the current session, and the using block
                // holds it for as long as Application.Run keeps the tray running.
                using (var mtx = new Mutex(true, @"Local\SurfGuardDnsTray", out createdNew))
                {
                    // A second launch in the same session exits quietly with code 0.
                    if (!createdNew) return 0;   // another instance is already running

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new TrayApp());
                }
                return 0;
            }

            // UTF-8 output lets the em dash in the fallback message print correctly.
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Banner();

            // Config and list paths resolve against the executable's folder, not the current
            // directory.
            string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var cfgPath = Path.Combine(baseDir, "config.json");
            var cfg = Config.Load(cfgPath);

            // Fallback: no config -> tiny test list (demo only)
            if (cfg.Categories.Count == 0)
            {
                var t = new DomainMatcher();
                var fallback = Path.Combine(baseDir, "blocklists", "test.txt");
                if (File.Exists(fallback)) t.LoadCategory("test", fallback);
                Console.WriteLine("[INIT] No config.json — using fallback test list (" + t.TotalCount + " domains)");
                Run(t, "1.1.1.1");
                return 0;
            }
            var matcher = new DomainMatcher();
            foreach (var cat in cfg.Categories)
            {
                if (!cat.Enabled)
                {
                    Console.WriteLine("[INIT] " + cat.Name + "  (disabled)");
                    continue;
                }
                // Relative list paths in the config are taken against baseDir; rooted paths are
                // used as given.
                var path = Path.IsPathRooted(cat.File) ? cat.File : Path.Combine(baseDir, cat.File);
                matcher.LoadCategory(cat.Name, path);
                // TryGetValue leaves n at 0 when the category has no count entry, so the log then
                // shows 0.
                int n; matcher.Counts.TryGetValue(cat.Name, out n);
                Console.WriteLine("[INIT] " + cat.Name.PadRight(10) + " " + n.ToString().PadLeft(7) +
                                  " domains  <-  " + Path.GetFileName(path));
            }

            // allowlist (never block) — path derived from blocklists dir
            var allowPath = Path.Combine(Path.Combine(baseDir, "blocklists"), "allowlist.txt");
            // The allowlist is loaded after all categories, and its line is printed only when it
            // holds entries.
            matcher.LoadAllowlist(allowPath);
            if (matcher.AllowCount > 0) Console.WriteLine("[INIT] allowlist  " + matcher.AllowCount.ToString().PadLeft(7) + " domains  (never blocked)");
            Console.WriteLine("[INIT] Total unique blocked domains: " + matcher.TotalCount);

            // Upstream: prefer upstream-dns.txt over the config.json default.
            string upstream = cfg.Upstream;
            string upstreamFile = Path.Combine(baseDir, "upstream-dns.txt");
            if (File.Exists(upstreamFile))
            {
                string chosen = null;
                foreach (var line in File.ReadAllLines(upstreamFile))
                {
                    var t = line.Trim();
                    if (t.Length == 0 || t.StartsWith("#") || t == "127.0.0.1" || t == "::1") continue;
                    IPAddress ipTest;
                    if (IPAddress.TryParse(t, out ipTest)) { chosen = t; break; }
                }
                if (chosen != null)
                {
                    upstream = chosen;
                    Console.WriteLine("[INIT] Upstream DNS auto-detected: " + upstream + "  (from upstream-dns.txt)");
                }
                else
                {
                    Console.WriteLine("[INIT] Upstream DNS: " + upstream + "  (config default)");
                }
            }
            else
            {
                Console.WriteLine("[INIT] Upstream DNS: " + upstream + "  (config default)");
            }
            // cfg.Upstream is not checked here; a value that is not an IP makes IPAddress.Parse in
            // Run throw.
            Run(matcher, upstream, cfg.SafeSearch);
            return 0;
        }

        static void Run(DomainMatcher matcher, string upstream)
        {
            Run(matcher, upstream, false);
        }

        static void Run(DomainMatcher matcher, string upstream, bool safeSearch)
        {
            // Parse throws FormatException on a malformed upstream string, and nothing here
            // catches it.
            var proxy = new DnsProxy(matcher, IPAddress.Parse(upstream));
            proxy.SafeSearchEnabled = safeSearch;
            proxy.FilteringReady = true; // the lists are loaded before the proxy is made
            Console.WriteLine("[INIT] SafeSearch: " + (safeSearch ? "ON" : "off"));

            // Only host and category are printed; the middle argument is ignored. The colour is
            // reset after each line.
            proxy.OnBlock += (host, who, cat) =>
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("[BLOCKED] [" + cat.PadRight(10) + "] " + host);
                Console.ResetColor();
            };
            proxy.OnError += msg =>
            {
                Console.ForegroundColor = ConsoleColor.DarkYellow;
                Console.WriteLine("[warn]    " + msg);
                Console.ResetColor();
            };

            try
            {
                // A SocketException here, such as the port already being in use, ends the process
                // with exit code 3 before READY is printed.
                proxy.Start(IPAddress.Loopback, 53);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                Console.WriteLine("[FATAL] Bind 127.0.0.1:53 failed: " + ex.Message);
                Console.WriteLine("  Something else is using port 53. Try: net stop SharedAccess");
                Environment.Exit(3);
            }

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("[READY] DNS proxy on 127.0.0.1:53. Press Ctrl+C to stop.");
            Console.WriteLine("[HINT ] Test: nslookup doubleclick.net 127.0.0.1");
            Console.ResetColor();

            // Setting e.Cancel stops the runtime from killing the process at once, so the counters
            // print and Stop runs before the explicit exit with 0.
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                Console.WriteLine(); Console.WriteLine("[EXIT] Q=" + proxy.Queries + "  Blocked=" + proxy.Blocked + "  Forwarded=" + proxy.Forwarded);
                proxy.Stop(); Environment.Exit(0);
            };

            // Refreshes the console title from the proxy counters every 1000 ms, starting
            // immediately.
            var title = new System.Threading.Timer(_ =>
                Console.Title = "SurfGuardDns  |  Q=" + proxy.Queries + "  blocked=" + proxy.Blocked + "  fwd=" + proxy.Forwarded,
                null, 0, 1000);
            // The main thread parks here for good; shutdown happens only through the Ctrl+C
            // handler or Environment.Exit.
            Thread.Sleep(Timeout.Infinite);
            // The reference after the sleep keeps the timer reachable, so the garbage collector
            // cannot collect it and stop the title updates.
            GC.KeepAlive(title);
        }

        static void Banner()
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("======================================================");
            Console.WriteLine("  SurfGuardDns  P2  |  local DNS blocker");
            Console.WriteLine("  5 categories: malware / trackers / ads / annoy / adult");
            Console.WriteLine("======================================================");
            Console.ResetColor();
        }
    }

    public static class SafeSearch
    {
        /// <summary>
        /// Filled once by Build when the class is first used, and only read after that.
        /// </summary>
        static readonly Dictionary<string, IPAddress> _map = Build();

        /// <summary>
        /// Keys compare case-insensitively, and a later assignment to the same host overwrites an
        /// earlier one.
        /// </summary>
        static Dictionary<string, IPAddress> Build()
        {
            var m = new Dictionary<string, IPAddress>(StringComparer.OrdinalIgnoreCase);

            // Google country domains -> one forcesafesearch address
            var googleIp = IPAddress.Parse("216.239.38.120");
            foreach (var d in GoogleHosts()) m[d] = googleIp;

            // Bing — strict mode address
            var bingIp = IPAddress.Parse("204.79.197.220");
            foreach (var d in new[] { "www.bing.com", "bing.com", "cn.bing.com", "www.bing.co.in", "bing.co.in" })
                m[d] = bingIp;

            // YouTube Restricted Mode — forcesafesearch address too
            var ytIp = IPAddress.Parse("216.239.38.120");
            foreach (var d in new[] { "www.youtube.com", "youtube.com", "m.youtube.com",
                                      "youtubei.googleapis.com", "youtube.googleapis.com" })
                m[d] = ytIp;

            // DuckDuckGo safe mode
            var ddgIp = IPAddress.Parse("40.89.244.238");
            foreach (var d in new[] { "duckduckgo.com", "www.duckduckgo.com" })
                m[d] = ddgIp;

            return m;
        }

        static IEnumerable<string> GoogleHosts()
        {
            // common Google country TLDs
            string[] tlds = {
                "com","co.in","co.uk","com.au","ca","de","fr","es","it","nl","com.br","com.mx",
                "co.jp","co.kr","com.hk","com.tw","com.sg","ae","sa","ru","pl","cz","at","ch",
                "se","no","dk","fi","com.tr","com.eg","co.za","ie","gr","pt","hu","ro"
            };
            foreach (var t in tlds)
            {
                yield return "www.google." + t;
                yield return "google." + t;
                yield return "encrypted.google." + t;
            }
        }

        /// <summary>If host is a safe-search endpoint, return the strict VIP to return.</summary>
        public static bool TryGetIp(string host, out IPAddress ip)
        {
            // Null or empty input returns false with ip set to null.
            if (string.IsNullOrEmpty(host)) { ip = null; return false; }
            return _map.TryGetValue(host.ToLowerInvariant().TrimEnd('.'), out ip);
        }

        public static bool IsSafeSearchHost(string host)
        {
            // The address is discarded; only whether the host is in the table matters.
            IPAddress _; return TryGetIp(host, out _);
        }
    }
}
