using System;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BrateLin.Engine
{
    public static class LicenseManager
    {
        private const string HMAC_SECRET = "<HMAC_SECRET_PLACEHOLDER>";
        internal static string HmacSecret { get { return HMAC_SECRET; } }
        // Length of the auto-issued trial window for a first-run / fresh install.
        private const int TRIAL_DAYS = 7;
        private const int GRACE_DAYS = 3;
        private const string HKLM_KEY = @"SOFTWARE\MisaTro\AntiMalware";
        private const string FIRST_RUN = "FirstRunUtc";   // REG_SZ ISO-8601 UTC, written once per machine
        // Registry anchor that stores the latest UTC this machine has witnessed.
        // It lives under HKLM, not under the data dir, so it survives a wipe of
        // license.json.
        private const string LAST_KNOWN = "LastKnownUtc"; // REG_SZ ISO-8601 UTC, monotonically non-decreasing
        // Machine fingerprint stamped next to FirstRunUtc when the first-run anchor is created.
        private const string FP_STAMP = "TrialFingerprint";
        private static LicenseTier? _tierCache = null; // invalidated on tier change.
        private static readonly object _tierGate = new object();
        private const string GRANDFATHERED_TIER = "GrandfatheredTier";
        /// <summary>True when missing or expired.</summary>
        public static bool IsExpired(LicenseInfo info)
        {
            return info == null || info.Status == Status.Expired;
        }

        public enum Status { Trial, Licensed, Grace, Expired }

        public sealed class LicenseInfo
        {
            public Status Status;
            public string Kind;
            public DateTime ExpiresUtc;
            public int DaysRemaining;
            public string Id;
            public string Fingerprint;
            public string LastError;

            // Tier: byte + display name. Stamped at Load(); ResolveTier()
            // is the single source of truth.
            public LicenseTier Tier;
            public string TierName;
        }

        [System.Serializable]
        private class License
        {
            public string Id;
            public string Kind;
            public DateTime IssuedUtc;
            public DateTime ExpiresUtc;
            public string Fingerprint;
            public string Sig;

            // Tier: byte, optional so legacy license.json files (no `tier`
            // key) still parse. 0 = Free / unspecified → ResolveTier will infer
            // from installer stamp / registry / grandfather marker.
            public byte Tier;
        }

        public static LicenseInfo Load()
        {
            try
            {
                // Anchor every Load() — this also bootstraps a clock anchor for
                // first-run installs. The anchor only ever moves FORWARD.
                UpdateLastKnownUtc();

                var lic = ReadLicense();
                if (lic == null)
                {
                    // First-run / fresh-install path. Issue a trial window
                    // beginning at the first-run time stored under
                    // HKLM\SOFTWARE\MisaTro\AntiMalware\FirstRunUtc, so wiping
                    // the data dir does not reset the baseline.
                    lic = IssueAutoTrial();
                    WriteLicense(lic);
                }

                // The license is bound to THIS machine (BIOS UUID, board serial,
                // MachineGuid); a license copied elsewhere reports Expired.
                if (!VerifyFingerprint(lic))
                    return new LicenseInfo
                    {
                        Status = Status.Expired,
                        LastError = "Machine fingerprint mismatch",
                        Kind = lic.Kind,
                        ExpiresUtc = lic.ExpiresUtc,
                        Id = lic.Id,
                    };

                if (ClockRolledBack())
                    return new LicenseInfo
                    {
                        Status = Status.Expired,
                        LastError = "System clock rolled back",
                        Kind = lic.Kind,
                        ExpiresUtc = lic.ExpiresUtc,
                        Id = lic.Id,
                    };

                var now = DateTime.UtcNow;
                // Ceil so the remaining-days count does not drop early on sub-day drift.
                int days = (int)Math.Ceiling((lic.ExpiresUtc - now).TotalDays);
                // Past the expiry the product stays usable for GRACE_DAYS
                // (Grace status); after that it is Expired.
                Status st;
                if (now <= lic.ExpiresUtc)
                    st = lic.Kind == "licensed" ? Status.Licensed : Status.Trial;
                else if (now <= lic.ExpiresUtc.AddDays(GRACE_DAYS))
                    st = Status.Grace;
                else
                    st = Status.Expired;

                // Stamp Tier on every Load().
                var tier = ResolveTier(lic);
                return new LicenseInfo
                {
                    Status = st,
                    Kind = lic.Kind,
                    ExpiresUtc = lic.ExpiresUtc,
                    DaysRemaining = days,
                    Id = lic.Id,
                    Fingerprint = lic.Fingerprint,
                    Tier = tier,
                    TierName = LicenseTierMap.DisplayName(tier),
                };
            }
            catch (Exception ex)
            {
                return new LicenseInfo { Status = Status.Expired, LastError = ex.Message };
            }
        }

        public static bool RealtimeAllowed(LicenseInfo info)
        {
            return info != null && info.Status != Status.Expired;
        }

        public static bool UpdatesAllowed(LicenseInfo info)
        {
            return info != null && info.Status != Status.Expired;
        }

        public static bool ScanAllowed(LicenseInfo info)
        {
            return info != null && info.Status != Status.Expired;
        }

        /// <summary>
        /// Apply a signed activation key (base32 text from the activation dialog).
        /// Returns empty string on success or an error message.
        /// </summary>
        public static string ApplyKey(string keyText)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(keyText)) return "Empty key";
                var pay = LicenseKey.Decode(keyText.Trim());
                if (pay == null) return "Invalid or tampered key";
                if (pay.ExpiresUtc < DateTime.UtcNow) return "Key already expired";

                // Read the existing license BEFORE we overwrite it so a tier
                // change can be detected for the tier-change banner.
                var prevLic = ReadLicense();
                LicenseTier prevTier = (LicenseTier)(prevLic == null ? 0 : prevLic.Tier);
                var newTier = pay.Tier;

                var lic = new License
                {
                    Id = pay.Id,
                    Kind = "licensed",
                    IssuedUtc = DateTime.UtcNow,
                    ExpiresUtc = pay.ExpiresUtc,
                    Fingerprint = MachineFingerprint(),
                    Tier = (byte)pay.Tier,
                };
                lic.Sig = Sign(lic);
                WriteLicense(lic);

                // Persist the key as a DPAPI-protected blob. Best-effort —
                // failures here must never surface as a license-activation
                // failure (license is already on disk by this point).
                try
                {
                    var rv = System.Text.Encoding.UTF8.GetBytes(keyText.Trim());
                    var bin = System.Security.Cryptography.ProtectedData.Protect(
                        rv,
                        System.Text.Encoding.ASCII.GetBytes("MisaTro.RansomVault.v1"),
                        System.Security.Cryptography.DataProtectionScope.LocalMachine);
                    var path = Path.Combine(BrateLinSettings.DataDir, "lic-secret.bin");
                    System.IO.File.WriteAllBytes(path, bin);
                }
                catch { }

                // Write a tier-change marker so the license page can show the
                // change on next open; this also invalidates the in-process
                // tier cache so the new tier takes immediate effect.
                if (prevTier != newTier)
                    WriteTierChangeMarker(prevTier, newTier);

                return "";
            }
            catch (Exception ex)
            {
                return "Apply failed: " + ex.Message;
            }
        }

        public static string MachineFingerprint()
        {
            // sha256(SMBIOS.uuid + "|" + board.serial + "|" + MachineGuid), first 32 hex chars.
            try
            {
                string uuid   = WmiScalar("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
                string serial = WmiScalar("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
                string mid    = "";
                try
                {
                    var bk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    using (var cs = bk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        mid = (cs?.GetValue("MachineGuid") as string) ?? "";
                }
                catch { }
                var raw = uuid + "|" + serial + "|" + mid;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(raw));
                    return ToHex(bytes).Substring(0, 32);
                }
            }
            catch
            {
                return "00000000000000000000000000000000";
            }
        }

        private static string WmiScalar(string q, string col)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(q))
                    foreach (ManagementObject o in s.Get())
                        return ((o[col] ?? "").ToString() ?? "").Trim();
            }
            catch { }
            return "";
        }

        private static void UpdateLastKnownUtc()
        {
            // Monotonic wall-clock anchor: written only when now > lkg, so it
            // only ever moves FORWARD from a known-good baseline.
            var now = DateTime.UtcNow;
            var lkg = ReadLkg();
            if (now > lkg) WriteLkg(now);
        }

        private static bool ClockRolledBack()
        {
            var now = DateTime.UtcNow;
            var lkg = ReadLkg();
            // Allow generous skew (24 h) so a hiccup doesn't brick the product
            // — only a rollback of more than a day is caught. The
            // LAST_KNOWN anchor never auto-decays.
            return lkg > now.AddHours(24);
        }

        private static DateTime ReadLkg()
        {
            try
            {
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(HKLM_KEY))
                {
                    var s = k?.GetValue(LAST_KNOWN) as string;
                    if (!string.IsNullOrEmpty(s) &&
                        DateTime.TryParse(s, null, DateTimeStyles.RoundtripKind, out var t))
                        return t;
                }
            }
            catch { }
            return DateTime.MinValue; // first-ever witness — no anchor yet
        }

        private static void WriteLkg(DateTime utc)
        {
            try
            {
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .CreateSubKey(HKLM_KEY))
                    k?.SetValue(LAST_KNOWN, utc.ToString("o"));
            }
            catch { }
        }

        private static DateTime GetOrCreateFirstRunUtc()
        {
            try
            {
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .CreateSubKey(HKLM_KEY))
                {
                    var s = k?.GetValue(FIRST_RUN) as string;
                    if (!string.IsNullOrEmpty(s) &&
                        DateTime.TryParse(s, null, DateTimeStyles.RoundtripKind, out var t))
                        return t;
                    var now = DateTime.UtcNow;
                    k?.SetValue(FIRST_RUN, now.ToString("o"));
                    k?.SetValue(FP_STAMP, MachineFingerprint());
                    return now;
                }
            }
            catch
            {
                return DateTime.UtcNow; // registry unavailable — best effort
            }
        }

        private static License IssueAutoTrial()
        {
            var first = GetOrCreateFirstRunUtc();
            var lic = new License
            {
                Id = "TRIAL-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant(),
                Kind = "trial",
                IssuedUtc = first,
                ExpiresUtc = first.AddDays(TRIAL_DAYS),
                Fingerprint = MachineFingerprint(),
            };
            lic.Sig = Sign(lic);
            return lic;
        }

        // -------- Tier resolution -----------------------------
        // Single source of truth for "what tier is this install?".
        // Order:
        //  1. license.json tier
        //  2. tier.stamp (installer override)
        //  3. GrandfatheredTier REG_SZ (one-time migration marker)
        //  4. FirstRunUtc reg present → grandfather as TotalSecurity so legacy
        //     installs don't lose their features
        //  5. Free
        private static LicenseTier ResolveTier(License lic)
        {
            lock (_tierGate)
            {
                if (_tierCache.HasValue) return _tierCache.Value;

                LicenseTier t;
                if (lic != null && lic.Tier > 0)
                {
                    t = (LicenseTier)lic.Tier;
                }
                else if (TryReadInstallerStamp(out t))
                {
                    // Installer set it.
                }
                else if (TryReadGrandfatherRecord(out t))
                {
                    // One-time migration marker.
                }
                else if (LooksLikeLegacyInstall())
                {
                    // Install with no tier infrastructure → grandfather so the
                    // user keeps every feature they had before.
                    t = LicenseTier.TotalSecurity;
                    WriteGrandfatherRecord(t);
                }
                else
                {
                    t = LicenseTier.Free;
                }

                _tierCache = t;
                return t;
            }
        }

        /// <summary>Drop the cached tier; next ResolveTier() re-reads on-disk state.
        /// Called after a tier swap so the new feature set takes effect
        /// immediately without restart.</summary>
        public static void InvalidateTierCache()
        {
            lock (_tierGate) _tierCache = null;
        }

        public static bool HasFeature(FeatureId f)
        {
            try
            {
                var info = Load();
                if (info == null || info.Status == Status.Expired) return false;
                return LicenseTierMap.Has(info.Tier, f);
            }
            catch { return false; }
        }

        /// <summary>Convenience: returns the current resolved tier without surfacing
        /// failures (defaults to Free on read error).</summary>
        public static LicenseTier CurrentTier()
        {
            try { return Load().Tier; }
            catch { return LicenseTier.Free; }
        }

        private static string InstallerStampPath => Path.Combine(BrateLinSettings.DataDir, "tier.stamp");

        private static bool TryReadInstallerStamp(out LicenseTier t)
        {
            t = LicenseTier.Free;
            try
            {
                if (!File.Exists(InstallerStampPath)) return false;
                var raw = File.ReadAllText(InstallerStampPath).Trim();
                if (string.IsNullOrEmpty(raw)) return false;
                t = LicenseTierMap.ParseTier(raw);
                return t != 0;
            }
            catch { return false; }
        }

        private static bool LooksLikeLegacyInstall()
        {
            // Older installs have FirstRunUtc but no tier infrastructure.
            // If we ALREADY have FirstRunUtc, this is an upgrade path, not a
            // fresh-install path.
            try
            {
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(HKLM_KEY))
                {
                    if (k == null) return false;
                    var v = k.GetValue(FIRST_RUN) as string;
                    return !string.IsNullOrEmpty(v);
                }
            }
            catch { return false; }
        }

        private static bool TryReadGrandfatherRecord(out LicenseTier t)
        {
            t = LicenseTier.Free;
            try
            {
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(HKLM_KEY))
                {
                    if (k == null) return false;
                    var s = k.GetValue(GRANDFATHERED_TIER) as string;
                    if (string.IsNullOrEmpty(s)) return false;
                    t = LicenseTierMap.ParseTier(s);
                    return t != 0;
                }
            }
            catch { return false; }
        }

        private static void WriteGrandfatherRecord(LicenseTier t)
        {
            try
            {
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .CreateSubKey(HKLM_KEY))
                {
                    if (k != null)
                        k.SetValue(GRANDFATHERED_TIER, t.ToString(), RegistryValueKind.String);
                }
            }
            catch { }
        }

        // Tier-change banner marker: written by ApplyKey when the new tier
        // differs from the prior tier, read by PeekTierChange and cleared by
        // AckTierChange. Format:
        //   {"fromTier":1,"toTier":3,"fromName":"...","toName":"...","whenUtc":"..."}
        private static string TierChangeMarkerPath =>
            Path.Combine(BrateLinSettings.DataDir, "tier-change.marker");

        private static void WriteTierChangeMarker(LicenseTier from, LicenseTier to)
        {
            try
            {
                var payload = "{\"fromTier\":" + (byte)from
                    + ",\"toTier\":"   + (byte)to
                    + ",\"fromName\":\"" + LicenseTierMap.DisplayName(from).Replace("\"", "\\\"") + "\""
                    + ",\"toName\":\""   + LicenseTierMap.DisplayName(to).Replace("\"", "\\\"") + "\""
                    + ",\"whenUtc\":\"" + DateTime.UtcNow.ToString("o") + "\"}";
                File.WriteAllText(TierChangeMarkerPath, payload);
                InvalidateTierCache();
            }
            catch { }
        }

        public static string PeekTierChange()
        {
            try { return File.Exists(TierChangeMarkerPath) ? File.ReadAllText(TierChangeMarkerPath) : ""; }
            catch { return ""; }
        }

        public static void AckTierChange()
        {
            try { if (File.Exists(TierChangeMarkerPath)) File.Delete(TierChangeMarkerPath); }
            catch { }
        }

        // -------- license file IO ---------------------------------------

        private static string LicensePath
        {
            get { return Path.Combine(BrateLinSettings.DataDir, "license.json"); }
        }

        private static License ReadLicense()
        {
            try
            {
                var p = LicensePath;
                if (!File.Exists(p)) return null;
                var txt = File.ReadAllText(p);
                var lic = new License
                {
                    Id = JsonPick(txt, "id"),
                    Kind = JsonPick(txt, "kind"),
                    IssuedUtc = ParseUtc(JsonPick(txt, "issuedUtc")),
                    ExpiresUtc = ParseUtc(JsonPick(txt, "expiresUtc")),
                    Fingerprint = JsonPick(txt, "fingerprint"),
                    Sig = JsonPick(txt, "sig"),
                };
                var rawTier = JsonPick(txt, "tier");
                if (!string.IsNullOrEmpty(rawTier))
                {
                    byte tv;
                    if (byte.TryParse(rawTier, out tv)) lic.Tier = tv;
                }
                // Backward-compat verify. The signature is computed over a
                // message that includes the tier byte. Older license files
                // don't have a `tier` key, so we accept either the new
                // (tier-bound) signature OR an old (no-tier) signature.
                if (string.IsNullOrEmpty(lic.Sig))
                    return null;
                if (Sign(lic) != lic.Sig)
                {
                    var stripped = new License
                    {
                        Id = lic.Id, Kind = lic.Kind, IssuedUtc = lic.IssuedUtc,
                        ExpiresUtc = lic.ExpiresUtc, Fingerprint = lic.Fingerprint,
                        Tier = 0,
                    };
                    if (SignLegacy(stripped) != lic.Sig)
                        return null;
                    // Legacy license — clear Tier so ResolveTier falls through.
                    lic.Tier = 0;
                }
                return lic;
            }
            catch
            {
                return null;
            }
        }

        private static void WriteLicense(License lic)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LicensePath));
                var sb = new StringBuilder();
                sb.Append('{');
                sb.Append("\"id\":").Append(J(lic.Id)).Append(',');
                sb.Append("\"kind\":").Append(J(lic.Kind)).Append(',');
                sb.Append("\"issuedUtc\":").Append(J(lic.IssuedUtc.ToString("o"))).Append(',');
                sb.Append("\"expiresUtc\":").Append(J(lic.ExpiresUtc.ToString("o"))).Append(',');
                sb.Append("\"fingerprint\":").Append(J(lic.Fingerprint)).Append(',');
                // Tier is persisted into license.json so the seal pins the tier
                // and a swapped-tier file fails HMAC verify. Always written,
                // even when 0, so the binding stays explicit.
                sb.Append("\"tier\":").Append(lic.Tier).Append(',');
                sb.Append("\"sig\":").Append(J(lic.Sig));
                sb.Append('}');
                File.WriteAllText(LicensePath, sb.ToString());
            }
            catch { }
        }

        private static string Sign(License lic)
        {
            // Message binds Id|Kind|Issued|Expiry|FP|T{tier}
            // so any tier swap breaks the seal. Old licenses without
            // a `tier` field fall through to SignLegacy in ReadLicense.
            var msg = lic.Id + "|" + lic.Kind + "|" + lic.IssuedUtc.ToString("o") + "|" +
                      lic.ExpiresUtc.ToString("o") + "|" + lic.Fingerprint + "|T" + lic.Tier;
            return HmacHex(msg);
        }

        // Backward-compat HMAC for licenses written without a `tier` field.
        // ReadLicense accepts either Sign() or SignLegacy()
        // so an in-place upgrade does not invalidate every existing license.
        private static string SignLegacy(License lic)
        {
            var msg = lic.Id + "|" + lic.Kind + "|" + lic.IssuedUtc.ToString("o") + "|" +
                      lic.ExpiresUtc.ToString("o") + "|" + lic.Fingerprint;
            return HmacHex(msg);
        }

        internal static string HmacHex(string message)
        {
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(HMAC_SECRET)))
            {
                var raw = Encoding.UTF8.GetBytes(message);
                return ToHex(h.ComputeHash(raw));
            }
        }

        private static bool VerifyFingerprint(License lic)
        {
            if (string.IsNullOrEmpty(lic.Fingerprint)) return false;
            return string.Equals(lic.Fingerprint, MachineFingerprint(), StringComparison.OrdinalIgnoreCase);
        }

        private static string ToHex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            for (int i = 0; i < b.Length; i++) sb.Append(b[i].ToString("x2"));
            return sb.ToString();
        }

        private static string J(string s)
        {
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static DateTime ParseUtc(string s)
        {
            DateTime t;
            if (DateTime.TryParse(s, null, DateTimeStyles.RoundtripKind, out t))
                return t.ToUniversalTime();
            return DateTime.MinValue;
        }

        private static string JsonPick(string json, string key)
        {
            // A tiny flat-JSON reader to avoid pulling a serializer dependency
            // into the manager. license.json is under our control.
            var needle = "\"" + key + "\"";
            int i = json.IndexOf(needle, StringComparison.Ordinal);
            if (i < 0) return "";
            i = json.IndexOf(':', i) + 1;
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t')) i++;
            if (i >= json.Length) return "";
            if (json[i] != '"')
            {
                int end = i;
                while (end < json.Length && json[end] != ',' && json[end] != '}') end++;
                return json.Substring(i, end - i).Trim();
            }
            int j = json.IndexOf('"', i + 1);
            if (j < 0) return "";
            return json.Substring(i + 1, j - i - 1).Replace("\\\"", "\"").Replace("\\\\", "\\");
        }
    }
}
