using System;
using System.Drawing;
using System.Windows.Forms;

namespace MixShot
{
    // What the update dialogs share: their strings, the manual check's message, the chosen
    // button's effect and the dialog layout.
    internal static class UpdateWindows
    {
        /// <summary>
        /// Each entry is passed to L10n.T, so this list must change with every update string the
        /// windows, menu, balloons and ManualMessage show.
        /// </summary>
        public static readonly string[] Keys = new string[] {
            "Проверять обновления", "Проверить обновления сейчас",
            "MixShot — обновления", "Проверять обновления MixShot раз в сутки?",
            "MixShot узнаёт только номер последней версии на shots.example; снимки и другие данные не отправляются. Изменить выбор можно в меню значка: «Проверять обновления».",
            "Да", "Нет",
            "MixShot — доступна новая версия", "Доступна MixShot {0}. У вас {1}.",
            "«Скачать» откроет страницу загрузки в браузере.",
            "Скачать", "Позже", "Пропустить эту версию",
            "Не удалось проверить обновления. Проверьте подключение к интернету.",
            "У вас последняя версия MixShot ({0}).",
            "Не удалось открыть страницу скачивания. Откройте https://shots.example/mixshot/#download в браузере." };

        // The answer to "Check for updates now" when no update window opens.
        public static string ManualMessage(UpdateInfo info)
        {
            if (info == null) return L10n.T("Не удалось проверить обновления. Проверьте подключение к интернету.");
            return Updates.IsNewer(info.Version, Updates.CurrentVersion)
                ? string.Format(L10n.T("Доступна MixShot {0}. У вас {1}."), info.Version, Updates.CurrentVersion)
                : string.Format(L10n.T("У вас последняя версия MixShot ({0})."), Updates.CurrentVersion);
        }

        // Download opens the (rechecked) page, Skip remembers the release, Later does nothing.
        public static void ApplyChoice(Settings st, UpdateInfo info, UpdateChoice choice, Action<string> open)
        {
            if (choice == UpdateChoice.Download) open(Updates.SafeUrl(info.Url));
            else if (choice == UpdateChoice.Skip)
            {
                st.SkippedVersion = info.Version.ToString();
                st.Save();
            }
        }

        // A fixed dialog: the message over a row of buttons, each of which closes it.
        internal static void Layout(Form form, string title, string text, params Button[] buttons)
        {
            form.Text = title;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.Font = new Font("Segoe UI", 9f);
            form.ClientSize = new Size(500, 170);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false; form.MinimizeBox = false;
            // Opened from the tray, it would otherwise hide behind the active window.
            form.TopMost = true;
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 2 };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill }, 0, 0);
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right, WrapContents = false };
            foreach (Button b in buttons)
            {
                b.AutoSize = true;
                b.Padding = new Padding(6, 2, 6, 2);
                row.Controls.Add(b);
            }
            panel.Controls.Add(row, 0, 1);
            form.Controls.Add(panel);
        }
    }
}
