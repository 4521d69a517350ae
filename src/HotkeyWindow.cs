using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MixShot
{
    // Hidden window that owns the two global hotkeys and turns WM_HOTKEY into events.
    internal sealed class HotkeyWindow : NativeWindow, IDisposable
    {
        internal const int WM_HOTKEY = 0x0312, Id = 19800, PageId = 19801;

        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr h, int id);

        public event Action Pressed, PagePressed;

        public HotkeyWindow()
        {
            // Mono creates no window without a caption.
            CreateHandle(new CreateParams { Caption = "MixShot hotkeys" });
        }

        // Area capture hotkey; replaces the previous one. False when the system refused it.
        public bool Register(HotkeyOption o) { return Register(Id, o); }

        // Whole-page capture hotkey, the same way.
        public bool RegisterPage(HotkeyOption o) { return Register(PageId, o); }

        private bool Register(int id, HotkeyOption o)
        {
            UnregisterHotKey(Handle, id);
            return RegisterHotKey(Handle, id, o.Mod, o.Vk);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY)
            {
                int id = m.WParam.ToInt32();
                if (id == Id && Pressed != null) Pressed();
                if (id == PageId && PagePressed != null) PagePressed();
                return;
            }
            base.WndProc(ref m);
        }

        public void Dispose()
        {
            UnregisterHotKey(Handle, Id);
            UnregisterHotKey(Handle, PageId);
            // Mono 6.8's X11 driver takes every window it destroys for a control's and throws
            // here; the window then goes with the process.
            try { DestroyHandle(); }
            catch (InvalidCastException) { }
        }
    }
}
