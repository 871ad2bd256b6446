/*
 * Neutralises detected files and keeps a record of each action. Apply reads the file, or a shadow
 * copy when the file is locked, and XOR-masks the bytes into <id>.qf. It then adds an index.json
 * entry, erases the original and appends a log line. Restore, Delete and Keep later act on an
 * index entry and log in the same way. Index read-modify-write cycles and log appends share one
 * lock per instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace BrateLin.Engine
{
    /// <summary>
    /// The DataMember names are the JSON keys in index.json, so renaming one leaves that field
    /// unread in existing entries.
    /// </summary>
    [DataContract]
    public sealed class QuarantineItem
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "file")] public string FileName { get; set; }
        [DataMember(Name = "malware")] public string Malware { get; set; }
        [DataMember(Name = "category")] public string Category { get; set; }
        [DataMember(Name = "source")] public string Source { get; set; }
        [DataMember(Name = "original")] public string OriginalPath { get; set; }
        [DataMember(Name = "time")] public string Time { get; set; }
    }

    /// <summary>
    /// The quarantine store: a vault folder of neutralised copies (&lt;id&gt;.qf, every byte XOR 0xA5 so
    /// nothing in it can run or be scanned as the original), their index (index.json), and
    /// quarantine_log.jsonl, one record per action, which the tray's DetectionWatcher reads.
    /// </summary>
    public sealed class Quarantine
    {
        private const byte Mask = 0xA5;
        private readonly string _dir;
        /// <summary>
        /// Monitor locks are reentrant. This matters because Apply and Remove already hold this
        /// lock when they call GetItems, which locks it again.
        /// </summary>
        private readonly object _lock = new object();

        public Quarantine(string dir)
        {
            _dir = dir;
            Directory.CreateDirectory(dir);
        }

        private string IndexPath { get { return Path.Combine(_dir, "index.json"); } }
        private string LogPath { get { return Path.Combine(_dir, "quarantine_log.jsonl"); } }
        private string VaultPath(string id) { return Path.Combine(_dir, id + ".qf"); }

        public List<QuarantineItem> GetItems()
        {
            lock (_lock)
            {
                if (!File.Exists(IndexPath)) return new List<QuarantineItem>();
                using (var fs = File.OpenRead(IndexPath))
                    return (List<QuarantineItem>)new DataContractJsonSerializer(typeof(List<QuarantineItem>)).ReadObject(fs);
            }
        }

        private void SaveItems(List<QuarantineItem> items)
        {
            // The whole list is serialised to a temporary file first, so a failing write leaves
            // the current index as it was. Callers hold _lock.
            string tmp = IndexPath + ".tmp";
            using (var fs = File.Create(tmp))
                new DataContractJsonSerializer(typeof(List<QuarantineItem>)).WriteObject(fs, items);
            // File.Move does not overwrite, so the old index is deleted before the rename.
            if (File.Exists(IndexPath)) File.Delete(IndexPath);
            File.Move(tmp, IndexPath);
        }

        public bool Contains(string originalPath)
        {
            return GetItems().Exists(x => string.Equals(x.OriginalPath, originalPath, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Acts on a detection with one of BrateLinSettings.ThreatActions. Returns the vault path
        /// when a copy was kept, else null; result is "quarantined", "review" (ask: kept for the
        /// user's decision), "deleted", "logged", or for a file that is locked or cannot be deleted now
        /// "shadow-vaulted" (copy read from a shadow copy), "reboot-delete" (removed at reboot) or
        /// "force-removed" (deleted with no copy kept); "failed" when nothing took.
        /// killed names a process ended for it, if any.
        /// </summary>
        public string Apply(ScanResult r, string action, string source, out string result, string killed)
        {
            string path = r.FilePath;
            string malware = r.MalwareName ?? "malware";
            string category = string.IsNullOrEmpty(r.Category) ? Detections.Category(malware) : r.Category;
            // One 32-character hex id ties together the vault file, the index entry and the log
            // line.
            string id = Guid.NewGuid().ToString("N");
            // A null action means quarantine. Any action other than log or delete, whether
            // quarantine, ask or an unknown word, takes the vault branch.
            action = (action ?? "quarantine").ToLowerInvariant();
            string vault = null;
            bool reboot = false;
            // The log action leaves the file alone. The delete action erases it with no copy, and
            // reports reboot-delete when the eraser could only schedule removal.
            if (action == "log") result = "logged";
            else if (action == "delete")
                result = FileEraser.Erase(path, out reboot) ? "deleted" : reboot ? "reboot-delete" : "failed";
            else
            {
                byte[] data = null;
                bool locked = false;
                // FileNotFoundException also derives from IOException, so a missing file tries the
                // shadow copy too. Other exceptions, such as access denied, escape Apply.
                try { data = File.ReadAllBytes(path); }
                catch (IOException) { locked = true; data = VolumeShadowCopy.TryReadViaShadow(path); }
                if (data != null)
                {
                    ApplyMask(data);
                    File.WriteAllBytes(VaultPath(id), data);
                    vault = VaultPath(id);
                    lock (_lock)
                    {
                        // The index is re-read inside the lock, so entries added meanwhile through
                        // this instance are not lost.
                        var items = GetItems();
                        items.Add(new QuarantineItem
                        {
                            Id = id, FileName = Path.GetFileName(path), Malware = malware, Category = category,
                            Source = source, OriginalPath = path, Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        });
                        SaveItems(items);
                    }
                }
                // The original is erased whether or not a copy was made, so a file that could not
                // be read is still removed when possible.
                bool erased = FileEraser.Erase(path, out reboot);
                // Example: a locked file read from a shadow copy, whose erase only scheduled a
                // reboot, gives shadow-vaulted. An unlocked, copied file that could only be
                // scheduled falls through to reboot-delete. The returned vault path is non-null
                // whenever a copy was written.
                if (vault != null && !locked && erased) result = action == "ask" ? "review" : "quarantined";
                else if (vault != null && locked && (erased || reboot)) result = "shadow-vaulted";
                else if (erased) result = "force-removed";
                else result = reboot ? "reboot-delete" : "failed";
            }
            // Any branch that scheduled removal at reboot raises the reboot flag, named after the
            // malware.
            if (reboot) RebootFlag.Set(malware);
            Record(id, malware, category, path, source, result, killed);
            return vault;
        }

        /// <summary>Puts the file back where it was; given settings, also excludes that path from later scans.</summary>
        public bool Restore(QuarantineItem item, BrateLinSettings settings, out string message)
        {
            try
            {
                byte[] data = File.ReadAllBytes(VaultPath(item.Id));
                ApplyMask(data);
                string dir = Path.GetDirectoryName(item.OriginalPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(item.OriginalPath, data);
                // The index entry and vault file are removed only after the bytes are back on
                // disk, so a failed write keeps the item quarantined.
                Remove(item);
                if (settings != null && !settings.IsExcluded(item.OriginalPath))
                {
                    settings.Exclusions.Add(item.OriginalPath);
                    settings.Save();
                }
                Record(item.Id, item.Malware, item.Category, item.OriginalPath, item.Source, "restored", null);
                message = "restored to " + item.OriginalPath;
                return true;
            }
            catch (Exception ex) { message = ex.Message; return false; }
        }

        public bool Delete(QuarantineItem item, out string message)
        {
            try
            {
                Remove(item);
                Record(item.Id, item.Malware, item.Category, item.OriginalPath, item.Source, "deleted", null);
                message = "deleted";
                return true;
            }
            catch (Exception ex) { message = ex.Message; return false; }
        }

        /// <summary>Leaves the item in quarantine (the user's answer to a review).</summary>
        public bool Keep(QuarantineItem item, out string message)
        {
            // Only a log line is written; the index and the vault file stay unchanged.
            Record(item.Id, item.Malware, item.Category, item.OriginalPath, item.Source, "keep", null);
            message = "kept in quarantine";
            return true;
        }

        private void Remove(QuarantineItem item)
        {
            lock (_lock)
            {
                var items = GetItems();
                items.RemoveAll(x => x.Id == item.Id);
                SaveItems(items);
                // File.Delete does not throw when the vault file is already gone, so an entry
                // whose copy is missing can still be removed.
                File.Delete(VaultPath(item.Id));
            }
        }

        private static void ApplyMask(byte[] data)
        {
            // XOR is its own inverse, so the same call masks and unmasks: 0x4D ^ 0xA5 = 0xE8, and
            // 0xE8 ^ 0xA5 = 0x4D.
            for (int i = 0; i < data.Length; i++) data[i] ^= Mask;
        }

        private void Record(string id, string malware, string category, string original, string source, string status, string killed)
        {
            // Each call appends one JSON object per line. The time here is UTC in round-trip
            // format, unlike the local time kept in the index.
            var sb = new StringBuilder("{");
            sb.Append("\"id\":").Append(Detections.J(id)).Append(",\"malware\":").Append(Detections.J(malware)).Append(",\"category\":").Append(Detections.J(category))
              .Append(",\"original\":").Append(Detections.J(original)).Append(",\"source\":").Append(Detections.J(source ?? "realtime"))
              .Append(",\"status\":").Append(Detections.J(status));
            if (!string.IsNullOrEmpty(killed)) sb.Append(",\"killed\":").Append(Detections.J(killed));
            sb.Append(",\"time\":").Append(Detections.J(DateTime.UtcNow.ToString("o"))).Append('}');
            lock (_lock) File.AppendAllText(LogPath, sb + Environment.NewLine);
        }
    }
}
