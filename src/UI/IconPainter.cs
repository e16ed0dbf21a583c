/*
 * Draws small outline icons into a given rectangle, with the icon chosen by one of the integer
 * kind constants. Each kind builds its shape from the rectangle's edges and from the smaller of
 * its width and height, using a round-capped pen of the caller's colour and width. Any other kind
 * value draws nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GameFix.UI
{
    /// <summary>Vector icons drawn with GDI+ in a given colour and pen width.</summary>
    public static class IconPainter
    {
        /// <summary>
        /// Values for the kind argument of Draw.
        /// </summary>
        public const int Scan = 0;
        public const int Dll = 1;
        public const int Diag = 2;
        public const int Box = 3;
        public const int Shield = 4;

        public static void Draw(Graphics g, int kind, Rectangle r, Color color, float width)
        {
            // Applies the shared Theme setup to the Graphics before every icon.
            Theme.Prepare(g);
            using (Pen p = new Pen(color, width))
            {
                p.StartCap = LineCap.Round;
                p.EndCap = LineCap.Round;
                switch (kind)
                {
                    case Scan: // magnifier
                    {
                        // The lens is a circle 6 px smaller than the rectangle's short side. The
                        // handle runs from the lens's lower-right bounding corner to 2 px inside
                        // the rectangle's corner; for a 20 px square, that is a 14 px circle and a
                        // handle from (14,14) to (18,18) relative to the top-left.
                        int d = Math.Min(r.Width, r.Height) - 6;
                        g.DrawEllipse(p, r.X + 1, r.Y + 1, d, d);
                        g.DrawLine(p, r.X + 1 + d - 1, r.Y + 1 + d - 1, r.Right - 2, r.Bottom - 2);
                        break;
                    }
                    case Dll: // document with folded corner
                    {
                        RectangleF f = new RectangleF(r.X + 2, r.Y + 1, r.Width - 5, r.Height - 2);
                        using (GraphicsPath path = new GraphicsPath())
                        {
                            // The folded corner is 34% of the page width. The outline cuts that
                            // corner diagonally, and the two extra lines draw the fold's edges.
                            float fold = f.Width * 0.34f;
                            path.AddLine(f.X, f.Y, f.Right - fold, f.Y);
                            path.AddLine(f.Right - fold, f.Y, f.Right, f.Y + fold);
                            path.AddLine(f.Right, f.Y + fold, f.Right, f.Bottom);
                            path.AddLine(f.Right, f.Bottom, f.X, f.Bottom);
                            path.CloseFigure();
                            g.DrawPath(p, path);
                            g.DrawLine(p, f.Right - fold, f.Y, f.Right - fold, f.Y + fold);
                            g.DrawLine(p, f.Right - fold, f.Y + fold, f.Right, f.Y + fold);
                        }
                        // The two text lines use a pen 0.6 thinner, but at least 1. They sit at
                        // 62% of the page height and 3.4 px lower, and the second one is 4 px
                        // shorter.
                        using (Pen q = new Pen(color, Math.Max(1f, width - 0.6f)))
                        {
                            q.StartCap = LineCap.Round;
                            q.EndCap = LineCap.Round;
                            float y = f.Y + f.Height * 0.62f;
                            float y2 = y + 3.4f;
                            g.DrawLine(q, f.X + 4, y, f.Right - 4, y);
                            g.DrawLine(q, f.X + 4, y2, f.Right - 8, y2);
                        }
                        break;
                    }
                    case Diag: // target / crosshair
                    {
                        // Two concentric rings: the outer one 2 px smaller than the short side,
                        // the inner one half that size offset by a quarter. For example, 24 px
                        // gives rings of 22 and 11 px, with the inner one 5 px in.
                        int d = Math.Min(r.Width, r.Height) - 2;
                        g.DrawEllipse(p, r.X + 1, r.Y + 1, d, d);
                        g.DrawEllipse(p, r.X + 1 + d / 4, r.Y + 1 + d / 4, d / 2, d / 2);
                        using (SolidBrush b = new SolidBrush(color))
                        {
                            // The centre dot is a sixth of the ring diameter, but never smaller
                            // than 2 px.
                            int dot = d / 6;
                            g.FillEllipse(b, r.X + 1 + d / 2 - dot / 2, r.Y + 1 + d / 2 - dot / 2,
                                          Math.Max(2, dot), Math.Max(2, dot));
                        }
                        break;
                    }
                    case Box: // package outline
                    {
                        g.DrawRectangle(p, r.X + 1, r.Y + 2, r.Width - 3, r.Height - 4);
                        g.DrawLine(p, r.X + 1, r.Y + 6, r.X + r.Width - 2, r.Y + 6);
                        break;
                    }
                    case Shield: // shield
                    {
                        using (GraphicsPath path = new GraphicsPath())
                        {
                            float cx = r.X + r.Width / 2f;
                            // The outline starts at the top centre, drops along slightly tapering
                            // sides to points 5 px above the bottom, and meets in a point at the
                            // bottom centre.
                            path.AddLine(cx, r.Y + 1, r.Right - 2, r.Y + 4);
                            path.AddLine(r.Right - 2, r.Y + 4, r.Right - 3, r.Bottom - 5);
                            path.AddLine(r.Right - 3, r.Bottom - 5, cx, r.Bottom - 1);
                            path.AddLine(cx, r.Bottom - 1, r.X + 3, r.Bottom - 5);
                            path.AddLine(r.X + 3, r.Bottom - 5, r.X + 2, r.Y + 4);
                            path.CloseFigure();
                            g.DrawPath(p, path);
                        }
                        break;
                    }
                }
            }
        }
    }
}
