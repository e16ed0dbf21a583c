/*
 * Tests reading DLL names from an error screenshot. A PNG is drawn with two known lines, passed
 * through OcrReader, and the extracted names are matched against the manifest's file names. One
 * test runs the repair dialog on that image against a game folder. Another checks the
 * name-correction rules of OcrReader.Extract on plain strings.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using GameFix.Core;
using GameFix.UI;
using Xunit;

namespace GameFix.Tests
{
    public class OcrTests
    {
        /// <summary>An error box line naming a bank DLL and one the bank lacks, saved as PNG in dir.</summary>
        static string DrawError(string dir)
        {
            string path = Path.Combine(dir, "error.png");
            // A white 900 by 130 bitmap with black 16-point text gives the recogniser high
            // contrast. d3dx9_43.dll is a DLL the bank holds, and steam_api.dll is one it lacks.
            using (Bitmap bmp = new Bitmap(900, 130))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font f = new Font(FontFamily.GenericSansSerif, 16f))
            {
                g.Clear(Color.White);
                g.DrawString("The program can't start because d3dx9_43.dll is missing", f, Brushes.Black, 20, 25);
                g.DrawString("from your computer. Also missing: steam_api.dll", f, Brushes.Black, 20, 70);
                bmp.Save(path, ImageFormat.Png);
            }
            return path;
        }

        [Fact]
        public void DrawnErrorShotIsReadAndBothDllsAreFoundWithTheirBankState()
        {
            string image = DrawError(StandIn.NewDir("shot"));
            // Reason becomes the assertion message, so the test says why OCR is unavailable.
            Assert.True(OcrReader.Available, OcrReader.Reason);
            // The library names --ocrtest matches against: bank files and component files.
            Manifest m = Manifest.Load(AppPaths.ManifestPath);
            List<string> names = m.FileNames();

            string text = OcrReader.Recognize(image);
            List<OcrHit> hits = OcrReader.Extract(text, names);

            // The recognised text is the failure message, so a misread shows what was actually
            // read.
            Assert.True(hits.Exists(delegate(OcrHit h) { return h.Name == "d3dx9_43.dll" && h.InLibrary; }), text);
            Assert.True(hits.Exists(delegate(OcrHit h) { return h.Name == "steam_api.dll" && !h.InLibrary; }), text);
        }

        [Fact]
        public void DialogRepairsTheBankDllIntoTheGameFolderAndRefusesAMissingOne()
        {
            string shot = DrawError(StandIn.NewDir("shot"));
            string game = StandIn.NewDir("Game");
            // A stale file in the game folder lets the test check that the repair keeps the old
            // content in a .bak- backup.
            File.WriteAllText(Path.Combine(game, "d3dx9_43.dll"), "old");
            Timer timer;
            // Boxes are collected from before the dialog is created until the timer stops after
            // the third repair.
            List<string> texts = StandIn.Answer(DialogResult.OK, out timer);
            using (MainForm main = new MainForm())
            using (OcrRepairDialog dlg = new OcrRepairDialog(main, shot))
            {
                dlg.Show();
                CheckList list = StandIn.Field<CheckList>(dlg, "_hits");
                // Hits appear after the dialog is shown, so the test polls for up to 30000 ms
                // until both are in the list.
                Assert.True(StandIn.WaitFor(delegate { return list.Items.Count >= 2; }, 30000));
                // The user also ticks the one the bank lacks (hits not in the library start unticked).
                foreach (object row in list.Items) list.SetChecked(row, true);
                RoundTextBox target = StandIn.Field<RoundTextBox>(dlg, "_target");

                // An empty target and a folder that does not exist are both refused with the same
                // message, and the missing folder is not created.
                target.Text = "";
                StandIn.Call(dlg, "OnRepair");
                target.Text = Path.Combine(game, "nope");
                StandIn.Call(dlg, "OnRepair");
                target.Text = game;
                StandIn.Call(dlg, "OnRepair");
                timer.Stop();

                Assert.Equal(3, texts.Count);
                Assert.Contains("目标游戏目录不存在", texts[0]);
                Assert.Contains("目标游戏目录不存在", texts[1]);
                Assert.False(Directory.Exists(Path.Combine(game, "nope")));
                Assert.Contains("已复制 1 个 DLL", texts[2]);
                Assert.Contains("修复库里没有(需到网上下载):\n· steam_api.dll", texts[2]);
                // The copy matches, byte for byte, the file that FindInBank returns for
                // d3dx9_43.dll with false.
                Assert.Equal(File.ReadAllBytes(DllRepair.FindInBank("d3dx9_43.dll", false)), File.ReadAllBytes(Path.Combine(game, "d3dx9_43.dll")));
                // Exactly one file named d3dx9_43.dll.bak-* exists, and it holds the old text.
                string[] baks = Directory.GetFiles(game, "d3dx9_43.dll.bak-*");
                Assert.Single(baks);
                Assert.Equal("old", File.ReadAllText(baks[0]));
            }
        }

        [Fact]
        public void ExtractCorrectsMisreadAndUpperCaseExtensionsFallsBackToStemsAndKeepsUnknownNames()
        {
            List<string> known = new List<string>(new string[] { "d3dx9_43.dll", "msvcr80.dll", "msvcp71.dll", "xlive.dll" });

            // d3dx9_43.dil is corrected to the library name while Raw keeps the text as read.
            // msvcr80.DLL is lower-cased, and the hits follow text order.
            List<OcrHit> hits = OcrReader.Extract("因为计算机中丢失 d3dx9_43.dil 和 msvcr80.DLL。", known);
            Assert.Equal(2, hits.Count);
            Assert.Equal("d3dx9_43.dll", hits[0].Name);
            Assert.Equal("d3dx9_43.dil", hits[0].Raw);
            Assert.True(hits[0].InLibrary);
            Assert.Equal("msvcr80.dll", hits[1].Name);
            Assert.True(hits[1].InLibrary);

            // With no .dll name in the text, a bare stem that matches a library name is completed
            // to msvcp71.dll.
            List<OcrHit> stem = OcrReader.Extract("could not find msvcp71 on this computer", known);
            Assert.Single(stem);
            Assert.Equal("msvcp71.dll", stem[0].Name);
            Assert.True(stem[0].InLibrary);

            // A name found in the text blocks the stem fallback even when the library lacks it.
            List<OcrHit> unknown = OcrReader.Extract("丢失 ABCXYZ99.DLL, 还有 msvcp71", known);
            Assert.Single(unknown);
            // An unknown name is lower-cased but not corrected, and InLibrary stays false.
            Assert.Equal("abcxyz99.dll", unknown[0].Name);
            Assert.False(unknown[0].InLibrary);
            Assert.False(unknown[0].Corrected);
        }
    }
}
