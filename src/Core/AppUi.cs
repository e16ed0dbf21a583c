/*
 * Provides the shared plumbing used across the tool: a process-wide log that appends timestamped
 * lines to a UTF-8 file and also raises an event for each line, a Windows name/edition/build
 * detector computed once in a static constructor, small size and version helpers, and lazily
 * resolved paths to the runtime library folder and its manifest. Registry reads that must target
 * the 32-bit or 64-bit view go through the P/Invoke helpers in Compat, which OsInfo also uses for
 * the OS bitness. Until AppLog.Init opens the file, or if opening fails, lines reach only OnLine
 * subscribers. AppPaths caches each value on first read, so later changes to LibraryRoot do not
 * alter an already computed DataFolder or ManifestPath.
 */
using System;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

namespace GameFix.Core
{
    /// <summary>运行程序日志。</summary>
    public static class AppLog
    {
        /// <summary>
        /// Guards _writer for both Init and every write, so lines from several threads do not
        /// interleave in the file.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Null until Init succeeds, or again after Init fails; writes then skip the file without
        /// error.
        /// </summary>
        private static StreamWriter _writer;
        public delegate void LogHandler(string line);
        /// <summary>
        /// Handlers get the same formatted line that goes to the file, on the logging thread and
        /// outside the lock.
        /// </summary>
        public static event LogHandler OnLine;

        /// <summary>
        /// Opens the file in append mode, creating its folder first; any failure leaves _writer
        /// null so logging degrades to event-only.
        /// </summary>
        public static void Init(string logPath)
        {
            lock (Sync)
            {
                try
                {
                    string dir = Path.GetDirectoryName(logPath);
                    // GetDirectoryName yields an empty result for a bare file name, in which case
                    // no folder is created.
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    _writer = new StreamWriter(logPath, true, System.Text.Encoding.UTF8);
                }
                catch { _writer = null; }
            }
        }

        /// <summary>
        /// Level tags are padded to five characters so messages line up, e.g. "[14:03:22] OK
        /// copied".
        /// </summary>
        public static void Info(string msg) { Write("INFO ", msg); }
        public static void Ok(string msg) { Write("OK   ", msg); }
        public static void Warn(string msg) { Write("WARN ", msg); }
        public static void Error(string msg) { Write("ERROR", msg); }

        private static void Write(string level, string msg)
        {
            // Only the time of day is stamped, no date, and the line is built before the lock is
            // taken.
            string line = string.Format("[{0}] {1} {2}", DateTime.Now.ToString("HH:mm:ss"), level, msg);
            lock (Sync)
            {
                // Flushing after each line keeps the file complete if the process ends abruptly;
                // write errors are swallowed.
                try { if (_writer != null) { _writer.WriteLine(line); _writer.Flush(); } }
                catch { }
            }
            // Copying the delegate to a local avoids a race with unsubscription between the null
            // check and the call; an exception from one handler stops the remaining handlers for
            // that line but never reaches the caller.
            var h = OnLine;
            if (h != null) { try { h(line); } catch { } }
        }
    }

    /// <summary>Windows 版本识别。</summary>
    public static class OsInfo
    {
        /// <summary>
        /// Set once by the static constructor; the properties below only return them.
        /// </summary>
        private static string _tag;
        private static string _name;
        private static string _edition;
        private static string _build;
        private static bool _is64;

        /// <summary>
        /// Combines the major/minor from Environment.OSVersion with build, edition and display
        /// version read from the CurrentVersion registry key, then derives tag, name, edition text
        /// and build text.
        /// </summary>
        static OsInfo()
        {
            var v = Environment.OSVersion.Version;
            int major = v.Major, minor = v.Minor;

            // Windows 10/11 共用相同的主/次版本 10.0; 必须看 build 区分。
            // Build ≥ 22000 才是 Windows 11 (22000 起)。
            string productName = null, editionId = null, displayVer = null;
            // Stays 0 when the key or value is missing or not numeric, which makes the 10.0 branch
            // below report Windows 10.
            int build = 0;
            // Any exception while reading leaves all values at their defaults, so the mapping
            // below runs on empty input.
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (k != null)
                    {
                        int.TryParse(Convert.ToString(k.GetValue("CurrentBuildNumber")), out build);
                        editionId = Convert.ToString(k.GetValue("EditionID"));
                        productName = Convert.ToString(k.GetValue("ProductName"));
                        displayVer = Convert.ToString(k.GetValue("DisplayVersion"));
                        // DisplayVersion (e.g. "22H2") is preferred; ReleaseId (e.g. "1909") is
                        // the fallback when it is empty.
                        if (string.IsNullOrEmpty(displayVer)) displayVer = Convert.ToString(k.GetValue("ReleaseId"));
                    }
                }
            }
            catch { }

            // Checked in this order; anything unmatched defaults to Windows 10. Example: 10.0 with
            // build 19045 gives "win10", with build 22631 gives "win11".
            if (major == 10 && minor == 0) { bool w11 = build >= 22000; _tag = w11 ? "win11" : "win10"; _name = w11 ? "Windows 11" : "Windows 10"; }
            else if (major == 6 && minor == 2) { _tag = "win8"; _name = "Windows 8"; }
            else if (major == 6 && minor == 1) { _tag = "win7"; _name = "Windows 7"; }
            else if (major == 6 && minor == 3) { _tag = "win81"; _name = "Windows 8.1"; }
            else if (major == 6 && minor == 0) { _tag = "winvista"; _name = "Windows Vista"; }
            else if (major == 5) { _tag = "winxp"; _name = "Windows XP"; }
            else { _tag = "win10"; _name = "Windows 10"; }

            // ProductName is consulted only when EditionID maps to nothing.
            _edition = MapEdition(editionId);
            if (_edition.Length == 0) _edition = MapEditionFromName(productName);
            // 中文专业版的 ProductName 常是英文 "Windows 10 Pro", 此时 EditionID 必须领先
            _build = build > 0 ? build.ToString() : (v.Build > 0 ? v.Build.ToString() : "");
            // Example: build 22631 with DisplayVersion "23H2" gives "22631 / 23H2"; a display
            // version equal to the build is not repeated, and a registry build of 0 falls back to
            // the OSVersion build.
            if (!string.IsNullOrEmpty(displayVer) && displayVer != _build)
                _build = (_build.Length > 0 ? _build + " / " : "") + displayVer; // 如 22H2

            // OS bitness, not process bitness, so a 32-bit process on 64-bit Windows still reports
            // x64.
            _is64 = Compat.Is64BitOS;
        }

        public static string Tag { get { return _tag; } }
        public static string Name { get { return _name; } }
        public static bool Is64 { get { return _is64; } }
        /// <summary>
        /// Read live from Environment each time rather than cached.
        /// </summary>
        public static Version Version { get { return Environment.OSVersion.Version; } }
        public static string Edition { get { return _edition; } }
        public static string Build { get { return _build; } }
        /// <summary>
        /// Example: "Windows 11 专业版 · x64"; the edition part is dropped when empty.
        /// </summary>
        public static string Display { get { return _name + (_edition.Length > 0 ? " " + _edition : "") + " · " + Architecture; } }
        public static string Detail
        {
            get
            {
                // Same as Display plus the build text, e.g. "Windows 10 家庭中文版 · x64 · 内部版本 19045 /
                // 22H2".
                var s = _name;
                if (_edition.Length > 0) s += " " + _edition;
                s += " · " + Architecture;
                if (_build.Length > 0) s += " · 内部版本 " + _build;
                return s;
            }
        }

        private static string MapEdition(string editionId)
        {
            // Trimmed and upper-cased so matching ignores case; the N variants map to the same
            // text as their base edition, and null or unknown IDs give "", which triggers the
            // ProductName fallback.
            switch ((editionId ?? "").Trim().ToUpperInvariant())
            {
                case "PROFESSIONAL": case "PROFESSIONALN": return "专业版";
                case "CORE": case "COREN": return "家庭版";
                case "CORECOUNTRYSPECIFIC": return "家庭中文版";
                case "CORESINGLELANGUAGE": return "家庭单语言版";
                case "ENTERPRISE": case "ENTERPRISEN": return "企业版";
                case "ENTERPRISES":
                case "ENTERPRISESN":
                    return "企业版 LTSC";
                case "EDUCATION": case "EDUCATIONN": return "教育版";
                case "PROFESSIONALEDUCATION": return "专业教育版";
                case "PROFESSIONALWORKSTATION": return "专业工作站版";
                case "ULTIMATE": case "ULTIMATEN": return "旗舰版";
                case "STARTER": return "简易版";
                case "SERVERSTANDARD": return "Server 标准版";
                case "SERVERDATACENTER": return "Server 数据中心版";
                default: return "";
            }
        }

        private static string MapEditionFromName(string productName)
        {
            // Substring tests run in this order and the first hit wins, e.g. "Windows 7
            // Professional" gives 专业版; WORKSTATION is only looked at once PROFESSIONAL matched.
            string n = (productName ?? "").ToUpperInvariant();
            if (n.Length == 0) return "";
            if (n.IndexOf("ULTIMATE") >= 0) return "旗舰版";
            if (n.IndexOf("PROFESSIONAL") >= 0) return (n.IndexOf("WORKSTATION") >= 0) ? "专业工作站版" : "专业版";
            if (n.IndexOf("EDUCATION") >= 0) return "教育版";
            if (n.IndexOf("ENTERPRISE") >= 0) return "企业版";
            if (n.IndexOf("HOME") >= 0) return "家庭版";
            if (n.IndexOf("SERVER") >= 0) return "服务器版";
            return "";
        }

        /// <summary>真实 Windows 目录, 例如 C:\Windows 或 D:\Windows。</summary>
        public static string WindowsDir
        {
            get
            {
                // Asks kernel32 for the directory into a 260-character buffer; if the call leaves
                // it empty or throws, the folder is derived as the parent of the System folder,
                // e.g. C:\Windows\System32 gives C:\Windows.
                try
                {
                    var sb = new System.Text.StringBuilder(260);
                    GetWindowsDirectoryW(sb, 260);
                    if (sb.Length > 0) return sb.ToString();
                }
                catch { }
                return Path.GetDirectoryName(Path.GetDirectoryName(
                    Environment.GetFolderPath(Environment.SpecialFolder.System)));
            }
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool GetWindowsDirectoryW(System.Text.StringBuilder lpBuffer, uint nBufferLength);

        /// <summary>
        /// Windows 8 is 6.2, so 6.1 gives false and 6.2, 6.3 or 10.0 give true.
        /// </summary>
        public static bool IsWin8OrLater { get { return Version.Major > 6 || (Version.Major == 6 && Version.Minor >= 2); } }
        /// <summary>
        /// Follows OS bitness from Compat.Is64BitOS.
        /// </summary>
        public static string Architecture { get { return _is64 ? "x64" : "x86"; } }
    }

    public static class Util
    {
        /// <summary>
        /// Divides by 1024 until under 1024 or at GB, the largest unit, so 1536 gives "1.5 KB" and
        /// zero or negative gives "0 B"; the decimal separator follows the current culture.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            if (bytes <= 0) return "0 B";
            double d = bytes; string[] u = { "B", "KB", "MB", "GB" }; int i = 0;
            while (d >= 1024 && i < u.Length - 1) { d /= 1024; i++; }
            return string.Format("{0:0.##} {1}", d, u[i]);
        }

        public static bool VersionAtLeast(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            Version va, vb;
            if (!TryParseVersion(a, out va) || !TryParseVersion(b, out vb)) return false;
            return va >= vb;
        }

        private static bool TryParseVersion(string s, out Version v)
        {
            v = null;
            if (s == null) return false;
            var parts = s.Trim().Split(new[] { '.', '-', ' ' });
            if (parts.Length == 0) return false;
            int[] n = new int[4];
            for (int i = 0; i < parts.Length && i < 4; i++)
            {
                int x; if (!int.TryParse(parts[i], out x)) break; n[i] = x;
            }
            v = new Version(n[0], n[1], n[2], n[3]);
            return true;
        }

        /// <summary>
        /// Null when the file is absent or reading throws; FileVersion itself may be null for a
        /// file without a version resource.
        /// </summary>
        public static string FileVersionOf(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var vi = FileVersionInfo.GetVersionInfo(path);
                return vi.FileVersion;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// 运行库目录定位: 从程序所在目录起, 向上最多三级寻找数据目录、清单或 components 目录。
    /// </summary>
    public static class AppPaths
    {
        /// <summary>
        /// Null or empty means the value is resolved again on the next read.
        /// </summary>
        private static string _libraryRoot;
        private static string _manifestPath;
        private static string _dataFolder;

        public static string LibraryRoot
        {
            // Resolved through ResolveRoot on first read; assigning null or empty makes the next
            // read resolve again.
            get
            {
                if (!string.IsNullOrEmpty(_libraryRoot)) return _libraryRoot;
                _libraryRoot = ResolveRoot();
                return _libraryRoot;
            }
            set { _libraryRoot = value; }
        }

        /// <summary>数据目录名: 存在 RuntimeFiles 时用它, 否则用“运行库文件”。</summary>
        public static string DataFolder
        {
            // Decided once from what exists on disk under LibraryRoot at first read.
            get
            {
                if (_dataFolder != null) return _dataFolder;
                _dataFolder = Directory.Exists(Path.Combine(LibraryRoot, "RuntimeFiles"))
                    ? "RuntimeFiles"
                    : "运行库文件";
                return _dataFolder;
            }
        }

        /// <summary>
        /// Forward-slash form of the data folder name, e.g. "RuntimeFiles/".
        /// </summary>
        public static string DataPrefix { get { return DataFolder + "/"; } }

        public static string DataRoot { get { return Path.Combine(LibraryRoot, DataFolder); } }

        // 清单默认位于数据目录下。
        public static string ManifestPath
        {
            // Defaults to manifest.json inside DataRoot and is cached until assigned.
            get
            {
                if (!string.IsNullOrEmpty(_manifestPath)) return _manifestPath;
                _manifestPath = Path.Combine(DataRoot, "manifest.json");
                return _manifestPath;
            }
            set { _manifestPath = value; }
        }

        private static string ResolveRoot()
        {
            // Checks the program folder and up to three parents, nearest first, and within each
            // runs the six tests below in priority order; the first hit wins and the program
            // folder is the fallback. Example: exe in root\bin\Release with root\RuntimeFiles
            // present resolves to root on the third candidate.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates = {
                baseDir,
                Path.GetFullPath(Path.Combine(baseDir, "..")),
                Path.GetFullPath(Path.Combine(Path.Combine(baseDir, ".."), "..")),
                Path.GetFullPath(Path.Combine(Path.Combine(Path.Combine(baseDir, ".."), ".."), "..")),
            };
            foreach (string c in candidates)
            {
                try
                {
                    // 新版优先
                    if (File.Exists(Path.Combine(Path.Combine(c, "RuntimeFiles"), "manifest.json"))) return c;
                    if (Directory.Exists(Path.Combine(c, "RuntimeFiles"))) return c;
                    if (File.Exists(Path.Combine(Path.Combine(c, "运行库文件"), "manifest.json"))) return c;
                    if (Directory.Exists(Path.Combine(c, "运行库文件"))) return c;
                    if (File.Exists(Path.Combine(c, "manifest.json"))) return c;
                    if (Directory.Exists(Path.Combine(c, "components"))) return c;
                }
                catch { }
            }
            return baseDir;
        }

        public static string LogPath
        {
            // Per-user LocalApplicationData\GameFix\gamefix.log, independent of LibraryRoot and
            // computed on each read.
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "GameFix");
                return Path.Combine(dir, "gamefix.log");
            }
        }

        public static string SampleGame
        {
            get
            {
                // Looks under LibraryRoot\docs\samples first, then under a 源码与文档 folder beside the
                // root; null when neither file exists.
                string sample = Path.Combine(Path.Combine(Path.Combine(LibraryRoot,
                    "docs"), "samples"), "LegacyGameDemo.exe");
                string parent = Path.GetFullPath(Path.Combine(Path.Combine(LibraryRoot, ".."), "源码与文档"));
                string legacy = Path.Combine(Path.Combine(Path.Combine(parent,
                    "docs"), "samples"), "LegacyGameDemo.exe");
                string[] paths = { sample, legacy };
                foreach (string p in paths)
                {
                    try { if (File.Exists(p)) return p; }
                    catch { }
                }
                return null;
            }
        }
    }

    /// <summary>
    /// 注册表访问适配: 32 位进程在 64 位 Windows 上受 WOW64 重定向影响,
    /// 因此通过 P/Invoke 显式指定 KEY_READ | KEY_WOW64_{32,64}KEY 读取 HKLM,
    /// 并逐项枚举卸载注册表键按 GUID 比较。
    /// </summary>
    internal static class Compat
    {
        /// <summary>
        /// The predefined HKLM handle exceeds int range, hence unchecked; new IntPtr(int)
        /// sign-extends it on 64-bit, matching the Windows definition of this handle.
        /// </summary>
        private const int HKEY_LOCAL_MACHINE = unchecked((int)0x80000002);
        private const int KEY_READ = 0x00020019;
        private const int KEY_WOW64_64KEY = 0x0100;
        /// <summary>
        /// View flags pick the 64-bit or 32-bit registry regardless of the process's own bitness.
        /// </summary>
        private const int KEY_WOW64_32KEY = 0x0200;
        private const int ERROR_SUCCESS = 0;

        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern int RegOpenKeyEx(IntPtr hKey, string lpSubKey, int ulOptions, int samDesired, out IntPtr phkResult);

        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegCloseKey(IntPtr hKey);

        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, IntPtr lpReserved, out uint lpType, byte[] lpData, ref int lpcbData);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process(IntPtr hProcess, out bool wow64Process);

        public static bool Is64BitOS
        {
            get
            {
                // An 8-byte pointer means a 64-bit process, which can only run on 64-bit Windows;
                // a 32-bit process is on 64-bit Windows only when running under WOW64. A failed or
                // throwing call reports 32-bit.
                if (IntPtr.Size == 8) return true;
                try
                {
                    bool v;
                    if (!IsWow64Process(System.Diagnostics.Process.GetCurrentProcess().Handle, out v))
                        return false;
                    return v;
                }
                catch { return false; }
            }
        }

        /// <summary>读取 HKLM\subKey 下的值。want64: true 取 64 位注册表视图。found=false 表示键/值不存在。</summary>
        public static bool TryReadLocalMachine(string subKey, string valueName, bool want64, out object value, out bool found)
        {
            // Returns false only for an empty subkey or a key that cannot be opened; returns true
            // with found=false when the key opens but the value is missing, empty or unreadable.
            value = null;
            found = false;
            // Accepts forward slashes and a leading backslash, e.g. "/SOFTWARE/Foo" becomes
            // "SOFTWARE\Foo".
            string norm = (subKey ?? "").Replace('/', '\\').TrimStart('\\');
            if (norm.Length == 0) return false;
            IntPtr hKey = IntPtr.Zero;
            int sam = KEY_READ;
            // On 32-bit Windows no view flag is added.
            if (Is64BitOS) sam |= want64 ? KEY_WOW64_64KEY : KEY_WOW64_32KEY;
            int r = RegOpenKeyEx(new IntPtr(HKEY_LOCAL_MACHINE), norm, 0, sam, out hKey);
            if (r != ERROR_SUCCESS) return false;
            try
            {
                uint type = 0;
                int size = 0;
                // The first call passes a null buffer only to learn the value's byte size.
                r = RegQueryValueEx(hKey, valueName ?? string.Empty, IntPtr.Zero, out type, null, ref size);
                if (r != ERROR_SUCCESS || size <= 0) return true; // 键在, 仅值不存在
                byte[] buf = new byte[size];
                int total = size;
                // total comes back as the bytes actually written, which DecodeValue uses; if the
                // value grew between the two calls this read fails and found stays false.
                r = RegQueryValueEx(hKey, valueName ?? string.Empty, IntPtr.Zero, out type, buf, ref total);
                if (r != ERROR_SUCCESS) return true;
                value = DecodeValue(buf, total, type);
                found = true;
                return true;
            }
            finally { RegCloseKey(hKey); }
        }

        private static object DecodeValue(byte[] data, int size, uint type)
        {
            // Strings are decoded as UTF-16 with trailing nulls trimmed, DWORD and QWORD read
            // little-endian, e.g. bytes 01 00 00 00 give 1; too-short numbers, binary and unlisted
            // types return the raw byte array.
            if (size <= 0) return null;
            switch (type)
            {
                case 1: // REG_SZ
                case 2: // REG_EXPAND_SZ
                    return System.Text.Encoding.Unicode.GetString(data, 0, size).TrimEnd('\0');
                case 4: // REG_DWORD
                    if (size >= 4) return BitConverter.ToInt32(data, 0);
                    break;
                case 11: // REG_QWORD
                    if (size >= 8) return BitConverter.ToInt64(data, 0);
                    break;
                case 7: // REG_MULTI_SZ
                    {
                        var txt = System.Text.Encoding.Unicode.GetString(data, 0, size).TrimEnd('\0');
                        // Example: "a\0b\0\0" is trimmed to "a\0b" and split into "a" and "b".
                        return txt.Split('\0');
                    }
                case 3: case 5: case 6: break; // REG_BINARY / REG_DWORD_BIG_ENDIAN / REG_LINK
            }
            return data;
        }

        /// <summary>
        /// 判断指定 GUID(带或不带花括号) 的卸载注册表项是否存在;
        /// SystemComponent=1 的项不算已安装。
        /// </summary>
        public static bool UninstallEntryExists(string guid)
        {
            // Compares the GUID, ignoring braces and case, against every subkey name under both
            // parents, each opened in the 32-bit and, on 64-bit Windows, the 64-bit view; a match
            // flagged SystemComponent=1 is skipped and the search goes on.
            if (string.IsNullOrEmpty(guid)) return false;
            // "{ABC}" and "ABC" both become "ABC", so callers may pass either form.
            string id = guid.Trim().Trim('{', '}');
            // 须同时检查两个视图(KEY_WOW64_64KEY 与 KEY_WOW64_32KEY), 二者任一存在即认为已安装。
            string[] parents = {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
            };
            foreach (string parent in parents)
            {
                foreach (bool want64 in new[] { false, true })
                {
                    if (want64 && !Is64BitOS) continue;
                    try
                    {
                        IntPtr h = IntPtr.Zero;
                        int sam = KEY_READ | (want64 ? KEY_WOW64_64KEY : KEY_WOW64_32KEY);
                        int r = RegOpenKeyEx(new IntPtr(HKEY_LOCAL_MACHINE), parent, 0, sam, out h);
                        if (r != ERROR_SUCCESS) continue;
                        try
                        {
                            // Enumerates from index 0 until RegEnumKeyEx returns non-zero, whether
                            // end of list or an error.
                            for (int i = 0; ; i++)
                            {
                                var entry = new SubKeyEntry();
                                int er = entry.Enum(h, i);
                                if (er != ERROR_SUCCESS) break;
                                string child = entry.Name;
                                if (child == null) continue;
                                string childGuid = child.Trim('{', '}');
                                if (!string.Equals(childGuid, id, StringComparison.OrdinalIgnoreCase))
                                    continue;
                                object sc;
                                bool scExists;
                                // Read through the same view as the match, and compared as text so
                                // a DWORD 1 or a string "1" both count.
                                if (TryReadLocalMachine(parent + "\\" + child, "SystemComponent", want64, out sc, out scExists)
                                    && scExists && sc != null && sc.ToString() == "1")
                                    continue; // 系统组件不按已安装处理
                                return true;
                            }
                        }
                        finally { RegCloseKey(h); }
                    }
                    catch { }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Wraps RegEnumKeyEx for one index; Name is set only when the call succeeds, and a fresh
    /// instance is used per index.
    /// </summary>
    internal class SubKeyEntry
    {
        public string Name;
        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern int RegEnumKeyEx(IntPtr hKey, int dwIndex, System.Text.StringBuilder lpName, ref int lpcchName, IntPtr lpReserved, IntPtr lpClass, IntPtr lpcchClass, IntPtr lpftLastWriteTime);
        public int Enum(IntPtr hKey, int index)
        {
            var sb = new System.Text.StringBuilder(512);
            // cch carries the buffer size in characters in and the name length out.
            int cch = sb.Capacity;
            int r = RegEnumKeyEx(hKey, index, sb, ref cch, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            // Any non-zero code, such as the end-of-list code, is returned unchanged and leaves
            // Name null.
            if (r != 0) return r;
            Name = sb.ToString();
            return 0;
        }
    }
}
