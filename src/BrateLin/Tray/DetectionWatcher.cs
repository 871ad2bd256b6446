/*
 * Tails a line-delimited JSON log and turns each new record into a typed .NET event for the tray
 * UI. Start restores the "already notified" keys and the last read offset from two files beside
 * the log, then a FileSystemWatcher and a 2-second timer both call ReadNew. ReadNew reads only
 * whole lines past the saved byte offset, sorts each line by its "type" marker (or by a "malware"
 * key), pulls fields out with Extract and raises the matching event. Offset, seen-set and reads
 * are serialized by one lock, and handlers run on the watcher or timer thread that made the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace BrateLin.Tray
{
    /// <summary>
    /// Start must be called before any event fires, and Dispose stops both triggers.
    /// </summary>
    public sealed class DetectionWatcher : IDisposable
    {
        /// <summary>
        /// Raised for untyped detection lines with arguments (malware, original, source, status,
        /// id, killed, category, preview); killed may be null because it has no default.
        /// </summary>
        public event Action<string, string, string, string, string, string, string, string> Threat;
        public event Action<string, string> Remediation; // (original, rem lines)
        public event Action<int, string, string, IntPtr> ScanComplete; // (count, breakdown, mode, hwnd)
        public event Action<int, string, bool> ThreatsNeutralized; // (count, breakdown, reboot)
        public event Action<string> ScanStart; // scan-start log -> mode
        public event Action<string, string> UsbScanOpen; // (root, label) usb-scan-open log
        public event Action<string, string, string, string, string> RansomBlocked; // (eventTimeUtc, image, reason, trigger, hintPath)
        public event Action OpenCanaryPaths; // open-canary-paths log -> raise the "Canary honeypots" page
        public event Action<string, string, string> WebBlock; // (cat, host, proc) web-block log (never an empty host)

        /// <summary>
        /// Full path of the watched log; its directory also holds the two state files.
        /// </summary>
        private readonly string _logPath;
        /// <summary>
        /// Set by Start; until then PersistSeen writes nothing.
        /// </summary>
        private string _seenPath;
        private string _posPath;
        /// <summary>
        /// Byte offset of the first unread byte in the log, read and written only under _lock and
        /// saved to _posPath after each pass.
        /// </summary>
        private long _pos;
        private FileSystemWatcher _fsw;
        private Timer _poll;
        /// <summary>
        /// Serializes ReadNew, because the watcher and the timer can fire at the same moment on
        /// different threads.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Dedup keys already notified, compared case-insensitively, loaded from disk and extended
        /// by PersistSeen.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Trim the persisted "already notified" cache once it grows past this many lines.
        // Each notify appends a line, so an unbounded cache just re-reads more on every launch.
        private const int SeenTrimAtLines = 50000;
        /// <summary>
        /// Trim example: a 50,001-line cache keeps its last 20,000 lines (start index 30,001).
        /// </summary>
        private const int SeenKeepAfterTrim = 20000;

        /// <summary>
        /// Only stores the path; no file is touched until Start.
        /// </summary>
        public DetectionWatcher(string logPath) { _logPath = logPath; }

        public void Start()
        {
            var dir = Path.GetDirectoryName(_logPath);
            // Creates the log folder if needed so the watcher and the state files have a place to
            // live.
            Directory.CreateDirectory(dir);
            _seenPath = Path.Combine(dir, ".tray-seen.txt"); // persisted so we don't re-notify on
            LoadSeenCache();                                 // tray restart
            // Persist the log read position too, so a fresh tray launch only reports detections
            // logged after the last read, not the whole backlog. Falls back to tail-from-now
            // when no position is saved yet.
            long end = File.Exists(_logPath) ? new FileInfo(_logPath).Length : 0;
            _pos = end;
            _posPath = Path.Combine(dir, ".tray-detpos.txt");
            try
            {
                // A saved offset is used only if it parses and lies between 0 and the current log
                // length; a larger value means the log was replaced, so reading starts from the
                // current end instead.
                if (File.Exists(_posPath) &&
                    long.TryParse(File.ReadAllText(_posPath).Trim(), out var savedPos) &&
                    savedPos >= 0 && savedPos <= end)
                    _pos = savedPos;
            }
            catch { }
            // The filter is the log's file name, so only that file raises events.
            _fsw = new FileSystemWatcher(dir, Path.GetFileName(_logPath))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            _fsw.Changed += (s, e) => ReadNew();
            _fsw.Created += (s, e) => ReadNew();
            _fsw.EnableRaisingEvents = true;
            // The timer first fires after 1.5 s and then every 2 s, which catches appends the
            // watcher misses or merges.
            _poll = new Timer(_ => ReadNew(), null, 1500, 2000);
        }

        private void ReadNew()
        {
            lock (_lock)
            {
                try
                {
                    // A missing log is skipped silently; the next pass tries again.
                    if (!File.Exists(_logPath)) return;
                    long len = new FileInfo(_logPath).Length;
                    // A log shorter than the offset has been truncated or recreated, so it is read
                    // again from the start.
                    if (len < _pos) _pos = 0;
                    if (len == _pos) return;
                    using (var fs = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // The shared-read open lets the writer keep appending while this pass
                        // reads.
                        fs.Seek(_pos, SeekOrigin.Begin);
                        // Only the bytes up to the measured length, and only whole lines: what was
                        // appended since, or a line still being written, waits for the next pass.
                        var bytes = new byte[len - _pos];
                        int got = 0, n;
                        while (got < bytes.Length && (n = fs.Read(bytes, got, bytes.Length - got)) > 0) got += n;
                        // Cuts the buffer after its last newline; e.g. bytes "a\nb" give whole =
                        // 2, so "a" is handled and "b" stays for the next pass. With no newline at
                        // all, LastIndexOf returns -1 and whole is 0.
                        int whole = got == 0 ? 0 : Array.LastIndexOf(bytes, (byte)'\n', got - 1) + 1;
                        using (var sr = new StringReader(Encoding.UTF8.GetString(bytes, 0, whole)))
                        {
                            string line;
                            while ((line = sr.ReadLine()) != null)
                            {
                                // Typed records are matched by a plain substring test in this
                                // fixed order, and each branch ends with continue, so a line is
                                // handled by at most one branch.
                                if (line.IndexOf("\"type\":\"remediation\"", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    string rem = Extract(line, "rem");
                                    if (!string.IsNullOrEmpty(rem))
                                        Remediation?.Invoke(Extract(line, "original") ?? "", rem);
                                    continue;
                                }
                                if (line.IndexOf("\"type\":\"scan-start\"", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    ScanStart?.Invoke(Extract(line, "mode") ?? "");
                                    continue;
                                }

                                if (line.IndexOf("\"type\":\"usb-scan-open\"", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    UsbScanOpen?.Invoke(Extract(line, "root") ?? "", Extract(line, "label") ?? "");
                                    continue;
                                }

                                if (line.IndexOf("\"type\":\"web-block\"", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    string cat = Extract(line, "cat") ?? "";
                                    string host = Extract(line, "host") ?? "";
                                    string proc = Extract(line, "proc") ?? "";
                                    string ts = Extract(line, "ts") ?? "";
                                    // Web blocks are deduplicated on timestamp plus host; the key
                                    // is stored even for an empty host, though the event is raised
                                    // only when a host is present.
                                    if (_seen.Add("web|" + ts + "|" + host))
                                    {
                                        PersistSeen("web|" + ts + "|" + host);
                                        if (host.Length > 0)
                                            WebBlock?.Invoke(cat, host, proc);
                                    }
                                    continue;
                                }

                                if (line.IndexOf("\"type\":\"open-canary-paths\"", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    OpenCanaryPaths?.Invoke();
                                    continue;
                                }

                                if (line.IndexOf("\"type\":\"ransom-blocked\"", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    string rtUtc = Extract(line, "eventTimeUtc") ?? "";
                                    // Ransom blocks are deduplicated on the event time alone, so
                                    // two blocks logged with the same time raise one event.
                                    if (_seen.Add("ransom|" + rtUtc))
                                    {
                                        PersistSeen("ransom|" + rtUtc);
                                        RansomBlocked?.Invoke(
                                            Extract(line, "eventTimeUtc") ?? "",
                                            Extract(line, "image") ?? "",
                                            Extract(line, "reason") ?? "",
                                            Extract(line, "trigger") ?? "",
                                            Extract(line, "hintPath") ?? "");
                                    }
                                    continue;
                                }

                                if (line.IndexOf("\"type\":\"threats-neutralized\"", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    // A missing or non-numeric count becomes 0.
                                    if (!int.TryParse(Extract(line, "count") ?? "0", out int neutralizedCount)) neutralizedCount = 0;
                                    string breakdown = Extract(line, "breakdown") ?? "";
                                    // The reboot flag is true only if the exact text "reboot":true
                                    // appears; any other spacing reads as false.
                                    bool neutralizedReboot = line.IndexOf("\"reboot\":true", StringComparison.OrdinalIgnoreCase) >= 0;
                                    ThreatsNeutralized?.Invoke(neutralizedCount, breakdown, neutralizedReboot);
                                    continue;
                                }
                                if (line.IndexOf("\"type\":\"scan-complete\"", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    if (!int.TryParse(Extract(line, "count") ?? "0", out int count)) count = 0;
                                    string breakdown = Extract(line, "breakdown") ?? "";
                                    string scanMode = Extract(line, "mode") ?? "";
                                    long hwndLong;
                                    // A failed parse leaves hwndLong at 0, so the event gets
                                    // IntPtr.Zero.
                                    long.TryParse(Extract(line, "hwnd") ?? "0", out hwndLong);
                                    ScanComplete?.Invoke(count, breakdown, scanMode, new IntPtr(hwndLong));
                                    continue;
                                }
                                // A line that matched none of the typed markers counts as a
                                // detection only if it has a "malware" string value; all other
                                // lines are ignored.
                                string malware = Extract(line, "malware");
                                if (malware == null) continue;
                                // A missing status defaults to "quarantined", which does notify.
                                string status = Extract(line, "status") ?? "quarantined";
                                // Entries logged as deleted/restored/keep/logged raise no notification.
                                var stLower = status.ToLowerInvariant();
                                if (stLower == "deleted" || stLower == "restored" || stLower == "keep" || stLower == "logged") continue;
                                string original = Extract(line, "original") ?? "";
                                string source = Extract(line, "source") ?? "realtime";
                                string id = Extract(line, "id") ?? "";
                                string killed = Extract(line, "killed");
                                string category = Extract(line, "category") ?? "";
                                string preview = Extract(line, "preview") ?? "";
                                // The record id is the preferred dedup key; without one, malware
                                // name plus original path stands in, e.g. "X|C:\a.exe".
                                string dedupKey = !string.IsNullOrEmpty(id) ? id : malware + "|" + original;
                                if (_seen.Add(dedupKey))
                                {
                                    PersistSeen(dedupKey);
                                    Threat?.Invoke(malware, original, source, status, id, killed, category, preview);
                                }
                            }
                        }
                        // Advances by exactly the bytes of the whole lines handled, so a partial
                        // trailing line is re-read from its first byte next time.
                        _pos += whole;
                    }
                    // Saving the offset after every pass is what lets a restarted tray skip
                    // records it already reported.
                    try { if (_posPath != null) File.WriteAllText(_posPath, _pos.ToString()); } catch { }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the first double-quoted string after the first occurrence of the quoted key and
        /// its colon, or null if key, colon or opening quote is absent. Escapes \n, \t and \r are
        /// decoded and any other escaped character is copied literally, so \" yields a quote and \\
        /// a backslash. Reading stops at the first unescaped quote or at the line's end.
        /// </summary>
        private static string Extract(string json, string key)
        {
            string needle = "\"" + key + "\"";
            int i = json.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            int c = json.IndexOf(':', i + needle.Length);
            if (c < 0) return null;
            int q = json.IndexOf('"', c + 1);
            if (q < 0) return null;
            var sb = new StringBuilder();
            for (int j = q + 1; j < json.Length; j++)
            {
                char ch = json[j];
                if (ch == '\\' && j + 1 < json.Length)
                {
                    char n = json[++j];
                    sb.Append(n == 'n' ? '\n' : (n == 't' ? '\t' : (n == 'r' ? '\r' : n)));
                    continue;
                }
                if (ch == '"') break;
                sb.Append(ch);
            }
            return sb.ToString();
        }

        private void LoadSeenCache()
        {
            try
            {
                if (!File.Exists(_seenPath)) return;
                string[] all;
                try { all = File.ReadAllLines(_seenPath); } catch { return; }

                // Past the limit the file is rewritten to its newest lines and only those go into
                // memory; a failed rewrite still loads the kept tail.
                if (all.Length > SeenTrimAtLines)
                {
                    int start = all.Length - SeenKeepAfterTrim;
                    try { File.WriteAllLines(_seenPath, System.Linq.Enumerable.Skip(all, start)); } catch { }
                    for (int i = start; i < all.Length; i++)
                        if (!string.IsNullOrEmpty(all[i])) _seen.Add(all[i]);
                }
                else
                {
                    foreach (var l in all) if (!string.IsNullOrEmpty(l)) _seen.Add(l);
                }
            }
            catch { }
        }

        private void PersistSeen(string key)
        {
            try
            {
                // Empty keys are never written, matching LoadSeenCache, which skips blank lines.
                if (string.IsNullOrEmpty(_seenPath) || string.IsNullOrEmpty(key)) return;
                File.AppendAllText(_seenPath, key + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Stops the watcher first and then the timer; errors from either are ignored.
        /// </summary>
        public void Dispose()
        {
            try { _fsw?.Dispose(); } catch { }
            try { _poll?.Dispose(); } catch { }
        }
    }
}
