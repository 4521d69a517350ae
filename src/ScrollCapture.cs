/*
 * Takes a tall screenshot of a screen region by scrolling the window under it and stitching
 * together the strips that each scroll reveals. Capture first scrolls up until the frames stop
 * changing. It then scrolls down repeatedly, waits in Settle for the picture to hold still, and
 * passes the per-strip row hashes built by Grab to FindShift to measure how many pixel rows moved.
 * The bottom band of that height is kept, and strips that did not move are blanked to their
 * background colour. If the wheel has no effect before the first accepted step, scrolling switches
 * to the Page Down and Home keys. The diagnostic counters and Trace are static and are reset at
 * the start of every Capture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MixShot
{
    internal static class ScrollCapture
    {
        // The cap exists only so that a page whose scroll never reaches an end cannot eat all memory.
        public const int MaxHeight = 30000;
        /// <summary>
        /// Number of equal-width vertical strips each frame is split into; hashing each strip
        /// separately lets FindShift tell scrolling content apart from fixed side bars or headers.
        /// </summary>
        private const int Segs = 16;
        private const uint MOUSEEVENTF_WHEEL = 0x0800;
        /// <summary>
        /// Diagnostic text written by FindShift and Capture; Capture empties it when it starts.
        /// </summary>
        public static StringBuilder Trace = new StringBuilder();

        [DllImport("user32.dll")]
        private static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extra);
        [DllImport("user32.dll")]
        private static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out Native.POINT p);
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);

        /// <summary>
        /// Sends one key-down event and then one key-up event; flag 1 marks an extended key and
        /// flag 2 marks the key-up event.
        /// </summary>
        private static void KeyTap(byte vk, bool extended)
        {
            keybd_event(vk, 0, (uint)(extended ? 1 : 0), UIntPtr.Zero);
            keybd_event(vk, 0, (uint)((extended ? 1 : 0) | 2), UIntPtr.Zero);
        }

        // Keyboard scrolling for windows that ignore the wheel but obey Page Down / Home.
        private static void ScrollSend(int notches)
        {
            // The sign follows the wheel convention, positive up and negative down. In key mode
            // the size is ignored, so any downward step is one Page Down and any upward step jumps
            // to the top with Home.
            if (!useKeys)
                Wheel(notches);
            else if (notches < 0)
                KeyTap(0x22, true);     // Page Down
            else
                KeyTap(0x24, true);     // Home
        }

        // A frame with no more than four distinct rows (the window has probably not been
        // painted yet) counts as blank.
        private static bool IsBlank(Frame f)
        {
            // Counts how often each row hash occurs and stops as soon as a fifth distinct value
            // appears; a frame with no rows counts as blank.
            Dictionary<uint, int> c = new Dictionary<uint, int>();
            foreach (uint h in f.Rows)
            {
                int n; c.TryGetValue(h, out n); c[h] = n + 1;
                if (c.Count > 4) return false;
            }
            return true;
        }

        private static int SegStart(int seg, int w)
        {
            // The boundary is rounded down in proportion, and the multiply is done in long so it
            // cannot overflow. For w = 1000, segment 3 starts at 3000 / 16 = 187 and segment 16
            // ends exactly at 1000, so the strips cover every column once; when w is below 16 some
            // strips are empty.
            return (int)((long)w * seg / Segs);
        }

        /// <summary>
        /// One screen grab: the bitmap it owns plus its row hashes. Whoever replaces a Frame
        /// disposes its Bmp.
        /// </summary>
        private sealed class Frame
        {
            public Bitmap Bmp;
            public uint[][] Seg;     // per horizontal segment
            public uint[] Rows;      // whole width
        }

        /// <summary>
        /// Copies the region into a premultiplied 32-bit bitmap and hashes every pixel row twice,
        /// once per strip and once for the whole width. The hashing follows the FNV-1a pattern,
        /// except that each step mixes in a whole masked 32-bit pixel rather than a byte.
        /// </summary>
        private static Frame Grab(Rectangle r)
        {
            Bitmap bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(bmp))
                Native.CopyScreen(g, r);
            Frame f = new Frame();
            f.Bmp = bmp;
            f.Rows = new uint[r.Height];
            f.Seg = new uint[Segs][];
            for (int s = 0; s < Segs; s++)
                f.Seg[s] = new uint[r.Height];

            BitmapData d = bmp.LockBits(new Rectangle(0, 0, r.Width, r.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try
            {
                int[] px = new int[r.Width];
                for (int y = 0; y < r.Height; y++)
                {
                    // Row y starts at Scan0 plus y times Stride, because rows in the locked buffer
                    // are Stride bytes apart.
                    Marshal.Copy(new IntPtr(d.Scan0.ToInt64() + (long)y * d.Stride), px, 0, r.Width);
                    uint overall = 2166136261;
                    for (int s = 0; s < Segs; s++)
                    {
                        uint h = 2166136261;
                        int from = SegStart(s, r.Width), to = SegStart(s + 1, r.Width);
                        for (int x = from; x < to; x++)
                        {
                            // the two lowest bits of each channel are dropped, so slight
                            // colour noise still compares equal
                            h = (h ^ (uint)(px[x] & unchecked((int)0xFCFCFCFC))) * 16777619u;
                        }
                        f.Seg[s][y] = h;
                        // The whole-row hash is built from the strip hashes in order, so two rows
                        // share it only when, barring collisions, every strip matches.
                        overall = (overall ^ h) * 16777619u;
                    }
                    f.Rows[y] = overall;
                }
            }
            finally
            {
                bmp.UnlockBits(d);
            }
            return f;
        }

        /// <summary>
        /// Grabs the region once, reports whether it is blank, and disposes the bitmap before
        /// returning.
        /// </summary>
        public static bool IsRegionBlank(Rectangle r)
        {
            Frame f = Grab(r);
            try { return IsBlank(f); }
            finally { f.Bmp.Dispose(); }
        }

        /// <summary>
        /// Returns the fraction of row positions whose whole-row hashes match; for 800 rows with
        /// 796 equal, the result is 0.995. Both frames must have the same height, because b is
        /// indexed by a's row count.
        /// </summary>
        private static double Similarity(Frame a, Frame b)
        {
            int same = 0;
            for (int i = 0; i < a.Rows.Length; i++)
                if (a.Rows[i] == b.Rows[i])
                    same++;
            return (double)same / a.Rows.Length;
        }

        private static void Wheel(int notches)
        {
            // Each notch is sent as 120 wheel units, the standard Windows delta per notch;
            // positive values scroll up.
            mouse_event(MOUSEEVENTF_WHEEL, 0, 0, notches * 120, UIntPtr.Zero);
        }

        private static void SaveDbg(Frame f)
        {
            // Writes a file only when DebugDir is set; the name carries the Settle call count, for
            // example s007.png for the seventh call.
            if (DebugDir != null)
                f.Bmp.Save(Path.Combine(DebugDir, "s" + SettleCalls.ToString("000") + ".png"));
        }

        public static string DebugDir;
        /// <summary>
        /// Diagnostic counters; Capture resets them, so they describe the most recent capture.
        /// </summary>
        public static int SettleCalls, SettleTimeouts, Steps;
        public static bool UsedKeys, FirstFrameBlank;
        private static bool useKeys;

        // Waits until the picture has stayed the same over three successive grabs,
        // or until three seconds have passed.
        private static Frame Settle(Rectangle r)
        {
            SettleCalls++;
            Frame cur = Grab(r);
            // stable counts consecutive matching pairs, so a frame is returned only after four
            // grabs in a row compare as equal, which takes at least about 270 ms of sleep; any
            // change resets the count to zero.
            int stable = 0;
            DateTime limit = DateTime.Now.AddMilliseconds(3000);
            while (DateTime.Now < limit)
            {
                Thread.Sleep(90);
                Frame next = Grab(r);
                bool same = Similarity(cur, next) > 0.999;
                // The earlier bitmap is freed here; the caller owns whichever frame is returned.
                cur.Bmp.Dispose();
                cur = next;
                stable = same ? stable + 1 : 0;
                if (stable >= 3) { SaveDbg(cur); return cur; }
            }
            // On timeout the last grab is returned anyway, and SettleTimeouts records how often
            // that happened.
            SettleTimeouts++;
            SaveDbg(cur);
            return cur;
        }

        private static Frame WaitAndSettle(Rectangle r, int ms)
        {
            Thread.Sleep(ms);
            return Settle(r);
        }

        private static Frame ScrollAndSettle(Rectangle r, int notches)
        {
            // The cursor is moved back to the region centre before every scroll, so the wheel
            // event is sent at that point.
            SetCursorPos(r.X + r.Width / 2, r.Y + r.Height / 2);
            ScrollSend(notches);
            Thread.Sleep(200);
            return Settle(r);
        }

        // Finds how far the picture moved between two consecutive frames, using the row
        // hashes of each segment. Only rows that are rare within their segment take part
        // in the scoring, and the shift is accepted only if enough segments move with it.
        public static int FindShift(uint[][] oldSeg, uint[][] curSeg, out bool[] isStatic)
        {
            // The old frame's row i + d is compared with the new frame's row i, so a positive
            // result means the content moved up by d rows, as it does when scrolling down. Both
            // arrays must hold Segs strips of equal height.
            int h = oldSeg[0].Length;
            isStatic = new bool[Segs];
            // the two frames must still overlap by at least this many rows
            int minSeg = Math.Max(24, h / Segs);
            // a row that occurs this often within its segment cannot prove an alignment
            int colourfulMax = Math.Max(4, h / 20);

            // A row counts as colourful in its strip when its hash occurs at most colourfulMax
            // times in the old frame. For h = 800 that limit is 40, and minSeg is 50, so shifts
            // from 1 to 750 are tried.
            bool[][] colourful = new bool[Segs][];
            for (int s = 0; s < Segs; s++)
            {
                Dictionary<uint, int> count = new Dictionary<uint, int>();
                foreach (uint v in oldSeg[s]) { int n; count.TryGetValue(v, out n); count[v] = n + 1; }
                colourful[s] = new bool[h];
                for (int i = 0; i < h; i++)
                    colourful[s][i] = count[oldSeg[s][i]] <= colourfulMax;
            }

            // number of colourful rows at or below each position
            int[] below = new int[h + 1];
            // below[d] is the number of colourful strip rows at index d or greater. These are
            // exactly the rows tested as i + d, so below[d] is how many comparisons can score for
            // shift d.
            for (int i = h - 1; i >= 0; i--)
            {
                int n = 0;
                for (int s = 0; s < Segs; s++)
                    if (colourful[s][i]) n++;
                below[i] = below[i + 1] + n;
            }

            int best = 0;
            double bestScore = 0;
            for (int d = 1; d <= h - minSeg; d++)
            {
                int weighted = 0;
                for (int s = 0; s < Segs; s++)
                {
                    uint[] os = oldSeg[s], cs = curSeg[s];
                    bool[] co = colourful[s];
                    for (int i = 0; i + d < h; i++)
                        if (co[i + d] && os[i + d] == cs[i])
                            weighted++;
                }
                // The score is weighted times the matched fraction: 300 matches out of 600
                // candidates scores 150 and beats 40 out of 40, which scores 40. Because the
                // comparison is strict, the smallest shift wins a tie.
                int denom = below[d];
                // a real page shift confirms itself in many independent strips, so it
                // is rewarded for the strength of its support on top of the fraction
                double score = denom <= 0 ? 0 : (double)weighted * weighted / denom;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = d;
                }
            }

            // best stays 0 when no shift scores above zero, which includes the case where h is no
            // larger than minSeg.
            if (best == 0) { Trace.AppendLine("  no candidate"); return 0; }

            // A segment moves when enough of its colourful rows reappear shifted by the best
            // offset; one that does not move but keeps its rows in place is static.
            int movedRows = 0, candidateRows = 0, movingSegs = 0;
            StringBuilder segs = new StringBuilder();
            for (int s = 0; s < Segs; s++)
            {
                uint[] os = oldSeg[s], cs = curSeg[s];
                bool[] co = colourful[s];
                int moved = 0, total = 0, stayed = 0, stillTotal = 0;
                for (int i = 0; i + best < h; i++)
                {
                    if (!co[i + best]) continue;
                    total++;
                    if (os[i + best] == cs[i]) moved++;
                }
                for (int i = 0; i < h; i++)
                {
                    if (!co[i]) continue;
                    stillTotal++;
                    if (os[i] == cs[i]) stayed++;
                }
                // A strip moves when at least 40% of its candidate rows, and at least 3 of them,
                // match at the chosen shift; with 20 candidates, 8 matches are enough. A strip is
                // static when it has 6 or more colourful rows and 85% of them match without
                // shifting.
                bool moving = total > 0 && moved >= total * 0.4 && moved >= 3;
                if (moving)
                {
                    movedRows += moved; candidateRows += total; movingSegs++;
                }
                else if (stillTotal >= 6 && stayed >= stillTotal * 0.85)
                    isStatic[s] = true;
                // Trace gets one letter per strip: M for moving, S for static, and a dot for
                // neither.
                segs.Append(moving ? 'M' : isStatic[s] ? 'S' : '.');
            }
            Trace.AppendLine("  best=" + best + " moving=" + movedRows + "/" + candidateRows + " segs=" + segs);
            // The shift is rejected unless at least one strip moves and the moving strips hold 6
            // or more matches in total.
            return movingSegs == 0 || movedRows < 6 ? 0 : best;
        }

        // the most common colour of each segment, sampled at every third pixel
        private static Color[] SegmentBackgrounds(Bitmap bmp)
        {
            Color[] bg = new Color[Segs];
            BitmapData d = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try
            {
                int[] px = new int[bmp.Width];
                Dictionary<int, int>[] votes = new Dictionary<int, int>[Segs];
                for (int s = 0; s < Segs; s++) votes[s] = new Dictionary<int, int>();
                // Every third row is sampled, and within each strip every third column counting
                // from the strip's start; raw pixel values are counted as votes.
                for (int y = 0; y < bmp.Height; y += 3)
                {
                    Marshal.Copy(new IntPtr(d.Scan0.ToInt64() + (long)y * d.Stride), px, 0, bmp.Width);
                    for (int s = 0; s < Segs; s++)
                        for (int x = SegStart(s, bmp.Width), to = SegStart(s + 1, bmp.Width); x < to; x += 3)
                        {
                            int n; votes[s].TryGetValue(px[x], out n); votes[s][px[x]] = n + 1;
                        }
                }
                for (int s = 0; s < Segs; s++)
                {
                    // The value with the most votes wins, and its alpha is forced to 255 so the
                    // fill is opaque; a strip with no samples keeps 0 and is filled with opaque
                    // black.
                    int best = 0, bestC = -1;
                    foreach (KeyValuePair<int, int> kv in votes[s])
                        if (kv.Value > bestC) { bestC = kv.Value; best = kv.Key; }
                    bg[s] = Color.FromArgb(255, Color.FromArgb(best));
                }
            }
            finally { bmp.UnlockBits(d); }
            return bg;
        }

        public static Bitmap Capture(Rectangle r, Func<bool> cancelled)
        {
            Trace.Length = 0;
            Steps = 0;
            SettleCalls = 0;
            SettleTimeouts = 0;
            useKeys = false;
            UsedKeys = false;
            FirstFrameBlank = false;
            Dbg.Log("scroll capture start region=" + r);
            Native.POINT restore;
            // The cursor position is saved so that the finally block can restore it on every exit
            // path.
            GetCursorPos(out restore);
            SetCursorPos(r.X + r.Width / 2, r.Y + r.Height / 2);

            List<Bitmap> pieces = new List<Bitmap>();
            Frame cur = null;
            try
            {
                cur = Settle(r);
                // Scrolls to the top 15 notches at a time, for at most 400 rounds or 90 seconds,
                // stopping once a step leaves the frame unchanged.
                DateTime limit = DateTime.Now.AddSeconds(90);
                for (int i = 0; i < 400 && DateTime.Now < limit; i++)
                {
                    if (cancelled()) return null;
                    Frame f = ScrollAndSettle(r, 15);
                    double s = Similarity(cur, f);
                    bool same = s > 0.995;
                    bool[] unused;
                    // A frame that changed only slightly still counts as the top unless FindShift,
                    // called with the frames swapped, finds that the content moved down, meaning
                    // the page really scrolled up.
                    if (!same && s > 0.9) same = FindShift(f.Seg, cur.Seg, out unused) <= 0;
                    if (i < 3 || same) Dbg.Log("to-top iteration " + i + " same=" + same);
                    cur.Bmp.Dispose();
                    cur = f;
                    if (same) break;
                }

                int w = r.Width, window = r.Height;
                int total = window;
                // k is the downward step in notches; it starts at 2 and is adapted after each
                // accepted step.
                int k = 2;
                FirstFrameBlank = IsBlank(cur);
                if (FirstFrameBlank) Dbg.Log("first frame is blank (the page has probably not been painted)");

                // The bitmap is cloned because cur's bitmap is disposed when cur is replaced,
                // while pieces keeps its images until the end.
                pieces.Add((Bitmap)cur.Bmp.Clone());
                // static segments are later painted over with their own background colour
                Color[] bgs = SegmentBackgrounds(cur.Bmp);

                // The cap is checked before each step, so the result can exceed MaxHeight by up to
                // one band.
                while (total < MaxHeight)
                {
                    if (cancelled()) return null;
                    Frame next = ScrollAndSettle(r, -k);
                    // When nothing moved, the first retry waits 450 ms and settles again, and the
                    // next two retries scroll again.
                    if (Similarity(cur, next) > 0.995)
                    {
                        bool progressed = false;
                        for (int tries = 0; tries < 3 && !progressed; tries++)
                        {
                            next.Bmp.Dispose();
                            next = tries == 0 ? WaitAndSettle(r, 450) : ScrollAndSettle(r, -k);
                            progressed = Similarity(cur, next) <= 0.995;
                            Trace.AppendLine("  no change, retry " + tries + " -> moved=" + progressed);
                        }
                        // Keys are tried only before the first accepted step, when the first frame
                        // was not blank and PageRegion.IsForegroundAt accepts the region centre.
                        if (!progressed && Steps == 0 && !useKeys && !FirstFrameBlank &&
                            PageRegion.IsForegroundAt(new Point(r.X + r.Width / 2, r.Y + r.Height / 2)))
                        {
                            Dbg.Log("wheel does not scroll this window; switching to Page Down / Home");
                            useKeys = true;
                            UsedKeys = true;
                            next.Bmp.Dispose();
                            // the wheel may not have reached the top either, so go there
                            // with Home and take the first frame again
                            Frame first = ScrollAndSettle(r, 1);
                            pieces[0].Dispose();
                            pieces[0] = (Bitmap)first.Bmp.Clone();
                            bgs = SegmentBackgrounds(first.Bmp);
                            cur.Bmp.Dispose(); cur = first;
                            next = ScrollAndSettle(r, -1);
                            progressed = Similarity(cur, next) <= 0.995;
                            Trace.AppendLine("  keyboard fallback -> moved=" + progressed);
                        }
                        // If the frame still has not changed, the capture ends with the pieces
                        // gathered so far.
                        if (!progressed) { next.Bmp.Dispose(); break; }
                    }
                    bool[] isStatic;
                    // cur is the old frame and next the new one, so d is how far the content moved
                    // up.
                    int d = FindShift(cur.Seg, next.Seg, out isStatic);
                    if (d <= 0)
                    {
                        // the page may not have settled yet, so look once more
                        next.Bmp.Dispose();
                        Thread.Sleep(450);
                        next = Settle(r);
                        d = FindShift(cur.Seg, next.Seg, out isStatic);
                    }
                    Trace.AppendLine("k=" + k + " d=" + d);
                    Dbg.Log("step k=" + k + " d=" + d + " total=" + total);
                    if (d <= 0)
                    {
                        next.Bmp.Dispose();
                        // A one-notch step has nothing smaller to fall back to.
                        if (k <= 1) break;
                        // scroll back by the same step; if that returns to the last accepted
                        // frame, the step was too large and is tried again at half the size
                        Frame big = ScrollAndSettle(r, k);
                        bool moved = Similarity(cur, big) > 0.98;
                        big.Bmp.Dispose();
                        if (!moved) break;
                        k = Math.Max(1, k / 2);
                        continue;
                    }

                    // Steps counts accepted bands and gates the keyboard fallback. The content
                    // moved up by d rows, so for an 800-row window and d = 300 the band is rows
                    // 500 to 799 of the new frame.
                    Steps++;
                    // Only the newly revealed strip at the bottom is kept; segments that did
                    // not move are painted over with their background colour.
                    Bitmap band = next.Bmp.Clone(new Rectangle(0, window - d, w, d),
                        PixelFormat.Format32bppPArgb);
                    using (Graphics g = Graphics.FromImage(band))
                    {
                        for (int s = 0; s < Segs; s++)
                        {
                            if (!isStatic[s]) continue;
                            using (SolidBrush b = new SolidBrush(bgs[s]))
                                g.FillRectangle(b, SegStart(s, w), 0, SegStart(s + 1, w) - SegStart(s, w), d);
                        }
                    }
                    pieces.Add(band);
                    total += d;
                    // The new frame becomes the reference for the next shift, and then k is
                    // rescaled. With k = 2, window = 800 and d = 160, the next step is round(2 ×
                    // 0.6 × 800 / 160) = 6 notches, clamped to the range 1 to 40; d is positive
                    // here, so the division is defined.
                    cur.Bmp.Dispose();
                    cur = next;
                    // aim the next step at about 0.6 of the window height
                    k = Math.Max(1, Math.Min(40, (int)Math.Round(k * 0.6 * window / d)));
                }

                // Pieces are drawn top to bottom; their heights are the window plus each accepted
                // d, which together add up to total.
                Bitmap result = new Bitmap(w, total, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(result))
                {
                    int y = 0;
                    foreach (Bitmap p in pieces)
                    {
                        g.DrawImageUnscaled(p, 0, y);
                        y += p.Height;
                    }
                }
                return result;
            }
            finally
            {
                // Runs on every exit, including cancellation, which returns null, and exceptions.
                // All pieces and the current frame are freed and the cursor is restored; the
                // returned result is a separate bitmap and is not affected.
                foreach (Bitmap p in pieces) p.Dispose();
                if (cur != null) cur.Bmp.Dispose();
                SetCursorPos(restore.X, restore.Y);
            }
        }
    }
}
