/*
 * Finds the processes started from a given file and ends them along with every process below them.
 * KillTreeForFile picks root processes by comparing each readable image path with the file. It
 * then walks their descendants breadth-first through a parent-to-child map built once from a
 * Toolhelp snapshot, and ends each process with KillByPid. Processes whose image cannot be read
 * are never chosen as roots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace BrateLin.Engine
{
    /// <summary>Finds running processes by their image file and ends them.</summary>
    public static class ProcessKiller
    {
        public sealed class KillResult
        {
            public readonly List<int> KilledPids = new List<int>();
            public bool AnyKilled { get { return KilledPids.Count > 0; } }
        }

        /// <summary>Image path of every running process that can be read.</summary>
        public static List<string> RunningImagePaths()
        {
            var list = new List<string>();
            foreach (var p in Process.GetProcesses())
            {
                string path = ImagePathForPid(p.Id);
                if (!string.IsNullOrEmpty(path)) list.Add(path);
                p.Dispose();
            }
            return list;
        }

        /// <summary>The process's image file, or null when it cannot be read.</summary>
        public static string ImagePathForPid(int pid)
        {
            try
            {
                using (var p = Process.GetProcessById(pid))
                {
                    // MainModule throws when the process has exited or cannot be opened, and the
                    // catch turns every such case into null rather than an error.
                    return p.MainModule.FileName;
                }
            }
            catch { return null; }
        }

        /// <summary>Ends every process whose image is file, and the processes they started.</summary>
        public static KillResult KillTreeForFile(string file)
        {
            var r = new KillResult();
            // Both paths go through Path.GetFullPath and are compared without case, so a relative
            // or differently cased path still matches. An invalid path throws here, before
            // anything is killed, and the current process is never taken as a root.
            string full = Path.GetFullPath(file);
            var roots = new List<int>();
            int self = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcesses())
            {
                string img = ImagePathForPid(p.Id);
                if (img != null && string.Equals(Path.GetFullPath(img), full, StringComparison.OrdinalIgnoreCase) && p.Id != self)
                    roots.Add(p.Id);
                p.Dispose();
            }
            // Each process, then everything it started, found through the snapshot's parent pids.
            var children = ChildrenByParent();
            // The map is built after the roots are chosen and before any kill, so ending a parent
            // cannot hide its children from the walk.
            var todo = new Queue<int>(roots);
            var done = new HashSet<int>();
            while (todo.Count > 0)
            {
                int pid = todo.Dequeue();
                // The done set makes each pid handled once, even if the walk reaches it twice.
                if (!done.Add(pid)) continue;
                List<int> kids;
                // Children are queued before their parent is ended, so kills go top-down: the
                // roots first, then each generation below them.
                if (children.TryGetValue(pid, out kids)) foreach (int k in kids) todo.Enqueue(k);
                string info; if (KillByPid(pid, out info)) r.KilledPids.Add(pid);
            }
            return r;
        }

        // parent pid -> child pids, from a Toolhelp process snapshot; empty when it cannot be taken.
        private static Dictionary<int, List<int>> ChildrenByParent()
        {
            var map = new Dictionary<int, List<int>>();
            IntPtr snap = IntPtr.Zero;
            try
            {
                snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
                // Both zero and -1 (the invalid-handle value) mean there is no snapshot. The empty
                // map then limits the kill to the roots.
                if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return map;
                // dwSize must hold the marshalled struct size before the first call, or the
                // enumeration fails.
                var pe = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32W)) };
                for (bool ok = Process32FirstW(snap, ref pe); ok; ok = Process32NextW(snap, ref pe))
                {
                    // An entry listed as its own parent is skipped, so it never appears among its
                    // own children.
                    if (pe.th32ProcessID == pe.th32ParentProcessID) continue;
                    List<int> l;
                    if (!map.TryGetValue((int)pe.th32ParentProcessID, out l)) map[(int)pe.th32ParentProcessID] = l = new List<int>();
                    l.Add((int)pe.th32ProcessID);
                }
            }
            catch { }
            finally { if (snap != IntPtr.Zero && snap != new IntPtr(-1)) try { CloseHandle(snap); } catch { } }
            return map;
        }

        private const uint TH32CS_SNAPPROCESS = 0x2;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32W
        {
            public uint dwSize, cntUsage, th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID, cntThreads, th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32FirstW(IntPtr snap, ref PROCESSENTRY32W entry);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32NextW(IntPtr snap, ref PROCESSENTRY32W entry);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>Ends one process; info names it, or says why it could not be ended.</summary>
        public static bool KillByPid(int pid, out string info)
        {
            try
            {
                using (var p = Process.GetProcessById(pid))
                {
                    info = p.ProcessName + " (pid " + pid + ")";
                    p.Kill();
                    // A true result only means Kill did not throw. The outcome of the five-second
                    // wait is not checked, so the process may still be exiting.
                    p.WaitForExit(5000);
                    return true;
                }
            }
            catch (Exception ex) { info = "pid " + pid + ": " + ex.Message; return false; }
        }
    }
}
