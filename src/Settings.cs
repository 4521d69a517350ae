using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MixShot
{
    // User settings as Key=Value lines in %APPDATA%\MixShot\settings.ini.
    internal sealed class Settings
    {
        public bool Persist = true;     // false: Save does nothing (tests)
        public string Lang = "auto";
        public int Welcome;             // 1 once the first-run help was shown
        public int CrashPrompt = 1;     // 0: do not offer crash reports
        public int UpdateCheck = -1;    // -1 not asked, 0 off, 1 daily checks allowed
        public string LastUpdateCheck = "";
        public string SkippedVersion = "";
        public int HotkeyIndex;
        public string SaveDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "MixShot");
        public int ColorArgb = unchecked((int)0xFFE53935); // overlay pen colour
        public int Thickness = 1;       // overlay thickness dot, 0..3
        private string path;

        public static string DefaultPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MixShot", "settings.ini"); }
        }

        public static Settings Load() { return LoadFrom(DefaultPath); }

        public static Settings LoadFrom(string file)
        {
            Settings s = new Settings();
            s.path = file;
            Dictionary<string, string> v = new Dictionary<string, string>();
            try
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) v[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch { return s; } // missing or unreadable file: defaults
            string x;
            if (v.TryGetValue("Lang", out x) && x != "") s.Lang = x;
            if (v.TryGetValue("SaveDir", out x) && x != "") s.SaveDir = x;
            if (v.TryGetValue("LastUpdateCheck", out x)) s.LastUpdateCheck = x;
            if (v.TryGetValue("SkippedVersion", out x)) s.SkippedVersion = x;
            s.Welcome = Int(v, "Welcome", s.Welcome);
            s.CrashPrompt = Int(v, "CrashPrompt", s.CrashPrompt);
            s.UpdateCheck = Int(v, "UpdateCheck", s.UpdateCheck);
            if (s.UpdateCheck < -1 || s.UpdateCheck > 1) s.UpdateCheck = -1;
            s.HotkeyIndex = Int(v, "HotkeyIndex", s.HotkeyIndex);
            s.ColorArgb = Int(v, "ColorArgb", s.ColorArgb);
            s.Thickness = Int(v, "Thickness", s.Thickness);
            return s;
        }

        private static int Int(Dictionary<string, string> v, string key, int def)
        {
            string x; int n;
            return v.TryGetValue(key, out x) && int.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : def;
        }

        public void Save()
        {
            if (Persist) SaveTo(path ?? DefaultPath);
        }

        public void SaveTo(string file)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, string.Format(CultureInfo.InvariantCulture,
                    "Lang={0}\nWelcome={1}\nCrashPrompt={2}\nUpdateCheck={3}\nLastUpdateCheck={4}\nSkippedVersion={5}\n" +
                    "HotkeyIndex={6}\nSaveDir={7}\nColorArgb={8}\nThickness={9}\n",
                    Lang, Welcome, CrashPrompt, UpdateCheck, LastUpdateCheck, SkippedVersion,
                    HotkeyIndex, SaveDir, ColorArgb, Thickness), new UTF8Encoding(false));
            }
            catch { } // settings that cannot be written are not worth a crash
        }
    }
}
