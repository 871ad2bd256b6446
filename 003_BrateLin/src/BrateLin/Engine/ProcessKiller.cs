using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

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
                    return p.MainModule.FileName;
                }
            }
            catch { return null; }
        }

        /// <summary>Ends every process whose image is file (child processes are not followed yet).</summary>
        public static KillResult KillTreeForFile(string file)
        {
            var r = new KillResult();
            string full = Path.GetFullPath(file);
            var roots = new List<int>();
            foreach (var p in Process.GetProcesses())
            {
                string img = ImagePathForPid(p.Id);
                if (img != null && string.Equals(Path.GetFullPath(img), full, StringComparison.OrdinalIgnoreCase) && p.Id != Process.GetCurrentProcess().Id)
                    roots.Add(p.Id);
                p.Dispose();
            }
            foreach (int pid in roots) { string info; if (KillByPid(pid, out info)) r.KilledPids.Add(pid); }
            return r;
        }

        /// <summary>Ends one process; info names it, or says why it could not be ended.</summary>
        public static bool KillByPid(int pid, out string info)
        {
            try
            {
                using (var p = Process.GetProcessById(pid))
                {
                    info = p.ProcessName + " (pid " + pid + ")";
                    p.Kill();
                    p.WaitForExit(5000);
                    return true;
                }
            }
            catch (Exception ex) { info = "pid " + pid + ": " + ex.Message; return false; }
        }
    }
}
