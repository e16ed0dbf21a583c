using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using GameFix.Core;
using GameFix.UI;
using Xunit;

namespace GameFix.Tests
{
    public class DiagPageTests
    {
        /// <summary>A 32-bit game importing two system DLLs, two the bank has and one it lacks.</summary>
        static string Game(string name)
        {
            string dir = StandIn.NewDir(name);
            PeBuilder.Write(Path.Combine(dir, "Game.exe"), false, "KERNEL32.dll", "d3d9.dll", "d3dx9_26.dll", "xlive.dll", "binkw32.dll");
            return dir;
        }

        /// <summary>Import rows as "dll 状态 来源".</summary>
        static List<string> Imports(Control page)
        {
            List<string> rows = new List<string>();
            foreach (DarkListView.Row r in StandIn.Field<DarkListView>(page, "_imports").Rows)
                rows.Add(r.Cells[0] + " " + r.Cells[1] + " " + r.Cells[2]);
            return rows;
        }

        static List<string> Runtimes(Control page)
        {
            List<string> names = new List<string>();
            foreach (DarkListView.Row r in StandIn.Field<DarkListView>(page, "_runtimes").Rows) names.Add(r.Cells[0]);
            return names;
        }

        [Fact]
        public void DiagnosisListsPresentAndMissingDllsWithTheirSourceAndTheRuntimesTheGameNeeds()
        {
            string game = Game("Diag Lists");
            Manifest m = Manifest.Load(AppPaths.ManifestPath);
            using (MainForm form = new MainForm())
            {
                DiagPage page = (DiagPage)form.ShowPageForShot("diag");
                page.LoadExe(Path.Combine(game, "Game.exe"));

                Assert.Equal(new List<string> { "KERNEL32.dll 正常 —", "d3d9.dll 正常 —", "d3dx9_26.dll 缺失 修复库",
                    "xlive.dll 缺失 修复库", "binkw32.dll 缺失 无(需手动)" }, Imports(page));
                List<string> needs = Runtimes(page);
                Assert.Contains(m.ComponentsById["directx9"].name, needs);
                Assert.Contains(m.ComponentsById["gfwl"].name, needs);
                Assert.DoesNotContain(m.ComponentsById["net48"].name, needs);
            }
        }

        [Fact]
        public void FixAllCopiesTheBankDllsIntoTheGameFolderAndTheyThenShowAsPresent()
        {
            string game = Game("Diag FixAll");
            PeBuilder.Write(Path.Combine(game, "Game.exe"), false, "KERNEL32.dll", "d3dx9_26.dll", "xlive.dll", "binkw32.dll", "d3dx9_30.dll");
            // A DLL only the loose bank folder holds is still out of the game's reach.
            string bank = Path.Combine(AppPaths.DataRoot, "DirectX");
            bool hadBank = Directory.Exists(bank);
            string loose = Path.Combine(bank, "单DLL修复库", "x86", "d3dx9_30.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(loose));
            File.WriteAllText(loose, "bank copy");
            try
            {
                using (MainForm form = new MainForm())
                {
                    DiagPage page = (DiagPage)form.ShowPageForShot("diag");
                    page.LoadExe(Path.Combine(game, "Game.exe"));
                    Assert.Contains("d3dx9_30.dll 缺失 修复库", Imports(page));
                    Timer timer;
                    List<string> boxes = StandIn.Answer(DialogResult.OK, out timer);
                    StandIn.Call(page, "FixAll");
                    timer.Stop();

                    Assert.True(File.Exists(Path.Combine(game, "d3dx9_26.dll")));
                    Assert.True(File.Exists(Path.Combine(game, "xlive.dll")));
                    Assert.True(File.Exists(Path.Combine(game, "d3dx9_30.dll")));
                    Assert.False(File.Exists(Path.Combine(game, "binkw32.dll")));
                    Assert.Contains("已补齐 3 个 DLL", boxes[0]);
                    Assert.Contains("binkw32.dll", boxes[0]);
                    Assert.Contains("d3dx9_26.dll 正常 —", Imports(page));
                    Assert.Contains("xlive.dll 正常 —", Imports(page));
                }
            }
            finally
            {
                if (hadBank) File.Delete(loose);
                else Directory.Delete(bank, true);
            }
        }

        [Fact]
        public void FixRuntimesInstallsTheRuntimesTheGameLacks()
        {
            string game = Game("Diag FixRuntimes");
            using (MainForm form = new MainForm())
            {
                form.Show();
                DiagPage page = (DiagPage)form.ShowPageForShot("diag");
                Application.DoEvents();
                page.LoadExe(Path.Combine(game, "Game.exe"));
                List<Component> targets = new List<Component>(StandIn.Field<List<Component>>(page, "_rtTargets"));
                Assert.True(targets.Count >= 2);
                List<string> log = new List<string>();
                AppLog.LogHandler onLine = delegate(string line) { lock (log) log.Add(line); };
                AppLog.OnLine += onLine;
                Timer timer;
                List<string> boxes = StandIn.Answer(DialogResult.Yes, out timer);
                StandIn.Call(page, "FixRuntimes");
                // Another exe picked while the runtimes install is not diagnosed on top of the install.
                page.LoadExe(PeBuilder.Write(Path.Combine(game, "Other.exe"), true, "KERNEL32.dll"));
                bool done = StandIn.WaitFor(delegate { return boxes.Exists(delegate(string b) { return b.Contains("运行库安装完成"); }); }, 60000);
                timer.Stop();
                AppLog.OnLine -= onLine;

                Assert.True(done);
                Assert.Contains("将安装以下 " + targets.Count + " 个运行库", boxes[0]);
                Assert.Contains("正在安装运行库", boxes[1]);
                Assert.Equal(Path.Combine(game, "Game.exe"), StandIn.Field<ImportInfo>(page, "_info").ExePath);
                Assert.Contains("运行库安装完成: 成功 " + targets.Count + ", 失败 0", boxes[boxes.Count - 1]);
                foreach (Component c in targets)
                    Assert.Contains(log, delegate(string l) { return l.Contains("OK") && l.Contains(c.name + " — "); });
            }
        }

        [Fact]
        public void ADroppedGameFolderIsDiagnosed()
        {
            string game = Game("Diag Dropped");
            PeBuilder.Write(Path.Combine(game, "Tools", "Setup.exe"), false, "KERNEL32.dll");
            using (MainForm form = new MainForm())
            {
                DataObject data = new DataObject(DataFormats.FileDrop, new string[] { game });
                StandIn.Call(form, "OnDragDropAny", form, new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));

                Control page = form.ShowPageForShot("diag");
                Assert.Contains("Game.exe", StandIn.Field<Control>(page, "_path").Text);
                Assert.Contains("xlive.dll 缺失 修复库", Imports(page));
                Assert.Contains("binkw32.dll 缺失 无(需手动)", Imports(page));
                Assert.NotEmpty(Runtimes(page));
            }
        }

        [Fact]
        public void DiagTestCommandPrintsTheMissingDlls()
        {
            string game = Game("Diag Command");
            int code;
            string text = StandIn.Output(delegate { return GameFix.Test.DiagVerify.Diag(game); }, out code);

            Assert.Equal(0, code);
            Assert.Contains("缺失=3", text);
            foreach (string dll in new string[] { "d3dx9_26.dll", "xlive.dll", "binkw32.dll" })
                Assert.Matches(dll.Replace(".", "\\.") + " +缺失", text);
            Assert.Matches("KERNEL32\\.dll +正常", text);
        }
    }
}
