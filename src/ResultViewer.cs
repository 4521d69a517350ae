/*
 * Shows a finished capture in a resizable window whose toolbar buttons and keyboard shortcuts lead
 * to the same copy, save and print actions. The form owns the bitmap passed in: the nested Canvas
 * only borrows it for painting, and OnFormClosed disposes it along with the window icon handle.
 * Canvas scales the image to its width without enlarging it, and draws only the slice its
 * scrollbar selects.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MixShot {
    // Результат собранной страницы: прокручиваемый просмотр с тулбаром и
    // горячими клавишами (Ctrl+C/S/P, Esc). Владеет переданной картинкой.
    sealed class ResultViewer : Form {
        private readonly Bitmap bmp;
        private readonly Settings st;
        private readonly Action<string> notify;

        public ResultViewer(Bitmap image, Settings settings, Action<string> notifyFn)
            : this(image, settings, notifyFn, null) { }

        public ResultViewer(Bitmap image, Settings settings, Action<string> notifyFn,
                            string notice) {
            bmp = image; st = settings; notify = notifyFn;
            Text = L10n.T("MixShot — страница целиком (") + bmp.Width + " × " + bmp.Height + ")";
            KeyPreview = true;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Width is the image plus a margin, kept between 640 and the work area minus 60; a
            // 1200-wide image on a 1920-wide work area gives min(1860, 1240) = 1240.
            Size = new Size(Math.Min(wa.Width - 60, Math.Max(640, bmp.Width + 40)),
                            (int)(wa.Height * 0.85));
            StartPosition = FormStartPosition.CenterScreen;
            // The temporary bitmap is disposed once GetHicon has made a separate icon handle from
            // it; Icon.FromHandle does not own that handle, so OnFormClosed destroys it.
            using (Bitmap ib = IconFactory.Make(32)) Icon = Icon.FromHandle(ib.GetHicon());

            ToolStrip ts = new ToolStrip();
            ts.GripStyle = ToolStripGripStyle.Hidden;
            AddButton(ts, L10n.T("Копировать (Ctrl+C)"), delegate { Copy(); });
            AddButton(ts, L10n.T("Сохранить PNG (Ctrl+S)"),
                      delegate { Output.Save(this, bmp, st, notify); });
            AddButton(ts, L10n.T("Печать (Ctrl+P)"),
                      delegate { Output.Print(this, bmp, notify); });
            ts.Items.Add(new ToolStripSeparator());
            AddButton(ts, L10n.T("Закрыть (Esc)"), delegate { Close(); });

            // Docking is laid out from the last-added control back, so adding the Fill canvas
            // first and the toolbar last puts the toolbar on top, the optional notice beneath it,
            // and the canvas in the remaining space.
            Canvas canvas = new Canvas(bmp);
            canvas.Dock = DockStyle.Fill;
            Controls.Add(canvas);

            if (!string.IsNullOrEmpty(notice)) {
                Label l = new Label();
                l.Text = notice;
                l.Dock = DockStyle.Top; l.Height = 44;
                l.Padding = new Padding(12, 6, 12, 6);
                l.BackColor = Color.FromArgb(255, 241, 196);
                l.ForeColor = Color.FromArgb(70, 50, 0);
                l.TextAlign = ContentAlignment.MiddleLeft;
                Controls.Add(l);
            }
            Controls.Add(ts);
        }

        private static void AddButton(ToolStrip ts, string text, EventHandler h) {
            ToolStripButton b = new ToolStripButton(text);
            b.DisplayStyle = ToolStripItemDisplayStyle.Text;
            b.Click += h;
            ts.Items.Add(b);
        }

        private void Copy() {
            Overlay.SetClipboard(bmp);
            if (notify != null) notify(L10n.T("Скопировано в буфер обмена"));
        }

        /// <summary>
        /// Catches the shortcuts before child controls see them; returning true stops further
        /// handling, and any other key goes to the base.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys k) {
            switch (k) {
                case Keys.Escape: Close(); return true;
                case Keys.Control | Keys.C: Copy(); return true;
                case Keys.Control | Keys.S: Output.Save(this, bmp, st, notify); return true;
                case Keys.Control | Keys.P: Output.Print(this, bmp, notify); return true;
            }
            return base.ProcessCmdKey(ref msg, k);
        }

        /// <summary>
        /// The bitmap is disposed only after the base call, so FormClosed handlers still see it
        /// intact.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) {
            base.OnFormClosed(e);
            bmp.Dispose();
            Native.DestroyIcon(Icon.Handle);
        }

        // Холст с прокруткой: изображение масштабируется по ширине окна
        // (не шире 100%) и прокручивается вертикальным скроллбаром.
        sealed class Canvas : Control {
            private readonly Bitmap bmp;
            private readonly VScrollBar vsb = new VScrollBar();

            public Canvas(Bitmap b) {
                bmp = b;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                       | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,
                         true);
                BackColor = Color.FromArgb(32, 34, 40);
                vsb.Dock = DockStyle.Right;
                vsb.Scroll += delegate { Invalidate(); };
                Controls.Add(vsb);
            }

            /// <summary>
            /// Fit-to-width factor capped at 1: a 1600-wide image in an 817-wide canvas with a
            /// 17-wide scrollbar gives 800 / 1600 = 0.5.
            /// </summary>
            private float Scale { get { return Math.Min(1f, (float)(Width - vsb.Width) / bmp.Width); } }

            /// <summary>
            /// Scroll units are pixels of the scaled image, and the largest reachable Value is
            /// Maximum - LargeChange + 1; drawH 3000 with view 600 allows 0 to 2401. The last step
            /// pulls Value back into range after the canvas grows.
            /// </summary>
            private void UpdateScroll() {
                float s = Scale;
                int drawH = (int)Math.Ceiling(bmp.Height * s);
                int view = Math.Max(1, Height);
                vsb.Minimum = 0;
                vsb.LargeChange = view;
                vsb.SmallChange = Math.Max(20, view / 10);
                vsb.Maximum = Math.Max(view, drawH);
                vsb.Enabled = drawH > view;
                if (vsb.Value > vsb.Maximum - vsb.LargeChange + 1)
                    vsb.Value = Math.Max(0, vsb.Maximum - vsb.LargeChange + 1);
            }

            protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateScroll(); }

            /// <summary>
            /// Wheel-up gives a positive Delta, so subtracting it scrolls toward the top.
            /// Invalidate is needed because setting Value in code does not raise Scroll.
            /// </summary>
            protected override void OnMouseWheel(MouseEventArgs e) {
                int v = vsb.Value - e.Delta;  // один щелчок колеса (120) = 120px
                vsb.Value = Math.Max(0, Math.Min(vsb.Maximum - vsb.LargeChange + 1, v));
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.Clear(BackColor);
                float s = Scale;
                int viewW = Width - vsb.Width;
                float drawW = bmp.Width * s;
                float x = (viewW - drawW) / 2f;        // картинка по центру
                float scrollY = vsb.Value / s;         // прокрутка в координатах картинки
                // With s = 0.5 and Value 400, the slice starts at source row 800 and covers Height
                // / 0.5 = 1200 rows, or fewer near the bottom; at or past the end nothing is
                // drawn.
                float srcH = Math.Min(bmp.Height - scrollY, Height / s);
                if (srcH <= 0) return;
                // Bicubic smooths downscaling, while at scale 1 nearest neighbour copies pixels
                // unchanged; Half offset avoids a half-pixel shift.
                g.InterpolationMode = s < 1f ? InterpolationMode.HighQualityBicubic
                                             : InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(bmp, new RectangleF(x, 0, drawW, srcH * s),
                            new RectangleF(0, scrollY, bmp.Width, srcH), GraphicsUnit.Pixel);
            }
        }
    }
}
