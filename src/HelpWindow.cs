/*
 * Shows a help viewer with a searchable topic list on the left and the selected topic rendered as
 * styled rich text on the right. Typing in the search box re-runs the filter, which rebuilds the
 * visible list and selects its first entry; that selection change triggers the rendering of the
 * topic. The list entries and the parallel "shown" list must stay index-aligned, because each
 * selected index is looked up in "shown". The fonts and the icon handle are created once and
 * released only when the window is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace MixShot {
    // Окно справки: слева список разделов с поиском, справа отрисованный
    // текст раздела.
    internal sealed class HelpWindow : Form {
        /// <summary>
        /// Kept as the same list object for the window's lifetime and refilled in place on a
        /// language change.
        /// </summary>
        private readonly List<HelpTopic> topics;
        private readonly string hotkey;
        private readonly string pageHotkey;
        private readonly ListBox list = new ListBox();
        private readonly RichTextBox view = new RichTextBox();
        private readonly TextBox search = new TextBox();
        /// <summary>
        /// Topics matching the current search, in list order, so that shown[i] is the topic behind
        /// list.Items[i].
        /// </summary>
        private readonly List<HelpTopic> shown = new List<HelpTopic>();
        private readonly Label hint = new Label();
        private readonly LinkLabel web = new LinkLabel();
        // The view draws with the fonts it was given for as long as it lives, so the topic fonts
        // and the spacer fonts (one per gap size) are made once and released with the window.
        private readonly Font hTitle = new Font("Segoe UI", 20f, FontStyle.Bold, GraphicsUnit.Pixel);
        private readonly Font hSec = new Font("Segoe UI", 15f, FontStyle.Bold, GraphicsUnit.Pixel);
        private readonly Font body = new Font("Segoe UI", 14f, FontStyle.Regular, GraphicsUnit.Pixel);
        private readonly Font bold = new Font("Segoe UI", 14f, FontStyle.Bold, GraphicsUnit.Pixel);
        /// <summary>
        /// Cache of gap fonts keyed by pixel size, so each gap size is created only once however
        /// many topics are rendered.
        /// </summary>
        private readonly Dictionary<int, Font> spacers = new Dictionary<int, Font>();

        public HelpWindow(string hotkey, string pageHotkey) {
            this.hotkey = hotkey;
            this.pageHotkey = pageHotkey;
            topics = HelpContent.Topics(L10n.Lang, hotkey, pageHotkey);
            Text = L10n.T("MixShot — справка");
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(960, 680);
            MinimumSize = new Size(640, 420);
            Font = new Font("Segoe UI", 9.5f);
            KeyPreview = true;
            // GetHicon makes a native handle that the icon does not own; Dispose destroys it
            // through the Icon kept on the form.
            using (Bitmap bmp = IconFactory.Make(32))
                Icon = Icon.FromHandle(bmp.GetHicon());

            var left = new Panel { Dock = DockStyle.Left, Width = 230, Padding = new Padding(8) };
            search.Dock = DockStyle.Top;
            search.TextChanged += delegate { Filter(); };
            hint.Text = L10n.T("Поиск по справке");
            hint.Dock = DockStyle.Top;
            hint.Height = 20;
            hint.ForeColor = SystemColors.GrayText;
            list.Dock = DockStyle.Fill;
            list.BorderStyle = BorderStyle.None;
            list.IntegralHeight = false;
            list.ItemHeight = 28;
            list.DrawMode = DrawMode.OwnerDrawFixed;
            list.DrawItem += DrawTopic;
            list.SelectedIndexChanged += delegate { ShowSelected(); };
            web.Text = L10n.T("Открыть версию для браузера");
            web.Dock = DockStyle.Bottom;
            web.Height = 28;
            web.TextAlign = ContentAlignment.MiddleLeft;
            web.LinkClicked += delegate { OpenInBrowser(); };
            // Docked controls added later are laid out first, so search takes the top edge, hint
            // sits below it, web takes the bottom, and list fills what remains.
            left.Controls.Add(list);
            left.Controls.Add(web);
            left.Controls.Add(hint);
            left.Controls.Add(search);

            view.Dock = DockStyle.Fill;
            view.ReadOnly = true;
            view.BorderStyle = BorderStyle.None;
            view.BackColor = Color.White;
            view.Margin = new Padding(0);
            view.Padding = new Padding(16);
            view.DetectUrls = true;

            // Added before left so that left claims its 230 px strip first and view fills the
            // rest.
            Controls.Add(view);
            Controls.Add(left);
            // Fills the list with every topic (the search is still empty) and selects the first
            // one, which renders it.
            Filter();
        }

        // Смена языка без закрытия окна: перекладываем темы и перерисовываем
        // заголовки/подсказки на новом языке (поиск сбрасываем — на новом языке
        // прежний запрос, скорее всего, не сработает).
        public void RefreshLanguage() {
            // The selected topic is remembered by Id rather than by index, because the reload
            // below replaces the topic objects and can change their order.
            string sel = list.SelectedIndex >= 0 && list.SelectedIndex < shown.Count
                ? shown[list.SelectedIndex].Id : null;
            topics.Clear();
            topics.AddRange(HelpContent.Topics(L10n.Lang, hotkey, pageHotkey));
            Text = L10n.T("MixShot — справка");
            hint.Text = L10n.T("Поиск по справке");
            web.Text = L10n.T("Открыть версию для браузера");
            // Clearing the search and filtering again brings "shown" up to date with the new
            // topics; if sel is null or no longer exists, the first topic stays selected.
            ShowTopic(sel);
        }

        public void ShowTopic(string id) {
            // Changing the text fires TextChanged and a filter run of its own; the explicit Filter
            // covers the case where the text was already empty.
            search.Text = "";
            Filter();
            for (int i = 0; i < shown.Count; i++)
                if (shown[i].Id == id) { list.SelectedIndex = i; return; }
        }

        /// <summary>
        /// Case-insensitive substring match against both title and body. For example, the query "
        /// Save " becomes "save" and keeps any topic whose title or body contains it.
        /// </summary>
        private void Filter() {
            string q = search.Text.Trim().ToLowerInvariant();
            shown.Clear();
            list.Items.Clear();
            foreach (HelpTopic t in topics) {
                if (q.Length == 0 || t.Title.ToLowerInvariant().Contains(q)
                    || t.Body.ToLowerInvariant().Contains(q)) {
                    shown.Add(t);
                    list.Items.Add(t.Title);
                }
            }
            // Clearing the items leaves nothing selected, so setting index 0 registers as a
            // selection change and the first match is rendered.
            if (list.Items.Count > 0) list.SelectedIndex = 0;
            else view.Text = L10n.T("Ничего не найдено.");
        }

        private void DrawTopic(object sender, DrawItemEventArgs e) {
            // A negative index is passed when there are no items to draw.
            if (e.Index < 0) return;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            using (var b = new SolidBrush(sel ? Color.FromArgb(61, 139, 253) : SystemColors.Window))
                e.Graphics.FillRectangle(b, e.Bounds);
            TextRenderer.DrawText(e.Graphics, list.Items[e.Index].ToString(), Font,
                new Rectangle(e.Bounds.X + 10, e.Bounds.Y, e.Bounds.Width - 10, e.Bounds.Height),
                sel ? Color.White : SystemColors.WindowText,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        private void ShowSelected() {
            // Guards against the moment during Filter when the items have been cleared, or when
            // the list and "shown" are out of step.
            if (list.SelectedIndex < 0 || list.SelectedIndex >= shown.Count) return;
            Render(shown[list.SelectedIndex]);
        }

        // Добавляет абзац с заданным шрифтом/цветом в конец области текста.
        private void Append(string text, Font f, Color c, int indent, int spaceAfter) {
            view.SelectionStart = view.TextLength;
            view.SelectionLength = 0;
            view.SelectionFont = f;
            view.SelectionColor = c;
            view.SelectionIndent = indent;
            view.SelectionHangingIndent = 0;
            view.AppendText(text + "\n");
            // The gap is an extra empty line whose font is spaceAfter pixels high, so it adds
            // roughly that much vertical space after the paragraph.
            if (spaceAfter > 0) {
                view.SelectionStart = view.TextLength;
                view.SelectionLength = 0;
                Font gap;
                if (!spacers.TryGetValue(spaceAfter, out gap))
                    spacers[spaceAfter] = gap = new Font("Segoe UI", spaceAfter, FontStyle.Regular, GraphicsUnit.Pixel);
                view.SelectionFont = gap;
                view.AppendText("\n");
            }
        }

        private void Render(HelpTopic t) {
            view.Clear();
            var ink = Color.FromArgb(28, 34, 48);
            var muted = Color.FromArgb(91, 100, 117);

            // Body lines are interpreted by prefix: "| " table rows, "## " section headings, "- "
            // bullets, and anything else, including empty lines, as a plain paragraph.
            Append(t.Title, hTitle, ink, 12, 8);

            // Marks the first row of each run of consecutive table rows; any non-table line resets
            // it, so the next table again gets a header row in the muted section font.
            bool firstRow = true;
            foreach (string line in t.Body.Split('\n')) {
                if (line.StartsWith("| ")) {
                    // For "| Key | Action |", trimming gives " Key | Action ", so left is "Key"
                    // and right is "Action"; any columns after the second are dropped.
                    string cell = line.Trim().Trim('|');
                    string[] parts = cell.Split('|');
                    // Setting the tab stop and the hanging indent both to 250 lines up the second
                    // column, including its wrapped lines, at the same offset.
                    view.SelectionTabs = new int[] { 250 };
                    string left = parts[0].Trim();
                    string right = parts.Length > 1 ? parts[1].Trim() : "";
                    view.SelectionStart = view.TextLength;
                    view.SelectionLength = 0;
                    view.SelectionIndent = 12;
                    view.SelectionHangingIndent = 250;
                    view.SelectionFont = firstRow ? hSec : bold;
                    view.SelectionColor = firstRow ? muted : ink;
                    view.AppendText(left + "\t");
                    view.SelectionStart = view.TextLength;
                    view.SelectionLength = 0;
                    view.SelectionFont = firstRow ? hSec : body;
                    view.SelectionColor = firstRow ? muted : ink;
                    view.AppendText(right + "\n");
                    firstRow = false;
                } else {
                    firstRow = true;
                    // Removes the table tab stops so that they do not carry over into the
                    // paragraphs that follow.
                    view.SelectionTabs = null;
                    if (line.StartsWith("## ")) {
                        Append(line.Substring(3), hSec, ink, 12, 4);
                    } else if (line.StartsWith("- ")) {
                        view.SelectionStart = view.TextLength;
                        view.SelectionLength = 0;
                        view.SelectionFont = body;
                        view.SelectionColor = ink;
                        view.SelectionIndent = 32;
                        view.SelectionHangingIndent = 14;
                        view.AppendText("•  " + line.Substring(2) + "\n");
                    } else {
                        Append(line, body, ink, 12, 6);
                    }
                }
            }
            // Moves the caret back to the start so that each topic opens scrolled to the top.
            view.SelectionStart = 0;
            view.SelectionLength = 0;
            view.ScrollToCaret();
        }

        // URL полной версии мануала: общий корень + папка языка + #id того же
        // раздела, что открыт локально.
        public static string OnlineHelpUrl(string lang, string topicId) {
            // Only "uk" and "en" get a language folder; any other value, including null, uses the
            // common root. An empty topicId omits the fragment, so ("en", "x") gives the root +
            // "en/help/#x".
            string sub = lang == "uk" ? "uk/" : lang == "en" ? "en/" : "";
            return "https://shots.example/mixshot/" + sub + "help/"
                + (string.IsNullOrEmpty(topicId) ? "" : "#" + topicId);
        }

        private void OpenInBrowser() {
            try {
                string id = list.SelectedIndex >= 0 && list.SelectedIndex < shown.Count
                    ? shown[list.SelectedIndex].Id : "";
                // With no selection an empty id is passed, which opens the help start page; any
                // failure to launch is swallowed without a message.
                Process.Start(OnlineHelpUrl(L10n.Lang, id));
            } catch { }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys k) {
            // Escape closes the window and Ctrl+F jumps to the search box; both are handled here,
            // so the focused control never receives them.
            if (k == Keys.Escape) { Close(); return true; }
            if (k == (Keys.F | Keys.Control)) { search.Focus(); return true; }
            return base.ProcessCmdKey(ref msg, k);
        }

        protected override void Dispose(bool disposing) {
            // Icon.FromHandle does not own the handle that GetHicon made; it and the fonts are
            // released after the window and its controls are gone.
            Font own = Font;
            Icon icon = Icon;
            base.Dispose(disposing);
            // Native handles and fonts are released only on an explicit dispose, not from the
            // finalizer path.
            if (!disposing) return;
            Native.DestroyIcon(icon.Handle);
            foreach (Font f in spacers.Values) f.Dispose();
            foreach (Font f in new[] { own, hTitle, hSec, body, bold }) f.Dispose();
        }
    }
}
