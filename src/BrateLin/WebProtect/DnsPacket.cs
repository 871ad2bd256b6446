using System;
using System.Text;

namespace BrateLin.WebProtect
{
    /// <summary>
    /// Minimal DNS message helpers: extract the first question's name and build an
    /// NXDOMAIN response from a query (used to sinkhole blocked domains).
    /// </summary>
    public static class DnsPacket
    {
        /// <summary>Read the first question name from a DNS message; returns null on malformed input.</summary>
        public static string TryReadFirstQName(byte[] buf, int len)
        {
            try
            {
                if (buf == null || len < 12) return null;
                int pos = 12;
                var sb = new StringBuilder(64);
                int guard = 0;
                while (pos < len)
                {
                    // Caps the walk at 64 labels so a crafted packet cannot loop long.
                    if (guard++ > 63) return null;
                    int lab = buf[pos++];
                    if (lab == 0) break;
                    // The top two bits set mark a two-byte compression pointer; the low 6 bits
                    // plus the next byte give the offset, e.g. C0 0C points to 12.
                    if ((lab & 0xC0) == 0xC0)
                    {
                        // compression pointer - in a question this is unusual; follow once and
                        // put the labels read so far in front of the name it points at.
                        if (pos >= len) return null;
                        int off = ((lab & 0x3F) << 8) | buf[pos++];
                        string rest = ReadNameAt(buf, len, off, 0);
                        if (rest == null) return null;
                        return sb.Length == 0 ? rest : rest.Length == 0 ? sb.ToString() : sb + "." + rest;
                    }
                    // Labels are at most 63 bytes and must fit within len; otherwise the name is
                    // treated as malformed.
                    if (lab > 63 || pos + lab > len) return null;
                    if (sb.Length > 0) sb.Append('.');
                    sb.Append(Encoding.ASCII.GetString(buf, pos, lab));
                    pos += lab;
                }
                return sb.ToString();
            }
            catch { return null; }
        }

        private static string ReadNameAt(byte[] buf, int len, int pos, int depth)
        {
            // Limits pointer chains to six hops so pointers that point at each other cannot
            // recurse forever.
            if (depth > 5) return null;
            var sb = new StringBuilder(64);
            int guard = 0;
            while (pos < len)
            {
                if (guard++ > 63) return null;
                int lab = buf[pos++];
                if (lab == 0) break;
                if ((lab & 0xC0) == 0xC0)
                {
                    if (pos >= len) return null;
                    int off = ((lab & 0x3F) << 8) | buf[pos++];
                    string rest = ReadNameAt(buf, len, off, depth + 1);
                    if (rest == null) return null;
                    if (sb.Length > 0) sb.Append('.');
                    sb.Append(rest);
                    return sb.ToString();
                }
                if (lab > 63 || pos + lab > len) return null;
                if (sb.Length > 0) sb.Append('.');
                sb.Append(Encoding.ASCII.GetString(buf, pos, lab));
                pos += lab;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Turn a query into an NXDOMAIN response (QR=1, RCODE=3, no records).
        /// Returns the new length. Mutates buf in place - pass a copy.
        /// </summary>
        public static int MakeNxDomainReply(byte[] buf, int len)
        {
            if (buf == null || len < 12) return 0;
            // Byte 2: QR(bit7)=1, keep opcode (bits 3-6) and RD (bit 0); clear TC (bit 1).
            buf[2] = (byte)(0x80 | (buf[2] & 0x78) | (buf[2] & 0x01));
            // Byte 3: RA=1, Z=0, RCODE=3 (NXDOMAIN).
            buf[3] = 0x83;
            // QDCOUNT preserved from the query, zero ANCOUNT/NSCOUNT/ARCOUNT.
            buf[6] = 0; buf[7] = 0;   // ANCOUNT
            buf[8] = 0; buf[9] = 0;   // NSCOUNT
            buf[10] = 0; buf[11] = 0; // ARCOUNT
            // The question stays in place, so the reply has the query's length.
            return len;
        }

        /// <summary>
        /// Smallest TTL (seconds) over answer records, or -1 if the reply carries no
        /// usable TTLs (parse failure, or no answers). Walks QDCOUNT question entries
        /// first (SkipName handles compression), then skips each answer record:
        /// NAME(var) TYPE(2) CLASS(2) TTL(4) RDLENGTH(2) RDATA(var).
        /// </summary>
        public static int TryReadMinTtl(byte[] buf, int len)
        {
            try
            {
                if (buf == null || len < 12) return -1;
                int qd = (buf[4] << 8) | buf[5];
                int an = (buf[6] << 8) | buf[7];
                if (an <= 0) return -1;
                int pos = 12;
                for (int i = 0; i < qd; i++)
                {
                    pos = SkipName(buf, len, pos);
                    if (pos < 0 || pos + 4 > len) return -1;
                    pos += 4; // QTYPE + QCLASS
                }
                // Starts at int.MaxValue as a "no TTL seen" marker; a record carrying exactly that
                // TTL is also reported as -1.
                long min = int.MaxValue;
                for (int i = 0; i < an; i++)
                {
                    pos = SkipName(buf, len, pos);
                    if (pos < 0 || pos + 10 > len) return -1;
                    long ttl = ((long)buf[pos + 4] << 24) | ((long)buf[pos + 5] << 16)
                             | ((long)buf[pos + 6] << 8) | buf[pos + 7];
                    int rdlen = (buf[pos + 8] << 8) | buf[pos + 9];
                    // Advancing by RDLENGTH skips any RDATA type without parsing it.
                    pos += 10 + rdlen;
                    if (pos > len) return -1;
                    if (ttl >= 0 && ttl < min) min = ttl;
                }
                return min == int.MaxValue ? -1 : (int)Math.Min(min, int.MaxValue);
            }
            catch { return -1; }
        }

        /// <summary>
        /// CNAME target names in the answer section (lowercased, trailing dot stripped).
        /// Same record walk as TryReadMinTtl but collecting type-5 RDATA: the target name
        /// is read at the RDATA position, and the walk advances by RDLENGTH. Returns an
        /// empty list (never null) on any parse trouble; callers must treat empty as
        /// "nothing found".
        /// </summary>
        public static System.Collections.Generic.List<string> ExtractCnameTargets(byte[] buf, int len)
        {
            var targets = new System.Collections.Generic.List<string>();
            try
            {
                if (buf == null || len < 12) return targets;
                int qd = (buf[4] << 8) | buf[5];
                int an = (buf[6] << 8) | buf[7];
                if (an <= 0) return targets;
                int pos = 12;
                for (int i = 0; i < qd; i++)
                {
                    pos = SkipName(buf, len, pos);
                    if (pos < 0 || pos + 4 > len) return targets;
                    pos += 4;
                }
                for (int i = 0; i < an; i++)
                {
                    pos = SkipName(buf, len, pos);
                    if (pos < 0 || pos + 10 > len) return targets;
                    int type = (buf[pos] << 8) | buf[pos + 1];
                    int rdlen = (buf[pos + 8] << 8) | buf[pos + 9];
                    int rdata = pos + 10;
                    if (rdata + rdlen > len) return targets;
                    if (type == 5)
                    {
                        // The CNAME target can use compression pointers into earlier parts of the
                        // message, so it is read with ReadNameAt against the whole buffer.
                        string name = ReadNameAt(buf, len, rdata, 0);
                        if (!string.IsNullOrEmpty(name))
                            targets.Add(name.TrimEnd('.').ToLowerInvariant());
                    }
                    pos = rdata + rdlen;
                }
            }
            catch { targets.Clear(); }
            return targets;
        }

        /// <summary>Advance past a (possibly compressed) name starting at pos; -1 on malformed input.</summary>
        private static int SkipName(byte[] buf, int len, int pos)
        {
            int guard = 0;
            while (pos < len)
            {
                if (guard++ > 128) return -1;
                int lab = buf[pos];
                // A pointer is two bytes and always ends the name, so the walk does not follow it.
                if ((lab & 0xC0) == 0xC0) return pos + 2; // pointer ends the name
                if (lab == 0) return pos + 1;             // root
                if (lab > 63) return -1;
                pos += 1 + lab;
            }
            return -1;
        }

        /// <summary>
        /// QTYPE of the first question (the 2 type bytes after the QNAME), or 0 on
        /// malformed input. Never throws.
        /// </summary>
        public static ushort TryReadFirstQType(byte[] buf, int len)
        {
            try
            {
                if (buf == null || len < 12) return 0;
                int pos = 12;
                int guard = 0;
                while (pos < len)
                {
                    if (guard++ > 63) return 0;
                    int lab = buf[pos++];
                    if (lab == 0) break;                       // end of QNAME
                    // A pointer takes one more byte, after which the QTYPE follows.
                    if ((lab & 0xC0) == 0xC0) { pos++; break; } // pointer ends name
                    if (lab > 63 || pos + lab > len) return 0; // malformed
                    pos += lab;
                }
                if (pos + 2 > len) return 0; // no room for QTYPE
                return (ushort)((buf[pos] << 8) | buf[pos + 1]);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Build a response to an A-record query carrying one A answer (the blocklist
        /// sinkhole address), written into outBuf: a copy of the query's header plus
        /// question section, then one A answer. Returns the new length, or 0 on any
        /// unparseable input. Never throws.
        /// </summary>
        public static int MakeARecordReply(byte[] req, int reqLen, byte[] ipv4, byte[] outBuf)
        {
            if (req == null || outBuf == null || ipv4 == null || ipv4.Length != 4) return 0;
            // The answer adds 16 bytes: 2 name pointer, 2 type, 2 class, 4 TTL, 2 RDLENGTH, 4
            // address.
            if (reqLen < 12 || outBuf.Length < reqLen + 16) return 0; // 2B name ptr + 10 fixed + 4 rdata
            // Walk past the first QNAME to find where the question entry ends.
            int pos = 12;
            int guard = 0;
            while (pos < reqLen)
            {
                if (guard++ > 63) return 0;
                int lab = req[pos++];
                if (lab == 0) break;
                if ((lab & 0xC0) == 0xC0) { pos++; break; }
                if (lab > 63 || pos + lab > reqLen) return 0;
                pos += lab;
            }
            if (pos + 4 > reqLen) return 0; // no room for QTYPE+QCLASS
            // Only header plus first question are copied; any EDNS or extra records in the query
            // are dropped, matching the zeroed counts.
            int qend = pos + 4;
            System.Buffer.BlockCopy(req, 0, outBuf, 0, qend);
            outBuf[2] = (byte)(0x80 | (outBuf[2] & 0x78) | (outBuf[2] & 0x01)); // QR=1, keep opcode+RD
            outBuf[3] = 0x80; // RA=1, RCODE=0
            outBuf[6] = 0; outBuf[7] = 1; // ANCOUNT = 1
            outBuf[8] = 0; outBuf[9] = 0;   // NSCOUNT
            outBuf[10] = 0; outBuf[11] = 0; // ARCOUNT
            int op = qend;
            outBuf[op++] = 0xC0; outBuf[op++] = 0x0C; // NAME: pointer to offset 12 (the QNAME)
            outBuf[op++] = 0; outBuf[op++] = 1;        // TYPE = A
            outBuf[op++] = 0; outBuf[op++] = 1;        // CLASS = IN
            // 0x012C is 300 seconds.
            outBuf[op++] = 0; outBuf[op++] = 0; outBuf[op++] = 1; outBuf[op++] = 44; // TTL = 300
            outBuf[op++] = 0; outBuf[op++] = 4;        // RDLENGTH = 4
            outBuf[op++] = ipv4[0]; outBuf[op++] = ipv4[1]; outBuf[op++] = ipv4[2]; outBuf[op++] = ipv4[3];
            return op;
        }

        /// <summary>
        /// Build a "no records, no error" reply: copies the original QUESTION through,
        /// QR=1, RCODE=NOERROR, ANCOUNT=0. Returns the new length, or 0 on any parse
        /// issue. Never throws.
        /// </summary>
        public static int MakeEmptyReply(byte[] req, int reqLen, byte[] outBuf)
        {
            if (req == null || outBuf == null || reqLen < 12 || outBuf.Length < reqLen) return 0;
            // Same question-end walk as MakeARecordReply.
            int pos = 12;
            int guard = 0;
            while (pos < reqLen)
            {
                if (guard++ > 63) return 0;
                int lab = req[pos++];
                if (lab == 0) break;
                if ((lab & 0xC0) == 0xC0) { pos++; break; }
                if (lab > 63 || pos + lab > reqLen) return 0;
                pos += lab;
            }
            if (pos + 4 > reqLen) return 0; // QTYPE+QCLASS
            int qend = pos + 4;             // header(12) + QNAME + QTYPE/QCLASS (4)
            System.Buffer.BlockCopy(req, 0, outBuf, 0, qend);
            outBuf[2] = (byte)(0x80 | (outBuf[2] & 0x78) | (outBuf[2] & 0x01)); // QR=1, keep opcode+RD
            outBuf[3] = 0x80; // RA=1, RCODE=0 (NOERROR)
            outBuf[6] = 0; outBuf[7] = 0; // ANCOUNT = 0
            outBuf[8] = 0; outBuf[9] = 0;   // NSCOUNT
            outBuf[10] = 0; outBuf[11] = 0; // ARCOUNT
            // The reply is cut after the first question, so it can be shorter than the query.
            return qend;
        }
    }
}
