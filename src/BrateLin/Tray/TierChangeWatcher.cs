/*
 * Polls the license manager on a background timer for a pending tier transition and reports it as
 * a pair of names. Start begins polling after 3 seconds and then repeats every 5. Each tick reads
 * the pending change body, pulls fromName and toName, raises Changed, and then calls
 * AckTierChange. Stop and Dispose end polling, and errors inside a tick are swallowed.
 */
using System;
using System.Text;

namespace BrateLin.Tray
{
    /// <summary>
    /// Polls <see cref="BrateLin.Engine.LicenseManager.PeekTierChange"/> every few seconds.
    /// When a tier transition is observed, raises <see cref="Changed"/> and acks it,
    /// so the caller can pop a balloon.
    /// </summary>
    public sealed class TierChangeWatcher : IDisposable
    {
        private System.Threading.Timer _timer;
        /// <summary>
        /// Volatile because Stop writes it on the caller's thread while Tick reads it on timer
        /// threads; a tick that is already running still finishes.
        /// </summary>
        private volatile bool _stopped;

        /// <summary>fromName / toName strings (e.g. "MisaTro", "TreeMDR").</summary>
        public event Action<string,string> Changed;

        public void Start()
        {
            // Timer callbacks run on thread-pool threads, so Changed handlers are raised off the
            // UI thread.
            _timer = new System.Threading.Timer(_ => Tick(), null,
                TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(5));
        }

        public void Stop()
        {
            _stopped = true;
            try { if (_timer != null) _timer.Dispose(); } catch { }
            _timer = null;
        }

        public void Dispose() { Stop(); }

        private void Tick()
        {
            if (_stopped) return;
            try
            {
                var body = BrateLin.Engine.LicenseManager.PeekTierChange();
                // An empty body means nothing is pending, so no event is raised and no ack is
                // sent.
                if (string.IsNullOrEmpty(body)) return;

                string fromName = PickField(body, "fromName");
                string toName   = PickField(body, "toName");
                // A missing or empty toName defaults to "MisaTro".
                if (string.IsNullOrEmpty(toName)) toName = "MisaTro";

                var handler = Changed;
                if (handler != null)
                {
                    // Handler exceptions are swallowed so the ack below still runs.
                    try { handler(fromName ?? "MisaTro", toName); } catch { }
                }
                // The ack is sent even when nobody is subscribed.
                BrateLin.Engine.LicenseManager.AckTierChange();
            }
            catch { }
        }

        /// <summary>Minimal parser — pulls a quoted value for the given key.</summary>
        private static string PickField(string body, string key)
        {
            // Reads only a string value placed directly after "key":" with no whitespace, and
            // stops at the first unescaped quote. A backslash keeps the next character literally,
            // so {"toName":"A\"B"} gives A"B, and \n gives n. A missing key gives "".
            if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(key)) return "";
            string needle = "\"" + key + "\":\"";
            int idx = body.IndexOf(needle, StringComparison.Ordinal);
            if (idx < 0) return "";
            idx += needle.Length;
            var sb = new StringBuilder();
            while (idx < body.Length)
            {
                char c = body[idx];
                if (c == '\\' && idx + 1 < body.Length) { sb.Append(body[idx + 1]); idx += 2; continue; }
                if (c == '"') break;
                sb.Append(c); idx++;
            }
            return sb.ToString();
        }
    }
}
