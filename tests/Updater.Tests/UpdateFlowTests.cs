/*
 * Drives the update flow against the test server and product installs made by the fixture. Tests
 * serve a patch list, a version manifest or notice text. They then call UpdateManager to compare
 * versions, find the install folder or start the product, or UpdatePatchV2 to work out and fetch
 * the files that differ. ServePatch builds both sides of a patch: three served files, a packed
 * manifest of their hashes and sizes, and an install at 4.0.0.0. Registry and working-directory
 * changes are undone in finally blocks.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Lanvato.Core.Utils;
using Lanvato.Core.Utils.SevenZ;
using Microsoft.Win32;
using Newtonsoft.Json;
using Updater.Helper;
using Updater.Manager;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// Shares the updater fixture with the report tests, and the collection keeps the two classes
    /// from running at the same time.
    /// </summary>
    [Collection("updater")]
    public class UpdateFlowTests
    {
        private readonly UpdaterFixture m_fx;

        public UpdateFlowTests(UpdaterFixture fx)
        {
            m_fx = fx;
        }

        [Fact]
        public void InitialApp_ReadsBothConfigsAndMakesTheLocalFolders()
        {
            // Both configs are expected to point at the test server. InitialApp must also have
            // made the log and dump folders and placed the update folder under the temp data
            // folder.
            Assert.Equal(m_fx.Server.Url, UpdateManager.Config.BaseUrl);
            Assert.Equal(m_fx.Server.Url + "/urgent-log", UpdateManager.AppConfig.UrgentLogUrl);
            Assert.False(UpdateManager.AppConfig.TestDump);
            Assert.True(Directory.Exists(LocalDataHelper.LogPath));
            Assert.True(Directory.Exists(LocalDataHelper.DumpPath));
            Assert.StartsWith(Path.Combine(m_fx.Temp, "data"), LocalDataHelper.UpdatePath);
        }

        private void ServePatchList(params string[] versions)
        {
            // Each version becomes "ver":{"size":10,"url":".../p/ver.7z","md5":"x"}, and the
            // entries are joined by commas with no outer braces.
            var body = string.Join(",", Array.ConvertAll(versions, v => "\"" + v + "\":{\"size\":10,\"url\":\"" + m_fx.Server.Url + "/p/" + v + ".7z\",\"md5\":\"x\"}"));
            m_fx.Serve("patchlist.txt", Encoding.UTF8.GetBytes(body));
        }

        [Fact]
        public void CheckUpdate_ComparesTheProductVersionWithThePatchList()
        {
            var install = m_fx.InstallProduct("1.0.0.0");
            ServePatchList("1.0.1.0", "0.9.0.0", "1.0.0.0");
            Assert.True(UpdateManager.Instance.CheckUpdate());
            Assert.Equal(new Version("1.0.0.0"), UpdateManager.Instance.CurrentVersion);
            Assert.Equal(new Version("1.0.1.0"), UpdateManager.Instance.NewestVersion);
            Assert.Equal(install, UpdateManager.Instance.GetInstallLocation());

            ServePatchList("1.0.0.0");
            // When the highest listed version equals the installed one, no update is found.
            Assert.False(UpdateManager.Instance.CheckUpdate());

            // A broken patch list reads as no versions at all.
            m_fx.Serve("patchlist.txt", Encoding.UTF8.GetBytes("not json"));
            Assert.False(UpdateManager.Instance.CheckUpdate());
            Assert.Equal(UpdateManager.ZeroVersion, UpdateManager.Instance.NewestVersion);
        }

        [Fact]
        public void GetInstallLocation_PrefersTheRegistry()
        {
            var fromFile = m_fx.InstallProduct("2.0.0.0");
            var fromRegistry = m_fx.InstallProduct("2.1.0.0");
            File.WriteAllText(Path.Combine(m_fx.ProductConfigDir, "install.txt"), fromFile);
            // The key is created under LocalMachine and deleted in finally, so later tests see
            // only install.txt.
            using (var key = Registry.LocalMachine.CreateSubKey(UpdateManager.ProductRegistry))
            {
                key.SetValue("InstallLocation", fromRegistry);
            }
            try
            {
                Assert.Equal(fromRegistry, UpdateManager.Instance.GetInstallLocation());
                Assert.Equal(new Version("2.1.0.0"), UpdateManager.Instance.GetCurrentVersion());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(UpdateManager.ProductRegistry);
            }
            // With the key gone, the location falls back to install.txt.
            Assert.Equal(fromFile, UpdateManager.Instance.GetInstallLocation());

            File.Delete(Path.Combine(m_fx.ProductConfigDir, "install.txt"));
            // With neither source present, the current version is ZeroVersion.
            Assert.Equal(UpdateManager.ZeroVersion, UpdateManager.Instance.GetCurrentVersion());
        }

        [Fact]
        public void StartProduct_RunsTheInstalledExe()
        {
            var install = m_fx.InstallProduct("3.0.0.0");
            UpdateManager.Instance.StartProduct();
            var marker = Path.Combine(install, "started.txt");
            // Polls up to 100 times at 100 ms, about 10 s, for the started product to write its
            // marker.
            for (int i = 0; i < 100 && !File.Exists(marker); i++)
            {
                Thread.Sleep(100);
            }
            // The installed exe is expected to write its own version into started.txt.
            Assert.Equal("3.0.0.0", File.ReadAllText(marker));
        }

        [Fact]
        public void GetUpdateNotice_ReadsGb2312Text()
        {
            var text = "本次更新：修复启动问题\r\n";
            m_fx.Serve("notice/1.2.3.txt", Encoding.GetEncoding("gb2312").GetBytes(text));
            Assert.Equal(text, UpdateManager.Instance.GetUpdateNotice(new Version("1.2.3.4")));
            Assert.Equal(string.Empty, UpdateManager.Instance.GetUpdateNotice(new Version("9.9.9.9")));
        }

        /// <summary>
        /// Hashes the text as written to a temp file, which matches what the install and download
        /// sides compare against.
        /// </summary>
        private static string Md5(string text)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            return HashHelper.ComputeFile(file);
        }

        /// <summary>
        /// Serves version's manifest and files; the install folder holds same.txt as served,
        /// bin/changed.dll with old content and no bin/new.dll.
        /// </summary>
        private string ServePatch(string version, string extraKey = null, string extraMd5 = null)
        {
            var root = "cdn/MCLauncher_zenvalor_" + version + "/";
            var files = new System.Collections.Generic.Dictionary<string, string>
            {
                { "same.txt", "same" }, { "bin/changed.dll", "changed new" }, { "bin/new.dll", "new" },
            };
            // The manifest names bin as a folder and records each file's MD5 and its length as
            // size.
            var config = new PatchConfig { dirs = { "bin" } };
            foreach (var file in files)
            {
                m_fx.Serve(root + file.Key, Encoding.UTF8.GetBytes(file.Value));
                config.md5[file.Key] = Md5(file.Value);
                config.size[file.Key] = file.Value.Length;
            }
            // An extra key gets an MD5 but no size, and it has no served file unless the caller
            // serves one.
            if (extraKey != null)
            {
                config.md5[extraKey] = extraMd5;
            }
            var work = m_fx.NewDir("manifest");
            File.WriteAllText(Path.Combine(work, "patch.json"), JsonConvert.SerializeObject(config));
            var zip = Path.Combine(work, "patch.json_zip");
            // The manifest is packed with default settings and served as patch.json_zip beside the
            // files.
            Assert.Equal(0, new SevenZipHelper().ZipSync(Path.Combine(work, "patch.json"), zip));
            m_fx.Serve(root + "patch.json_zip", File.ReadAllBytes(zip));

            var install = m_fx.InstallProduct("4.0.0.0");
            File.WriteAllText(Path.Combine(install, "same.txt"), "same");
            Directory.CreateDirectory(Path.Combine(install, "bin"));
            File.WriteAllText(Path.Combine(install, "bin", "changed.dll"), "changed old");
            return m_fx.NewDir("patch");
        }

        [Fact]
        public void PatchV2_DownloadsOnlyChangedAndMissingFiles()
        {
            var patchPath = ServePatch("4.0.1.0");
            var patch = new UpdatePatchV2(new Version("4.0.1.0"), patchPath);
            Assert.True(patch.Init());
            // same.txt matches the install and is left out, so only the changed file and the
            // missing file are listed.
            Assert.Equal(new[] { "bin/changed.dll", "bin/new.dll" }, patch.NeedDownloadList.ToArray());
            // 14 is the size of the two listed files: 11 for "changed new" plus 3 for "new".
            Assert.Equal(14, patch.TotalSize);

            long last = 0, total = 0;
            // DownloadSync returns 0 on success, and progress must end at 14 of 14.
            Assert.Equal(0, patch.DownloadSync((bytes, size) => { last = bytes; total = size; }));
            Assert.Equal("changed new", File.ReadAllText(Path.Combine(patchPath, "bin", "changed.dll")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(patchPath, "bin", "new.dll")));
            Assert.False(File.Exists(Path.Combine(patchPath, "same.txt")));
            // Only listed files land in the patch folder, so neither same.txt nor patch.json is
            // there.
            Assert.False(File.Exists(Path.Combine(patchPath, "patch.json")));
            Assert.Equal(14, last);
            Assert.Equal(14, total);
        }

        [Fact]
        public void PatchV2_RefusesPathsOutsideAndWrongMd5()
        {
            // The extra entry ../evil.txt points above the patch folder.
            var outside = new UpdatePatchV2(new Version("4.0.2.0"), ServePatch("4.0.2.0", "../evil.txt", Md5("evil")));
            Assert.True(outside.Init());
            // Init still lists the entry, but DownloadSync must refuse it with -1 and a message
            // starting "DownloadSync invalid path".
            Assert.Contains("../evil.txt", outside.NeedDownloadList);
            Assert.Equal(-1, outside.DownloadSync());
            Assert.StartsWith("DownloadSync invalid path", outside.LastError);

            var patchPath = ServePatch("4.0.3.0", "bin/wrong.dll", Md5("other"));
            // wrong.dll is served with the content "served" while the manifest holds the hash of
            // "other", so the download is expected to return -6.
            m_fx.Serve("cdn/MCLauncher_zenvalor_4.0.3.0/bin/wrong.dll", Encoding.UTF8.GetBytes("served"));
            var wrong = new UpdatePatchV2(new Version("4.0.3.0"), patchPath);
            Assert.True(wrong.Init());
            Assert.Equal(-6, wrong.DownloadSync());

            var missing = new UpdatePatchV2(new Version("4.9.9.9"), m_fx.NewDir("missing"));
            Assert.False(missing.Init());
            Assert.Equal("GetServerPatchConfig Failed", missing.LastError);
        }

        [Fact]
        public void LoadDll_UnpacksTheEmbeddedFilesOnce()
        {
            var dir = m_fx.NewDir("loaddll");
            var before = Directory.GetCurrentDirectory();
            // The working directory is process-wide and the fixture set it to the output folder,
            // so it is restored in finally.
            Directory.SetCurrentDirectory(dir);
            try
            {
                // A libcurl.dll already present must keep its content after LoadDll runs.
                File.WriteAllText("libcurl.dll", "kept");
                // LoadDll must write the embedded files into the working directory, ext/7z/7z.exe
                // among them.
                Assert.True(EmbedFileHelper.LoadDll());
                Assert.True(File.Exists(Path.Combine(dir, "myappdump.dll")));
                Assert.True(File.Exists(Path.Combine(dir, "ext", "7z", "7z.exe")));
                Assert.Equal("kept", File.ReadAllText("libcurl.dll"));
            }
            finally
            {
                Directory.SetCurrentDirectory(before);
            }
        }
    }
}
