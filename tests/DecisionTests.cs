using System.Collections.Generic;
using GameFix.Core;
using Xunit;

namespace GameFix.Tests
{
    public class DecisionTests
    {
        public DecisionTests() { StandIn.Ready(); }

        static Component Comp(string id, string arch, DetectState state)
        {
            return new Component { id = id, name = id, arch = arch, category = "vcredist", install_type = "exe", state = state };
        }

        static ImportInfo Game(string exe, bool is64, params string[] imports)
        {
            ImportInfo g = new ImportInfo { ExePath = exe, Is64 = is64 };
            g.Imports.AddRange(imports);
            g.Missing.AddRange(imports);
            return g;
        }

        [Fact]
        public void VerdictsFollowTheRulesInOrder()
        {
            List<string> dlls = new List<string> { "KERNEL32.dll" };
            Component marker = Comp("m", "x86", DetectState.Missing); marker.install_type = "marker";
            Component otherOs = Comp("o", "x86", DetectState.Missing); otherOs.os_support = new[] { "no-such-os" };
            Component x86 = Comp("vc", "x86", DetectState.Missing);
            Component onDemand = Comp("openal", "x86+x64", DetectState.OnDemand); onDemand.requires_game = true; onDemand.detect_tokens = new[] { "openal32" };
            Component dx = Comp("directx9", "x86+x64", DetectState.Missing); dx.requires_game = true;
            Component installed = Comp("i", "x86+x64", DetectState.Installed);
            Component manual = Comp("man", "x86+x64", DetectState.Manual); manual.install_type = "manual";

            Assert.StartsWith("内部顺序控制项", Decision.Evaluate(marker, false, false, null));
            Assert.Contains("不适用此组件", Decision.Evaluate(otherOs, false, false, null));
            Assert.Contains("架构不匹配", Decision.Evaluate(x86, true, true, dlls));
            Assert.StartsWith("按需组件", Decision.Evaluate(onDemand, false, false, null));
            Assert.Contains("不需要此组件", Decision.Evaluate(onDemand, true, false, dlls));
            Assert.StartsWith("缺失", Decision.Evaluate(onDemand, true, false, new List<string> { "OpenAL32.dll" }));
            Assert.StartsWith("缺失", Decision.Evaluate(dx, true, false, dlls));
            Assert.StartsWith("已安装", Decision.Evaluate(installed, false, false, null));
            Assert.StartsWith("需手动处理", Decision.Evaluate(manual, false, false, null));
            Assert.False(Decision.CanInstall(onDemand, false, false, null));
            Assert.False(Decision.UserCanApply(manual, false, false));
        }

        [Fact]
        public void TheJapaneseVc2005GoesOnlyWithItsGameWhileThePlainOneFollowsTheImport()
        {
            Manifest m = Manifest.Load(AppPaths.ManifestPath);
            ImportInfo coh = Game("E:\\Cof V2.602（zuobi)\\RelicCOH.exe", false, "MSVCR80.dll");
            ImportInfo sm6 = Game("D:\\Games\\真三国无双6\\sm6.exe", false, "MSVCR80.dll");
            Assert.True(Decision.MatchesGame(m.ComponentsById["vc2005_x86"], coh));
            Assert.False(Decision.MatchesGame(m.ComponentsById["vc2005_jp_x86"], coh));
            Assert.True(Decision.MatchesGame(m.ComponentsById["vc2005_jp_x86"], sm6));
        }

        [Fact]
        public void RecommendedTicksWhatTheGamesMissingDllsNeedAndCanBeInstalled()
        {
            Manifest m = Manifest.Load(AppPaths.ManifestPath);
            new Detector(AppPaths.LibraryRoot).ScanAll(m);
            List<Component> rec = Decision.Recommended(m, Game("/g/game.exe", false, "d3dx9_43.dll", "vcruntime140.dll"));
            List<string> ids = rec.ConvertAll(delegate(Component c) { return c.id; });
            Assert.Contains("directx9", ids);
            Assert.Contains("vc2015_x86", ids);
            Assert.DoesNotContain("vc2015_x64", ids);
            Assert.True(m.ComponentsById["vc2015_x86"].selected);
        }
    }
}
