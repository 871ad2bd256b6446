// Stand-in for the vendor's TQCure32.exe cure tool: `TQCure32.exe cure "<file>"` cuts every byte
// pattern of the stand-in virus database (tiq.db: "Name<TAB>hex[<TAB>category]" lines) out of the
// file. The database is looked up where tqrpscan looks: BRATELIN/engine/tiq.db, then beside this exe.
// Exit code 0 when something was removed, 1 when nothing matched, 2 on a usage or read error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

static class TQCure32
{
    static int Main(string[] args)
    {
        if (args.Length != 2 || args[0] != "cure") { Console.WriteLine("usage: TQCure32 cure <file>"); return 2; }
        string db = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRATELIN", "engine", "tiq.db");
        if (!File.Exists(db)) db = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tiq.db");
        try
        {
            var data = new List<byte>(File.ReadAllBytes(args[1]));
            int removed = 0;
            foreach (string line in File.ReadAllLines(db))
            {
                string[] f = line.Trim().Split('\t');
                if (f.Length < 2 || f[0].StartsWith("#") || f[1].Length % 2 != 0) continue;
                var sig = new byte[f[1].Length / 2];
                for (int i = 0; i < sig.Length; i++) sig[i] = byte.Parse(f[1].Substring(2 * i, 2), NumberStyles.HexNumber);
                for (int at = Find(data, sig); at >= 0; at = Find(data, sig)) { data.RemoveRange(at, sig.Length); removed++; }
            }
            if (removed == 0) { Console.WriteLine("nothing to cure"); return 1; }
            File.WriteAllBytes(args[1], data.ToArray());
            Console.WriteLine("cured " + removed + " pattern(s)");
            return 0;
        }
        catch (Exception ex) { Console.WriteLine("cure failed: " + ex.Message); return 2; }
    }

    static int Find(List<byte> hay, byte[] sig)
    {
        for (int i = 0; i + sig.Length <= hay.Count; i++)
        {
            int j = 0;
            while (j < sig.Length && hay[i + j] == sig[j]) j++;
            if (j == sig.Length) return i;
        }
        return -1;
    }
}
