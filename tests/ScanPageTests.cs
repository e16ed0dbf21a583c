/*
 * Calls the scan page's private actions directly through StandIn.Call and checks the results on
 * the form's component list. It covers the counters after a scan, a one-click fix from the offline
 * package, a manual-only item, and uninstalling selected entries. Prompts are answered Yes, the
 * texts shown are searched with Said, and long actions are awaited with StandIn.WaitFor.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using GameFix.Core;
using GameFix.UI;
using Xunit;

namespace GameFix.Tests
{
    public class ScanPageTests
    {
        public ScanPageTests() { StandIn.Ready(); }

        /// <summary>
        /// Returns true when any collected text contains the fragment.
        /// </summary>
        static bool Said(List<string> texts, string part)
        {
            return texts.Exists(delegate(string t) { return t.Contains(part); });
        }

        /// <summary>
        /// Returns the first component with that id, or null, since List.Find returns the default
        /// value when nothing matches.
        /// </summary>
        static Component Find(MainForm form, string id)
        {
            return form.Components.Find(delegate(Component c) { return c.id == id; });
        }

        [Fact]
        public void ScanFillsTheListAndTheSixCountersAgreeWithTheFilters()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                ScanPage page = (ScanPage)form.ShowPageForShot("scan");
                StandIn.Call(page, "RunScan");
                Dictionary<string, int> counts = StandIn.Field<Dictionary<string, int>>(page, "_counts");
                int total = 0;
                // The counters split the components without overlap, so their sum must equal the
                // component count.
                foreach (int n in counts.Values) total += n;
                Assert.Equal(form.Components.Count, total);
                Assert.True(counts["installed"] > 0 && counts["missing"] > 0 && counts["na"] > 0);

                ComponentListView list = StandIn.Field<ComponentListView>(page, "_list");
                list.Filter = "missing";
                // The missing filter also shows outdated items, while the installed filter shows
                // installed items only.
                Assert.Equal(counts["missing"] + counts["outdated"], StandIn.Field<List<Component>>(list, "_visible").Count);
                list.Filter = "installed";
                Assert.Equal(counts["installed"], StandIn.Field<List<Component>>(list, "_visible").Count);
            }
        }

        [Fact]
        public void OneClickFixInstallsWhatIsMissingFromTheOfflinePackageAndManualItemsAreRefused()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                ScanPage page = (ScanPage)form.ShowPageForShot("scan");
                Timer t;
                List<string> said = StandIn.Answer(DialogResult.Yes, out t);
                StandIn.Call(page, "OneClickFix");
                // Waits up to 120000 ms for the fix to report completion. The failure count must
                // be zero, and the whole transcript serves as the failure message.
                Assert.True(StandIn.WaitFor(delegate { return Said(said, "一键修复完成"); }, 120000));
                Assert.True(Said(said, "失败 0"), string.Join("\n", said.ToArray()));
                // The fix is expected to put msvcr71.dll into SysWOW64 and leave vc2003_x86
                // detected as installed.
                Assert.True(File.Exists(Path.Combine(StandIn.WinDir, "SysWOW64", "msvcr71.dll")));
                Assert.Equal(DetectState.Installed, Find(form, "vc2003_x86").state);
                Assert.Contains("DirectX", StandIn.Field<TextBox>(page, "_log").Text);

                // Only applocale is selected. Installing it must show a box naming AppLocale that
                // says it needs manual handling, and DoEvents lets that box appear before the
                // timer stops.
                foreach (Component c in form.Components) c.selected = c.id == "applocale";
                StandIn.Call(page, "InstallSelected");
                Application.DoEvents();
                t.Stop();
                Assert.True(Said(said, "AppLocale"));
                Assert.True(Said(said, "需手动处理"));
            }
        }

        [Fact]
        public void UninstallRunsMsiexecForARegisteredEntryAndSkipsOneWithout()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                ScanPage page = (ScanPage)form.ShowPageForShot("scan");
                // msxml6 is expected to have an uninstall entry and vc2005_jp_x86 not, which gives
                // one success and one skip.
                foreach (Component c in form.Components) c.selected = c.id == "msxml6" || c.id == "vc2005_jp_x86";
                Timer t;
                List<string> said = StandIn.Answer(DialogResult.Yes, out t);
                StandIn.Call(page, "UninstallSelected");
                Assert.True(StandIn.WaitFor(delegate { return Said(said, "卸载完成"); }, 60000));
                t.Stop();
                Assert.True(Said(said, "成功 1 项, 跳过/失败 1 项"), string.Join("\n", said.ToArray()));
            }
        }
    }
}
