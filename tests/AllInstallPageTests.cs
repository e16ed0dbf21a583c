using System.Collections.Generic;
using System.Windows.Forms;
using GameFix.Core;
using GameFix.UI;
using Xunit;

namespace GameFix.Tests
{
    public class AllInstallPageTests
    {
        public AllInstallPageTests() { StandIn.Ready(); }

        // The page's own grouping by category.
        static int GroupOf(Component c)
        {
            return (int)typeof(AllInstallPage).GetMethod("GroupOf", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { c });
        }

        static List<Component> Plan(Control page)
        {
            List<Component> plan = new List<Component>();
            foreach (object o in StandIn.Field<SimpleList>(page, "_plan").Items)
                if (((Component)o).install_type != "manual") plan.Add((Component)o);
            return plan;
        }

        [Fact]
        public void GroupCardsCountWhatEachGroupHasLeftToInstall()
        {
            Manifest m = Manifest.Load(AppPaths.ManifestPath);
            new Detector(AppPaths.LibraryRoot).ScanAll(m);
            int[] total = new int[4], auto = new int[4], manual = new int[4];
            foreach (Component c in m.components)
            {
                int g = GroupOf(c);
                if (g < 0) continue;
                total[g]++;
                if (c.id == "vc2005_jp_x86" || c.install_type == "marker") continue;
                if (c.state == DetectState.Installed || c.state == DetectState.NotApplicable) continue;
                if (c.install_type == "manual" || c.state == DetectState.Manual) manual[g]++; else auto[g]++;
            }
            using (MainForm form = new MainForm())
            {
                Control page = form.ShowPageForShot("all");
                Label[] info = StandIn.Field<Label[]>(page, "_groupInfo");
                for (int g = 0; g < 3; g++)
                    Assert.Equal("可自动装 " + auto[g] + " 项" + (manual[g] > 0 ? " · 手动 " + manual[g] + " 项" : ""), info[g].Text);
                Assert.Equal("共 " + total[3] + " 项 · 未勾选", info[3].Text);
                StandIn.Field<CheckBox[]>(page, "_groups")[3].Checked = true;
                Assert.Equal("可自动装 0 项 · 手动 " + manual[3] + " 项", info[3].Text);
                Assert.Equal("安装 " + (auto[0] + auto[1] + auto[2]) + " 项", StandIn.Field<Control>(page, "_installBtn").Text);
            }
        }

        [Fact]
        public void InstallInstallsEveryItemOfThePlan()
        {
            using (MainForm form = new MainForm())
            {
                Control page = form.ShowPageForShot("all");
                List<Component> plan = Plan(page);
                List<string> log = new List<string>();
                AppLog.LogHandler onLine = delegate(string line) { log.Add(line); };
                AppLog.OnLine += onLine;
                Timer timer;
                List<string> boxes = StandIn.Answer(DialogResult.Yes, out timer);
                StandIn.Call(StandIn.Field<Control>(page, "_installBtn"), "OnClick", System.EventArgs.Empty);
                timer.Stop();
                AppLog.OnLine -= onLine;

                Assert.True(plan.Count > 1);
                Assert.StartsWith("安装完成：成功 " + plan.Count + " 项，失败 0 项。", boxes[boxes.Count - 1]);
                foreach (Component c in plan)
                    Assert.Contains(log, delegate(string l) { return l.Contains("OK") && l.Contains(c.name + " — "); });
            }
        }

        [Fact]
        public void StopEndsTheRunBeforeTheNextItem()
        {
            using (MainForm form = new MainForm())
            {
                Control page = form.ShowPageForShot("all");
                int planned = Plan(page).Count;
                Control stop = StandIn.Field<Control>(page, "_cancelBtn");
                AppLog.LogHandler onLine = delegate(string line) { StandIn.Call(stop, "OnClick", System.EventArgs.Empty); };
                Timer timer;
                List<string> boxes = StandIn.Answer(DialogResult.Yes, out timer);
                AppLog.OnLine += onLine;
                StandIn.Call(StandIn.Field<Control>(page, "_installBtn"), "OnClick", System.EventArgs.Empty);
                AppLog.OnLine -= onLine;
                timer.Stop();

                Assert.True(planned > 1);
                Assert.StartsWith("已停止：完成 1 项", boxes[boxes.Count - 1]);
                Assert.Contains("剩下的 " + (planned - 1) + " 项没有安装", boxes[boxes.Count - 1]);
            }
        }
    }
}
