/*
 * Checks three engine-side rules through their static entry points: licence keys are rejected with
 * distinct messages, old settings files are migrated and written back, and raw threat names are
 * mapped to a display name and a category. The class joins the "dns" collection, so it runs
 * serially with the other tests there and shares their dnsmasq fixture.
 */
using System;
using System.IO;
using BrateLin.Engine;
using Xunit;

namespace Security.Tests
{
    [Collection("dns")]
    public class EngineRulesTests
    {
        [Fact]
        public void Licence_refuses_an_empty_a_malformed_and_a_tampered_key()
        {
            Assert.Equal("Empty key", LicenseManager.ApplyKey("  "));
            Assert.Equal("Invalid or tampered key", LicenseManager.ApplyKey("not-a-key"));
            // Right shape, but its signature bytes do not match its payload.
            Assert.Equal("Invalid or tampered key", LicenseManager.ApplyKey("ABCD-EFGH-IJKL-MNOP"));
            // A key one character away from the one above also decodes to null.
            Assert.Null(LicenseKey.Decode("ABCD-EFGH-IJKL-MNOQ"));
        }

        [Fact]
        public void Old_settings_are_migrated_and_saved_with_the_rescue_defaults()
        {
            // Uses the real data folder, not a temporary one, and overwrites any settings.json it
            // holds.
            Directory.CreateDirectory(BrateLinSettings.DataDir);
            string path = Path.Combine(BrateLinSettings.DataDir, "settings.json");
            // A version-39 file holding only exclusions, so Load has to supply the rescue fields
            // and keep the exclusion.
            File.WriteAllText(path, "{\"version\":39,\"exclusions\":[\"/keep/me\"]}");
            var s = BrateLinSettings.Load();
            Assert.Equal(1024, s.RescueMaxMB);
            Assert.Equal("process,memory,registry,drivers,files", s.RescueTargets);
            Assert.Contains("/keep/me", s.Exclusions);
            Assert.True(s.Version > 39);
            // Checks the file on disk as well, which proves that Load saved the migrated settings
            // back.
            Assert.Contains("\"rescue_max_mb\":1024", File.ReadAllText(path));
        }

        [Fact]
        public void Threat_names_are_normalised_to_a_display_name_and_category()
        {
            var e = ThreatNameNormalizer.Normalize("EICAR-Test-File");
            Assert.Equal("Test.EICAR", e.DisplayName);
            Assert.Equal("Test", e.Category);
            var t = ThreatNameNormalizer.Normalize("Trojan.Win32.Agent.abcdef123456");
            Assert.Equal("Trojan", t.Category);
            Assert.StartsWith("Win.Trojan", t.DisplayName);
            // An empty name falls back to "Unknown".
            Assert.Equal("Unknown", ThreatNameNormalizer.Normalize("").DisplayName);
        }
    }
}
