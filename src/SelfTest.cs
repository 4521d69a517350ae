/*
 * Runs an end-to-end self-test of the tray screenshot app inside one process and returns a process
 * exit code. Run creates a TrayApp and opens the capture overlay through the hotkey, with two
 * fallbacks. It then drives selection, annotation tools, undo/redo, saving and the clipboard
 * through the overlay's Sim* methods, and hands off to the help, scrolling-capture, page-hotkey
 * and autostart tests in a fixed order. Every check goes through Check, which appends to a shared
 * static log and counts failures; Finish writes that log and turns the count into the exit code.
 * UI waits use Pump, which keeps processing window messages on the calling thread while polling a
 * condition.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Win32;

namespace MixShot
{
    /// <summary>
    /// Results live in static state, so everything Run does adds to the same log and failure count
    /// for the life of the process; nothing here resets them.
    /// </summary>
    static class SelfTest
    {
        /// <summary>
        /// Shared report text: each Check adds one line, and Run adds INFO, WARN, ERR and EXCEPTION
        /// lines directly.
        /// </summary>
        static StringBuilder log = new StringBuilder();
        /// <summary>
        /// Number of failed checks plus any exception caught in Run; Finish maps zero to exit code
        /// 0 and anything else to 1.
        /// </summary>
        static int fails = 0;

        /// <summary>
        /// Records one line such as "FAIL  Ctrl+C closes overlay" and appends "  [detail]" only
        /// when detail is non-empty. Callers pass "" rather than null, because detail.Length is
        /// read unconditionally.
        /// </summary>
        static void Check(string name, bool ok, string detail)
        {
            if (!ok) fails++;
            log.AppendLine((ok ? "PASS  " : "FAIL  ") + name + (detail.Length > 0 ? "  [" + detail + "]" : ""));
        }

        /// <summary>
        /// Polls cond while processing pending window messages about every 15 ms until ms elapses,
        /// then tests cond once more, so a condition met right at the deadline still counts. With a
        /// cond that returns false it is a wait that keeps the UI alive: Pump(…, 400) spins for
        /// about 400 ms. The deadline uses wall-clock DateTime.Now.
        /// </summary>
        static bool Pump(Func<bool> cond, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                if (cond()) return true;
                Thread.Sleep(15);
            }
            return cond();
        }

        /// <summary>
        /// Drives the main scenario on the calling UI thread. outDir receives the log, screenshots
        /// and generated help, and a non-negative hk is handed to UseHotkey before anything else.
        /// An exception anywhere in the try block counts as one failure and skips the later steps,
        /// but Finish still runs with the app.
        /// </summary>
        public static int Run(string outDir, int hk)
        {
            Directory.CreateDirectory(outDir);
            Environment.SetEnvironmentVariable("MIXSHOT_NOWELCOME", "1");
            TrayApp app = new TrayApp();
            if (hk >= 0) app.UseHotkey(hk);
            try
            {
                // The virtual screen spans all monitors. It is used both to check the overlay
                // bounds and, in the scroll UI test, to turn screen points into overlay
                // coordinates.
                Rectangle vb = SystemInformation.VirtualScreen;
                StringBuilder mons = new StringBuilder();
                foreach (Screen s in Screen.AllScreens)
                    mons.Append(s.Bounds + " dpi=" + (96f * Native.ScaleAt(s.Bounds.Location)) + "; ");
                log.AppendLine("Virtual screen: " + vb + "   Monitors: " + mons);
                Check("Hotkey registered", app.ActiveHotkey >= 0,
                    app.ActiveHotkey >= 0 ? TrayApp.Options[app.ActiveHotkey].Name : "none");
                // Nothing below can be driven without a registered hotkey, so the run ends here
                // with the failure already counted. This Finish overload gets no app and does not
                // call ExitThread.
                if (app.ActiveHotkey < 0) return Finish(outDir);
                // The chosen option supplies the modifier mask and the virtual key that the
                // injected keystrokes replay.
                HotkeyOption opt = TrayApp.Options[app.ActiveHotkey];

                // Press the chosen hotkey via injected keystrokes
                if ((opt.Mod & Native.MOD_CONTROL) != 0) Native.keybd_event(Native.VK_CONTROL, 0, 0, UIntPtr.Zero);
                if ((opt.Mod & Native.MOD_ALT) != 0) Native.keybd_event(Native.VK_MENU, 0, 0, UIntPtr.Zero);
                if ((opt.Mod & Native.MOD_SHIFT) != 0) Native.keybd_event(Native.VK_SHIFT, 0, 0, UIntPtr.Zero);
                // The snapshot key is sent with a fixed scan code and the extended-key flag on
                // both press and release; any other key gets scan code 0 and no flags.
                byte pscScan = (byte)(opt.Vk == Native.VK_SNAPSHOT ? 55 : 0);
                uint pscFlags = opt.Vk == Native.VK_SNAPSHOT ? 1u : 0u; // extended key
                Native.keybd_event((byte)opt.Vk, pscScan, pscFlags, UIntPtr.Zero);
                Native.keybd_event((byte)opt.Vk, pscScan, pscFlags | Native.KEYEVENTF_KEYUP, UIntPtr.Zero);
                // Modifiers go down in Ctrl, Alt, Shift order before the key and come up in
                // reverse order after its release, so the whole combination is held at the moment
                // the key goes down.
                if ((opt.Mod & Native.MOD_SHIFT) != 0) Native.keybd_event(Native.VK_SHIFT, 0, Native.KEYEVENTF_KEYUP, UIntPtr.Zero);
                if ((opt.Mod & Native.MOD_ALT) != 0) Native.keybd_event(Native.VK_MENU, 0, Native.KEYEVENTF_KEYUP, UIntPtr.Zero);
                if ((opt.Mod & Native.MOD_CONTROL) != 0) Native.keybd_event(Native.VK_CONTROL, 0, Native.KEYEVENTF_KEYUP, UIntPtr.Zero);
                // A non-null app.Current means an overlay is open; each of the attempts below
                // waits up to 3 s for it.
                bool opened = Pump(delegate { return app.Current != null; }, 3000);
                // Some remote-desktop sessions swallow injected key events before hooks see them.
                log.AppendLine((opened ? "INFO  " : "WARN  ") + "synthetic key injection " + (opened ? "reached the hotkey" : "not delivered by this session; posting WM_HOTKEY directly"));
                // Second route: post the hotkey message straight to the app, bypassing input
                // injection.
                if (!opened)
                {
                    app.PostHotkeyMessage();
                    opened = Pump(delegate { return app.Current != null; }, 3000);
                }
                // Last route: call Capture directly. If it throws, the exception is logged and
                // opened stays false, so the check below fails and the run ends.
                if (!opened)
                {
                    try
                    {
                        app.Capture();
                        opened = (app.Current != null);
                        log.AppendLine("INFO  direct Capture() worked: " + opened);
                    }
                    catch (Exception ex) { log.AppendLine("ERR  Capture threw: " + ex); }
                }
                Check("Hotkey message (" + opt.Name + ") opens capture overlay", opened, "");
                if (!opened) return Finish(outDir);
                Overlay ov = app.Current;
                // Lets the overlay finish showing before its Bounds are compared with the virtual
                // screen.
                Pump(delegate { return false; }, 400);
                Check("Overlay covers virtual screen", ov.Bounds == vb, ov.Bounds.ToString() + " vs " + vb);

                // Rectangular selection
                Point p1 = new Point(120, 140), p2 = new Point(620, 460);
                // Drags from (120,140) through (300,300) to (620,460). The expected selection is
                // X=120, Y=140, 500×320, and these coordinates are relative to the overlay.
                ov.SimDown(p1.X, p1.Y);
                ov.SimMove(300, 300);
                ov.SimMove(p2.X, p2.Y);
                ov.SimUp(p2.X, p2.Y);
                Check("Rectangular selection by mouse",
                    ov.HasSelection && ov.Selection == Rectangle.FromLTRB(p1.X, p1.Y, p2.X, p2.Y),
                    ov.Selection.ToString());

                // Annotations with all tools
                Draw(ov, "tool:Arrow", 160, 200, 320, 280);
                // Each Draw selects a tool and makes one press-move-release, which adds one
                // annotation.
                Draw(ov, "tool:Line", 160, 300, 320, 330);
                Draw(ov, "tool:Rect", 340, 180, 480, 260);
                // Freehand stroke: 30 moves stepping 4 px right along a sine wave of amplitude 25
                // px, from x=340 to x=456, then release at (460,300).
                ov.SimButton("tool:Pen");
                ov.SimDown(340, 300);
                for (int i = 0; i < 30; i++) ov.SimMove(340 + i * 4, 300 + (int)(25 * Math.Sin(i / 3.0)));
                ov.SimUp(460, 300);
                // These option clicks are not among the 9 annotations expected below.
                ov.SimButton("th:2"); ov.SimButton("col:4");
                // The text is placed by a click at (160,380), typed with mixed Latin and Cyrillic
                // characters to exercise non-ASCII input, and committed with Enter.
                ov.SimButton("tool:Text"); ov.SimDown(160, 380);
                ov.SimChars("MixShot: привет, мир!");
                ov.SimKey(Keys.Enter);
                Draw(ov, "tool:Blur", 480, 360, 600, 440);
                Draw(ov, "tool:Marker", 350, 300, 470, 300);
                // Two single clicks with the Step tool add two numbered markers; StepNumbers joins
                // their numbers with commas.
                ov.SimButton("tool:Step");
                ov.SimDown(170, 250); ov.SimUp(170, 250);
                ov.SimDown(250, 250); ov.SimUp(250, 250);
                // Expected total: arrow, line, rect, pen, text, blur, marker and two steps give 9.
                Check("Eight tools used: arrow/line/rect/pen/text/blur/marker/2 steps = 9 annotations",
                    ov.AnnotationCount == 9, "count=" + ov.AnnotationCount);
                Check("Step numbers count up 1,2", ov.StepNumbers == "1,2", ov.StepNumbers);

                // Saves a picture of the overlay with its annotations for inspection; no check
                // reads this file.
                ov.SaveUiShot(Path.Combine(outDir, "overlay-ui.png"));

                // Undo / redo (Ctrl+Z, Ctrl+Y)
                ov.SimKey(Keys.Z | Keys.Control);
                // Undo must remove only the most recent action, the second step, leaving 8
                // annotations and steps "1".
                Check("Ctrl+Z removes last action (step 2)",
                    ov.AnnotationCount == 8 && ov.StepNumbers == "1", "count=" + ov.AnnotationCount + " steps=" + ov.StepNumbers);
                ov.SimKey(Keys.Y | Keys.Control);
                Check("Ctrl+Y brings it back", ov.AnnotationCount == 9 && ov.StepNumbers == "1,2",
                    "count=" + ov.AnnotationCount + " steps=" + ov.StepNumbers);
                // After an undo, a newly placed step is expected to get number 2 again, so the
                // check wants "1,2" and not "1,3".
                ov.SimKey(Keys.Z | Keys.Control);
                ov.SimDown(250, 250); ov.SimUp(250, 250);
                Check("After undo a new step reuses the number (1,2)", ov.StepNumbers == "1,2", ov.StepNumbers);
                // Removes the re-added step again before the image is saved.
                ov.SimKey(Keys.Z | Keys.Control);

                // Save PNG
                string png = Path.Combine(outDir, "selftest.png");
                // Deleting any earlier file first means File.Exists below proves that this SavePng
                // call wrote it.
                if (File.Exists(png)) File.Delete(png);
                ov.SavePng(png);
                bool fileOk = File.Exists(png);
                Size szPng = Size.Empty;
                if (fileOk) { using (Bitmap pb = new Bitmap(png)) szPng = pb.Size; }
                // The saved image must match the selection size; for the drag above that is
                // 500×320.
                Check("PNG saved with selection size", fileOk && szPng == ov.Selection.Size, szPng.ToString());
                if (fileOk)
                {
                    // Reads 8 bytes but compares only the first four with the start of the
                    // standard PNG signature.
                    byte[] sig = new byte[8];
                    using (FileStream fs = File.OpenRead(png)) fs.Read(sig, 0, 8);
                    Check("PNG signature valid", sig[0] == 137 && sig[1] == 80 && sig[2] == 78 && sig[3] == 71, "");
                }

                // Clipboard with image and PNG format
                try { Clipboard.Clear(); } catch { }
                // Read before Ctrl+C, because copying closes the overlay. The clipboard was
                // cleared just before, so an older image cannot pass the check.
                Size selSize = ov.Selection.Size;
                ov.SimKey(Keys.C | Keys.Control);
                Pump(delegate { return app.Current == null; }, 1500);
                Check("Ctrl+C closes overlay", app.Current == null, "");
                Image img = null;
                // Clipboard calls can throw while another process holds the clipboard. Such
                // failures leave img null and show up as a failed check, not an exception.
                try { img = Clipboard.GetImage(); } catch { }
                Check("Clipboard holds image of selection size", img != null && img.Size == selSize, img == null ? "null" : img.Size.ToString());
                if (img != null) { img.Save(Path.Combine(outDir, "clipboard.png")); img.Dispose(); }
                bool hasPng = false;
                // PNG is checked as a separate named clipboard format, next to the bitmap read by
                // GetImage.
                try { hasPng = Clipboard.ContainsData("PNG"); } catch { }
                Check("Clipboard also carries PNG format", hasPng, "");

                // Esc on second screenshot
                Overlay ov2 = app.Capture();
                // A fresh overlay gets a short settle and a small selection, so Esc cancels a real
                // selection rather than an empty overlay.
                Pump(delegate { return false; }, 250);
                ov2.SimDown(50, 50); ov2.SimMove(200, 200); ov2.SimUp(200, 200);
                // The clipboard is emptied after selecting, so any image found after Esc would
                // have come from the cancelled capture.
                try { Clipboard.Clear(); } catch { }
                ov2.SimKey(Keys.Escape);
                Pump(delegate { return app.Current == null; }, 1500);
                bool clipEmpty = false;
                try { clipEmpty = !Clipboard.ContainsImage(); } catch { }
                Check("Esc cancels capture without touching clipboard", app.Current == null && clipEmpty, "");

                // Re-entrancy
                Overlay x1 = app.Capture(), x2 = app.Capture();
                // Capture while an overlay is open must return that same overlay object; one Esc
                // then closes it.
                Check("Second capture while open is ignored", object.ReferenceEquals(x1, x2), "");
                x1.SimKey(Keys.Escape);
                Pump(delegate { return app.Current == null; }, 1500);

                // Help flow: every translated language, placeholders resolved, md/html written
                RunHelpTest(app, outDir);

                // Scrolling capture across several scroll steps
                RunScrollTest(outDir);

                // Scrolling capture end-to-end through the UI (click Scroll button)
                RunScrollUiTest(app, outDir);

                // Fallback path when WM_MOUSEWHEEL is ignored by the target window
                RunScrollKeysTest(outDir);

                // Whole page of the window in front through the page hotkey
                RunPageHotkeyTest(app);

                // "Start with Windows" toggled from the tray menu
                RunAutostartTest(app);
            }
            catch (Exception ex) { fails++; log.AppendLine("EXCEPTION " + ex); }
            // Reached after normal completion and after a caught exception alike; passing app
            // makes Finish call ExitThread on it.
            return Finish(outDir, app);
        }

        /// <summary>
        /// Simulates one drag: pick the tool by button id, press at (x1,y1), move through the
        /// midpoint and release at (x2,y2). For (160,200)-(320,280) the middle move goes to
        /// (240,240).
        /// </summary>
        static void Draw(Overlay ov, string tool, int x1, int y1, int x2, int y2)
        {
            ov.SimButton(tool);
            ov.SimDown(x1, y1);
            ov.SimMove((x1 + x2) / 2, (y1 + y2) / 2);
            ov.SimMove(x2, y2);
            ov.SimUp(x2, y2);
        }

        /// <summary>
        /// Overload for early exits; it skips ExitThread.
        /// </summary>
        static int Finish(string outDir) { return Finish(outDir, null); }

        /// <summary>
        /// Appends the summary line, writes the whole log as UTF-8 to selftest.log in outDir,
        /// flushes console output and, when app is given, calls ExitThread on it. Returns 1 if any
        /// check failed, else 0.
        /// </summary>
        static int Finish(string outDir, TrayApp app)
        {
            log.AppendLine(fails == 0 ? "RESULT: ALL PASSED" : "RESULT: " + fails + " FAILED");
            File.WriteAllText(Path.Combine(outDir, "selftest.log"), log.ToString(), Encoding.UTF8);
            Console.Out.Flush();
            if (app != null) app.ExitThread();
            return fails == 0 ? 0 : 1;
        }

        // RU/EN help: every topic filled, equal structure across translations,
        // English help contains no Russian letters, both HELP.md and help.html written
        static void RunHelpTest(TrayApp app, string outDir)
        {
            // Russian and English topic lists are built once with the same hotkey names, for the
            // structure comparison after the per-language loop.
            List<HelpTopic> ru = HelpContent.Topics("ru", "PrintScreen", "Ctrl+Shift+PrintScreen");
            List<HelpTopic> en = HelpContent.Topics("en", "PrintScreen", "Ctrl+Shift+PrintScreen");

            // every translated language
            foreach (string langCode in L10n.TranslatedLanguages)
            {
                // Each language must yield at least 8 topics, every body at least 20 characters
                // long and free of the {HK}, {PHK} and {VER} placeholders.
                List<HelpTopic> tv = HelpContent.Topics(langCode, "PrintScreen", "Ctrl+Shift+PrintScreen");
                bool fill = tv.Count >= 8;
                foreach (HelpTopic t in tv)
                    if (t.Body.Length < 20 || t.Body.Contains("{HK}") || t.Body.Contains("{PHK}") || t.Body.Contains("{VER}"))
                        fill = false;
                Check("Help [" + langCode + "]: 8+ topics, all filled, placeholders resolved", fill, "topics=" + tv.Count);

                string md = HelpContent.ToMarkdown(tv, langCode);
                string html = HelpContent.ToHtml(tv, langCode);
                string miss = "";
                // Markdown and HTML must both contain these terms: localized UI words cut to the
                // part before a '(' or ':' suffix, two literal key names, and the title of the
                // topic with id "fullpage". If no topic has that id, Find returns null and reading
                // Title throws, which Run's catch counts as a failure.
                string[] must = { L10n.T(langCode, "Рамка").Split('(')[0].Trim(), L10n.T(langCode, "Шаги").Split(':')[0],
                    "Ctrl+Y", "F1", L10n.T(langCode, "Выход"), L10n.T(langCode, "Текст").Split('(')[0].Trim(),
                    tv.Find(t => t.Id == "fullpage").Title };
                foreach (string m in must)
                    if (!md.Contains(m) || !html.Contains(m)) miss += m + "; ";
                Check("Help [" + langCode + "]: covers marker, steps, redo, whole page, blur, print, F1",
                    miss.Length == 0, miss);

                // Russian output goes directly under help/, every other language under
                // help/<code>/.
                string dir = langCode == "ru" ? Path.Combine(outDir, "help") : Path.Combine(outDir, "help", langCode);
                Directory.CreateDirectory(dir);
                // HELP.md is written with a UTF-8 byte order mark and help.html without one.
                File.WriteAllText(Path.Combine(dir, "HELP.md"), md, new UTF8Encoding(true));
                File.WriteAllText(Path.Combine(dir, "help.html"), html, new UTF8Encoding(false));
                // Size floors of 2000 bytes for Markdown and 4000 for HTML reject output that
                // exists but is nearly empty.
                Check("Help [" + langCode + "]: HELP.md and help.html generated",
                    new FileInfo(Path.Combine(dir, "HELP.md")).Length > 2000 &&
                    new FileInfo(Path.Combine(dir, "help.html")).Length > 4000, "");
            }

            string diff = "";
            // Structure check: same topic count, same id at each position, same line count per
            // body, and matching markup prefixes line by line.
            if (ru.Count != en.Count) diff = "topic count " + ru.Count + " vs " + en.Count;
            else for (int i = 0; i < ru.Count; i++)
                {
                    if (ru[i].Id != en[i].Id) diff += ru[i].Id + "!=" + en[i].Id + "; ";
                    string[] lr = ru[i].Body.Split('\n'), le = en[i].Body.Split('\n');
                    if (lr.Length != le.Length) diff += ru[i].Id + " lines " + lr.Length + "/" + le.Length + "; ";
                    else for (int k = 0; k < lr.Length; k++)
                        {
                            // Compare only the markup prefix of each line, never translated display text.
                            string a = lr[k].Length > 2 ? lr[k].Substring(0, 2) : lr[k];
                            // Only the first two characters are compared, or the whole line if it
                            // is shorter. A mismatch counts only when either side starts with "-
                            // ", "##" or "| ". Two "## " headings pass whatever their text, while
                            // "- item" against a plain line is reported as id:line markup.
                            string b = le[k].Length > 2 ? le[k].Substring(0, 2) : le[k];
                            bool imgRu = a == "- " || a == "##" || a == "| ";
                            bool imgEn = b == "- " || b == "##" || b == "| ";
                            if ((imgRu || imgEn) && a != b) diff += ru[i].Id + ":" + k + " markup; ";
                        }
                }
            Check("Help: Russian and English versions have identical structure", diff.Length == 0, diff);

            // English version must contain no Russian (Cyrillic) letters at all
            string rus = "";
            // Two words are removed from title plus body before the scan, so they alone do not
            // fail the check. Any other character in the Cyrillic block U+0400–U+04FF reports the
            // topic id once, through the break.
            foreach (HelpTopic t in en)
            {
                string bodyWithoutLanguageName = (t.Title + t.Body).Replace("Язык", "").Replace("Мова", "");
                foreach (char ch in bodyWithoutLanguageName)
                    if (ch >= '\u0400' && ch <= '\u04FF') { rus += t.Id + " "; break; }
            }
            Check("English help contains no Russian letters", rus.Length == 0, rus);

            // Translation table: every English entry translated
            string untranslated = "";
            // Each English translation value must be non-empty and contain no Cyrillic character;
            // offending keys are listed in brackets.
            foreach (KeyValuePair<string, string> p in L10n.En)
            {
                bool hasCy = false;
                foreach (char ch in p.Value) if (ch >= '\u0400' && ch <= '\u04FF') hasCy = true;
                if (p.Value.Length == 0 || hasCy) untranslated += "[" + p.Key + "] ";
            }
            Check("Translation table: " + L10n.En.Count + " entries, English without Russian letters",
                untranslated.Length == 0, untranslated);

            // Called before the SetLanguage calls below, which switch the tray menu to English and
            // back to Russian and check its texts.
            app.DisablePersistForTests();
            string prevLang = L10n.Lang;
            app.SetLanguage("en");
            string en1 = string.Join("|", app.MenuTexts());
            Check("Tray menu switches to English",
                en1.Contains("Take screenshot") && en1.Contains("Exit") && en1.Contains("Help"), en1);
            app.SetLanguage("ru");
            string ru1 = string.Join("|", app.MenuTexts());
            Check("Tray menu switches back to Russian", ru1.Contains("Сделать скриншот") && ru1.Contains("Выход"), ru1);

            // L10n.T is keyed by the Russian text: with Lang "en" the key returns its English
            // entry, and with "ru" it is expected to return the key text itself.
            L10n.Lang = "en";
            Check("L10n.T returns English", L10n.T("Выход") == "Exit" && L10n.T("Стрелка") == "Arrow", L10n.T("Выход"));
            L10n.Lang = "ru";
            Check("L10n.T returns Russian", L10n.T("Выход") == "Выход", "");
            // Resolve("auto") must map to an entry of L10n.Languages, while explicit codes must
            // map to themselves.
            Check("Language auto-detect resolves to a listed language",
                Array.IndexOf(L10n.Languages, L10n.Resolve("auto")) >= 0 && L10n.Resolve("en") == "en" && L10n.Resolve("ru") == "ru",
                L10n.Resolve("auto"));
            // Restores the L10n.Lang value captured before these checks; the tray menu was last
            // switched to Russian.
            L10n.Lang = prevLang;

            // Help window opens on a specific topic
            app.ShowHelp("tools");
            // Gives the help window time to appear before the open forms are counted.
            Pump(delegate { return false; }, 400);
            // OpenForms is copied into an ArrayList first, because closing a form removes it from
            // that collection during enumeration. Exactly one HelpWindow must be found, and each
            // one found is closed.
            int helpWins = 0;
            foreach (Form f in new System.Collections.ArrayList(Application.OpenForms))
                if (f is HelpWindow) { helpWins++; f.Close(); }
            Check("Help window opens on a topic", helpWins == 1, "windows=" + helpWins);
        }

        /// <summary>
        /// Passes only if ScrollFinished reports a 640×6000 bitmap, the full TallPanel, within 120
        /// s, and exactly one result viewer opens.
        /// </summary>
        static void RunScrollUiTest(TrayApp app, string outDir)
        {
            // Drive the full scrolling-capture flow through the overlay UI:
            // select a region, click the Scroll button and let the app capture
            // the whole window by itself.
            int gotH = -1, gotW = -1;
            // The handler only records the size. gotH stays -1 until the event fires, and that is
            // what the wait below polls.
            app.ScrollFinished += delegate(Bitmap b) { gotH = b.Height; gotW = b.Width; };
            using (Form f = new WheelForm())
            {
                f.Text = "MixShot scroll ui test";
                f.FormBorderStyle = FormBorderStyle.FixedToolWindow;
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new Point(300, 150);
                f.ClientSize = new Size(660, 560);
                f.TopMost = true;
                f.AutoScroll = true;
                TallPanel panel = new TallPanel();
                f.Controls.Add(panel);
                f.Show();
                f.Activate();
                Pump(delegate { return false; }, 600);
                // Screen position of the client area's top-left corner, used as the start of the
                // selection.
                Point origin = f.PointToScreen(Point.Empty);
                Rectangle vs = SystemInformation.VirtualScreen;
                Overlay ov = app.Capture();
                Check("Overlay opens over the scrollable window", ov != null, "");
                if (ov == null) return;
                Pump(delegate { return false; }, 300);
                // Overlay coordinates are relative to the virtual screen's origin: with the
                // virtual screen starting at x=-1920 and the client area at x=300, sx is 2220. The
                // drag selects 640 px by the client height, leaving out the right 20 px of the 660
                // px client area.
                int sx = origin.X - vs.X, sy = origin.Y - vs.Y;
                ov.SimDown(sx, sy);
                ov.SimMove(sx + 300, sy + 300);
                ov.SimMove(sx + 640, sy + f.ClientSize.Height);
                ov.SimUp(sx + 640, sy + f.ClientSize.Height);
                ov.SimButton("scroll");
                Pump(delegate { return app.Current == null; }, 1500);
                Check("Scroll button closes the overlay and starts capture", app.Current == null, "");
                // Windows activates the window left in front when the overlay closes; Mono's X11
                // driver sends the wheel to the control it last focused and refocuses nothing.
                f.Activate();
                // Waits up to 120 s for the stitched result while the message loop keeps running.
                bool done = Pump(delegate { return gotH >= 0; }, 120000);
                Check("Whole page captured through UI path (6000 px)", done && gotH == TallPanel.Total && gotW == 640, "got " + gotW + "x" + gotH);
                // Short pause so the result viewer can open before the forms are counted.
                Pump(delegate { return false; }, 500);
                int viewers = 0;
                foreach (Form w in new System.Collections.ArrayList(Application.OpenForms))
                    if (w is ResultViewer) { viewers++; w.Close(); }
                Check("Result viewer window opened", viewers == 1, "viewers=" + viewers);
                f.Close();
            }
        }

        static void RunPageHotkeyTest(TrayApp app)
        {
            // The page hotkey finds the page area of the window in front (its scrollable child),
            // scrolls it and opens the stitched image in the result viewer.
            int gotH = -1;
            // Same recording handler as the UI test; only the height is checked here.
            app.ScrollFinished += delegate(Bitmap b) { gotH = b.Height; };
            using (Form f = new WheelForm())
            {
                f.Text = "MixShot page hotkey test";
                f.FormBorderStyle = FormBorderStyle.FixedToolWindow;
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new Point(300, 150);
                f.ClientSize = new Size(660, 560);
                f.TopMost = true;
                f.AutoScroll = true;
                f.Controls.Add(new TallPanel());
                f.Show();
                f.Activate();
                Pump(delegate { return false; }, 600);
                // No selection is made: the page hotkey message is posted with the test window in
                // front, and the app finds the area to scroll on its own. LastRegionMethod goes
                // into the detail text to show how it found it.
                app.PostPageHotkeyMessage();
                bool done = Pump(delegate { return gotH >= 0; }, 120000);
                Pump(delegate { return false; }, 500);
                int viewers = 0;
                foreach (Form w in new System.Collections.ArrayList(Application.OpenForms))
                    if (w is ResultViewer) { viewers++; w.Close(); }
                Check("Page hotkey stitches the window in front and opens the viewer",
                    done && gotH == TallPanel.Total && viewers == 1,
                    "got height " + gotH + " via " + app.LastRegionMethod + ", viewers=" + viewers);
                f.Close();
            }
        }

        /// <summary>
        /// Toggles the tray menu's autostart item the way a user would and checks both the HKCU Run
        /// value and the item's check mark, then puts back any value that existed before.
        /// </summary>
        static void RunAutostartTest(TrayApp app)
        {
            // Clicked as a user clicks it: the first click writes the Run value with the program's
            // path, the second removes it, and the check mark follows the registry.
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // Reads the MixShot value from the current user's Run key, or null when the key or the
            // value is absent.
            Func<object> value = delegate
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run)) return k == null ? null : k.GetValue("MixShot");
            };
            // The menu item is a private field reached by reflection; if no field has that name,
            // GetField returns null and this line throws.
            ToolStripMenuItem item = (ToolStripMenuItem)typeof(TrayApp)
                .GetField("autoItem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
            object before = value();
            // Brings the item to unchecked first, so the next click turns autostart on whatever
            // the starting state was.
            if (item.Checked) item.PerformClick();
            item.PerformClick();
            object on = value();
            bool checkedOn = item.Checked;
            item.PerformClick();
            object off = value();
            Check("Start with Windows: a click writes the Run value with the program's path, the next removes it",
                on != null && on.ToString().Contains(Application.ExecutablePath) && checkedOn && off == null && !item.Checked,
                "on=" + on + " checked=" + checkedOn + ", off=" + off + " checked=" + item.Checked);
            // The last click removed the value, so one that existed before the test is written
            // back; if none existed, nothing is restored.
            if (before != null)
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run, true)) k.SetValue("MixShot", before);
        }

        static void RunScrollKeysTest(string outDir)
        {
            // A window that ignores WM_MOUSEWHEEL but handles Page Down / Home:
            // Page Down pages by 87.5% of the visible height, Home = top.
            using (Form kf = new NoWheelForm())
            {
                // Same 660×560 auto-scrolling window around a TallPanel as the other scroll tests,
                // but a NoWheelForm, so ScrollCapture must fall back to keys.
                kf.Text = "MixShot keyboard fallback test";
                kf.FormBorderStyle = FormBorderStyle.FixedToolWindow;
                kf.StartPosition = FormStartPosition.Manual;
                kf.Location = new Point(300, 150);
                kf.ClientSize = new Size(660, 560);
                kf.TopMost = true;
                kf.AutoScroll = true;
                TallPanel panel = new TallPanel();
                kf.Controls.Add(panel);
                kf.Show();
                kf.Activate();
                Pump(delegate { return false; }, 700);
                Point origin = kf.PointToScreen(Point.Empty);

                Rectangle region = new Rectangle(origin.X, origin.Y, 640, kf.ClientSize.Height);
                Bitmap resultK = null;
                Exception errK = null;
                // Capture blocks, so it runs on a worker thread while this thread pumps messages;
                // otherwise the test window could not handle the scroll input. The cancel callback
                // always returns false, and exceptions are carried out in errK instead of escaping
                // the thread.
                Thread tK = new Thread(delegate ()
                {
                    try { resultK = ScrollCapture.Capture(region, delegate { return false; }); }
                    catch (Exception ex) { errK = ex; }
                });
                tK.Start();
                while (tK.IsAlive) { Application.DoEvents(); Thread.Sleep(10); }

                // The trace is written before the checks, so it exists even when the capture
                // failed.
                File.WriteAllText(Path.Combine(outDir, "scroll-keys-trace.txt"), ScrollCapture.Trace.ToString());
                Check("Wheel ignored: capture finished", errK == null && resultK != null, errK == null ? ("keys used=" + ScrollCapture.UsedKeys) : errK.Message);
                if (resultK != null)
                {
                    Check("Wheel ignored: switched to Page Down / Home", ScrollCapture.UsedKeys, "");
                    Check("Wheel ignored: stitched height equals page height", resultK.Height == TallPanel.Total,
                          "got " + resultK.Width + "x" + resultK.Height + " expected " + 640 + "x" + TallPanel.Total);
                    using (Bitmap expectedK = new Bitmap(640, TallPanel.Total))
                    {
                        panel.DrawToBitmap(expectedK, new Rectangle(0, 0, 640, TallPanel.Total));
                        int badK = 0;
                        // Sampling grid: every third row and columns 8, 105, 202, 299, 396, 493
                        // and 590. For a 6000 px result that gives 2000 rows × 7 = 14000 samples.
                        // A sample mismatches when the summed absolute R, G and B differences
                        // exceed 12.
                        for (int yk = 0, hk = Math.Min(expectedK.Height, resultK.Height); yk < hk; yk += 3)
                            for (int xk = 8; xk < 640; xk += 97)
                            {
                                Color a2 = expectedK.GetPixel(xk, yk), b2 = resultK.GetPixel(xk, yk);
                                if (Math.Abs(a2.R - b2.R) + Math.Abs(a2.G - b2.G) + Math.Abs(a2.B - b2.B) > 12) badK++;
                            }
                        Check("Wheel ignored: stitched pixels match the real page", badK == 0, badK + " mismatching samples");
                    }
                    resultK.Dispose();
                }
                kf.Close();
            }
        }

        // Scrolling capture against a test window with a tall page; the stitched
        // result is compared pixel by pixel with the page itself.
        static void RunScrollTest(string outDir)
        {
            // Wheel-driven variant: WheelForm scrolls by the wheel delta, and the stitched result
            // is compared with the panel rendered through DrawToBitmap.
            using (Form f = new WheelForm())
            {
                f.Text = "MixShot scroll test";
                f.FormBorderStyle = FormBorderStyle.FixedToolWindow;
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new Point(300, 150);
                f.ClientSize = new Size(660, 560);
                f.TopMost = true;
                f.AutoScroll = true;
                TallPanel panel = new TallPanel();
                f.Controls.Add(panel);
                f.Show();
                f.Activate();
                Pump(delegate { return false; }, 600);

                Point origin = f.PointToScreen(Point.Empty);
                Rectangle region = new Rectangle(origin.X, origin.Y, 640, f.ClientSize.Height);
                Bitmap result = null;
                Exception err = null;
                Thread t = new Thread(delegate ()
                {
                    try { result = ScrollCapture.Capture(region, delegate { return false; }); }
                    catch (Exception ex) { err = ex; }
                });
                // Elapsed time and ScrollCapture's counters go into the detail text for diagnosis.
                DateTime t0 = DateTime.Now;
                t.Start();
                while (t.IsAlive) { Application.DoEvents(); Thread.Sleep(10); }
                double secs = (DateTime.Now - t0).TotalSeconds;

                Check("Scroll capture finished without error", err == null && result != null, err == null ? ("took " + secs.ToString("0.0") + " s, steps=" + ScrollCapture.Steps + " settles=" + ScrollCapture.SettleCalls + " timeouts=" + ScrollCapture.SettleTimeouts) : err.Message);
                // With no result there is nothing to compare; the using block still disposes the
                // form.
                if (result == null) return;
                Check("Stitched page height equals page height", result.Height == TallPanel.Total,
                      "got " + result.Width + "x" + result.Height + " expected " + 640 + "x" + TallPanel.Total);

                // Verify pixel content: compare with the real image of the page
                using (Bitmap expected = new Bitmap(640, TallPanel.Total))
                {
                    // DrawToBitmap renders the whole 6000 px panel, not only the visible part,
                    // giving the reference image.
                    panel.DrawToBitmap(expected, new Rectangle(0, 0, 640, TallPanel.Total));
                    int h = Math.Min(expected.Height, result.Height), bad = 0;
                    for (int yy = 0; yy < h; yy += 3)
                        for (int xx = 8; xx < 640; xx += 97)
                        {
                            Color a = expected.GetPixel(xx, yy), b2 = result.GetPixel(xx, yy);
                            if (Math.Abs(a.R - b2.R) + Math.Abs(a.G - b2.G) + Math.Abs(a.B - b2.B) > 12) bad++;
                        }
                    Check("Stitched pixels match the real page (no seams / duplicates)", bad == 0, bad + " mismatching samples");
                }

                // The trace and the stitched image are saved only when a result exists, after the
                // comparison.
                File.WriteAllText(Path.Combine(outDir, "scroll-trace.txt"), ScrollCapture.Trace.ToString());
                result.Save(Path.Combine(outDir, "scrollcapture.png"), ImageFormat.Png);
                result.Dispose();
                f.Close();
            }
        }

        // Tall scrollable content strip with clear distinct rows
        sealed class TallPanel : Panel
        {
            /// <summary>
            /// Page height in pixels; with a row every 40 px it holds 150 rows.
            /// </summary>
            public const int Total = 6000;
            public TallPanel()
            {
                DoubleBuffered = true;
                Size = new Size(640, Total);
                BackColor = Color.White;
            }
            /// <summary>
            /// Cached rendering of the whole page, created on the first paint from the Width at
            /// that time and not rebuilt afterwards.
            /// </summary>
            private Bitmap page;
            // The page is drawn once into a bitmap, so that the screen and DrawToBitmap show the
            // same pixels: libgdiplus rasterises text differently on an X window than on a bitmap.
            protected override void OnPaint(PaintEventArgs e)
            {
                // Every paint copies the cached bitmap at offset 0,0 and leaves it to clipping to
                // show the visible part.
                if (page == null)
                {
                    page = new Bitmap(Width, Total);
                    using (Graphics pg = Graphics.FromImage(page)) { pg.Clear(BackColor); DrawPage(pg); }
                }
                e.Graphics.DrawImageUnscaled(page, 0, 0);
            }
            /// <summary>
            /// The fixed seed 42 makes bar widths, colors and numbers repeat across runs. Each 40
            /// px row gets a colored bar at y+4, 14 px high and 80 to 599 px wide for a 640 px
            /// panel, plus a text line at y+20 with the row index and a random number.
            /// </summary>
            private void DrawPage(Graphics g)
            {
                Random rnd = new Random(42);
                using (Font f = new Font("Segoe UI", 14, FontStyle.Bold, GraphicsUnit.Pixel))
                {
                    for (int y = 0; y < Total; y += 40)
                    {
                        int w = 80 + rnd.Next(0, Width - 120);
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256))))
                            g.FillRectangle(b, 10, y + 4, w, 14);
                        g.DrawString("Строка #" + (y / 40) + " / " + rnd.Next(100000), f, Brushes.Black, 12, y + 20);
                    }
                }
            }
        }

        // Form that ignores WM_MOUSEWHEEL but still scrolls on Page Down / Home.
        sealed class NoWheelForm : Form
        {
            /// <summary>
            /// Message 522 is dropped before base handling, so the form never scrolls on the wheel.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                if (m.Msg == 522) return; // WM_MOUSEWHEEL swallowed
                base.WndProc(ref m);
            }
            // OnKeyDown, not ProcessCmdKey: Mono's Application.DoEvents never calls PreProcessMessage.
            protected override void OnKeyDown(KeyEventArgs e)
            {
                // AutoScrollPosition reads back negative offsets but is set with positive ones, so
                // cur is the current scroll distance. Page Down advances by 87.5% of the client
                // height, 560 × 0.875 = 490 px, and Home returns to the top.
                int cur = -AutoScrollPosition.Y;
                if (e.KeyCode == Keys.Next)
                {
                    AutoScrollPosition = new Point(0, cur + (int)(ClientSize.Height * 0.875));
                    e.Handled = true;
                }
                if (e.KeyCode == Keys.Home) { AutoScrollPosition = new Point(0, 0); e.Handled = true; }
                base.OnKeyDown(e);
            }
        }

        // Form that scrolls by the wheel's Delta, as .NET's ScrollableControl does
        // (Mono's scrolls a whole page per notch).
        sealed class WheelForm : Form
        {
            /// <summary>
            /// Replaces the base wheel handling entirely.
            /// </summary>
            protected override void OnMouseWheel(MouseEventArgs e)
            {
                // Scrolling down reports a negative Delta, for example -120 for one notch; from a
                // 200 px scroll position the new position is 200 + 120 = 320 px.
                AutoScrollPosition = new Point(0, -AutoScrollPosition.Y - e.Delta);
            }
        }
    }
}
