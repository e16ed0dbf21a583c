/*
 * Works out, for each manifest component, whether it is present on this machine, and stores the
 * verdict in the component's state and state_detail. ScanAll walks the manifest order with no game
 * selected and then asks Decision for a reason. DetectForGame repeats the check for one component
 * against a chosen game's bitness and imports. Detect first rules out components that do not
 * apply, then tries each detect rule through Check until one hits. Check reads the registry,
 * System32 or SysWOW64 files, uninstall entries or directories, and the system-folder file test
 * runs with WOW64 redirection turned off through Native.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace GameFix.Core
{
    /// <summary>
    /// 检测引擎: 按清单里每个组件的 detect 规则判断它在本机的状态, 写入 state 与 state_detail。
    /// 任一规则命中即为已安装; 文件在但版本低于 min_version 为过旧。
    /// </summary>
    public class Detector
    {
        private readonly string _root;

        public Detector(string libraryRoot)
        {
            _root = libraryRoot;
        }

        public static string System32Dir { get { return Path.Combine(OsInfo.WindowsDir, "System32"); } }

        /// <summary>32 位系统上没有 SysWOW64, 返回 null。</summary>
        public static string SysWow64Dir { get { return OsInfo.Is64 ? Path.Combine(OsInfo.WindowsDir, "SysWOW64") : null; } }

        public List<Component> ScanAll(Manifest m)
        {
            List<Component> list = new List<Component>();
            foreach (Component c in m.Ordered)
            {
                // Detection runs before Evaluate for each component with no game, so a
                // requires_game component that no rule finds stays OnDemand.
                Detect(c, false);
                c.decision_reason = Decision.Evaluate(c, false, false, null);
                list.Add(c);
            }
            AppLog.Info("检测完成: " + list.Count + " 个组件");
            return list;
        }

        public void Detect(Component c)
        {
            // Refreshes state and state_detail only, as if no game were chosen; decision_reason
            // keeps whatever it held before.
            Detect(c, false);
        }

        /// <summary>针对一个游戏重新判断: 有游戏时按需组件不再是“按需”, 结论按游戏的位数与依赖给出。</summary>
        public void DetectForGame(Component c, ImportInfo game)
        {
            // game is dereferenced, so it must not be null; hasGame true makes a requires_game
            // component with no hit end as Missing rather than OnDemand.
            Detect(c, true);
            c.decision_reason = Decision.Evaluate(c, true, game.Is64, game.Imports, game);
        }

        private void Detect(Component c, bool hasGame)
        {
            // Order is marker, OS, then architecture; the first that matches ends detection
            // without trying any rule.
            if (c.install_type == "marker") { Set(c, DetectState.NotApplicable, "内部顺序控制项"); return; }
            if (!c.AppliesToCurrentOs) { Set(c, DetectState.NotApplicable, OsInfo.Name + " 不需要此组件"); return; }
            if (string.Equals(c.arch, "x64", StringComparison.OrdinalIgnoreCase) && !OsInfo.Is64) { Set(c, DetectState.NotApplicable, "32 位系统不装 64 位组件"); return; }
            // found holds the first hit, older the first rule whose file exists but is too old,
            // and first the detail of the first rule tried; e.g. rules [file too old, reg absent]
            // leave found null and older set, giving Outdated.
            string found = null, older = null, first = null;
            if (c.detect != null)
            {
                foreach (DetectRule r in c.detect)
                {
                    string what;
                    bool outdated;
                    bool hit = Check(c, r, out what, out outdated);
                    if (hit) { found = what; break; }
                    if (outdated && older == null) older = what;
                    if (first == null) first = what;
                }
            }
            // Priority is Installed, Outdated, Manual, OnDemand, Missing: a manual or game-only
            // component whose rule hits still reports Installed, and a Missing detail shows the
            // first rule's message, not the last.
            if (found != null) Set(c, DetectState.Installed, found);
            else if (older != null) Set(c, DetectState.Outdated, older);
            else if (c.install_type == "manual") Set(c, DetectState.Manual, "需自行运行安装包");
            else if (c.requires_game && !hasGame) Set(c, DetectState.OnDemand, "按需: 先在「游戏诊断」选择游戏");
            else Set(c, DetectState.Missing, first ?? "没有检测规则");
        }

        private static void Set(Component c, DetectState s, string detail)
        {
            c.state = s;
            c.state_detail = detail ?? "";
        }

        /// <summary>一条规则是否命中; what 说明找到或没找到什么。</summary>
        private bool Check(Component c, DetectRule r, out string what, out bool outdated)
        {
            outdated = false;
            // A rule's own arch overrides the component's; only x64 (any case) asks for the 64-bit
            // registry view or System32, anything else for the 32-bit side.
            bool want64 = string.Equals(string.IsNullOrEmpty(r.arch) ? c.arch : r.arch, "x64", StringComparison.OrdinalIgnoreCase);
            switch ((r.type ?? "").ToLowerInvariant())
            {
                case "reg":
                    {
                        object v;
                        bool found;
                        // A failed read, an absent value and a null value all count as not found.
                        if (!Compat.TryReadLocalMachine(r.key, r.value, want64, out v, out found) || !found || v == null)
                        {
                            what = "注册表无 " + r.key + "\\" + r.value;
                            return false;
                        }
                        double n;
                        // min applies only above zero; the value is rendered invariantly and must
                        // parse as a number, e.g. "14.2" against min 14 hits, while a non-numeric
                        // string fails the rule.
                        if (r.min > 0 && (!double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out n) || n < r.min))
                        {
                            what = "注册表 " + r.value + "=" + v + ", 低于 " + r.min;
                            return false;
                        }
                        what = "注册表 " + r.value + "=" + v;
                        return true;
                    }
                case "file":
                    {
                        // On a 64-bit OS, 32-bit files live in SysWOW64; a 32-bit OS has only
                        // System32, which then serves both cases.
                        string dir = want64 || !OsInfo.Is64 ? System32Dir : SysWow64Dir;
                        string p = Path.Combine(dir, r.file ?? "");
                        bool exists;
                        // Redirection is off only for the existence test, so a 32-bit process sees
                        // the real System32 rather than SysWOW64.
                        using (Native.DisableRedirection()) exists = File.Exists(p);
                        if (!exists) { what = "系统目录无 " + r.file; return false; }
                        if (string.IsNullOrEmpty(r.min_version)) { what = "系统目录有 " + r.file; return true; }
                        string ver = Util.FileVersionOf(p);
                        if (Util.VersionAtLeast(ver, r.min_version)) { what = r.file + " " + ver; return true; }
                        // Only this branch sets outdated: the file exists but its version, or an
                        // unreadable one, is below min_version.
                        outdated = true;
                        what = r.file + " 版本 " + (string.IsNullOrEmpty(ver) ? "未知" : ver) + ", 需要 " + r.min_version;
                        return false;
                    }
                case "msi":
                    if (Compat.UninstallEntryExists(r.guid)) { what = "已登记 " + r.guid; return true; }
                    what = "未登记 " + r.guid;
                    return false;
                case "files":
                    {
                        string dir = ResolveDir(r.dir);
                        // A missing or empty file list fails even when the folder exists.
                        if (r.files == null || r.files.Length == 0 || !Directory.Exists(dir)) { what = "没有目录 " + r.dir; return false; }
                        foreach (string f in r.files)
                        {
                            // Every listed file must exist; the first missing one ends the check
                            // and is named in the detail.
                            if (!File.Exists(Path.Combine(dir, f))) { what = r.dir + " 缺 " + f; return false; }
                        }
                        what = r.dir + " 文件齐全";
                        return true;
                    }
                case "dir":
                    {
                        string dir = ResolveDir(r.dir);
                        // Any entry whose name contains the text, ignoring case, hits; an empty
                        // contains or an absent folder never hits.
                        if (Directory.Exists(dir) && !string.IsNullOrEmpty(r.contains))
                        {
                            foreach (string e in Directory.GetFileSystemEntries(dir))
                            {
                                if (Path.GetFileName(e).IndexOf(r.contains, StringComparison.OrdinalIgnoreCase) >= 0) { what = r.dir + " 有 " + Path.GetFileName(e); return true; }
                            }
                        }
                        what = r.dir + " 里没有 " + r.contains;
                        return false;
                    }
                default:
                    // An unknown or missing type counts as a miss, never as outdated.
                    what = "未知规则 " + r.type;
                    return false;
            }
        }

        /// <summary>展开环境变量; 相对路径以 Windows 目录为起点。</summary>
        private static string ResolveDir(string dir)
        {
            // e.g. "%ProgramFiles%/Foo" is expanded and gets native separators, while a relative
            // "Fonts" becomes the Fonts folder under the Windows directory.
            string d = Environment.ExpandEnvironmentVariables(dir ?? "").Replace('/', Path.DirectorySeparatorChar);
            return Path.IsPathRooted(d) ? d : Path.Combine(OsInfo.WindowsDir, d);
        }
    }

    /// <summary>32 位进程在 64 位系统上读 System32 时, 临时关闭 WOW64 文件系统重定向。</summary>
    public static class Native
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64DisableWow64FsRedirection(out IntPtr oldValue);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64RevertWow64FsRedirection(IntPtr oldValue);

        /// <summary>
        /// Meant for a using block: redirection stays off for the calling thread until the returned
        /// object is disposed.
        /// </summary>
        public static IDisposable DisableRedirection()
        {
            return new Redirection();
        }

        private class Redirection : IDisposable
        {
            /// <summary>
            /// Token Windows hands back for reverting; only valid when _off is true.
            /// </summary>
            private IntPtr _old;
            /// <summary>
            /// Records whether disabling succeeded, so Dispose reverts only what this instance
            /// turned off.
            /// </summary>
            private bool _off;

            public Redirection()
            {
                // 64 位进程没有重定向, 什么都不做。
                if (IntPtr.Size == 4 && Compat.Is64BitOS) _off = Wow64DisableWow64FsRedirection(out _old);
            }

            public void Dispose()
            {
                if (_off) Wow64RevertWow64FsRedirection(_old);
                // Cleared so a second Dispose does nothing.
                _off = false;
            }
        }
    }
}
