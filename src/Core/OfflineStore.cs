/*
 * Builds a case-insensitive index of the bundled zip by reading only its end record and central
 * directory. It extracts matching entries by seeking to each local header, then copying stored
 * data or inflating deflate data. The index and bundle path are built on first use by any public
 * member and kept in static fields. HasFile and HasPrefix only consult the index, while
 * ExtractPrefix writes files under a destination root and keeps their bundle-relative paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace GameFix.Core
{
    /// <summary>
    /// 程序附带的 `运行库离线包.zip` 离线资源包。
    /// 只解析 ZIP 中央目录建立条目索引, 按需释放其中的 stored / deflate 条目。
    /// </summary>
    public static class OfflineStore
    {
        public class Entry
        {
            public string Name;
            public ushort Method;
            public uint Crc;
            public long Size;
            /// <summary>
            /// LocalOffset is where the entry's local header starts. Size is the uncompressed size,
            /// and CopyBytes must produce exactly that many bytes.
            /// </summary>
            public int LocalOffset;
        }

        private static Dictionary<string, Entry> _index;
        private static string _bundle;

        public static string BundlePath
        {
            get { return Path.Combine(AppPaths.DataRoot, "运行库离线包.zip"); }
        }

        public static bool IsAvailable
        {
            get { EnsureIndex(); return _index != null && _index.Count > 0; }
        }

        private static void EnsureIndex()
        {
            if (_index != null) return;
            // _index is created before the existence check, so a missing or unreadable bundle
            // leaves an empty index that EnsureIndex never rebuilds.
            _bundle = BundlePath;
            _index = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(_bundle)) return;
            try
            {
                using (FileStream fs = new FileStream(_bundle, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    BinaryReader br = new BinaryReader(fs);
                    // The end-of-central-directory record is read from exactly the last 22 bytes.
                    // If the PK\x05\x06 signature isn't there, the index stays empty. The entry
                    // count comes from offset 10 and the central directory offset from offset 16.
                    fs.Seek(-22, SeekOrigin.End);
                    byte[] eocd = br.ReadBytes(22);
                    if (eocd.Length != 22 || eocd[0] != 0x50 || eocd[1] != 0x4b || eocd[2] != 5 || eocd[3] != 6) return;
                    int count = BitConverter.ToUInt16(eocd, 10);
                    long cdOffset = BitConverter.ToUInt32(eocd, 16);
                    fs.Seek(cdOffset, SeekOrigin.Begin);
                    for (int i = 0; i < count; i++)
                    {
                        // Each central header is 46 fixed bytes followed by the name, extra field
                        // and comment, and the loop stops at the first record without the PK
                        // signature. Backslashes in names become slashes, and folder entries
                        // ending in "/" are not indexed.
                        byte[] h = br.ReadBytes(46);
                        if (h.Length != 46 || h[0] != 0x50 || h[1] != 0x4b) break;
                        int nameLen = BitConverter.ToUInt16(h, 28);
                        int extra = BitConverter.ToUInt16(h, 30);
                        int comment = BitConverter.ToUInt16(h, 32);
                        string name = Encoding.UTF8.GetString(br.ReadBytes(nameLen)).Replace('\\', '/');
                        fs.Seek(extra + comment, SeekOrigin.Current);
                        if (name.EndsWith("/")) continue;
                        Entry e = new Entry();
                        e.Name = name;
                        // The method is at offset 10, the CRC at 16, the uncompressed size at 24
                        // and the local header offset at 42. A later entry with the same name,
                        // ignoring case, replaces an earlier one.
                        e.Method = BitConverter.ToUInt16(h, 10);
                        e.Crc = BitConverter.ToUInt32(h, 16);
                        e.Size = BitConverter.ToUInt32(h, 24);
                        e.LocalOffset = BitConverter.ToInt32(h, 42);
                        _index[name] = e;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("读取离线包索引失败: " + ex.Message);
            }
        }

        public static bool HasFile(string relativePath)
        {
            EnsureIndex();
            Entry e;
            return _index != null && _index.TryGetValue((relativePath ?? "").Replace('\\', '/'), out e);
        }

        public static bool HasPrefix(string relativePath)
        {
            EnsureIndex();
            if (_index == null) return false;
            // Example: "A\B\" and "A/B" both become "A/B/", which matches "A/B/x.dll" but not
            // "A/BC.dll".
            string prefix = (relativePath ?? "").Replace('\\', '/').TrimEnd('/') + "/";
            foreach (string k in _index.Keys)
                if (k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>把指定路径下的全部文件展开到目标目录, 返回展开得到的主要文件路径。</summary>
        public static string ExtractPrefix(string relativePath, string destinationRoot)
        {
            EnsureIndex();
            if (_index == null) throw new FileNotFoundException("离线包不存在或损坏: " + BundlePath);
            string normalized = (relativePath ?? "").Replace('\\', '/').TrimEnd('/');
            // A path that names a single entry extracts just that file; otherwise every entry
            // under path + "/" is extracted.
            bool exact = _index.ContainsKey(normalized);
            string prefix = exact ? "" : normalized + "/";
            int count = 0;
            using (FileStream fs = new FileStream(_bundle, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BinaryReader br = new BinaryReader(fs);
                foreach (Entry e in _index.Values)
                {
                    if (exact) { if (!string.Equals(e.Name, normalized, StringComparison.OrdinalIgnoreCase)) continue; }
                    else if (!e.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    // The remainder after the prefix must pass SafeRelative, or the whole
                    // extraction stops. The output keeps the entry's full bundle name, e.g.
                    // A/B/x.dll goes to destinationRoot\A\B\x.dll.
                    string rel = SafeRelative(e.Name.Substring(prefix.Length));
                    if (rel == null) throw new InvalidDataException("离线包含非法路径: " + e.Name);
                    string dst = Path.Combine(destinationRoot, e.Name.Replace('/', Path.DirectorySeparatorChar));
                    string dir = Path.GetDirectoryName(dst);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    fs.Seek(e.LocalOffset, SeekOrigin.Begin);
                    // The local header is 30 fixed bytes, with the name and extra lengths at
                    // offsets 26 and 28. These can differ from the central record, so they are
                    // re-read before seeking to the data.
                    byte[] h = br.ReadBytes(30);
                    if (h.Length != 30 || h[0] != 0x50 || h[1] != 0x4b) throw new InvalidDataException("离线包条目损坏");
                    int nameLen = BitConverter.ToUInt16(h, 26), extraLen = BitConverter.ToUInt16(h, 28);
                    fs.Seek(nameLen + extraLen, SeekOrigin.Current);
                    using (FileStream output = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // Method 0 is copied as is and method 8 is inflated, with the
                        // DeflateStream leaving fs open for the next entry; any other method
                        // aborts. Files written before a failure remain on disk.
                        if (e.Method == 0) CopyBytes(fs, output, e.Size);
                        else if (e.Method == 8) { using (DeflateStream d = new DeflateStream(fs, CompressionMode.Decompress, true)) CopyBytes(d, output, e.Size); }
                        else throw new NotSupportedException("不支持的压缩方法: " + e.Method);
                    }
                    count++;
                }
            }
            // Zero matches throws. The returned path is destinationRoot joined with relativePath
            // as given, and for a folder prefix that path is a directory.
            if (count == 0) throw new FileNotFoundException("离线包中没有组件: " + relativePath);
            AppLog.Ok("离线释放 " + count + " 个文件: " + relativePath);
            return Path.Combine(destinationRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));
        }

        private static string SafeRelative(string path)
        {
            // Rejects empty paths, paths with a leading slash or any colon, and any ".." segment
            // such as x/../y.
            if (string.IsNullOrEmpty(path) || path.StartsWith("/") || path.IndexOf(':') >= 0) return null;
            string normalized = path.Replace('\\', '/');
            foreach (string part in normalized.Split('/')) if (part == "..") return null;
            return normalized;
        }

        private static void CopyBytes(Stream input, Stream output, long expected)
        {
            byte[] buffer = new byte[81920];
            long total = 0;
            while (total < expected)
            {
                // Never asks for more than the bytes still expected, so reading stops at the
                // entry's end even though the underlying stream continues. A short read throws.
                int n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, expected - total));
                if (n <= 0) break;
                output.Write(buffer, 0, n);
                total += n;
            }
            if (total != expected) throw new InvalidDataException("离线包条目长度不一致");
        }

        public static string Sha256(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder();
                // Produces lowercase hex, 64 characters for the 32-byte hash.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
