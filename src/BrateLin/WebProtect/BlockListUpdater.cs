using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BrateLin.WebProtect
{
    /// <summary>
    /// Downloads refreshed blocklists from the list server on a timer. Nothing leaves the
    /// PC except a GET of the public list files.
    ///
    /// Poll the manifest; for each category whose SHA-256 in the manifest differs from the
    /// local file, download to a .new file, verify the hash, and only then
    /// swap it in. Never touch a good list on a failed fetch, corrupt download,
    /// or missing manifest - keep the current lists running.
    ///
    /// Base URL precedence: the data-dir file webprotect-baseurl.txt > the built-in default.
    /// </summary>
    public sealed class BlockListUpdater : IDisposable
    {
        private const string DefaultBaseUrl = "https://cdn.example/webprotect";
        private readonly string _dataDir;
        private readonly string _listDir;
        private readonly Action<string> _log;
        private Timer _timer;
        private readonly object _gate = new object();
        private bool _busy;
        private static readonly string[] Managed = { "ads", "malware", "trackers", "annoyances", "adult" };
        private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);

        public BlockListUpdater(string dataDir, Action<string> log)
        {
            _dataDir = dataDir;
            _listDir = Path.Combine(dataDir, "blocklists");
            _log = log ?? (_ => { });
        }

        public void Start()
        {
            // First check a minute after startup, then every CheckEvery.
            _timer = new Timer(_ => SafeCheck(), null, TimeSpan.FromSeconds(60), CheckEvery);
        }

        public void CheckNow()
        {
            ThreadPool.QueueUserWorkItem(_ => SafeCheck());
        }

        private void SafeCheck()
        {
            // The busy flag is taken under the lock and the check runs outside it, so a timer tick
            // and a CheckNow that overlap skip instead of queueing; the finally clears the flag
            // even when Check throws.
            lock (_gate) { if (_busy) return; _busy = true; }
            try { Check(); }
            catch (Exception ex) { _log("[lists] check failed: " + ex.Message); }
            finally { lock (_gate) { _busy = false; } }
        }

        private void Check()
        {
            // Without enabled.flag in the data dir no network request is made at all.
            if (!File.Exists(Path.Combine(_dataDir, "enabled.flag"))) return;
            if (!Directory.Exists(_listDir)) return; // no blocklists installed -> nothing to refresh

            string baseUrl = ResolveBaseUrl();
            string manifest = TryDownloadString(baseUrl.TrimEnd('/') + "/manifest.json");
            if (string.IsNullOrEmpty(manifest)) { _log("[lists] no manifest — keeping current lists"); return; }

            int changed = 0;
            foreach (string cat in Managed)
            {
                string sha = ExtractSha(manifest, cat);
                if (string.IsNullOrEmpty(sha)) continue;
                string listPath = Path.Combine(_listDir, cat + ".txt");
                string localHash;
                // A list that cannot be read skips only its own category.
                try { localHash = File.Exists(listPath) ? Sha256File(listPath) : ""; } catch { continue; }
                // Manifest hashes may be upper or lower case; Sha256File always yields lowercase
                // hex, so the compare ignores case. A missing local file hashes as "", which never
                // matches and forces a download.
                if (string.Equals(localHash, sha, StringComparison.OrdinalIgnoreCase)) continue;
                // A failure in one category only skips that category; the rest of the loop still
                // runs.
                if (TryUpdateOne(baseUrl, cat, sha, listPath)) changed++;
            }

            // Record the check time.
            try { File.WriteAllText(Path.Combine(_dataDir, "blocklists-check.txt"), DateTime.UtcNow.ToString("o")); } catch { }

            // Version and reload.flag are written only when at least one list was swapped, so a
            // check with no changes never triggers a reload.
            if (changed > 0)
            {
                string version = ExtractVersion(manifest);
                // Without a "version" in the manifest the UTC date, e.g. 2024-05-01, is stored
                // instead.
                try { File.WriteAllText(Path.Combine(_dataDir, "blocklists-version.txt"), version ?? DateTime.UtcNow.ToString("yyyy-MM-dd")); } catch { }
                // Ask the serving process to hot-reload.
                try { File.WriteAllText(Path.Combine(_dataDir, "reload.flag"), DateTime.UtcNow.ToString("o")); } catch { }
                _log("[lists] updated " + changed + " list(s) to " + (version ?? "latest") + " — reload requested");
            }
            else
            {
                _log("[lists] all lists already current");
            }
        }

        /// <summary>Download one category, verify hash, swap in.</summary>
        private bool TryUpdateOne(string baseUrl, string cat, string wantSha, string listPath)
        {
            // Downloads go to a side file so the live list stays intact until the hash has been
            // verified.
            string tmp = listPath + ".new";
            try
            {
                if (!TryDownloadFile(baseUrl.TrimEnd('/') + "/" + cat + ".txt", tmp))
                    return false;

                // The hash is checked on the complete file on disk, so a truncated or altered
                // download is discarded and the old list kept.
                if (!string.Equals(Sha256File(tmp), wantSha, StringComparison.OrdinalIgnoreCase))
                {
                    _log("[lists] " + cat + " hash mismatch — discarding download");
                    try { File.Delete(tmp); } catch { }
                    return false;
                }

                // Swap. NEVER touch the list unless the hash check passes (handled above).
                try
                {
                    // File.Replace swaps the verified file over the existing list in one step;
                    // File.Move is used when no list exists yet, since Replace needs a
                    // destination.
                    if (File.Exists(listPath)) File.Replace(tmp, listPath, null);
                    else File.Move(tmp, listPath);
                }
                catch
                {
                    // Replace can fail across volumes / when a reader holds a handle;
                    // fall back to copy-then-delete.
                    File.Copy(tmp, listPath, true);
                    try { File.Delete(tmp); } catch { }
                }
                _log("[lists] " + cat + " refreshed");
                return true;
            }
            catch (Exception ex)
            {
                _log("[lists] " + cat + " update error: " + ex.Message);
                // Removes a partial .new file so the next check starts from a fresh download.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
        }

        // ---- base URL precedence: data-dir file > default --------------------

        private string ResolveBaseUrl()
        {
            try
            {
                string p = Path.Combine(_dataDir, "webprotect-baseurl.txt");
                if (File.Exists(p))
                {
                    foreach (string line in File.ReadAllLines(p))
                    {
                        string t = (line ?? "").Trim();
                        // The first non-comment line starting with "http" wins; later lines and
                        // lines with any other start are ignored.
                        if (t.Length > 0 && !t.StartsWith("#") && t.StartsWith("http")) return t;
                    }
                }
            }
            catch { }
            // An unreadable file or one with no usable line falls back to the default.
            return DefaultBaseUrl;
        }

        // ---- manifest parsing (tiny, scoped lookups; same style as Config.Load) ----------

        /// <summary>Find the "sha256" value inside a category's block, e.g. "ads":{...,"sha256":"..."}.</summary>
        private static string ExtractSha(string manifest, string cat)
        {
            try
            {
                // Locate the category key, then the next sha256 value before the block's closing brace.
                var m = Regex.Match(manifest ?? "",
                    "\"" + Regex.Escape(cat) + "\"\\s*:\\s*\\{[^}]*\"sha256\"\\s*:\\s*\"([0-9a-fA-F]{64})\"",
                    RegexOptions.IgnoreCase);
                if (m.Success) return m.Groups[1].Value;
            }
            catch { }
            return null;
        }

        private static string ExtractVersion(string manifest)
        {
            try
            {
                var m = Regex.Match(manifest ?? "", "\"version\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase);
                if (m.Success) return m.Groups[1].Value;
            }
            catch { }
            return null;
        }

        // ---- HTTPS fetch ----

        private static string TryDownloadString(string url)
        {
            try
            {
                EnsureTls();
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 20000;
                req.UserAgent = "MisaTro-WebProtect";
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch { return null; }
        }

        private static bool TryDownloadFile(string url, string dest)
        {
            try
            {
                EnsureTls();
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 60000;
                req.ReadWriteTimeout = 120000;
                req.UserAgent = "MisaTro-WebProtect";
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var src = resp.GetResponseStream())
                using (var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
                    src.CopyTo(dst);
                return true;
            }
            catch { return false; }
        }

        private static void EnsureTls()
        {
            // The flags are OR-ed in so protocols already enabled stay on; a runtime without the
            // Tls13 value throws and the call is swallowed.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; } catch { }
        }

        private static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] h = sha.ComputeHash(fs);
                var sb = new StringBuilder(h.Length * 2);
                // "x2" gives lowercase two-digit hex, 32 bytes to 64 characters.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public void Dispose()
        {
            try { _timer?.Dispose(); } catch { }
        }
    }
}
