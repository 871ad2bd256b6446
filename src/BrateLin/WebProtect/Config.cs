/*
 * Reads a hand-editable JSON settings file by plain string scanning rather than a JSON parser.
 * Load starts from the field defaults and returns them untouched when the file is missing. It then
 * fills each scalar setting from the first occurrence of its quoted key anywhere in the text.
 * Finally it finds the "categories" object with MatchBrace and walks it one quoted name plus
 * braced object at a time, reading each object with the same string and bool helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BrateLin.WebProtect
{
    /// <summary>
    /// Minimal settings + category-list reader for a hand-editable JSON file.
    /// Missing keys keep the built-in defaults.
    /// </summary>
    public sealed class Config
    {
        /// <summary>
        /// One entry per key inside the categories object; File stays null when that object has no
        /// "file" string.
        /// </summary>
        public sealed class CategoryEntry
        {
            public string Name;
            public bool Enabled;
            public string File;
        }

        public string Upstream = "1.1.1.1";
        public bool SafeSearch;
        public bool StrictAdult;

        /// <summary>
        /// Cloud categorization second opinion. Default on; set "cloudLookup": false to
        /// force offline-only.
        /// </summary>
        public bool CloudLookup = true;
        /// <summary>
        /// Lets cloud verdicts block domains. Default off.
        /// </summary>
        public bool CloudStrict = false;

        public List<CategoryEntry> Categories = new List<CategoryEntry>();

        public static Config Load(string path)
        {
            var c = new Config();
            if (!File.Exists(path)) return c;
            string json = File.ReadAllText(path);

            string up = ExtractStringValue(json, "\"upstream\"");
            if (!string.IsNullOrEmpty(up)) c.Upstream = up;

            // An absent key reads as false here, which matches these fields' defaults.
            c.SafeSearch = ExtractBoolValue(json, "\"safeSearch\"");
            c.StrictAdult = ExtractBoolValue(json, "\"strictAdult\"");
            // These go through ExtractBoolOrDefault so an absent key keeps the default of true; a
            // present value other than true reads as false.
            c.CloudLookup = ExtractBoolOrDefault(json, "\"cloudLookup\"", true);
            c.CloudStrict = ExtractBoolOrDefault(json, "\"cloudStrict\"", false);

            // Categories block: { "adult": { "enabled": false, "file": "a.txt" }, ... }
            int idx = json.IndexOf("\"categories\"", StringComparison.Ordinal);
            if (idx < 0) return c;
            int open = json.IndexOf('{', idx);
            if (open < 0) return c;
            // Unbalanced braces give -1, so Categories is returned empty rather than half-filled.
            int close = MatchBrace(json, open);
            if (close < 0) return c;
            string body = json.Substring(open + 1, close - open - 1);

            int pos = 0;
            while (pos < body.Length)
            {
                // The next quoted string is the category name and the next braced object is its
                // settings; "adult": { "enabled": false, "file": "a.txt" } yields Name adult,
                // Enabled false, File a.txt.
                int q1 = body.IndexOf('"', pos);
                if (q1 < 0) break;
                int q2 = body.IndexOf('"', q1 + 1);
                if (q2 < 0) break;
                string name = body.Substring(q1 + 1, q2 - q1 - 1);
                int ob = body.IndexOf('{', q2);
                if (ob < 0) break;
                int cb = MatchBrace(body, ob);
                if (cb < 0) break;
                string obj = body.Substring(ob + 1, cb - ob - 1);

                c.Categories.Add(new CategoryEntry
                {
                    Name = name,
                    Enabled = ExtractBoolValue(obj, "\"enabled\""),
                    File = ExtractStringValue(obj, "\"file\"")
                });
                // Resume after the object's closing brace; the comma before the next name is
                // skipped by the quote search.
                pos = cb + 1;
            }
            return c;
        }

        private static int MatchBrace(string s, int open)
        {
            // The brace at open lifts depth to 1, so the match is where depth returns to 0: for
            // "{a{b}c}" with open 0 this returns 6.
            int depth = 0;
            for (int i = open; i < s.Length; i++)
            {
                if (s[i] == '{') depth++;
                else if (s[i] == '}')
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            return -1;
        }

        private static string ExtractStringValue(string s, string keyQuoted)
        {
            int k = s.IndexOf(keyQuoted, StringComparison.Ordinal);
            if (k < 0) return null;
            int colon = s.IndexOf(':', k);
            if (colon < 0) return null;
            int q1 = s.IndexOf('"', colon);
            if (q1 < 0) return null;
            int q2 = s.IndexOf('"', q1 + 1);
            if (q2 < 0) return null;
            // Only doubled backslashes are unescaped, so the JSON text C:\\lists becomes C:\lists;
            // other escapes stay as written.
            return s.Substring(q1 + 1, q2 - q1 - 1).Replace("\\\\", "\\");
        }

        /// <summary>Bool value with an explicit field default (for keys added after install).</summary>
        private static bool ExtractBoolOrDefault(string s, string keyQuoted, bool def)
        {
            if (s.IndexOf(keyQuoted, StringComparison.Ordinal) < 0) return def;
            return ExtractBoolValue(s, keyQuoted);
        }

        private static bool ExtractBoolValue(string s, string keyQuoted)
        {
            int k = s.IndexOf(keyQuoted, StringComparison.Ordinal);
            if (k < 0) return false;
            int colon = s.IndexOf(':', k);
            if (colon < 0) return false;
            int end = s.IndexOfAny(new[] { ',', '}' }, colon);
            if (end < 0) end = s.Length;
            // The token runs from the colon to the next comma or closing brace, trimmed and
            // lowercased, so True counts but 1 does not.
            string token = s.Substring(colon + 1, end - colon - 1).Trim().ToLowerInvariant();
            return token == "true";
        }
    }
}
