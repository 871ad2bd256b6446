using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BrateLin.Tray
{
    // Makes a WPF window never take keyboard focus when shown (WS_EX_NOACTIVATE).
    // Must be applied after the window's HWND exists.
    internal static class NoActivate
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")] private static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")] private static extern int SetWindowLong(IntPtr h, int i, int v);

        public static void Apply(Window w)
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(w).Handle;
                SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
            }
            catch { }
        }
    }
}
