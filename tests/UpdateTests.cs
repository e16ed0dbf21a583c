using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using GameFix.Core;
using GameFix.UI;
using Xunit;

namespace GameFix.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so touching StandIn here runs its static
        /// constructor before any test reaches the system.
        /// </summary>
        public UpdateTests() { StandIn.Ready(); }

        [Fact]
        public void CheckFindsANewerVersionAndDownloadKeepsOnlyTheFileWithTheRightSha256()
        {
            // The test assembly's own file serves as the download, so its SHA-256 is known
            // exactly; BitConverter gives uppercase hex with dashes, e.g. "AB-CD", and removing
            // them gives "ABCD".
            byte[] exe = File.ReadAllBytes(typeof(Updater).Assembly.Location);
            string sha = System.BitConverter.ToString(SHA256.Create().ComputeHash(exe)).Replace("-", "");
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
            string root;
            // The handler reads the dictionary on each request, so files can be added after the
            // server has started.
            HttpListener http = Serve(files, out root);
            try
            {
                files["/norletro.exe"] = exe;
                files["/version.json"] = Encoding.UTF8.GetBytes("{\"version\": \"9.1.0\", \"url\": \"" + root + "norletro.exe\", \"size\": "
                    + exe.Length + ", \"sha256\": \"" + sha + "\", \"notes\": \"修复若干问题\"}");
                string error;
                // Against 9.0.0 the manifest's 9.1.0 is newer and comes back; against 9.1.0 itself
                // Check returns null with no error, so being up to date is not an error.
                UpdateInfo info = Updater.Check("9.0.0", root + "version.json", 5000, out error);
                Assert.Null(error);
                Assert.Equal("9.1.0", info.version);
                Assert.Null(Updater.Check("9.1.0", root + "version.json", 5000, out error));
                Assert.Null(error);

                string file = Updater.Download(info, null, out error);
                Assert.Equal(exe, File.ReadAllBytes(file));
                // A hash that doesn't match must fail the download and leave nothing at the path
                // the good download used.
                info.sha256 = new string('0', 64);
                Assert.Null(Updater.Download(info, null, out error));
                Assert.Contains("校验不通过", error);
                Assert.False(File.Exists(file));
                // A manifest without sha256 gives nothing to check the file against.
                info.sha256 = null;
                Assert.Null(Updater.Download(info, null, out error));
                Assert.Contains("校验值", error);
                Assert.False(File.Exists(file));
            }
            finally { http.Stop(); }
        }

        [Fact]
        public void TheAutomaticCheckStaysQuietForTheSkippedVersionTheManualOneShowsIt()
        {
            // The current skip setting is kept so the finally block can put it back for later
            // runs.
            string skipped = Updater.GetSkipVersion();
            Updater.SetSkipVersion("9.1.0");
            UpdateInfo info = new UpdateInfo { version = "9.1.0", url = "http://127.0.0.1:9/norletro.exe" };
            int shown = 0;
            Timer t = new Timer();
            t.Interval = 100;
            // Polls every 100 ms for an UpdateDialog, counts it and cancels it.
            t.Tick += delegate
            {
                foreach (Form f in Application.OpenForms)
                    if (f is UpdateDialog) { shown++; f.DialogResult = DialogResult.Cancel; break; }
            };
            try
            {
                using (MainForm form = new MainForm())
                {
                    form.Show();
                    t.Start();
                    // The last argument picks the automatic (false) or manual (true) check; with
                    // 9.1.0 skipped only the manual one may show the dialog.
                    StandIn.Call(form, "OnUpdateChecked", info, null, false);
                    Assert.Equal(0, shown);
                    StandIn.Call(form, "OnUpdateChecked", info, null, true);
                    Assert.Equal(1, shown);
                }
            }
            finally
            {
                t.Stop();
                Updater.SetSkipVersion(skipped);
            }
        }

        [Fact]
        public void RunApplyCopiesTheNewFileOverTheTargetAndStartsIt()
        {
            // Shell scripts stand in for the exes: the started target only leaves a file behind.
            string dir = StandIn.NewDir("app");
            string target = Path.Combine(dir, "norletro.exe");
            string fresh = Path.Combine(StandIn.NewDir("GameFixUpdate"), "new.exe");
            File.WriteAllText(target, "#!/bin/sh\n");
            File.WriteAllText(fresh, "#!/bin/sh\ntouch started\n");
            // The scripts need the execute bit to be started at all.
            Process.Start("chmod", "+x \"" + target + "\" \"" + fresh + "\"").WaitForExit();
            // `true` exits at once, so RunApply is given the id of a process that has already
            // ended.
            Process old = Process.Start("true");
            old.WaitForExit();

            Assert.Equal(0, Updater.RunApply(old.Id.ToString(), target, fresh));
            Assert.Equal(File.ReadAllText(fresh), File.ReadAllText(target));
            // The script touches "started" in its working directory, so finding it in dir shows
            // the target was started with its own folder as working directory.
            Assert.True(StandIn.WaitFor(delegate { return File.Exists(Path.Combine(dir, "started")); }, 5000));
        }

        /// <summary>Serves the files by path on a free port of 127.0.0.1 until stopped.</summary>
        static HttpListener Serve(Dictionary<string, byte[]> files, out string root)
        {
            // Binding to port 0 lets the system choose a free port, which the probe then releases
            // for HttpListener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            HttpListener http = new HttpListener();
            http.Prefixes.Add(root);
            http.Start();
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    while (true)
                    {
                        // A path missing from the dictionary throws, and so does GetContext once
                        // Stop is called; the empty catch ends the loop quietly in both cases.
                        HttpListenerContext c = http.GetContext();
                        byte[] body = files[c.Request.Url.AbsolutePath];
                        // Setting the length before writing makes the response carry a
                        // Content-Length header.
                        c.Response.ContentLength64 = body.Length;
                        c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                }
                catch (System.Exception) { }
            });
            return http;
        }
    }
}
