/*
 * Provides Sciter-backed tray windows that each show one bundled page and talk to it through JSON
 * messages. The abstract base builds the SciterView for a page name mapped from .html to .htm,
 * keeps the title bar and page theme in step with the saved theme setting, and offers Post plus
 * the J string-escaping helper. Each sealed subclass sets its own window chrome, connects RtBridge
 * callbacks so the page can resize, hide or close it, and assembles a typed payload. Corner toasts
 * pin themselves to the lower right of the work area and several close themselves on a
 * DispatcherTimer, while the ask and activity windows are normal resizable windows.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using BrateLin.Engine;

namespace BrateLin.Tray
{
    // Base for the Sciter notification/tool windows. Hosts a single SciterView showing
    // the matching bundled page and pushes JSON payloads to it.
    public abstract class WebNotifyWindow : Window
    {
        /// <summary>
        /// Created in the constructor and disposed when the window closes; subclasses send payloads
        /// through Post rather than calling it directly.
        /// </summary>
        protected readonly SciterView View;
        protected readonly RtBridge Bridge;
        private readonly List<string> _pending = new List<string>();

        protected WebNotifyWindow(string page, RtBridge bridge)
        {
            Bridge = bridge;
            View = new SciterView(MapPage(page), bridge);
            Content = View;

            // Titlebar chrome and page theme track the persisted theme; polled once a
            // second and applied only when it changes.
            bool? lastDark = null;
            // lastDark starts null, so the first call always applies chrome and page theme; later
            // calls return early until the setting flips between carbon and another theme.
            void ApplyThemeChrome()
            {
                try
                {
                    bool dark = IsDark();
                    if (lastDark == dark) return;
                    lastDark = dark;
                    WindowChromeHelper.ApplyChrome(this, dark);
                    try { View.SetTheme(dark); } catch { }
                }
                catch { }
            }
            // Polling is the only way a theme change reaches an open window, so a new theme shows
            // up within about one second.
            var themeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            themeTimer.Tick += (s, e) => ApplyThemeChrome();
            // Chrome is applied on Loaded because the window handle exists by then.
            Loaded += (s, e) => ApplyThemeChrome();
            Loaded += (s, e) => { try { themeTimer.Start(); } catch { } };
            // Closing stops the poll timer and disposes the view, so a closed window cannot be
            // shown again.
            Closed += (s, e) => { try { themeTimer.Stop(); } catch { } try { View?.Dispose(); } catch { } };
        }

        // Page names are passed as "*.html"; the bundled pages are "*.htm".
        private static string MapPage(string page)
        {
            if (string.IsNullOrEmpty(page)) return page;
            // Example: "rt-toast.html" becomes "rt-toast.htm"; names already ending in .htm pass
            // through unchanged.
            if (page.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                return page.Substring(0, page.Length - ".html".Length) + ".htm";
            return page;
        }

        private static bool IsDark()
        {
            // Only the theme value "carbon" counts as dark; any failure to load settings falls
            // back to light.
            try { return BrateLinSettings.Load().Theme == "carbon"; }
            catch { return false; }
        }

        protected void Post(string json)
        {
            // A failing view swallows the message, so that payload is lost without any error.
            try { View.Post(json); } catch { }
        }

        // JSON string literal for payload values.
        protected static string J(string s)
        {
            // Null becomes the bare JSON null; otherwise the result is quoted, e.g. a"b plus
            // newline becomes "a\"b\n".
            if (s == null) return "null";
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '\\') sb.Append("\\\\");
                else if (c == '"') sb.Append("\\\"");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }

    // rt-toast.html — bottom-right always-on-top detection toast.
    public sealed class ToastWindow : WebNotifyWindow
    {
        /// <summary>
        /// Built once and reused: the page hides it rather than closing it, and AddDetection shows
        /// it again.
        /// </summary>
        public ToastWindow(RtBridge bridge) : base("rt-toast.html", bridge)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = false;
            Background = Brushes.White;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            Width = 452;
            Height = 150;
            Title = "MisaTro";
            // The page reports its content size; height is kept at least 60 (e.g. 40 becomes 60)
            // and the window is re-anchored so its bottom edge stays put.
            bridge.OnResizeTo = (w, h) => Dispatcher.Invoke(() =>
            {
                Width = w;
                Height = Math.Max(60, h);
                Reposition();
            });
            // Hide, not Close, keeps the window and its view alive for later detections.
            bridge.OnHide = () => Dispatcher.Invoke(() => { try { Hide(); } catch { } });
        }

        /// <summary>
        /// Must run on the window's UI thread, since it calls Show and reads IsVisible directly.
        /// </summary>
        public void AddDetection(string malware, string file, string path, string source,
            string status, string category, string id, string pid, string preview = null)
        {
            var sb = new StringBuilder("{\"type\":\"detection\"");
            sb.Append(",\"malware\":").Append(J(malware));
            sb.Append(",\"file\":").Append(J(file));
            sb.Append(",\"path\":").Append(J(path));
            sb.Append(",\"src\":").Append(J(source));
            sb.Append(",\"status\":").Append(J(status));
            sb.Append(",\"category\":").Append(J(category));
            sb.Append(",\"id\":").Append(J(id));
            // pid and preview are left out of the payload when empty, so the page sees them as
            // absent rather than as empty strings.
            if (!string.IsNullOrEmpty(pid)) sb.Append(",\"pid\":").Append(J(pid));
            if (!string.IsNullOrEmpty(preview)) sb.Append(",\"preview\":").Append(J(preview));
            sb.Append('}');
            // Only a hidden toast is shown and repositioned; an already visible one keeps its
            // place while the page adds the entry.
            if (!IsVisible) { Show(); Reposition(); }
            Post(sb.ToString());
        }

        public void ShowReboot(int count)
        {
            if (!IsVisible) { Show(); Reposition(); }
            // A count below 1 is sent as 1, e.g. 0 becomes 1.
            Post("{\"type\":\"reboot\",\"count\":" + (count < 1 ? 1 : count).ToString() + "}");
        }

        /// <summary>
        /// Posts only and never shows the window, so a hidden toast does not display the
        /// remediation until it is shown again.
        /// </summary>
        public void AddRemediation(string path, string remLines)
        {
            var sb = new StringBuilder("{\"type\":\"remediation\"");
            sb.Append(",\"path\":").Append(J(path));
            sb.Append(",\"rem\":").Append(J(remLines));
            sb.Append('}');
            Post(sb.ToString());
        }

        /// <summary>
        /// Places the window 4 units in from the work area's right and bottom edges; e.g. with a
        /// right edge of 1920 and width 452, Left is 1464.
        /// </summary>
        private void Reposition()
        {
            try
            {
                var wa = SystemParameters.WorkArea;
                Left = wa.Right - Width - 4;
                Top = wa.Bottom - Height - 4;
            }
            catch { }
        }
    }

    // rt-scan-complete.html — bottom-right toast when a scan finishes; closes itself
    // after 15 seconds.
    public sealed class ScanCompleteToast : WebNotifyWindow
    {
        private readonly int _count;
        private readonly string _breakdown;
        private readonly string _mode;
        private readonly string _hwnd;

        /// <summary>
        /// One instance per finished scan; it closes rather than hides, so each scan gets a new
        /// toast.
        /// </summary>
        public ScanCompleteToast(RtBridge bridge, int count, string breakdown, string mode, IntPtr hwnd)
            : base("rt-scan-complete.html", bridge)
        {
            _count = count;
            _breakdown = breakdown ?? "";
            _mode = mode ?? "";
            // The handle is sent as a decimal string, e.g. IntPtr.Zero becomes "0".
            _hwnd = hwnd.ToInt64().ToString();
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = false;
            Background = Brushes.White;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            Width = 452;
            Height = 130;
            Title = "MisaTro";
            bridge.OnResizeTo = (w, h) => Dispatcher.Invoke(() =>
            {
                Width = w;
                Height = Math.Max(60, h);
                Reposition();
            });
            // Here the page's hide request closes the window, which also stops the theme timer and
            // disposes the view through the base Closed handler.
            bridge.OnHide = () => Dispatcher.Invoke(() => { try { Close(); } catch { } });
            // The payload is pushed only after Loaded, when the view exists on screen.
            Loaded += (s, e) => { Show(); Reposition(); PushPayload(); };
            // The 15-second countdown starts in the constructor, so it covers the time before the
            // window appears as well as the time it is shown.
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            t.Tick += (a, b) => { t.Stop(); try { Close(); } catch { } };
            t.Start();
        }

        private void PushPayload()
        {
            var sb = new StringBuilder("{\"type\":\"scan-complete\"");
            sb.Append(",\"count\":").Append(_count);
            sb.Append(",\"breakdown\":").Append(J(_breakdown));
            sb.Append(",\"mode\":").Append(J(_mode));
            sb.Append(",\"hwnd\":").Append(J(_hwnd));
            sb.Append('}');
            Post(sb.ToString());
        }

        private void Reposition()
        {
            try
            {
                var wa = SystemParameters.WorkArea;
                Left = wa.Right - Width - 4;
                Top = wa.Bottom - Height - 4;
            }
            catch { }
        }
    }

    // rt-vdb-toast.html — corner virus database update toast (UpdateContent drives the
    // state changes and auto-dismiss).
    public sealed class VdbToast : WebNotifyWindow
    {
        private string _kind;
        private string _title;
        private string _sub;
        private DispatcherTimer _dismiss;

        public VdbToast(RtBridge bridge, string kind, string title, string sub)
            : base("rt-vdb-toast.html", bridge)
        {
            // Null arguments fall back to a downloading state with a default title and empty sub.
            _kind = kind ?? "downloading";
            _title = title ?? "Updating Virus Database";
            _sub = sub ?? "";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = false;
            Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF8, 0xFA));
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            Width = 380;
            Height = 130;
            Title = "MisaTro";
            bridge.OnHide = () => Dispatcher.Invoke(() => { try { Close(); } catch { } });
            // The payload and dismiss timer start on Loaded; UpdateContent can be called later to
            // move the same toast through its states.
            Loaded += (s, e) => { Reposition(); PushPayload(); ArmDismissTimer(); };
        }

        // Repushes the payload with the new state and resets the auto-dismiss timer
        // (shorter for the terminal "reloaded" / "failed" states).
        public void UpdateContent(string kind, string title, string sub)
        {
            // Runs through the dispatcher so callers on any thread can update the toast.
            Dispatcher.Invoke(() =>
            {
                // A null argument keeps the previous value, so callers can change only the state.
                _kind = kind ?? _kind;
                _title = title ?? _title;
                _sub = sub ?? _sub;
                PushPayload();
                ArmDismissTimer();
            });
        }

        private void ArmDismissTimer()
        {
            try { _dismiss?.Stop(); } catch { }
            // The terminal states "reloaded" and "failed" close after 8 s; any other state stays
            // up to 60 s, and each update restarts the countdown.
            int seconds = (_kind == "reloaded" || _kind == "failed") ? 8 : 60;
            _dismiss = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            // Each timer closes the window once; the previous timer was stopped above, so only the
            // newest countdown can close it.
            _dismiss.Tick += (a, b) => { try { _dismiss.Stop(); } catch { } try { Close(); } catch { } };
            _dismiss.Start();
        }

        /// <summary>
        /// The version comes from the data directory's file first, then from the engine subfolder,
        /// and only then from a purely numeric sub. E.g. sub " 12345 " gives "12345", while "v2"
        /// leaves the version empty.
        /// </summary>
        private void PushPayload()
        {
            // The database version lives in vdb-version.txt under the data dir (or its
            // engine subfolder); read it best-effort.
            string version = "";
            try
            {
                var dataDir = BrateLinSettings.DataDir;
                var vf = System.IO.Path.Combine(dataDir, "vdb-version.txt");
                var ef = System.IO.Path.Combine(dataDir, "engine", "vdb-version.txt");
                if (System.IO.File.Exists(vf)) version = System.IO.File.ReadAllText(vf).Trim();
                else if (System.IO.File.Exists(ef)) version = System.IO.File.ReadAllText(ef).Trim();
            }
            catch { }
            if (string.IsNullOrEmpty(version) && !string.IsNullOrEmpty(_sub) &&
                System.Text.RegularExpressions.Regex.IsMatch(_sub.Trim(), @"^[0-9]+$"))
            {
                // If the caller passed a bare numeric version as the sub, use it.
                version = _sub.Trim();
            }
            // Only kind and version reach the page; title and sub affect the payload only through
            // that numeric fallback.
            var sb = new StringBuilder("{\"type\":\"vdb\"");
            sb.Append(",\"kind\":").Append(J(_kind));
            sb.Append(",\"version\":").Append(J(version));
            sb.Append('}');
            Post(sb.ToString());
        }

        private void Reposition()
        {
            try
            {
                var wa = SystemParameters.WorkArea;
                Left = wa.Right - Width - 4;
                Top = wa.Bottom - Height - 4;
            }
            catch { }
        }
    }

    // web-block-toast.html — blocked web host toast, lower-right; dismissed by the page
    // (Bridge.OnHide) or after 12 seconds.
    public sealed class WebBlockToast : WebNotifyWindow
    {
        private readonly string _cat, _host, _proc;
        private DispatcherTimer _dismiss;

        public WebBlockToast(RtBridge bridge, string cat, string host, string proc = "")
            : base("web-block-toast.html", bridge)
        {
            // The category is lowercased so the page can match it without caring about case.
            _cat = (cat ?? "").ToLowerInvariant();
            _host = host ?? "";
            _proc = proc ?? "";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = false;
            Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF8, 0xFA));
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            Width = 380;
            Height = 168;
            Title = "MisaTro";
            // The page's dismiss request closes the toast outright.
            bridge.OnHide = () => Dispatcher.Invoke(() => { try { Close(); } catch { } });
            Loaded += (s, e) => { Reposition(); PushPayload(); ArmDismiss(); };
        }

        private void PushPayload()
        {
            var sb = new StringBuilder("{\"type\":\"webblock\"");
            sb.Append(",\"cat\":").Append(J(_cat));
            sb.Append(",\"host\":").Append(J(_host));
            sb.Append(",\"proc\":").Append(J(_proc));
            sb.Append('}');
            Post(sb.ToString());
        }

        /// <summary>
        /// Armed once on Loaded; nothing else restarts it.
        /// </summary>
        private void ArmDismiss()
        {
            try { _dismiss?.Stop(); } catch { }
            _dismiss = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
            _dismiss.Tick += (a, b) => { try { _dismiss.Stop(); } catch { } try { Close(); } catch { } };
            _dismiss.Start();
        }

        private void Reposition()
        {
            try
            {
                var wa = SystemParameters.WorkArea;
                Left = wa.Right - Width - 4;
                Top = wa.Bottom - Height - 4;
            }
            catch { }
        }
    }

    // rt-ask.html — detection window with per-item actions; the page closes it through
    // OnCloseAsk.
    public sealed class AskWindow : WebNotifyWindow
    {
        /// <summary>
        /// Opens centered on screen and is closed by the page through OnCloseAsk.
        /// </summary>
        public AskWindow(RtBridge bridge) : base("rt-ask.html", bridge)
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            ShowInTaskbar = true;
            Width = 940;
            Height = 540;
            MinWidth = 760;
            MinHeight = 380;
            Title = "MisaTro";
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            bridge.OnCloseAsk = () => Dispatcher.Invoke(() => { try { Close(); } catch { } });
        }

        /// <summary>
        /// Sends detections without status, pid or preview fields, unlike the toast's version of
        /// this method.
        /// </summary>
        public void AddDetection(string malware, string file, string path, string source, string category, string id)
        {
            var sb = new StringBuilder("{\"type\":\"detection\"");
            sb.Append(",\"malware\":").Append(J(malware));
            sb.Append(",\"file\":").Append(J(file));
            sb.Append(",\"path\":").Append(J(path));
            sb.Append(",\"src\":").Append(J(source));
            sb.Append(",\"category\":").Append(J(category));
            sb.Append(",\"id\":").Append(J(id));
            sb.Append('}');
            // Repeated detections reuse the same window, showing it only when it is hidden.
            if (!IsVisible) Show();
            // Setting Topmost on and then off raises the window above others without leaving it
            // always-on-top.
            try { Activate(); Topmost = true; Topmost = false; } catch { } // bring to the front
            Post(sb.ToString());
        }
    }

    // rt-activity.html — the long-form past detections window; the page closes it
    // through OnCloseAsk.
    public sealed class ActivityFullWindow : WebNotifyWindow
    {
        public ActivityFullWindow(RtBridge bridge) : base("rt-activity.html", bridge)
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            ShowInTaskbar = true;
            Width = 1040;
            Height = 640;
            MinWidth = 820;
            MinHeight = 460;
            Title = "MisaTro";
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            bridge.OnCloseAsk = () => Dispatcher.Invoke(() => { try { Close(); } catch { } });
        }

        /// <summary>
        /// Brings the window forward and sends a bare refresh message; the page decides what to
        /// reload.
        /// </summary>
        public void Refresh()
        {
            try { Activate(); } catch { }
            Post("{\"type\":\"refresh\"}");
        }
    }
}
