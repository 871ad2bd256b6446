/*
 * Deletes one file, and when the delete throws, asks Windows to remove it at the next restart
 * instead, with the out flag telling whether that request was accepted.
 */
namespace BrateLin.Engine
{
    using System.IO;
    using System.Runtime.InteropServices;

    public static class FileEraser
    {
        private const uint MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileExW(string existing, string newName, uint flags);

        public static bool Erase(string path, out bool rebootNeeded)
        {
            rebootNeeded = false;
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                // A path that no longer exists counts as already erased.
                if (!File.Exists(path)) return true;
                try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
                File.Delete(path);
                return true;
            }
            catch
            {
                try
                {
                    // A null new name with the delay flag queues a delete on reboot, but false is
                    // still returned because the file is present for now.
                    rebootNeeded = MoveFileExW(path, null, MOVEFILE_DELAY_UNTIL_REBOOT);
                }
                catch { rebootNeeded = false; }
                return false;
            }
        }
    }
}
