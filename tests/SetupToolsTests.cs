/*
 * Tests SetupTools helpers on real disk locations: the bundled fallback manifest, shortcut repair
 * from the download cache, the diagnostics report and the free-space check. The tests write to and
 * delete the real cache root and the real desktop.
 */
using System;
using System.IO;
using SKDesk.Setup;
using Xunit;

namespace SKDesk.Setup.Tests
{
    public class SetupToolsTests
    {
        [Fact]
        public void BundledManifestVerifiesWithTheReleaseKey()
        {
            // The bundled manifest must pass verification with the built-in key.
            Release release = ReleaseVerifier.Read(SetupTools.FallbackManifest(), SetupTools.Key());
            Assert.Equal("1.0.0", release.Version);
            Assert.Equal(3, release.Chunks.Length);
        }

        [Fact]
        public void RepairWritesBothShortcutsToTheNewestCachedClient()
        {
            // With the cache empty, repair has no client to point at and throws.
            if (Directory.Exists(SetupTools.CacheRoot)) Directory.Delete(SetupTools.CacheRoot, true);
            Assert.Equal("未找到已下载的客户端，请先完成安装", Assert.Throws<FileNotFoundException>(() => SetupTools.RepairShortcuts(null, null, null)).Message);
            // "1.10.0" must win over "1.9.0", so versions are compared by number, not as text.
            foreach (string version in new[] { "1.9.0", "1.10.0" }) {
                Directory.CreateDirectory(Path.Combine(SetupTools.CacheRoot, version));
                File.WriteAllText(Path.Combine(SetupTools.CacheRoot, version, "SKDesk-" + version + "-x64-portable.exe"), version);
            }
            string desktop = TestRelease.Temp(), programs = TestRelease.Temp();
            SetupTools.RepairShortcuts(null, desktop, programs);
            string client = Path.Combine(SetupTools.CacheRoot, "1.10.0", "SKDesk-1.10.0-x64-portable.exe");
            foreach (string folder in new[] { desktop, programs })
                Assert.Contains("URL=" + new Uri(client).AbsoluteUri, File.ReadAllText(Path.Combine(folder, "速克远程.url")));
            // With null folders the repair writes to the user's actual desktop.
            SetupTools.RepairShortcuts(null, null, null);
            Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "速克远程.url")));
        }

        [Fact]
        public void DiagnosticsListCachedFilesAndTheLog()
        {
            Directory.CreateDirectory(Path.Combine(SetupTools.CacheRoot, "1.0.0"));
            File.WriteAllBytes(Path.Combine(SetupTools.CacheRoot, "1.0.0", "SKDesk-1.0.0-x64-portable.exe"), new byte[2048]);
            SetupDiagnostics.Write("diagnostics marker");
            string text = SetupTools.Diagnostics();
            Assert.Contains("SKDesk-1.0.0-x64-portable.exe", text);
            // The file's size in bytes appears in the report.
            Assert.Contains("2048", text);
            Assert.Contains(SetupDiagnostics.LogPath, text);
            Assert.Contains("diagnostics marker", text);
            Assert.Contains("Free: ", text);
        }

        [Fact]
        public void CheckSpaceRefusesWhatTheDriveCannotHold()
        {
            // One byte always fits; long.MaxValue never does, so the second check must throw.
            SetupTools.CheckSpace(Path.GetTempPath(), 1);
            Assert.StartsWith("磁盘空间不足", Assert.Throws<IOException>(() => SetupTools.CheckSpace(Path.GetTempPath(), long.MaxValue)).Message);
        }
    }
}
