/*
 * Finds and removes WMI event subscriptions in the local root\subscription namespace.
 * ReferencedFiles reads CommandLineEventConsumer and ActiveScriptEventConsumer instances and turns
 * their paths into files through AutorunEnumerator.ExtractExePath. RemoveReferencing works in a
 * fixed order. First it deletes consumers whose fields mention the flagged path; then it deletes
 * the bindings that point at those consumers, noting each binding's filter name; finally it
 * deletes those filters by name. ForEach supplies the shared query-and-dispose loop for both
 * sides.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace BrateLin.Engine
{
    // Read side (referenced files -> target enumeration) and write side
    // (removal via WMI, so the repository keys are never touched directly).
    internal static class WmiPersistence
    {
        /// <summary>
        /// The namespace on the local machine that holds permanent event consumers, filters and
        /// bindings.
        /// </summary>
        private const string ScopePath = @"\\.\root\subscription";

        public static IEnumerable<string> ReferencedFiles()
        {
            var files = new List<string>();
            try
            {
                var scope = new ManagementScope(ScopePath);
                scope.Connect();

                // A failed connection yields an empty list. A failed class query is swallowed
                // inside ForEach and only removes that class's entries.
                ForEach(scope, "CommandLineEventConsumer", mo =>
                {
                    AddExe(files, mo["ExecutablePath"] as string);
                    // CommandLineTemplate is resolved as well, because it can carry the whole
                    // command when ExecutablePath is empty.
                    AddExe(files, mo["CommandLineTemplate"] as string);
                });
                ForEach(scope, "ActiveScriptEventConsumer", mo =>
                {
                    // Only ScriptFileName points at a file. Inline ScriptText is not read here,
                    // although removal does check it.
                    AddExe(files, mo["ScriptFileName"] as string);
                });
            }
            catch { /* WMI repository unreadable: contribute nothing, scan continues */ }
            return files;
        }

        private static void AddExe(List<string> files, string cmd)
        {
            var exe = AutorunEnumerator.ExtractExePath(cmd);
            if (!string.IsNullOrWhiteSpace(exe)) files.Add(exe);
        }

        // Removes every WMI event consumer/filter/binding referencing the
        // malware path. Per item, never aborts the rest.
        public static void RemoveReferencing(string mal, RemediationResult r, Action<string> log)
        {
            if (log == null) log = _ => { };
            ManagementScope scope;
            try { scope = new ManagementScope(ScopePath); scope.Connect(); }
            catch { return; }

            var badConsumers = new List<string>();
            foreach (var cls in new[] { "CommandLineEventConsumer", "ActiveScriptEventConsumer" })
            {
                ForEach(scope, cls, mo =>
                {
                    string name = mo["Name"] as string;
                    // Each class is read through its own properties (a property the class lacks
                    // throws). ScriptText is searched as well, so a consumer that embeds the path
                    // inside an inline script is also removed.
                    bool refs = cls == "CommandLineEventConsumer"
                        ? Refs(mo["ExecutablePath"] as string, mal) || Refs(mo["CommandLineTemplate"] as string, mal)
                        : Refs(mo["ScriptFileName"] as string, mal) || Refs(mo["ScriptText"] as string, mal);
                    if (!refs) return;
                    try
                    {
                        mo.Delete();
                        // A name is recorded only after a successful delete, so bindings to
                        // consumers that survived are left alone.
                        if (!string.IsNullOrEmpty(name)) badConsumers.Add(name);
                        r.Removed.Add("WMI consumer: " + (name ?? cls));
                        log("[remediate] removed WMI event consumer '" + name + "'");
                    }
                    catch (Exception ex) { log("[remediate] WMI consumer delete failed: " + ex.Message); }
                });
            }
            // If no consumer was deleted, there is no binding or filter to look for.
            if (badConsumers.Count == 0) return;

            var badFilters = new List<string>();
            ForEach(scope, "__FilterToConsumerBinding", mo =>
            {
                string consumerRef = mo["Consumer"] as string ?? string.Empty;
                // Matches on the quoted name: a Consumer reference containing Name="Upd" matches a
                // consumer named Upd but not one named Upd2.
                if (!badConsumers.Exists(n => consumerRef.IndexOf("\"" + n + "\"",
                        StringComparison.OrdinalIgnoreCase) >= 0)) return;
                // Read before the delete, and turned into a filter name only if the delete
                // succeeds.
                string filterRef = mo["Filter"] as string ?? string.Empty;
                try
                {
                    mo.Delete();
                    r.Removed.Add("WMI binding");
                    log("[remediate] removed WMI filter-to-consumer binding");
                    var fname = ExtractRefName(filterRef);
                    if (fname != null) badFilters.Add(fname);
                }
                catch (Exception ex) { log("[remediate] WMI binding delete failed: " + ex.Message); }
            });

            foreach (var f in badFilters)
            {
                try
                {
                    // Backslashes are doubled and apostrophes escaped for the WQL string literal,
                    // so a filter named a'b gives Name='a\'b'.
                    var q = new ObjectQuery("SELECT * FROM __EventFilter WHERE Name='"
                        + f.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
                    using (var s = new ManagementObjectSearcher(scope, q))
                    using (var res = s.Get())
                        foreach (ManagementObject mo in res)
                        using (mo)
                        {
                            try { mo.Delete(); r.Removed.Add("WMI filter: " + f); log("[remediate] removed WMI event filter '" + f + "'"); }
                            catch { /* one stale filter must not abort the other removals */ }
                        }
                }
                catch { /* filter enumeration is best-effort cleanup after the binding removal */ }
            }
        }

        private static void ForEach(ManagementScope scope, string cls, Action<ManagementObject> body)
        {
            try
            {
                // Every instance is disposed after its callback, and callback exceptions are
                // swallowed here, so callers add their own try only to log a failure.
                using (var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM " + cls)))
                using (var res = s.Get())
                    foreach (ManagementObject mo in res)
                        using (mo)
                        {
                            try { body(mo); }
                            catch { /* one malformed instance must not abort the enumeration */ }
                        }
            }
            catch { /* a missing class ends this enumeration without failing the cleanup */ }
        }

        // Binding references look like {\\.\root\subscription:Filter.Name="x"}.
        private static string ExtractRefName(string reference)
        {
            try
            {
                // Example: \\.\root\subscription:__EventFilter.Name="x" gives x. A missing Name=
                // or missing quote returns null, and that filter is not deleted.
                int i = reference.IndexOf("Name=", StringComparison.OrdinalIgnoreCase);
                if (i < 0) return null;
                int q1 = reference.IndexOf('"', i);
                if (q1 < 0) return null;
                int q2 = reference.IndexOf('"', q1 + 1);
                if (q2 < 0) return null;
                return reference.Substring(q1 + 1, q2 - q1 - 1);
            }
            catch { return null; }
        }

        private static bool Refs(string data, string mal)
        {
            if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(mal)) return false;
            // Quotes are stripped first, so a quoted command still matches: data "C:\x\m.exe" /q
            // and mal C:\x\m.exe match as a case-insensitive substring.
            return data.Replace("\"", string.Empty)
                .IndexOf(mal, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
