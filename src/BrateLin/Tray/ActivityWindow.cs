/*
 * Shows a borderless, always-on-top notice in the bottom-right corner of the work area. The notice
 * lists the latest protection events and keeps running totals per outcome. AddActivity classifies
 * each event and counts it, then inserts a row at the top of a capped list and refreshes the
 * header summary. It also shows or repositions the window and restarts a twelve-second timer that
 * hides it. The counters are never reset, so they can exceed the number of rows still shown, and
 * the footer button calls the supplied callback before hiding the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace BrateLin.Tray
{
    /// <summary>
    /// Popup notice listing recent real-time protection events (quarantined, deleted, blocked)
    /// with running counts and a button that opens the app. Hides itself after a short delay.
    /// </summary>
    public sealed class ActivityWindow : Window
    {
        /// <summary>
        /// Callback run by the footer button; it may be null, in which case the button only hides
        /// the window.
        /// </summary>
        private readonly Action _openApp;
        private readonly StackPanel _list;
        private readonly TextBlock _summary;
        private readonly DispatcherTimer _autoHide;
        /// <summary>
        /// Per-outcome counters; each event increments exactly one of the first three and also
        /// _total, so _total always equals their sum.
        /// </summary>
        private int _quarantined;
        private int _deleted;
        private int _blocked;
        private int _total;

        public ActivityWindow(Action openApp)
        {
            _openApp = openApp;

            // Removing the chrome and allowing transparency lets the rounded, shadowed Border be
            // the visible shape; ShowActivated false keeps the popup from taking focus from the
            // window the user is working in.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            // Width is fixed while height follows the content, so each added row grows the window
            // until the list's scroll cap is reached.
            SizeToContent = SizeToContent.Height;
            Width = 424;
            Title = "MisaTro";

            // The 12-unit margin leaves transparent space inside the window so the drop shadow
            // renders without being clipped.
            var root = new Border {
                Background = Bg,
                BorderBrush = Border0,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(11),
                Margin = new Thickness(12),
                Effect = new System.Windows.Media.Effects.DropShadowEffect {
                    BlurRadius = 22, ShadowDepth = 5, Opacity = 0.22,
                    Color = System.Windows.Media.Colors.Black },
                SnapsToDevicePixels = true
            };
            // Header and footer are docked and added before the scroll viewer, so the last child
            // (the list) fills the space between them; adding the list earlier would hand the fill
            // to the footer.
            var dock = new DockPanel { LastChildFill = true };
            root.Child = dock;

            // header
            var header = new Border {
                Background = HeaderBg,
                BorderBrush = Line,
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(11, 11, 0, 0),
                Padding = new Thickness(14, 12, 10, 12)
            };
            DockPanel.SetDock(header, Dock.Top);
            var hg = new Grid();
            hg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            hg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            hg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var mark = new Border {
                Width = 30, Height = 30, Background = Green, CornerRadius = new CornerRadius(7),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock {
                    Text = "✓", Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 16,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(mark, 0);
            hg.Children.Add(mark);

            var titleSp = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            titleSp.Children.Add(new TextBlock { Text = "Real-time protection", Foreground = Text1, FontSize = 13, FontWeight = FontWeights.Medium });
            _summary = new TextBlock { Text = "Watching…", Foreground = Text2, FontSize = 11 };
            titleSp.Children.Add(_summary);
            Grid.SetColumn(titleSp, 1);
            hg.Children.Add(titleSp);

            // Closing only hides the window; the instance, its rows and its counters stay for the
            // next event.
            var close = TextButton("✕", Text3, () => Hide());
            close.FontSize = 15;
            Grid.SetColumn(close, 2);
            hg.Children.Add(close);

            header.Child = hg;
            dock.Children.Add(header);

            // footer: open the app
            var footer = new Border {
                Background = HeaderBg,
                BorderBrush = Line,
                BorderThickness = new Thickness(0, 1, 0, 0),
                CornerRadius = new CornerRadius(0, 0, 11, 11),
                Padding = new Thickness(14, 10, 14, 11)
            };
            DockPanel.SetDock(footer, Dock.Bottom);
            var foot = new DockPanel { LastChildFill = false };
            // Exceptions from the callback are swallowed so the window still hides afterwards.
            var open = OutlineButton("Open MisaTro", () => { try { _openApp?.Invoke(); } catch { } Hide(); });
            DockPanel.SetDock(open, Dock.Right);
            foot.Children.Add(open);
            footer.Child = foot;
            dock.Children.Add(footer);

            // list
            _list = new StackPanel { Orientation = Orientation.Vertical };
            // Beyond 240 units of rows the list scrolls instead of growing the window.
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 240, Content = _list };
            dock.Children.Add(scroll);

            Content = root;

            // The tick stops the timer before hiding so it does not keep firing on a hidden
            // window; because AddActivity restarts it, the window hides 12 seconds after the most
            // recent event.
            _autoHide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
            _autoHide.Tick += (s, e) => { _autoHide.Stop(); Hide(); };
        }

        /// <summary>Record one protection event and (re)show the window.</summary>
        public void AddActivity(string malware, string file, string source, string status)
        {
            // The static string.Equals returns false for a null argument, so a null source or
            // status falls through to the quarantined case.
            bool amsi    = string.Equals(source, "amsi", StringComparison.OrdinalIgnoreCase);
            bool killed  = string.Equals(status, "killed", StringComparison.OrdinalIgnoreCase);
            bool deleted = string.Equals(status, "deleted", StringComparison.OrdinalIgnoreCase);

            // An "amsi" source or "killed" status counts as blocked even when the status is
            // "deleted"; only a non-amsi "deleted" counts as deleted, and any other status counts
            // as quarantined. Example: source "AMSI", status "deleted" increments _blocked and the
            // row reads " · blocked".
            if (amsi || killed) _blocked++; else if (deleted) _deleted++; else _quarantined++;
            _total++;

            var row = new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(14, 7, 14, 7) };
            var stack = new StackPanel { Orientation = Orientation.Vertical };
            // An empty file name falls back to a placeholder chosen by whether the source was
            // amsi.
            stack.Children.Add(new TextBlock {
                Text = string.IsNullOrEmpty(file) ? (amsi ? "(script blocked)" : "(file)") : file,
                Foreground = Text1, FontSize = 12, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis
            });
            // Uses the same precedence as the counters, but killed events are labelled as stopped
            // in memory while still counted as blocked.
            string how = amsi ? " · blocked" : killed ? " · stopped in memory" : deleted ? " · deleted" : " · quarantined";
            stack.Children.Add(new TextBlock {
                Text = malware + how, Foreground = Text2, FontSize = 10.5, FontFamily = new FontFamily("Consolas"), TextTrimming = TextTrimming.CharacterEllipsis
            });
            row.Child = stack;
            // Inserting at index 0 and trimming from the end keeps at most 14 rows and drops the
            // oldest; after 20 events the list shows the latest 14 while the summary still reports
            // 20 handled.
            _list.Children.Insert(0, row);                                        // newest first
            while (_list.Children.Count > 14) _list.Children.RemoveAt(_list.Children.Count - 1);

            _summary.Text = $"{_total} handled · Quarantined {_quarantined} · Deleted {_deleted} · Blocked {_blocked}";

            // On the first show a layout pass is forced before ActualHeight is read; when already
            // visible no pass is forced, so Top uses the ActualHeight from the last completed
            // layout.
            if (!IsVisible) { Show(); Reposition(measure: true); }
            else Reposition(measure: false);
            // Stop followed by Start restarts the full interval instead of letting a running
            // countdown finish.
            _autoHide.Stop();
            _autoHide.Start();
        }

        /// <summary>
        /// Anchors the window to the bottom-right of the work area (the desktop minus the taskbar),
        /// 8 units in from each edge. Example: work area right 1920 and bottom 1040 with
        /// ActualHeight 200 gives Left 1920 − 424 − 8 = 1488 and Top 1040 − 200 − 8 = 832. Any
        /// exception is swallowed and the window keeps its previous position.
        /// </summary>
        private void Reposition(bool measure)
        {
            try
            {
                if (measure) UpdateLayout();
                var wa = SystemParameters.WorkArea;
                Left = wa.Right - Width - 8;
                Top = wa.Bottom - ActualHeight - 8;
            }
            catch { }
        }

        /// <summary>
        /// Bordered button for the footer action; Click calls the given action with no arguments.
        /// </summary>
        private Button OutlineButton(string text, Action onClick)
        {
            var b = new Button { Content = text, Foreground = Text2, Background = Bg, BorderBrush = Border0,
                                 BorderThickness = new Thickness(1), Padding = new Thickness(12, 6, 12, 6), FontSize = 11.5,
                                 FontWeight = FontWeights.Medium, Cursor = System.Windows.Input.Cursors.Hand };
            b.Click += (s, e) => onClick();
            return b;
        }

        private static Button TextButton(string text, Brush fg, Action onClick)
        {
            var b = new Button { Content = text, Foreground = fg, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                                 Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            b.Click += (s, e) => onClick();
            return b;
        }

        /// <summary>
        /// Parses a color string into a frozen brush; frozen brushes are immutable, so every
        /// instance can share them through the static fields below. ConvertFromString throws on a
        /// malformed string, which would make the type's static initialization fail.
        /// </summary>
        private static Brush Hex(string h) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(h)); b.Freeze(); return b; }

        private static readonly Brush Bg      = Hex("#FFFFFF");
        private static readonly Brush HeaderBg= Hex("#F5FAF6");
        private static readonly Brush Border0 = Hex("#D7DBE0");
        private static readonly Brush Line    = Hex("#EDEFF2");
        private static readonly Brush Green   = Hex("#16A34A");
        private static readonly Brush Text1   = Hex("#1A1D21");
        private static readonly Brush Text2   = Hex("#6B7280");
        private static readonly Brush Text3   = Hex("#9AA0A6");
    }
}
