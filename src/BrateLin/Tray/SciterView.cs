/*
 * Embeds a Sciter-rendered HTML page in a WPF window as a child HWND and lets the page call into
 * managed code. The nested Engine class loads the native function table once, creates the child
 * window under the WPF parent, maps the handle to its view, attaches one shared host callback and
 * then loads the page file. A page request whose URI contains "tqcall:" is answered later: the
 * callback returns the delayed code, a pool thread runs the view's dispatcher under a global lock,
 * and the reply goes back through the async data call. Managed-to-page messages go through script
 * evaluation and are queued until the page load succeeds.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using MisaTro.AntiMalware.Sciter;

namespace BrateLin.Tray
{
    /// <summary>
    /// Hosts the Sciter web UI as an HWND child window. The engine is driven
    /// by P/Invoke: SciterCreateWindow → SciterLoadFile → SciterSetCallback,
    /// with bridge calls intercepted in the host callback and answered
    /// asynchronously through SciterDataReadyAsync.
    /// The .htm is loaded from disk at runtime — never compiled into the app.
    /// </summary>
    public sealed class SciterView : HwndHost
    {
        /// <summary>
        /// Resolved once in the constructor, so changing PreviewDirOverride later does not affect
        /// views that already exist.
        /// </summary>
        private readonly string _htmPath;
        private readonly object _bridge;
        /// <summary>
        /// Null until BuildWindowCore gets past CreateChild; while it is null, RunBridgeCall
        /// answers with an empty body.
        /// </summary>
        private SciterBridgeDispatch _dispatch;
        private IntPtr _hwnd;
        /// <summary>
        /// True only after LoadFile succeeds, and reset on destroy; it decides whether Post
        /// evaluates now or queues.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Holds messages posted before the page is ready; FlushPending sends them in posting order
        /// and then empties the list.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _pending =
            new System.Collections.Generic.List<string>();

        /// <summary>Optional override directory for the .htm. If set, every
        /// new SciterView loads its .htm from here instead of the built-in
        /// web folder. Null = use built-in.</summary>
        public static string PreviewDirOverride;

        [DllImport("user32.dll")] private static extern bool DestroyWindow(IntPtr hWnd);

        public SciterView(string htmFileName, object bridge)
        {
            _bridge = bridge;
            // An empty override counts as unset, like null. For example, "main.htm" with no
            // override gives <exe>\sciter\web\main.htm.
            var dir = string.IsNullOrEmpty(PreviewDirOverride) ? WebDir() : PreviewDirOverride;
            _htmPath = Path.Combine(dir, htmFileName);
        }

        /// <summary>Directory holding the .htm files: the `sciter\web` folder
        /// beside the exe by default, the `web` folder beside the exe as a
        /// trimmed-layout fallback.</summary>
        internal static string WebDir()
        {
            string exe = AppDomain.CurrentDomain.BaseDirectory;

            string embedded = Path.Combine(exe, "sciter", "web");
            if (Directory.Exists(embedded)) return embedded;

            string fallback = Path.Combine(exe, "web");
            // If neither folder exists, the default path is still returned, so the missing page
            // shows up as exists=False in the log rather than as a null path.
            return Directory.Exists(fallback) ? fallback : embedded;
        }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            try
            {
                // Idempotent after the first success; it throws if the native table cannot be
                // obtained.
                Engine.Ensure();
                Dbg("Ensure ok. parent=" + hwndParent.Handle.ToInt64() + " htm=" + _htmPath + " exists=" + File.Exists(_htmPath));
                // This is only a starting size; WPF layout of the HwndHost positions and sizes the
                // child afterwards.
                var frame = new Engine.RECT { left = 0, top = 0, right = 300, bottom = 120 };
                _hwnd = Engine.CreateChild(frame, hwndParent.Handle);
                Dbg("CreateChild -> hwnd=" + _hwnd.ToInt64());
                // On failure no dispatcher, registration or callback is set up, and the view stays
                // not ready.
                if (_hwnd == IntPtr.Zero) { Dbg("CreateChild returned 0"); return new HandleRef(this, IntPtr.Zero); }

                // The dispatcher, map entry and callback are all in place before LoadFile, because
                // tqcall requests can arrive while the page is still loading and are looked up by
                // handle.
                _dispatch = new SciterBridgeDispatch(_bridge);
                Engine.Register(_hwnd, this);
                Engine.AttachCallback(_hwnd);
                var ok = Engine.LoadFile(_hwnd, _htmPath);
                Dbg("LoadFile -> " + ok);
                // If loading fails, _ready stays false and every later Post keeps queuing.
                if (ok) { _ready = true; FlushPending(); }
                return new HandleRef(this, _hwnd);
            }
            catch (Exception ex) { Dbg("EXCEPTION " + ex); throw; }
        }

        /// <summary>
        /// The shared log lives under the common application data folder in BRATELIN\logs; the
        /// engine's own debug messages are written here too.
        /// </summary>
        private static readonly string _dbgLog =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRATELIN", "logs", "sciterview.log");

        internal static void Dbg(string s)
        {
            try
            {
                // The directory is ensured on every call, and any I/O error is swallowed so that
                // logging never throws into callers, native callbacks included.
                Directory.CreateDirectory(Path.GetDirectoryName(_dbgLog));
                File.AppendAllText(_dbgLog, DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + Environment.NewLine);
            }
            catch { }
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            // The handle is unregistered first, so bridge calls looked up afterwards find no
            // dispatcher; each step has its own try so one failure does not skip the rest.
            try { Engine.Unregister(_hwnd); } catch { }
            try { if (_hwnd != IntPtr.Zero) Engine.DestroyWindow(_hwnd); } catch { }
            // After this, Post queues instead of evaluating on a dead handle.
            _hwnd = IntPtr.Zero; _ready = false;
        }

        /// <summary>Hop script data UI-ward. Queued until the page has loaded.</summary>
        public void Post(string json)
        {
            // Null or empty messages are dropped, not queued.
            if (string.IsNullOrEmpty(json)) return;
            if (_ready && _hwnd != IntPtr.Zero) Engine.PushToUi(_hwnd, json);
            else _pending.Add(json);
        }

        /// <summary>
        /// Each push has its own try, so one failing message does not stop the rest from being
        /// sent.
        /// </summary>
        private void FlushPending()
        {
            foreach (var j in _pending)
                try { Engine.PushToUi(_hwnd, j); } catch { }
            _pending.Clear();
        }

        /// <summary>Flip the document's theme attribute.</summary>
        public void SetTheme(bool dark)
        {
            try
            {
                // Only two fixed literals are spliced in, so no escaping is needed; the && chain
                // keeps the script from failing when no document exists yet.
                var js = "document && document.documentElement && document.documentElement.setAttribute('theme','"
                       + (dark ? "dark" : "light") + "')";
                // Unlike Post, nothing is queued: a theme set before the window exists is lost.
                if (_hwnd != IntPtr.Zero) Engine.Eval(_hwnd, js);
            }
            catch { }
        }

        /// <summary>
        /// Read by RunBridgeCall on a pool thread to find the handler for a request.
        /// </summary>
        internal SciterBridgeDispatch Dispatch => _dispatch;

        /// <summary>
        /// Direct P/Invoke to the Sciter engine (SciterCreateWindow /
        /// SciterLoadFile / SciterSetCallback). No managed engine loop, no Invoke.
        /// </summary>
        internal static class Engine
        {
            private static readonly object _gate = new object();
            /// <summary>
            /// Checked once before taking _gate and again inside it, so only the first caller does
            /// the setup.
            /// </summary>
            private static bool _init;
            private static FnCreateWindow _createWindow;
            private static FnLoadFile _loadFile;
            private static FnSetCallback _setCallback;
            private static FnEval _eval;
            private static FnDataReadyAsync _dataReadyAsync;
            private static FnSetupDebugOutput _setupDebug;
            private static DebugOutputProc _dbgProc;
            /// <summary>
            /// One delegate instance is shared by every view's window.
            /// </summary>
            private static SciterHostCallback _cbKeepAlive;

            // hwnd → SciterView, so the host callback (fired on a Sciter engine
            // thread) can find which view a bridge call belongs to.
            private static readonly System.Collections.Generic.Dictionary<IntPtr, SciterView> _views =
                new System.Collections.Generic.Dictionary<IntPtr, SciterView>();
            /// <summary>
            /// _viewsLock guards only the map. _dispatchLock is a single lock across all views, so
            /// bridge calls never overlap, even when they come from different windows.
            /// </summary>
            private static readonly object _viewsLock = new object();
            private static readonly object _dispatchLock = new object();

            private const uint SW_CHILD = 1u;
            private const uint SC_LOAD_DATA = 1u;
            private const uint LOAD_DELAYED = 2u;

            [DllImport("sciter.dll", CallingConvention = CallingConvention.Cdecl)]
            private static extern IntPtr SciterAPI();

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern bool SetDllDirectory(string path);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal delegate void DebugOutputProc(IntPtr param, uint subsystem, uint severity,
                [MarshalAs(UnmanagedType.LPWStr)] string text, uint textLen);

            internal struct RECT { public int left, top, right, bottom; }

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate uint SciterHostCallback(IntPtr pns, IntPtr callbackParam);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal delegate IntPtr FnCreateWindow(uint flags, ref RECT frame, IntPtr wdelegate,
                IntPtr wdelegateParam, IntPtr parent);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal delegate bool FnLoadFile(IntPtr hwnd,
                [MarshalAs(UnmanagedType.LPWStr)] string filename);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void FnSetCallback(IntPtr hwnd, SciterHostCallback cb, IntPtr cbParam);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void FnSetupDebugOutput(IntPtr hwndOrNull, IntPtr param, DebugOutputProc pfOutput);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal delegate bool FnDataReadyAsync(IntPtr hwnd,
                [MarshalAs(UnmanagedType.LPWStr)] string uri, IntPtr data, uint dataLen, IntPtr requestId);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal delegate bool FnEval(IntPtr hwnd,
                [MarshalAs(UnmanagedType.LPWStr)] string script, uint scriptLen, IntPtr pRetVal);

            internal static void Ensure()
            {
                if (_init) return;
                lock (_gate)
                {
                    if (_init) return;
                    // Runs before the first SciterAPI call so that the native library resolves
                    // from RuntimeDir; a failure here is ignored and normal search rules apply.
                    try { SetDllDirectory(RuntimeDir()); } catch { }

                    IntPtr api = SciterAPI();
                    if (api == IntPtr.Zero)
                        throw new InvalidOperationException("sciter.dll not loaded (SciterAPI == null).");

                    // _SciterAPI_ vtable: {size uint, _reserved uint, fn ptrs…}.
                    _createWindow  = Get<FnCreateWindow>(api, 30);
                    _loadFile      = Get<FnLoadFile>(api, 6);
                    _setCallback   = Get<FnSetCallback>(api, 8);
                    _eval          = Get<FnEval>(api, 17);
                    _dataReadyAsync = Get<FnDataReadyAsync>(api, 3);
                    _setupDebug    = Get<FnSetupDebugOutput>(api, 31);

                    _cbKeepAlive = OnSciterCallback;     // keep alive so the GC never collects it
                    _dbgProc = OnDebugOutput;            // keep alive — the engine holds this pointer

                    // Must be set up BEFORE SciterLoadFile so parse-time issues (missing image/style/
                    // script targets) actually surface. Adds engine-internal messages to the same log.
                    try { if (_setupDebug != null) _setupDebug(IntPtr.Zero, IntPtr.Zero, _dbgProc); } catch { }
                    // Set last, so if SciterAPI throws, _init stays false and the next Ensure
                    // retries.
                    _init = true;
                }
            }

            /// <summary>
            /// No window delegate or delegate parameter is passed; the child only receives engine
            /// notifications through AttachCallback.
            /// </summary>
            internal static IntPtr CreateChild(RECT frame, IntPtr parent) =>
                _createWindow(SW_CHILD, ref frame, IntPtr.Zero, IntPtr.Zero, parent);

            internal static bool LoadFile(IntPtr hwnd, string path) => _loadFile(hwnd, path);

            /// <summary>
            /// The callback parameter is zero, so the callback identifies the view only by the hwnd
            /// field of each notification.
            /// </summary>
            internal static void AttachCallback(IntPtr hwnd) => _setCallback(hwnd, _cbKeepAlive, IntPtr.Zero);

            private static void OnDebugOutput(IntPtr param, uint subsystem, uint severity, string text, uint textLen)
            {
                // Subsystem codes without a name are logged with their number, e.g. 1 becomes
                // "SUB1"; every severity of 2 or more is logged as ERROR.
                string ss = 0u == subsystem ? "DOM" : 2u == subsystem ? "CSS" : 3u == subsystem ? "SCRIPT" : "SUB" + subsystem;
                string sev = 0u == severity ? "INFO" : 1u == severity ? "WARN" : 2u <= severity ? "ERROR" : "?";
                // Carriage returns and trailing newlines are removed so that most messages take
                // one log line.
                var line = "[" + ss + "/" + sev + "] " + (text ?? "").Replace("\r", "").TrimEnd('\n');
                SciterView.Dbg(line);
            }

            internal static void Register(IntPtr hwnd, SciterView view)
            {
                // The indexer overwrites any earlier entry for the same handle.
                lock (_viewsLock) _views[hwnd] = view;
            }

            internal static void Unregister(IntPtr hwnd)
            {
                lock (_viewsLock) _views.Remove(hwnd);
            }

            /// <summary>Run JS in the view (for theme flips). Returns nothing —
            /// failures surface as debug output callbacks.</summary>
            internal static void Eval(IntPtr hwnd, string script)
            {
                // The length passed is in UTF-16 code units, matching the wide-string marshalling.
                try { _eval(hwnd, script, (uint)script.Length, IntPtr.Zero); } catch { }
            }

            /// <summary>Push a JSON envelope into the page through window.__tqPush.</summary>
            internal static void PushToUi(IntPtr hwnd, string json)
            {
                // This is a silent no-op before Ensure has filled _eval.
                if (hwnd == IntPtr.Zero || _eval == null || string.IsNullOrEmpty(json)) return;
                // The JSON is spliced in raw as a script expression, so it must already be a valid
                // literal; if the page defines no __tqPush, the guard makes it do nothing.
                var script = "window.__tqPush && window.__tqPush(" + json + ")";
                try { _eval(hwnd, script, (uint)script.Length, IntPtr.Zero); } catch { }
            }

            private static uint OnSciterCallback(IntPtr pns, IntPtr param)
            {
                // SCITER_CALLBACK_NOTIFICATION layout:
                //   0  code (4) 4 pad 8 hwnd 16 uri* 24 text* 32 dataSize 40 requestId 48
                const int OFF_CODE = 0, OFF_HWND = 8, OFF_URI = 16,
                          OFF_REQ = 40, LOAD_OK = 0;
                try
                {
                    // Notifications other than load-data get LOAD_OK, which leaves normal engine
                    // behaviour in place.
                    if (Marshal.ReadInt32(pns, OFF_CODE) != SC_LOAD_DATA) return LOAD_OK;

                    IntPtr uriPtr = Marshal.ReadIntPtr(pns, OFF_URI);
                    var uri = uriPtr == IntPtr.Zero ? null : Marshal.PtrToStringUni(uriPtr);
                    // "tqcall:" may appear anywhere in the URI, matched case-insensitively, so
                    // scheme prefixes before it are tolerated.
                    if (string.IsNullOrEmpty(uri) || uri.IndexOf("tqcall:", StringComparison.OrdinalIgnoreCase) < 0)
                        return LOAD_OK; // let the engine load normal resources

                    // The request id is carried through to DeliverAsync so that the engine can
                    // match the later reply to this load.
                    var requestId = Marshal.ReadIntPtr(pns, OFF_REQ);
                    var targetHwnd = Marshal.ReadIntPtr(pns, OFF_HWND);

                    // Run the bridge call off the engine thread, then hand the
                    // body back with SciterDataReadyAsync.
                    System.Threading.ThreadPool.QueueUserWorkItem(_ => RunBridgeCall(uri, requestId, targetHwnd));
                    // Tells the engine that the data will arrive later through the async call,
                    // instead of loading the URI itself.
                    return LOAD_DELAYED;
                }
                catch { return LOAD_OK; }
            }

            /// <summary>
            /// Runs on a pool thread and always ends in DeliverAsync, whether the result is a real
            /// body, an empty body when no view is found, or an error object.
            /// </summary>
            private static void RunBridgeCall(string uri, IntPtr requestId, IntPtr hwnd)
            {
                string body;
                try
                {
                    string method, args;
                    ParseTqCall(uri, out method, out args);

                    SciterView view;
                    lock (_viewsLock) _views.TryGetValue(hwnd, out view);
                    var dispatch = view != null ? view.Dispatch : null;
                    // An unknown handle or a missing dispatcher yields an empty body rather than
                    // an error.
                    if (dispatch == null) body = "";
                    else
                    {
                        // Serialize bridge calls.
                        lock (_dispatchLock) body = dispatch.Invoke(method, args) ?? "";
                    }
                }
                catch (Exception ex)
                {
                    // Double quotes are turned into apostrophes before serializing; for example,
                    // the message Bad "x" yields {"error":"Bad 'x'"}.
                    body = "{\"error\":" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize((ex.Message ?? "").Replace("\"", "'")) + "}";
                }

                DeliverAsync(uri, requestId, body, hwnd);
            }

            private static void DeliverAsync(string uri, IntPtr requestId, string body, IntPtr hwnd)
            {
                try
                {
                    // Replies are dropped when the engine is not initialised or the handle is
                    // zero.
                    if (_dataReadyAsync == null || hwnd == IntPtr.Zero) return;
                    var bytes = System.Text.Encoding.UTF8.GetBytes(body ?? "");
                    // At least one byte is allocated so that the pointer is non-null even for an
                    // empty body; the buffer is freed as soon as the call returns.
                    var data = Marshal.AllocHGlobal(bytes.Length == 0 ? 1 : bytes.Length);
                    try
                    {
                        if (bytes.Length > 0) Marshal.Copy(bytes, 0, data, bytes.Length);
                        _dataReadyAsync(hwnd, uri, data, (uint)bytes.Length, requestId);
                    }
                    finally { Marshal.FreeHGlobal(data); }
                }
                catch { }
            }

            /// <summary>
            /// For example, "tqcall:getStatus?args=%7B%7D" gives method "getStatus" and args "{}".
            /// Without '?', args stay null. Pairs without '=' are ignored, keys are matched
            /// case-insensitively, and a repeated args key keeps the last value.
            /// </summary>
            private static void ParseTqCall(string uri, out string method, out string argsJson)
            {
                method = ""; argsJson = null;
                int i = uri.IndexOf("tqcall:", StringComparison.OrdinalIgnoreCase);
                string rest = uri.Substring(i + "tqcall:".Length);
                int q = rest.IndexOf('?');
                if (q < 0) { method = rest.Trim(); return; }
                method = rest.Substring(0, q).Trim();
                foreach (var pair in rest.Substring(q + 1).Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq >= 0 && pair.Substring(0, eq).Equals("args", StringComparison.OrdinalIgnoreCase))
                        argsJson = Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            }

            private static string RuntimeDir()
            {
                string exe = AppDomain.CurrentDomain.BaseDirectory;
                string rt = Path.Combine(exe, "runtime");
                string dll = Path.Combine(rt, "sciter.dll");
                // Uses the runtime subfolder when sciter.dll is found there, otherwise the exe
                // folder.
                return (Directory.Exists(dll) || File.Exists(dll)) ? rt : exe;
            }

            /// <summary>
            /// Each slot is read at byte offset 8 plus index times pointer size, skipping the two
            /// 4-byte header fields; for example, index 6 on 64-bit reads offset 8 + 48 = 56.
            /// </summary>
            private static T Get<T>(IntPtr api, int index) where T : class =>
                Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(api, 8 + index * IntPtr.Size));

            /// <summary>
            /// Called by DestroyWindowCore to tear down the engine's child window.
            /// </summary>
            [DllImport("user32.dll")] internal static extern bool DestroyWindow(IntPtr hWnd);
        }
    }
}
