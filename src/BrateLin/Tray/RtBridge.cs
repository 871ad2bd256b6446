/*
 * Bridges script in a hosted browser page to the tray host. Script calls its public methods by
 * name, and each call does one of four things: it raises a host callback, it reads or writes files
 * under the data folders, it builds JSON from quarantine items, or it sends one request over a
 * named pipe. Host code assigns the public Action fields before the page calls them, and a null
 * field makes the call a no-op. Nearly every method catches all exceptions and returns a fixed
 * fallback ("", "[]", "null" or an error object), so script never sees a COM error. JSON is
 * written by concatenation through J and read back by plain index searches, so exact key spelling
 * and spacing matter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using BrateLin.Engine;

namespace BrateLin.Tray
{
    /// <summary>
    /// AutoDual exposes a dual interface, so late-bound script can resolve every public member of
    /// this class by name.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
    public class RtBridge          // COM-visible: JS del WebBrowser lo llama como window.external.X
    {
        /// <summary>
        /// Every history, batch, restore, delete and keep path re-queries this store through
        /// GetItems and finds the item by Id at the moment of the call.
        /// </summary>
        private readonly Quarantine _quar;
        /// <summary>
        /// Fallback action for OpenApp and for FocusScanWindow when no live window handle is given.
        /// </summary>
        private readonly Action _openApp;
        public Action<int, int> OnResizeTo;
        public Action OnHide;
        public Action OnCloseAsk;
        /// <summary>
        /// OpenActivity passes the raw ids string straight through, with null turned into "" before
        /// the host sees it.
        /// </summary>
        public Action<string> OnOpenActivity;     // en lote (ids, separados por coma)
        /// <summary>
        /// GetActivity tests this with IsNullOrEmpty, so an empty string also falls back to the
        /// full history, not just null.
        /// </summary>
        public string BatchIds;                   // si != null, GetActivity devuelve estas
        public Action OnCloseUsbScan;
        public Action OnMinimizeUsbScan;
        public Action OnCloseRansomAlert;
        public Action OnOpenRansomRestore;
        public Action OnCloseRansomRestore;
        public Action OnOpenRansomGuardPage;
        public Action OnCloseCanaryPaths;

        /// <summary>
        /// No null check is done here; a null store makes GetBatch and GetHistory return "[]"
        /// through their catch blocks.
        /// </summary>
        public RtBridge(Quarantine quar, Action openApp) { _quar = quar; _openApp = openApp; }
        /// <summary>
        /// Every callback wrapper follows the same pattern: a null-conditional invoke inside a
        /// catch-all, so a missing or throwing handler stays silent to script.
        /// </summary>
        public void ResizeTo(int w, int h) { try { OnResizeTo?.Invoke(w, h); } catch { } }
        /// <summary>
        /// Left as a no-op so that script calling this member gets no error.
        /// </summary>
        public void ResizeContent() { /* reservado */ }
        public void HideToasts() { try { OnHide?.Invoke(); } catch { } }
        public void OpenApp() { try { _openApp?.Invoke(); } catch { } }
        public void OpenActivity(string ids = "") { try { OnOpenActivity?.Invoke(ids ?? ""); } catch { } }
        /// <summary>
        /// Raises the same OnHide handler as HideToasts, so both toast kinds are hidden through one
        /// host action.
        /// </summary>
        public void HideVdbToast() { try { OnHide?.Invoke(); } catch { } }

        // "Permitir sitio": añadir host al allowlist de WebProtect y pedir reload del driver.
        public void WebProtectAllow(string host)
        {
            try
            {
                host = (host ?? "").Trim().ToLowerInvariant();
                if (host.StartsWith("http://")) host = host.Substring(7);
                if (host.StartsWith("https://")) host = host.Substring(8);
                int slash = host.IndexOf('/'); if (slash >= 0) host = host.Substring(0, slash);
                if (host.StartsWith("www.")) host = host.Substring(4);
                // Input that is blank after normalization writes nothing and requests no reload.
                if (host.Length == 0) return;
                string dir = Path.Combine(BrateLin.Engine.BrateLinSettings.DataDir, "WebProtect");
                string lst = Path.Combine(dir, "blocklists");
                // Creates both the WebProtect and blocklists levels when they are missing, and
                // does nothing when they exist.
                Directory.CreateDirectory(lst);
                string f = Path.Combine(lst, "allowlist.txt");
                var cur = File.Exists(f) ? new System.Collections.Generic.List<string>(File.ReadAllLines(f)) : new System.Collections.Generic.List<string>();
                // Existing lines are trimmed and compared case-insensitively. A host that is
                // already listed returns before the flag is written, so no reload is requested for
                // it.
                foreach (var l in cur) if (string.Equals((l ?? "").Trim(), host, StringComparison.OrdinalIgnoreCase)) return;
                // The whole file is rewritten, keeping the earlier lines exactly as they were
                // read, including blank ones.
                cur.Add(host); File.WriteAllLines(f, cur);
                // The flag holds the current UTC time in round-trip format. Its write failure is
                // caught on its own, so the allowlist change stands even when the flag cannot be
                // written.
                try { File.WriteAllText(Path.Combine(dir, "reload.flag"), System.DateTime.UtcNow.ToString("o")); } catch { }
            }
            catch { }
        }
        // Abre CALRITRO en tab Cuarentena (--tool=quarantine).
        public void OpenQuarantineWindow()
        {
            try
            {
                // The executable is looked up next to the running app's base directory. If it is
                // missing, nothing is started and nothing is reported.
                var tq = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CALRITRO.exe");
                if (System.IO.File.Exists(tq))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tq, "--tool=quarantine") { UseShellExecute = false });
            }
            catch { }
        }
        public string GetTheme()
        {
            try
            {
                // Settings are loaded from disk on each call, so a theme change shows on the next
                // call. A null or empty theme, or a load failure, gives "light".
                var s = BrateLinSettings.Load();
                return string.IsNullOrEmpty(s.Theme) ? "light" : s.Theme;
            }
            catch { return "light"; }
        }
        /// <summary>
        /// Returns the per-drive state file verbatim, or "" when no drive can be chosen or the file
        /// is missing.
        /// </summary>
        public string GetUsbScanState(string driveRoot)
        {
            try
            {
                // An empty or non-letter argument makes the method pick the drive of the most
                // recently started scan that is still running.
                string drive = ExtractDriveLetter(driveRoot);
                if (string.IsNullOrEmpty(drive)) drive = FindNewestActiveDriveLetter();
                if (string.IsNullOrEmpty(drive)) return "";
                // One file per drive letter; for example, drive "E" maps to
                // "usb-scan-state-E.json" under DataDir.
                string f = Path.Combine(BrateLin.Engine.BrateLinSettings.DataDir, "usb-scan-state-" + drive + ".json");
                if (!File.Exists(f)) return "";
                return File.ReadAllText(f);
            }
            catch { return ""; }
        }
        /// <summary>
        /// Zero-argument form, which always goes through the newest-active-drive lookup.
        /// </summary>
        public string GetUsbScanState() { return GetUsbScanState(""); }
        /// <summary>
        /// Cancels by writing a per-drive flag file holding a timestamp. It returns right after the
        /// write and does not wait for the scan to stop.
        /// </summary>
        public void CancelUsbScan(string driveRoot)
        {
            try
            {
                string drive = ExtractDriveLetter(driveRoot);
                if (string.IsNullOrEmpty(drive)) drive = FindNewestActiveDriveLetter();
                if (string.IsNullOrEmpty(drive)) return;
                string f = Path.Combine(BrateLin.Engine.BrateLinSettings.DataDir, "usb-scan-cancel-" + drive + ".flag");
                // The parent of the flag is DataDir itself, created here so the write does not
                // fail when the folder is missing.
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                File.WriteAllText(f, System.DateTime.UtcNow.ToString("o"));
            }
            catch { }
        }
        public void CancelUsbScan() { CancelUsbScan(""); }
        /// <summary>
        /// Only the first trimmed character counts, and only when it is an ASCII letter. It is
        /// uppercased, so " e:\" gives "E" and "USB" gives "U", while "\\server" gives "".
        /// </summary>
        private static string ExtractDriveLetter(string driveRoot)
        {
            if (string.IsNullOrEmpty(driveRoot)) return "";
            string t = driveRoot.Trim();
            if (t.Length >= 1 && ((t[0] >= 'A' && t[0] <= 'Z') || (t[0] >= 'a' && t[0] <= 'z')))
                return char.ToUpperInvariant(t[0]).ToString();
            return "";
        }
        /// <summary>
        /// Returns the drive letter of the scanning state file with the latest "started" value, or
        /// "" when none qualifies.
        /// </summary>
        private static string FindNewestActiveDriveLetter()
        {
            try
            {
                string dir = BrateLin.Engine.BrateLinSettings.DataDir;
                if (!Directory.Exists(dir)) return "";
                string newest = "";
                DateTime newestStart = DateTime.MinValue;
                // The wildcard selects the per-drive state files, whose last name character is
                // taken as the letter below.
                foreach (string f in Directory.GetFiles(dir, "usb-scan-state-?.json"))
                {
                    try
                    {
                        string json = File.ReadAllText(f);
                        // The match is exact text with no whitespace, so a file with spaces around
                        // the colon is treated as not scanning.
                        if (json.IndexOf("\"status\":\"scanning\"", StringComparison.Ordinal) < 0) continue;
                        // The search starts 10 characters past the key, which is the length of
                        // "started": with its quotes. The next two quote characters then bound the
                        // timestamp text.
                        int si = json.IndexOf("\"started\":", StringComparison.Ordinal);
                        DateTime t = DateTime.MinValue;
                        if (si >= 0)
                        {
                            int q1 = json.IndexOf('"', si + 10);
                            int q2 = q1 >= 0 ? json.IndexOf('"', q1 + 1) : -1;
                            // RoundtripKind keeps the written UTC or offset kind. A failed parse
                            // leaves t at MinValue.
                            if (q1 > 0 && q2 > q1) DateTime.TryParse(json.Substring(q1 + 1, q2 - q1 - 1), null,
                                System.Globalization.DateTimeStyles.RoundtripKind, out t);
                        }
                        // The strict greater-than means a running scan whose start could not be
                        // read (MinValue) never wins, and on equal start times the first file
                        // enumerated wins.
                        if (t > newestStart)
                        {
                            newestStart = t;
                            string name = Path.GetFileNameWithoutExtension(f);
                            // The letter is the last character of the name without extension; for
                            // example, "usb-scan-state-F" gives "F".
                            newest = name.Length > 0 ? name[name.Length - 1].ToString() : "";
                        }
                    }
                    catch { }
                }
                return newest;
            }
            catch { return ""; }
        }
        public void CloseUsbScanWindow() { try { OnCloseUsbScan?.Invoke(); } catch { } }
        public void MinimizeUsbScanWindow() { try { OnMinimizeUsbScan?.Invoke(); } catch { } }

        // ===== Anti-ransomware UI =====
        public void CloseRansomAlert() { try { OnCloseRansomAlert?.Invoke(); } catch { } }
        public void OpenRansomRestore() { try { OnOpenRansomRestore?.Invoke(); } catch { } }
        public void CloseRansomRestore() { try { OnCloseRansomRestore?.Invoke(); } catch { } }
        public void OpenRansomGuardPage() { try { OnOpenRansomGuardPage?.Invoke(); } catch { } }
        public void CloseCanaryPaths() { try { OnCloseCanaryPaths?.Invoke(); } catch { } }

        // ---- Anti-ransomware: enumerate canary paths in the current user's profile ----
        public string GetCanaryPaths()
        {
            try
            {
                // Builds a JSON array of fixed bait paths under the current profile. Backslashes
                // are doubled so each path is a JSON string; for example, a profile path with
                // single separators comes out with every separator written twice.
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Without a profile folder the method returns an empty array instead of relative
                // paths.
                if (string.IsNullOrEmpty(home)) return "[]";
                string[] rels = {
                    @"Documents\_TQ-Draft-Confidential.docx",
                    @"Documents\Financial-Report-2026.xlsx",
                    @"Documents\Contracts\NDA-Draft.docx",
                    @"Desktop\Passwords.txt",
                    @"Desktop\Bank-Statement.pdf",
                    @"Pictures\Family-Photo-01.jpg",
                    @"Pictures\Vacation.jpg",
                    @"Downloads\Invoice.pdf"
                };
                var sb = new System.Text.StringBuilder("[");
                for (int i = 0; i < rels.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append('"').Append(Path.Combine(home, rels[i]).Replace("\\", "\\\\")).Append('"');
                }
                sb.Append(']');
                return sb.ToString();
            }
            catch { return "[]"; }
        }

        // ---- Anti-ransomware: last event from %ProgramData%\BRATELIN\ransom-event.json ----
        public string GetLastRansomEvent()
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                           "BRATELIN", "ransom-event.json");
                // Gives script either the raw event JSON or the literal null, so both can be fed
                // to JSON.parse.
                return File.Exists(path) ? File.ReadAllText(path) : "null";
            }
            catch { return "null"; }
        }
        public void DismissRansomEvent()
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                           "BRATELIN", "ransom-event.json");
                if (!File.Exists(path)) return;
                string j = File.ReadAllText(path);
                // This is a plain text replacement. Only the exact spelling without spaces is
                // flipped; otherwise the file is written back unchanged.
                j = j.Replace("\"dismissed\":false", "\"dismissed\":true");
                File.WriteAllText(path, j);
            }
            catch { }
        }

        // ---- Anti-ransomware: rollback manifest status ----
        public string GetRollbackStatus()
        {
            try
            {
                string manifest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                               "BRATELIN", "rollback", "manifest.jsonl");
                // A missing manifest reports zero entries and zero bytes, without the error
                // marker.
                if (!File.Exists(manifest)) return "{\"entries\":0,\"bytes\":0}";
                int entries = 0; long bytes = 0;
                // Each non-blank line counts as one entry, even when its size cannot be read.
                // Bytes are summed only from the sizes that parse.
                foreach (var line in File.ReadAllLines(manifest))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    entries++;
                    // Cheap size extraction: look for "s":NNNNN
                    int p = line.IndexOf("\"s\":", StringComparison.Ordinal);
                    if (p >= 0)
                    {
                        // Skips the 4 characters of "s": to land on the number. For example, a
                        // line ending "s":1200} takes the text up to the brace, "1200", and adds
                        // 1200.
                        p += 4;
                        // When neither a comma nor a brace follows, the entry is still counted but
                        // adds no bytes.
                        int end = line.IndexOfAny(new[] { ',', '}' }, p);
                        long sz;
                        if (end >= 0 && long.TryParse(line.Substring(p, end - p).Trim(), out sz)) bytes += sz;
                    }
                }
                return "{\"entries\":" + entries + ",\"bytes\":" + bytes + "}";
            }
            catch { return "{\"entries\":0,\"bytes\":0,\"error\":true}"; }
        }
        // Per-restore progress from service for live UI line.
        public string GetRollbackProgress()
        {
            try
            {
                string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                        "BRATELIN", "rollback-progress.json");
                // Missing progress is reported as the literal null, which script can parse.
                if (!File.Exists(f)) return "null";
                return File.ReadAllText(f);
            }
            catch { return "null"; }
        }

        // ---- Anti-ransomware: trigger restore via pipe + return result JSON ----
        public string RestoreRansomFiles()
        {
            // The flow is: read the stored event, pull out its time and hint path, send one
            // request line over the pipe, then read reply lines until a result or an error
            // arrives.
            try
            {
                // Read the current event's eventTimeUtc from ransom-event.json
                string evtJson = GetLastRansomEvent();
                if (string.IsNullOrEmpty(evtJson) || evtJson == "null")
                    return "{\"error\":\"no event to restore\"}";
                // Extract eventTimeUtc + hintPath cheaply
                int p = evtJson.IndexOf("\"eventTimeUtc\":\"", StringComparison.Ordinal);
                if (p < 0) return "{\"error\":\"missing timestamp\"}";
                // 16 is the length of "eventTimeUtc":" with both quotes, so p lands on the first
                // character of the value.
                p += 16;
                int q = evtJson.IndexOf('"', p);
                // When no closing quote follows, the time is sent as an empty string and the
                // request still goes out.
                string evtTime = q > p ? evtJson.Substring(p, q - p) : "";
                int hp = evtJson.IndexOf("\"hintPath\":\"", StringComparison.Ordinal);
                string hintPath = "";
                if (hp > 0)
                {
                    // 12 is the length of "hintPath":" with its quotes; a missing hint is sent as
                    // an empty string.
                    hp += 12;
                    int end = evtJson.IndexOf('"', hp);
                    if (end > hp) hintPath = evtJson.Substring(hp, end - hp);
                }
                // "." targets the local machine. The stream is read and written in both directions
                // on one connection.
                using (var client = new System.IO.Pipes.NamedPipeClientStream(".", "MisaTroAntiMalwareScan",
                    System.IO.Pipes.PipeDirection.InOut))
                {
                    // Waits up to 5000 ms; a timeout throws and comes back to script as the error
                    // object built in the catch.
                    client.Connect(5000);
                    // Without a BOM, the first byte the service reads is the opening brace.
                    // AutoFlush sends the line at once, so no explicit flush is needed before the
                    // reply is read.
                    using (var sw = new StreamWriter(client, new System.Text.UTF8Encoding(false)) { AutoFlush = true })
                    using (var sr = new StreamReader(client, System.Text.Encoding.UTF8))
                    {
                        // hintPath is passed on as read, still JSON-escaped.
                        string payload = "{\"op\":\"rollback-restore\",\"eventTimeUtc\":\""
                                         + evtTime + "\",\"hintPath\":\"" + hintPath + "\"}";
                        sw.WriteLine(payload);
                        string line;
                        // Lines of any other type are ignored. If the service closes the stream
                        // without a result or an error, the loop ends and "no response" is
                        // returned.
                        while ((line = sr.ReadLine()) != null)
                        {
                            // The result line goes back to script verbatim.
                            if (line.IndexOf("\"type\":\"rollback-result\"", StringComparison.Ordinal) >= 0) return line;
                            else if (line.IndexOf("\"type\":\"error\"", StringComparison.Ordinal) >= 0)
                                return "{\"error\":\"service error\"}";
                        }
                    }
                }
                return "{\"error\":\"no response\"}";
            }
            catch (Exception ex) { return "{\"error\":" + J(ex.Message.Replace("\"", "'")) + "}"; }
        }

        // Detecciones de escaneos manuales (scan_detections.jsonl) - Informes recientes.
        public string GetScanDetections()
        {
            try
            {
                // Flattens every threat object of every scan line into one array, newest scan
                // first, and adds the scan's time and mode to each threat.
                string f = Path.Combine(BrateLin.Engine.BrateLinSettings.DataDir, "scan_detections.jsonl");
                if (!File.Exists(f)) return "[]";
                string[] lines = File.ReadAllLines(f);
                var sb = new System.Text.StringBuilder("[");
                bool first = true;
                // limit caps the total number of threats returned, not the number of scan lines
                // read.
                int count = 0, limit = 5000;
                for (int i = lines.Length - 1; i >= 0 && count < limit; i--)
                {
                    string ln = lines[i];
                    if (string.IsNullOrEmpty(ln) || ln[0] != '{') continue;
                    string ts = ExtractLite(ln, "ts");
                    string mode = ExtractLite(ln, "mode");
                    // The key must appear with no space before the bracket, or the line is
                    // skipped.
                    int tk = ln.IndexOf("\"threats\":[");
                    if (tk < 0) continue;
                    // arrStart points at the opening bracket, which FindArrayClose requires.
                    int arrStart = tk + "\"threats\":".Length;
                    int arrEnd = FindArrayClose(ln, arrStart);
                    if (arrEnd < 0) continue;
                    string arr = ln.Substring(arrStart, arrEnd - arrStart + 1);
                    // An empty array "[]" has length 2 and is skipped.
                    if (arr.Length < 3) continue;
                    string body = arr.Substring(1, arr.Length - 2);
                    if (string.IsNullOrEmpty(body)) continue;
                    int depth = 0;
                    int objStart = 0;
                    // Splits the array body on top-level braces by tracking nesting depth. For
                    // example, {"n":"a"},{"n":"b"} yields two objects, and a nested object stays
                    // inside its parent.
                    for (int j = 0; j < body.Length; j++)
                    {
                        char c = body[j];
                        if (c == '{') { if (depth == 0) objStart = j; depth++; }
                        else if (c == '}')
                        {
                            depth--;
                            if (depth == 0)
                            {
                                // Once limit objects have been appended, the next object breaks
                                // this inner loop, and the outer loop condition then stops any
                                // further lines.
                                if (count++ >= limit) break;
                                if (!first) sb.Append(',');
                                first = false;
                                string obj = body.Substring(objStart, j - objStart + 1);
                                // Drops the object's closing brace, appends the two fields, then
                                // closes it. For example, {"n":"a"} with ts "T" and mode "quick"
                                // becomes {"n":"a","time":"T","scanMode":"quick"}.
                                sb.Append(obj.Substring(0, obj.Length - 1));
                                sb.Append(",\"time\":").Append(J(ts));
                                sb.Append(",\"scanMode\":").Append(J(mode));
                                sb.Append("}");
                            }
                        }
                    }
                }
                sb.Append(']');
                return sb.ToString();
            }
            catch { return "[]"; }
        }
        private static int FindArrayClose(string s, int arrStart)
        {
            // Returns the index of the bracket matching the one at arrStart, or -1 when arrStart
            // is not '[' or the brackets never balance. For example, "[[1],[2]]" from 0 returns 8.
            if (arrStart >= s.Length || s[arrStart] != '[') return -1;
            int d = 0;
            for (int i = arrStart; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '[') d++; else if (c == ']') { d--; if (d == 0) return i; }
            }
            return -1;
        }
        private static string ExtractLite(string json, string key)
        {
            // Finds only the first occurrence of "key":" in the whole line, nested or not. A
            // missing key gives "".
            string p = "\"" + key + "\":\"";
            int i = json.IndexOf(p); if (i < 0) return "";
            i += p.Length;
            var sb = new System.Text.StringBuilder();
            for (int k = i; k < json.Length; k++)
            {
                char c = json[k];
                // A backslash copies the following character literally, so an escaped quote or
                // backslash is unescaped, but an escaped n becomes a plain n.
                if (c == '\\' && k + 1 < json.Length) { sb.Append(json[++k]); continue; }
                if (c == '"') break;
                sb.Append(c);
            }
            return sb.ToString();
        }
        // USB-watcher events (usb_events.jsonl) - Informes recientes.
        public string GetUsbEvents()
        {
            try
            {
                // Returns up to the last 500 raw lines, newest first, each passed through
                // unchanged if it starts with a brace.
                string f = Path.Combine(BrateLin.Engine.BrateLinSettings.DataDir, "usb_events.jsonl");
                if (!File.Exists(f)) return "[]";
                string[] all = File.ReadAllLines(f);
                // The 500 window is counted over raw lines, blanks included, so fewer events may
                // come back.
                int limit = Math.Min(500, all.Length);
                var sb = new System.Text.StringBuilder("[");
                bool first = true;
                for (int i = all.Length - 1; i >= all.Length - limit; i--)
                {
                    string ln = all[i]?.Trim();
                    if (string.IsNullOrEmpty(ln) || ln[0] != '{') continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(ln);
                }
                return sb.Append(']').ToString();
            }
            catch { return "[]"; }
        }
        // Recent file scans (scan_history.jsonl) - Informes recientes.
        public string GetScanHistory()
        {
            try
            {
                // Same output shape as GetUsbEvents, here built by copying the last 500 lines and
                // reversing them.
                string f = Path.Combine(BrateLin.Engine.BrateLinSettings.DataDir, "scan_history.jsonl");
                if (!File.Exists(f)) return "[]";
                string[] all = File.ReadAllLines(f);
                int take = Math.Min(500, all.Length);
                var lastN = new string[take];
                Array.Copy(all, all.Length - take, lastN, 0, take);
                Array.Reverse(lastN);
                var sb = new System.Text.StringBuilder("[");
                bool first = true;
                foreach (var ln in lastN)
                {
                    var trimmed = ln == null ? "" : ln.Trim();
                    if (trimmed.Length == 0 || trimmed[0] != '{') continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(trimmed);
                }
                return sb.Append(']').ToString();
            }
            catch { return "[]"; }
        }
        // Trae la ventana de CALRITRO al frente (la misma usada por el watcher USB).
        public void FocusScanWindow(string hwndStr)
        {
            // The handle arrives as a decimal string. Text that does not parse, or "0", goes
            // straight to opening the app.
            if (long.TryParse(hwndStr, out long h) && h != 0)
            {
                IntPtr hwnd = new IntPtr(h);
                try
                {
                    // IsWindow rejects a stale handle. A minimized window is restored (SW_RESTORE)
                    // before the focus request. The method returns even when Windows refuses the
                    // foreground change.
                    if (IsWindow(hwnd))
                    {
                        if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
                        SetForegroundWindow(hwnd);
                        return;
                    }
                }
                catch { }
            }
            // Si no hay hwnd válido (o ya no existe), abrir la app.
            try { _openApp?.Invoke(); } catch { }
        }
        public void CloseAsk() { try { OnCloseAsk?.Invoke(); } catch { } }

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
        private const int SW_RESTORE = 9;
        public string GetActivity()
        {
            if (!string.IsNullOrEmpty(BatchIds)) return GetBatch(BatchIds);
            return GetHistory();
        }
        // Detecciones de un lote concreto (ids separados por coma).
        public string GetBatch(string ids)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ids)) return "[]";
                // Ids are comma-separated here, trimmed and matched case-insensitively, unlike the
                // newline-separated exact matches used by RestoreMany, DeleteMany and UndoMany.
                var want = new HashSet<string>(ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
                if (want.Count == 0) return "[]";
                var sb = new StringBuilder("[");
                bool first = true;
                // Items are sorted by their Time string in descending order, and a null Time sorts
                // as "", which puts it last.
                foreach (var it in _quar.GetItems().Where(x => x.Id != null && want.Contains(x.Id)).OrderByDescending(x => x.Time ?? ""))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // Each object has id, file, threat, category, source, path and time. A null
                    // source becomes "realtime", and any other null field becomes JSON null
                    // through J.
                    sb.Append('{').Append("\"id\":").Append(J(it.Id)).Append(',').Append("\"file\":").Append(J(it.FileName)).Append(','
                      ).Append("\"threat\":").Append(J(it.Malware)).Append(',').Append("\"category\":").Append(J(it.Category)).Append(','
                      ).Append("\"source\":").Append(J(it.Source ?? "realtime")).Append(',').Append("\"path\":").Append(J(it.OriginalPath)).Append(','
                      ).Append("\"time\":").Append(J(it.Time)).Append('}');
                }
                return sb.Append(']').ToString();
            }
            catch { return "[]"; }
        }
        // Historial de detecciones del antivirus, para la consola (pestaña Actividad).
        public string GetHistory()
        {
            try
            {
                var sb = new StringBuilder("[");
                bool first = true;
                // Takes the 500 newest items by their Time string, in the same object shape as
                // GetBatch.
                foreach (var it in _quar.GetItems().OrderByDescending(x => x.Time ?? "").Take(500))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('{').Append("\"id\":").Append(J(it.Id)).Append(',').Append("\"file\":").Append(J(it.FileName)).Append(','
                      ).Append("\"threat\":").Append(J(it.Malware)).Append(',').Append("\"category\":").Append(J(it.Category)).Append(','
                      ).Append("\"source\":").Append(J(it.Source ?? "realtime")).Append(',').Append("\"path\":").Append(J(it.OriginalPath)).Append(','
                      ).Append("\"time\":").Append(J(it.Time)).Append('}');
                }
                return sb.Append(']').ToString();
            }
            catch { return "[]"; }
        }

        // Restaurar (ids separados por salto de línea)
        public void RestoreMany(string ids)
        {
            // Settings are loaded once and shared by every restore in the batch. Each id does its
            // own GetItems lookup, and the result message is discarded.
            var s = BrateLinSettings.Load();
            Each(ids, id => { var it = _quar.GetItems().Find(x => x.Id == id); if (it != null) { string r; _quar.Restore(it, s, out r); } });
        }
        // Eliminar
        public void DeleteMany(string ids)
        {
            // Ids are separated by newlines; an unknown id is skipped. A failure on one id is
            // caught in Each, so the remaining ids still run.
            Each(ids, id => { var it = _quar.GetItems().Find(x => x.Id == id); if (it != null) { string r; _quar.Delete(it, out r); } });
        }
        // Deshacer falsos positivos: ids en lote. Restaura + excluye de futuros escaneos.
        public void UndoMany(string ids)
        {
            var s = BrateLinSettings.Load();
            bool changed = false;
            foreach (var raw in (ids ?? "").Split('\n'))
            {
                var id = raw.Trim(); if (id.Length == 0) continue;
                try
                {
                    var it = _quar.GetItems().Find(x => x.Id == id);
                    if (it == null) continue;
                    string r;
                    _quar.Restore(it, s, out r);
                    // The exclusion is added whenever Restore returns without throwing, whatever
                    // its result. A path that is already excluded is not added twice.
                    if (!string.IsNullOrEmpty(it.OriginalPath) && !s.IsExcluded(it.OriginalPath))
                    {
                        s.Exclusions.Add(it.OriginalPath); changed = true;
                    }
                }
                catch { }
            }
            // Settings are saved once, after the loop, and only if at least one exclusion was
            // added.
            if (changed) { try { s.Save(); } catch { } }
        }
        private static void Each(string ids, Action<string> f)
        {
            if (string.IsNullOrEmpty(ids)) return;
            // Splits on '\n' and trims each part, which also removes a trailing '\r' from CRLF
            // input. Each id runs in its own catch.
            foreach (var raw in ids.Split('\n')) { var id = raw.Trim(); if (id.Length > 0) { try { f(id); } catch { } } }
        }
        private static string J(string s)
        {
            // A null string becomes an unquoted null. Backslash, quote, newline, carriage return
            // and tab are escaped, and every other character is copied as is; for example, a"b\c
            // becomes "a\"b\\c".
            if (s == null) return "null";
            var sb = new StringBuilder("\"");
            foreach (var c in s)
            {
                if (c == '\\') sb.Append("\\\\"); else if (c == '"') sb.Append("\\\""); else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r"); else if (c == '\t') sb.Append("\\t"); else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        // Cierra la pregunta a los 4s (el usuario acabó el texto y no la cerró).
        public void CloseAskSoon()
        {
            try
            {
                // The timer ticks on the dispatcher of the calling thread. Stopping it inside Tick
                // makes it fire once, and each call creates its own timer, so repeated calls raise
                // OnCloseAsk repeatedly.
                var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                t.Tick += (s, e) => { t.Stop(); try { OnCloseAsk?.Invoke(); } catch { } };
                t.Start();
            }
            catch { }
        }
        public void Restart()
        {
            // Asks Windows to reboot after 5 seconds, with no console window shown.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown", "/r /t 5") { CreateNoWindow = true, UseShellExecute = false }); }
            catch { }
        }
        public void OpenLocation(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                // An existing file opens its folder in Explorer with the file selected. A missing
                // file falls back to opening its parent folder when that folder exists; otherwise
                // nothing happens.
                if (System.IO.File.Exists(path)) System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else
                {
                    var dir = System.IO.Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
                        System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
                }
            }
            catch { }
        }
        public void CopyText(string text)
        {
            try
            {
                var d = System.Windows.Application.Current;
                // The clipboard requires an STA thread, so the call is marshaled synchronously
                // onto the application's dispatcher when one exists.
                if (d != null) d.Dispatcher.Invoke(new Action(() => { try { System.Windows.Clipboard.SetText(text ?? ""); } catch { } }));
                else System.Windows.Clipboard.SetText(text ?? "");
            }
            catch { }
        }
        public void Restore(string id)
        {
            try
            {
                // Ids match exactly here, and an unknown id does nothing.
                var it = _quar.GetItems().Find(x => x.Id == id);
                if (it == null) return;
                var s = BrateLinSettings.Load();
                string r; _quar.Restore(it, s, out r);
            }
            catch { }
        }
        public void Apply(string id, string action)
        {
            try
            {
                var it = _quar.GetItems().Find(x => x.Id == id);
                if (it == null) return;
                var s = BrateLinSettings.Load();
                // A null action means "quarantine". Matching ignores case, and any unrecognized
                // value falls to Keep.
                string a = (action ?? "quarantine").ToLowerInvariant();
                string r;
                switch (a)
                {
                    case "delete": _quar.Delete(it, out r); break;
                    case "allow":
                        _quar.Restore(it, s, out r);
                        // Settings are saved only when a new exclusion is added. A throw from Save
                        // is swallowed by the outer catch after the restore has already run.
                        if (!string.IsNullOrEmpty(it.OriginalPath) && !s.IsExcluded(it.OriginalPath))
                        { s.Exclusions.Add(it.OriginalPath); s.Save(); }
                        break;
                    case "ignore": _quar.Restore(it, null, out r); break;   // restaurar sin excluir
                    default: _quar.Keep(it, out r); break;                 // quarantine
                }
            }
            catch { }
        }
    }
}
