/*
 * Renders the app icon in code at any square size and packs several sizes into an .ico file. Make
 * draws a new bitmap on each call, and the caller must dispose it. WriteIco calls Make once per
 * size and encodes each result as PNG in memory. It then writes the ICO header and directory,
 * followed by the PNG bytes in the same order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace MixShot {
    // Рисует иконку MixShot: белые угловые рамки кадра и золотая диагональ
    // на скруглённом градиентном фоне. Используется и для иконок окон,
    // и для записи .ico.
    static class IconFactory {
        /// <summary>
        /// All geometry is a fraction of n, so every size keeps the same proportions; for n = 32
        /// the corner radius is 7.04, the brackets sit 6.4 in from each edge with 7.68-long legs,
        /// and R is 25.6.
        /// </summary>
        public static Bitmap Make(int n) {
            Bitmap bmp = new Bitmap(n, n, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);

                // Скруглённый фон
                float rr = n * 0.22f, d = rr * 2f;
                // Arcs are placed at n - 1 - d so the right and bottom edges end on the last pixel
                // column and row rather than one past it.
                using (GraphicsPath gp = new GraphicsPath()) {
                    gp.AddArc(0, 0, d, d, 180, 90);
                    gp.AddArc(n - 1 - d, 0, d, d, 270, 90);
                    gp.AddArc(n - 1 - d, n - 1 - d, d, d, 0, 90);
                    gp.AddArc(0, n - 1 - d, d, d, 90, 90);
                    gp.CloseFigure();
                    using (LinearGradientBrush br = new LinearGradientBrush(
                            new Point(0, 0), new Point(n, n),
                            Color.FromArgb(91, 91, 240), Color.FromArgb(42, 183, 202))) {
                        g.FillPath(br, gp);
                    }
                }

                // Четыре белые L-скобки по углам
                float inset = n * 0.2f, leg = n * 0.24f;
                // The 1.5 floor only matters at small sizes: at n = 16, 0.085n is 1.36, so 1.5 is
                // used.
                using (Pen pen = new Pen(Color.White, Math.Max(1.5f, n * 0.085f))) {
                    pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
                    pen.LineJoin = LineJoin.Round;
                    float R = n - inset;
                    g.DrawLines(pen, new[] { new PointF(inset, inset + leg), new PointF(inset, inset), new PointF(inset + leg, inset) });
                    g.DrawLines(pen, new[] { new PointF(R - leg, inset), new PointF(R, inset), new PointF(R, inset + leg) });
                    g.DrawLines(pen, new[] { new PointF(inset, R - leg), new PointF(inset, R), new PointF(inset + leg, R) });
                    g.DrawLines(pen, new[] { new PointF(R - leg, R), new PointF(R, R), new PointF(R, R - leg) });
                }

                // Диагональная золотая черта
                using (Pen p = new Pen(Color.FromArgb(255, 176, 32), Math.Max(1.5f, n * 0.09f))) {
                    p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                    g.DrawLine(p, n * 0.36f, n * 0.64f, n * 0.64f, n * 0.36f);
                }
            }
            return bmp;
        }

        // Упаковывает PNG-кадры 16/24/32/48/64/256 в файл .ico.
        public static void WriteIco(string path) {
            int[] sizes = { 16, 24, 32, 48, 64, 256 };
            List<byte[]> pngs = new List<byte[]>();
            foreach (int s in sizes) {
                using (Bitmap b = Make(s))
                using (MemoryStream ms = new MemoryStream()) {
                    b.Save(ms, ImageFormat.Png);
                    pngs.Add(ms.ToArray());
                }
            }
            // BinaryWriter writes little-endian values as ICO requires; the 6-byte header is
            // reserved 0, type 1 for icon, then the image count.
            using (BinaryWriter bw = new BinaryWriter(File.Create(path))) {
                bw.Write((short)0); bw.Write((short)1); bw.Write((short)sizes.Length);
                // Image data begins after the header and one 16-byte entry per size, here 6 + 16 ×
                // 6 = 102, and each later offset advances by the previous PNG's length.
                int offset = 6 + 16 * sizes.Length;
                for (int i = 0; i < sizes.Length; i++) {
                    // A width or height byte of 0 stands for 256, which does not fit in a byte.
                    bw.Write((byte)(sizes[i] >= 256 ? 0 : sizes[i]));
                    bw.Write((byte)(sizes[i] >= 256 ? 0 : sizes[i]));
                    bw.Write((byte)0); bw.Write((byte)0);
                    bw.Write((short)1); bw.Write((short)32);
                    bw.Write(pngs[i].Length); bw.Write(offset);
                    offset += pngs[i].Length;
                }
                foreach (byte[] p in pngs) bw.Write(p);
            }
        }
    }
}
