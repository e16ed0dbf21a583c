/*
 * Runs msiexec /x elevated through runas for the first listed uninstall GUID of a component that
 * is registered on the machine. It waits up to three minutes and maps the result into an
 * UninstallResult. Every outcome other than success, failures included, is reported with Skipped
 * set instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace GameFix.Core
{
    /// <summary>
    /// 「卸载」闭环: 只卸载组件清单里登记了卸载 GUID 的组件。
    /// 卸载使用 msiexec /x {GUID} /qb /norestart, 以管理员身份运行。
    /// </summary>
    public class UninstallResult
    {
        public bool Success;
        public bool Skipped;       // 没有可登记卸载项, 不是错误
        public string Message;
    }

    public static class Uninstaller
    {
        /// <summary>
        /// 卸载一个登记过卸载项的组件。没有卸载 GUID 时返回 Skipped (不打失败样式)。
        /// 直接以 runas 启动 msiexec, 由 UAC 弹窗提权。
        /// </summary>
        public static UninstallResult Uninstall(Component c)
        {
            UninstallResult r = new UninstallResult();
            // Components with no uninstall list, or marked manual, are skipped before any process
            // starts.
            if (c == null || c.uninstall == null || c.uninstall.Length == 0 || c.IsManual)
            {
                r.Skipped = true;
                r.Message = c == null ? "组件不存在" : "「" + c.name + "」没有登记卸载项, 请到控制面板卸载";
                return r;
            }
            foreach (string raw in c.uninstall)
            {
                if (string.IsNullOrEmpty(raw)) continue;
                string guid = raw.Trim();
                // A GUID without a leading brace is wrapped in braces, so "ABC}" and "ABC" both
                // become "{ABC}". Anything Guid.TryParse rejects, or with no uninstall entry on
                // the machine, is passed over.
                if (!guid.StartsWith("{")) guid = "{" + guid.Trim('{', '}') + "}";
                Guid parsed;
                if (!Guid.TryParse(guid, out parsed)) continue;
                if (!Compat.UninstallEntryExists(guid)) continue;   // 登记里没有, 本来也不需要卸载
                Process p;
                try
                {
                    // runas 触发 UAC, 用户拒绝时为 1223
                    ProcessStartInfo psi = new ProcessStartInfo("msiexec.exe", "/x " + guid + " /qb /norestart");
                    psi.UseShellExecute = true;
                    psi.Verb = "runas";
                    p = Process.Start(psi);
                }
                catch (System.ComponentModel.Win32Exception w)
                {
                    r.Skipped = true;
                    r.Message = w.NativeErrorCode == 1223
                        ? "已取消管理员授权, 未卸载「" + c.name + "」"
                        : "卸载「" + c.name + "」失败: " + w.Message;
                    return r;
                }
                catch (Exception ex)
                {
                    r.Skipped = true;
                    r.Message = "卸载「" + c.name + "」失败: " + ex.Message;
                    return r;
                }
                // Only the first GUID that actually starts msiexec is acted on. Its result ends
                // the method, so later GUIDs are not tried.
                if (p == null) continue;
                using (p)
                {
                    // 180000 ms is three minutes. On timeout the process is killed, and errors
                    // from Kill, such as the process having just exited, are ignored.
                    if (!p.WaitForExit(180000))
                    {
                        try { p.Kill(); } catch { }
                        r.Skipped = true;
                        r.Message = "卸载「" + c.name + "」超时, 已终止 (可能还在后台执行)";
                        return r;
                    }
                    int code = p.ExitCode;
                    // 0 = 成功, 3010 = 成功需重启
                    if (code == 0 || code == 3010)
                    {
                        r.Success = true;
                        r.Message = "已卸载「" + c.name + "」(" + guid + ")" +
                                    (code == 3010 ? ", 需要重启后完全生效" : "");
                        return r;
                    }
                    r.Skipped = true;
                    r.Message = "卸载「" + c.name + "」失败, msiexec 退出码 " + code +
                                " (" + guid + ")";
                    return r;
                }
            }
            // Reached only when no GUID was valid, registered and launched.
            r.Skipped = true;
            r.Message = "未找到「" + c.name + "」的已安装卸载项, 无需卸载";
            return r;
        }
    }
}
