/*
 * Collects block counts per category and per host, plus query and block totals handed in by the
 * caller, and serialises them on demand. One lock guards every field, so ToJson always sees a
 * consistent snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BrateLin.WebProtect
{
    /// <summary>
    /// Live figures for webstats.json: query and block totals, blocks per category since the
    /// service started, and the most-blocked hosts.
    /// </summary>
    public sealed class WebMetrics
    {
        private readonly Dictionary<string, long> _byCat = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> _byHost = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();
        private long _queries, _blocked;

        public void RecordBlock(string cat, string host)
        {
            lock (_lock)
            {
                // Keys compare case-insensitively, so "Ads" and "ads" share one counter under the
                // first spelling seen; a null category or host throws.
                long n; _byCat.TryGetValue(cat, out n); _byCat[cat] = n + 1;
                _byHost.TryGetValue(host, out n); _byHost[host] = n + 1;
            }
        }

        public void SampleTotals(long queries, long blocked)
        {
            // The totals are replaced, not added to, so each call must carry the caller's running
            // counts.
            lock (_lock) { _queries = queries; _blocked = blocked; }
        }

        public string ToJson()
        {
            var sb = new StringBuilder();
            lock (_lock)
            {
                sb.Append("{\"queries\":").Append(_queries).Append(",\"blocked\":").Append(_blocked).Append(",\"categories\":{");
                sb.Append(string.Join(",", _byCat.Select(kv => "\"" + kv.Key + "\":" + kv.Value)));
                sb.Append("},\"topHosts\":[");
                // Sorted by count, highest first: a.com with 5 and b.com with 2 list a.com first,
                // and only the 10 highest are written.
                sb.Append(string.Join(",", _byHost.OrderByDescending(kv => kv.Value).Take(10)
                    .Select(kv => "{\"host\":\"" + SurfGuardService.EscapeJson(kv.Key) + "\",\"count\":" + kv.Value + "}")));
                sb.Append("],\"ts\":\"").Append(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")).Append("\"}");
            }
            return sb.ToString();
        }
    }
}
