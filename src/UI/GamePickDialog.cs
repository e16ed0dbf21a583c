/*
 * Shows a borderless dialog that lists executable candidates so the user can pick one, and returns
 * that choice in Picked with DialogResult.OK, or Cancel if the user backs out. The constructor
 * styles the form, fills the list and clips the corners. Double-click or activation on a list row,
 * the primary button and the Enter key all go through Confirm. Dragging the title, the subtitle or
 * the form background moves the window. A static helper renders the dialog with fixed sample data
 * and saves a screenshot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GameFix.Core;

namespace GameFix.UI
{
    /// <summary>
    /// 多游戏选择弹窗。
    /// 文件夹里有多个可执行文件时,工具必须知道该诊断哪个 exe。这个窗列出全部候选,★ 标出推荐的那个,
    /// 小白不知道选哪个就直接点「诊断这个」——推荐项已经选中。
    /// </summary>
    public class GamePickDialog : Form
    {
        [DllImport("user32.dll", EntryPoint="ReleaseCapture")] static extern bool ReleaseCapture();
        [DllImport("user32.dll", EntryPoint="SendMessage")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// The form has no border, so DragWindow sends these values to make Windows treat a press
        /// as a grab on the title bar.
        /// </summary>
        const int WM_NCLBUTTONDOWN = 0xA1; const int HTCAPTION = 0x2;

        SimpleList _list;
        FlatButton _okBtn, _cancelBtn;
        /// <summary>
        /// Stays null unless Confirm runs with a row selected.
        /// </summary>
        public ExeCandidate Picked;

        public GamePickDialog(string folder, List<ExeCandidate> candidates)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 470);
            BackColor = Theme.Panel;
            ShowInTaskbar = false;
            // KeyPreview lets the form's OnKeyDown see Escape and Enter even while the list has
            // focus.
            KeyPreview = true; DoubleBuffered = true;
            Font = Theme.Font(9f, FontStyle.Regular);

            BuildBody(folder, candidates);
            // Runs after the size is set, because the rounded region is built from the current
            // Width and Height.
            ApplyRoundCorner();
        }

        void ApplyRoundCorner()
        {
            using (var gp = Theme.RoundedPath(new Rectangle(0, 0, Width, Height), 12))
                Region = new Region(gp);
        }

        void BuildBody(string folder, List<ExeCandidate> list)
        {
            var title = new Label{ Text="这个文件夹里有几个可执行文件", Font=Theme.Font(14f,FontStyle.Bold), ForeColor=Theme.Text, AutoSize=true, Location=new Point(26,18), BackColor=Color.Transparent};
            title.MouseDown += DragWindow; Controls.Add(title);

            var sub = new Label{ Text="选一个来诊断。不知道选哪个就用带 ★ 的那个。", Font=Theme.Font(9f, FontStyle.Regular), ForeColor=Theme.TextDim, AutoSize=true, Location=new Point(28,50), BackColor=Color.Transparent};
            sub.MouseDown += DragWindow; Controls.Add(sub);

            var card = new Panel{ Location=new Point(26,82), Size=new Size(588,296), BackColor=Theme.Card };
            card.Paint += (s,e)=>{ Theme.Prepare(e.Graphics); Theme.FillRounded(e.Graphics, new Rectangle(0,0,card.Width,card.Height), Theme.Card, 8); Theme.DrawRounded(e.Graphics, new Rectangle(0,0,card.Width-1,card.Height-1), Theme.Border, 8, 1); };
            // The list is inset by 1 pixel on each side so the 1-pixel border that the card paints
            // stays visible.
            _list = new SimpleList{ Bounds = new Rectangle(1,1,card.Width-2, card.Height-2), RowHeight=46 };
            // Rows that are not recommended get three spaces in place of the star, so the paths
            // stay roughly aligned.
            _list.TextOf = o => { var c=o as ExeCandidate; return c==null? "" : (c.Recommended ? "★ " : "   ") + c.RelPath; };
            _list.RightOf= o => { var c=o as ExeCandidate; return c==null? "" : c.Note; };
            _list.ItemActivated += (s,e)=> Confirm();
            card.Controls.Add(_list);
            Controls.Add(card);

            var hint = new Label{ Text="实在认不出来: 先双击根目录里最大的那个; 还不行就把游戏目录名发我。", Font=Theme.Font(8.5f, FontStyle.Regular), ForeColor=Theme.Muted, AutoSize=false, Size=new Size(588,20), Location=new Point(26,388), BackColor=Color.Transparent};
            Controls.Add(hint);

            _cancelBtn = new FlatButton{ Text="取消", Location=new Point(390,414), Size=new Size(96,36) };
            _cancelBtn.Click += (s,e)=>{ DialogResult=DialogResult.Cancel; Close(); };
            Controls.Add(_cancelBtn);

            _okBtn = new FlatButton{ Text="诊断这个", Primary=true, Location=new Point(494,414), Size=new Size(120,36) };
            _okBtn.Click += (s,e)=> Confirm();
            Controls.Add(_okBtn);

            // 第一个候选标为推荐,最多列出 60 个
            var shown = new List<ExeCandidate>(list);
            // Whatever candidate comes first is the one marked, so the caller's order decides the
            // recommendation. This sets the flag on the caller's own object, because the new list
            // holds the same references.
            if (shown.Count>0) shown[0].Recommended = true;
            // Truncation happens after marking, so the recommended item stays visible as row 0.
            if (shown.Count>60) shown = shown.GetRange(0,60);

            _list.Items.Clear();
            foreach (var c in shown) _list.Items.Add(c);
            // The list is disabled when there are no candidates, which leaves the dialog with
            // Cancel as its only way out.
            _list.SelectedIndex = 0; _list.Enabled = shown.Count>0;
        }

        void Confirm()
        {
            Picked = _list.SelectedItem as ExeCandidate;
            // With no selection the dialog stays open and Picked stays null.
            if (Picked==null) return;
            DialogResult = DialogResult.OK; Close();
        }
        protected override void OnShown(EventArgs e){ base.OnShown(e); if (_list!=null) _list.Focus(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Paints the panel colour and a 1-pixel frame. The rounded Region clips the frame at
            // the corners.
            Graphics g=e.Graphics; Theme.Prepare(g); g.Clear(Theme.Panel);
            using (var pen=new Pen(Theme.Border)) g.DrawRectangle(pen,0,0,Width-1,Height-1);
            base.OnPaint(e);
        }
        /// <summary>
        /// ReleaseCapture drops the mouse capture the control took, then the caption hit-test
        /// message hands the drag to the system's window move loop.
        /// </summary>
        void DragWindow(object sender, MouseEventArgs e){ if(e.Button!=MouseButtons.Left) return; ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero); }
        protected override void OnMouseDown(MouseEventArgs e){ base.OnMouseDown(e); DragWindow(this,e); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode==Keys.Escape){ DialogResult=DialogResult.Cancel; Close(); }
            else if (e.KeyCode==Keys.Return) Confirm();
        }

        // 截图模式: 合成假候选,从屏幕截取窗口
        public static void CaptureForShot(string outDir)
        {
            var cand = new List<ExeCandidate>{
                new ExeCandidate{ RelPath="RelicCOH.exe", Note="8.8 MB · 32 位 · 28 个依赖", Score=105 },
                new ExeCandidate{ RelPath="地图编辑器\\地图编辑器（汉化版）.exe", Note="7.3 MB · 32 位 · 27 个依赖", Score=55 },
                new ExeCandidate{ RelPath="Archive.exe", Note="1.4 MB · 32 位 · 10 个依赖", Score=6 },
                new ExeCandidate{ RelPath="CoH\\Bin\\Launcher.exe", Note="0.3 MB · 32 位 · 8 个依赖", Score=-12 } };
            using (var f=new GamePickDialog(@"E:\Games\Company of Heroes", cand))
            {
                f.StartPosition=FormStartPosition.Manual; f.Location=new Point(0,0);
                // DoEvents plus the short sleep give the window time to paint, because
                // CopyFromScreen reads pixels that are already on the screen.
                f.Show(); Application.DoEvents(); System.Threading.Thread.Sleep(250);
                var bmp=new Bitmap(f.ClientSize.Width,f.ClientSize.Height);
                // With no border, the client size matches the window size, so copying from the
                // window's top-left corner captures the whole dialog.
                using (var g=Graphics.FromImage(bmp)) g.CopyFromScreen(f.Location,Point.Empty,bmp.Size);
                var output=System.IO.Path.Combine(outDir,"shot-9-pick.png");
                bmp.Save(output,System.Drawing.Imaging.ImageFormat.Png); bmp.Dispose(); f.Close();
                Console.WriteLine("已保存 "+output);
            }
        }
    }
}
