using System.Windows.Forms;

namespace MixShot
{
    // A newer release: Download, Later or Skip this version. Closing the window means Later.
    internal sealed class UpdateAvailableWindow : Form
    {
        public UpdateChoice Choice = UpdateChoice.Later;

        public UpdateAvailableWindow(UpdateInfo info, string current)
        {
            Button download = Choose(L10n.T("Скачать"), UpdateChoice.Download);
            Button later = Choose(L10n.T("Позже"), UpdateChoice.Later);
            UpdateWindows.Layout(this, L10n.T("MixShot — доступна новая версия"),
                string.Format(L10n.T("Доступна MixShot {0}. У вас {1}."), info.Version, current) + "\r\n\r\n"
                + L10n.T("«Скачать» откроет страницу загрузки в браузере."),
                download, later, Choose(L10n.T("Пропустить эту версию"), UpdateChoice.Skip));
            AcceptButton = download;
            CancelButton = later;
            ActiveControl = download;
        }

        private Button Choose(string text, UpdateChoice choice)
        {
            Button b = new Button { Text = text, DialogResult = DialogResult.OK };
            b.Click += delegate { Choice = choice; };
            return b;
        }
    }
}
