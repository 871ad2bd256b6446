/*
 * Runs the tray process as a single instance per session, with a notification-area menu whose Exit
 * item is the only way it ends. Events from the detection-log watcher and the tier watcher are
 * queued onto the UI dispatcher through Ui, and each one opens or feeds a window. Every window
 * gets its own fresh RtBridge from Bridge(), and the bridge's callbacks can open further windows
 * the same way. A reboot prompt appears at startup when a locked-file removal is still pending.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using BrateLin.Engine;
using Forms = System.Windows.Forms;

namespace BrateLin.Tray
{
    /// <summary>
    /// The tray program: a notification-area icon (Settings, Quarantine, Exit), the detection log
    /// watcher handing each event to the window that shows it, the tier-change balloon and the
    /// reboot prompt for a pending locked-file removal.
    /// </summary>
    public sealed class App : Application
    {
        private Forms.NotifyIcon _icon;
        private DetectionWatcher _watcher;
        private TierChangeWatcher _tier;
        private Quarantine _quarantine;
        private ToastWindow _toast;
        private AskWindow _ask;

        [STAThread]
        public static void Main()
        {
            // The mutex is held until Run returns, so a second launch in the same session sees
            // first == false.
            using (var single = new Mutex(true, @"Local\BrateLin.Tray", out bool first))
            {
                // The second instance exits without showing anything.
                if (!first) return;
                // With OnExplicitShutdown, closing every window leaves the process running; only
                // Shutdown, from the Exit item, ends it.
                new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            string quarantineDir = Path.Combine(BrateLinSettings.DataDir, "quarantine");
            _quarantine = new Quarantine(quarantineDir);

            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Settings", null, (s, a) => new SettingsWindow().Show());
            menu.Items.Add("Quarantine", null, (s, a) => OpenQuarantine());
            menu.Items.Add("Exit", null, (s, a) => Shutdown());
            _icon = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Shield, Text = "MisaTro Anti-Malware", ContextMenuStrip = menu, Visible = true };
            _icon.DoubleClick += (s, a) => OpenQuarantine();

            _watcher = new DetectionWatcher(Path.Combine(quarantineDir, "quarantine_log.jsonl"));
            // Each handler goes through Ui, so windows are created and updated on the dispatcher
            // thread however the watcher raises its events.
            _watcher.Threat += (malware, original, source, status, id, killed, category, preview) => Ui(() =>
            {
                // A detection left for the user's decision goes to the window with per-item actions.
                if (string.Equals(status, "review", StringComparison.OrdinalIgnoreCase))
                    Ask().AddDetection(malware, Path.GetFileName(original), original, source, category, id);
                else
                    Toast().AddDetection(malware, Path.GetFileName(original), original, source, status, category, id, killed, preview);
            });
            _watcher.Remediation += (original, rem) => Ui(() => Toast().AddRemediation(original, rem));
            // The count and breakdown are ignored, and nothing is shown unless a reboot is needed.
            _watcher.ThreatsNeutralized += (count, breakdown, reboot) => { if (reboot) Ui(() => Toast().ShowReboot(count)); };
            _watcher.ScanComplete += (count, breakdown, mode, hwnd) => Ui(() => new ScanCompleteToast(Bridge(), count, breakdown, mode, hwnd).Show());
            _watcher.WebBlock += (cat, host, proc) => Ui(() => new WebBlockToast(Bridge(), cat, host, proc).Show());
            _watcher.RansomBlocked += (time, image, reason, trigger, hint) => Ui(() => new RansomAlertWindow(Bridge()).Show());
            _watcher.OpenCanaryPaths += () => Ui(() => new CanaryPathsWindow(Bridge()).Show());
            _watcher.Start();

            _tier = new TierChangeWatcher();
            _tier.Changed += (from, to) => Ui(() => _icon.ShowBalloonTip(8000, "MisaTro Anti-Malware", from + " → " + to, Forms.ToolTipIcon.Info));
            _tier.Start();

            // Checked once at startup; later pending reboots are not picked up here.
            if (RebootFlag.IsSet()) new RebootPromptWindow().ShowForPending();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The null checks cover fields that were never set because OnStartup did not get that
            // far.
            _watcher?.Dispose();
            _tier?.Dispose();
            // Hiding the icon removes it from the notification area before the process ends.
            if (_icon != null) _icon.Visible = false;
            base.OnExit(e);
        }

        /// <summary>
        /// A single toast window is created lazily and reused for every later detection,
        /// remediation and reboot notice.
        /// </summary>
        private ToastWindow Toast() { return _toast ?? (_toast = new ToastWindow(Bridge())); }

        private AskWindow Ask()
        {
            // Clearing the field on Closed makes the next review detection build a new window,
            // because a closed WPF window cannot be shown again.
            if (_ask == null) { _ask = new AskWindow(Bridge()); _ask.Closed += (s, a) => _ask = null; }
            return _ask;
        }

        // Each window claims its bridge's callbacks (close, resize, batch), so each gets its own.
        private RtBridge Bridge()
        {
            var bridge = new RtBridge(_quarantine, OpenQuarantine);
            bridge.OnOpenActivity = ids => Ui(() =>
            {
                // The activity window gets a new bridge of its own rather than the one whose
                // callback fired. An empty ids string becomes null.
                var own = Bridge();
                own.BatchIds = string.IsNullOrEmpty(ids) ? null : ids;
                new ActivityFullWindow(own).Show();
            });
            bridge.OnOpenRansomRestore = () => Ui(() => new RansomRestoreWindow(Bridge()).Show());
            return bridge;
        }

        private void OpenQuarantine() { Ui(() => new QuarantineWindow().Show()); }

        /// <summary>
        /// BeginInvoke queues the action and returns at once, so the caller never waits for the UI.
        /// </summary>
        private void Ui(Action a) { Dispatcher.BeginInvoke(a); }
    }
}
