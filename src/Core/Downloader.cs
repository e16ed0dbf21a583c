/*
 * Downloads one component's installer over HTTPS into the 下载缓存 folder under DataRoot and reports
 * the outcome in a DownloadResult rather than throwing. The body is first written to a .part file.
 * It is renamed to its final name only after the optional SHA-256 check against the manifest value
 * passes.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace GameFix.Core
{
    /// <summary>
    /// 官方下载。工程默认不打包大体积第三方组件, 优先使用随程序附带的离线包和用户已有副本。
    /// </summary>
    public static class Downloader
    {
        public class DownloadResult
        {
            public bool Success;
            public string Path;
            public string Message;
        }

        /// <summary>从清单给出的 HTTPS 官方地址下载并校验 SHA-256。</summary>
        public static DownloadResult Download(Component c)
        {
            DownloadResult r = new DownloadResult();
            if (string.IsNullOrEmpty(c.online_url))
            {
                r.Message = "该组件没有可用的官方下载地址; 请使用离线包或自备安装包。";
                return r;
            }
            Uri uri;
            // Relative URLs and any scheme other than https are rejected before any network
            // access.
            if (!Uri.TryCreate(c.online_url, UriKind.Absolute, out uri) || uri.Scheme != "https")
            {
                r.Message = "安全策略: 仅允许 HTTPS 官方下载地址。";
                return r;
            }
            try
            {
                string cache = Path.Combine(AppPaths.DataRoot, "下载缓存");
                Directory.CreateDirectory(cache);
                // The cached name is the component id plus the extension of the URL path,
                // defaulting to .exe. For example, id "abc" with a path ending in setup.msi gives
                // abc.msi, and a path with no extension gives abc.exe.
                string name = c.id + Path.GetExtension(uri.AbsolutePath);
                if (string.IsNullOrEmpty(Path.GetExtension(name))) name += ".exe";
                string partial = Path.Combine(cache, name + ".part");
                string final = Path.Combine(cache, name);
                AppLog.Info("官方下载: " + c.name + " <- " + uri.Host);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
                req.UserAgent = "GameFix/2.0";
                // Timeouts are in milliseconds: 30 s to get a response and 60 s for each read or
                // write.
                req.Timeout = 30000; req.ReadWriteTimeout = 60000;
                req.AllowAutoRedirect = true;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    // 确保最终跳转目标仍为 HTTPS。
                    if (resp.ResponseUri.Scheme != "https")
                        throw new InvalidOperationException("下载被重定向到非 HTTPS 地址");
                    using (Stream input = resp.GetResponseStream())
                    using (FileStream output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[64 * 1024]; int n;
                        while ((n = input.Read(buffer, 0, buffer.Length)) > 0) output.Write(buffer, 0, n);
                    }
                }
                // The hash is checked only when the manifest gives online_sha256. The comparison
                // ignores case, while Sha256 returns lowercase hex.
                if (!string.IsNullOrEmpty(c.online_sha256) &&
                    !string.Equals(OfflineStore.Sha256(partial), c.online_sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SHA256 校验失败, 已拒绝安装");
                // An older file with the same name is deleted first, because File.Move does not
                // overwrite.
                if (File.Exists(final)) File.Delete(final);
                File.Move(partial, final);
                r.Success = true; r.Path = final;
                r.Message = "官方安装包下载完成: " + final;
                AppLog.Ok(r.Message);
            }
            catch (Exception ex)
            {
                r.Message = "官方下载失败: " + ex.Message + "\n可改用随软件提供的离线包。";
                AppLog.Warn(r.Message);
            }
            return r;
        }
    }
}
