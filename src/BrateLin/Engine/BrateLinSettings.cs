/*
 * Keeps the program's persisted settings as one data-contract object, read from and written to a
 * JSON file in the common application-data folder. Load reads the file and has Migrate bring an
 * older file up to CurrentVersion by running every versioned step above the stored version. When
 * the version changed, Load writes the file back through Save, which writes via a temporary file.
 * Load and Save share one static lock. The other helpers read the loaded values to decide which
 * files to scan or skip, and to build JSON scan-configuration strings for real-time, on-demand and
 * AMSI script scans.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace BrateLin.Engine
{
    
    /// <summary>
    /// Only members marked DataMember are serialized, and each Name is the JSON key. Renaming a
    /// property is harmless, but changing a Name makes existing files lose that value.
    /// Data-contract deserialization does not run the constructor. So a key missing from the file
    /// leaves its member at the CLR default (false, 0 or null), not at the constructor's value, and
    /// Migrate must cover that case.
    /// </summary>
    [DataContract]
    public sealed class BrateLinSettings
    {
        /// <summary>
        /// Written into every saved file through Version. Migrate runs each step whose threshold is
        /// above the stored version, then raises Version to this value. Raising this constant along
        /// with a new step makes every older file pass through that step exactly once, on its next
        /// Load.
        /// </summary>
        private const int CurrentVersion = 47;

        /// <summary>
        /// Real-time scanning group. Order only sets where each key appears in the written JSON.
        /// Members that share an Order value are written alphabetically within it.
        /// </summary>
        [DataMember(Name = "realtime_enabled", Order = 0)] public bool RealtimeEnabled { get; set; }
        [DataMember(Name = "watch_folders", Order = 1)] public List<string> WatchFolders { get; set; }
        [DataMember(Name = "exclusions", Order = 2)] public List<string> Exclusions { get; set; }
        [DataMember(Name = "rt_scan_mode", Order = 3)] public string RealtimeScanMode { get; set; }
        /// <summary>
        /// ExtensionAllowed checks this list with case-sensitive List.Contains against a lowercased
        /// extension without its dot. An entry therefore matches only if it is stored lowercase
        /// with no leading dot.
        /// </summary>
        [DataMember(Name = "rt_extensions", Order = 4)] public List<string> RealtimeExtensions { get; set; }
        [DataMember(Name = "rt_archives", Order = 5)] public bool RealtimeScanArchives { get; set; }
        [DataMember(Name = "rt_max_mb", Order = 6)]   public int RealtimeMaxMB { get; set; }
        [DataMember(Name = "rt_network", Order = 7)] public bool RealtimeScanNetwork { get; set; }

        /// <summary>
        /// On-demand counterparts of the real-time archive flag and size limit. BuildScanConfig
        /// turns OnDemandScanArchives into disable_unpacking when it is called with realtime false.
        /// </summary>
        [DataMember(Name = "od_archives", Order = 8)] public bool OnDemandScanArchives { get; set; }
        [DataMember(Name = "od_max_mb", Order = 9)]   public int OnDemandMaxMB { get; set; }

        /// <summary>
        /// Rescue-scan group. The constructor sets its defaults, and the version-40 step resets the
        /// two sizes and the archive flag for older files. Intensity and targets are filled only
        /// when empty.
        /// </summary>
        [DataMember(Name = "rescue_archives", Order = 269)] public bool RescueScanArchives { get; set; }
        [DataMember(Name = "rescue_max_mb", Order = 270)]   public int RescueMaxMB { get; set; }
        
        [DataMember(Name = "rescue_extract_mb", Order = 271)] public int RescueExtractMB { get; set; }
        [DataMember(Name = "rescue_intensity", Order = 272)] public string RescueIntensity { get; set; }
        [DataMember(Name = "rescue_targets", Order = 273)] public string RescueTargets { get; set; }
        [DataMember(Name = "webprotect_enabled", Order = 274)] public bool WebProtectEnabled { get; set; }
       
        /// <summary>
        /// IP-reputation switches, seeded for older files by the version-42 and version-43 steps.
        /// </summary>
        [DataMember(Name = "ipreputation_enabled", Order = 275)] public bool IpReputationEnabled { get; set; }
        [DataMember(Name = "ipreputation_strict", Order = 276)] public bool IpReputationStrict { get; set; }
        [DataMember(Name = "ipreputation_enforce_cloud", Order = 277)] public bool IpReputationEnforceCloud { get; set; }

        /// <summary>
        /// Real-time engine switches. BuildScanConfig writes each one as an inverted "disable_..."
        /// option, so true here becomes false in the JSON.
        /// </summary>
        [DataMember(Name = "adware_scan", Order = 11)] public bool AdwareScan { get; set; }
        [DataMember(Name = "eng_exe32", Order = 12)] public bool EngineExe32 { get; set; }
        [DataMember(Name = "eng_exe64", Order = 13)] public bool EngineExe64 { get; set; }
        [DataMember(Name = "eng_js", Order = 14)] public bool EngineJs { get; set; }
        [DataMember(Name = "eng_dotnet", Order = 15)] public bool EngineDotNet { get; set; }
        [DataMember(Name = "eng_pcode", Order = 16)] public bool EnginePcode { get; set; }
        [DataMember(Name = "eng_boot", Order = 17)] public bool EngineBoot { get; set; }
        [DataMember(Name = "eng_dotnet_unpack", Order = 22)] public bool EngineDotNetUnpack { get; set; }

        /// <summary>
        /// Real-time pseudosig flags. BuildScanConfig copies them unchanged into the pseudosigs
        /// object under the keys shown in that method.
        /// </summary>
        [DataMember(Name = "ps_mz_suspicious", Order = 23)] public bool PsBareExeSuspicious { get; set; }
        [DataMember(Name = "ps_enc_archive_bad", Order = 24)] public bool PsEncArchiveBad { get; set; }
        [DataMember(Name = "ps_enc_archive_badname", Order = 25)] public bool PsEncArchiveBadName { get; set; }
        [DataMember(Name = "ps_damaged_mz", Order = 26)] public bool PsDamagedExe { get; set; }
        [DataMember(Name = "ps_autoopen_macros", Order = 27)] public bool PsAutoOpenMacros { get; set; }
        [DataMember(Name = "ps_enc_doc_bad", Order = 28)] public bool PsEncDocBad { get; set; }
        [DataMember(Name = "ps_mail_item", Order = 29)] public bool PsMailItem { get; set; }

        /// <summary>
        /// Normalized on every Load to one of ThreatActions, so an unknown stored word becomes
        /// "quarantine".
        /// </summary>
        [DataMember(Name = "rt_action", Order = 30)] public string RealtimeAction { get; set; }

        [DataMember(Name = "od_action", Order = 31)] public string OnDemandAction { get; set; }

        /// <summary>
        /// On-demand mirror of the real-time engine switches. BuildScanConfig chooses between the
        /// two sets by its realtime argument.
        /// </summary>
        [DataMember(Name = "od_adware_scan", Order = 40)] public bool OdAdwareScan { get; set; }
        [DataMember(Name = "od_eng_exe32", Order = 41)] public bool OdEngineExe32 { get; set; }
        [DataMember(Name = "od_eng_exe64", Order = 42)] public bool OdEngineExe64 { get; set; }
        [DataMember(Name = "od_eng_js", Order = 43)] public bool OdEngineJs { get; set; }
        [DataMember(Name = "od_eng_dotnet", Order = 44)] public bool OdEngineDotNet { get; set; }
        [DataMember(Name = "od_eng_pcode", Order = 45)] public bool OdEnginePcode { get; set; }
        [DataMember(Name = "od_eng_boot", Order = 46)] public bool OdEngineBoot { get; set; }
        [DataMember(Name = "od_eng_dotnet_unpack", Order = 47)] public bool OdEngineDotNetUnpack { get; set; }

        /// <summary>
        /// On-demand timeouts in seconds and extraction cap in MB. A value of zero or less leaves
        /// the matching key out of the JSON that BuildScanConfig builds.
        /// </summary>
        [DataMember(Name = "od_stream_timeout", Order = 48)] public int OdStreamTimeoutSec { get; set; }
        [DataMember(Name = "od_global_timeout", Order = 49)] public int OdGlobalTimeoutSec { get; set; }
        [DataMember(Name = "od_extract_cap_mb", Order = 50)] public int OdMaxExtractMB { get; set; }
        [DataMember(Name = "od_low_memory", Order = 51)] public bool OdLowMemoryMode { get; set; }

        [DataMember(Name = "od_ps_mz_suspicious", Order = 52)] public bool OdPsBareExeSuspicious { get; set; }
        [DataMember(Name = "od_ps_enc_archive_bad", Order = 53)] public bool OdPsEncArchiveBad { get; set; }
        [DataMember(Name = "od_ps_enc_archive_badname", Order = 54)] public bool OdPsEncArchiveBadName { get; set; }
        [DataMember(Name = "od_ps_damaged_mz", Order = 55)] public bool OdPsDamagedExe { get; set; }
        [DataMember(Name = "od_ps_autoopen_macros", Order = 56)] public bool OdPsAutoOpenMacros { get; set; }
        [DataMember(Name = "od_ps_enc_doc_bad", Order = 57)] public bool OdPsEncDocBad { get; set; }
        [DataMember(Name = "od_ps_mail_item", Order = 58)] public bool OdPsMailItem { get; set; }

        /// <summary>
        /// Publisher trust switch and its two user lists. Migrate replaces a missing list with an
        /// empty one.
        /// </summary>
        [DataMember(Name = "trust_publishers", Order = 59)] public bool TrustPublishers { get; set; }
        [DataMember(Name = "added_publishers", Order = 60)] public List<string> AddedPublishers { get; set; }
        [DataMember(Name = "disabled_publishers", Order = 61)] public List<string> DisabledPublishers { get; set; }

        /// <summary>
        /// Every Load reduces AmsiMode to "audit" or "enforce" and resets AmsiMaxMB to 4 when it is
        /// zero or negative.
        /// </summary>
        [DataMember(Name = "amsi_enabled", Order = 62)] public bool AmsiEnabled { get; set; }
        [DataMember(Name = "amsi_mode", Order = 63)] public string AmsiMode { get; set; }
        [DataMember(Name = "amsi_host_powershell", Order = 64)] public bool AmsiHostPowerShell { get; set; }
        [DataMember(Name = "amsi_host_wsh", Order = 65)] public bool AmsiHostWsh { get; set; }
        [DataMember(Name = "amsi_host_office", Order = 66)] public bool AmsiHostOffice { get; set; }
        [DataMember(Name = "amsi_host_other", Order = 67)] public bool AmsiHostOther { get; set; }
        [DataMember(Name = "amsi_max_mb", Order = 68)] public int AmsiMaxMB { get; set; }
        [DataMember(Name = "amsi_script_heuristics", Order = 69)] public bool AmsiScriptHeuristics { get; set; }

        [DataMember(Name = "show_notifications", Order = 70)] public bool ShowNotifications { get; set; }

        /// <summary>
        /// The constructor does not set Theme, so a fresh instance has null here. Only files loaded
        /// from below version 15 get "light" filled in.
        /// </summary>
        [DataMember(Name = "theme", Order = 200)] public string Theme { get; set; }

        /// <summary>
        /// Both are forced on for files older than version 19.
        /// </summary>
        [DataMember(Name = "weekly_sweep", Order = 210)] public bool WeeklyRootSweepEnabled { get; set; }
        [DataMember(Name = "scan_cache_enabled", Order = 211)] public bool ScanCacheEnabled { get; set; }
        
        /// <summary>
        /// USB group. The version-20 step turns the first six on, and the version-21 step turns on
        /// remediation.
        /// </summary>
        [DataMember(Name = "usb_protection_enabled", Order = 220)] public bool UsbProtectionEnabled { get; set; }
        [DataMember(Name = "usb_vaccine_enabled", Order = 221)] public bool UsbVaccineEnabled { get; set; }
        [DataMember(Name = "usb_unhide_enabled", Order = 222)] public bool UsbUnhideEnabled { get; set; }
        [DataMember(Name = "usb_root_launcher_enabled", Order = 223)] public bool UsbRootLauncherEnabled { get; set; }
        [DataMember(Name = "usb_lnk_analyzer_enabled", Order = 224)] public bool UsbLnkAnalyzerEnabled { get; set; }
        [DataMember(Name = "usb_auto_scan_on_insertion", Order = 225)] public bool UsbAutoScanOnInsertion { get; set; }
        [DataMember(Name = "usb_remediation_enabled", Order = 226)] public bool UsbRemediationEnabled { get; set; }

        /// <summary>
        /// Master remediation switch, followed by real-time (Rt) and on-demand (Od) pairs. For
        /// files older than version 22 they are derived from KillRunningMalware and
        /// RemovePersistentAtReboot.
        /// </summary>
        [DataMember(Name = "remed_master", Order = 230)] public bool RemediationEnabled { get; set; }
        [DataMember(Name = "remed_kill_rt", Order = 231)] public bool RemediateKillProcRt { get; set; }
        [DataMember(Name = "remed_kill_od", Order = 232)] public bool RemediateKillProcOd { get; set; }

        [DataMember(Name = "remed_pers_rt", Order = 233)] public bool RemediatePersistenceRt { get; set; }
        [DataMember(Name = "remed_pers_od", Order = 234)] public bool RemediatePersistenceOd { get; set; }

        [DataMember(Name = "remed_hosts_rt", Order = 235)] public bool RemediateHostsRt { get; set; }
        [DataMember(Name = "remed_hosts_od", Order = 236)] public bool RemediateHostsOd { get; set; }

        [DataMember(Name = "remed_browser_rt", Order = 237)] public bool RemediateBrowserRt { get; set; }
        [DataMember(Name = "remed_browser_od", Order = 238)] public bool RemediateBrowserOd { get; set; }

        [DataMember(Name = "remed_bad_rt", Order = 239)] public bool RemediateBadAutostartRt { get; set; }
        [DataMember(Name = "remed_bad_od", Order = 240)] public bool RemediateBadAutostartOd { get; set; }

        [DataMember(Name = "remed_reboot_rt", Order = 241)] public bool RemediateRebootRt { get; set; }
        [DataMember(Name = "remed_reboot_od", Order = 242)] public bool RemediateRebootOd { get; set; }

        [DataMember(Name = "remed_excl_rt", Order = 243)] public bool RemediateExclusionsRt { get; set; }
        [DataMember(Name = "remed_excl_od", Order = 244)] public bool RemediateExclusionsOd { get; set; }

        /// <summary>
        /// The version-22 migration step reads KillRunningMalware and RemovePersistentAtReboot to
        /// seed the per-mode remediation pairs.
        /// </summary>
        [DataMember(Name = "kill_running_malware", Order = 71)] public bool KillRunningMalware { get; set; }
        [DataMember(Name = "remove_persistent_at_reboot", Order = 72)] public bool RemovePersistentAtReboot { get; set; }
        [DataMember(Name = "process_guard", Order = 73)] public bool ProcessGuard { get; set; }
        [DataMember(Name = "scan_process_memory", Order = 74)] public bool ScanProcessMemory { get; set; }
        [DataMember(Name = "scan_modules", Order = 75)] public bool ScanModules { get; set; }

        /// <summary>
        /// Real-time timeouts in seconds and extraction cap in MB. BuildScanConfig leaves out any
        /// of them that is zero or negative.
        /// </summary>
        [DataMember(Name = "stream_timeout", Order = 18)] public int StreamTimeoutSec { get; set; }
        [DataMember(Name = "global_timeout", Order = 19)] public int GlobalTimeoutSec { get; set; }
        [DataMember(Name = "extract_cap_mb", Order = 20)] public int MaxExtractMB { get; set; }
        [DataMember(Name = "low_memory", Order = 21)] public bool LowMemoryMode { get; set; }

        /// <summary>
        /// VdbUpdateHours passes through several steps. For example, a file at version 23 gets 6
        /// from the version-24 step. The version-45 step then sees 6 and changes it to 1.
        /// </summary>
        [DataMember(Name = "vdb_auto_update", Order = 22)] public bool VdbAutoUpdate { get; set; }
        [DataMember(Name = "vdb_update_hours", Order = 23)] public int VdbUpdateHours { get; set; }
        [DataMember(Name = "vdb_boot_delay_minutes", Order = 280)] public int VdbBootDelayMinutes { get; set; }
        [DataMember(Name = "log_retention_days", Order = 281)] public int LogRetentionDays { get; set; }
        [DataMember(Name = "quarantine_retention_days", Order = 282)] public int QuarantineRetentionDays { get; set; }
        [DataMember(Name = "vdb_sources", Order = 283)] public List<string> VdbSources { get; set; }
        [DataMember(Name = "upgrade_url", Order = 284)] public string UpgradeUrl { get; set; }
        [DataMember(Name = "edr_enabled", Order = 285)] public bool EdrEnabled { get; set; }
        [DataMember(Name = "edr_console_url", Order = 286)] public string EdrConsoleUrl { get; set; }
        [DataMember(Name = "edr_license", Order = 287)] public string EdrLicense { get; set; }
        /// <summary>
        /// Kept as strings and never parsed here. The version-25 step sets them to empty. A fresh
        /// instance leaves them null.
        /// </summary>
        [DataMember(Name = "file_guard_disabled_at", Order = 24)] public string FileGuardDisabledAtIso { get; set; }
        [DataMember(Name = "process_guard_disabled_at", Order = 25)] public string ProcessGuardDisabledAtIso { get; set; }
        [DataMember(Name = "script_guard_disabled_at", Order = 26)] public string ScriptGuardDisabledAtIso { get; set; }
        /// <summary>
        /// OdShouldScanExtension reads OdScanMode as "thorough", "custom" or anything else (smart).
        /// The constructor sets neither member. A fresh instance therefore has null mode, which
        /// that method treats as thorough, so every file is scanned.
        /// </summary>
        [DataMember(Name = "od_scan_mode", Order = 27)] public string OdScanMode { get; set; }
        [DataMember(Name = "od_include_exts", Order = 28)] public List<string> OdIncludeExts { get; set; }

        [DataMember(Name = "cure_engine_enabled", Order = 212)] public bool CureEngineEnabled { get; set; }
        [DataMember(Name = "auto_cure", Order = 213)] public bool AutoCure { get; set; }

        /// <summary>
        /// A file without this key deserializes as 0, so every migration step runs on it.
        /// </summary>
        [DataMember(Name = "version", Order = 10)] public int Version { get; set; }
        /// <summary>
        /// Ransom guard settings. Sensitivity and mode are refilled with "med" and "behavior" only
        /// when they are empty.
        /// </summary>
        [DataMember(Name = "ransom_guard_enabled", Order = 76)] public bool RansomGuardEnabled { get; set; }
        [DataMember(Name = "ransom_guard_sensitivity", Order = 77)] public string RansomGuardSensitivity { get; set; }
        [DataMember(Name = "ransom_guard_mode", Order = 78)] public string RansomGuardMode { get; set; }

        /// <summary>
        /// Neither the constructor nor Migrate sets RansomVaultEnabled, so it is true only when the
        /// file says so. The version-39 step repairs zero intervals and quotas and forces the VSS,
        /// VHDX and encrypt flags.
        /// </summary>
        [DataMember(Name = "ransom_vault_enabled", Order = 260)] public bool RansomVaultEnabled { get; set; }
        [DataMember(Name = "ransom_vault_interval_hours", Order = 261)] public int RansomVaultIntervalHours { get; set; }
        [DataMember(Name = "ransom_vault_use_vss", Order = 262)] public bool RansomVaultUseVss { get; set; }
        [DataMember(Name = "ransom_vault_use_vhdx", Order = 263)] public bool RansomVaultUseVhdx { get; set; }
        [DataMember(Name = "ransom_vault_quota_gb", Order = 264)] public int RansomVaultQuotaGB { get; set; }
        [DataMember(Name = "ransom_vault_encrypt", Order = 265)] public bool RansomVaultEncrypt { get; set; }
        [DataMember(Name = "ransom_vault_categories", Order = 266)] public string RansomVaultCategories { get; set; }
        [DataMember(Name = "ransom_vault_custom_paths", Order = 267)] public string RansomVaultCustomPaths { get; set; }
        [DataMember(Name = "ransom_vault_custom_ext", Order = 268)] public string RansomVaultCustomExt { get; set; }

        /// <summary>
        /// The version-32 step turns every SysGuard switch on, including DeepFile. The version-33
        /// step then turns DeepFile off, so any file older than 32 ends with DeepFile off.
        /// </summary>
        [DataMember(Name = "sg_enabled", Order = 245)] public bool SysGuardEnabled { get; set; }
        [DataMember(Name = "sg_deep_file", Order = 246)] public bool SysGuardDeepFile { get; set; }
        [DataMember(Name = "sg_force_unlock", Order = 247)] public bool SysGuardForceUnlock { get; set; }
        [DataMember(Name = "sg_persistence", Order = 249)] public bool SysGuardPersistence { get; set; }
        [DataMember(Name = "sg_rootkit", Order = 251)] public bool SysGuardRootkit { get; set; }
        [DataMember(Name = "sg_driver_guard", Order = 252)] public bool SysGuardDriverGuard { get; set; }
        [DataMember(Name = "startup_notify_new", Order = 253)] public bool StartupNotifyNew { get; set; }
        [DataMember(Name = "startup_scan_targets", Order = 254)] public bool StartupScanTargets { get; set; }
        /// <summary>
        /// Migrate replaces a missing list with an empty one on every load.
        /// </summary>
        [DataMember(Name = "startup_trusted", Order = 255)] public List<string> StartupTrusted { get; set; }

        /// <summary>
        /// Turned on for files older than version 35 and version 36.
        /// </summary>
        [DataMember(Name = "regdb_scan", Order = 256)] public bool RegDbScanEnabled { get; set; }
        [DataMember(Name = "regdb_realtime", Order = 257)] public bool RegDbRealtimeEnabled { get; set; }
        [DataMember(Name = "autorun_heur", Order = 258)] public bool SuspiciousAutostartScanEnabled { get; set; }

        /// <summary>
        /// Anything other than "audit" in any case becomes "enforce". For example, "AUDIT" gives
        /// "audit", while null or "block" gives "enforce".
        /// </summary>
        public static string NormalizeAmsiMode(string m)
        {
            m = (m ?? "").ToLowerInvariant();
            return m == "audit" ? "audit" : "enforce";
        }

        /// <summary>
        /// Checks for amsi.dll in the Windows system folder each time it is read. Any exception
        /// from the folder lookup or file check is reported as false.
        /// </summary>
        public static bool AmsiAvailable
        {
            get
            {
                try { return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "amsi.dll")); }
                catch { return false; }
            }
        }

        /// <summary>
        /// Lowercase extensions without dots. OdShouldScanExtension uses this list in smart mode
        /// and compares case-insensitively. The version-26 step also copies it into OdIncludeExts.
        /// </summary>
        public static readonly string[] SmartModeExtensions = new string[] {
            "exe","dll","sys","drv","ocx","com","scr","cpl","efi","msi",
            "bat","cmd","ps1","psm1","vbs","vbe","js","jse","wsf","wsh","hta","py","sh","pl","rb","lua",
            "doc","docx","docm","xls","xlsx","xlsm","ppt","pptx","pptm","rtf","pdf",
            "htm","html","chm","lnk","reg","inf","url","xml",
            "zip","rar","7z","cab","tar","gz","tgz","bz2","xz","iso","dmg","arj","ace",
            "apk","jar","class",
            "eicar","dat"
        };

        /// <summary>
        /// The only actions NormalizeAction keeps. The match is exact and comes after lowercasing.
        /// </summary>
        public static readonly string[] ThreatActions = new string[] { "quarantine", "delete", "ask", "log" };
        /// <summary>
        /// Starting real-time extension list. Callers copy it into a new List, so edits to
        /// RealtimeExtensions never change this array.
        /// </summary>
        public static readonly string[] DefaultExtensions = new string[] {
            "exe","dll","sys","scr","com","vbs","js","ps1","bat","cmd","hta","py",
            "doc","docx","xls","xlsx","ppt","pptx","pdf","msi","html","lnk","reg","inf","apk"
        };

        /// <summary>
        /// Lowercases the input and keeps it only if it appears in ThreatActions. For example,
        /// "Delete" gives "delete", while null or "remove" gives "quarantine".
        /// </summary>
        public static string NormalizeAction(string a)
        {
            a = (a ?? "").ToLowerInvariant();
            if (Array.IndexOf(ThreatActions, a) < 0) return "quarantine";
            return a;
        }

        /// <summary>
        /// Defaults for a new install, or for a file that is missing or unreadable. Migrate is not
        /// run on this path, so members the constructor leaves unset (Theme, OdScanMode, the
        /// *DisabledAtIso strings, RansomVaultEnabled) keep their CLR defaults.
        /// </summary>
        public BrateLinSettings()
        {
            RealtimeEnabled = true;
            WatchFolders = new List<string>();
            Exclusions = new List<string>();
            RealtimeScanMode = "recommended";
            // A copy of DefaultExtensions, so the static array stays unchanged when this list is
            // edited.
            RealtimeExtensions = new List<string>(DefaultExtensions);
            RealtimeScanArchives = false;
            RealtimeMaxMB = 150;
            RealtimeScanNetwork = false;
            ScanCacheEnabled = true;
            WeeklyRootSweepEnabled = true;
            UsbProtectionEnabled = true;
            UsbVaccineEnabled = true;
            UsbUnhideEnabled = true;
            UsbRootLauncherEnabled = true;
            UsbLnkAnalyzerEnabled = true;
            UsbAutoScanOnInsertion = true;
            UsbRemediationEnabled = true;
            RemediationEnabled = true;
            RemediateKillProcRt = RemediateKillProcOd = true;
            RemediatePersistenceRt = RemediatePersistenceOd = true;
            RemediateHostsRt = RemediateHostsOd = true;
            RemediateBrowserRt = RemediateBrowserOd = true;
            RemediateBadAutostartRt = RemediateBadAutostartOd = true;
            RemediateRebootRt = RemediateRebootOd = true;
            RemediateExclusionsRt = RemediateExclusionsOd = true;
            OnDemandScanArchives = false;
            OnDemandMaxMB = 200;

            RescueScanArchives = true;
            RescueMaxMB = 1024;
            RescueExtractMB = 1024;
            RescueIntensity = "thorough";
            RescueTargets = "process,memory,registry,drivers,files";
            WebProtectEnabled = true;

            IpReputationEnabled = true;
            IpReputationStrict = false;
            IpReputationEnforceCloud = true;

            AdwareScan = true;
            EngineExe32 = true;
            EngineExe64 = true;
            EngineJs = true;
            EngineDotNet = true;
            EnginePcode = true;
            EngineBoot = true;
            EngineDotNetUnpack = true;
            StreamTimeoutSec = 60;
            GlobalTimeoutSec = 0;
            MaxExtractMB = 200;
            LowMemoryMode = true;
            PsBareExeSuspicious = false;
            PsEncArchiveBad = false;
            PsEncArchiveBadName = false;
            PsDamagedExe = false;
            PsAutoOpenMacros = false;
            PsEncDocBad = false;
            PsMailItem = false;
            RealtimeAction = "quarantine"; 
            OnDemandAction = "ask";     

            OdAdwareScan = true;
            OdEngineExe32 = true;
            OdEngineExe64 = true;
            OdEngineJs = true;
            OdEngineDotNet = true;
            OdEnginePcode = true;
            OdEngineBoot = true;
            OdEngineDotNetUnpack = true;
            OdStreamTimeoutSec = 120;
            OdGlobalTimeoutSec = 0;
            OdMaxExtractMB = 200;
            OdLowMemoryMode = false;
            OdPsBareExeSuspicious = false;
            OdPsEncArchiveBad = false;
            OdPsEncArchiveBadName = false;
            OdPsDamagedExe = false;
            OdPsAutoOpenMacros = false;
            OdPsEncDocBad = false;
            OdPsMailItem = false;

            TrustPublishers = true;
            AddedPublishers = new List<string>();
            DisabledPublishers = new List<string>();

            AmsiEnabled = true;
            AmsiMode = "enforce";
            AmsiHostPowerShell = true;
            AmsiHostWsh = true;
            AmsiHostOffice = true;
            AmsiHostOther = false;
            AmsiMaxMB = 4;
            AmsiScriptHeuristics = false;

            ShowNotifications = true;

            KillRunningMalware = true;
            RemovePersistentAtReboot = true;
            ProcessGuard = true;
            ScanProcessMemory = true;
            ScanModules = true;
            RansomGuardEnabled = true;
            RansomGuardSensitivity = "med";
            RansomGuardMode = "behavior";

            VdbAutoUpdate = true;
            VdbUpdateHours = 1;
            VdbBootDelayMinutes = 60;
            LogRetentionDays = 30;
            QuarantineRetentionDays = 30;
            VdbSources = new List<string>();
            UpgradeUrl = "";
            EdrEnabled = false;
            EdrConsoleUrl = "";
            EdrLicense = "";
            SysGuardEnabled = true;
            SysGuardDeepFile = false;
            SysGuardForceUnlock = true;
            SysGuardPersistence = true;
            SysGuardRootkit = true;
            SysGuardDriverGuard = true;
            StartupNotifyNew = true;
            StartupScanTargets = true;
            if (StartupTrusted == null) StartupTrusted = new List<string>();

            RegDbScanEnabled = true;
            RegDbRealtimeEnabled = true;
            SuspiciousAutostartScanEnabled = true;

            CureEngineEnabled = false;
            AutoCure = false;

            RansomVaultIntervalHours = 24;
            RansomVaultUseVss = true;
            RansomVaultUseVhdx = false;
            RansomVaultQuotaGB = 20;
            RansomVaultEncrypt = true;
            if (string.IsNullOrEmpty(RansomVaultCategories))
                RansomVaultCategories = "Financial,Documents,Email,Artwork";

            // Marks the new object as current. A saved default file then skips every migration
            // step on its next Load.
            Version = CurrentVersion;
        }

        /// <summary>
        /// Brings a deserialized object up to CurrentVersion. Each block tests the version stored
        /// in the file, and Version is changed only near the end, so a block's place in the
        /// sequence does not decide whether it runs. Order matters only where a block reads values
        /// that an earlier block just wrote, as the version-22 and version-23 steps do.
        /// </summary>
        private void Migrate()
        {
            // A list whose key is missing deserializes as null. These are replaced first, on every
            // load, so later code can enumerate them without null checks.
            WatchFolders = WatchFolders ?? new List<string>();
            Exclusions = Exclusions ?? new List<string>();
            AddedPublishers = AddedPublishers ?? new List<string>();
            DisabledPublishers = DisabledPublishers ?? new List<string>();
            VdbSources = VdbSources ?? new List<string>();
            if (UpgradeUrl == null) UpgradeUrl = "";

            if (Version < 2)
            {
                RealtimeScanMode = "recommended";
                RealtimeExtensions = new List<string>(DefaultExtensions);
                RealtimeScanArchives = false;
                RealtimeMaxMB = 150;
                RealtimeScanNetwork = false;
                OnDemandScanArchives = true;
                OnDemandMaxMB = 200;
            }

            if (Version < 3)
            {
                AdwareScan = true;
                EngineExe32 = true;
                EngineExe64 = true;
                EngineJs = true;
                EngineDotNet = true;
                EnginePcode = true;
                EngineBoot = true;
                EngineDotNetUnpack = true;
                StreamTimeoutSec = 60;
                GlobalTimeoutSec = 0;
                MaxExtractMB = 2048;
                LowMemoryMode = false;
                PsBareExeSuspicious = false;
                PsEncArchiveBad = false;
                PsEncArchiveBadName = false;
                PsDamagedExe = true;
                PsAutoOpenMacros = true;
                PsEncDocBad = true;
                PsMailItem = false;
            }

            if (Version < 4)
            {
                RealtimeAction = "ask";
                OnDemandAction = "ask";
                OdAdwareScan = true;
                OdEngineExe32 = true;
                OdEngineExe64 = true;
                OdEngineJs = true;
                OdEngineDotNet = true;
                OdEnginePcode = true;
                OdEngineBoot = true;
                OdEngineDotNetUnpack = true;
                OdStreamTimeoutSec = 120;
                OdGlobalTimeoutSec = 0;
                OdMaxExtractMB = 4096;
                OdLowMemoryMode = false;
                OdPsBareExeSuspicious = false;
                OdPsEncArchiveBad = false;
                OdPsEncArchiveBadName = false;
                OdPsDamagedExe = true;
                OdPsAutoOpenMacros = true;
                OdPsEncDocBad = true;
                OdPsMailItem = false;
            }

            // Clears every pseudosig flag in both sets. For a file older than version 3, the
            // values that the version-3 and version-4 steps just set end up false.
            if (Version < 5)
            {
                PsBareExeSuspicious = false;
                PsEncArchiveBad = PsEncArchiveBadName = PsDamagedExe = PsAutoOpenMacros = PsEncDocBad = PsMailItem = false;
                OdPsBareExeSuspicious = false;
                OdPsEncArchiveBad = OdPsEncArchiveBadName = OdPsDamagedExe = OdPsAutoOpenMacros = OdPsEncDocBad = OdPsMailItem = false;
            }

            if (Version < 6) TrustPublishers = true;

            if (Version < 7)
            {
                AmsiEnabled = true;
                AmsiMode = "enforce";
                AmsiHostPowerShell = true;
                AmsiHostWsh = true;
                AmsiHostOffice = true;
                AmsiHostOther = false;
                AmsiMaxMB = 4;
                AmsiScriptHeuristics = false;
            }

            if (Version < 8) ShowNotifications = true;

            if (Version < 9)
            {
                KillRunningMalware = true;
                RemovePersistentAtReboot = true;
            }

            if (Version < 10) ProcessGuard = true;
            if (Version < 11) ScanProcessMemory = true;
            if (Version < 12) ScanModules = true;

            // Turns a missing or "ask" real-time action into "quarantine". Other stored actions
            // stay as they are.
            if (Version < 13)
            {
                if (string.IsNullOrEmpty(RealtimeAction) || RealtimeAction == "ask")
                    RealtimeAction = "quarantine";
            }

            // Example: a file at version 2 gets MaxExtractMB 2048 from the version-3 step. Here
            // that becomes 512, and the version-18 step below caps it at 200.
            if (Version < 14)
            {
                if (MaxExtractMB == 2048) MaxExtractMB = 512;
                if (!LowMemoryMode) LowMemoryMode = true;
                if (OdMaxExtractMB == 4096) OdMaxExtractMB = 1024;
            }

            if (Version < 15)
            {
                if (string.IsNullOrEmpty(Theme)) Theme = "light";
            }

            if (Version < 16)
            {
                if (OnDemandScanArchives) OnDemandScanArchives = false;
            }

            // Entries are trimmed and lose a leading dot before the case-insensitive lookup. For
            // example, " .ZIP" becomes "ZIP" and is removed. Null entries are kept.
            if (Version < 17)
            {
                if (RealtimeExtensions != null && RealtimeExtensions.Count > 0)
                {
                    RealtimeExtensions.RemoveAll(e => e != null && _prunedExts_v17.Contains(e.Trim().TrimStart('.')));
                }
                // Only the exact value 500 is reset. Any other custom limit is left alone.
                if (OnDemandMaxMB == 500) OnDemandMaxMB = 200;
            }
            
            // Caps both extraction limits at 200 MB. Smaller values are kept.
            if (Version < 18)
            {
                if (MaxExtractMB > 200) MaxExtractMB = 200;
                if (OdMaxExtractMB > 200) OdMaxExtractMB = 200;
            }

            if (Version < 19)
            {
                ScanCacheEnabled = true;
                WeeklyRootSweepEnabled = true;
            }

            if (Version < 20)
            {
                UsbProtectionEnabled = true;
                UsbVaccineEnabled = true;
                UsbUnhideEnabled = true;
                UsbRootLauncherEnabled = true;
                UsbLnkAnalyzerEnabled = true;
                UsbAutoScanOnInsertion = true;
            }

            if (Version < 21)
            {
                UsbRemediationEnabled = true;
            }

            if (Version < 24)
            {
                VdbAutoUpdate = true;
                VdbUpdateHours = 6;
            }

            if (Version < 25)
            {
                FileGuardDisabledAtIso = "";
                ProcessGuardDisabledAtIso = "";
                ScriptGuardDisabledAtIso = "";
            }

            // Keeps an existing mode but always replaces OdIncludeExts with the smart list. Any
            // custom extension list in a file older than version 26 is overwritten.
            if (Version < 26)
            {
                OdScanMode = string.IsNullOrEmpty(OdScanMode) ? "smart" : OdScanMode;
                OdIncludeExts = new List<string>(SmartModeExtensions);
            }
            // Moves "thorough" to "smart" for files older than version 27. The comparison is
            // case-sensitive.
            if (Version < 27 && OdScanMode == "thorough") OdScanMode = "smart";

            if (Version < 28) { RansomGuardEnabled = true; if (string.IsNullOrEmpty(RansomGuardSensitivity)) RansomGuardSensitivity = "med"; }
            if (Version < 29 && string.IsNullOrEmpty(RansomGuardMode)) RansomGuardMode = "behavior";
            if (Version < 30)
            {
                RansomGuardEnabled = true;
                if (string.IsNullOrEmpty(RansomGuardSensitivity)) RansomGuardSensitivity = "med";
                if (string.IsNullOrEmpty(RansomGuardMode)) RansomGuardMode = "behavior";
            }
            // This block and the ones after it are not in ascending version order. That is
            // harmless because each still tests the original stored version.
            if (Version < 32)
            {
                SysGuardEnabled = true;
                SysGuardDeepFile = true;
                SysGuardForceUnlock = true;
                SysGuardPersistence = true;
                SysGuardRootkit = true;
                SysGuardDriverGuard = true;
            }
            if (Version < 33) { SysGuardDeepFile = false; }
            if (Version < 31) {
                VdbAutoUpdate = true;
                if (VdbUpdateHours <= 0) VdbUpdateHours = 6;
            }
            if (Version < 39)
            {
                if (RansomVaultIntervalHours <= 0) RansomVaultIntervalHours = 24;
                RansomVaultUseVss = true;
                RansomVaultUseVhdx = false;
                if (RansomVaultQuotaGB <= 0) RansomVaultQuotaGB = 20;
                RansomVaultEncrypt = true;
                if (string.IsNullOrEmpty(RansomVaultCategories))
                    RansomVaultCategories = "Financial,Documents,Email,Artwork";
            }
            // Splits two older flags into the per-mode pairs. For example, KillRunningMalware true
            // and RemovePersistentAtReboot false turn on the master and both kill switches, and
            // turn off the persistence, hosts, browser, autostart and reboot pairs.
            if (Version < 22)
            {
                RemediationEnabled = KillRunningMalware || RemovePersistentAtReboot;
                RemediateKillProcOd = RemediateKillProcRt = KillRunningMalware;
                bool persistent = RemovePersistentAtReboot;
                RemediatePersistenceOd = RemediatePersistenceRt = persistent;
                RemediateHostsOd = RemediateHostsRt = persistent;
                RemediateBrowserOd = RemediateBrowserRt = persistent;
                RemediateBadAutostartOd = RemediateBadAutostartRt = persistent;
                RemediateRebootOd = RemediateRebootRt = persistent;
            }
            // Copies the persistence values that the version-22 block may have just set. It must
            // stay after that block, or it would read the un-migrated values.
            if (Version < 23)
            {
                RemediateExclusionsRt = RemediatePersistenceRt;
                RemediateExclusionsOd = RemediatePersistenceOd;
            }
            if (Version < 34)
            {
                StartupNotifyNew = true;
                StartupScanTargets = true;
                if (StartupTrusted == null) StartupTrusted = new List<string>();
            }
            if (Version < 35) { RegDbScanEnabled = true; RegDbRealtimeEnabled = true; }
            if (Version < 36) { SuspiciousAutostartScanEnabled = true; }
            if (Version < 37) { CureEngineEnabled = false; }
            if (Version < 38) { AutoCure = false; }
            if (Version < 40)
            {
                RescueScanArchives = true;
                RescueMaxMB = 1024;
                RescueExtractMB = 1024;
                if (string.IsNullOrEmpty(RescueIntensity)) RescueIntensity = "thorough";
                if (string.IsNullOrEmpty(RescueTargets)) RescueTargets = "process,memory,registry,drivers,files";
            }
            if (Version < 41) { WebProtectEnabled = true; }
            if (Version < 42) { IpReputationEnabled = true; IpReputationStrict = false; }
            if (Version < 43) { IpReputationEnforceCloud = true; }
            if (Version < 44 && VdbBootDelayMinutes <= 0) VdbBootDelayMinutes = 60;
            if (Version < 45 && VdbUpdateHours == 6) VdbUpdateHours = 1;
            if (Version < 46)
            {
                if (LogRetentionDays <= 0) LogRetentionDays = 30;
                if (QuarantineRetentionDays <= 0) QuarantineRetentionDays = 30;
                if (VdbSources == null) VdbSources = new List<string>();
                if (UpgradeUrl == null) UpgradeUrl = "";
            }
            // Runs for every file older than the current version, so EDR is switched off for all
            // of them. An existing console URL and license are kept.
            if (Version < CurrentVersion)
            {
                EdrEnabled = false;
                if (EdrConsoleUrl == null) EdrConsoleUrl = "";
                if (EdrLicense == null) EdrLicense = "";
            }
            // These repairs run on every load, whatever the version. They cover a current-version
            // file that lacks these keys.
            if (EdrConsoleUrl == null) EdrConsoleUrl = "";
            if (EdrLicense == null) EdrLicense = "";
            if (StartupTrusted == null) StartupTrusted = new List<string>();

            // Raises the version only. A file written by a newer build keeps its higher number, so
            // Load does not resave it.
            if (Version < CurrentVersion) Version = CurrentVersion;

            // Normalization runs on every load, so hand-edited or unknown values are always
            // brought back into the allowed sets.
            RealtimeAction = NormalizeAction(RealtimeAction);
            OnDemandAction = NormalizeAction(OnDemandAction);
            AmsiMode = NormalizeAmsiMode(AmsiMode);
            if (AmsiMaxMB <= 0) AmsiMaxMB = 4;

            if (string.IsNullOrEmpty(RealtimeScanMode)) RealtimeScanMode = "recommended";
            // A missing or empty real-time list comes back as the default extensions. A user who
            // empties the list gets the defaults again on the next load.
            if (RealtimeExtensions == null || RealtimeExtensions.Count == 0)
                RealtimeExtensions = new List<string>(DefaultExtensions);
        }

        /// <summary>
        /// Extensions that the version-17 step removes from the real-time list. The lookup ignores
        /// case, so "ZIP" and "zip" are both removed.
        /// </summary>
        internal static readonly HashSet<string> _prunedExts_v17 = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "cpl","ocx","drv","vbe","jse","wsf","wsh","one","chm","jar","nupkg","rtf",
          "zip","rar","7z","cab","tar","gz","iso" };

        /// <summary>
        /// Built again on every access from the machine-wide common application-data folder.
        /// FilePath and the .tmp and .bad names all derive from it.
        /// </summary>
        public static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRATELIN"); }
        }
        public static string FilePath
        {
            get { return Path.Combine(DataDir, "settings.json"); }
        }

        /// <summary>
        /// One lock shared by Load and Save across all instances in the process. Monitor locks are
        /// reentrant, so the Save that Load calls while holding it does not deadlock. The lock does
        /// not coordinate separate processes.
        /// </summary>
        private static readonly object _io = new object();

        /// <summary>
        /// Returns a usable object in every case. A missing, empty or unreadable file gives
        /// defaults, and a file that fails to deserialize is copied aside and replaced with
        /// defaults. A file that loads successfully is migrated, and it is written back only when
        /// its version changed.
        /// </summary>
        public static BrateLinSettings Load()
        {
            lock (_io)
            {
                byte[] bytes = null;
                // An I/O failure while reading returns defaults without writing anything, so a
                // file that is only locked for a moment is not overwritten.
                try
                {
                    if (File.Exists(FilePath)) bytes = File.ReadAllBytes(FilePath);
                }
                catch { return new BrateLinSettings(); }

                if (bytes == null || bytes.Length == 0) return new BrateLinSettings();
                try
                {
                    var ser = new DataContractJsonSerializer(typeof(BrateLinSettings));
                    using (var ms = new MemoryStream(bytes))
                    {
                        var s = (BrateLinSettings)ser.ReadObject(ms);
                        if (s != null)
                        {
                            // The version is captured before Migrate raises it, so the comparison
                            // below can tell whether any migration step ran.
                            int fromVer = s.Version;
                            s.Migrate();

                            if (s.Version != fromVer)
                            {
                                // A failed write is ignored. The migrated values are still
                                // returned, and migration repeats on the next Load.
                                try { s.Save(); } catch { }
                            }
                            return s;
                        }
                    }
                }
                catch
                {
                    var d = new BrateLinSettings();
                    // The unreadable file is kept beside as settings.json.bad before the defaults
                    // are written, so the user's exclusions and choices are not lost.
                    try { File.Copy(FilePath, FilePath + ".bad", true); } catch { }
                    try { d.Save(); } catch { }
                    return d;
                }
                // Reached when ReadObject returns null. Defaults are returned, and the file is not
                // touched.
                return new BrateLinSettings();
            }
        }

        /// <summary>
        /// Serializes this object and writes it to FilePath under the shared lock. Every failure is
        /// swallowed, so a caller cannot tell whether the write succeeded.
        /// </summary>
        public void Save()
        {
            lock (_io)
            {
                try
                {
                    Directory.CreateDirectory(DataDir);
                    // The JSON is produced in memory first, so a serialization error leaves the
                    // existing file untouched.
                    var ser = new DataContractJsonSerializer(typeof(BrateLinSettings));
                    byte[] newBytes;
                    using (var ms = new MemoryStream())
                    {
                        ser.WriteObject(ms, this);
                        newBytes = ms.ToArray();
                    }
                    try
                    {
                        if (File.Exists(FilePath))
                        {
                            // A read-only flag on the existing file is cleared before the write.
                            // Failures here are ignored, and the write is attempted anyway.
                            var a = File.GetAttributes(FilePath);
                            if ((a & FileAttributes.ReadOnly) != 0)
                                File.SetAttributes(FilePath, a & ~FileAttributes.ReadOnly);
                        }
                    }
                    catch { }

                    // The new content goes to a sibling .tmp file first. The real file then
                    // changes in one replace or move step, not through a partial write.
                    string tmp = FilePath + ".tmp";
                    File.WriteAllBytes(tmp, newBytes);
                    try
                    {
                        // File.Replace with no backup name swaps the temp file into place. Move is
                        // used when there is no file yet, because Replace needs an existing
                        // destination.
                        if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                        else File.Move(tmp, FilePath);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // If the replace or move is refused, the content is written directly over
                        // the file, and the leftover temp file is deleted.
                        try { File.WriteAllBytes(FilePath, newBytes); } catch { }
                        try { File.Delete(tmp); } catch { }
                    }
                    catch (IOException)
                    {
                        try { File.WriteAllBytes(FilePath, newBytes); } catch { }
                        try { File.Delete(tmp); } catch { }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Decides whether an on-demand scan should include a path. It returns true for an empty
        /// path, for "thorough" or null mode, for an empty list and for a file without an
        /// extension. "custom" uses OdIncludeExts, and any other mode uses SmartModeExtensions.
        /// Example: in smart mode "C:\a\report.PDF" gives "pdf", which matches, so the result is
        /// true.
        /// </summary>
        public bool OdShouldScanExtension(string path)
        {
            if (string.IsNullOrEmpty(path)) return true;
            string mode = (OdScanMode ?? "thorough").ToLowerInvariant();
            if (mode == "thorough") return true;           
            IList<string> list = mode == "custom" ? OdIncludeExts : SmartModeExtensions;
            if (list == null || list.Count == 0) return true;
            string ext = Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext)) return true;
            ext = ext.TrimStart('.').ToLowerInvariant();
            foreach (string e in list)
                if (string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Matches a path equal to an exclusion, or any path under it when the exclusion is treated
        /// as a folder. Trailing backslashes are trimmed and a backslash is added back, so
        /// "C:\Temp\" matches "C:\Temp\x.exe" but not "C:\Temporary\x.exe". Comparison ignores case
        /// and recognizes only backslash separators.
        /// </summary>
        public bool IsExcluded(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            foreach (var ex in Exclusions)
            {
                if (string.IsNullOrEmpty(ex)) continue;
                if (string.Equals(ex, path, StringComparison.OrdinalIgnoreCase)) return true;
                string folder = ex.TrimEnd('\\');
                if (path.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing when the path is already covered, including by a parent-folder exclusion.
        /// Otherwise it adds the path and saves the whole settings file at once.
        /// </summary>
        public void AddExclusion(string path)
        {
            if (IsExcluded(path)) return;
            Exclusions.Add(path);
            Save();
        }

        /// <summary>
        /// Builds the engine scan-configuration JSON by string concatenation, using either the
        /// real-time or the on-demand members. Timeouts and the extraction cap appear only when
        /// positive. Engine switches are written inverted as disable_* options, and pseudosig flags
        /// are copied unchanged.
        /// </summary>
        public string BuildScanConfig(bool realtime)
        {
            bool archives = realtime ? RealtimeScanArchives : OnDemandScanArchives;
            bool adware   = realtime ? AdwareScan        : OdAdwareScan;
            bool exe32    = realtime ? EngineExe32        : OdEngineExe32;
            bool exe64    = realtime ? EngineExe64        : OdEngineExe64;
            bool js       = realtime ? EngineJs           : OdEngineJs;
            bool dotnet   = realtime ? EngineDotNet       : OdEngineDotNet;
            bool pcode    = realtime ? EnginePcode        : OdEnginePcode;
            bool boot     = realtime ? EngineBoot         : OdEngineBoot;
            bool dotnetUp = realtime ? EngineDotNetUnpack : OdEngineDotNetUnpack;
            int  stream   = realtime ? StreamTimeoutSec   : OdStreamTimeoutSec;
            int  global   = realtime ? GlobalTimeoutSec   : OdGlobalTimeoutSec;
            int  extract  = realtime ? MaxExtractMB       : OdMaxExtractMB;
            bool lowMem   = realtime ? LowMemoryMode      : OdLowMemoryMode;
            bool psMz     = realtime ? PsBareExeSuspicious: OdPsBareExeSuspicious;
            bool psBad    = realtime ? PsEncArchiveBad    : OdPsEncArchiveBad;
            bool psBadName= realtime ? PsEncArchiveBadName: OdPsEncArchiveBadName;
            bool psDmg    = realtime ? PsDamagedExe       : OdPsDamagedExe;
            bool psMacros = realtime ? PsAutoOpenMacros   : OdPsAutoOpenMacros;
            bool psDocBad = realtime ? PsEncDocBad        : OdPsEncDocBad;
            bool psMail   = realtime ? PsMailItem         : OdPsMailItem;

            // All keys are fixed literals and every value is a number or true/false, so nothing
            // here needs JSON escaping.
            var sb = new System.Text.StringBuilder("{\"scan_config\":{");
            if (stream > 0) sb.Append("\"stream_timeout\":").Append(stream).Append(',');
            if (global > 0) sb.Append("\"global_timeout\":").Append(global).Append(',');
            // MB is converted to bytes in long arithmetic, so large caps do not overflow int. For
            // example, 200 gives 209715200.
            if (extract > 0) sb.Append("\"max_extract_size\":").Append(extract * 1024L * 1024L).Append(',');
            // This key is always written, so the optional entries above can each end with a comma
            // without leaving one dangling.
            sb.Append("\"aggressive_memory_control\":").Append(lowMem ? "true" : "false").Append(',');
            sb.Append("\"options\":{");
            sb.Append("\"disable_unpacking\":").Append(archives ? "false" : "true");
            sb.Append(",\"disable_adware_scan\":").Append(adware ? "false" : "true");
            sb.Append(",\"disable_exe32_simulation\":").Append(exe32 ? "false" : "true");
            sb.Append(",\"disable_exe64_simulation\":").Append(exe64 ? "false" : "true");
            sb.Append(",\"disable_js_simulation\":").Append(js ? "false" : "true");
            sb.Append(",\"disable_dotnet_general_simulation\":").Append(dotnet ? "false" : "true");
            sb.Append(",\"disable_pcode_simulation\":").Append(pcode ? "false" : "true");
            sb.Append(",\"disable_boot_simulation\":").Append(boot ? "false" : "true");
            sb.Append(",\"disable_dotnet_unpacking_simulation\":").Append(dotnetUp ? "false" : "true");
            sb.Append('}');
            sb.Append(",\"pseudosigs\":{");
            sb.Append("\"mz_is_suspicious\":").Append(psMz ? "true" : "false");
            sb.Append(",\"enc_archive_bad\":").Append(psBad ? "true" : "false");
            sb.Append(",\"enc_archive_bad_name\":").Append(psBadName ? "true" : "false");
            sb.Append(",\"damaged_mz\":").Append(psDmg ? "true" : "false");
            sb.Append(",\"autoopen_macros\":").Append(psMacros ? "true" : "false");
            sb.Append(",\"EncDocIsBad\":").Append(psDocBad ? "true" : "false");
            sb.Append(",\"as_mail_item\":").Append(psMail ? "true" : "false");
            sb.Append('}');
            sb.Append("}}");
            return sb.ToString();
        }

        /// <summary>
        /// Ignores every instance setting. It returns null when heuristics are off, and otherwise a
        /// fixed JSON string that forces JS simulation and three pseudosigs.
        /// </summary>
        public string BuildAmsiScanConfig(bool heuristics)
        {
            if (!heuristics) return null;
            return "{\"scan_config\":{\"options\":{\"force_js_simulation\":true},\"pseudosigs\":{\"autoopen_macros\":true,\"mz_is_suspicious\":true,\"damaged_mz\":true}}}";
        }

        /// <summary>
        /// Real-time extension filter. Mode "all" (exact, case-sensitive) accepts everything. A
        /// path without an extension is rejected, unlike the on-demand check, which accepts it.
        /// Example: "x.EXE" gives "exe", which is in the default list, so the path is allowed.
        /// </summary>
        public bool ExtensionAllowed(string path)
        {
            if (RealtimeScanMode == "all") return true;
            string ext = Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext)) return false;
            ext = ext.TrimStart('.').ToLowerInvariant();
            return RealtimeExtensions.Contains(ext);
        }
    }
}
