using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BrateLin.WebProtect
{
/// <summary>
/// DNS sinkhole: listens on the given address (UDP and TCP) plus the IPv6 loopback, checks
/// each query's name against the blocklist, and either answers NXDOMAIN (blocked) or
/// forwards the query upstream and relays the answer. Uses raw DNS packets via DnsPacket.
/// </summary>
public sealed class DnsProxy
{
    private readonly DomainMatcher _blocklist;
    /// <summary>
    /// Written by SetUpstream while pool threads read it; volatile so each query picks up the
    /// latest endpoint, and RaceInline copies it once so one race uses a single primary.
    /// </summary>
    private volatile IPEndPoint _upstream;
    private UdpClient _listener;
    /// <summary>
    /// Plain bool read by the receive and accept loops; Stop closing the sockets is what actually
    /// unblocks them, this flag only tells the loops to exit rather than retry.
    /// </summary>
    private bool _running;

    public bool SafeSearchEnabled;     // force strict/restricted-search providers to safe results
    public volatile bool FilteringReady; // false until the blocklist is loaded — until then EVERY query forwards raw (unfiltered)
    /// <summary>
    /// Counters are bumped with Interlocked from pool threads; read them with Interlocked.Read if
    /// exact values matter on 32-bit.
    /// </summary>
    public long Queries, Blocked, Forwarded, CloudBlocked, CnameBlocks, ForwardFails, FallbackUses;
    public Func<string, string> CloudCheck; // optional online-filter check: domain -> category or null
    public event Action<string, IPEndPoint, string> OnBlock; // qname, client, category
    public event Action<string> OnError;

    // when the last upstream query succeeded / which resolver answered
    public DateTime LastForwardOkUtc = DateTime.MinValue;
    public string LastResolverOk = "";
    public string[] InternalSuffixes = new string[0]; // domain suffixes resolved only via the device's own DNS
    /// <summary>
    /// Any single-label name counts as internal, but only when at least one suffix is configured;
    /// with an empty list nothing is internal.
    /// </summary>
    internal bool IsInternalName(string qname)
    {
        if (InternalSuffixes.Length == 0 || string.IsNullOrEmpty(qname)) return false;
        // A trailing root dot is dropped first, so "host." is single-label and "corp.example."
        // matches suffix "corp.example".
        string n = qname.TrimEnd('.'); if (n.Length == 0) return false;
        if (n.IndexOf('.') < 0) return true; // single-label = internal host name
        // Matches the suffix itself or a dot-bounded subdomain, so suffix "corp.lan" matches
        // "a.corp.lan" but not "xcorp.lan".
        foreach (string s in InternalSuffixes)
            if (!string.IsNullOrEmpty(s) && (n.Equals(s, StringComparison.OrdinalIgnoreCase) ||
                n.EndsWith("." + s, StringComparison.OrdinalIgnoreCase))) return true;
        return false;
    }

    // answer cache: qname|qtype -> last upstream reply. Fresh entries are served directly;
    // stale ones only when EVERY resolver is unreachable, so browsing keeps working through an outage.
    private struct CacheEntry { public byte[] Response; public DateTime StoredUtc, ExpiresUtc; }
    /// <summary>
    /// Keys are "qname|qtype" built by CacheKey, so A and AAAA for one name are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, CacheEntry> _answerCache =
        new ConcurrentDictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
    // public fallback resolvers: queried alongside the primary when it hasn't answered
    // within the head start, and the first well-formed reply wins
    private static readonly IPEndPoint[] FallbackResolvers = new IPEndPoint[] {
        new IPEndPoint(System.Net.IPAddress.Parse("1.1.1.1"), 53),
        new IPEndPoint(System.Net.IPAddress.Parse("8.8.8.8"), 53),
    };
    private UdpClient _listener6;
    private TcpListener _tcp4, _tcp6;
    /// <summary>
    /// The primary waits 250 ms alone; the fallbacks then share the remaining 1750 ms of the 2000
    /// ms total.
    /// </summary>
    private const int HedgeMs = 250;        // primary gets a head start to keep its warm edge
    private const int RaceOverallMs = 2000;  // beyond this a dead resolver is itself the outage
    /// <summary>
    /// Stale answers older than one hour after they were stored are never served or restored.
    /// </summary>
    private static readonly TimeSpan MaxStale = TimeSpan.FromHours(1);

    public DnsProxy(DomainMatcher blocklist, System.Net.IPAddress upstream)
    {
        // Port is always 53; only the address is configurable.
        _blocklist = blocklist; _upstream = new IPEndPoint(upstream, 53);
    }

    public void SetUpstream(System.Net.IPAddress ip)
    {
        // A null address is ignored and the previous upstream stays in effect.
        if (ip != null) _upstream = new IPEndPoint(ip, 53);
    }

    // the primary upstream is the device's OWN resolver; the public resolvers race alongside it
    public void Start(System.Net.IPAddress bindTo, int port)
    {
        // raise the pool's minimum worker threads for the parallel upstream receives (otherwise
        // queued work items wait behind a burst and miss their own deadline)
        try { int wt, ct; ThreadPool.GetMinThreads(out wt, out ct); ThreadPool.SetMinThreads(Math.Max(wt, 64), ct); } catch { }
        // Only the primary UDP bind may throw out of Start; the IPv6 UDP and both TCP binds are
        // best-effort.
        _listener = BindWithRetry(bindTo, port);
        _running = true;
        // The listener is passed as thread state so each loop replies on the socket the query
        // arrived on.
        new Thread(ReceiveLoop) { IsBackground = true, Name = "DnsProxy-Recv4" }.Start(_listener);
        // IPv6 loopback too, for clients configured with an IPv6 DNS server.
        // best-effort: v6 can be disabled.
        try
        {
            _listener6 = BindWithRetry(System.Net.IPAddress.IPv6Loopback, port);
            new Thread(ReceiveLoop) { IsBackground = true, Name = "DnsProxy-Recv6" }.Start(_listener6);
        }
        catch { _listener6 = null; }
        // ALSO serve TCP/53 on both families (RFC 1035 §4.2.2): truncated UDP responses
        // make stub resolvers RETRY OVER TCP, and without a listener those retries
        // would be refused and the queries fail outright.
        StartTcp(bindTo, port, ref _tcp4, "DnsProxy-Tcp4");
        // On failure StartTcp leaves the slot null and reports through OnError; Start still
        // returns normally.
        StartTcp(System.Net.IPAddress.IPv6Loopback, port, ref _tcp6, "DnsProxy-Tcp6");
    }

    private void StartTcp(System.Net.IPAddress addr, int port, ref TcpListener slot, string name)
    {
        try
        {
            var tl = new TcpListener(addr, port);
            // Backlog 64 bounds pending connections waiting for the accept loop.
            tl.Start(64);
            slot = tl;
            new Thread(TcpAcceptLoop) { IsBackground = true, Name = name }.Start(tl);
        }
        catch (Exception ex) { slot = null; var e = OnError; if (e != null) e("tcp bind " + addr + ": " + ex.Message); }
    }

    // the bind address may not exist yet when we start — retry a few times instead of
    // leaving the DNS layer dead
    private static UdpClient BindWithRetry(System.Net.IPAddress addr, int port)
    {
        // Up to 5 retries two seconds apart, about 10 s in all; any other socket error, or the
        // sixth AddressNotAvailable, propagates.
        for (int tries = 0; ; tries++)
        {
            try { return new UdpClient(new IPEndPoint(addr, port)); }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.AddressNotAvailable && tries < 5)
            { Thread.Sleep(2000); }
        }
    }

    public void Stop()
    {
        // Cleared before closing so the blocked Receive and Accept calls that then throw are taken
        // as shutdown, not as errors to log.
        _running = false;
        try { if (_listener != null) _listener.Close(); } catch { }
        try { if (_listener6 != null) _listener6.Close(); } catch { }
        try { if (_tcp4 != null) _tcp4.Stop(); } catch { }
        try { if (_tcp6 != null) _tcp6.Stop(); } catch { }
    }

    private void ReceiveLoop(object state)
    {
        var listener = (UdpClient)state;
        while (_running)
        {
            try
            {
                var remote = new IPEndPoint(System.Net.IPAddress.Any, 0);
                // req and remote are fresh per iteration, so each queued closure captures its
                // own request and sender.
                byte[] req = listener.Receive(ref remote);
                Interlocked.Increment(ref Queries);
                // hand off to a pool thread: the cloud-filter check does a blocking call, and the
                // upstream forward waits for replies — neither may stall the whole loop
                ThreadPool.QueueUserWorkItem(delegate { Handle(req, remote, listener); });
            }
            catch (SocketException) { if (!_running) break; }
            catch (ObjectDisposedException) { break; }
            catch (Exception ex) { var e = OnError; if (e != null) e("recv: " + ex.Message); }
        }
    }

    private void Handle(byte[] req, IPEndPoint client, UdpClient listener)
    {
        try
        {
            // Before the blocklist is loaded, every query, including internal names, goes through
            // the normal public race.
            if (!FilteringReady) { ForwardUpstream(req, client, listener); return; } // load window: raw passthrough
            string name = DnsPacket.TryReadFirstQName(req, req.Length);
            // internal names ALWAYS forward to the device's own DNS and nothing else —
            // a public resolver can't give internal answers
            if (name != null && IsInternalName(name)) { ForwardUpstream(req, client, listener, true); return; }
            if (name != null && SafeSearchEnabled)
            {
                // force strict/restricted search: answer the provider's restricted address for
                // this name. AAAA gets an empty reply so the browser uses the v4 answer.
                System.Net.IPAddress safeIp;
                if (SafeSearch.TryGetIp(name, out safeIp))
                {
                    // Query type 28 is AAAA; every other type gets the forced A record.
                    ushort qt = DnsPacket.TryReadFirstQType(req, req.Length);
                    // 32 spare bytes leave room for the appended answer record.
                    var buf = new byte[req.Length + 32];
                    int outLen = qt == 28 // AAAA
                        ? DnsPacket.MakeEmptyReply(req, req.Length, buf)
                        : DnsPacket.MakeARecordReply(req, req.Length, safeIp.GetAddressBytes(), buf);
                    if (outLen > 0)
                    {
                        listener.Send(buf, outLen, client);
                        Interlocked.Increment(ref Forwarded);
                        // Counted as Forwarded but reported through OnBlock with category
                        // "safesearch".
                        var ev = OnBlock; if (ev != null) ev(name, client, "safesearch");
                    }
                    // Returns even if the reply could not be built, so a safe-search name is never
                    // forwarded upstream.
                    return;
                }
            }
            if (name != null)
            {
                string cat = _blocklist.MatchCategory(name); bool cloud = false;
                // allow-list wins over the online filter too: an allow-listed domain must never be
                // cloud-blocked, and must not cost a roundtrip either
                if (cat == null && CloudCheck != null && !_blocklist.IsAllowed(name)) { cat = CloudCheck(name); if (cat != null) cloud = true; }
                if (cat != null)
                {
                    // The NXDOMAIN reply is built in place in req, and that same buffer is sent
                    // back.
                    int outLen = DnsPacket.MakeNxDomainReply(req, req.Length);
                    if (outLen > 0)
                    {
                        listener.Send(req, outLen, client);
                        Interlocked.Increment(ref Blocked);
                        if (cloud) Interlocked.Increment(ref CloudBlocked);
                        var ev = OnBlock; if (ev != null) ev(name, client, cat);
                    }
                    // If the NXDOMAIN could not be built the query is dropped rather than
                    // forwarded.
                    return;
                }
            }
            ForwardUpstream(req, client, listener);
        }
        catch (Exception ex) { var e = OnError; if (e != null) e("handle: " + ex.Message); }
    }

    // ---- TCP/53 listener: accept loop + length-prefixed (RFC 1035) message pump ----
    private static readonly IPEndPoint TcpClientTag = new IPEndPoint(System.Net.IPAddress.Loopback, 0);

    private void TcpAcceptLoop(object state)
    {
        var tl = (TcpListener)state;
        while (_running)
        {
            TcpClient tc;
            // Transient accept failures keep the loop going; only disposal or a stop ends it.
            try { tc = tl.AcceptTcpClient(); }
            catch (SocketException) { if (!_running) break; continue; }
            catch (ObjectDisposedException) { break; }
            catch { continue; }
            ThreadPool.QueueUserWorkItem(delegate { HandleTcp(tc); });
        }
    }

    // serves up to 8 queries per connection; the client is disposed on every exit path
    private void HandleTcp(TcpClient tc)
    {
        try
        {
            // 5-second read and write timeouts end idle or stalled connections; a timeout surfaces
            // as an exception and closes the client.
            tc.ReceiveTimeout = 5000;
            tc.SendTimeout = 5000;
            using (tc)
            using (var client = tc.GetStream())
            {
                // Each connection serves at most 8 messages, then it is closed.
                for (int i = 0; i < 8; i++)
                {
                    byte[] req = ReadTcpMessage(client);
                    // A message shorter than a 12-byte DNS header ends the connection.
                    if (req == null || req.Length < 12) break;
                    Interlocked.Increment(ref Queries);
                    byte[] resp = BuildReplyBytes(req);
                    // A null reply, such as an internal name with no answer, drops the whole
                    // connection.
                    if (resp == null) break;
                    // answer ID == the CLIENT's transaction ID, always — never let
                    // upstream's own transaction id bleed through
                    byte[] outResp = (byte[])resp.Clone();
                    if (outResp.Length >= 2) { outResp[0] = req[0]; outResp[1] = req[1]; }
                    WriteTcpMessage(client, outResp);
                }
            }
        }
        catch { }
    }

    // 2-byte big-endian length prefix, then the message (at least a 12-byte header)
    private static byte[] ReadTcpMessage(System.IO.Stream ns)
    {
        try
        {
            byte[] lenb = ReadExact(ns, 2);
            if (lenb == null) return null;
            // Example: prefix bytes 0x01 0x2C give length 300.
            int len = (lenb[0] << 8) | lenb[1];
            // Two bytes can never exceed 65535, so only the 12-byte minimum actually rejects here.
            if (len < 12 || len > 65535) return null;
            return ReadExact(ns, len);
        }
        catch { return null; }
    }

    // reads exactly count bytes; null if the stream ends first
    private static byte[] ReadExact(System.IO.Stream ns, int count)
    {
        var buf = new byte[count];
        int off = 0;
        while (off < count)
        {
            // Stream.Read may return fewer bytes than asked, hence the loop; 0 means the peer
            // closed.
            int n = ns.Read(buf, off, count - off);
            if (n <= 0) return null;
            off += n;
        }
        return buf;
    }

    private static void WriteTcpMessage(System.IO.Stream ns, byte[] msg)
    {
        var f = new byte[2 + msg.Length];
        // Lengths over 65535 would be silently truncated by this prefix.
        f[0] = (byte)((msg.Length >> 8) & 0xFF);
        f[1] = (byte)(msg.Length & 0xFF);
        Buffer.BlockCopy(msg, 0, f, 2, msg.Length);
        ns.Write(f, 0, f.Length);
        ns.Flush();
    }

    // Returns the exact wire bytes of the reply, or null (handler drops the client).
    // Same filtering steps as the UDP path.
    private byte[] BuildReplyBytes(byte[] req)
    {
        try
        {
            // Unlike the UDP path, the TCP path returns null for an internal name with no answer
            // and never serves it from cache.
            if (!FilteringReady) return ForwardBytesPublic(req); // load window: raw passthrough
            string name = DnsPacket.TryReadFirstQName(req, req.Length);
            if (name != null && IsInternalName(name))
            {
                var answer = QueryOnce(_upstream, req, 2500); // device DNS only, 2.5s timeout
                if (answer != null && (answer.Resp[2] & 0x02) != 0) return QueryTcp(_upstream, req, 2500) ?? answer.Resp; // truncated: over TCP
                return answer != null ? answer.Resp : null;       // null drops the client
            }
            if (name != null && SafeSearchEnabled)
            {
                System.Net.IPAddress safeIp;
                if (SafeSearch.TryGetIp(name, out safeIp))
                {
                    ushort qt = DnsPacket.TryReadFirstQType(req, req.Length);
                    var buf = new byte[req.Length + 32];
                    int outLen = qt == 28 ? DnsPacket.MakeEmptyReply(req, req.Length, buf)
                                          : DnsPacket.MakeARecordReply(req, req.Length, safeIp.GetAddressBytes(), buf);
                    // If the safe-search reply cannot be built the TCP path goes on to blocklist
                    // checks and forwarding, unlike UDP.
                    if (outLen > 0)
                    {
                        Interlocked.Increment(ref Forwarded);
                        var ev = OnBlock; if (ev != null) ev(name, TcpClientTag, "safesearch");
                        return Cut(buf, outLen);
                    }
                }
            }
            if (name != null)
            {
                string cat = _blocklist.MatchCategory(name); bool cloud = false;
                // allow-list wins over the online filter (same guarantee as the UDP path)
                if (cat == null && CloudCheck != null && !_blocklist.IsAllowed(name)) { cat = CloudCheck(name); if (cat != null) cloud = true; }
                if (cat != null)
                {
                    // Builds NXDOMAIN in place in req, then trims it to the reply length.
                    int outLen = DnsPacket.MakeNxDomainReply(req, req.Length);
                    if (outLen > 0)
                    {
                        Interlocked.Increment(ref Blocked);
                        if (cloud) Interlocked.Increment(ref CloudBlocked);
                        var ev = OnBlock; if (ev != null) ev(name, TcpClientTag, cat);
                        return Cut(req, outLen);
                    }
                }
            }
            // not blocked: forward upstream (same cache/race/CNAME-recheck/
            // serve-stale logic as the UDP path)
            return ForwardBytesPublic(req);
        }
        catch { return null; }
    }

    // Returns the upstream reply (used by the TCP/53 listener) or null.
    // Fresh cache hit -> cached reply; otherwise race the resolvers (the winner is stored);
    // every resolver dead -> serve a stale cached copy; dead & cold -> null (drop the client).
    private byte[] ForwardBytesPublic(byte[] req)
    {
        string key = CacheKey(req, req.Length);
        CacheEntry hit;
        // A fresh hit requires now before ExpiresUtc, so entries restored from disk never count as
        // fresh.
        if (key != null && _answerCache.TryGetValue(key, out hit) && DateTime.UtcNow < hit.ExpiresUtc)
        {
            // Cached answers are rechecked against the blocklist so an entry stored before a list
            // change still gets blocked.
            byte[] blocked = CnameNxIfBlocked(hit.Response, req);
            if (blocked != null) { return blocked; }   // cached answer CNAMEs onto a blocked domain → NXDOMAIN now too
            Interlocked.Increment(ref CacheHits); return hit.Response;
        }
        byte[] raced = RaceInline(req, key);
        // A truncated UDP answer (TC bit) is asked again over TCP, as the client itself did.
        if (raced != null && (raced[2] & 0x02) != 0) raced = QueryTcp(_upstream, req, 2500) ?? raced;
        if (raced != null) { byte[] blocked = CnameNxIfBlocked(raced, req); return blocked != null ? blocked : raced; }
        CacheEntry stale;
        // Stale replies are returned without the CNAME recheck.
        if (key != null && _answerCache.TryGetValue(key, out stale) && DateTime.UtcNow - stale.StoredUtc <= MaxStale)
        { Interlocked.Increment(ref CacheServed); return stale.Response; }
        return null;
    }

    // a reply whose CNAME target is blocked must read as BLOCKED, not as a relayed upstream reply
    private byte[] CnameNxIfBlocked(byte[] resp, byte[] req)
    {
        try
        {
            List<string> outs = DnsPacket.ExtractCnameTargets(resp, resp.Length);
            if (outs != null) { for (int chain = 0; chain < outs.Count; chain++)
            { string tcat = _blocklist.MatchCategory(outs[chain]);
              if (tcat != null)
              {
                  // Cloned so the caller's req stays intact for the transaction-id patch in
                  // HandleTcp.
                  byte[] nx = (byte[])req.Clone();
                  int nxl = DnsPacket.MakeNxDomainReply(nx, nx.Length);
                  if (nxl > 0)
                  {
                      Interlocked.Increment(ref Blocked);
                      Interlocked.Increment(ref CnameBlocks);
                      var ev = OnBlock; if (ev != null) ev(outs[chain], TcpClientTag, tcat);
                      return Cut(nx, nxl);
                  }
              }
            }
            }
        }
        catch { }
        return null;
    }

    private static byte[] Cut(byte[] b, int n)
    {
        // Returns the same array when no trim is needed.
        if (n == b.Length) return b;
        var o = new byte[n]; Buffer.BlockCopy(b, 0, o, 0, n); return o;
    }

    private static string CacheKey(byte[] req, int len)
    {
        try
        {
            string qn = DnsPacket.TryReadFirstQName(req, len);
            if (string.IsNullOrEmpty(qn)) return null;
            ushort qt = DnsPacket.TryReadFirstQType(req, len);
            // The name is lowercased, so the same question in any letter case shares one entry;
            // the question type is appended as a number.
            return qn.ToLowerInvariant() + "|" + qt;
        }
        catch { return null; }
    }

    // primary = the PC's own DNS; it gets a head start, then the public resolvers
    // race alongside it and the first well-formed reply wins.
    // internalOnly: the query is an internal name. It must go to the device's own DNS
    // and NOTHING ELSE — public resolvers can't resolve internal names.
    private void ForwardUpstream(byte[] req, IPEndPoint client, UdpClient listener) { ForwardUpstream(req, client, listener, false); }
    private void ForwardUpstream(byte[] req, IPEndPoint client, UdpClient listener, bool internalOnly)
    {
        string key = CacheKey(req, req.Length);
        if (internalOnly)
        {
            // THE device's own DNS and nothing else — a public resolver would only leak internal names
            QResult ir = QueryOnce(_upstream, req, 2500); // device DNS only, 2.5s timeout
            // Internal answers are cached too, so they can be served stale while the device DNS is
            // down.
            if (ir != null) { RelayTo(ir.Resp, req, client, listener); LastForwardOkUtc = DateTime.UtcNow; LastResolverOk = "internal-dc"; StoreCache(key, ir.Resp); return; }
            // Internal names fall back only to the cache, never to public resolvers.
            if (ServeFromCache(key, req, client, listener)) { Interlocked.Increment(ref CacheServed); return; }
            Interlocked.Increment(ref ForwardFails);
            var er = OnError; if (er != null) er("forward(internal): domain DNS " + _upstream.Address + " didn't answer — NOT leaking internal name to public");
            return;
        }
        // Cached answer still within TTL -> serve it instantly, no upstream race.
        if (key != null && TryServeFresh(key, req, client, listener)) return;
        // race the device DNS against the public resolvers; the winner also populates the
        // cache. A winning reply that CNAMEs onto a blocked domain → NXDOMAIN instead.
        byte[] raced = RaceInline(req, key);
        if (raced != null)
        {
            // A blocked CNAME target sends NXDOMAIN from inside CnameBlocked, so the reply is not
            // relayed.
            if (!CnameBlocked(raced, req, client, listener)) RelayTo(raced, req, client, listener);
            return; // CnameBlocked already denied + counted
        }
        // serve-stale: every resolver is down but we answered this recently
        if (ServeFromCache(key, req, client, listener)) { Interlocked.Increment(ref CacheServed); return; }
        // gave up: every resolver down and no cached answer for THIS qname — tell the operator
        Interlocked.Increment(ref ForwardFails);
        var e = OnError; if (e != null) e("forward: no resolver answered (primary " + _upstream.Address + " + fallbacks all failed, no cache)");
    }

    // race the primary against the fallbacks, return the first well-formed reply (or null);
    // closes its sockets on every exit path.
    private byte[] RaceInline(byte[] req, string key)
    {
        IPEndPoint primary = _upstream;
        var socks = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Socket, IPEndPoint>>();
        try
        {
            var ps = new Socket(primary.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socks.Add(new System.Collections.Generic.KeyValuePair<Socket, IPEndPoint>(ps, primary));
            // A failed send is ignored; the primary just does not answer within the head start.
            try { ps.SendTo(req, req.Length, SocketFlags.None, primary); } catch { }
            byte[] head = PollForReply(socks, primary, key, HedgeMs, req); // primary gets a head start
            if (head != null) return head;
            foreach (IPEndPoint fb in FallbackResolvers)
            {
                // Skips a fallback equal to the primary so it is not queried twice.
                if (fb.Equals(primary)) continue;
                Socket ss = null;
                try { ss = new Socket(fb.AddressFamily, SocketType.Dgram, ProtocolType.Udp); ss.SendTo(req, req.Length, SocketFlags.None, fb); }
                catch { if (ss != null) { try { ss.Close(); } catch { } } continue; }
                socks.Add(new System.Collections.Generic.KeyValuePair<Socket, IPEndPoint>(ss, fb));
            }
            // The primary socket stays in the list, so a late primary reply can still win.
            return PollForReply(socks, primary, key, RaceOverallMs - HedgeMs, req);
        }
        catch { return null; }
        finally { foreach (var kv in socks) { try { kv.Key.Close(); } catch { } } }
    }

    private byte[] PollForReply(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Socket, IPEndPoint>> socks, IPEndPoint primary, string key, int timeoutMs)
    {
        return PollForReply(socks, primary, key, timeoutMs, null);
    }

    // a datagram counts as the reply only if it comes from the resolver it was sent to and
    // carries the query's transaction id and question
    private static bool IsReplyTo(byte[] resp, int n, byte[] req, EndPoint from, IPEndPoint resolver)
    {
        var f = from as IPEndPoint;
        // The source address and port must match the resolver queried on that socket.
        if (f == null || resolver == null || f.Port != resolver.Port || !f.Address.Equals(resolver.Address)) return false;
        // With no request to compare, any datagram from the right resolver is accepted.
        if (req == null) return true;
        if (n < 12 || req.Length < 12) return false;
        if (resp[0] != req[0] || resp[1] != req[1]) return false;
        // A reply with QDCOUNT 0 is accepted on id alone, since there is no question to compare.
        if (((resp[4] << 8) | resp[5]) == 0) return true; // no question section echoed
        // CacheKey lowercases the name, so a resolver's different letter case still matches.
        string rq = CacheKey(resp, n), qq = CacheKey(req, req.Length);
        return string.Equals(rq, qq, StringComparison.Ordinal);
    }

    private byte[] PollForReply(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Socket, IPEndPoint>> socks, IPEndPoint primary, string key, int timeoutMs, byte[] req)
    {
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // Datagrams over 4096 bytes are cut off by ReceiveFrom on UDP, which throws here and drops
        // that resolver.
        byte[] buf = new byte[4096];
        while (socks.Count > 0)
        {
            double msLeft = (deadline - DateTime.UtcNow).TotalMilliseconds;
            if (msLeft <= 0) return null;
            // A new list every pass, because Select removes the sockets that are not readable.
            var readList = new System.Collections.Generic.List<Socket>(socks.Count);
            foreach (var kv in socks) readList.Add(kv.Key);
            // Capped at 2 s per Select, within int range for microseconds.
            int usLeft = (int)Math.Min(msLeft * 1000, 2000000); // sub-ms needs a FLOOR, not 0
            usLeft = usLeft <= 0 ? 1000 : usLeft;
            try { Socket.Select(readList, null, null, usLeft); }
            catch { return null; }
            // A timed-out Select returns here; the deadline check at the top then ends the loop.
            if (readList.Count == 0) continue;
            foreach (Socket s in readList)
            {
                try
                {
                    EndPoint from = new IPEndPoint(s.AddressFamily == AddressFamily.InterNetworkV6 ? System.Net.IPAddress.IPv6Any : System.Net.IPAddress.Any, 0);
                    int n = s.ReceiveFrom(buf, ref from);
                    if (n >= 12)
                    {
                        var resp = new byte[n]; Buffer.BlockCopy(buf, 0, resp, 0, n);
                        IPEndPoint src = primary;
                        // Finds which resolver this socket was sent to, so the source check and
                        // the counters use that endpoint.
                        foreach (var kv in socks) { if (kv.Key == s) { src = kv.Value; break; } }
                        // Foreign or mismatched datagrams are skipped while the socket stays in
                        // the race.
                        if (!IsReplyTo(resp, n, req, from, src)) continue; // not this query's reply: keep waiting
                        bool isFb = !src.Equals(primary);
                        LastForwardOkUtc = DateTime.UtcNow; LastResolverOk = isFb ? src.Address.ToString() : "primary";
                        if (isFb) { Interlocked.Increment(ref FallbackUses); }
                        StoreCache(key, resp); // StoreCache decides what is cacheable
                        return resp;
                    }
                    RemoveSock(socks, s); // too-short datagram: drop this resolver, not the whole race
                }
                catch { RemoveSock(socks, s); }
            }
        }
        return null;
    }

    private static void RemoveSock(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Socket, IPEndPoint>> socks, Socket s)
    {
        for (int i = 0; i < socks.Count; i++) { if (socks[i].Key == s) { try { socks[i].Key.Close(); } catch { } socks.RemoveAt(i); return; } }
    }

    // one upstream query with an own short-lived socket; returns the reply or null
    private static QResult QueryOnce(IPEndPoint resolver, byte[] req, int timeoutMs)
    {
        try
        {
            using (var s = new UdpClient(resolver.AddressFamily))
            {
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                s.Send(req, req.Length, resolver);
                while (true)
                {
                    // The deadline spans every wait, so stray datagrams cannot extend the total
                    // past timeoutMs.
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) break;
                    s.Client.ReceiveTimeout = left;
                    var remote = new IPEndPoint(System.Net.IPAddress.Any, 0);
                    // A receive timeout throws and is caught below, returning null.
                    byte[] resp = s.Receive(ref remote);
                    if (resp != null && resp.Length >= 12 && IsReplyTo(resp, resp.Length, req, remote, resolver))
                        return new QResult { Resp = resp, Resolver = resolver };
                }
            }
        }
        catch { }
        return null;
    }

    private sealed class QResult { public byte[] Resp; public IPEndPoint Resolver; }

    // one upstream query over TCP (RFC 1035 length-prefixed); returns the reply or null
    private static byte[] QueryTcp(IPEndPoint resolver, byte[] req, int timeoutMs)
    {
        try
        {
            using (var tc = new TcpClient(resolver.AddressFamily))
            {
                if (!tc.ConnectAsync(resolver.Address, resolver.Port).Wait(timeoutMs)) return null;
                tc.ReceiveTimeout = timeoutMs; tc.SendTimeout = timeoutMs;
                var ns = tc.GetStream();
                WriteTcpMessage(ns, req);
                return ReadTcpMessage(ns);
            }
        }
        catch { return null; }
    }

    // a reply whose CNAME target is blocked must read as BLOCKED, not as a relayed upstream answer
    private bool CnameBlocked(byte[] resp, byte[] req, IPEndPoint client, UdpClient listener)
    {
        try
        {
            List<string> outs = DnsPacket.ExtractCnameTargets(resp, resp.Length);
            if (outs != null) { for (int chain = 0; chain < outs.Count; chain++)
            {
                  string tname = outs[chain]; string tcat = _blocklist.MatchCategory(tname);
                  if (tcat != null)
                  {
                      // As in the TCP path, NXDOMAIN is built in place in req before sending.
                      int outLen = DnsPacket.MakeNxDomainReply(req, req.Length);
                      if (outLen > 0)
                      { listener.Send(req, outLen, client); Interlocked.Increment(ref Blocked);
                          Interlocked.Increment(ref CnameBlocks);
                          var ev = OnBlock; if (ev != null) ev(tname, client, tcat);
                      }
                      // Returns true even when no reply could be built, so the caller then sends
                      // nothing.
                      return true;
                  }
            }
            }
        }
        catch { }
        return false;
    }

    // send a (possibly cached) reply back to the client, with the query's transaction id
    private void RelayTo(byte[] resp, byte[] req, IPEndPoint client, UdpClient listener)
    {
        byte[] outb = (byte[])resp.Clone();
        // Always rewrites the id to the client's, because cached and raced replies carry another
        // query's id.
        if (outb.Length >= 2 && req.Length >= 2) { outb[0] = req[0]; outb[1] = req[1]; }
        listener.Send(outb, outb.Length, client);
        Interlocked.Increment(ref Forwarded);
    }

    // fresh cached answer, relayed (CNAME re-check + counters). Returns false if nothing fresh.
    private bool TryServeFresh(string key, byte[] req, IPEndPoint client, UdpClient listener)
    {
        CacheEntry e;
        if (!_answerCache.TryGetValue(key, out e)) return false;
        if (DateTime.UtcNow >= e.ExpiresUtc) return false;
        // A blocked CNAME counts as served and the cache hit is not counted.
        if (CnameBlocked(e.Response, req, client, listener)) return true;
        RelayTo(e.Response, req, client, listener);
        Interlocked.Increment(ref CacheHits);
        return true;
    }

    // store a fresh upstream answer. TTL = the answer's own minimum TTL (60s if unreadable).
    // Cache ONLY: NOERROR, not truncated, with at least one actual answer record. Negative answers (NXDOMAIN,
    // NODATA, SERVFAIL) are not cached, so a name that comes up later isn't kept dark.
    private void StoreCache(string key, byte[] resp)
    {
        try
        {
            if (key == null || resp == null || resp.Length < 12) return;
            // Low four bits of byte 3 are RCODE; any nonzero code is not cached.
            if ((resp[3] & 0x0F) != 0) return; // RCODE != NOERROR
            if ((resp[2] & 0x02) != 0) return; // TC: truncated, the full answer needs TCP
            // Bytes 6 and 7 hold ANCOUNT.
            if (((resp[6] << 8) | resp[7]) <= 0) return; // ANCOUNT == 0 (NODATA)
            int ttl = DnsPacket.TryReadMinTtl(resp, resp.Length); if (ttl < 0) ttl = 60;
            // Example: a reply with minimum TTL 3 is kept 10 s; one with 86400 is kept 6 h (21600
            // s).
            if (ttl < 10) ttl = 10; if (ttl > 6 * 3600) ttl = 6 * 3600; // floor 10s / cap 6h
            // Past 6000 entries the whole cache is dropped at once, losing stale fallbacks as
            // well.
            if (_answerCache.Count > 6000) _answerCache.Clear();        // crude GC
            DateTime now = DateTime.UtcNow;
            // The reply is cloned so the caller's array and the cached copy are independent.
            _answerCache[key] = new CacheEntry { Response = (byte[])resp.Clone(), StoredUtc = now, ExpiresUtc = now.AddSeconds(ttl) };
        }
        catch { }
    }

    // Serve a previously seen answer when every resolver is unreachable. Returns false if we have
    // nothing cached for this exact question (then the client just fails).
    private bool ServeFromCache(string key, byte[] req, IPEndPoint client, UdpClient listener)
    {
        try
        {
            if (key == null) return false;
            CacheEntry e;
            if (!_answerCache.TryGetValue(key, out e)) return false;
            // Serves the entry even if it is still fresh; callers only reach this after the fresh
            // path failed.
            if (DateTime.UtcNow - e.StoredUtc > MaxStale) return false;
            RelayTo(e.Response, req, client, listener);
            LastForwardOkUtc = DateTime.UtcNow; LastResolverOk = "cache";
            var ev = OnError; if (ev != null) ev("dns-cache: served stale answer for " + (key ?? "?") + " (all resolvers down)");
            return true;
        }
        catch { return false; }
    }

    // persist / restore the answer cache across a restart (binary, best-effort). Entries older
    // than the stale window are dropped; restored entries are already expired, so they are
    // only used as serve-stale fallbacks.
    public void LoadCache(string path)
    {
        try
        {
            if (!System.IO.File.Exists(path)) return;
            DateTime now = DateTime.UtcNow;
            using (var fs = System.IO.File.OpenRead(path))
            using (var br = new System.IO.BinaryReader(fs))
            {
                // At most 8000 entries load, whatever count the file claims.
                int count = br.ReadInt32();
                for (int i = 0; i < count && i < 8000; i++)
                {
                    string key = br.ReadString(); long storedTicks = br.ReadInt64();
                    // An out-of-range length stops loading; entries read so far stay.
                    int len = br.ReadInt32(); if (len < 0 || len > 65535) break;
                    // A truncated file yields a short array or throws; either way loading ends
                    // early.
                    byte[] resp = br.ReadBytes(len);
                    DateTime stored = new DateTime(storedTicks, DateTimeKind.Utc);
                    // Example: an entry stored 50 minutes ago loads; one stored 70 minutes ago is
                    // skipped.
                    if (now - stored <= MaxStale)   // drop only genuinely-stale entries
                        _answerCache[key] = new CacheEntry { Response = resp, StoredUtc = stored, ExpiresUtc = stored };
                }
            }
        }
        catch { }
    }

    public void SaveCache(string path)
    {
        try
        {
            // Snapshot so concurrent writers cannot change the collection while it is written.
            var snap = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, CacheEntry>>(_answerCache);
            // Written to a temporary file first so a failed write leaves the previous cache file
            // intact.
            string tmp = path + ".tmp";
            using (var fs = System.IO.File.Create(tmp))
            using (var bw = new System.IO.BinaryWriter(fs))
            {
                bw.Write(snap.Count);
                foreach (var kv in snap) { bw.Write(kv.Key); bw.Write(kv.Value.StoredUtc.Ticks); bw.Write(kv.Value.Response.Length); bw.Write(kv.Value.Response); }
            }
            // File.Move does not overwrite on .NET Framework, so the old file is removed first.
            try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); } catch { }
            System.IO.File.Move(tmp, path);
        }
        catch { }
    }

    /// <summary>
    /// CacheHits counts fresh hits; CacheServed counts stale answers served during outages.
    /// </summary>
    public long CacheServed, CacheHits;
}
}
