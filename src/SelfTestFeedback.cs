/*
 * Runs a self-test suite for the app's localization, help content, feedback reports, crash store
 * and update checking, and writes one PASS or FAIL line per check into unittest.log in the given
 * folder. Run clears the shared log and failure counter, calls the test groups in a fixed order
 * inside one try, and turns any exception that escapes a group into a single failing check. Every
 * group reports through Check, which appends to the shared log and counts failures. Several groups
 * change process-wide state, such as L10n.Lang, the thread's UI culture and environment variables,
 * and put back what they saved in finally blocks. Run also restores the interface language before
 * it writes the log and returns the failure count.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MixShot
{
    /// <summary>
    /// Static, so the log and counter below are shared by every group and by repeated calls to Run
    /// in the same process.
    /// </summary>
    internal static class SelfTestFeedback
    {
        /// <summary>
        /// Collects the result lines in the order the checks run; Run clears it at the start and
        /// writes it to disk at the end.
        /// </summary>
        readonly static List<string> log = new List<string>();

        /// <summary>
        /// Number of failing checks; Run returns it, so zero means the whole suite passed.
        /// </summary>
        static int failed;

        /// <summary>
        /// Appends "PASS name" or "FAIL name: detail", leaving out the colon when detail is empty;
        /// for example Check("X", false, "abc") logs "FAIL X: abc". Callers pass an empty string
        /// rather than null, because detail.Length is read directly.
        /// </summary>
        static void Check(string name, bool ok, string detail)
        {
            log.Add((ok ? "PASS " : "FAIL ") + name + (detail.Length == 0 ? "" : ": " + detail));
            if (!ok) failed++;
        }

        /// <summary>
        /// Creates the output folder, runs every group, writes the log and returns the failure
        /// count, so a caller can treat any nonzero result as a failed run.
        /// </summary>
        public static int Run(string outDir)
        {
            // Creates the folder if it is missing; the isolated settings files and crash-store
            // folders of later groups are placed under it.
            Directory.CreateDirectory(outDir);
            // Both resets are needed so a second Run in the same process does not carry over
            // earlier lines or failures.
            log.Clear();
            failed = 0;
            // Groups such as WindowTests and CoreTests set L10n.Lang and leave it changed; the
            // finally below restores this value.
            string savedLang = L10n.Lang;
            try
            {
                // All groups share one try, so an exception in an early group skips every later
                // group; the catch then logs it as one failed check.
                LanguageTests(outDir);
                UkrainianTests(outDir);
                CoreTests();
                StoreTests(outDir);
                CleanupTests(outDir);
                WindowTests(outDir);
                DocumentationTests();
                UpdateCoreTests(outDir);
                UpdateSchedulerTests(outDir);
            }
            catch (Exception ex)
            {
                // Records the exception type and message so the log explains why the remaining
                // groups did not run.
                Check("Unhandled test exception", false, ex.GetType().Name + " " + ex.Message);
            }
            finally
            {
                // Runs even after an exception, so the language that was active before Run stays
                // in effect for the rest of the program.
                L10n.Lang = savedLang;
            }
            // Added after all checks, so log.Count here equals the number of checks, not counting
            // this summary line.
            log.Add("Checks: " + log.Count + "; failed: " + failed);
            // UTF8Encoding(true) writes a byte order mark; check names contain Cyrillic and other
            // non-ASCII keys that must survive in the file.
            File.WriteAllLines(Path.Combine(outDir, "unittest.log"), log, new System.Text.UTF8Encoding(true));
            return failed;
        }

        /// <summary>
        /// Returns the translation of key for one language without leaving that language active;
        /// the finally restores the previous language even when T throws.
        /// </summary>
        static string L10nFor(string lang, string key)
        {
            string savedLang = L10n.Lang;
            try
            {
                L10n.Lang = lang;
                return L10n.T(key);
            }
            finally
            {
                L10n.Lang = savedLang;
            }
        }

        /// <summary>
        /// Checks the language list, native names, culture resolution, settings roundtrips,
        /// dictionary completeness, placeholder presence, help parity and localized feedback
        /// subjects for every supported code.
        /// </summary>
        static void LanguageTests(string outDir)
        {
            // The order matters: the first check compares the joined code lists, and nativeNames
            // is matched to these codes by index.
            string[] expected = { "ru", "en", "uk", "es", "pt", "de", "fr", "tr", "pl", "kk" };
            string[] nativeNames = { "Русский", "English", "Українська", "Español", "Português (Brasil)",
                "Deutsch", "Français", "Türkçe", "Polski", "Қазақша" };
            Check("Languages: ten stable codes",
                string.Join(",", L10n.Languages) == string.Join(",", expected), "");

            // Looked up by reflection with no binding flags, so only public members are found; a
            // missing member gives null, which makes the related checks fail instead of throwing.
            var nativeMethod = typeof(L10n).GetMethod("NativeName");
            var translationField = typeof(L10n).GetField("Translations");
            // Without the field, an empty dictionary stands in, so every language and key check
            // below fails rather than throwing.
            Dictionary<string, Dictionary<string, string>> all = translationField == null
                ? new Dictionary<string, Dictionary<string, string>>()
                : (Dictionary<string, Dictionary<string, string>>)translationField.GetValue(null);
            // Russian is left out because the dictionary keys are themselves Russian text, as the
            // lookups of Выход elsewhere in this file show.
            foreach (string code in new[] { "en", "uk", "es", "pt", "de", "fr", "tr", "pl", "kk" })
                Check("Completed dictionary " + code, all.ContainsKey(code), "");

            // English topics form the baseline that every other language's help is compared with;
            // "A" and "B" are passed as the two hotkey texts.
            var baseTopics = HelpContent.Topics("en", "A", "B");
            for (int i = 0; i < expected.Length; i++)
            {
                string code = expected[i];
                // The null test short-circuits, so Invoke is only reached when NativeName exists.
                Check("Native name " + code, nativeMethod != null
                    && (string)nativeMethod.Invoke(null, new object[] { code }) == nativeNames[i], "");
                // A supported code must map to itself through both ResolveCulture and Resolve.
                Check("Culture " + code, L10n.ResolveCulture(code) == code && L10n.Resolve(code) == code, "");

                // A fresh file per language, deleted in the finally, so each roundtrip reads only
                // what this iteration saved.
                string file = Path.GetFullPath(Path.Combine(outDir, "language-settings.ini"));
                try
                {
                    new Settings { Lang = code }.SaveTo(file);
                    Check("Isolated settings roundtrip " + code,
                        Settings.LoadFrom(file).Lang == code, "");
                }
                finally
                {
                    if (File.Exists(file)) File.Delete(file);
                }

                Dictionary<string, string> dict;
                // A language with no dictionary is given an empty one so that every key check for
                // it fails.
                if (!all.TryGetValue(code, out dict)) dict = new Dictionary<string, string>();
                foreach (var item in L10n.En)
                {
                    // Russian needs no dictionary entry because its keys are the interface text
                    // itself.
                    if (code == "ru") continue;
                    string value;
                    // A translation passes only when the key is present and the value is not empty
                    // or whitespace.
                    Check("Translation " + code + " [" + item.Key + "]", dict.TryGetValue(item.Key, out value) && !string.IsNullOrWhiteSpace(value), "");
                    // value is null only when the key is missing; that case has already failed, so
                    // the placeholder checks are skipped for it.
                    if (value == null) continue;
                    // Each numbered placeholder in the English text must also appear in the
                    // translation; for "{0} of {1}" both {0} and {1} are required. Extra
                    // placeholders in the translation are not checked.
                    foreach (System.Text.RegularExpressions.Match m
                        in System.Text.RegularExpressions.Regex.Matches(item.Value, @"\{\d+\}"))
                        Check("Translation placeholder " + code + " " + m.Value, value.Contains(m.Value), item.Key);
                }

                Check("Help set " + code, HelpContent.TopicSets.ContainsKey(code), "");
                var localized = HelpContent.Topics(code, "A", "B");
                // English would be compared with itself here, so the check that the help is
                // translated is skipped for it.
                if (code != "en")
                    Check("Help translated " + code, localized[0].Body != baseTopics[0].Body, localized[0].Title);
                // Parity requires the same topic count, the same topic ids in order, the same line
                // count per body, and the same list, heading and table markers at the start of
                // each line.
                bool parity = localized.Count == baseTopics.Count;
                for (int t = 0; t < Math.Min(localized.Count, baseTopics.Count); t++)
                {
                    parity &= localized[t].Id == baseTopics[t].Id;
                    // Each topic needs a title, a body longer than 20 characters, text that
                    // differs from English (except for English itself) and no unresolved {HK},
                    // {PHK} or {VER} tokens.
                    Check("Help content " + code + " " + localized[t].Id,
                        !string.IsNullOrWhiteSpace(localized[t].Title)
                        && localized[t].Body.Length > 20
                        && (code == "en" || localized[t].Body != baseTopics[t].Body)
                        && !localized[t].Body.Contains("{HK}") && !localized[t].Body.Contains("{PHK}")
                        && !localized[t].Body.Contains("{VER}"), "");
                    var baseLines = baseTopics[t].Body.Split('\n');
                    var locLines = localized[t].Body.Split('\n');
                    parity &= baseLines.Length == locLines.Length;
                    // A line that starts with "- " in English must start with "- " in the
                    // translation too; the same holds for "##" and "| ".
                    for (int l = 0; l < Math.Min(baseLines.Length, locLines.Length); l++)
                        foreach (string marker in new[] { "- ", "##", "| " })
                            parity &= baseLines[l].StartsWith(marker) == locLines[l].StartsWith(marker);
                }
                Check("Help structure " + code, parity, "");
                // A subject longer than 15 characters rules out an empty or bare prefix for both
                // bug and idea reports.
                Check("Feedback subjects " + code,
                    Feedback.Subject(FeedbackKind.Bug, code).Length > 15
                    && Feedback.Subject(FeedbackKind.Idea, code).Length > 15, "");
            }

            // Unsupported codes fall back: "be" resolves to Russian, while the other codes and the
            // empty string resolve to English.
            foreach (string code in new[] { "be", "ja", "zh", "ar", "" })
                Check("Culture fallback " + code, L10n.ResolveCulture(code) == (code == "be" ? "ru" : "en"), "");
            // "auto" must follow the thread UI culture and use its first two letters, so kk-KZ
            // gives kk and ru-KZ gives ru.
            foreach (string culture in new[] { "kk-KZ", "ru-KZ" })
            {
                // The culture is saved before the try so the finally can restore it on every path
                // through the loop body.
                var old = System.Threading.Thread.CurrentThread.CurrentUICulture;
                try
                {
                    try
                    {
                        System.Threading.Thread.CurrentThread.CurrentUICulture =
                            new System.Globalization.CultureInfo(culture);
                    }
                    catch (System.Globalization.CultureNotFoundException)
                    {
                        // A runtime without this culture fails the check, and the rest of the suite still runs.
                        Check("Windows culture " + culture, false, "the runtime has no such culture");
                        // The continue still passes through the outer finally, so the original
                        // culture is restored before the next culture is tried.
                        continue;
                    }
                    Check("Windows culture " + culture, L10n.Resolve("auto") == culture.Substring(0, 2), "");
                }
                finally { System.Threading.Thread.CurrentThread.CurrentUICulture = old; }
            }

            // A language with no dictionary falls back to English, and a key that English lacks is
            // returned unchanged.
            Check("English fallback then key", L10nFor("zz", "Выход") == "Exit"
                && L10nFor("zz", "unknown-key") == "unknown-key", "");
            foreach (string code in new[] { "es", "pt", "de" })
            {
                // Expected menu text for the exit item in each of the three checked languages.
                string expectedMenu = code == "es" ? "Salir" : code == "pt" ? "Sair" : "Beenden";
                Check("Localized interface " + code, L10nFor(code, "Выход") == expectedMenu, "");
                string subject = Feedback.Subject(FeedbackKind.Bug, code);
                // The actual subject is passed as detail, so a mismatch shows in the log what the
                // code produced.
                Check("Localized subject " + code,
                    subject == "MixShot 1.5.0: " + (code == "es" ? "informe de error"
                        : code == "pt" ? "relato de erro" : "Fehlerbericht"), subject);
            }
        }

        /// <summary>
        /// Checks Ukrainian in depth: dictionary completeness, culture mapping, automatic and
        /// explicit selection, the help window's live refresh, mail truncation text, help parity
        /// with Russian, settings and the language menu.
        /// </summary>
        static void UkrainianTests(string outDir)
        {
            // Read by reflection; if the public field Uk is missing, an empty dictionary makes the
            // completeness check below fail.
            var ukField = typeof(L10n).GetField("Uk");
            Dictionary<string, string> uk = ukField == null
                ? new Dictionary<string, string>()
                : (Dictionary<string, string>)ukField.GetValue(null);
            // All missing keys are gathered into one detail string, so a single failure lists
            // every gap.
            string missing = "";
            foreach (KeyValuePair<string, string> item in L10n.En)
            {
                string value;
                // A value equal to its key counts as missing, because that means the Russian text
                // was copied untranslated.
                if (!uk.TryGetValue(item.Key, out value) || string.IsNullOrWhiteSpace(value) || value == item.Key)
                    missing += item.Key + "; ";
            }
            Check("Ukrainian every English key has a nonempty Ukrainian translation",
                missing.Length == 0, missing);
            foreach (string key in FeedbackWindow.Keys)
                Check("Ukrainian feedback key " + key, uk.ContainsKey(key), "");
            foreach (string key in UpdateWindows.Keys)
                Check("Ukrainian update key " + key, uk.ContainsKey(key), "");

            // Invoked by reflection so the check fails, instead of throwing, when no public
            // ResolveCulture exists; "be" must map to Russian and the other codes to themselves.
            var method = typeof(L10n).GetMethod("ResolveCulture");
            foreach (string code in new[] { "uk", "ru", "be", "kk", "de" })
            {
                Check("Ukrainian culture " + code,
                    method != null && (string)method.Invoke(null, new object[] { code })
                        == (code == "be" ? "ru" : code), "");
            }

            // Both the UI culture and the language are changed below and restored in the finally.
            var oldCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            string oldLang = L10n.Lang;
            try
            {
                // With a Ukrainian UI culture, "auto" must resolve to uk and switch both the
                // interface text and the first help topic.
                System.Threading.Thread.CurrentThread.CurrentUICulture =
                    new System.Globalization.CultureInfo("uk-UA");
                L10n.Lang = L10n.Resolve("auto");
                Check("Ukrainian auto interface and help",
                    L10n.Lang == "uk" && L10n.T("Выход") == "Вихід"
                    && HelpContent.Topics(L10n.Lang, "A", "B")[0].Title == "Зворотний зв’язок", "");
                L10n.Lang = L10n.Resolve("uk");
                Check("Ukrainian explicit language switches interface",
                    L10n.Lang == "uk" && L10n.T("Стрелка") == "Стрілка", "");

                // Creating the window without showing it is enough to check its localized title.
                using (var help = new HelpWindow("PrintScreen", "Ctrl+Shift+PrintScreen"))
                    Check("Ukrainian F1 window", help.Text == "MixShot — довідка", "");

                // The window is created in English and switched to Ukrainian only afterwards, to
                // test that an open window refreshes its title and keeps the shown topic.
                L10n.Lang = "en";
                using (var help = new HelpWindow("PrintScreen", "Ctrl+Shift+PrintScreen"))
                {
                    help.ShowTopic("tools");
                    L10n.Lang = "uk";
                    var refresh = typeof(HelpWindow).GetMethod("RefreshLanguage");
                    // When RefreshLanguage is absent nothing is refreshed, and the title check
                    // below fails.
                    if (refresh != null) refresh.Invoke(help, null);
                    // Reads the private RichTextBox field named view to see the text actually
                    // displayed.
                    var text = (System.Windows.Forms.RichTextBox)typeof(HelpWindow)
                        .GetField("view", System.Reflection.BindingFlags.Instance
                            | System.Reflection.BindingFlags.NonPublic).GetValue(help);
                    Check("Ukrainian existing help refreshes and preserves topic",
                        help.Text == "MixShot — довідка" && text.Text.StartsWith("Інструменти"), "");
                }

                bool truncated;
                // A 5000-character body forces truncation; the decoded link must end with the
                // Ukrainian notice that the full report was saved to a file.
                string mailto = Feedback.MailtoUri("subject", new string('ї', 5000), out truncated);
                Check("Ukrainian mail truncation notice",
                    truncated && Uri.UnescapeDataString(mailto).EndsWith("Повний звіт збережено у файлі, додайте його"), "");
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = oldCulture;
                L10n.Lang = oldLang;
            }

            // Ukrainian help is compared with Russian here, with the same markers and line counts
            // as in LanguageTests.
            var ru = HelpContent.Topics("ru", "A", "B");
            // Parity is checked between Russian and Ukrainian help.
            var ukTopics = HelpContent.Topics("uk", "A", "B");
            bool parity = ru.Count == ukTopics.Count;
            for (int i = 0; i < Math.Min(ru.Count, ukTopics.Count); i++)
            {
                parity &= ru[i].Id == ukTopics[i].Id;
                var ruLines = ru[i].Body.Split('\n');
                var ukLines = ukTopics[i].Body.Split('\n');
                parity &= ruLines.Length == ukLines.Length;
                for (int l = 0; l < Math.Min(ruLines.Length, ukLines.Length); l++)
                    foreach (string marker in new[] { "- ", "##", "| " })
                        parity &= ruLines[l].StartsWith(marker) == ukLines[l].StartsWith(marker);
                // Any unresolved hotkey or version token in a Ukrainian topic also breaks parity.
                foreach (string token in new[] { "{HK}", "{PHK}", "{VER}" })
                    parity &= !ukTopics[i].Body.Contains(token);
            }
            Check("Ukrainian help topic order markup and resolved placeholders",
                parity && ukTopics[0].Title == "Зворотний зв’язок", "");
            Check("Ukrainian bug subject", Feedback.Subject(FeedbackKind.Bug, "uk") == "MixShot 1.5.0: помилка", "");
            Check("Ukrainian idea subject", Feedback.Subject(FeedbackKind.Idea, "uk") == "MixShot 1.5.0: ідея", "");

            // A separate file per group, removed in the finally, so roundtrips never touch real
            // settings.
            string file = Path.GetFullPath(Path.Combine(outDir, "uk-settings.ini"));
            try
            {
                new Settings { Lang = "uk" }.SaveTo(file);
                Check("Ukrainian isolated settings roundtrip",
                    Settings.LoadFrom(file).Lang == "uk", "");
            }
            finally { if (File.Exists(file)) File.Delete(file); }

            // Private static, so BindingFlags.NonPublic is needed; when the method is missing,
            // menuOk stays false and the check fails.
            var menu = typeof(TrayApp).GetMethod("BuildLanguageMenu",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            bool menuOk = false;
            if (menu != null)
            {
                var settings = new Settings { Persist = false };
                // Stands in for the caller's handler: stores the chosen code and makes it the
                // active language, as a click on an entry is expected to do.
                Action<string> apply = code =>
                {
                    settings.Lang = code;
                    L10n.Lang = L10n.Resolve(code);
                };
                using (var item = (System.Windows.Forms.ToolStripMenuItem)menu.Invoke(null, new object[]
                    { settings, apply }))
                {
                    // Eleven entries: an automatic choice followed by the ten languages in the
                    // same order as L10n.Languages, so index 3 is Ukrainian.
                    string[] labels = { "Авто / Auto", "Русский", "English", "Українська", "Español",
                        "Português (Brasil)", "Deutsch", "Français", "Türkçe", "Polski", "Қазақша" };
                    menuOk = item.Text.Contains("Language") && item.DropDownItems.Count == 11;
                    for (int i = 0; i < Math.Min(labels.Length, item.DropDownItems.Count); i++)
                        menuOk &= item.DropDownItems[i].Text == labels[i];
                    // The click happens only when the layout matched, so index 3 is known to be
                    // the Ukrainian entry.
                    if (menuOk)
                        item.DropDownItems[3].PerformClick();
                    // The click must route through apply: both the settings and the active
                    // language become uk, and the interface text changes with them.
                    menuOk &= settings.Lang == "uk" && L10n.Lang == "uk" && L10n.T("Выход") == "Вихід";
                }
                // Restored here because the finally that restores oldLang has already run.
                L10n.Lang = oldLang;
            }
            Check("Ukrainian language menu selects uk without tray or hotkeys",
                menuOk, "");

            // The expected link has no language segment for Russian and adds "code/" for other
            // languages; a non-empty topic is appended as a "#topic" fragment after "help/".
            var urlMethod = typeof(HelpWindow).GetMethod("OnlineHelpUrl");
            foreach (string code in new[] { "ru", "en", "uk" })
            {
                foreach (string topic in new[] { "", "about" })
                {
                    Check("Online help URL " + code + " " + topic,
                        urlMethod != null && (string)urlMethod.Invoke(null, new object[] { code, topic })
                            == "https://shots.example/mixshot/" + (code == "ru" ? "" : code + "/")
                            + "help/" + (topic == "" ? "" : "#" + topic), "");
                }
            }
        }

        /// <summary>
        /// Covers manifest parsing, link restriction, version comparison, the daily schedule,
        /// notification rules, injected and real downloads, and how the update settings are stored.
        /// </summary>
        static void UpdateCoreTests(string outDir)
        {
            // A manifest is key=value lines; the unknown key x must be ignored, not rejected.
            UpdateInfo info = Updates.Parse("version=1.6.0\nurl=https://shots.example/mixshot/#download\nx=y");
            Check("Updates parse version URL and ignore unknown keys",
                info != null && info.Version.ToString() == "1.6.0" && info.Url == "https://shots.example/mixshot/#download", "");
            // Each of these must give null: empty text, HTML, a line that is not key=value,
            // malformed versions, an empty version and a repeated version key.
            string[] invalid = { "", "<html>", "<html>\nversion=1.6.0\n</html>",
                "garbage\nversion=1.6.0", "version=abc", "version=v1.6", "version=",
                "version=1. 6.0", "version=1.6.0\nversion=1.7.0" };
            foreach (string text in invalid)
                Check("Updates reject invalid manifest " + text.Replace("\n", " / "), Updates.Parse(text) == null, "");
            Check("Updates reject null manifest", Updates.Parse(null) == null, "");
            // The value of x alone is 4096 characters, so the manifest is 4112 characters long and
            // must be refused.
            Check("Updates reject oversized manifest",
                Updates.Parse("version=1.6.0\nx=" + new string('x', 4096)) == null, "");
            // A leading byte order mark and CRLF line endings must still parse.
            Check("Updates allow UTF8 BOM", Updates.Parse("\uFEFFversion=1.6.0\r\n") != null, "");
            // Spaces around the key and the value are trimmed, and a manifest without url falls
            // back to the default download link.
            info = Updates.Parse(" version = 1.6.0 \r\n");
            Check("Updates trim manifest whitespace and default URL",
                info != null && info.Version.ToString() == "1.6.0"
                && info.Url == "https://shots.example/mixshot/#download", "");
            // Each entry must be replaced with the default download link: null, another host, a
            // script scheme, a host that only starts with the right name, user-info before another
            // host, a backslash path and plain http.
            string[] unsafeUrls = { null, "https://evil.example/", "javascript:alert(1)",
                "https://shots.example.evil.example/", "https://shots.example@evil.example/",
                "https://shots.example/\\evil.example/", "http://shots.example/" };
            foreach (string url in unsafeUrls)
                Check("Updates restrict URL " + (url ?? "null"),
                    Updates.SafeUrl(url) == "https://shots.example/mixshot/#download", "");
            Check("Updates preserve allowed URL",
                Updates.SafeUrl("https://shots.example/mixshot/") == "https://shots.example/mixshot/", "");
            // Versions compare numerically, so 1.10.0 is newer than 1.9.0; equal versions,
            // including the four-part form, are not newer, and "v1.5" is not treated as a newer
            // release.
            Check("Updates numeric version comparison",
                Updates.IsNewer(new Version(1, 10, 0), "1.9.0")
                && !Updates.IsNewer(new Version(1, 5, 0), "1.5.0")
                && !Updates.IsNewer(new Version(1, 5, 0), "1.5.0.0")
                && !Updates.IsNewer(new Version(1, 6), "v1.5"), "");

            // A fixed UTC instant keeps the schedule checks independent of the real clock.
            var now = new DateTime(2026, 11, 18, 12, 0, 0, DateTimeKind.Utc);
            // A missing or unreadable last-check timestamp makes a check due at once.
            Check("Updates due with missing or invalid timestamp",
                Updates.IsDue("", now) && Updates.IsDue("bad", now), "");
            // 23 hours ago is not due, exactly 24 hours is due, and so is 25; a timestamp two
            // hours in the future (a clock moved back) is also due rather than blocking checks.
            Check("Updates daily schedule boundaries and clock rollback",
                !Updates.IsDue(now.AddHours(-23).ToString("o"), now)
                && Updates.IsDue(now.AddHours(-24).ToString("o"), now)
                && Updates.IsDue(now.AddHours(-25).ToString("o"), now)
                && Updates.IsDue(now.AddHours(2).ToString("o"), now), "");
            // Uses the 1.6.0 manifest parsed above: no notice when 1.6.0 is the skipped version or
            // is already running, and a notice when the running version is 1.5.0 and another
            // release is skipped.
            Check("Updates skipped and current versions silent",
                !Updates.ShouldNotify(info, "1.5.0", "1.6.0")
                && !Updates.ShouldNotify(info, "1.6.0", "")
                && Updates.ShouldNotify(info, "1.5.0", "1.5.1"), "");
            // A downloader that throws or returns HTML must make Check return null rather than let
            // the exception escape.
            Check("Updates download errors and HTML return null",
                Updates.Check(_ => { throw new InvalidOperationException("offline / 404"); }) == null
                && Updates.Check(_ => "<html>404</html>") == null, "");

            // Only the expected manifest address gets a valid answer, so a non-null result with
            // one call proves the request went to that address and was made once.
            int calls = 0;
            info = Updates.Check(url =>
            {
                calls++;
                return url == "https://shots.example/mixshot/version.txt" ? "version=9.9.9" : "";
            });
            Check("Updates check uses one injected download",
                calls == 1 && info != null && info.Version.ToString() == "9.9.9", "");

            // The real download, pointed by MIXSHOT_UPDATE_URL at a one-shot server on 127.0.0.1
            // that records the request and answers with a manifest.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // Port 0 lets the system choose a free loopback port, which is read back from
            // LocalEndpoint below.
            listener.Start();
            // The previous variable value is restored in the finally; request collects the header
            // lines the server thread sees.
            string savedUrl = Environment.GetEnvironmentVariable("MIXSHOT_UPDATE_URL"), request = "";
            try
            {
                // A worker thread accepts one connection, reads the request headers, replies with
                // a one-line manifest and closes; the empty catch keeps a failed accept, such as
                // one ended by listener.Stop, from breaking the pool thread.
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        using (var client = listener.AcceptTcpClient())
                        using (var stream = client.GetStream())
                        {
                            var reader = new StreamReader(stream);
                            // Reading stops at the blank line that ends the headers, or when
                            // ReadLine returns null at the end of the stream.
                            for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                                request += line + "\n";
                            // An HTTP/1.0 reply without Content-Length; disposing the stream and
                            // client closes the connection, which marks the end of the body.
                            byte[] reply = System.Text.Encoding.ASCII.GetBytes(
                                "HTTP/1.0 200 OK\r\nContent-Type: text/plain\r\n\r\nversion=1.6.1\n");
                            stream.Write(reply, 0, reply.Length);
                        }
                    }
                    catch { }
                });
                // Points Updates.Fetch at the local server through the variable it reads.
                Environment.SetEnvironmentVariable("MIXSHOT_UPDATE_URL", "http://127.0.0.1:"
                    + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port + "/version.txt");
                // Uses the real Fetch rather than an injected delegate, so the actual request line
                // and headers can be checked.
                info = Updates.Check(Updates.Fetch);
                Check("Updates fetch reads manifest from local server through MIXSHOT_UPDATE_URL",
                    info != null && info.Version.ToString() == "1.6.1"
                    && request.StartsWith("GET /version.txt") && request.Contains("User-Agent: MixShot/1.5.0"), request);
            }
            finally
            {
                // Restoring the variable and stopping the listener keep later code from reaching
                // the local server.
                Environment.SetEnvironmentVariable("MIXSHOT_UPDATE_URL", savedUrl);
                listener.Stop();
            }

            string file = Path.GetFullPath(Path.Combine(outDir, "updates-settings.ini"));
            try
            {
                // Consent, timestamp and skipped version must all survive a save and reload.
                var settings = new Settings
                {
                    UpdateCheck = 1,
                    LastUpdateCheck = now.ToString("o"),
                    SkippedVersion = "1.6.0"
                };
                settings.SaveTo(file);
                settings = Settings.LoadFrom(file);
                Check("Updates settings roundtrip",
                    settings.UpdateCheck == 1
                    && settings.LastUpdateCheck == now.ToString("o")
                    && settings.SkippedVersion == "1.6.0", "");
                // A file written before the update keys existed must load as -1 with empty
                // strings, so consent is still asked for.
                File.WriteAllText(file, "Welcome=1\n");
                settings = Settings.LoadFrom(file);
                Check("Updates old settings require consent",
                    settings.UpdateCheck == -1
                    && settings.LastUpdateCheck == "" && settings.SkippedVersion == "", "");
                // An out-of-range consent value also falls back to -1.
                File.WriteAllText(file, "UpdateCheck=99\n");
                Check("Updates invalid consent requires consent",
                    Settings.LoadFrom(file).UpdateCheck == -1, "");
            }
            finally { if (File.Exists(file)) File.Delete(file); }
        }

        /// <summary>
        /// Drives UpdateScheduler with injected download, activity and notice delegates to check
        /// consent, failures, deferral, skipping and turning checks off, then the update windows
        /// and menu items in every language.
        /// </summary>
        static void UpdateSchedulerTests(string outDir)
        {
            var now = new DateTime(2026, 11, 18, 12, 0, 0, DateTimeKind.Utc);
            string file = Path.GetFullPath(Path.Combine(outDir, "updates-consent.ini"));
            try
            {
                // For each consent value (-1, 0, 1) the settings are saved and reloaded to mimic a
                // restart, with a last check 25 hours ago so a check is due.
                foreach (int consent in new[] { -1, 0, 1 })
                {
                    int calls = 0, notices = 0;
                    Settings settings = new Settings {
                        UpdateCheck = consent,
                        LastUpdateCheck = now.AddHours(-25).ToString("o") };
                    settings.SaveTo(file);
                    settings = Settings.LoadFrom(file);
                    // Set after loading, because LoadFrom returns a new Settings object.
                    settings.Persist = false;
                    // Arguments are the settings, the downloader, the current activity ("idle"
                    // here) and the notice callback; both counters are captured by the lambdas.
                    var scheduler = new UpdateScheduler(settings, url =>
                        { calls++; return "version=1.6.0"; }, () => "idle",
                        _ => notices++);
                    // With consent 1 the first tick downloads and notifies; the second tick, one
                    // hour later, is not due, so calls stays 1. With -1 or 0 nothing is
                    // downloaded.
                    scheduler.Tick(now);
                    scheduler.Tick(now.AddHours(1));
                    Check("Updates consent survives restart " + consent,
                        calls == (consent == 1 ? 1 : 0) && notices == calls,
                        "");
                    // CheckNow downloads whatever the consent is, so calls becomes 2 with consent
                    // 1 and 1 otherwise.
                    UpdateInfo manualResult = scheduler.CheckNow();
                    Check("Updates manual check ignores consent " + consent,
                        manualResult != null && calls == (consent == 1 ? 2 : 1), "");
                }
            }
            finally { if (File.Exists(file)) File.Delete(file); }

            // Exceptions and HTML answers are each tried for both automatic and manual checks.
            foreach (string failure in new[] { "offline", "404", "HTML" })
            {
                int autoNotices = 0;
                Settings settings = new Settings { Persist = false,
                    UpdateCheck = 1,
                    LastUpdateCheck = now.AddHours(-25).ToString("o") };
                string before = settings.LastUpdateCheck;
                var autoScheduler = new UpdateScheduler(settings, _ =>
                {
                    if (failure == "HTML") return "<html>not found</html>";
                    throw new InvalidOperationException(failure);
                }, () => "idle", _ => autoNotices++);
                // A failed automatic check must stay silent and leave LastUpdateCheck unchanged,
                // so the check is still due on the next tick.
                autoScheduler.Tick(now);
                Check("Updates auto failure silent and timestamp retained " + failure,
                    autoNotices == 0 && settings.LastUpdateCheck == before, "");
                Check("Updates manual failure message " + failure,
                    autoScheduler.CheckNow() == null && settings.LastUpdateCheck == before
                    && UpdateWindows.ManualMessage(null) == L10n.T("Не удалось проверить обновления. Проверьте подключение к интернету."), "");
            }

            // While the user is selecting, editing or on a page, the download runs but the notice
            // is held back.
            foreach (string action in new[] { "select", "editor", "page" })
            {
                int calls = 0, notices = 0;
                string state = action;
                Settings settings = new Settings { Persist = false,
                    UpdateCheck = 1 };
                var scheduler = new UpdateScheduler(settings, _ => { calls++; return "version=1.6.0"; },
                    () => state, _ => notices++);
                scheduler.Tick(now);
                Check("Updates deferred while " + action, calls == 1 && notices == 0, "");
                state = "idle";
                // The second tick, one minute later, is not due, so calls stays 1; DeliverPending
                // then shows the held notice exactly once.
                scheduler.Tick(now.AddMinutes(1));
                scheduler.DeliverPending();
                Check("Updates delivered once when idle after " + action,
                    calls == 1 && notices == 1, "");
            }

            // The manifest version equals the skipped version, so no notice is given.
            Settings skipped = new Settings { Persist = false, UpdateCheck = 1,
                SkippedVersion = "1.6.0" };
            int notice = 0;
            new UpdateScheduler(skipped, _ => "version=1.6.0", () => "idle", _ => notice++).Tick(now);
            Check("Updates skipped release never notifies", notice == 0, "");
            string current = "editor";
            // A notice is deferred while editing, then checks are turned off before delivery;
            // DeliverPending must drop it.
            Settings disabled = new Settings { Persist = false, UpdateCheck = 1 };
            int disabledNotices = 0;
            var disabledScheduler = new UpdateScheduler(disabled,
                _ => "version=1.6.0", () => current, _ => disabledNotices++);
            disabledScheduler.Tick(now);
            disabled.UpdateCheck = 0;
            current = "idle";
            disabledScheduler.DeliverPending();
            Check("Updates disabling drops deferred notification", disabledNotices == 0, "");
            current = "editor";
            // Checks are turned back on and the timestamp cleared so the next tick is due again
            // and defers a new notice.
            disabled.UpdateCheck = 1;
            disabled.LastUpdateCheck = "";
            disabledScheduler.Tick(now);
            // The manual check replaces the deferred automatic notice, so DeliverPending
            // afterwards adds nothing to disabledNotices.
            disabledScheduler.CheckNow();
            current = "idle";
            disabledScheduler.DeliverPending();
            Check("Updates manual result supersedes deferred automatic notice", disabledNotices == 0, "");

            string opened = null;
            var info = new UpdateInfo { Version = new Version(1, 6, 0),
                Url = "javascript:alert(1)" };
            // The URL is checked again when the choice is applied: the script link is replaced
            // with the default download link before the opener sees it.
            UpdateWindows.ApplyChoice(skipped, info, UpdateChoice.Download, url => opened = url);
            Check("Updates download validates URL again",
                opened == "https://shots.example/mixshot/#download", "");
            // The opener throws, so Later and Skip pass only if they do not open anything; an
            // escaped exception would end the suite in Run.
            UpdateWindows.ApplyChoice(skipped, info, UpdateChoice.Later, _ => { throw new Exception("unexpected open"); });
            Check("Updates later preserves skipped setting", skipped.SkippedVersion == "1.6.0", "");
            info.Version = new Version(1, 7, 0);
            // Skip stores the version being offered, now 1.7.0, replacing the earlier 1.6.0.
            UpdateWindows.ApplyChoice(skipped, info, UpdateChoice.Skip, _ => { throw new Exception("unexpected open"); });
            Check("Updates skip records release", skipped.SkippedVersion == "1.7.0", "");

            // Every window and menu item is built, never shown, in each language.
            foreach (string code in L10n.Languages)
            {
                L10n.Lang = code;
                using (var consent = new UpdateConsentWindow())
                using (var available = new UpdateAvailableWindow(info, "1.5.0"))
                using (var toggle = TrayApp.BuildUpdateToggle(skipped))
                using (var checkNow = TrayApp.BuildUpdateNow(() => { }))
                {
                    // Yes must be the accept button, hold focus and return DialogResult.Yes, while
                    // the cancel button must return No.
                    var yes = consent.AcceptButton as System.Windows.Forms.Button;
                    Check("Updates consent yes default and no cancellation " + code,
                        yes != null && consent.ActiveControl == yes && yes.Text == L10n.T("Да")
                        && yes.DialogResult == System.Windows.Forms.DialogResult.Yes
                        && consent.CancelButton.DialogResult == System.Windows.Forms.DialogResult.No, "");
                    // With no user action the available-update window reports Later.
                    Check("Updates available defaults to later " + code,
                        available.Choice == UpdateChoice.Later && available.Controls.Count > 0, "");
                    // The toggle starts checked because skipped.UpdateCheck is still 1.
                    Check("Updates menu translated and toggle persists choice " + code,
                        toggle.Checked && toggle.Text == L10n.T("Проверять обновления")
                        && checkNow.Text == L10n.T("Проверить обновления сейчас"), "");
                    // Clicking must set UpdateCheck to 0 and uncheck the item; the second click
                    // restores 1 for the next language.
                    toggle.PerformClick();
                    Check("Updates menu disables checks " + code,
                        skipped.UpdateCheck == 0 && !toggle.Checked, "");
                    toggle.PerformClick();
                }
            }
            bool translated = true;
            // Every key the update windows use must have an English entry.
            foreach (string key in UpdateWindows.Keys) translated &= L10n.En.ContainsKey(key);
            Check("Updates all window and menu keys translated", translated, "");
        }

        /// <summary>
        /// Checks the version numbers, help parity and completeness, the update and feedback topics
        /// with their rendered documents, HTML encoding, and that System.Net.Http is not
        /// referenced.
        /// </summary>
        static void DocumentationTests()
        {
            // The assembly version and the executable's file version must both read 1.5.0.0.
            Check("Release and file versions 1.5.0",
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() == "1.5.0.0"
                && System.Diagnostics.FileVersionInfo.GetVersionInfo(
                    System.Windows.Forms.Application.ExecutablePath).FileVersion == "1.5.0.0", "");
            // Russian and English help must match topic by topic and line by line, using the same
            // marker rule as the other parity checks.
            var ru = HelpContent.Topics("ru", "PrintScreen", "Ctrl+Shift+PrintScreen");
            var en = HelpContent.Topics("en", "PrintScreen", "Ctrl+Shift+PrintScreen");
            bool parity = ru.Count == en.Count;
            for (int i = 0; i < Math.Min(ru.Count, en.Count); i++)
            {
                parity &= ru[i].Id == en[i].Id;
                string[] a = ru[i].Body.Split('\n'), b = en[i].Body.Split('\n');
                parity &= a.Length == b.Length;
                for (int j = 0; j < Math.Min(a.Length, b.Length); j++)
                    foreach (string marker in new[] { "- ", "##", "| " })
                        parity &= a[j].StartsWith(marker) == b[j].StartsWith(marker);
            }
            Check("Help RU EN topic and markup parity", parity, "");
            // Each language's updates topic must name the update host, mention 24 and quote the
            // translated labels of the check-now and skip-version commands.
            foreach (string code in L10n.Languages)
            {
                var topics = HelpContent.Topics(code, "PrintScreen", "Ctrl+Shift+PrintScreen");
                HelpTopic updates = topics.Find(t => t.Id == "updates");
                Check("Updates help topic and consent schedule " + code,
                    updates != null && updates.Body.Contains("shots.example")
                    && updates.Body.Contains("24")
                    && updates.Body.Contains(L10nFor(code, "Проверить обновления сейчас"))
                    && updates.Body.Contains(L10nFor(code, "Пропустить эту версию")), "");
                HelpTopic feedback = topics.Find(t => t.Id == "feedback");
                // Both rendered documents must contain the feedback topic's title.
                string markdown = HelpContent.ToMarkdown(topics, code);
                string html = HelpContent.ToHtml(topics, code);
                Check("Feedback help content and rendered documents " + code,
                    feedback != null && feedback.Title == L10nFor(code, "Обратная связь")
                    && feedback.Body.Contains("feedback@mailbox.example")
                    && feedback.Body.Contains("%APPDATA%\\MixShot\\reports")
                    && markdown.Contains(feedback.Title) && html.Contains(feedback.Title), "");
                bool resolved = true;
                foreach (var topic in topics)
                    resolved &= topic.Body.Length > 20 && !topic.Body.Contains("{VER}")
                        && !topic.Body.Contains("{HK}") && !topic.Body.Contains("{PHK}");
                Check("Help complete and placeholders resolved " + code, resolved, "");
            }
            // A title and body with markup characters must come out encoded: the raw tag is
            // absent, and & and the double quotes appear as entities.
            string rich = HelpContent.ToHtml(new List<HelpTopic> {
                new HelpTopic("safe", "<title>", "A&B <tag> \"quoted\"") }, "en");
            Check("Help HTML safely encodes text without networking helpers",
                !rich.Contains("<tag>") && rich.Contains("A&amp;B")
                && rich.Contains("&quot;quoted&quot;"), "");
            bool hasHttp = false;
            // Only the names of the directly referenced assemblies are examined.
            foreach (var reference in System.Reflection.Assembly.GetExecutingAssembly().GetReferencedAssemblies())
                hasHttp |= reference.Name == "System.Net.Http";
            Check("Updates no System.Net.Http assembly reference", !hasHttp, "");
        }

        /// <summary>
        /// Builds the feedback windows and menu in every language, then tests delivery through fake
        /// actions: missing mail app, long reports, failed saves and a crash shown without a file.
        /// </summary>
        static void WindowTests(string outDir)
        {
            // Screenshots are saved under the output folder, so building the windows uses no real
            // user folder.
            var settings = new Settings { Persist = false, SaveDir = Path.GetFullPath(Path.Combine(outDir, "images")) };
            foreach (string code in L10n.Languages)
            {
                L10n.Lang = code;
                // Idea and bug windows get no crash text; the crash window gets stored crash text
                // and a report file name.
                using (var idea = new FeedbackWindow(FeedbackKind.Idea, settings, null, null))
                using (var bug = new FeedbackWindow(FeedbackKind.Bug, settings, null, null))
                using (var crash = new FeedbackWindow(FeedbackKind.Crash, settings, "stored crash", "report.txt"))
                {
                    // System info is off by default for ideas and on for bugs, the bug preview
                    // carries the subject and version, and only the crash window is checked for a
                    // don't-prompt box.
                    Check("Window defaults and preview " + code, !idea.IncludeSystem.Checked && bug.IncludeSystem.Checked
                        && bug.Preview.Text.Contains(Feedback.Subject(FeedbackKind.Bug, code))
                        && bug.Preview.Text.Contains("1.5.0") && crash.DontPrompt != null, "");
                    idea.UserText.Text = "new description";
                    Check("Preview updates when description changes " + code, idea.Preview.Text.Contains("new description"), "");
                    // Turning off system info must also drop the stored crash text from the
                    // preview.
                    crash.IncludeSystem.Checked = false;
                    Check("Crash system opt out removes saved diagnostics " + code, !crash.Preview.Text.Contains("stored crash"), "");
                    // The checkbox writes straight into the shared settings object, giving
                    // CrashPrompt 0.
                    crash.DontPrompt.Checked = true;
                    Check("Crash prompt checkbox updates settings " + code, settings.CrashPrompt == 0, "");
                }
                using (var menu = TrayApp.BuildFeedbackMenu(settings))
                    Check("Feedback submenu without tray or hotkeys " + code,
                        menu.Text == L10n.T("Обратная связь") && menu.DropDownItems.Count == 2
                        && menu.DropDownItems[0].Text == L10n.T("Сообщить об ошибке…")
                        && menu.DropDownItems[1].Text == L10n.T("Предложить идею…"), "");
            }
            bool translated = true;
            foreach (string key in FeedbackWindow.Keys) translated &= L10n.En.ContainsKey(key);
            Check("All feedback window and menu keys translated", translated, "");

            // Persist is switched on only for this save; the file lives under the output folder.
            settings.Persist = true; settings.CrashPrompt = 0;
            string file = Path.GetFullPath(Path.Combine(outDir, "settings.ini"));
            settings.SaveTo(file);
            Check("CrashPrompt settings roundtrip in isolated file", Settings.LoadFrom(file).CrashPrompt == 0, "");

            string copied = null, notice = null, saved = null, folder = null;
            // Each delegate records what it receives; the mail opener throws to act as a missing
            // mail application, and the writers return fixed file names.
            var actions = new FeedbackActions
            {
                OpenMail = _ => { throw new InvalidOperationException("no mail application"); },
                Copy = text => copied = text,
                Notify = text => notice = text,
                Write = text => { saved = text; return "full-report.txt"; },
                SaveWithDialog = text => { saved = text; return "chosen-report.txt"; },
                OpenFolder = path => folder = path
            };
            L10n.Lang = "en";
            // When opening mail fails, the report goes to the copy delegate and the notice must
            // include the feedback address.
            FeedbackDelivery.Send("subject", "body", actions);
            Check("Missing mail application copies report and gives address",
                copied != null && copied.Contains("body") && notice != null && notice.Contains("feedback@mailbox.example"), "");
            string opened = null;
            actions.OpenMail = uri => opened = uri;
            string longReport = new string('я', 5000);
            // A 5000-character report is written in full and its folder opened, while the mail
            // link is cut to at most 2000 characters.
            FeedbackDelivery.Send("subject", longReport, actions);
            Check("Long report saved completely and folder opened",
                saved != null && saved.Contains(longReport) && folder == "full-report.txt"
                && opened != null && opened.Length <= 2000, "");
            // An automatic write that returns null must fall back to the save dialog, and mail
            // still opens.
            actions.Write = _ => null;
            opened = folder = saved = null;
            FeedbackDelivery.Send("subject", longReport, actions);
            Check("Failed automatic save falls back to file dialog",
                saved != null && saved.Contains(longReport) && folder == "chosen-report.txt" && opened != null, "");
            // When both saves return null, mail must not open, because its text would claim the
            // full report was saved.
            actions.SaveWithDialog = _ => null;
            opened = null;
            FeedbackDelivery.Send("subject", longReport, actions);
            Check("Cancelled save never claims full report was saved", opened == null, "");

            // With no report file name, the crash text must still show in the preview.
            using (var crash = new FeedbackWindow(FeedbackKind.Crash,
                new Settings { Persist = false }, "in-memory crash", null))
                Check("Crash remains visible in memory without report file",
                    crash.Preview.Text.Contains("in-memory crash"), "");
        }

        /// <summary>
        /// Runs StoreTests with a probe, once ending normally and once throwing, and checks that
        /// both times the temporary folder is deleted and MIXSHOT_REPORTS_DIR is restored.
        /// </summary>
        static void CleanupTests(string outDir)
        {
            string original = Environment.GetEnvironmentVariable("MIXSHOT_REPORTS_DIR");
            string normalDir = null;
            StoreTests(outDir, dir =>
            {
                normalDir = dir;
                File.WriteAllText(Path.Combine(dir, "probe.txt"), "normal completion");
            });
            Check("Temporary store removed after checks",
                normalDir != null && !Directory.Exists(normalDir)
                && Environment.GetEnvironmentVariable("MIXSHOT_REPORTS_DIR") == original, "");

            bool simulated = false;
            string failedDir = null;
            try
            {
                // The probe's exception passes through StoreTests' finally, which cleans up before
                // it reaches the catch below.
                StoreTests(outDir, dir =>
                {
                    failedDir = dir;
                    File.WriteAllText(Path.Combine(dir, "probe.txt"), "failed assertion");
                    throw new InvalidOperationException("simulated failed assertion");
                });
            }
            catch (InvalidOperationException ex)
            {
                // Only the simulated exception counts; any other InvalidOperationException message
                // leaves simulated false.
                simulated = ex.Message == "simulated failed assertion";
            }
            Check("Temporary store removed after failed assertion",
                simulated && failedDir != null && !Directory.Exists(failedDir)
                && Environment.GetEnvironmentVariable("MIXSHOT_REPORTS_DIR") == original, "");
        }

        /// <summary>
        /// Points MIXSHOT_REPORTS_DIR at a new uniquely named folder and, in the finally, restores
        /// the variable and deletes the folder. With a probe it only creates the folder and calls
        /// the probe; without one it tests writing, pruning, pending reports and the crash handler.
        /// </summary>
        static void StoreTests(string outDir, Action<string> probe = null)
        {
            string previous = Environment.GetEnvironmentVariable("MIXSHOT_REPORTS_DIR");
            string storeDir = Path.GetFullPath(Path.Combine(outDir, "store-" + Guid.NewGuid().ToString("N")));
            try
            {
                // The crash store uses the folder named by this variable, as the file counts in
                // storeDir below rely on.
                Environment.SetEnvironmentVariable("MIXSHOT_REPORTS_DIR", storeDir);
                if (probe != null)
                {
                    Directory.CreateDirectory(storeDir);
                    probe(storeDir);
                    return;
                }
                var files = new System.Collections.Generic.List<string>();
                // Times taken before and after the writes let the name check pass even if a minute
                // boundary falls between them.
                DateTime beforeWrites = DateTime.Now;
                // Seven quick writes usually fall in the same minute, so their names share a
                // timestamp and pruning cannot rely on it alone.
                for (int i = 0; i < 7; i++) files.Add(CrashStore.Write("report " + i));
                DateTime afterWrites = DateTime.Now;
                string firstName = Path.GetFileName(files[0]) ?? "";
                Check("Store filename uses local current minute",
                    firstName.StartsWith("crash-" + beforeWrites.ToString("yyyyMMdd-HHmm",
                        System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
                    || firstName.StartsWith("crash-" + afterWrites.ToString("yyyyMMdd-HHmm",
                        System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal), firstName);
                // Keeping five of seven must remove the two oldest and keep the newest.
                CrashStore.Prune(5);
                Check("Store keeps five newest reports including timestamp collisions",
                    Directory.GetFiles(storeDir, "crash-*.txt").Length == 5 && !File.Exists(files[0])
                    && !File.Exists(files[1]) && File.Exists(files[6]), "");
                // Pending returns the newest report not yet offered; marking it offered moves on
                // to the next newest, and marking the rest leaves null.
                Check("Pending returns newest report", CrashStore.Pending() == files[6], "");
                CrashStore.MarkOffered(files[6]);
                Check("Offered report is not offered again", CrashStore.Pending() == files[5], "");
                for (int i = 2; i < 6; i++) CrashStore.MarkOffered(files[i]);
                Check("All offered means no pending report", CrashStore.Pending() == null, "");
                // A manually saved report in the same store must not be returned as pending.
                string manual = FeedbackDelivery.SaveFullReport("manually prepared feedback");
                Check("Manually saved feedback never becomes a pending crash",
                    manual != null && File.Exists(manual) && CrashStore.Pending() == null, "");
                // The "|" character makes the path invalid: Write and Pending must return null,
                // and Prune and MarkOffered must return without throwing, since an exception would
                // reach Run.
                Environment.SetEnvironmentVariable("MIXSHOT_REPORTS_DIR", storeDir + "\\invalid|directory");
                Check("Unwritable store returns null without throwing",
                    CrashStore.Write("in memory") == null && CrashStore.Pending() == null, "");
                CrashStore.Prune(5);
                CrashStore.MarkOffered("invalid");

                int shown = 0;
                // The dialog callback starts a nested crash and then throws; neither the nested
                // error nor the later repeat of the same error may show another dialog, so shown
                // stays 1.
                CrashHandler.Handle(new InvalidOperationException("repeat"), true, (t, b) =>
                {
                    shown++;
                    CrashHandler.Handle(new InvalidOperationException("recursive"), true, (t2, b2) => shown++);
                    throw new Exception("dialog failed");
                });
                CrashHandler.Handle(new InvalidOperationException("repeat"), true, (t, b) => shown++);
                Check("Handler failure and repeated error cannot loop", shown == 1, "");

                // The valid folder is restored before the background case.
                Environment.SetEnvironmentVariable("MIXSHOT_REPORTS_DIR", storeDir);
                int beforeBackground = Directory.GetFiles(storeDir, "crash-*.txt").Length;
                // A background error is saved without calling the dialog callback; the count stays
                // at five while a pending report appears.
                CrashHandler.Handle(new InvalidOperationException("background"), false, (t, b) => shown++);
                Check("Background error saved without window",
                    Directory.GetFiles(storeDir, "crash-*.txt").Length == 5 && CrashStore.Pending() != null
                    && shown == 1 && beforeBackground == 5, "");
                string nestedPath = null;
                // A background error raised while a crash dialog is showing must still be written
                // and become the pending report.
                CrashHandler.Handle(new InvalidOperationException("outer"), true, (t, b) =>
                {
                    CrashHandler.Handle(new InvalidOperationException("nested background"), false, null);
                    nestedPath = CrashStore.Pending();
                });
                Check("Background failure during error dialog still writes report",
                    nestedPath != null && File.ReadAllText(nestedPath).Contains("nested background"), "");
            }
            finally
            {
                // Runs after probe exceptions too, which is what CleanupTests checks.
                Environment.SetEnvironmentVariable("MIXSHOT_REPORTS_DIR", previous);
                if (Directory.Exists(storeDir)) Directory.Delete(storeDir, true);
            }
        }

        /// <summary>
        /// Checks report subjects, scrubbing of the profile path and user name, Windows name
        /// correction, report content and the mailto link's encoding, line endings and length
        /// limit.
        /// </summary>
        static void CoreTests()
        {
            Check("Bug subject RU", Feedback.Subject(FeedbackKind.Bug, "ru") == "MixShot 1.5.0: ошибка", "");
            Check("Idea subject EN", Feedback.Subject(FeedbackKind.Idea, "en") == "MixShot 1.5.0: idea", "");
            Check("Crash subject equals bug", Feedback.Subject(FeedbackKind.Crash, "ru") == Feedback.Subject(FeedbackKind.Bug, "ru"), "");
            // Scrub replaces the profile folder prefix, in any case, and the user name as a whole
            // word with %USERPROFILE%; here the path keeps its \AppData\x.txt tail and both bare
            // name words become the marker.
            string redacted = Feedback.Scrub(@"c:\USERS\Ivan\AppData\x.txt ivan IVAN", @"C:\Users\ivan", "ivan");
            Check("Scrub profile and username case insensitive", redacted.IndexOf("ivan", StringComparison.OrdinalIgnoreCase) < 0
                && redacted.Contains(@"%USERPROFILE%\AppData\x.txt"), "");
            Check("Scrub replaces entire profile prefix", redacted
                == "%USERPROFILE%\\AppData\\x.txt %USERPROFILE% %USERPROFILE%", "");
            Check("Scrub recognizes slash variants", Feedback.Scrub("C:/Users/ivan/AppData/x.txt", @"C:\Users\ivan", "ivan")
                == "%USERPROFILE%/AppData/x.txt", "");
            // With the user name "user", the marker inserted for the profile must not be rewritten
            // again by the name replacement.
            Check("Scrub preserves replacement marker for username user", Feedback.Scrub(@"C:\Users\user\x user", @"C:\Users\user", "user")
                == "%USERPROFILE%\\x %USERPROFILE%", "");
            // Only whole words are replaced, so identifiers that contain the name or join it with
            // underscores stay as they are.
            Check("Scrub preserves words and identifiers", Feedback.Scrub(
                "System.Windows.Forms.UserControl user32.dll _User User_name", @"C:\Users\User", "User")
                == "System.Windows.Forms.UserControl user32.dll _User User_name", "");
            Check("Scrub still replaces full User profile", Feedback.Scrub(
                @"C:\Users\User\a.txt", @"C:\Users\User", "User") == "%USERPROFILE%\\a.txt", "");
            // Without a profile path only standalone names are replaced, including one inside
            // parentheses; a longer word and a name joined with "_1" are kept.
            Check("Scrub replaces only whole username", Feedback.Scrub(
                "ivan ivanov (IVAN), ivan_1", null, "ivan") == "%USERPROFILE% ivanov (%USERPROFILE%), ivan_1", "");
            // A build of 22000 or higher turns "Windows 10" into "Windows 11"; the result is
            // product, display version and build in parentheses, with two spaces when the version
            // is empty.
            Check("Windows 11 registry product correction",
                SystemInfo.WindowsName("Windows 10 Pro", "26H2", "26300")
                == "Windows 11 Pro 26H2 (26300)", "");
            Check("Windows 10 product retained",
                SystemInfo.WindowsName("Windows 10 Pro", "22H2", "19045")
                == "Windows 10 Pro 22H2 (19045)", "");
            Check("Windows 11 build threshold",
                SystemInfo.WindowsName("Windows 10 Pro", "", "22000")
                == "Windows 11 Pro  (22000)"
                && SystemInfo.WindowsName("Windows 10 Pro", "", "21999")
                == "Windows 10 Pro  (21999)", "");
            // Null and empty inputs still give a string, and a non-numeric or over-long build is
            // kept as it is without the name being corrected.
            Check("Windows name accepts missing and invalid values",
                SystemInfo.WindowsName(null, null, null) != null
                && SystemInfo.WindowsName("", "", "") != null
                && SystemInfo.WindowsName("Windows 10 Pro", "", "unknown")
                == "Windows 10 Pro  (unknown)"
                && SystemInfo.WindowsName("Windows 10 Pro", "", "999999999999")
                == "Windows 10 Pro  (999999999999)", "");

            var info = new SystemInfo { AppVersion = "1.5.0", Windows = "Windows test", DotNet = ".NET test",
                Language = "ru", Monitors = "2: 1920x1080 100%", Hotkey = "PrintScreen" };
            Exception ex;
            // Throwing and catching gives the exception a stack trace that names CoreTests, which
            // the report check looks for.
            try { throw new InvalidOperationException("test-error"); } catch (Exception e) { ex = e; }
            // With system info included, the report must carry the version, system details,
            // current action, exception type, message and stack.
            string report = Feedback.BuildReport(FeedbackKind.Bug, "текст", true, info, ex, "editor");
            bool containsAll = true;
            foreach (string marker in new[] { "1.5.0", "Windows test", ".NET test", "1920x1080", "editor",
                "InvalidOperationException", "test-error", "CoreTests" }) containsAll &= report.Contains(marker);
            Check("Report includes system, action, exception and stack", containsAll, "");
            // With system info off, only the version and user text remain, even though the
            // exception and action are passed.
            string idea = Feedback.BuildReport(FeedbackKind.Idea, "текст", false, info, ex, "editor");
            Check("Unchecked system includes only version and user text",
                idea.Contains("текст") && idea.Contains("1.5.0") && !idea.Contains("Windows test")
                && !idea.Contains("editor") && !idea.Contains("test-error"), "");

            bool truncated;
            // Newlines become %0D%0A, and &, ?, # and % are percent-encoded so they cannot end the
            // subject or body early.
            string uri = Feedback.MailtoUri("MixShot 1.5.0: ошибка",
                "строка 1\nA&B?#%", out truncated);
            Check("Mailto address and encoding", uri.StartsWith("mailto:feedback@mailbox.example?subject=")
                && uri.Contains("%0D%0A") && uri.Contains("%26") && uri.Contains("%3F") && uri.Contains("%23")
                && uri.Contains("%25") && !truncated, "");
            // The body follows "&body="; the subject is cut from between "?subject=" and "&body=",
            // where 9 is the length of "?subject=".
            string body = Uri.UnescapeDataString(uri.Substring(uri.IndexOf("&body=") + 6));
            Check("Mailto body roundtrip", body == "строка 1\r\nA&B?#%", "");
            string decodedSubject = Uri.UnescapeDataString(uri.Substring(
                    uri.IndexOf("?subject=") + 9, uri.IndexOf("&body=") - uri.IndexOf("?subject=") - 9));
            Check("Subject roundtrip", decodedSubject == "MixShot 1.5.0: ошибка", "");
            // Each of CRLF, CR and LF becomes one CRLF, so an existing CRLF is not doubled.
            uri = Feedback.MailtoUri("subject", "one\r\ntwo\rthree\nfour", out truncated);
            Check("Mailto normalizes mixed line endings once", Uri.UnescapeDataString(uri
                .Substring(uri.IndexOf("&body=") + 6)) == "one\r\ntwo\r\nthree\r\nfour", "");
            // A 100,000-character body ending in a surrogate pair must still be cut to at most
            // 2000 characters and reported as truncated.
            uri = Feedback.MailtoUri("subject", new string('я', 100000) + "😀", out truncated);
            Check("Mailto handles text beyond runtime encoding length limit", truncated && uri.Length <= 2000, "");
            foreach (string code in L10n.Languages)
            {
                L10n.Lang = code;
                // In every language, a cut body must end with that language's saved-report notice;
                // the link length is logged as detail.
                uri = Feedback.MailtoUri(Feedback.Subject(FeedbackKind.Bug, code), new string('я', 5000), out truncated);
                string decoded = Uri.UnescapeDataString(uri.Substring(uri.IndexOf("&body=") + 6));
                Check("Long mailto bounded with notice " + code,
                    truncated && uri.Length <= 2000 && decoded.EndsWith(L10n.T("Полный отчёт сохранён в файле, приложите его")), "length=" + uri.Length);
            }
        }
    }
}
