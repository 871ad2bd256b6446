namespace BrateLin.Engine
{
    /// <summary>Licence tier; the byte value is the 3-bit tier field of a LicenseKey (Free = 0).</summary>
    public enum LicenseTier : byte
    {
        Free = 0,
        AV = 1,
        InternetSecurity = 2,
        TotalSecurity = 3,
        Enterprise = 4,
        Mobile = 5,
    }

    /// <summary>Features a tier unlocks (see LicenseTierMap).</summary>
    public enum FeatureId
    {
        FileGuard, ProcessGuard, AmsiGuard, VdbAutoUpdate, OnDemandScan, QuarantineVault,
        UsbGuard, BootScan, ScanCache, WeeklyRootSweep, HardenWizard, IpReputation, WebProtection,
        RansomGuardBehavior, RansomGuardProHunt, RansomRollback, RansomAlertWindow,
        Firewall, WebProtectionFull, AntiPhishing, SafeBanking, NetworkInspector, SystemGuard,
        SysGuardDeepFileInspect, SysGuardForceUnlock, SysGuardPersistence, SysGuardRootkit, SysGuardDriverGuard,
        WSL2Vault, ParentalControls, CloudBackup, PasswordManager, VPN, Optimizer, AntiTheft,
    }
}
