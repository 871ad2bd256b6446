using System;
using System.IO;

namespace BrateLin.Engine
{
    /// <summary>Files that must never be killed, cured or quarantined: the operating system's own.</summary>
    public static class ProtectionPolicy
    {
        private static readonly string[] CriticalNames =
        {
            "csrss.exe", "smss.exe", "wininit.exe", "winlogon.exe", "services.exe", "lsass.exe",
            "svchost.exe", "ntoskrnl.exe", "explorer.exe", "dwm.exe",
        };

        public static bool IsSystemCritical(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string full;
            try { full = Path.GetFullPath(path); } catch { return false; }
            if (Array.IndexOf(CriticalNames, Path.GetFileName(full).ToLowerInvariant()) >= 0) return true;
            // Mono answers "" for the Windows and System folders; an empty folder protects nothing.
            foreach (var dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                                        Environment.GetFolderPath(Environment.SpecialFolder.System) })
            {
                if (string.IsNullOrEmpty(dir)) continue;
                string d = dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (full.StartsWith(d, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
