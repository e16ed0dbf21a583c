/*
 * Checks the main window's navigation and its drag-and-drop entry point by reading private fields
 * through StandIn and calling private handlers directly. The first test walks the side-bar buttons
 * and checks, for each one, the page type, its z-order and the header height. The second drops a
 * game folder on the form. It then checks that the folder is diagnosed and that pages shown more
 * than once carry a single DragDrop handler.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using GameFix.Core;
using GameFix.UI;
using Xunit;

namespace GameFix.Tests
{
    public class MainFormTests
    {
        public MainFormTests() { StandIn.Ready(); }

        [Fact]
        public void MainWindowOpensItsFourPagesFromTheSideBar()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                Application.DoEvents();
                // The form's component list holds one entry per manifest component.
                Assert.Equal(Manifest.Load(AppPaths.ManifestPath).components.Length, form.Components.Count);
                List<NavButton> nav = StandIn.Field<List<NavButton>>(form, "_navButtons");
                Assert.Equal(4, nav.Count);
                Dictionary<string, Control> pages = StandIn.Field<Dictionary<string, Control>>(form, "_pages");
                string[] keys = { "scan", "diag", "dll", "all" };
                System.Type[] types = { typeof(ScanPage), typeof(DiagPage), typeof(DllRepairPage), typeof(AllInstallPage) };
                for (int i = 0; i < 4; i++)
                {
                    // Application.DoEvents lets queued layout and paint messages run before the
                    // state is read.
                    StandIn.Call(nav[i], "OnClick", System.EventArgs.Empty);
                    Application.DoEvents();
                    Assert.Equal(keys[i], StandIn.Field<string>(form, "_current"));
                    Assert.IsType(types[i], pages[keys[i]]);
                    // Child index 0 is the front of the z-order, so the current page sits above
                    // its siblings.
                    Assert.Equal(0, pages[keys[i]].Parent.Controls.GetChildIndex(pages[keys[i]]));
                    // The diag page uses a taller header, 74 pixels against 56 for every other
                    // page.
                    Assert.Equal(keys[i] == "diag" ? 74 : 56, StandIn.Field<Panel>(form, "_header").Height);
                }
            }
        }

        [Fact]
        public void AGameDroppedAnywhereIsDiagnosedAndEachControlHandlesDropsOnce()
        {
            string game = StandIn.NewDir("Dropped Game");
            PeBuilder.Write(System.IO.Path.Combine(game, "Game.exe"), false, "KERNEL32.dll", "xlive.dll");
            using (MainForm form = new MainForm())
            {
                form.Show();
                // All three pages are created before the drop, so the drop has to switch from scan
                // to diag. Any handlers attached at creation are counted afterwards.
                form.ShowPage("dll");
                form.ShowPage("diag");
                form.ShowPage("scan");
                DataObject data = new DataObject(DataFormats.FileDrop, new string[] { game });
                DragEventArgs enter = new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.None);
                // DragEnter must answer a FileDrop by setting the effect to Copy.
                StandIn.Call(form, "OnDragEnterAny", form, enter);
                Assert.Equal(DragDropEffects.Copy, enter.Effect);
                // A dropped folder, not an exe, is expected to resolve to the Game.exe inside it
                // and open the diag page with xlive.dll marked missing.
                StandIn.Call(form, "OnDragDropAny", form, new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));

                Assert.Equal("diag", StandIn.Field<string>(form, "_current"));
                Assert.EndsWith("Game.exe", form.GameContext.ExePath);
                Assert.Contains("xlive.dll", form.GameContext.Missing);
                Control zone = StandIn.Field<Control>(form.ShowPageForShot("dll"), "_zone");
                Assert.Equal(1, DropHandlers(zone));
                Assert.Equal(1, DropHandlers(form.ShowPageForShot("diag")));
            }
        }

        /// <summary>
        /// Counts the delegates attached to a control's DragDrop event. It reads the non-public
        /// Events list of Component with the static key that Control uses for that event, and
        /// returns 0 when no handler is attached.
        /// </summary>
        static int DropHandlers(Control c)
        {
            System.ComponentModel.EventHandlerList list = (System.ComponentModel.EventHandlerList)typeof(System.ComponentModel.Component)
                .GetProperty("Events", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(c, null);
            object key = typeof(Control).GetField("DragDropEvent", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            System.Delegate d = list[key];
            return d == null ? 0 : d.GetInvocationList().Length;
        }
    }
}
