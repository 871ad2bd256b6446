using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace BrateLin.WebProtect
{
    /// <summary>
    /// Cloud second opinion on a domain: GET {base}/domain?name=HOST answers {"category":"..."}
    /// ("clean" or empty for a good name). Base URL: the data-dir file cloud-baseurl.txt, else
    /// the built-in default. Verdicts are cached; a cloud that does not answer in time gives no verdict.
    /// Only with strict on does a bad verdict block; otherwise it is logged.
    /// </summary>
    public sealed class MisaTroDomainLookup
    {
        private const string DefaultBaseUrl = "https://cloud.example/reputation";
        private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(30);
        private readonly Action<string> _log;
        private readonly string _baseUrl;
        private readonly string _ownHost;   // never asked about: resolving it comes back through the filter
        private readonly ConcurrentDictionary<string, Tuple<string, DateTime>> _cache =
            new ConcurrentDictionary<string, Tuple<string, DateTime>>(StringComparer.OrdinalIgnoreCase);

        public MisaTroDomainLookup(Action<string> log)
        {
            _log = log ?? (_ => { });
            _baseUrl = DefaultBaseUrl;
            try
            {
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "BRATELIN", "WebProtect", "cloud-baseurl.txt");
                if (File.Exists(p))
                    foreach (string l in File.ReadAllLines(p))
                    {
                        string t = l.Trim();
                        if (t.StartsWith("http")) { _baseUrl = t.TrimEnd('/'); break; }
                    }
            }
            catch { }
            Uri u;
            _ownHost = Uri.TryCreate(_baseUrl, UriKind.Absolute, out u) ? u.Host : null;
        }

        /// <summary>The category that blocks host, or null.</summary>
        public string CheckBlock(string host, bool strict)
        {
            if (string.IsNullOrEmpty(host)) return null;
            host = host.TrimEnd('.').ToLowerInvariant();
            if (host == _ownHost) return null;
            Tuple<string, DateTime> hit;
            string cat;
            if (_cache.TryGetValue(host, out hit) && hit.Item2 > DateTime.UtcNow) cat = hit.Item1;
            else
            {
                cat = Ask(host);
                if (cat == null) return null;   // no answer: not cached, asked again next time
                _cache[host] = Tuple.Create(cat, DateTime.UtcNow + CacheFor);
            }
            if (cat.Length == 0 || cat == "clean") return null;
            if (!strict) { _log("[cloud] " + host + " -> " + cat + " (not blocked: cloudStrict off)"); return null; }
            return cat;
        }

        // "" for a clean name, null when the cloud did not answer.
        private string Ask(string host)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(_baseUrl + "/domain?name=" + Uri.EscapeDataString(host));
                req.Timeout = 1500;
                req.ReadWriteTimeout = 1500;
                req.UserAgent = "MisaTro-WebProtect";
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var m = Regex.Match(sr.ReadToEnd(), "\"category\"\\s*:\\s*\"([^\"]*)\"");
                    return m.Success ? m.Groups[1].Value.ToLowerInvariant() : "";
                }
            }
            catch (Exception ex) { _log("[cloud] " + host + ": " + ex.Message); return null; }
        }
    }
}
