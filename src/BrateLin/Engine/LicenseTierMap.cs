/*
 * Maps each license tier to the features it unlocks, names tiers for display and turns loose tier
 * strings back into tiers. Build runs once when the type is first used and fills the shared _map.
 * FeaturesFor and Has only read from _map, and fall back to the Free set for a tier with no entry.
 * LicenseManager uses Has for feature checks, DisplayName when stamping LicenseInfo and the
 * tier-change marker, and ParseTier for the installer stamp and the grandfather registry value.
 */
using System;
using System.Collections.Generic;

namespace BrateLin.Engine
{
    // Feature matrix: one HashSet per tier, listed explicitly (no clever bit
    // math) so a feature add/remove is one literal line per tier.
    public static class LicenseTierMap
    {
        /// <summary>
        /// Filled once during type initialization, and every lookup reads these same set instances.
        /// </summary>
        private static readonly Dictionary<LicenseTier, HashSet<FeatureId>> _map = Build();

        public static HashSet<FeatureId> FeaturesFor(LicenseTier tier)
        {
            HashSet<FeatureId> s;
            // A tier with no entry gets the Free set instead of a KeyNotFoundException. The stored
            // set itself is returned, so a caller that adds or removes items changes that tier for
            // every later lookup.
            return _map.TryGetValue(tier, out s) ? s : _map[LicenseTier.Free];
        }

        public static bool Has(LicenseTier tier, FeatureId f)
        {
            return FeaturesFor(tier).Contains(f);
        }

        public static string DisplayName(LicenseTier tier)
        {
            switch (tier)
            {
                case LicenseTier.Free:            return "Free";
                case LicenseTier.AV:              return "MisaTro Antivirus";
                case LicenseTier.InternetSecurity:return "MisaTro Internet Security";
                case LicenseTier.TotalSecurity:   return "MisaTro Total Security";
                case LicenseTier.Enterprise:      return "MisaTro Enterprise";
                case LicenseTier.Mobile:          return "MisaTro Mobile";
                // Any value outside the six named tiers shows the bare brand name.
                default:                          return "MisaTro";
            }
        }

        private static Dictionary<LicenseTier, HashSet<FeatureId>> Build()
        {
            var test = new HashSet<FeatureId>
            {
                FeatureId.FileGuard, FeatureId.ProcessGuard, FeatureId.AmsiGuard,
                FeatureId.VdbAutoUpdate, FeatureId.OnDemandScan, FeatureId.QuarantineVault,
            };
            // Each set is a new copy of a lower tier plus its own additions, so editing one set's
            // literal never changes the set it was copied from.
            var ret = new HashSet<FeatureId>(test)
            {
                FeatureId.UsbGuard, FeatureId.BootScan, FeatureId.ScanCache,
                FeatureId.WeeklyRootSweep, FeatureId.HardenWizard,
                FeatureId.IpReputation, FeatureId.WebProtection,
            };
            var is_ = new HashSet<FeatureId>(ret)
            {
                FeatureId.RansomGuardBehavior, FeatureId.RansomGuardProHunt,
                FeatureId.RansomRollback, FeatureId.RansomAlertWindow,
                FeatureId.Firewall, FeatureId.WebProtectionFull, FeatureId.AntiPhishing,
                FeatureId.SafeBanking, FeatureId.NetworkInspector, FeatureId.SystemGuard,
                FeatureId.SysGuardDeepFileInspect, FeatureId.SysGuardForceUnlock,
                FeatureId.SysGuardPersistence, FeatureId.SysGuardRootkit,
                FeatureId.SysGuardDriverGuard,
            };
            // This set starts from the AV set, not from is_, and repeats the Internet Security
            // additions. A feature added to is_ must also be added here, or Total Security will
            // lack it.
            var ts = new HashSet<FeatureId>(ret)
            {
                FeatureId.RansomGuardBehavior, FeatureId.RansomGuardProHunt,
                FeatureId.RansomRollback, FeatureId.RansomAlertWindow,
                FeatureId.Firewall, FeatureId.WebProtectionFull, FeatureId.AntiPhishing,
                FeatureId.SafeBanking, FeatureId.NetworkInspector, FeatureId.SystemGuard,
                FeatureId.SysGuardDeepFileInspect, FeatureId.SysGuardForceUnlock,
                FeatureId.SysGuardPersistence, FeatureId.SysGuardRootkit,
                FeatureId.SysGuardDriverGuard,
                FeatureId.WSL2Vault, FeatureId.ParentalControls, FeatureId.CloudBackup,
                FeatureId.PasswordManager, FeatureId.VPN, FeatureId.Optimizer, FeatureId.AntiTheft,
            };
            // Enterprise currently equals Total Security and Mobile equals Free. Each is its own
            // copy, so either can gain features later without changing its source tier.
            var enterprise = new HashSet<FeatureId>(ts);
            var mobile = new HashSet<FeatureId>(test);

            return new Dictionary<LicenseTier, HashSet<FeatureId>>()
            {
                { LicenseTier.Free,            test                  },
                { LicenseTier.AV,              ret                  },
                { LicenseTier.InternetSecurity, is_                 },
                { LicenseTier.TotalSecurity,   ts                   },
                { LicenseTier.Enterprise,      enterprise           },
                { LicenseTier.Mobile,          mobile               },
            };
        }
        // Translate a license "tier" string into the runtime LicenseTier enum.
        // Accepts loose inputs ("is", "internet", "InternetSecurity" — all
        // → InternetSecurity). Free is the safe default for unknown or
        // empty inputs.
        public static LicenseTier ParseTier(string s)
        {
            if (string.IsNullOrEmpty(s)) return LicenseTier.Free;
            // The input is normalized before matching, so "Total Security" and "total-security"
            // both become "totalsecurity" and map to TotalSecurity.
            switch (s.Trim().ToLowerInvariant().Replace(" ", "").Replace("-", ""))
            {
                case "free":                                return LicenseTier.Free;
                case "av": case "antivirus":                return LicenseTier.AV;
                case "is": case "internetsecurity":
                case "internet":                            return LicenseTier.InternetSecurity;
                case "ts": case "totalsecurity":
                case "total":                               return LicenseTier.TotalSecurity;
                case "ent": case "enterprise":              return LicenseTier.Enterprise;
                case "mob": case "mobile":                  return LicenseTier.Mobile;
                // An unknown string returns the same value as "free", so callers cannot tell a
                // misspelled tier from an explicit Free.
                default:                                    return LicenseTier.Free;
            }
        }
    }
}
