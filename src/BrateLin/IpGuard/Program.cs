/*
 * Entry point for the IP guard. With no arguments it runs as a Windows service; --console runs the
 * same monitor in the foreground until Ctrl+C, and --check prints one address's verdict. Every
 * mode reads its lists and flags from DataDir.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace BrateLin.IpGuard
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            if (args != null && args.Length > 0)
            {
                // Only the first argument selects the mode, and it is compared without case. A
                // --check with no address falls through to service mode.
                string a = args[0].ToLowerInvariant();
                if (a == "--console" || a == "-c") { RunConsole(); return; }
                if (a == "--check" && args.Length > 1) { RunCheck(args[1]); return; }
            }
            ServiceBase.Run(new IpGuardService());
        }

        internal static string DataDir()
        {
            // The folder is created on every call, so callers can write into it straight away.
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRATELIN", "IpGuard");
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Foreground run (Admin cmd): watch live TCP and live-block bad destinations.</summary>
        private static void RunConsole()
        {
            var dir = DataDir();
            Action<string> log = delegate(string m) { Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "  " + m); };
            using (var wfp = new WfpIpBlocker())
            {
                if (!wfp.Open()) { Console.WriteLine("WFP open failed — run elevated."); return; }
                var rep = new IpReputation(dir, log);
                bool strict = File.Exists(Path.Combine(dir, "strict.flag"));
                using (var mon = new ConnectionMonitor(rep, wfp, strict, log))
                {
                    mon.Start(2000);
                    Console.WriteLine("SelneRo console mode — watching outbound connections. Blocks: " + wfp.Count + ". Ctrl+C to exit.");
                    var wait = new ManualResetEventSlim(false);
                    // Cancelling the event stops Ctrl+C from ending the process at once. The using
                    // blocks then dispose the monitor and afterwards the WFP session, which
                    // removes its filters.
                    Console.CancelKeyPress += delegate(object s, ConsoleCancelEventArgs e) { e.Cancel = true; wait.Set(); };
                    wait.Wait();
                }
            }
            Console.WriteLine("Exited — all WFP filters auto-removed.");
        }

        /// <summary>Diagnose a verdict for one IP: `--check 203.0.113.4`.</summary>
        private static void RunCheck(string ip)
        {
            var rep = new IpReputation(DataDir(), delegate(string m) { Console.WriteLine(m); });
            if (rep.IsAllowlisted(ip)) { Console.WriteLine(ip + " -> ALLOWLISTED (private/reserved/user)"); return; }
            var v = rep.CheckNow(ip, false, delegate(string x, bool bad) { Console.WriteLine("  late: " + x + " bad=" + bad); });
            Console.WriteLine(ip + " -> " + v + " (UNKNOWN warms the cloud in the background — watch for a 'late:' line)");
            // The pause keeps the process alive so a background cloud answer can still print its
            // late: line. Pool threads end with the process.
            Thread.Sleep(2500);
        }
    }
}
