/*
 * Builds the page for scanning and repairing the runtime components held by the main form. It
 * lists them, filters them by state and shows per-state summary cards, a stats label, a log box
 * and short toast messages. Scan reloads the manifest through the main form and refreshes the
 * page. One-click fix and install-selected each filter the main form's components through
 * Decision, sort them by order and pass them to RunInstall. RunInstall and uninstall do their work
 * on a background thread and send every UI change back through BeginInvoke. Each component's
 * selected flag, set in the list view, is the selection every action reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GameFix.Core;
using Component = GameFix.Core.Component;

namespace GameFix.UI
{
    public class ScanPage : Panel
    {
        readonly MainForm _main;
        ComponentListView _list;
        FlatButton _scanBtn, _fixBtn, _installBtn, _uninstallBtn;
        Dropdown _sourceCombo;
        Label _netLabel;
        Label _toast;
        /// <summary>
        /// Hides the toast 2800 ms after it was last shown; ShowToast restarts it each time.
        /// </summary>
        System.Windows.Forms.Timer _toastTimer;
        /// <summary>
        /// Maps the six card keys used by PaintCards to component counts. A key is absent when no
        /// component has that state, and reading code treats it as zero.
        /// </summary>
        readonly Dictionary<string, int> _counts = new Dictionary<string, int>();
        Panel _cards;
        Label _stats;
        TextBox _log;
        ThinProgress _progress;

        public ScanPage(MainForm main)
        {
            _main = main;
            BackColor = Theme.Bg;
            Dock = DockStyle.Fill;
            // BuildUI must run first, because CheckNetwork's callback writes _netLabel. The check
            // finishes on a pool thread, and if the handle does not exist yet at that point the
            // label keeps its initial text.
            BuildUI();
            CheckNetwork();
        }

        void BuildUI()
        {
            var top = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Theme.Bg };

            // The four buttons sit 104 px apart (96 px wide plus an 8 px gap), at x = 0, 104, 208
            // and 312.
            _scanBtn = new FlatButton { Text = "① 扫描", Primary = true, Width = 96, Height = 34, Location = new Point(0, 4) };
            _scanBtn.Click += delegate { RunScan(); };
            top.Controls.Add(_scanBtn);

            _fixBtn = new FlatButton { Text = "② 一键修复", Primary = true, Width = 96, Height = 34, Location = new Point(104, 4) };
            _fixBtn.Click += delegate { OneClickFix(); };
            top.Controls.Add(_fixBtn);

            _installBtn = new FlatButton { Text = "安装所选", Width = 96, Height = 34, Location = new Point(208, 4) };
            _installBtn.Click += delegate { InstallSelected(); };
            top.Controls.Add(_installBtn);

            _uninstallBtn = new FlatButton { Text = "卸载所选", Width = 96, Height = 34, Location = new Point(312, 4) };
            _uninstallBtn.Click += delegate { UninstallSelected(); };
            top.Controls.Add(_uninstallBtn);

            var sourceLbl = new Label { Text = "来源", Font = Theme.Font(8.5f), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(420, 13) };
            top.Controls.Add(sourceLbl);
            _sourceCombo = new Dropdown { Width = 196, Height = 34, Location = new Point(454, 4), BackColor = Theme.Bg };
            // RunInstall casts SelectedIndex directly to PackageSource, so these items must stay
            // in the same order as that enum's values.
            _sourceCombo.Items = new[] { "自动 (有网官方, 无网离线)", "官方包优先", "仅离线包" };
            _sourceCombo.SelectedIndex = 0;
            top.Controls.Add(_sourceCombo);

            _netLabel = new Label { Text = "网络: 自动判断", Font = Theme.Font(8.5f), ForeColor = Theme.TextDim, AutoSize = true, Location = new Point(336, 61) };
            top.Controls.Add(_netLabel);

            // filters and tabLabels are parallel arrays indexed by the segment's SelectedIndex;
            // picking tab 1 sets the list filter to "missing".
            var filters = new[] { "all", "missing", "installed", "manual" };
            var tabLabels = new[] { "全部", "缺失", "已安装", "需手动" };
            var seg = new Segmented { Location = new Point(0, 50), Width = 316, Height = 34, Items = tabLabels, BackColor = Theme.Bg };
            seg.SelectedIndexChanged += delegate { _list.Filter = filters[seg.SelectedIndex]; };
            top.Controls.Add(seg);

            _stats = new Label { Font = Theme.Font(8.5f), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(0, 60) };
            top.Controls.Add(_stats);

            // Add order decides docking. The Fill list is added first so it gets whatever space
            // the edge-docked controls added after it leave, and reordering these Adds rearranges
            // the layout.
            _list = new ComponentListView(_main) { Dock = DockStyle.Fill };
            _list.SelectionChanged += delegate { UpdateSummary(); };
            Controls.Add(_list);

            var hint = new HintBar { Dock = DockStyle.Bottom, Height = 30, Text = "勾选后点「安装所选」; 一键修复只处理缺失且兼容当前系统的项。按需/已安装项可手动勾选, 不适用和需手动项不能勾选。" };
            Controls.Add(hint);

            // 底部日志
            var logPanelHost = new Panel { Dock = DockStyle.Bottom, Height = 96, BackColor = Theme.Bg };
            var logHead = new Label { Dock = DockStyle.Top, Height = 26, Text = "操作日志", Font = Theme.Font(8.5f, FontStyle.Bold), ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft };
            var logHolder = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(12, 6, 6, 6) };
            _log = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.None,
                Dock = DockStyle.Fill,
                BackColor = Theme.Card,
                ForeColor = Theme.TextDim,
                BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 8.5f),
                WordWrap = false
            };
            logHolder.Controls.Add(_log);
            logPanelHost.Controls.Add(logHolder);
            // The header is added after the holder so that it takes the top strip and the Fill
            // holder takes the rest.
            logPanelHost.Controls.Add(logHead);
            Controls.Add(logPanelHost);

            _cards = new Panel { Dock = DockStyle.Bottom, Height = 82, BackColor = Theme.Bg };
            _cards.Paint += delegate(object s, PaintEventArgs e) { PaintCards(e.Graphics); };
            Controls.Add(_cards);

            _progress = new ThinProgress { Dock = DockStyle.Top, Height = 4, BackColor = Theme.Bg };
            Controls.Add(_progress);

            Controls.Add(top);

            // The toast is not docked. OnResize positions it, and BringToFront keeps it above the
            // docked children.
            _toast = new Label
            {
                BackColor = Theme.ToastBg,
                ForeColor = Color.White,
                Font = Theme.Font(9f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Visible = false,
                Height = 34,
                Width = 380,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            Controls.Add(_toast);
            _toast.BringToFront();
            _toastTimer = new System.Windows.Forms.Timer();
            _toastTimer.Interval = 2800;
            _toastTimer.Tick += delegate { _toast.Visible = false; _toastTimer.Stop(); };

            // Log lines can come from worker threads, such as the uninstall loop, so they are
            // marshalled to the UI thread. Lines raised before the handle exists or after disposal
            // are dropped.
            AppLog.OnLine += delegate(string line)
            {
                if (IsHandleCreated && !IsDisposed)
                {
                    BeginInvoke((MethodInvoker)delegate { AppendLog(line); });
                }
            };

            // Comes last because Reload needs _list, _stats and _cards to exist.
            Reload();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateStatsPosition();
            if (_toast != null)
            {
                // Keeps the toast 26 px from the right and 248 px above the bottom, clamped at 0.
                // For example, Width 1000 and Height 700 give (594, 452).
                _toast.Location = new Point(Math.Max(0, Width - _toast.Width - 26), Math.Max(0, Height - 248));
            }
        }

        void UpdateStatsPosition()
        {
            if (_stats == null || _stats.Parent == null)
            {
                return;
            }
            // Right-aligns the stats label in its parent with a 4 px margin. Its width depends on
            // its text, so UpdateSummary calls this again after every text change.
            _stats.Location = new Point(Math.Max(0, _stats.Parent.ClientSize.Width - _stats.Width - 4), 62);
        }

        void CheckNetwork()
        {
            // The online check runs on a pool thread so that it cannot stall the UI; only the
            // label update is marshalled back.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                bool online = NetworkUtil.IsOnline();
                if (!IsHandleCreated)
                {
                    return;
                }
                BeginInvoke((MethodInvoker)delegate
                {
                    _netLabel.Text = online ? "网络: 在线 · 可用官方包" : "网络: 离线 · 用离线包";
                });
            });
        }

        void AppendLog(string line)
        {
            if (_log == null || IsDisposed)
            {
                return;
            }
            _log.AppendText(line + Environment.NewLine);
            // Scrollbars are off, so moving the caret to the end is what keeps the newest line in
            // view.
            _log.SelectionStart = _log.TextLength;
            _log.ScrollToCaret();
        }

        void PaintCards(Graphics g)
        {
            Theme.Prepare(g);
            g.Clear(Theme.Bg);
            int n = 6;
            // Splits the width among six cards with five 12 px gaps. For example, Width 800 gives
            // (800 − 60) / 6 = 123. The 80 px floor lets the row run past a narrow panel.
            int w = (Width - (n - 1) * 12) / n;
            if (w < 80) w = 80;
            const int h = 66;
            // keys, names and cols are parallel by index, and keys must match the keys
            // UpdateCounts writes, or a card shows 0.
            string[] keys = { "installed", "missing", "outdated", "ondemand", "manual", "na" };
            string[] names = { "已安装", "缺失", "版本过旧", "按需 / 无需", "需手动", "不适用" };
            Color[] cols = { Theme.Ok, Theme.Err, Theme.Warn, Theme.Accent, Theme.TextDim, Theme.Muted };
            for (int i = 0; i < n; i++)
            {
                var r = new Rectangle(i * (w + 12), 4, w, h);
                Theme.FillRounded(g, r, Theme.Card, 10);
                Theme.DrawRounded(g, new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), Theme.Border, 10, 1);
                int c;
                // A missing key leaves c at 0, so states with no components still draw a zero.
                _counts.TryGetValue(keys[i], out c);
                Theme.DrawString(g, c.ToString(), Theme.Font(19f, FontStyle.Bold), cols[i], r.X + 16, r.Y + 10);
                Theme.DrawString(g, names[i], Theme.Font(8.5f), Theme.TextDim, r.X + 16, r.Y + 44);
                int dotX = r.Right - 26, dotY = r.Y + 18;
                // The 14 px halo starts 3 px up and left of the 8 px dot, so both circles share a
                // centre.
                using (var halo = new SolidBrush(Theme.Soft(cols[i]))) g.FillEllipse(halo, dotX - 3, dotY - 3, 14, 14);
                using (var dot = new SolidBrush(cols[i])) g.FillEllipse(dot, dotX, dotY, 8, 8);
            }
        }

        void RunScan()
        {
            _scanBtn.Enabled = false;
            _scanBtn.Text = "① 扫描中…";
            // Lets the button repaint with its busy text before the synchronous scan holds the UI
            // thread.
            Application.DoEvents();
            try
            {
                AppLog.Info("开始扫描运行环境…");
                _main.LoadManifest();
                Reload();
                // Outdated components count as missing in this summary, and states outside these
                // three are counted only in the total.
                int ok = 0, miss = 0, ondemand = 0;
                foreach (Component c in _main.Components)
                {
                    if (c.state == DetectState.Installed) ok++;
                    else if (c.state == DetectState.Missing || c.state == DetectState.Outdated) miss++;
                    else if (c.state == DetectState.OnDemand) ondemand++;
                }
                string summary = string.Format("扫描完成: 共 {0} 项 · 已安装 {1} · 缺失 {2} · 按需 {3}",
                    _main.Components.Count, ok, miss, ondemand);
                AppLog.Ok(summary);
                ShowToast(summary);
                CheckNetwork();
            }
            catch (Exception ex)
            {
                AppLog.Error("扫描失败: " + ex.Message);
                ShowToast("扫描失败: " + ex.Message);
                MessageBox.Show("扫描失败:\n" + ex.Message + "\n\n请确认「" +
                    AppPaths.DataFolder + "\\manifest.json」没有被删除或改名。",
                    "老杨游戏运行库 - 扫描失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs whether or not the scan threw, so the button never stays disabled.
                _scanBtn.Enabled = true;
                _scanBtn.Text = "① 扫描";
            }
        }

        void OneClickFix()
        {
            // game64 is false whenever no game is chosen.
            bool hasGame = _main.GameContext != null;
            bool game64 = hasGame && _main.GameContext.Is64;
            var targets = new List<Component>();
            var skipped = new List<string>();
            foreach (Component c in _main.Components)
            {
                // Only Missing or Outdated components are candidates. Each one then passes three
                // checks in order: incompatibility, manual or "never" policy, and needing a game.
                // It gets at most one skip reason, from the first check it fails.
                if (c.state != DetectState.Missing && c.state != DetectState.Outdated) continue;
                string why = Decision.IncompatReason(c, hasGame, game64);
                if (why != null) { skipped.Add(c.name + " — " + why); continue; }
                if (c.IsManual || c.install_policy == "never") { skipped.Add(c.name + " — 需手动处理"); continue; }
                if (c.requires_game && !hasGame) { skipped.Add(c.name + " — 需先在「游戏诊断」选择游戏"); continue; }
                targets.Add(c);
            }
            if (targets.Count == 0)
            {
                ShowToast("没有可自动修复的项");
                string note = skipped.Count > 0
                    ? "没有可以自动修复的缺失组件。\n\n以下缺失项因系统兼容或需手动处理被跳过:\n· " + Join(skipped, 6)
                    : "没有检测到缺失组件。\n\n可以点「扫描」重新检测, 或到「游戏诊断」按具体游戏检查。";
                MessageBox.Show(note, "老杨游戏运行库 - 一键修复", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Installs run in ascending order value; RunInstall keeps this order.
            targets.Sort(delegate(Component a, Component b) { return a.order.CompareTo(b.order); });
            string msg = "将按兼容规则安装 " + targets.Count + " 个缺失组件。";
            if (skipped.Count > 0) msg += "\n\n已自动跳过 " + skipped.Count + " 个不兼容或需手动处理的项。";
            msg += "\n\n继续吗?";
            // Anything other than Yes cancels the whole batch.
            if (MessageBox.Show(msg, "老杨游戏运行库 - 一键修复",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            RunInstall(targets, "一键修复");
        }

        /// <summary>
        /// Caps the list at max entries. For example, 8 items with max 6 yields six entries joined
        /// by "\n· " plus a final line giving the total of 8. Callers prepend the first "· "
        /// themselves, and an empty or null list yields "—".
        /// </summary>
        static string Join(List<string> items, int max)
        {
            if (items == null || items.Count == 0) return "—";
            string s = string.Join("\n· ", items.GetRange(0, Math.Min(max, items.Count)).ToArray());
            if (items.Count > max) s += "\n· …等 " + items.Count + " 项";
            return s;
        }

        /// <summary>
        /// Unlike one-click fix, any selected component is a candidate whatever its state;
        /// eligibility comes from Decision.UserCanApply after the incompatibility check.
        /// </summary>
        void InstallSelected()
        {
            bool hasGame = _main.GameContext != null;
            bool game64 = hasGame && _main.GameContext.Is64;
            var targets = new List<Component>();
            var skipped = new List<string>();
            foreach (Component c in _main.Components)
            {
                if (!c.selected) continue;
                string why = Decision.IncompatReason(c, hasGame, game64);
                if (why != null) { skipped.Add(c.name + " — " + why); continue; }
                if (!Decision.UserCanApply(c, hasGame, game64)) { skipped.Add(c.name + " — 需手动处理"); continue; }
                targets.Add(c);
            }
            if (targets.Count == 0)
            {
                ShowToast(skipped.Count > 0 ? "所选组件与当前系统不兼容" : "请先勾选可安装的组件");
                if (skipped.Count > 0)
                    MessageBox.Show("以下已勾选的组件不能安装:\n· " + Join(skipped, 6),
                        "老杨游戏运行库 - 安装", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Partial skips are only logged, while a fully skipped selection gets a dialog
            // instead.
            if (skipped.Count > 0) AppLog.Warn("安装前跳过 " + skipped.Count + " 个不兼容/需手动项: " + string.Join("; ", skipped.ToArray()));
            targets.Sort(delegate(Component a, Component b) { return a.order.CompareTo(b.order); });
            RunInstall(targets, "安装");
        }

        void RunInstall(List<Component> targets, string action)
        {
            Installer installer = _main.Installer;
            installer.Source = (PackageSource)_sourceCombo.SelectedIndex;
            // Queried synchronously on the UI thread at start; sourceText only describes the
            // policy for the log and the network label.
            installer.Online = NetworkUtil.IsOnline();
            string sourceText = installer.Source == PackageSource.Offline ? "仅离线包"
                : installer.Source == PackageSource.Official ? "官方包优先"
                : (installer.Online ? "自动(有网→官方)" : "自动(无网→离线)");
            bool hasGame = _main.GameContext != null;
            bool game64 = hasGame && _main.GameContext.Is64;
            // The scan button stays enabled; only the three action buttons are locked until the
            // worker posts its final callback.
            _fixBtn.Enabled = false;
            _installBtn.Enabled = false;
            _uninstallBtn.Enabled = false;
            _progress.Minimum = 0;
            _progress.Maximum = targets.Count;
            _progress.Value = 0;
            AppLog.Info(action + "开始: " + targets.Count + " 项, 来源策略: " + sourceText);
            // The worker uses the hasGame and game64 values captured here, not the game context at
            // the moment each item runs.
            var t = new System.Threading.Thread(delegate()
            {
                int ok = 0, fail = 0;
                var failures = new List<string>();
                for (int idx = 0; idx < targets.Count; idx++)
                {
                    Component c = targets[idx];
                    // step and c are declared inside the loop, so each queued delegate sees its
                    // own item number and component rather than the last one.
                    int step = idx + 1;
                    // Compatibility is checked again per item, and an item that fails here counts
                    // as a failure, not a skip.
                    string why = Decision.IncompatReason(c, hasGame, game64);
                    if (why != null)
                    {
                        fail++;
                        failures.Add(c.name + " — " + why);
                        if (IsHandleCreated)
                        {
                            BeginInvoke((MethodInvoker)delegate
                            {
                                AppendLog(string.Format("({0}/{1}) 跳过: {2} — {3}", step, targets.Count, c.name, why));
                                // Clamped so that a value above Maximum is never assigned.
                                _progress.Value = Math.Min(step, _progress.Maximum);
                            });
                        }
                        continue;
                    }
                    if (IsHandleCreated)
                    {
                        BeginInvoke((MethodInvoker)delegate
                        {
                            _netLabel.Text = "来源: " + sourceText;
                            AppendLog(string.Format("({0}/{1}) {2}: {3}", step, targets.Count, action, c.name));
                        });
                    }
                    // Runs on the worker thread, one component at a time; the result is read after
                    // the log line for this item has been queued.
                    InstallResult r = installer.Install(c);
                    if (IsHandleCreated)
                    {
                        BeginInvoke((MethodInvoker)delegate
                        {
                            AppendLog((r.Success ? "成功: " : "失败: ") + r.Message);
                            _progress.Value = Math.Min(step, _progress.Maximum);
                        });
                    }
                    if (r.Success) ok++;
                    else { fail++; failures.Add(c.name + " — " + r.Message); }
                }
                if (IsHandleCreated)
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        _fixBtn.Enabled = true;
                        _installBtn.Enabled = true;
                        _uninstallBtn.Enabled = true;
                        string msg = string.Format("{0}完成: 成功 {1}, 失败 {2}", action, ok, fail);
                        AppLog.Ok(msg);
                        ShowToast(msg);
                        string tip = msg;
                        if (failures.Count > 0) tip += "\n\n失败原因:\n· " + Join(failures, 4);
                        tip += "\n\n详情见下方日志。建议点「扫描」确认结果。";
                        MessageBox.Show(tip, "老杨游戏运行库",
                            MessageBoxButtons.OK, fail > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                        // MessageBox.Show blocks, so the refresh happens only after the user
                        // closes the result dialog.
                        _main.RefreshAll();
                        CheckNetwork();
                    });
                }
            });
            // As a background thread it does not keep the process alive if the window closes
            // mid-install.
            t.IsBackground = true;
            t.Start();
        }

        void ShowToast(string text)
        {
            if (_toast == null) return;
            _toast.Text = text;
            _toast.Visible = true;
            _toast.BringToFront();
            // Stop then Start restarts the 2800 ms countdown, so a new toast always gets its full
            // time even while an older one is showing.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        void UninstallSelected()
        {
            var targets = new List<Component>();
            foreach (Component c in _main.Components)
                if (c.selected && c.uninstall != null && c.uninstall.Length > 0 && !c.IsManual) targets.Add(c);
            if (targets.Count == 0)
            {
                ShowToast("请先勾选带卸载项的组件, 再点卸载");
                MessageBox.Show("请先勾选要卸载的组件。\n\n没有卸载项的组件(如单个 DLL)请到控制面板处理。",
                    "老杨游戏运行库 - 卸载", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var names = new System.Text.StringBuilder();
            foreach (Component c in targets) names.AppendLine("· " + c.name);
            DialogResult r = MessageBox.Show(
                "即将卸载以下已勾选的运行库:\n\n" + names + "\n卸载后依赖这些运行库的游戏可能无法启动。确定继续吗?",
                "老杨游戏运行库 - 卸载确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes) return;
            _fixBtn.Enabled = false;
            _installBtn.Enabled = false;
            _uninstallBtn.Enabled = false;
            var t = new System.Threading.Thread(delegate()
            {
                int ok = 0, skip = 0;
                foreach (Component c in targets)
                {
                    // Results go to AppLog, whose OnLine handler forwards them to the log box, so
                    // this thread never touches controls directly.
                    UninstallResult res = Uninstaller.Uninstall(c);
                    AppLog.Info(res.Message);
                    // skip counts every unsuccessful result, whatever the reason.
                    if (res.Success) ok++; else skip++;
                }
                // If the handle is gone, the final UI update is abandoned.
                if (!IsHandleCreated) return;
                BeginInvoke((MethodInvoker)delegate
                {
                    _fixBtn.Enabled = true;
                    _installBtn.Enabled = true;
                    _uninstallBtn.Enabled = true;
                    string msg = string.Format("卸载完成: 成功 {0} 项, 跳过/失败 {1} 项", ok, skip);
                    ShowToast(msg);
                    MessageBox.Show(msg + "\n\n详情已写入日志。建议重启电脑后重新扫描。",
                        "老杨游戏运行库 - 卸载", MessageBoxButtons.OK,
                        skip > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                    _main.RefreshAll();
                });
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Selects at most four Missing or Outdated components that pass both the incompatibility
        /// check and Decision.CanInstall. When a game is chosen, CanInstall gets a copy of its
        /// imports. It then appends fixed lines to the log box and refreshes the stats. Existing
        /// selections are not cleared.
        /// </summary>
        public void PrepForShot()
        {
            int n = 0;
            foreach (Component c in _main.Components)
            {
                if (n >= 4) break;
                if (c.state != DetectState.Missing && c.state != DetectState.Outdated) continue;
                if (Decision.IncompatReason(c, _main.GameContext != null,
                    _main.GameContext != null && _main.GameContext.Is64) != null) continue;
                bool applicable = Decision.CanInstall(c, _main.GameContext != null,
                    _main.GameContext != null && _main.GameContext.Is64,
                    _main.GameContext == null ? null : new System.Collections.Generic.List<string>(_main.GameContext.Imports));
                if (!applicable) continue;
                c.selected = true;
                n++;
            }
            AppendLog("[14:22:07] INFO  老杨游戏运行库 启动, 库根目录: " + AppPaths.LibraryRoot);
            AppendLog("[14:22:08] OK    清单加载: " + _main.Components.Count + " 个组件");
            AppendLog("[14:22:08] INFO  来源策略: 自动(有网官方, 无网离线)");
            AppendLog("[14:22:09] OK    Visual C++ 2005 日文版已加入清单 — 真三国无双6");
            AppendLog("[14:22:10] INFO  选择组件后点「安装所选」或「一键修复」");
            UpdateSummary();
        }

        public void Reload()
        {
            // Public and guarded, because it is safe to call only after BuildUI has created the
            // list.
            if (_list == null) return;
            _list.Reload(_main.Components);
            // Counts are rebuilt before the summary so that the cards repaint with current
            // numbers.
            UpdateCounts();
            UpdateSummary();
        }

        void UpdateCounts()
        {
            // Cleared first so that states no longer present drop back to zero. For example, three
            // Installed components leave "installed" at 3, and states outside the switch are not
            // counted.
            _counts.Clear();
            foreach (Component c in _main.Components)
            {
                switch (c.state)
                {
                    case DetectState.Installed: _counts["installed"] = CountOf("installed") + 1; break;
                    case DetectState.Missing: _counts["missing"] = CountOf("missing") + 1; break;
                    case DetectState.Outdated: _counts["outdated"] = CountOf("outdated") + 1; break;
                    case DetectState.OnDemand: _counts["ondemand"] = CountOf("ondemand") + 1; break;
                    case DetectState.Manual: _counts["manual"] = CountOf("manual") + 1; break;
                    case DetectState.NotApplicable: _counts["na"] = CountOf("na") + 1; break;
                }
            }
            InvalidateSummary();
        }

        /// <summary>
        /// Returns 0 for absent keys so that the first increment starts from zero.
        /// </summary>
        int CountOf(string k)
        {
            int v;
            return _counts.TryGetValue(k, out v) ? v : 0;
        }

        void InvalidateSummary()
        {
            if (_cards != null)
            {
                _cards.Invalidate();
                // Update forces the repaint immediately instead of waiting for the next idle
                // paint.
                _cards.Update();
            }
        }

        void UpdateSummary()
        {
            int sel = 0;
            long size = 0;
            foreach (Component c in _main.Components)
                if (c.selected) { sel++; size += c.total_size; }
            _stats.Text = string.Format("共 {0} 个组件 · 已勾选 {1} 个 · 安装包 {2}",
                _main.Components.Count, sel, Util.FormatSize(size));
            UpdateStatsPosition();
            InvalidateSummary();
        }
    }
}
