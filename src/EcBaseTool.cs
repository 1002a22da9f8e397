/*
 * Two WinForms list controls whose pixel geometry all runs through the shared Dpi scale factor, so
 * changing Dpi.Scale changes every later measurement. EntryList is fully owner-drawn: it paints
 * the confirmed Entries, an optional trailing pending row built from the Pend* fields, hover
 * states, a drop indicator and its own scrollbar thumb. It never edits Entries itself and only
 * raises Request* events for the host to act on. BaseGrid hosts one RowPanel with three text boxes
 * per row, hides cleared rows in a pool for reuse, and reorders or deletes rows in place. Its bulk
 * flag keeps programmatic fills from raising Changed, and ReadInto copies the non-blank rows into
 * a FormData.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EcBaseTool
{
    internal static class Dpi
    {
        /// <summary>
        /// Multiplier applied by S and R; the default of 1 passes design pixels through unchanged.
        /// </summary>
        public static float Scale = 1f;
        /// <summary>
        /// Rounds to the nearest pixel, so at Scale 1.25 the 46px row height becomes 57.5, which
        /// Math.Round takes to the even neighbour 58.
        /// </summary>
        public static int S(int v) { return (int)Math.Round(v * Scale); }
        /// <summary>
        /// Each component is scaled on its own, so the right or bottom edge can differ by a pixel
        /// from scaling x+w as a whole.
        /// </summary>
        public static Rectangle R(int x, int y, int w, int h)
        { return new Rectangle(S(x), S(y), S(w), S(h)); }
    }

    /// <summary>
    /// Owner-drawn, virtually scrolled list in which row i occupies the pixels i*RowH to (i+1)*RowH
    /// in content space, shifted up by scroll.
    /// </summary>
    internal class EntryList : Control
    {
        /// <summary>
        /// Row indices passed by these events are positions in Entries at the moment of the click.
        /// </summary>
        public event Action<int> RequestEdit;
        public event Action<int> RequestDelete;
        /// <summary>
        /// Arguments are the source row and a drop gap index from 0 to Count, not yet adjusted for
        /// removing the source row.
        /// </summary>
        public event Action<int, int> RequestMove;
        public event Action RequestCommit;
        public event Action RequestDiscard;

        /// <summary>
        /// Only read here; deletes, moves and edits requested through the events are left to the
        /// host.
        /// </summary>
        public List<Entry> Entries = new List<Entry>();
        /// <summary>
        /// Has no effect on the pending row, which is never drawn as editing.
        /// </summary>
        public int EditIndex = -1;                 // 正在改的已确认条目
        /// <summary>
        /// When true, one extra row after the last entry is painted from PendName and PendMeta and
        /// carries commit and cancel buttons instead of delete.
        /// </summary>
        public bool HasPending;                    // 当前表单有未确认内容
        public string PendName = "";
        public string PendCheck = "";
        public string PendMeta = "";
        /// <summary>
        /// Only the sign is read here: any value of 0 or more switches the label and therefore the
        /// measured button width.
        /// </summary>
        public int PendReplace = -1;               // 决定确认按钮的文案（添加/应用替换）

        private int RowH { get { return Dpi.S(46); } }
        /// <summary>
        /// Pixel offset of the content top; ClampScroll keeps it within 0..MaxScroll after each
        /// change.
        /// </summary>
        private int scroll;
        private int hover = -1;
        private bool hoverDel, hoverGo, hoverNo;
        private bool dragging;
        private int dragFrom = -1, dropAt = -1;
        private bool barDrag;
        private bool hoverBar;
        private int barGrabY;
        /// <summary>
        /// Row waiting to be scrolled into view; kept when Height is 0 so OnPaint can apply it once
        /// the control has a size.
        /// </summary>
        private int wantRow = -1;

        public EntryList()
        {
            // With UserPaint and double buffering all drawing happens in OnPaint, and ResizeRedraw
            // repaints on resize so the thumb and button positions are recomputed.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
        }

        /// <summary>
        /// Includes the pending row, so every scroll, hit-test and drag calculation treats it as a
        /// normal row slot.
        /// </summary>
        private int Count { get { return Entries.Count + (HasPending ? 1 : 0); } }
        /// <summary>
        /// Leaves 4px of slack below the last row; with 10 rows of 46px and Height 300 this gives
        /// 460 - 300 + 4 = 164.
        /// </summary>
        private int MaxScroll { get { return Math.Max(0, Count * RowH - Height + Dpi.S(4)); } }

        private void ClampScroll()
        {
            int m = MaxScroll;
            if (scroll < 0) scroll = 0;
            if (scroll > m) scroll = m;
        }

        // ---- 竖向滚动条 ----
        private Rectangle ThumbRect()
        {
            // Returns Empty when everything fits, which turns off painting, hit-testing and the
            // simulation helpers for the bar.
            int total = Count * RowH;
            if (total <= Height) return Rectangle.Empty;
            int track = Height - Dpi.S(6);
            // Thumb length is the visible fraction of the track, computed in long to avoid
            // overflow; with track 294, Height 300 and total 460 it is 191.
            int thumb = (int)((long)track * Height / total);
            if (thumb < Dpi.S(26)) thumb = Dpi.S(26);
            if (thumb > track) thumb = track;
            int m = MaxScroll;
            // Maps scroll 0..m onto 0..(track - thumb) below a 3px margin; in the example, scroll
            // 164 puts the thumb top at 3 + 103 = 106.
            int y = Dpi.S(3) + (m <= 0 ? 0 : (int)((long)(track - thumb) * scroll / m));
            return new Rectangle(Width - Dpi.S(9), y, Dpi.S(6), thumb);
        }
        /// <summary>
        /// Hit strip is 14px wide and spans the full height, wider than the 6px thumb, and is Empty
        /// whenever the thumb is.
        /// </summary>
        private Rectangle BarHit()
        {
            Rectangle th = ThumbRect();
            return th.IsEmpty ? Rectangle.Empty
                : new Rectangle(Width - Dpi.S(14), 0, Dpi.S(14), Height);
        }

        // 让某条确保可见；idx>=Count 时取最后一条
        public void EnsureVisible(int idx)
        {
            // Negative indices are ignored; the stored request is applied immediately if the
            // control has a height, otherwise at the next paint.
            if (idx < 0) return;
            if (idx >= Count) idx = Math.Max(0, Count - 1);
            wantRow = idx;
            ApplyWant();
            Invalidate();
        }

        // 把未确认行送进视口；最后一条直接滚到底。
        public void ScrollToPending() { EnsureVisible(Count - 1); }

        /// <summary>
        /// Scrolls the least amount needed to show wantRow and then clears the request.
        /// </summary>
        private void ApplyWant()
        {
            if (wantRow < 0 || Height <= 0) return;
            // The last row, which is the pending row when one exists, goes straight to MaxScroll
            // so the bottom slack is shown too.
            if (wantRow >= Count - 1) { scroll = MaxScroll; wantRow = -1; return; }
            int rh = RowH;
            int top = wantRow * rh, bot = top + rh;
            // Scrolls up to the row top if it is above the view; otherwise aligns its bottom 2px
            // above the edge, e.g. row 5 with rh 46 and Height 200 gives scroll 276 - 198 = 78.
            if (top < scroll) scroll = top;
            else if (bot > scroll + Height - Dpi.S(2)) scroll = bot - Height + Dpi.S(2);
            ClampScroll();
            wantRow = -1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush bg = new SolidBrush(Color.White)) g.FillRectangle(bg, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int rh = RowH;
            int count = Count;
            // A deferred request is resolved before clamping, because Entries may have shrunk
            // since the last paint and MaxScroll with it.
            ApplyWant();
            ClampScroll();
            for (int i = 0; i < count; i++)
            {
                int y = i * rh - scroll;
                // Rows entirely above or below the viewport are skipped.
                if (y + rh < 0 || y > Height) continue;
                // The pending row always sits at index Entries.Count.
                bool pend = HasPending && i == Entries.Count;
                bool editing = !pend && i == EditIndex;
                Rectangle row = new Rectangle(0, y, Width, rh - 1);
                // Background priority: the editing tint wins over hover, and hover wins over the
                // pending tint.
                if (editing) using (SolidBrush b = new SolidBrush(Theme.RowEdit)) g.FillRectangle(b, row);
                else if (i == hover) using (SolidBrush b = new SolidBrush(Theme.RowHover)) g.FillRectangle(b, row);
                else if (pend) using (SolidBrush b = new SolidBrush(Color.FromArgb(242, 251, 245))) g.FillRectangle(b, row);
                if (editing)
                    using (SolidBrush b = new SolidBrush(Theme.Accent))
                        g.FillRectangle(b, new Rectangle(0, y + 6, Dpi.S(3), rh - 13));
                using (Pen p = new Pen(Color.FromArgb(240, 243, 248)))
                    g.DrawLine(p, Dpi.S(8), y + rh - 1, Width - Dpi.S(8), y + rh - 1);

                // 拖拽手柄
                using (SolidBrush hb = new SolidBrush(Color.FromArgb(203, 210, 222)))
                    for (int d = 0; d < 3; d++)
                    {
                        // Three pairs of dots spaced 7px apart, centred on the row, mark the grip
                        // area that OnMouseDown treats as a drag handle.
                        int yy = y + rh / 2 - Dpi.S(7) + d * Dpi.S(7);
                        g.FillEllipse(hb, Dpi.S(12), yy, Dpi.S(3), Dpi.S(3));
                        g.FillEllipse(hb, Dpi.S(17), yy, Dpi.S(3), Dpi.S(3));
                    }

                Color title = Theme.TextColor, sub = Theme.Muted;
                string name, meta;
                if (pend) { name = PendName.Length > 0 ? PendName : "（未填 Name）"; meta = PendMeta; }
                else
                {
                    Entry en = Entries[i];
                    name = en.Name.Length > 0 ? en.Name : "（无名）";
                    List<string> tags = new List<string>(); int n = 0;
                    // Collects distinct group tags in first-seen order while counting bases across
                    // every group, including groups with repeated tags.
                    foreach (GroupItem gi in en.Groups) { if (!tags.Contains(gi.Tag)) tags.Add(gi.Tag); n += gi.Bases.Count; }
                    string ts = tags.Count > 0 ? string.Join(" / ", tags.ToArray()) : "—";
                    // For example, Check "abc" with groups PS(2), PS(1), CS(3) shows "abc   PS /
                    // CS · 6 BASE".
                    meta = en.Check + "   " + ts + " · " + n + " BASE";
                }
                int textX = Dpi.S(30);
                // On the pending row the text stops 10px before the commit button; other rows
                // reserve 70px on the right for the delete label, and the width never drops below
                // 60.
                int textW = (pend ? CommitRect(y).Left - Dpi.S(10) : Width - Dpi.S(70)) - textX;
                if (textW < Dpi.S(60)) textW = Dpi.S(60);
                Rectangle t1 = new Rectangle(textX, y + Dpi.S(6), textW, Dpi.S(20));
                Rectangle t2 = new Rectangle(textX, y + Dpi.S(26), textW, Dpi.S(18));
                TextRenderer.DrawText(g, Theme.Short(name, 42), Theme.Bold, t1, title,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, Theme.Short(meta, 70), Theme.Small, t2, sub,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

                if (pend)
                {
                    Rectangle cm = CommitRect(y), cn = CancelRect(y);
                    // The commit button darkens only while the pointer is over that button on this
                    // row.
                    using (GraphicsPath pth = Theme.Round(cm, 5))
                    using (SolidBrush sb = new SolidBrush(i == hover && hoverGo ? Color.FromArgb(35, 95, 205) : Theme.Accent))
                    { g.FillPath(sb, pth); }
                    TextRenderer.DrawText(g, CommitLabel, Theme.Small, cm, Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                    TextRenderer.DrawText(g, "取消", Theme.Small, cn,
                        (i == hover && hoverNo) ? Theme.Warn : Theme.Muted,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                }
                else
                {
                    Rectangle del = DelRect(y);
                    bool dh = i == hover && hoverDel;
                    TextRenderer.DrawText(g, "删除", Theme.Small, del,
                        dh ? Theme.Warn : Theme.Muted,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }

            // The indicator is drawn on the boundary above row dropAt, which is the gap where the
            // dragged row will be inserted.
            if (dragging && dropAt >= 0)
            {
                int yy = dropAt * rh - scroll;
                using (Pen p = new Pen(Theme.Accent, 2)) g.DrawLine(p, Dpi.S(8), yy, Width - Dpi.S(8), yy);
            }
            // Placeholder is shown only when there are neither entries nor a pending row.
            if (Entries.Count == 0 && !HasPending)
            {
                Rectangle em = new Rectangle(Dpi.S(16), Dpi.S(24), Width - Dpi.S(32), Dpi.S(60));
                TextRenderer.DrawText(g, "还没有条目 · 填好表单内容后会即时出现在这里",
                    Theme.Small, em, Color.FromArgb(170, 178, 192), TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            }

            Rectangle thumb = ThumbRect();
            if (!thumb.IsEmpty)
            {
                // Grey level goes from 220 idle to 186 on hover to 148 while dragging, with the
                // blue channel 12 higher for a cool tint.
                int c = barDrag ? 148 : (hoverBar ? 186 : 220);
                using (GraphicsPath thp = Theme.Round(thumb, Dpi.S(3)))
                using (SolidBrush tb = new SolidBrush(Color.FromArgb(c, c + 4, c + 12)))
                    g.FillPath(tb, thp);
            }
        }

        private int RowAt(int clientY)
        {
            // Returns -1 for points below the last row.
            int i = (clientY + scroll) / RowH;
            return i < 0 || i >= Count ? -1 : i;
        }
        private Rectangle DelRect(int rowY)
        { return new Rectangle(Width - Dpi.S(44) - Dpi.S(20), rowY + Dpi.S(13), Dpi.S(40), Dpi.S(20)); }
        /// <summary>
        /// The pending row has no delete target; the label rectangle is inflated 4px sideways and
        /// 6px vertically to make clicking easier.
        /// </summary>
        private bool InDelete(int idx, Point p)
        {
            if (HasPending && idx >= Entries.Count) return false;
            Rectangle dr = DelRect(idx * RowH - scroll);
            dr.Inflate(Dpi.S(4), Dpi.S(6));
            return dr.Contains(p);
        }
        /// <summary>
        /// Uses the same row-position formula as painting, but without the inflation InDelete
        /// applies.
        /// </summary>
        public Rectangle DeleteHotspot(int idx) { return DelRect(idx * RowH - scroll); }

        // 添加/替换 的按钮文案随模式变化。宽度随文案自适应，
        // 避免“应用替换”三个字被裁成“应用替”。
        private string CommitLabel { get { return PendReplace < 0 ? "添加" : "应用替换"; } }
        private Rectangle CommitRect(int rowY)
        {
            // Button width fits the measured label plus 18px of padding, at least 54px, with its
            // right edge at Width - 70 so it ends just before Cancel at Width - 64.
            int w = TextRenderer.MeasureText(CommitLabel, Theme.Small).Width + Dpi.S(18);
            if (w < Dpi.S(54)) w = Dpi.S(54);
            return new Rectangle(Width - Dpi.S(70) - w, rowY + Dpi.S(11), w, Dpi.S(24));
        }
        private Rectangle CancelRect(int rowY)
        { return new Rectangle(Width - Dpi.S(64), rowY + Dpi.S(11), Dpi.S(40), Dpi.S(24)); }
        public Rectangle CommitHotspot(int idx) { return CommitRect(idx * RowH - scroll); }
        public Rectangle CancelHotspot(int idx) { return CancelRect(idx * RowH - scroll); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // While the thumb is held, the pointer position is converted directly into a scroll
            // offset and row hover is not updated.
            if (barDrag)
            {
                Rectangle th = ThumbRect();
                // Here track is the free travel left for the thumb top, i.e. the track length
                // minus the thumb length.
                int track = Height - Dpi.S(6) - th.Height;
                int m = MaxScroll;
                if (track > 0 && m > 0 && !th.IsEmpty)
                {
                    // Subtracting the grab offset keeps the thumb from jumping so the grabbed
                    // point stays under the pointer.
                    int y = e.Y - barGrabY - Dpi.S(3);
                    if (y < 0) y = 0;
                    if (y > track) y = track;
                    // Inverse of ThumbRect: with m 164 and free travel 103, a thumb top of 50
                    // gives scroll 164 * 50 / 103 = 79.
                    scroll = (int)((long)m * y / track);
                    ClampScroll();
                    Invalidate();
                }
                return;
            }
            // Entering the bar strip clears all row hover state, and the row checks below are
            // skipped while the pointer stays there.
            bool bh = BarHit().Contains(e.Location);
            if (bh != hoverBar)
            {
                hoverBar = bh;
                if (bh) { hover = -1; hoverDel = false; hoverGo = false; hoverNo = false;
                    Cursor = Cursors.Default; }
                Invalidate();
            }
            if (bh) return;
            int row = RowAt(e.Y);
            bool dh = row >= 0 && InDelete(row, e.Location);
            bool pend = HasPending && row >= Entries.Count && row >= 0;
            bool gh = pend && CommitRect(row * RowH - scroll).Contains(e.Location);
            bool nh = pend && CancelRect(row * RowH - scroll).Contains(e.Location);
            // During a row drag, hover is frozen and only the drop gap follows the pointer,
            // rounded to the nearest boundary: with rh 46 and content y 70, (70 + 23) / 46 = 2.
            if (dragging)
            {
                int rh = RowH;
                int at = (e.Y + scroll + rh / 2) / rh;
                if (at < 0) at = 0; if (at > Count) at = Count;
                if (at != dropAt) { dropAt = at; Invalidate(); }
                return;
            }
            // Repaints only when one of the hover flags or the hovered row actually changed.
            if (row != hover || dh != hoverDel || gh != hoverGo || nh != hoverNo)
            {
                hover = row; hoverDel = dh; hoverGo = gh; hoverNo = nh;
                Cursor = row >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Hover state is kept while a drag holds capture, because the pointer can leave the
            // control during it.
            if (!dragging && !barDrag && (hover != -1 || hoverBar)) { hover = -1; hoverDel = false; hoverGo = false; hoverNo = false; hoverBar = false; Invalidate(); }
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Rectangle hit = BarHit();
            if (!hit.IsEmpty && hit.Contains(e.Location))
            {
                Rectangle th = ThumbRect();
                if (th.Contains(e.Location))
                {
                    barDrag = true; barGrabY = e.Y - th.Y; Capture = true; Invalidate();
                }
                else
                {
                    // A click on the track outside the thumb pages by the viewport minus one row,
                    // and by at least one row.
                    int page = Math.Max(RowH, Height - RowH);
                    scroll += (e.Y < th.Y ? -page : page);
                    ClampScroll(); Invalidate();
                }
                return;
            }
            int row = RowAt(e.Y);
            if (row < 0) return;
            // On the pending row only the two buttons respond; it cannot be dragged, deleted or
            // edited.
            if (HasPending && row >= Entries.Count)
            {
                Rectangle cm = CommitRect(row * RowH - scroll);
                if (cm.Contains(e.Location)) { if (RequestCommit != null) RequestCommit(); return; }
                Rectangle cn = CancelRect(row * RowH - scroll);
                if (cn.Contains(e.Location)) { if (RequestDiscard != null) RequestDiscard(); return; }
                return;
            }
            // A press in the left 26px grip starts a reorder; capturing the mouse keeps move and
            // up events coming even outside the control.
            if (e.X < Dpi.S(26)) { dragFrom = row; dragging = true; dropAt = row; Capture = true; return; }
            if (InDelete(row, e.Location)) { if (RequestDelete != null) RequestDelete(row); return; }
            if (RequestEdit != null) RequestEdit(row);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (barDrag)
            {
                barDrag = false; Capture = false;
                int m = MaxScroll;
                // On release the scroll snaps to a whole row unless it is at either end: 79 with
                // rh 46 rounds to 2 rows, which is 92.
                if (scroll > 0 && scroll < m)
                    scroll = (int)Math.Round(scroll / (double)RowH) * RowH;
                ClampScroll(); Invalidate();
                return;
            }
            if (dragging)
            {
                dragging = false; Capture = false;
                int f = dragFrom, t = dropAt;
                dragFrom = -1; dropAt = -1; Invalidate();
                // Gaps f and f + 1 leave the row where it was, so no move is requested for them.
                if (f >= 0 && t >= 0 && t != f && t != f + 1 && RequestMove != null)
                    RequestMove(f, t);
            }
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each 120-unit notch moves one row; a positive delta scrolls up.
            scroll -= e.Delta / 120 * RowH;
            ClampScroll(); Invalidate();
        }
        /// <summary>
        /// Also cancels hover, thumb drag and any deferred EnsureVisible request.
        /// </summary>
        public void ResetScroll() { scroll = 0; hover = -1; hoverBar = false; barDrag = false; wantRow = -1; Invalidate(); }
        public int ScrollTop { get { return scroll; } }
        public int ScrollMax { get { return MaxScroll; } }
        /// <summary>
        /// Reports the thumb as "top,height" in client pixels, or "none" when there is no
        /// scrollbar.
        /// </summary>
        public string BarState()
        {
            Rectangle th = ThumbRect();
            return th.IsEmpty ? "none" : th.Y + "," + th.Height;
        }
        /// <summary>
        /// Drives the real handlers: press at the thumb centre, move, then release, which snaps to
        /// a row. Because the grab offset is half the thumb, the thumb centre ends near y.
        /// </summary>
        public void SimBarDrag(int y)
        {
            Rectangle th = ThumbRect();
            if (th.IsEmpty) return;
            int x = Width - Dpi.S(4);
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, th.Y + th.Height / 2, 0));
            OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x, y, 0));
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }
        /// <summary>
        /// Press and release at y: off the thumb this pages once, and on the thumb it only starts
        /// and ends a drag, which still snaps the scroll.
        /// </summary>
        public void SimBarClick(int y)
        {
            if (ThumbRect().IsEmpty) return;
            int x = Width - Dpi.S(4);
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }
    }

    // 每行独占一块双缓冲 Panel。
    internal class RowPanel : Panel
    {
        /// <summary>
        /// Double buffering the row panel reduces flicker when its separator, grip and delete cross
        /// are repainted.
        /// </summary>
        public RowPanel() { DoubleBuffered = true; }
    }

    // ---- 基地址输入行（清空时把行控件回收进池里复用）----
    internal class BaseGrid : Panel
    {
        /// <summary>
        /// Also raised for text edits outside bulk mode and by ApplyChip.
        /// </summary>
        public event Action Changed;   // 条目数/拖拽顺序发生变化

        public int RowH { get { return Dpi.S(34); } }
        public List<RowUi> Rows = new List<RowUi>();
        /// <summary>
        /// Rows hidden by Clear stay parented here with their handlers attached, and AddRow reuses
        /// them last-in first-out.
        /// </summary>
        private readonly List<RowUi> pool = new List<RowUi>();
        /// <summary>
        /// While set, TextChanged does not raise Changed and AddRow skips its own layout pass.
        /// </summary>
        private bool bulk;
        private bool dragging;
        private int dragFrom = -1, dropAt = -1;
        public int ColAddrX, ColAddrW, ColGrpX, ColGrpW,
            ColSizeX, ColSizeW, ColDelX;
        public int CreatedTotal;       // 累计真正 new 出来的行数（诊断用）

        public BaseGrid()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
            AutoScroll = true;
        }

        public int Count { get { return Rows.Count; } }
        /// <summary>
        /// Fallback group for rows with an empty group box in ReadInto; ApplyChip replaces it.
        /// </summary>
        public string ActiveGroup = "PS";
        /// <summary>
        /// Set when the pointer enters a row panel or one of its boxes gains focus; -1 after Clear.
        /// </summary>
        public int ActiveRow = -1;

        public void Clear()
        {
            // Saves and restores the flag so a Clear inside FillRows does not end bulk mode early.
            bool b = bulk; bulk = true;
            // Rows are hidden rather than removed or disposed, which is what lets AddRow recycle
            // them.
            foreach (RowUi r in Rows) { r.Box.Visible = false; pool.Add(r); }
            Rows.Clear(); ActiveRow = -1;
            bulk = b;
            if (!bulk) Invalidate();
        }
        public void FillRows(IEnumerable<string[]> data, string defGrp)
        {
            bulk = true;
            try
            {
                Clear();
                foreach (string[] v in data)
                {
                    // Each array holds address, size and group in that order; missing elements
                    // become empty, and the group falls back to defGrp.
                    string a = v.Length > 0 ? v[0] : "", s = v.Length > 1 ? v[1] : "", gp = v.Length > 2 ? v[2] : defGrp;
                    AddRow(a, s, gp);
                }
                // The grid always ends up with at least one row, even for empty data.
                if (Rows.Count == 0) AddRow("", "", defGrp);
            }
            finally { bulk = false; }
            // Layout runs once after all rows are added instead of once per row.
            LayoutRows();
        }
        public RowUi AddRow(string addr, string size, string grp)
        {
            bool b = bulk; bulk = true;
            RowUi r;
            bool fresh = false;
            if (pool.Count > 0)
            {
                // Text is assigned while bulk is set, so refilling a recycled row does not raise
                // Changed.
                r = pool[pool.Count - 1]; pool.RemoveAt(pool.Count - 1);
                r.Addr.Text = addr; r.Grp.Text = grp; r.Size.Text = size;
                r.Box.Visible = true;
            }
            else
            {
                r = new RowUi();
                CreatedTotal++;
                r.Box = new RowPanel { BackColor = Color.White, Height = RowH };
                r.Addr = MakeEdit(r.Box, addr);
                r.Grp = MakeEdit(r.Box, grp);
                r.Size = MakeEdit(r.Box, size);
                fresh = true;
            }
            // The handlers read r.Idx when they fire, so Reindex keeps them pointing at the row's
            // current position.
            r.Idx = Rows.Count;
            // Handlers are attached only to new rows; pooled rows still have theirs, so attaching
            // again would fire each one twice.
            if (fresh)
            {
                r.Box.Paint += (s, e) => PaintRow(r, e.Graphics);
                r.Box.MouseDown += (s, e) => RowMouseDown(r, e);
                r.Box.MouseMove += (s, e) => RowMouseMove(r, e);
                r.Box.MouseUp += (s, e) => RowMouseUp(r, e);
                r.Box.MouseEnter += (s, e) => { ActiveRow = r.Idx; };
                r.Addr.Enter += (s, e) => ActiveRow = r.Idx;
                r.Grp.Enter += (s, e) => ActiveRow = r.Idx;
                r.Size.Enter += (s, e) => ActiveRow = r.Idx;
                // 用户编辑内容变化时通知外部（批量赋值期间不触发）
                EventHandler ch = (s, e) => { if (!bulk && Changed != null) Changed(); };
                r.Addr.TextChanged += ch; r.Grp.TextChanged += ch; r.Size.TextChanged += ch;
                // Only new rows are added to Controls because pooled rows are still children.
                Controls.Add(r.Box);
            }
            Rows.Add(r);
            // Restores the caller's flag and lays out only when not nested inside a bulk
            // operation.
            bulk = b;
            if (!bulk) LayoutRows();
            return r;
        }
        private static TextBox MakeEdit(Control parent, string text)
        {
            TextBox t = new TextBox { Text = text, BorderStyle = BorderStyle.FixedSingle, Font = Theme.Base, BackColor = Color.White };
            parent.Controls.Add(t);
            return t;
        }

        // ---- 自绘：分隔线 / 拖拽手柄 / 删除叉 ----
        private void PaintRow(RowUi r, Graphics g)
        {
            // 整行行底由各控件（白）覆盖，只需画分隔线 + 手柄 + 叉
            Panel box = r.Box;
            // The separator runs from the left edge to the end of the delete column.
            using (Pen dash = new Pen(Color.FromArgb(238, 241, 246)))
                g.DrawLine(dash, Dpi.S(4), box.Height - 1, ColDelX + Dpi.S(24), box.Height - 1);

            using (SolidBrush hb = new SolidBrush(Color.FromArgb(205, 212, 224)))
            {
                int hx = Dpi.S(9), hy = box.Height / 2;
                for (int d = 0; d < 3; d++)
                {
                    g.FillEllipse(hb, hx, hy - Dpi.S(8) + d * Dpi.S(7), Dpi.S(3), Dpi.S(3));
                    g.FillEllipse(hb, hx + Dpi.S(5), hy - Dpi.S(8) + d * Dpi.S(7), Dpi.S(3), Dpi.S(3));
                }
            }

            // The cross is drawn in the same rectangle RowMouseDown tests, so the visible X is
            // exactly the click target.
            Rectangle del = DelRect(r);
            using (SolidBrush db = new SolidBrush(Color.FromArgb(150, 158, 172)))
            using (Pen dp = new Pen(db, Math.Max(1, Dpi.S(2))))
            {
                int inset = Dpi.S(5);
                g.DrawLine(dp, del.Left + inset, del.Top + inset, del.Right - inset, del.Bottom - inset);
                g.DrawLine(dp, del.Right - inset, del.Top + inset, del.Left + inset, del.Bottom - inset);
            }
        }
        
        private Rectangle DelRect(RowUi r)
        {
            int cy = r.Box.Height / 2;
            int sz = Dpi.S(14);
            // A 14px square centred in the 24px delete column and vertically centred in the row.
            return new Rectangle(ColDelX + (Dpi.S(24) - sz) / 2, cy - Dpi.S(7), sz, sz);
        }
        private void RowMouseDown(RowUi r, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            // The delete target is checked first, then the left 26px grip, which starts a drag and
            // captures the mouse on that row panel.
            if (DelRect(r).Contains(e.Location)) { DeleteRow(r); return; }
            if (e.X < Dpi.S(26)) { dragFrom = r.Idx; dragging = true; dropAt = r.Idx; r.Box.Capture = true; }
        }
        /// <summary>
        /// Converts a point from a child panel into grid client coordinates by way of screen
        /// coordinates.
        /// </summary>
        private int GridY(Control c, MouseEventArgs e)
        {
            Point p = c.PointToScreen(e.Location);
            return PointToClient(p).Y;
        }
        private void RowMouseMove(RowUi r, MouseEventArgs e)
        {
            if (!dragging) return;
            // AutoScrollPosition.Y is zero or negative, so subtracting it gives content
            // coordinates; scrolled 40px, a client y of 100 is content y 140.
            int y = GridY(r.Box, e) - AutoScrollPosition.Y;
            int at = (y + RowH / 2) / RowH;
            if (at < 0) at = 0; if (at > Rows.Count) at = Rows.Count;
            if (at != dropAt) { dropAt = at; Invalidate(); }
        }
        private void RowMouseUp(RowUi r, MouseEventArgs e)
        {
            if (!dragging) return;
            dragging = false; r.Box.Capture = false;
            int f = dragFrom, t = dropAt;
            dragFrom = -1; dropAt = -1; Invalidate();
            // Removing the source shifts later gaps down by one, so t > f is adjusted: moving row
            // 1 to gap 4 inserts at index 3.
            if (f < 0 || t < 0) return;
            if (t == f || t == f + 1) return;
            RowUi item = Rows[f]; Rows.RemoveAt(f);
            int idx = t > f ? t - 1 : t;
            if (idx < 0) idx = 0; if (idx > Rows.Count) idx = Rows.Count;
            Rows.Insert(idx, item);
            Reindex();
            LayoutRows();
            FireChanged();
        }
        private void Reindex()
        { for (int i = 0; i < Rows.Count; i++) Rows[i].Idx = i; }
        /// <summary>
        /// The last remaining row is never deleted; deleted rows are disposed rather than pooled.
        /// </summary>
        public void DeleteRow(RowUi r)
        {
            if (Rows.Count <= 1) return;
            Controls.Remove(r.Box); r.Box.Dispose(); Rows.Remove(r);
            Reindex(); LayoutRows(); FireChanged();
        }
        private void FireChanged()
        { if (Changed != null) Changed(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (dragging && dropAt >= 0)
            {
                // Converts the content-space gap back into client coordinates by adding the scroll
                // offset.
                int y = dropAt * RowH + AutoScrollPosition.Y;
                using (Pen line = new Pen(Theme.Accent, Dpi.S(2)))
                    e.Graphics.DrawLine(line, Dpi.S(6), y, Width - Dpi.S(22), y);
            }
        }
        // 行布局按本机 DPI 伸缩；地址列占用其余列之外的剩余宽度。
        public void LayoutRows()
        {
            // Scrollbar width is always reserved and usable width never drops below 160, so
            // columns do not shift when the bar appears.
            int sbW = SystemInformation.VerticalScrollBarWidth;
            int usable = ClientSize.Width - sbW - Dpi.S(4);
            if (usable < Dpi.S(160)) usable = Dpi.S(160);
            int fixedGrp = Dpi.S(68), fixedSize = Dpi.S(104), delW = Dpi.S(24);
            int gapH = Dpi.S(6), left = Dpi.S(24);
            // Address column takes whatever is left: at Scale 1 with usable 480, addrW is 480 - 24
            // - 68 - 104 - 24 - 18 = 242, putting group at 272, size at 346 and delete at 456.
            int addrW = usable - left - fixedGrp - fixedSize - delW - gapH * 3;
            if (addrW < Dpi.S(80)) addrW = Dpi.S(80);
            ColAddrX = left; ColAddrW = addrW;
            ColGrpX = left + addrW + gapH; ColGrpW = fixedGrp;
            ColSizeX = ColGrpX + ColGrpW + gapH; ColSizeW = fixedSize;
            ColDelX = ColSizeX + ColSizeW + gapH;
            int h = Dpi.S(23);
            for (int i = 0; i < Rows.Count; i++)
            {
                RowUi row = Rows[i];
                // Rows are placed relative to the current scroll offset so relayout while scrolled
                // does not move them.
                int y = i * RowH + AutoScrollPosition.Y;
                row.Box.SetBounds(0, y, usable, RowH);
                // Centres the 23px boxes in the row: (34 - 23) / 2 = 5 at Scale 1.
                int inner = (RowH - h) / 2;
                row.Addr.SetBounds(ColAddrX, inner, ColAddrW, h);
                row.Grp.SetBounds(ColGrpX, inner, ColGrpW, h);
                row.Size.SetBounds(ColSizeX, inner, ColSizeW, h);
            }
            Invalidate();
        }
        protected override void OnResize(EventArgs e)
        { base.OnResize(e); LayoutRows(); }

        /// <summary>
        /// Appends to f.Rows and f.RowGroups in step, so index i in one list matches index i in the
        /// other.
        /// </summary>
        public void ReadInto(FormData f)
        {
            foreach (RowUi r in Rows)
                {
                    string a = r.Addr.Text.Trim();
                    string s = r.Size.Text.Trim();
                    string gt = r.Grp.Text.Trim();
                    // A row is skipped only when both address and size are blank, even if its
                    // group box has text.
                    if (a.Length == 0 && s.Length == 0) continue;
                    f.Rows.Add(new BaseItem { Address = a, Size = s });
                    // 行尾无标签时继承当前分组（最近一次插入基地址所用）。
                    f.RowGroups.Add(gt.Length > 0 ? gt : ActiveGroup);
                }
        }
        /// <summary>
        /// Targets the active row, or the last row when none is active; also updates ActiveGroup,
        /// so later rows with an empty group inherit this tag in ReadInto.
        /// </summary>
        public void ApplyChip(string tag)
        {
            int t = ActiveRow;
            if (t < 0 || t >= Rows.Count) t = Rows.Count - 1;
            if (t < 0) return;
            Rows[t].Grp.Text = tag;
            ActiveGroup = tag;
            Rows[t].Addr.Focus();
            FireChanged();
        }

        /// <summary>
        /// Controls of one grid row plus its current position in Rows, which Reindex keeps in sync.
        /// </summary>
        public
        class RowUi
        {
            public Panel Box;
            public TextBox Addr, Grp, Size;
            public int Idx;
        }
    }
}
