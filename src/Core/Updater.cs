/*
 * Checks a remote JSON manifest for a newer version, downloads the new executable into a temp
 * folder and checks its SHA-256, then hands over to a second process that overwrites the running
 * executable and relaunches it. Check returns an UpdateInfo only when the remote version is newer.
 * Download streams that UpdateInfo's url into DownloadDir and reports percentages. LaunchApply
 * starts the downloaded file with "--apply-update <pid> <path>", after which the caller exits.
 * RunApply, in the new process, waits for that pid and then retries the copy. A skipped version is
 * kept in a small file under local app data, and CleanupOld removes day-old downloads.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace GameFix.Core
{
    /// <summary>
    /// In-app self update. The owner uploads `version.json` with content like:
    /// {
    ///   "version": "0.9.0",
    ///   "url":     "…download address…",
    ///   "size":    7589888,
    ///   "sha256":  "…required…"
    /// }
    /// </summary>
    public static class Updater
    {
        // The URL the client probes by default.
        public const string DefaultCheckUrl = "https://updates.example/gamefix/version.json";
        public const string DefaultPage     = "https://updates.example/gamefix/";
        private const int DownloadTimeoutMs = 60000;

        /// <summary>
        /// Recomputed on each access. Download writes here, LaunchApply uses it as the child's
        /// working directory, and CleanupOld prunes it.
        /// </summary>
        public static string DownloadDir
        {
            get { return Path.Combine(Path.GetTempPath(), "GameFixUpdate"); }
        }

        /// <summary>
        /// Only GetSkipVersion and SetSkipVersion read or write this file, which sits in a GameFix
        /// folder under local application data.
        /// </summary>
        private static string SkipFile
        {
            get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GameFix"), "update.skip"); }
        }

        // ------------------------------------------------------ versions

        /// <summary>-1 if a &lt; b, 0 if equal, 1 if a &gt; b. Versions like "0.9.0" compare numerically.</summary>
        public static int CompareVersion(string a, string b)
        {
            // The shorter list is padded with zeros, so "1.2" equals "1.2.0". Parts compare as
            // integers, so "0.10" vs "0.9" gives 10 > 9 and returns 1.
            var av = Split(a);
            var bv = Split(b);
            int n = Math.Max(av.Length, bv.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < av.Length ? av[i] : 0;
                int y = i < bv.Length ? bv[i] : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        /// <summary>
        /// A null or empty version gives an empty array, which compares like all zeros. One leading
        /// run of v/V is stripped, and a part with no leading digits becomes 0, so "v1.x.3" yields
        /// [1,0,3].
        /// </summary>
        private static int[] Split(string v)
        {
            if (string.IsNullOrEmpty(v)) return new int[0];
            var parts = v.Trim().TrimStart('v', 'V').Split('.');
            var ints  = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                string s = parts[i];
                int n = 0;
                // take the leading digits so "0.9.0-beta" → 0-9-0
                int j = 0;
                while (j < s.Length && s[j] >= '0' && s[j] <= '9') j++;
                // If the digit run overflows int, TryParse fails and leaves n at 0, so that part
                // counts as zero.
                if (j > 0) int.TryParse(s.Substring(0, j), NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
                ints[i] = n;
            }
            return ints;
        }

        // ------------------------------------------------------ check

        public static UpdateInfo Check(string currentVersion, string checkUrl, int timeoutMs, out string error)
        {
            // Null is returned both when no update is needed and on failure; only a non-null error
            // tells them apart.
            error = null;
            try
            {
                if (string.IsNullOrEmpty(checkUrl)) checkUrl = DefaultCheckUrl;
                var req = (HttpWebRequest)WebRequest.Create(checkUrl);
                req.Method  = "GET";
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.AllowAutoRedirect = true;
                req.UserAgent = "CalveVioGameFix/" + currentVersion;
                // Bypasses local HTTP caches so a freshly uploaded manifest is seen at once.
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                string json;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    json = sr.ReadToEnd();
                }
                var info = new JavaScriptSerializer().Deserialize<UpdateInfo>(json);
                if (info == null || string.IsNullOrEmpty(info.version))
                {
                    error = "更新信息格式不对";
                    return null;
                }
                // An equal or older remote version returns null with error still null, meaning "up
                // to date": remote "0.9.0" against current "0.9.0" compares to 0.
                if (CompareVersion(info.version, currentVersion) <= 0) return null;
                return info;
            }
            catch (WebException wex)
            {
                // A WebException that carries a response is an HTTP status failure, such as 404,
                // and its code is reported. Without a response it was a connection or timeout
                // failure.
                var hr = wex.Response as HttpWebResponse;
                error = hr != null ? "服务器返回 " + ((int)hr.StatusCode) : "连不上更新服务器";
                return null;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        // ------------------------------------------------------ download

        public static string Download(UpdateInfo info, Action<int> onPercent, out string error)
        {
            // Both a url and a sha256 are required. Without an expected hash the download is
            // refused rather than run unchecked.
            error = null;
            if (info == null || string.IsNullOrEmpty(info.url))
            {
                error = "服务器没有提供下载地址";
                return null;
            }
            if (string.IsNullOrEmpty(info.sha256))
            {
                error = "服务器没有提供校验值, 不能确认下载的文件";
                return null;
            }
            try
            {
                if (!Directory.Exists(DownloadDir)) Directory.CreateDirectory(DownloadDir);
            }
            catch (Exception ex)
            {
                error = "无法创建临时目录: " + ex.Message;
                return null;
            }
            // The name depends only on the version, so downloading the same version again
            // overwrites the earlier file through FileMode.Create.
            string name = "老杨游戏运行库_" + info.version + ".exe";
            string path = Path.Combine(DownloadDir, name);

            try
            {
                var req = (HttpWebRequest)WebRequest.Create(info.url);
                req.Method = "GET";
                req.Timeout = DownloadTimeoutMs;
                req.ReadWriteTimeout = DownloadTimeoutMs;
                req.AllowAutoRedirect = true;
                req.UserAgent = "CalveVioGameFix/update";
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var src = resp.GetResponseStream())
                using (var dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Total comes from Content-Length, else the manifest size, else 0. With 0, no
                    // progress is reported until the final 100.
                    long total = resp.ContentLength > 0 ? resp.ContentLength : (info.size > 0 ? info.size : 0);
                    var buf = new byte[16 * 1024];
                    long got = 0;
                    int last = -1;
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        dst.Write(buf, 0, n);
                        got += n;
                        if (total > 0 && onPercent != null)
                        {
                            // Example: 3,794,944 of 7,589,888 bytes gives 50. The callback fires
                            // only when the integer changes, and the value is capped at 100 if the
                            // size was underestimated.
                            int pct = (int)(got * 100 / total);
                            if (pct > 100) pct = 100;
                            if (pct != last) { last = pct; onPercent(pct); }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Removes the partial file so a truncated download is never left behind.
                TryDelete(path);
                error = "下载失败: " + ex.Message;
                return null;
            }

            // Runs after the using block has closed the file, so the hash covers all written
            // bytes. Sha256 returns "" on a read failure, which cannot match a non-blank expected
            // hash, so the file is deleted.
            if (!string.Equals(Sha256(path), info.sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(path);
                error = "下载的文件校验不通过, 已丢弃";
                return null;
            }
            // Sent even when total was unknown, so callers always see completion after
            // verification.
            if (onPercent != null) onPercent(100);
            return path;
        }

        /// <summary>
        /// Produces 64 lowercase hex characters. The caller compares ignoring case, so an uppercase
        /// hash in the manifest still matches.
        /// </summary>
        private static string Sha256(string path)
        {
            try
            {
                using (var sha = new SHA256Managed())
                using (var fs = File.OpenRead(path))
                {
                    byte[] h = sha.ComputeHash(fs);
                    var sb = new StringBuilder(h.Length * 2);
                    foreach (byte b in h) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        // ------------------------------------------------------ apply

        /// <summary>
        /// Launches the downloaded exe in --apply-update mode; it copies itself over the
        /// current one and relaunches. The caller must then call Application.Exit().
        /// </summary>
        public static bool LaunchApply(string downloadedExe, out string error)
        {
            error = null;
            try
            {
                // The child would copy a file onto itself if the download path were the running
                // executable, so that case is rejected up front.
                string self = Application.ExecutablePath;
                if (string.Equals(Path.GetFullPath(downloadedExe), Path.GetFullPath(self), StringComparison.OrdinalIgnoreCase))
                {
                    error = "下载文件与当前程序是同一个文件";
                    return false;
                }
                var psi = new ProcessStartInfo(downloadedExe);
                // Builds, for example, --apply-update 1234 "<current exe path>". The path is
                // quoted so spaces survive as one argument.
                psi.Arguments = "--apply-update " + Process.GetCurrentProcess().Id + " \"" + self + "\"";
                psi.UseShellExecute = false;
                psi.WorkingDirectory = DownloadDir;
                var p = Process.Start(psi);
                if (p == null) { error = "无法启动更新程序"; return false; }
                // True only means the child started. The caller must exit so the child's wait ends
                // and the target file is released.
                return true;
            }
            catch (Exception ex)
            {
                error = "启动更新程序失败: " + ex.Message;
                return false;
            }
        }

        // ------------------------------------------------- apply-update entry

        /// <summary>
        /// Runs as an extra GameFix process with --apply-update. Arguments are passed on argv:
        /// --apply-update &lt;oldPid&gt; &lt;targetExeFullPath&gt;
        /// It waits for the old process to exit, copies itself over target, relaunches.
        /// Returns process exit code.
        /// </summary>
        public static int RunApply(string oldPidText, string targetExe, string selfPath)
        {
            int oldPid;
            // Exit codes: 2 for a bad pid or an empty target, 0 after a successful copy and
            // relaunch, 3 when every copy attempt failed.
            if (!int.TryParse(oldPidText, out oldPid) || string.IsNullOrEmpty(targetExe)) return 2;
            try
            {
                // GetProcessById throws if the old process is already gone. The empty catch treats
                // that as "already exited", and the wait is bounded at 60 seconds.
                var p = Process.GetProcessById(oldPid);
                if (!p.HasExited) p.WaitForExit(DownloadTimeoutMs);
            }
            catch { }
            // The OS sometimes still has the file locked for a moment after exit.
            System.Threading.Thread.Sleep(400);

            // Up to 30 attempts, 400 ms apart, which is about 12 seconds of retrying after the
            // initial pause. Each attempt overwrites the target and starts it from its own
            // directory.
            for (int tries = 0; tries < 30; tries++)
            {
                try
                {
                    File.Copy(selfPath, targetExe, true);
                    var psi = new ProcessStartInfo(targetExe);
                    psi.WorkingDirectory = Path.GetDirectoryName(targetExe);
                    Process.Start(psi);
                    return 0;
                }
                catch (Exception ex)
                {
                    // Only the last failed attempt reports to the user. The dialog is guarded so a
                    // UI failure still yields exit code 3.
                    if (tries == 29)
                    {
                        try
                        {
                            MessageBox.Show("自动更新没能覆盖原文件, 请手动把新版本复制到:\n" + targetExe + "\n\n原因: " + ex.Message,
                                "老杨游戏运行库 - 更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        catch { }
                        return 3;
                    }
                    System.Threading.Thread.Sleep(400);
                }
            }
            return 3;
        }

        // ------------------------------------------------------ skip-version

        public static string GetSkipVersion()
        {
            try
            {
                // Returns a trimmed version string, or "" when the file is missing or unreadable.
                if (File.Exists(SkipFile)) return File.ReadAllText(SkipFile, Encoding.UTF8).Trim();
            }
            catch { }
            return "";
        }

        public static void SetSkipVersion(string version)
        {
            try
            {
                string dir = Path.GetDirectoryName(SkipFile);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Null is stored as an empty file. Write failures are ignored, so the skip choice
                // may simply not persist.
                File.WriteAllText(SkipFile, version ?? "", Encoding.UTF8);
            }
            catch { }
        }

        // ------------------------------------------------------ cleanup

        public static void CleanupOld()
        {
            try
            {
                // Only files whose last write is more than one day old are deleted. Per-file
                // errors, such as a locked file, are skipped so the rest are still processed.
                if (!Directory.Exists(DownloadDir)) return;
                foreach (var f in Directory.GetFiles(DownloadDir))
                {
                    try { if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-1)) File.Delete(f); }
                    catch { }
                }
            }
            catch { }
        }

        private static void TryDelete(string path)
        {
            // Ignores failures so cleanup never replaces the error message the caller is about to
            // return.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
