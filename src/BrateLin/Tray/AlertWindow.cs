/*
 * Shows a popup for threats that are already quarantined, giving each detection a row with a Keep,
 * Allow & whitelist or Delete choice. All choices are applied at once through the Quarantine
 * object. AddDetection appends one row per new detection id and records its id, choice box and
 * visual in _rows, keeping _rows and the list's children in step. The footer's "Set all" box
 * copies its selection into every row. Apply asks for confirmation when any row is set to delete,
 * then looks each id up in the quarantine and calls Restore, Delete or Keep. Successful rows are
 * removed, failed rows stay for another attempt, and the window hides once no rows remain.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrateLin.Engine;

namespace BrateLin.Tray
{
    /// <summary>Action popup for quarantined threats: per item Keep / Allow&whitelist / Delete.</summary>
    public sealed class AlertWindow : Window
    {
        /// <summary>
        /// Quarantine store consulted on Apply; rows hold only ids, so each item is looked up again
        /// at that point.
        /// </summary>
        private readonly Quarantine _quar;
        private readonly Action _openFullReview;
        private readonly StackPanel _list;
        private readonly TextBlock _title;
        /// <summary>
        /// One entry per row shown in _list, in the same order; ApplyAll removes an entry and its
        /// Border together so the two stay in step.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();

        public AlertWindow(Quarantine quar, Action openFullReview)
        {
            _quar = quar; _openFullReview = openFullReview;

            // No chrome, no taskbar button, no focus stealing and always on top, with transparency
            // so the rounded, shadowed Border is the visible shape.
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; AllowsTransparency = true;
            Background = Brushes.Transparent; ShowInTaskbar = false; ShowActivated = false; Topmost = true;
            SizeToContent = SizeToContent.Height; Width = 424; Title = "MisaTro";

            // The 12-unit margin leaves transparent room inside the window for the drop shadow.
            var root = new Border {
                Background = Bg, BorderBrush = Border0, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11),
                Margin = new Thickness(12),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 22, ShadowDepth = 5, Opacity = 0.22, Color = System.Windows.Media.Colors.Black },
                SnapsToDevicePixels = true
            };
            // Header and footer are docked and added before the scroll viewer, so the list, as
            // last child, fills the space between them.
            var dock = new DockPanel { LastChildFill = true };
            root.Child = dock;

            var header = new Border { Background = HeaderBg, BorderBrush = Line, BorderThickness = new Thickness(0,0,0,1),
                                      CornerRadius = new CornerRadius(11,11,0,0), Padding = new Thickness(14,12,10,12) };
            DockPanel.SetDock(header, Dock.Top);
            var hg = new Grid();
            hg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            hg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            hg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var mark = new Border { Width = 30, Height = 30, Background = Accent, CornerRadius = new CornerRadius(7), VerticalAlignment = VerticalAlignment.Center,
                                    Child = new TextBlock { Text = "!", Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 17,
                                      HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            Grid.SetColumn(mark, 0); hg.Children.Add(mark);
            var tsp = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(10,0,0,0), VerticalAlignment = VerticalAlignment.Center };
            _title = new TextBlock { Text = "Threats quarantined — choose an action", Foreground = Text1, FontSize = 13, FontWeight = FontWeights.Medium };
            tsp.Children.Add(_title);
            tsp.Children.Add(new TextBlock { Text = "MisaTro Anti-Malware · real-time · already neutralized", Foreground = Text2, FontSize = 11 });
            Grid.SetColumn(tsp,1); hg.Children.Add(tsp);
            var close = TextButton("✕", Text3, () => Hide()); close.FontSize = 15;
            Grid.SetColumn(close,2); hg.Children.Add(close);
            header.Child = hg; dock.Children.Add(header);

            var footer = new Border { Background = HeaderBg, BorderBrush = Line, BorderThickness = new Thickness(0,1,0,0),
                                      CornerRadius = new CornerRadius(0,0,11,11), Padding = new Thickness(14,10,14,11) };
            DockPanel.SetDock(footer, Dock.Bottom);
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock { Text = "Set all", Foreground = Text2, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,7,0) });
            var setAll = MakeChoiceCombo();
            // Reads the Set all box's tag and selects the matching item in every current row. The
            // box starts on "keep" and SelectionChanged fires only on a change, so picking keep
            // there does nothing until another value has been picked first. Rows changed
            // individually afterwards, and rows added later, keep their own choice.
            setAll.SelectionChanged += (s, e) => { string v = SelValue(setAll); foreach (var r in _rows) SelectValue(r.Choice, v); };
            sp.Children.Add(setAll);
            // Exceptions from the callback are swallowed so the window hides either way.
            var review = OutlineButton("Open full review", () => { try { _openFullReview?.Invoke(); } catch { } Hide(); });
            review.Margin = new Thickness(10,0,8,0);
            var apply = AccentButton("Apply", () => ApplyAll());
            var foot = new DockPanel { LastChildFill = false };
            // With LastChildFill false nothing stretches; apply is added before review, so Apply
            // sits at the far right with the review button to its left.
            DockPanel.SetDock(sp, Dock.Left); DockPanel.SetDock(apply, Dock.Right); DockPanel.SetDock(review, Dock.Right);
            foot.Children.Add(sp); foot.Children.Add(apply); foot.Children.Add(review);
            footer.Child = foot; dock.Children.Add(footer);

            _list = new StackPanel { Orientation = Orientation.Vertical };
            // Beyond 260 units of rows the list scrolls instead of growing the window.
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 260, Content = _list };
            dock.Children.Add(scroll);
            Content = root;
            // Positions the window once before it is first shown, using the layout of the empty
            // list.
            Reposition();
        }

        /// <summary>Add one detection row (deduped by detection id) and show the window.</summary>
        public void AddDetection(string id, string malware, string file, string path)
        {
            // A detection without an id is ignored, because the id is the only link back to the
            // quarantine item on Apply; a repeated id is also ignored, so an item has at most one
            // row.
            if (string.IsNullOrEmpty(id)) return;
            foreach (var rr in _rows) if (rr.Id == id) return;

            var r = new Row { Id = id };
            var row = new Border { BorderBrush = Line, BorderThickness = new Thickness(0,0,0,1), Padding = new Thickness(14,10,14,10) };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel { Orientation = Orientation.Vertical };
            left.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(file) ? "(file)" : file, Foreground = Text1, FontSize = 12.5, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis });
            left.Children.Add(new TextBlock { Text = malware ?? "", Foreground = Text2, FontSize = 11, FontFamily = new FontFamily("Consolas"), TextTrimming = TextTrimming.CharacterEllipsis });
            // The path text is trimmed and held to 250 units to leave room for the choice box in
            // the auto-width column, while the tooltip keeps the full path readable.
            left.Children.Add(new TextBlock { Text = path ?? "", Foreground = Text3, FontSize = 10.5, FontFamily = new FontFamily("Consolas"), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = path, MaxWidth = 250, HorizontalAlignment = HorizontalAlignment.Left });
            Grid.SetColumn(left, 0);
            var choice = MakeChoiceCombo();
            choice.VerticalAlignment = VerticalAlignment.Center;
            choice.Margin = new Thickness(10,0,0,0);
            Grid.SetColumn(choice, 1);
            grid.Children.Add(left); grid.Children.Add(choice);
            row.Child = grid;
            r.Choice = choice; r.Ui = row; _rows.Add(r);
            _list.Children.Add(row);

            // Title and position are refreshed for every accepted detection, even when the window
            // is already visible, so the added row's height moves the window up.
            UpdateTitle();
            if (!IsVisible) Show();
            Reposition();
        }

        private void ApplyAll()
        {
            // With no rows, Apply just hides the window.
            if (_rows.Count == 0) { Hide(); return; }
            int deletes = 0;
            // Delete choices are counted so one confirmation covers all of them; any answer but
            // Yes returns before any item is touched, leaving every row and choice as it was.
            foreach (var r in _rows) if (SelValue(r.Choice) == "delete") deletes++;
            if (deletes > 0)
            {
                var m = MessageBox.Show($"Permanently delete {deletes} file(s)? This cannot be undone.",
                                        "MisaTro Anti-Malware", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (m != MessageBoxResult.Yes) return;
            }
            // Settings are loaded once and passed to each Restore call in this pass.
            var settings = BrateLinSettings.Load();
            var done = new List<Row>(); int ok = 0, fail = 0;
            foreach (var r in _rows)
            {
                string choice = SelValue(r.Choice);
                // The item list is fetched again for each row; an id with no matching item counts
                // as success, so its row is simply dropped.
                QuarantineItem item = _quar.GetItems().Find(x => x.Id == r.Id);
                // Any choice other than "allow" or "delete", including the "keep" fallback from
                // SelValue, goes to Keep.
                bool good; string msg;
                if (item == null) good = true;                       // already gone; just drop row
                else if (choice == "allow") good = _quar.Restore(item, settings, out msg);   // restore + whitelist
                else if (choice == "delete") good = _quar.Delete(item, out msg);
                else good = _quar.Keep(item, out msg);
                // Successful rows are collected instead of removed here, because removing from
                // _rows while the foreach enumerates it would throw.
                if (good) { ok++; done.Add(r); } else fail++;
            }
            // Example: three rows where one call fails leaves one row, the title "1 threat
            // quarantined — choose an action", and a message saying 1 item could not be processed.
            // The message appears after the window has been hidden or repositioned.
            foreach (var r in done) { _rows.Remove(r); _list.Children.Remove(r.Ui); }
            UpdateTitle();
            if (_rows.Count == 0) Hide(); else Reposition();
            if (fail > 0) MessageBox.Show($"{fail} item(s) could not be processed. Open the app to review.", "MisaTro Anti-Malware", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Picks singular or plural wording from the current row count.
        /// </summary>
        private void UpdateTitle()
        {
            int n = _rows.Count;
            _title.Text = n == 1 ? "1 threat quarantined — choose an action" : $"{n} threats quarantined — choose an action";
        }

        /// <summary>
        /// Always forces a layout pass first so ActualHeight includes rows just added or removed,
        /// then anchors the window 8 units in from the bottom-right of the work area. Any exception
        /// is swallowed and the position stays as it was.
        /// </summary>
        private void Reposition()
        {
            try
            {
                UpdateLayout();
                var wa = SystemParameters.WorkArea;
                Left = wa.Right - Width - 8;
                Top = wa.Bottom - ActualHeight - 8;
            }
            catch { }
        }

        /// <summary>
        /// Builds a new box on each call, since a WPF element can have only one parent. The Tag
        /// strings, not the displayed text, are what SelValue, SelectValue and ApplyAll compare,
        /// and index 0 makes "keep" the default.
        /// </summary>
        private static ComboBox MakeChoiceCombo()
        {
            return new ComboBox { FontSize = 11.5, Padding = new Thickness(6,3,6,3), MinWidth = 132, Items =
                { new ComboBoxItem { Content = "Keep quarantined", Tag = "keep" },
                  new ComboBoxItem { Content = "Allow & whitelist", Tag = "allow" },
                  new ComboBoxItem { Content = "Delete", Tag = "delete" } }, SelectedIndex = 0 };
        }
        /// <summary>
        /// Returns "keep" when nothing is selected or the selected item has no string tag, so an
        /// unset box never leads to a restore or delete.
        /// </summary>
        private static string SelValue(ComboBox c)
        {
            var i = c.SelectedItem as ComboBoxItem; return (i?.Tag as string) ?? "keep";
        }
        /// <summary>
        /// Selects the first item whose tag equals v; if none matches, the current selection is
        /// left unchanged.
        /// </summary>
        private static void SelectValue(ComboBox c, string v)
        {
            foreach (var it in c.Items) { var i = it as ComboBoxItem; if ((i?.Tag as string) == v) { c.SelectedItem = it; return; } }
        }

        /// <summary>
        /// Filled accent button for the primary Apply action; Click calls the given action.
        /// </summary>
        private Button AccentButton(string text, Action onClick)
        {
            var b = new Button { Content = text, Foreground = Brushes.White, Background = Accent, BorderThickness = new Thickness(0),
                                 Padding = new Thickness(14,7,14,7), FontSize = 11.5, FontWeight = FontWeights.Medium, Cursor = System.Windows.Input.Cursors.Hand };
            b.Click += (s,e) => onClick(); return b;
        }
        private Button OutlineButton(string text, Action onClick)
        {
            var b = new Button { Content = text, Foreground = Text2, Background = Bg, BorderBrush = Border0,
                                 BorderThickness = new Thickness(1), Padding = new Thickness(12,6,12,6), FontSize = 11.5, FontWeight = FontWeights.Medium, Cursor = System.Windows.Input.Cursors.Hand };
            b.Click += (s,e) => onClick(); return b;
        }
        private static Button TextButton(string text, Brush fg, Action onClick)
        {
            var b = new Button { Content = text, Foreground = fg, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            b.Click += (s,e) => onClick(); return b;
        }

        /// <summary>
        /// Parses a color string into a frozen, immutable brush that all instances share through
        /// the static fields below; a malformed string throws during static initialization.
        /// </summary>
        private static Brush Hex(string h) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(h)); b.Freeze(); return b; }

        private static readonly Brush Bg      = Hex("#FFFFFF");
        private static readonly Brush HeaderBg= Hex("#F7F9FB");
        private static readonly Brush Border0 = Hex("#D7DBE0");
        private static readonly Brush Line    = Hex("#EDEFF2");
        private static readonly Brush Accent  = Hex("#2563EB");
        private static readonly Brush Text1   = Hex("#1A1D21");
        private static readonly Brush Text2   = Hex("#6B7280");
        private static readonly Brush Text3   = Hex("#9AA0A6");

        /// <summary>
        /// Ties a detection id to its choice box and to the Border in _list, so ApplyAll can read
        /// the choice and remove the matching visual.
        /// </summary>
        private sealed class Row
        {
            public string Id;
            public ComboBox Choice;
            public Border Ui;
        }
    }
}
