/*
 * Borderless, draggable update prompt that shows the new version, the release notes and a copyable
 * page address. Apply starts Updater.Download on a background thread. Progress and the result are
 * marshalled back through SafeInvoke, and a finished file is passed to Updater.LaunchApply on the
 * UI thread, which on success sets Applied and closes with OK. The _busy flag, checked by the
 * keyboard handler, OnCancel and StartDownload, allows one download at a time and blocks Cancel
 * and Escape while it runs. Cancel records the version as skipped, and FailDownload returns the
 * dialog to its idle state.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using GameFix.Core;

namespace GameFix.UI
{
    /// <summary>
    /// 自更新弹窗。下载在本窗体里做（带进度），下完交给 Updater 替换程序。
    /// </summary>
    public class UpdateDialog : Form
    {
        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HTCAPTION after ReleaseCapture makes Windows treat a press
        /// on the client area as a press on the title bar, so the borderless window can be dragged.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 0x2;
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private readonly UpdateInfo _info;
        private readonly string _currentVersion;

        private FlatButton _applyBtn;
        private FlatButton _cancelBtn;
        private FlatButton _pageBtn;
        private FlatButton _copyBtn;
        private ThinProgress _bar;
        private Label _status;
        private TextBox _addr;
        private bool _busy;

        public bool Applied;   // 用户确认要更新并触发了替换 → 调用方应当退出

        /// <summary>
        /// ClientSize is set before ApplyRoundCorner because the rounded region is built from Width
        /// and Height at that moment; with no border, the window size and client size are the same.
        /// </summary>
        public UpdateDialog(UpdateInfo info, string currentVersion)
        {
            _info = info;
            _currentVersion = currentVersion;

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 406);
            BackColor = Theme.Panel;
            ShowInTaskbar = false;
            KeyPreview = true;
            DoubleBuffered = true;
            Font = Theme.Font(9f, FontStyle.Regular);

            BuildBody();
            ApplyRoundCorner();
        }

        private void ApplyRoundCorner()
        {
            // Clips the window to a rounded rectangle with radius 12, computed once from the
            // current size.
            using (GraphicsPath path = Theme.RoundedPath(new Rectangle(0, 0, Width, Height), 12))
                Region = new Region(path);
        }

        private void BuildBody()
        {
            Label title = new Label();
            title.Text = "发现新版本 v" + _info.version;
            title.Font = Theme.Font(14f, FontStyle.Bold);
            title.ForeColor = Theme.Text;
            title.AutoSize = true;
            title.Location = new Point(26, 18);
            title.BackColor = Color.Transparent;
            Controls.Add(title);

            Label sub = new Label();
            sub.Text = "当前 v" + _currentVersion + "  →  最新 v" + _info.version + "，更新后运行库文件与设置都会保留。";
            sub.Font = Theme.Font(9f, FontStyle.Regular);
            sub.ForeColor = Theme.TextDim;
            sub.AutoSize = true;
            sub.Location = new Point(28, 50);
            sub.BackColor = Color.Transparent;
            Controls.Add(sub);

            // 更新说明卡片
            Panel notesCard = new Panel();
            notesCard.Location = new Point(26, 80);
            notesCard.Size = new Size(508, 152);
            notesCard.BackColor = Color.FromArgb(247, 248, 251);
            notesCard.Paint += delegate(object s, PaintEventArgs e)
            {
                Theme.Prepare(e.Graphics);
                Theme.FillRounded(e.Graphics, new Rectangle(0, 0, notesCard.Width, notesCard.Height), Color.FromArgb(247, 248, 251), 8);
            };
            NotesBox notes = new NotesBox();
            notes.Bounds = new Rectangle(14, 12, notesCard.Width - 28, notesCard.Height - 24);
            // Empty notes fall back to a default line; otherwise each literal backslash-n pair in
            // the text is turned into a real newline.
            notes.Value = String.IsNullOrEmpty(_info.notes) ? "本次更新包含若干修复与体验改进。" : _info.notes.Replace("\\n", "\n");
            notesCard.Controls.Add(notes);
            Controls.Add(notesCard);

            // 下载地址（可复制）
            Label addrLbl = new Label();
            addrLbl.Text = "更新地址（可复制，或用浏览器打开）";
            addrLbl.Font = Theme.Font(8.5f, FontStyle.Regular);
            addrLbl.ForeColor = Theme.Muted;
            addrLbl.AutoSize = true;
            addrLbl.Location = new Point(26, 246);
            addrLbl.BackColor = Color.Transparent;
            Controls.Add(addrLbl);

            Panel addrBox = new Panel();
            addrBox.Location = new Point(26, 268);
            addrBox.Size = new Size(404, 34);
            addrBox.BackColor = Theme.Card;
            addrBox.Paint += delegate(object s, PaintEventArgs e)
            {
                Theme.Prepare(e.Graphics);
                Theme.FillRounded(e.Graphics, new Rectangle(0, 0, addrBox.Width, addrBox.Height), Theme.Card, 8);
                Theme.DrawRounded(e.Graphics, new Rectangle(0, 0, addrBox.Width - 1, addrBox.Height - 1), Theme.Border, 8, 1);
            };
            _addr = new TextBox();
            _addr.BorderStyle = BorderStyle.None;
            _addr.BackColor = Theme.Card;
            _addr.ForeColor = Theme.Text;
            _addr.Font = Theme.Font(9f, FontStyle.Regular);
            _addr.Bounds = new Rectangle(12, 9, addrBox.Width - 24, 20);
            // An empty page falls back to the default address, the same fallback OpenPage uses, so
            // the copied and opened addresses match.
            _addr.Text = String.IsNullOrEmpty(_info.page) ? "https://www.downloads.example/gamefix/" : _info.page;
            _addr.ReadOnly = true;
            _addr.TabStop = false;
            addrBox.Controls.Add(_addr);
            Controls.Add(addrBox);

            _copyBtn = new FlatButton();
            _copyBtn.Text = "复制";
            _copyBtn.Location = new Point(440, 268);
            _copyBtn.Size = new Size(94, 34);
            _copyBtn.Click += delegate { CopyAddress(); };
            Controls.Add(_copyBtn);

            _status = new Label();
            // With no direct download url, the status explains manual download and the apply
            // button stays disabled; both read the same url check.
            _status.Text = String.IsNullOrEmpty(_info.url) ? "服务器未提供直接下载地址，请点「打开发布页」手动下载。" : "";
            _status.Font = Theme.Font(8.5f, FontStyle.Regular);
            _status.ForeColor = Theme.Muted;
            _status.AutoSize = false;
            _status.Size = new Size(508, 20);
            _status.Location = new Point(26, 312);
            _status.BackColor = Color.Transparent;
            Controls.Add(_status);

            _bar = new ThinProgress();
            _bar.Location = new Point(26, 338);
            _bar.Size = new Size(508, 4);
            _bar.BackColor = Theme.Panel;
            _bar.Visible = false;
            Controls.Add(_bar);

            _pageBtn = new FlatButton();
            _pageBtn.Text = "打开发布页";
            _pageBtn.Ghost = true;
            _pageBtn.Location = new Point(26, 352);
            _pageBtn.Size = new Size(120, 36);
            _pageBtn.Click += delegate { OpenPage(); };
            Controls.Add(_pageBtn);

            _cancelBtn = new FlatButton();
            _cancelBtn.Text = "取消";
            _cancelBtn.Location = new Point(286, 352);
            _cancelBtn.Size = new Size(96, 36);
            _cancelBtn.Click += delegate { OnCancel(); };
            Controls.Add(_cancelBtn);

            _applyBtn = new FlatButton();
            _applyBtn.Text = "立即更新";
            _applyBtn.Primary = true;
            _applyBtn.Location = new Point(390, 352);
            _applyBtn.Size = new Size(144, 36);
            _applyBtn.Enabled = !String.IsNullOrEmpty(_info.url);
            _applyBtn.Click += delegate { StartDownload(); };
            Controls.Add(_applyBtn);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Puts the caret at the start of the read-only address box with nothing selected.
            if (_addr != null) _addr.Select(0, 0);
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

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only left presses start a window drag.
            if (e.Button != MouseButtons.Left) return;
            ReleaseCapture();
            SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // KeyPreview lets the form see these keys before child controls do. Escape cancels,
            // which also marks the version as skipped; Enter starts the download only when nothing
            // is running and a download url exists.
            if (e.KeyCode == Keys.Escape && !_busy) OnCancel();
            else if (e.KeyCode == Keys.Return && !_busy && _applyBtn.Enabled) StartDownload();
        }

        private void CopyAddress()
        {
            try
            {
                // Clipboard failures are swallowed and leave the status text unchanged.
                Clipboard.SetText(_addr.Text);
                _status.ForeColor = Theme.Ok;
                _status.Text = "地址已复制到剪贴板。";
            }
            catch { }
        }

        private void OpenPage()
        {
            string url = String.IsNullOrEmpty(_info.page) ? "https://www.downloads.example/gamefix/" : _info.page;
            // Process.Start with a URL opens the default browser; on failure the address is shown
            // in the status so it can be typed in manually.
            try { Process.Start(url); }
            catch (Exception ex)
            {
                _status.ForeColor = Theme.Err;
                _status.Text = "打不开浏览器，请手动访问: " + url + "（" + ex.Message + "）";
            }
        }

        private void OnCancel()
        {
            // Ignored while a download runs; the cancel button is disabled then, and Escape is
            // gated the same way.
            if (_busy) return;
            // 点取消 = 跳过这个版本
            Updater.SetSkipVersion(_info.version);
            // Setting DialogResult and then calling Close ends a modal ShowDialog with Cancel.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        // ================================================================
        //  下载 + 替换
        // ================================================================
        private void StartDownload()
        {
            if (_busy) return;
            // _busy is set before any other work, so a repeated click or Enter is ignored. The
            // controls stay locked until FailDownload runs or the dialog closes after a successful
            // apply.
            _busy = true;
            _applyBtn.Enabled = false;
            _cancelBtn.Enabled = false;
            _bar.Visible = true;
            _bar.Value = 0;
            _status.ForeColor = Theme.TextDim;
            _status.Text = "正在下载新版本…";

            Thread t = new Thread(delegate()
            {
                string error;
                // The progress callback runs on the worker thread, so every UI change goes through
                // SafeInvoke; pct is written straight into the bar.
                string file = Updater.Download(_info, delegate(int pct)
                {
                    SafeInvoke(new MethodInvoker(delegate
                    {
                        _bar.Value = pct;
                        _status.Text = "正在下载新版本… " + pct + "%";
                    }));
                }, out error);

                // A null file means the download failed, with error holding the reason; the thread
                // ends after posting the failure.
                if (file == null)
                {
                    SafeInvoke(new MethodInvoker(delegate
                    {
                        FailDownload(error);
                    }));
                    return;
                }
                // LaunchApply runs inside the posted delegate, so it executes on the UI thread
                // after any progress updates queued earlier by BeginInvoke.
                SafeInvoke(new MethodInvoker(delegate
                {
                    _status.Text = "下载完成，正在替换程序…";
                    string applyError;
                    if (Updater.LaunchApply(file, out applyError))
                    {
                        Applied = true;
                        DialogResult = DialogResult.OK;   // 让调用方退出
                        Close();
                    }
                    else FailDownload(applyError);
                }));
            });
            // A background thread does not keep the process alive if the application exits during
            // the download.
            t.IsBackground = true;
            t.Start();
        }

        private void FailDownload(string message)
        {
            // Restores the idle state: apply is re-enabled under the same url rule used at
            // construction, and cancel always is. A null message gets the generic failure text.
            _busy = false;
            _applyBtn.Enabled = !String.IsNullOrEmpty(_info.url);
            _cancelBtn.Enabled = true;
            _bar.Visible = false;
            _status.ForeColor = Theme.Err;
            _status.Text = (message ?? "更新失败") + "，可点「打开发布页」手动下载。";
        }

        private void SafeInvoke(MethodInvoker action)
        {
            try
            {
                // Posts asynchronously and drops the action once the dialog is disposed. Any
                // exception from BeginInvoke, such as a missing window handle, is swallowed rather
                // than thrown on the worker.
                if (IsDisposed) return;
                BeginInvoke(action);
            }
            catch { }
        }

        /// <summary>
        /// Builds a sample UpdateInfo with a non-empty url, so the apply button renders enabled. It
        /// shows the dialog modeless at the screen origin, waits 250 ms and copies its client-size
        /// area from the screen to shot-7-update.png. Close is called directly rather than through
        /// OnCancel, so no version is marked as skipped.
        /// </summary>
        public static void CaptureForShot(string outDir)
        {
            UpdateInfo info = new UpdateInfo();
            info.version = "0.8.0";
            info.page = "https://www.downloads.example/gamefix/";
            info.url = "https://www.downloads.example/gamefix/update/norletro_0.8.0.exe";
            info.notes = "1. 修复窗口顶部颜色分层，标题栏与页头统一为白色。\r\n2. 新增自动更新：发现新版本可一键下载并替换，也可打开发布页手动下载。\r\n3. 修正 64 位组件在 32 位进程下被误判为「已安装」的问题。\r\n4. 诊断页支持识别游戏目录内自带的 DLL。";
            using (UpdateDialog dlg = new UpdateDialog(info, "0.7.2"))
            {
                dlg.StartPosition = FormStartPosition.Manual;
                dlg.Location = new Point(0, 0);
                dlg.Show();
                Application.DoEvents();
                System.Threading.Thread.Sleep(250);
                Bitmap bmp = new Bitmap(dlg.ClientSize.Width, dlg.ClientSize.Height);
                using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(dlg.Location, Point.Empty, bmp.Size);
                string path = System.IO.Path.Combine(outDir, "shot-7-update.png");
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                bmp.Dispose();
                dlg.Close();
                Console.WriteLine("已保存 " + path);
            }
        }
    }
}
