/*
 * Owner-drawn WinForms controls for the borderless main window: buttons, a framed text box, a
 * scrolling list, a segmented switch, scroll and progress bars, a notes viewer, side-bar entries,
 * a title bar and resize grips. Each turns on user painting with double buffering, draws through
 * Theme, and calls Invalidate whenever a state it shows changes. SimpleList and NotesBox embed a
 * ThinScrollBar and keep their own pixel offset in step with it both ways: the bar's Scroll event
 * copies Value into the offset, while code that moves the offset sets Value and reads back the
 * clamped result. TitleBar and EdgeGrip pass dragging and resizing to Windows by message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GameFix.UI
{
    /// <summary>
    /// Rounded button. Primary fills with the accent, Ghost has no border and accent text, the
    /// default is white with a grey border.
    /// </summary>
    public class FlatButton : Control
    {
        public bool Primary;
        public bool Ghost;
        bool _hover;

        public FlatButton()
        {
            // Full user painting with double buffering; ResizeRedraw repaints on every size
            // change, since the shape is drawn from Width and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Theme.Font(9f);
            Cursor = Cursors.Hand;
        }

        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            g.Clear(BackColor);
            Rectangle r = new Rectangle(0, 0, Width, Height);
            // Hover shows only while enabled; a disabled button keeps its hover flag but draws
            // plain.
            bool hot = _hover && Enabled;
            Color fore;
            if (Primary)
            {
                // Three fills: a fixed pale shade when disabled, a fixed darker shade on hover,
                // otherwise the accent.
                Color fill = !Enabled ? Color.FromArgb(160, 188, 245) : (hot ? Color.FromArgb(29, 78, 216) : Theme.Accent);
                Theme.FillRounded(g, r, fill, 8);
                fore = Theme.OnAccent;
            }
            else if (Ghost)
            {
                // Unless hovered, Ghost paints nothing but the cleared background.
                if (hot) Theme.FillRounded(g, r, Theme.AccentSoft, 8);
                fore = Enabled ? Theme.Accent : Theme.Muted;
            }
            else
            {
                Theme.FillRounded(g, r, hot ? Theme.RowHover : Theme.Card, 8);
                // The outline rectangle is one pixel smaller so its right and bottom edges stay
                // inside the control.
                Theme.DrawRounded(g, new Rectangle(0, 0, Width - 1, Height - 1), hot ? Theme.CheckBoxBorder : Theme.BtnBorder, 8, 1);
                fore = Enabled ? Theme.Text : Theme.Muted;
            }
            using (SolidBrush b = new SolidBrush(fore))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                sf.FormatFlags = StringFormatFlags.NoWrap;
                // Centred on one line; long labels are cut at the edges of the layout rectangle
                // rather than wrapped.
                g.DrawString(Text, Font, b, new RectangleF(0, 0, Width, Height), sf);
            }
        }
    }

    /// <summary>
    /// Rounded frame around a borderless TextBox. Text and TextChanged are the inner box's;
    /// CornerColor fills outside the rounded corners; Placeholder shows while the box is empty.
    /// </summary>
    public class RoundTextBox : Control
    {
        readonly TextBox _box;
        readonly Label _hint;
        Color _corner = Theme.Bg;

        public RoundTextBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.IBeam;
            _box = new TextBox { BorderStyle = BorderStyle.None, BackColor = Theme.Card, ForeColor = Theme.Text, Font = Theme.Font(9f) };
            // Each edit re-checks the placeholder and raises TextChanged on the outer control, so
            // handlers on RoundTextBox see typing in the inner box.
            _box.TextChanged += delegate { _hint.Visible = _box.Text.Length == 0 && _hint.Text.Length > 0; OnTextChanged(EventArgs.Empty); };
            // Same font and background as the box, and OnResize gives it the box's bounds, so hint
            // text lines up with where typed text appears.
            _hint = new Label { BackColor = Theme.Card, ForeColor = Theme.Muted, Font = _box.Font, Visible = false, Cursor = Cursors.IBeam };
            // The hint covers the box, so a click on it hands focus back to the box.
            _hint.Click += delegate { _box.Focus(); };
            // Added before the box, so it sits in front of it in the z-order.
            Controls.Add(_hint);
            Controls.Add(_box);
        }

        public override string Text
        {
            get { return _box.Text; }
            // Setting Text goes through the inner box, so its TextChanged handler also updates the
            // hint.
            set { _box.Text = value; }
        }

        public Color CornerColor
        {
            get { return _corner; }
            set { _corner = value; Invalidate(); }
        }

        public string Placeholder
        {
            get { return _hint.Text; }
            // Visible only while the box is empty and there is hint text.
            set { _hint.Text = value ?? ""; _hint.Visible = _box.Text.Length == 0 && _hint.Text.Length > 0; }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The single-line box keeps its font height and sits centred, 10 px in from each side.
            _box.Bounds = new Rectangle(10, (Height - _box.Height) / 2, Math.Max(10, Width - 20), _box.Height);
            _hint.Bounds = _box.Bounds;
        }

        /// <summary>
        /// Clicks on the padding around the inner box still focus it.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { _box.Focus(); base.OnMouseDown(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            // Clearing with the corner colour paints the four areas outside the rounded shape,
            // which should match whatever lies behind the control.
            g.Clear(_corner);
            Theme.FillRounded(g, new Rectangle(0, 0, Width, Height), Theme.Card, 8);
            Theme.DrawRounded(g, new Rectangle(0, 0, Width - 1, Height - 1), Theme.BtnBorder, 8, 1);
        }
    }

    /// <summary>
    /// Owner-drawn single-selection list: TextOf on the left, RightOf muted on the right.
    /// Double-click or Enter raises ItemActivated.
    /// </summary>
    public class SimpleList : Control
    {
        public readonly List<object> Items = new List<object>();
        public int RowHeight = 30;
        /// <summary>
        /// Without TextOf a row shows its ToString, or nothing for null; without RightOf the right
        /// column stays empty.
        /// </summary>
        public Func<object, string> TextOf;
        public Func<object, string> RightOf;
        public event EventHandler SelectedIndexChanged;
        public event EventHandler ItemActivated;
        readonly ThinScrollBar _bar;
        /// <summary>
        /// -1 means no selected or hovered row; _scroll is a pixel offset from the top of the first
        /// row.
        /// </summary>
        int _selected = -1;
        int _hover = -1;
        int _scroll;

        public SimpleList()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            Font = Theme.Font(9f);
            _bar = new ThinScrollBar { Visible = false, BackColor = Theme.Card };
            // User drags of the bar move the list; values set on the bar in code do not come back
            // through here.
            _bar.Scroll += delegate { _scroll = _bar.Value; Invalidate(); };
            Controls.Add(_bar);
        }

        // Replaces the rows, clears the selection and scrolls back to the top.
        public void SetItems(IEnumerable<object> items)
        {
            Items.Clear();
            if (items != null) Items.AddRange(items);
            _selected = -1;
            _hover = -1;
            _scroll = 0;
            UpdateScroll();
            Invalidate();
        }

        public int SelectedIndex
        {
            get { return _selected; }
            set
            {
                // Clamped to -1..Count-1, so an empty list always gives -1 and moving past the
                // last row changes nothing; the event fires only when the index actually changes.
                int v = Math.Max(-1, Math.Min(Items.Count - 1, value));
                if (v == _selected) return;
                _selected = v;
                // Scrolls before repainting so the newly selected row is on screen.
                EnsureVisible(v);
                Invalidate();
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        public object SelectedItem
        {
            get { return (_selected >= 0 && _selected < Items.Count) ? Items[_selected] : null; }
        }

        void EnsureVisible(int i)
        {
            // Scrolls up so the row's top meets the top edge, or down so its bottom meets the
            // bottom edge; e.g. RowHeight 30, Height 240, offset 0: row 9 ends at 300, so the
            // offset becomes 60. A row already in view leaves the offset alone.
            if (i >= 0 && i * RowHeight < _scroll) _scroll = i * RowHeight;
            else if (i >= 0 && (i + 1) * RowHeight > _scroll + Height) _scroll = (i + 1) * RowHeight - Height;
            // UpdateScroll then clamps the offset to the bar's range and syncs the bar.
            UpdateScroll();
        }

        void UpdateScroll()
        {
            // Returns early before the bar exists or while the control has no width.
            if (_bar == null || Width <= 0) return;
            // The bar sits 11 px from the right edge, 4 px in from top and bottom, and is at least
            // 10 px tall.
            _bar.Bounds = new Rectangle(Width - 11, 4, 9, Math.Max(10, Height - 8));
            // Maximum is the overflow in pixels, so _scroll is a pixel offset.
            int need = Items.Count * RowHeight;
            // e.g. 20 rows of 30 px in a 240 px list need 600 px, so Maximum is 360 and the offset
            // is kept within 0..360; when everything fits the bar hides and the offset resets to
            // 0.
            if (need > Height)
            {
                _bar.Visible = true;
                _bar.Minimum = 0;
                _bar.Maximum = need - Height;
                _bar.LargeChange = Math.Max(1, Height);
                _bar.SmallChange = RowHeight;
                _bar.Value = Math.Max(0, Math.Min(_scroll, _bar.Maximum));
                // Reads the clamped value back so _scroll never points past the end.
                _scroll = _bar.Value;
            }
            else { _bar.Visible = false; _scroll = 0; }
        }

        int RowAt(int y)
        {
            // Content position divided by row height; a point above the control or below the last
            // row gives -1.
            int i = (y + _scroll) / RowHeight;
            return (y >= 0 && i < Items.Count) ? i : -1;
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateScroll(); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int i = RowAt(e.Y);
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
            // Taking focus lets the arrow keys work after a click.
            Focus();
            // Any button selects, so the context menu acts on the row under the mouse.
            int i = RowAt(e.Y);
            if (i >= 0) SelectedIndex = i;
            base.OnMouseDown(e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            // Only a left double-click on an actual row activates; blank space below the rows does
            // nothing.
            if (e.Button == MouseButtons.Left && RowAt(e.Y) >= 0 && ItemActivated != null) ItemActivated(this, EventArgs.Empty);
            base.OnMouseDoubleClick(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (_bar.Visible)
            {
                // One wheel notch (Delta 120) moves two rows, 60 px at the default height; Delta /
                // 120 is integer division, so smaller deltas move nothing. The result is clamped
                // here and copied to _scroll, because setting Value raises no Scroll.
                _bar.Value = Math.Max(0, Math.Min(_scroll - e.Delta / 120 * RowHeight * 2, _bar.Maximum));
                _scroll = _bar.Value;
                Invalidate();
            }
            base.OnMouseWheel(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Claims Up and Down so the arrows reach OnKeyDown instead of moving focus.
            if (keyData == Keys.Up || keyData == Keys.Down) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Base handlers run first; if a KeyDown subscriber set Handled, the list leaves the
            // key alone.
            base.OnKeyDown(e);
            if (e.Handled || Items.Count == 0) return;
            // From no selection both Down and Up land on row 0; Enter activates only when a row is
            // selected.
            if (e.KeyCode == Keys.Down) SelectedIndex = _selected + 1;
            else if (e.KeyCode == Keys.Up) SelectedIndex = Math.Max(0, _selected - 1);
            else if (e.KeyCode == Keys.Home) SelectedIndex = 0;
            else if (e.KeyCode == Keys.End) SelectedIndex = Items.Count - 1;
            else if (e.KeyCode == Keys.Return && _selected >= 0 && ItemActivated != null) ItemActivated(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            g.Clear(BackColor);
            // Row width leaves 12 px for the bar when it is shown.
            int w = Width - (_bar.Visible ? 12 : 0);
            Font small = Theme.Font(8.5f);
            for (int i = 0; i < Items.Count; i++)
            {
                int y = i * RowHeight - _scroll;
                // Rows lying wholly above or below the visible area are skipped.
                if (y + RowHeight < 0 || y > Height) continue;
                if (i == _selected)
                {
                    using (SolidBrush b = new SolidBrush(Theme.RowSelected)) g.FillRectangle(b, 0, y, w, RowHeight);
                    // The selected row also gets a 3 px accent stripe on the left, inset 8 px top
                    // and bottom.
                    using (SolidBrush b = new SolidBrush(Theme.Accent)) g.FillRectangle(b, 0, y + 8, 3, RowHeight - 16);
                }
                else if (i == _hover)
                    using (SolidBrush b = new SolidBrush(Theme.RowHover)) g.FillRectangle(b, 0, y, w, RowHeight);

                object item = Items[i];
                // Right text is measured first; the left text is clipped 12 px before it.
                string right = RightOf != null ? RightOf(item) : null;
                float textRight = w - 10;
                if (!string.IsNullOrEmpty(right))
                {
                    SizeF sz = g.MeasureString(right, small);
                    // e.g. with w 300 and a 50 px right text, that text is drawn at x 238, and the
                    // left text may run from x 12 to 226.
                    textRight = w - 12 - sz.Width;
                    Theme.DrawString(g, right, small, Theme.Muted, textRight, y + (RowHeight - sz.Height) / 2);
                    textRight -= 12;
                }
                string text = TextOf != null ? TextOf(item) : (item == null ? "" : item.ToString());
                Theme.DrawClipped(g, text, i == _selected ? Theme.Accent : Theme.Text, Font,
                    new RectangleF(12, y + (RowHeight - Font.Height) / 2f, Math.Max(20, textRight - 12), Font.Height + 2));
                // Divider along each row's bottom, inset 8 px from both sides.
                using (Pen p = new Pen(Theme.BorderSoft)) g.DrawLine(p, 8, y + RowHeight - 1, w - 8, y + RowHeight - 1);
            }
        }
    }

    /// <summary>Pill-shaped segmented switch: a grey track, the selected segment white.</summary>
    public class Segmented : Control
    {
        string[] _items = new string[0];
        int _selected;
        public event EventHandler SelectedIndexChanged;

        public Segmented()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Theme.Font(9f);
            Cursor = Cursors.Hand;
        }

        public string[] Items
        {
            get { return _items; }
            // Assigning null gives an empty array; a selection past the new end falls back to 0
            // without raising SelectedIndexChanged.
            set { _items = value ?? new string[0]; if (_selected >= _items.Length) _selected = 0; Invalidate(); }
        }

        public int SelectedIndex
        {
            get { return _selected; }
            set
            {
                // Clamped to 0..Length-1; with no items Min yields -1 and Max lifts it to 0.
                int v = Math.Max(0, Math.Min(_items.Length - 1, value));
                if (v == _selected) return;
                _selected = v; Invalidate();
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Maps x to one of the equal-width segments: Width 300, three items, x 250 gives 750 /
            // 300 = 2.
            if (_items.Length > 0 && Width > 0) SelectedIndex = e.X * _items.Length / Width;
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            g.Clear(BackColor);
            // The corner radius is half the height, which makes the track a pill.
            Theme.FillRounded(g, new Rectangle(0, 0, Width, Height), Theme.Divider, Height / 2);
            if (_items.Length == 0) return;
            float cw = (float)Width / _items.Length;
            for (int i = 0; i < _items.Length; i++)
            {
                RectangleF cell = new RectangleF(i * cw, 0, cw, Height);
                bool sel = i == _selected;
                if (sel)
                {
                    // The selected pill is inset 3 px inside its cell, and its text is drawn bold
                    // in the accent colour.
                    Rectangle pill = new Rectangle((int)cell.X + 3, 3, (int)cw - 6, Height - 6);
                    Theme.FillRounded(g, pill, Theme.Card, pill.Height / 2);
                    Theme.DrawRounded(g, pill, Theme.Border, pill.Height / 2, 1);
                }
                using (SolidBrush b = new SolidBrush(sel ? Theme.Accent : Theme.TextDim))
                using (StringFormat sf = new StringFormat())
                {
                    sf.Alignment = StringAlignment.Center;
                    sf.LineAlignment = StringAlignment.Center;
                    sf.FormatFlags = StringFormatFlags.NoWrap;
                    g.DrawString(_items[i], sel ? Theme.Font(9f, FontStyle.Bold) : Font, b, cell, sf);
                }
            }
        }
    }

    /// <summary>
    /// Slim vertical scroll bar. Maximum is the scrollable overflow; Scroll fires only on user
    /// drags and track clicks, never when Value is set in code.
    /// </summary>
    public class ThinScrollBar : Control
    {
        public int Minimum;
        public int Maximum = 100;
        public int LargeChange = 10;
        public int SmallChange = 1;
        public event EventHandler Scroll;
        int _value;
        int _drag = -1;

        public ThinScrollBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public int Value
        {
            get { return _value; }
            // Clamped to Minimum..Maximum; owners copy the result back into their own offset.
            set { _value = Math.Max(Minimum, Math.Min(Maximum, value)); Invalidate(); }
        }

        // The thumb is at least 24 px and shrinks as the overflow grows against one page.
        Rectangle Thumb()
        {
            // At least 1, so the divisions below never divide by zero when Maximum equals Minimum.
            int range = Math.Max(1, Maximum - Minimum);
            // Length is Height × page / (overflow + page), at least 24 px and at most the full
            // height; e.g. Height 200, LargeChange 200, range 600 gives 200 × 200 / 800 = 50 px.
            int len = Math.Min(Height, Math.Max(24, Height * LargeChange / (range + LargeChange)));
            // The thumb top moves over the free Height - len in proportion: with the numbers
            // above, Value 300 puts it at 150 × 300 / 600 = 75.
            return new Rectangle(0, (Height - len) * (_value - Minimum) / range, Width, len);
        }

        void UserSet(int v)
        {
            Value = v;
            if (Scroll != null) Scroll(this, EventArgs.Empty);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Rectangle t = Thumb();
            // A press on the thumb starts a drag and remembers where inside it the press landed; a
            // press on the track pages one LargeChange toward the press.
            if (t.Contains(e.Location)) { _drag = e.Y - t.Y; Invalidate(); }
            else UserSet(_value + (e.Y < t.Y ? -LargeChange : LargeChange));
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_drag >= 0)
            {
                int free = Height - Thumb().Height;
                // Inverts Thumb(): the thumb top (y minus the grab offset) over the free track
                // length maps back onto the range, and Value clamps drags past either end.
                if (free > 0) UserSet(Minimum + (e.Y - _drag) * (Maximum - Minimum) / free);
            }
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Ends any drag, so the thumb returns to its idle colour.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { _drag = -1; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            g.Clear(BackColor);
            Rectangle t = Thumb();
            Theme.FillRounded(g, new Rectangle(2, t.Y, Width - 4, t.Height), _drag >= 0 ? Theme.Muted : Theme.CheckBoxBorder, 3);
        }
    }

    /// <summary>Flat 4 px progress bar: a soft track with an accent fill.</summary>
    public class ThinProgress : Control
    {
        public int Minimum;
        public int Maximum = 100;
        int _value;

        public ThinProgress()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public int Value
        {
            get { return _value; }
            set { _value = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            g.Clear(BackColor);
            Theme.FillRounded(g, new Rectangle(0, 0, Width, Height), Theme.BorderSoft, 2);
            // With no range only the track is drawn, which also avoids dividing by zero.
            if (Maximum <= Minimum) return;
            // Multiplies in long so Width × value cannot overflow int, then clamps to 0..Width;
            // e.g. Width 200 and value 30 of 0..120 fill 50 px.
            int w = Math.Max(0, Math.Min(Width, (int)((long)Width * (_value - Minimum) / (Maximum - Minimum))));
            if (w > 0) Theme.FillRounded(g, new Rectangle(0, 0, w, Height), Theme.Accent, 2);
        }
    }

    /// <summary>Multi-line update notes, word-wrapped, with a thin scroll bar when too long.</summary>
    public class NotesBox : Control
    {
        string _value = "";
        int _scroll;
        readonly ThinScrollBar _bar;
        /// <summary>
        /// WordBreak wraps lines and NoPrefix shows '&amp;' as itself; the same flags measure and
        /// draw, so the measured height matches what is painted.
        /// </summary>
        const TextFormatFlags Flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;

        public NotesBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Theme.Font(9f);
            _bar = new ThinScrollBar { Visible = false };
            _bar.Scroll += delegate { _scroll = _bar.Value; Invalidate(); };
            Controls.Add(_bar);
        }

        public string Value
        {
            get { return _value; }
            // New text always starts at the top.
            set { _value = value ?? ""; _scroll = 0; UpdateScroll(); Invalidate(); }
        }

        // Text width leaves 14 px for the bar on the right.
        int TextHeight()
        {
            // Measured at the drawing width with unlimited height, so the result is the full
            // wrapped height.
            return TextRenderer.MeasureText(_value, Font, new Size(Math.Max(10, Width - 14), int.MaxValue), Flags).Height;
        }

        void UpdateScroll()
        {
            if (_bar == null) return;
            // Bar bounds are reset on every update, so a resize also moves the bar to the new
            // right edge.
            _bar.Bounds = new Rectangle(Width - 9, 0, 9, Height);
            int need = TextHeight();
            if (need > Height)
            {
                _bar.Visible = true;
                _bar.Maximum = need - Height;
                _bar.LargeChange = Math.Max(1, Height);
                // The bar clamps the old offset to the new range; reading it back keeps _scroll
                // valid after the text shrinks or the box grows.
                _bar.Value = _scroll;
                _scroll = _bar.Value;
            }
            else { _bar.Visible = false; _scroll = 0; }
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateScroll(); }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (_bar.Visible)
            {
                // 40 px per wheel notch; the bar clamps the value before it is copied back.
                _bar.Value = _scroll - e.Delta / 120 * 40;
                _scroll = _bar.Value;
                Invalidate();
            }
            base.OnMouseWheel(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            g.Clear(BackColor);
            // Draws the whole text shifted up by the offset; the control clips whatever falls
            // outside it.
            TextRenderer.DrawText(g, _value, Font, new Rectangle(0, -_scroll, Math.Max(10, Width - 14), TextHeight()), Theme.Text, Flags);
        }
    }

    /// <summary>
    /// Side-bar navigation entry: an IconPainter icon and a label. Selected shows the accent soft
    /// fill with accent text. Key names the page it opens.
    /// </summary>
    public class NavButton : Control
    {
        public string Key;
        public int Icon;
        bool _selected;
        bool _hover;

        public NavButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Theme.Font(9.5f);
            Cursor = Cursors.Hand;
        }

        public bool Selected
        {
            get { return _selected; }
            set { _selected = value; Invalidate(); }
        }

        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            g.Clear(BackColor);
            // Selection takes precedence over hover for the background.
            if (_selected || _hover)
                Theme.FillRounded(g, new Rectangle(0, 0, Width, Height), _selected ? Theme.AccentSoft : Theme.RowHover, 8);
            Color c = _selected ? Theme.Accent : Theme.TextDim;
            // 18 px icon 14 px from the left, vertically centred; the label starts at x 42.
            IconPainter.Draw(g, Icon, new Rectangle(14, (Height - 18) / 2, 18, 18), c, 1.6f);
            Font f = Theme.Font(9.5f, _selected ? FontStyle.Bold : FontStyle.Regular);
            Theme.DrawClipped(g, Text, _selected ? Theme.Accent : Theme.Text, f,
                new RectangleF(42, (Height - f.Height) / 2f, Math.Max(10, Width - 48), f.Height + 2));
        }
    }

    /// <summary>
    /// Custom title bar of the borderless main window: the title on the left, minimise / maximise
    /// / close at the right. Outside those buttons it answers WM_NCHITTEST with HTTRANSPARENT so
    /// the form beneath reports HTCAPTION and the window can be dragged.
    /// </summary>
    public class TitleBar : Control
    {
        const int WM_NCHITTEST = 0x84;
        const int BtnW = 46;
        string _title = "";
        int _hover = -1;

        public TitleBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Theme.Font(9f, FontStyle.Bold);
        }

        public string Title
        {
            get { return _title; }
            set { _title = value ?? ""; Invalidate(); }
        }

        // 0 minimise, 1 maximise, 2 close, -1 none.
        int ButtonAt(Point p)
        {
            // Points above, below or right of the bar are outside every button.
            if (p.Y < 0 || p.Y >= Height || p.X >= Width) return -1;
            // Counts 46 px slots from the right edge: with Width 500, x 460 gives 3 - 85 / 46 = 2
            // (close), x 410 gives 1, x 362 gives 0, and x 361 falls in a fourth slot, giving -1.
            int i = 3 - (Width - p.X + BtnW - 1) / BtnW;
            return i >= 0 ? i : -1;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_NCHITTEST)
            {
                long lp = m.LParam.ToInt64();
                // lParam carries screen coordinates as two signed 16-bit halves; the short casts
                // keep negative positions on monitors left of or above the primary one.
                Point p = PointToClient(new Point((short)(lp & 0xffff), (short)((lp >> 16) & 0xffff)));
                // Only over a button does the message reach the base handler, so the buttons get
                // normal mouse input.
                if (ButtonAt(p) < 0) { m.Result = (IntPtr)(-1); return; }
            }
            base.WndProc(ref m);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int i = ButtonAt(e.Location);
            if (i != _hover) { _hover = i; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            Form f = FindForm();
            // Only left clicks act; the maximise button toggles between maximised and normal.
            if (f == null || e.Button != MouseButtons.Left) return;
            int i = ButtonAt(e.Location);
            if (i == 0) f.WindowState = FormWindowState.Minimized;
            else if (i == 1) f.WindowState = f.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            else if (i == 2) f.Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            g.Clear(BackColor);
            Theme.DrawClipped(g, _title, Theme.Text, Font,
                new RectangleF(16, (Height - Font.Height) / 2f, Math.Max(10, Width - 3 * BtnW - 24), Font.Height + 2));
            for (int i = 0; i < 3; i++)
            {
                // Laid out right to left: close in the last 46 px, maximise before it, minimise
                // before that.
                Rectangle b = new Rectangle(Width - (3 - i) * BtnW, 0, BtnW, Height);
                bool hot = i == _hover;
                if (hot)
                    using (SolidBrush br = new SolidBrush(i == 2 ? Theme.Err : Theme.RowHover)) g.FillRectangle(br, b);
                int cx = b.X + BtnW / 2, cy = Height / 2;
                using (Pen p = new Pen(hot && i == 2 ? Color.White : Theme.TextDim, 1f))
                {
                    if (i == 0) g.DrawLine(p, cx - 5, cy, cx + 5, cy);
                    else if (i == 1) g.DrawRectangle(p, cx - 5, cy - 5, 10, 10);
                    else { g.DrawLine(p, cx - 5, cy - 5, cx + 5, cy + 5); g.DrawLine(p, cx + 5, cy - 5, cx - 5, cy + 5); }
                }
            }
        }
    }

    /// <summary>
    /// Thin resize hot zone along a window edge. A left press hands the drag to Windows as a
    /// non-client press on HitCode (e.g. HTRIGHT = 11), which resizes the borderless form.
    /// </summary>
    public class EdgeGrip : Control
    {
        const int WM_NCLBUTTONDOWN = 0xA1;
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        // The non-client code sent on a press, e.g. HTRIGHT = 11 or HTBOTTOM = 15.
        public int HitCode = 11;

        public EdgeGrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Form f = FindForm();
            if (e.Button != MouseButtons.Left || f == null) return;
            // Releases the mouse capture the control took on press, so Windows can run its own
            // resize loop for the form.
            ReleaseCapture();
            // Sent to the form with HitCode as the hit-test value, as if the user had pressed that
            // border of a framed window.
            SendMessage(f.Handle, WM_NCLBUTTONDOWN, (IntPtr)HitCode, IntPtr.Zero);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Just a flat fill in BackColor; the grip shows nothing else.
            e.Graphics.Clear(BackColor);
        }
    }
}
