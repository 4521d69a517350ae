using System;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MixShot
{
    // What a report says about the program and the system.
    internal sealed class SystemInfo
    {
        public string AppVersion, Windows, DotNet, Language, Monitors, Hotkey;

        public static SystemInfo Collect(Settings st)
        {
            SystemInfo info = new SystemInfo();
            info.AppVersion = Updates.CurrentVersion;
            const string nt = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            info.Windows = WindowsName(Read(nt, "ProductName"), Read(nt, "DisplayVersion") ?? Read(nt, "ReleaseId"),
                Read(nt, "CurrentBuildNumber")) + "; " + Environment.OSVersion.VersionString;
            info.DotNet = (Read(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release") ?? "")
                + " CLR " + Environment.Version;
            info.Language = L10n.Lang + " (" + System.Globalization.CultureInfo.CurrentUICulture.Name + ")";
            StringBuilder mons = new StringBuilder();
            try
            {
                Screen[] screens = Screen.AllScreens;
                mons.Append(screens.Length + ":");
                foreach (Screen s in screens)
                    mons.Append(" " + s.Bounds.Width + "x" + s.Bounds.Height + " " + (int)Math.Round(Native.ScaleAt(s.Bounds.Location) * 100) + "%");
            }
            catch { }
            info.Monitors = mons.ToString();
            int hk = st == null ? 0 : st.HotkeyIndex;
            info.Hotkey = hk >= 0 && hk < TrayApp.Options.Length ? TrayApp.Options[hk].Name : "";
            return info;
        }

        private static string Read(string key, string name)
        {
            try
            {
                object v = Registry.GetValue(key, name, null);
                return v == null ? null : v.ToString();
            }
            catch { return null; }
        }

        // "Windows 10 Pro 22H2 (19045)"; the registry keeps saying Windows 10 on Windows 11, so
        // build 22000 and up is named Windows 11.
        public static string WindowsName(string product, string release, string build)
        {
            product = product ?? "Windows";
            int number;
            if (int.TryParse(build, out number) && number >= 22000)
                product = product.Replace("Windows 10", "Windows 11");
            return product + " " + release + " (" + build + ")";
        }
    }
}
