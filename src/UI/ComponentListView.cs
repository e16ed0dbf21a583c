/*
 * Shows a filtered, scrollable table of Component records beneath a fixed 40 px header, and lets
 * the user toggle each record's selected flag. Reload copies the incoming list into _items.
 * ApplyFilter then rebuilds _visible from the Filter value and resets scrolling, and all
 * hit-testing and painting index into _visible. UpdateScroll stretches the row height to fit the
 * panel before sizing the scrollbar. Clicks on a checkbox are checked against the component's
 * state, the OS, and the owner form's game context through Decision.UserCanApply before the flag
 * on the shared Component object is flipped and SelectionChanged is raised.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GameFix.Core;

namespace GameFix.UI
{
    /// <summary>运行库组件的可见列表.
    /// 每行: 复选区 | 组件名 + 架构 + 版本 | 状态 | 适配说明.
    /// 列表带滚动.</summary>
    public class ComponentListView : Panel
    {
        private readonly MainForm _main;
        private ThinScrollBar _vbar;
        private int _scroll;
        /// <summary>
        /// Height of the column header; rows start below it, and mouse positions above it hit no
        /// row.
        /// </summary>
        private const int HeaderH = 40;
        /// <summary>
        /// Fixed x positions of the name, state and description columns, shared by the header and
        /// by every row.
        /// </summary>
        private const int NameX = 46;
        private const int StateX = 392;
        private const int DescX = 500;

        public event EventHandler SelectionChanged;

        private readonly System.Collections.Generic.List<Component> _items
            = new System.Collections.Generic.List<Component>();
        private readonly System.Collections.Generic.List<Component> _visible
            = new System.Collections.Generic.List<Component>();
        /// <summary>
        /// Any value other than the three known filter keys shows every item.
        /// </summary>
        private string _filter = "all";
        /// <summary>
        /// Recomputed in UpdateScroll to fit the panel; it keeps its previous value when too little
        /// height is available.
        /// </summary>
        private int _rowH = 48;
        private int _hoverRow = -1;

        public ComponentListView(MainForm main)
        {
            _main = main;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
            Font = Theme.Font(9f);
            _vbar = new ThinScrollBar { Visible = false, BackColor = Theme.Card };
            _vbar.Scroll += (s, e) => { _scroll = _vbar.Value; Invalidate(); };
            Controls.Add(_vbar);
            DoubleBuffered = true;
        }

        /// <summary>
        /// Returns the backing list itself, not a copy.
        /// </summary>
        public System.Collections.Generic.List<Component> Items { get { return _items; } }
        /// <summary>
        /// Setting the filter refilters immediately and scrolls back to the top.
        /// </summary>
        public string Filter { get { return _filter; } set { _filter = value; ApplyFilter(); } }

        public void Reload(System.Collections.Generic.List<Component> items)
        {
            _items.Clear();
            // The list is copied, so later changes to the caller's list do not show until the next
            // Reload.
            _items.AddRange(items);
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            _visible.Clear();
            foreach (Component c in _items)
            {
                bool show = true;
                switch (_filter)
                {
                    // "missing" covers both missing and outdated components; "manual" groups the
                    // manual, on-demand and not-applicable states.
                    case "missing": show = c.state == DetectState.Missing || c.state == DetectState.Outdated; break;
                    case "installed": show = c.state == DetectState.Installed; break;
                    case "manual": show = c.state == DetectState.Manual || c.state == DetectState.OnDemand || c.state == DetectState.NotApplicable; break;
                }
                if (show) _visible.Add(c);
            }
            _scroll = 0;
            UpdateScroll();
            Invalidate();
        }

        private void LayoutScrollBar()
        {
            if (_vbar == null) return;
            // The bar sits 4 px from the right edge, within the 14 px strip that OnPaint leaves
            // free.
            _vbar.Bounds = new Rectangle(Width - 13, 10, 9, Math.Max(10, Height - 20));
        }

        private void UpdateScroll()
        {
            LayoutScrollBar();
            if (_vbar == null) return;
            // Rows get the panel height minus the header and a 6 px bottom margin.
            int avail = Height - HeaderH - 6;
            if (avail > 60)
            {
                // Picks how many roughly 48 px rows fit, then spreads the space evenly within the
                // 42 to 58 px range. For example, at height 400: avail is 354, capacity is 378 /
                // 48 = 7, and the row height is 354 / 7 = 50.
                int capacity = Math.Max(1, (avail + 24) / 48);
                _rowH = Math.Max(42, Math.Min(58, avail / capacity));
            }
            int needH = _visible.Count * _rowH;
            int viewH = Height - HeaderH - 6;
            // The bar is shown only when the rows overflow and some height is left; otherwise the
            // view is pinned to the top.
            if (needH > viewH && viewH > 0)
            {
                _vbar.Visible = true;
                _vbar.Minimum = 0;
                _vbar.Maximum = Math.Max(0, needH - viewH);
                _vbar.LargeChange = Math.Max(1, viewH);
                _vbar.SmallChange = _rowH;
                _vbar.Value = Math.Min(_scroll, _vbar.Maximum);
                _scroll = _vbar.Value;
            }
            else { _vbar.Visible = false; _scroll = 0; }
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateScroll(); }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (_vbar.Visible)
            {
                // The sign is applied before dividing, so one downward notch (Delta -120) adds one
                // row height to the offset. Deltas smaller than a full notch move nothing.
                int d = -e.Delta / 120 * _rowH;
                _vbar.Value = Math.Max(0, Math.Min(_scroll + d, _vbar.Maximum));
                _scroll = _vbar.Value;
                Invalidate();
            }
            base.OnMouseWheel(e);
        }

        private int HitRow(Point p)
        {
            // Returns the index into _visible, not into _items, or -1 for the header area and for
            // space below the last row.
            if (p.Y < HeaderH) return -1;
            int y = p.Y - HeaderH + _scroll;
            int idx = y / _rowH;
            if (idx < 0 || idx >= _visible.Count) return -1;
            return idx;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = HitRow(e.Location);
            if (h != _hoverRow) { _hoverRow = h; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (_hoverRow != -1) { _hoverRow = -1; Invalidate(); }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // The base handler runs first, so MouseDown subscribers see the click before any
            // toggle.
            base.OnMouseDown(e);
            int row = HitRow(e.Location);
            if (row < 0) return;
            Component c = _visible[row];
            // checkbox hit area
            int cbX = 18;
            // Recomputes the same checkbox position DrawRow uses, so the hit box matches the drawn
            // box.
            int cbY = HeaderH + row * _rowH - _scroll + (_rowH - 18) / 2;
            // Accepts a region larger than the 18 px box, from 6 px left of it to 14 px past its
            // right edge and 10 px above and below.
            if (e.X >= cbX - 6 && e.X <= cbX + 32 && e.Y >= cbY - 10 && e.Y <= cbY + 28)
            {
                // Each guard silently ignores the click. Manual or not-applicable items, items for
                // another OS, and items that Decision.UserCanApply rejects for the current game
                // context can never be toggled here.
                if (c.IsManual || c.state == DetectState.NotApplicable) return;
                if (!c.AppliesToCurrentOs) return;
                bool hasGame = _main.GameContext != null;
                bool game64 = hasGame && _main.GameContext.Is64;
                if (!Decision.UserCanApply(c, hasGame, game64)) return;
                // The flag lives on the Component itself, so the change is visible through Items
                // and to anyone else holding the object.
                c.selected = !c.selected;
                Invalidate();
                if (SelectionChanged != null)
                    SelectionChanged(this, EventArgs.Empty);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            g.Clear(Theme.Bg);
            Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
            // The whole panel is drawn as a rounded card, and the clip below keeps rows inside its
            // corners.
            Theme.FillRounded(g, rect, Theme.Card, 12);
            // Leaves a 14 px strip on the right for the scrollbar.
            int w = Width - 14;

            using (System.Drawing.Drawing2D.GraphicsPath clip = Theme.RoundedPath(rect, 12))
            {
                g.SetClip(clip);
                // clip rows to the region below the header to avoid bleeding
                System.Drawing.Drawing2D.GraphicsState saved = g.Save();
                g.SetClip(new Rectangle(0, HeaderH, Width, Math.Max(0, Height - HeaderH)),
                          System.Drawing.Drawing2D.CombineMode.Intersect);
                int top = HeaderH - _scroll;
                for (int i = 0; i < _visible.Count; i++)
                {
                    Component c = _visible[i];
                    int ry = top + i * _rowH;
                    // Skips rows that lie wholly outside the area between the header and the
                    // bottom edge.
                    if (ry + _rowH < HeaderH || ry > Height) continue;
                    DrawRow(g, c, ry, i, w);
                }
                g.Restore(saved);

                if (_visible.Count == 0)
                {
                    string msg = "没有符合条件的组件";
                    Font f = Theme.Font(10f);
                    SizeF sz = g.MeasureString(msg, f);
                    using (SolidBrush b = new SolidBrush(Theme.Muted))
                        g.DrawString(msg, f, b, (w - sz.Width) / 2, 100);
                }

                DrawHeader(g, w);
                g.ResetClip();
            }
            Theme.DrawRounded(g, rect, Theme.Border, 12, 1);
        }

        private void DrawHeader(Graphics g, int w)
        {
            Font head = Theme.Font(8.5f, FontStyle.Bold);
            Theme.DrawString(g, "组件", head, Theme.Muted, NameX, 13);
            Theme.DrawString(g, "状态", head, Theme.Muted, StateX, 13);
            Theme.DrawString(g, "适配说明", head, Theme.Muted, DescX, 13);
            // The size column heading appears only at 760 px or more of usable width, the same
            // threshold DrawRow uses for the size text.
            if (w >= 760)
            {
                SizeF ls = g.MeasureString("体积", head);
                Theme.DrawString(g, "体积", head, Theme.Muted, w - 16 - ls.Width, 13);
            }
            using (Pen p = new Pen(Theme.Divider))
                g.DrawLine(p, 0, HeaderH - 1, w, HeaderH - 1);
        }

        private void DrawRow(Graphics g, Component c, int ry, int index, int w)
        {
            Rectangle row = new Rectangle(0, ry, w, _rowH);

            // Selected/hover = a tinted fill + 3px accent stripe
            if (c.selected)
            {
                using (SolidBrush b = new SolidBrush(Theme.RowSelected)) g.FillRectangle(b, row);
                using (SolidBrush b = new SolidBrush(Theme.Accent))
                    g.FillRectangle(b, 0, ry + 10, 3, _rowH - 20);
            }
            else if (index == _hoverRow)
            {
                using (SolidBrush b = new SolidBrush(Theme.RowHover)) g.FillRectangle(b, row);
            }
            using (Pen p = new Pen(Theme.BorderSoft))
                g.DrawLine(p, 16, ry + _rowH - 1, w - 8, ry + _rowH - 1);

            // checkbox
            int cbX = 18;
            int cbY = ry + (_rowH - 18) / 2;
            Rectangle cbRect = new Rectangle(cbX, cbY, 18, 18);
            // Manual items always get the disabled box, even if their selected flag is set.
            if (c.IsManual)
            {
                Theme.FillRounded(g, cbRect, Theme.CheckBoxDisabled, 4);
                Theme.DrawRounded(g, cbRect, Theme.CheckBoxBorder, 4, 1);
            }
            else if (c.selected)
            {
                Theme.FillRounded(g, cbRect, Theme.Accent, 4);
                using (Pen p = new Pen(Theme.OnAccent, 2f))
                {
                    p.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    p.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    g.DrawLine(p, cbX + 5, cbY + 9, cbX + 8, cbY + 12);
                    g.DrawLine(p, cbX + 8, cbY + 12, cbX + 13, cbY + 6);
                }
            }
            else
            {
                Theme.FillRounded(g, cbRect, Theme.CheckBoxOff, 4);
                Theme.DrawRounded(g, cbRect, Theme.CheckBoxBorder, 4, 1);
            }

            // name
            int ny = ry + Math.Max(2, (_rowH - 36) / 2);
            Theme.DrawClipped(g, c.name, Theme.Text, Theme.Font(9.5f, FontStyle.Bold),
                new RectangleF(NameX, ny, 332, 20));
            // Joins the architecture, version and state detail, skipping empty parts; the
            // separator is added only between parts that are present.
            string meta = "";
            if (!string.IsNullOrEmpty(c.arch)) meta += c.arch;
            if (!string.IsNullOrEmpty(c.version))
                meta += (meta.Length > 0 ? "  ·  " : "") + c.version;
            if (!string.IsNullOrEmpty(c.state_detail))
                meta += (meta.Length > 0 ? "  ·  " : "") + c.state_detail;
            Theme.DrawClipped(g, meta, Theme.TextDim, Theme.Font(8f),
                new RectangleF(NameX, ny + 20, 332, 18));

            // state chip
            Color stateColor = Theme.StateColor(c.state);
            Theme.DrawChip(g, StateX, ry + (_rowH - 20) / 2,
                Theme.StateText(c.state), stateColor, Theme.Font(8.5f));

            // description
            string desc = string.IsNullOrEmpty(c.decision_reason) ? c.state_detail : c.decision_reason;
            // Reserves 92 px on the right for the size text only when that text is actually drawn;
            // the description keeps at least 60 px of width.
            int rightReserve = (w >= 760 && c.total_size > 0) ? 92 : 8;
            Theme.DrawClipped(g, desc, Theme.TextDim, Theme.Font(8f),
                new RectangleF(DescX, ry + (_rowH - 18) / 2, Math.Max(60, w - DescX - rightReserve), 20));

            // size
            if (c.total_size > 0 && w >= 760)
            {
                string sizeText = Util.FormatSize(c.total_size);
                Font f = Theme.Font(8f);
                SizeF textSize = g.MeasureString(sizeText, f);
                // The size is right-aligned 16 px from the usable right edge, in line with its
                // header.
                Theme.DrawString(g, sizeText, f, Theme.Muted, w - 16 - textSize.Width, ry + (_rowH - 16) / 2);
            }
        }
    }
}
