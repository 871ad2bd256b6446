// Stand-in for the vendor's native TQ scan engine and its virus database tiq.db, which cannot be
// had here. The database is this stand-in's own plain text: one signature a line,
// "Name<TAB>hex byte pattern[<TAB>category]", '#' for comments. A file or buffer that holds a
// signature's bytes anywhere is Infected with that name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BrateLin.Engine
{
    public sealed class TQScanEngine : IDisposable
    {
        private sealed class Sig { public string Name, Category; public byte[] Bytes; }
        private List<Sig> _sigs;
        private string _db;

        public void Init(string dbPath)
        {
            var sigs = new List<Sig>();
            foreach (string line in File.ReadAllLines(dbPath))
            {
                string t = line.Trim();
                if (t.Length == 0 || t.StartsWith("#")) continue;
                string[] f = t.Split('\t');
                if (f.Length < 2 || f[1].Length < 2 || f[1].Length % 2 != 0) throw new InvalidDataException("bad signature line: " + t);
                var b = new byte[f[1].Length / 2];
                for (int i = 0; i < b.Length; i++) b[i] = byte.Parse(f[1].Substring(2 * i, 2), NumberStyles.HexNumber);
                sigs.Add(new Sig { Name = f[0], Bytes = b, Category = f.Length > 2 ? f[2] : "" });
            }
            if (sigs.Count == 0) throw new InvalidDataException("no signatures in " + dbPath);
            _sigs = sigs; _db = dbPath;
        }

        public string GetVdbInfoJson()
        {
            return "{\"signatures\":" + _sigs.Count + ",\"updated\":\"" + File.GetLastWriteTimeUtc(_db).ToString("yyyy-MM-dd") + "\"}";
        }

        public ScanResult ScanFile(string path, string scanConfig)
        {
            byte[] data;
            try { data = File.ReadAllBytes(path); }
            catch { return new ScanResult { FilePath = path, Verdict = ScanVerdict.Error }; }
            var r = ScanBuffer(data, scanConfig, path);
            r.FilePath = path;
            return r;
        }

        public ScanResult ScanBuffer(byte[] buffer, string scanConfig, string label)
        {
            if (_sigs == null) throw new InvalidOperationException("engine not initialised");
            foreach (var s in _sigs)
                if (IndexOf(buffer, s.Bytes) >= 0)
                    return new ScanResult { FilePath = label, Verdict = ScanVerdict.Infected, MalwareName = s.Name, Category = s.Category };
            return new ScanResult { FilePath = label, Verdict = ScanVerdict.Clean };
        }

        private static int IndexOf(byte[] hay, byte[] needle)
        {
            for (int i = 0; i <= hay.Length - needle.Length; i++)
            {
                if (hay[i] != needle[0]) continue;
                int j = 1;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        public void Dispose() { _sigs = null; }
    }
}
