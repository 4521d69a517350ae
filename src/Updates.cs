using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MixShot
{
    // The version manifest: reading it, checking its values and downloading it.
    internal static class Updates
    {
        public const string CurrentVersion = "1.5.0";
        public const string DownloadPage = "https://shots.example/mixshot/#download";

        // https://shots.example/mixshot/version.txt. MIXSHOT_UPDATE_URL points the download
        // elsewhere, such as a local stand-in server (stubs/update-server).
        public static string ManifestUrl
        {
            get
            {
                string overridden = Environment.GetEnvironmentVariable("MIXSHOT_UPDATE_URL");
                return string.IsNullOrEmpty(overridden) ? "https://shots.example/mixshot/version.txt" : overridden;
            }
        }

        /// <summary>
        /// Key=value lines. Blank lines and unknown keys are skipped; a line without '=', a text
        /// over 4096 characters, or a missing, malformed or repeated version gives null.
        /// </summary>
        public static UpdateInfo Parse(string text)
        {
            if (text == null || text.Length > 4096) return null;
            Version version = null;
            string url = null;
            foreach (string raw in text.TrimStart('\uFEFF').Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                int eq = line.IndexOf('=');
                if (eq < 0) return null;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                if (key == "version")
                {
                    if (version != null || !Regex.IsMatch(value, @"^\d+(\.\d+){1,3}$")
                        || !Version.TryParse(value, out version)) return null;
                }
                else if (key == "url") url = value;
            }
            return version == null ? null : new UpdateInfo { Version = version, Url = SafeUrl(url) };
        }

        // Only an https page on shots.example itself; anything else becomes the download page.
        public static string SafeUrl(string url)
        {
            Uri uri;
            return url != null && !url.Contains("\\") && Uri.TryCreate(url, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps && uri.Host == "shots.example" && uri.UserInfo == ""
                ? url : DownloadPage;
        }

        // Numeric comparison; missing parts count as 0, and an unreadable current version never
        // makes a release newer.
        public static bool IsNewer(Version version, string current)
        {
            Version now;
            if (version == null || !Version.TryParse(current, out now)) return false;
            return Full(version) > Full(now);
        }

        private static Version Full(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        // Due 24 hours after the last successful check, or at once when the stored time is
        // empty, unreadable or in the future.
        public static bool IsDue(string lastIso, DateTime nowUtc)
        {
            DateTime last;
            if (!DateTime.TryParse(lastIso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out last))
                return true;
            last = last.ToUniversalTime();
            return last > nowUtc || nowUtc - last >= TimeSpan.FromHours(24);
        }

        public static bool ShouldNotify(UpdateInfo info, string current, string skipped)
        {
            return info != null && IsNewer(info.Version, current) && info.Version.ToString() != skipped;
        }

        // One download of the manifest; any failure gives null.
        public static UpdateInfo Check(Func<string, string> download)
        {
            try { return Parse(download(ManifestUrl)); }
            catch { return null; }
        }

        public static string Fetch(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "MixShot/" + CurrentVersion;
            request.Timeout = 15000;
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
