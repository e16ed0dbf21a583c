/*
 * Exercises Installer against the manifest at AppPaths.ManifestPath. It checks where package paths
 * resolve, how each install type is dispatched and logged, and where a single-DLL component is
 * copied. The constructor calls StandIn.Ready before every test, because xUnit creates a new
 * instance of the class for each test method.
 */
using System.Collections.Generic;
using System.IO;
using GameFix.Core;
using Xunit;

namespace GameFix.Tests
{
    public class InstallerTests
    {
        public InstallerTests() { StandIn.Ready(); }

        /// <summary>
        /// Loads the manifest from disk again on each call.
        /// </summary>
        static Manifest Data() { return Manifest.Load(AppPaths.ManifestPath); }

        [Fact]
        public void PackagesAreTakenFromTheOfflinePackageWhenNotLoose()
        {
            Manifest m = Data();
            // With Source set to Offline, the exe resolves to an existing file under the offline
            // cache folder. The DirectX component resolves to a folder that holds DXSETUP.exe.
            Installer ins = new Installer(AppPaths.LibraryRoot) { Source = PackageSource.Offline };
            string exe = ins.ResolvePath(m.ComponentsById["vc2015_x86"]);
            Assert.Contains("离线缓存", exe);
            Assert.True(File.Exists(exe));
            string dx = ins.ResolvePath(m.ComponentsById["directx9"]);
            Assert.True(File.Exists(Path.Combine(dx, "DXSETUP.exe")));

            // A component whose path exists nowhere in the library must return a failed result
            // with a message rather than throw.
            Component absent = new Component { id = "absent", name = "absent", install_type = "exe", path = "RuntimeFiles/nowhere/setup.exe" };
            InstallResult r = ins.Install(absent);
            Assert.False(r.Success);
            Assert.Contains("安装包不存在", r.Message);

            // Online, a folder type keeps its folder even when a download of its web installer is cached.
            Component web = new Component { id = "directx9_web", name = "DirectX 9", install_type = "dxsetup",
                path = m.ComponentsById["directx9"].path, online_url = "https://download.example/dxwebsetup.exe" };
            // A cached download of the web installer is written to the download cache. The install
            // must still succeed through the dxsetup folder, and the finally block deletes the
            // file so later tests do not see it.
            string cached = Path.Combine(AppPaths.DataRoot, "下载缓存", "directx9_web.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(cached));
            File.WriteAllText(cached, "web installer");
            try
            {
                InstallResult online = new Installer(AppPaths.LibraryRoot) { Source = PackageSource.Auto, Online = true }.Install(web);
                Assert.True(online.Success, online.Message);
            }
            finally { File.Delete(cached); }
        }

        [Fact]
        public void DispatchRunsEachInstallTypeAndRefusesAnUnknownOne()
        {
            Manifest m = Data();
            Installer ins = new Installer(AppPaths.LibraryRoot) { Source = PackageSource.Offline };
            List<string> log = new List<string>();
            // The handler locks the list because log lines may arrive from other threads. It is
            // removed in finally so that later tests do not add to this list.
            AppLog.LogHandler h = delegate(string line) { lock (log) log.Add(line); };
            AppLog.OnLine += h;
            try
            {
                foreach (string id in new[] { "xna40", "directx9", "physx" })
                    Assert.True(ins.Install(m.ComponentsById[id]).Success, id);
                Component patches = m.ComponentsById["win7_updates"];
                Assert.True(ins.Install(patches).Success);
            }
            finally { AppLog.OnLine -= h; }
            string all = string.Join("\n", log.ToArray());
            // Each install type leaves its own log line: msiexec for MSI, DXSETUP.exe for DirectX,
            // and a plain EXE line.
            Assert.Contains("执行 MSI: msiexec /i", all);
            Assert.Contains("执行 DirectX: DXSETUP.exe", all);
            Assert.Contains("执行 EXE:", all);
            // Patches go in the order SSU, SHA-2, UCRT, TLS 1.2, whatever their names sort to.
            int ssu = all.IndexOf("KB4490628"), sha2 = all.IndexOf("KB4474419"), tls = all.IndexOf("KB3140245");
            Assert.True(ssu >= 0 && ssu < sha2 && sha2 < tls);
            // InstalledIds keeps the install order, with one entry per successful install.
            Assert.Equal(new[] { "xna40", "directx9", "physx", "win7_updates" }, ins.InstalledIds.ToArray());

            // An install_type that has no handler fails with a message instead of throwing.
            InstallResult r = ins.Install(new Component { id = "x", name = "x", install_type = "zip" });
            Assert.False(r.Success);
            Assert.Contains("不支持的安装类型", r.Message);
        }

        [Fact]
        public void SingleDllsGoToTheSystemFolderOfTheirArch()
        {
            Installer ins = new Installer(AppPaths.LibraryRoot) { Source = PackageSource.Offline };
            // arch x64 sends the DLL to System32. The target is deleted first so the assertion
            // proves this install wrote it, and SysWOW64 must not receive a copy.
            Component ucrt64 = new Component { id = "ucrt64", name = "ucrt64", arch = "x64", install_type = "dll", path = "RuntimeFiles/DLL修复库/UCRT/x64" };
            string target = Path.Combine(StandIn.WinDir, "System32", "ucrtbase.dll");
            File.Delete(target);
            InstallResult r = ins.Install(ucrt64);
            Assert.True(r.Success, r.Message);
            Assert.True(File.Exists(target));
            Assert.False(File.Exists(Path.Combine(StandIn.WinDir, "SysWOW64", "ucrtbase.dll")));
        }
    }
}
