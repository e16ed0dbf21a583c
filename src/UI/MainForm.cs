/*
 * Builds the borderless main window from a custom title bar, a side bar with four navigation
 * buttons, a header and a content panel. GetPage creates pages on first use and stacks them in the
 * content panel, and ShowPage brings one to the front. The constructor loads the manifest.
 * ReloadComponents rebuilds Components, either by a full scan or, once GameContext is set, by
 * checking each component against that game; RefreshAll and ApplyGameContext then reload the scan
 * page if it already exists. File drops on every wired control go to the diagnosis page, WndProc
 * turns client hit tests into caption and resize codes, and update checks run on the thread pool
 * and report back on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using GameFix.Core;

namespace GameFix.UI
{
    /// <summary>
    /// 主窗口: 无边框, 自绘标题栏, 左侧四个导航页 (检测与修复 / 游戏诊断 / DLL 修复 / 全量安装)。
    /// 页面在第一次显示时创建; 拖进窗口的游戏文件夹或 exe 一律交给游戏诊断页。
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Win32 hit-test message and result codes, used by WndProc and as EdgeGrip.HitCode values;
        /// GripSize is the thickness in pixels of the resize strips.
        /// </summary>
        private const int WM_NCHITTEST = 0x84;
        private const int HTCLIENT = 1;
        private const int HTCAPTION = 2;
        private const int HTRIGHT = 11;
        private const int HTBOTTOM = 15;
        private const int HTBOTTOMRIGHT = 17;
        private const int GripSize = 5;

        /// <summary>
        /// These arrays are indexed alike: ShowPage finds a key's position in PageKeys and reads
        /// the title at that same index, so all three must keep the same length and order.
        /// </summary>
        private static readonly string[] PageKeys = { "scan", "diag", "dll", "all" };
        private static readonly string[] PageTitles = { "检测与修复", "游戏诊断", "DLL 修复", "全量安装" };
        private static readonly int[] PageIcons = { IconPainter.Scan, IconPainter.Diag, IconPainter.Dll, IconPainter.Box };

        private TitleBar _titleBar;
        private EdgeGrip _gripRight, _gripBottom, _gripCorner;
        /// <summary>
        /// Kept in PageKeys order, with index 0 for "scan", even though BuildUI adds the buttons to
        /// the side bar in reverse.
        /// </summary>
        private readonly List<NavButton> _navButtons = new List<NavButton>();
        /// <summary>
        /// Pages created so far, keyed by PageKeys entry; a missing key means that page has not
        /// been requested yet.
        /// </summary>
        private readonly Dictionary<string, Control> _pages = new Dictionary<string, Control>();
        /// <summary>
        /// Key of the page last shown; ProcessCmdKey reads it to decide where Ctrl+V goes.
        /// </summary>
        private string _current;
        private Panel _header, _content;
        private Label _pageTitle, _subtitle, _updateLink;
        /// <summary>已挂上拖放处理的控件, 保证每个控件只挂一次。</summary>
        private readonly HashSet<Control> _dropWired = new HashSet<Control>();

        /// <summary>
        /// Stays null when loading failed in the constructor; ReloadComponents and ApplyGameContext
        /// then return without doing anything.
        /// </summary>
        public Manifest Manifest;
        public List<Component> Components = new List<Component>();
        /// <summary>最近一次诊断的游戏, 诊断前为 null。</summary>
        public ImportInfo GameContext;
        public readonly Installer Installer;

        public string CurrentVersion
        {
            get { return typeof(MainForm).Assembly.GetName().Version.ToString(3); }
        }

        public MainForm()
        {
            Text = "norletro";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(980, 640);
            Size = new Size(1080, 700);
            BackColor = Theme.Bg;
            Font = Theme.Font(9f);
            DoubleBuffered = true;
            KeyPreview = true;
            AllowDrop = true;
            Installer = new Installer(AppPaths.LibraryRoot);
            // A manifest failure is only logged, so the window still opens with Manifest left
            // null.
            try { LoadManifest(); }
            catch (Exception ex) { AppLog.Error(ex.Message); }
            BuildUI();
            // Runs after BuildUI so every control built so far gets the drop handlers; pages
            // created later are wired in GetPage.
            WireDrop(this);
            // Creates the scan page at startup, since pages exist only after their first request.
            ShowPage("scan");
        }

        private void BuildUI()
        {
            _titleBar = new TitleBar { Dock = DockStyle.Top, Height = 40, Title = "norletro  v" + CurrentVersion };

            Panel side = new Panel { Dock = DockStyle.Left, Width = 200, BackColor = Theme.Card, Padding = new Padding(12, 8, 12, 0) };
            for (int i = PageKeys.Length - 1; i >= 0; i--)
            {
                // Top-docked buttons stack in reverse order of adding, so the first page ends up first.
                NavButton b = new NavButton { Key = PageKeys[i], Text = PageTitles[i], Icon = PageIcons[i], Dock = DockStyle.Top, Height = 44 };
                // The handler reads Key from the clicked button to pick the page.
                b.Click += delegate(object s, EventArgs e) { ShowPage(((NavButton)s).Key); };
                side.Controls.Add(b);
                // Inserting at 0 undoes the reverse loop, so _navButtons ends up in PageKeys
                // order.
                _navButtons.Insert(0, b);
            }
            Panel foot = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Theme.Card };
            Label os = new Label { Text = OsInfo.Detail, Font = Theme.Font(8f), ForeColor = Theme.Muted, AutoSize = false, AutoEllipsis = true, Location = new Point(4, 6), Size = new Size(172, 32), BackColor = Color.Transparent };
            _updateLink = new Label { Text = "检查更新", Font = Theme.Font(8.5f), ForeColor = Theme.Accent, AutoSize = true, Location = new Point(4, 40), Cursor = Cursors.Hand, BackColor = Color.Transparent };
            // The link starts a manual check, which always answers in a message box.
            _updateLink.Click += delegate { StartUpdateCheck(true); };
            foot.Controls.Add(os);
            foot.Controls.Add(_updateLink);
            side.Controls.Add(foot);

            Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(24, 0, 20, 16) };
            _content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            _header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Theme.Bg };
            _pageTitle = new Label { Font = Theme.Font(15f, FontStyle.Bold), ForeColor = Theme.Text, AutoSize = true, Location = new Point(0, 14), BackColor = Color.Transparent };
            _subtitle = new Label { Font = Theme.Font(9f), ForeColor = Theme.TextDim, AutoSize = true, Location = new Point(2, 48), BackColor = Color.Transparent, Visible = false };
            _header.Controls.Add(_pageTitle);
            _header.Controls.Add(_subtitle);
            body.Controls.Add(_content);
            // The top-docked header is added after the filled content panel, so it is laid out
            // first and the content takes the space below it.
            body.Controls.Add(_header);

            // Fill first, then Left, then Top: the title bar spans the whole width above the side bar.
            Controls.Add(body);
            Controls.Add(side);
            Controls.Add(_titleBar);

            // Grips are added after the docked panels, sized from the current ClientSize, and held
            // at the window edges by Anchor as it resizes.
            _gripRight = AddGrip(HTRIGHT, Cursors.SizeWE, AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right);
            _gripBottom = AddGrip(HTBOTTOM, Cursors.SizeNS, AnchorStyles.Left | AnchorStyles.Bottom | AnchorStyles.Right);
            _gripCorner = AddGrip(HTBOTTOMRIGHT, Cursors.SizeNWSE, AnchorStyles.Bottom | AnchorStyles.Right);
        }

        /// <summary>边缘缩放热区: 不参与停靠, 压在最上层。</summary>
        private EdgeGrip AddGrip(int hit, Cursor cursor, AnchorStyles anchor)
        {
            // With a 1080×700 client area and GripSize 5, the right strip is (1075,0,5,700), the
            // bottom strip (0,695,1080,5) and the corner square (1070,690,10,10).
            int w = ClientSize.Width, h = ClientSize.Height;
            Rectangle r = hit == HTRIGHT ? new Rectangle(w - GripSize, 0, GripSize, h)
                : hit == HTBOTTOM ? new Rectangle(0, h - GripSize, w, GripSize)
                : new Rectangle(w - 2 * GripSize, h - 2 * GripSize, 2 * GripSize, 2 * GripSize);
            EdgeGrip g = new EdgeGrip { HitCode = hit, Cursor = cursor, Bounds = r, Anchor = anchor };
            Controls.Add(g);
            // Brought to the front so the docked panels do not cover the strip.
            g.BringToFront();
            return g;
        }

        // ---------- 数据 ----------

        /// <summary>读清单并检测全部组件; 读不到清单时抛出, 由扫描页报告。</summary>
        public void LoadManifest()
        {
            Manifest m = Manifest.Load(AppPaths.ManifestPath);
            // A null result becomes an exception, which the constructor's catch logs.
            if (m == null) throw new Exception("无法加载清单: " + AppPaths.ManifestPath);
            // Assigned only after a successful load, so a failed reload keeps the previous
            // manifest.
            Manifest = m;
            AppLog.Ok("清单加载: " + m.components.Length + " 个组件");
            ReloadComponents();
        }

        /// <summary>重新检测全部组件; 诊断过游戏时按该游戏重新判断。</summary>
        public void ReloadComponents()
        {
            if (Manifest == null) return;
            Detector det = new Detector(AppPaths.LibraryRoot);
            // Without a game the detector scans the whole manifest itself. With a game, Components
            // is rebuilt from Manifest.Ordered, and each entry is checked against that game in
            // place.
            if (GameContext == null) { Components = det.ScanAll(Manifest); return; }
            Components = new List<Component>(Manifest.Ordered);
            foreach (Component c in Components) det.DetectForGame(c, GameContext);
        }

        /// <summary>安装或卸载之后: 重新检测并刷新页面。</summary>
        public void RefreshAll()
        {
            ReloadComponents();
            Control scan;
            // The scan page is reloaded only if it already exists; it is not created just for
            // this.
            if (_pages.TryGetValue("scan", out scan)) ((ScanPage)scan).Reload();
        }

        /// <summary>设定当前游戏并按它重新判断组件; preselect 时勾选这个游戏推荐安装的组件。</summary>
        public void ApplyGameContext(ImportInfo game, bool preselect)
        {
            // Set before the checks, so a later ReloadComponents still uses the game even when the
            // manifest is missing now; a null game clears the context but triggers no rescan.
            GameContext = game;
            if (Manifest == null || game == null) return;
            ReloadComponents();
            if (preselect) Decision.Recommended(Manifest, game);
            Control scan;
            if (_pages.TryGetValue("scan", out scan)) ((ScanPage)scan).Reload();
        }

        // ---------- 页面 ----------

        private Control GetPage(string key)
        {
            Control page;
            if (_pages.TryGetValue(key, out page)) return page;
            // Unknown keys return null without being cached, and ShowPage then does nothing.
            switch (key)
            {
                case "scan": page = new ScanPage(this); break;
                case "diag": page = new DiagPage(this); break;
                case "dll": page = new DllRepairPage(this); break;
                case "all": page = new AllInstallPage(this); break;
                default: return null;
            }
            _pages[key] = page;
            _content.Controls.Add(page);
            // Wires the new page and the child controls it has at creation time for drops.
            WireDrop(page);
            return page;
        }

        public void ShowPage(string key)
        {
            Control page = GetPage(key);
            if (page == null) return;
            // Pages stay visible and are stacked; the current one is brought to the front.
            page.BringToFront();
            _current = key;
            // Never -1 here, because GetPage only returns pages for the four keys in PageKeys.
            int i = Array.IndexOf(PageKeys, key);
            foreach (NavButton b in _navButtons) b.Selected = b.Key == key;
            _pageTitle.Text = PageTitles[i];
            // Only the diagnosis page keeps a subtitle; the others move the page up.
            bool sub = key == "diag";
            _subtitle.Text = sub ? "选择游戏，自动检测缺少的运行库，点修复即可。" : "";
            _subtitle.Visible = sub;
            // The taller header makes room for the subtitle label placed at y = 48.
            _header.Height = sub ? 74 : 56;
        }

        /// <summary>--shot 与自检用: 取得(必要时创建)页面本身, 不切换。</summary>
        public Control ShowPageForShot(string key)
        {
            return GetPage(key);
        }

        // ---------- 拖放与快捷键 ----------

        /// <summary>给控件及其子控件挂一次拖放; DLL 页的截图区自己处理拖放, 不挂。</summary>
        private void WireDrop(Control c)
        {
            // Returning before the recursion also skips every child of the drop zone.
            if (c is DropZone) return;
            // Add returns false for a control that is already wired, but its children are still
            // visited, so rewiring a page picks up controls added later.
            if (_dropWired.Add(c))
            {
                c.AllowDrop = true;
                c.DragEnter += OnDragEnterAny;
                c.DragDrop += OnDragDropAny;
            }
            foreach (Control child in c.Controls) WireDrop(child);
        }

        private static string[] DroppedPaths(DragEventArgs e)
        {
            // Returns null when the drag carries no file list, so drags without files are ignored.
            if (e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
            return e.Data.GetData(DataFormats.FileDrop) as string[];
        }

        private void OnDragEnterAny(object sender, DragEventArgs e)
        {
            string[] paths = DroppedPaths(e);
            // The effect starts as None and changes to Copy only when some path is an existing
            // folder or ends in .exe; dropping a .txt file together with a folder is therefore
            // accepted.
            e.Effect = DragDropEffects.None;
            if (paths == null) return;
            foreach (string p in paths)
            {
                if (System.IO.Directory.Exists(p) || p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    e.Effect = DragDropEffects.Copy;
                    return;
                }
            }
        }

        private void OnDragDropAny(object sender, DragEventArgs e)
        {
            string[] paths = DroppedPaths(e);
            // The drop handler does not check the paths again; it passes the whole list to the
            // diagnosis page.
            if (paths == null) return;
            // ShowPage creates the diagnosis page if needed, so the _pages entry exists when the
            // next line reads it.
            ShowPage("diag");
            ((DiagPage)_pages["diag"]).AcceptDrop(paths);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Control dll;
            // Ctrl+V is consumed only when the DLL page is current and its HandlePaste returns
            // true; otherwise the key goes on through normal processing.
            if (keyData == (Keys.Control | Keys.V) && _current == "dll" && _pages.TryGetValue("dll", out dll)
                && ((DllRepairPage)dll).HandlePaste()) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>无边框窗口: 标题栏区域按标题处理 (可拖动), 右边与下边按缩放处理。</summary>
        protected override void WndProc(ref Message m)
        {
            // The default handler runs first, and only HTCLIENT results are changed.
            base.WndProc(ref m);
            if (m.Msg != WM_NCHITTEST || (int)m.Result != HTCLIENT) return;
            // LParam holds screen coordinates as two signed 16-bit halves; the short casts keep
            // negative values on multi-monitor layouts, so an x of 0xFFF6 becomes -10.
            int lp = unchecked((int)(long)m.LParam);
            Point p = PointToClient(new Point((short)(lp & 0xffff), (short)((lp >> 16) & 0xffff)));
            bool right = p.X >= ClientSize.Width - GripSize, bottom = p.Y >= ClientSize.Height - GripSize;
            // Resize codes apply only in the Normal state, and the corner takes priority when both
            // edges match. Points above the title bar height that are not resize strips become
            // HTCAPTION, so the window can be dragged.
            if (WindowState == FormWindowState.Normal && right && bottom) m.Result = (IntPtr)HTBOTTOMRIGHT;
            else if (WindowState == FormWindowState.Normal && right) m.Result = (IntPtr)HTRIGHT;
            else if (WindowState == FormWindowState.Normal && bottom) m.Result = (IntPtr)HTBOTTOM;
            else if (p.Y < _titleBar.Height) m.Result = (IntPtr)HTCAPTION;
        }

        // ---------- 检查更新 ----------

        /// <summary>
        /// 后台检查新版本。自动检查只在有新版且不是用户跳过的版本时弹窗, 其余只记日志;
        /// 手动检查无论结果都给出答复。更新已交给新程序时退出, 让它替换本程序。
        /// </summary>
        public void StartUpdateCheck(bool manual)
        {
            // Uses the manifest's check_url when it is set, otherwise Updater.DefaultCheckUrl.
            string url = Manifest != null && Manifest.update != null && !string.IsNullOrEmpty(Manifest.update.check_url)
                ? Manifest.update.check_url : Updater.DefaultCheckUrl;
            // The version is read on the UI thread before the work item is queued.
            string current = CurrentVersion;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error;
                UpdateInfo info = Updater.Check(current, url, 8000, out error);
                // The result is dropped if the form is gone or has no handle, because BeginInvoke
                // needs a live handle.
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke((MethodInvoker)delegate { OnUpdateChecked(info, error, manual); });
            });
        }

        private void OnUpdateChecked(UpdateInfo info, string error, bool manual)
        {
            // A null info means either that no newer version exists (error null) or that the check
            // failed (error set).
            if (info == null)
            {
                AppLog.Info(error == null ? "检查更新: 已是最新版本 v" + CurrentVersion : "检查更新失败: " + error);
                if (manual)
                    MessageBox.Show(this, error == null ? "当前已是最新版本 v" + CurrentVersion + "。" : "检查更新失败: " + error,
                        "norletro - 检查更新", MessageBoxButtons.OK, error == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                return;
            }
            // The skipped version is honoured only for automatic checks; a manual check still
            // shows the dialog.
            if (!manual && info.version == Updater.GetSkipVersion())
            {
                AppLog.Info("检查更新: v" + info.version + " 已被跳过");
                return;
            }
            AppLog.Info("发现新版本 v" + info.version);
            using (UpdateDialog dlg = new UpdateDialog(info, CurrentVersion))
            {
                dlg.ShowDialog(this);
                // If the update was not applied, the method returns here; otherwise the
                // application exits after the dialog is disposed.
                if (!dlg.Applied) return;
            }
            AppLog.Info("更新程序已启动, 退出以便替换");
            Application.Exit();
        }
    }
}
