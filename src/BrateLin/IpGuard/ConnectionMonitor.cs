/*
 * Polls the IPv4 and IPv6 TCP tables through GetExtendedTcpTable on a timer and builds a map from
 * each remote address to its owning pid, skipping listening rows and all-zero addresses. Each
 * address not yet seen and not allowlisted goes to IpReputation.CheckNow. An immediate Block
 * verdict is sent to WfpIpBlocker.BlockIp, and a verdict delivered later through OnLateVerdict is
 * blocked the same way. The seen set and the ip-to-pid map are shared by the timer callback and
 * the late-verdict callback, so both are read and written only under _gate. Start begins polling
 * and Dispose stops it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace BrateLin.IpGuard
{
    /// <summary>
    /// Watches the system's *live* outbound TCP connections and blocks any destination that verdicts BAD —
    /// the same per-connection check done for sites, but applied to raw IPs at the OS network layer.
    ///
    /// Polls the IPv4 + IPv6 connection tables (IP Helper API), maps each new remote IP to its owning
    /// process, checks the cache/allowlist instantly, and queries the cloud in the background
    /// for never-seen IPs (a late BAD verdict blocks it retroactively).
    /// </summary>
    public sealed class ConnectionMonitor : IDisposable
    {
        private readonly IpReputation _rep;
        private readonly WfpIpBlocker _wfp;
        private readonly Action<string> _log;
        private readonly Action<string, string, string> _onBlock;   // ip, reason, "name (pid P)"
        private readonly bool _strict;
        private Timer _timer;
        private bool _disposed;

        /// <summary>
        /// Addresses already handed to the reputation check, so each address is checked once; after
        /// the set passes 20000 entries it is cleared and every live address is checked again.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last known owning pid per address, used to name the process when a late verdict arrives;
        /// after a clear, the lookup yields pid 0 and ProcName returns an empty string.
        /// </summary>
        private readonly Dictionary<string, uint> _ipPid = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        private readonly object _gate = new object();

        public ConnectionMonitor(IpReputation rep, WfpIpBlocker wfp, bool strict, Action<string> log, Action<string, string, string> onBlock = null)
        {
            _rep = rep; _wfp = wfp; _strict = strict;
            // Null callbacks become no-ops so later calls need no null checks.
            _log = log ?? delegate { };
            _onBlock = onBlock ?? delegate { };
        }

        /// <summary>
        /// Gives "name.exe (pid P)"; pid 0 gives "", and a process that has exited or cannot be
        /// opened gives "pid P"; if MainModule throws, ProcessName plus ".exe" is used instead.
        /// </summary>
        private static string ProcName(uint pid)
        {
            if (pid == 0) return "";
            try
            {
                using (var p = System.Diagnostics.Process.GetProcessById((int)pid))
                {
                    string exe;
                    try { exe = System.IO.Path.GetFileName(p.MainModule.FileName); } catch { exe = p.ProcessName + ".exe"; }
                    return exe + " (pid " + pid + ")";
                }
            }
            catch { return "pid " + pid; }
        }

        private string ProcForIp(string ip)
        {
            uint pid;
            lock (_gate) { _ipPid.TryGetValue(ip, out pid); }
            return ProcName(pid);
        }

        /// <summary>Starts polling. intervalMs ~2000 is a good balance of latency vs CPU.</summary>
        public void Start(int intervalMs = 2000)
        {
            // First tick after one second, then every intervalMs; a tick's exception is logged
            // rather than thrown so polling continues.
            _timer = new Timer(delegate(object _)
            {
                try { Tick(); }
                catch (Exception ex) { _log("[ipmon] " + ex.Message); }
            }, null, 1000, intervalMs);
        }

        private void Tick()
        {
            lock (_gate) { if (_seen.Count > 20000) _seen.Clear(); }
            var live = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase); // ip -> pid
            CollectV4(live);
            CollectV6(live);
            lock (_gate)
            {
                // Pids are recorded before the verdict loop so that a late verdict for an address
                // found in this tick can name its process.
                foreach (var kv in live) _ipPid[kv.Key] = kv.Value;
                if (_ipPid.Count > 20000) _ipPid.Clear();
            }

            foreach (var kv in live)
            {
                var ip = kv.Key;
                // Add returns false for an address seen before, which skips it; the lock is
                // released by the continue.
                lock (_gate) { if (!_seen.Add(ip)) continue; }
                if (_rep.IsAllowlisted(ip)) continue;

                // Only a Block result acts here; OnLateVerdict is passed so that a verdict
                // delivered later can still block.
                var v = _rep.CheckNow(ip, _strict, OnLateVerdict);
                if (v == IpReputation.Verdict.Block)
                {
                    // Logging and notification happen only when BlockIp reports true.
                    if (_wfp.BlockIp(ip))
                    {
                        var pn = ProcName(kv.Value);
                        _log("[ipmon] BLOCK " + ip + " (known-bad) <- " + pn);
                        _onBlock(ip, "known-bad", pn);
                    }
                }
            }
        }

        private void OnLateVerdict(string ip, bool bad)
        {
            if (!bad) return;
            try
            {
                // The pid comes from _ipPid rather than a tick's live map; any exception from
                // blocking, logging or the callback is swallowed.
                if (_wfp.BlockIp(ip)) { var pn = ProcForIp(ip); _log("[ipmon] BLOCK " + ip + " (cloud verdict) <- " + pn); _onBlock(ip, "cloud", pn); }
            }
            catch { }
        }

        private void CollectV4(Dictionary<string, uint> outMap)
        {
            int size = 0;
            // The call with a null buffer only writes the required size; the second call fills the
            // buffer, and a nonzero result skips IPv4 for this tick.
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
            if (size <= 0) return;
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                if (GetExtendedTcpTable(ptr, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0) != 0) return;
                // The buffer holds a 4-byte row count followed by rows packed at the struct's
                // marshalled size.
                int n = Marshal.ReadInt32(ptr);
                IntPtr row = (IntPtr)(ptr.ToInt64() + 4);
                int rsz = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                for (int i = 0; i < n; i++)
                {
                    var o = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(row, typeof(MIB_TCPROW_OWNER_PID));
                    row = (IntPtr)(row.ToInt64() + rsz);
                    if (o.dwState == MIB_TCP_STATE_LISTEN || o.dwRemoteAddr == 0) continue;
                    // The address is stored in network byte order, so on a little-endian machine
                    // GetBytes gives bytes in wire order, e.g. 0x0100007F becomes 7F 00 00 01,
                    // which is 127.0.0.1.
                    var ip = new IPAddress(BitConverter.GetBytes(o.dwRemoteAddr));
                    outMap[ip.ToString()] = o.dwOwningPid;
                }
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }

        private void CollectV6(Dictionary<string, uint> outMap)
        {
            int size = 0;
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, AF_INET6, TCP_TABLE_OWNER_PID_ALL, 0);
            if (size <= 0) return;
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                if (GetExtendedTcpTable(ptr, ref size, false, AF_INET6, TCP_TABLE_OWNER_PID_ALL, 0) != 0) return;
                int n = Marshal.ReadInt32(ptr);
                IntPtr row = (IntPtr)(ptr.ToInt64() + 4);
                int rsz = Marshal.SizeOf(typeof(MIB_TCP6ROW_OWNER_PID));
                // The scratch array is reused across rows, so a clone is given to each IPAddress.
                var raw = new byte[16];
                for (int i = 0; i < n; i++)
                {
                    var o = (MIB_TCP6ROW_OWNER_PID)Marshal.PtrToStructure(row, typeof(MIB_TCP6ROW_OWNER_PID));
                    row = (IntPtr)(row.ToInt64() + rsz);
                    if (o.dwState == MIB_TCP_STATE_LISTEN) continue;
                    Buffer.BlockCopy(o.ucRemoteAddr, 0, raw, 0, 16);
                    // An all-zero remote address (::) is skipped, as address 0 is in the IPv4
                    // path.
                    bool zero = true; for (int k = 0; k < 16; k++) if (raw[k] != 0) { zero = false; break; }
                    if (zero) continue;
                    try { outMap[new IPAddress((byte[])raw.Clone()).ToString()] = o.dwOwningPid; } catch { }
                }
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Disposing the timer stops future ticks; a tick already running may still finish.
            if (_timer != null) { try { _timer.Dispose(); } catch { } _timer = null; }
        }

        // ---- IP Helper structs ------------------------------------------------------------

        private const int AF_INET = 2, AF_INET6 = 23;
        private const int TCP_TABLE_OWNER_PID_ALL = 5;
        private const uint MIB_TCP_STATE_LISTEN = 2;

        /// <summary>
        /// Six consecutive 32-bit fields; SizeOf and PtrToStructure depend on this order matching
        /// the native row.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW_OWNER_PID
        {
            public uint dwState, dwLocalAddr, dwLocalPort, dwRemoteAddr, dwRemotePort, dwOwningPid;
        }

        /// <summary>
        /// Field order, including the 16-byte arrays, sets both the marshalled row size and where
        /// dwState and dwOwningPid are read from.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCP6ROW_OWNER_PID
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] ucLocalAddr;
            public uint dwLocalScopeId, dwLocalPort;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] ucRemoteAddr;
            public uint dwRemoteScopeId, dwRemotePort, dwState, dwOwningPid;
        }

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, int tblClass, uint reserved);
    }
}
