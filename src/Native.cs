using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace MixShot
{
    // Windows calls that capture, the hotkeys and the windows need, all from user32.
    internal static class Native
    {
        public const byte VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_SNAPSHOT = 0x2C;
        public const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4;
        public const uint KEYEVENTF_KEYUP = 2;

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        [DllImport("user32.dll")] public static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
        [DllImport("user32.dll")] public static extern bool DestroyIcon(IntPtr h);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);

        // Copies the screen area r (screen coordinates) to the top left of g.
        public static void CopyScreen(Graphics g, Rectangle r)
        {
            g.CopyFromScreen(r.Location, Point.Empty, r.Size);
        }

        // Scale of the monitor at p, 1.0 at 96 dpi. Without per-monitor awareness the process sees
        // one system dpi on every monitor.
        public static float ScaleAt(Point p)
        {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                return g.DpiX / 96f;
        }

        // Windows gives the foreground only to the process that had the last input, so a tap of
        // Alt makes that this one before the window is raised.
        public static void ForceForeground(IntPtr h)
        {
            keybd_event(VK_MENU, 0, 0, UIntPtr.Zero);
            keybd_event(VK_MENU, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            SetForegroundWindow(h);
        }
    }
}
