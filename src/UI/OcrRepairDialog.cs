/*
 * Shows a borderless dialog with rounded corners that lists DLL names read from a screenshot and
 * copies the ticked ones into a chosen game folder. When built with an image path, OnShown starts
 * recognition on a background thread, which posts either the hits or the error back through
 * SafeInvoke. ShowHits wraps each hit in a Row, and the CheckList reads and writes that Row's
 * Checked flag through delegates. Repair takes the ticked rows, looks each name up in the DLL bank
 * for the game's bitness, backs up any existing file, copies, and builds the report text;
 * CaptureForShot fills the dialog with sample hits for a screenshot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using GameFix.Core;

namespace GameFix.UI
{
    /// <summary>
    /// 截图识别弹窗。在本机认出报错截图里的 DLL 名，勾选修复库里有的，复制到游戏目录。
    /// </summary>
    public class OcrRepairDialog : Form
    {
        /// <summary>
        /// Used by DragWindow: releasing mouse capture and sending a caption click lets Windows
        /// move the borderless window.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 0x2;
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Pairs a hit with its tick state; the CheckList items are these rows.
        /// </summary>
        private class Row
        {
            public OcrHit Hit;
            public bool Checked;
        }

        private readonly MainForm _main;
        private readonly string _imagePath;

        private CheckList _hits;
        private RoundTextBox _target;
        private Label _status;
        private FlatButton _repairBtn;

        /// <summary>
        /// With no image the dialog starts with an empty list and only shows whether OCR is
        /// available.
        /// </summary>
        public OcrRepairDialog(MainForm main) : this(main, null) { }

        /// <summary>
        /// main may be null, as CaptureForShot passes it; every use of _main checks for null first.
        /// </summary>
        public OcrRepairDialog(MainForm main, string imagePath)
        {
            _main = main;
            _imagePath = imagePath;

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 510);
            BackColor = Theme.Panel;
            ShowInTaskbar = false;
            KeyPreview = true;
            DoubleBuffered = true;
            Font = Theme.Font(9f, FontStyle.Regular);

            BuildBody();
            // The region is built from the current Width and Height, so it must come after
            // ClientSize is set.
            ApplyRoundCorner();
        }

        private void ApplyRoundCorner()
        {
            using (GraphicsPath path = Theme.RoundedPath(new Rectangle(0, 0, Width, Height), 12))
                Region = new Region(path);
        }

        private void BuildBody()
        {
            Label title = new Label();
            title.Text = "截图识别";
            title.Font = Theme.Font(14f, FontStyle.Bold);
            title.ForeColor = Theme.Text;
            title.AutoSize = true;
            title.Location = new Point(26, 18);
            title.BackColor = Color.Transparent;
            // The title and status labels also forward MouseDown to DragWindow, so pressing on
            // them drags the window too.
            title.MouseDown += DragWindow;
            Controls.Add(title);

            _status = new Label();
            // Without an image the line shows whether OCR can run here.
            if (_imagePath != null) _status.Text = "正在识别截图…";
            else _status.Text = OcrReader.Available ? "OCR 状态: 可用" : "OCR 不可用: " + OcrReader.Reason;
            _status.Font = Theme.Font(9f, FontStyle.Regular);
            _status.ForeColor = Theme.TextDim;
            _status.AutoSize = false;
            _status.Size = new Size(588, 20);
            _status.Location = new Point(28, 50);
            _status.BackColor = Color.Transparent;
            _status.MouseDown += DragWindow;
            Controls.Add(_status);

            Panel card = new Panel();
            card.Location = new Point(26, 82);
            card.Size = new Size(588, 262);
            card.BackColor = Theme.Card;
            // Draws the card's rounded fill and a 1 px border in the same colours as the theme.
            card.Paint += delegate(object s, PaintEventArgs e)
            {
                Theme.Prepare(e.Graphics);
                Theme.FillRounded(e.Graphics, new Rectangle(0, 0, card.Width, card.Height), Theme.Card, 8);
                Theme.DrawRounded(e.Graphics, new Rectangle(0, 0, card.Width - 1, card.Height - 1), Theme.Border, 8, 1);
            };
            _hits = new CheckList();
            // Inset by 1 px on each side so the list does not cover the border drawn in the card's
            // Paint handler.
            _hits.Bounds = new Rectangle(1, 1, card.Width - 2, card.Height - 2);
            _hits.TextOf = o => ((Row)o).Hit.Name;
            // The raw text is shown only when the name was snapped to a library name.
            _hits.MetaOf = o => ((Row)o).Hit.Corrected ? "识别为 " + ((Row)o).Hit.Raw : null;
            // The chip text and colour both follow InLibrary, green for names in the library and
            // the warning colour for the rest.
            _hits.ChipOf = o => ((Row)o).Hit.InLibrary ? "库内有" : "库里没有";
            _hits.ChipColorOf = o => ((Row)o).Hit.InLibrary ? Theme.Ok : Theme.Warn;
            _hits.CheckedOf = o => ((Row)o).Checked;
            // The list writes ticks straight into the Row, which Repair later reads.
            _hits.SetChecked = (o, v) => { ((Row)o).Checked = v; };
            card.Controls.Add(_hits);
            Controls.Add(card);

            Label dirLbl = new Label();
            dirLbl.Text = "修复到哪个游戏目录（DLL 只复制到这里）";
            dirLbl.Font = Theme.Font(8.5f, FontStyle.Regular);
            dirLbl.ForeColor = Theme.Muted;
            dirLbl.AutoSize = true;
            dirLbl.Location = new Point(26, 358);
            dirLbl.BackColor = Color.Transparent;
            Controls.Add(dirLbl);

            _target = new RoundTextBox();
            _target.Location = new Point(26, 380);
            _target.Size = new Size(500, 34);
            _target.CornerColor = Theme.Panel;
            _target.Placeholder = "游戏 exe 所在的文件夹";
            // Prefilled from the game diagnosed last, if any.
            if (_main != null && _main.GameContext != null) _target.Text = Path.GetDirectoryName(_main.GameContext.ExePath);
            Controls.Add(_target);

            FlatButton browse = new FlatButton();
            browse.Text = "浏览…";
            browse.Location = new Point(534, 380);
            browse.Size = new Size(80, 34);
            browse.Click += delegate
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "选择游戏所在目录（DLL 只复制到这里）";
                    if (dlg.ShowDialog() == DialogResult.OK) _target.Text = dlg.SelectedPath;
                }
            };
            Controls.Add(browse);

            FlatButton closeBtn = new FlatButton();
            closeBtn.Text = "关闭";
            closeBtn.Location = new Point(370, 452);
            closeBtn.Size = new Size(96, 36);
            closeBtn.Click += delegate { Close(); };
            Controls.Add(closeBtn);

            _repairBtn = new FlatButton();
            _repairBtn.Text = "修复勾选的 DLL";
            _repairBtn.Primary = true;
            _repairBtn.Location = new Point(474, 452);
            _repairBtn.Size = new Size(140, 36);
            // Stays disabled until ShowHits receives at least one hit.
            _repairBtn.Enabled = false;
            _repairBtn.Click += delegate { OnRepair(); };
            Controls.Add(_repairBtn);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Started here, not in the constructor, because BeginInvoke needs the window handle.
            if (_imagePath != null) StartRecognize();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            g.Clear(Theme.Panel);
            using (Pen p = new Pen(Theme.Border))
                g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            base.OnPaint(e);
        }

        private void DragWindow(object sender, MouseEventArgs e)
        {
            // Only the left button starts a drag.
            if (e.Button != MouseButtons.Left) return;
            // Capture is released before the caption click, so the window manager takes over the
            // mouse.
            ReleaseCapture();
            SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            DragWindow(this, e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape) Close();
        }

        private void StartRecognize()
        {
            // The manifest file names are read on the UI thread, with an empty list when there is
            // no manifest, and passed to OcrReader.Extract with the recognized text.
            List<string> names = _main != null && _main.Manifest != null ? _main.Manifest.FileNames() : new List<string>();
            // Recognition runs off the UI thread; results come back through SafeInvoke.
            Thread t = new Thread(delegate()
            {
                try
                {
                    List<OcrHit> hits = OcrReader.Extract(OcrReader.Recognize(_imagePath), names);
                    SafeInvoke(new MethodInvoker(delegate { ShowHits(hits); }));
                }
                catch (Exception ex)
                {
                    AppLog.Error("截图识别失败: " + ex.Message);
                    SafeInvoke(new MethodInvoker(delegate
                    {
                        _status.ForeColor = Theme.Err;
                        _status.Text = "识别失败: " + ex.Message;
                    }));
                }
            });
            // A background thread does not keep the process running after the last window closes.
            t.IsBackground = true;
            t.Start();
        }

        private void SafeInvoke(MethodInvoker action)
        {
            // Results that arrive after the dialog closed are dropped.
            try
            {
                // The disposed check plus the empty catch also drop posts that fail because the
                // handle was destroyed after the check.
                if (IsDisposed) return;
                BeginInvoke(action);
            }
            catch { }
        }

        /// <summary>Lists the hits; the ones the library has start ticked.</summary>
        private void ShowHits(List<OcrHit> hits)
        {
            List<object> rows = new List<object>();
            foreach (OcrHit h in hits)
            {
                Row r = new Row();
                r.Hit = h;
                // Hits the library has start ticked and the others start unticked.
                r.Checked = h.InLibrary;
                rows.Add(r);
            }
            _hits.SetItems(rows);
            _status.ForeColor = Theme.TextDim;
            _status.Text = hits.Count == 0
                ? "截图里没认出 DLL 名，可以换一张更清晰的截图，或改用「按名查找」。"
                : "认出 " + hits.Count + " 个 DLL，库内有的已勾选。";
            // With zero hits the repair button stays disabled, and the status suggests a clearer
            // screenshot.
            _repairBtn.Enabled = hits.Count > 0;
        }

        private void OnRepair()
        {
            string report;
            // A null text box value is treated as an empty string, which Repair rejects.
            bool ok = Repair((_target.Text ?? "").Trim(), out report);
            MessageBox.Show(this, report, "norletro - 截图识别", MessageBoxButtons.OK,
                ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Copies each ticked DLL from the bank into dir, backing up a file already there. Returns
        /// false when dir is empty or missing, or a copy failed; report is the text to show.
        /// </summary>
        private bool Repair(string dir, out string report)
        {
            // Checked before anything is copied; an empty box gives a report that ends with an
            // empty path line.
            if (dir.Length == 0 || !Directory.Exists(dir))
            {
                report = "目标游戏目录不存在，请先选择游戏所在的文件夹。\n" + dir;
                return false;
            }
            // Bitness follows the diagnosed game; without one, 32-bit.
            bool want64 = _main != null && _main.GameContext != null && _main.GameContext.Is64;
            List<string> copied = new List<string>();
            List<string> lacking = new List<string>();
            List<string> failed = new List<string>();
            // foreach casts each item back to Row, the only type ShowHits puts in the list.
            foreach (Row r in _hits.Items)
            {
                if (!r.Checked) continue;
                DllRepair.RepairAction a = new DllRepair.RepairAction();
                a.Dll = r.Hit.Name;
                a.Source = DllRepair.FindInBank(a.Dll, want64);
                a.Target = Path.Combine(dir, a.Dll);
                // A name missing from the bank is listed under lacking, and no backup is made for
                // it.
                if (a.Source == null) { lacking.Add(a.Dll); continue; }
                // An existing file in the game folder is backed up before it is overwritten.
                DllRepair.BackUp(a.Target);
                if (DllRepair.Apply(a)) { copied.Add(a.Dll); AppLog.Ok("截图识别修复: " + a.Dll + " -> " + a.Target); }
                else failed.Add(a.Dll);
            }
            // With two copied and one missing, the report shows the count line, the two names,
            // then a section for the missing one.
            report = "已复制 " + copied.Count + " 个 DLL 到:\n" + dir;
            if (copied.Count > 0) report += "\n· " + string.Join("\n· ", copied.ToArray());
            if (lacking.Count > 0) report += "\n\n修复库里没有(需到网上下载):\n· " + string.Join("\n· ", lacking.ToArray());
            if (failed.Count > 0) report += "\n\n复制失败(可能被占用或没有权限):\n· " + string.Join("\n· ", failed.ToArray());
            // Only failed copies make the result false; names missing from the bank still give
            // true with an information icon.
            return failed.Count == 0;
        }

        /// <summary>
        /// Shows the dialog with sample hits and saves it as shot-9-ocr.png in outDir for the
        /// screenshot self-check.
        /// </summary>
        public static void CaptureForShot(string outDir)
        {
            List<OcrHit> hits = new List<OcrHit>();
            // A corrected sample, so the screenshot shows the meta line with the raw text.
            hits.Add(new OcrHit { Raw = "d3dx9_43.dil", Name = "d3dx9_43.dll", InLibrary = true, Corrected = true });
            hits.Add(new OcrHit { Raw = "xlive.dll", Name = "xlive.dll", InLibrary = true });
            hits.Add(new OcrHit { Raw = "MSVCR80.DLL", Name = "msvcr80.dll", InLibrary = true });
            // A sample that is not in the library, so the screenshot shows the warning chip and an
            // unticked row.
            hits.Add(new OcrHit { Raw = "abcxyz99.dll", Name = "abcxyz99.dll", InLibrary = false });
            using (OcrRepairDialog dlg = new OcrRepairDialog(null))
            {
                dlg.ShowHits(hits);
                dlg._target.Text = @"E:\Games\Company of Heroes";
                // Placed at the screen origin so the screen copy below knows exactly where the
                // dialog is.
                dlg.StartPosition = FormStartPosition.Manual;
                dlg.Location = new Point(0, 0);
                dlg.Show();
                // DoEvents lets the pending paint messages run, and the pause gives the screen
                // time to update before it is copied.
                Application.DoEvents();
                Thread.Sleep(250);
                Bitmap bmp = new Bitmap(dlg.ClientSize.Width, dlg.ClientSize.Height);
                // With no border, the client size equals the window size, so copying that size
                // from the dialog's location captures the whole dialog.
                using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(dlg.Location, Point.Empty, bmp.Size);
                string path = Path.Combine(outDir, "shot-9-ocr.png");
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                bmp.Dispose();
                dlg.Close();
                Console.WriteLine("已保存 " + path);
            }
        }
    }
}
