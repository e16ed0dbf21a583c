/*
 * Decides, for each manifest component, whether it fits the current Windows and the chosen game
 * and whether it should be installed automatically, offered to the user or skipped. IncompatReason
 * and ArchMatches screen OS and bitness, while MatchesHint and the detect_tokens tests link a
 * component to a game through its normalized exe path or through substrings of the DLL names it
 * imports. Evaluate turns these checks, the detected state and the install policy into a Chinese
 * sentence for display; CanInstall and UserCanApply give yes/no answers for automatic and
 * user-chosen installs. Recommended walks the manifest's ordered list and marks components the
 * game's missing DLLs or hints call for.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

namespace GameFix.Core
{
    /// <summary>组件是否适用、是否需要安装的判定。</summary>
    public static class Decision
    {
        // 即使游戏导入表里看不到, 也不按“无需安装”排除的组件。
        private static readonly string[] AlwaysRelevant = {
            "directx9", "rtp_rpg2000", "rtp_rpg2003", "rtp_xp", "rtp_vx", "rtp_vxace"
        };

        public static bool ArchMatches(Component c, bool game64)
        {
            // Arch text containing "+" (e.g. "x86+x64") fits both; otherwise it must be exactly
            // "x64" for a 64-bit game or "x86" for a 32-bit one, and null never matches.
            string arch = (c.arch ?? "").ToLowerInvariant();
            if (arch.Contains("+")) return true;
            if (game64) return arch == "x64";
            return arch == "x86";
        }

        public static string IncompatReason(Component c, bool hasGame, bool game64)
        {
            // Returns the first reason found, in this order, or null when the component is usable;
            // the game-bitness check applies only when a game is chosen.
            if (c == null) return "组件不存在";
            if (c.install_type == "marker") return "内部顺序控制项, 无需安装";
            if (!c.AppliesToCurrentOs) return "当前系统 " + OsInfo.Display + " 不适用此组件";
            if (string.Equals((c.arch ?? "").Trim(), "x64", StringComparison.OrdinalIgnoreCase) && !OsInfo.Is64)
                return "当前是 32 位系统, 不能安装 64 位组件";
            if (hasGame && !ArchMatches(c, game64))
                return "游戏是 " + (game64 ? "64" : "32") + " 位, 该包是 " + c.arch;
            return null;
        }

        public static bool MatchesGame(Component c, ImportInfo game)
        {
            // A hint match is enough even when Imports is null; otherwise any import containing
            // any non-empty token, ignoring case, matches, e.g. token "d3dx9" matches
            // "d3dx9_43.dll".
            if (c == null || game == null) return false;
            if (MatchesHint(c, game)) return true;
            if (game.Imports == null) return false;
            if (c.detect_tokens == null || c.detect_tokens.Length == 0) return false;
            foreach (string dll in game.Imports)
            {
                if (string.IsNullOrEmpty(dll)) continue;
                foreach (string token in c.detect_tokens)
                    if (!string.IsNullOrEmpty(token) && dll.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        public static bool MatchesHint(Component c, ImportInfo game)
        {
            // Both sides are normalized; hints shorter than two characters afterwards are ignored,
            // since one character would match almost any path. Example: hint "My Game (Demo)"
            // becomes "mygamedemo" and matches "C:\Games\My_Game-Demo\run.exe", normalized to
            // "c:\games\mygamedemo\runexe".
            if (c == null || game == null) return false;
            if (c.game_hints == null || c.game_hints.Length == 0) return false;
            string exe = Normalize(game.ExePath);
            if (exe.Length == 0) return false;
            foreach (string hint in c.game_hints)
            {
                string h = Normalize(hint);
                if (h.Length >= 2 && exe.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static string Normalize(string s)
        {
            // Drops whitespace and the listed separators, including full-width parentheses and
            // middle dots, and lowercases; backslashes and colons are kept.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (char.IsWhiteSpace(ch)) continue;
                switch (ch)
                {
                    case '·': case '・': case '-': case '_': case '.':
                    case '(': case ')': case '（': case '）': case '[': case ']':
                        continue;
                }
                sb.Append(char.ToLowerInvariant(ch));
            }
            return sb.ToString();
        }

        public static string Evaluate(Component c, bool hasGame, bool game64, List<string> gameDlls)
        {
            // Without an ImportInfo, hint matching sees null and never matches.
            return Evaluate(c, hasGame, game64, gameDlls, null);
        }

        public static string Evaluate(Component c, bool hasGame, bool game64, List<string> gameDlls, ImportInfo game)
        {
            // Checks run in a fixed order and the first applicable message wins. Example: a
            // requires_game component with a game chosen and a non-empty DLL list, no hint or
            // token match and an id outside AlwaysRelevant returns the "无需安装" message even if it
            // is missing.
            if (c.install_type == "marker") return "内部顺序控制项, 不需要安装。";
            if (!c.AppliesToCurrentOs) return "当前 " + OsInfo.Name + " 不适用此组件, 不要安装。" + Note(c);
            if (hasGame && !ArchMatches(c, game64))
                return "游戏是 " + (game64 ? "x64" : "x86") + ", 此包为 " + c.arch + ", 架构不匹配, 不能安装。";
            if (!hasGame && c.arch == "x64" && !OsInfo.Is64) return "当前是 32 位系统, 不能安装 x64 组件。";
            if (c.requires_game && !hasGame) return "按需组件: 未选择具体游戏, 无法确认是否需要, 因此不自动安装。";
            // Returns before the Installed check, so this message shows even for an installed
            // package.
            if (!hasGame && c.arch == "x86" && OsInfo.Is64 && c.category == "vcredist") return "32 位游戏必需, x64 系统也要装此包。";

            // The dependency filter runs only with a chosen game and a non-empty DLL list;
            // otherwise evaluation falls through to state and policy.
            if (c.requires_game && hasGame && gameDlls != null && gameDlls.Count > 0)
            {
                bool needed = MatchesHint(c, game);
                string[] tokens = c.detect_tokens ?? new string[0];
                foreach (string dll in gameDlls)
                {
                    foreach (string token in tokens)
                        if (!string.IsNullOrEmpty(token) && dll.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) needed = true;
                }
                if (!needed && Array.IndexOf(AlwaysRelevant, c.id) < 0)
                    return "当前游戏的依赖清单不需要此组件, 无需安装。";
            }

            if (c.state == DetectState.Installed) return "已安装, 无需重复安装。" + Note(c);
            if (c.install_policy == "never") return "此组件不应自动安装。" + Note(c);
            if (c.install_policy == "manual" || c.install_type == "manual") return "需手动处理, 不能用静默安装。" + Note(c);
            return "缺失, 适配当前系统, 可安装。" + Note(c);
        }

        private static string Note(Component c)
        {
            // Appends compat_note after a space, or nothing when it is empty.
            return string.IsNullOrEmpty(c.compat_note) ? "" : " " + c.compat_note;
        }

        public static bool CanInstall(Component c, bool hasGame, bool game64, List<string> gameDlls)
        {
            // False for any incompatibility, an installed, not-applicable or manual component, a
            // game-only component with no game, or policy "never".
            if (IncompatReason(c, hasGame, game64) != null) return false;
            if (c.state == DetectState.Installed || c.state == DetectState.NotApplicable || c.IsManual) return false;
            if (c.requires_game && !hasGame) return false;
            if (c.install_policy == "never") return false;
            return true;
        }

        public static bool UserCanApply(Component c, bool hasGame, bool game64)
        {
            // Looser than CanInstall: installed components and game-only components with no game
            // chosen can still be applied.
            if (c == null || c.IsManual || c.state == DetectState.NotApplicable) return false;
            if (IncompatReason(c, hasGame, game64) != null) return false;
            if (c.install_policy == "never") return false;
            return true;
        }

        public static List<Component> Recommended(Manifest manifest, ImportInfo game)
        {
            var result = new List<Component>();
            // Empty when no game is given or its Imports list is null.
            if (game == null || game.Imports == null) return result;
            foreach (Component comp in manifest.Ordered)
            {
                // A component is needed when a hint matches or a token occurs in a name from
                // game.Missing, ignoring case.
                bool needed = MatchesHint(comp, game);
                foreach (string dll in game.Missing)
                {
                    foreach (string token in comp.detect_tokens ?? new string[0])
                        if (!string.IsNullOrEmpty(token) && dll.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) needed = true;
                }
                // Passes a copy of Imports; each match is marked selected in place and its
                // state_detail gains the prefix again on every call.
                if (needed && CanInstall(comp, true, game.Is64, new List<string>(game.Imports)))
                {
                    comp.selected = true;
                    comp.state_detail = "当前游戏需要; " + comp.state_detail;
                    result.Add(comp);
                }
            }
            return result;
        }
    }
}
