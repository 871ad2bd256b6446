/*
 * Turns a detection report into a single JSON object and appends it as one line to
 * detections.jsonl in a logs folder under the common application data directory. It also mirrors
 * the same fields as a readable line to bratelin.log in that folder. Field values pass through J,
 * so quotes, backslashes and control characters cannot break the one-object-per-line format.
 * Category is a separate helper that maps a free-form threat name to a coarse label by keyword.
 * Log never throws: any failure is swallowed, so a detection may go unrecorded but the caller
 * keeps running.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;

namespace BrateLin.Engine
{
    /// <summary>
    /// Shared detection pipeline. Every guard (File, Script, Ransom, USB, Process, ...)
    /// that flags something reports it here so it lands in the detections log with a
    /// threat name, a category, the action taken and the path - giving a consistent,
    /// filterable history across the whole product.
    /// Written line-by-line as UTF-8 JSONL.
    /// </summary>
    public static class Detections
    {
        /// <summary>
        /// Log accepts any string as the guard; these constants give fixed spellings for it.
        /// </summary>
        public const string FileGuard = "File Guard";
        public const string ScriptGuard = "Script Guard";
        public const string ProcessGuard = "Process Guard";
        public const string RansomGuard = "Ransom Guard";
        public const string UsbGuard = "USB Guard";
        public const string DeepInspect = "Deep Inspection";
        public const string SystemGuard = "System Guard";

        /// <summary>
        /// Serialises both file appends in Log, so lines written by concurrent threads in this
        /// process do not interleave.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Creates the folder on every call, so logging keeps working if the folder is removed
        /// while running.
        /// </summary>
        private static string LogPath()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRATELIN", "logs");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "detections.jsonl");
        }

        public static void Log(string guard, string threat, string category, string path, string action)
        {
            try
            {
                var sb = new StringBuilder(256);
                sb.Append('{');
                // The JSON timestamp is UTC in round-trip ISO 8601 form, while the mirror line
                // below uses local time, so times in the two files differ by the UTC offset.
                sb.Append("\"ts\":\"").Append(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)).Append('"').Append(',');
                sb.Append("\"guard\":").Append(J(guard)).Append(',');
                sb.Append("\"threat\":").Append(J(threat)).Append(',');
                sb.Append("\"category\":").Append(J(category)).Append(',');
                sb.Append("\"path\":").Append(J(path)).Append(',');
                sb.Append("\"action\":").Append(J(action));
                sb.Append('}');
                lock (_lock)
                {
                    File.AppendAllText(LogPath(), sb + Environment.NewLine, Encoding.UTF8);

                    // Mirror to bratelin.log as a detection line.
                    try
                    {
                        // The folder path is rebuilt here rather than taken from LogPath; the
                        // LogPath call in the append above has already created it.
                        string dir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRATELIN", "logs");
                        // Field order differs from the JSON because action comes before path, e.g.
                        // "... [detection] File Guard | X | Trojan | Quarantined | C:\a.exe".
                        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                                    + " [INFO] [detection] " + guard + " | " + threat + " | " + category + " | " + action + " | " + path;
                        File.AppendAllText(Path.Combine(dir, "bratelin.log"), line + Environment.NewLine, Encoding.UTF8);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>Bucket a threat name into a clean category for the log.</summary>
        public static string Category(string threat)
        {
            if (string.IsNullOrEmpty(threat)) return "Malware";
            // Checks run in order and the first match wins, so "Trojan.Ransom.A" becomes
            // Ransomware rather than Trojan, and "Trojan.Spy" becomes Spyware.
            string t = threat.ToLowerInvariant();
            if (t.Contains("ransom") || t.Contains("crypt") || t.Contains("filecrypter")) return "Ransomware";
            // The word-boundary regex catches "rat" only as a separate token, e.g. "win32.rat.x",
            // without matching words like "pirate".
            if (t.Contains("backdoor") || System.Text.RegularExpressions.Regex.IsMatch(t, @"\brat\b") || t.Contains("njrat") || t.Contains("asyncrat") || t.Contains("quasar") || t.Contains("remcos")) return "Backdoor";
            if (t.Contains("spy") || t.Contains("stealer") || t.Contains("keylog")) return "Spyware";
            if (t.Contains("worm")) return "Worm";
            if (t.Contains("dropper") || t.Contains("downloader")) return "Dropper";
            if (t.Contains("exploit") || t.Contains("cve") || t.Contains("shellcode")) return "Exploit";
            // StartsWith("js") only catches names that begin with js, e.g. "js.agent"; "js"
            // elsewhere in the name does not count.
            if (t.Contains("script") || t.StartsWith("js") || t.Contains("powershell") || t.Contains("vba")) return "Script";
            if (t.Contains("adware") || t.Contains("pua") || t.Contains("riskware") || t.Contains("suspect")) return "PUA";
            if (t.Contains("trojan")) return "Trojan";
            if (t.Contains("heuristic") || t.Contains("behavior")) return "Heuristic";
            return "Malware";
        }

        // ---- JSON helpers ----

        internal static string J(string s)
        {
            // Null becomes an empty JSON string, so every key in the record is present with a
            // string value.
            if (s == null) return "\"\"";
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
