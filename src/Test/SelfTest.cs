/*
 * Runs a console self-check of the repair library and returns how many checks failed. It loads the
 * manifest, runs the detector over every component and tallies the states, then spot-checks a few
 * component ids. It also parses the tool's own exe as a PE sample and counts bank files found
 * locally or in the offline package. Finally it checks offline package coverage, extracts msxml6
 * and compares its SHA256, resolves the Japanese VC2005 installer offline, and probes two Decision
 * rules. Paths and the offline package come from the static AppPaths and OfflineStore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GameFix.Core;

namespace GameFix.Test
{
    internal static class SelfTest
    {
        /// <summary>
        /// The result is the number of failed checks, so 0 means everything passed. Passing verbose
        /// adds a per-component listing but no extra checks.
        /// </summary>
        public static int Run(bool verbose)
        {
            int failures = 0;
            Console.WriteLine("=== GameFix 自检 ===");
            Console.WriteLine("库根目录: " + AppPaths.LibraryRoot);
            Console.WriteLine("系统: " + OsInfo.Name + " / " + OsInfo.Architecture + " / tag=" + OsInfo.Tag);
            Console.WriteLine();

            Manifest manifest = Manifest.Load(AppPaths.ManifestPath);
            if (manifest == null)
            {
                Console.WriteLine("[FAIL] 清单加载失败");
                // Every later check needs the manifest, so the method stops here and reports a
                // single failure.
                return 1;
            }
            // The total size is shown in MB by dividing bytes by 1048576: for example, 52428800
            // bytes prints as "50.0".
            Console.WriteLine("[OK] 清单加载: " + manifest.components.Length + " 个组件, "
                + manifest.dll_banks.Length + " 个修复库, 组件总计 "
                + (manifest.stats.total_size / 1048576.0).ToString("0.0") + " MB, DLL 文件 "
                + manifest.stats.dll_files + " 个");

            // --- 检测引擎, 全量跑一遍 ---
            Detector det = new Detector(AppPaths.LibraryRoot);
            List<Component> all = det.ScanAll(manifest);
            // A state gets a key only when some component has it, so states with a zero count are
            // not printed.
            Dictionary<DetectState, int> counts = new Dictionary<DetectState, int>();
            foreach (Component c in all)
            {
                if (!counts.ContainsKey(c.state)) counts[c.state] = 0;
                counts[c.state]++;
            }
            Console.WriteLine("[OK] 检测引擎: ");
            foreach (DetectState s in counts.Keys)
                Console.WriteLine("       " + StateText(s) + " = " + counts[s]);

            // --- 抽样核查几个关键组件 ---
            string[] sample = { "vc2015_x86", "net48", "directx9", "gfwl", "vc2003_x86", "vc2005_jp_x86", "win7_ucrt" };
            foreach (string id in sample)
            {
                // A sample id missing from the manifest counts as a failure. For ids that exist,
                // the state is only printed and never judged.
                Component c = manifest.ComponentsById.ContainsKey(id) ? manifest.ComponentsById[id] : null;
                if (c == null) { Console.WriteLine("[FAIL] 组件不存在: " + id); failures++; continue; }
                Console.WriteLine(string.Format("       {0,-14} {1,-10} {2}", id,
                    StateText(c.state), c.state_detail));
            }

            if (verbose)
            {
                Console.WriteLine();
                Console.WriteLine("--- 完整清单明细 ---");
                foreach (Component c in all)
                    Console.WriteLine(string.Format("{0,-12} {1,-16} {2,-8} {3}", StateText(c.state), c.id,
                        c.arch ?? "-", c.state_detail));
            }

            // --- PE 解析自测: 用本工具自己的 exe 作为样本 ---
            string self = AppDomain.CurrentDomain.BaseDirectory + "norletro.exe";
            // Falls back to GameFix.exe when norletro.exe is not in the base directory. If neither
            // exists, only a warning is printed and no failure is counted.
            if (!File.Exists(self)) self = AppDomain.CurrentDomain.BaseDirectory + "GameFix.exe";
            // This PE check only prints what it finds. Neither the parsed values nor a missing
            // sample adds a failure.
            if (File.Exists(self))
            {
                ImportInfo info = PeReader.Analyze(self);
                Console.WriteLine("[OK] PE 解析 (自测样本 " + Path.GetFileName(self) + "):");
                Console.WriteLine("       架构=" + info.Machine + " 子系统=" + info.Subsystem
                    + " 依赖数=" + info.Imports.Count + " 缺失=" + info.Missing.Count);
                Console.WriteLine("       依赖列表: " + string.Join(", ", info.Imports.ToArray()));
            }
            else
            {
                Console.WriteLine("[WARN] 找不到自测样本, 跳过 PE 解析测试");
            }

            // Each bank file is counted once if it exists under LibraryRoot or in the offline
            // store. Banks with null files are skipped. The count must equal stats.dll_files: for
            // example, 120 found against 121 expected adds one failure.
            int present = 0;
            foreach (DllBank b in manifest.dll_banks)
            {
                if (b.files == null) continue;
                foreach (FileEntry f in b.files)
                    if (File.Exists(Path.Combine(AppPaths.LibraryRoot, f.path))
                        || OfflineStore.HasFile(f.path)) present++;
            }
            Console.WriteLine("[OK] 修复库可用 (本地+离线包): " + present + " / " + manifest.stats.dll_files);
            if (present != manifest.stats.dll_files) { Console.WriteLine("[FAIL] 修复库有文件缺失"); failures++; }

            Console.WriteLine("[OK] 离线包: " + (OfflineStore.IsAvailable ? "已加载" : "不存在"));
            // A missing offline package adds one failure on its own.
            if (!OfflineStore.IsAvailable) failures++;
            // Each component can add up to two failures: one when an rtp component has no package,
            // and one when its first file is not in the offline store. Only files[0] is checked.
            foreach (Component c in manifest.components)
            {
                if (c.category == "rtp" && string.IsNullOrEmpty(c.package))
                {
                    Console.WriteLine("[FAIL] RTP 未进入离线包: " + c.id); failures++;
                }
                if (c.files != null && c.files.Length > 0
                    && !OfflineStore.HasFile(c.files[0].path))
                {
                    Console.WriteLine("[FAIL] 离线包缺组件: " + c.id); failures++;
                }
            }
            Component msxml6 = manifest.ComponentsById.ContainsKey("msxml6") ? manifest.ComponentsById["msxml6"] : null;
            // The extraction test is skipped without a failure when msxml6 is absent or lists no
            // files.
            if (msxml6 != null && msxml6.files != null && msxml6.files.Length > 0)
            {
                try
                {
                    // The extraction uses msxml6.path as a prefix into the 离线缓存 folder. The
                    // expected output is files[0].path with '/' turned into the platform
                    // separator, and its hash string must equal the manifest's sha256 exactly.
                    OfflineStore.ExtractPrefix(msxml6.path, Path.Combine(AppPaths.DataRoot, "离线缓存"));
                    string outPath = Path.Combine(Path.Combine(AppPaths.DataRoot, "离线缓存"), msxml6.files[0].path.Replace('/', Path.DirectorySeparatorChar));
                    if (!File.Exists(outPath)) throw new Exception("释放后文件不存在");
                    if (OfflineStore.Sha256(outPath) != msxml6.files[0].sha256) throw new Exception("释放后 SHA256 不一致");
                    Console.WriteLine("[OK] 离线释放与 SHA256: " + msxml6.id);
                    // The xlive lookup sits inside the same try, so it runs only when the msxml6
                    // test runs. Any exception in this block counts as one failure and prints its
                    // message.
                    string xlivePath = DllRepair.FindInBank("xlive.dll", false);
                    if (xlivePath == null || !File.Exists(xlivePath)) { Console.WriteLine("[FAIL] 离线 xlive 修复库不可用"); failures++; }
                    else Console.WriteLine("[OK] 离线 DLL 修复来源: xlive.dll");
                }
                catch (Exception ex) { Console.WriteLine("[FAIL] 离线释放: " + ex.Message); failures++; }
            }
            Component vc2005jp = manifest.ComponentsById.ContainsKey("vc2005_jp_x86") ? manifest.ComponentsById["vc2005_jp_x86"] : null;
            if (vc2005jp == null) { Console.WriteLine("[FAIL] 缺少 VC2005 日文版组件"); failures++; }
            else
            {
                // The installer is set to the offline source with Online false, so the path it
                // resolves reflects offline use.
                Installer ins = new Installer(AppPaths.LibraryRoot) { Source = PackageSource.Offline, Online = false };
                string p = ins.ResolvePath(vc2005jp);
                if (string.IsNullOrEmpty(p) || !File.Exists(p)) { Console.WriteLine("[FAIL] VC2005 日文版离线路径解析失败: " + p); failures++; }
                else Console.WriteLine("[OK] VC2005 日文版离线路径解析: " + Path.GetFileName(p));
            }
            Component plainVc2005 = manifest.ComponentsById.ContainsKey("vc2005_x86") ? manifest.ComponentsById["vc2005_x86"] : null;
            // vc2005_x86 must not match when ArchMatches is called with true. A match counts as
            // one failure.
            if (plainVc2005 != null && Decision.ArchMatches(plainVc2005, true)) { Console.WriteLine("[FAIL] 架构决策错误"); failures++; }
            // openal must report CanInstall as false for the arguments false, false and null.
            // Otherwise one failure is counted.
            if (manifest.ComponentsById.ContainsKey("openal") && Decision.CanInstall(manifest.ComponentsById["openal"], false, false, null))
            { Console.WriteLine("[FAIL] 未选游戏时按需项应禁止安装"); failures++; }
            Console.WriteLine();
            Console.WriteLine(failures == 0 ? "=== 自检通过 ===" : "=== 自检失败: " + failures + " 项 ===");
            return failures;
        }

        /// <summary>
        /// Gives a Chinese label for each listed DetectState. Any other value falls through to the
        /// "未知" label.
        /// </summary>
        private static string StateText(DetectState s)
        {
            switch (s)
            {
                case DetectState.Installed: return "已安装";
                case DetectState.Missing: return "缺失";
                case DetectState.Outdated: return "过旧";
                case DetectState.NotApplicable: return "不适用";
                case DetectState.Manual: return "手动";
                case DetectState.OnDemand: return "按需";
                default: return "未知";
            }
        }
    }
}
