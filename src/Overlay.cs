/*
 * Mouse, keyboard and the Sim* test methods all feed the same Down, Drag, Up, Press and HandleKey
 * routines. A mode string tracks the current gesture: drawing a new frame, moving it, resizing it
 * through one of eight handles, or drawing a shape. Finished shapes go into an annotation list
 * with a redo stack. PaintAll draws the dimmed shot, the selection and its annotations, the frame,
 * the size label and the toolbar. PlaceToolbar lays out the toolbar from the current selection,
 * and both painting and hit-testing use that layout. Result crops the selection with its
 * annotations for copy, save and print. Thickness and colour come from the settings, which are
 * saved whenever they change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace MixShot
{
    // Full-screen capture window: the dimmed shot, area selection, drawing tools and a toolbar
    // that the form paints and hit-tests itself (so SaveUiShot renders exactly what is on screen).
    internal sealed class Overlay : Form
    {
        /// <summary>
        /// Receives short status texts, such as clipboard, save and print results, for the host to
        /// display.
        /// </summary>
        public event Action<string> Notify;
        /// <summary>
        /// Declared with new so that F1 raises this event and not the base Form event; TopMost is
        /// cleared before it is raised.
        /// </summary>
        public new event Action HelpRequested;
        /// <summary>
        /// Carries the selection in screen coordinates, raised after the overlay has closed.
        /// </summary>
        public event Action<Rectangle> ScrollRequested;

        /// <summary>
        /// Toolbar order, left to right; "|" entries are gaps, not buttons, giving 27 buttons in 4
        /// groups. The prefixes tool:, th: and col: choose how Press and DrawButton handle each id.
        /// </summary>
        private static readonly string[] Ids = ("tool:Arrow tool:Line tool:Rect tool:Pen tool:Text tool:Blur tool:Marker tool:Step | " +
            "th:0 th:1 th:2 th:3 | col:0 col:1 col:2 col:3 col:4 col:5 col:6 col:7 col:8 rainbow | scroll copy save print close").Split(' ');
        /// <summary>
        /// Indexed by the digit after "col:"; the ARGB value is stored in settings and compared
        /// with it to show the active swatch.
        /// </summary>
        private static readonly int[] Palette = { unchecked((int)0xFFE53935), unchecked((int)0xFFFB8C00), unchecked((int)0xFFFDD835),
            unchecked((int)0xFF43A047), unchecked((int)0xFF1E88E5), unchecked((int)0xFF8E24AA), unchecked((int)0xFFD81B60),
            unchecked((int)0xFF000000), unchecked((int)0xFFFFFFFF) };
        /// <summary>
        /// Both are indexed by the thickness setting 0..3: pen widths for strokes, pixel font sizes
        /// for text.
        /// </summary>
        private static readonly int[] Widths = { 2, 4, 7, 11 }, TextSizes = { 16, 22, 30, 42 };
        /// <summary>
        /// Direction of each resize handle, clockwise from the top-left: -1 is the left or top
        /// edge, 1 the right or bottom edge, 0 the middle. Index 3 (1, 0) is the right-edge middle
        /// handle.
        /// </summary>
        private static readonly int[] HX = { -1, 0, 1, 1, 1, 0, -1, -1 }, HY = { -1, -1, -1, 0, 1, 1, 1, 0 };
        /// <summary>
        /// As PlaceToolbar uses them: B is the square button side, G the gap after each button, S
        /// the extra width of a "|" gap, and P the padding inside the toolbar edge.
        /// </summary>
        private const int B = 28, G = 2, S = 10, P = 4;

        /// <summary>
        /// One drawn shape. Kind is the tool name without its prefix; Th indexes Widths or
        /// TextSizes.
        /// </summary>
        private sealed class Ann
        {
            public string Kind, Text = "";
            public Color Col;
            public int Th, Num;
            /// <summary>
            /// Line, Arrow, Rect, Blur and Marker keep exactly two points (start and end); Pen
            /// keeps the whole trail; Step and Text use only the first point.
            /// </summary>
            public List<Point> Pts = new List<Point>();
        }

        /// <summary>
        /// shot is the untouched capture, used inside the selection and as the blur source; dim is
        /// its darkened copy, drawn everywhere else.
        /// </summary>
        private readonly Bitmap shot, dim;
        /// <summary>
        /// The form covers this rectangle, so client pixels equal shot pixels; adding vs.Location
        /// turns them into screen coordinates.
        /// </summary>
        private readonly Rectangle vs;
        private readonly Settings st;
        /// <summary>
        /// Undo moves the last entry from anns to redo, and Redo moves it back; adding a new shape
        /// empties redo.
        /// </summary>
        private readonly List<Ann> anns = new List<Ann>(), redo = new List<Ann>();
        /// <summary>
        /// Rebuilt by every PlaceToolbar call, so it holds the layout of the most recent paint or
        /// click.
        /// </summary>
        private readonly List<KeyValuePair<string, Rectangle>> btns = new List<KeyValuePair<string, Rectangle>>();
        /// <summary>
        /// A typographic format with trailing spaces measured, so the caret moves after a typed
        /// space; it is used both to draw text and to measure it.
        /// </summary>
        private readonly StringFormat fmt = (StringFormat)StringFormat.GenericTypographic.Clone();
        /// <summary>
        /// sel is the frame in client pixels; tb is the toolbar bounds; startSel is the frame at
        /// mouse-down, which move and resize offset from.
        /// </summary>
        private Rectangle sel, tb, startSel;
        private bool hasSel;
        /// <summary>
        /// tool is null when no drawing tool is active. hover is the button id under the mouse.
        /// mode is "", "new", "move", "size" or "draw".
        /// </summary>
        private string tool, hover, mode = "";
        private Point start;
        /// <summary>
        /// Index 0..7 into HX and HY of the handle being dragged in "size" mode.
        /// </summary>
        private int handle;
        /// <summary>
        /// cur is the shape being dragged, not yet in anns. typing is the text still being entered;
        /// it joins anns only through CommitText.
        /// </summary>
        private Ann cur, typing;

        /// <summary>
        /// Takes ownership of shot, which is disposed together with dim when the form closes.
        /// </summary>
        public Overlay(Bitmap shot, Rectangle virtualScreen, Settings settings)
        {
            this.shot = shot; vs = virtualScreen; st = settings;
            // Darkened once here with a translucent black fill, so painting needs only two blits
            // and no per-frame blending.
            dim = new Bitmap(shot);
            using (Graphics g = Graphics.FromImage(dim))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
                g.FillRectangle(b, 0, 0, dim.Width, dim.Height);
            fmt.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            Text = "MixShot";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // A borderless form placed at the virtual-screen bounds, so its client area lines up
            // with the captured bitmap.
            Bounds = vs;
            ShowInTaskbar = false;
            TopMost = true;
            Cursor = Cursors.Cross;
            // Double buffering with painting done only in OnPaint avoids flicker while the frame
            // is dragged.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        // === what SelfTest drives: the same handlers as the mouse and keyboard ===
        public void SimDown(int x, int y) { Down(new Point(x, y), MouseButtons.Left); }
        /// <summary>
        /// Each Sim call goes to the handler the real input uses, so a test changes the same state.
        /// SimMove with no gesture under way only updates hover and the cursor.
        /// </summary>
        public void SimMove(int x, int y) { Drag(new Point(x, y)); }
        public void SimUp(int x, int y) { Up(new Point(x, y)); }
        public void SimButton(string id) { Press(id); }
        public void SimChars(string text) { foreach (char c in text) TypeChar(c); }
        /// <summary>
        /// Takes the key combined with modifiers, e.g. Keys.Control | Keys.Z, as ProcessCmdKey
        /// would pass it.
        /// </summary>
        public void SimKey(Keys k) { HandleKey(k); }
        public bool HasSelection { get { return hasSel; } }
        public Rectangle Selection { get { return sel; } }
        public int AnnotationCount { get { return anns.Count; } }
        public string StepNumbers
        {
            // Step numbers in list order, e.g. "1,2,3"; undone steps are absent.
            get { return string.Join(",", anns.FindAll(a => a.Kind == "Step").ConvertAll(a => a.Num.ToString()).ToArray()); }
        }

        /// <summary>
        /// Renders the same picture as OnPaint, toolbar and tooltip included, into a client-sized
        /// bitmap.
        /// </summary>
        public void SaveUiShot(string path)
        {
            using (Bitmap b = new Bitmap(ClientSize.Width, ClientSize.Height))
            {
                using (Graphics g = Graphics.FromImage(b)) PaintAll(g);
                b.Save(path, ImageFormat.Png);
            }
        }

        public void SavePng(string path)
        {
            // Writes only the cropped selection with its annotations; pending text is committed
            // first by Result.
            using (Bitmap b = Result()) b.Save(path, ImageFormat.Png);
        }

        // The image plus a "PNG" stream, for programs that paste PNG with transparency.
        public static void SetClipboard(Bitmap bmp)
        {
            DataObject d = new DataObject();
            d.SetImage(bmp);
            MemoryStream ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            d.SetData("PNG", false, ms);
            // Passing true asks the clipboard to keep the data after this process exits.
            Clipboard.SetDataObject(d, true);
        }

        // === input ===
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Down(e.Location, e.Button); }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Drag(e.Location); }
        /// <summary>
        /// Only the left button ends a gesture; the right button acts entirely in Down.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (e.Button == MouseButtons.Left) Up(e.Location); }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Activate();
            // Activate alone may not take the keyboard from another program, so the foreground is
            // forced as well.
            Native.ForceForeground(Handle);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys k)
        {
            // The overlay's shortcuts are tried first; keys it does not handle go on to normal
            // processing.
            return HandleKey(k) || base.ProcessCmdKey(ref msg, k);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            // Control characters are excluded here; Enter and Shift+Enter are handled in HandleKey
            // instead.
            if (!char.IsControl(e.KeyChar)) TypeChar(e.KeyChar);
        }

        private bool HandleKey(Keys k)
        {
            Keys code = k & Keys.KeyCode;
            // A modifier pressed alone is ignored, so it neither commits the text being typed nor
            // triggers anything.
            if (code == Keys.ControlKey || code == Keys.ShiftKey || code == Keys.Menu) return false;
            if (typing != null)
            {
                if (k == Keys.Enter) { CommitText(); return true; }
                // Shift+Enter adds a line break; PaintAll splits on '\n' to place the caret.
                if (k == (Keys.Enter | Keys.Shift)) { TypeChar('\n'); return true; }
                // Escape while typing drops the text without closing the overlay; a second Escape
                // closes it.
                if (k == Keys.Escape) { typing = null; Invalidate(); return true; }
                if (k == Keys.Back)
                {
                    if (typing.Text.Length > 0) typing.Text = typing.Text.Substring(0, typing.Text.Length - 1);
                    Invalidate();
                    return true;
                }
                if (k == (Keys.Control | Keys.V))
                {
                    string t = "";
                    try { t = Clipboard.GetText(); } catch { }
                    // Line endings are normalized to '\n' so pasted text renders as separate
                    // lines; other control characters are dropped by TypeChar.
                    SimChars(t.Replace("\r\n", "\n").Replace('\r', '\n'));
                    return true;
                }
                // plain and AltGr keys are typed through OnKeyPress
                if ((k & Keys.Control) == 0 || (k & Keys.Alt) != 0) return false;
                // A Ctrl shortcut while typing commits the text and then runs, so Ctrl+C copies an
                // image that includes it.
                CommitText();
            }
            // Matches exact key and modifier combinations, so Ctrl+Shift+C, for example, does
            // nothing.
            switch (k)
            {
                case Keys.Escape: Close(); break;
                case Keys.Control | Keys.Z: Undo(); break;
                case Keys.Control | Keys.Y:
                case Keys.Control | Keys.Shift | Keys.Z: Redo(); break;
                case Keys.Control | Keys.C: Press("copy"); break;
                case Keys.Control | Keys.S: Press("save"); break;
                case Keys.Control | Keys.P: Press("print"); break;
                case Keys.Control | Keys.L: Press("scroll"); break;
                case Keys.F1:
                    TopMost = false; // lets the help window come in front
                    if (HelpRequested != null) HelpRequested();
                    break;
                default: return false;
            }
            return true;
        }

        private void TypeChar(char c)
        {
            // Ignored when no text is being entered, so stray key presses outside Text mode add
            // nothing.
            if (typing == null || (char.IsControl(c) && c != '\n')) return;
            typing.Text += c;
            Invalidate();
        }

        private void Down(Point p, MouseButtons button)
        {
            // Any gesture in progress is dropped first so a half-drawn shape cannot stay behind.
            if (button == MouseButtons.Right)
            {
                // Right button: reset the selection, or leave when there is none.
                typing = cur = null; mode = "";
                if (!hasSel) { Close(); return; }
                // Clearing the frame also clears annotations and redo, because they are tied to
                // the old area.
                hasSel = false; sel = Rectangle.Empty; tool = null;
                anns.Clear(); redo.Clear();
                Invalidate();
                return;
            }
            if (button != MouseButtons.Left) return;
            if (hasSel)
            {
                // Layout is rebuilt from the current frame so the hit test matches what was last
                // painted.
                PlaceToolbar();
                string id = ButtonAt(p);
                if (id != null) { Press(id); return; }
                // A click on the toolbar background between buttons is swallowed rather than
                // starting a new frame.
                if (tb.Contains(p)) return;
            }
            // Any text being typed is committed before a new gesture starts, so clicking elsewhere
            // finishes it.
            CommitText();
            // Drag measures every offset from this point and this frame.
            start = p; startSel = sel;
            if (hasSel && tool != null)
            {
                Ann a = new Ann { Kind = tool, Col = Color.FromArgb(st.ColorArgb), Th = st.Thickness };
                a.Pts.Add(p);
                // A step gets the next number after the steps present, e.g. a fourth after 1, 2,
                // 3, and is added at once without a drag.
                if (tool == "Step") { a.Num = anns.FindAll(x => x.Kind == "Step").Count + 1; Add(a); }
                else if (tool == "Text") typing = a;
                else { a.Pts.Add(p); cur = a; mode = "draw"; }
                Invalidate();
                return;
            }
            // Without a frame no handle is tested, so the first press always starts a new frame.
            handle = hasSel ? HandleAt(p) : -1;
            // A handle takes priority over moving, and moving over a new frame; a press outside
            // the frame starts a new one.
            mode = handle >= 0 ? "size" : hasSel && sel.Contains(p) ? "move" : "new";
        }

        private void Drag(Point p)
        {
            // Offsets from the mouse-down point, used by move, size and Shift-constrained drawing.
            int dx = p.X - start.X, dy = p.Y - start.Y;
            switch (mode)
            {
                case "":
                    string h = hasSel ? ButtonAt(p) : null;
                    if (h != hover) { hover = h; Invalidate(); }
                    // Handles are tested only without a tool, because resizing is possible only
                    // then.
                    int hi = hasSel && tool == null ? HandleAt(p) : -1;
                    // Handles 0 and 4 are corners on the falling diagonal, 1 and 5 top and bottom,
                    // 2 and 6 the rising diagonal, 3 and 7 the sides, hence hi % 4.
                    Cursor = h != null ? Cursors.Hand : tool == "Text" ? Cursors.IBeam : tool != null ? Cursors.Cross
                        : hi >= 0 ? new[] { Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE }[hi % 4]
                        : hasSel && sel.Contains(p) ? Cursors.SizeAll : Cursors.Cross;
                    return;
                case "new":
                    // Normalized from both corners, so dragging up or left works as well.
                    sel = Rectangle.FromLTRB(Math.Min(start.X, p.X), Math.Min(start.Y, p.Y), Math.Max(start.X, p.X), Math.Max(start.Y, p.Y));
                    // A click with no drag gives zero width, so no frame exists yet; Up then
                    // clears sel.
                    hasSel = sel.Width > 0 && sel.Height > 0;
                    break;
                case "move":
                    // Clamped to stay inside the client area. Example: client width 1920, frame
                    // width 400, start X 1500, dx 100 gives min(1520, 1520), so X is 1520.
                    sel.Location = new Point(Math.Max(0, Math.Min(ClientSize.Width - sel.Width, startSel.X + dx)),
                        Math.Max(0, Math.Min(ClientSize.Height - sel.Height, startSel.Y + dy)));
                    break;
                case "size":
                    // Only the edges the handle points at move: handle 3 (right middle) changes r
                    // alone, and handle 0 changes l and t.
                    int l = startSel.Left + (HX[handle] < 0 ? dx : 0), r = startSel.Right + (HX[handle] > 0 ? dx : 0);
                    int t = startSel.Top + (HY[handle] < 0 ? dy : 0), b = startSel.Bottom + (HY[handle] > 0 ? dy : 0);
                    // Min and max allow dragging an edge past its opposite one, which flips the
                    // frame instead of making it negative.
                    Rectangle n = Rectangle.FromLTRB(Math.Min(l, r), Math.Min(t, b), Math.Max(l, r), Math.Max(t, b));
                    // A zero-width or zero-height result keeps the previous frame.
                    if (n.Width > 0 && n.Height > 0) sel = n;
                    break;
                case "draw":
                    List<Point> pts = cur.Pts;
                    if (cur.Kind == "Pen")
                    {
                        Point last = pts[pts.Count - 1];
                        // A point is added only after 3 px of combined X and Y movement, which
                        // keeps slow strokes from piling up points.
                        if (Math.Abs(p.X - last.X) + Math.Abs(p.Y - last.Y) >= 3) pts.Add(p);
                    }
                    else pts[1] = (ModifierKeys & Keys.Shift) != 0 ? Constrain(cur.Kind, start, p) : p;
                    break;
            }
            Invalidate();
        }

        private void Up(Point p)
        {
            // The release position is applied first so the final point counts.
            Drag(p);
            // A shape whose end equals its start is dropped; a pen stroke is kept even if it is a
            // dot.
            if (mode == "draw" && (cur.Kind == "Pen" || cur.Pts[1] != cur.Pts[0])) Add(cur);
            // A click that never made a frame leaves sel empty.
            if (mode == "new" && !hasSel) sel = Rectangle.Empty;
            cur = null; mode = "";
            Invalidate();
        }

        // Shift: lines in 45° steps, rectangle and blur as squares.
        private static Point Constrain(string kind, Point a, Point p)
        {
            // Example for a line: dx 10, dy 3 is about 16.7°, which rounds to 0°, so the end
            // becomes (a.X + 10, a.Y), keeping the length 10.44.
            int dx = p.X - a.X, dy = p.Y - a.Y;
            if (kind == "Rect" || kind == "Blur")
            {
                // A square with the larger side, keeping the drag direction: dx 30, dy -10 gives
                // side 30 and end (a.X + 30, a.Y - 30).
                int side = Math.Max(Math.Abs(dx), Math.Abs(dy));
                return new Point(a.X + (dx < 0 ? -side : side), a.Y + (dy < 0 ? -side : side));
            }
            double ang = Math.Round(Math.Atan2(dy, dx) / (Math.PI / 4)) * (Math.PI / 4), len = Math.Sqrt(dx * dx + dy * dy);
            return new Point(a.X + (int)Math.Round(len * Math.Cos(ang)), a.Y + (int)Math.Round(len * Math.Sin(ang)));
        }

        private void Press(string id)
        {
            if (id.StartsWith("tool:"))
            {
                // a second click turns the tool off, so the frame can be moved again
                CommitText();
                // The tool name is the text after "tool:"; picking the active tool again switches
                // back to frame mode.
                tool = tool == id.Substring(5) ? null : id.Substring(5);
            }
            else if (id.StartsWith("th:")) { st.Thickness = id[3] - '0'; st.Save(); }
            else if (id.StartsWith("col:")) { st.ColorArgb = Palette[id[4] - '0']; st.Save(); }
            else if (id == "rainbow")
            {
                using (ColorDialog cd = new ColorDialog())
                {
                    cd.Color = Color.FromArgb(st.ColorArgb);
                    cd.FullOpen = true;
                    // Cancelling the dialog keeps the current colour.
                    if (cd.ShowDialog(this) == DialogResult.OK) { st.ColorArgb = cd.Color.ToArgb(); st.Save(); }
                }
                Activate(); Focus(); // Mono leaves the keyboard with the closed dialog
            }
            else if (id == "close") Close();
            else if (hasSel && id == "scroll")
            {
                // The overlay closes first so it is not in the captured pages.
                Rectangle r = sel;
                // The frame is in client pixels; the scroll capture needs screen coordinates.
                r.Offset(vs.Location);
                Close();
                if (ScrollRequested != null) ScrollRequested(r);
                return;
            }
            else if (hasSel && id == "copy")
            {
                // Copying ends the session: the message is sent and the overlay closes.
                SetClipboard(Result());
                Say(L10n.T("Скопировано в буфер обмена"));
                Close();
                return;
            }
            else if (hasSel && (id == "save" || id == "print"))
            {
                // The cropped image is disposed after the dialog; Output does not keep it.
                using (Bitmap res = Result())
                    if (id == "save") Output.Save(this, res, st, Say);
                    else Output.Print(this, res, Say);
                // The overlay stays open after save or print, and focus is taken back from the
                // closed dialog.
                Activate(); Focus();
            }
            // Toggles and colour changes repaint so the highlighted button follows the settings.
            Invalidate();
        }

        private void Say(string text) { if (Notify != null) Notify(text); }

        /// <summary>
        /// Any new shape empties redo, so redo cannot bring back a branch that was undone and then
        /// replaced.
        /// </summary>
        private void Add(Ann a) { anns.Add(a); redo.Clear(); Invalidate(); }

        private void Undo()
        {
            if (anns.Count == 0) return;
            redo.Add(anns[anns.Count - 1]); anns.RemoveAt(anns.Count - 1);
            Invalidate();
        }

        private void Redo()
        {
            if (redo.Count == 0) return;
            anns.Add(redo[redo.Count - 1]); redo.RemoveAt(redo.Count - 1);
            Invalidate();
        }

        private void CommitText()
        {
            if (typing == null) return;
            Ann t = typing;
            typing = null;
            // Text that is empty or only whitespace is dropped instead of becoming an invisible
            // annotation.
            if (t.Text.Trim().Length > 0) Add(t);
            Invalidate();
        }

        // The selection with its drawing, at the shot's own pixels.
        private Bitmap Result()
        {
            // Commits pending text so the output contains what the user sees.
            CommitText();
            Bitmap b = new Bitmap(sel.Width, sel.Height);
            using (Graphics g = Graphics.FromImage(b))
            {
                // Annotations are stored in client coordinates, so shifting the origin by the
                // frame position lets them be drawn unchanged.
                g.TranslateTransform(-sel.X, -sel.Y);
                // Uses the undimmed shot at its own pixels, without scaling.
                g.DrawImage(shot, sel, sel, GraphicsUnit.Pixel);
                foreach (Ann a in anns) Render(g, a);
            }
            return b;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // The overlay owns both bitmaps; after closing, SavePng and Result can no longer be
            // used.
            shot.Dispose(); dim.Dispose();
        }

        // === toolbar ===
        private void PlaceToolbar()
        {
            // Starts with padding on both sides minus the gap after the last button. With 27
            // buttons and 3 gaps: 6 + 27 * 30 + 3 * 10 = 846 wide, 36 tall.
            int w = 2 * P - G, h = B + 2 * P;
            foreach (string id in Ids) w += id == "|" ? S : B + G;
            // under the frame, above it when there is no room, else inside its bottom edge
            int y = sel.Bottom + 8;
            // Placed above the frame if it would run off the bottom.
            if (y + h > ClientSize.Height) y = sel.Top - 8 - h;
            // If above is also off-screen, it sits inside the frame along its bottom edge.
            if (y < 0) y = sel.Bottom - 8 - h;
            // Aligned to the frame's left edge but shifted left so it stays on screen, never left
            // of 0.
            int x = Math.Max(0, Math.Min(sel.Left, ClientSize.Width - w));
            tb = new Rectangle(x, y, w, h);
            btns.Clear();
            x += P;
            foreach (string id in Ids)
            {
                if (id == "|") { x += S; continue; }
                // Buttons are laid out after the left padding, each B square, with a gap after
                // each and extra room at separators.
                btns.Add(new KeyValuePair<string, Rectangle>(id, new Rectangle(x, y + P, B, B)));
                x += B + G;
            }
        }

        private string ButtonAt(Point p)
        {
            foreach (KeyValuePair<string, Rectangle> b in btns) if (b.Value.Contains(p)) return b.Key;
            return null;
        }

        private Point HandlePoint(int i)
        {
            // Corners use the frame edges, and middle handles use half width or height, rounded
            // down.
            return new Point(HX[i] < 0 ? sel.Left : HX[i] > 0 ? sel.Right : sel.Left + sel.Width / 2,
                HY[i] < 0 ? sel.Top : HY[i] > 0 ? sel.Bottom : sel.Top + sel.Height / 2);
        }

        private int HandleAt(Point p)
        {
            for (int i = 0; i < 8; i++)
            {
                Point h = HandlePoint(i);
                // A 5 px tolerance on each side; on a tiny frame handles overlap and the lowest
                // index wins.
                if (Math.Abs(p.X - h.X) <= 5 && Math.Abs(p.Y - h.Y) <= 5) return i;
            }
            return -1;
        }

        private static string Label(string id)
        {
            switch (id)
            {
                case "tool:Arrow": return L10n.T("Стрелка");
                case "tool:Line": return L10n.T("Линия");
                case "tool:Rect": return L10n.T("Рамка");
                case "tool:Pen": return L10n.T("Карандаш");
                case "tool:Text": return L10n.T("Текст");
                case "tool:Blur": return L10n.T("Размытие");
                case "tool:Marker": return L10n.T("Маркер");
                case "tool:Step": return L10n.T("Шаги");
                case "rainbow": return L10n.T("Другой цвет…");
                case "scroll": return L10n.T("Страница целиком (Ctrl+L)");
                case "copy": return L10n.T("Копировать (Ctrl+C)");
                case "save": return L10n.T("Сохранить PNG (Ctrl+S)");
                case "print": return L10n.T("Печать (Ctrl+P)");
                case "close": return L10n.T("Закрыть (Esc)");
            }
            // Thickness dots and colour swatches share one generic label each.
            return L10n.T(id.StartsWith("th:") ? "Толщина" : "Цвет");
        }

        // === painting ===
        protected override void OnPaint(PaintEventArgs e) { PaintAll(e.Graphics); }

        private void PaintAll(Graphics g)
        {
            // The whole screen is dimmed first, then the frame area is redrawn undimmed on top.
            Rectangle all = new Rectangle(Point.Empty, dim.Size);
            g.DrawImage(dim, all, all, GraphicsUnit.Pixel);
            // With no frame there is nothing else: no toolbar, size label or handles.
            if (!hasSel) return;
            g.DrawImage(shot, sel, sel, GraphicsUnit.Pixel);
            // Annotations are clipped to the frame so the preview matches the cropped result.
            g.SetClip(sel);
            foreach (Ann a in anns) Render(g, a);
            if (cur != null) Render(g, cur);
            if (typing != null)
            {
                Render(g, typing);
                using (Font f = TextFont(typing.Th))
                using (Pen caret = new Pen(typing.Col, 2))
                {
                    string[] lines = typing.Text.Split('\n');
                    // The caret x is the width of the last line, measured with the same format as
                    // the drawn text, plus 1 px.
                    float lh = f.GetHeight(g), cx = typing.Pts[0].X + g.MeasureString(lines[lines.Length - 1], f, PointF.Empty, fmt).Width + 1;
                    // Each line break moves the caret down one font line height.
                    float cy = typing.Pts[0].Y + lh * (lines.Length - 1);
                    g.DrawLine(caret, cx, cy, cx, cy + lh);
                }
            }
            g.ResetClip();
            // Antialiasing, left on by Render, is switched off so the frame line is crisp.
            g.SmoothingMode = SmoothingMode.None;
            using (Pen frame = new Pen(Color.FromArgb(30, 144, 255)))
                g.DrawRectangle(frame, sel.X - 1, sel.Y - 1, sel.Width + 1, sel.Height + 1);
            // Handles appear only without a tool, matching the rule that resizing works only then.
            if (tool == null)
                for (int i = 0; i < 8; i++)
                {
                    Point h = HandlePoint(i);
                    g.FillRectangle(Brushes.White, h.X - 3, h.Y - 3, 7, 7);
                    g.DrawRectangle(Pens.DimGray, h.X - 3, h.Y - 3, 7, 7);
                }
            using (Font small = new Font("Segoe UI", 12, GraphicsUnit.Pixel))
            {
                string size = sel.Width + " × " + sel.Height;
                // The size label sits 20 px above the frame, or inside its top edge when the frame
                // starts within 20 px of the top.
                RectangleF sr = new RectangleF(sel.X, sel.Y >= 20 ? sel.Y - 20 : sel.Y + 2, g.MeasureString(size, small).Width + 6, 18);
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(40, 44, 52)))
                    g.FillRectangle(bg, sr);
                g.DrawString(size, small, Brushes.White, sr.X + 3, sr.Y + 1);
                // Layout is rebuilt on each paint so the buttons follow the frame as it moves or
                // resizes.
                PlaceToolbar();
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(40, 44, 52)))
                    g.FillRectangle(bg, tb);
                foreach (KeyValuePair<string, Rectangle> b in btns) DrawButton(g, b.Key, b.Value);
                // Returning here is the only exit from PaintAll after the toolbar when no button
                // is hovered.
                if (hover == null) return;
                // hover is set only from ButtonAt on the same layout, so a matching entry exists.
                Rectangle hr = btns.Find(b => b.Key == hover).Value;
                string text = Label(hover);
                SizeF sz = g.MeasureString(text, small);
                // The tooltip goes under the toolbar, shifted left if it would pass the right
                // edge.
                RectangleF lr = new RectangleF(Math.Min(hr.X, ClientSize.Width - sz.Width - 8), tb.Bottom + 4, sz.Width + 8, sz.Height + 4);
                // It flips above the toolbar when it would run off the bottom.
                if (lr.Bottom > ClientSize.Height) lr.Y = tb.Top - 4 - lr.Height;
                using (SolidBrush lb = new SolidBrush(Color.FromArgb(255, 255, 225)))
                    g.FillRectangle(lb, lr);
                g.DrawString(text, small, Brushes.Black, lr.X + 4, lr.Y + 2);
            }
        }

        private void DrawButton(Graphics g, string id, Rectangle r)
        {
            // Highlighted for the active tool, the chosen thickness, a palette colour equal to the
            // setting, or the rainbow button when the colour is not in the palette.
            bool on = id == "tool:" + tool || id == "th:" + st.Thickness ||
                (id.StartsWith("col:") && Palette[id[4] - '0'] == st.ColorArgb) ||
                (id == "rainbow" && Array.IndexOf(Palette, st.ColorArgb) < 0);
            if (on || id == hover)
                using (SolidBrush hb = new SolidBrush(on ? Color.FromArgb(80, 110, 160) : Color.FromArgb(64, 68, 78)))
                    g.FillRectangle(hb, r);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Icons are drawn in a box inset 7 px from the button square.
            Rectangle c = Rectangle.Inflate(r, -7, -7);
            Color fg = Color.FromArgb(230, 230, 230);
            using (Pen p = new Pen(fg, 2))
            using (SolidBrush fb = new SolidBrush(fg))
            using (Font f = new Font("Segoe UI", 16, FontStyle.Bold, GraphicsUnit.Pixel))
            using (StringFormat mid = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                switch (id)
                {
                    case "tool:Arrow":
                        g.DrawLine(p, c.Left, c.Bottom, c.Right - 2, c.Top + 2);
                        g.FillPolygon(fb, new[] { new Point(c.Right + 1, c.Top - 1), new Point(c.Right - 8, c.Top), new Point(c.Right, c.Top + 8) });
                        break;
                    case "tool:Line": g.DrawLine(p, c.Left, c.Bottom, c.Right, c.Top); break;
                    case "tool:Rect": g.DrawRectangle(p, c); break;
                    case "tool:Pen": g.DrawBezier(p, c.Left, c.Bottom, c.Left + 6, c.Top - 6, c.Right - 6, c.Bottom + 6, c.Right, c.Top); break;
                    case "tool:Text": g.DrawString("T", f, fb, r, mid); break;
                    case "tool:Blur":
                        // A 4 by 4 mosaic whose shade comes from i * 37 % 5, giving a scattered
                        // look rather than a gradient.
                        for (int i = 0; i < 16; i++)
                            using (SolidBrush cb = new SolidBrush(Color.FromArgb(90 + (i * 37 % 5) * 35, 90 + (i * 37 % 5) * 35, 100 + (i * 37 % 5) * 30)))
                                g.FillRectangle(cb, c.X + i % 4 * c.Width / 4, c.Y + i / 4 * c.Height / 4, c.Width / 4 + 1, c.Height / 4 + 1);
                        break;
                    case "tool:Marker":
                        using (SolidBrush mb = new SolidBrush(Color.FromArgb(170, 253, 216, 53)))
                            g.FillRectangle(mb, c.X - 2, c.Y + c.Height / 3, c.Width + 4, c.Height / 3 + 2);
                        break;
                    case "tool:Step": g.DrawEllipse(p, c.X - 2, c.Y - 2, c.Width + 4, c.Height + 4); g.DrawString("1", f, fb, r, mid); break;
                    case "rainbow":
                        // Six 60° wedges, using Hue at 0, 60, … 300.
                        for (int i = 0; i < 6; i++)
                            using (SolidBrush pb = new SolidBrush(Hue(i * 60)))
                                g.FillPie(pb, c.X - 2, c.Y - 2, c.Width + 4, c.Height + 4, i * 60, 60);
                        break;
                    case "scroll":
                        g.DrawLine(p, r.X + B / 2, c.Top - 2, r.X + B / 2, c.Bottom);
                        g.DrawLines(p, new[] { new Point(c.Left + 1, c.Bottom - 6), new Point(r.X + B / 2, c.Bottom), new Point(c.Right - 1, c.Bottom - 6) });
                        break;
                    case "copy": g.DrawRectangle(p, c.X - 2, c.Y - 2, 9, 11); g.DrawRectangle(p, c.X + 5, c.Y + 3, 9, 11); break;
                    case "save": g.DrawRectangle(p, c); g.FillRectangle(fb, c.X + 3, c.Y, c.Width - 6, 5); g.FillRectangle(fb, c.X + 4, c.Bottom - 5, c.Width - 8, 5); break;
                    case "print":
                        g.DrawRectangle(p, c.X - 2, c.Y + 4, c.Width + 4, 8);
                        g.DrawRectangle(p, c.X + 2, c.Y - 2, c.Width - 4, 6);
                        g.FillRectangle(fb, c.X + 2, c.Y + 11, c.Width - 4, 5);
                        break;
                    case "close": g.DrawLine(p, c.Left, c.Top, c.Right, c.Bottom); g.DrawLine(p, c.Left, c.Bottom, c.Right, c.Top); break;
                    default:
                        if (id.StartsWith("th:"))
                        {
                            // Dot diameter grows with thickness: 4, 7, 10, 13 px for th:0 to th:3.
                            int d = 4 + 3 * (id[3] - '0');
                            g.FillEllipse(fb, r.X + (B - d) / 2f, r.Y + (B - d) / 2f, d, d);
                        }
                        else
                            using (SolidBrush cb = new SolidBrush(Color.FromArgb(Palette[id[4] - '0'])))
                            {
                                g.FillRectangle(cb, c.X - 2, c.Y - 2, c.Width + 4, c.Height + 4);
                                g.DrawRectangle(Pens.Gray, c.X - 2, c.Y - 2, c.Width + 4, c.Height + 4);
                            }
                        break;
                }
            }
            // Reset so later frame drawing starts without antialiasing.
            g.SmoothingMode = SmoothingMode.None;
        }

        private static Color Hue(int h)
        {
            // h is in degrees; x ramps between 0 and 255 inside each 60° sector. h 0 gives red
            // (255, 0, 0), and h 60 gives yellow (255, 255, 0).
            int x = (int)(255 * (1 - Math.Abs(h / 60f % 2 - 1)));
            return h < 60 ? Color.FromArgb(255, x, 0) : h < 120 ? Color.FromArgb(x, 255, 0) : h < 180 ? Color.FromArgb(0, 255, x)
                : h < 240 ? Color.FromArgb(0, x, 255) : h < 300 ? Color.FromArgb(x, 0, 255) : Color.FromArgb(255, 0, x);
        }

        /// <summary>
        /// Bold, sized in pixels, so text does not change with the display dpi.
        /// </summary>
        private static Font TextFont(int th) { return new Font("Segoe UI", TextSizes[th], FontStyle.Bold, GraphicsUnit.Pixel); }

        private static Rectangle Box(Ann a)
        {
            Point p = a.Pts[0], q = a.Pts[1];
            // Normalized from the two points, so shapes dragged in any direction give a positive
            // size.
            return Rectangle.FromLTRB(Math.Min(p.X, q.X), Math.Min(p.Y, q.Y), Math.Max(p.X, q.X), Math.Max(p.Y, q.Y));
        }

        private void Render(Graphics g, Ann a)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // p1 is the last point: the end of a two-point shape, or the latest pen point.
            Point p0 = a.Pts[0], p1 = a.Pts[a.Pts.Count - 1];
            bool marker = a.Kind == "Marker";
            // The marker is translucent and much wider (12 + 6 × thickness px); other shapes use
            // the Widths table.
            using (Pen pen = new Pen(marker ? Color.FromArgb(110, a.Col) : a.Col, marker ? 12 + 6 * a.Th : Widths[a.Th]))
            using (SolidBrush br = new SolidBrush(a.Col))
            {
                pen.LineJoin = LineJoin.Round;
                // The marker keeps flat ends, like a highlighter stroke; other strokes get round
                // caps.
                if (!marker) pen.StartCap = pen.EndCap = LineCap.Round;
                switch (a.Kind)
                {
                    case "Line": case "Marker": g.DrawLine(pen, p0, p1); break;
                    case "Arrow":
                        double ang = Math.Atan2(p1.Y - p0.Y, p1.X - p0.X);
                        // Head length grows with the stroke: thickness 1 gives 10 + 3 × 4 = 22 px.
                        float hl = 10 + 3 * Widths[a.Th];
                        Func<double, float, PointF> back = (d, len) =>
                            new PointF(p1.X - len * (float)Math.Cos(ang + d), p1.Y - len * (float)Math.Sin(ang + d));
                        // The shaft stops 70% of the head length before the tip so its round cap
                        // stays hidden under the head.
                        g.DrawLine(pen, p0, back(0, hl * 0.7f));
                        // The head is a triangle from the tip back to two points 0.45 rad either
                        // side of the shaft.
                        g.FillPolygon(br, new[] { p1, back(0.45, hl), back(-0.45, hl) });
                        break;
                    case "Rect": g.DrawRectangle(pen, Box(a)); break;
                    case "Pen":
                        // A smoothed curve needs more than two points; shorter strokes fall back
                        // to a line.
                        if (a.Pts.Count > 2) g.DrawCurve(pen, a.Pts.ToArray(), 0.5f);
                        else g.DrawLine(pen, p0, p1);
                        break;
                    case "Step":
                        // Circle diameter 24 + 6 × thickness; the number is drawn at 55% of it,
                        // black on light colours and white on dark ones.
                        float d2 = 24 + 6 * a.Th;
                        g.FillEllipse(br, p0.X - d2 / 2, p0.Y - d2 / 2, d2, d2);
                        using (Font f = new Font("Segoe UI", d2 * 0.55f, FontStyle.Bold, GraphicsUnit.Pixel))
                        using (StringFormat mid = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                            g.DrawString(a.Num.ToString(), f, a.Col.GetBrightness() > 0.6f ? Brushes.Black : Brushes.White,
                                new RectangleF(p0.X - d2 / 2, p0.Y - d2 / 2, d2, d2), mid);
                        break;
                    case "Text":
                        // Drawn with the shared typographic format so it matches the caret
                        // measurement.
                        using (Font f = TextFont(a.Th)) g.DrawString(a.Text, f, br, p0, fmt);
                        break;
                    case "Blur":
                        // Shrunk tenfold and stretched back: a strong blur that keeps no detail.
                        Rectangle r = Rectangle.Intersect(Box(a), new Rectangle(Point.Empty, shot.Size));
                        // A region under 2 px on either side is skipped.
                        if (r.Width < 2 || r.Height < 2) break;
                        // Example: a 200 by 80 region is shrunk to 20 by 8; very small regions
                        // still get at least 1 by 1.
                        using (Bitmap s = new Bitmap(Math.Max(1, r.Width / 10), Math.Max(1, r.Height / 10)))
                        using (ImageAttributes ia = new ImageAttributes())
                        {
                            using (Graphics sg = Graphics.FromImage(s))
                            {
                                sg.InterpolationMode = InterpolationMode.HighQualityBilinear;
                                // The source is always the shot, so a blur covers only captured
                                // pixels and not earlier annotations beneath it.
                                sg.DrawImage(shot, new Rectangle(Point.Empty, s.Size), r, GraphicsUnit.Pixel);
                            }
                            // Flipped tiling stops the stretched edge pixels from blending with
                            // transparent space outside the small bitmap.
                            ia.SetWrapMode(WrapMode.TileFlipXY);
                            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                            g.DrawImage(s, r, 0, 0, s.Width, s.Height, GraphicsUnit.Pixel, ia);
                        }
                        break;
                }
            }
        }
    }
}
