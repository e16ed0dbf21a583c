/*
 * Drives the DLL repair page of the main form through its private controls, which it reaches by
 * name with StandIn.Field, and checks the files each action writes. One test searches the bank and
 * installs a chosen DLL into a game folder and into the system folder that matches its bitness.
 * Another scans for bank DLLs the system folders lack and repairs the ticked ones, and a third
 * repairs what a diagnosed game is missing. Each group of clicks sits between a call to
 * StandIn.Answer and stopping its timer, and the tests read the returned list as the texts of the
 * boxes shown.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using GameFix.Core;
using GameFix.UI;
using Xunit;

namespace GameFix.Tests
{
    public class DllRepairPageTests
    {
        /// <summary>
        /// Calls the protected OnClick of the named button field through StandIn.Call, which raises
        /// the button's Click event as a mouse click would.
        /// </summary>
        static void Click(Control page, string button)
        {
            StandIn.Call(StandIn.Field<Control>(page, button), "OnClick", System.EventArgs.Empty);
        }

        /// <summary>
        /// Reads a public field of a list item by reflection. GetField returns null for a missing
        /// or non-public field, so a renamed field fails here with a NullReferenceException.
        /// </summary>
        static object Member(object item, string name)
        {
            return item.GetType().GetField(name).GetValue(item);
        }

        [Fact]
        public void SearchFiltersTheBankAndInstallsTheChosenDllIntoAGameFolderOrTheSystemFolderOfItsBitness()
        {
            string game = StandIn.NewDir("Name Lookup");
            using (MainForm form = new MainForm())
            {
                Control page = form.ShowPageForShot("dll");
                // Setting Text on the search box is expected to refilter the bank list at once.
                // The upper-case query must match the lower-case file name, and the bank shows one
                // entry per bitness.
                StandIn.Field<Control>(page, "_search").Text = "D3DCOMPILER";
                SimpleList bank = StandIn.Field<SimpleList>(page, "_bankList");
                Assert.Equal(new List<string> { "d3dcompiler_43.dll      32 位", "d3dcompiler_43.dll      64 位" },
                    bank.Items.ConvertAll(delegate(object o) { return o.ToString(); }));
                // The item paths go through ResolveBankFile to get the source files, and the
                // copies are compared byte for byte against these at the end.
                string src32 = DllRepair.ResolveBankFile((string)Member(bank.Items[0], "Path"));
                string src64 = DllRepair.ResolveBankFile((string)Member(bank.Items[1], "Path"));

                Timer timer;
                List<string> boxes = StandIn.Answer(DialogResult.OK, out timer);
                // Three installs in order: the 32-bit entry into the game folder, then the same
                // entry into the system folder with the game folder box emptied, then the 64-bit
                // entry into the system folder.
                bank.SelectedIndex = 0;
                StandIn.Field<Control>(page, "_gameDir").Text = game;
                Click(page, "_copyGameBtn");
                StandIn.Field<Control>(page, "_gameDir").Text = "";
                Click(page, "_copySysBtn");
                bank.SelectedIndex = 1;
                Click(page, "_copySysBtn");
                timer.Stop();

                // All three clicks must have reported success.
                Assert.Equal(3, boxes.FindAll(delegate(string b) { return b.StartsWith("安装成功"); }).Count);
                Assert.Equal(File.ReadAllBytes(src32), File.ReadAllBytes(Path.Combine(game, "d3dcompiler_43.dll")));
                // The 32-bit copy lands in SysWOW64 and the 64-bit copy in System32 under
                // StandIn.WinDir, which is the Windows layout for a 64-bit system.
                Assert.Equal(File.ReadAllBytes(src32), File.ReadAllBytes(Path.Combine(StandIn.WinDir, "SysWOW64", "d3dcompiler_43.dll")));
                Assert.Equal(File.ReadAllBytes(src64), File.ReadAllBytes(Path.Combine(StandIn.WinDir, "System32", "d3dcompiler_43.dll")));
            }
        }

        [Fact]
        public void ScanListsTheBankDllsTheSystemLacksAndRepairsTheTickedOnesIntoIt()
        {
            // Takes a snapshot of both system folders so that the finally block deletes only the
            // files this test added.
            string sys32 = Path.Combine(StandIn.WinDir, "System32"), wow = Path.Combine(StandIn.WinDir, "SysWOW64");
            List<string> before = new List<string>(Directory.GetFiles(sys32));
            before.AddRange(Directory.GetFiles(wow));
            try
            {
                using (MainForm form = new MainForm())
                {
                    Control page = form.ShowPageForShot("dll");
                    // Selects tab 2, which shows the scan list whose rows are read below.
                    StandIn.Field<TabStrip>(page, "_tabs").SelectedIndex = 2;
                    CheckList list = StandIn.Field<CheckList>(page, "_scanList");
                    List<string> listed = new List<string>();
                    List<string> ticked = new List<string>();
                    foreach (object o in list.Items)
                    {
                        // Each row maps to a path by its bitness, with Is64 rows in System32 and
                        // the rest in SysWOW64. Every listed file must be absent at scan time.
                        string path = Path.Combine((bool)Member(o, "Is64") ? sys32 : wow, list.TextOf(o));
                        Assert.False(File.Exists(path));
                        listed.Add(path);
                        if (list.CheckedOf(o)) ticked.Add(path);
                    }
                    // Default ticks: xlive.dll and d3dx9_26.dll are ticked for SysWOW64, and
                    // ucrtbase.dll is listed there but left unticked. ucrtbase.dll never appears
                    // for System32.
                    Assert.Contains(Path.Combine(wow, "xlive.dll"), ticked);
                    Assert.Contains(Path.Combine(wow, "d3dx9_26.dll"), ticked);
                    Assert.Contains(Path.Combine(wow, "ucrtbase.dll"), listed);
                    Assert.DoesNotContain(Path.Combine(wow, "ucrtbase.dll"), ticked);
                    Assert.DoesNotContain(Path.Combine(wow, "d3dx9_43.dll"), listed);
                    Assert.DoesNotContain(Path.Combine(sys32, "ucrtbase.dll"), listed);
                    // The arrow keys reach the list to move its row cursor, rather than moving focus away.
                    Message down = Message.Create(list.Handle, 0x100 /* WM_KEYDOWN */, new System.IntPtr((int)Keys.Down), System.IntPtr.Zero);
                    Assert.Equal(PreProcessControlState.MessageNeeded, list.PreProcessControlMessage(ref down));

                    Timer timer;
                    // Yes confirms the repair prompt. The last box must report as many repaired
                    // DLLs as there were ticked rows.
                    List<string> boxes = StandIn.Answer(DialogResult.Yes, out timer);
                    Click(page, "_scanFix");
                    timer.Stop();

                    Assert.Contains("已修复 " + ticked.Count + " 个 DLL。", boxes[boxes.Count - 1]);
                    foreach (string path in ticked) Assert.True(File.Exists(path), path);
                    // Repaired rows leave the list, so only the unticked rows remain.
                    Assert.Equal(listed.Count - ticked.Count, list.Items.Count);
                }
            }
            finally
            {
                // Later tests diagnose games that import these DLLs as missing.
                foreach (string f in Directory.GetFiles(sys32)) if (!before.Contains(f)) File.Delete(f);
                foreach (string f in Directory.GetFiles(wow)) if (!before.Contains(f)) File.Delete(f);
            }
        }

        [Fact]
        public void FixGameButtonRepairsTheDllsTheDiagnosedGameLacks()
        {
            string game = StandIn.NewDir("Diagnosed Game");
            // Game.exe imports KERNEL32.dll plus three other DLLs. The button counts those three
            // as missing, although the bank holds only two of them.
            string exe = PeBuilder.Write(Path.Combine(game, "Game.exe"), false, "KERNEL32.dll", "d3dx9_26.dll", "xlive.dll", "binkw32.dll");
            using (MainForm form = new MainForm())
            {
                // The form is shown first because Control.Visible reports false for any control
                // whose parent chain is hidden, and the assertion on the fix button depends on
                // that.
                form.Show();
                Control page = form.ShowPageForShot("dll");
                // The PeReader analysis gives the page the game's list of missing DLLs. Tab 1
                // holds the per-game plan and its fix button.
                form.ApplyGameContext(PeReader.Analyze(exe), false);
                StandIn.Field<TabStrip>(page, "_tabs").SelectedIndex = 1;
                Control fix = StandIn.Field<Control>(page, "_fixGameBtn");
                Assert.True(fix.Visible);
                Assert.Equal("补齐本游戏缺的 3 个", fix.Text);

                Timer timer;
                List<string> boxes = StandIn.Answer(DialogResult.OK, out timer);
                Click(page, "_fixGameBtn");
                timer.Stop();

                Assert.True(File.Exists(Path.Combine(game, "d3dx9_26.dll")));
                Assert.True(File.Exists(Path.Combine(game, "xlive.dll")));
                // The result box counts only the two DLLs it copied, while the plan table marks
                // binkw32.dll as absent from the repair bank.
                Assert.StartsWith("已补齐 2 个 DLL 到:\n" + game, boxes[0]);
                List<string> rows = new List<string>();
                foreach (DarkListView.Row r in StandIn.Field<DarkListView>(page, "_plan").Rows) rows.Add(r.Cells[0] + " " + r.Cells[1]);
                Assert.Equal(new List<string> { "d3dx9_26.dll 已补齐", "xlive.dll 已补齐", "binkw32.dll 修复库无此文件" }, rows);
            }
        }
    }
}
