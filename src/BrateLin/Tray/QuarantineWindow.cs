/*
 * Lists the files held in the quarantine folder under the settings data directory and lets the
 * user restore or permanently delete a multi-row selection. Each action asks for confirmation in a
 * message box and then runs item by item through the Quarantine instance built in the constructor.
 * It finishes by calling Refresh, so the grid and the count match the folder again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BrateLin.Engine;

namespace BrateLin.Tray {
    public partial class QuarantineWindow : Window {
        readonly Quarantine _quarantine;

        public QuarantineWindow() {
            InitializeComponent();
            var dir = System.IO.Path.Combine(BrateLinSettings.DataDir, "quarantine");
            _quarantine = new Quarantine(dir);
            // Refresh reads through _quarantine, so it must run after the field is assigned.
            Refresh();
        }

        void Refresh() {
            var items = _quarantine.GetItems();
            Grid.ItemsSource = items;
            // With zero items the empty message is shown; 3 items reads "3 file(s) in quarantine".
            // The status line is cleared so an earlier result does not linger.
            CountText.Text = items.Count == 0
                ? "Quarantine is empty."
                : $"{items.Count} file(s) in quarantine.";
            StatusText.Text = "";
        }

        /// <summary>
        /// The cast relies on the grid rows being the QuarantineItem objects that Refresh binds.
        /// ToList copies the selection before Refresh rebinds the grid.
        /// </summary>
        List<QuarantineItem> Selected() =>
            Grid.SelectedItems.Cast<QuarantineItem>().ToList();

        void Restore_Click(object sender, RoutedEventArgs e) {
            var sel = Selected();
            if (sel.Count == 0) { StatusText.Text = "Select at least one item."; return; }
            var ans = MessageBox.Show(
                $"Restore {sel.Count} file(s) back to their original location?\n\n" +
                "WARNING: these were detected as threats. Restore only files you are sure are safe.\n" +
                "Restored files are added to an exclusion list so they are not quarantined again.",
                "MisaTro Anti-Malware - Confirm restore",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (ans != MessageBoxResult.Yes) return;

            // Settings are loaded fresh and passed to Restore for each item.
            var s = BrateLinSettings.Load();
            int restored = 0;
            string err = null;
            // One failure does not stop the loop, and only the last failure's message is kept, so
            // with 2 of 3 items failing the status shows a single error.
            foreach (var it in sel) {
                if (_quarantine.Restore(it, s, out string error)) restored++;
                else err = error;
            }
            Refresh();
            StatusText.Text = err == null
                ? $"Restored {restored} file(s)."
                : $"Restored {restored}. Error: {err}";
        }

        void Delete_Click(object sender, RoutedEventArgs e) {
            var sel = Selected();
            if (sel.Count == 0) { StatusText.Text = "Select at least one item."; return; }
            var ans = MessageBox.Show(
                $"Permanently delete {sel.Count} quarantined file(s)? This cannot be undone.",
                "MisaTro Anti-Malware - Confirm delete",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (ans != MessageBoxResult.Yes) return;

            int deleted = 0;
            string err = null;
            foreach (var it in sel) {
                // Same pattern as restore: failures are counted out of deleted, and only the last
                // error text survives.
                if (_quarantine.Delete(it, out string error)) deleted++;
                else err = error;
            }
            Refresh();
            StatusText.Text = err == null
                ? $"Deleted {deleted} file(s)."
                : $"Deleted {deleted}. Error: {err}";
        }

        void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();
        void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
