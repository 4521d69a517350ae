/*
 * Shows a save dialog and writes a bitmap as PNG, or shows a print dialog and prints the bitmap
 * over as many pages as its height needs. Both report the outcome through the optional notify
 * callback, using localized text. Save also stores the chosen folder in the settings so the next
 * dialog opens there. Neither method disposes the bitmap; the caller keeps ownership.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;

namespace MixShot
{
    // Saving as PNG and printing, for the overlay and the result viewer.
    internal static class Output
    {
        public static void Save(IWin32Window owner, Bitmap bmp, Settings st, Action<string> notify)
        {
            using (SaveFileDialog d = new SaveFileDialog())
            {
                d.Filter = L10n.T("Изображение PNG (*.png)|*.png");
                d.DefaultExt = "png";
                d.AddExtension = true;
                // Creates the remembered folder if it is gone so the dialog can open in it; any
                // failure is ignored and the dialog falls back on its own start folder.
                try { Directory.CreateDirectory(st.SaveDir); } catch { }
                d.InitialDirectory = st.SaveDir;
                // A timestamped default name keeps successive captures from overwriting each
                // other.
                d.FileName = "MixShot_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".png";
                // Cancelling leaves the file system and settings untouched and sends no
                // notification.
                if (d.ShowDialog(owner) != DialogResult.OK) return;
                // A failed write returns before the folder is remembered, so a bad location is not
                // suggested next time.
                try { bmp.Save(d.FileName, ImageFormat.Png); }
                catch (Exception ex)
                {
                    if (notify != null) notify(L10n.T("Не удалось сохранить: ") + ex.Message);
                    return;
                }
                // the last folder is suggested next time
                st.SaveDir = Path.GetDirectoryName(d.FileName);
                // Persists the new folder right away rather than waiting for the program to exit.
                st.Save();
                if (notify != null) notify(L10n.T("Сохранено: ") + d.FileName);
            }
        }

        public static void Print(IWin32Window owner, Bitmap bmp, Action<string> notify)
        {
            using (PrintDocument doc = new PrintDocument())
            using (PrintDialog d = new PrintDialog())
            {
                doc.DocumentName = "MixShot";
                d.Document = doc;
                d.UseEXDialog = true;
                // Cancelling returns before any handler is attached or any job is started.
                if (d.ShowDialog(owner) != DialogResult.OK) return;
                // Row index into the bitmap where the next page starts; the PrintPage handler
                // shares it across pages.
                int row = 0;
                // Resets to the first row whenever a print job begins.
                doc.BeginPrint += delegate { row = 0; };
                doc.PrintPage += delegate(object sender, PrintPageEventArgs e)
                {
                    // Page units are 1/100 inch; a pixel is 1/96 inch, shrunk to the margin width
                    // but never enlarged. A tall image continues on the next page.
                    Rectangle m = e.MarginBounds;
                    // Mono's libgdiplus draws printer units as points (1/72 inch), not 1/100 inch,
                    // and keeps the transform from page to page.
                    if (Type.GetType("Mono.Runtime") != null) e.Graphics.Transform = new Matrix(0.72f, 0, 0, 0.72f, 0, 0);
                    // k is page units per image pixel. Example: a 1000 px wide image on a 650-unit
                    // margin width gives min(1.042, 0.65) = 0.65.
                    float k = Math.Min(100f / 96f, (float)m.Width / bmp.Width);
                    // Rows that fit on this page, at least one so each page advances. Example:
                    // height 3000, margin height 900, k 0.65 gives 1384, 1384, then 232 rows over
                    // three pages.
                    int rows = Math.Max(1, Math.Min(bmp.Height - row, (int)(m.Height / k)));
                    e.Graphics.DrawImage(bmp, new RectangleF(m.Left, m.Top, bmp.Width * k, rows * k),
                        new RectangleF(0, row, bmp.Width, rows), GraphicsUnit.Pixel);
                    // Source strip and destination share the same k, so consecutive pages join
                    // without a gap or overlap.
                    row += rows;
                    // A further page is requested only while rows remain.
                    e.HasMorePages = row < bmp.Height;
                };
                try
                {
                    // Print runs the BeginPrint and PrintPage handlers synchronously, so the
                    // success message follows the last page.
                    doc.Print();
                    if (notify != null) notify(L10n.T("Отправлено на печать"));
                }
                catch (Exception ex)
                {
                    if (notify != null) notify(L10n.T("Не удалось напечатать: ") + ex.Message);
                }
            }
        }
    }
}
