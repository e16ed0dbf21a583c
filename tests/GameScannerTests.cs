/*
 * Checks how GameScanner.Find ranks the executables found under a game folder, and how the picking
 * helpers decide when a choice can be made without asking the user. The test folders are filled by
 * PeBuilder, so every candidate is a parseable PE image with a known bitness and import list.
 */
using System.Collections.Generic;
using System.IO;
using GameFix.Core;
using Xunit;

namespace GameFix.Tests
{
    public class GameScannerTests
    {
        [Fact]
        public void FolderScanPicksTheBigGuiExeAtTheTopOverToolsAndLaunchers()
        {
            string dir = StandIn.NewDir("Company of Heroes");
            PeBuilder.Write(Path.Combine(dir, "RelicCOH.exe"), false, "KERNEL32.dll", "d3d9.dll");
            // Appending 3 << 20 = 3,145,728 bytes after the PE data makes this the largest exe.
            // Together with its top-level position, this is expected to rank it first.
            File.AppendAllText(Path.Combine(dir, "RelicCOH.exe"), new string('x', 3 << 20));
            PeBuilder.Write(Path.Combine(dir, "Archive.exe"), false, "KERNEL32.dll");
            PeBuilder.Write(Path.Combine(dir, "CoH", "Bin", "Launcher.exe"), false, "KERNEL32.dll");
            // A non-exe file must not become a candidate, so four files give three results.
            File.WriteAllText(Path.Combine(dir, "readme.txt"), "not an exe");

            List<ExeCandidate> found = GameScanner.Find(dir);

            Assert.Equal(3, found.Count);
            Assert.Equal("RelicCOH.exe", found[0].RelPath);
            // Launcher.exe ranks last with a negative score. The lead of the top entry makes the
            // result confident.
            Assert.True(found[1].Score > found[2].Score);
            Assert.EndsWith("Launcher.exe", found[2].RelPath);
            Assert.True(found[2].Score < 0);
            Assert.True(GameScanner.IsConfident(found));
            // The note reports bitness and import count. RelicCOH.exe imports KERNEL32.dll and
            // d3d9.dll, which gives two dependencies.
            Assert.Contains("32 位 · 2 个依赖", found[0].Note);
        }

        [Fact]
        public void SameGameIn32And64BitScoresEqualAndIsPickedByTheMachinesBitness()
        {
            string dir = StandIn.NewDir("Factorio v2.1.24");
            // Two builds with the same file name sit in different bitness folders.
            PeBuilder.Write(Path.Combine(dir, "bin", "x64", "factorio.exe"), true, "KERNEL32.dll");
            PeBuilder.Write(Path.Combine(dir, "bin", "Win32", "factorio.exe"), false, "KERNEL32.dll");

            List<ExeCandidate> found = GameScanner.Find(dir);

            // Equal scores leave no confident pick, and PickSameProgram breaks the tie using the
            // bitness that OsInfo reports for this machine.
            Assert.Equal(found[0].Score, found[1].Score);
            Assert.False(GameScanner.IsConfident(found));
            ExeCandidate pick = GameScanner.PickSameProgram(found);
            Assert.NotNull(pick);
            Assert.Equal(OsInfo.Is64, pick.Is64);
        }

        [Fact]
        public void DifferentProgramsOrSameBitnessAreLeftToTheUser()
        {
            List<ExeCandidate> mixed = new List<ExeCandidate>();
            mixed.Add(new ExeCandidate { Path = "E:\\G\\Game.exe", RelPath = "Game.exe", Is64 = true, Score = 70 });
            mixed.Add(new ExeCandidate { Path = "E:\\G\\Tool.exe", RelPath = "Tool.exe", Is64 = false, Score = 70 });
            // Two different file names with the same score are not the same program, so nothing is
            // picked.
            Assert.Null(GameScanner.PickSameProgram(mixed));
            List<ExeCandidate> twins = new List<ExeCandidate>();
            // The same name with the same bitness gives no bitness to choose by, so the result is
            // null again. An empty list is never confident.
            twins.Add(new ExeCandidate { RelPath = "a\\Game.exe", Is64 = false, Score = 70 });
            twins.Add(new ExeCandidate { RelPath = "b\\Game.exe", Is64 = false, Score = 60 });
            Assert.Null(GameScanner.PickSameProgram(twins));
            Assert.False(GameScanner.IsConfident(new List<ExeCandidate>()));
        }
    }
}
