/*
 * Data model for the JSON manifest of installable components, DLL banks and app settings, plus
 * loading and simple queries. Manifest.Load reads the file with JavaScriptSerializer, which fills
 * public members by name, so the snake_case field names are the JSON keys. Load then builds a
 * case-insensitive id index. Component also carries runtime fields (size, selection, detection
 * state and its text) that other code fills in after loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace GameFix.Core
{
    public class Component
    {
        public string id;
        public string name;
        public string version;
        public string category;
        public string arch;
        public string source;
        public string path;
        public string install_type;
        public string silent_args;
        /// <summary>
        /// Primary sort key for Manifest.Ordered; ties are broken by id.
        /// </summary>
        public int order;
        public string desc;
        public string errors;
        public string[] os_support;
        public string[] depends;
        public string[] uninstall;
        public string online_url;
        public string online_sha256;
        public string package;
        public string license_note;
        public string compat_note;
        public string file_pattern;
        public string install_policy;
        public bool requires_game;
        public string[] detect_tokens, game_hints;
        public FileEntry[] files;
        public DetectRule[] detect;

        public long total_size;
        public bool selected;

        /// <summary>
        /// Stays Unknown until detection code sets it.
        /// </summary>
        public DetectState state = DetectState.Unknown;
    public string state_detail = "";
    public string decision_reason = "";

        /// <summary>
        /// marker counts as manual. Installer has no handler for either type, so both end in its
        /// unsupported-type failure.
        /// </summary>
        public bool IsManual { get { return install_type == "manual" || install_type == "marker"; } }
        public bool IsDll { get { return install_type == "dll"; } }

        /// <summary>
        /// A null or empty os_support means every OS. Otherwise one tag must equal OsInfo.Tag,
        /// ignoring case.
        /// </summary>
        public bool AppliesToCurrentOs
        {
            get
            {
                if (os_support == null || os_support.Length == 0) return true;
                string tag = OsInfo.Tag;
                foreach (string t in os_support) if (string.Equals(t, tag, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
        }

        /// <summary>
        /// Maps the manifest category key to a display label; null or unknown keys get the
        /// catch-all label.
        /// </summary>
        public string CategoryName
        {
            get
            {
                switch (category)
                {
                    case "vcredist": return "VC++ 运行库";
                    case "netfx": return ".NET Framework";
                    case "directx": return "DirectX / 图形";
                    case "audio": return "音频";
                    case "physics": return "物理引擎";
                    case "xna": return "XNA 框架";
                    case "platform": return "游戏平台";
                    case "xml": return "XML 解析";
                    case "script": return "脚本运行库";
                    case "locale": return "区域语言";
                    case "compat": return "兼容层";
                    case "rtp": return "RPG Maker RTP";
                    case "win7only": return "仅 Win7 补丁";
                    default: return "其他";
                }
            }
        }
    }

    public class DetectRule
    {
        public string type;
        public string key;
        public string value;
        public double min;
        public string file;
        public string arch;
        public string min_version;
        public string guid;
        public string[] files;
        public string dir;
        public string contains;
    }

    /// <summary>
    /// path is reduced to its bare file name by FileNames.
    /// </summary>
    public class FileEntry
    {
        public string path;
        public long size;
        public string sha256;
    }

    public class DllBank
    {
        public string id;
        public string name;
        public string path;
        public string x86;
        public string x64;
        public string desc;
        public FileEntry[] files;
        public long total_size;
    }

    public class Manifest
    {
        /// <summary>
        /// One serializer instance shared by every Load call.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public string schema;
        public string generated;
        public string library_root;
        public AppInfo app;
        public ManifestStats stats;
        public UpdateConfig update;
        public Component[] components;
        public DllBank[] dll_banks;
        public string[] missing;

        /// <summary>
        /// Not read from the JSON in practice; Load rebuilds it after deserializing, so it is null
        /// on a Manifest built any other way.
        /// </summary>
        public Dictionary<string, Component> ComponentsById;

        /// <summary>
        /// Returns null instead of throwing when the file is missing, the JSON fails to parse, or
        /// there is no components array; exceptions are logged.
        /// </summary>
        public static Manifest Load(string manifestPath)
        {
            try
            {
                if (!File.Exists(manifestPath)) return null;
                string json = File.ReadAllText(manifestPath, Encoding.UTF8);
                var m = Json.Deserialize<Manifest>(json);
                if (m == null || m.components == null) return null;
                // Later components with the same id, ignoring case, replace earlier ones.
                // Components with an empty id stay in components but cannot be looked up.
                m.ComponentsById = new Dictionary<string, Component>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in m.components)
                    if (!string.IsNullOrEmpty(c.id)) m.ComponentsById[c.id] = c;
                return m;
            }
            catch (Exception ex)
            {
                AppLog.Error("加载清单失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Bank files and component files as bare file names: the names OCR matches a screenshot
        /// against.
        /// </summary>
        public List<string> FileNames()
        {
            // Duplicates are kept, so a DLL listed in two banks appears twice.
            List<string> names = new List<string>();
            if (dll_banks != null)
                foreach (DllBank b in dll_banks)
                    foreach (FileEntry f in b.files) names.Add(Path.GetFileName(f.path));
            if (components != null)
                foreach (Component c in components)
                    if (c.files != null)
                        foreach (FileEntry f in c.files) names.Add(Path.GetFileName(f.path));
            return names;
        }

        /// <summary>
        /// Returns a sorted copy and leaves components in manifest order. For (order 2, "a"), (1,
        /// "z"), (1, "b") the result is "b", "z", "a"; ids compare ordinally, so uppercase sorts
        /// before lowercase.
        /// </summary>
        public Component[] Ordered
        {
            get
            {
                var list = new List<Component>(components);
                list.Sort((a, b) => { if (a.order != b.order) return a.order.CompareTo(b.order); return string.Compare(a.id, b.id, StringComparison.Ordinal); });
                return list.ToArray();
            }
        }
    }

    public class AppInfo
    {
        public string name;
        public string version;
        public string min_os;
        public string max_os;
        public int budget_mb;
    }

    public class UpdateConfig
    {
        public string check_url;
        public string page;
    }

    public class ManifestStats
    {
        public int components;
        public long total_size;
        public int dll_files;
    }
}
