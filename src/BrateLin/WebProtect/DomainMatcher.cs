using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace BrateLin.WebProtect
{
    /// <summary>
    /// The block set: domain -> category, loaded from plain lists or the encrypted pack.
    /// A listed domain blocks its subdomains too; an allow-listed domain (and its subdomains)
    /// is never blocked.
    /// </summary>
    public sealed class DomainMatcher
    {
        private readonly Dictionary<string, string> _blocked = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _adultTld, _adultStrict;

        // Adult top-level domains for the TLD heuristic; strict mode also matches these words in a label.
        private static readonly string[] AdultTlds = { "xxx", "porn", "sex", "adult" };
        private static readonly string[] AdultWords = { "porn", "xxx" };

        // Pack: magic, then IV and the AES-encrypted, gzip-compressed "#cat" / domain lines.
        private static readonly byte[] PackMagic = Encoding.ASCII.GetBytes("TQWD1");
        private static readonly byte[] PackKey = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("BrateLin.WebProtect.webdb"));

        /// <summary>Entries loaded per category.</summary>
        public readonly Dictionary<string, int> Counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Unique blocked domains over every category.</summary>
        public int TotalCount { get { return _blocked.Count; } }

        public int AllowCount { get { return _allowed.Count; } }

        /// <summary>Loads a list file (one domain per line, or hosts-file lines; '#' comments). A missing file adds nothing.</summary>
        public void LoadCategory(string name, string path)
        {
            if (!File.Exists(path)) return;
            AddDomains(name, File.ReadAllLines(path));
        }

        public void LoadAllowlist(string path)
        {
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path))
            {
                string d = ParseLine(line);
                if (d != null) _allowed.Add(d);
            }
        }

        public void SetAdultHeuristics(bool tld, bool strict)
        {
            _adultTld = tld; _adultStrict = strict;
        }

        public bool IsAllowed(string host)
        {
            foreach (string d in Suffixes(host)) if (_allowed.Contains(d)) return true;
            return false;
        }

        /// <summary>The category that blocks host, or null when it is not blocked (or allow-listed).</summary>
        public string MatchCategory(string host)
        {
            if (string.IsNullOrEmpty(host) || IsAllowed(host)) return null;
            string cat;
            foreach (string d in Suffixes(host)) if (_blocked.TryGetValue(d, out cat)) return cat;
            if (_adultTld || _adultStrict)
            {
                string[] labels = host.TrimEnd('.').ToLowerInvariant().Split('.');
                if (_adultTld && Array.IndexOf(AdultTlds, labels[labels.Length - 1]) >= 0) return "adult";
                if (_adultStrict)
                    foreach (string l in labels)
                        foreach (string w in AdultWords) if (l.Contains(w)) return "adult";
            }
            return null;
        }

        /// <summary>Builds the encrypted pack from IN_DIR/&lt;cat&gt;.txt for each category.</summary>
        public static void BuildEncryptedPack(string inDir, string[] cats, string outFile)
        {
            var sb = new StringBuilder();
            foreach (string c in cats)
            {
                sb.Append('#').Append(c).Append('\n');
                foreach (string line in File.ReadAllLines(Path.Combine(inDir, c + ".txt")))
                {
                    string d = ParseLine(line);
                    if (d != null) sb.Append(d).Append('\n');
                }
            }
            using (var aes = Aes.Create())
            {
                aes.Key = PackKey; aes.GenerateIV();
                using (var fs = File.Create(outFile))
                {
                    fs.Write(PackMagic, 0, PackMagic.Length);
                    fs.Write(aes.IV, 0, aes.IV.Length);
                    using (var cs = new CryptoStream(fs, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    using (var gz = new GZipStream(cs, CompressionMode.Compress))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
                        gz.Write(data, 0, data.Length);
                    }
                }
            }
        }

        public List<string> LoadEncryptedPack(string path)
        {
            return LoadEncryptedPack(path, null);
        }

        /// <summary>Loads the wanted categories (all when null) from the pack; returns the names loaded. A missing pack loads nothing.</summary>
        public List<string> LoadEncryptedPack(string path, ICollection<string> wanted)
        {
            var loaded = new List<string>();
            if (!File.Exists(path)) return loaded;
            string text;
            using (var fs = File.OpenRead(path))
            {
                var magic = new byte[PackMagic.Length];
                if (fs.Read(magic, 0, magic.Length) != magic.Length || Encoding.ASCII.GetString(magic) != Encoding.ASCII.GetString(PackMagic))
                    throw new InvalidDataException("not a web pack: " + path);
                var iv = new byte[16];
                if (fs.Read(iv, 0, iv.Length) != iv.Length) throw new InvalidDataException("truncated web pack: " + path);
                using (var aes = Aes.Create())
                {
                    aes.Key = PackKey; aes.IV = iv;
                    using (var cs = new CryptoStream(fs, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    using (var gz = new GZipStream(cs, CompressionMode.Decompress))
                    using (var sr = new StreamReader(gz, Encoding.UTF8))
                        text = sr.ReadToEnd();
                }
            }
            string cat = null; var lines = new List<string>();
            foreach (string line in (text + "\n#").Split('\n'))
            {
                if (!line.StartsWith("#")) { if (cat != null) lines.Add(line); continue; }
                if (cat != null && (wanted == null || wanted.Contains(cat))) { AddDomains(cat, lines); loaded.Add(cat); }
                cat = line.Substring(1); lines.Clear();
            }
            return loaded;
        }

        private void AddDomains(string cat, IEnumerable<string> lines)
        {
            int n; Counts.TryGetValue(cat, out n);
            foreach (string line in lines)
            {
                string d = ParseLine(line);
                if (d == null) continue;
                n++;
                // The first category that lists a domain keeps it.
                if (!_blocked.ContainsKey(d)) _blocked[d] = cat;
            }
            Counts[cat] = n;
        }

        // "example.com", "0.0.0.0 example.com" or "*.example.com" -> "example.com"; comments and blanks -> null.
        private static string ParseLine(string line)
        {
            string t = line.Trim();
            int hash = t.IndexOf('#'); if (hash >= 0) t = t.Substring(0, hash).Trim();
            if (t.Length == 0) return null;
            string[] parts = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string d = parts[parts.Length - 1].TrimStart('*', '.').TrimEnd('.').ToLowerInvariant();
            return d.Length == 0 || d == "localhost" ? null : d;
        }

        // "a.b.example.com" -> itself, "b.example.com", "example.com", "com".
        private static IEnumerable<string> Suffixes(string host)
        {
            if (string.IsNullOrEmpty(host)) yield break;
            string h = host.TrimEnd('.');
            while (h.Length > 0)
            {
                yield return h;
                int dot = h.IndexOf('.');
                if (dot < 0) yield break;
                h = h.Substring(dot + 1);
            }
        }
    }
}
