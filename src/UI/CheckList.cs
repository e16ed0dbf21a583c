/*
 * A self-drawn, scrollable checkbox list. Rows are laid out purely by index times RowHeight,
 * offset by the _scroll pixel value, and the mouse, keyboard and paint handlers all map positions
 * with that same formula. The control keeps no checked state of its own: CheckedOf reads it and
 * SetChecked writes it back, so a toggle only shows up if the owner's callbacks round-trip it.
 * SetItems and resizing re-run UpdateScroll, which keeps _scroll and the thin scrollbar's range in
 * step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GameFix.UI
{
    /// <summary>A scrolling checkbox list: each row has a rounded checkbox, a title, optional
    /// meta text and an optional chip. Text and checked state come from the owning form via
    /// callbacks.</summary>
    public class CheckList : Control
    {
        /// <summary>
        /// Pixel offset of the list's top edge, kept in the range 0 to the scrollbar's Maximum by
        /// UpdateScroll and the wheel handler.
        /// </summary>
        private int _scroll;
        /// <summary>
        /// Index of the highlighted row, or -1 for none. It is set by mouse movement and by the Up
        /// and Down keys, and Space toggles this row.
        /// </summary>
        private int _hover = -1;
        private Font _titleFont;
        /// <summary>
        /// Created once in the constructor and added as a child, so UpdateScroll's null check only
        /// matters while base-class events fire during construction.
        /// </summary>
        private readonly ThinScrollBar _bar;

        /// <summary>
        /// Rows are untyped; each callback below receives the same object reference that was passed
        /// in.
        /// </summary>
        public readonly List<object> Items = new List<object>();
        public int RowHeight = 34;
        /// <summary>
        /// When null, the title falls back to the item's ToString, or to an empty string for a null
        /// item.
        /// </summary>
        public Func<object, string> TextOf;
        public Func<object, string> MetaOf;
        /// <summary>Optional chip (tag) drawn at the right edge of the row; null/empty
        /// draws nothing. Paired with ChipColorOf for the accent colour.</summary>
        public Func<object, string> ChipOf;
        public Func<object, System.Drawing.Color> ChipColorOf;
        /// <summary>
        /// If either CheckedOf or SetChecked is null, clicks and Space do nothing; with only
        /// CheckedOf null, every box is drawn unchecked.
        /// </summary>
        public Func<object, bool> CheckedOf;
        public Action<object, bool> SetChecked;

        public CheckList()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            TabStop = true;
            _bar = new ThinScrollBar { Visible = false, BackColor = Theme.Card };
            _bar.Scroll += (s, e) => { _scroll = _bar.Value; Invalidate(); };
            Controls.Add(_bar);
        }

        public void SetItems(IEnumerable<object> items)
        {
            // Replaces the contents and jumps back to the top, then recomputes the scroll range
            // before repainting.
            Items.Clear();
            if (items != null) Items.AddRange(items);
            _scroll = 0;
            UpdateScroll();
            Invalidate();
        }

        public int CheckedCount()
        {
            if (CheckedOf == null) return 0;
            int n = 0;
            foreach (object o in Items) if (CheckedOf(o)) n++;
            return n;
        }

        /// <summary>
        /// Shows the scrollbar only when the rows overflow. For example, 10 rows of 34 px need 340
        /// px, so in a 200 px tall control Maximum becomes 140 and the current offset is clamped to
        /// it.
        /// </summary>
        private void UpdateScroll()
        {
            if (_bar == null || Width <= 0) return;
            // A 9 px bar placed 2 px in from the right edge with 4 px margins top and bottom, and
            // at least 10 px tall.
            _bar.Bounds = new Rectangle(Width - 11, 4, 9, Math.Max(10, Height - 8));
            int need = Items.Count * RowHeight;
            if (need > Height)
            {
                _bar.Visible = true;
                _bar.Minimum = 0;
                _bar.Maximum = need - Height;
                _bar.LargeChange = Math.Max(1, Height);
                _bar.SmallChange = RowHeight;
                _bar.Value = Math.Min(_scroll, _bar.Maximum);
                _scroll = _bar.Value;
            }
            else { _bar.Visible = false; _scroll = 0; }
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateScroll(); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Row under the cursor: for example, with Y 50, scroll 40 and row height 34, the row
            // is 90 / 34 = 2.
            int i = (e.Y + _scroll) / RowHeight;
            if (i < 0 || i >= Items.Count) i = -1;
            if (i != _hover) { _hover = i; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (_hover != -1) { _hover = -1; Invalidate(); }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Takes focus so that Space and the arrow keys reach this control after a click.
            Focus();
            int i = (e.Y + _scroll) / RowHeight;
            if (i >= 0 && i < Items.Count)
            {
                object item = Items[i];
                if (SetChecked != null && CheckedOf != null)
                {
                    SetChecked(item, !CheckedOf(item));
                    Invalidate();
                }
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (_bar != null && _bar.Visible)
            {
                // One wheel notch (Delta 120) moves the list by two rows (68 px at the default
                // height), and scrolling up lowers the offset. Because of integer division, a
                // partial delta below 120 moves nothing. The result is clamped to the range 0 to
                // Maximum.
                _bar.Value = Math.Max(0, Math.Min(_scroll - e.Delta / 120 * RowHeight * 2, _bar.Maximum));
                _scroll = _bar.Value;
                Invalidate();
            }
            base.OnMouseWheel(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Up and Down move the row cursor here instead of moving focus to the next control.
            if (keyData == Keys.Up || keyData == Keys.Down) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space toggles the keyboard or hover row through the owner's callbacks. Down and Up
            // move that row; with an empty list, Down leaves it at -1.
            if (e.KeyCode == Keys.Space && _hover >= 0 && _hover < Items.Count)
            {
                object item = Items[_hover];
                if (SetChecked != null && CheckedOf != null)
                {
                    SetChecked(item, !CheckedOf(item));
                    Invalidate();
                }
            }
            else if (e.KeyCode == Keys.Down) { _hover = Math.Min(Items.Count - 1, _hover + 1); Invalidate(); }
            else if (e.KeyCode == Keys.Up) { _hover = Math.Max(0, _hover - 1); Invalidate(); }
            else base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            g.Clear(Theme.Card);
            // Leaves a 12 px strip on the right for the scrollbar when it is shown.
            int w = Width - ((_bar != null && _bar.Visible) ? 12 : 0);
            if (_titleFont == null) _titleFont = MonoFont(9f);
            Font reg = Theme.Font(8f, FontStyle.Regular);
            Font chipFont = Theme.Font(7.5f);

            for (int i = 0; i < Items.Count; i++)
            {
                int y = i * RowHeight - _scroll;
                // Skips rows that lie entirely above or below the visible area.
                if (y + RowHeight < 0 || y > Height) continue;
                bool hover = i == _hover;
                if (hover)
                    using (SolidBrush b = new SolidBrush(Theme.RowHover))
                        g.FillRectangle(b, 0, y, w, RowHeight);

                object item = Items[i];
                bool on = CheckedOf != null && CheckedOf(item);
                int cx = 8;
                // Centres the 15 px box vertically, for example (34 - 15) / 2 = 9 px below the
                // row's top edge.
                int cy = y + (RowHeight - 15) / 2;
                Rectangle box = new Rectangle(cx, cy, 15, 15);
                if (on)
                {
                    // rounded-square ticked box = checked
                    Theme.FillRounded(g, box, Theme.Accent, 4);
                    using (Pen p = new Pen(Theme.OnAccent, 1.6f))
                    {
                        p.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                        p.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                        g.DrawLines(p, new Point[] {
                            new Point(box.X + 4, box.Y + 8), new Point(box.X + 7, box.Y + 11),
                            new Point(box.X + 11, box.Y + 4) });
                    }
                }
                else
                {
                    Theme.FillRounded(g, box, Theme.CheckBoxOff, 4);
                    Theme.DrawRounded(g, new Rectangle(box.X, box.Y, box.Width - 1, box.Height - 1), Theme.CheckBoxBorder, 4, 1);
                }

                string chip = ChipOf != null ? ChipOf(item) : null;
                // Columns are placed from right to left: chip, then meta, then the title fills
                // whatever space is left.
                int chipLeft = w - 10;    // left edge of the chip, or the right edge when none
                if (!string.IsNullOrEmpty(chip))
                {
                    SizeF sz = g.MeasureString(chip, chipFont);
                    // The chip is the text width rounded up plus 8 px padding on each side, 19 px
                    // tall, and ends 10 px from the usable right edge.
                    int cw = (int)Math.Ceiling(sz.Width) + 16, ch = 19;
                    Rectangle cr = new Rectangle(w - 10 - cw, y + (RowHeight - ch) / 2, cw, ch);
                    Color cc = ChipColorOf != null ? ChipColorOf(item) : Theme.Muted;
                    Theme.FillRounded(g, cr, Theme.Soft(cc), 6);
                    TextRenderer.DrawText(g, chip, chipFont, cr, cc,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    chipLeft = cr.X;
                }

                string meta = MetaOf != null ? MetaOf(item) : null;
                int metaRight = chipLeft - 12;     // right edge the title is clipped against
                if (!string.IsNullOrEmpty(meta))
                {
                    SizeF sz = g.MeasureString(meta, reg);
                    // Meta text is right-aligned so that it ends at metaRight.
                    float mx = metaRight - sz.Width;
                    Theme.DrawString(g, meta, reg, Theme.Muted, mx, y + 8);
                    metaRight = (int)mx - 12;   // keep a 12px gap before the meta
                }

                string title = TextOf != null ? TextOf(item) : (item == null ? "" : item.ToString());
                Theme.DrawClipped(g, title, Theme.Text, _titleFont,
                    new RectangleF(32, y + 7, Math.Max(40, metaRight - 32), 20));

                using (Pen p = new Pen(Theme.BorderSoft))
                    g.DrawLine(p, 4, y + RowHeight - 1, w - 4, y + RowHeight - 1);
            }

            // With no items, a fixed muted message is drawn near the top-left instead.
            if (Items.Count == 0)
                Theme.DrawString(g, "没有需要处理的项", Theme.Font(9f, FontStyle.Regular), Theme.Muted, 10, 12);
        }

        public static Font MonoFont(float size)
        {
            // If creating the monospace font throws, the theme's default font at the same size is
            // used instead.
            try { return new Font("Consolas", size, FontStyle.Regular); }
            catch { return Theme.Font(size); }
        }
    }
}
