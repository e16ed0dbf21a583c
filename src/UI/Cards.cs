/*
 * Three owner-drawn WinForms controls that take their colors, fonts and rounded-shape drawing from
 * Theme: a rounded card panel, a one-line hint strip and a scrollable list. Each one turns on user
 * painting with double buffering and repaints its whole surface in OnPaint. DarkListView keeps its
 * columns and rows in lists and holds a pixel scroll offset that it keeps in step with a
 * ThinScrollBar child. UpdateScroll recomputes the row height and scroll range after a row change,
 * a resize or the end of a batch. Callers adding many rows should wrap them in BeginUpdate and
 * EndUpdate so that recalculation and repaint happen once.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GameFix.UI
{
    /// <summary>
    /// Radius and ShowBorder are plain fields, not properties, so changing them does not repaint
    /// the panel; call Invalidate afterwards.
    /// </summary>
    public class CardPanel : Panel
    {
        public int Radius = 12;
        public bool ShowBorder = true;
        public CardPanel()
        {
            // AllPaintingInWmPaint with OptimizedDoubleBuffer makes each repaint one buffered pass
            // without flicker, and ResizeRedraw is needed because the drawn shape depends on Width
            // and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
            // The one-pixel padding shrinks the display rectangle, so docked children sit inside
            // the border line instead of covering it.
            Padding = new Padding(1);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            // Clearing to BackColor first fills the corners outside the rounded shape, so they
            // match the surrounding background.
            g.Clear(BackColor);
            Rectangle r = new Rectangle(0, 0, Width, Height);
            Theme.FillRounded(g, r, Theme.Card, Radius);
            // The border rectangle is one pixel smaller than the fill because a GDI+ pen on the
            // right and bottom edge of the full rectangle would fall outside the control.
            if (ShowBorder) Theme.DrawRounded(g, new Rectangle(0, 0, Width - 1, Height - 1), Theme.Border, Radius, 1);
        }
    }

    // Single-line status bar showing a hint text.
    public class HintBar : Control
    {
        public HintBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Theme.Font(8.5f, FontStyle.Regular);
            ForeColor = Theme.TextDim;
            BackColor = Theme.Bg;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            g.Clear(BackColor);
            // Null or empty Text leaves only the cleared background, so the bar seems to vanish
            // when there is no hint.
            if (string.IsNullOrEmpty(Text)) return;
            Rectangle r = new Rectangle(0, 0, Width, Height);
            Theme.FillRounded(g, r, Color.FromArgb(240, 244, 250), 8);
            using (SolidBrush b = new SolidBrush(Theme.TextDim))
            using (StringFormat sf = new StringFormat())
            {
                sf.Trimming = StringTrimming.EllipsisCharacter;
                sf.FormatFlags = StringFormatFlags.NoWrap;
                sf.LineAlignment = StringAlignment.Center;
                // Text starts 12 px in, and the layout box leaves 8 px free on the right; NoWrap
                // with EllipsisCharacter keeps it on one vertically centred line and ends
                // overflowing text with an ellipsis.
                g.DrawString(Text, Font, b, new RectangleF(12, 0, Width - 20, Height), sf);
            }
        }
    }

    // Simple dark list view that draws itself and shows an empty state.
    public class DarkListView : Panel
    {
        /// <summary>
        /// _scroll is the content's vertical pixel offset, and every change to it is mirrored in
        /// _vbar.Value.
        /// </summary>
        ThinScrollBar _vbar;
        int _scroll;
        readonly System.Collections.Generic.List<Column> _columns = new System.Collections.Generic.List<Column>();
        readonly System.Collections.Generic.List<Row> _rows = new System.Collections.Generic.List<Row>();
        /// <summary>
        /// Default row height; UpdateScroll overwrites it whenever the viewport is taller than 50
        /// px.
        /// </summary>
        int _rowH = 28;
        int _headerH = 36;

        public class Column
        {
            public string Title;
            public int Width;
            public Color ForeColor = Theme.Text;
            public ContentAlignment Align = ContentAlignment.MiddleLeft;
        }
        /// <summary>
        /// Cells beyond the number of columns are never drawn; RowColor affects only the second
        /// cell.
        /// </summary>
        public class Row
        {
            public object Tag;
            public System.Collections.Generic.List<string> Cells = new System.Collections.Generic.List<string>();
            public Color RowColor = Color.Transparent;
            // When set, paints a small color dot next to the first cell.
            public Color BulletColor = Color.Transparent;
        }

        public DarkListView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
            Font = Theme.Font(8.5f, FontStyle.Regular);
            _vbar = new ThinScrollBar { Visible = false, BackColor = Theme.Card };
            _vbar.Scroll += delegate { _scroll = _vbar.Value; Invalidate(); };
            Controls.Add(_vbar);
        }

        /// <summary>
        /// The setter then calls UpdateScroll, whose auto-fit replaces the value whenever the
        /// viewport is over 50 px, so a set value holds only on very short lists.
        /// </summary>
        public int RowHeight { get { return _rowH; } set { _rowH = value; UpdateScroll(); } }

        /// <summary>
        /// This is the live list, so editing it directly skips the scroll update and repaint;
        /// calling EndUpdate with no batch open runs both.
        /// </summary>
        public System.Collections.Generic.List<Row> Rows { get { return _rows; } }

        public void AddColumn(string title, int width)
        {
            _columns.Add(new Column { Title = title, Width = width });
        }

        /// <summary>
        /// Clearing also jumps back to the top, because the old offset means nothing for new
        /// content.
        /// </summary>
        public void ClearRows() { _rows.Clear(); _scroll = 0; if (_batch == 0) { UpdateScroll(); Invalidate(); } }

        /// <summary>
        /// Style changes made to the returned Row (Tag, RowColor, BulletColor) are not repainted
        /// until the next refresh.
        /// </summary>
        public Row AddRow(params string[] cells)
        {
            Row row = new Row();
            row.Cells.AddRange(cells);
            _rows.Add(row);
            if (_batch == 0) { UpdateScroll(); Invalidate(); }
            return row;
        }

        /// <summary>
        /// Nesting counter: refresh is skipped while it is above zero.
        /// </summary>
        int _batch;
        // Suppress UpdateScroll/Invalidate during large AddRow calls; call EndUpdate once.
        public void BeginUpdate() { _batch++; }
        /// <summary>
        /// The counter never goes below zero, so an extra EndUpdate does no harm and still forces a
        /// refresh.
        /// </summary>
        public void EndUpdate() { if (_batch > 0) _batch--; if (_batch == 0) { UpdateScroll(); Invalidate(); } }

        void LayoutScrollBar()
        {
            if (_vbar == null) return;
            // Scroll bar is 9 px wide and 2 px in from the right edge, with 8 px margins at top
            // and bottom and a minimum height of 10.
            _vbar.Bounds = new Rectangle(Width - 11, 8, 9, Math.Max(10, Height - 16));
        }

        void UpdateScroll()
        {
            LayoutScrollBar();
            // Guards calls that arrive before the constructor has created _vbar.
            if (_vbar == null) return;
            // Auto-fit: pick a row height between 26 and 40 that evenly fills the viewport.
            int viewH = Height - _headerH - 6;
            if (viewH > 50)
            {
                // Adding 14 rounds to the nearest multiple of 28 rows, and the height is then
                // clamped to 26..40; for viewH 300, target is 314/28 = 11 and _rowH is 300/11 =
                // 27.
                int target = Math.Max(1, (viewH + 14) / 28);
                _rowH = Math.Max(26, Math.Min(40, viewH / target));
            }
            // Content height includes 6 px of padding; with 20 rows of 27 px, total is 546, and a
            // 300 px view gives a scroll Maximum of 246.
            int total = _rows.Count * _rowH + 6;
            int view = Height - _headerH - 6;
            if (total > view && view > 0)
            {
                _vbar.Visible = true;
                _vbar.Minimum = 0;
                _vbar.Maximum = Math.Max(0, total - view);
                _vbar.LargeChange = Math.Max(1, view);
                _vbar.SmallChange = _rowH;
                // Clamps the kept offset to the new range, for example after rows were removed, so
                // the view does not point past the end.
                _vbar.Value = Math.Min(_scroll, _vbar.Maximum);
                _scroll = _vbar.Value;
            }
            else { _vbar.Visible = false; _scroll = 0; }
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateScroll(); }

        /// <summary>
        /// One wheel notch (Delta 120) scrolls one row, and a positive delta scrolls up; because of
        /// integer division, deltas under 120 move nothing.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (_vbar.Visible)
            {
                int delta = -e.Delta / 120 * _rowH;
                _vbar.Value = Math.Max(0, Math.Min(_scroll + delta, _vbar.Maximum));
                _scroll = _vbar.Value;
                Invalidate();
            }
            base.OnMouseWheel(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            g.Clear(Theme.Bg);
            Rectangle card = new Rectangle(0, 0, Width - 1, Height - 1);
            Theme.FillRounded(g, card, Theme.Card, 12);
            // Width kept for the scroll bar column; row dividers stop 8 px before it.
            int sbw = 10;
            int sbx = Width - sbw;
            // Clipping to the rounded card keeps rows and header off the corners.
            using (GraphicsPath clip = Theme.RoundedPath(card, 12))
            {
                g.SetClip(clip);
                // Saves the card-only clip, then intersects it with the area below the header so
                // scrolled rows never draw into the header; Restore brings back the card clip for
                // the header text.
                GraphicsState cardClip = g.Save();
                g.SetClip(new Rectangle(0, _headerH, Width, Math.Max(0, Height - _headerH)), CombineMode.Intersect);
                // First row top: 3 px below the header, moved up by the scroll offset.
                int y = _headerH + 3 - _scroll;
                for (int i = 0; i < _rows.Count; i++)
                {
                    Row row = _rows[i];
                    int ry = y + i * _rowH;
                    // Skips rows wholly above the header or below the bottom edge, so only visible
                    // rows are drawn.
                    if (ry + _rowH < _headerH || ry > Height) continue;
                    using (Pen dv = new Pen(Theme.BorderSoft))
                        g.DrawLine(dv, 14, ry + _rowH - 1, sbx - 8, ry + _rowH - 1);
                    int cx = 14;
                    for (int c = 0; c < _columns.Count && c < row.Cells.Count; c++)
                    {
                        Column col = _columns[c];
                        string txt = row.Cells[c] ?? "";
                        Color fc = col.ForeColor;
                        if (c == 1 && row.RowColor != Color.Transparent) fc = row.RowColor;
                        int bulletW = 0;
                        // Column 0 bullet: a 7 px dot centred vertically with a softer halo 3 px
                        // wider on each side; the text then shifts 16 px right, but its box is not
                        // narrowed.
                        if (c == 0 && row.BulletColor != Color.Transparent)
                        {
                            int d = 7;
                            int bx = cx + 1;
                            int by = ry + (_rowH - d) / 2;
                            using (SolidBrush halo = new SolidBrush(Theme.Soft(row.BulletColor)))
                                g.FillEllipse(halo, bx - 3, by - 3, d + 6, d + 6);
                            using (SolidBrush b = new SolidBrush(row.BulletColor)) g.FillEllipse(b, bx, by, d, d);
                            bulletW = 16;
                        }
                        // A coloured second cell with text is drawn as a 20 px chip centred in the
                        // row; empty text falls through to plain drawing.
                        if (c == 1 && row.RowColor != Color.Transparent && txt.Length > 0)
                        {
                            Theme.DrawChip(g, cx + bulletW, ry + (_rowH - 20) / 2, txt, fc, Theme.Font(8.5f, FontStyle.Regular));
                        }
                        else
                        {
                            SizeF tsz = g.MeasureString(txt, Font);
                            float sx = cx + bulletW;
                            // Right alignment leaves a 10 px margin, and the offset has a floor of
                            // zero, so text wider than the column starts at its left edge.
                            if (col.Align == ContentAlignment.MiddleRight)
                                sx = cx + bulletW + Math.Max(0, col.Width - tsz.Width - 10);
                            Theme.DrawClipped(g, txt, fc, Font,
                                new RectangleF(sx, ry + (_rowH - tsz.Height) / 2 - 1, Math.Max(10, col.Width - 10), tsz.Height + 2));
                        }
                        // The next column starts a full column width on, whether or not a bullet
                        // was drawn.
                        cx += col.Width;
                    }
                }
                g.Restore(cardClip);
                // header text
                Font hf = Theme.Font(8.5f, FontStyle.Bold);
                int hx = 14;
                for (int c = 0; c < _columns.Count; c++)
                {
                    Theme.DrawString(g, _columns[c].Title, hf, Theme.Muted, hx, 11);
                    hx += _columns[c].Width;
                }
                using (Pen dv = new Pen(Theme.Divider)) g.DrawLine(dv, 0, _headerH - 1, sbx, _headerH - 1);
                // Empty-state message, drawn below the header when there are no rows.
                if (_rows.Count == 0)
                {
                    Theme.DrawString(g, "暂无数据", Theme.Font(9f, FontStyle.Regular), Theme.Muted, 16, _headerH + 20);
                }
                // The clip is reset before the outer border, so the border's full stroke shows
                // along the rounded edge.
                g.ResetClip();
            }
            Theme.DrawRounded(g, card, Theme.Border, 12, 1);
        }
    }
}
