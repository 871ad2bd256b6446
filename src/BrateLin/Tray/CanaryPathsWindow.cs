using System;
using System.Windows;
using System.Windows.Media;
using BrateLin.Engine;

namespace BrateLin.Tray
{
    // Standalone window hosting the Sciter "Canary honeypots" page (canary-paths.htm).
    // A normal window: not always-on-top and visible in the taskbar. The page can close
    // it through the bridge.
    public sealed class CanaryPathsWindow : Window
    {
        private readonly SciterView _view;

        public CanaryPathsWindow(RtBridge bridge)
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            Background = Brushes.White;
            ShowInTaskbar = true;
            Topmost = false;
            Width = 500;
            Height = 460;
            MinWidth = 420;
            MinHeight = 360;
            Title = "MisaTro \u00B7 Canary honeypots";

            _view = new SciterView("canary-paths.htm", bridge);
            Content = _view;

            bridge.OnCloseCanaryPaths = () =>
            {
                Dispatcher.Invoke(() => { try { Close(); } catch { } });
            };

            Loaded += (s, e) =>
            {
                try { _view.SetTheme(BrateLinSettings.Load().Theme == "carbon"); } catch { }

                var wa = SystemParameters.WorkArea;
                Left = wa.Left + Math.Max(0, (wa.Width - Width) / 2);
                Top = wa.Top + Math.Max(0, (wa.Height - Height) / 2);
            };
        }
    }
}
