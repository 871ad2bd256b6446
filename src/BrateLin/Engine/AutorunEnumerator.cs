/*
 * Collects the file paths Windows starts automatically from several sources: Run keys, service
 * ImagePath and ServiceDll values, Winlogon Userinit and Shell, IFEO Debugger values,
 * AppInit_DLLs, Startup folder files and shortcuts, scheduled task XML, and WMI consumers.
 * ResolvedTargetFiles runs every collector into one shared case-insensitive set, then yields only
 * the entries that exist on disk. Every registry or task command line passes through
 * ExtractExePath, which cuts it down to the one file it launches; WmiPersistence uses
 * ExtractExePath too. Each collector swallows its own errors, so an unreadable source only drops
 * its own entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace BrateLin.Engine
{
    // Resolves persistence / autorun entries to the executables they point at.
    // Sweeps the classic persistence surface: Run/RunOnce, services, Winlogon,
    // IFEO, AppInit_DLLs, Startup folders, scheduled tasks and WMI consumers.
    // Deliberately read-only - nothing is invoked.
    public static class AutorunEnumerator
    {
        // Executable and script extensions used to cut a command line down to
        // the file it starts. .sys/.scr/.cpl/.com are classic persistence /
        // rootkit carriers.
        private static readonly string[] ExeExts =
        {
            ".exe", ".dll", ".scr", ".com", ".bat", ".cmd", ".pif", ".sys",
            ".js", ".vbs", ".vbe", ".wsf", ".ps1", ".jar", ".ocx", ".cpl"
        };
        /// <summary>
        /// RunKeys reads these under both registry views, so on a 64-bit system the 32-bit
        /// redirected copies of the keys are covered too.
        /// </summary>
        private static readonly string[] MachineRunPaths =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunServices",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunServicesOnce",
            // Policy-enforced per-user startup, honoured for every account.
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run"
        };
        /// <summary>
        /// These paths are relative to a user SID under HKEY_USERS; ForEachUserHive supplies the
        /// SID that prefixes them.
        /// </summary>
        private static readonly string[] UserRunPaths =
        {
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
            @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run"
        };

        // Enumerates the executables that run because of one of the classic
        // autorun mechanisms: Run/RunOnce, services, Winlogon, IFEO debuggers,
        // AppInit_DLLs, Startup folders, scheduled tasks and WMI consumers.
        public static IEnumerable<string> ResolvedTargetFiles()
        {
            // Every collector shares this set and it ignores case, so a path found through two
            // mechanisms, or spelled with different case, is kept once.
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Because this method is an iterator, the whole sweep runs only when enumeration
            // starts, and it runs again on each new enumeration of the result.
            RunKeys              (found);
            Services             (found);
            Winlogon             (found);
            ImageFileExecutionOptions (found);
            AppInitDlls          (found);
            StartupFolders       (found);
            ScheduledTasks       (found);
            Wmi                  (found);

            // Paths that no longer exist, or that name a folder, are dropped here rather than in
            // the collectors.
            foreach (var f in found)
            {
                bool exists = false;
                try { exists = File.Exists(f); } catch { /* probing an unreadable path must not abort the sweep */ }
                if (exists) yield return f;
            }
        }

        private static void AddResolved(HashSet<string> set, string command)
        {
            // Null, blank and unparseable commands produce null or whitespace, which is not added.
            var exe = ExtractExePath(command);
            if (!string.IsNullOrWhiteSpace(exe)) set.Add(exe);
        }

        // Turns a command line / image path into the bare executable path,
        // independently of whether the file exists (ResolvedTargetFiles gates on File.Exists).
        internal static string ExtractExePath(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return null;
            var s = command.Trim();

            // Common expansion first, so %SystemRoot%\system32\... resolves.
            try { s = Environment.ExpandEnvironmentVariables(s); } catch { /* malformed variable syntax: keep the raw value */ }
            // \??\C:\... prefixes appear in ImagePath values.
            s = s.Replace(@"\??\", string.Empty);
            // \SystemRoot\ is the native path form: \SystemRoot\System32\drivers\x.sys becomes the
            // Windows folder followed by \System32\drivers\x.sys. Environment expansion above only
            // handles the %...% form, so this needs its own step.
            try
            {
                string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                if (s.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                    s = windir + s.Substring(@"\SystemRoot".Length);
            }
            catch { /* querying the windows folder is optional */ }

            string cand;
            // A leading quote means the path runs up to the next quote: "C:\Program Files\A\a.exe"
            // -x gives C:\Program Files\A\a.exe. With no closing quote, everything after the first
            // quote is kept.
            if (s.StartsWith("\""))
            {
                int end = s.IndexOf('"', 1);
                cand = end > 0 ? s.Substring(1, end - 1) : s.Substring(1);
            }
            else
            {
                // Cut at the earliest known executable/script extension among
                // all candidates, so an unquoted path with arguments
                // (C:\Program Files\Foo\unins000.exe /VERYSILENT) resolves to
                // the file rather than the whole command line.
                int cut = -1;
                // The search runs on a lowercased copy, but the cut is applied to s, so the result
                // keeps its original case.
                string lower = s.ToLowerInvariant();
                foreach (var ext in ExeExts)
                {
                    int i = lower.IndexOf(ext, StringComparison.Ordinal);
                    // The smallest end index wins. In C:\a\b.exe /x c.dll, .exe ends before .dll,
                    // so cut falls right after b.exe.
                    if (i >= 0 && (cut == -1 || i + ext.Length < cut)) cut = i + ext.Length;
                }
                if (cut > 0)
                    cand = s.Substring(0, cut);
                else
                {
                    // With no known extension, the first space ends the path; with no space at
                    // all, the whole string is kept.
                    int space = s.IndexOf(' ');
                    cand = space > 0 ? s.Substring(0, space) : s;
                }
            }
            // Strips any surrounding quotes and spaces left over by the cases above.
            cand = cand.Trim().Trim('"');

            // Some entries point at rundll32.exe/regsvr32.exe with a command
            // line that names the module to load. The interpreter is not the
            // payload - the module is, so promote it to the target.
            try
            {
                // Example: rundll32.exe C:\x\a.dll,Entry first cuts to rundll32.exe, then
                // FindTokenWithExt returns C:\x\a.dll, which is reported in place of rundll32.exe.
                // If no module is found, the interpreter path is returned.
                string file = Path.GetFileName(cand).ToLowerInvariant();
                if (file == "rundll32.exe" || file == "regsvr32.exe" ||
                    file == "rundll32" || file == "regsvr32")
                {
                    // The search covers s, the whole expanded command, not just cand. cand is
                    // passed as the exclusion so the interpreter itself is never chosen.
                    string module = FindTokenWithExt(s, new[] { ".dll", ".ocx", ".cpl" }, cand);
                    if (module != null) return module;
                }
            }
            catch { /* keep the interpreter path on any path-parsing hiccup */ }

            return cand;
        }

        // Returns the token ending in one of `exts` (case-insensitive): for each
        // extension in turn, its first occurrence is taken and the token is
        // walked back to the preceding quote, comma or space.
        private static string FindTokenWithExt(string full, string[] exts, string exclude)
        {
            string lower = full.ToLowerInvariant();
            foreach (var ext in exts)
            {
                // Only the first occurrence of each extension is tried, and the extensions are
                // tried in the order given. So a .dll match wins over a .ocx match even when the
                // .ocx comes earlier in the string.
                int i = lower.IndexOf(ext, StringComparison.Ordinal);
                if (i >= 0)
                {
                    int end = i + ext.Length;
                    // Starts on the last character of the extension and moves left until the
                    // previous character is a quote, comma or space, or the string start. For
                    // rundll32 "C:\x\a.dll",Run the token is C:\x\a.dll.
                    int start = end - 1;
                    while (start > 0 && "\", ".IndexOf(full[start - 1]) < 0) start--;
                    var cand = full.Substring(start, end - start).Trim().Trim('"', ',');
                    // The length test rejects a bare extension such as .dll, and the exclude test
                    // keeps the interpreter path from coming back. A rejected match moves on to
                    // the next extension, not to a later occurrence of the same one.
                    if (!string.Equals(cand, exclude, StringComparison.OrdinalIgnoreCase) && cand.Length > 3)
                        return cand;
                }
            }
            return null;
        }

        private static void RunKeys(HashSet<string> set)
        {
            // Both views are opened, so keys redirected for 32-bit programs are read as well as
            // the native ones.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    foreach (var p in MachineRunPaths) ReadValues(hklm, p, set);
            }
            // Every loaded profile is a persistence surface, not just the
            // identity doing the scan.
            ForEachUserHive((hive, sid) =>
            {
                // Each path becomes HKEY_USERS\<sid>\Software\..., so only profiles whose hives
                // are loaded are seen.
                foreach (var p in UserRunPaths) ReadValues(hive, sid + @"\" + p, set);
            });
        }

        private static void ReadValues(RegistryKey root, string subPath, HashSet<string> set)
        {
            try
            {
                using (var key = root.OpenSubKey(subPath))
                {
                    if (key == null) return;
                    // Only string values survive the as string cast. Binary, DWORD and
                    // multi-string values become null, and AddResolved skips them.
                    foreach (var name in key.GetValueNames())
                        AddResolved(set, key.GetValue(name) as string);
                }
            }
            catch { /* one hostile registry path must not abort the sweep */ }
        }

        private static void Services(HashSet<string> set)
        {
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var svcs = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
                {
                    if (svcs == null) return;
                    foreach (var name in svcs.GetSubKeyNames())
                    {
                        try
                        {
                            using (var svc = svcs.OpenSubKey(name))
                            {
                                if (svc == null) continue;
                                var image = svc.GetValue("ImagePath") as string;
                                // svchost-hosted services keep the real payload in
                                // Parameters\ServiceDll, not in ImagePath.
                                var exe = ExtractExePath(image);
                                // When ImagePath resolves to a file whose name starts with
                                // svchost, the ServiceDll value is recorded instead and svchost
                                // itself is never added. A missing Parameters key or ServiceDll
                                // value adds nothing for that service.
                                if (exe != null && Path.GetFileName(exe)
                                        .StartsWith("svchost", StringComparison.OrdinalIgnoreCase))
                                {
                                    using (var p = svc.OpenSubKey("Parameters"))
                                    {
                                        var dll = p?.GetValue("ServiceDll") as string;
                                        AddResolved(set, dll);
                                        // Skips the ImagePath add below; leaving the using block
                                        // disposes the Parameters key.
                                        continue;
                                    }
                                }
                                // A relative ImagePath (System32\drivers\x.sys) is relative to the
                                // Windows folder, not to the working directory.
                                if (exe != null && !Path.IsPathRooted(exe))
                                    image = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), exe);
                                AddResolved(set, image);
                            }
                        }
                        catch { /* one sub-key failing must not hide the others */ }
                    }
                }
            }
            catch { /* a service that cannot be enumerated must not abort the whole sweep */ }
        }

        private static void Winlogon(HashSet<string> set)
        {
            // Machine-wide Userinit/Shell first, then the Shell value in
            // every loaded profile: HKCU\...\Winlogon is the supported
            // per-user override location.
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var wl = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"))
                {
                    if (wl != null)
                    {
                        foreach (var v in SplitList(wl.GetValue("Userinit") as string))
                            AddResolved(set, v);
                        foreach (var v in SplitList(wl.GetValue("Shell") as string))
                            AddResolved(set, v);
                    }
                }
            }
            catch { /* Winlogon policy is a supplementary check */ }

            // The per-user pass reads only Shell, not Userinit.
            ForEachUserHive((hive, sid) =>
            {
                try
                {
                    using (var wl = hive.OpenSubKey(sid +
                        @"\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"))
                    {
                        if (wl != null)
                            foreach (var v in SplitList(wl.GetValue("Shell") as string))
                                AddResolved(set, v);
                    }
                }
                catch { /* an unloaded or permission-walled hive is skipped, never fatal */ }
            });
        }

        private static IEnumerable<string> SplitList(string v)
        {
            // Empty parts between or after commas are dropped, and the rest are trimmed.
            if (string.IsNullOrWhiteSpace(v)) yield break;
            foreach (var part in v.Split(','))
                if (!string.IsNullOrWhiteSpace(part))
                    yield return part.Trim();
        }

        private static void ImageFileExecutionOptions(HashSet<string> set)
        {
            // A "Debugger" value runs its command every time the named binary
            // launches - sethc.exe / utilman.exe accessibility backdoors use
            // exactly this.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var ifeo = hklm.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options"))
                    {
                        // This continue leaves both using blocks, which disposes the keys, and
                        // moves on to the next registry view.
                        if (ifeo == null) continue;
                        foreach (var name in ifeo.GetSubKeyNames())
                        {
                            try
                            {
                                // A sub-key without a Debugger value gives null, which AddResolved
                                // ignores.
                                using (var sub = ifeo.OpenSubKey(name))
                                    AddResolved(set, sub?.GetValue("Debugger") as string);
                            }
                            catch { /* one unreadable sub-key must not hide the rest */ }
                        }
                    }
                }
                catch { /* IFEO missing or locked on this hive view */ }
            }
        }

        private static void AppInitDlls(HashSet<string> set)
        {
            // Every DLL in AppInit_DLLs is mapped into each process that
            // loads user32.dll when LoadAppInit_DLLs is enabled.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var win = hklm.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows"))
                    {
                        // LoadAppInit_DLLs is not read, so the entries are collected whether or
                        // not loading is switched on.
                        var raw = win?.GetValue("AppInit_DLLs") as string;
                        if (string.IsNullOrWhiteSpace(raw)) continue;
                        // Spaces and commas both separate entries, and each piece is resolved on
                        // its own through ExtractExePath.
                        foreach (var dll in raw.Split(new[] { ' ', ',' },
                                                     StringSplitOptions.RemoveEmptyEntries))
                            AddResolved(set, dll);
                    }
                }
                catch { /* unreadable registry value must not abort the sweep */ }
            }
        }

        private static void StartupFolders(HashSet<string> set)
        {
            // The Startup folder of every profile next to the current one plus
            // the common Startup folder; shortcuts (.lnk) resolve to their target.
            var dirs = new List<string>();
            try
            {
                // The parent of the current profile is taken as the folder that holds every
                // profile, so C:\Users\<name> gives C:\Users. Each sub-folder gets the Roaming
                // Startup path appended, and folders without one are dropped by the
                // Directory.Exists check below.
                string users = Path.GetDirectoryName(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                if (users != null && Directory.Exists(users))
                    foreach (var user in Directory.GetDirectories(users))
                        dirs.Add(Path.Combine(user,
                            @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup"));
            }
            catch { /* the user root folder may be unreadable: skip it silently */ }
            try { dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)); }
            catch { /* the common startup folder is optional and may be absent on a stripped-down system */ }
            foreach (var dir in dirs)
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                string[] entries;
                // A folder that cannot be listed is skipped without affecting the others.
                try { entries = Directory.GetFiles(dir); } catch { continue; }
                foreach (var f in entries)
                {
                    // A shortcut contributes its target, or nothing if the target cannot be
                    // resolved. Any other file, such as a script placed in the folder, is added as
                    // itself.
                    if (f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                    {
                        var target = ResolveShortcut(f);
                        if (!string.IsNullOrWhiteSpace(target)) set.Add(target);
                    }
                    else
                        set.Add(f);
                }
            }
        }

        private static string ResolveShortcut(string lnkPath)
        {
            // Late-binding COM keeps the engine free of a WSH interop
            // dependency - the TargetPath of a .lnk never runs, only resolves.
            try
            {
                // Returns null when WScript.Shell is not registered. A new COM object is created
                // for each shortcut.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return null;
                dynamic shell = Activator.CreateInstance(shellType);
                // CreateShortcut on an existing .lnk loads it; nothing is written back, because
                // Save is never called.
                dynamic sc = shell.CreateShortcut(lnkPath);
                string target = sc.TargetPath;
                return string.IsNullOrWhiteSpace(target) ? null : target;
            }
            catch { return null; }
        }

        private static void ScheduledTasks(HashSet<string> set)
        {
            // Every registered task: the %SystemRoot%\System32\Tasks XML store
            // of the Task Scheduler service.
            string tasksDir;
            try
            {
                // The System special folder, such as C:\Windows\System32, with Tasks appended.
                tasksDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.System), "Tasks");
            }
            catch { return; }
            if (!Directory.Exists(tasksDir)) return;
            string[] files;
            // AllDirectories also reaches tasks stored in sub-folders of the Tasks tree.
            try { files = Directory.GetFiles(tasksDir, "*", SearchOption.AllDirectories); }
            catch { return; }
            foreach (var file in files)
            {
                try
                {
                    // File.ReadAllText picks the encoding from the byte-order mark. Only Command
                    // elements are collected; Arguments are not read.
                    foreach (var c in ExtractTags(File.ReadAllText(file), "Command"))
                        AddResolved(set, c);
                }
                catch { /* unreadable or odd-encoded task file is skipped, never fatal */ }
            }
        }

        private static IEnumerable<string> ExtractTags(string xml, string tag)
        {
            string open = "<" + tag + ">", close = "</" + tag + ">";
            int pos = 0;
            while (true)
            {
                // A plain case-insensitive text search, not an XML parser. Only a bare opening tag
                // without attributes matches, and the text between the tags is returned as
                // written, so XML escapes stay unresolved. Example: <Command>C:\x.exe</Command>
                // yields C:\x.exe.
                int s = xml.IndexOf(open, pos, StringComparison.OrdinalIgnoreCase);
                if (s < 0) yield break;
                int e = xml.IndexOf(close, s, StringComparison.OrdinalIgnoreCase);
                if (e < 0) yield break;
                int start = s + open.Length;
                yield return xml.Substring(start, e - start).Trim();
                // The search resumes after the closing tag, so each match is returned once and the
                // loop always moves forward.
                pos = e + close.Length;
            }
        }

        private static void Wmi(HashSet<string> set)
        {
            // Files referenced by WMI event consumers in root\subscription.
            try
            {
                // WmiPersistence has already cut these entries to paths with ExtractExePath, so
                // they are added directly.
                foreach (var c in WmiPersistence.ReferencedFiles())
                    if (!string.IsNullOrWhiteSpace(c)) set.Add(c);
            }
            catch { /* WMI is a supplementary source and must not abort the sweep */ }
        }

        private static void ForEachUserHive(Action<RegistryKey, string> body)
        {
            try
            {
                // Only hives that are currently loaded appear under HKEY_USERS.
                using (var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
                    foreach (var sid in users.GetSubKeyNames())
                    {
                        // Only real user profiles; their _Classes hives are skipped.
                        if (sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)) continue;
                        // The S-1-5-21 prefix drops .DEFAULT and the S-1-5-18, S-1-5-19 and
                        // S-1-5-20 hives, none of which start with it.
                        if (!sid.StartsWith("S-1-5-21", StringComparison.OrdinalIgnoreCase)) continue;
                        // The callback receives the HKEY_USERS root together with the SID, so it
                        // builds its paths as the SID plus a sub-path.
                        try { body(users, sid); }
                        catch { /* one hostile hive must not hide the others */ }
                    }
            }
            catch { /* HKU unreadable: the machine-wide surface still holds */ }
        }
    }
}
