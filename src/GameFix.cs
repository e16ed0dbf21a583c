/*
 * Starts the program. Main first checks the command line for maintenance and test modes; each one
 * runs without a window and ends the process with its own exit code. If no mode matches, it
 * installs exception handlers and runs MainForm, and the old-version cleanup and update check wait
 * until the form is first shown. AllInstallPage sorts the manifest's components into four checkbox
 * groups. It skips components that are already installed or do not apply, and keeps detection
 * results in a cache keyed by id. It then installs the remaining automatic components one at a
 * time in manifest order, with a Stop flag checked between items. TabStrip is a self-drawn tab row
 * that rebuilds its cell rectangles from the measured text on every paint and hit test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GameFix.Core;
namespace GameFix
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Logging is set up before any argument is read so that every maintenance mode below
            // can write to the log.
            AppLog.Init(AppPaths.LogPath);

            // ---- 内部维护入口（不弹界面）----
            if (args != null && args.Length >= 3 && args[0] == "--apply-update")
            {
                // This mode needs at least three arguments, so "--apply-update x" on its own
                // matches no branch and falls through to the normal UI start.
                int code = Updater.RunApply(args[1], args[2], System.Windows.Forms.Application.ExecutablePath);
                System.Environment.Exit(code);
            }
            if (args != null && args.Length >= 1 && args[0] == "--selftest")
            {
                // SelfTest.Run gets true only when the second argument is exactly "-v". The
                // process exit code is whatever Run returns.
                int code = Test.SelfTest.Run(args.Length > 1 && args[1] == "-v");
                System.Environment.Exit(code);
            }
            if (args != null && args.Length >= 1 && args[0] == "--uitest")
            {
                Environment.Exit(Test.UiTest.Run());
            }
            if (args != null && args.Length >= 1 && args[0] == "--shot")
            {
                // The output directory defaults to "." and is created if missing. The optional
                // third argument is passed on, or null when it is left out.
                string dir = args.Length > 1 ? args[1] : ".";
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                Test.ScreenShot.CaptureAll(dir, args.Length > 2 ? args[2] : null);
                Environment.Exit(0);
            }
            if (args != null && args.Length > 1 && args[0] == "--pe")
            {
                // Everything after the flag is copied into its own array, so "--pe a b" passes
                // {"a","b"}. The Length > 1 test means at least one argument must follow "--pe".
                string[] rest = new string[args.Length - 1];
                Array.Copy(args, 1, rest, 0, rest.Length);
                Environment.Exit(Test.PeVerify.Run(rest));
            }
            if (args != null && args.Length > 1 && args[0] == "--scan-test")
            {
                Environment.Exit(Test.DiagVerify.Scan(args[1]));
            }
            if (args != null && args.Length > 1 && args[0] == "--ocrtest")
            {
                Environment.Exit(Test.DiagVerify.Ocr(args[1]));
            }
            // 更新通道演练: --update-test <参数>。不启界面, 检查新版本,
            // 发现新版就输出说明和下载地址, 再下载并报告文件大小。
            if (args != null && args.Length > 1 && args[0] == "--update-test")
            {
                string note;
                // The current version is fixed at "0.0.1", so any newer version on the server
                // counts as an update. The fallback message on the next line covers the case where
                // nothing newer was found and no note came back.
                UpdateInfo info = Updater.Check("0.0.1", args[1], 8000, out note);
                // Exit codes for this rehearsal: 1 means no update was found, 2 means the download
                // failed, and 0 means it succeeded.
                if (info == null) { Console.WriteLine("没有取到新版本: " + (string.IsNullOrEmpty(note) ? "服务器版本不比 0.0.1 新" : note)); Environment.Exit(1); }
                Console.WriteLine("发现新版本 " + info.version);
                Console.WriteLine("下载地址 " + (string.IsNullOrEmpty(info.url) ? "(未提供)" : info.url));
                // Line breaks in the notes are replaced by " | " so the notes print on one console
                // line. Null notes print as empty.
                Console.WriteLine("更新说明 " + (info.notes ?? "").Replace("\r", "").Replace("\n", " | "));
                // Download returns a file path, or null with the reason in note. The file length
                // is only read after the null check.
                string file = Updater.Download(info, null, out note);
                if (file == null) { Console.WriteLine("下载失败: " + note); Environment.Exit(2); }
                System.IO.FileInfo fi = new System.IO.FileInfo(file);
                Console.WriteLine("下载完成 " + file + " (" + fi.Length + " 字节)");
                Environment.Exit(0);
            }
            if (args != null && args.Length > 1 && args[0] == "--diag-test")
            {
                Environment.Exit(Test.DiagVerify.Diag(args[1]));
            }

            // This point is reached only when no maintenance flag matched, because every branch
            // above ends in Environment.Exit.
            AppLog.Info("norletro 启动, 库根目录: " + AppPaths.LibraryRoot);
            // This handler catches exceptions thrown in UI event handlers. It logs them and shows
            // a warning, and because the exception is handled, the message loop keeps running and
            // the window stays open.
            Application.ThreadException += delegate(object sender, System.Threading.ThreadExceptionEventArgs e)
            {
                AppLog.Error("界面异常: " + e.Exception);
                MessageBox.Show("操作未完成:\n" + e.Exception.Message + "\n\n请重试; 若重复出现, 请查看日志:\n" + AppPaths.LogPath,
                    "norletro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
            // This handler can only log. In WinForms it cannot stop the process from ending after
            // an unhandled exception on another thread.
            AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e)
            {
                AppLog.Error("未处理异常: " + e.ExceptionObject);
            };
            try
            {
                // Both calls must run before the first control is created, which is why they come
                // before the MainForm constructor.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                UI.MainForm form = new UI.MainForm();
                // 窗体显示后再清理旧版本并检查更新, 不拖慢 MainForm 构造
                form.Shown += delegate(object sender, EventArgs e)
                {
                    // Cleanup of old versions runs before the update check, and both wait for
                    // Shown so the first paint is not delayed.
                    Updater.CleanupOld();
                    form.StartUpdateCheck(false);
                };
                Application.Run(form);
            }
            catch (Exception ex)
            {
                // This catch covers exceptions from the form constructor or ones that escape
                // Application.Run. Since the maintenance modes exit earlier, the exit line in
                // finally is written only for UI runs.
                AppLog.Error("致命错误: " + ex);
                MessageBox.Show("程序发生未处理的异常:\n\n" + ex.Message + "\n\n日志: " + AppPaths.LogPath,
                    "norletro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                AppLog.Info("norletro 退出");
            }
        }
    }
}
namespace GameFix.UI
{
    /// <summary>全量安装页：按兼容顺序安装清单中已装/系统不涉及之外的全部自动组件，手动组件只列出，绝不代装。</summary>
    public class AllInstallPage : Panel
    {
        /// <summary>
        /// Source of the manifest. Collect and RefreshPlan read _main.Manifest each time they run,
        /// so a changed manifest shows up on the next refresh.
        /// </summary>
        private readonly MainForm _main;
        /// <summary>
        /// _groups, _groupInfo and _cards are indexed by the group numbers 0 to 3 that GroupOf
        /// returns.
        /// </summary>
        private CheckBox[] _groups;
        private Label[] _groupInfo;
        private Panel[] _cards;
        private Label _summary;
        private Label _progress;
        private Label _manualNote;
        private SimpleList _plan;
        private FlatButton _installBtn;
        private FlatButton _cancelBtn;
        /// <summary>
        /// _busy is true while the Install loop runs. DoEvents lets clicks through during the loop,
        /// so it blocks a second run. _cancel is set by the Stop button and is read only at the top
        /// of each loop pass.
        /// </summary>
        private bool _busy;
        private bool _cancel;

        /// <summary>
        /// Names and descriptions are indexed by the GroupOf number, so their order must stay 0
        /// old-game base, 1 new-game, 2 current-system patches, 3 optional.
        /// </summary>
        private static readonly string[] GroupNames = new string[] { "老游戏基础包", "新游戏常用包", "当前系统补丁", "可选与特殊" };
        private static readonly string[] GroupDesc = new string[] {
            "VC2003–2013 · .NET 3.5/4.x · DX9 · 音频物理 · RTP",
            "VC2015–2022 · XNA 2.0/3.1/4.0",
            "Win7 专用 SSU → SHA-2 → UCRT → TLS1.2",
            "AppLocale · dgVoodoo2 · Locale Emulator"
        };

        /// <summary>
        /// Detection results keyed by id, ignoring case, so RefreshPlan can run on every checkbox
        /// change without detecting again. Entries are removed only for components that Install
        /// finishes successfully.
        /// </summary>
        private readonly Dictionary<string, DetectState> _cache = new Dictionary<string, DetectState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Status text per id shown on the right of each plan row during a run. It is cleared at
        /// the start of every Install.
        /// </summary>
        private readonly Dictionary<string, string> _state = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// BuildUI must come before RefreshPlan, because RefreshPlan reads the checkboxes and
        /// writes to the labels and buttons that BuildUI creates.
        /// </summary>
        public AllInstallPage(MainForm main)
        {
            _main = main;
            BackColor = Theme.Bg;
            Dock = DockStyle.Fill;
            BuildUI();
            RefreshPlan();
        }

        private void BuildUI()
        {
            Panel head = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Theme.Bg };
            _summary = new Label { Font = Theme.Font(9f), ForeColor = Theme.TextDim, AutoSize = true, Location = new Point(4, 18), BackColor = Color.Transparent };
            head.Controls.Add(_summary);

            Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(0, 4, 4, 0) };
            Panel left = new Panel { Dock = DockStyle.Left, Width = 420, BackColor = Theme.Bg,
                Padding = new Padding(4, 8, 10, 8) };
            _groups = new CheckBox[4]; _groupInfo = new Label[4]; _cards = new Panel[4];
            // Top-docked controls added later are laid out above earlier ones. Adding the cards
            // from 3 down to 0 therefore puts group 0 at the top of the column.
            for (int i = 3; i >= 0; i--)
            {
                // The paint handler fills the bottom 4 px of the card with the page background to
                // leave a gap between cards.
                int cardH = 104;
                Panel card = new Panel { Dock = DockStyle.Top, Height = cardH, BackColor = Theme.Card, Padding = new Padding(12, 10, 12, 6) };
                card.Paint += delegate(object s, PaintEventArgs e)
                {
                    using (SolidBrush bg = new SolidBrush(Theme.Bg))
                        e.Graphics.FillRectangle(bg, 0, cardH - 4, card.Width, 4);
                };
                // Only groups 0 to 2 start checked. The CheckedChanged handler is attached after
                // Checked is set, so building the page does not trigger extra refreshes.
                _groups[i] = new CheckBox { Text = GroupNames[i], Font = Theme.Font(10f, FontStyle.Bold),
                    ForeColor = Theme.Text, Location = new Point(0, 0), Checked = (i < 3), BackColor = Color.Transparent, AutoSize = true };
                _groups[i].CheckedChanged += delegate { RefreshPlan(); };
                card.Controls.Add(_groups[i]);
                Label ld = new Label { Text = GroupDesc[i], Font = Theme.Font(8f), ForeColor = Theme.TextDim, AutoSize = true, Location = new Point(22, 30), BackColor = Color.Transparent };
                card.Controls.Add(ld);
                // This placeholder dash stays until RefreshPlan writes the group's counts.
                _groupInfo[i] = new Label { Text = "—", Font = Theme.Font(8f), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(22, 58), BackColor = Color.Transparent };
                card.Controls.Add(_groupInfo[i]);
                _cards[i] = card;
                left.Controls.Add(card);
            }

            Panel actions = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(10, 8, 0, 0) };
            Panel row = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Theme.Bg };
            // The button starts disabled, and RefreshPlan enables it only when at least one
            // automatic component is planned.
            _installBtn = new FlatButton { Text = "安装", Primary = true, Width = 150, Height = 34, Location = new Point(0, 0), Enabled = false };
            _installBtn.Click += Install;
            row.Controls.Add(_installBtn);
            _cancelBtn = new FlatButton { Text = "停止", Width = 76, Height = 34, Location = new Point(158, 0), Enabled = false };
            // Stop only raises a flag. The component being installed finishes, and the loop stops
            // before the next one. Disabling the button keeps it from being pressed twice.
            _cancelBtn.Click += delegate { if (!_busy) return; _cancel = true; _cancelBtn.Enabled = false; _progress.Text = "正在停止…"; };
            row.Controls.Add(_cancelBtn);
            _progress = new Label { Font = Theme.Font(8f), ForeColor = Theme.TextDim, AutoSize = true, Location = new Point(244, 10), BackColor = Color.Transparent };
            row.Controls.Add(_progress);
            _manualNote = new Label { Dock = DockStyle.Top, Height = 24, Font = Theme.Font(8f), ForeColor = Theme.Warn, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            // Rows hold Component objects. The right column shows "手动" for manual install types;
            // otherwise it shows this run's status from _state, or "待装" for components not yet
            // reached.
            _plan = new SimpleList { Dock = DockStyle.Fill, BackColor = Theme.Card, RowHeight = 32,
                TextOf = delegate(object o) { Component c = o as Component; return c == null ? "" : c.name; },
                RightOf = delegate(object o) {
                    Component c = o as Component; if (c == null) return "";
                    if (c.install_type == "manual") return "手动";
                    string s; return _state.TryGetValue(c.id, out s) ? s : "待装"; } };
            // Same docking order rule: row is added last and ends up at the top, _manualNote sits
            // under it, and _plan fills what is left.
            actions.Controls.Add(_plan);
            actions.Controls.Add(_manualNote);
            actions.Controls.Add(row);
            body.Controls.Add(actions);
            body.Controls.Add(left);

            HintBar hint = new HintBar { Dock = DockStyle.Bottom, Height = 34, Text = "日文 VC2005 默认不装；标注「手动」的组件需自行运行安装包，程序会列出来。全程可离线。" };

            Controls.Add(body);
            Controls.Add(head);
            Controls.Add(hint);
        }

        // ---------- 分组与规划 ----------
        // 按组件的 category 字段分组。
        private static int GroupOf(Component c)
        {
            // Returns -1 for null or unknown categories, and callers skip those components. For
            // example, category "VCRedist" with id "vc2019_x64" gives 1, while id "vc2010_x86"
            // gives 0.
            if (c == null) return -1;
            string cat = (c.category ?? "").ToLowerInvariant();
            switch (cat)
            {
                case "vcredist": return IsModernVc(c.id) ? 1 : 0;
                case "xna": return 1;
                case "win7only": return 2;
                case "locale": case "compat": return 3;
                case "netfx": case "directx": case "audio": case "physics":
                case "internal": case "rtp": case "script": case "xml": case "platform": return 0;
                default: return -1;
            }
        }
        private static bool IsModernVc(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // Matches on a substring of the id, ignoring case, so any id containing one of the
            // four years counts as modern.
            return id.IndexOf("vc2015", StringComparison.OrdinalIgnoreCase) >= 0
                || id.IndexOf("vc2017", StringComparison.OrdinalIgnoreCase) >= 0
                || id.IndexOf("vc2019", StringComparison.OrdinalIgnoreCase) >= 0
                || id.IndexOf("vc2022", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>规划可自动装的组件（已装/不适用/手动/marker 不进自动清单）。手动组件单独返回。</summary>
        private void Collect(out List<Component> auto, out List<Component> manual)
        {
            // Both lists stay empty when there is no manifest or no component array.
            auto = new List<Component>(); manual = new List<Component>();
            if (_main.Manifest == null || _main.Manifest.components == null) return;
            // A single Detector is created per call, and it is used only when the cache has no
            // entry for a component.
            Detector det = new Detector(AppPaths.LibraryRoot);
            foreach (Component c in _main.Manifest.components)
            {
                int g = GroupOf(c);
                // Components in unchecked or unknown groups are skipped before detection, so they
                // are never detected and never cached.
                if (g < 0 || !_groups[g].Checked) continue;
                if (string.Equals(c.id, "vc2005_jp_x86", StringComparison.OrdinalIgnoreCase)) continue; // 默认不装
                DetectState s;
                // On a cache miss, Detect sets c.state and that value is stored. On a hit, the
                // cached state is written back to c.state so the object matches what the plan
                // shows.
                if (!_cache.TryGetValue(c.id, out s)) { det.Detect(c); s = c.state; _cache[c.id] = s; }
                else c.state = s;
                if (s == DetectState.Installed || s == DetectState.NotApplicable) continue;
                if (c.install_type == "marker") continue; // 禁用项不进清单
                // A component counts as manual either by its install_type or by detection
                // returning Manual. Installed and not-applicable ones were already dropped above.
                if (c.install_type == "manual" || s == DetectState.Manual) manual.Add(c);
                else auto.Add(c);
            }
            // List.Sort is not stable, so components with equal order values may come out in
            // either sequence.
            Comparison<Component> byOrder = delegate(Component a, Component b) { return a.order.CompareTo(b.order); };
            auto.Sort(byOrder); manual.Sort(byOrder);
        }

        private void RefreshPlan()
        {
            List<Component> auto, manual;
            Collect(out auto, out manual);
            // 清单内自动+手动都进列表, 手动行显示"手动"
            List<object> items = new List<object>();
            foreach (Component c in auto) items.Add(c);
            foreach (Component c in manual) items.Add(c);
            // The combined list is sorted again so manual rows sit among the automatic rows by
            // order instead of all appearing at the end.
            items.Sort(delegate(object x, object y) { return ((Component)x).order.CompareTo(((Component)y).order); });
            _plan.SetItems(items);

            long totalSize = 0;
            // Only automatic components are counted in the size. For example, 52428800 bytes in
            // total shows as 50.0 MB.
            foreach (Component c in auto) totalSize += c.total_size;
            _installBtn.Text = auto.Count > 0 ? ("安装 " + auto.Count + " 项") : "无需安装";
            _installBtn.Enabled = auto.Count > 0 && !_busy;
            if (auto.Count > 0)
                _summary.Text = string.Format("本次可自动安装 {0} 项，约 {1:N1} MB；已装和系统不适用项自动跳过。",
                    auto.Count, totalSize / 1048576.0);
            else if (manual.Count > 0)
                _summary.Text = "勾选的分组里只剩手动项，请在清单里标「手动」的项上自行运行安装包。";
            else
                _summary.Text = "当前勾选的分组里没有待安装的组件，已装或系统不需要。";

            // The group counts use the whole manifest, not just the planned items. A card is
            // hidden when its group has no components, or none with AppliesToCurrentOs true.
            Component[] all = (_main.Manifest != null && _main.Manifest.components != null) ? _main.Manifest.components : new Component[0];
            for (int g = 0; g < 4; g++)
            {
                int total = 0, inAuto = 0, inManual = 0; bool applies = false;
                foreach (Component c in all) { if (GroupOf(c) != g) continue; total++; if (c.AppliesToCurrentOs) applies = true; }
                foreach (Component c in auto) if (GroupOf(c) == g) inAuto++;
                foreach (Component c in manual) if (GroupOf(c) == g) inManual++;
                // 整组不适用(例如 Win7 专用组在 Win11)时隐藏整张卡片
                if (_cards[g] != null) _cards[g].Visible = total > 0 && applies;
                if (!_groups[g].Checked) _groupInfo[g].Text = "共 " + total + " 项 · 未勾选";
                else if (inManual > 0) _groupInfo[g].Text = string.Format("可自动装 {0} 项 · 手动 {1} 项", inAuto, inManual);
                else _groupInfo[g].Text = string.Format("可自动装 {0} 项", inAuto);
            }
            _manualNote.Text = manual.Count > 0 ? ("清单里标「手动」的 " + manual.Count + " 项需自行运行安装包，程序不代装。") : "";
        }

        /// <summary>
        /// Joins at most max names with "、" and adds " 等" when more exist. Seven names with max 5
        /// give the first five followed by " 等".
        /// </summary>
        private static string NamesOf(List<Component> list, int max)
        {
            if (list == null || list.Count == 0) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < list.Count && i < max; i++)
            {
                if (i > 0) sb.Append("、");
                sb.Append(list[i].name);
            }
            if (list.Count > max) sb.Append(" 等");
            return sb.ToString();
        }

        private void Install(object sender, EventArgs e)
        {
            // This guard matters because the DoEvents calls in the loop below can deliver another
            // click on the button.
            if (_busy) return;
            List<Component> auto, manual;
            // The plan is collected again here so it matches the current checkboxes. Cached
            // detection results are reused.
            Collect(out auto, out manual);
            if (auto.Count == 0)
            {
                MessageBox.Show(this, "没有需要安装的组件。", "norletro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DialogResult r = MessageBox.Show(this,
                "将按兼容顺序安装 " + auto.Count + " 项运行库，部分项目需要重启。\n\n" +
                "其中写入系统目录的项目需要管理员权限，未以管理员运行时这些项会失败。\n\n继续吗？",
                "norletro - 全量安装", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;

            _busy = true;
            _cancel = false;
            _cancelBtn.Enabled = true;
            _installBtn.Enabled = false;
            _state.Clear();
            // Installs run one by one on the UI thread. The DoEvents calls before and after each
            // install repaint the list and deliver Stop clicks, but the window does not respond
            // while ins.Install itself runs.
            Installer ins = new Installer(AppPaths.LibraryRoot);
            int ok = 0, bad = 0, done = 0;
            List<string> failures = new List<string>();
            List<string> installedIds = new List<string>();
            for (int i = 0; i < auto.Count; i++)
            {
                if (_cancel) break;
                Component c = auto[i];
                _state[c.id] = "安装中…";
                _progress.Text = string.Format("{0}/{1}  {2}", i + 1, auto.Count, c.name);
                _plan.Invalidate();
                Application.DoEvents();
                InstallResult res = ins.Install(c);
                // A null result counts as a failure. The failure text adds the result message in
                // full-width parentheses when there is one.
                bool success = res != null && res.Success;
                _state[c.id] = success ? "已装" : "失败";
                if (success) { ok++; installedIds.Add(c.id); }
                else { bad++; failures.Add(c.name + (res != null && !string.IsNullOrEmpty(res.Message) ? "（" + res.Message + "）" : "")); }
                done++;
                _plan.Invalidate();
                Application.DoEvents();
            }
            // The flag is captured before it is reset. If Stop is pressed during the last item,
            // done equals the total, so the completion message is shown with a warning icon.
            bool stopped = _cancel;
            _busy = false;
            _cancel = false;
            _cancelBtn.Enabled = false;
            _progress.Text = "";
            // 清掉成功项的缓存, 否则下一轮 Collect 会拿旧的检测结果
            foreach (string id in installedIds) _cache.Remove(id);
            AppLog.Ok(string.Format("全量安装: 成功 {0}, 失败 {1}, 处理 {2}/{3}", ok, bad, done, auto.Count));
            // RefreshPlan runs after _busy is cleared so the install button can be enabled again.
            RefreshPlan();
            string msg;
            // For example, if 10 items are planned and the run stops after 4, the message reports
            // the remaining 6 as not installed.
            if (stopped && done < auto.Count)
                msg = string.Format("已停止：完成 {0} 项，成功 {1} 项，失败 {2} 项。\n\n剩下的 {3} 项没有安装。", done, ok, bad, auto.Count - done);
            else
                msg = string.Format("安装完成：成功 {0} 项，失败 {1} 项。", ok, bad);
            if (failures.Count > 0) msg += "\n\n失败项目：\n· " + string.Join("\n· ", failures.ToArray());
            // The manual list comes from the Collect call at the start of this run, and at most
            // five names are listed.
            if (manual.Count > 0) msg += "\n\n另有 " + manual.Count + " 项需要手动安装：" + NamesOf(manual, 5);
            msg += "\n\n建议重启电脑后再打开游戏。";
            MessageBox.Show(this, msg, "norletro - 全量安装",
                MessageBoxButtons.OK, (bad > 0 || stopped) ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
    }
}
namespace GameFix.UI
{
    /// <summary>自绘下划线标签页。</summary>
    public class TabStrip : Control
    {
        /// <summary>
        /// Raised only when SelectedIndex actually changes to a different value, whether by code or
        /// by a click.
        /// </summary>
        public event EventHandler SelectedIndexChanged;
        private string[] _items = new string[0];
        private int _selected;
        /// <summary>
        /// -1 means no tab is hovered.
        /// </summary>
        private int _hover = -1;

        public TabStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 38;
            Font = Theme.Font(9.5f);
            Cursor = Cursors.Hand;
            BackColor = Theme.Bg;
        }

        /// <summary>
        /// A null value becomes an empty array, so the other members can always read _items.Length.
        /// </summary>
        public string[] Items { get { return _items; } set { _items = value ?? new string[0]; Invalidate(); } }
        public int SelectedIndex
        {
            get { return _selected; }
            set
            {
                // Clamps the value into range. With 3 items, 7 becomes 2 and -1 becomes 0; with no
                // items the result is 0.
                int v = Math.Max(0, Math.Min(_items.Length - 1, value));
                if (v == _selected) return;
                _selected = v; Invalidate();
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Cell width is the text width plus 24, with a minimum of 56. Cells start at x=2 with 6 px
        /// gaps, so a 40 px wide text gives a 64 px cell and the next cell starts at 72. Text is
        /// measured in the regular font even though the selected tab is drawn bold.
        /// </summary>
        private Rectangle[] CellRects()
        {
            Rectangle[] r = new Rectangle[_items.Length];
            int x = 2;
            for (int i = 0; i < _items.Length; i++)
            {
                Size tw = TextRenderer.MeasureText(_items[i], Theme.Font(9.5f));
                int w = Math.Max(56, tw.Width + 24);
                r[i] = new Rectangle(x, 0, w, Height - 2);
                x += w + 6;
            }
            return r;
        }

        private int IndexAt(int x)
        {
            Rectangle[] r = CellRects();
            // Only x decides the hit, since y is fixed at mid-height and clamped into the cell.
            // Points in the gaps or past the last cell return -1.
            for (int i = 0; i < r.Length; i++) if (r[i].Contains(x, Math.Min(Math.Max(Height / 2, 0), r[i].Bottom - 1))) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = IndexAt(e.X);
            // The control repaints only when the hovered index changes, not on every mouse move.
            if (h != _hover) { _hover = h; Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            if (_hover != -1) { _hover = -1; Invalidate(); }
            base.OnMouseLeave(e);
        }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            int i = IndexAt(e.X);
            // Clicks that land in a gap are ignored and leave the selection unchanged.
            if (i >= 0) SelectedIndex = i;
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; Theme.Prepare(g);
            g.Clear(BackColor);
            // A full-width border line is drawn along the bottom pixel row, under all the tabs.
            using (Pen p = new Pen(Theme.Border)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
            Rectangle[] cells = CellRects();
            for (int i = 0; i < _items.Length; i++)
            {
                bool sel = (i == _selected);
                bool hov = (i == _hover);
                Color c = sel ? Theme.Accent : (hov ? Theme.Text : Theme.TextDim);
                Font f = Theme.Font(9.5f, sel ? FontStyle.Bold : FontStyle.Regular);
                Rectangle rc = cells[i];
                // 文字在格子内居中, 下划线在格子内左右对称
                TextRenderer.DrawText(g, _items[i], f, rc, c,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // The underline is 2 px high at Height-3 and inset 10 px on each side, so a 64 px
                // cell gets a 44 px line.
                if (sel)
                {
                    using (SolidBrush b = new SolidBrush(Theme.Accent))
                        g.FillRectangle(b, rc.X + 10, Height - 3, rc.Width - 20, 2);
                }
            }
        }
    }
}
