/*
 * Collects the outcome of one removal pass as free-text item descriptions, flags and scan
 * counters, and renders them as a stored one-line summary or as tab-tagged display lines.
 * DisplayLines sorts items into hosts, browser and startup-hook groups by keywords in their text,
 * so the wording of each Removed entry decides how it is counted.
 */
using System;
using System.Collections.Generic;

namespace BrateLin.Engine
{
    /// <summary>
    /// Outcome of a threat removal pass: what was removed, whether a reboot or
    /// rescue medium is needed, and how many items of each kind were scanned.
    /// </summary>
    public sealed class RemediationResult
    {
        public bool RebootNeeded;
        public bool RescueMediumNeeded;
        public bool ChangedConfiguration;
        public readonly List<string> Removed = new List<string>();
        public bool Any
        {
            // The rescue-medium and configuration flags do not count toward this.
            get { return Removed.Count > 0 || RebootNeeded; }
        }

        /// <summary>Persist-friendly one-liner.</summary>
        public string Summary()
        {
            // Returns null when nothing was removed and no reboot is queued.
            if (Removed.Count == 0) return RebootNeeded ? "queued delete-on-reboot" : null;
            string s = string.Join("; ", Removed.ToArray());
            if (RebootNeeded) s += "; + delete-on-reboot";
            return s;
        }

        /// <summary>Typed, human threat list ("Removed N startup hooks — Run key · Task").</summary>
        public List<string> DisplayLines(int killedProcesses, bool reboot)
        {
            var lines = new List<string>();
            // Each display line is a short tag, a tab, then the text.
            if (killedProcesses > 0)
                lines.Add("proc\tStopped " + killedProcesses + " running process" + (killedProcesses > 1 ? "es" : ""));
            int hooks = 0, hosts = 0, browsers = 0;
            var hookTypes = new List<string>();
            Action<string> addType = delegate(string t) { if (!hookTypes.Contains(t)) hookTypes.Add(t); };
            foreach (string item in Removed)
            {
                var low = (item ?? "").ToLowerInvariant();
                // Checks run in order, so an item that mentions "hosts" counts as a hosts fix even
                // if it also contains "hijack:".
                if (low.Contains("hosts")) { hosts++; continue; }
                if (low.Contains("page hijack") || low.Contains("search-scope") || low.Contains("hijack:") || low.Contains(" ie ") || low.Contains("policy ")) { browsers++; continue; }
                hooks++;
                // The first matching keyword wins, so "Scheduled task RunOnce" is listed as Run
                // key, not Task; a hook matching no keyword is counted without a type.
                if (low.Contains("run")) addType("Run key");
                else if (low.Contains("startup")) addType("Startup");
                else if (low.Contains("task")) addType("Task");
                else if (low.Contains("service")) addType("Service");
                else if (low.Contains("winlogon")) addType("Winlogon");
                else if (low.Contains("ifeo")) addType("IFEO");
                else if (low.Contains("wmi")) addType("WMI");
                else if (low.Contains("appinit")) addType("AppInit");
            }
            if (hooks > 0)
                lines.Add("hook\tRemoved " + hooks + " startup hook" + (hooks > 1 ? "s" : "") + (hookTypes.Count > 0 ? " — " + string.Join(" · ", hookTypes.ToArray()) : ""));
            if (hosts > 0) lines.Add("hosts\tCleaned " + hosts + " hosts redirect" + (hosts > 1 ? "s" : "") + " — AV sites unblocked");
            if (browsers > 0) lines.Add("browser\tReset browser home/search hijack");
            // The reboot parameter controls this line, not the RebootNeeded field.
            if (reboot) lines.Add("reboot\tRestart to delete locked file");
            return lines;
        }
        /// <summary>
        /// These scan counters are not read by any method in this class.
        /// </summary>
        public int HostsScanned;
        public int AutostartsScanned;
        public int BrowsersScanned;
        public int PersistenceScanned;
        public int ExclusionsScanned;
    }
}
