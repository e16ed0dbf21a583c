/*
 * Diagnoses a chosen game executable and repairs what it lacks. A path arrives from the file or
 * folder pickers, a drag-and-drop, or PrepForShot, and lands in _path. Analyze then reads the
 * exe's imported DLLs into _info and fills the DLL list. AnalyzeRuntimes picks one manifest
 * component per family and records the missing or outdated ones in _rtTargets. FixAll copies bank
 * DLLs into _exeDir and re-runs Analyze. FixRuntimes installs _rtTargets on a background thread,
 * while the _installing flag blocks Analyze until the UI-thread completion callback reloads
 * components and rebuilds the runtime list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using GameFix.Core;

namespace GameFix.UI
{
    /// <summary>游戏诊断: 先列依赖再决策, 不靠猜。</summary>
    public class DiagPage : Panel
    {
        /// <summary>
        /// Host form: supplies Manifest and Installer, and receives ApplyGameContext and
        /// ReloadComponents calls after diagnosis and installs.
        /// </summary>
        readonly MainForm _main;
        RoundTextBox _path;
        DarkListView _imports;
        DarkListView _runtimes;
        Label _summary, _status, _dllTitle, _rtTitle;
        FlatButton _analyzeBtn, _fixDllBtn, _fixRtBtn, _copyListBtn;
        FlatButton _pickBtn, _pickFolderBtn;
        /// <summary>
        /// Result of the latest PeReader.Analyze; null until the first diagnosis. FixAll,
        /// CopyImportNames, AnalyzeRuntimes and the install worker all read it.
        /// </summary>
        ImportInfo _info;
        /// <summary>
        /// Folder of the latest analyzed exe; FixAll writes repaired DLLs here and RpgMakerHint
        /// probes it.
        /// </summary>
        string _exeDir;
        /// <summary>True while FixRuntimes' worker installs; Analyze waits for it to finish.</summary>
        bool _installing;
        /// <summary>
        /// Runtimes found missing or outdated by the last AnalyzeRuntimes; cleared and refilled on
        /// every run, and the only input FixRuntimes works from.
        /// </summary>
        readonly List<Component> _rtTargets = new List<Component>();

        public DiagPage(MainForm main)
        {
            _main = main;
            BackColor = Theme.Bg; Dock = DockStyle.Fill;
            BuildUI();
        }

        /// <summary>
        /// Docked controls are laid out in reverse order of adding, so each Fill panel is added
        /// before its Top/Bottom siblings to let the edges claim space first and the Fill take the
        /// remainder.
        /// </summary>
        void BuildUI()
        {
            var bar = new Panel { Dock = DockStyle.Top, Height = 100, BackColor = Theme.Bg };
            var lp = new Label { Text = "游戏 EXE", Font = Theme.Font(8.5f), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(0, 15) };
            bar.Controls.Add(lp);
            _path = new RoundTextBox { Location = new Point(64, 6), Width = 406, Height = 34, CornerColor = Theme.Bg };
            bar.Controls.Add(_path);
            _pickBtn = new FlatButton { Text = "浏览…", Width = 76, Height = 34, Location = new Point(478, 6) };
            _pickBtn.Click += (s, e) => PickExe();
            bar.Controls.Add(_pickBtn);
            _pickFolderBtn = new FlatButton { Text = "选文件夹…", Width = 94, Height = 34, Location = new Point(562, 6) };
            _pickFolderBtn.Click += (s, e) => PickFolder();
            bar.Controls.Add(_pickFolderBtn);

            // The three repair/copy buttons start disabled and are enabled only by
            // Analyze/AnalyzeRuntimes once there is something to act on.
            _analyzeBtn = new FlatButton { Text = "开始诊断", Primary = true, Width = 104, Height = 34, Location = new Point(0, 52) };
            _analyzeBtn.Click += (s, e) => Analyze();
            bar.Controls.Add(_analyzeBtn);
            _fixDllBtn = new FlatButton { Text = "一键补齐缺失 DLL", Width = 144, Height = 34, Location = new Point(112, 52) };
            _fixDllBtn.Enabled = false;
            _fixDllBtn.Click += (s, e) => FixAll();
            bar.Controls.Add(_fixDllBtn);
            _fixRtBtn = new FlatButton { Text = "补齐运行库", Width = 124, Height = 34, Location = new Point(264, 52) };
            _fixRtBtn.Enabled = false;
            _fixRtBtn.Click += (s, e) => FixRuntimes();
            bar.Controls.Add(_fixRtBtn);
            _copyListBtn = new FlatButton { Text = "复制 DLL 名单", Width = 132, Height = 34, Location = new Point(396, 52) };
            _copyListBtn.Enabled = false;
            _copyListBtn.Click += (s, e) => CopyImportNames();
            bar.Controls.Add(_copyListBtn);
            // 汇总 / 提示放在按钮右侧, 宽度随面板伸缩
            _summary = new Label
            {
                Font = Theme.Font(8.5f), ForeColor = Theme.TextDim, AutoSize = false, AutoEllipsis = true,
                Location = new Point(548, 52), Size = new Size(200, 18)
            };
            bar.Controls.Add(_summary);
            _status = new Label
            {
                Font = Theme.Font(8.5f), ForeColor = Theme.Accent, AutoSize = false, AutoEllipsis = true,
                Location = new Point(548, 74), Size = new Size(200, 18)
            };
            bar.Controls.Add(_status);
            // Both labels start at x=548 and stretch to the bar's right edge minus 4, never below
            // 80; e.g. a 900px-wide bar gives 900-548-4 = 348.
            bar.Resize += (s, e) =>
            {
                int labelWidth = Math.Max(80, bar.ClientSize.Width - _status.Left - 4);
                _status.Width = labelWidth;
                _summary.Width = labelWidth;
            };

            var mid = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            // 上半: 依赖 dll
            var top = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            _dllTitle = new Label
            {
                Dock = DockStyle.Top, Height = 28, Text = "游戏依赖的 DLL",
                Font = Theme.Font(9f, FontStyle.Bold), ForeColor = Theme.Text, TextAlign = ContentAlignment.MiddleLeft
            };
            var wrapTop = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            _imports = new DarkListView { Dock = DockStyle.Fill };
            _imports.AddColumn("依赖 DLL", 230);
            _imports.AddColumn("状态", 96);
            _imports.AddColumn("修复来源", 140);
            _imports.AddColumn("说明", 380);
            wrapTop.Controls.Add(_imports);
            top.Controls.Add(wrapTop);
            top.Controls.Add(_dllTitle);
            // 下半: 运行库
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 212, BackColor = Theme.Bg, Padding = new Padding(0, 10, 0, 0) };
            _rtTitle = new Label
            {
                Dock = DockStyle.Top, Height = 28, Text = "游戏需要的运行库",
                Font = Theme.Font(9f, FontStyle.Bold), ForeColor = Theme.Text, TextAlign = ContentAlignment.MiddleLeft
            };
            var wrapBottom = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            _runtimes = new DarkListView { Dock = DockStyle.Fill };
            _runtimes.AddColumn("运行库", 300);
            _runtimes.AddColumn("状态", 96);
            _runtimes.AddColumn("版本", 140);
            _runtimes.AddColumn("说明", 300);
            wrapBottom.Controls.Add(_runtimes);
            bottom.Controls.Add(wrapBottom);
            bottom.Controls.Add(_rtTitle);
            // top (Fill) is added before bottom (Bottom) so bottom's 212px are reserved before top
            // fills.
            mid.Controls.Add(top);
            mid.Controls.Add(bottom);
            // mid is added before hint and bar for the same docking reason: bar and hint take the
            // top and bottom strips, mid fills between.
            Controls.Add(mid);

            var hint = new HintBar
            {
                Dock = DockStyle.Bottom, Height = 34,
                Text = "不用自己找 exe: 把游戏文件夹直接拖进这个窗口, 软件会自己找出主程序并开始诊断。"
            };
            Controls.Add(hint);
            Controls.Add(bar);
        }

        /// <summary>--shot 用: 自动载入样例游戏</summary>
        public void PrepForShot()
        {
            // Without a sample game nothing is loaded and no message is shown.
            string sample = AppPaths.SampleGame;
            if (sample == null) return;
            _path.Text = sample;
            Analyze();
        }

        void PickExe()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "选择游戏主程序";
                dlg.Filter = "可执行文件 (*.exe)|*.exe|所有文件 (*.*)|*.*";
                // Cancelling the dialog leaves the current path and results untouched.
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    _path.Text = dlg.FileName;
                    Analyze();
                }
            }
        }

        void PickFolder()
        {
            using (var fb = new FolderBrowserDialog())
            {
                fb.Description = "选择游戏所在的文件夹(选游戏目录本身, 不是子目录)";
                fb.ShowNewFolderButton = false;
                if (fb.ShowDialog() == DialogResult.OK) LoadFolder(fb.SelectedPath);
            }
        }

        /// <summary>壳的拖放入口: 文件夹优先, 单个 exe 次之</summary>
        public void AcceptDrop(string[] paths)
        {
            // The first existing folder wins over any exe, whatever order they were dropped in;
            // e.g. [a.exe, GameDir] loads GameDir. Non-exe files are ignored, and only when
            // nothing usable remains is the hint box shown.
            if (paths == null || paths.Length == 0) return;
            string folder = null, exe = null;
            foreach (string p in paths)
            {
                if (System.IO.Directory.Exists(p))
                {
                    if (folder == null) folder = p;
                }
                else if (System.IO.File.Exists(p) && p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    if (exe == null) exe = p;
                }
            }
            if (folder != null) LoadFolder(folder);
            else if (exe != null) LoadExe(exe);
            else MessageBox.Show("只能拖游戏文件夹或 exe 文件。\n\n例如: D:\\Games\\真三国无双6",
                    "norletro - 游戏诊断", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>读 exe 文件头识别架构, 不启动游戏进程</summary>
        public void LoadExe(string path)
        {
            // If GetFullPath throws, the path is used as given; Analyze then reports it if the
            // file doesn't exist.
            try { path = System.IO.Path.GetFullPath(path); } catch { }
            _path.Text = path;
            Analyze();
            // Analyze has already set _status to the hint; this replaces it with the loaded name
            // plus the same hint, using the _exeDir Analyze just set.
            string rpg = RpgMakerHint(_exeDir);
            _status.Text = "已载入 " + System.IO.Path.GetFileName(path) + (rpg.Length > 0 ? "  |  " + rpg : "");
            AppLog.Info("已载入游戏 exe: " + path);
        }

        /// <summary>从游戏文件夹识别主程序并载入: 给小白的入口。</summary>
        public void LoadFolder(string folder)
        {
            // An empty or nonexistent folder returns silently, without touching the status.
            if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder)) return;
            try { folder = System.IO.Path.GetFullPath(folder); } catch { }
            string prev = _status.Text;
            _status.Text = "正在这个文件夹里找主程序…";
            Cursor = Cursors.WaitCursor;
            // Pumps messages so the status text and wait cursor paint before GameScanner.Find
            // blocks the UI thread.
            Application.DoEvents();
            List<ExeCandidate> found;
            // On a scan failure the cursor and the previous status text are restored before the
            // warning.
            try { found = GameScanner.Find(folder); }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                _status.Text = prev;
                AppLog.Error("识别游戏目录失败: " + ex.Message);
                MessageBox.Show("读取这个文件夹失败:\n" + ex.Message,
                    "norletro - 游戏诊断", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Cursor = Cursors.Default;
            if (found.Count == 0)
            {
                _status.Text = "";
                MessageBox.Show("这个文件夹里没有找到 exe。\n\n"
                        + "两种可能:\n"
                        + "1. 游戏还没安装(选的是安装包目录)\n"
                        + "2. 主程序在更深的子目录里, 请直接选到那层, 或点「浏览…」手动挑\n\n"
                        + "选中的文件夹: " + folder,
                    "norletro - 游戏诊断", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // found[0] is used as-is when the scanner is confident. Otherwise a same-named
            // 32/64-bit pair is auto-resolved, and only failing that does the user pick from a
            // dialog.
            ExeCandidate pick = found[0];
            string extra = "";
            if (!GameScanner.IsConfident(found))
            {
                ExeCandidate same = GameScanner.PickSameProgram(found);
                if (same != null)
                {
                    pick = same;
                    extra = same.Is64 ? "  |  同一游戏 32/64 位两份, 已按本机选 64 位" : "  |  已按本机选 32 位";
                    AppLog.Info("自动选择同名的 " + (same.Is64 ? "64" : "32") + " 位版本: " + same.RelPath);
                }
                else using (var dlg = new GamePickDialog(folder, found))
                {
                    // Cancelling the dialog clears the status but keeps the previous diagnosis in
                    // the lists.
                    if (dlg.ShowDialog(_main) != DialogResult.OK || dlg.Picked == null)
                    {
                        _status.Text = "";
                        return;
                    }
                    pick = dlg.Picked;
                }
            }
            _path.Text = pick.Path;
            Analyze();
            // This status overwrites the one Analyze set, so the hint is appended again here to
            // keep it visible.
            string msg = "已识别: " + pick.RelPath + extra;
            string rpg = RpgMakerHint(_exeDir);
            if (rpg.Length > 0) msg += "  |  " + rpg;
            _status.Text = msg;
            AppLog.Info(string.Format("从文件夹识别主程序: {0} (得分 {1}, 共 {2} 个候选)", pick.RelPath, pick.Score, found.Count));
        }

        /// <summary>诊断: 列依赖、定位缺失项、反算需要的运行库。</summary>
        void Analyze()
        {
            // Surrounding quotes are stripped so a pasted quoted path still passes File.Exists.
            string path = (_path.Text ?? "").Trim().Trim('"');
            // A re-diagnosis would re-enable the install buttons and replace _info under the
            // running worker.
            if (_installing)
            {
                MessageBox.Show("正在安装运行库, 请等安装结束后再诊断。", "norletro - 游戏诊断",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (path.Length == 0)
            {
                MessageBox.Show("请先选择游戏主程序 exe。", "norletro - 游戏诊断",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!System.IO.File.Exists(path))
            {
                MessageBox.Show("文件不存在:\n" + path, "norletro - 游戏诊断",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // Lets pending paints and input run before the synchronous PE read.
                Application.DoEvents();
                // _info and _exeDir are replaced before the import check, so any analysis that
                // reaches this point updates them.
                _info = PeReader.Analyze(path);
                _exeDir = System.IO.Path.GetDirectoryName(path);

                // Zero imports is treated as unreadable or non-PE; the lists and buttons are left
                // as they were.
                if (_info.Imports.Count == 0)
                {
                    MessageBox.Show("这个文件不是标准的 Windows 可执行文件, 或者读取失败。\n\n请确认选的是游戏主程序 exe。",
                        "norletro - 游戏诊断", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                _imports.BeginUpdate();
                _imports.ClearRows();
                foreach (string dll in _info.Imports)
                {
                    // The bank is searched only for missing DLLs, using the exe's bitness to
                    // choose the matching build.
                    bool missing = _info.Missing.Contains(dll);
                    // 缺失的才需要去修复库里找修复项
                    string bank = missing ? DllRepair.FindInBank(dll, _info.Is64) : null;
                    string where = null;
                    // where stays null when the resolver didn't record a location; Describe then
                    // returns an empty note for present DLLs.
                    _info.ResolvedBy.TryGetValue(dll, out where);
                    // Columns are name, status, fix source (bank hit, manual, or a dash when
                    // present), and the description.
                    var row = _imports.AddRow(new[]
                    {
                        dll,
                        missing ? "缺失" : "正常",
                        missing ? (bank != null ? "修复库" : "无(需手动)") : "—",
                        Describe(dll, missing, where)
                    });
                    row.RowColor = missing ? Theme.Err : Theme.Ok;
                    row.BulletColor = missing ? Theme.Err : Theme.Ok;
                }
                _imports.EndUpdate();

                // The DLL fix needs at least one missing import; copying needs any import.
                _fixDllBtn.Enabled = _info.Missing.Count > 0;
                _copyListBtn.Enabled = _info.Imports.Count > 0;
                _summary.Text = string.Format("架构 {0} · 依赖 {1} 个 · 缺失 {2} 个",
                    _info.Machine, _info.Imports.Count, _info.Missing.Count);
                // Game context is pushed to the main form before AnalyzeRuntimes reads the
                // manifest.
                _main.ApplyGameContext(_info, false);
                AnalyzeRuntimes();
                // 诊断完顺带一条上下文提示: RPG Maker 游戏选哪套 RTP 要看游戏 INI
                _status.Text = RpgMakerHint(_exeDir);
                if (_info.Missing.Count > 0)
                    AppLog.Warn(string.Format("诊断 {0}: 缺失 {1} 个 DLL", System.IO.Path.GetFileName(path), _info.Missing.Count));
                else
                    AppLog.Ok(string.Format("诊断 {0}: 依赖完整", System.IO.Path.GetFileName(path)));
            }
            catch (Exception ex)
            {
                AppLog.Error("诊断失败: " + ex.Message);
                MessageBox.Show("诊断失败:\n" + ex.Message, "norletro - 游戏诊断",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>反算这个游戏还需要哪些运行库: 依赖判定复用主决策链</summary>
        void AnalyzeRuntimes()
        {
            // Rows and targets are cleared first, so with no analysis or no manifest the list ends
            // up empty and the runtime button disabled.
            _runtimes.BeginUpdate();
            _runtimes.ClearRows();
            _rtTargets.Clear();
            if (_info == null || _main.Manifest == null)
            {
                _rtTitle.Text = "游戏需要的运行库";
                _fixRtBtn.Enabled = false;
                _runtimes.EndUpdate();
                return;
            }

            // 每个系列只留一项: 已安装的优先, 否则按推荐顺序取。
            // 标记项和 win7only 分类不参与。
            var best = new Dictionary<string, Component>(StringComparer.OrdinalIgnoreCase);
            foreach (Component c in _main.Manifest.Ordered)
            {
                if (c.install_type == "marker") continue;
                if (c.category == "win7only") continue;
                if (!Decision.MatchesGame(c, _info)) continue;
                // compatHasIssue is passed as true together with the game's bitness, so components
                // incompatible with this game never reach the list.
                if (Decision.IncompatReason(c, /*compatHasIssue*/ true, _info.Is64) != null) continue;
                string fam = FamilyOf(c);
                // The first component of a family is kept and replaced only by a strictly higher
                // Preference; ties keep the earlier one from Ordered. E.g. an installed candidate
                // scoring 146 beats a missing one scoring 48.
                if (!best.ContainsKey(fam)) { best[fam] = c; continue; }
                if (Preference(c) > Preference(best[fam])) best[fam] = c;
            }
            int installed = 0, missing = 0;
            var list = new List<Component>(best.Values);
            // Dictionary order isn't defined, so rows are sorted by the manifest's order field.
            list.Sort((a, b) => a.order.CompareTo(b.order));
            foreach (Component c in list)
            {
                string status, reason;
                Color col;
                // Installed counts as satisfied; Missing and Outdated both count as missing and
                // become install targets.
                if (c.state == DetectState.Installed)
                {
                    installed++;
                    status = "已安装"; reason = "已满足, 不用再装"; col = Theme.Ok;
                }
                else if (c.state == DetectState.Missing || c.state == DetectState.Outdated)
                {
                    missing++;
                    status = c.state == DetectState.Outdated ? "版本过旧" : "缺失";
                    reason = "缺失, 可用「补齐运行库」安装";
                    col = c.state == DetectState.Outdated ? Theme.Warn : Theme.Err;
                    _rtTargets.Add(c);
                }
                else
                {
                    // 其他状态: 不算缺失, 只显示决策说明
                    status = Theme.StateText(c.state);
                    reason = string.IsNullOrEmpty(c.decision_reason) ? "按需" : c.decision_reason;
                    col = Theme.Muted;
                }
                var row = _runtimes.AddRow(new[] {
                    c.name,
                    status,
                    string.IsNullOrEmpty(c.version) ? "—" : c.version,
                    reason });
                row.RowColor = col; row.BulletColor = col;
            }
            // Counts: e.g. 5 rows with 3 installed and 1 missing shows 5/3/1; the remaining row is
            // in an "other" state.
            _rtTitle.Text = string.Format("游戏需要的运行库  (共 {0} 项 · 已安装 {1} · 缺失 {2})", list.Count, installed, missing);
            _runtimes.EndUpdate();
            // Enabled only when at least one target exists; FixRuntimes' completion relies on this
            // to correct its own unconditional re-enable.
            _fixRtBtn.Enabled = _rtTargets.Count > 0;
            // With no matching components the title is replaced by the nothing-matched text.
            if (list.Count == 0) _rtTitle.Text = "游戏需要的运行库  (未匹配到, 可能全部由系统自带)";
        }

        /// <summary>同一份运行库的不同形态归成一组: 按 id 中第一个下划线前的前缀分组, 含 _jp 的单独成组。</summary>
        static string FamilyOf(Component c)
        {
            // A null id becomes "", so every id-less component shares one family.
            string id = c.id ?? "";
            if (id.IndexOf("_jp", StringComparison.OrdinalIgnoreCase) >= 0) return id;   // _jp 单语言包单成一组, 不和通用包比
            // An id containing "_jp" anywhere is its own family. Otherwise the text before the
            // first underscore is used, e.g. "abc_x64" → "abc". An id with no underscore, or one
            // starting with "_", is used whole.
            int u = id.IndexOf('_');
            string key = u > 0 ? id.Substring(0, u) : id;
            if (key == "net") return "netfx";
            return key;
        }

        /// <summary>RPG Maker 游戏上下文提示: 选哪套 RTP 得先看 Game.ini。</summary>
        static string RpgMakerHint(string dir)
        {
            // Any IO error while probing is swallowed and yields no hint.
            try
            {
                if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir)) return "";
                bool rpg = System.IO.File.Exists(System.IO.Path.Combine(dir, "Game.ini"))
                        || System.IO.File.Exists(System.IO.Path.Combine(dir, "RPG_RT.exe"));
                if (!rpg)
                {
                    // Probed only when neither Game.ini nor RPG_RT.exe exists; any file matching
                    // RGSS*.dll counts.
                    string[] rgss = System.IO.Directory.GetFiles(dir, "RGSS*.dll");
                    rpg = rgss.Length > 0;
                }
                if (rpg) return "检测到 RPG Maker 游戏: RTP 按游戏目录 Game.ini 里 RTP= 那一行选版本";
            }
            catch { }
            return "";
        }

        /// <summary>同组里推荐哪个: 已安装的优先, 其次按各版本的固定权重。</summary>
        static int Preference(Component c)
        {
            // Fixed weights rank versions within a family; ids not listed get 5.
            int v = 0;
            switch (c.id)
            {
                case "net48": v = 48; break;
                case "net47": v = 46; break;
                case "net462": v = 44; break;
                case "net452": v = 42; break;
                case "net35": v = 20; break;
                case "net11": v = 10; break;
                case "xna40": v = 14; break;
                case "xna31": v = 12; break;
                case "xna20": v = 10; break;
                case "physx": v = 8; break;
                case "physx_legacy": v = 6; break;
                default: v = 5; break;
            }
            // Installed adds 100, which exceeds every listed weight (max 48), so an installed
            // component always beats a non-installed one. E.g. installed weight 46 scores 146
            // against 48 for a missing weight-48 one.
            return (c.state == DetectState.Installed ? 100 : 0) + v;
        }

        /// <summary>
        /// For present DLLs the text depends on where the resolver found it, and only three
        /// locations have text. For missing DLLs the lowercased name is checked in order and the
        /// first match wins.
        /// </summary>
        static string Describe(string dll, bool missing, string where)
        {
            if (!missing)
            {
                if (where == "游戏目录") return "游戏目录自带";
                if (where == "WinSxS") return "系统并行程序集(WinSxS)提供";
                if (where == "修复库") return "修复库里有, 需要时用「一键补齐缺失 DLL」投放";
                return "";
            }
            string d = dll.ToLowerInvariant();
            if (d.StartsWith("d3dx9") || d.StartsWith("d3dx10") || d.StartsWith("d3dx11")) return "DirectX 着色器编译库, 需 DirectX 9 运行库";
            if (d.StartsWith("d3dcompiler")) return "DirectX 着色器编译器";
            if (d.StartsWith("xinput")) return "XInput 手柄支持库";
            if (d.StartsWith("xaudio") || d.StartsWith("x3daudio")) return "XAudio 音频库";
            if (d.StartsWith("xact")) return "XACT 音效引擎";
            // The exact 2003-era names are checked before the general msvcp/msvcr prefix, which
            // would otherwise claim them.
            if (d == "msvcp71.dll" || d == "msvcr71.dll") return "VC++ 2003 运行库";
            if (d.StartsWith("msvcp") || d.StartsWith("msvcr") || d.StartsWith("vcruntime")) return "Visual C++ 运行库";
            if (d == "xlive.dll") return "Games for Windows LIVE";
            if (d == "openal32.dll") return "OpenAL 音频库";
            if (d == "physxcore.dll") return "NVIDIA PhysX 物理引擎";
            if (d.StartsWith("quartz")) return "DirectShow 视频播放";
            if (d.StartsWith("ir50") || d.StartsWith("iv50")) return "Indeo 视频解码(需自备)";
            if (d == "winmm.dll" || d == "mmsystem.dll") return "Windows 多媒体, 系统自带";
            return "";
        }

        /// <summary>复制依赖清单: 只复制软件已解析出的 Import 名称行, 不复制路径或搜索位置。</summary>
        void CopyImportNames()
        {
            // The button is disabled without imports, but this guard also covers direct calls.
            if (_info == null || _info.Imports.Count == 0)
            {
                MessageBox.Show("请先诊断一个游戏 EXE。", "norletro",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // Names only, one per line with CRLF. SetText throws if the clipboard can't be
                // opened, which is caught below.
                Clipboard.SetText(string.Join("\r\n", _info.Imports.ToArray()));
                AppLog.Ok("已复制 " + _info.Imports.Count + " 个依赖 DLL 名称");
            }
            catch (Exception ex)
            {
                MessageBox.Show("复制失败:\n" + ex.Message, "norletro",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>计划 + 执行修复, 完成后重新评估(会看到缺失项变正常)。这里只动 DLL, 运行库走 FixRuntimes。</summary>
        void FixAll()
        {
            // Returns silently when there is nothing to fix.
            if (_info == null || _info.Missing.Count == 0) return;
            List<DllRepair.RepairAction> plan = DllRepair.Plan(_info, _exeDir);
            int ok = 0;
            var skipped = new List<string>();
            foreach (var a in plan)
            {
                // Plan actions without a bank source are skipped; a failed Apply is tagged with
                // the write-failure note.
                if (a.Source == null) { skipped.Add(a.Dll); continue; }
                if (DllRepair.Apply(a)) ok++;
                else skipped.Add(a.Dll + "(写入失败)");
            }
            AppLog.Ok(string.Format("DLL 修复完成: 成功 {0} 个, 跳过 {1} 个", ok, skipped.Count));
            string msg = string.Format("已补齐 {0} 个 DLL 到游戏目录:\n{1}", ok, _exeDir);
            // Join lists at most 6 skipped names plus a total line.
            if (skipped.Count > 0) msg += "\n\n未处理 " + skipped.Count + " 个(修复库没有或写入失败):\n· " + Join(skipped, 6);
            // The runtime reminder uses _rtTargets from the previous analysis.
            if (_rtTargets.Count > 0) msg += "\n\n提示: 这个游戏还缺 " + _rtTargets.Count + " 个运行库, 可点「补齐运行库」。";
            MessageBox.Show(msg, "norletro - 游戏诊断", MessageBoxButtons.OK,
                skipped.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            // Re-analyzing re-reads the exe so newly copied DLLs show as present.
            Analyze();
        }

        /// <summary>装「诊断里标成缺失/过旧」的那些运行库: 有网络走官方, 没网络走离线包。</summary>
        void FixRuntimes()
        {
            // Targets are re-filtered by current state rather than taken as-is from the last
            // analysis.
            var targets = new List<Component>();
            foreach (Component c in _rtTargets)
                if (c.state == DetectState.Missing || c.state == DetectState.Outdated) targets.Add(c);
            if (targets.Count == 0)
            {
                MessageBox.Show("这个游戏需要的运行库都已安装, 不用再补。",
                    "norletro - 补齐运行库", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var names = new List<string>();
            foreach (Component c in targets) names.Add(c.name + "  " + c.version);
            // The confirmation lists at most 8 names; anything but Yes aborts before any state
            // changes.
            if (MessageBox.Show("将安装以下 " + targets.Count + " 个运行库:\n\n· " + Join(names, 8)
                    + "\n\n有网络时优先用官方安装包, 没网络自动用离线包。继续吗?",
                    "norletro - 补齐运行库", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes) return;

            // The shared installer is configured here on the UI thread, before the worker uses it.
            Installer installer = _main.Installer;
            installer.Source = PackageSource.Auto;
            installer.Online = NetworkUtil.IsOnline();
            targets.Sort((a, b) => a.order.CompareTo(b.order));
            // Buttons are disabled and _installing is set so neither Analyze nor a second install
            // can start until the completion callback clears them.
            _fixRtBtn.Enabled = false; _fixDllBtn.Enabled = false; _analyzeBtn.Enabled = false;
            _installing = true;
            _status.Text = "正在安装 " + targets.Count + " 个运行库…";
            AppLog.Info("补齐运行库开始: " + targets.Count + " 项");

            var thread = new Thread(() =>
            {
                int ok = 0;
                // Bitness is read from _info when the worker starts; with no analysis it defaults
                // to 32-bit.
                bool is64 = _info != null && _info.Is64;
                var errors = new List<string>();
                foreach (var c in targets)
                {
                    // Incompatible components are recorded as failures and skipped; each remaining
                    // one is installed in order, and every failure is collected with its message.
                    string block = Decision.IncompatReason(c, true, is64);   // 64 位游戏装不了 32 位专用的包
                    if (block != null) { errors.Add(c.name + " — " + block); continue; }
                    var r = installer.Install(c);
                    if (r.Success) ok++; else errors.Add(c.name + " — " + r.Message);
                }
                // BeginInvoke requires a window handle, so without one the results are not posted
                // back.
                if (!IsHandleCreated) return;
                // Marshals the completion to the UI thread, since controls and _installing are
                // touched there.
                BeginInvoke((MethodInvoker)(() =>
                {
                    _installing = false;
                    _fixRtBtn.Enabled = true;
                    _fixDllBtn.Enabled = _info != null && _info.Missing.Count > 0;
                    _analyzeBtn.Enabled = true;
                    _status.Text = "";
                    // Failures are total minus successes, so blocked components count as failed.
                    string msg = string.Format("运行库安装完成: 成功 {0}, 失败 {1}", ok, targets.Count - ok);
                    if (errors.Count > 0) msg += "\n\n失败原因:\n· " + Join(errors, 4);
                    AppLog.Ok(string.Format("补齐运行库结束: 成功 {0}, 失败 {1}", ok, targets.Count - ok));
                    MessageBox.Show(msg, "norletro - 补齐运行库", MessageBoxButtons.OK,
                        errors.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                    // Components are reloaded first so the following AnalyzeRuntimes sees
                    // post-install states and resets the runtime button from the new targets.
                    _main.ReloadComponents();
                    AnalyzeRuntimes();
                    _status.Text = RpgMakerHint(_exeDir);
                }));
            });
            // A background thread doesn't keep the process alive if the window closes mid-install.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Shows at most max items and then a total line; e.g. 10 items with max 6 gives 6 lines
        /// plus the "…等 10 项" line. Null or empty gives a dash.
        /// </summary>
        static string Join(List<string> items, int max)
        {
            if (items == null || items.Count == 0) return "—";
            var shown = items.GetRange(0, Math.Min(max, items.Count));
            string s = string.Join("\n· ", shown.ToArray());
            if (items.Count > max) s += "\n· …等 " + items.Count + " 项";
            return s;
        }
    }
}
