/*
 * Matches each loaded registry signature against the live Windows registry and reports every match
 * through a callback. ScanAll walks the signature list from RegDbStore and routes each one by
 * type. CLSID signatures probe HKEY_CLASSES_ROOT, and browser helper object signatures compare
 * against a list of installed BHOs built once on first need. The rest check a key and optional
 * value pattern under the 64-bit view and, on a 64-bit OS, also the 32-bit view. All pattern
 * comparisons go through WildMatch on lowercased text, and ExtractExe turns registry command
 * strings into the file path stored in a hit. Registry errors are swallowed per signature or per
 * key, so one failing lookup does not stop the scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace BrateLin.Engine.RegDb
{
    public static class RegDbMatch
    {
        /// <summary>
        /// These characters make the last component of a signature key a pattern; '#' is not among
        /// them, so a key holding only '#' is looked up literally.
        /// </summary>
        static readonly char[] WildChars = new char[] { '*', '?' };
        /// <summary>
        /// Relative to HKLM; the code treats each subkey name under it as a CLSID of a registered
        /// browser helper object.
        /// </summary>
        const string BhoKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects";

        /// <summary>Enumerate every signature against the live registry.</summary>
        public static void ScanAll(Func<bool> cancel, Action<RegDbHit> onHit)
        {
            // Taken once into a local, so a Load that swaps the static list mid-scan does not
            // change the list this pass iterates.
            var sigs = RegDbStore.Signatures;
            bool is64 = Environment.Is64BitOperatingSystem;
            // Built on the first BHO signature and reused for the rest of the pass, so a scan with
            // no BHO signatures never enumerates them.
            List<BhoEntry> bhos = null;
            for (int i = 0; i < sigs.Count; i++)
            {
                // Polls cancel only at i = 0, 1024, 2048 and so on to keep the callback cheap;
                // cancelling stops before the signature at that index.
                if (cancel != null && (i & 1023) == 0 && cancel()) return;
                RegSig sig = sigs[i];
                // Any exception from one signature, including one thrown by onHit, is dropped and
                // the loop moves on to the next signature.
                try
                {
                    if (sig.Type == RegDbType.Clsid) CheckClsid(sig, onHit);
                    else if (sig.Type == RegDbType.Bho)
                    {
                        if (bhos == null) bhos = EnumerateBhos(is64);
                        CheckBho(sig, bhos, onHit);
                    }
                    else CheckRegistry(sig, is64, onHit);
                }
                catch { }
            }
        }

        /// <summary>
        /// Lists BHOs from the 64-bit view, then from the 32-bit view tagged Wow64 when the OS is
        /// 64-bit; on a 32-bit OS the Registry64 request opens the only view there is.
        /// </summary>
        static List<BhoEntry> EnumerateBhos(bool is64)
        {
            var list = new List<BhoEntry>();
            AddBhoView(list, RegistryView.Registry64, false);
            if (is64) AddBhoView(list, RegistryView.Registry32, true);
            return list;
        }

        /// <summary>
        /// Each subkey yields one entry: the COM class's default value becomes the name and its
        /// InProcServer32 default becomes the DLL command, both read in the same view. A missing or
        /// unreadable CLSID entry leaves both empty but still adds the entry.
        /// </summary>
        static void AddBhoView(List<BhoEntry> list, RegistryView view, bool wow64)
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey bhoRoot = root.OpenSubKey(BhoKey))
                {
                    // A view with no BHO key adds nothing.
                    if (bhoRoot == null) return;
                    using (RegistryKey cr = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view))
                    {
                        foreach (string clsid in bhoRoot.GetSubKeyNames())
                        {
                            string name = "";
                            string dll = "";
                            try
                            {
                                using (RegistryKey ck = cr.OpenSubKey("CLSID\\" + clsid))
                                {
                                    if (ck != null)
                                    {
                                        name = Convert.ToString(ck.GetValue(null)) ?? "";
                                        using (RegistryKey ipk = ck.OpenSubKey("InProcServer32"))
                                            if (ipk != null) dll = Convert.ToString(ipk.GetValue(null)) ?? "";
                                    }
                                }
                            }
                            catch { }
                            // For example, a DLL value holding C:\X\a.dll in quotes gives DllFile
                            // C:\X\a.dll and DllName a.dll.
                            string dllFile = ExtractExe(dll);
                            string dllLeaf = "";
                            try { dllLeaf = Path.GetFileName(dllFile) ?? ""; } catch { }
                            // Name and DllName are lowercased so they compare directly with the
                            // BhoName pattern, which is lowercased at load.
                            list.Add(new BhoEntry { Clsid = clsid, Name = name.ToLowerInvariant(), DllFile = dllFile, DllName = dllLeaf.ToLowerInvariant(), Wow64 = wow64 });
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reports one hit per installed BHO whose name or DLL file name matches the signature
        /// pattern; a BHO matching on both still yields a single hit.
        /// </summary>
        static void CheckBho(RegSig s, List<BhoEntry> bhos, Action<RegDbHit> onHit)
        {
            if (bhos == null || string.IsNullOrEmpty(s.BhoName)) return;
            foreach (var b in bhos)
            {
                // The DLL name is tried only when non-empty, since an empty name would match a
                // pattern such as "*".
                if (WildMatch(s.BhoName, b.Name) || (b.DllName.Length > 0 && WildMatch(s.BhoName, b.DllName)))
                {
                    onHit(new RegDbHit
                    {
                        Sig = s,
                        Tier = s.Tier,
                        Category = s.Category,
                        Wow64 = b.Wow64,
                        Location = @"HKLM\...\Browser Helper Objects\" + b.Clsid + (b.Name.Length > 0 ? " (" + b.Name + ")" : ""),
                        TargetFile = b.DllFile
                    });
                }
            }
        }

        /// <summary>
        /// Runs the signature against the 64-bit view and, on a 64-bit OS, the 32-bit view, so a
        /// key present in both yields two hits told apart by Wow64.
        /// </summary>
        public static void CheckRegistry(RegSig s, bool is64, Action<RegDbHit> onHit)
        {
            CheckRegistryView(s, RegistryView.Registry64, false, onHit);
            if (is64) CheckRegistryView(s, RegistryView.Registry32, true, onHit);
        }

        /// <summary>
        /// First collects the matching subkey paths, then either reports each key itself or
        /// inspects its string values.
        /// </summary>
        static void CheckRegistryView(RegSig s, RegistryView view, bool wow64, Action<RegDbHit> onHit)
        {
            RegistryKey baseKey;
            try { baseKey = RegistryKey.OpenBaseKey(s.Root, view); }
            catch { return; }
            if (baseKey == null) return;
            using (baseKey)
            {
                List<string> subKeys = new List<string>();
                int lastSlash = s.Key.LastIndexOf('\\');
                bool wildKey = false;
                // wildcard only in the LAST component
                if (lastSlash >= 0)
                    wildKey = s.Key.Substring(lastSlash + 1).IndexOfAny(WildChars) >= 0;
                else
                    wildKey = s.Key.IndexOfAny(WildChars) >= 0;
                // A literal key is kept only if it opens; registry lookups ignore case, so the
                // signature's casing does not matter here.
                if (!wildKey)
                {
                    if (KeyExists(baseKey, s.Key)) subKeys.Add(s.Key);
                }
                else if (lastSlash >= 0)
                {
                    string parent = s.Key.Substring(0, lastSlash);
                    // Both the pattern and each child name are lowercased before matching. For
                    // example, pattern "tool*" matches child "ToolBarX", which is kept as
                    // parent\ToolBarX in its original case.
                    string wild = s.Key.Substring(lastSlash + 1).ToLowerInvariant();
                    try
                    {
                        using (RegistryKey p = baseKey.OpenSubKey(parent))
                        {
                            if (p != null)
                                foreach (string k in p.GetSubKeyNames())
                                    if (WildMatch(wild, k.ToLowerInvariant()))
                                        subKeys.Add(parent + "\\" + k);
                        }
                    }
                    catch { }
                }
                foreach (string sk in subKeys)
                {
                    // A signature with neither a value name nor value data matches on the key's
                    // existence alone and has no target file.
                    if (s.ValueName.Length == 0 && s.ValueData.Length == 0)
                    {
                        onHit(new RegDbHit
                        {
                            Sig = s,
                            Tier = s.Tier,
                            Category = s.Category,
                            Wow64 = wow64,
                            Location = RootName(s.Root) + "\\" + sk,
                            TargetFile = ""
                        });
                        continue;
                    }
                    try
                    {
                        using (RegistryKey k = baseKey.OpenSubKey(sk))
                        {
                            if (k == null) continue;
                            foreach (string vn in k.GetValueNames())
                            {
                                if (vn == null) continue;
                                // Only REG_SZ and REG_EXPAND_SZ values are compared; GetValue
                                // returns expand-string data with environment variables already
                                // expanded.
                                if (k.GetValueKind(vn) != RegistryValueKind.String && k.GetValueKind(vn) != RegistryValueKind.ExpandString) continue;
                                string vnLow = vn.ToLowerInvariant();
                                // An empty ValueName pattern matches only the unnamed default
                                // value, whose name is the empty string.
                                if (!WildMatch(s.ValueName, vnLow)) continue;
                                string data = Convert.ToString(k.GetValue(vn)) ?? "";
                                string dataLow = data.ToLowerInvariant();
                                // An empty ValueData pattern accepts any data in a value whose
                                // name matched.
                                if (s.ValueData.Length > 0 && !WildMatch(s.ValueData, dataLow)) continue;
                                onHit(new RegDbHit
                                {
                                    Sig = s,
                                    Tier = s.Tier,
                                    Category = s.Category,
                                    Wow64 = wow64,
                                    Location = RootName(s.Root) + "\\" + sk + "|" + vn,
                                    TargetFile = ExtractExe(data)
                                });
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Probes three HKCR trees with the signature's GUID in the default view and reports a hit
        /// for each one that exists, so one signature can yield up to three hits; Wow64 stays
        /// false.
        /// </summary>
        public static void CheckClsid(RegSig s, Action<RegDbHit> onHit)
        {
            string clsid = s.Clsid;
            using (RegistryKey hkcr = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
            {
                if (KeyExists(hkcr, "CLSID\\" + clsid))
                {
                    string server = ReadDefault(hkcr, "CLSID\\" + clsid + "\\InProcServer32");
                    // Falls back to LocalServer32, the out-of-process server path, when no
                    // in-process server path is set.
                    if (string.IsNullOrEmpty(server))
                        server = ReadDefault(hkcr, "CLSID\\" + clsid + "\\LocalServer32");
                    onHit(new RegDbHit
                    {
                        Sig = s,
                        Tier = s.Tier,
                        Category = s.Category,
                        Location = @"HKEY_CLASSES_ROOT\CLSID\" + clsid,
                        TargetFile = ExtractExe(server)
                    });
                }
                if (KeyExists(hkcr, "TypeLib\\" + clsid))
                {
                    onHit(new RegDbHit
                    {
                        Sig = s,
                        Tier = s.Tier,
                        Category = s.Category,
                        Location = @"HKEY_CLASSES_ROOT\TypeLib\" + clsid,
                        TargetFile = ""
                    });
                }
                if (KeyExists(hkcr, "Interface\\" + clsid))
                {
                    onHit(new RegDbHit
                    {
                        Sig = s,
                        Tier = s.Tier,
                        Category = s.Category,
                        Location = @"HKEY_CLASSES_ROOT\Interface\" + clsid,
                        TargetFile = ""
                    });
                }
            }
        }

        /// <summary>
        /// Returns false both for a missing key and for one that cannot be opened.
        /// </summary>
        static bool KeyExists(RegistryKey baseKey, string sub)
        {
            try { using (RegistryKey k = baseKey.OpenSubKey(sub)) return k != null; }
            catch { return false; }
        }

        static string ReadDefault(RegistryKey baseKey, string sub)
        {
            try
            {
                using (RegistryKey k = baseKey.OpenSubKey(sub))
                    return k == null ? "" : (Convert.ToString(k.GetValue(null)) ?? "");
            }
            catch { return ""; }
        }

        /// <summary>
        /// Hives other than the three that load accepts fall back to the enum name.
        /// </summary>
        static string RootName(RegistryHive h)
        {
            if (h == RegistryHive.LocalMachine) return @"HKEY_LOCAL_MACHINE";
            if (h == RegistryHive.CurrentUser) return @"HKEY_CURRENT_USER";
            if (h == RegistryHive.ClassesRoot) return @"HKEY_CLASSES_ROOT";
            return h.ToString();
        }

        /// <summary>
        /// Turns a command line or path value into a file path: it trims, expands environment
        /// variables, then takes a leading quoted part. For example, "%ProgramFiles%\A B\x.exe" in
        /// quotes followed by -s gives the expanded text between the quotes.
        /// </summary>
        static string ExtractExe(string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) return "";
            string c = cmd.Trim();
            try { c = Environment.ExpandEnvironmentVariables(c); } catch { }
            if (c.StartsWith("\"", StringComparison.Ordinal))
            {
                int end = c.IndexOf('"', 1);
                // end > 1 rejects an empty pair of quotes; that text then goes to the unquoted
                // handling with the quote still in place.
                if (end > 1) return c.Substring(1, end - 1);
            }
            // An unquoted path may hold spaces: it ends after its executable extension, as the
            // autorun sweep cuts it.
            return AutorunEnumerator.ExtractExePath(c) ?? "";
        }

        /// <summary>
        /// '?' matches any character and '#' matches one ASCII digit; every other character
        /// compares exactly.
        /// </summary>
        static bool CharMatch(char wc, char sc)
        {
            if (wc == '?') return true;
            if (wc == '#') return sc >= '0' && sc <= '9';
            return wc == sc;
        }

        /// <summary>Iterative glob match, '*' any run, '?' one char, '#' one digit. Case-sensitive; callers lowercase both sides.</summary>
        public static bool WildMatch(string wild, string str)
        {
            if (wild == null) wild = "";
            if (str == null) str = "";
            int w = 0, s = 0;
            int star = 0, mark = 0;
            int wl = wild.Length, sl = str.Length;
            // Matches the literal prefix before the first '*'. Without any '*', this loop alone
            // decides, and a pattern longer than the string falls through to the final check and
            // fails there.
            while (s < sl && (w >= wl || wild[w] != '*'))
            {
                if (w >= wl || !CharMatch(wild[w], str[s])) return false;
                w++;
                s++;
            }
            // After a '*', star holds the pattern index past it and mark holds the next string
            // position to retry from. On a mismatch the '*' absorbs one more character and
            // matching restarts. For "a*c" against "abbc", star is 2 and mark is 2; 'c' fails on
            // 'b' twice, moving s to 2 and then 3, and matches at 3, giving true.
            while (s < sl)
            {
                if (w < wl && wild[w] == '*')
                {
                    w++;
                    // A trailing '*' matches whatever remains of the string.
                    if (w >= wl) return true;
                    star = w;
                    mark = s + 1;
                }
                else if (w < wl && CharMatch(wild[w], str[s]))
                {
                    w++;
                    s++;
                }
                else
                {
                    w = star;
                    s = mark;
                    mark++;
                }
            }
            while (w < wl && wild[w] == '*') w++;
            // Trailing stars match an empty remainder, so "ab*" matches "ab".
            return w == wl;
        }

        /// <summary>
        /// One installed BHO in one view; Name and DllName are lowercased, while DllFile keeps its
        /// original case for reporting.
        /// </summary>
        sealed class BhoEntry
        {
            public string Clsid;
            public string Name;
            public string DllFile;
            public string DllName;
            public bool Wow64;
        }
    }
}
