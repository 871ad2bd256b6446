using System;
using Microsoft.Win32;

namespace BrateLin.WebProtect
{
    /// <summary>
    /// Browser DNS-over-HTTPS policies (HKLM\SOFTWARE\Policies): while filtering is on, the
    /// browsers are told not to resolve over HTTPS, so their lookups reach the local filter.
    /// Revert removes the values Apply set.
    /// </summary>
    public static class DohPolicy
    {
        // key, value name, value that turns DoH off
        private static readonly object[][] Policies =
        {
            new object[] { @"SOFTWARE\Policies\Google\Chrome", "DnsOverHttpsMode", "off" },
            new object[] { @"SOFTWARE\Policies\Microsoft\Edge", "DnsOverHttpsMode", "off" },
            new object[] { @"SOFTWARE\Policies\BraveSoftware\Brave", "DnsOverHttpsMode", "off" },
            new object[] { @"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Enabled", 0 },
            new object[] { @"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Locked", 1 },
        };

        public static void Apply(Action<string> log)
        {
            foreach (var p in Policies)
            {
                try
                {
                    using (var k = Registry.LocalMachine.CreateSubKey((string)p[0]))
                        k.SetValue((string)p[1], p[2], p[2] is int ? RegistryValueKind.DWord : RegistryValueKind.String);
                }
                catch (Exception ex) { log("[doh] apply " + p[0] + ": " + ex.Message); }
            }
            log("[doh] browser DNS-over-HTTPS policies set to off");
        }

        public static void Revert(Action<string> log)
        {
            foreach (var p in Policies)
            {
                try
                {
                    using (var k = Registry.LocalMachine.OpenSubKey((string)p[0], true))
                        if (k != null) k.DeleteValue((string)p[1], false);
                }
                catch (Exception ex) { log("[doh] revert " + p[0] + ": " + ex.Message); }
            }
            log("[doh] browser DNS-over-HTTPS policies reverted");
        }
    }
}
