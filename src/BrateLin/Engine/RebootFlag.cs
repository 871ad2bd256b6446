/*
 * Keeps a shared text file listing threats whose removal waits for a restart: Set appends a name,
 * IsSet checks that the file is non-empty, Names reads the names back and Clear deletes the file,
 * with every I/O error swallowed.
 */
namespace BrateLin.Engine
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public static class RebootFlag
    {
        public static readonly string Path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BRATELIN", "reboot-needed.flag");

        public static void Set(string malwareName)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                // A null name is written as "malware", and appending keeps earlier entries, so a
                // repeated name gives a repeated line.
                File.AppendAllText(Path, (malwareName ?? "malware") + Environment.NewLine);
            }
            catch { }
        }

        public static bool IsSet()
        {
            try
            {
                return File.Exists(Path) && new FileInfo(Path).Length > 0;
            }
            catch { return false; }
        }

        public static string[] Names()
        {
            try
            {
                if (!File.Exists(Path)) return Array.Empty<string>();
                var lines = File.ReadAllLines(Path);
                var list = new List<string>();
                foreach (var l in lines)
                {
                    var t = l.Trim();
                    // Blank lines drop out and duplicates keep their first position, so the lines
                    // "A", " A ", "" and "B" give A, B.
                    if (t.Length > 0 && !list.Contains(t)) list.Add(t);
                }
                return list.ToArray();
            }
            catch { return Array.Empty<string>(); }
        }

        public static void Clear()
        {
            try { if (File.Exists(Path)) File.Delete(Path); }
            catch { }
        }
    }
}
