/*
 * Builds a three-tab panel that puts missing DLL files from the repair bank listed in the main
 * form's Manifest onto the machine. The tab strip shows one of three hidden panes. Entering the
 * name tab fills the bank list on first use, and entering the scan tab runs the first scan. The
 * screenshot pane loads an image by drag, file picker or Ctrl+V and hands its path to
 * OcrRepairDialog. The name pane copies one resolved bank file, or replays the diagnosed game's
 * Missing list through DllRepair.Plan and Apply. The scan pane lists bank files absent from
 * System32 or SysWOW64, copies the checked ones, then rescans.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using GameFix.Core;

namespace GameFix.UI
{
    /// <summary>
    /// DLL 修复页。三种方式:
    ///   ① 截图识别(OCR): 拖入或粘贴报错弹窗截图, 在本机识别后交给修复对话框
    ///   ② 按名查找: 手输 DLL 名, 从修复库里找到并装进游戏目录或系统目录; 诊断过的游戏可一键补齐缺的 DLL
    ///   ③ 扫描缺失: 把修复库里系统目录尚未补齐的库文件, 按 System32 / SysWOW64 逐项比对, 勾选后投放到系统目录或游戏目录
    /// </summary>
    public class DllRepairPage : Panel
    {
        /// <summary>
        /// Supplies Manifest, which holds the bank file list, and GameContext, which holds the last
        /// diagnosis. Both are read fresh on each use, so later changes on the main form show up
        /// the next time a method runs.
        /// </summary>
        private readonly MainForm _main;
        private TabStrip _tabs;
        /// <summary>
        /// All three panes start hidden, and SwitchTab makes exactly one of them visible.
        /// </summary>
        private Panel _paneShot, _paneName, _paneScan;

        // ---- 截图识别 ----
        private DropZone _zone;
        /// <summary>
        /// The preview owns its Image. LoadShot disposes the image it replaces.
        /// </summary>
        private PictureBox _preview;
        private Label _zoneTitle, _zoneHint, _shotNote;
        private FlatButton _pickBtn, _runBtn;
        private string _shotPath;

        // ---- 按名查找 ----
        private RoundTextBox _search;
        /// <summary>
        /// Rows are BankItem objects. SelectedItem is cast back to BankItem wherever the selection
        /// is used.
        /// </summary>
        private SimpleList _bankList;
        private Label _detail;
        private ContextMenuStrip _bankMenu;
        /// <summary>
        /// Read by both CopyTo and FixAllMissing, so one typed folder serves the single-file
        /// install and the one-click fill.
        /// </summary>
        private RoundTextBox _gameDir;
        private FlatButton _copySysBtn, _copyGameBtn, _fixGameBtn;
        /// <summary>
        /// Rewritten in full by OnBankSelected, which leaves one row, and by FixAllMissing, which
        /// adds one row per planned action.
        /// </summary>
        private DarkListView _plan;

        // ---- 扫描缺失 ----
        private readonly List<DllItem> _scanItems = new List<DllItem>();
        /// <summary>
        /// Displays the rows in _scanItems. Every read and every check change goes through the
        /// delegates set in BuildScan.
        /// </summary>
        private CheckList _scanList;
        private Label _scanSummary, _scanNote;
        private Segmented _scanTarget;
        private RoundTextBox _scanGameDir;
        private FlatButton _scanBrowse, _scanFix, _scanAll;
        /// <summary>
        /// Set by the first Scan. It only stops SwitchTab from scanning again; the rescan button
        /// and FixScan still call Scan directly.
        /// </summary>
        private bool _scanDone;

        /// <summary>
        /// One row of the scan list: a bank file that is absent from the system folder for its
        /// bitness.
        /// </summary>
        private sealed class DllItem
        {
            /// <summary>
            /// Name is the bare file name, Bank is the short label from BankShort, and RelPath is
            /// the manifest path later passed to DllRepair.ResolveBankFile.
            /// </summary>
            public string Name, Bank, RelPath;
            public bool Is64, NeedsConfirm, Checked;
            /// <summary>
            /// The chip text and colour both follow NeedsConfirm, which Scan sets only for the
            /// ucrt-dll bank.
            /// </summary>
            public string Chip { get { return NeedsConfirm ? "需确认" : "缺失"; } }
            public Color ChipColor { get { return NeedsConfirm ? Theme.Warn : Theme.Err; } }
        }

        public DllRepairPage(MainForm main)
        {
            _main = main;
            BackColor = Theme.Bg;
            Dock = DockStyle.Fill;
            BuildUI();
        }

        private void BuildUI()
        {
            // The item order fixes the indices used throughout: 0 is screenshot, 1 is name lookup,
            // 2 is scan.
            _tabs = new TabStrip { Dock = DockStyle.Top, Items = new[] { "截图识别", "按名查找", "扫描缺失" } };
            _tabs.SelectedIndexChanged += (s, e) => SwitchTab();

            _paneShot = MakePane();
            _paneName = MakePane();
            _paneScan = MakePane();
            BuildShot();
            BuildName();
            BuildScan();

            Controls.Add(_paneShot);
            Controls.Add(_paneName);
            Controls.Add(_paneScan);
            // WinForms docks controls starting from the last one added, so adding _tabs last lets
            // it take the top strip before the Fill panes share the remaining space.
            Controls.Add(_tabs);
            // Because every pane starts hidden, this first call is what shows the pane for the
            // strip's starting index.
            SwitchTab();
        }

        private static Panel MakePane()
        {
            // Panes are created invisible so that only SwitchTab decides which one shows.
            return new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(0, 0, 4, 0), Visible = false };
        }

        // ===================================================================== 用户主动切页截图
        /// <summary>
        /// 同步切到目标页并立即重绘，
        /// 避免出现上一页的半绘制状态。
        /// </summary>
        public void PrepForShot(int tab)
        {
            _tabs.SelectedIndex = tab;   // 内部会触发 SwitchTab
            // DoEvents processes the queued messages, including the visibility changes from
            // SwitchTab. Invalidate(true) then marks this panel and every child dirty, and Update
            // paints them synchronously, so the new pane is fully drawn when this method returns.
            Application.DoEvents();
            Invalidate(true);
            Update();
        }

        private void SwitchTab()
        {
            // Visibility is set for all three panes on every call, so an out-of-range index leaves
            // them all hidden.
            int i = _tabs.SelectedIndex;
            _paneShot.Visible = i == 0;
            _paneName.Visible = i == 1;
            _paneScan.Visible = i == 2;
            if (i == 1)
            {
                // The bank list is filled lazily. An empty list triggers a refill on each entry,
                // for example when the last search matched nothing.
                if (_bankList.Items.Count == 0) RefreshBank();
                // The fill button is recomputed on every entry to this tab, so a diagnosis run
                // elsewhere is reflected when the user comes back.
                UpdateGameFixButton();
            }
            if (i == 2 && !_scanDone) Scan();      // 切到扫描页时先扫一次
            // On the screenshot tab, focus goes to the drop zone, the same control HandlePaste
            // focuses before loading a pasted image.
            if (i == 0) _zone.Focus();
        }

        /// <summary>主窗体处理 Ctrl+V: 当前在「截图识别」时吃掉粘贴。返回 true 表示已处理。</summary>
        public bool HandlePaste()
        {
            // Pastes are claimed only on the screenshot tab. Any other tab gets false, and the
            // keystroke goes on to the focused control.
            if (_tabs.SelectedIndex != 0) return false;
            bool has = false;
            // Any exception while querying the clipboard counts as no image, so the paste is
            // passed through instead of raising an error.
            try { has = Clipboard.ContainsImage() || (Clipboard.ContainsFileDropList() && Clipboard.GetFileDropList().Count > 0); }
            catch { has = false; }
            if (!has) return false;            // 剪贴板里不是图片, 放行给界面
            _zone.Focus();
            // True is returned after PasteShot even if PasteShot then reports a failure in its own
            // message box, because the Ctrl+V has still been consumed here.
            PasteShot();
            return true;
        }

        // ===================================================================== 截图识别
        private void BuildShot()
        {
            var card = new CardPanel { Dock = DockStyle.Fill };
            var box = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card };

            _zone = new DropZone { BackColor = Theme.Card };
            _preview = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                Visible = false
            };
            _zoneTitle = new Label
            {
                Text = "把报错弹窗截图拖到这里",
                Font = Theme.Font(12f, FontStyle.Bold),
                ForeColor = Theme.Text,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent
            };
            _zoneHint = new Label
            {
                Text = "支持 png / jpg / bmp · 也可直接 Ctrl+V 粘贴",
                Font = Theme.Font(9f, FontStyle.Regular),
                ForeColor = Theme.Muted,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent
            };
            // The preview and the two labels share the zone. LoadShot shows the preview and hides
            // both labels, and nothing in this class switches them back.
            _zone.Controls.Add(_preview);
            _zone.Controls.Add(_zoneTitle);
            _zone.Controls.Add(_zoneHint);

            _pickBtn = new FlatButton { Text = "选择截图…", Width = 112, Height = 34 };
            _pickBtn.Click += (s, e) => PickShot();
            _runBtn = new FlatButton { Text = "识别这张截图", Primary = true, Width = 140, Height = 34, Enabled = false };
            _runBtn.Click += (s, e) => RunOcr();
            _shotNote = new Label
            {
                Text = "图片不会上传，全部在本机识别",
                Font = Theme.Font(8.5f, FontStyle.Regular),
                ForeColor = Theme.Muted,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent
            };

            box.Controls.Add(_zone);
            box.Controls.Add(_pickBtn);
            box.Controls.Add(_runBtn);
            box.Controls.Add(_shotNote);
            card.Controls.Add(box);
            _paneShot.Controls.Add(card);

            _zone.Resize += (s, e) => LayoutZone();
            // The zone is highlighted, and Copy is offered, only when the first dragged file has
            // an image extension.
            _zone.DragEnter += delegate(object s, DragEventArgs e)
            {
                string p = FirstImage(e);
                e.Effect = p != null ? DragDropEffects.Copy : DragDropEffects.None;
                _zone.Hot = p != null;
            };
            // The effect is recomputed on every move, but the highlight set in DragEnter is left
            // as is.
            _zone.DragOver += delegate(object s, DragEventArgs e) { e.Effect = FirstImage(e) != null ? DragDropEffects.Copy : DragDropEffects.None; };
            _zone.DragLeave += delegate(object s, EventArgs e) { _zone.Hot = false; };
            // The highlight is cleared first. A drop whose first file is not an image is ignored
            // without a message.
            _zone.DragDrop += delegate(object s, DragEventArgs e)
            {
                _zone.Hot = false;
                string p = FirstImage(e);
                if (p != null) LoadShot(p);
            };
            // Clipboard pastes raised by the zone take the same route as Ctrl+V handled by
            // HandlePaste.
            _zone.PasteRequested += delegate(object s, EventArgs e) { PasteShot(); };
            box.Resize += delegate(object s, EventArgs e) { LayoutShot(box); };
            // An initial layout pass gives the controls positions before the first Resize arrives.
            LayoutShot(box);
        }

        private void LayoutZone()
        {
            int w = _zone.ClientSize.Width, h = _zone.ClientSize.Height;
            // Worked example for a 620×240 zone: preview (16,12,588,216), title at y 88, hint at y
            // 122. The 10-pixel minimums keep the bounds positive in a tiny zone.
            _preview.Bounds = new Rectangle(16, 12, Math.Max(10, w - 32), Math.Max(10, h - 24));
            _zoneTitle.Bounds = new Rectangle(0, h / 2 - 32, w, 26);
            _zoneHint.Bounds = new Rectangle(0, h / 2 + 2, w, 22);
        }

        private void LayoutShot(Panel box)
        {
            const int GAP = 18;              // 虚线框 与 按钮/说明 之间
            int w = box.ClientSize.Width, h = box.ClientSize.Height;

            // Worked example for an 800×500 box: zw = min(620, max(300, 720)) = 620, and zh =
            // min(240, max(130, 300)) = 240. For a 300-wide box, zw starts at 300, but that
            // exceeds 300 − 40, so it becomes max(200, 260) = 260.
            int zw = Math.Min(620, Math.Max(300, w - 80));
            if (zw > w - 40) zw = Math.Max(200, w - 40);
            int zh = Math.Min(240, Math.Max(130, h - 200));

            // The block height is the zone, the gap, the 34-pixel button row and a 44-pixel band
            // for the note. In the 800×500 example this gives 336, so y0 = (500 − 336) / 2 = 82.
            int blockH = zh + GAP + 34 + 44;
            int y0 = Math.Max(12, (h - blockH) / 2);

            _zone.Bounds = new Rectangle((w - zw) / 2, y0, zw, zh);
            int by = _zone.Bottom + GAP;
            // The two buttons plus their 12-pixel gap are centred as one unit. At w = 800 that is
            // (800 − 264) / 2 = 268. The clamp to 1 keeps them on screen in a very narrow box.
            int x = (w - (_pickBtn.Width + 12 + _runBtn.Width)) / 2;
            if (x < 1) x = 1;
            _pickBtn.Location = new Point(x, by);
            _runBtn.Location = new Point(x + _pickBtn.Width + 12, by);
            _shotNote.Bounds = new Rectangle(0, by + 44, w, 22);
        }

        /// <summary>
        /// Only the first dropped file is considered, so a drop whose first file is not an image
        /// returns null even if later files are images. Any exception reading the drag data also
        /// returns null.
        /// </summary>
        private static string FirstImage(DragEventArgs e)
        {
            try
            {
                if (e == null || e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files == null || files.Length == 0) return null;
                if (!IsImage(files[0])) return null;
                return files[0];
            }
            catch { return null; }
        }

        private static bool IsImage(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // The extension is lower-cased first, so ".PNG" and ".Jpg" pass. The accepted set is
            // png, jpg, jpeg, bmp and gif.
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".gif";
        }

        private void PickShot()
        {
            using (var dlg = new OpenFileDialog())
            {
                // The filter lists the same five extensions that IsImage accepts.
                dlg.Filter = "截图|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
                dlg.Title = "选择报错弹窗截图";
                // Cancel leaves the current screenshot as it was.
                if (dlg.ShowDialog(this) == DialogResult.OK) LoadShot(dlg.FileName);
            }
        }

        // ---- 粘贴图片 / 存图到文件 ----
        private void PasteShot()
        {
            try
            {
                // When the clipboard holds both bitmap data and a file list, the bitmap wins.
                if (Clipboard.ContainsImage())
                {
                    System.Drawing.Image img = Clipboard.GetImage();
                    if (img == null) return;
                    // A pasted bitmap has no file, so it is written as a PNG into the temp folder,
                    // named with local time to the second. LoadShot copies its pixels, so this
                    // file is not held open afterwards.
                    string path = Path.Combine(Path.GetTempPath(), "gamefix-shot-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".png");
                    img.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                    img.Dispose();
                    LoadShot(path);
                    return;
                }
                // Only the first file of a copied file list is used. If it is not an image,
                // control falls through to the "no image" message.
                if (Clipboard.ContainsFileDropList())
                {
                    System.Collections.Specialized.StringCollection files = Clipboard.GetFileDropList();
                    if (files != null && files.Count > 0 && IsImage(files[0]))
                    {
                        LoadShot(files[0]);
                        return;
                    }
                }
                MessageBox.Show(this, "剪贴板里没有图片。\n\n先按 Win+Shift+S 截图，或把截图文件拖进虚线框。", "norletro", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "读取剪贴板失败：" + e.Message, "norletro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void LoadShot(string path)
        {
            // A missing file is reported, and the method returns before any state changes, so the
            // previously chosen screenshot stays selected.
            if (!File.Exists(path))
            {
                MessageBox.Show(this, "图片不存在：\n" + path, "norletro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // The new image is decoded first, so a file that fails to decode leaves the old
                // preview and path in place. The old image is detached before it is disposed, so
                // the PictureBox never paints a disposed image. Image.FromStream needs its stream
                // open for the image's lifetime, which is why the pixels go into a new Bitmap
                // before the stream closes.
                Image img;
                // 用 FileStream 打开再复制, 避免 GDI+ 把文件一直锁死
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                using (Image src = Image.FromStream(fs))
                    img = new Bitmap(src);
                Image old = _preview.Image;
                _preview.Image = img;
                if (old != null) old.Dispose();

                // The path, preview visibility and run button change only after the decode
                // succeeds, so _shotPath always names the image shown in the preview.
                _shotPath = path;
                _preview.Visible = true;
                _zoneTitle.Visible = false;
                _zoneHint.Visible = false;
                _runBtn.Enabled = true;
                _shotNote.Text = "已选择：" + Path.GetFileName(path) + " · 图片不会上传";
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "这张图片打不开：" + e.Message, "norletro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>打开 OCR 修复对话框, 识别当前截图里的 DLL 名。</summary>
        private void RunOcr()
        {
            // The file is checked again because it may have been removed since it was loaded, for
            // example a pasted temp file.
            if (string.IsNullOrEmpty(_shotPath) || !File.Exists(_shotPath))
            {
                MessageBox.Show(this, "请先选择或拖入一张报错截图。", "norletro", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // When OcrReader reports it is unavailable, its Reason is shown and the dialog is not
            // opened. The message points to the name tab as the manual route.
            if (!OcrReader.Available)
            {
                MessageBox.Show(this, "OCR 依赖缺失：" + OcrReader.Reason +
                    "\n\n请确认 RuntimeFiles\\OCR 文件夹存在；也可以改用「按名查找」手工修。",
                    "norletro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The dialog receives the main form and the image path. The using block disposes it
            // once ShowDialog returns.
            using (OcrRepairDialog dlg = new OcrRepairDialog(_main, _shotPath))
                dlg.ShowDialog(this);
        }

        // ===================================================================== 按名查找
        private void BuildName()
        {
            // The bank list sits in a fixed 298-pixel column. The right side with the install
            // controls and the plan table takes the rest.
            var left = new Panel { Dock = DockStyle.Left, Width = 298, BackColor = Theme.Bg, Padding = new Padding(0, 0, 10, 0) };
            var leftCard = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(12, 8, 8, 8) };
            var title = new Label
            {
                Dock = DockStyle.Top, Height = 26, Text = "修复库 · 按名称匹配",
                Font = Theme.Font(9f, FontStyle.Bold), ForeColor = Theme.Text, TextAlign = ContentAlignment.MiddleLeft
            };
            var searchBox = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Theme.Card };
            _search = new RoundTextBox { Dock = DockStyle.Fill, CornerColor = Theme.Card, Placeholder = "输入 DLL 名称，如 msvcr80.dll" };
            // Every keystroke re-filters the whole bank list.
            _search.TextChanged += delegate(object s, EventArgs e) { RefreshBank(); };
            searchBox.Controls.Add(_search);
            _detail = new Label
            {
                Dock = DockStyle.Bottom, Height = 22, Font = Theme.Font(8f, FontStyle.Regular), ForeColor = Theme.Muted,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // The right-hand text comes from BankItem.Is64, which is derived from the path and not
            // from the file itself.
            _bankList = new SimpleList
            {
                Dock = DockStyle.Fill, BackColor = Theme.Card, RowHeight = 30,
                TextOf = delegate(object o) { BankItem it = o as BankItem; return it == null ? "" : it.Name; },
                RightOf = delegate(object o) { BankItem it = o as BankItem; return it == null ? "" : (it.Is64 ? "64 位" : "32 位"); }
            };
            _bankList.SelectedIndexChanged += delegate(object s, EventArgs e) { OnBankSelected(); };
            // Ctrl+C in the list copies the selected name and marks the key handled.
            _bankList.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Control && e.KeyCode == Keys.C) { CopySelectedName(); e.Handled = true; }
            };
            _bankMenu = new ContextMenuStrip();
            _bankMenu.Renderer = new ToolStripProfessionalRenderer(new LightMenuColors());
            _bankMenu.ShowImageMargin = false;
            _bankMenu.Font = Theme.Font(9f, FontStyle.Regular);
            // Both menu entries act on the current selection and show a prompt when nothing is
            // selected.
            _bankMenu.Items.Add("复制完整 DLL 名称", null, delegate(object s, EventArgs e) { CopySelectedName(); });
            _bankMenu.Items.Add("复制离线包路径", null, delegate(object s, EventArgs e) { CopySelectedPath(); });
            _bankList.ContextMenuStrip = _bankMenu;
            leftCard.Controls.Add(_bankList);
            leftCard.Controls.Add(_detail);
            leftCard.Controls.Add(searchBox);
            leftCard.Controls.Add(title);
            left.Controls.Add(leftCard);

            var right = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(10, 0, 0, 0) };
            var opBar = new Panel { Dock = DockStyle.Top, Height = 130, BackColor = Theme.Bg };
            var dirLbl = new Label
            {
                Text = "装到哪个目录（留空则装系统目录）", Font = Theme.Font(8.5f, FontStyle.Regular), ForeColor = Theme.Muted,
                AutoSize = true, Location = new Point(2, 4)
            };
            opBar.Controls.Add(dirLbl);
            _gameDir = new RoundTextBox { Location = new Point(0, 26), Width = 380, Height = 34, CornerColor = Theme.Bg };
            opBar.Controls.Add(_gameDir);
            var browse = new FlatButton { Text = "浏览…", Width = 76, Height = 34, Location = new Point(388, 26) };
            // The chosen folder replaces the text box contents. Cancel leaves the box unchanged.
            browse.Click += delegate(object s, EventArgs e)
            {
                using (var dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "选择游戏所在目录";
                    if (dlg.ShowDialog() == DialogResult.OK) _gameDir.Text = dlg.SelectedPath;
                }
            };
            opBar.Controls.Add(browse);
            _copySysBtn = new FlatButton { Text = "安装到系统目录", Width = 140, Height = 34, Location = new Point(0, 68) };
            // The system button passes null, so CopyTo always picks the system folder that matches
            // the file's bitness.
            _copySysBtn.Click += delegate(object s, EventArgs e) { CopyTo(null); };
            opBar.Controls.Add(_copySysBtn);
            _copyGameBtn = new FlatButton { Text = "安装到游戏目录", Primary = true, Width = 140, Height = 34, Location = new Point(148, 68) };
            // The box text is passed untrimmed. An empty box also lands in the system branch of
            // CopyTo, as the label above says.
            _copyGameBtn.Click += delegate(object s, EventArgs e) { CopyTo(_gameDir.Text); };
            opBar.Controls.Add(_copyGameBtn);
            // Hidden until UpdateGameFixButton finds at least one missing entry in the last
            // diagnosis.
            _fixGameBtn = new FlatButton { Text = "补齐本游戏缺的 DLL", Width = 182, Height = 34, Location = new Point(296, 68), Visible = false };
            _fixGameBtn.Click += delegate(object s, EventArgs e) { FixAllMissing(); };
            opBar.Controls.Add(_fixGameBtn);
            // Worked example at width 600: the box becomes 600 − 92 = 508 wide, and browse moves
            // to 516. Below 312 pixels the 220 minimum takes over and browse overflows to the
            // right.
            opBar.Resize += delegate(object s, EventArgs e)
            {
                int w = opBar.ClientSize.Width;
                _gameDir.Width = Math.Max(220, w - (76 + 16));
                browse.Left = _gameDir.Right + 8;
            };

            var planTitle = new Label
            {
                Dock = DockStyle.Top, Height = 26, Text = "修复清单",
                Font = Theme.Font(9f, FontStyle.Bold), ForeColor = Theme.Text, TextAlign = ContentAlignment.MiddleLeft
            };
            _plan = new DarkListView { Dock = DockStyle.Fill };
            // The three columns are name, status and source path. OnBankSelected and FixAllMissing
            // fill them in that order.
            _plan.AddColumn("DLL", 220); _plan.AddColumn("状态", 130); _plan.AddColumn("源文件", 400);
            right.Controls.Add(_plan);
            right.Controls.Add(planTitle);
            right.Controls.Add(opBar);

            Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(0, 8, 0, 0) };
            body.Controls.Add(right);
            // Docking starts from the last control added, so the left column claims its width
            // before the Fill panel takes the remainder.
            body.Controls.Add(left);
            _paneName.Controls.Add(body);
        }

        /// <summary>已有诊断过的游戏且缺 DLL 时:
        /// 把补齐按钮显示出来并告诉用户一共缺几个。</summary>
        private void UpdateGameFixButton()
        {
            ImportInfo info = _main.GameContext;
            // A missing context or a null Missing list both count as zero. For example, three
            // missing entries give the text "补齐本游戏缺的 3 个".
            int n = (info == null || info.Missing == null) ? 0 : info.Missing.Count;
            _fixGameBtn.Visible = n > 0;
            if (n > 0) _fixGameBtn.Text = "补齐本游戏缺的 " + n + " 个";
        }

        /// <summary>
        /// 列出修复库里的 DLL, 按名称过滤;
        /// 匹配超过 600 条时不再继续添加。
        /// </summary>
        private void RefreshBank()
        {
            // The query is trimmed, so a space-only search lists everything.
            string q = (_search.Text ?? "").Trim();
            List<object> rows = new List<object>();
            int shown = 0;
            if (_main.Manifest != null && _main.Manifest.dll_banks != null)
            {
                foreach (DllBank b in _main.Manifest.dll_banks)
                {
                    if (b.files == null) continue;
                    foreach (FileEntry f in b.files)
                    {
                        string name = Path.GetFileName(f.path);
                        // An empty query matches every file. Otherwise the test is a
                        // case-insensitive substring match on the file name, so "MSVCR" finds
                        // msvcr80.dll.
                        if (q.Length > 0 && name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        rows.Add(new BankItem(name, f.path));
                        shown++;
                        if (shown > 600) break;      // 防止搜得太宽一次塞几千条
                    }
                    // The same test ends the outer bank loop. Because shown is compared after it
                    // is incremented, the list stops at 601 rows, and the match count shown below
                    // is that capped number.
                    if (shown > 600) break;
                }
            }
            _bankList.SetItems(rows);
            // The library total is Manifest.stats.dll_files and is not counted from the banks. It
            // is 0 when the manifest or its stats are missing.
            _detail.Text = string.Format("修复库共 {0} 个文件, 当前匹配 {1} 个",
                _main.Manifest != null && _main.Manifest.stats != null ? _main.Manifest.stats.dll_files : 0, shown);
        }

        private void OnBankSelected()
        {
            BankItem it = _bankList.SelectedItem as BankItem;
            if (it == null) return;
            // ResolveBankFile turns the manifest path into a file on disk, or returns null. The
            // row turns green only when a path comes back and that file also exists.
            string src = DllRepair.ResolveBankFile(it.Path);
            _plan.ClearRows();
            bool ok = src != null && File.Exists(src);
            DarkListView.Row r = _plan.AddRow(new string[] { it.Name, ok ? "修复库可用" : "文件缺失", src ?? "—" });
            r.RowColor = ok ? Theme.Ok : Theme.Err;
            r.BulletColor = ok ? Theme.Ok : Theme.Err;
        }

        private void CopyTo(string dir)
        {
            BankItem it = _bankList.SelectedItem as BankItem;
            if (it == null)
            {
                MessageBox.Show(this, "请先在左侧修复库中选择一个 DLL。", "norletro",
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // Resolving again here, instead of reusing OnBankSelected's result, covers installs
            // made without a fresh selection event.
            string src = DllRepair.ResolveBankFile(it.Path);
            if (src == null)
            {
                MessageBox.Show(this, "离线包中没有该 DLL, 或释放失败。", "DLL 修复", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string targetDir;
            // A null argument from the system button and an empty box from the game button both
            // land here. A box holding only spaces is not empty, so it goes to the else branch and
            // fails Directory.Exists.
            if (string.IsNullOrEmpty(dir))
            {
                // x64 DLL 只能进 System32 (64 位); x86 DLL 进 SysWow64。
                if (it.Is64 && !Compat.Is64BitOS)
                {
                    MessageBox.Show(this, "这个 DLL 是 64 位版本, 当前系统是 32 位, 不能安装。\n\n请在左侧选择 x86 版本的同名 DLL, 或安装到 32 位游戏目录。",
                        "norletro - 系统不兼容", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // 64-bit files target Detector.System32Dir, and 32-bit files target SysWow64Dir.
                // For example, a 32-bit bank file on a 64-bit OS goes to SysWow64Dir.
                targetDir = it.Is64 ? Detector.System32Dir : Detector.SysWow64Dir;
                // When the chosen Detector folder is null, either bitness falls back to System32
                // under OsInfo.WindowsDir.
                if (targetDir == null) targetDir = Path.Combine(OsInfo.WindowsDir, "System32");
            }
            else
            {
                // 文件安装必须在用户提供的游戏目录里; 目录缺失时明确拒绝。
                if (!Directory.Exists(dir))
                {
                    MessageBox.Show(this, "目标目录不存在:\n" + dir, "norletro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                targetDir = dir;
            }
            // The target keeps the bank file's own name, so an existing file of that name is
            // overwritten after the backup.
            string target = Path.Combine(targetDir, it.Name);
            try
            {
                // BackUp runs inside the try, so an error there is reported by the same handlers
                // and stops the copy.
                DllRepair.BackUp(target);            // 覆盖前备份
                File.Copy(src, target, true);
                AppLog.Ok("已安装 " + it.Name + " -> " + target);
                MessageBox.Show(this, "安装成功:\n" + target, "norletro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (UnauthorizedAccessException)
            {
                // UnauthorizedAccessException does not derive from IOException, so the two
                // specific handlers do not overlap. Each gives its own advice, and the last
                // handler takes anything else, such as an invalid path.
                AppLog.Error("安装 " + it.Name + " 失败: 没有写入权限");
                MessageBox.Show(this, "没有写入权限, 无法复制到:\n" + target +
                    "\n\n请关闭软件, 右键「norletro.exe」→「以管理员身份运行」, 再试一次。",
                    "norletro - 权限不足", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            catch (IOException ex)
            {
                AppLog.Error("安装失败: " + ex.Message);
                MessageBox.Show(this, "写入失败, 文件可能正被游戏或系统占用:\n" + ex.Message +
                    "\n\n请先关闭游戏, 或重启电脑后再试。",
                    "norletro - 写入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            catch (Exception ex)
            {
                AppLog.Error("安装失败: " + ex.Message);
                MessageBox.Show(this, "安装失败:\n" + ex.Message, "norletro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 「本游戏缺的 DLL」一键补齐: 沿用已经跑过的诊断结果 (ImportInfo.Missing),
        /// 不重新扫; 写入目录取文本框里的游戏目录, 为空则用 exe 所在目录。
        /// 结果逐项写进 _plan 表格, 并把成功/失败/修复库里没有 三类写进日志。
        /// </summary>
        private void FixAllMissing()
        {
            ImportInfo info = _main.GameContext;
            if (info == null)
            {
                MessageBox.Show(this, "请先到「游戏诊断」选择游戏 exe 并点「开始诊断」。\n\n诊断后这里才能一键补齐它真正缺的 DLL。",
                    "norletro - DLL 一键修复", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (info.Missing == null || info.Missing.Count == 0)
            {
                MessageBox.Show(this, "诊断结果显示: 这个游戏依赖的 DLL 本机都能找到, 不需要补 DLL。" +
                    "\n\n如果游戏还是打不开, 请到「游戏诊断」看下半部分的运行库, 或换位数不对的 DLL 版本再试。",
                    "norletro - DLL 一键修复", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The text box takes priority over the diagnosed exe folder. For example, an empty box
            // with ExePath D:\Game\run.exe gives D:\Game.
            string dir = (_gameDir.Text ?? "").Trim();
            if (dir.Length == 0 && !string.IsNullOrEmpty(info.ExePath)) dir = Path.GetDirectoryName(info.ExePath);
            // When both the box and ExePath are empty, dir stays empty, and the message shows
            // without a folder.
            if (dir.Length == 0 || !Directory.Exists(dir))
            {
                MessageBox.Show(this, "目标游戏目录不存在, 请先在上方填写正确目录。\n" + dir, "norletro - DLL 一键修复",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Plan turns the stored diagnosis into actions for this folder. Nothing is rescanned,
            // so the result reflects the machine at diagnosis time.
            List<DllRepair.RepairAction> plan = DllRepair.Plan(info, dir);
            // BeginUpdate and EndUpdate bracket the loop so the table redraws once rather than
            // after every row.
            _plan.BeginUpdate();
            _plan.ClearRows();
            int okCount = 0;
            List<string> unresolved = new List<string>();     // 修复库里没有源文件
            List<string> failed = new List<string>();         // 拷贝过程中出错
            foreach (DllRepair.RepairAction a in plan)
            {
                // An action with no Source has no bank file. It is listed in amber and counted as
                // unresolved, but nothing is written for it.
                if (a.Source == null)
                {
                    unresolved.Add(a.Dll);
                    DarkListView.Row row = _plan.AddRow(new string[] { a.Dll, "修复库无此文件", "—" });
                    row.RowColor = Theme.Warn;
                    row.BulletColor = Theme.Warn;
                    continue;
                }
                // Apply reports success as a bool. A false result is shown in red and counted as a
                // write failure, and the loop goes on with the next action.
                bool ok = DllRepair.Apply(a);
                if (ok) okCount++; else failed.Add(a.Dll);
                DarkListView.Row r = _plan.AddRow(new string[] { a.Dll, ok ? "已补齐" : "写入失败", a.Source });
                r.RowColor = ok ? Theme.Ok : Theme.Err;
                r.BulletColor = ok ? Theme.Ok : Theme.Err;
            }
            // The log line records all three counts and the target folder, even when every count
            // is zero.
            _plan.EndUpdate();  AppLog.Ok(string.Format("DLL 一键修复: 成功 {0} 个, 修复库缺 {1} 个, 写入失败 {2} 个, 目标 {3}",
                okCount, unresolved.Count, failed.Count, dir));

            // Worked example: 2 copied, 1 unresolved and 0 failed give the success line plus a
            // "需到网上下载" section naming that one DLL, shown with the information icon.
            string msg = "已补齐 " + okCount + " 个 DLL 到:\n" + dir;
            if (unresolved.Count > 0) msg += "\n\n修复库里没有(需到网上下载):\n· " + Join(unresolved, 6);
            if (failed.Count > 0)    msg += "\n\n写入失败(可能被占用或没有权限):\n· " + Join(failed, 6);
            // Reached only when Plan returned no actions at all.
            if (okCount == 0 && unresolved.Count == 0 && failed.Count == 0) msg += "\n\n没有任何需要修复的 DLL。";
            // The warning icon appears only for write failures. Unresolved files alone still get
            // the information icon.
            MessageBox.Show(this, msg, "norletro - DLL 一键修复", MessageBoxButtons.OK,
                failed.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        private static string Join(List<string> items, int max)
        {
            // A null or empty list yields a dash, so callers can append the result
            // unconditionally.
            if (items == null || items.Count == 0) return "—";
            // Worked example: eight names with max 6 give the first six joined by ", " and then "
            // 等 8 个". With six or fewer names, no suffix is added.
            string s = string.Join(", ", items.GetRange(0, Math.Min(max, items.Count)).ToArray());
            if (items.Count > max) s += " 等 " + items.Count + " 个";
            return s;
        }

        private void CopySelectedName()
        {
            // Name and path copying share the same no-selection prompt.
            BankItem it = _bankList.SelectedItem as BankItem;
            if (it == null)
            {
                MessageBox.Show(this, "请先在左侧选中一个 DLL。", "norletro", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            CopyText(it.Name, "DLL 名称已复制: " + it.Name);
        }

        private void CopySelectedPath()
        {
            BankItem it = _bankList.SelectedItem as BankItem;
            if (it == null)
            {
                MessageBox.Show(this, "请先在左侧选中一个 DLL。", "norletro", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            CopyText(it.Path, "路径已复制: " + it.Path);
        }

        private static void CopyText(string text, string tip)
        {
            try
            {
                // Clipboard.SetText rejects null or empty text and can fail while another process
                // holds the clipboard. Either case lands in the catch. On success only a log line
                // is written.
                Clipboard.SetText(text);
                AppLog.Ok(tip);
            }
            catch (Exception e)
            {
                // The method is static, so the message box has no owner window.
                MessageBox.Show("复制失败:\n" + e.Message, "norletro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ===================================================================== 扫描缺失
        private void BuildScan()
        {
            var head = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Theme.Bg };
            _scanSummary = new Label
            {
                Location = new Point(2, 10), AutoSize = true, Font = Theme.Font(9f, FontStyle.Regular),
                ForeColor = Theme.TextDim, Text = "点「重新扫描」列出本机缺的库文件",
                BackColor = Color.Transparent
            };
            // The starting Left values of this button and the rescan button are only placeholders.
            // The head's Resize handler places both against the right edge.
            _scanAll = new FlatButton { Text = "全选", Ghost = true, Width = 64, Height = 28, Location = new Point(10, 4) };
            _scanAll.Click += delegate(object s, EventArgs e) { ToggleAll(); };
            var rescan = new FlatButton { Text = "重新扫描", Width = 88, Height = 28, Location = new Point(20, 4) };
            rescan.Click += delegate(object s, EventArgs e) { Scan(); };
            head.Controls.Add(_scanSummary);
            head.Controls.Add(_scanAll);
            head.Controls.Add(rescan);
            head.Resize += delegate(object s, EventArgs e)
            {
                // Worked example at width 700: rescan goes to 700 − 88 − 2 = 610, and select-all
                // sits 8 pixels to its left at 538. Rescan never moves left of 120.
                rescan.Left = Math.Max(120, head.ClientSize.Width - rescan.Width - 2);
                _scanAll.Left = rescan.Left - _scanAll.Width - 8;
            };

            var foot = new Panel { Dock = DockStyle.Bottom, Height = 94, BackColor = Theme.Bg };
            var tgtLbl = new Label
            {
                Text = "装到", Font = Theme.Font(8.5f, FontStyle.Regular), ForeColor = Theme.Muted,
                AutoSize = true, Location = new Point(2, 12), BackColor = Color.Transparent
            };
            foot.Controls.Add(tgtLbl);
            // Index 0 means the system folder and 1 means the game folder. Both this control and
            // the folder box re-run UpdateScanTarget.
            _scanTarget = new Segmented { Items = new[] { "系统目录", "游戏目录" }, Location = new Point(40, 4), Width = 196, Height = 32 };
            _scanTarget.SelectedIndexChanged += delegate(object s, EventArgs e) { UpdateScanTarget(); };
            foot.Controls.Add(_scanTarget);
            _scanGameDir = new RoundTextBox { Location = new Point(248, 4), Height = 32, CornerColor = Theme.Bg };
            _scanGameDir.TextChanged += delegate(object s, EventArgs e) { UpdateScanTarget(); };
            foot.Controls.Add(_scanGameDir);
            _scanBrowse = new FlatButton { Text = "浏览…", Width = 72, Height = 32, Location = new Point(330, 4) };
            _scanBrowse.Click += delegate(object s, EventArgs e)
            {
                using (var dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "选择游戏所在目录（DLL 只复制到这里）";
                    if (dlg.ShowDialog() == DialogResult.OK) _scanGameDir.Text = dlg.SelectedPath;
                }
            };
            foot.Controls.Add(_scanBrowse);
            // The button starts disabled with a count of zero. UpdateScanFoot keeps its text and
            // enabled state in step with the checked items.
            _scanFix = new FlatButton { Text = "修复选中的 0 项", Primary = true, Width = 168, Height = 34, Location = new Point(2, 50), Enabled = false };
            _scanFix.Click += delegate(object s, EventArgs e) { FixScan(); };
            foot.Controls.Add(_scanFix);
            _scanNote = new Label
            {
                Location = new Point(180, 58), AutoSize = true, Font = Theme.Font(8f, FontStyle.Regular),
                ForeColor = Theme.Muted, BackColor = Color.Transparent
            };
            foot.Controls.Add(_scanNote);
            foot.Resize += delegate(object s, EventArgs e)
            {
                int w = foot.ClientSize.Width;
                // Worked example at width 700: the box becomes 700 − 332 = 368 wide, ending at
                // 616, so browse moves to 624. The box never shrinks below 120.
                _scanGameDir.Width = Math.Max(120, w - (248 + 72 + 12));
                _scanBrowse.Left = _scanGameDir.Right + 8;
            };

            var card = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(6, 4, 6, 4) };
            // Every row is read through these delegates. Check changes are routed to
            // SetScanChecked, where the system-component prompt runs, rather than being written to
            // the item directly.
            _scanList = new CheckList
            {
                Dock = DockStyle.Fill, RowHeight = 34,
                TextOf = delegate(object o) { DllItem d = o as DllItem; return d == null ? "" : d.Name; },
                MetaOf = delegate(object o) { DllItem d = o as DllItem; return d == null ? "" : d.Bank; },
                ChipOf = delegate(object o) { DllItem d = o as DllItem; return d == null ? "" : d.Chip; },
                ChipColorOf = delegate(object o) { DllItem d = o as DllItem; return d == null ? Theme.Err : d.ChipColor; },
                CheckedOf = delegate(object o) { DllItem d = o as DllItem; return d != null && d.Checked; },
                SetChecked = delegate(object o, bool on) { SetScanChecked(o as DllItem, on); }
            };
            card.Controls.Add(_scanList);
            _paneScan.Controls.Add(card);
            _paneScan.Controls.Add(foot);
            // Added last, head docks to the top first. Foot then takes the bottom, and the card
            // fills what is left.
            _paneScan.Controls.Add(head);

            // Sets the folder controls' visibility and the note text for whatever index the
            // segmented control starts with.
            UpdateScanTarget();
        }

        private void UpdateScanTarget()
        {
            // In system mode the game-folder box and browse button are hidden, and the note
            // mentions administrator rights and automatic backup.
            bool sys = _scanTarget.SelectedIndex == 0;
            _scanGameDir.Visible = !sys;
            _scanBrowse.Visible = !sys;
            _scanNote.Text = sys
                ? "写入 Windows 目录，需要管理员权限；覆盖前自动备份"
                : "只投到游戏目录，不动系统文件";
            UpdateScanFoot();
        }

        /// <summary>勾选一条目标; 标记「需确认」的项必须用户点头才能勾上。</summary>
        private void SetScanChecked(DllItem d, bool on)
        {
            if (d == null) return;
            // Only checking a NeedsConfirm item prompts. Unchecking never does, and any answer
            // other than Yes leaves the flag unchanged.
            if (on && d.NeedsConfirm)
            {
                DialogResult r = MessageBox.Show(this, d.Name + " 是 Windows 系统组件。\n\n投放到系统目录可能影响其它程序；投到游戏目录更安全。\n确定要把它加入本次修复吗？",
                    "norletro - 系统组件确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes) return;
            }
            d.Checked = on;
            UpdateScanFoot();
        }

        private void UpdateScanFoot()
        {
            int n = 0;
            // The label and enabled state come straight from the Checked flags. For example, four
            // checked items give "修复选中的 4 项" and an enabled button, while zero disables it.
            foreach (DllItem d in _scanItems) if (d.Checked) n++;
            _scanFix.Text = "修复选中的 " + n + " 项";
            _scanFix.Enabled = n > 0;
        }

        private void ToggleAll()
        {
            // 系统组件不参与「全选」的自动勾选, 避免误投到系统目录。
            bool anyOff = false;
            // anyOff looks only at items that need no confirmation. For example, with three such
            // items of which two are checked, anyOff is true.
            foreach (DllItem d in _scanItems) if (!d.NeedsConfirm && !d.Checked) { anyOff = true; break; }
            // Continuing the example, all three become checked. When all were already checked, all
            // become unchecked. NeedsConfirm items keep whatever state the user gave them.
            foreach (DllItem d in _scanItems) if (!d.NeedsConfirm) d.Checked = anyOff;
            // The label offers the opposite of what was just done. With no plain items at all,
            // anyOff stays false, and the label reads "全选".
            _scanAll.Text = anyOff ? "全不选" : "全选";
            _scanList.Invalidate();
            UpdateScanFoot();
        }

        /// <summary>
        /// 扫描所有已知库文件, 只保留「系统里没有」的。
        /// 按 文件名 + 位数 去重: 同名的 x86 和 x64 版本各算一项。
        /// </summary>
        private void Scan()
        {
            // Each scan rebuilds the list from scratch, so earlier check choices are lost.
            _scanItems.Clear();
            string sys32 = Detector.System32Dir;
            string syswow = Detector.SysWow64Dir;
            int total = 0;
            // Keys are lower-cased below, so the case-insensitive comparer only adds safety. The
            // set spans all banks, so a name and bitness already taken from an earlier bank are
            // skipped in later ones.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_main.Manifest != null && _main.Manifest.dll_banks != null)
            {
                foreach (DllBank bank in _main.Manifest.dll_banks)
                {
                    if (bank.files == null) continue;
                    // Only the bank with id ucrt-dll produces items that need confirmation and
                    // start unchecked.
                    bool isUcrt = string.Equals(bank.id, "ucrt-dll", StringComparison.OrdinalIgnoreCase);
                    string bankShort = BankShort(bank);
                    foreach (FileEntry file in bank.files)
                    {
                        string name = Path.GetFileName(file.path);
                        if (string.IsNullOrEmpty(name)) continue;
                        // On OsInfo.IsWin8OrLater, files whose names start with api-ms-win- are
                        // skipped before they are counted.
                        if (OsInfo.IsWin8OrLater && name.StartsWith("api-ms-win-", StringComparison.OrdinalIgnoreCase)) continue;
                        // Bitness is taken from a /x64/ path segment after backslashes are turned
                        // into slashes. For example, bank\x64\a.dll is 64-bit and bank\x86\a.dll
                        // is 32-bit.
                        bool is64 = file.path.Replace('\\', '/').IndexOf("/x64/", StringComparison.OrdinalIgnoreCase) >= 0;
                        // A 32-bit system has no folder for 64-bit DLLs, so they are not offered;
                        // the x86 copy of the same name would otherwise be overwritten in System32.
                        if (is64 && syswow == null) continue;
                        // Worked example: A.DLL in an x86 folder gives the key "a.dll|32", so the
                        // x64 copy, "a.dll|64", is still a separate item.
                        string key = name.ToLowerInvariant() + "|" + (is64 ? "64" : "32");
                        if (!seen.Add(key)) continue;            // 同名同位数只算一次
                        total++;

                        // x64 查 System32, x86 查 SysWOW64(没有则查 System32)
                        string checkDir = is64 ? sys32 : (syswow ?? sys32);
                        bool present;
                        // Path.Combine throws when checkDir is null or the name holds invalid
                        // path characters. Such an entry is skipped without notice, yet it is
                        // still counted in total.
                        try { present = File.Exists(Path.Combine(checkDir, name)); }
                        catch { continue; }
                        if (present) continue;

                        // Only files absent from the checked folder reach this point. Items from
                        // the ucrt-dll bank start unchecked and need confirmation; all others
                        // start checked.
                        _scanItems.Add(new DllItem
                        {
                            Name = name, Bank = bankShort, RelPath = file.path, Is64 = is64,
                            NeedsConfirm = isUcrt, Checked = !isUcrt
                        });
                    }
                }
            }
            _scanList.SetItems(_scanItems);
            _scanDone = true;
            // total counts every unique name and bitness examined, including files that were
            // present.
            if (_scanItems.Count == 0)
            {
                _scanSummary.Text = string.Format("扫描了 {0} 个库文件，系统里都有，没有需要补的", total);
                _scanAll.Text = "全选";
            }
            else
            {
                // Items needing confirmation count as system components. The VC2003 and GFWL
                // labels come from BankShort, and every other bank is counted under DirectX. For
                // example, one UCRT item, two GFWL items and three DirectX items give "缺 6 个 …
                // DirectX 3 · VC2003 0 · GFWL 2 · … 1 项".
                int dx = 0, vc = 0, gf = 0, other = 0;
                foreach (DllItem d in _scanItems)
                {
                    if (d.NeedsConfirm) other++;
                    else if (d.Bank == "VC2003") vc++;
                    else if (d.Bank == "GFWL") gf++;
                    else dx++;
                }
                _scanSummary.Text = string.Format("系统里缺 {0} 个：DirectX {1} · VC2003 {2} · GFWL {3} · 另有系统组件 {4} 项需确认",
                    _scanItems.Count, dx, vc, gf, other);
                // The label reads "全不选" because plain items start checked, matching what ToggleAll
                // would do next.
                _scanAll.Text = "全不选";
            }
            UpdateScanFoot();
        }

        private void FixScan()
        {
            // A snapshot of the checked items is taken, so the loop below is unaffected by the
            // list being rebuilt afterwards.
            List<DllItem> picked = _scanItems.FindAll(delegate(DllItem d) { return d.Checked; });
            if (picked.Count == 0)
            {
                MessageBox.Show(this, "先在列表里勾选要修的项。\n\n系统组件默认不勾，需要单独确认后再勾。",
                    "norletro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            bool toSys = _scanTarget.SelectedIndex == 0;
            string gameDir = (_scanGameDir.Text ?? "").Trim();
            // Game mode needs an existing folder. System mode ignores the box entirely.
            if (!toSys && (gameDir.Length == 0 || !Directory.Exists(gameDir)))
            {
                MessageBox.Show(this, "请先选择一个存在的游戏目录。", "norletro",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string warn = toSys
                ? string.Format("将把 {0} 个 DLL 写入 Windows 目录（System32 / SysWOW64）。\n\n· 覆盖前会自动备份原文件\n· 写入系统目录需要管理员权限，失败时请以管理员身份重开软件\n\n继续吗？", picked.Count)
                : string.Format("将把 {0} 个 DLL 复制到：\n{1}\n\n只动这个目录，不碰系统文件。继续吗？", picked.Count, gameDir);
            // Any answer other than Yes cancels before any file is written.
            if (MessageBox.Show(this, warn, "norletro - 修复确认",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            string sys32 = Detector.System32Dir;
            string syswow = Detector.SysWow64Dir;
            int okCount = 0, failCount = 0, missRepoCount = 0, backupCount = 0;
            List<string> failed = new List<string>();
            List<string> missing = new List<string>();
            // The finally block restores the cursor even if an exception escapes the loop.
            Cursor = Cursors.WaitCursor;
            try
            {
                foreach (DllItem d in picked)
                {
                    // 从修复库解析源文件
                    string src = DllRepair.ResolveBankFile(d.RelPath);
                    // A file the bank cannot resolve is counted separately from write failures and
                    // is never attempted.
                    if (src == null) { missRepoCount++; missing.Add(d.Name); continue; }
                    // The destination follows the same rule Scan used to check for presence. For
                    // example, a 32-bit item on a 64-bit OS goes to SysWOW64 in system mode, while
                    // game mode sends every item to the chosen folder.
                    string destDir = toSys ? (d.Is64 ? sys32 : (syswow ?? sys32)) : gameDir;
                    string dest = Path.Combine(destDir, d.Name);
                    try
                    {
                        // A backup is attempted only when the destination exists, and it is
                        // counted only when BackUp returns true.
                        if (File.Exists(dest))
                            if (DllRepair.BackUp(dest)) backupCount++;
                        // The third argument allows overwriting, so an existing file is replaced
                        // once the backup step has run.
                        File.Copy(src, dest, true);
                        okCount++;
                        AppLog.Ok("扫描缺失修复: " + d.Name + " -> " + dest);
                    }
                    catch (Exception ex)      // 权限/占用等异常只记一项失败, 不中断整批
                    {
                        failCount++;
                        failed.Add(d.Name);
                        AppLog.Error("扫描缺失修复失败 " + d.Name + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            // Worked example: 3 copied, 1 backed up and 0 failed give "已修复 3 个 DLL。" plus the
            // backup line, with the information icon.
            string msg = string.Format("已修复 {0} 个 DLL。", okCount);
            if (backupCount > 0) msg += "\n覆盖了 " + backupCount + " 个原有文件，已备份为同名 .bak-时间戳。";
            if (missRepoCount > 0) msg += "\n\n离线包里没有 " + missRepoCount + " 个：" + Join(missing, 5);
            if (failCount > 0) msg += "\n\n写入失败 " + failCount + " 个：" + Join(failed, 5) + "\n（系统目录需要管理员权限，或被占用）";
            MessageBox.Show(this, msg, "norletro - 修复结果", MessageBoxButtons.OK,
                failCount > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            // Rescanning rebuilds the list from the system folders only, so files copied into a
            // game folder are listed again and checked again by default.
            Scan();
        }

        private static string BankShort(DllBank b)
        {
            string id = b.id ?? "";
            switch (id)
            {
                case "dx-dlls":     return "DirectX";
                case "gfwl-xlive":  return "GFWL";
                case "vc2003-dll":  return "VC2003";
                case "ucrt-dll":    return "UCRT";
                // Known ids map to short labels. Any other bank uses its name, then its id, and is
                // empty when both are missing.
                default:            return string.IsNullOrEmpty(b.name) ? id : b.name;
            }
        }

        // ===================================================================== 行数据
        private sealed class BankItem
        {
            /// <summary>
            /// The fields are readonly and set once in the constructor, so a row never changes
            /// after the list is built.
            /// </summary>
            public readonly string Name;
            public readonly string Path;
            public readonly bool Is64;
            public BankItem(string name, string path)
            {
                Name = name; Path = path;
                // Bitness comes from a /x64/ path segment after backslashes become slashes. For
                // example, bank\x64\a.dll gives true, and a null path gives false.
                Is64 = path != null && path.Replace('\\', '/').IndexOf("/x64/", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            /// <summary>
            /// ToString shows the name followed by a bitness label, the same label the list puts in
            /// its right-hand column.
            /// </summary>
            public override string ToString() { return Name + "      " + (Is64 ? "64 位" : "32 位"); }
        }
    }
}
