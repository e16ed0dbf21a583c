/*
 * Checks OfflineStore's extraction from the offline package: an extracted folder must match the
 * sizes and SHA-256 hashes that the manifest's DLL banks list. Prefix and file lookups must accept
 * either slash style and match only whole folder names.
 */
using System.IO;
using GameFix.Core;
using Xunit;

namespace GameFix.Tests
{
    public class OfflineStoreTests
    {
        public OfflineStoreTests() { StandIn.Ready(); }

        [Fact]
        public void AFolderIsExtractedWholeWithTheBytesTheManifestNames()
        {
            Manifest m = Manifest.Load(AppPaths.ManifestPath);
            string dest = StandIn.NewDir("cache");
            string dir = OfflineStore.ExtractPrefix("RuntimeFiles/DirectX/单DLL修复库/x86/", dest);
            int files = 0;
            foreach (DllBank b in m.dll_banks)
                foreach (FileEntry f in b.files)
                {
                    if (!f.path.StartsWith("RuntimeFiles/DirectX/单DLL修复库/x86/")) continue;
                    files++;
                    // Extracted entries keep their package-relative path under dest, which is how
                    // p locates each one.
                    string p = Path.Combine(dest, f.path);
                    Assert.Equal(f.size, new FileInfo(p).Length);
                    Assert.Equal(f.sha256, OfflineStore.Sha256(p));
                }
            Assert.True(files > 1);
            // The folder holds exactly the manifest's files for that prefix. Requiring more than
            // one file shows that a whole folder was compared.
            Assert.Equal(files, Directory.GetFiles(dir).Length);
        }

        [Fact]
        public void PrefixesMatchWholeFoldersAndUnknownPathsAreErrors()
        {
            Assert.True(OfflineStore.HasPrefix("RuntimeFiles/DirectX\\单DLL修复库"));
            // A prefix that ends partway through a folder name does not match.
            Assert.False(OfflineStore.HasPrefix("RuntimeFiles/DirectX/单DLL"));
            Assert.True(OfflineStore.HasFile("RuntimeFiles\\游戏平台\\GFWL\\xlive-dll\\xlive.dll"));
            // An unknown prefix throws rather than producing an empty folder.
            Assert.Throws<FileNotFoundException>(delegate { OfflineStore.ExtractPrefix("RuntimeFiles/nowhere", StandIn.NewDir("x")); });
        }
    }
}
