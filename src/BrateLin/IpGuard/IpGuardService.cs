/*
 * Runs the outbound IP guard as a service. OnStart opens an appending log, a WFP session, and a
 * connection monitor fed by reputation verdicts. OnStop tears them down in reverse order.
 */
using System;
using System.IO;
using System.ServiceProcess;

namespace BrateLin.IpGuard
{
    /// <summary>
    /// The IP guard as a Windows service: the console mode's work (WFP session, live TCP watch,
    /// blocks) in the background, logged to ipguard.log in the data dir.
    /// </summary>
    public sealed class IpGuardService : ServiceBase
    {
        private WfpIpBlocker _wfp;
        private ConnectionMonitor _mon;
        private StreamWriter _log;
        private readonly object _logLock = new object();

        public IpGuardService()
        {
            ServiceName = "BrateLinIpGuard";
            CanStop = true;
            CanShutdown = true;
        }

        private void Log(string m)
        {
            lock (_logLock) if (_log != null) _log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + m);
        }

        protected override void OnStart(string[] args)
        {
            string dir = Program.DataDir();
            _log = new StreamWriter(Path.Combine(dir, "ipguard.log"), true) { AutoFlush = true };
            _wfp = new WfpIpBlocker();
            // Throwing here makes the service fail to start instead of running without a block
            // session.
            if (!_wfp.Open()) { Log("[start] WFP open failed"); throw new InvalidOperationException("WFP open failed"); }
            bool strict = File.Exists(Path.Combine(dir, "strict.flag"));
            _mon = new ConnectionMonitor(new IpReputation(dir, Log), _wfp, strict, Log);
            _mon.Start(2000);
            Log("[start] watching outbound connections" + (strict ? " (strict)" : ""));
        }

        protected override void OnStop()
        {
            // The monitor stops before the blocker it was given is closed. The filter count is
            // read first because Dispose clears it.
            if (_mon != null) { _mon.Dispose(); _mon = null; }
            int n = _wfp != null ? _wfp.Count : 0;
            if (_wfp != null) { _wfp.Dispose(); _wfp = null; }
            Log("[stop] stopped; " + n + " block filter(s) removed with the session");
            // Each field is nulled after use, so a repeated OnStop disposes nothing twice and its
            // Log call finds no writer.
            lock (_logLock) { if (_log != null) { _log.Close(); _log = null; } }
        }

        protected override void OnShutdown() { OnStop(); }
    }
}
