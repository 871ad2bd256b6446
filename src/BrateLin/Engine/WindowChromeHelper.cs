/*
 * Sets dark or light title bars and rounded corners on windows through DWM, and relays theme
 * changes from RaiseThemeChanged to every window registered with AutoSync.
 */
namespace BrateLin.Engine
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Interop;

    public static class WindowChromeHelper
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        public static event Action<bool> ThemeChanged;

        public static void RaiseThemeChanged(bool dark)
        {
            // The local copy keeps the delegate stable if a window unsubscribes meanwhile; an
            // exception from a handler is swallowed, but it stops the handlers after it in the
            // list.
            var h = ThemeChanged;
            if (h == null) return;
            try { h(dark); } catch { }
        }

        public static void ApplyChrome(Window w, bool dark)
        {
            if (w == null) return;
            try
            {
                IntPtr hwnd = new WindowInteropHelper(w).Handle;
                // The handle is zero until the window's native source exists, so nothing is
                // applied before then.
                if (hwnd == IntPtr.Zero) return;
                ApplyChrome(hwnd, dark);
            }
            catch { }
        }

        public static void ApplyChrome(IntPtr hwnd, bool dark)
        {
            if (hwnd == IntPtr.Zero) return;
            int v = dark ? 1 : 0;
            // Both dark-mode attribute ids are written because Windows builds differ in which one
            // they honour; an unsupported id just returns an error code, which is ignored.
            try { DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref v, 4); } catch { }
            try { DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref v, 4); } catch { }
            int corner = DWMWCP_ROUND;
            try { DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, 4); } catch { }
        }

        /// <summary>
        /// Applies the theme now, or once the window loads, and then follows ThemeChanged on the
        /// window's dispatcher thread, blocking the raiser until the change is applied. Removing
        /// the handler on Closed lets the static event release the window.
        /// </summary>
        public static void AutoSync(Window w, Func<bool> readDark)
        {
            if (w == null || readDark == null) return;
            if (w.IsLoaded) { try { ApplyChrome(w, readDark()); } catch { } }
            else w.Loaded += (s, e) => { try { ApplyChrome(w, readDark()); } catch { } };
            Action<bool> handler = (dark) =>
            {
                w.Dispatcher.Invoke(() => { try { ApplyChrome(w, dark); } catch { } });
            };
            ThemeChanged += handler;
            w.Closed += (s, e) => { try { ThemeChanged -= handler; } catch { } };
        }
    }
}
