/*
 * Optional OCR step that finds DLL names in an error screenshot. It reads the image with a
 * Tesseract wrapper from the data root's OCR folder, loaded by reflection so the program runs
 * without it. Probe checks once for the wrapper and the English trained data and adds the folder
 * to the native search path. Recognize lazily creates one shared engine and serializes its use
 * with a lock. Extract needs no engine: it pulls DLL-like names from any text and corrects them
 * against library names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace GameFix.Core
{
    /// <summary>可选的 OCR 引擎, 只是缺件检索的"找词"零件: 把报错框里的文件名真认出来, 其余照常匹配。</summary>
    public static class OcrReader
    {
        /// <summary>
        /// Set before the check runs, so a failed probe is never retried in this process; _reason
        /// keeps the cause.
        /// </summary>
        private static bool _probed;
        private static bool _available;
        private static string _reason = "";
        /// <summary>
        /// Created on first Recognize and reused afterwards; reset to null after any failure.
        /// </summary>
        private static object _engine;
        private static readonly object _lock = new object();

        public static bool Available { get { Probe(); return _available; } }
        public static string Reason { get { Probe(); return _reason; } }

        private static void Probe()
        {
            if (_probed) return;
            _probed = true;
            try
            {
                string dataRoot = AppPaths.DataRoot;
                string ocrDir = Path.Combine(dataRoot, "OCR");
                string dll = Path.Combine(ocrDir, "Tesseract.dll");
                string data = Path.Combine(ocrDir, "tessdata");
                if (!File.Exists(dll) || !Directory.Exists(data) || !File.Exists(Path.Combine(data, "eng.traineddata")))
                {
                    _reason = "未找到 OCR 依赖 (RuntimeFiles\\OCR)";
                    return;
                }
                NativePath.Add(ocrDir);
                _available = true;
            }
            catch (Exception ex) { _reason = ex.Message; }
        }

        /// <summary>
        /// Throws InvalidOperationException with the probe reason when OCR is unavailable, and
        /// FileNotFoundException for a missing image. A null page text becomes "".
        /// </summary>
        public static string Recognize(string imagePath)
        {
            if (!Available) throw new InvalidOperationException(_reason);
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                throw new FileNotFoundException("图片不存在", imagePath);
            lock (_lock)
            {
                object engine = GetEngine();
                // Pix is looked up in the engine's own assembly because the wrapper is only
                // reachable by reflection.
                Type tPix = engine.GetType().Assembly.GetType("Tesseract.Pix", true);
                object pix = null;
                try
                {
                    pix = LoadPix(tPix, imagePath);
                    object page = RunProcess(engine, tPix, pix);
                    try
                    {
                        object text = page.GetType().GetMethod("GetText", Type.EmptyTypes).Invoke(page, null);
                        return text as string ?? "";
                    }
                    finally { Dispose(page); }
                }
                catch
                {
                    // Any failure disposes and forgets the engine so the next call builds a fresh
                    // one; the exception is then rethrown.
                    Dispose(engine);
                    if (_engine == engine) _engine = null;
                    throw;
                }
                finally { if (pix != null) Dispose(pix); }
            }
        }

        /// <summary>
        /// Builds TesseractEngine(dataDir, "eng", EngineMode.LstmOnly) by reflection. Its only
        /// caller is Recognize, inside the lock.
        /// </summary>
        private static object GetEngine()
        {
            if (_engine != null) return _engine;
            Assembly asm = Assembly.LoadFrom(Path.Combine(Path.Combine(AppPaths.DataRoot, "OCR"), "Tesseract.dll"));
            Type tEngine = asm.GetType("Tesseract.TesseractEngine", true);
            Type tEnum = asm.GetType("Tesseract.EngineMode", true);
            object lstm = Enum.Parse(tEnum, "LstmOnly");
            string dataDir = Path.Combine(Path.Combine(AppPaths.DataRoot, "OCR"), "tessdata");
            _engine = Activator.CreateInstance(tEngine, BindingFlags.Public | BindingFlags.Instance, null,
                new object[] { dataDir, "eng", lstm }, CultureInfo.InvariantCulture);
            return _engine;
        }

        /// <summary>
        /// Picks the LoadFromFile overload that takes exactly one string, because reflection has no
        /// overload resolution.
        /// </summary>
        private static object LoadPix(Type tPix, string imagePath)
        {
            foreach (MethodInfo m in tPix.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != "LoadFromFile") continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 1 && ps[0].ParameterType == typeof(string))
                    return m.Invoke(null, new object[] { imagePath });
            }
            throw new InvalidOperationException("Pix.LoadFromFile(string) 未找到");
        }

        /// <summary>
        /// Picks the two-parameter Process overload whose second parameter is generic, the nullable
        /// segmentation mode, and passes null for it.
        /// </summary>
        private static object RunProcess(object engine, Type tPix, object pix)
        {
            foreach (MethodInfo m in engine.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (m.Name != "Process") continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 2 && ps[0].ParameterType == tPix && ps[1].ParameterType.IsGenericType)
                    return m.Invoke(engine, new object[] { pix, null });
            }
            throw new InvalidOperationException("TesseractEngine.Process(Pix, PageSegMode?) 未找到");
        }

        private static void Dispose(object o) { var d = o as IDisposable; if (d != null) d.Dispose(); }

        /// <summary>
        /// Returns at most one hit per resulting name, keeping the first occurrence. Library names
        /// are de-duplicated and lowercased first. When the regex finds nothing, it searches the
        /// text for library name stems, up to 8 hits.
        /// </summary>
        public static List<OcrHit> Extract(string text, IEnumerable<string> libraryNames)
        {
            var hits = new List<OcrHit>();
            if (string.IsNullOrEmpty(text)) return hits;
            var libSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var lib = new List<string>();
            if (libraryNames != null)
                foreach (string n in libraryNames)
                    if (!string.IsNullOrEmpty(n) && libSeen.Add(n)) lib.Add(n.ToLowerInvariant());
            string fixedText = NormalizeChars(text);
            // Accepts l, L, I, i and 1 mixed up in the extension, so "xinput1_3.D1L", "d3dx9_43.dil"
            // and "msvcr80.DLL" match. The name part is 3 to 40 letters, digits, '_' or '-'.
            var rx = new Regex(@"\b([A-Za-z0-9_\-]{3,40}[\.][dD][lLIi1][lLIi1])\b", RegexOptions.Compiled);
            foreach (Match m in rx.Matches(fixedText))
            {
                string raw = m.Groups[1].Value;
                // Replaces whatever extension was read with ".dll" and lowercases, so
                // "XINPUT1_3.D1L" becomes "xinput1_3.dll".
                string name = Normalize(raw);
                string matched = MatchLibrary(name, lib);
                // Corrected is set only when a fuzzy match differs from the normalized name; an
                // exact library hit has Corrected false.
                hits.Add(new OcrHit { Raw = raw, Name = matched ?? name, InLibrary = matched != null, Corrected = matched != null && !string.Equals(matched, name, StringComparison.OrdinalIgnoreCase) });
            }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unique = new List<OcrHit>();
            foreach (var h in hits) if (seen.Add(h.Name)) unique.Add(h);
            if (unique.Count == 0)
            {
                foreach (string l in lib)
                {
                    if (l.Length < 10) continue;
                    // Only names of at least 10 characters qualify, and the last four characters
                    // are dropped, so "d3dx9_43.dll" is searched for as "d3dx9_43".
                    string stem = l.Substring(0, l.Length - 4);
                    if (stem.Length < 6) continue;
                    if (fixedText.IndexOf(stem, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (!seen.Add(l)) continue;
                    unique.Add(new OcrHit { Raw = stem + "…", Name = l, InLibrary = true, Corrected = true });
                    if (unique.Count >= 8) break;
                }
            }
            return unique;
        }

        /// <summary>
        /// Maps fullwidth ASCII to ASCII by subtracting 0xFEE0, for example U+FF24 to 'D' (U+0044).
        /// It also folds Cyrillic and Greek i-lookalikes to 'i' and dash variants to '-', so the
        /// regex sees plain characters.
        /// </summary>
        private static string NormalizeChars(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                char c = ch;
                if (c >= '\uFF01' && c <= '\uFF5E') c = (char)(c - 0xFEE0);
                else if (c == 'І' || c == 'і' || c == 'Ι' || c == 'ι') c = 'i';
                else if (c == '–' || c == '—' || c == '−') c = '-';
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Regex matches always contain a dot, so the no-dot branch only lowercases other input.
        /// </summary>
        private static string Normalize(string s)
        {
            int dot = s.LastIndexOf('.');
            if (dot < 0) return s.ToLowerInvariant();
            return s.Substring(0, dot).ToLowerInvariant() + ".dll";
        }

        /// <summary>
        /// Tries an exact match first. Otherwise it keeps candidates within 2 characters of the
        /// length and within the edit budget, and returns the closest. The budget is name.Length/5
        /// clamped to 1..2: a 13-character name gets 2, a 9-character name gets 1.
        /// </summary>
        private static string MatchLibrary(string name, List<string> lib)
        {
            if (lib.Count == 0) return null;
            if (lib.Contains(name)) return name;
            int budget = Math.Max(1, Math.Min(2, name.Length / 5));
            var near = new List<string>();
            foreach (string l in lib)
            {
                if (Math.Abs(l.Length - name.Length) > 2) continue;
                if (EditDistance(name, l) <= budget) near.Add(l);
            }
            if (near.Count == 0) return null;
            near.Sort((a, b) => EditDistance(name, a).CompareTo(EditDistance(name, b)));
            return near[0];
        }

        /// <summary>
        /// Levenshtein distance with two rolling rows. After the final swap prev holds the last
        /// row, so prev[m] is the answer: "xinput1_3.dll" against "xinput1_3.dil" gives 1.
        /// </summary>
        private static int EditDistance(string a, string b)
        {
            int n = a.Length, m = b.Length;
            int[] prev = new int[m + 1], cur = new int[m + 1];
            for (int j = 0; j <= m; j++) prev[j] = j;
            for (int i = 1; i <= n; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= m; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + cost);
                }
                int[] t = prev; prev = cur; cur = t;
            }
            return prev[m];
        }
    }

    /// <summary>
    /// Raw is the text as read, or a stem followed by "…" from the fallback search. Name is the
    /// library name when matched, otherwise the normalized name.
    /// </summary>
    public class OcrHit
    {
        public string Raw { get; set; }
        public string Name { get; set; }
        public bool InLibrary { get; set; }
        public bool Corrected { get; set; }
    }

    /// <summary>把 OCR DLL 所在目录挂进进程环境, 否则会报"找不到指定模块"。</summary>
    internal static class NativePath
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Does nothing for a missing directory. PATH is prepended only when dir does not already
        /// appear in it, even as part of a longer entry.
        /// </summary>
        public static void Add(string dir)
        {
            if (!Directory.Exists(dir)) return;
            SetDllDirectory(dir);
            string p = Environment.GetEnvironmentVariable("PATH") ?? "";
            if (p.IndexOf(dir, StringComparison.OrdinalIgnoreCase) < 0)
                Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + p);
        }
    }
}
