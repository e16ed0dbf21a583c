/*
 * Drives the real main window through a scripted UI regression pass and stops at the first check
 * that fails. It creates one MainForm, reaches private fields and methods by reflection, simulates
 * clicks, page switches, drag and drop, hit tests and modal round trips, and prints an [OK] line
 * after each passed check. Every check shares that single form, so the order matters. Later steps
 * rely on pages built by the earlier navigation clicks, on the sample folder made before the
 * drag-and-drop step, and on the title bar reference fetched for the hit test. Any exception ends
 * the run in the single outer catch, which turns it into exit code 1; otherwise Run returns 0.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using GameFix.Core;
using GameFix.UI;

namespace GameFix.Test {
    /// <summary>
    /// Holds only static helpers plus Run, so the caller needs no instance and gets a plain integer
    /// exit code back.
    /// </summary>
    static class UiTest {
        /// <summary>
        /// SendMessage is synchronous, so it returns the hit-test code straight from the target
        /// window's procedure. The tests below read that return value directly.
        /// </summary>
        [DllImport("user32.dll")] static extern System.IntPtr SendMessage(System.IntPtr hWnd, int msg, System.IntPtr wParam, System.IntPtr lParam);
        [DllImport("user32.dll")] static extern bool GetWindowRect(System.IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] static extern bool GetClientRect(System.IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] static extern bool ClientToScreen(System.IntPtr hWnd, ref POINT point);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern System.IntPtr FindWindow(string cls, string title);
        /// <summary>
        /// PostMessage only queues the message and returns at once. This lets a timer callback
        /// close a system message box without blocking inside the modal loop that MessageBox.Show
        /// is running.
        /// </summary>
        [DllImport("user32.dll")] static extern int PostMessage(System.IntPtr hWnd, int msg, System.IntPtr wParam, System.IntPtr lParam);
        /// <summary>
        /// Sequential layout keeps the fields in Win32 order, so the out and ref marshalling fills
        /// them correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }

        /// <summary>量测窗口与客户区之间的系统边框偏移, 并打印顶角像素。</summary>
        static bool ProbeEdges(Form form, string tag) {
            // org starts at client coordinate (0,0); ClientToScreen turns it into the screen
            // position of the client origin, which is then compared against the outer window
            // rectangle.
            RECT wr, cr; POINT org = new POINT();
            GetWindowRect(form.Handle, out wr);
            GetClientRect(form.Handle, out cr);
            ClientToScreen(form.Handle, ref org);
            // Each gap is the distance between the outer window edge and the client area on that
            // side. For example, a window Left of 100 with the client origin at X 108 gives L8. A
            // borderless form whose client area fills the window gives 0 on all four sides.
            int l = org.X - wr.Left, t = org.Y - wr.Top;
            int r = wr.Right - (org.X + cr.Right), b = wr.Bottom - (org.Y + cr.Bottom);
            System.Console.WriteLine(string.Format("      [{0}] Size={1} 窗口={2}x{3} 客户区={4}x{5} 边框 L{6} T{7} R{8} B{9}",
                tag, form.Size, wr.Right - wr.Left, wr.Bottom - wr.Top, cr.Right - cr.Left, cr.Bottom - cr.Top, l, t, r, b));
            // The bitmap covers the whole form. The pixels are sampled one pixel inside both top
            // corners and printed as hex RGB, so a leftover grey system edge shows up in the log.
            using (Bitmap bmp = new Bitmap(form.Width, form.Height)) {
                form.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                Color topLeft = bmp.GetPixel(1, 1), topRight = bmp.GetPixel(bmp.Width - 2, 1);
                System.Console.WriteLine(string.Format("      [{0}] 顶角像素 左上 #{1:X2}{2:X2}{3:X2} 右上 #{4:X2}{5:X2}{6:X2}",
                    tag, topLeft.R, topLeft.G, topLeft.B, topRight.R, topRight.G, topRight.B));
            }
            // Returns true only when all four gaps are zero; the corner colours are only logged
            // and never decide the result.
            return l == 0 && t == 0 && r == 0 && b == 0;
        }

        /// <summary>
        /// Builds a depth-first pre-order list: the root comes first, then each child's whole
        /// subtree in Controls order. A null root yields an empty list.
        /// </summary>
        static List<Control> AllControls(Control root) {
            List<Control> list = new List<Control>();
            if (root == null) return list;
            list.Add(root);
            foreach (Control c in root.Controls) list.AddRange(AllControls(c));
            return list;
        }

        /// <summary>
        /// Returns the number of DragDrop subscriptions on the control. It returns 0 when there is
        /// no event list or no delegate, and -1 when the reflection lookup fails or throws.
        /// </summary>
        static int DropHandlerCount(Control c) {
            try {
                // Reads the protected event list property of Component and the private DragDrop
                // event key of Control. If either member cannot be found, the method returns -1
                // and the caller skips that control instead of failing.
                PropertyInfo evProp = typeof(System.ComponentModel.Component).GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo evKey = typeof(Control).GetField("EventDragDrop", BindingFlags.Static | BindingFlags.NonPublic);
                if (evProp == null || evKey == null) return -1;
                // Reads the Events property value for this control; a null list is counted as zero
                // subscribers.
                System.ComponentModel.EventHandlerList list = evProp.GetValue(c, null) as System.ComponentModel.EventHandlerList;
                if (list == null) return 0;
                // The key is a static object shared by all controls. The indexer returns the
                // combined delegate for that key, and its invocation list length is the
                // subscription count, so subscribing the same handler twice gives 2.
                Delegate d = list[evKey.GetValue(null)];
                return d == null ? 0 : d.GetInvocationList().Length;
            } catch { return -1; }
        }

        /// <summary>
        /// Returns 0 when every check passes and 1 on the first failure, after printing the
        /// exception.
        /// </summary>
        public static int Run() {
            try {
            // Both application-wide settings must be applied before the first window is created;
            // WinForms rejects SetCompatibleTextRenderingDefault once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (MainForm form = new MainForm()) {
                // Showing the form and pumping messages creates the window handles and runs the
                // first layout, so later reflection reads see live controls rather than unbuilt
                // ones.
                form.Show();
                Application.DoEvents();

                // _navButtons must be a list of exactly four buttons. A missing field leads to a
                // null dereference, which the outer catch also reports as a failure.
                FieldInfo navField = typeof(MainForm).GetField("_navButtons", BindingFlags.Instance | BindingFlags.NonPublic);
                List<NavButton> nav = navField.GetValue(form) as List<NavButton>;
                if (nav == null || nav.Count != 4) throw new Exception("导航按钮数量不正确, 应为四个");
                // OnClick is protected on Control. Invoking it through reflection raises Click as
                // a real click would, without any mouse input. Each click is followed by DoEvents
                // so the page switch completes before the next one.
                MethodInfo onClick = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
                foreach (NavButton b in nav) {
                    onClick.Invoke(b, new object[] { EventArgs.Empty });
                    Application.DoEvents();
                    System.Console.WriteLine("[OK] 导航点击: " + b.Text);
                }
                form.Refresh();
                System.Console.WriteLine("[OK] 四个页面创建与切换通过");
                // This check and the similar field checks below only prove that the field is
                // declared on the type; they never read its value.
                if (typeof(AllInstallPage).GetField("_groups", BindingFlags.Instance | BindingFlags.NonPublic) == null) throw new Exception("全量安装页缺少分组控件");
                form.ShowPage("all");
                Application.DoEvents();
                // ShowPageForShot returns the root control of the page, which is what the card
                // count walks.
                Control allRoot = form.ShowPageForShot("all");
                int cards = 0;
                // The walk covers exactly three levels: column, row and cell. A cell counts as a
                // card only when it is a Panel with the Theme.Card background and is at least 90
                // pixels high. At least four are required, and cards nested deeper than the third
                // level are not counted.
                foreach (Control col in allRoot.Controls)
                    foreach (Control row in col.Controls)
                        foreach (Control cell in row.Controls)
                            if ((cell is Panel) && cell.BackColor == Theme.Card && cell.Height >= 90) cards++;
                if (cards < 4) throw new Exception("全量安装页分组卡片未渲染, 实际 " + cards);
                System.Console.WriteLine("[OK] 全量安装页四个分组卡片已渲染");
                if (typeof(ScanPage).GetField("_uninstallBtn", BindingFlags.Instance | BindingFlags.NonPublic) == null)
                    throw new Exception("检测与修复页缺少卸载按钮");
                if (typeof(ScanPage).GetField("_fixBtn", BindingFlags.Instance | BindingFlags.NonPublic) == null || typeof(ScanPage).GetField("_installBtn", BindingFlags.Instance | BindingFlags.NonPublic) == null
                    || typeof(ScanPage).GetField("_sourceCombo", BindingFlags.Instance | BindingFlags.NonPublic) == null)
                    throw new Exception("检测与修复页缺少一键修复/安装/来源选择");
                System.Console.WriteLine("[OK] 扫描/修复/安装/卸载与来源选择控件存在");

                // DLL 修复页的三个入口: 截图识别, 按名查找, 扫描缺失。
                using (DllRepairPage dr = new DllRepairPage(form)) {
                    BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                    // The tab strip must hold exactly three items, one per entry point.
                    TabStrip tabs = typeof(DllRepairPage).GetField("_tabs", flags).GetValue(dr) as TabStrip;
                    if (tabs == null || tabs.Items.Length != 3) throw new Exception("DLL 页缺少三入口标签(截图识别/按名查找/扫描缺失)");
                    DropZone zone = typeof(DllRepairPage).GetField("_zone", flags).GetValue(dr) as DropZone;
                    FlatButton runBtn = typeof(DllRepairPage).GetField("_runBtn", flags).GetValue(dr) as FlatButton;
                    CheckList scanList = typeof(DllRepairPage).GetField("_scanList", flags).GetValue(dr) as CheckList;
                    FlatButton scanFix = typeof(DllRepairPage).GetField("_scanFix", flags).GetValue(dr) as FlatButton;
                    FlatButton fixGameBtn = typeof(DllRepairPage).GetField("_fixGameBtn", flags).GetValue(dr) as FlatButton;
                    if (zone == null || runBtn == null) throw new Exception("DLL 页截图识别入口缺失");
                    if (scanList == null || scanFix == null) throw new Exception("DLL 页扫描缺失入口缺失");
                    if (fixGameBtn == null) throw new Exception("DLL 页缺少按游戏补齐按钮");
                    // 切到“扫描缺失”, 确认它给出扫描结论。
                    tabs.SelectedIndex = 2;
                    // Setting SelectedIndex to 2 selects the third tab; the message pump lets the
                    // pane swap and the scan summary update before they are read.
                    Application.DoEvents();
                    Panel paneScan = typeof(DllRepairPage).GetField("_paneScan", flags).GetValue(dr) as Panel;
                    Label scanSummary = typeof(DllRepairPage).GetField("_scanSummary", flags).GetValue(dr) as Label;
                    if (paneScan == null || !paneScan.Visible) throw new Exception("扫描缺失页没有切出来");
                    // The summary must contain one of two keywords, so either a "something
                    // missing" verdict or an "all present" verdict passes. An empty or unrelated
                    // summary fails.
                    if (scanSummary == null || (scanSummary.Text.IndexOf("缺") < 0 && scanSummary.Text.IndexOf("都有") < 0))
                        throw new Exception("扫描缺失页没有给出扫描结论: " + (scanSummary == null ? "(空)" : scanSummary.Text));
                    System.Console.WriteLine("[OK] DLL 三入口齐全, 扫描结论: " + scanSummary.Text);
                }

                if (typeof(DiagPage).GetField("_runtimes", BindingFlags.Instance | BindingFlags.NonPublic) == null
                    || typeof(DiagPage).GetField("_fixRtBtn", BindingFlags.Instance | BindingFlags.NonPublic) == null)
                    throw new Exception("游戏诊断页缺少运行库列表或补齐运行库按钮");
                System.Console.WriteLine("[OK] 游戏诊断含运行库列表");

                // _pages maps page ids to page controls. An absent "scan" key throws from the
                // indexer, which still ends in the failure path.
                Dictionary<string, Control> pages = typeof(MainForm).GetField("_pages", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form) as Dictionary<string, Control>;
                Control scanPage = pages == null ? null : pages["scan"];
                if (scanPage == null) throw new Exception("找不到环境检测页");
                FlatButton scanBtn = typeof(ScanPage).GetField("_scanBtn", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(scanPage) as FlatButton;
                if (scanBtn == null) throw new Exception("找不到开始扫描按钮");
                // Clicks the scan button through the same protected OnClick and pumps messages
                // once before checking for feedback.
                onClick.Invoke(scanBtn, new object[] { EventArgs.Empty });
                Application.DoEvents();
                Label toast = typeof(ScanPage).GetField("_toast", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(scanPage) as Label;
                // The toast label must be visible and carry non-empty text after the scan click.
                if (toast == null || !toast.Visible || string.IsNullOrEmpty(toast.Text)) throw new Exception("开始扫描没有可见反馈");
                System.Console.WriteLine("[OK] 开始扫描有可见结果提示: " + toast.Text);
                FlatButton fixBtn = typeof(ScanPage).GetField("_fixBtn", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(scanPage) as FlatButton;
                // Both buttons must begin with circled digits, one and two, and both must use the
                // Primary style.
                if (fixBtn == null || !scanBtn.Text.StartsWith("①") || !fixBtn.Text.StartsWith("②")) throw new Exception("扫描/一键修复缺少带圈序号: " + scanBtn.Text + " / " + (fixBtn == null ? "(空)" : fixBtn.Text));
                if (!scanBtn.Primary || !fixBtn.Primary) throw new Exception("扫描与一键修复的背景色没有统一(Primary 不一致)");
                // The exact text check confirms that the scan has finished and the button label
                // has been restored by this point.
                if (scanBtn.Text != "① 扫描") throw new Exception("扫描结束后按钮文字没有恢复到带圈序号: " + scanBtn.Text);
                form.ShowPage("scan");
                Application.DoEvents();
                Label subtitle = typeof(MainForm).GetField("_subtitle", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form) as Label;
                Panel header = typeof(MainForm).GetField("_header", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form) as Panel;
                // On the scan page the subtitle must be hidden and empty, and the header must be
                // 56 pixels high.
                if (subtitle == null || header == null || subtitle.Visible || subtitle.Text.Length != 0 || header.Height != 56)
                    throw new Exception("检测与修复页的副标题没有移除/页头没有上移");
                form.ShowPage("diag");
                Application.DoEvents();
                // On the diag page the same header grows to 74 pixels, 18 more than on the scan
                // page, and shows the exact subtitle text.
                if (subtitle.Text != "选择游戏，自动检测缺少的运行库，点修复即可。" || !subtitle.Visible || header.Height != 74)
                    throw new Exception("游戏诊断页副标题或页头高度不对: " + subtitle.Text);
                System.Console.WriteLine("[OK] ①②按钮/统一底色/副标题移除/页头上移/诊断文案全部生效");

                // 拖文件夹: 识别其中的主程序。
                string sample = Path.Combine(Path.GetTempPath(), "GameFixUiSample");
                // A failure to create the folder is ignored here, because the copy that follows
                // reports any real problem with the folder.
                try { Directory.CreateDirectory(sample); } catch { }
                // Copies the test's own executable so the folder holds a real exe file. Overwrite
                // is true, so a leftover copy from an earlier run does not fail the step.
                try { File.Copy(Application.ExecutablePath, Path.Combine(sample, "LegacyGameDemo.exe"), true); }
                catch (Exception ce) { throw new Exception("准备示例游戏失败: " + ce.Message); }
                List<ExeCandidate> sampleFound = GameScanner.Find(sample);
                if (sampleFound.Count == 0) throw new Exception("示例目录里没识别出 exe: " + sample);
                // The test treats index 0 of the result as the scanner's pick, and it must be the
                // copied file.
                if (!sampleFound[0].Path.EndsWith("LegacyGameDemo.exe", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("文件夹识别选错了主程序: " + sampleFound[0].RelPath);
                System.Console.WriteLine("[OK] 文件夹自动识别主程序: " + sampleFound[0].RelPath + " (得分 " + sampleFound[0].Score + ")");

                // 版本匹配只按游戏身份
                ImportInfo rc = new ImportInfo(); rc.ExePath = "E:\\Cof V2.602（zuobi)\\RelicCOH.exe"; rc.Imports.Add("MSVCR80.dll");
                ImportInfo sm6 = new ImportInfo(); sm6.ExePath = "D:\\Games\\真三国无双6\\sm6.exe"; sm6.Imports.Add("MSVCR80.dll");
                Component vc2005 = null, vc2005jp = null;
                // Looks the components up by id in the form's list; if an id appears twice, the
                // later entry wins.
                foreach (Component c in form.Components) { if (c.id == "vc2005_x86") vc2005 = c; if (c.id == "vc2005_jp_x86") vc2005jp = c; }
                if (vc2005 == null || vc2005jp == null) throw new Exception("清单里找不到 VC2005 或日文版组件");
                if (!Decision.MatchesGame(vc2005, rc)) throw new Exception("VC2005 应当匹配 msvcr80 依赖");
                // The Japanese variant must not attach to the first sample, yet must attach to the
                // sm6 sample.
                if (Decision.MatchesGame(vc2005jp, rc)) throw new Exception("VC2005 日文版被挂到了普通 VC2005 游戏 (Company of Heroes) 上");
                if (!Decision.MatchesGame(vc2005jp, sm6)) throw new Exception("真三国无双6 应当匹配 VC2005 日文版");
                System.Console.WriteLine("[OK] VC2005 日文版只按游戏身份匹配, 不再挂到所有 VC2005 游戏");

                if (!form.AllowDrop) throw new Exception("主窗体没有开启拖放");
                DiagPage diag = pages.ContainsKey("diag") ? pages["diag"] as DiagPage : null;
                if (diag == null) throw new Exception("找不到游戏诊断页");
                if (!diag.AllowDrop) throw new Exception("游戏诊断页没有开启拖放");
                // The data object carries the sample folder path in FileDrop format, as Explorer
                // would supply when a folder is dragged.
                DataObject data = new DataObject(DataFormats.FileDrop, new string[] { sample });
                // The arguments use key state 0, position (0,0), allowed effect Copy and current
                // effect None. The enter handler must raise the effect to Copy.
                DragEventArgs e = new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.None);
                MethodInfo enter = typeof(MainForm).GetMethod("OnDragEnterAny", BindingFlags.Instance | BindingFlags.NonPublic);
                if (enter == null) throw new Exception("找不到拖入处理函数");
                // Calls the private handler directly with the form as sender, so no real drag loop
                // is needed.
                enter.Invoke(form, new object[] { form, e });
                if (e.Effect != DragDropEffects.Copy) throw new Exception("拖文件夹进来时鼠标没有变成「可放下」状态");
                MethodInfo drop = typeof(MainForm).GetMethod("OnDragDropAny", BindingFlags.Instance | BindingFlags.NonPublic);
                if (drop == null) throw new Exception("找不到放下处理函数");
                DragEventArgs e2 = new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
                drop.Invoke(form, new object[] { form, e2 });
                Application.DoEvents();
                // After the drop, the form's _current page id must be "diag".
                string cur = typeof(MainForm).GetField("_current", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form) as string;
                if (cur != "diag") throw new Exception("拖入文件夹后没有切到游戏诊断页, 当前=" + cur);
                RoundTextBox pathBox = typeof(DiagPage).GetField("_path", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(diag) as RoundTextBox;
                // A missing path box becomes an empty string, so the EndsWith check below fails
                // with a readable message instead of a null error.
                string picked = pathBox == null ? "" : pathBox.Text;
                if (!picked.EndsWith("LegacyGameDemo.exe", StringComparison.OrdinalIgnoreCase)) throw new Exception("拖入文件夹后没有自动选中主程序, 实际=" + picked);
                DarkListView imports = typeof(DiagPage).GetField("_imports", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(diag) as DarkListView;
                // At least one import row must exist, which shows the drop went on to analyse the
                // chosen exe.
                if (imports == null || imports.Rows.Count == 0) throw new Exception("拖入文件夹后没有自动开始诊断");
                System.Console.WriteLine("[OK] 拖文件夹 → 自动切页 → 自动识别主程序 → 自动诊断 (" + imports.Rows.Count + " 个依赖)");

                // 拖放只挂一次: 反复切页不能把诊断页再注一遍, 否则一次拖放会连弹多个选择窗。
                form.ShowPage("diag"); form.ShowPage("scan"); form.ShowPage("diag");
                Application.DoEvents();
                // maxHandlers keeps the highest subscription count seen. checkedAny stays false
                // only when every control returned -1, and in that case the final check is
                // skipped.
                int maxHandlers = 0; bool checkedAny = false;
                foreach (Control c in AllControls(diag)) {
                    int n = DropHandlerCount(c);
                    if (n < 0) continue;
                    checkedAny = true;
                    if (n > maxHandlers) maxHandlers = n;
                    // Any control with two or more DragDrop subscriptions fails at once, because
                    // one drop would then run the handler once per subscription.
                    if (n > 1) throw new Exception("控件 [" + c.GetType().Name + "] 的拖放被订阅了 " + n + " 次, 拖一次会连弹多个选择窗");
                }
                // Counts such as 0, 0, 1 pass. All zeros give a maximum of 0 and fail, meaning no
                // control inside the diag page is wired for drop.
                if (checkedAny && maxHandlers != 1) throw new Exception("诊断页控件没有挂上拖放 (最多订阅数=" + maxHandlers + ")");
                System.Console.WriteLine("[OK] 反复切页后拖放仍只订阅一次 (一次拖放只弹一个窗)");

                // 同一游戏 32/64 位两份: 按本机位数自动挑。
                List<ExeCandidate> twin = new List<ExeCandidate>();
                // The two candidates share the same file name and score 75, and differ only in
                // folder and Is64, modelling one game shipped in both bitnesses.
                twin.Add(new ExeCandidate { Path = "E:\\Y0073\\Factorio v2.1.24\\bin\\x64\\factorio.exe", RelPath = "bin\\x64\\factorio.exe", Size = 49392128, Is64 = true, Score = 75 });
                twin.Add(new ExeCandidate { Path = "E:\\Y0073\\Factorio v2.1.24\\bin\\Win32\\factorio.exe", RelPath = "bin\\Win32\\factorio.exe", Size = 13002342, Is64 = false, Score = 75 });
                // Such a pair must not count as a confident single result.
                if (GameScanner.IsConfident(twin)) throw new Exception("同名 32/64 位两份不该被当成「已确定」");
                ExeCandidate same = GameScanner.PickSameProgram(twin);
                // PickSameProgram must return the entry whose Is64 equals OsInfo.Is64, so a 64-bit
                // system gets the x64 copy.
                if (same == null || same.Is64 != OsInfo.Is64) throw new Exception("同名 32/64 位两份没有按本机位数自动选: " + (same == null ? "null" : same.RelPath));
                System.Console.WriteLine("[OK] 同一游戏 32/64 位两份自动按本机位数选中: " + same.RelPath);
                List<ExeCandidate> mixed = new List<ExeCandidate>();
                mixed.Add(new ExeCandidate { Path = "E:\\G\\Game.exe", RelPath = "Game.exe", Is64 = true, Score = 70 });
                mixed.Add(new ExeCandidate { Path = "E:\\G\\Tool.exe", RelPath = "Tool.exe", Is64 = false, Score = 70 });
                // Different file names with equal scores must return null, leaving the choice to
                // the user.
                if (GameScanner.PickSameProgram(mixed) != null) throw new Exception("不同名字的 exe 被误判成同一程序的两份");
                System.Console.WriteLine("[OK] 不同名的候选仍然交给用户确认");

                // 标题栏须穿透给窗体, 由窗体判定 HTCAPTION, 窗口才能拖动
                TitleBar title = typeof(MainForm).GetField("_titleBar", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form) as TitleBar;
                if (title == null) throw new Exception("找不到自绘标题栏");
                // Sends WM_NCHITTEST to the title bar with lParam zero and expects -1,
                // HTTRANSPARENT. That value makes Windows pass the hit test on to the form
                // underneath.
                IntPtr hitTitle = SendMessage(title.Handle, 0x84, IntPtr.Zero, IntPtr.Zero); // WM_NCHITTEST
                if ((int)hitTitle != -1) throw new Exception("标题栏没有穿透给窗体, 实际=" + (int)hitTitle);
                Point inForm = form.PointToScreen(new Point(300, 20));
                // lParam packs screen Y into the high word and X into the low 16 bits. For
                // example, X 420 and Y 160 give 160*65536+420 = 10486180. The mask stops a
                // negative X from spilling into the Y half.
                IntPtr lpForm = (IntPtr)((inForm.Y << 16) | (inForm.X & 0xffff));
                IntPtr hitForm = SendMessage(form.Handle, 0x84, IntPtr.Zero, lpForm);
                // The form must answer 2, HTCAPTION, for a point 20 pixels down inside the title
                // area, which is what lets the window be dragged.
                if ((int)hitForm != 2) throw new Exception("窗体没有把标题栏区域判定为 HTCAPTION, 窗口将无法拖动, 实际=" + (int)hitForm);
                System.Console.WriteLine("[OK] 标题栏可拖动 (穿透后由窗体判定 HTCAPTION)");

                EdgeGrip gripRight = typeof(MainForm).GetField("_gripRight", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form) as EdgeGrip;
                // The right grip must be visible and exactly 5 pixels wide.
                if (gripRight == null || !gripRight.Visible || gripRight.Width != 5) throw new Exception("右侧缩放热区缺失");
                // In a WinForms Controls collection, index 0 is the top of the z-order. Requiring
                // index 2 or less keeps the grip above the content area.
                if (form.Controls.GetChildIndex(gripRight) > 2) throw new Exception("缩放热区没有压在最上层, 会被内容区挡住");
                // The probe point sits 2 pixels inside the right edge at half height, within the 5
                // pixel grip. Form width works here as a client coordinate because the client area
                // is expected to fill the window.
                Point inGrip = form.PointToScreen(new Point(form.Width - 2, form.Height / 2));
                IntPtr lpGrip = (IntPtr)((inGrip.Y << 16) | (inGrip.X & 0xffff));
                IntPtr hitGrip = SendMessage(form.Handle, 0x84, IntPtr.Zero, lpGrip);
                // 11 is HTRIGHT, the horizontal resize code for the right edge.
                if ((int)hitGrip != 11) throw new Exception("右边缘没有判定为可缩放, 实际=" + (int)hitGrip);
                System.Console.WriteLine("[OK] 窗口边缘缩放热区正常 (HTRIGHT)");

                // 客户区必须铺满整个窗口, 不残留系统边框。
                POINT orgNow = new POINT();
                RECT formWin, formClient;
                GetWindowRect(form.Handle, out formWin);
                GetClientRect(form.Handle, out formClient);
                ClientToScreen(form.Handle, ref orgNow);
                // Uses the same gap arithmetic as ProbeEdges, but any non-zero side fails the run
                // here instead of being logged.
                int gapLeft = orgNow.X - formWin.Left, gapTop = orgNow.Y - formWin.Top;
                int gapRight = formWin.Right - (orgNow.X + formClient.Right), gapBottom = formWin.Bottom - (orgNow.Y + formClient.Bottom);
                if (gapLeft != 0 || gapTop != 0 || gapRight != 0 || gapBottom != 0) throw new Exception(string.Format("客户区没有铺满窗口, 残留系统边框 L{0} T{1} R{2} B{3}", gapLeft, gapTop, gapRight, gapBottom));
                System.Console.WriteLine("[OK] 客户区铺满窗口, 无系统边框 (顶部不会出现灰边)");

                // 更新源与版本比较
                if (!(Updater.CompareVersion("0.8.0", "0.7.2") > 0)) throw new Exception("版本比较 0.8.0 > 0.7.2 判断错误");
                if (!(Updater.CompareVersion("0.7.2", "0.8.0") < 0)) throw new Exception("版本比较 0.7.2 < 0.8.0 判断错误");
                if (!(Updater.CompareVersion("0.7.10", "0.7.9") > 0)) throw new Exception("版本比较未按数字段比较: 0.7.10 应大于 0.7.9");
                // "v0.8" must equal "0.8.0", which requires a leading v to be ignored and missing
                // segments to compare as zero.
                if (Updater.CompareVersion("v0.8", "0.8.0") != 0) throw new Exception("版本比较未忽略前缀与缺省段");
                System.Console.WriteLine("[OK] 版本号比较正确");
                // Update checking needs a non-empty update.check_url in the manifest.
                if (form.Manifest == null || form.Manifest.update == null || string.IsNullOrEmpty(form.Manifest.update.check_url))
                    throw new Exception("清单缺少 update.check_url, 自动更新无法工作");
                System.Console.WriteLine("[OK] 更新配置存在: " + form.Manifest.update.check_url);
                UpdateInfo fake = new UpdateInfo();
                fake.version = "9.9.9"; fake.page = "https://updates.example/gamefix/"; fake.url = "https://updates.example/x.exe"; fake.notes = "测试";
                // The dialog is only constructed, never shown; the check is that it builds and
                // lays out at least 400 pixels wide.
                using (UpdateDialog dlg = new UpdateDialog(fake, form.CurrentVersion))
                    if (dlg.ClientSize.Width < 400) throw new Exception("更新弹窗尺寸异常");
                // This info has a version but no download url. The apply button must then be
                // disabled, leaving only the release page open to the user.
                UpdateInfo noDirect = new UpdateInfo();
                noDirect.version = "9.9.9";
                using (UpdateDialog dlg = new UpdateDialog(noDirect, form.CurrentVersion)) {
                    FlatButton applyBtn = typeof(UpdateDialog).GetField("_applyBtn", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dlg) as FlatButton;
                    if (applyBtn == null || applyBtn.Enabled) throw new Exception("服务器没给下载地址时「立即更新」应当禁用, 只能打开发布页");
                }
                System.Console.WriteLine("[OK] 更新弹窗可构建, 无直链时禁用自动更新");

                // 截图识别: 弹窗可构建, 主干匹配 + .dil 纠正 + 不在库的。
                using (OcrRepairDialog ocr = new OcrRepairDialog(form)) {
                    // Only construction, minimum size and field presence are checked. OCR
                    // availability is printed rather than asserted, so a machine without the OCR
                    // engine still passes.
                    if (ocr.ClientSize.Width < 600 || ocr.ClientSize.Height < 500) throw new Exception("截图识别弹窗尺寸异常");
                    if (typeof(OcrRepairDialog).GetField("_hits", BindingFlags.Instance | BindingFlags.NonPublic) == null) throw new Exception("截图识别弹窗缺少结果列表");
                    if (typeof(OcrRepairDialog).GetField("_target", BindingFlags.Instance | BindingFlags.NonPublic) == null) throw new Exception("截图识别弹窗缺少目标目录输入");
                    System.Console.WriteLine("[OK] 截图识别弹窗可构建, OCR 状态: " + (OcrReader.Available ? "可用" : "降级(" + OcrReader.Reason + ")"));
                }
                // The known list acts as the library that hits are matched against; matching is
                // expected to be case-insensitive.
                List<string> known = new List<string>(); known.Add("d3dx9_43.dll"); known.Add("msvcr80.dll"); known.Add("msvcp71.dll"); known.Add("xlive.dll");
                // Exactly two hits are required. The ".dil" misread must be corrected to the
                // library name and the upper-case ".DLL" normalised, and both must be marked as in
                // the library.
                List<OcrHit> hits = OcrReader.Extract("因为计算机中丢失 d3dx9_43.dil 和 msvcr80.DLL。", known);
                if (hits.Count != 2) throw new Exception("OCR 提取数量不对: " + hits.Count);
                if (!hits.Exists(delegate(OcrHit h) { return h.Name == "d3dx9_43.dll" && h.InLibrary; })) throw new Exception("OCR 没把 .dil 纠正成 .dll");
                if (!hits.Exists(delegate(OcrHit h) { return h.Name == "msvcr80.dll" && h.InLibrary; })) throw new Exception("OCR 没认出 msvcr80.dll");
                // A bare stem with no extension must still map to the library name "msvcp71.dll".
                List<OcrHit> hits2 = OcrReader.Extract("could not find msvcp71 on this computer", known);
                if (hits2.Count != 1 || hits2[0].Name != "msvcp71.dll") throw new Exception("OCR 主干兜底匹配失败");
                // A dll name not in the library must still be reported once, with InLibrary false.
                List<OcrHit> hits3 = OcrReader.Extract("丢失 abcxyz99.dll", known);
                if (hits3.Count != 1 || hits3[0].InLibrary) throw new Exception("库里没有的 DLL 被误判成有");
                System.Console.WriteLine("[OK] OCR 提取: .dil 纠正 + 主干兜底 + 不在库如实报");

                // 最小尺寸下侧栏底部的「检查更新」必须完整可见。
                form.Size = form.MinimumSize;
                Application.DoEvents();
                form.PerformLayout();
                Application.DoEvents();
                // 收集客户区、标题栏、侧栏、底部容器、检查更新的真实边界, 便于定位。
                Label uLink = typeof(MainForm).GetField("_updateLink", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form) as Label;
                if (uLink == null) throw new Exception("找不到「检查更新」入口");
                Control uParent = uLink.Parent;
                Control uGrand = uParent == null ? null : uParent.Parent;
                System.Console.WriteLine(string.Format("      客户区 {0} | 标题栏 {1} | 侧栏 {2} | 底部容器 {3} | 检查更新 {4}",
                    form.Width + "x" + form.Height, title.Bounds, uGrand == null ? "?" : uGrand.Bounds.ToString(), uParent == null ? "?" : uParent.Bounds.ToString(), uLink.Bounds));
                RECT clientRect;
                GetClientRect(form.Handle, out clientRect);
                System.Console.WriteLine(string.Format("      [诊断] Size={0} ClientSize={1} Win32客户区={2}x{3}", form.Size, form.ClientSize, clientRect.Right - clientRect.Left, clientRect.Bottom - clientRect.Top));
                // Converts the link's bottom into form coordinates by adding its parent's Top and
                // its grandparent's Top. For example, bottom 30, parent top 600 and grandparent
                // top 40 give 670. Only these two levels of nesting are added.
                int linkBottom = uLink.Bottom + (uParent == null ? 0 : uParent.Top + uParent.Parent.Top);
                // A 4 pixel margin above the bottom edge is required: with a height of 680 the
                // limit is 676, so 670 passes.
                if (linkBottom > form.Height - 4) throw new Exception(string.Format("最小尺寸下「检查更新」被窗口底边切掉: 底边 y={0}, 客户区高={1}", linkBottom, form.Height));
                System.Console.WriteLine("[OK] 最小尺寸下侧栏底部完整可见 (检查更新 y=" + linkBottom + ")");
                form.Size = new Size(1080, 700);
                Application.DoEvents();
                // This first probe only records a baseline; its result is not checked.
                ProbeEdges(form, "模态框之前");
                UpdateInfo probeInfo = new UpdateInfo();
                probeInfo.version = "9.9.9"; probeInfo.page = "https://updates.example/gamefix/"; probeInfo.notes = "诊断用";
                using (UpdateDialog dlg = new UpdateDialog(probeInfo, form.CurrentVersion)) {
                    // 400ms 后自动关掉
                    System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer();
                    // A WinForms timer ticks on the UI thread inside the modal loop of ShowDialog.
                    // It stops itself before closing the dialog so it cannot fire twice, and
                    // ShowDialog returns once the dialog closes.
                    closer.Interval = 400; closer.Tick += delegate { closer.Stop(); dlg.Close(); };
                    closer.Start();
                    dlg.ShowDialog(form);
                    closer.Dispose();
                }
                Application.DoEvents(); form.PerformLayout(); Application.DoEvents();
                // After the modal round trip and a fresh layout, the frame must still show zero
                // gaps on all four sides.
                if (!ProbeEdges(form, "模态框之后")) throw new Exception("关掉更新提示后窗口长回了系统边框");
                // 再试 MessageBox 静态路径, 用定时器按类名找框并关掉
                Timer killer = new Timer();
                killer.Interval = 500;
                // The static MessageBox gives no handle to close. The tick finds the first
                // top-level window of the standard dialog class "#32770" and posts WM_CLOSE
                // (0x0010) to it, so MessageBox.Show returns.
                killer.Tick += delegate { killer.Stop(); IntPtr w = FindWindow("#32770", null); if (w != IntPtr.Zero) PostMessage(w, 0x0010, IntPtr.Zero, IntPtr.Zero); };
                killer.Start();
                MessageBox.Show(form, "诊断用", "老杨游戏运行库 - 检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                killer.Dispose();
                Application.DoEvents(); form.PerformLayout(); Application.DoEvents();
                if (!ProbeEdges(form, "MessageBox 之后")) throw new Exception("关掉系统提示框后窗口长回了系统边框");
                System.Console.WriteLine("[OK] 关掉更新提示后不再长回系统边框 (模态框往返)");

                // Removes the sample folder and ignores any error. This line is reached only when
                // every earlier check has passed.
                try { Directory.Delete(sample, true); } catch { }
                }
                return 0;
            } catch (Exception ex) {
                // Concatenating the exception prints its full ToString, including type, message
                // and stack trace.
                System.Console.WriteLine("[FAIL] UI 回归: " + ex);
                return 1;
            }
        }
    }
}
