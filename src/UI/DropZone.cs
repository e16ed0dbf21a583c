/*
 * A card that the user focuses by clicking and that reacts to Ctrl+V by raising PasteRequested. It
 * paints a dashed rounded border, and the Hot flag switches the fill and border to accent colours.
 * AllowDrop lets drag-and-drop events reach the control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GameFix.UI
{
    /// <summary>目标游戏选择卡.
    /// 虚线边框; Hot 时变亮.
    /// 整个卡片是文件拖放区; Ctrl+V 触发粘贴.</summary>
    public class DropZone : Panel
    {
        private bool _hot;
        /// <summary>
        /// Repaints only when the value actually changes.
        /// </summary>
        public bool Hot { get { return _hot; } set { if (_hot != value) { _hot = value; Invalidate(); } } }

        public event EventHandler PasteRequested;

        public DropZone()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            AllowDrop = true;
            // Not reachable with Tab; focus comes from the click handler below, which lets the key
            // handler see Ctrl+V.
            TabStop = false;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            base.OnMouseDown(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.V)
            {
                if (PasteRequested != null) PasteRequested(this, EventArgs.Empty);
                // Marks the key as handled so base processing is skipped; all other keys go to the
                // base handler.
                e.Handled = true;
            }
            else base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Prepare(g);

            Color bg = _hot ? Theme.AccentSoft : Theme.Card;
            using (SolidBrush b = new SolidBrush(bg))
                g.FillRectangle(b, ClientRectangle);

            Color border = _hot ? Theme.Accent : Theme.CheckBoxBorder;
            // The rectangle is inset by 1 px and shrunk by 3 px so that the 1.2 px dashed pen
            // stays inside the client area.
            Rectangle r = new Rectangle(1, 1, Width - 3, Height - 3);
            using (System.Drawing.Drawing2D.GraphicsPath path = Theme.RoundedPath(r, 12))
            using (Pen p = new Pen(border, 1.2f))
            {
                p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                // Dashes are 4 units on and 3 off, scaled by the pen width.
                p.DashPattern = new float[] { 4, 3 };
                g.DrawPath(p, path);
            }
        }
    }
}
