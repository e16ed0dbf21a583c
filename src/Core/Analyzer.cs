/*
 * Reads a PE file's header and import table byte by byte, then decides for each imported DLL where
 * the game could load it from. It also plans copying missing DLLs in from a local repair bank.
 * Analyze calls Read, then calls ResolveWhere for each import. ResolveWhere checks the game
 * folder, API-set names, the system folder for the architecture, a WinSxS index that SxS builds
 * once, and last the repair bank. Plan passes the resulting Missing list to FindInBank, which can
 * pull copies out of the offline bundle into a cache folder. Apply then copies each source it
 * found into the game folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GameFix.Core
{
    /// <summary>
    /// 游戏目录导入分析与 DLL 修复。
    /// 区别于「检查机器缺什么」——本模块把你的游戏 exe/目录摆到知识库面前, 输出：
    /// 程序平台(架构/导入) → 需要哪些运行库 → 哪些 DLL 缺失 → 修复库有没有副本
    /// (有=可补齐; 没有=需另取一份原版)。
    /// </summary>
    public class ImportInfo
    {
        public string ExePath;
        public string Machine;               // x86 / x64
        /// <summary>
        /// Is64 is true only for machine 0x8664. Any other machine value, x86 included, leaves it
        /// false, so those images are resolved against 32-bit locations.
        /// </summary>
        public bool Is64;
        public string Subsystem;             // GUI / Console
        public bool IsDotNet;
        public List<string> Imports = new List<string>();   // 全部导入的 dll
        public List<string> Missing = new List<string>();   // 系统里找不到的
        /// <summary>
        /// Only DLLs found outside the system directory are recorded here; system directory,
        /// API-set and repair-library hits are left out.
        /// </summary>
        public Dictionary<string, string> ResolvedBy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public static class PeReader
    {
        /// <summary>解析 PE 文件头得到架构与导入表 (不依赖 Win32 API, 读不出即放弃)。</summary>
        public static ImportInfo Read(string path)
        {
            // Every early exit returns this partly filled object, so a file that can't be read or
            // parsed looks like an image with no imports rather than an error.
            ImportInfo r = new ImportInfo();
            // The bytes are read inside the same Native.DisableRedirection scope that ResolveWhere
            // uses for its system-folder lookup.
            byte[] d;
            try
            { using (Native.DisableRedirection()) d = File.ReadAllBytes(path); }
            catch (Exception ex) { AppLog.Warn("读取文件失败: " + ex.Message); return r; }
            try
            {
                // The file must start with the "MZ" signature. Offset 60 holds the 32-bit position
                // of the "PE\0\0" signature, and that position must leave room for the 4-byte
                // signature plus the 20-byte file header.
                if (d.Length < 64 || d[0] != 'M' || d[1] != 'Z') return r;
                int peOff = BitConverter.ToInt32(d, 60);
                if (peOff < 0 || peOff + 24 >= d.Length) return r;
                if (!(d[peOff] == 'P' && d[peOff + 1] == 'E' && d[peOff + 2] == 0 && d[peOff + 3] == 0)) return r;
                // The file header fields sit right after the signature: machine at +4, section
                // count at +6 and optional-header size at +20. Machine 0x8664 maps to x64 and
                // 0x14c to x86; any other value is kept as hex, e.g. 0x0200 becomes "0x0200".
                ushort machine = BitConverter.ToUInt16(d, peOff + 4);
                r.Is64 = machine == 0x8664;
                r.Machine = r.Is64 ? "x64" : (machine == 0x14c ? "x86" : "0x" + machine.ToString("X4"));
                ushort sections = BitConverter.ToUInt16(d, peOff + 6);
                ushort optSize = BitConverter.ToUInt16(d, peOff + 20);
                int opt = peOff + 24;
                // Magic 0x20b marks a PE32+ optional header. The subsystem word is at offset 68 in
                // both layouts: 2 is shown as GUI, 3 as Console, and any other value as its
                // decimal number.
                ushort optMagic = BitConverter.ToUInt16(d, opt);
                bool pe32p = optMagic == 0x20b;
                ushort subsystem = BitConverter.ToUInt16(d, opt + 68);
                r.Subsystem = subsystem == 2 ? "GUI" : (subsystem == 3 ? "Console" : subsystem.ToString());
                // Data directories start 96 bytes into a PE32 optional header and 112 bytes into
                // PE32+, because PE32+ widens some earlier fields to 64 bits. Each directory entry
                // is 8 bytes, so the import directory, entry 1, is at dirOff + 8.
                int dirOff = opt + (pe32p ? 112 : 96);
                int importRva = 0, importSize = 0;
                if (dirOff + 8 <= d.Length) { importRva = BitConverter.ToInt32(d, dirOff + 8); importSize = BitConverter.ToInt32(d, dirOff + 12); }
                // An image with no import directory returns with an empty Imports list.
                if (importRva == 0) return r;
                // Section headers follow the optional header, whose size is taken from the file
                // header rather than assumed. Each header is 40 bytes, and a truncated table stops
                // at the last complete header.
                int secStart = opt + optSize;
                List<Section> secs = new List<Section>();
                for (int i = 0; i < sections; i++)
                {
                    int so = secStart + i * 40;
                    if (so + 40 > d.Length) break;
                    Section s = new Section();
                    s.VirtualAddress = BitConverter.ToInt32(d, so + 12);
                    s.VirtualSize = BitConverter.ToInt32(d, so + 8);
                    s.RawAddress = BitConverter.ToInt32(d, so + 20);
                    s.RawSize = BitConverter.ToInt32(d, so + 16);
                    secs.Add(s);
                }
                // The import descriptor array is walked 20 bytes at a time. A descriptor whose
                // name RVA is zero ends the walk, and the guard stops it after 512 descriptors
                // even without that terminator.
                int impOffset = RvaToOffset(secs, importRva); if (impOffset < 0) return r;
                int p = impOffset; int guard = 0;
                while (p + 20 <= d.Length && guard++ < 512)
                {
                    int nameRva = BitConverter.ToInt32(d, p + 12);
                    if (nameRva == 0) break;
                    // Names that map outside every section (offset -1) or to offset 0 are skipped
                    // silently. An import named mscoree.dll, in any case, marks the image as .NET.
                    int off = RvaToOffset(secs, nameRva);
                    if (off > 0 && off < d.Length)
                    {
                        string dll = ReadCString(d, off);
                        if (!string.IsNullOrEmpty(dll)) { r.Imports.Add(dll); if (string.Equals(dll, "mscoree.dll", StringComparison.OrdinalIgnoreCase)) r.IsDotNet = true; }
                    }
                    p += 20;
                }
            }
            catch (Exception ex) { AppLog.Warn("PE 解析失败: " + ex.Message); }
            return r;
        }

        public static ImportInfo Analyze(string exePath)
        {
            ImportInfo info = Read(exePath); info.ExePath = exePath;
            // If GetDirectoryName throws, dir stays null, which only skips the game-folder step in
            // ResolveWhere.
            string dir = null;
            try { dir = Path.GetDirectoryName(exePath); } catch { }
            // Each import lands in exactly one bucket. A null or "修复库" result goes to Missing,
            // "游戏目录" or "WinSxS" goes to ResolvedBy, and "系统目录" is recorded nowhere beyond
            // Imports.
            foreach (string dll in info.Imports)
            {
                string where = ResolveWhere(dll, info.Is64, dir);
                // A bank copy is not where the game loads from, so it still counts as missing.
                if (where == null || where == "修复库") info.Missing.Add(dll);
                else if (!string.Equals(where, "系统目录", StringComparison.Ordinal)) info.ResolvedBy[dll] = where;
            }
            return info;
        }

        /// <summary>判断一个 DLL 是否能被游戏加载。</summary>
        public static bool SystemHasDll(string dllName, bool want64)
        {
            // Passing no folder skips the game-folder step, so only the system, WinSxS and bank
            // locations are checked.
            return SystemHasDll(dllName, want64, null);
        }

        public static bool SystemHasDll(string dllName, bool want64, string appDir)
        {
            // A repair-bank hit counts as not loadable here, which matches the way Analyze fills
            // Missing.
            string where = ResolveWhere(dllName, want64, appDir);
            return where != null && where != "修复库";
        }

        /// <summary>
        /// 在哪找到这个 DLL? 返回「游戏目录/系统目录/WinSxS/修复库」, 找不到返回 null。
        ///
        /// 先看游戏自己的目录: 很多库随游戏附带, 只看系统目录会把
        /// 实际可运行的游戏误报成一长串缺失。
        ///
        /// 系统目录这一步区分架构: 64 位 PE 查 System32, 64 位系统上的 32 位 PE 查 SysWOW64。
        /// </summary>
        public static string ResolveWhere(string dllName, bool want64, string appDir)
        {
            // A null or empty name resolves to null, the same as not found.
            if (string.IsNullOrEmpty(dllName)) return null;
            // 0) 游戏自己的目录永远优先: 必须针对已选中的游戏目录查找
            if (!string.IsNullOrEmpty(appDir))
            {
                // Exceptions from odd names or folders are swallowed, so a bad path just moves on
                // to the next lookup step.
                try { if (File.Exists(Path.Combine(appDir, dllName))) return "游戏目录"; }
                catch { }
            }
            // 1) API 集 / 扩展集: 由 ApiSetSchema.dll 与各组件转发, 永远存在
            if (dllName.StartsWith("api-ms-win-", StringComparison.OrdinalIgnoreCase) ||
                dllName.StartsWith("ext-ms-", StringComparison.OrdinalIgnoreCase)) return "系统目录";
            // 2) 按进程架构选系统目录, 并关掉 Wow64 重定向
            string win = OsInfo.WindowsDir;
            // Exactly one system folder is chosen. That is System32 for a 64-bit image on a 64-bit
            // OS, SysWOW64 for any other image on a 64-bit OS, and System32 on a 32-bit OS, where
            // want64 makes no difference.
            List<string> dirs = new List<string>();
            if (want64 && Compat.Is64BitOS) dirs.Add(Detector.System32Dir);
            else if (Compat.Is64BitOS) dirs.Add(Path.Combine(win, "SysWOW64"));
            else dirs.Add(Detector.System32Dir);
            using (Native.DisableRedirection())
            {
                // A hit there is labelled "系统目录", the same label the API-set shortcut returns.
                foreach (string d in dirs) { try { if (File.Exists(Path.Combine(d, dllName))) return "系统目录"; } catch { } }
            }
            // WinSxS and repair-library hits get their own labels. Analyze records WinSxS hits in
            // ResolvedBy and counts repair-library hits as missing.
            if (SxS.HasFile(dllName, want64)) return "WinSxS";
            try
            {
                // The bank folder is DataRoot\DirectX\单DLL修复库\x64 or \x86. Only that local folder
                // is checked here, not the offline bundle that FindInBank also searches, so a DLL
                // present only in the bundle resolves to null.
                string archDir = Path.Combine(Path.Combine(Path.Combine(AppPaths.DataRoot, "DirectX"), "单DLL修复库"), want64 ? "x64" : "x86");
                if (File.Exists(Path.Combine(archDir, dllName))) return "修复库";
            }
            catch { }
            return null;
        }

        /// <summary>把 RVA 换算为文件内偏移, 不在任何节内时返回 -1。</summary>
        private static int RvaToOffset(List<Section> sections, int rva)
        {
            // The first section whose range, measured by the larger of its virtual and raw size,
            // contains the RVA wins. Example: a section at VA 0x2000 with raw data at 0x600 maps
            // RVA 0x2010 to file offset 0x610.
            foreach (Section s in sections)
                if (rva >= s.VirtualAddress && rva < s.VirtualAddress + Math.Max(s.VirtualSize, s.RawSize))
                    return rva - s.VirtualAddress + s.RawAddress;
            return -1;
        }
        private static string ReadCString(byte[] b, int offset)
        {
            // Reads bytes up to a zero terminator, the end of the buffer, or 260 characters,
            // whichever comes first, and decodes them as ASCII.
            int end = offset;
            while (end < b.Length && b[end] != 0 && end - offset < 260) end++;
            return Encoding.ASCII.GetString(b, offset, end - offset);
        }

        /// <summary>
        /// Holds only the four section-header fields that RvaToOffset needs, each read as a signed
        /// 32-bit value.
        /// </summary>
        private class Section
        {
            public int VirtualAddress;
            public int VirtualSize;
            public int RawAddress;
            public int RawSize;
        }
    }

    // -------------------- DLL 修复 -------------------- //

    public static class DllRepair
    {
        /// <summary>
        /// 在 DirectX\单DLL修复库 及离线包中按名字查找一份「可用的原版」。
        /// 优先修复库中的副本(可能是已知好版本)，这样修复后版本一定齐全。
        /// </summary>
        public static string FindInBank(string dllName, bool want64)
        {
            // Search order is the local bank folder for the architecture, then the same path
            // inside the offline bundle, then three legacy folders, each checked locally and then
            // in the bundle. The first file found wins; null means no copy anywhere.
            string archDir = Path.Combine(Path.Combine(Path.Combine(AppPaths.DataRoot, "DirectX"), "单DLL修复库"), want64 ? "x64" : "x86");
            try
            {
                string p = Path.Combine(archDir, dllName); if (File.Exists(p)) return p;
                string rel = AppPaths.DataPrefix + "DirectX/单DLL修复库/" + (want64 ? "x64" : "x86");
                if (OfflineStore.HasFile(rel + "/" + dllName))
                {
                    string source = rel + "/" + dllName;
                    // The whole architecture folder is extracted from the bundle into the 离线缓存
                    // cache, keeping bundle-relative paths, so the cached copy is found by
                    // appending the same relative path.
                    OfflineStore.ExtractPrefix(rel, Path.Combine(AppPaths.DataRoot, "离线缓存"));
                    string cached = Path.Combine(Path.Combine(AppPaths.DataRoot, "离线缓存"), source.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(cached)) return cached;
                }
            }
            catch (Exception ex)
            {
                // Bundle errors are logged here, and the legacy folders are still tried
                // afterwards.
                AppLog.Warn("从离线包查找 DLL 失败: " + ex.Message);
            }
            // 兼容旧工具与拆分目录
            string[] legacyDirs = new string[] {
                Path.Combine(Path.Combine(Path.Combine(AppPaths.DataRoot, "游戏平台"), "GFWL"), "xlive-dll"),
                Path.Combine(Path.Combine(AppPaths.DataRoot, "VC运行库"), "VC2003"),
                Path.Combine(Path.Combine(Path.Combine(AppPaths.DataRoot, "DLL修复库"), "UCRT"), want64 ? "x64" : "x86")
            };
            foreach (string dir in legacyDirs)
            {
                // An error for one legacy folder is ignored so that the next folder is still
                // tried.
                try
                {
                    string cand = Path.Combine(dir, dllName);
                    if (File.Exists(cand)) return cand;
                    // The bundle path defaults to the GFWL xlive-dll location and is swapped for
                    // the VC2003 or UCRT location when the folder path contains that marker. Only
                    // the UCRT location depends on want64.
                    string rel = AppPaths.DataPrefix + "游戏平台/GFWL/xlive-dll/" + dllName;
                    if (dir.IndexOf("VC2003", StringComparison.OrdinalIgnoreCase) >= 0) rel = AppPaths.DataPrefix + "VC运行库/VC2003/" + dllName;
                    if (dir.IndexOf("UCRT", StringComparison.OrdinalIgnoreCase) >= 0) rel = AppPaths.DataPrefix + "DLL修复库/UCRT/" + (want64 ? "x64" : "x86") + "/" + dllName;
                    if (OfflineStore.HasFile(rel))
                    {
                        // Only the parent folder of the matched entry is extracted, and the file
                        // is then looked up under the cache at its full bundle path.
                        OfflineStore.ExtractPrefix(Path.GetDirectoryName(rel).Replace('/', Path.DirectorySeparatorChar), Path.Combine(AppPaths.DataRoot, "离线缓存"));
                        string cached = Path.Combine(Path.Combine(AppPaths.DataRoot, "离线缓存"), rel.Replace('/', Path.DirectorySeparatorChar));
                        if (File.Exists(cached)) return cached;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>按受控相对路径解析修复库中一个脚本、补丁或 INI。</summary>
        public static string ResolveBankFile(string relativePath)
        {
            try
            {
                // A file under LibraryRoot wins. Otherwise the entry's parent folder is extracted
                // from the bundle into the cache under DataRoot and the cached copy is returned. A
                // null path, a missing file or a failed extraction all end in null.
                string local = Path.Combine(AppPaths.LibraryRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(local)) return local;
                if (OfflineStore.HasFile(relativePath))
                {
                    string parent = Path.GetDirectoryName(relativePath).Replace('/', Path.DirectorySeparatorChar);
                    string cacheRoot = Path.Combine(AppPaths.DataRoot, "离线缓存");
                    OfflineStore.ExtractPrefix(parent, cacheRoot);
                    string cached = Path.Combine(cacheRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(cached)) return cached;
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("释放修复库失败: " + ex.Message);
            }
            return null;
        }

        public class RepairAction
        {
            public string Dll;           // dll 名
            public string Source;        // 修复库中的原版路径(若找到)
            public string Target;        // 写入路径 = 游戏目录\{DLL}
            public bool Exists;          // 游戏目录里原本是否已有
            public string Version;       // 修复来源的版本
        }

        /// <summary>为某游戏目录生成 DLL 修复计划 (只列缺失的 DLL)。</summary>
        public static List<RepairAction> Plan(ImportInfo info, string gameDir)
        {
            // Builds one action per Missing entry, in order. Source is null when no bank copy
            // exists and Target is null when gameDir is empty, and Apply refuses an action with
            // either one null.
            List<RepairAction> list = new List<RepairAction>();
            foreach (string dll in info.Missing)
            {
                RepairAction a = new RepairAction();
                a.Dll = dll;
                a.Source = FindInBank(dll, info.Is64);
                a.Target = string.IsNullOrEmpty(gameDir) ? null : Path.Combine(gameDir, dll);
                list.Add(a);
            }
            return list;
        }

        /// <summary>把修复库中的原版 DLL 写入游戏目录。</summary>
        public static bool Apply(RepairAction a)
        {
            // Returns false without copying when either path is unknown. Otherwise it creates the
            // folder if needed, overwrites any existing file, and logs and returns false on an IO
            // error.
            if (a.Source == null || a.Target == null) return false;
            try
            {
                string dir = Path.GetDirectoryName(a.Target);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.Copy(a.Source, a.Target, true);
                return true;
            }
            catch (Exception ex) { AppLog.Error("修复 " + a.Dll + " 失败: " + ex.Message); return false; }
        }

        /// <summary>把游戏目录里现有的 DLL 备份一份再覆盖(可选)</summary>
        public static bool BackUp(string target)
        {
            try
            {
                if (!File.Exists(target)) return false;
                // The copy sits beside the target with a ".bak-" suffix and a local timestamp to
                // the second. Overwrite is allowed, so a second backup made within the same second
                // replaces the first. Returns false when the target doesn't exist or the copy
                // fails.
                string bak = target + ".bak-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                File.Copy(target, bak, true); return true;
            }
            catch { return false; }
        }
    }

    // -------------------- Side-by-Side 程序集 -------------------- //

    public static class SxS
    {
        // 索引一次 WinSxS, 之后 O(1) 查询
        private static Dictionary<string, bool> _x86, _x64;
        /// <summary>
        /// _loaded is set even when WinSxS is absent, so the scan runs at most once until
        /// Invalidate is called. In that case the maps stay null and HasFile answers false.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// Clears the maps under the same lock that EnsureLoaded uses, so the next HasFile call
        /// rescans WinSxS.
        /// </summary>
        public static void Invalidate() { lock (_lock) { _loaded = false; _x86 = _x64 = null; } }

        /// <summary>WinSxS 里有没有这个 dll 文件 (如 msvcp140.dll 落在 VC 程序集目录内部)</summary>
        public static bool HasFile(string dllName, bool want64)
        {
            if (string.IsNullOrEmpty(dllName)) return false;
            if (!LooksLikeVc(dllName)) return false;
            EnsureLoaded();
            Dictionary<string, bool> idx = want64 ? _x64 : _x86;
            // Uses the index that matches the requested architecture; lookups ignore case.
            return idx != null && idx.ContainsKey(dllName);
        }

        /// <summary>只对 VC CRT/MFC/Concrt 这种 side-by-side 程序集名做反应。</summary>
        private static bool LooksLikeVc(string dllName)
        {
            // A name must end in .dll and start with one of the listed VC runtime prefixes,
            // compared in lower case. For example, MSVCP140.DLL passes and kernel32.dll does not.
            string x = dllName.ToLowerInvariant();
            if (!x.EndsWith(".dll")) return false;
            return x.StartsWith("msvcr") || x.StartsWith("msvcp") || x.StartsWith("msvcm") ||
                   x.StartsWith("mfc") || x.StartsWith("mfcm") || x.StartsWith("vcomp") ||
                   x.StartsWith("atl") || x.StartsWith("vcruntime") || x.StartsWith("concrt");
        }

        private static void EnsureLoaded()
        {
            // Double-checked: the unlocked read skips the lock once the index is loaded. The
            // second check inside the lock stops a thread that waited on it from scanning again.
            if (_loaded) return;
            lock (_lock)
            {
                if (_loaded) return;
                string root = Path.Combine(OsInfo.WindowsDir, "WinSxS");
                if (Directory.Exists(root))
                {
                    // Only folders whose names start with x86_microsoft.vc or amd64_microsoft.vc
                    // are scanned, producing one map per architecture.
                    _x86 = Load(root, "x86_microsoft.vc*");
                    _x64 = Load(root, "amd64_microsoft.vc*");
                }
                _loaded = true;
            }
        }

        /// <summary>VC 运行库在 WinSxS 中每代一个 amd64_microsoft.vc* / x86_microsoft.vc* 目录</summary>
        private static Dictionary<string, bool> Load(string root, string pattern)
        {
            Dictionary<string, bool> map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Only the top-level files of each matching folder are indexed, keyed by file
                // name. A folder that can't be listed is skipped, and a failure listing WinSxS
                // itself leaves the map empty.
                foreach (string d in Directory.GetDirectories(root, pattern))
                {
                    try
                    {
                        foreach (string f in Directory.GetFiles(d)) map[Path.GetFileName(f)] = true;
                    }
                    catch { }
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Static readonly, so it is initialized before any SxS method uses it, even though it is
        /// declared last.
        /// </summary>
        private static readonly object _lock = new object();
    }
}
