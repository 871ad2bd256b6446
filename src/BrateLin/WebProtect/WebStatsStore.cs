/*
 * Keeps per-category block counts in memory, seeds them from the JSON file in the constructor and
 * rewrites the whole file on Save. The total is not read back; Save recomputes it as the sum every
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace BrateLin.WebProtect
{
    /// <summary>
    /// All-time Web Protection block totals per category, kept in webprotect-totals.json
    /// ({"total":N,"categories":{"malware":N,...}}) and carried across restarts.
    /// </summary>
    public sealed class WebStatsStore
    {
        private readonly string _path;
        private readonly Dictionary<string, long> _byCat = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();

        public WebStatsStore(string path)
        {
            _path = path;
            // A missing or unreadable file, or a number too large for long, leaves the counts
            // empty or holding what was read before the failure.
            try
            {
                if (!File.Exists(path)) return;
                string json = File.ReadAllText(path);
                // Matching starts at the categories key, so the earlier total is skipped:
                // {"total":5,"categories":{"malware":3,"ads":2}} loads malware 3 and ads 2.
                int c = json.IndexOf("\"categories\"", StringComparison.Ordinal);
                if (c < 0) return;
                foreach (Match m in Regex.Matches(json.Substring(c), "\"([^\"]+)\"\\s*:\\s*(\\d+)"))
                    _byCat[m.Groups[1].Value] = long.Parse(m.Groups[2].Value);
            }
            catch { }
        }

        public void RecordBlock(string cat)
        {
            lock (_lock) { long n; _byCat.TryGetValue(cat, out n); _byCat[cat] = n + 1; }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            long total = 0;
            lock (_lock)
            {
                foreach (var kv in _byCat)
                {
                    sb.Append(sb.Length == 0 ? "" : ",").Append('"').Append(kv.Key).Append("\":").Append(kv.Value);
                    total += kv.Value;
                }
            }
            // Written outside the lock from the snapshot built above; with no counts the file
            // holds a zero total and empty categories.
            File.WriteAllText(_path, "{\"total\":" + total + ",\"categories\":{" + sb + "}}");
        }
    }
}
