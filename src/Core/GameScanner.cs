/*
 * Ranks the .exe files under a game folder so the likely main program comes first. Find reads each
 * exe's PE header through PeReader, scores it from subsystem, size, folder depth, name similarity
 * to the folder and helper-like words, then sorts by score descending with the relative path as
 * tie-break. IsConfident and PickSameProgram read the top two entries of that sorted list to
 * decide whether one choice is clear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GameFix.Core
{
    /// <summary>游戏文件夹里的一个 exe 候选。</summary>
    public class ExeCandidate
    {
        public string Path;
        public string RelPath;
        public long Size;
        public bool Is64;
        public int Score;
        public string Note;
        public bool Recommended;
    }

    /// <summary>
    /// 从游戏文件夹里找主程序: 顶层、体积大、GUI 程序得分高;
    /// 启动器、安装卸载、编辑器、打包工具之类扣分; 文件名像文件夹名的加分。
    /// </summary>
    public static class GameScanner
    {
        /// <summary>
        /// Matched as lowercase substrings of the file name, so "uninstall" and "settings" also
        /// count; a name matching several words still loses 30 only once.
        /// </summary>
        private static readonly string[] Helpers = {
            "launcher", "setup", "unins", "install", "update", "patch", "crash", "report", "config", "setting",
            "editor", "tool", "archive", "redist", "dxsetup", "helper", "server", "benchmark", "编辑器", "工具"
        };

        public static List<ExeCandidate> Find(string folder)
        {
            List<ExeCandidate> list = new List<ExeCandidate>();
            // The trailing separator is trimmed so RelPath can skip exactly one separator after
            // root.
            string root = System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            string folderKey = Key(System.IO.Path.GetFileName(root));
            // Walks every subfolder and lists every file; non-exe files are dropped just below.
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                if (!f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                ImportInfo info = PeReader.Read(f);
                long size = new FileInfo(f).Length;
                ExeCandidate c = new ExeCandidate();
                c.Path = f;
                c.RelPath = f.Substring(root.Length + 1);
                c.Size = size;
                c.Is64 = info.Is64;
                c.Score = Score(c.RelPath, size, info, folderKey);
                c.Note = string.Format("{0:0.0} MB · {1} 位 · {2} 个依赖", size / 1048576.0, info.Is64 ? 64 : 32, info.Imports.Count);
                list.Add(c);
            }
            // Highest score first; equal scores fall back to ordinal path order, so the order does
            // not depend on file-system enumeration.
            list.Sort(delegate(ExeCandidate a, ExeCandidate b)
            {
                if (a.Score != b.Score) return b.Score.CompareTo(a.Score);
                return string.Compare(a.RelPath, b.RelPath, StringComparison.Ordinal);
            });
            return list;
        }

        private static int Score(string relPath, long size, ImportInfo info, string folderKey)
        {
            // Counts separators in the relative path: 0 for an exe at the top level.
            int depth = relPath.Split(System.IO.Path.DirectorySeparatorChar).Length - 1;
            string name = System.IO.Path.GetFileNameWithoutExtension(relPath).ToLowerInvariant();
            int s = info.Subsystem == "GUI" ? 20 : (info.Subsystem == "Console" ? 0 : -20);
            // 体积每 MB 5 分, 8 MB 封顶: 同一游戏的 32/64 位两份不因大小分高低。
            s += (int)Math.Min(40, size * 5 / 1048576);
            // Top level +40, one folder down +15, then -10 per level beyond the first. Worked
            // totals: a 50 MB top-level GUI Factorio.exe in folder Factorio scores 20+40+40+20 =
            // 120; a 2 MB GUI bin/x64/launcher.exe scores 20+10-10-30 = -10.
            s += depth == 0 ? 40 : (depth == 1 ? 15 : -10 * (depth - 1));
            string key = Key(name);
            // Both keys need three or more characters so very short names do not match everything;
            // either key containing the other counts.
            if (key.Length >= 3 && folderKey.Length >= 3 && (folderKey.Contains(key) || key.Contains(folderKey))) s += 20;
            foreach (string h in Helpers)
            {
                if (name.Contains(h)) { s -= 30; break; }
            }
            return s;
        }

        /// <summary>只留字母和数字, 小写: "Factorio v2.1.24" → "factoriov2124"。</summary>
        private static string Key(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in s ?? "") if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            return sb.ToString();
        }

        /// <summary>只有一个候选, 或第一名领先第二名 20 分以上, 才算认准了。</summary>
        public static bool IsConfident(List<ExeCandidate> list)
        {
            if (list == null || list.Count == 0) return false;
            if (list.Count == 1) return true;
            // e.g. scores 120 and 100 are confident, 120 and 101 are not.
            return list[0].Score - list[1].Score >= 20;
        }

        /// <summary>领先的两个候选是同一程序的 32/64 位两份时, 按本机位数挑一个; 否则 null。</summary>
        public static ExeCandidate PickSameProgram(List<ExeCandidate> list)
        {
            if (list == null || list.Count < 2) return null;
            ExeCandidate a = list[0], b = list[1];
            // e.g. a 32-bit x86/Game.exe and a 64-bit x64/Game.exe pair up; two files of the same
            // bitness or with different names do not.
            if (a.Is64 == b.Is64) return null;
            if (!string.Equals(FileName(a.RelPath), FileName(b.RelPath), StringComparison.OrdinalIgnoreCase)) return null;
            return a.Is64 == OsInfo.Is64 ? a : b;
        }

        /// <summary>按 '\' 或 '/' 取文件名, 与运行的系统无关。</summary>
        private static string FileName(string p)
        {
            // With no separator LastIndexOfAny gives -1, so the whole string is kept.
            return (p ?? "").Substring((p ?? "").LastIndexOfAny(new char[] { '\\', '/' }) + 1);
        }
    }
}
