using System;
using System.IO;
using GameFix.Core;
using Xunit;

namespace GameFix.Tests
{
    public class CommandLineTests
    {
        public CommandLineTests() { StandIn.Ready(); }

        [Fact]
        public void SelfTestPassesOnTheShippedDataAndTheStandIn()
        {
            int code;
            string text = StandIn.Output(delegate { return GameFix.Test.SelfTest.Run(false); }, out code);
            Assert.True(code == 0, text);
            Assert.Contains("=== 自检通过 ===", text);
        }

        [Fact]
        public void PeModePrintsArchAndImportsAndCountsFilesWithoutImports()
        {
            string dir = StandIn.NewDir("pe");
            string game = PeBuilder.Write(Path.Combine(dir, "game64.exe"), true, "KERNEL32.dll", "d3d11.dll");
            string empty = Path.Combine(dir, "empty.exe");
            File.WriteAllText(empty, "MZ not a program");
            int code;
            string text = StandIn.Output(delegate { return GameFix.Test.PeVerify.Run(new[] { game, empty, Path.Combine(dir, "gone.exe") }); }, out code);
            Assert.Equal(1, code);
            Assert.Contains("架构=x64 子系统=GUI 依赖数=2", text);
            Assert.Contains("导入: KERNEL32.dll, d3d11.dll", text);
            Assert.Contains("跳过(不存在)", text);
        }

        [Fact]
        public void ScanModeListsTheCandidatesBestFirst()
        {
            string dir = StandIn.NewDir("Some Game");
            PeBuilder.Write(Path.Combine(dir, "SomeGame.exe"), false, "KERNEL32.dll");
            PeBuilder.Write(Path.Combine(dir, "tools", "setup.exe"), false, "KERNEL32.dll");
            int code;
            string text = StandIn.Output(delegate { return GameFix.Test.DiagVerify.Scan(dir); }, out code);
            Assert.Equal(0, code);
            Assert.Contains("候选 2 个, 置信=True", text);
            string first = text.Split('\n')[1];
            Assert.True(first.Contains("★推荐") && first.EndsWith("SomeGame.exe"), text);
            StandIn.Output(delegate { return GameFix.Test.DiagVerify.Scan(Path.Combine(dir, "gone")); }, out code);
            Assert.Equal(2, code);
        }
    }
}
