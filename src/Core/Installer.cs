/*
 * Installs one manifest Component by finding its package, choosing a handler from install_type,
 * and either running an external installer or copying DLLs, then returns an InstallResult with
 * timing. Install first sets _preferredPath from PrepareSource, which may reuse or download an
 * online package. Every ResolvePath call during that install returns that file first, and the
 * finally block clears it. Otherwise ResolvePath looks under the library root, then in the offline
 * store (extracting into an offline cache folder), then in the download cache. Handlers launch
 * their tools through RunProcess, whose negative launch codes CodeText turns into messages, and
 * successful ids collect in InstalledIds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace GameFix.Core
{
    /// <summary>
    /// Outcome of one Install call. ElapsedMs is filled in by Install after the handler returns, on
    /// failure as well as on success.
    /// </summary>
    public class InstallResult
    {
        public bool Success;
        public string Message;
        public long ElapsedMs;
    }

    public class Installer
    {
        /// <summary>
        /// Library root; component paths and the data folder's cache directories are all joined
        /// onto it.
        /// </summary>
        private readonly string _root;
        /// <summary>
        /// Id of each successful install, appended in order with no de-duplication, so installing a
        /// component twice lists it twice.
        /// </summary>
        private readonly List<string> _installedIds = new List<string>();
        /// <summary>
        /// Read by PrepareSource: when false, no download is tried and the component falls back to
        /// local packages.
        /// </summary>
        public bool Online;
        /// <summary>
        /// Offline disables both the download in PrepareSource and the download-cache lookup in
        /// ResolvePath.
        /// </summary>
        public PackageSource Source = PackageSource.Auto;

        public Installer(string libraryRoot)
        {
            _root = libraryRoot;
        }

        /// <summary>
        /// Returns the live list, not a copy, so callers see later additions.
        /// </summary>
        public List<string> InstalledIds { get { return _installedIds; } }

        /// <summary>
        /// Non-null only while Install runs. When it names an existing file, ResolvePath returns it
        /// whatever component is passed.
        /// </summary>
        private string _preferredPath;

        /// <summary>
        /// Returns a file or directory path, or null when c.path is empty or offline extraction
        /// throws. A path that does not exist can still be returned, so every caller checks
        /// existence itself.
        /// </summary>
        public string ResolvePath(Component c)
        {
            if (_preferredPath != null && File.Exists(_preferredPath)) return _preferredPath;
            if (string.IsNullOrEmpty(c.path)) return null;
            // Manifest paths use '/', so "vc/2010/x86.exe" becomes "vc\2010\x86.exe" on Windows
            // before being joined to the root.
            string rel = c.path.Replace('/', Path.DirectorySeparatorChar);
            string p = Path.Combine(_root, rel);
            bool present = File.Exists(p) || Directory.Exists(p);
            if (!present && OfflineStore.IsAvailable)
            {
                // Folder-based types and manual ask the store for any entry under c.path as a
                // prefix; every other type needs the exact file.
                bool inStore = c.install_type == "dxsetup" || c.install_type == "msu" || c.install_type == "dll" || c.install_type == "manual"
                    ? OfflineStore.HasPrefix(c.path)
                    : OfflineStore.HasFile(c.path);
                if (inStore)
                {
                    // The whole prefix is extracted under the data folder's offline cache, and the
                    // same relative path is then looked up there.
                    string offlineCache = Path.Combine(Path.Combine(_root, AppPaths.DataFolder), "离线缓存");
                    try
                    {
                        OfflineStore.ExtractPrefix(c.path, offlineCache);
                        p = Path.Combine(offlineCache, rel);
                    }
                    catch (Exception ex) { AppLog.Error("离线包释放失败: " + ex.Message); return null; }
                    // Presence is checked again because extraction can succeed without producing
                    // this exact path.
                    present = File.Exists(p) || Directory.Exists(p);
                }
            }
            // Falls back to an earlier download named after c.id, not c.path, trying .exe, then
            // .msi, then .zip, the same order FindDownloaded uses.
            if (!present && Source != PackageSource.Offline && !string.IsNullOrEmpty(c.online_url))
            {
                foreach (string ext in new[] { ".exe", ".msi", ".zip" })
                {
                    string cachedFile = Path.Combine(Path.Combine(Path.Combine(_root, AppPaths.DataFolder), "下载缓存"), c.id + ext);
                    if (File.Exists(cachedFile)) { p = cachedFile; break; }
                }
            }
            return p;
        }

        /// <summary>
        /// Returns a local online package to use instead of the library copy, or null so the
        /// handlers fall back to ResolvePath's local search. A cached download is preferred, and a
        /// new download happens only when none exists; a failed download is logged and yields null.
        /// </summary>
        private string PrepareSource(Component c)
        {
            if (Source == PackageSource.Offline) return null;
            if (string.IsNullOrEmpty(c.online_url)) return null;
            if (!Online)
            {
                AppLog.Warn("当前未联网, 自动改用离线包: " + c.name);
                return null;
            }
            // These types never install from an online package, even when online_url is set. The
            // folder types (dxsetup, msu, dll) need their folder, which a downloaded file is not.
            if (c.install_type == "manual" || c.install_type == "marker" || c.install_type == "dll"
                || c.install_type == "dxsetup" || c.install_type == "msu") return null;

            string cached = FindDownloaded(c);
            if (cached != null)
            {
                AppLog.Info("使用已下载的官方包: " + Path.GetFileName(cached));
                return cached;
            }
            var dl = Downloader.Download(c);
            if (dl.Success)
            {
                AppLog.Ok("官方包下载完成: " + Path.GetFileName(dl.Path));
                return dl.Path;
            }
            AppLog.Warn("官方包不可用, 自动改用离线包: " + dl.Message);
            return null;
        }

        /// <summary>
        /// For id "vc2010x86" with both .exe and .zip cached, returns the .exe because extensions
        /// are tried in order.
        /// </summary>
        private string FindDownloaded(Component c)
        {
            string cacheDir = Path.Combine(Path.Combine(_root, AppPaths.DataFolder), "下载缓存");
            foreach (string ext in new[] { ".exe", ".msi", ".zip" })
            {
                string p = Path.Combine(cacheDir, c.id + ext);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        /// <summary>
        /// Exceptions from any handler become a failed result carrying the message. ElapsedMs
        /// includes source preparation and any download as well as installation.
        /// </summary>
        public InstallResult Install(Component c)
        {
            var r = new InstallResult { Success = false };
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // Must run before dispatch, because the msi check below and every handler call
                // ResolvePath, which reads _preferredPath.
                _preferredPath = PrepareSource(c);
                // An msi component whose resolved file is an .exe, such as a downloaded installer,
                // runs as an executable. Anything else, including a directory or a null path, goes
                // to InstallMsi. manual and marker reach the unsupported-type branch.
                if (c.install_type == "dll") r = InstallDlls(c);
                else if (c.install_type == "msi" && !string.Equals(Path.GetExtension(ResolvePath(c)), ".exe", StringComparison.OrdinalIgnoreCase)) r = InstallMsi(c);
                else if (c.install_type == "msi") r = InstallExe(c);
                else if (c.install_type == "msu") r = InstallMsu(c);
                else if (c.install_type == "exe") r = InstallExe(c);
                else if (c.install_type == "dxsetup") r = InstallDirectX(c);
                else { r.Success = false; r.Message = "不支持的安装类型: " + c.install_type; }
            }
            catch (Exception ex)
            {
                r.Success = false;
                r.Message = "异常: " + ex.Message;
                AppLog.Error(c.name + " 安装失败: " + ex.Message);
            }
            finally { _preferredPath = null; }
            sw.Stop();
            r.ElapsedMs = sw.ElapsedMilliseconds;
            // Only successes are recorded; ElapsedMs is set either way.
            if (r.Success) _installedIds.Add(c.id);
            return r;
        }

        /// <summary>
        /// Accepts a single .msi file or a directory. For a directory, every .msi in it is
        /// installed in turn and the first failure stops the rest. Exit codes 0 and 3010 count as
        /// success, and silent_args defaults to /qn.
        /// </summary>
        private InstallResult InstallMsi(Component c)
        {
            string p = ResolvePath(c);
            if (p == null || (!File.Exists(p) && !Directory.Exists(p))) return Fail(c, "安装包不存在: " + (c.path ?? "(空)"));
            if (Directory.Exists(p))
            {
                string[] msis = Directory.GetFiles(p, "*.msi");
                if (msis.Length == 0) return Fail(c, "目录内没有 MSI 安装包");
                foreach (string m in msis)
                {
                    // 1800000 ms is a 30-minute limit per package.
                    int code = RunProcess("msiexec.exe", "/i \"" + m + "\" " + (c.silent_args ?? "/qn"), 1800000);
                    if (code != 0 && code != 3010) return Fail(c, Path.GetFileName(m) + " 安装失败, 退出码 " + code);
                }
                return Success(c, "安装完成");
            }
            // silent_args is trimmed only on this single-file path, not in the directory loop.
            string args = "/i \"" + p + "\" " + (c.silent_args ?? "/qn").Trim();
            AppLog.Info("执行 MSI: msiexec " + args);
            int rc = RunProcess("msiexec.exe", args, 1800000);
            if (rc == 0 || rc == 3010) return Success(c, rc == 3010 ? "安装成功 (需重启)" : "安装成功");
            return Fail(c, "msiexec " + CodeText(rc));
        }

        /// <summary>
        /// Runs wusa on each file in the component directory that matches file_pattern (default
        /// *.msu), with its own temp log per file. Codes 0, 3010 and 2359302 let the loop continue;
        /// any other code stops it with a failure.
        /// </summary>
        private InstallResult InstallMsu(Component c)
        {
            string d = ResolvePath(c);
            if (d == null || !Directory.Exists(d)) return Fail(c, "补丁目录不存在: " + (c.path ?? "(空)"));
            string pattern = string.IsNullOrEmpty(c.file_pattern) ? "*.msu" : c.file_pattern;
            string[] msus = Directory.GetFiles(d, pattern);
            if (msus.Length == 0) return Fail(c, "目录内没有匹配 " + pattern + " 的补丁");
            // Sorts by OrderOf, so the four listed patches run in a fixed sequence before all
            // others, which share rank 9. Array.Sort is not stable, so files of equal rank have no
            // defined order.
            Array.Sort(msus, (a, b) => OrderOf(Path.GetFileName(a)).CompareTo(OrderOf(Path.GetFileName(b))));
            foreach (string m in msus)
            {
                // A GUID in the name keeps each patch's log from overwriting the previous one.
                string log = Path.Combine(Path.GetTempPath(), "gamefix-wusa-" + Guid.NewGuid().ToString("N") + ".log");
                AppLog.Info("执行 MSU: wusa \"" + m + "\" " + (c.silent_args ?? "/quiet /norestart"));
                // 1200000 ms is a 20-minute limit per patch.
                int code = RunProcess("wusa.exe", "\"" + m + "\" " + (c.silent_args ?? "/quiet /norestart") + " /log:\"" + log + "\"", 1200000);
                switch (code)
                {
                    case 0: case 3010: break;
                    case 2359302: break;
                    default: return Fail(c, "wusa 安装 " + Path.GetFileName(m) + " 失败: " + CodeText(code));
                }
            }
            return Success(c, "补丁安装完成");
        }

        /// <summary>
        /// Checks the names in rank order, case-insensitively. A file name containing KB2999226
        /// gets 3; one containing none of the four gets 9.
        /// </summary>
        private static int OrderOf(string fileName)
        {
            if (fileName.IndexOf("KB4490628", StringComparison.OrdinalIgnoreCase) >= 0) return 1;
            if (fileName.IndexOf("KB4474419", StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            if (fileName.IndexOf("KB2999226", StringComparison.OrdinalIgnoreCase) >= 0) return 3;
            if (fileName.IndexOf("KB3140245", StringComparison.OrdinalIgnoreCase) >= 0) return 4;
            return 9;
        }

        /// <summary>
        /// Needs a file, not a directory. silent_args defaults to /S, but the id rules below
        /// replace it whatever the manifest says.
        /// </summary>
        private InstallResult InstallExe(Component c)
        {
            string p = ResolvePath(c);
            if (p == null || !File.Exists(p)) return Fail(c, "安装包不存在: " + (c.path ?? "(空)"));
            string args = c.silent_args ?? "/S";
            // An id starting with "vc" or "net" always gets /q /norestart, even when silent_args
            // is set.
            if (c.id.StartsWith("vc", StringComparison.OrdinalIgnoreCase) || c.id.StartsWith("net", StringComparison.OrdinalIgnoreCase)) args = "/q /norestart";
            if (c.id == "openal" || c.id == "rapture3d" || c.id.StartsWith("rtp_", StringComparison.OrdinalIgnoreCase)) args = "/S";
            if (c.id == "gfwl") args = "/q";
            AppLog.Info("执行 EXE: \"" + p + "\" " + args);
            int code = RunProcess(p, args, 1200000);
            if (code == 0 || code == 3010) return Success(c, "安装成功");
            return Fail(c, "安装程序" + CodeText(code));
        }

        /// <summary>
        /// Expects the resolved path to be a directory holding DXSETUP.exe, which runs silently
        /// with a 30-minute limit.
        /// </summary>
        private InstallResult InstallDirectX(Component c)
        {
            string d = ResolvePath(c);
            if (d == null || !Directory.Exists(d)) return Fail(c, "DX 目录不存在: " + (c.path ?? "(空)"));
            string setup = Path.Combine(d, "DXSETUP.exe");
            if (!File.Exists(setup)) return Fail(c, "未找到 DXSETUP.exe");
            AppLog.Info("执行 DirectX: DXSETUP.exe /silent /norestart");
            int code = RunProcess(setup, "/silent /norestart", 1800000);
            if (code == 0 || code == 3010) return Success(c, "DirectX 安装成功");
            return Fail(c, "DXSETUP " + CodeText(code));
        }

        /// <summary>
        /// Copies every .dll in the component directory into the folder chosen by ResolveTargetDir,
        /// overwriting existing files. The administrator check matters because File.Copy runs in
        /// this process, unlike the tools RunProcess launches with the runas verb. A failed copy is
        /// only logged: copying 3 of 5 reports 3, and the result fails only when none succeed.
        /// </summary>
        private InstallResult InstallDlls(Component c)
        {
            try
            {
                using (WindowsIdentity wi = WindowsIdentity.GetCurrent())
                {
                    if (!new WindowsPrincipal(wi).IsInRole(WindowsBuiltInRole.Administrator))
                        return Fail(c, "写入系统目录需要管理员权限, 请右键程序以管理员身份运行。");
                }
            }
            catch { return Fail(c, "无法验证管理员权限。"); }

            string p = ResolvePath(c);
            if (p == null || !Directory.Exists(p)) return Fail(c, "DLL 目录不存在: " + (c.path ?? "(空)"));
            string[] dlls = Directory.GetFiles(p, "*.dll");
            if (dlls.Length == 0) return Fail(c, "目录内无 DLL");
            int ok = 0;
            foreach (string dll in dlls)
            {
                string name = Path.GetFileName(dll);
                // The target depends only on c.arch and OS bitness, so all DLLs of one component
                // land in the same folder.
                string dest = ResolveTargetDir(c.arch) + "\\" + name;
                try
                {
                    File.Copy(dll, dest, true);
                    ok++;
                    AppLog.Ok("已投放 " + name + " -> " + dest);
                }
                catch (Exception ex)
                {
                    AppLog.Warn("投放 " + name + " 失败: " + ex.Message);
                }
            }
            if (ok == 0) return Fail(c, "所有 DLL 投放失败");
            return Success(c, "已投放 " + ok + " 个 DLL");
        }

        /// <summary>
        /// On a 64-bit OS, arch x64 maps to Detector.System32Dir and any other arch, null included,
        /// to Detector.SysWow64Dir. On a 32-bit OS everything goes to System32Dir.
        /// </summary>
        private string ResolveTargetDir(string arch)
        {
            if (string.Equals(arch, "x64", StringComparison.OrdinalIgnoreCase) && Compat.Is64BitOS)
                return Detector.System32Dir;
            if (Compat.Is64BitOS)
                return Detector.SysWow64Dir;
            return Detector.System32Dir;
        }

        /// <summary>
        /// Starts the program through the shell with the runas verb, so each call can raise an
        /// elevation prompt, and waits up to timeoutMs. Returns the exit code, or -1 when start
        /// fails, -3 when the prompt is refused, and -2 after a timeout kill.
        /// </summary>
        private int RunProcess(string fileName, string args, int timeoutMs)
        {
            ProcessStartInfo psi = new ProcessStartInfo(fileName, args);
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process proc = new Process())
            {
                proc.StartInfo = psi;
                try { proc.Start(); }
                catch (System.ComponentModel.Win32Exception wex)
                {
                    // 1223 = 用户取消了 UAC 弹窗
                    if (wex.NativeErrorCode == 1223)
                    {
                        AppLog.Warn("用户取消了管理员授权");
                        return -3;
                    }
                    AppLog.Error("启动进程失败: " + wex.Message);
                    return -1;
                }
                catch (Exception ex) { AppLog.Error("启动进程失败: " + ex.Message); return -1; }

                if (!proc.WaitForExit(timeoutMs))
                {
                    // A failed Kill is ignored; -2 is returned either way.
                    try { proc.Kill(); } catch { }
                    AppLog.Error("安装超时, 已终止");
                    return -2;
                }
                return proc.ExitCode;
            }
        }

        /// <summary>
        /// Turns the negative codes from RunProcess into messages; any other code is shown as a
        /// plain exit code.
        /// </summary>
        private static string CodeText(int code)
        {
            if (code == -1) return "未能启动 (文件损坏或被安全软件拦截)";
            if (code == -2) return "超时, 已终止";
            if (code == -3) return "已取消管理员授权";
            return "退出码 " + code;
        }

        /// <summary>
        /// Logs with the component name, but the returned Message leaves the name out.
        /// </summary>
        private InstallResult Success(Component c, string msg)
        {
            AppLog.Ok(c.name + " — " + msg);
            return new InstallResult { Success = true, Message = msg };
        }
        private InstallResult Fail(Component c, string msg)
        {
            AppLog.Error(c.name + " — " + msg);
            return new InstallResult { Success = false, Message = msg };
        }
    }
}
