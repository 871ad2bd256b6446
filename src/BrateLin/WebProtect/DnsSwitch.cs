/*
 * Switches the IPv4 DNS servers of every non-loopback adapter between the local filter and their
 * earlier settings, reading and writing them through netsh. ReadAdapters parses the current state.
 * CaptureUpstream merges that state into a backup file and derives the real resolvers from it.
 * PointAdapters sets each adapter to loopback alone, and Restore replays the backup.
 * CaptureUpstream has to run before PointAdapters; otherwise the adapters already show loopback
 * and nothing new is saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace BrateLin.WebProtect
{
    /// <summary>
    /// Points the adapters' IPv4 DNS at the loopback filter and back, through netsh.
    /// CaptureUpstream saves each adapter's own DNS (dns-backup.txt in the WebProtect data
    /// dir) and writes the real resolvers to upstream-dns.txt; Restore puts the saved DNS back.
    /// </summary>
    public static class DnsSwitch
    {
        /// <summary>
        /// Marks an adapter as already pointed at the filter and is never passed on as an upstream
        /// server.
        /// </summary>
        private const string Loopback = "127.0.0.1";

        /// <summary>
        /// The path is fixed and does not depend on the dataDir argument, so Restore can find the
        /// backup with no arguments.
        /// </summary>
        private static string BackupPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "BRATELIN", "WebProtect", "dns-backup.txt");
            }
        }

        /// <summary>
        /// Servers keeps netsh's order; the first entry becomes the primary when restored.
        /// </summary>
        private sealed class Adapter { public string Name; public bool Dhcp; public List<string> Servers = new List<string>(); }

        public static void CaptureUpstream(string dataDir, Action<string> log)
        {
            // Starting from the old backup keeps entries for adapters that are absent now, because
            // all of saved is written back later.
            var saved = ReadBackup();
            var upstream = new List<string>();
            foreach (var a in ReadAdapters(log))
            {
                // An adapter whose list contains loopback keeps its backed-up entry. With no
                // backup entry it adds nothing to upstream.
                bool pinned = a.Servers.Contains(Loopback);
                // An adapter already on the filter keeps the DNS saved before it was pointed.
                if (!pinned) saved[a.Name] = a;
                Adapter own;
                if (saved.TryGetValue(a.Name, out own))
                    foreach (string s in own.Servers) if (s != Loopback && !upstream.Contains(s)) upstream.Add(s);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(BackupPath));
            var sb = new StringBuilder();
            // Each line has the form name<TAB>dhcp|static<TAB>comma list, which is the form
            // ReadBackup parses.
            foreach (var a in saved.Values)
                sb.Append(a.Name).Append('\t').Append(a.Dhcp ? "dhcp" : "static").Append('\t').Append(string.Join(",", a.Servers)).Append('\n');
            File.WriteAllText(BackupPath, sb.ToString());
            // When no upstream was found, any existing upstream-dns.txt is left as it was.
            if (upstream.Count > 0)
            {
                Directory.CreateDirectory(dataDir);
                File.WriteAllText(Path.Combine(dataDir, "upstream-dns.txt"), string.Join(Environment.NewLine, upstream) + Environment.NewLine);
            }
            log("[dns] captured upstream: " + (upstream.Count > 0 ? string.Join(", ", upstream) : "(none)"));
        }

        public static void PointAdapters(Action<string> log)
        {
            foreach (var a in ReadAdapters(log))
            {
                // Only an adapter set to exactly loopback is skipped; one with loopback plus other
                // servers is rewritten to loopback alone.
                if (a.Servers.Count == 1 && a.Servers[0] == Loopback) continue;
                Netsh("interface ipv4 set dnsservers name=\"" + a.Name + "\" source=static address=" + Loopback + " register=primary validate=no", log);
                log("[dns] " + a.Name + " -> " + Loopback);
            }
        }

        /// <summary>Puts back each adapter's saved DNS; an adapter on the filter with nothing saved goes back to DHCP.</summary>
        public static void Restore(Action<string> log)
        {
            // A missing backup gives an empty map, so only adapters currently on loopback are
            // changed, and they go to DHCP.
            var saved = ReadBackup();
            foreach (var a in ReadAdapters(log))
            {
                Adapter own;
                if (!saved.TryGetValue(a.Name, out own))
                {
                    // Adapters with no backup entry that are not on the filter are left alone.
                    if (!a.Servers.Contains(Loopback)) continue;
                    own = new Adapter { Name = a.Name, Dhcp = true };
                }
                if (own.Dhcp || own.Servers.Count == 0)
                    Netsh("interface ipv4 set dnsservers name=\"" + a.Name + "\" source=dhcp", log);
                else
                {
                    Netsh("interface ipv4 set dnsservers name=\"" + a.Name + "\" source=static address=" + own.Servers[0] + " register=primary validate=no", log);
                    // Index i + 1 follows the primary, which sits at index 1.
                    for (int i = 1; i < own.Servers.Count; i++)
                        Netsh("interface ipv4 add dnsservers name=\"" + a.Name + "\" address=" + own.Servers[i] + " index=" + (i + 1) + " validate=no", log);
                }
                log("[dns] " + a.Name + " restored -> " + (own.Dhcp ? "DHCP" : string.Join(", ", own.Servers)));
            }
        }

        private static Dictionary<string, Adapter> ReadBackup()
        {
            var d = new Dictionary<string, Adapter>(StringComparer.OrdinalIgnoreCase);
            // No backup file yields an empty map rather than an error.
            if (!File.Exists(BackupPath)) return d;
            foreach (string line in File.ReadAllLines(BackupPath))
            {
                string[] f = line.Split('\t');
                // Malformed lines are skipped, including the empty one after the final newline.
                if (f.Length < 3) continue;
                // Any value other than "dhcp" is treated as static.
                var a = new Adapter { Name = f[0], Dhcp = f[1] == "dhcp" };
                a.Servers.AddRange(f[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                d[a.Name] = a;
            }
            return d;
        }

        // Parses "netsh interface ipv4 show dnsservers": one block per adapter, its IPv4 servers
        // and whether they come from DHCP. Loopback pseudo-interfaces are left out.
        private static List<Adapter> ReadAdapters(Action<string> log)
        {
            var list = new List<Adapter>();
            Adapter cur = null;
            foreach (string l in Netsh("interface ipv4 show dnsservers", log).Split('\n'))
            {
                string t = l.Trim();
                if (t.StartsWith("Configuration for interface", StringComparison.OrdinalIgnoreCase))
                {
                    // The name is taken after the first quote with the closing quote trimmed:
                    // Configuration for interface "Wi-Fi" gives Wi-Fi.
                    string name = t.Substring(t.IndexOf('"') + 1).TrimEnd('"');
                    // A loopback pseudo-interface sets cur to null, so its lines are ignored until
                    // the next header.
                    cur = name.StartsWith("Loopback", StringComparison.OrdinalIgnoreCase) ? null : new Adapter { Name = name };
                    if (cur != null) list.Add(cur);
                    continue;
                }
                // Register lines are skipped so they add nothing to the server list or the DHCP
                // flag.
                if (cur == null || t.StartsWith("Register", StringComparison.OrdinalIgnoreCase)) continue;
                // Any line of the block that mentions DHCP marks the whole adapter as DHCP.
                if (t.IndexOf("DHCP", StringComparison.OrdinalIgnoreCase) >= 0) cur.Dhcp = true;
                // Only dotted IPv4 quads match; IPv6 addresses in the output are not collected.
                foreach (Match m in Regex.Matches(t, @"\b\d{1,3}(\.\d{1,3}){3}\b")) cur.Servers.Add(m.Value);
            }
            return list;
        }

        private static string Netsh(string args, Action<string> log)
        {
            try
            {
                var psi = new ProcessStartInfo("netsh", args)
                { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, WindowStyle = ProcessWindowStyle.Hidden };
                using (var p = Process.Start(psi))
                {
                    // Reading to the end before waiting returns once netsh closes its output. The
                    // 10-second wait then bounds the exit.
                    string outp = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(10000)) { try { p.Kill(); } catch { } }
                    return outp;
                }
            }
            catch (Exception ex) { log("[dns] netsh " + args + ": " + ex.Message); return ""; }
        }
    }
}
