/*
 * Checks that the tray builds its status line from enabled.flag and stats.json in the shared data
 * folder, and that its Exit menu item raises ThreadExit.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BrateLin.WebProtect;
using Xunit;

namespace Security.Tests
{
    [Collection("dns")]
    public class WebProtectTrayTests
    {
        [Fact]
        public void Tray_shows_the_filter_status_from_stats_json_and_exits_from_its_menu()
        {
            string data = WebProtectServiceTests.Data;
            Directory.CreateDirectory(data);
            // With the flag absent, the status reads "off" even though stats.json has counts.
            File.Delete(Path.Combine(data, "enabled.flag"));
            File.WriteAllText(Path.Combine(data, "stats.json"), "{\"queries\":12,\"blocked\":3,\"cloudBlocked\":0,\"forwarded\":9}");
            var tray = new TrayApp();
            Assert.Equal("Web Protection: off", tray.StatusText());
            File.WriteAllText(Path.Combine(data, "enabled.flag"), "");
            // Only queries and blocked appear in the line; forwarded and cloudBlocked are left
            // out.
            Assert.Equal("Web Protection: on  |  queries 12  blocked 3", tray.StatusText());
            bool exited = false;
            tray.ThreadExit += (s, e) => exited = true;
            // The icon is private, so reflection is the way to reach its context menu.
            var icon = (NotifyIcon)typeof(TrayApp).GetField("_icon", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(tray);
            icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Exit").PerformClick();
            Assert.True(exited);
            // Removing the flag leaves the other "dns" tests starting from the disabled state.
            File.Delete(Path.Combine(data, "enabled.flag"));
        }
    }
}
