using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Security.Tests
{
    /// <summary>Tests that bind port 53 run one at a time, inside the network namespace the README command makes.</summary>
    [CollectionDefinition("dns", DisableParallelization = true)]
    public class DnsCollection : ICollectionFixture<Upstream> { }

    /// <summary>dnsmasq on 127.0.0.2:53 as the upstream resolver, with a few fixed answers.</summary>
    public sealed class Upstream : IDisposable
    {
        /// <summary>
        /// The dnsmasq process; Dispose kills it when xUnit tears down the collection fixture.
        /// </summary>
        private readonly Process _p;
        public Upstream()
        {
            // A fixed temp path, so every run overwrites the same config file.
            string conf = Path.Combine(Path.GetTempPath(), "sec-tests-dnsmasq.conf");
            // big.test: eight long TXT records, more than a UDP answer without EDNS holds.
            string big = "";
            // Each record is the digit i followed by 200 'x' characters, so about 8 × 201 bytes of
            // TXT data, well past the 512 bytes a plain UDP DNS message may carry.
            for (int i = 0; i < 8; i++) big += "txt-record=big.test,\"" + i + new string('x', 200) + "\"\n";
            // no-resolv and no-hosts make dnsmasq answer only from these lines; bind-interfaces
            // with listen-address keeps it off port 53 of other loopback addresses. alias.test is
            // a CNAME to bad.test, which resolves to 192.0.2.66.
            File.WriteAllText(conf, "no-resolv\nno-hosts\nlisten-address=127.0.0.2\nbind-interfaces\nport=53\n"
                + "address=/good.test/192.0.2.10\naddress=/ok.ads.example/192.0.2.11\naddress=/www.google.com/192.0.2.99\n"
                + "cname=alias.test,bad.test\naddress=/bad.test/192.0.2.66\n" + big);
            // -k keeps dnsmasq in the foreground, so this Process handle is the server itself and
            // Kill stops it.
            _p = Process.Start(new ProcessStartInfo("dnsmasq", "-k -C " + conf) { UseShellExecute = false });
            // A fixed half-second wait for dnsmasq to bind its port; nothing confirms it is ready.
            Thread.Sleep(500);
        }
        /// <summary>
        /// Kill errors, such as dnsmasq having already exited, are swallowed so fixture teardown
        /// cannot fail.
        /// </summary>
        public void Dispose() { try { _p.Kill(); } catch { } }
    }

    public static class Dns
    {
        /// <summary>
        /// Builds a DNS query: a 12-byte header with ID 0x1234, flags 0x0100 (recursion desired),
        /// one question and zero other records, then the name and the question's type and class.
        /// For "good.test" with type 1 the question is 04 "good" 04 "test" 00, 00 01, 00 01.
        /// </summary>
        public static byte[] Query(string name, ushort type)
        {
            var ms = new MemoryStream();
            ms.Write(new byte[] { 0x12, 0x34, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 12);
            // Each label is written as a length byte followed by its ASCII bytes.
            foreach (string l in name.Split('.')) { ms.WriteByte((byte)l.Length); ms.Write(Encoding.ASCII.GetBytes(l), 0, l.Length); }
            // The leading 0 ends the name; then QTYPE big-endian and QCLASS 1 (IN).
            ms.Write(new byte[] { 0, (byte)(type >> 8), (byte)type, 0, 1 }, 0, 5);
            return ms.ToArray();
        }

        public static byte[] Udp(string name, ushort type = 1, int port = 53)
        {
            using (var u = new UdpClient())
            {
                u.Client.ReceiveTimeout = 5000;
                var q = Query(name, type);
                u.Send(q, q.Length, new IPEndPoint(IPAddress.Loopback, port));
                var from = new IPEndPoint(IPAddress.Any, 0);
                // The sender's address is filled in here but never checked.
                return u.Receive(ref from);
            }
        }

        public static byte[] Tcp(string name, ushort type = 1)
        {
            using (var c = new TcpClient("127.0.0.1", 53))
            using (var s = c.GetStream())
            {
                var q = Query(name, type);
                s.Write(new[] { (byte)(q.Length >> 8), (byte)q.Length }, 0, 2);
                s.Write(q, 0, q.Length);
                // Reads the reply's two-byte length prefix with a single Read.
                var len = new byte[2]; s.Read(len, 0, 2);
                var r = new byte[(len[0] << 8) | len[1]];
                // Read can return fewer bytes than asked, so it loops until the whole reply is in.
                for (int off = 0; off < r.Length;) off += s.Read(r, off, r.Length - off);
                return r;
            }
        }

        /// <summary>
        /// RCODE is the low four bits of header byte 3, for example 0 for success and 3 for a name
        /// that does not exist.
        /// </summary>
        public static int Rcode(byte[] r) { return r[3] & 0x0F; }
        /// <summary>
        /// ANCOUNT, big-endian, in header bytes 6 and 7.
        /// </summary>
        public static int Answers(byte[] r) { return (r[6] << 8) | r[7]; }
        /// <summary>The last A record's address (answers come last: no authority or additional records here).</summary>
        public static string LastA(byte[] r) { return Answers(r) == 0 ? null : new IPAddress(new[] { r[r.Length - 4], r[r.Length - 3], r[r.Length - 2], r[r.Length - 1] }).ToString(); }
    }

    public static class Run
    {
        /// <summary>
        /// The test output folder, where the programs under test are run from.
        /// </summary>
        public static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        /// <summary>
        /// Runs exe from Dir under mono, with args appended after its path. Output and error are
        /// redirected, so the caller must read them.
        /// </summary>
        public static ProcessStartInfo Mono(string exe, string args)
        {
            return new ProcessStartInfo("mono", Path.Combine(Dir, exe) + " " + args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir };
        }

        /// <summary>
        /// Walks up from Dir to the first ancestor that holds a stubs folder. If none does,
        /// d.Parent eventually becomes null and the loop throws.
        /// </summary>
        public static string Stubs()
        {
            var d = new DirectoryInfo(Dir);
            while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
            return Path.Combine(d.FullName, "stubs");
        }

        /// <summary>
        /// Starts python3 with only stderr redirected, then waits a fixed 700 ms for the script to
        /// start listening.
        /// </summary>
        public static Process Python(string args)
        {
            var p = Process.Start(new ProcessStartInfo("python3", args) { UseShellExecute = false, RedirectStandardError = true });
            Thread.Sleep(700);
            return p;
        }

        /// <summary>The cloud stand-in on 127.0.0.3:18080 answering from the given list; dataDir's cloud-baseurl.txt points at it.</summary>
        public static Process Cloud(string dataDir, string list)
        {
            string path = Path.Combine(Path.GetTempPath(), "sec-cloud-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(path, list);
            // dataDir may not exist yet; it is created before the URL file is written into it.
            Directory.CreateDirectory(dataDir);
            File.WriteAllText(Path.Combine(dataDir, "cloud-baseurl.txt"), "http://127.0.0.3:18080\n");
            return Python(Path.Combine(Stubs(), "cloud-reputation.py") + " 127.0.0.3 18080 " + path);
        }

        /// <summary>
        /// Polls every 100 ms, seconds × 10 times (150 by default), then checks once more, so a
        /// condition that becomes true during the last sleep still counts.
        /// </summary>
        public static bool Until(Func<bool> cond, int seconds = 15)
        {
            for (int i = 0; i < seconds * 10; i++) { if (cond()) return true; Thread.Sleep(100); }
            return cond();
        }

        /// <summary>Runs the program to its end; returns exit code and output.</summary>
        public static Tuple<int, string> Exe(string exe, string args, Action<ProcessStartInfo> env = null)
        {
            // env can change the start info, for example to set environment variables, before the
            // process starts.
            var psi = Mono(exe, args);
            if (env != null) env(psi);
            using (var p = Process.Start(psi))
            {
                // Standard output is read to its end first, then standard error; both are returned
                // as one string.
                string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return Tuple.Create(p.ExitCode, o);
            }
        }
    }
}
