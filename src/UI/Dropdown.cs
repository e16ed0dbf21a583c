/*
 * An owner-drawn drop-down: a rounded white box shows the selected item's text beside a chevron,
 * and releasing the mouse over it opens a ContextMenuStrip that lists Items, with the current one
 * checked. Clicking a menu item sets SelectedIndex, which clamps the value, repaints and raises
 * SelectedIndexChanged only when the index really changes. LightMenuColors gives the popup its
 * Theme-based colors.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GameFix.UI
{
    public class Dropdown : Control
    {
        /// <summary>
        /// The index starts at 0 even when there are no items; SelectedText returns "" in that
        /// case.
        /// </summary>
        int _selected;
        string[] _items = new string[0];
        bool _hover;
        public event EventHandler SelectedIndexChanged;
        public Dropdown()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 34;
            Font = Theme.Font(8.5f, FontStyle.Regular);
            Cursor = Cursors.Hand;
            BackColor = Theme.Bg;
        }
        public string[] Items
        {
            get { return _items; }
            // Null becomes an empty array, and an index now out of range resets to 0 without
            // raising SelectedIndexChanged.
            set { _items = value ?? new string[0]; if (_selected >= _items.Length) _selected = 0; Invalidate(); }
        }
        public int SelectedIndex
        {
            get { return _selected; }
            set
            {
                // Clamped into range; with 3 items a value of 5 becomes 2, and with no items
                // Max(0, -1) keeps it at 0.
                int v = Math.Max(0, Math.Min(_items.Length - 1, value));
                // Returning early means choosing the item that is already selected raises no
                // event.
                if (v == _selected) return;
                _selected = v; Invalidate();
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }
        public string SelectedText 
        { 
            get { return (_selected < 0 || _selected >= _items.Length) ? "" : _items[_selected]; } 
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Any mouse button released over the control opens the menu.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            ShowMenu();
        }

        private void ShowMenu()
        {
            if (_items.Length == 0) return;
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.ShowImageMargin = false;
            menu.Font = Theme.Font(9f, FontStyle.Regular);
            menu.Renderer = new ToolStripProfessionalRenderer(new LightMenuColors());
            // The popup is at least as wide as the control.
            menu.MinimumSize = new Size(this.Width, 0);
            for (int i = 0; i < _items.Length; i++)
            {
                // Each click handler gets its own copy of the index, because the for-loop variable
                // is shared across iterations.
                int idx = i;
                ToolStripMenuItem item = new ToolStripMenuItem(_items[i]);
                item.Checked = (i == _selected);
                item.Click += delegate
                {
                    this.SelectedIndex = idx;
                };
                menu.Items.Add(item);
            }
            // A new menu is built on each open, so every menu is disposed when it closes.
            menu.Closed += delegate { menu.Dispose(); };
            menu.Show(this, new Point(0, this.Height + 2));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            g.Clear(this.BackColor);
            Rectangle rr = new Rectangle(0, 0, Width, Height);
            Theme.FillRounded(g, rr, Color.White, 8);
            Theme.DrawRounded(g, new Rectangle(0, 0, Width - 1, Height - 1), _hover ? Color.FromArgb(194, 203, 216) : Theme.BtnBorder, 8, 1);
            // The text box starts 12 px in and ends 30 px before the right edge, leaving room for
            // the chevron.
            Theme.DrawClipped(g, SelectedText, Theme.Text, Font, new RectangleF(12, (Height - 18) / 2f, Width - 42, 20));
            using (Pen p = new Pen(Theme.TextDim, 1.4f))
            {
                p.StartCap = p.EndCap = LineCap.Round;
                // The chevron is a V, 8 px wide and 4 px tall, made of two round-capped strokes
                // centred 18 px from the right edge.
                int ax = Width - 18, ay = Height / 2 - 1;
                g.DrawLine(p, ax - 4, ay - 2, ax, ay + 2);
                g.DrawLine(p, ax, ay + 2, ax + 4, ay - 2);
            }
        }
    }

    /// <summary>
    /// Colors for the professional menu renderer: AccentSoft for the highlighted item's fill and
    /// border, and white for the background and image margin.
    /// </summary>
    public class LightMenuColors : ProfessionalColorTable
    {
        public override Color MenuBorder { get { return Theme.Border; } }
        public override Color MenuItemBorder { get { return Theme.AccentSoft; } }
        public override Color MenuItemSelected { get { return Theme.AccentSoft; } }
        public override Color MenuItemSelectedGradientBegin { get { return Theme.AccentSoft; } }
        public override Color MenuItemSelectedGradientEnd { get { return Theme.AccentSoft; } }
        public override Color ToolStripDropDownBackground { get { return Color.White; } }
        public override Color ImageMarginGradientBegin { get { return Color.White; } }
        public override Color ImageMarginGradientMiddle { get { return Color.White; } }
        public override Color ImageMarginGradientEnd { get { return Color.White; } }
    }
}
