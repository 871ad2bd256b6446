/*
 * Finds Volume Shadow Copy snapshots through WMI and reads a file's bytes from the newest snapshot
 * that holds it. TryReadViaShadow calls TryMapToShadow, which walks Enumerate's list newest first
 * and returns the first path on the same drive where the file exists. Enumerate keeps its result
 * for 60 seconds under a lock, and all callers receive that same list instance.
 */
namespace BrateLin.Engine
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Management;

    public static class VolumeShadowCopy
    {
        /// <summary>
        /// DriveLetter is a root such as "C:\", or empty when the volume has no letter; CreatedUtc
        /// is DateTime.MinValue when the date could not be read.
        /// </summary>
        public sealed class Snapshot
        {
            public string DeviceObject;
            public string OriginatingVolume;
            public string DriveLetter;
            public DateTime CreatedUtc;
        }

        private static readonly object _lock = new object();
        private static List<Snapshot> _cache;
        private static DateTime _cacheAtUtc = DateTime.MinValue;

        public static List<Snapshot> Enumerate()
        {
            lock (_lock)
            {
                // The cache is reused for 60 seconds even when it holds an empty list from a
                // failed query.
                if (_cache != null && (DateTime.UtcNow - _cacheAtUtc).TotalSeconds < 60) return _cache;

                var list = new List<Snapshot>();
                try
                {
                    // Maps each local-disk volume ID to its drive root with a trailing backslash,
                    // so "C:" becomes "C:\"; volumes without a letter are left out.
                    var volMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    using (var volSearch = new ManagementObjectSearcher(
                        "SELECT DeviceID, DriveLetter FROM Win32_Volume WHERE DriveType=3"))
                    {
                        foreach (ManagementObject v in volSearch.Get())
                        {
                            try
                            {
                                string id = v["DeviceID"] as string ?? "";
                                string dr = v["DriveLetter"] as string ?? "";
                                if (id.Length > 0 && dr.Length > 0)
                                    volMap[id] = dr.EndsWith("\\") ? dr : dr + "\\";
                            }
                            catch { }
                        }
                    }

                    using (var searcher = new ManagementObjectSearcher(
                        "SELECT DeviceObject, VolumeName, InstallDate FROM Win32_ShadowCopy"))
                    {
                        foreach (ManagementObject o in searcher.Get())
                        {
                            try
                            {
                                string dev = o["DeviceObject"] as string;
                                string ov = o["VolumeName"] as string;
                                if (string.IsNullOrEmpty(dev) || string.IsNullOrEmpty(ov)) continue;
                                string dl = null;
                                // A volume missing from the map leaves DriveLetter empty, and such
                                // a snapshot never matches a path in TryMapToShadow.
                                volMap.TryGetValue(ov, out dl);
                                list.Add(new Snapshot
                                {
                                    DeviceObject = dev,
                                    OriginatingVolume = ov,
                                    DriveLetter = dl ?? "",
                                    CreatedUtc = TryParseWmiDate(o["InstallDate"] as string)
                                });
                            }
                            catch { }
                        }
                    }

                    // Sorted newest first, so TryMapToShadow prefers the latest snapshot, and
                    // undated snapshots sort last.
                    list.Sort((a, b) => b.CreatedUtc.CompareTo(a.CreatedUtc));
                }
                catch { }

                _cache = list;
                _cacheAtUtc = DateTime.UtcNow;
                return list;
            }
        }

        public static string TryMapToShadow(string livePath)
        {
            if (string.IsNullOrEmpty(livePath)) return null;
            // Only drive-letter paths qualify, and the first three characters must equal a
            // snapshot's root. So "C:\Users\x.exe" gives the drive "C:\" and the tail
            // "Users\x.exe", while "C:x.exe" never matches.
            if (livePath.Length < 3 || livePath[1] != ':') return null;
            string drive = livePath.Substring(0, 3);
            string tail = livePath.Substring(3);

            foreach (var s in Enumerate())
            {
                if (!string.Equals(s.DriveLetter, drive, StringComparison.OrdinalIgnoreCase)) continue;
                // The device path and the tail are joined with exactly one backslash, whatever the
                // device path ends with.
                string candidate = s.DeviceObject.TrimEnd('\\') + "\\" + tail;
                try
                {
                    if (File.Exists(candidate)) return candidate;
                }
                catch { }
            }
            return null;
        }

        public static byte[] TryReadViaShadow(string livePath, int maxBytes = 32 * 1024 * 1024)
        {
            string shadow = TryMapToShadow(livePath);
            if (shadow == null) return null;
            try
            {
                // Wide sharing keeps this open from being refused by, or blocking, other handles
                // that read, write or delete the file.
                using (var fs = new FileStream(shadow, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    // Files larger than maxBytes, which is 32 MiB by default, return null rather
                    // than a partial read.
                    if (fs.Length > maxBytes) return null;
                    var buf = new byte[fs.Length];
                    int read = 0;
                    // Read may return fewer bytes than asked for, so it is repeated until the
                    // buffer fills or the stream ends.
                    while (read < buf.Length)
                    {
                        int n = fs.Read(buf, read, buf.Length - read);
                        if (n == 0) break;
                        read += n;
                    }
                    return buf;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads the fixed yyyyMMddHHmmss digits of a WMI datetime; a string shorter than 14
        /// characters, or one with non-digit fields, gives DateTime.MinValue.
        /// </summary>
        private static DateTime TryParseWmiDate(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length < 14) return DateTime.MinValue;
            try
            {
                int y = int.Parse(s.Substring(0, 4));
                int mo = int.Parse(s.Substring(4, 2));
                int d = int.Parse(s.Substring(6, 2));
                int h = int.Parse(s.Substring(8, 2));
                int mi = int.Parse(s.Substring(10, 2));
                int se = int.Parse(s.Substring(12, 2));
                var t = new DateTime(y, mo, d, h, mi, se, DateTimeKind.Utc);
                // The WMI form ends in the local offset from UTC in minutes
                // (yyyyMMddHHmmss.ffffff+060), which is taken off to give UTC.
                int off;
                // Strings shorter than 25 characters keep the parsed time unshifted.
                if (s.Length >= 25 && int.TryParse(s.Substring(21, 4), out off)) t = t.AddMinutes(-off);
                return t;
            }
            catch { return DateTime.MinValue; }
        }
    }
}
