/*
 * Three tray windows respond to ransomware and locked-file remediation. RansomAlertWindow and
 * RansomRestoreWindow host HTML pages and register close callbacks on the shared RtBridge, running
 * them on the window's own thread. The alert anchors bottom-right, shows without taking focus and
 * closes itself on a timer. RebootPromptWindow builds its UI in code and fills its text from the
 * pending reboot names in ShowForPending. On "Restart now" it optionally queues a boot-time scan,
 * then starts a timed restart through shutdown.exe; in PreviewMode it never restarts and clears
 * the reboot flag when hidden.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using BrateLin.Engine;

namespace BrateLin.Tray {
    /// <summary>
    /// Bottom-right ransomware alert showing ransom-alert.html in a
    /// chrome-free, non-activating window that closes itself after a while.
    /// </summary>
    public sealed class RansomAlertWindow : WebNotifyWindow {
        public RansomAlertWindow(RtBridge bridge)
            : base("ransom-alert.html", bridge) {
            WindowStyle = WindowStyle.None;       // HTML draws the whole frame
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = false;
            Background = System.Windows.Media.Brushes.White;
            ShowInTaskbar = false;
            // ShowActivated false keeps the first show from taking focus, and Topmost stays false
            // because ShowWithoutStealingFocus raises the window only briefly.
            ShowActivated = false;
            Topmost = false;
            Width = 460;
            Height = 340;
            Title = "MisaTro · Ransomware blocked";

            // The page asks to close through the bridge. Dispatcher.Invoke runs the close on this
            // window's thread, as WPF requires, and the timer is stopped first so its Tick cannot
            // call Close again.
            bridge.OnCloseRansomAlert = () => {
                Dispatcher.Invoke(() => {
                    try { StopAutoClose(); Close(); } catch { }
                });
            };
            // Backstop: the alert closes on its own after 22 seconds.
            Loaded += (s, e) => {
                // Each step has its own try, so a failure in positioning or in the native call
                // still lets the auto-close timer start.
                try { AnchorBottomRight(); } catch { }
                try { ShowWithoutStealingFocus(); } catch { }
                try { StartAutoClose(); } catch { }
            };
            // Closing by hand, through the bridge or by the timer all end here. StopAutoClose
            // ignores a null field, so the repeated stop does nothing.
            Closed += (s, e) => { try { StopAutoClose(); } catch { } };
        }

        /// <summary>
        /// Null whenever no countdown is running; StartAutoClose sets it and StopAutoClose clears
        /// it.
        /// </summary>
        System.Windows.Threading.DispatcherTimer _autoClose;

        void StartAutoClose() {
            // A DispatcherTimer ticks on the UI thread, so Tick can call Close directly without
            // marshalling.
            _autoClose = new System.Windows.Threading.DispatcherTimer {
                Interval = TimeSpan.FromSeconds(22)
            };
            _autoClose.Tick += (s, e) => {
                try { StopAutoClose(); Close(); } catch { }
            };
            _autoClose.Start();
        }

        void StopAutoClose() {
            // Once the field is null, further calls do nothing, so the bridge callback, Tick and
            // Closed can each call this.
            if (_autoClose != null) {
                try { _autoClose.Stop(); } catch { }
                _autoClose = null;
            }
        }

        void AnchorBottomRight() {
            System.Windows.Rect work = SystemParameters.WorkArea;
            // Uses the fixed 460×340 size with a 16-pixel gap; a work area ending at 1920×1040
            // gives Left 1920 − 460 − 16 = 1444 and Top 1040 − 340 − 16 = 684.
            Left = work.Right - Width - 16;
            Top = work.Bottom - Height - 16;
        }

        // Z-order changes without activation so the user's typing keeps going.
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        /// <summary>
        /// These are the Win32 insert-after handles and flag bits that SetWindowPos takes, with the
        /// values the Windows API defines.
        /// </summary>
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        const uint SWP_NOMOVE = 0x0002;
        const uint SWP_NOSIZE = 0x0001;
        const uint SWP_NOACTIVATE = 0x0010;
        const uint SWP_SHOWWINDOW = 0x0040;

        void ShowWithoutStealingFocus() {
            IntPtr h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Handle is zero until WPF has created the native window, and then nothing is raised.
            if (h == IntPtr.Zero) return;
            // Raise to the top of the z-order and show without activating,
            // then drop the topmost flag again.
            SetWindowPos(h, HWND_TOPMOST,   0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
            // With SWP_NOMOVE and SWP_NOSIZE the zero coordinates are ignored, so the placement
            // from AnchorBottomRight is kept. Only the first call needs SWP_SHOWWINDOW.
            SetWindowPos(h, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }
    }

    /// <summary>
    /// Window shown after ransomware remediation that lets the user recover files.
    /// </summary>
    public sealed class RansomRestoreWindow : Window {
        /// <summary>
        /// Hosts ransom-restore.htm and is the window's whole content.
        /// </summary>
        readonly SciterView _view;
        public RansomRestoreWindow(RtBridge bridge) {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            Background = System.Windows.Media.Brushes.White;
            // Unlike the alert, this is an ordinary taskbar window with a border, and the user can
            // resize it down to 420 by 380.
            ShowInTaskbar = true;
            Topmost = false;

            Width = 520;
            Height = 480;
            MinWidth = 420;
            MinHeight = 380;
            Title = "MisaTro · Restore your files";

            _view = new SciterView("ransom-restore.htm", bridge);

            Content = _view;

            // The page closes this window through the bridge; Dispatcher.Invoke runs Close on the
            // window's own thread, and any exception from closing is swallowed.
            bridge.OnCloseRansomRestore = () => {
                Dispatcher.Invoke(() => {
                    try { Close(); } catch { }
                });
            };

            Loaded += (s, e) => {
                try {
                    var st = BrateLinSettings.Load();
                    // SetTheme gets true only when the stored theme is exactly "carbon". If
                    // settings fail to load, SetTheme is never called.
                    _view.SetTheme(st.Theme == "carbon");
                } catch { }
                var work = SystemParameters.WorkArea;
                // Centres in the work area using the set size; a 1920×1040 work area at origin
                // gives Left (1920 − 520) / 2 = 700 and Top (1040 − 480) / 2 = 280. Math.Max stops
                // a window larger than the area from starting left of or above it.
                Left = work.Left + Math.Max(0, (work.Width - Width) / 2);
                Top = work.Top + Math.Max(0, (work.Height - Height) / 2);
            };
        }
    }

    /// <summary>
    /// Bottom-right prompt asking the user to restart so that locked threat
    /// files can be removed, optionally queuing a boot-time scan.
    /// </summary>
    public sealed class RebootPromptWindow : Window {
        readonly System.Windows.Controls.TextBlock _body;
        /// <summary>
        /// Set by the caller before showing. When true, "Restart now" only explains itself, and
        /// hiding the window clears the reboot flag.
        /// </summary>
        public bool PreviewMode = false;
        System.Windows.Controls.CheckBox _bootScanCheck;

        public RebootPromptWindow() {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // WPF allows transparency only with WindowStyle.None. Together with the transparent
            // background, this makes the rounded border and its drop shadow the visible shape.
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            // Height follows the content, so Height itself stays unset and Reposition has to use
            // ActualHeight; only Width is fixed.
            SizeToContent = SizeToContent.Height;
            Width = 424;
            Title = "MisaTro";

            // Outer shadow wrapper
            var outer = new System.Windows.Controls.Border {
                Background = Bg,
                BorderBrush = Border0,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(11),
                Margin = new Thickness(12),
                Effect = new System.Windows.Media.Effects.DropShadowEffect {
                    BlurRadius = 22, ShadowDepth = 5, Opacity = 0.22,
                    Color = System.Windows.Media.Colors.Black
                },
                SnapsToDevicePixels = true
            };

            // Order matters in the DockPanel: header and footer are added before the body, so they
            // take the top and bottom edges first.
            var dock = new System.Windows.Controls.DockPanel { LastChildFill = true };
            outer.Child = dock;

            // ── Header ──
            var header = new System.Windows.Controls.Border {
                Background = HeaderBg, BorderBrush = Line,
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(11, 11, 0, 0),
                Padding = new Thickness(14, 12, 10, 12)
            };
            System.Windows.Controls.DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
            var headerGrid = new System.Windows.Controls.Grid();
            headerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

            var badge = new System.Windows.Controls.Border {
                Width = 30, Height = 30, Background = Amber,
                CornerRadius = new CornerRadius(7),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new System.Windows.Controls.TextBlock {
                    Text = "⟳", Foreground = System.Windows.Media.Brushes.White,
                    FontWeight = FontWeights.Bold, FontSize = 17,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            System.Windows.Controls.Grid.SetColumn(badge, 0);
            var titlePanel = new System.Windows.Controls.StackPanel {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            titlePanel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Restart to finish removing malware", Foreground = Text1, FontSize = 13, FontWeight = FontWeights.Medium });
            titlePanel.Children.Add(new System.Windows.Controls.TextBlock { Text = "MisaTro Anti-Malware · remediation", Foreground = Text2, FontSize = 11 });
            System.Windows.Controls.Grid.SetColumn(titlePanel, 1);
            // The close glyph hides rather than closes, so ShowForPending can show this same
            // instance again.
            var closeBtn = TextButton("✕", Text3, Hide);
            closeBtn.FontSize = 15;
            System.Windows.Controls.Grid.SetColumn(closeBtn, 2);
            headerGrid.Children.Add(badge);
            headerGrid.Children.Add(titlePanel);
            headerGrid.Children.Add(closeBtn);
            header.Child = headerGrid;
            dock.Children.Add(header);

            // ── Footer ──
            var footer = new System.Windows.Controls.Border {
                Background = HeaderBg, BorderBrush = Line,
                BorderThickness = new Thickness(0, 1, 0, 0),
                CornerRadius = new CornerRadius(0, 0, 11, 11),
                Padding = new Thickness(14, 10, 14, 11)
            };
            System.Windows.Controls.DockPanel.SetDock(footer, System.Windows.Controls.Dock.Bottom);
            // Both buttons dock right in the order added, so "Restart now" sits at the far right
            // and "Later" just left of it. LastChildFill is off so that neither button stretches.
            var fp = new System.Windows.Controls.DockPanel { LastChildFill = false };
            var restartBtn = AccentButton("Restart now", RestartNow);
            var laterBtn = OutlineButton("Later", Hide);
            System.Windows.Controls.DockPanel.SetDock(restartBtn, System.Windows.Controls.Dock.Right);
            System.Windows.Controls.DockPanel.SetDock(laterBtn, System.Windows.Controls.Dock.Right);
            laterBtn.Margin = new Thickness(0, 0, 8, 0);
            fp.Children.Add(restartBtn);
            fp.Children.Add(laterBtn);
            footer.Child = fp;
            dock.Children.Add(footer);

            // ── Body ──
            _body = new System.Windows.Controls.TextBlock {
                TextWrapping = TextWrapping.Wrap,
                Foreground = Text2, FontSize = 12,
                Margin = new Thickness(14, 12, 14, 8)
            };
            dock.Children.Add(_body);

            // IsChecked is a nullable bool; RestartNow treats only true as ticked.
            _bootScanCheck = new System.Windows.Controls.CheckBox {
                Content = " Also run Boot Scan (recommended)",
                Foreground = Text1, FontSize = 12,
                IsChecked = true,
                Margin = new Thickness(14, 0, 14, 4),
                ToolTip = "Runs a scan of system startup and boot sectors before Windows fully loads, catching hidden malware that would normally hide from a live scan."
            };
            dock.Children.Add(_bootScanCheck);
            var bootSub = new System.Windows.Controls.TextBlock {
                Text = "Adds ~3-5 min to the restart. MisaTro auto-scans the same locations a Boot Scan tile would.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Text2, FontSize = 10,
                Margin = new Thickness(40, 0, 14, 10)
            };
            dock.Children.Add(bootSub);

            Content = outer;

            // Fires on every hide, including "Later", the close glyph and the preview path in
            // RestartNow.
            IsVisibleChanged += (s, e) => {
                if (PreviewMode && !IsVisible) {
                    // A preview never scanned anything, so clear any pending
                    // reboot flag when the preview is hidden.
                    try { BrateLin.Engine.RebootFlag.Clear(); } catch { }
                }
            };
        }

        public void ShowForPending() {
            var names = BrateLin.Engine.RebootFlag.Names();
            // Zero or one name reads "A threat was"; three names read "3 threats were". Each name
            // is then listed as a bulleted line after a blank line.
            string count = names.Length == 0 ? "A threat was" :
                           names.Length == 1 ? "A threat was" : $"{names.Length} threats were";
            string detail = names.Length == 0 ? "" :
                "\n\n" + string.Join("\n", Array.ConvertAll(names, n => "  •  " + n));
            _body.Text = $"{count} neutralized, but one or more files were locked and could not be deleted while running. " +
                $"MisaTro has scheduled them to be removed the next time you restart — restart soon to finish cleanup.{detail}";
            // Show runs only when the window is hidden, so repeated calls just rewrite the text.
            // Reposition comes after Show because the new text can change ActualHeight.
            if (!IsVisible) this.Show();
            Reposition();
        }

        void RestartNow() {
            // Preview ends here with nothing changed on disk, in the registry or in power state,
            // and Hide sets off the reboot-flag clearing in IsVisibleChanged.
            if (PreviewMode) {
                System.Windows.MessageBox.Show(
                    "Preview only — your PC was not restarted.\n\nIn a real detection, this restarts Windows to finish removing the locked malware file.",
                    "MisaTro Anti-Malware", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                Hide();
                return;
            }
            try {
                // When the checkbox is ticked, queue a boot-time scan: write the
                // pending flag unless it already exists, and register the scanner
                // to run once at the next logon.
                if (_bootScanCheck != null && _bootScanCheck.IsChecked == true) {
                    var commonData = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRATELIN");
                    System.IO.Directory.CreateDirectory(commonData);
                    var bootFlag = System.IO.Path.Combine(commonData, "boot-scan-pending.flag");
                    // An existing flag is left as it is, so an earlier request keeps its
                    // timestamp. The text is a marker followed by the UTC time in round-trip ISO
                    // 8601 form.
                    if (!System.IO.File.Exists(bootFlag)) {
                        System.IO.File.WriteAllText(bootFlag, "user-restart-prompt " + DateTime.UtcNow.ToString("o"));
                    }
                    // This inner catch keeps a registry failure, such as lacking rights to write
                    // under HKLM, from skipping the restart. The outer catch does the same for the
                    // folder and the flag file.
                    try {
                        using (var runOnce = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(
                                   @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce")) {
                            string appExe = System.IO.Path.Combine(@"C:\Program Files\VALNOREL", "CALRITRO.exe");
                            // The entry is written only if the executable exists at that fixed
                            // path, and the path is quoted so spaces survive. Windows removes a
                            // RunOnce value after running it, so the scan starts once.
                            if (System.IO.File.Exists(appExe))
                                runOnce?.SetValue("MisaTro-BootScan", "\"" + appExe + "\" --boot-scan-console");
                        }
                    } catch { }
                }
            } catch { }
            try {
                // /t 10 gives the user a final visible countdown before the PC
                // actually restarts; /c provides the reason shown in that window.
                var psi = new System.Diagnostics.ProcessStartInfo("shutdown.exe",
                    "/r /t 10 /c \"MisaTro Anti-Malware is restarting your PC to finish removing malware.\"")
                {
                    UseShellExecute = false, CreateNoWindow = true
                };
                // Only the launch is checked, not the exit code of shutdown.exe. The prompt hides
                // after a successful launch; if the launch throws, it stays visible and the
                // manual-restart message appears.
                System.Diagnostics.Process.Start(psi);
                Hide();
            } catch {
                System.Windows.MessageBox.Show("Please restart your PC manually to finish removing the malware.",
                    "MisaTro Anti-Malware", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
        }

        void Reposition() {
            try {
                // UpdateLayout forces a layout pass so ActualHeight matches the current text. A
                // work area ending at 1920×1040 with ActualHeight 300 gives Left 1920 − 424 − 8 =
                // 1488 and Top 1040 − 300 − 8 = 732.
                UpdateLayout();
                var work = SystemParameters.WorkArea;
                Left = work.Right - Width - 8;
                Top = work.Bottom - ActualHeight - 8;
            } catch { }
        }

        /// <summary>
        /// The three button factories take an Action, so callers pass methods such as Hide or
        /// RestartNow directly: Accent is filled, Outline is bordered, and TextButton is a bare
        /// glyph.
        /// </summary>
        System.Windows.Controls.Button AccentButton(string text, Action onClick) {
            var b = new System.Windows.Controls.Button { Content = text,
                Foreground = System.Windows.Media.Brushes.White, Background = Accent,
                BorderThickness = new Thickness(0), Padding = new Thickness(14, 7, 14, 7),
                FontSize = 11.5, FontWeight = FontWeights.Medium, Cursor = System.Windows.Input.Cursors.Hand };
            b.Click += (s, e) => onClick();
            return b;
        }
        System.Windows.Controls.Button OutlineButton(string text, Action onClick) {
            var b = new System.Windows.Controls.Button { Content = text,
                Foreground = Text2, Background = Bg, BorderBrush = Border0,
                BorderThickness = new Thickness(1), Padding = new Thickness(12, 6, 12, 6),
                FontSize = 11.5, FontWeight = FontWeights.Medium, Cursor = System.Windows.Input.Cursors.Hand };
            b.Click += (s, e) => onClick();
            return b;
        }
        static System.Windows.Controls.Button TextButton(string text, System.Windows.Media.Brush fg, Action onClick) {
            var b = new System.Windows.Controls.Button { Content = text, Foreground = fg,
                Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            b.Click += (s, e) => onClick();
            return b;
        }
        static System.Windows.Media.Brush Hex(string h) {
            // Freeze makes the parsed brush immutable, which lets the one static instance be
            // shared by every window.
            var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)(System.Windows.Media.ColorConverter.ConvertFromString(h)));
            b.Freeze(); return b;
        }

        // Light amber palette for the restart prompt:
        //   Bg       #FFFFFF   body background
        //   HeaderBg #FFFBF3   header and footer band background
        //   Border0  #E4D8C2   outer border
        //   Line     #F0E9DB   header/footer separator lines
        //   Amber    #D97706   header badge
        //   Accent   #2563EB   "Restart now" button
        //   Text1    #1A1D21   primary text
        //   Text2    #6B7280   secondary text
        //   Text3    #9AA0A6   close glyph
        static readonly System.Windows.Media.Brush Bg       = Hex("#FFFFFF");
        /// <summary>
        /// Static initializers run when the type is initialized, before any constructor reads these
        /// brushes.
        /// </summary>
        static readonly System.Windows.Media.Brush HeaderBg = Hex("#FFFBF3");
        static readonly System.Windows.Media.Brush Border0  = Hex("#E4D8C2");
        static readonly System.Windows.Media.Brush Line     = Hex("#F0E9DB");
        static readonly System.Windows.Media.Brush Amber    = Hex("#D97706");
        static readonly System.Windows.Media.Brush Accent   = Hex("#2563EB");
        static readonly System.Windows.Media.Brush Text1    = Hex("#1A1D21");
        static readonly System.Windows.Media.Brush Text2    = Hex("#6B7280");
        static readonly System.Windows.Media.Brush Text3    = Hex("#9AA0A6");
    }
}
