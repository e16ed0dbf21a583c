/*
 * Console self-check entry points for the tool. DiagVerify can scan a folder for game executables,
 * run OCR on an image against the manifest's file names, or diagnose one executable's imports
 * against the runtime-library manifest. Each of these returns an integer status, where 0 means
 * success and the other values name the step that stopped. PeVerify reads the import tables of the
 * given files and counts those that have none. SampleGame copies the running assembly to a sample
 * executable, and ScreenShot drives MainForm and three dialogs through fixed states, saving a PNG
 * of each from the screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using GameFix.Core;
using GameFix.UI;

namespace GameFix.Test
{
    internal static class DiagVerify
    {
        /// <summary>
        /// Returns 2 when the folder is empty or does not exist, 1 when GameScanner finds no
        /// candidate, and 0 otherwise.
        /// </summary>
        public static int Scan(string folder)
        {
            if (String.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                Console.WriteLine("目录不存在: " + folder);
                return 2;
            }
            List<ExeCandidate> cands = GameScanner.Find(folder);
            // A same-program pick is looked for only when the candidate list is not confident;
            // otherwise tie stays null and no auto-pick note is appended to the summary line.
            ExeCandidate tie = GameScanner.IsConfident(cands) ? null : GameScanner.PickSameProgram(cands);
            Console.WriteLine("候选 " + cands.Count + " 个, 置信=" + GameScanner.IsConfident(cands)
                + (tie == null ? "" : ", 同名多位数→自动选 " + tie.RelPath));
            int i = 0;
            foreach (ExeCandidate c in cands)
            {
                // The first listed candidate gets the recommended mark. The score is right-aligned
                // in 5 columns, so a score of 87 prints as three spaces followed by 87.
                Console.WriteLine(String.Format("  {0,5}  {1,-8} {2}", c.Score, i == 0 ? "★推荐" : "", c.RelPath));
                if (!String.IsNullOrEmpty(c.Note)) Console.WriteLine("             " + c.Note);
                i++;
                // Output stops after 12 candidates, but the return code still reflects the full
                // list.
                if (i >= 12) break;
            }
            return cands.Count > 0 ? 0 : 1;
        }

        /// <summary>
        /// Status codes: 2 if the image is missing, 3 if the OCR engine is unavailable, 4 for any
        /// exception during recognition or extraction, 1 for no hits, 0 for at least one hit.
        /// </summary>
        public static int Ocr(string image)
        {
            if (!File.Exists(image)) { Console.WriteLine("图片不存在: " + image); return 2; }
            if (!OcrReader.Available)
            {
                Console.WriteLine("OCR 不可用: " + OcrReader.Reason);
                return 3;
            }
            try
            {
                string raw = OcrReader.Recognize(image);
                Manifest m = Manifest.Load(AppPaths.ManifestPath);
                // A manifest that cannot be loaded does not stop the run; Extract then gets an
                // empty list of known names.
                List<string> names = m != null ? m.FileNames() : new List<string>();
                Console.WriteLine("=== OCR 原文 ===");
                Console.WriteLine(raw);
                Console.WriteLine("=== 提取结果 ===");
                List<OcrHit> hits = OcrReader.Extract(raw, names);
                foreach (OcrHit h in hits)
                    Console.WriteLine(String.Format("  {0,-28} -> {1,-28} {2}{3}",
                        h.Raw, h.Name, h.InLibrary ? "库内有" : "库里没有", h.Corrected ? " [已纠正]" : ""));
                return hits.Count > 0 ? 0 : 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("OCR 失败: " + ex);
                return 4;
            }
        }

        /// <summary>对游戏 exe 跑完整诊断，输出导入表 + 与清单对照（静默自检用）。</summary>
        public static int Diag(string target)
        {
            // target may be a file or a folder; a folder is first reduced to a single executable
            // path.
            string exe = target;
            if (Directory.Exists(target))
            {
                List<ExeCandidate> cands = GameScanner.Find(target);
                if (cands.Count == 0) { Console.WriteLine("这个文件夹里没有可用的 exe"); return 1; }
                // 32/64 位双版本场景：按本机位数二次挑
                ExeCandidate pick = cands[0];
                string tieNote = "";
                if (!GameScanner.IsConfident(cands))
                {
                    ExeCandidate tie = GameScanner.PickSameProgram(cands);
                    if (tie != null) { pick = tie; tieNote = "  (同名 32/64 位两份, 按本机位数选)"; }
                }
                exe = pick.Path;
                Console.WriteLine("自动选中: " + pick.RelPath + "  得分 " + pick.Score + tieNote);
            }
            // Also reached directly when a file path is given; returns status 2 if that file does
            // not exist.
            if (!File.Exists(exe)) { Console.WriteLine("文件不存在: " + exe); return 2; }

            ImportInfo info = PeReader.Analyze(exe);
            Console.WriteLine(String.Format("{0}  架构={1} 依赖={2} 缺失={3}",
                Path.GetFileName(exe), info.Machine, info.Imports.Count, info.Missing.Count));
            foreach (string d in info.Imports)
            {
                string by;
                // TryGetValue leaves by null for an import with no resolving location, and that
                // prints as the system-directory label.
                info.ResolvedBy.TryGetValue(d, out by);
                Console.WriteLine(String.Format("  {0,-22} {1,-8} {2}", d, info.Missing.Contains(d) ? "缺失" : "正常", by ?? "系统目录"));
            }

            Manifest m = Manifest.Load(AppPaths.ManifestPath);
            // Returns status 3 when the manifest cannot be loaded; by then the import listing
            // above has already been printed.
            if (m == null) { Console.WriteLine("找不到清单: " + AppPaths.ManifestPath); return 3; }
            Detector det = new Detector(AppPaths.LibraryRoot);
            // Detection runs over the whole ordered list before any row is printed, and the
            // listing below reads each component's state and decision_reason.
            foreach (Component c in m.Ordered) det.DetectForGame(c, info);

            Console.WriteLine();
            Console.WriteLine("游戏需要的运行库:");
            int shown = 0;
            foreach (Component c in m.Ordered)
            {
                // Rows are filtered in three steps: marker-type and win7only components are
                // dropped first, then those Decision says the game does not match, then any with
                // an incompatibility reason for the game's bitness.
                if (c.install_type == "marker" || c.category == "win7only") continue;
                if (!Decision.MatchesGame(c, info)) continue;
                if (Decision.IncompatReason(c, true, info.Is64) != null) continue;
                shown++;
                Console.WriteLine(String.Format("  {0,-34} {1,-8} {2}", c.name, StateText(c.state), c.decision_reason));
            }
            if (shown == 0) Console.WriteLine("  (无匹配, 组件全部由系统自带)");
            // Returns 0 once the manifest has loaded, whether or not any components are missing.
            return 0;
        }

        /// <summary>
        /// Maps each DetectState to its label; any value not listed falls through to the unknown
        /// label.
        /// </summary>
        private static string StateText(DetectState s)
        {
            switch (s)
            {
                case DetectState.Installed: return "已安装";
                case DetectState.Missing: return "缺失";
                case DetectState.Outdated: return "版本旧";
                case DetectState.OnDemand: return "按需";
                case DetectState.NotApplicable: return "不适用";
                case DetectState.Manual: return "手动";
                default: return "未知";
            }
        }
    }

    internal static class PeVerify
    {
        /// <summary>
        /// Paths that do not exist are skipped and not counted. The return value is the number of
        /// existing files from which PeReader.Read produced no imports, so 0 means every readable
        /// target had an import list.
        /// </summary>
        public static int Run(string[] targets)
        {
            int bad = 0;
            foreach (string t in targets)
            {
                if (!File.Exists(t)) { Console.WriteLine("跳过(不存在): " + t); continue; }
                ImportInfo info = PeReader.Read(t);
                Console.WriteLine(Path.GetFileName(t));
                Console.WriteLine("   架构=" + info.Machine + " 子系统=" + info.Subsystem
                    + " 依赖数=" + info.Imports.Count + " .NET=" + info.IsDotNet);
                Console.WriteLine("   导入: " + String.Join(", ", info.Imports.ToArray()));
                if (info.Imports.Count == 0) { Console.WriteLine("   [FAIL] 未解析出任何导入"); bad++; }
                Console.WriteLine();
            }
            return bad;
        }
    }

    internal static class SampleGame
    {
        [DllImport("kernel32.dll")] private static extern IntPtr LoadLibraryA(string lpFileName);
        [DllImport("kernel32.dll")] private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
        [DllImport("user32.dll")] private static extern int MessageBoxA(IntPtr hWnd, string text, string caption, uint type);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr hdc, int x, int y, int cx, int cy, IntPtr hdcSrc, int x1, int y1, uint rop);
        [DllImport("winmm.dll")] private static extern uint timeGetTime();
        [DllImport("opengl32.dll")] private static extern void glClear(uint mask);

        /// <summary>
        /// 按名字加载几个常见的运行库，并取函数地址。
        /// </summary>
        private static void TouchMissing()
        {
            // Each name is passed to LoadLibraryA. GetProcAddress for DllMain is called only when
            // a handle comes back, and its result is discarded.
            string[] dlls = new string[] {
                "d3dx9_43.dll", "d3dx9_26.dll", "d3dcompiler_43.dll", "xaudio2_7.dll",
                "xinput1_3.dll", "openal32.dll", "physxcore.dll", "xlive.dll",
                "ir50_32.dll", "msvcp71.dll"
            };
            for (int i = 0; i < dlls.Length; i++)
            {
                IntPtr h = LoadLibraryA(dlls[i]);
                if (h != IntPtr.Zero) GetProcAddress(h, "DllMain");
            }
        }

        /// <summary>
        /// Copies the running assembly's file to SampleLegacyGame.exe in outDir, overwriting any
        /// existing copy. Failures, such as a missing directory, are printed rather than thrown.
        /// </summary>
        public static void Generate(string outDir)
        {
            string path = Path.Combine(outDir, "SampleLegacyGame.exe");
            try
            {
                string me = System.Reflection.Assembly.GetExecutingAssembly().Location;
                File.Copy(me, path, true);
                Console.WriteLine("样例游戏已生成: " + path);
                Console.WriteLine("  大小: " + new FileInfo(path).Length + " 字节");
            }
            catch (Exception ex)
            {
                Console.WriteLine("生成样例失败: " + ex.Message);
            }
        }
    }

    internal static class ScreenShot
    {
        /// <summary>
        /// Drives a single MainForm through a fixed sequence of pages and sizes. DoEvents calls and
        /// short sleeps give each layout time to paint before Capture copies the screen. The form
        /// is placed at the screen origin because the capture reads screen pixels at the form's
        /// location.
        /// </summary>
        public static void CaptureAll(string outDir, string diagTarget)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm form = new MainForm();
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(0, 0);
            form.Size = new Size(1080, 700);

            form.Show();
            Application.DoEvents();

            // The all page gets a second Refresh after a 600 ms wait before it is captured.
            form.ShowPage("all");
            form.Refresh();
            Application.DoEvents();
            Thread.Sleep(600);
            form.Refresh();
            Capture(form, Path.Combine(outDir, "shot-0-all.png"), "all");

            form.ShowPage("scan");
            Application.DoEvents();
            Capture(form, Path.Combine(outDir, "shot-1-scan.png"), "scan");

            // ShowPageForShot returns the page instance so it can be prepared. The as-cast yields
            // null if that page is a different type, and preparation is then skipped.
            DiagPage diag = form.ShowPageForShot("diag") as DiagPage;
            if (diag != null)
            {
                // When a diag target is given, the page receives that path as if it had been
                // dropped on it; otherwise it gets its own shot preparation.
                if (!String.IsNullOrEmpty(diagTarget)) diag.AcceptDrop(new string[] { diagTarget });
                else diag.PrepForShot();
            }
            form.ShowPage("diag");
            Application.DoEvents();
            Thread.Sleep(200);
            Capture(form, Path.Combine(outDir, "shot-4-diag.png"), "diag");

            ScanPage scanPage = form.ShowPageForShot("scan") as ScanPage;
            if (scanPage != null) scanPage.PrepForShot();
            form.ShowPage("scan");
            Application.DoEvents();
            Thread.Sleep(150);
            Capture(form, Path.Combine(outDir, "shot-2-repair.png"), "scan-repair");

            // 运行库修复页
            form.ShowPage("dll");
            DllRepairPage dllPage = form.ShowPageForShot("dll") as DllRepairPage;
            // PrepForShot with 0, 1 and 2 puts the runtime-library page into three states, which
            // are captured as dll, dll-name and dll-scan.
            if (dllPage != null) dllPage.PrepForShot(0);
            Application.DoEvents();
            Thread.Sleep(150);
            Capture(form, Path.Combine(outDir, "shot-3-dll.png"), "dll");

            if (dllPage != null)
            {
                dllPage.PrepForShot(1);
                Application.DoEvents();
                Thread.Sleep(150);
                Capture(form, Path.Combine(outDir, "shot-3b-dll-name.png"), "dll-name");

                dllPage.PrepForShot(2);
                Application.DoEvents();
                Thread.Sleep(200);
                Capture(form, Path.Combine(outDir, "shot-3c-dll-scan.png"), "dll-scan");
            }

            form.ShowPage("scan");
            // The narrow captures use 1000x660; the size is restored to 1080x700 before the
            // scrolled shot.
            form.Size = new Size(1000, 660);
            Application.DoEvents();
            Thread.Sleep(200);
            Capture(form, Path.Combine(outDir, "shot-5-narrow.png"), "scan-min");

            form.ShowPage("diag");
            Application.DoEvents();
            Thread.Sleep(150);
            Capture(form, Path.Combine(outDir, "shot-8-diag-narrow.png"), "diag-min");

            form.Size = new Size(1080, 700);
            Application.DoEvents();
            ScanPage sp = form.ShowPageForShot("scan") as ScanPage;
            ScrollList(sp, 56);
            Application.DoEvents();
            Thread.Sleep(200);
            Capture(form, Path.Combine(outDir, "shot-6-scrolled.png"), "scan-scrolled");

            // The main form is closed before the dialogs, each of which creates, shows and
            // captures its own window.
            form.Close();

            // 更新、游戏选择、OCR 三个小窗也截一下，确认样式
            UpdateDialog.CaptureForShot(outDir);
            GamePickDialog.CaptureForShot(outDir);
            OcrRepairDialog.CaptureForShot(outDir);
        }

        /// <summary>
        /// Reaches private members by name: ScanPage._list, then _scroll and UpdateScroll on the
        /// list's own type. If a member is renamed, GetField or GetMethod returns null, and the
        /// resulting exception is caught and printed, leaving the list unscrolled.
        /// </summary>
        private static void ScrollList(ScanPage page, int offset)
        {
            if (page == null) return;
            try
            {
                System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
                object list = typeof(ScanPage).GetField("_list", flags).GetValue(page);
                if (list == null) return;
                Type t = list.GetType();
                // The field is set first, then UpdateScroll is called, and the control is
                // invalidated and updated synchronously so the new offset is painted before the
                // capture.
                t.GetField("_scroll", flags).SetValue(list, offset);
                t.GetMethod("UpdateScroll", flags).Invoke(list, null);
                ((Control)list).Invalidate();
                ((Control)list).Update();
            }
            catch (Exception ex)
            {
                Console.WriteLine("滚动截图准备失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the screen rectangle under the form, at the full window size, into a PNG, so
        /// anything covering the form also ends up in the image. Errors are printed with the tag
        /// and do not stop the sequence.
        /// </summary>
        private static void Capture(Form form, string path, string tag)
        {
            try
            {
                using (Bitmap bmp = new Bitmap(form.Width, form.Height))
                {
                    using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(form.Location, Point.Empty, bmp.Size);
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
                Console.WriteLine("已保存 " + path);
            }
            catch (Exception ex)
            {
                Console.WriteLine("截图失败 " + tag + ": " + ex.Message);
            }
        }
    }
}
