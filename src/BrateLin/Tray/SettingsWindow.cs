/*
 * Lets the user choose watched locations. Ready fixed and removable drives appear as checkboxes,
 * and other saved paths appear in a list edited with a folder picker. Loading splits the saved
 * WatchFolders into drive roots and explicit folders. Saving reloads the settings, rebuilds
 * WatchFolders from the checked roots followed by the list entries, and writes them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrateLin.Engine;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace BrateLin.Tray
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The Tag of each checkbox holds its root path, which is what gets saved.
        /// </summary>
        private readonly List<CheckBox> _driveChecks = new List<CheckBox>();

        public SettingsWindow()
        {
            InitializeComponent();
            LoadFromSettings();
        }

        private void LoadFromSettings()
        {
            var s = BrateLinSettings.Load();
            // The set is case-insensitive, so a saved "c:\" still ticks the "C:\" box.
            var watched = new HashSet<string>(s.WatchFolders, StringComparer.OrdinalIgnoreCase);

            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                // Drives that are not ready get no checkbox, so a saved root for such a drive
                // falls through to the folder list below.
                if (!d.IsReady) continue;
                if (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) continue;

                string letter = d.RootDirectory.FullName; // e.g. "C:\"
                var cb = new CheckBox
                {
                    Content = string.Format("{0}   ({1}, {2})", letter, d.DriveType, FormatGB(d.TotalSize)),
                    Margin = new Thickness(2),
                    Tag = letter,
                    IsChecked = watched.Contains(letter)
                };
                _driveChecks.Add(cb);
                DrivesPanel.Children.Add(cb);
            }

            // Folders that are explicit paths (not whole-drive roots).
            var driveRoots = new HashSet<string>(_driveChecks.Select(c => (string)c.Tag), StringComparer.OrdinalIgnoreCase);
            // Saved roots whose drives were skipped land here as well, so they survive the next
            // save.
            foreach (string folder in s.WatchFolders)
            {
                if (!driveRoots.Contains(folder))
                    FoldersList.Items.Add(folder);
            }
        }

        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            using (var dlg = new FolderBrowserDialog { Description = "Choose a folder to watch" })
            {
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(dlg.SelectedPath))
                {
                    // Duplicates are rejected case-insensitively, but only against the list, not
                    // against the drive checkboxes.
                    if (!FoldersList.Items.Cast<string>().Any(x => string.Equals(x, dlg.SelectedPath, StringComparison.OrdinalIgnoreCase)))
                        FoldersList.Items.Add(dlg.SelectedPath);
                }
            }
        }

        private void RemoveFolder_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no item is selected.
            if (FoldersList.SelectedItem != null)
                FoldersList.Items.Remove(FoldersList.SelectedItem);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The settings are reloaded rather than reusing the load from window open, so only
            // WatchFolders is replaced from this window.
            var s = BrateLinSettings.Load();
            var folders = new List<string>();

            foreach (CheckBox cb in _driveChecks)
                if (cb.IsChecked == true)
                    folders.Add((string)cb.Tag);

            // Checked drives come first, then the list entries in display order.
            foreach (object item in FoldersList.Items)
                folders.Add((string)item);

            s.WatchFolders = folders;
            s.Save();

            // The count covers both checked drives and listed folders.
            StatusText.Text = folders.Count == 0
                ? "Saved. Watching recommended high-risk folders."
                : string.Format("Saved. Watching {0} location(s). Protection updates immediately.", folders.Count);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Divides by 1024³ and rounds to a whole number; for example, 500,107,862,016 bytes is
        /// about 465.76, shown as "466 GB".
        /// </summary>
        private static string FormatGB(long bytes) => string.Format("{0:N0} GB", bytes / (1024.0 * 1024 * 1024));
    }
}
