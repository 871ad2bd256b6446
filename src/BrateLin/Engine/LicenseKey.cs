using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace BrateLin.Engine
{
    /// <summary>
    /// Compact signed license keys (RFC4648 Base32 + HMAC-SHA256).
    /// Payload raw layout:
    ///   [0..1] expiry day count since 2026-01-01 UTC (uint16 LE)
    ///   [2]     flags: bit0=1 if paid, 0 if trial; bits 1-3 = tier
    ///   [3..9]  first 7 bytes of SigBytes(raw, 3)
    /// Grouped as XXXX-XXXX-XXXX-XXXX (80 bits of data).
    ///
    /// Old keys with bits 1-3 = 0 decode as the Free tier.
    /// </summary>
    public static class LicenseKey
    {
        private const string B32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        private static readonly DateTime ANCHOR = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Byte 2 layout:
        //   bit0     = kind (1 = paid, 0 = trial)
        //   bits 1-3 = tier ordinal
        //   bits 4-7 reserved (always 0)
        private const byte FLAG_KIND    = 0b00000001;
        private const byte TIER_MASK    = 0b00001110;  // bits 1-3
        private const int  TIER_SHIFT   = 1;

        /// <summary>
        /// Encode a license key with kind + tier. The 3-arg overload writes
        /// the Free tier; callers that know the target tier use the
        /// 4-arg overload.
        /// </summary>
        public static string Encode(string _idUnused, string kind, DateTime expiresUtc)
            => Encode(_idUnused, kind, expiresUtc, LicenseTier.Free);

        public static string Encode(string _idUnused, string kind, DateTime expiresUtc, LicenseTier tier)
        {
            expiresUtc = expiresUtc.ToUniversalTime();
            int dayCount = (int)Math.Max(0, Math.Min(65535,
                (expiresUtc.Date - ANCHOR).TotalDays));

            var raw = new byte[10];
            raw[0] = (byte)(dayCount & 0xff);
            raw[1] = (byte)((dayCount >> 8) & 0xff);
            byte flags = 0;
            if (string.Equals(kind, "licensed", StringComparison.OrdinalIgnoreCase))
                flags |= FLAG_KIND;
            // Pack tier into bits 1-3. Free (0) writes 0 (legacy shape).
            flags |= (byte)(((byte)tier << TIER_SHIFT) & TIER_MASK);
            raw[2] = flags;
            // 7 bytes of HMAC sig — the flags byte is part of the sig input so a
            // tampered key with a flipped tier fails sig verification at decode.
            var sig = SigBytes(raw, 3); // raw now has 3 stable bytes; flags byte covered
            Array.Copy(sig, 0, raw, 3, 7);

            var body = Base32Encode(raw);
            return body.Substring(0, 4) + "-" + body.Substring(4, 4) + "-" +
                   body.Substring(8, 4) + "-" + body.Substring(12, 4);
        }

        public static Payload Decode(string keyText)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(keyText)) return null;
                var body = keyText.ToUpperInvariant().Replace("-", "").Replace(" ", "");
                if (body.Length != 16) return null;
                var raw = Base32Decode(body);
                if (raw == null || raw.Length != 10) return null;
                var sig = SigBytes(raw, 3);
                for (int i = 0; i < 7; i++)
                    if (raw[3 + i] != sig[i]) return null;
                int dayCount = raw[0] | (raw[1] << 8);
                var expires = ANCHOR.AddDays(dayCount);
                var flags = raw[2];
                string kind = (flags & FLAG_KIND) != 0 ? "licensed" : "trial";
                var tier = (LicenseTier)(byte)((flags & TIER_MASK) >> TIER_SHIFT);
                var id = "LIC-" + Base32Encode(raw).Substring(0, 12);
                return new Payload { Id = id, Kind = kind, ExpiresUtc = expires, Tier = tier };
            }
            catch { return null; }
        }

        public sealed class Payload
        {
            public string Id;
            public string Kind;
            public DateTime ExpiresUtc;
            public LicenseTier Tier;
        }

        private static byte[] SigBytes(byte[] raw, int outLen)
        {
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(LicenseManager.HmacSecret)))
            {
                var msg = new byte[]
                {
                    raw[0],
                    raw[1],
                    raw[2],
                };
                var full = h.ComputeHash(msg);
                var out2 = new byte[outLen + 4];
                Array.Copy(full, 0, out2, 0, Math.Min(full.Length, out2.Length));
                return out2;
            }
        }

        private static string Base32Encode(byte[] data)
        {
            var sb = new StringBuilder((data.Length * 8 + 4) / 5);
            int bits = 0, value = 0;
            foreach (var b in data)
            {
                value = ((value << 8) | b);
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    sb.Append(B32[(value >> bits) & 0x1f]);
                }
            }
            if (bits > 0) sb.Append(B32[(value << (5 - bits)) & 0x1f]);
            return sb.ToString();
        }

        private static byte[] Base32Decode(string s)
        {
            try
            {
                int bits = 0, value = 0;
                var outList = new List<byte>(s.Length * 5 / 8 + 1);
                foreach (char ch in s)
                {
                    int v = B32.IndexOf(ch);
                    if (v < 0) return null;
                    value = (value << 5) | v;
                    bits += 5;
                    if (bits >= 8)
                    {
                        bits -= 8;
                        outList.Add((byte)((value >> bits) & 0xff));
                    }
                }
                return outList.ToArray();
            }
            catch { return null; }
        }
    }
}
