using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading;

namespace MixShot
{
    /// <summary>
    /// Every public member takes the same lock and swallows its own failures, so callers on a crash
    /// path get null or nothing rather than an exception.
    /// </summary>
    internal static class CrashStore
    {
        // <profile>\AppData\Roaming\MixShot\reports. Tests override the
        // location to keep the user's own reports out of test runs.
        public static string Directory
        {
            get
            {
                // A non-empty override wins and is made absolute, so relative values resolve
                // against the current directory once, here.
                string overridden = Environment.GetEnvironmentVariable("MIXSHOT_REPORTS_DIR");
                if (!string.IsNullOrEmpty(overridden))
                    return Path.GetFullPath(overridden);
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "MixShot", "reports");
            }
        }

        // One shared lock for everything that reads names, counts or the
        // offered list, or that writes a report, so a write and a prune
        // cannot interleave.
        static readonly object gate = new object();

        // A report's name as a sort key: a name without a sequence suffix
        // is given a zero suffix, so same-second reports sort in writing
        // order.
        static string Time(string path)
        {
            // A plain name such as crash-20240101-120000 is 21 characters; one with a sequence
            // suffix adds "-" and six digits, making 28.
            string name = Path.GetFileNameWithoutExtension(path);
            // Padding plain names to the suffixed length lets an ordinal comparison order them.
            // For example, crash-…-120000 becomes crash-…-120000-000000 and sorts before
            // crash-…-120000-000001.
            return name.Length == 21 ? name + "-000000" : name;
        }

        // Newest first.
        static List<string> Reports()
        {
            List<string> files =
                new List<string>(System.IO.Directory.GetFiles(Directory, "crash-*.txt"));
            files.Sort(delegate (string a, string b)
                {
                    // The arguments are swapped (b before a) so that the newest report comes
                    // first.
                    return StringComparer.Ordinal.Compare(Time(b), Time(a));
                });
            return files;
        }

        // Write a report as crash-YYYYMMDD-HHmmss.txt, or with an
        // increasing -N sequence suffix when that second is already in use.
        // Returns the full path, or null when the write failed: this never
        // throws, because it runs while a crash is being reported.
        public static string Write(string report)
        {
            // The directory read and the CreateNew write must not interleave with another Write,
            // or two reports could pick the same sequence number.
            lock (gate)
            {
                try
                {
                    // CreateDirectory does nothing when the folder already exists, so it is called
                    // on every write.
                    System.IO.Directory.CreateDirectory(Directory);
                    string stem = Path.Combine(Directory,
                        "crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss",
                            System.Globalization.CultureInfo.InvariantCulture));
                    string path = stem + ".txt";
                    // The next sequence after every report of this second,
                    // taken from a directory read.
                    int sequence = 0;
                    // The pattern matches the plain name and every suffixed name for this second.
                    foreach (string existing in System.IO.Directory.GetFiles(
                        Directory, Path.GetFileName(stem) + "*.txt"))
                    {
                        int number = 0;
                        string name = Path.GetFileNameWithoutExtension(existing);
                        // Characters from index 22 on are the digits after the "-" that follows
                        // the 21-character stem. The plain name is skipped here and counts as
                        // sequence 0.
                        if (name.Length > 22)
                            int.TryParse(name.Substring(22), out number);
                        // The result is one past the highest number seen. For example, files for 0
                        // and 000003 give sequence 4.
                        sequence = Math.Max(sequence, number + 1);
                    }
                    // Zero means no report exists for this second, so the plain name is used.
                    if (sequence > 0)
                        path = stem + "-" +
                            sequence.ToString("D6", System.Globalization.CultureInfo.InvariantCulture) + ".txt";
                    // CreateNew throws rather than overwrite an existing file; the catch below
                    // then turns that into null.
                    using (FileStream f = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                    using (StreamWriter w = new StreamWriter(f, new UTF8Encoding(true)))
                        w.Write(report);
                    // Pruning happens after the write, so the new report is counted among the five
                    // kept.
                    Prune(5);
                    return path;
                }
                catch { return null; }
            }
        }

        // Keep the newest `keep`; the offered list names only files that
        // are still there. Failures are ignored.
        public static void Prune(int keep = 5)
        {
            lock (gate)
            {
                try
                {
                    List<string> files = Reports();
                    // The list is newest first, so deleting from index `keep` onward removes the
                    // oldest files. A negative keep is treated as 0, which deletes all reports.
                    for (int i = Math.Max(0, keep); i < files.Count; i++)
                        File.Delete(files[i]);

                    // The offered list is rewritten after the deletions so it names only files
                    // that still exist. A full rewrite also drops duplicates and stale lines.
                    HashSet<string> offered = Offered();
                    List<string> alive = new List<string>();
                    foreach (string path in Reports())
                        if (offered.Contains(Path.GetFileName(path)))
                            alive.Add(Path.GetFileName(path));
                    File.WriteAllLines(Path.Combine(Directory, "offered.txt"), alive);
                }
                catch { }
            }
        }

        static HashSet<string> Offered()
        {
            string list = Path.Combine(Directory, "offered.txt");
            // A missing list means nothing was offered yet. Names compare without case, as Windows
            // file names do.
            return new HashSet<string>(File.Exists(list) ? File.ReadAllLines(list) : new string[0],
                StringComparer.OrdinalIgnoreCase);
        }

        // The newest report that was not yet offered to the user, or
        // null: a report is offered once, then never again.
        public static string Pending()
        {
            lock (gate)
            {
                try
                {
                    HashSet<string> offered = Offered();
                    // Reports are walked newest first, so the first one not yet offered is the
                    // newest pending report.
                    foreach (string path in Reports())
                        if (!offered.Contains(Path.GetFileName(path))) return path;
                }
                catch { }
                return null;
            }
        }

        public static void MarkOffered(string path)
        {
            lock (gate)
            {
                try
                {
                    // Write returns null on failure; there is nothing to mark then.
                    if (path == null) return;
                    HashSet<string> offered = Offered();
                    string name = Path.GetFileName(path);
                    // Add returns false for a name already listed, which keeps the file free of
                    // duplicates.
                    if (offered.Add(name))
                        File.AppendAllText(Path.Combine(Directory, "offered.txt"), name + Environment.NewLine);
                }
                catch { }
            }
        }
    }

    // What happens with an exception that reaches the top of a message
    // loop: a report is written and, once per distinct exception, shown
    // through the given callback and then marked as offered.
    internal static class CrashHandler
    {
        static readonly HashSet<string> shown = new HashSet<string>();
        /// <summary>
        /// This counts nested or concurrent calls; only the call that raises it to 1 may show a
        /// report.
        /// </summary>
        static int handling;

        /// <summary>
        /// This must be set before the first crash, because SystemInfo.Collect reads it on every
        /// report.
        /// </summary>
        public static Settings Settings;

        public static void Handle(Exception ex, bool ui, Action<string, string> show)
        {
            // A crash inside the handler itself is still written, but only
            // the outermost call shows a report, so a single bug does not
            // become a flood of windows.
            int depth = Interlocked.Increment(ref handling);
            try
            {
                string report = Feedback.BuildReport(FeedbackKind.Crash, "",
                    true, SystemInfo.Collect(Settings), ex, TrayApp.CurrentAction);
                string path = CrashStore.Write(report);
                // Exceptions with the same type and message count as one crash for the rest of the
                // process, whatever their stack.
                string key = ex.GetType().FullName + ":" + ex.Message;
                // The report is still written when showing is skipped, so it stays on disk and is
                // not lost.
                if (depth == 1 && ui && shown.Add(key) && show != null)
                {
                    show(report, path);
                    // The report is marked only after it was shown. A null path, from a failed
                    // write, is ignored by MarkOffered.
                    CrashStore.MarkOffered(path);
                }
            }
            catch { }
            finally { Interlocked.Decrement(ref handling); }
        }
    }

    // The offered report must never carry the user name or profile
    // folder. Exceptions bury them in source and module paths; the
    // profile folder becomes %USERPROFILE%, and the user name is a
    // sanity net for the rest. Both comparisons ignore case: Windows
    // paths do, and the OS folder can be spelled differently from what
    // a loader reports.
    internal static class Feedback
    {
        /// <summary>
        /// Both the mailto URI and the on-screen notice use this address.
        /// </summary>
        public const string Address = "feedback@mailbox.example";

        public static string Subject(FeedbackKind k, string lang)
        {
            return "MixShot 1.5.0: " + L10n.T(lang, k == FeedbackKind.Idea ? "идея" : "ошибка");
        }

        public static string Scrub(string text, string userProfile, string userName)
        {
            text = text ?? "";
            if (!string.IsNullOrEmpty(userProfile))
            {
                // Trailing separators are removed so the pattern also matches the profile folder
                // without a final slash.
                string profile = userProfile.TrimEnd('\\', '/');
                // Paths reach a log in either separator and may differ in
                // case from what GetFolderPath reports, which is still the
                // same folder.
                string[] parts = profile.Split(new char[] { '\\', '/' });
                // Each folder name is escaped on its own, so dots or brackets in names match
                // literally. Either separator is then allowed between the names.
                for (int i = 0; i < parts.Length; i++)
                    parts[i] = Regex.Escape(parts[i]);
                string pattern = string.Join(@"[\\/]", parts);
                // A MatchEvaluator is used so the replacement text is taken literally rather than
                // read for $ substitutions.
                text = Regex.Replace(text, pattern, m => "%USERPROFILE%",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            if (!string.IsNullOrEmpty(userName))
            {
                // Splitting on the placeholder first keeps the name pass from matching inside a
                // %USERPROFILE% token already placed by the profile pass.
                string[] chunks = text.Split(new string[] { "%USERPROFILE%" }, StringSplitOptions.None);
                // The lookarounds require a non-word character or an edge on both sides. For
                // example, a user "ann" is not matched inside "annual".
                string name = @"(?<!\w)" + Regex.Escape(userName) + @"(?!\w)";
                for (int i = 0; i < chunks.Length; i++)
                    chunks[i] = Regex.Replace(chunks[i], name, m => "%USERPROFILE%",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                text = string.Join("%USERPROFILE%", chunks);
            }
            return text;
        }

        // The body the user sees and sends, without the mail subject:
        // the header, what they wrote, the system sections when they left
        // them in, and for a crash the exception itself. Scrubbed of profile
        // paths which would otherwise leak via the exe path.
        public static string BuildReport(FeedbackKind k, string userText, bool includeSystem,
            SystemInfo info, Exception ex, string action)
        {
            StringBuilder sb = new StringBuilder();
            // Without system information the version falls back to the constant string.
            sb.AppendLine("MixShot " + (info == null ? Updates.CurrentVersion : info.AppVersion));
            sb.AppendLine(userText ?? "");
            if (includeSystem)
            {
                if (info != null)
                {
                    sb.AppendLine("Windows: " + info.Windows);
                    sb.AppendLine(".NET: " + info.DotNet);
                    sb.AppendLine("Language: " + info.Language);
                    sb.AppendLine("Monitors: " + info.Monitors);
                    sb.AppendLine("Hotkey: " + info.Hotkey);
                }
                // The action line appears whenever system sections are included, even when info is
                // null.
                sb.AppendLine("Action: " + action);
                if (ex != null) sb.AppendLine(ex.ToString());
            }
            // Every report passes through Scrub, including one with no exception, because the
            // typed text may hold paths too.
            return Scrub(sb.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                Environment.UserName);
        }

        // Mail client line breaks are CRLF; typed text may carry bare LF or CR,
        // so everything is normalized before it is measured and escaped.

        static string Normalize(string s)
        {
            // The three replaces turn CRLF, lone CR and lone LF each into exactly one CRLF. Doing
            // CRLF first keeps it from becoming two breaks.
            return (s ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
        }

        // Longest prefix of s whose escaped form fits budget. Cuts back to a
        // surrogate boundary so an emoji is never split: a lone half is not a
        // character and mail clients render it as a box.
        static string Prefix(string s, int budget)
        {
            // An escaped string is never shorter than its input, so no prefix longer than budget
            // can fit. That makes budget the starting point.
            int n = Math.Min(s.Length, budget);
            while (n > 0)
            {
                // A high surrogate at the end would be cut from its low half, so that character is
                // dropped whole.
                if (char.IsHighSurrogate(s[n - 1])) { n--; continue; }
                string part = s.Substring(0, n);
                // Non-ASCII characters grow when escaped. For example, "é" becomes "%C3%A9", six
                // characters, so the cut is checked against the escaped length.
                if (Uri.EscapeDataString(part).Length <= budget) return part;
                n--;
            }
            return "";
        }

        // Longest mailto URI handed to the mail program; the full report is
        // saved separately.
        public const int MaxMailtoLength = 2000;

        public static string MailtoUri(string subject, string body, out bool truncated)
        {
            string head = "mailto:" + Address + "?subject=" +
                Uri.EscapeDataString(Prefix(Normalize(subject), 700)) + "&body=";
            body = Normalize(body);
            // The body receives whatever the head leaves of the 2000-character limit.
            int budget = MaxMailtoLength - head.Length;
            string part = Prefix(body, budget);
            // A shorter prefix means the body did not fit whole.
            truncated = part.Length != body.Length;
            if (truncated)
            {
                string note = L10n.T("Полный отчёт сохранён в файле, приложите его");
                string tail = "\r\n" + note;
                // Space for the escaped note is reserved before the body is cut again, so the note
                // always fits.
                part = Prefix(body, budget - Uri.EscapeDataString(tail).Length);
                // Cut back to a whole line, so the note is not left dangling
                // after a partly filled field.
                int nl = part.LastIndexOf("\r\n", StringComparison.Ordinal);
                // A break at index 0 is not used, which avoids an empty body before the note.
                if (nl > 0) part = part.Substring(0, nl);
                part = part.TrimEnd('\r', '\n') + tail;
            }
            return head + Uri.EscapeDataString(part);
        }
    }

    internal sealed class FeedbackActions
    {
        /// <summary>
        /// These actions are set by FeedbackWindow; Send calls them without checking for null.
        /// </summary>
        public Action<string> OpenMail;   // receives the mailto URI
        public Action<string> Copy;
        public Action<string> Notify;
        public Action<string> OpenFolder; // path of a saved full report
        // Saves the full report into the crash folder and marks it offered;
        // returns the saved path or null. The delivery path uses it when the
        // message had to be truncated.
        public Func<string, string> Write;
        // A file dialog, injected so tests never meet one. Null means cancelled.
        public Func<string, string> SaveWithDialog;
    }

    // Hands a report to the mail program. When the mail program cannot be
    // opened, the full text is put on the clipboard instead.
    internal static class FeedbackDelivery
    {
        // Writes the full report under its own name and marks it kept, so the
        // next start does not offer the same crash again. Null when it cannot
        // be written: the caller then asks elsewhere rather than letting the
        // shortened mail look like the whole report.
        internal static string SaveFullReport(string report)
        {
            // The full report goes through CrashStore, so it counts toward the five kept reports.
            string path = CrashStore.Write(report);
            // When the write failed, the path is null and MarkOffered ignores it.
            CrashStore.MarkOffered(path);
            return path;
        }

        public static void Send(string subject, string body, FeedbackActions actions)
        {
            try
            {
                bool truncated;
                // The URI is built first, so a failure here reaches the outer catch before
                // anything is saved or opened.
                string uri = Feedback.MailtoUri(subject, body, out truncated);
                if (truncated)
                {
                    string saved = null;
                    // A throw from Write is treated like a null return, and the dialog is offered
                    // instead.
                    try { saved = actions.Write(subject + "\r\n\r\n" + body); } catch { }
                    if (saved == null)
                        saved = actions.SaveWithDialog(subject + "\r\n\r\n" + body);
                    // Cancelled or failed twice: do not open a mail that
                    // lies about being the whole report.
                    if (saved == null)
                    {
                        actions.Notify(L10n.T("Полный отчёт не сохранён. Сохраните его или скопируйте текст."));
                        return;
                    }
                    // The folder is opened so the user can find the file to attach. A failure only
                    // changes the notice; the mail still opens.
                    try { actions.OpenFolder(saved); }
                    catch { actions.Notify(L10n.T("Не удалось открыть папку. Отчёт сохранён: ") + saved); }
                }
                try { actions.OpenMail(uri); }
                catch
                {
                    // A failure to copy is ignored, so the notice with the address is still shown.
                    try { actions.Copy(subject + "\r\n\r\n" + body); } catch { }
                    actions.Notify(string.Format(L10n.T("Почтовая программа не найдена: скопируйте текст и отправьте на {0}"), Feedback.Address));
                }
            }
            catch
            {
                // Notify is guarded too, since it may itself fail while the window is closing.
                try { actions.Notify(L10n.T("Не удалось подготовить письмо. Скопируйте текст или сохраните отчёт.")); }
                catch { }
            }
        }
    }

    // The window itself. `Keys` lists every string it shows.
    internal sealed class FeedbackWindow : Form
    {
        /// <summary>
        /// Each entry is passed to L10n.T, so this list must change with every string the window
        /// shows.
        /// </summary>
        public static readonly string[] Keys = new string[] {
            "Обратная связь", "Сообщить об ошибке…", "Предложить идею…",
            "MixShot — сообщить об ошибке", "MixShot — предложить идею",
            "MixShot столкнулся с ошибкой",
            "В прошлый раз MixShot завершился с ошибкой. Отправить отчёт?",
            "Опишите, что произошло:", "Что хотите улучшить?",
            "Что делали: …\r\nЧто ожидали: …\r\nЧто случилось: …",
            "Приложить сведения о программе и системе",
            "Будет отправлено (можно проверить)",
            "Письмо уйдёт на {0} из вашей почты.",
            "Написать письмо", "Скопировать", "Сохранить", "Закрыть",
            "Больше не предлагать",
            "Почтовая программа не найдена: скопируйте текст и отправьте на {0}",
            "Полный отчёт не сохранён. Сохраните его или скопируйте текст.",
            "Не удалось открыть папку. Отчёт сохранён: ",
            "Не удалось подготовить письмо. Скопируйте текст или сохраните отчёт.",
            "Не удалось скопировать текст. Сохраните отчёт в файл.",
            "Не удалось сохранить отчёт.", "Текстовый файл (*.txt)|*.txt"};

        private readonly FeedbackKind kind;
        private readonly string crashReport;   // null unless kind is Crash
        private readonly SystemInfo info;
        public readonly TextBox UserText = new TextBox();
        public readonly TextBox Preview = new TextBox();
        public readonly CheckBox IncludeSystem = new CheckBox();
        /// <summary>
        /// This checkbox is created only for a crash; for other kinds it stays null.
        /// </summary>
        public readonly CheckBox DontPrompt;
        private readonly FeedbackActions actions;

        public FeedbackWindow(FeedbackKind kind, Settings st, string report, string reportPath)
        {
            this.kind = kind;
            this.crashReport = report;
            // System information is collected once per window, not on every preview refresh.
            this.info = SystemInfo.Collect(st);
            Text = kind == FeedbackKind.Crash ? L10n.T("MixShot столкнулся с ошибкой") :
                kind == FeedbackKind.Idea ? L10n.T("MixShot — предложить идею") : L10n.T("MixShot — сообщить об ошибке");
            StartPosition = FormStartPosition.CenterScreen;
            // Dpi, not None: with None the window is laid out for 96 dpi
            // and every pixel size stays that size on a scaled display.
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(720, 610);
            MinimumSize = new Size(620, 540);
            Font = new Font("Segoe UI", 9f);

            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 8 };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // label
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 35f)); // your text
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // include checkbox
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // "will be sent" caption
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 65f)); // preview
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // account line
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // checkbox, if any
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // buttons

            panel.Controls.Add(new Label { Text = kind == FeedbackKind.Idea
                ? L10n.T("Что хотите улучшить?")
                : L10n.T("Опишите, что произошло:"), AutoSize = true }, 0, 0);
            UserText.Multiline = true; UserText.AcceptsReturn = true;
            UserText.ScrollBars = ScrollBars.Vertical;
            UserText.Dock = DockStyle.Fill;
            // A paste can be arbitrarily long; the cap keeps the generated
            // preview fast.
            UserText.MaxLength = 1000000;
            if (kind == FeedbackKind.Bug)
                UserText.Text = L10n.T("Что делали: …\r\nЧто ожидали: …\r\nЧто случилось: …");
            panel.Controls.Add(UserText, 0, 1);

            IncludeSystem.Text = L10n.T("Приложить сведения о программе и системе");
            IncludeSystem.AutoSize = true;
            IncludeSystem.Checked = kind != FeedbackKind.Idea;
            panel.Controls.Add(IncludeSystem, 0, 2);

            panel.Controls.Add(new Label { Text = L10n.T("Будет отправлено (можно проверить)"), AutoSize = true }, 0, 3);
            Preview.Multiline = true; Preview.ReadOnly = true;
            Preview.ScrollBars = ScrollBars.Both; Preview.Dock = DockStyle.Fill;
            Preview.WordWrap = true;
            panel.Controls.Add(Preview, 0, 4);

            panel.Controls.Add(new Label { Text = string.Format(L10n.T("Письмо уйдёт на {0} из вашей почты."), Feedback.Address), AutoSize = true }, 0, 5);

            if (kind == FeedbackKind.Crash)
            {
                // The checkbox is checked when the setting is 0. Each change is saved immediately,
                // without waiting for the window to close.
                DontPrompt = new CheckBox { Text = L10n.T("Больше не предлагать"), AutoSize = true, Checked = st.CrashPrompt == 0 };
                DontPrompt.CheckedChanged += delegate { st.CrashPrompt = DontPrompt.Checked ? 0 : 1; st.Save(); };
                panel.Controls.Add(DontPrompt, 0, 6);
            }

            // Everything the window does outside itself goes through these
            // callbacks.
            actions = new FeedbackActions
            {
                OpenMail = uri => Process.Start(uri),
                Copy = text => Clipboard.SetText(text),
                Write = FeedbackDelivery.SaveFullReport,
                SaveWithDialog = SaveReport,
                Notify = Notify,
                OpenFolder = path => Process.Start("explorer.exe", "/select,\"" + Path.GetFullPath(path) + "\"")
            };
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            // The body is rebuilt at click time, so it matches the preview exactly.
            AddButton(buttons, L10n.T("Написать письмо"), delegate { FeedbackDelivery.Send(Feedback.Subject(kind, L10n.Lang), Body(), actions); });
            AddButton(buttons, L10n.T("Скопировать"), delegate {
                // The preview is copied including its subject line.
                try { actions.Copy(Preview.Text); }
                catch { Notify(L10n.T("Не удалось скопировать текст. Сохраните отчёт в файл.")); }
            });
            AddButton(buttons, L10n.T("Сохранить"), delegate { SaveReport(Preview.Text); });
            Button close = AddButton(buttons, L10n.T("Закрыть"), new Action(Close));
            // Escape closes the window through this button.
            CancelButton = close;
            panel.Controls.Add(buttons, 0, 7);
            Controls.Add(panel);

            UserText.TextChanged += delegate { RefreshPreview(); };
            IncludeSystem.CheckedChanged += delegate { RefreshPreview(); };
            // The first refresh fills the preview before the window is shown.
            RefreshPreview();
        }

        // The exact text sent: what the user wrote, then the system
        // sections when enabled, or for a crash the report itself.
        private string Body()
        {
            // A crash report already passed through BuildReport; Scrub runs again to cover the
            // text the user typed.
            if (kind == FeedbackKind.Crash && IncludeSystem.Checked && crashReport != null)
                return Feedback.Scrub(UserText.Text + "\r\n\r\n" + crashReport,
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.UserName);
            // No exception is passed here, so for other kinds and for an unchecked crash box no
            // stack trace is included.
            return Feedback.BuildReport(kind, UserText.Text, IncludeSystem.Checked, info, null, TrayApp.CurrentAction);
        }

        private void RefreshPreview()
        {
            Preview.Text = Feedback.Subject(kind, L10n.Lang) + "\r\n\r\n" + Body();
        }

        private static Button AddButton(FlowLayoutPanel panel, string text, Action action)
        {
            Button b = new Button { Text = text, AutoSize = true, Padding = new Padding(6, 2, 6, 2) };
            b.Click += delegate { action(); };
            panel.Controls.Add(b);
            return b;
        }

        private void Notify(string text)
        {
            MessageBox.Show(this, text, L10n.T("Обратная связь"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // The save location is up to the user, so it is a save dialog, not
        // a report written quietly somewhere. Returns the saved path, so the
        // caller can point the mail at the file it has to be attached to.
        private string SaveReport(string report)
        {
            try
            {
                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.Filter = L10n.T("Текстовый файл (*.txt)|*.txt");
                    dlg.DefaultExt = "txt";
                    dlg.FileName = "MixShot-report.txt";
                    // Anything other than OK counts as cancelled and returns null, as
                    // SaveWithDialog expects.
                    if (dlg.ShowDialog(this) != DialogResult.OK) return null;
                    File.WriteAllText(dlg.FileName, report, new UTF8Encoding(true));
                    return dlg.FileName;
                }
            }
            catch { Notify(L10n.T("Не удалось сохранить отчёт.")); return null; }
        }
    }
}
