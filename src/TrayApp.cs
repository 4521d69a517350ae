/*
 * Runs a tray-resident Windows Forms application context that owns the notification icon, its
 * context menu and the global hotkeys, and routes each trigger into either a full-screen region
 * capture or a scrolling page capture. A region capture copies the whole virtual screen into an
 * Overlay. A page capture runs on a background thread and posts its result back through the UI
 * synchronization context, where it opens a ResultViewer. The static CurrentAction string is
 * shared state: the update scheduler and the update UI read it, so consent prompts, balloons and
 * update dialogs appear only while it is "idle". Update checks run on the thread pool and come
 * back through a hidden control's BeginInvoke, and ExitThreadCore sets updateStopped first so that
 * late posts are dropped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Timer = System.Windows.Forms.Timer;

namespace MixShot
{
    // Фоновое приложение: значок в трее, горячие клавиши, захват и просмотр результата.
    internal sealed class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Only the two test helpers call this, to inject a WM_HOTKEY message straight into the
        /// hotkey window.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr h, uint m, IntPtr w, IntPtr l);

        // Текущее действие приложения
        public static volatile string CurrentAction = "idle"; // idle, capture, page, editor
        /// <summary>
        /// The high bit (0x8000) of the result is set while the key is down at the moment of the
        /// call; InputHeld and the Esc abort check both test that bit.
        /// </summary>
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int v);

        /// <summary>
        /// Loaded once in the constructor and handed to CrashHandler, overlays, viewers and
        /// feedback windows, so they all see changes made through this instance.
        /// </summary>
        private readonly Settings st;
        private readonly NotifyIcon ni;
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        /// <summary>
        /// Hidden window that receives WM_HOTKEY and raises Pressed for the capture hotkey and
        /// PagePressed for the page hotkey.
        /// </summary>
        private readonly HotkeyWindow hw;
        /// <summary>
        /// Kept parallel to Options by index and refilled on every BuildMenu; UpdateHotkeyChecks
        /// depends on that order.
        /// </summary>
        private readonly List<ToolStripMenuItem> hkItems = new List<ToolStripMenuItem>();
        private ToolStripMenuItem autoItem;
        /// <summary>
        /// Set by Capture and cleared in the overlay's FormClosed handler.
        /// </summary>
        private Overlay ov;
        /// <summary>
        /// Both icons come from Icon.FromHandle, which does not own the handle, so ExitThreadCore
        /// destroys the two handles explicitly.
        /// </summary>
        private Icon trayIcon, trayIconBusy;
        /// <summary>
        /// A bare control whose handle is created on the UI thread; BeginInvoke on it moves update
        /// callbacks from pool threads onto that thread.
        /// </summary>
        private readonly System.Windows.Forms.Control updateDispatch = new System.Windows.Forms.Control();
        private readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer updateUiTimer = new System.Windows.Forms.Timer();
        private UpdateScheduler updates;
        /// <summary>
        /// Set before a check is queued and cleared only in the posted completion, so checks never
        /// overlap.
        /// </summary>
        private bool updateBusy;
        /// <summary>
        /// consentOpen and updateWindowOpen stay true while a modal dialog runs, because timers
        /// keep ticking inside ShowDialog's loop and would otherwise reopen prompts.
        /// </summary>
        private bool consentOpen;
        private bool updateWindowOpen;
        /// <summary>
        /// Volatile because PostUpdateUi reads it from pool threads while ExitThreadCore writes it
        /// on the UI thread.
        /// </summary>
        private volatile bool updateStopped;
        /// <summary>
        /// pendingUpdate waits for delivery, balloonUpdate is what the visible balloon refers to
        /// and is consumed on click, and manualUpdate holds the last manual check result.
        /// </summary>
        private UpdateInfo pendingUpdate, balloonUpdate, manualUpdate;
        /// <summary>
        /// manualResultPending lets a manual check that found nothing (a null result) still produce
        /// a message.
        /// </summary>
        private bool manualResultPending, updateDialogPending;

        /// <summary>
        /// Index into Options of the registered capture hotkey, or -1 when no combination could be
        /// registered.
        /// </summary>
        public int ActiveHotkey = -1;

        public event Action<Overlay> OverlayOpened;
        /// <summary>
        /// Also returns null once the overlay is disposed, even before FormClosed has cleared the
        /// field.
        /// </summary>
        public Overlay Current { get { return (ov == null || ov.IsDisposed) ? null : ov; } }

        /// <summary>
        /// The order matters: settings and language are resolved before BuildMenu so the menu is
        /// built localized, and hw exists before any hotkey is registered.
        /// </summary>
        public TrayApp()
        {
            st = Settings.Load();
            CrashHandler.Settings = st;
            L10n.Lang = L10n.Resolve(st.Lang);
            hw = new HotkeyWindow();
            // The hotkey captures at once, while tray clicks and the menu go through
            // BeginInvokeCapture's delay.
            hw.Pressed += delegate { Capture(); };
            hw.PagePressed += delegate { Dbg.Log("page hotkey pressed"); CapturePageOfActiveWindow(true); };
            BuildMenu();
            ni = new NotifyIcon();
            trayIcon = MakeTrayIcon(false);
            trayIconBusy = MakeTrayIcon(true);
            ni.Icon = trayIcon;
            ni.Text = "MixShot";
            ni.ContextMenuStrip = menu;
            // Only the left button starts a capture; the right button is left to open the context
            // menu.
            ni.MouseClick += delegate(object o, MouseEventArgs e) { if (e.Button == MouseButtons.Left) BeginInvokeCapture(); };
            ni.Visible = true;
            // Acts only when the balloon announced an update; Toast clears balloonUpdate, so
            // clicking an ordinary notice does nothing. updateDialogPending makes DeliverUpdateUi
            // open the window instead of showing another balloon.
            ni.BalloonTipClicked += delegate
            {
                if (balloonUpdate == null) return;
                pendingUpdate = balloonUpdate;
                balloonUpdate = null;
                updateDialogPending = true;
                DeliverUpdateUi();
            };
            // With announce false, success is silent at startup, but a fallback or a total failure
            // still shows a toast.
            RegisterHotkey(false);
            // Захват страницы целиком: три комбинации по очереди, минуя конфликты
            for (int i = 0; i < PageOptions.Length && ActivePageHotkey < 0; i++)
                if (hw.RegisterPage(PageOptions[i])) ActivePageHotkey = i;
            // A slot of -1 means none of the three page combinations could be registered.
            Dbg.Log("page hotkey slot=" + ActivePageHotkey);
            // Welcome is saved before help is shown, so the start topic appears on first launch
            // only. The 600 ms one-shot timer fires only once the message loop is running.
            if (st.Welcome == 0 && Environment.GetEnvironmentVariable("MIXSHOT_NOWELCOME") == null)
            {
                st.Welcome = 1; st.Save();
                Timer wt = new Timer(); wt.Interval = 600;
                wt.Tick += delegate { wt.Stop(); wt.Dispose(); ShowHelp("start"); };
                wt.Start();
            }
            if (ActivePageHotkey < 0)
                Toast(L10n.T("Не удалось назначить клавишу для захвата страницы целиком; используйте меню в трее."));
            if (st.CrashPrompt == 1 && Environment.GetEnvironmentVariable("MIXSHOT_NOUI") != "1")
            {
                // Returns the path of an unreported crash file, or null.
                string pending = CrashStore.Pending();
                if (pending != null)
                {
                    Timer promptTimer = new Timer(); promptTimer.Interval = 800;
                    promptTimer.Tick += delegate
                    {
                        promptTimer.Stop(); promptTimer.Dispose();
                        try
                        {
                            // If reading the file or opening the window throws, MarkOffered is
                            // never reached and the error is swallowed, so the report remains
                            // pending.
                            FeedbackWindow window = new FeedbackWindow(FeedbackKind.Crash, st,
                                File.ReadAllText(pending), pending);
                            window.Text = L10n.T("В прошлый раз MixShot завершился с ошибкой. Отправить отчёт?");
                            window.Show();
                            CrashStore.MarkOffered(pending);
                        }
                        catch { }
                    };
                    promptTimer.Start();
                }
            }
            // Started last so the menu, icon and hotkeys exist before any update UI can appear.
            StartUpdates();
        }

        /// <summary>
        /// The scheduler receives a fetch function, a reader for CurrentAction and a found-update
        /// callback. That callback goes through PostUpdateUi, so pendingUpdate is only written on
        /// the UI thread.
        /// </summary>
        private void StartUpdates()
        {
            // Reading Handle forces the control's window to be created on this thread; BeginInvoke
            // needs a handle and runs its delegates on the thread that created it.
            IntPtr dispatchHandle = updateDispatch.Handle; // создаём окно на UI-потоке
            updates = new UpdateScheduler(st,
                delegate(string path) { return Updates.Fetch(path); },
                delegate { return CurrentAction; },
                delegate(UpdateInfo info)
                {
                    PostUpdateUi(delegate
                    {
                        pendingUpdate = info;
                        DeliverUpdateUi();
                    });
                });
            // The first automatic check comes 60 s after start; the tick then resets the interval,
            // so later checks come every 3600 s (at 60 s, 3660 s, 7260 s, and so on).
            updateTimer.Interval = 60000;
            updateTimer.Tick += delegate
            {
                updateTimer.Interval = 3600000;
                RunUpdateCheck(false);
            };
            updateTimer.Start();
            // Each second the timer asks for consent if it is still unanswered, then lets the
            // scheduler hand over pending results, then tries delivery.
            updateUiTimer.Interval = 1000;
            updateUiTimer.Tick += delegate
            {
                // Согласие спрашиваем только в простое, без открытой справки и окна обновления
                if (st.UpdateCheck == -1 && !consentOpen &&
                    CurrentAction == "idle" && (help == null || help.IsDisposed) && !updateWindowOpen)
                {
                    // Set before ShowDialog so ticks arriving during the modal loop skip the
                    // prompt; the finally block resets it even if the dialog throws.
                    consentOpen = true;
                    try
                    {
                        using (UpdateConsentWindow consent = new UpdateConsentWindow())
                            st.UpdateCheck = consent.ShowDialog() == DialogResult.Yes ? 1 : 0;
                        st.Save();
                        // The menu is rebuilt so the update toggle shows the new value, and the
                        // hotkey checks are reapplied because the new items start unchecked.
                        BuildMenu();
                        UpdateHotkeyChecks();
                    }
                    finally { consentOpen = false; }
                }
                updates.DeliverPending();
                DeliverUpdateUi();
            };
            updateUiTimer.Start();
        }

        /// <summary>
        /// updateStopped is tested twice: before posting, and again on the UI thread, because
        /// ExitThreadCore may run between the two.
        /// </summary>
        private void PostUpdateUi(Action action)
        {
            if (updateStopped) return;
            try
            {
                // BeginInvoke throws InvalidOperationException once the control's handle is gone;
                // the catch below drops the action in that case.
                updateDispatch.BeginInvoke((Action)delegate
                {
                    if (!updateStopped) action();
                });
            }
            catch (InvalidOperationException) { } // окно уже закрыто
        }

        /// <summary>
        /// Automatic checks run only when UpdateCheck is 1, while manual checks ignore that
        /// setting; both are refused while a check is running or after shutdown.
        /// </summary>
        private void RunUpdateCheck(bool manual)
        {
            if (updateBusy || updateStopped || (!manual && st.UpdateCheck != 1)) return;
            updateBusy = true;
            // A manual check uses CheckNow and keeps its result here, while an automatic one calls
            // Tick, which reports through the callback set up in StartUpdates.
            ThreadPool.QueueUserWorkItem(delegate
            {
                UpdateInfo result = null;
                try
                {
                    if (manual) result = updates.CheckNow();
                    else updates.Tick(DateTime.UtcNow);
                }
                finally
                {
                    // Posted from the finally block so updateBusy is cleared and settings saved on
                    // the UI thread even when the check throws.
                    PostUpdateUi(delegate
                    {
                        updateBusy = false;
                        st.Save();
                        if (manual)
                        {
                            // A manual result replaces any waiting automatic update or balloon, so
                            // only the answer to the user's request is shown.
                            pendingUpdate = balloonUpdate = null;
                            updateDialogPending = false;
                            manualUpdate = result;
                            manualResultPending = true;
                        }
                        DeliverUpdateUi();
                    });
                }
            });
        }

        /// <summary>
        /// When blocked it returns without consuming anything; the state remains and the one-second
        /// timer tries again. A manual result always takes priority over pendingUpdate.
        /// </summary>
        private void DeliverUpdateUi()
        {
            if (updateStopped || consentOpen || updateWindowOpen || CurrentAction != "idle") return;
            if (manualResultPending)
            {
                // The result is taken and cleared first. A newer version opens the update window;
                // anything else, including a null result, becomes a toast from
                // UpdateWindows.ManualMessage.
                UpdateInfo info = manualUpdate;
                manualUpdate = null;
                manualResultPending = false;
                // Updates.CurrentVersion is compared as the running version here, in the balloon
                // text and in the update window.
                if (info != null && Updates.IsNewer(info.Version, Updates.CurrentVersion))
                    ShowUpdateWindow(info);
                else
                    Toast(UpdateWindows.ManualMessage(info));
                return;
            }
            if (pendingUpdate == null) return;
            UpdateInfo update = pendingUpdate;
            pendingUpdate = null;
            // A dialog requested by a balloon click opens directly. Otherwise a balloon appears
            // only when automatic checks are on and ShouldNotify accepts the version against
            // SkippedVersion; if not, the update is consumed silently.
            if (updateDialogPending)
            {
                updateDialogPending = false;
                ShowUpdateWindow(update);
            }
            else if (st.UpdateCheck == 1 && Updates.ShouldNotify(update, Updates.CurrentVersion, st.SkippedVersion))
            {
                // Remembered so the BalloonTipClicked handler can open the window for this exact
                // update.
                balloonUpdate = update;
                ni.ShowBalloonTip(6000, "MixShot", string.Format(
                    L10n.T("Доступна MixShot {0}. У вас {1}."), update.Version, Updates.CurrentVersion), ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Modal; updateWindowOpen blocks other deliveries while it is open. ApplyChoice applies
        /// the user's choice and gets a callback that opens the download page, with a toast if the
        /// process fails to start.
        /// </summary>
        private void ShowUpdateWindow(UpdateInfo info)
        {
            // Cleared so a leftover balloon click cannot reopen the same update.
            balloonUpdate = null;
            updateWindowOpen = true;
            try
            {
                using (UpdateAvailableWindow window = new UpdateAvailableWindow(info, Updates.CurrentVersion))
                {
                    window.ShowDialog();
                    UpdateWindows.ApplyChoice(st, info, window.Choice, delegate(string url)
                    {
                        try { Process.Start(url); }
                        catch { Toast(L10n.T("Не удалось открыть страницу скачивания. Откройте https://shots.example/mixshot/#download в браузере.")); }
                    });
                }
            }
            finally { updateWindowOpen = false; }
        }

        /// <summary>
        /// Every item is recreated so new texts follow the current language; callers must then call
        /// UpdateHotkeyChecks because the fresh hotkey items are unchecked.
        /// </summary>
        private void BuildMenu()
        {
            menu.Items.Clear();
            hkItems.Clear();
            ToolStripMenuItem cap = new ToolStripMenuItem(L10n.T("Сделать скриншот"));
            cap.Click += delegate { BeginInvokeCapture(); };
            menu.Items.Add(cap);
            // Страница целиком без выделения области
            ToolStripMenuItem pcap = new ToolStripMenuItem(L10n.T("Страница браузера целиком (авто)"));
            pcap.Click += delegate { CapturePageOfActiveWindow(false); };
            menu.Items.Add(pcap);
            menu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem hk = new ToolStripMenuItem(L10n.T("Горячая клавиша"));
            for (int i = 0; i < Options.Length; i++)
            {
                // The for-loop variable is shared across iterations, so each handler captures its
                // own copy of the index.
                int idx = i;
                ToolStripMenuItem mi = new ToolStripMenuItem(Options[i].Name);
                // The choice is saved first, then RegisterHotkey(true) may still fall back to
                // another combination and says which one is in use.
                mi.Click += delegate { st.HotkeyIndex = idx; st.Save(); RegisterHotkey(true); };
                hk.DropDownItems.Add(mi);
                hkItems.Add(mi);
            }
            menu.Items.Add(hk);
            autoItem = new ToolStripMenuItem(L10n.T("Запускать с Windows"));
            autoItem.Checked = GetAutostart();
            // Checked is re-read from the registry, so it shows the real state even when
            // SetAutostart failed silently.
            autoItem.Click += delegate { SetAutostart(!autoItem.Checked); autoItem.Checked = GetAutostart(); };
            menu.Items.Add(autoItem);
            ToolStripMenuItem folder = new ToolStripMenuItem(L10n.T("Открыть папку скриншотов"));
            folder.Click += delegate
            {
                // The folder is created first so Explorer opens an existing path, and the path is
                // quoted so spaces survive as one argument.
                try { Directory.CreateDirectory(st.SaveDir); Process.Start("explorer.exe", "\"" + st.SaveDir + "\""); }
                catch { }
            };
            menu.Items.Add(folder);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(BuildLanguageMenu(st, SetLanguage));
            // This local variable shadows the help window field inside this method.
            ToolStripMenuItem help = new ToolStripMenuItem(L10n.T("Справка (F1 при выделении)"));
            help.Click += delegate { ShowHelp(null); };
            menu.Items.Add(help);
            ToolStripMenuItem about = new ToolStripMenuItem(L10n.T("О программе"));
            about.Click += delegate { ShowHelp("about"); };
            menu.Items.Add(about);
            menu.Items.Add(BuildFeedbackMenu(st));
            menu.Items.Add(BuildUpdateToggle(st));
            menu.Items.Add(BuildUpdateNow(delegate { RunUpdateCheck(true); }));
            ToolStripMenuItem ex = new ToolStripMenuItem(L10n.T("Выход"));
            ex.Click += delegate { ExitThread(); };
            menu.Items.Add(ex);
        }

        /// <summary>
        /// Static so other windows can reuse it. "auto" is put first and the language codes follow;
        /// the item whose code equals st.Lang is checked, and a click passes that code to choose.
        /// </summary>
        internal static ToolStripMenuItem BuildLanguageMenu(Settings st, Action<string> choose)
        {
            ToolStripMenuItem language = new ToolStripMenuItem(L10n.T("Язык / Language"));
            string[] codes = new string[L10n.Languages.Length + 1];
            codes[0] = "auto";
            Array.Copy(L10n.Languages, 0, codes, 1, L10n.Languages.Length);
            foreach (string code in codes)
            {
                ToolStripMenuItem item = new ToolStripMenuItem(
                    code == "auto" ? "Авто / Auto" : L10n.NativeName(code));
                item.Checked = st.Lang == code;
                // Each foreach iteration has its own code variable, so each item passes its own
                // language.
                item.Click += delegate { choose(code); };
                language.DropDownItems.Add(item);
            }
            return language;
        }

        /// <summary>
        /// Saves and applies the code, rebuilds the menu, reapplies the hotkey checks and relabels
        /// an open help window.
        /// </summary>
        public void SetLanguage(string code)
        {
            st.Lang = code; st.Save();
            L10n.Lang = L10n.Resolve(code);
            BuildMenu();
            UpdateHotkeyChecks();
            if (help != null && !help.IsDisposed) help.RefreshLanguage();
        }

        // Для тестов: настройки не сохраняются
        public void DisablePersistForTests() { st.Persist = false; }

        internal static ToolStripMenuItem BuildFeedbackMenu(Settings settings)
        {
            ToolStripMenuItem feedback = new ToolStripMenuItem(L10n.T("Обратная связь"));
            ToolStripMenuItem bug = new ToolStripMenuItem(L10n.T("Сообщить об ошибке…"));
            // Each click opens a new modeless window; an open one is not reused.
            bug.Click += delegate { new FeedbackWindow(FeedbackKind.Bug, settings, null, null).Show(); };
            ToolStripMenuItem idea = new ToolStripMenuItem(L10n.T("Предложить идею…"));
            idea.Click += delegate { new FeedbackWindow(FeedbackKind.Idea, settings, null, null).Show(); };
            feedback.DropDownItems.Add(bug);
            feedback.DropDownItems.Add(idea);
            return feedback;
        }

        internal static ToolStripMenuItem BuildUpdateToggle(Settings settings)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(L10n.T("Проверять обновления"));
            item.Checked = settings.UpdateCheck == 1;
            item.Click += delegate
            {
                // Switches between 1 and 0; from the unanswered -1 a click gives 1, because -1 is
                // not 1, which also stops the consent prompt.
                settings.UpdateCheck = settings.UpdateCheck == 1 ? 0 : 1;
                item.Checked = settings.UpdateCheck == 1;
                settings.Save();
            };
            return item;
        }

        internal static ToolStripMenuItem BuildUpdateNow(Action check)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(L10n.T("Проверить обновления сейчас"));
            item.Click += delegate { check(); };
            return item;
        }

        /// <summary>
        /// Returns only the top-level item texts, leaving out separators; submenu entries are not
        /// included.
        /// </summary>
        public string[] MenuTexts()
        {
            List<string> texts = new List<string>();
            foreach (ToolStripItem item in menu.Items)
                if (!(item is ToolStripSeparator)) texts.Add(item.Text);
            return texts.ToArray();
        }

        private void UpdateHotkeyChecks()
        {
            for (int i = 0; i < hkItems.Count; i++) hkItems[i].Checked = (i == ActiveHotkey);
        }
        /// <summary>
        /// wParam carries the hotkey id that HotkeyWindow matches to raise Pressed.
        /// </summary>
        public void PostHotkeyMessage()
        {
            // WM_HOTKEY в окно (для тестов)
            PostMessage(hw.Handle, HotkeyWindow.WM_HOTKEY, (IntPtr)HotkeyWindow.Id, IntPtr.Zero);
        }

        /// <summary>
        /// Raised on the UI thread with the stitched page image, before the viewer opens.
        /// </summary>
        public event Action<Bitmap> ScrollFinished;
        private HelpWindow help;
        /// <summary>
        /// Set when a page capture starts and cleared in its posted completion; while it is true,
        /// Capture and CapturePageOfActiveWindow return at once.
        /// </summary>
        private bool scrolling; // идёт захват страницы

        /// <summary>
        /// The overlay's selection is used as given, after a 900 ms delay, with no wait for keys
        /// and no target window, so the z-order check is skipped.
        /// </summary>
        private void StartScroll(Rectangle r) { RunScrollJob(delegate { return r; }, 900, false, IntPtr.Zero); }

        public void PostPageHotkeyMessage() { PostMessage(hw.Handle, HotkeyWindow.WM_HOTKEY, (IntPtr)HotkeyWindow.PageId, IntPtr.Zero); }

        /// <summary>
        /// Refused while a page capture runs or an overlay is open. The hotkey passes true and uses
        /// the foreground window; the menu passes false, so the chosen window is raised first.
        /// </summary>
        public void CapturePageOfActiveWindow(bool foregroundOnly)
        {
            if (scrolling || Current != null) return;
            IntPtr target = PageRegion.FindTargetWindow(foregroundOnly);
            Dbg.Log("page capture requested, foregroundOnly=" + foregroundOnly + " target=" + target);
            // Окно, найденное не среди переднего плана, сначала поднимаем.
            if (!foregroundOnly) PageRegion.BringToFront(target);
            RunScrollJob(delegate
            {
                string m = ""; Rectangle region = Rectangle.Empty;
                // Up to 14 tries, 500 ms apart. The loop stops on a region that is not blank and
                // not found by the heuristic, or on a non-blank heuristic region from the fourth
                // try on; for example, heuristic results on tries 0 to 2 are retried, and the one
                // on try 3 is accepted.
                for (int attempt = 0; attempt < 14; attempt++)
                {
                    region = PageRegion.Find(target, out m);
                    bool blankCandidate = !region.IsEmpty && ScrollCapture.IsRegionBlank(region);
                    Dbg.Log("region attempt " + attempt + ": " + region + " via " + m + (blankCandidate ? " (blank)" : ""));
                    // Пустую область и эвристику на первых попытках повторяем после паузы
                    if (!blankCandidate && (m != "heuristic" || attempt >= 3)) break;
                    Thread.Sleep(500);
                }
                // Written on the worker thread and left readable afterwards.
                LastRegionMethod = m;
                Dbg.Log("target=" + target + " region=" + region + " via " + m);
                return region;
            }, 150, true, target);
        }
        public string LastRegionMethod = "";

        /// <summary>
        /// Draws the base 32-pixel icon; the busy variant adds a red dot with a white border in the
        /// lower right.
        /// </summary>
        private static Icon MakeTrayIcon(bool busy)
        {
            using (Bitmap bmp = IconFactory.Make(32))
            {
                if (busy)
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(230, 40, 40)))
                            g.FillEllipse(b, 17, 17, 14, 14);
                        using (Pen border = new Pen(Color.White, 2f))
                            g.DrawEllipse(border, 17, 17, 14, 14);
                    }
                }
                return Icon.FromHandle(bmp.GetHicon());
            }
        }

        // Нажаты ли Ctrl, Shift, Alt или кнопки мыши: ждём их отпускания перед захватом.
        private static bool InputHeld()
        {
            // The six states are ORed, so the result's high bit is set if any one of the keys or
            // buttons is down.
            return ((GetAsyncKeyState(Native.VK_CONTROL) | GetAsyncKeyState(Native.VK_SHIFT) | GetAsyncKeyState(Native.VK_MENU) |
                     GetAsyncKeyState(0x01) | GetAsyncKeyState(0x02) | GetAsyncKeyState(0x04)) & 0x8000) != 0;
        }

        /// <summary>
        /// Must run on the UI thread: it sets the busy icon and captures that thread's
        /// SynchronizationContext, so the worker can post its completion back there.
        /// </summary>
        private void RunScrollJob(Func<Rectangle> getRegion, int delayMs, bool waitForKeysUp, IntPtr target)
        {
            scrolling = true;
            CurrentAction = "page";
            ni.Icon = trayIconBusy;
            ni.Text = L10n.T("MixShot: снимаю страницу… Esc — прервать");
            SynchronizationContext ctx = SynchronizationContext.Current;
            Thread w = new Thread(new ThreadStart(delegate
            {
                Bitmap res = null; string err = null; bool noRegion = false; bool covered = false; bool noScroll = false; bool blank = false;
                try
                {
                    if (waitForKeysUp)
                        for (int i = 0; i < 200 && InputHeld(); i++) Thread.Sleep(50);
                    Thread.Sleep(delayMs);
                    Rectangle rr = getRegion();
                    if (rr.IsEmpty)
                    {
                        noRegion = true;
                    }
                    else
                    {
                        // Example: a region at (100, 50) of size 800×600 gives a centre of (500,
                        // 350).
                        Point centre = new Point(rr.X + rr.Width / 2, rr.Y + rr.Height / 2);
                        // With a target window, it is raised up to three times, 350 ms apart,
                        // until it is topmost at the centre; if it is still covered afterwards,
                        // the capture is skipped.
                        if (target != IntPtr.Zero)
                        {
                            // Поднимаем окно до трёх раз с паузой 350 мс
                            for (int attempt = 0; attempt < 3 && !PageRegion.IsTopAt(target, centre); attempt++)
                            {
                                PageRegion.BringToFront(target);
                                Thread.Sleep(350);
                            }
                            covered = !PageRegion.IsTopAt(target, centre);
                            Dbg.Log("browser on top at region centre: " + !covered);
                        }
                        if (!covered)
                        {
                            // ScrollCapture polls this predicate, which is true while Esc is held,
                            // to abort the capture.
                            res = ScrollCapture.Capture(rr, delegate { return (GetAsyncKeyState(0x1B) & 0x8000) != 0; });
                            // A capture with zero scroll steps that is no taller than the region
                            // counts as not scrolled; FirstFrameBlank then decides which warning
                            // applies.
                            noScroll = res != null && ScrollCapture.Steps == 0 && res.Height <= rr.Height;
                            blank = ScrollCapture.FirstFrameBlank;
                            Dbg.Log("scroll capture finished: " + (res == null ? "no image" : (res.Width + "x" + res.Height)) + " steps=" + ScrollCapture.Steps);
                        }
                    }
                }
                catch (Exception ex) { err = ex.Message; CrashHandler.Handle(ex, false, null); }
                // Runs whether the worker succeeded or threw, so the busy state is always restored
                // on the UI thread.
                ctx.Post(delegate
                {
                    scrolling = false;
                    CurrentAction = "idle";
                    ni.Icon = trayIcon;
                    ni.Text = "MixShot";
                    // Without an image the message is chosen in this order: covered window, no
                    // region, error text, and otherwise an abort.
                    if (res == null)
                        Toast(covered
                            ? L10n.T("Окно браузера перекрыто другим окном. Поднимите браузер на передний план и повторите.")
                            : (noRegion
                            ? L10n.T("Не нашёл окно браузера со страницей. Откройте страницу и повторите.")
                            : (err != null ? L10n.T("Ошибка захвата: ") + err : L10n.T("Захват страницы прерван."))));
                    else
                    {
                        if (ScrollFinished != null) ScrollFinished(res);
                        string warn = null;
                        if (noScroll)
                            warn = blank
                                ? L10n.T("Область страницы пустая: браузер, похоже, не отрисовал страницу (окно скрыто, свёрнуто или перекрыто). Откройте страницу и повторите.")
                                : L10n.T("Страница не прокручивалась: она помещается на экран, закрыта всплывающим окном (город, cookies, реклама) или перекрыта другим окном. Закройте всплывающее окно и повторите.");
                        ResultViewer v = new ResultViewer(res, st, Toast, warn);
                        // The editor state lasts until the viewer closes and holds back update
                        // prompts meanwhile.
                        CurrentAction = "editor";
                        v.FormClosed += delegate { CurrentAction = "idle"; };
                        v.Show(); v.Activate(); Native.ForceForeground(v.Handle);
                        if (warn != null) Toast(warn);
                    }
                }, null);
            }));
            w.IsBackground = true; w.Start();
        }

        /// <summary>
        /// A single help window is reused. The hotkey names are fixed when it is created, with
        /// fallback names when nothing is registered, so later changes are not shown until a new
        /// window is made.
        /// </summary>
        public void ShowHelp(string topicId)
        {
            if (help == null || help.IsDisposed)
            {
                string pageKey = ActivePageHotkey >= 0 ? PageOptions[ActivePageHotkey].Name : "Ctrl+Shift+PrintScreen";
                help = new HelpWindow(ActiveHotkey >= 0 ? Options[ActiveHotkey].Name : "PrintScreen", pageKey);
                help.Show();
            }
            if (topicId != null) help.ShowTopic(topicId);
            if (help.WindowState == FormWindowState.Minimized) help.WindowState = FormWindowState.Normal;
            help.Activate();
            Native.ForceForeground(help.Handle);
        }

        /// <summary>
        /// Changes the index in memory and re-registers the hotkey without saving settings.
        /// </summary>
        public void UseHotkey(int i)
        {
            st.HotkeyIndex = i;
            RegisterHotkey(false);
        }

        // Небольшая задержка перед захватом
        private void BeginInvokeCapture()
        {
            // A one-shot timer that stops and disposes itself on its first tick, 250 ms later.
            Timer t = new Timer(); t.Interval = 250;
            t.Tick += delegate { t.Stop(); t.Dispose(); Capture(); };
            t.Start();
        }

        /// <summary>
        /// Tries the preferred index first, then the rest in wrap-around order; with four options
        /// and HotkeyIndex 2 the order is 2, 3, 0, 1. Success at an offset above 0 names both the
        /// busy and the used combination.
        /// </summary>
        public void RegisterHotkey(bool announce)
        {
            ActiveHotkey = -1;
            for (int off = 0; off < Options.Length; off++)
            {
                int i = (st.HotkeyIndex + off) % Options.Length;
                if (hw.Register(Options[i]))
                {
                    ActiveHotkey = i;
                    if (off > 0) { Toast(L10n.T("Сочетание ") + Options[st.HotkeyIndex].Name + L10n.T(" занято системой. Используется ") + Options[i].Name + "."); break; }
                    if (announce) { Toast(L10n.T("Горячая клавиша: ") + Options[i].Name); break; }
                    break;
                }
            }
            if (ActiveHotkey < 0) Toast(L10n.T("Не удалось назначить горячую клавишу. Используйте значок в трее."));
            UpdateHotkeyChecks();
        }

        /// <summary>
        /// Clears balloonUpdate so a click on this notice is not treated as an update click; errors
        /// from ShowBalloonTip are ignored.
        /// </summary>
        private void Toast(string text)
        {
            // Старая подсказка не должна открыть обновление после её закрытия
            balloonUpdate = null;
            try { ni.ShowBalloonTip(2500, "MixShot", text, ToolTipIcon.Info); }
            catch { }
        }

        // === захват ===
        public Overlay Capture()
        {
            // A second request returns the open overlay instead of making a new one; during a page
            // capture it returns null.
            if (Current != null) return Current;
            if (scrolling) return null;
            CurrentAction = "capture";
            // The virtual screen spans all monitors, and its origin can be negative, so it is
            // passed to both CopyScreen and the overlay.
            Rectangle vs = SystemInformation.VirtualScreen;
            Bitmap shot = new Bitmap(vs.Width, vs.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(shot)) Native.CopyScreen(g, vs);
            ov = new Overlay(shot, vs, st);
            ov.Notify += Toast;
            ov.HelpRequested += delegate
            {
                // Help opens after a 150 ms one-shot delay rather than inside the overlay's event.
                Timer ht = new Timer(); ht.Interval = 150;
                ht.Tick += delegate { ht.Stop(); ht.Dispose(); ShowHelp(null); };
                ht.Start();
            };
            ov.ScrollRequested += StartScroll;
            // If closing follows a scroll request, CurrentAction stays "page" until the job
            // finishes.
            ov.FormClosed += delegate { ov = null; if (!scrolling) CurrentAction = "idle"; };
            ov.Show();
            if (OverlayOpened != null) OverlayOpened(ov);
            return ov;
        }

        // === автозагрузка ===
        private static bool GetAutostart()
        {
            try
            {
                // Autostart counts as on when a MixShot value exists under the current user's Run
                // key; any error reads as off.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    return k != null && k.GetValue("MixShot") != null;
            }
            catch { return false; }
        }
        /// <summary>
        /// Writes the quoted executable path; DeleteValue with false does not throw when the value
        /// is absent, and other errors are ignored.
        /// </summary>
        private static void SetAutostart(bool on)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (k == null) return;
                    if (on) k.SetValue("MixShot", "\"" + Application.ExecutablePath + "\"");
                    else k.DeleteValue("MixShot", false);
                }
            }
            catch { }
        }

        /// <summary>
        /// updateStopped is set first so posts already queued do nothing. The icon is hidden before
        /// disposal so it leaves the tray, then both icon handles are destroyed.
        /// </summary>
        protected override void ExitThreadCore()
        {
            updateStopped = true;
            updateTimer.Stop(); updateTimer.Dispose();
            updateUiTimer.Stop(); updateUiTimer.Dispose();
            updateDispatch.Dispose();
            ni.Visible = false; ni.Dispose(); hw.Dispose();
            if (trayIcon != null) Native.DestroyIcon(trayIcon.Handle);
            if (trayIconBusy != null) Native.DestroyIcon(trayIconBusy.Handle);
            base.ExitThreadCore();
        }

        /// <summary>
        /// The order matters: HotkeyIndex, hkItems and the fallback order in RegisterHotkey all use
        /// these indices.
        /// </summary>
        public static readonly HotkeyOption[] Options = new HotkeyOption[] {
            new HotkeyOption("PrintScreen", 0, Native.VK_SNAPSHOT),
            new HotkeyOption("Ctrl+PrintScreen", Native.MOD_CONTROL, Native.VK_SNAPSHOT),
            new HotkeyOption("Ctrl+Alt+A", Native.MOD_CONTROL | Native.MOD_ALT, (uint)Keys.A),
            new HotkeyOption("Ctrl+Shift+X", Native.MOD_CONTROL | Native.MOD_SHIFT, (uint)Keys.X) };
        // Захват страницы целиком. Ctrl+Shift+PrintScreen основное, за ним две запасные комбинации.
        public static readonly HotkeyOption[] PageOptions = new HotkeyOption[] {
            new HotkeyOption("Ctrl+Shift+PrintScreen", Native.MOD_CONTROL | Native.MOD_SHIFT, Native.VK_SNAPSHOT),
            new HotkeyOption("Ctrl+Alt+P", Native.MOD_CONTROL | Native.MOD_ALT, (uint)Keys.P),
            new HotkeyOption("Ctrl+Shift+F9", Native.MOD_CONTROL | Native.MOD_SHIFT, (uint)Keys.F9) };
        /// <summary>
        /// Index into PageOptions of the registered page hotkey, or -1 when none of them could be
        /// registered.
        /// </summary>
        public int ActivePageHotkey = -1;
    }
}
