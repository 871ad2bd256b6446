/*
 * Opens a running process for query and read access and walks its address space one region at a
 * time with VirtualQueryEx. Each committed executable region goes to TQScanEngine.ScanBuffer if it
 * is private, or if it is mapped from a file outside the system volume's System32, SysWOW64, WinSxS
 * and Windows Defender folders.
 * ScanPrivateExec drives the walk and stops at the first Infected verdict. IsMappedToSystemFile is
 * consulted only for mapped regions and reuses the same process handle, which ScanPrivateExec
 * closes in its finally block. Reads are capped per region and per process, so one call never
 * reads an unbounded amount of a large process.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BrateLin.Engine
{
    // Real-time scan of a RUNNING process: walks the target's virtual-memory
    // regions with VirtualQueryEx / ReadProcessMemory and scans every
    // committed executable private or mapped region with the same engine.
    // This catches code injected straight into memory that the disk scanner
    // and the autorun resolver cannot see.
    public static class ProcessMemoryScanner
    {
        /// <summary>
        /// A larger region is skipped whole rather than read in part, so code inside it is never
        /// scanned.
        /// </summary>
        private const long MaxRegion = 8 * 1024 * 1024; // skip > 8 MB regions
        /// <summary>
        /// Checked before each read, so the sum can pass it by at most one region: with 60 MB
        /// already read, one more 8 MB region still goes through, for 68 MB in all.
        /// </summary>
        private const long MaxTotal = 64 * 1024 * 1024; // per-process read budget
        private const uint PROCESS_QUERY_INFORMATION = 0x0400;
        private const uint PROCESS_VM_READ = 0x0010;
        private const uint MEM_COMMIT = 0x1000;
        private const uint MEM_PRIVATE = 0x20000;
        private const uint MEM_MAPPED = 0x40000;
        private const uint EXECUTABLE = 0xF0; // EXECUTE|EXECUTE_READ|EXECUTE_READWRITE|EXECUTE_WRITECOPY

        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORY_BASIC_INFORMATION
        {
            /// <summary>
            /// Field order and the explicit padding fields decide the offsets VirtualQueryEx writes
            /// into. The length passed to that call is Marshal.SizeOf of this struct, so the two
            /// must change together.
            /// </summary>
            public IntPtr BaseAddress, AllocationBase;
            public uint AllocationProtect, __alignment1;
            public IntPtr RegionSize;
            public uint State, Protect, Type, __alignment2;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr VirtualQueryEx(IntPtr h, IntPtr addr,
            out MEMORY_BASIC_INFORMATION mbi, uint len);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(IntPtr h, IntPtr baseAddr,
            byte[] buf, IntPtr size, out IntPtr read);
        [DllImport("psapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetMappedFileNameW(IntPtr hProc, IntPtr lpv,
            StringBuilder buf, uint bufSize);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint QueryDosDeviceW(string deviceName, StringBuilder target, uint max);

        // PROCESS_QUERY_INFORMATION|VM_READ = 0x410, so protected/system
        // processes (lsass, csrss...) refuse the handle -> null, no client
        // crash. Returns the malware name of the first flagged executable
        // region, else null.
        public static string ScanPrivateExec(int pid, TQScanEngine engine,
                                             string scanCfg, Action<string> log)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                IntPtr addr = IntPtr.Zero;
                long total = 0;
                int mbiSize = Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION));
                // VirtualQueryEx returns zero once addr lies past the last region or the query
                // fails, and that ends the walk.
                while (VirtualQueryEx(h, addr, out var mbi, (uint)mbiSize) != IntPtr.Zero)
                {
                    long size = mbi.RegionSize.ToInt64();
                    // The cursor moves before any filter, so every continue below still advances.
                    // A zero RegionSize steps 0x1000 bytes instead, so the loop cannot stall on
                    // one address.
                    long next = mbi.BaseAddress.ToInt64() + (size > 0 ? size : 0x1000);
                    if (next <= addr.ToInt64()) break; // safety: no forward progress
                    addr = new IntPtr(next);

                    if (mbi.State != MEM_COMMIT) continue;
                    if ((mbi.Protect & EXECUTABLE) == 0) continue; // code only
                    if (size <= 0 || size > MaxRegion) continue;
                    if (total >= MaxTotal) break;
                    // Only private and mapped regions - image-backed
                    // sections are skipped.
                    if (mbi.Type != MEM_PRIVATE && mbi.Type != MEM_MAPPED) continue;
                    // Skip legitimate executable file mappings (DLLs of the
                    // Windows OS, .NET framework, and the Windows Defender platform).
                    if (mbi.Type == MEM_MAPPED)
                    {
                        if (IsMappedToSystemFile(h, mbi.BaseAddress)) continue;
                    }

                    // The buffer is sized to the full region. ReadProcessMemory may copy fewer
                    // bytes, so from here on the count in read is what counts.
                    var buf = new byte[size];
                    if (!ReadProcessMemory(h, mbi.BaseAddress, buf, new IntPtr(size), out IntPtr read))
                        continue;
                    int got = (int)read.ToInt64();
                    if (got <= 0) continue;
                    total += got;
                    // Trimmed so the engine never sees the unread zero tail; for example, 4096
                    // bytes requested and 1024 read leaves a 1024-byte buffer.
                    if (got < buf.Length) Array.Resize(ref buf, got);

                    try
                    {
                        // The "mem:" plus pid label goes to ScanBuffer along with the bytes. A hit
                        // returns at once, and the finally block still closes the handle.
                        var r = engine.ScanBuffer(buf, scanCfg, "mem:" + pid);
                        if (r.Verdict == ScanVerdict.Infected) return r.MalwareName;
                    }
                    catch { /* a single region must not abort the sweep */ }
                }
            }
            catch (Exception ex)
            {
                // Only exceptions outside the per-region try reach this point. The sweep then
                // stops and the method returns null, the same result as a clean process.
                if (log != null) log("[proc] mem-scan error pid " + pid + ": " + ex.Message);
            }
            finally { CloseHandle(h); }
            return null;
        }

        // Returns true for known-good backed executable mappings, such as Windows core libraries and .NET, 
        // eliminating false positives from ntdll, kernel32, mscoree, MpOAV, etc.
        private static bool IsMappedToSystemFile(IntPtr hProc, IntPtr addr)
        {
            // Sized for 512 characters. A zero return from GetMappedFileNameW counts as not a
            // system file, so that region is still scanned.
            var sb = new StringBuilder(512);
            if (GetMappedFileNameW(hProc, addr, sb, (uint)sb.Capacity) == 0) return false;
            string path = sb.ToString();
            // Native device path: \Device\HarddiskVolumeN\<path from the volume root>.
            const string volumePrefix = "\\Device\\HarddiskVolume";
            if (!path.StartsWith(volumePrefix, StringComparison.OrdinalIgnoreCase)) return false;
            // Example: \Device\HarddiskVolume3\Windows\System32\ntdll.dll finds root at the
            // backslash after the 3, so rel is \Windows\System32\ntdll.dll and the method returns
            // true when volume 3 holds the Windows folder.
            int root = path.IndexOf('\\', volumePrefix.Length);
            if (root < 0) return false;
            // Only the system volume counts (QueryDosDeviceW("C:") names its device), so a
            // self-made \Windows folder on another volume does not.
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var dev = new StringBuilder(512);
            if (win.Length < 3 || QueryDosDeviceW(win.Substring(0, 2), dev, (uint)dev.Capacity) == 0
                || !string.Equals(dev.ToString(), path.Substring(0, root), StringComparison.OrdinalIgnoreCase)) return false;
            string rel = path.Substring(root);
            // Files directly in System32 or SysWOW64 (both prefixes are 18 characters long) and the
            // component store qualify; the other Windows folders, such as Temp, Tasks or
            // System32\spool, users can write to.
            if ((rel.StartsWith("\\Windows\\System32\\", StringComparison.OrdinalIgnoreCase)
                 || rel.StartsWith("\\Windows\\SysWOW64\\", StringComparison.OrdinalIgnoreCase))
                && rel.IndexOf('\\', 18) < 0) return true;
            if (rel.StartsWith("\\Windows\\WinSxS\\", StringComparison.OrdinalIgnoreCase)) return true;
            if (rel.StartsWith("\\Program Files\\Windows Defender\\", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
