/*
 * Turns a vendor detection name into a display name made of platform, optional category, family
 * and optional variant, and also gives a category label. Normalize first checks whole-name
 * overrides and strips at most one known prefix, which may hint a category. It then splits the
 * rest on dots and colons, looks up platform and category tokens in fixed tables, and picks the
 * family and variant from the tokens that are left. The tables are never changed after
 * initialization, and every lookup ignores case.
 */
namespace BrateLin.Engine
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    public static class ThreatNameNormalizer
    {
        /// <summary>
        /// Raw holds the caller's string as passed, or an empty string for null, while DisplayName
        /// and Category are the derived values.
        /// </summary>
        public struct Result
        {
            public string DisplayName;
            public string Category;
            public string Raw;
        }

        /// <summary>
        /// Only the first matching prefix is stripped, and an empty category strips it without
        /// setting a hint.
        /// </summary>
        private static readonly (string Prefix, string Category)[] _prefixes = new[]
        {
            ("not-a-virus:", "PUA"),
            ("HEUR:",        "Heuristic"),
            ("UDS:",         "Heuristic"),
            ("HEURISTIC:",   "Heuristic"),
            ("Heur.",        "Heuristic"),
            ("Heur:",        "Heuristic"),
            ("Suspected.",   ""),
            ("Suspicious.",  ""),
        };

        /// <summary>
        /// Maps a token to a platform label; the first token found here, scanning left to right,
        /// sets the platform.
        /// </summary>
        private static readonly Dictionary<string, string> _platforms = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["win32"]      = "Win",   ["win64"]    = "Win",   ["w32"]      = "Win",   ["w64"]    = "Win",  ["win"] = "Win",
            ["linux"]      = "Linux", ["linux32"]  = "Linux", ["linux64"]  = "Linux", ["elf"]    = "Linux",
            ["android"]    = "Android", ["androidos"] = "Android", ["apk"] = "Android",
            ["osx"]        = "macOS", ["macos"]    = "macOS", ["mach-o"]  = "macOS",
            ["ios"]        = "iOS",
            ["js"]         = "Script", ["vbs"]    = "Script",  ["ps"]      = "Script", ["powershell"] = "Script",
            ["python"]     = "Script", ["perl"]   = "Script",  ["ruby"]    = "Script", ["bash"] = "Script", ["bat"] = "Script",
            ["cmd"]        = "Script", ["sh"]      = "Script", ["wsf"]    = "Script",
            ["pdf"]        = "PDF",
            ["html"]       = "Web",    ["htm"]     = "Web",    ["php"]    = "Web", ["aspx"] = "Web",
            ["office"]     = "Office", ["doc"]     = "Office", ["docm"]   = "Office", ["xls"]  = "Office", ["xlsm"] = "Office",
            ["ppt"]        = "Office", ["pptm"]    = "Office", ["rtf"]    = "Office", ["macro"] = "Office", ["ole"] = "Office",
            ["java"]       = "Java",   ["class"]   = "Java",   ["jar"]    = "Java",
            ["msil"]       = "Win",    ["dotnet"]   = "Win",   [".net"]   = "Win"
        };

        /// <summary>
        /// Maps a token to a category label, and the first matching token in name order wins;
        /// tokens found in this table or the platform table are never taken as family or variant.
        /// </summary>
        private static readonly Dictionary<string, string> _categories = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["ransom"]      = "Ransomware", ["ransomware"]  = "Ransomware", ["crypto"]     = "Ransomware",
            ["trojan"]      = "Trojan",     ["troj"]        = "Trojan",
            ["backdoor"]    = "Backdoor",   ["rat"]         = "Backdoor",
            ["worm"]        = "Worm",       ["autorun-worm"]= "Worm",
            ["virus"]       = "Virus",      ["fileinfector"]= "Virus",      ["file-infector"] = "Virus",
            ["rootkit"]     = "Rootkit",    ["bootkit"]     = "Rootkit",
            ["spyware"]     = "Spyware",    ["stealer"]     = "Spyware",    ["infostealer"]    = "Spyware",
            ["keylogger"]   = "Spyware",    ["banker"]      = "Spyware",
            ["adware"]      = "Adware",
            ["pua"]         = "PUA",        ["pup"]         = "PUA",        ["riskware"]     = "PUA", ["riskt"] = "PUA",
            ["dropper"]     = "Dropper",    ["downloader"]  = "Downloader", ["injector"]    = "Dropper",
            ["exploit"]     = "Exploit",    ["cve"]         = "Exploit",
            ["heur"]        = "Heuristic",  ["heuristic"]   = "Heuristic",  ["generic"]       = "Generic",
            ["behaveslike"] = "Heuristic",
            ["hacktool"]    = "HackTool",   ["tool"]        = "HackTool",    ["dualuse"]     = "HackTool",
            ["packed"]      = "Packed",     ["obfuscated"]  = "Packed",      ["cryptor"]     = "Packed",
            ["test"]        = "Test",       ["eicar"]       = "Test"
        };

        /// <summary>
        /// Matched against the whole trimmed name before any splitting, and a hit returns that
        /// entry unchanged apart from Raw.
        /// </summary>
        private static readonly Dictionary<string, Result> _overrides = new Dictionary<string, Result>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["EICAR-Test-File"]    = new Result { DisplayName = "Test.EICAR",       Category = "Test" },
            ["EICAR"]              = new Result { DisplayName = "Test.EICAR",       Category = "Test" },
            ["BehavesLike"]        = new Result { DisplayName = "Win.Heuristic.Generic", Category = "Heuristic" },
            ["SuspectFile"]        = new Result { DisplayName = "Win.Suspicious",   Category = "Heuristic" },
            ["Suspicous"]          = new Result { DisplayName = "Win.Suspicious",   Category = "Heuristic" },
        };

        /// <summary>
        /// Tokens of nine or more lowercase hex digits, or of sixteen or more letters, digits, '+'
        /// or '/', are never chosen as family or variant; uppercase hex shorter than sixteen
        /// characters does not match.
        /// </summary>
        private static readonly Regex _junkVariant = new Regex(@"^[a-f0-9]{9,}$|^[A-Za-z0-9+/]{16,}$", RegexOptions.Compiled);

        public static Result Normalize(string raw)
        {
            var r = new Result { Raw = raw ?? "", DisplayName = "Unknown", Category = "Generic" };
            if (string.IsNullOrWhiteSpace(raw)) return r;

            string t = raw.Trim();
            // ov is a copy of the struct, so setting Raw leaves the table entry unchanged.
            if (_overrides.TryGetValue(t, out Result ov)) { ov.Raw = raw; return ov; }

            string catHint = null;
            foreach (var (pre, cat) in _prefixes)
            {
                if (t.StartsWith(pre, System.StringComparison.OrdinalIgnoreCase))
                {
                    t = t.Substring(pre.Length);
                    if (string.IsNullOrEmpty(cat)) break;
                    catHint = cat;
                    break;
                }
            }

            t = t.Trim().TrimStart('.', ':', ' ');
            var toks = t.Split(new[] { '.', ':' }, System.StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            // A name that is only a prefix or separators, such as "HEUR:", ends here as
            // Win.Suspicious.
            if (toks.Count == 0) { r.DisplayName = "Win.Suspicious"; r.Category = "Heuristic"; return r; }

            // With no platform token the platform defaults to Win and platIdx stays -1.
            string plat = "Win";
            int platIdx = -1;
            for (int i = 0; i < toks.Count; i++)
                if (_platforms.TryGetValue(toks[i], out string p)) { plat = p; platIdx = i; break; }

            string category = "Generic";
            int catIdx = -1;
            for (int i = 0; i < toks.Count; i++)
                if (_categories.TryGetValue(toks[i], out string c)) { category = c; catIdx = i; break; }

            // A PUA prefix overrides any category token, while a heuristic prefix only fills in
            // when no category token was found. For example, "HEUR:Win32.Agent" gets Category
            // Heuristic but the display name Win.Agent, because the display shows a category only
            // for a real category token.
            if (catHint == "PUA")      category = "PUA";
            else if (catHint == "Heuristic" && category == "Generic") category = "Heuristic";

            string family = null;
            // The family is searched for first after whichever of the category and platform tokens
            // comes later, then from the start. In "Trojan.Win32.Zbot.abc" the category is at 0
            // and the platform at 1, so the search starts at index 2 and finds Zbot.
            int afterType = System.Math.Max(catIdx + 1, platIdx + 1);
            for (int i = afterType; i < toks.Count; i++)
                if (!_platforms.ContainsKey(toks[i]) && !_categories.ContainsKey(toks[i]) && !_junkVariant.IsMatch(toks[i]))
                { family = TitleCase(toks[i]); break; }
            if (family == null)
                for (int i = 0; i < afterType; i++)
                    if (!_platforms.ContainsKey(toks[i]) && !_categories.ContainsKey(toks[i]) && !_junkVariant.IsMatch(toks[i]))
                    { family = TitleCase(toks[i]); break; }
            // In "HEUR:Trojan.Win32.Generic", Generic is itself a category token, so no family is
            // found and it falls back to Generic, giving Win.Trojan.Generic with Category Trojan.
            if (family == null) family = "Generic";

            string variant = null;
            // The variant search starts one past afterType and skips the family and any token over
            // 12 characters. In the Zbot example it reaches "abc", which stays lowercase because
            // it has three characters, giving Win.Trojan.Zbot.abc.
            for (int i = System.Math.Max(afterType, 0) + 1; i < toks.Count; i++)
            {
                var tk = toks[i];
                if (_platforms.ContainsKey(tk) || _categories.ContainsKey(tk) || _junkVariant.IsMatch(tk)) continue;
                if (tk.Equals(family, System.StringComparison.OrdinalIgnoreCase)) continue;
                if (tk.Length > 12) continue;
                variant = tk.Length <= 3 ? tk.ToLowerInvariant() : TitleCase(tk);
                break;
            }

            var sb = new StringBuilder();
            sb.Append(plat).Append('.');
            if (catHint == "PUA")
                sb.Append("PUA.");
            else if (catIdx >= 0 && category != "Generic")
                sb.Append(category).Append('.');
            sb.Append(family);
            if (!string.IsNullOrEmpty(variant)) sb.Append('.').Append(variant);

            r.DisplayName = sb.ToString();
            r.Category = category;
            return r;
        }

        /// <summary>
        /// Names of up to three characters become all uppercase, as "abc" to ABC, while longer ones
        /// get a single capital, as "ZBOT" to Zbot.
        /// </summary>
        private static string TitleCase(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            if (s.Length <= 3) return s.ToUpperInvariant();
            return char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant();
        }
    }
}
