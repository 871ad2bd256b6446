/*
 * Loads registry signatures and a whitelist from a gzip-compressed, tab-separated text file and
 * holds them in static lists for the matcher. Load parses the whole file into new lists and only
 * then swaps them in under a lock. Readers therefore see either the previous set or the complete
 * new one, and a failed load keeps what was there. Registry lines are parsed into a hive, a key
 * and lowercased value patterns; clsid lines keep their raw text and bho lines a lowercased
 * pattern.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

/// <summary>
/// Tiered registry signature store, gzip-compressed text with a "REGDB" header line.
/// Tier "H" = HIGH, anything else = MEDIUM.
/// Line format: tier TAB category TAB type TAB raw (type "white" adds raw to the whitelist).
/// </summary>
namespace BrateLin.Engine.RegDb
{
    /// <summary>
    /// One parsed signature line; the fields filled depend on Type: Clsid for clsid lines, BhoName
    /// for bho lines, and Root, Key, ValueName and ValueData for registry lines.
    /// </summary>
    public sealed class RegSig
    {
        public RegDbTier Tier;
        public string Category;
        public RegDbType Type;
        public Microsoft.Win32.RegistryHive Root;
        public string Key;
        public string ValueName; // may contain * ?
        public string ValueData; // may be empty
        public string Clsid;
        public string BhoName; // wildcard pattern, lowercased
        public string Raw;
    }

    /// <summary>
    /// One match reported by the matcher; Tier and Category are copied from Sig when the hit is
    /// built.
    /// </summary>
    public sealed class RegDbHit
    {
        public RegSig Sig;
        public RegDbTier Tier;
        public string Category;
        public string Location; // display label
        public string TargetFile; // "" if none
        public bool Wow64;
    }

    public static class RegDbStore
    {
        static readonly object _lock = new object();
        static List<RegSig> _sigs;
        static List<string> _white;
        static string _loadedFrom;

        public static string DefaultPath
        {
            get { return Path.Combine(BrateLinSettings.DataDir, "engine", "regdb.tqdb"); }
        }

        public static bool IsLoaded
        {
            get { return _sigs != null; }
        }

        public static int Count
        {
            get { return _sigs == null ? 0 : _sigs.Count; }
        }

        public static IReadOnlyList<RegSig> Signatures
        {
            // Before any load, each call returns a new empty list rather than null.
            get { return _sigs ?? new List<RegSig>(); }
        }

        public static IReadOnlyList<string> Whitelist
        {
            get { return _white ?? new List<string>(); }
        }

        /// <summary>Parse a .tqdb file. A file without the REGDB header loads nothing. Safe on error.</summary>
        public static int Load(string path = null)
        {
            // With no path given, uses the file in the data directory, or a regdb.tqdb beside the
            // executable when that file is absent.
            if (path == null)
            {
                path = DefaultPath;
                if (!File.Exists(path))
                {
                    try
                    {
                        string near = Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "regdb.tqdb");
                        if (File.Exists(near)) path = near;
                    }
                    catch { }
                }
            }
            try
            {
                // A missing file returns 0 and leaves any already loaded set in place.
                if (!File.Exists(path)) return 0;
                var sigs = new List<RegSig>(16384);
                var white = new List<string>(1024);
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
                using (StreamReader r = new StreamReader(gz, Encoding.UTF8))
                {
                    string head = r.ReadLine();
                    // A missing or wrong header line returns 0 without replacing the current set.
                    if (head == null || !head.StartsWith("REGDB", StringComparison.Ordinal)) return 0;
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        if (line.Length == 0) continue;
                        string[] f = line.Split('\t');
                        // Lines with fewer than four tab-separated fields are skipped; fields past
                        // the fourth are ignored.
                        if (f.Length < 4) continue;
                        if (f[2] == "white")
                        {
                            if (f[3].Length > 0) white.Add(f[3]);
                            continue;
                        }
                        var s = new RegSig();
                        // Any tier code other than "H", including an empty one, becomes Medium.
                        s.Tier = f[0] == "H" ? RegDbTier.High : RegDbTier.Medium;
                        s.Category = f[1];
                        s.Raw = f[3];
                        if (f[2] == "clsid") { s.Type = RegDbType.Clsid; s.Clsid = f[3]; }
                        else if (f[2] == "bho") { s.Type = RegDbType.Bho; s.BhoName = f[3].ToLowerInvariant(); }
                        else
                        {
                            s.Type = RegDbType.Registry;
                            // Registry lines that fail to parse are dropped rather than loaded
                            // half-filled.
                            if (!ParseRegistryData(s, f[3])) continue;
                        }
                        sigs.Add(s);
                    }
                }
                // All three fields are assigned together under the lock so they always describe
                // one file.
                lock (_lock)
                {
                    _sigs = sigs;
                    _white = white;
                    _loadedFrom = path;
                }
                // The returned count excludes whitelist lines.
                return sigs.Count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Parses text such as HKLM\Software\X|Run*=*evil.exe into Root LocalMachine, Key
        /// "Software\X", ValueName "run*" and ValueData "*evil.exe"; the key keeps its case.
        /// </summary>
        static bool ParseRegistryData(RegSig s, string raw)
        {
            if (string.IsNullOrEmpty(raw) || raw.Length < 5) return false;
            // The hive prefix must be exactly HKLM, HKCU or HKCR in uppercase, followed by a
            // backslash.
            string root = raw.Substring(0, 5);
            if (root == "HKLM\\") s.Root = Microsoft.Win32.RegistryHive.LocalMachine;
            else if (root == "HKCU\\") s.Root = Microsoft.Win32.RegistryHive.CurrentUser;
            else if (root == "HKCR\\") s.Root = Microsoft.Win32.RegistryHive.ClassesRoot;
            else return false;
            string rest = raw.Substring(5);
            // Splits at the first '|' and then at the first '=', so '=' may appear in the data but
            // not in a value name.
            int bar = rest.IndexOf('|');
            if (bar < 0)
            {
                s.Key = rest.TrimEnd('\\');
                s.ValueName = "";
                s.ValueData = "";
            }
            else
            {
                s.Key = rest.Substring(0, bar).TrimEnd('\\');
                string vspec = rest.Substring(bar + 1);
                int eq = vspec.IndexOf('=');
                if (eq >= 0)
                {
                    s.ValueName = vspec.Substring(0, eq).ToLowerInvariant();
                    s.ValueData = vspec.Substring(eq + 1).ToLowerInvariant();
                }
                else
                {
                    s.ValueName = vspec.ToLowerInvariant();
                    s.ValueData = "";
                }
            }
            // A key that is empty after trimming backslashes, as in "HKCU\", rejects the line.
            return s.Key.Length > 0;
        }
    }
}
