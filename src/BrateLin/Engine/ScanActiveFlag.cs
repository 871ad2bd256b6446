/*
 * Marks with a file in the shared application data folder that a scan is under way. Only the
 * file's existence matters, and because errors are swallowed, a failed Set simply leaves IsSet
 * returning false.
 */
namespace BrateLin.Engine
{
    using System;
    using System.IO;

    public static class ScanActiveFlag
    {
        public static readonly string Path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BRATELIN", "scan-active.flag");

        public static void Set()
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                File.WriteAllText(Path, "1");
            }
            catch { }
        }

        public static void Clear()
        {
            try { if (File.Exists(Path)) File.Delete(Path); }
            catch { }
        }

        public static bool IsSet()
        {
            try { return File.Exists(Path); }
            catch { return false; }
        }
    }
}
