using System.Windows.Forms;

namespace MixShot
{
    // Asked once: may MixShot check for updates daily? Yes is preselected; No, Esc or closing
    // the window answer no.
    internal sealed class UpdateConsentWindow : Form
    {
        public UpdateConsentWindow()
        {
            Button yes = new Button { Text = L10n.T("Да"), DialogResult = DialogResult.Yes };
            Button no = new Button { Text = L10n.T("Нет"), DialogResult = DialogResult.No };
            UpdateWindows.Layout(this, L10n.T("MixShot — обновления"),
                L10n.T("Проверять обновления MixShot раз в сутки?") + "\r\n\r\n"
                + L10n.T("MixShot узнаёт только номер последней версии на shots.example; снимки и другие данные не отправляются. Изменить выбор можно в меню значка: «Проверять обновления»."),
                yes, no);
            AcceptButton = yes;
            CancelButton = no;
            ActiveControl = yes;
        }
    }
}
