using System;
using System.IO;

namespace BrateLin.Engine
{
    /// <summary>Files that must never be killed, cured or quarantined: the operating system's own core images.</summary>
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
            if (Array.IndexOf(CriticalNames, Path.GetFileName(full).ToLowerInvariant()) < 0) return false;
            // Only the real images under the Windows folder; Mono answers "" for it, which protects nothing.
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(dir)) return false;
            return full.StartsWith(dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
