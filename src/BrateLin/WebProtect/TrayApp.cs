/*
 * Shows the filter's state in a notification-area icon. A 3 s timer calls Refresh, which turns the
 * flag file and stats.json in the data folder into one status line. That line is used for both the
 * disabled menu item and the icon tooltip. Exit stops the timer and removes the icon before the
 * application context ends.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace BrateLin.WebProtect
{
    /// <summary>
    /// Notification-area icon for the DNS filter: shows the service's status from the data
    /// dir's stats.json (refreshed every 3 s) and exits from its menu.
    /// </summary>
    public sealed class TrayApp : ApplicationContext
    {
        private readonly NotifyIcon _icon;
        private readonly Timer _timer;
        private readonly ToolStripMenuItem _status;
        private readonly string _dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRATELIN", "WebProtect");

        public TrayApp()
        {
            _status = new ToolStripMenuItem("Web Protection") { Enabled = false };
            var menu = new ContextMenuStrip();
            menu.Items.Add(_status);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit", null, (s, e) => ExitThread());
            _icon = new NotifyIcon { Icon = SystemIcons.Shield, ContextMenuStrip = menu, Visible = true };
            _timer = new Timer { Interval = 3000 };
            _timer.Tick += (s, e) => Refresh();
            _timer.Start();
            // Filled once now, so a status shows before the first tick 3 s later.
            Refresh();
        }

        /// <summary>One line of status: off, or the counters of the last stats.json.</summary>
        public string StatusText()
        {
            string stats = Path.Combine(_dataDir, "stats.json");
            // Both the flag file and stats.json must exist; if either is missing, the status reads
            // off whatever the counters say.
            if (!File.Exists(Path.Combine(_dataDir, "enabled.flag")) || !File.Exists(stats))
                return "Web Protection: off";
            string json = File.ReadAllText(stats);
            return "Web Protection: on  |  queries " + Field(json, "queries") + "  blocked " + Field(json, "blocked");
        }

        private static string Field(string json, string name)
        {
            var m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*(\\d+)");
            // Only the first match is used, and a missing field shows as 0, so {"queries":120}
            // gives queries 120 blocked 0.
            return m.Success ? m.Groups[1].Value : "0";
        }

        private void Refresh()
        {
            string text;
            // A read failure, such as stats.json being rewritten at that moment, becomes the
            // status text instead of escaping from the timer handler.
            try { text = StatusText(); } catch (Exception ex) { text = "Web Protection: " + ex.Message; }
            _status.Text = text;
            // NotifyIcon.Text is limited to 63 characters.
            _icon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
        }

        protected override void ExitThreadCore()
        {
            // The timer is stopped before the icon is disposed, so no later tick reaches a
            // disposed icon.
            _timer.Stop();
            _icon.Visible = false;
            _icon.Dispose();
            base.ExitThreadCore();
        }
    }
}
