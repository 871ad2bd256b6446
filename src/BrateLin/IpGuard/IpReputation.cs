using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BrateLin.IpGuard
{
    /// <summary>
    /// Verdicts for remote IPs. Private/reserved ranges and the user's allowlist.txt are never
    /// blocked; badips.txt is the local known-bad list; everything else asks the cloud
    /// (GET {base}/ip?addr=IP -> {"verdict":"malicious"|"suspicious"|"clean"}) in the background
    /// and keeps its answer in the verdict cache (verdicts.txt). Strict mode also blocks
    /// "suspicious". Cloud base URL: the data dir's cloud-baseurl.txt, else the built-in default.
    /// </summary>
    public sealed class IpReputation
    {
        public enum Verdict { Unknown, Allow, Block }

        private const string DefaultBaseUrl = "https://cloud.example/reputation";
        private readonly string _dir;
        private readonly Action<string> _log;
        private readonly string _baseUrl = DefaultBaseUrl;
        private readonly HashSet<string> _allow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _bad = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _asking = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object _gate = new object();

        public IpReputation(string dir, Action<string> log)
        {
            _dir = dir;
            _log = log ?? delegate { };
            foreach (string l in Lines("allowlist.txt")) _allow.Add(l);
            foreach (string l in Lines("badips.txt")) _bad.Add(l);
            foreach (string l in Lines("verdicts.txt"))
            {
                string[] f = l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 2) _cache[f[0]] = f[1];
            }
            foreach (string l in Lines("cloud-baseurl.txt"))
                if (l.StartsWith("http")) { _baseUrl = l.TrimEnd('/'); break; }
        }

        private IEnumerable<string> Lines(string file)
        {
            string p = Path.Combine(_dir, file);
            if (!File.Exists(p)) yield break;
            foreach (string l in File.ReadAllLines(p))
            {
                string t = l.Trim();
                if (t.Length > 0 && !t.StartsWith("#")) yield return t;
            }
        }

        /// <summary>Private, loopback, link-local, carrier-grade NAT, multicast and reserved ranges, and the user's allowlist.</summary>
        public bool IsAllowlisted(string ip)
        {
            IPAddress a;
            if (!IPAddress.TryParse(ip, out a)) return false;
            if (_allow.Contains(a.ToString())) return true;
            if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
            byte[] b = a.GetAddressBytes();
            if (a.AddressFamily == AddressFamily.InterNetwork)
                return b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224
                    || (b[0] == 100 && b[1] >= 64 && b[1] < 128)      // carrier-grade NAT
                    || (b[0] == 169 && b[1] == 254)
                    || (b[0] == 172 && b[1] >= 16 && b[1] < 32)
                    || (b[0] == 192 && b[1] == 168);
            return IPAddress.IsLoopback(a) || a.Equals(IPAddress.IPv6None) || a.IsIPv6LinkLocal || a.IsIPv6SiteLocal
                || a.IsIPv6Multicast || (b[0] & 0xFE) == 0xFC;        // fc00::/7 unique local
        }

        /// <summary>
        /// The verdict known now. Unknown means the cloud is being asked; onLate(ip, bad) is called
        /// when it answers.
        /// </summary>
        public Verdict CheckNow(string ip, bool strict, Action<string, bool> onLate)
        {
            string cached, key = ip;
            IPAddress a;   // a dual-stack socket lists an IPv4 peer as ::ffff:a.b.c.d: look it up as IPv4
            if (IPAddress.TryParse(ip, out a) && a.IsIPv4MappedToIPv6) key = a.MapToIPv4().ToString();
            lock (_gate)
            {
                if (_bad.Contains(key)) return Verdict.Block;
                if (_cache.TryGetValue(key, out cached)) return IsBad(cached, strict) ? Verdict.Block : Verdict.Allow;
                if (!_asking.Add(key)) return Verdict.Unknown;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                string v = Ask(key);
                lock (_gate)
                {
                    _asking.Remove(key);
                    if (v == null) return;
                    _cache[key] = v;
                    try { File.AppendAllText(Path.Combine(_dir, "verdicts.txt"), key + "\t" + v + Environment.NewLine); } catch { }
                }
                if (onLate != null) onLate(ip, IsBad(v, strict));
            });
            return Verdict.Unknown;
        }

        private static bool IsBad(string verdict, bool strict)
        {
            return verdict == "malicious" || (strict && verdict == "suspicious");
        }

        // The cloud's verdict, or null when it did not answer.
        private string Ask(string ip)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(_baseUrl + "/ip?addr=" + Uri.EscapeDataString(ip));
                req.Timeout = 5000;
                req.UserAgent = "MisaTro-IpGuard";
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var m = Regex.Match(sr.ReadToEnd(), "\"verdict\"\\s*:\\s*\"([^\"]*)\"");
                    return m.Success ? m.Groups[1].Value.ToLowerInvariant() : "clean";
                }
            }
            catch (Exception ex) { _log("[rep] cloud " + ip + ": " + ex.Message); return null; }
        }
    }
}
