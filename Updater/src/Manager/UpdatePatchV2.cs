/*
 * Prepares and runs a file-level update of the launcher install to CurrentVersion. Init downloads
 * and unpacks the server's patch.json, which maps relative file paths to MD5 and size and lists
 * the directories. It then hashes the local files the server lists, keeps as NeedDownloadList the
 * paths whose hash is missing or differs, and sums their sizes. DownloadSync then fetches those
 * files from the version's CDN folder into PatchPath, so Init must succeed before it is called.
 * Failures set LastError and return false or a non-zero code.
 */
using Lanvato.Core.Utils;
using Lanvato.Core.Utils.SevenZ;
using Lanvato.Core.Utils.UpDownLoad;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Updater.Manager.Log;

namespace Updater.Manager
{
    class UpdatePatchV2
    {
        /// <summary>
        /// Sum of the server-listed sizes of NeedDownloadList and the total passed to the progress
        /// callback; files without a size entry add 0.
        /// </summary>
        public long TotalSize;
        // 新版本需要的文件对应的md5，依赖该数据确认哪些文件需要下载
        public PatchConfig ServerPatchConfig { get; private set; }
        /// <summary>
        /// Built during Init from the local scan: the directories are copied from the server
        /// config, and MD5s exist only for local files whose relative path the server also lists.
        /// </summary>
        public PatchConfig LocalPatchConfig { get; private set; }
        public Version CurrentVersion { get; set; }
        public string PatchPath { get; set; }
        public string LastError { get; set; } = "unknown";
        public List<string> NeedDownloadList = new List<string>();

        private readonly string m_rootUrl = "";
        private const string PATCH_JSON_ZIP = "patch.json_zip";
        private const string PATCH_JSON = "patch.json";
        /// <summary>
        /// Keys in the forward-slash form used by patch.json; CanDownload skips these on a 64-bit
        /// OS.
        /// </summary>
        private List<string> ONLY_32_Dll = new List<string>() 
        { 
             "api-ms-win-crt-utility-l1-1-1.dll",
             "authentication/x86/api-ms-win-crt-utility-l1-1-1.dll"
        };

        public UpdatePatchV2(Version version,string patchPath)
        {
            this.CurrentVersion = version;
            this.PatchPath = patchPath;
            // Every download URL is this root plus a relative path; for version 1.2.3 the root
            // ends in the channel name followed by _1.2.3/.
            m_rootUrl = string.Format("{0}/MCLauncher_{1}_{2}/",UpdateManager.Config.CdnUrl,Update.Config.UpdateConfig.ChannelName,CurrentVersion);
        }

        void HandleDeprecatedFile()
        {
            // 统计当前文件md5
            // 增加容器用于处理损坏文件
            var installPath = UpdateManager.Instance.GetInstallLocation();
            List<string> needDeleteFiles = new List<string>();
            // Adds a forward-slash copy of every listed directory, so a server entry "a\b" still
            // matches the relative path "a/b" produced by the scan.
            var allDirs = new HashSet<string>(ServerPatchConfig.dirs);
            foreach (var item in ServerPatchConfig.dirs)
            {
                var dir = item.Replace('\\', '/');
                if (!allDirs.Contains(dir))
                {
                    allDirs.Add(dir);
                }
            }
            // Assigned before the install-folder check, so GetNeedDownloadFiles still compares
            // against it when no install folder exists.
            LocalPatchConfig = new PatchConfig();
            LocalPatchConfig.dirs = ServerPatchConfig.dirs;
            if (!FileHandler.IsDir(installPath))
            {
                return;
            }
            // Hashes each local file the server lists, and collects unlisted files and folders
            // into needDeleteFiles.
            ScanRootDeprecatedFile(installPath, needDeleteFiles, installPath, allDirs, LocalPatchConfig);
            foreach (var item in ServerPatchConfig.dirs)
            {
                if (!string.IsNullOrEmpty(item))
                {
                    var dirPath = FileHandler.Combine(installPath, item);
                    // An entry such as "..\x" resolves outside the install folder and is not
                    // created.
                    if (!IsInsideFolder(installPath, dirPath))
                    {
                        continue;
                    }
                    FileHandler.CreateDir(dirPath);
                }
            }
        }

        /// <summary>
        /// A server file is needed when the local scan has no hash for it or a different one, and
        /// CanDownload allows it. With server {a: X, b: Y} and local {a: X}, only b is returned; a
        /// missing config gives an empty list.
        /// </summary>
        private List<string> GetNeedDownloadFiles()
        {
            var waitUpdateList = new List<string>();
            if (LocalPatchConfig == null)
            {
                return waitUpdateList;
            }
            var serverMd5 = ServerPatchConfig?.md5;
            if (serverMd5 == null)
            {
                return waitUpdateList;
            }
            foreach (var fileMd5_Server in serverMd5) //检查文件md5,需要更新的文件
            {
                string fileMd5_Local;
                if (!LocalPatchConfig.md5.TryGetValue(fileMd5_Server.Key, out fileMd5_Local) || fileMd5_Local != fileMd5_Server.Value)
                {
                    if (CanDownload(fileMd5_Server.Key))
                    {
                        waitUpdateList.Add(fileMd5_Server.Key);
                    }
                }
            }
            return waitUpdateList;
        }

        /// <summary>
        /// The appended separator keeps "C:\app" from matching "C:\app2\f". The comparison ignores
        /// case, an empty base means the current folder, and a path that GetFullPath rejects counts
        /// as outside.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            try
            {
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Excludes empty paths, debug symbol files ending in ".pdb", and the 32-bit-only DLLs when
        /// the OS is 64-bit.
        /// </summary>
        private bool CanDownload(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            if (path.EndsWith(".pdb"))
            {
                return false;
            }
            if (ONLY_32_Dll.Contains(path) )
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Handles the top level of the install folder. The four protected names are skipped only
        /// here; subfolders go through ScanDeprecatedFile without that exemption.
        /// </summary>
        private void ScanRootDeprecatedFile(string dir, List<string> needDeleteFiles, string rootPath, HashSet<string> dirs, PatchConfig newPatchConfig)
        {
            var dirInfo = new DirectoryInfo(dir);
            foreach (var dirTemp in dirInfo.GetDirectories())
            {
                ScanDeprecatedFile(dirTemp.FullName, needDeleteFiles, rootPath, dirs, newPatchConfig);
            }
            var whiteSet = new HashSet<string>();
            // 备份保护集合
            whiteSet.Add(PATCH_JSON);
            whiteSet.Add(".checkInfo");
            whiteSet.Add(".version");
            whiteSet.Add(".md5");

            foreach (var file in dirInfo.GetFiles())
            {
                if (!whiteSet.Contains(file.Name))
                {
                    var f = file.FullName;
                    // rootPath is expected without a trailing separator, and the +1 skips the
                    // separator: root C:\app and file C:\app\bin\x.dll give the key "bin/x.dll".
                    var key = f.Substring(rootPath.Length + 1).Replace('\\', '/');
                    if (ServerPatchConfig.md5.ContainsKey(key))
                    {
                        // Only files the server lists are hashed; anything else goes to
                        // needDeleteFiles.
                        newPatchConfig.md5[key] = HashHelper.ComputeFile(f);
                    }
                    else
                    {
                        needDeleteFiles.Add(f);
                    }
                }
            }
        }

        /// <summary>
        /// A folder whose relative path is not in dirs is added whole to needDeleteFiles and not
        /// descended into, so its files are neither hashed nor listed one by one.
        /// </summary>
        private void ScanDeprecatedFile(string dir, List<string> needDeleteFiles, string rootPath, HashSet<string> dirs, PatchConfig newPatchConfig)
        {
            // Guards the substring for the root itself, which has no relative path.
            if (dir.Length > rootPath.Length)
            {
                var relativeDir = dir.Substring(rootPath.Length + 1).Replace('\\', '/');
                if (!dirs.Contains(relativeDir))
                {
                    needDeleteFiles.Add(dir);
                    return;
                }
            }
            var dirInfo = new DirectoryInfo(dir);
            foreach (var dirTemp in dirInfo.GetDirectories())
            {
                ScanDeprecatedFile(dirTemp.FullName, needDeleteFiles, rootPath, dirs, newPatchConfig);
            }
            foreach (var file in dirInfo.GetFiles())
            {
                var f = file.FullName;
                var key = f.Substring(rootPath.Length + 1).Replace('\\', '/');
                if (ServerPatchConfig.md5.ContainsKey(key))
                {
                    newPatchConfig.md5[key] = HashHelper.ComputeFile(f);
                }
                else
                {
                    needDeleteFiles.Add(f);
                }
            }
        }

        /// <summary>
        /// Downloads patch.json_zip into PatchPath, unpacks it with 7z and parses patch.json. Both
        /// files are deleted only on success, so an earlier failure leaves them behind; an
        /// exception also clears ServerPatchConfig.
        /// </summary>
        bool GetServerPatchConfig()
        {
            try
            {
                // 下载patch.json
                string url = this.m_rootUrl + PATCH_JSON_ZIP;
                string patchJsonZipPath = System.IO.Path.Combine(PatchPath, PATCH_JSON_ZIP);
                var ret = DownloadManager.Instance.DownloadSync(url, patchJsonZipPath);
                if (ret.ErrorCode != UpDownCode.OK)
                {
                    return false;
                }
                // 解压文件
                SevenZipHelper sevenZipHelper = new SevenZipHelper();
                // A return code of 0 means the archive unpacked.
                int retCode = sevenZipHelper.UnZipSync(patchJsonZipPath, PatchPath, ZipType.SevenZ, false);
                if (retCode != 0)
                {
                    return false;
                }
                // 获取patch文件内容
                var src = FileHandler.Read(FileHandler.Combine(PatchPath, PATCH_JSON))?.Data;
                if (string.IsNullOrEmpty(src))
                {
                    return false;
                }
                ServerPatchConfig = JsonConvert.DeserializeObject<PatchConfig>(src);
                if (ServerPatchConfig == null)
                {
                    return false;
                }
                // 删除不需要的文件
                FileHandler.Delete(FileHandler.Combine(PatchPath, PATCH_JSON));
                FileHandler.Delete(patchJsonZipPath);
                return true;
            }
            catch (Exception ex)
            {
                UrgentLog.Error(ex, "GetServerPatchConfig");
                ServerPatchConfig = null;
                return false;
            }
        }

        /// <summary>
        /// The order matters: HandleDeprecatedFile needs ServerPatchConfig, and
        /// GetNeedDownloadFiles needs the LocalPatchConfig that HandleDeprecatedFile builds.
        /// </summary>
        public bool Init()
        {
            try
            {
                // 先获取patch.json
                if (!GetServerPatchConfig())
                {
                    LastError = "GetServerPatchConfig Failed";
                    return false;
                }

                // 处理过期文件
                HandleDeprecatedFile();

                NeedDownloadList = GetNeedDownloadFiles();
                // For example, needed files a (listed at 100 bytes) and b (no size entry) give a
                // TotalSize of 100.
                TotalSize = NeedDownloadList.Sum(x =>
                {
                    long fileSize;
                    if (ServerPatchConfig.size.TryGetValue(x, out fileSize))
                    {
                        return fileSize;
                    }
                    else 
                    {
                        return 0;
                    }
                });
                return true;
            }
            catch (Exception ex)
            {
                LastError = "GetServerPatchConfig Exception";
                UrgentLog.Error(ex, "Init");
                return false;
            }
        }

        /// <summary>
        /// Downloads the needed files one at a time and stops at the first problem. It returns the
        /// downloader's error code, or -1 for a path outside PatchPath or a file with no server
        /// MD5, and 0 when every file succeeded. Files land under PatchPath, not in the install
        /// folder.
        /// </summary>
        public int DownloadSync(Action<long, long> progress = null)
        {
            long bytesDownload = 0;
            foreach (var needDownloadFile in NeedDownloadList)
            {
                string fileMd5;
                if (ServerPatchConfig.md5.TryGetValue(needDownloadFile, out fileMd5))
                {
                    string url = this.m_rootUrl + needDownloadFile;
                    string localPath = FileHandler.Combine(PatchPath, needDownloadFile);
                    // Rejects keys such as "../x" whose combined path leaves PatchPath.
                    if (!IsInsideFolder(PatchPath, localPath))
                    {
                        LastError = "DownloadSync invalid path:" + needDownloadFile;
                        return -1;
                    }

                    var result = DownloadManager.Instance.DownloadSync(url, localPath, fileMd5, (bytes, eachTotalSize) =>
                    {
                        // Progress adds the current file's reported bytes to the listed sizes of
                        // the finished files: after a 100-byte file, 40 bytes into the next one
                        // reports 140 of TotalSize.
                        progress?.Invoke(bytesDownload + bytes, TotalSize);
                    });
                    if (result.ErrorCode != UpDownCode.OK)
                    {
                        LastError = string.Format("DownloadSync Failed:{0}:{1}",needDownloadFile,result.ErrorCode);
                        return result.ErrorCode;
                    }
                    long fileSize;
                    // Advances by the server-listed size, not by the bytes actually received, so
                    // progress stays on the same scale as TotalSize.
                    if (ServerPatchConfig.size.TryGetValue(needDownloadFile, out fileSize))
                    {
                        bytesDownload += fileSize;
                    }
                }
                else
                {
                    LastError = "DownloadSync md5 not exist:"+ needDownloadFile;
                    return -1;
                }
            }

            return 0;
        }
    }
}
