/*
 * Keeps a launcher up to date. It reads a version list from the configured patch-list endpoint and
 * compares its newest entry with the file version of the installed executable. It then downloads
 * and unpacks the needed packages, runs a full installer and/or copies a patch folder over the
 * install location. InitialApp must run first, because it sets the static Config that every fetch
 * reads. CheckUpdate fills the version list and CurrentVersion, then StartUpdate calls
 * DownloadUpdate, which chooses packages and records the installer and patch paths, and Update,
 * which applies them. Status, DownloadPercent, PatchingVersion and ErrorMessage are shared
 * instance state written as these steps run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Windows;

using Lanvato.Core.Utils;
using Lanvato.Core.Utils.SevenZ;
using Lanvato.Core.Utils.UpDownLoad;
using Lanvato.Core.Network;

using Update.Config;
using Updater.Config;
using Updater.Helper;
using Updater.Manager.Log;
using Updater.ViewModel;
using Updater.Manager.DC;

using CommonServiceLocator;
using System.Linq;
using Newtonsoft.Json;

namespace Updater.Manager
{
    public class UpdateManager : Lanvato.Core.Utils.Singleton<UpdateManager>
    {
        /// <summary>
        /// Stands for "nothing installed or version unreadable"; any real version compares greater,
        /// so CheckUpdate reports an update whenever no readable product is found.
        /// </summary>
        public static readonly Version ZeroVersion = new Version("0.0.0.0");

        /// <summary>
        /// Refreshed only by GetCurrentVersion; DownloadUpdate compares against this cached value,
        /// so it must already have been read (CheckUpdate does so) or every listed version looks
        /// newer.
        /// </summary>
        public Version CurrentVersion { get; private set; } = ZeroVersion;
        /// <summary>
        /// The version now being downloaded or applied; PatchProduct compares it with the re-read
        /// CurrentVersion.
        /// </summary>
        public Version PatchingVersion { get; private set; }
        /// <summary>
        /// A fraction from 0 to 1, not a percentage, written from download callbacks: 512 of 2048
        /// bytes gives 0.25.
        /// </summary>
        public double DownloadPercent { get; private set; }
        public Version NewestVersion { get; private set; }

        /// <summary>
        /// Read by GetStatusMessage.
        /// </summary>
        public UpdateStatus Status = UpdateStatus.START_UPDATE;
        /// <summary>
        /// Only surfaced while Status is ERROR.
        /// </summary>
        public string ErrorMessage = string.Empty;

        /// <summary>
        /// 1000 * 60 * 10 = 600,000 ms, the wait for a single installer run.
        /// </summary>
        private const int MAX_INSTALL_MS = 1000 * 60 * 10;
        /// <summary>
        /// Maps the version strings from the list to their package info; null before the first load
        /// and after a failed one.
        /// </summary>
        private Dictionary<string, VersionInfo> versionDict = null;
        /// <summary>
        /// Looked up with the indexer, so every status other than ERROR that Status can hold needs
        /// an entry here or GetStatusMessage throws.
        /// </summary>
        private Dictionary<UpdateStatus, string> statusTextDict = new Dictionary<UpdateStatus, string>
        {
            {UpdateStatus.START_UPDATE, "启动更新中" },
            {UpdateStatus.DOWNLOADING, "下载更新" },
            {UpdateStatus.UNZIPING, "解压更新文件" },
            {UpdateStatus.INSTALLING, "安装更新文件" },
            {UpdateStatus.FINISH, "更新完成" },
            {UpdateStatus.ERROR, "更新出错" },
        };
        /// <summary>
        /// Kept sorted ascending, so the last element is the newest version.
        /// </summary>
        private List<Version> versionList = new List<Version>();
        /// <summary>
        /// Set by GetLastMajorMinorPatch: the base version of the newest Major.Minor line and the
        /// newest version itself.
        /// </summary>
        private Version lastMajorVersion, lastMinorVersion;
        /// <summary>
        /// Filled by DownloadUpdate and consumed by Update; null or empty means that step is
        /// skipped.
        /// </summary>
        private string installer, patch;

        private UpdatePatchV2 m_updatePatchV2 = null;
        private uint m_uid = 0;

        public UpdateManager() { }

        public static readonly string ProductTitle = "《我的世界》启动器";
        public static readonly string ProductName = global::Update.Config.UpdateConfig.GetChannelPrefix() + "WPFLauncher";
        public static readonly string ProductConfig = global::Update.Config.UpdateConfig.GetChannelPrefix() + "MCLauncher";
        public static readonly string UpdaterName = "MCLauncherUpdater";
        public static readonly string UpdaterTitle = "《我的世界》启动器 - 重要更新";
        public static readonly string ProductRegistry = "SOFTWARE\\Zenvalor\\" + global::Update.Config.UpdateConfig.GetChannelPrefix() + "MCLauncher";
        public static readonly string AppId = global::Update.Config.UpdateConfig.GetAppId();
        public static readonly string ProductAppId = global::Update.Config.UpdateConfig.GetProductId();
        public static Update.Config.UpdateConfig Config = null;
        public static Updater.Config.AppConfig AppConfig = null;


        #region 通用逻辑

        /// <summary>
        /// Computed lazily from the user config folders; because 0 means both "not looked up" and
        /// "not found", a lookup that finds nothing is repeated on every read.
        /// </summary>
        public uint UserId
        {
            get
            {
                if (m_uid != 0)
                {
                    return m_uid;
                }

                m_uid = GetGrayUserId();

                return m_uid;
            }
            set
            {
                m_uid = value;
            }
        }

        /// <summary>
        /// Resolved from the service locator on each access rather than cached.
        /// </summary>
        public Update.DialogService.ICustomDialogService DialogService => ServiceLocator.Current.GetInstance<Update.DialogService.ICustomDialogService>();
        /// <summary>
        /// Applies process-wide networking settings: a high connection limit, no proxy so requests
        /// go direct, no Expect: 100-continue handshake, and TLS 1.2; an exception from setting the
        /// protocol is swallowed and leaves the previous value.
        /// </summary>
        private void InitialWebRequest()
        {
            System.Net.ServicePointManager.DefaultConnectionLimit = 1024;
            WebRequest.DefaultWebProxy = null;
            ServicePointManager.Expect100Continue = false;
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch (Exception)
            {}
        }

        /// <summary>
        /// Returns null when the install location is empty or not a directory; the executable
        /// itself is not checked here, and GetCurrentVersion treats null as ZeroVersion.
        /// </summary>
        public string GetProductPath()
        {
            var path = GetInstallLocation();
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            if (!FileHandler.IsDir(path))
            {
                return null;
            }

            return Path.Combine(path, ProductName + ".exe");
        }

        /// <summary>
        /// Downloads the version list, parses it, and rebuilds the sorted version list. Any
        /// failure, including a key that Version cannot parse, leaves both the list and the
        /// dictionary empty or null.
        /// </summary>
        private void GetVersionList()
        {
            try
            {
                var request = new NetRequest(Config.TargetPatchList, Method.GET);
                var response = new NetClient(Config.BaseUrl).Execute(request);
                var content = "{" + response.Content + "}";
                versionDict = JsonConvert.DeserializeObject<Dictionary<string, VersionInfo>>(content);

                versionList.Clear();
                foreach (var i in versionDict)
                {
                    versionList.Add(new Version(i.Key));
                }

                versionList.Sort();
            }
            catch (Exception e)
            {
                UrgentLog.Error(e, "GetVersionList");
                versionList.Clear();
                versionDict = null;
            }
        }
        public string GetStatusMessage()
        {
            if (Status == UpdateStatus.ERROR)
            {
                return ErrorMessage;
            }

            return statusTextDict[Status];
        }
        /// <summary>
        /// Turns a launch failure into a logged null result instead of an exception; callers treat
        /// null as "could not start".
        /// </summary>
        public static Process SafeStartProcess(ProcessStartInfo info)
        {
            try
            {
                return System.Diagnostics.Process.Start(info);
            }
            catch (Exception e)
            {
                UrgentLog.Error(e, "SafeStartProcess " + info?.FileName);
                return null;
            }
        }

        /// <summary>
        /// Accepts the registry value only if it is a directory containing the product executable;
        /// otherwise it returns the value from local data without checking it.
        /// </summary>
        public string GetInstallLocation()
        {
            var path = RegistryHelper.GetValue("InstallLocation");

            if (FileHandler.IsDir(path) && FileHandler.IsFile(Path.Combine(path,  ProductName + ".exe")))
            {
                return path;
            }

            return LocalDataHelper.GetInstallConfig();
        }

        /// <summary>
        /// Runs the installer silently and waits up to ten minutes. An attempt succeeds only if the
        /// process has exited and the installed version then equals lastMajorVersion. The loop has
        /// no retry limit: it ends on success or when the user declines the retry dialog, and
        /// tryCount only feeds the log.
        /// </summary>
        private bool InstallProduct()
        {
            PatchingVersion = lastMajorVersion;
            for (var tryCount = 0; true; ++tryCount)
            {
                string args = "/silent /verisilent /norestart /nocancel";
                var proc = SafeStartProcess(new ProcessStartInfo(installer) { Arguments = args, CreateNoWindow = true });
                // A launch failure asks the user directly, and continue skips the log line and the
                // second prompt below.
                if (null == proc)
                {
                    if (MessageBoxResult.OK != DialogService.ShowCustomMessageBox(ServiceLocator.Current.GetInstance<MainViewModel>(),
                    "安装失败，请关闭" + ProductTitle + "、杀毒软件以及其他占用文件的应用程序后重试", MessageBoxButton.OKCancel, "重试"))
                    {
                        return false;
                    }

                    continue;
                }

                // Disposes the process handle after each attempt, whatever its outcome.
                using (proc)
                {
                    proc.WaitForExit(MAX_INSTALL_MS);
                    // A timeout leaves HasExited false and counts as a failure even if the
                    // installer is still running; GetCurrentVersion also refreshes CurrentVersion
                    // here.
                    if (proc.HasExited && GetCurrentVersion() == lastMajorVersion)
                    {
                        break;
                    }
                }

                UrgentLog.Error(String.Format("InstallProduct failed, installer: {0}: retry {1}", installer, tryCount), "InstallProduct");
                if (MessageBoxResult.OK != DialogService.ShowCustomMessageBox(ServiceLocator.Current.GetInstance<MainViewModel>(),
                    "安装失败，请关闭" + ProductTitle + "、杀毒软件以及其他占用文件的应用程序后重试", MessageBoxButton.OKCancel, "重试"))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Kills every process with the given name except the current one, so an updater that
        /// shares the name survives; failures in listing the processes are ignored.
        /// </summary>
        public void KillAllProcessByName(string name)
        {
            try
            {
                var curProc = Process.GetCurrentProcess();

                foreach (Process p in Process.GetProcessesByName(name))
                {
                    if (p.Id != curProc.Id)
                    {
                        // One that cannot be killed does not stop the rest.
                        try
                        {
                            p.Kill();
                        }
                        catch (Exception)
                        {}
                    }
                }
            }
            catch (Exception)
            {}
        }

        /// <summary>
        /// Kills the running product so its files can be replaced, copies the patch folder over the
        /// install location with overwrite, and re-reads the version. Once the copy reports OK the
        /// loop ends and the method returns true even if the version does not match; a mismatch is
        /// only logged. A failed copy logs and asks the user whether to retry.
        /// </summary>
        private bool PatchProduct()
        {
            PatchingVersion = lastMinorVersion;
            for (var tryCount = 0; true; ++tryCount)
            {
                KillAllProcessByName(ProductName);
                var res = FileHandler.CopyDir(patch, GetInstallLocation(), true);
                // The return value is ignored because the call also updates CurrentVersion, which
                // is read just below.
                GetCurrentVersion();

                if (FileErrorCode.OK == res.Code)
                {
                    if (PatchingVersion == CurrentVersion)
                    {
                        break;
                    }
                    else
                    {
                        UrgentLog.Error(String.Format("PatchProduct maybe failed, CurrentVersion: {0}, PatchingVersion: {1}:retry {2}",
                            CurrentVersion, PatchingVersion, tryCount), "PatchProduct");

                        break;
                    }
                }

                UrgentLog.Error(String.Format("PatchProduct failed, CurrentVersion: {0}, PatchingVersion: {1}, code: {2}, exception: {3}:retry {4}",
                          CurrentVersion, PatchingVersion, res.Code, res.ErrorException, tryCount), "PatchProduct");

                // Without an exception the failure is presented as low disk space; with one, its
                // message is shown together with the advice to close programs that hold files.
                var msg = res.ErrorException == null ? "磁盘空间不足，请清理磁盘空间后重试" : "拷贝文件异常，" + res.ErrorException?.Message +
                        "请关闭" + ProductTitle + "、杀毒软件以及其他占用文件的应用程序后重试";

                if (MessageBoxResult.OK != DialogService.ShowCustomMessageBox(ServiceLocator.Current.GetInstance<MainViewModel>(), msg, MessageBoxButton.OKCancel, "重试"))
                {
                    return false;
                }
            }

            return true;
        }

        private void GetLastMajorMinorPatch()
        {
            if (versionList.Count <= 0)
            {
                lastMajorVersion = null;
                lastMinorVersion = null;
                return;
            }

            var lastIndex = versionList.Count - 1;
            lastMajorVersion = versionList[lastIndex];
            lastMinorVersion = versionList[lastIndex];
            for (var i = lastIndex - 1; i >= 0; --i)
            {
                // lastMajorVersion is only ever replaced by entries with the same Major.Minor, so
                // this always compares against the newest line.
                if ((versionList[i].Major != lastMajorVersion.Major) || (versionList[i].Minor != lastMajorVersion.Minor))
                {
                    break;
                }

                lastMajorVersion = versionList[i];
            }

            // Version's == compares values, so a run with a single entry leaves no separate minor
            // patch.
            if (lastMinorVersion == lastMajorVersion)
            {
                lastMinorVersion = null;
            }
        }
 
        /// <summary>
        /// Looks the version up by its ToString form, which matches the dictionary key only when
        /// the key was written in that same form; a null version or a missing key gives null.
        /// </summary>
        private VersionInfo GetVersionInfo(Version version)
        {
            if (null == version)
            {
                return null;
            }

            if (!versionDict.ContainsKey(version.ToString()))
            {
                UrgentLog.Fatal(String.Format("Error version: {0}, no such version found", version), "GetVersionInfo");
                return null;
            }

            return versionDict[version.ToString()];
        }

        /// <summary>
        /// Downloads the package to PatchPath as "&lt;version&gt;.7z", passing the expected md5 to
        /// the download manager, then unpacks it into patchPath. Status moves through DOWNLOADING
        /// and UNZIPING. On failure ErrorMessage is set and false is returned. The archive remains
        /// under PatchPath until StartUpdate deletes that folder.
        /// </summary>
        private bool GetPatch(Version version, string patchPath, string url, string md5)
        {
            FileHandler.CreateDirEx(LocalDataHelper.PatchPath);
            string tmpPath = Path.Combine(LocalDataHelper.PatchPath, String.Format("{0}.7z", version));
            Status = UpdateStatus.DOWNLOADING;
            FileDownload result = Singleton<DownloadManager>.Instance.DownloadSync(url, tmpPath, md5,
                delegate (long bytes, long totalSize)
                {
                    // Double division, so a totalSize of 0 yields Infinity or NaN rather than
                    // throwing.
                    DownloadPercent = bytes * 1.0 / totalSize;
                }
            );

            if (UpDownCode.OK != result.ErrorCode)
            {
                ErrorMessage = String.Format("下载更新包{0}出错：{1}", version, result.ErrorMsg);
                UrgentLog.Error(String.Format("GetPatch Download ErrorCode: {0}, ErrorMsg: {1}, Exception: {2}",
                    result.ErrorCode, result.ErrorMsg, result.Exception), "DownloadError");
                return false;
            }

            Status = UpdateStatus.UNZIPING;
            var unzip = new SevenZipHelper();
            // Any nonzero result counts as failure.
            int ret = unzip.UnZipSync(tmpPath, patchPath, ZipType.SevenZ, false);
            if (0 != ret)
            {
                ErrorMessage = String.Format("解压更新包{0}出错：{1}", version, unzip.ErrorMsg);
                UrgentLog.Error(String.Format("GetPatch UnZip ErrorCode: {0}, ErrorMsg: {1}, Exception: {2}",
                    unzip.ErrorCode, unzip.ErrorMsg, unzip.Exception), "UnzipError");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the installer before the patch, so a minor patch lands on top of a fresh major
        /// install. The installer must be an existing .exe and the patch an existing directory. If
        /// both are empty the method returns true having done nothing.
        /// </summary>
        public bool Update()
        {
            Status = UpdateStatus.INSTALLING;

            if (!string.IsNullOrEmpty(installer))
            {
                if (FileHandler.IsFile(installer) && installer.EndsWith(".exe"))
                {
                    if (!InstallProduct())
                    {
                        ErrorMessage = String.Format("安装更新包{0}失败，请重试", lastMajorVersion);
                        return false;
                    }
                }
                else
                {
                    ErrorMessage = String.Format("无效的安装包{0}，请重试", lastMajorVersion);
                    UrgentLog.Fatal("Invalid installer: " + installer, "InstallProduct");
                    return false;
                }
            }

            if (!string.IsNullOrEmpty(patch))
            {
                if (FileHandler.IsDir(patch))
                {
                    if (!PatchProduct())
                    {
                        ErrorMessage = String.Format("安装更新包{0}失败，请重试", lastMinorVersion);
                        return false;
                    }
                }
                else
                {
                    ErrorMessage = String.Format("无效的更新包{0}，请重试", lastMinorVersion);
                    UrgentLog.Fatal("Invalid patch: " + patch, "PatchProduct");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs download then apply, deleting the downloaded files after an apply attempt whatever
        /// its result; when the download fails they are left in place. Every exception ends in
        /// ERROR.
        /// </summary>
        public bool StartUpdate()
        {
            try
            {
                Status = UpdateStatus.START_UPDATE;

                if (DownloadUpdate())
                {
                    var res = Update();
                    FileHandler.Delete(LocalDataHelper.PatchPath);
                    Status = res ? UpdateStatus.FINISH : UpdateStatus.ERROR;
                    return res;
                }

                Status = UpdateStatus.ERROR;
                return false;
            }
            catch (Exception e)
            {
                UrgentLog.Error(e, "StartUpdate");
                Status = UpdateStatus.ERROR;
                return false;
            }
        }

        /// <summary>
        /// Chooses among three cases. If the major base is newer, its installer package is
        /// downloaded, followed by the minor patch if that is newer too. If only the minor version
        /// is newer, the incremental V2 download is tried first, with the full minor package as
        /// fallback. If neither is newer, it returns true with nothing recorded.
        /// </summary>
        public bool DownloadUpdate()
        {
            try
            {
                GetLastMajorMinorPatch();
                var majorInfo = GetVersionInfo(lastMajorVersion);
                var minorInfo = GetVersionInfo(lastMinorVersion);

                if (majorInfo != null && lastMajorVersion > CurrentVersion)
                {
                    PatchingVersion = lastMajorVersion;
                    var majorPath = Path.Combine(LocalDataHelper.PatchPath, String.Format("{0}", lastMajorVersion));
                    if (!GetPatch(lastMajorVersion, majorPath, majorInfo.url, majorInfo.md5))
                    {
                        UrgentLog.Error(String.Format("GetPatch failed: {0}, {1}", lastMajorVersion, majorInfo.url), "GetPatch");
                        return false;
                    }

                    List<string> fileList = new List<string>();
                    FileHandler.GetFilesByExtension(ref fileList, majorPath, "*");
                    // The unpacked major package must hold exactly one file. Otherwise the user is
                    // told and installer becomes null, so Update skips the install while the
                    // download still reports success.
                    if (1 == fileList.Count)
                    {
                        installer = fileList[0];
                    }
                    else
                    {
                        DialogService.ShowCustomMessageBox(ServiceLocator.Current.GetInstance<MainViewModel>(), "无效的大版本安装包", MessageBoxButton.OK);
                        installer = null;
                    }

                    if (minorInfo != null && lastMinorVersion > CurrentVersion)
                    {
                        PatchingVersion = lastMinorVersion;
                        var minorPath = Path.Combine(LocalDataHelper.PatchPath, String.Format("{0}", lastMinorVersion));
                        if (!GetPatch(lastMinorVersion, minorPath, minorInfo.url, minorInfo.md5))
                        {
                            UrgentLog.Error(String.Format("GetPatch failed: {0}, {1}", lastMinorVersion, minorInfo.url), "GetPatch");
                            return false;
                        }

                        patch = minorPath;
                    }
                }
                else if (minorInfo != null && lastMinorVersion > CurrentVersion)
                {
                    PatchingVersion = lastMinorVersion;
                    var patchPath = Path.Combine(LocalDataHelper.PatchPath, String.Format("{0}", lastMinorVersion));
                    m_updatePatchV2 = new UpdatePatchV2(lastMinorVersion, patchPath);
                    try
                    {
                        if (CanPatchV2())
                        {
                            if (m_updatePatchV2.Init())
                            {
                                // V2 is used only when its download total is below the listed full
                                // package size and fewer than 100 files are needed; otherwise
                                // control falls through to the full package without any log.
                                if (m_updatePatchV2.TotalSize < minorInfo.size && m_updatePatchV2.NeedDownloadList.Count < 100)
                                {
                                    var strPatchError = GetPatchV2();
                                    if (string.IsNullOrEmpty(strPatchError))
                                    {
                                        DCProtocol.DoDiagnosticLog(DCManager.UPDATE_V2, DCManager.UpdatePhaseV2.Success, 0, "", "", "", "", UserId);
                                        patch = patchPath;
                                        return true;
                                    }
                                    else
                                    {
                                        DCProtocol.DoDiagnosticLog(DCManager.UPDATE_V2, DCManager.UpdatePhaseV2.Failed, 0, strPatchError, "", "", "", UserId);
                                        UrgentLog.Error(String.Format("GetPatchV2 failed: {0}, {1}, {2}", lastMinorVersion, minorInfo.url, strPatchError), "GetPatchV2");
                                        // The partial V2 folder is removed before the full package
                                        // is unpacked into the same path.
                                        FileHandler.Delete(patchPath);
                                    }
                                }

                            }
                            else
                            {
                                var strLastError = m_updatePatchV2.LastError;
                                DCProtocol.DoDiagnosticLog(DCManager.UPDATE_V2, DCManager.UpdatePhaseV2.Failed, 0, strLastError, "", "", "", UserId);
                                UrgentLog.Error(String.Format("PatchV2.Init failed: {0}, {1}{2}", lastMinorVersion, minorInfo.url, strLastError), "");
                                FileHandler.Delete(patchPath);

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        UrgentLog.Error(ex, "GetPatch2");
                        DCProtocol.DoDiagnosticLog(DCManager.UPDATE_V2, DCManager.UpdatePhaseV2.Failed, 0, "exception", "", "", "", UserId);
                        FileHandler.Delete(patchPath);
                    }

                    // Reached when V2 was skipped, failed or threw: the full minor package is
                    // downloaded into the same folder.
                    if (!GetPatch(lastMinorVersion, patchPath, minorInfo.url, minorInfo.md5))
                    {
                        return false;
                    }

                    patch = patchPath;
                }

                return true;
            }
            catch (Exception e)
            {
                ErrorMessage = "下载过程发生未知异常，请重试";
                UrgentLog.Error(e, "DownloadUpdate");
                return false;
            }
        }

        public string GetUpdateNotice(Version version)
        {
            try
            {
                string noticeUrl = String.Format("{0}{1}.{2}.{3}.txt", Config.NoticePrefix, version.Major, version.Minor, version.Build);
                string notice = string.Empty;

                var request = new NetRequest(noticeUrl, Method.GET)
                {
                    Timeout = 2000,
                    ResponseWriter = delegate (Stream stream) {
                        var responseBuilder = new StringBuilder();
                        var buffer = new byte[1024 * 4];
                        // The decoder keeps a double-byte character split between two reads.
                        var decoder = Encoding.GetEncoding("gb2312").GetDecoder();
                        // Each input byte yields at most one character, plus at most one more
                        // completed from a byte carried over from the previous read, so
                        // buffer.Length + 1 always fits.
                        var chars = new char[buffer.Length + 1];
                        while (true)
                        {
                            int readBytes = stream.Read(buffer, 0, buffer.Length);
                            if (readBytes <= 0)
                            {
                                break;
                            }

                            responseBuilder.Append(chars, 0, decoder.GetChars(buffer, 0, readBytes, chars, 0));
                        }

                        notice = responseBuilder.ToString();
                    }
                };

                var response = new NetClient("https://update.launcher.example").Execute(request);

                return HttpStatusCode.OK == response.StatusCode ? notice : string.Empty;
            }
            catch (Exception e)
            {
                UrgentLog.Error(e, "GetUpdateNotice");
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the file version of the product executable. A missing path, an unreadable file or
        /// an unparsable version gives ZeroVersion. Every path also stores the result in
        /// CurrentVersion.
        /// </summary>
        public Version GetCurrentVersion()
        {
            try
            {
                var productPath = GetProductPath();
                if (string.IsNullOrEmpty(productPath))
                {
                    return CurrentVersion = ZeroVersion;
                }

                string strVersion = FileVersionHelper.GetVersion(productPath);
                return CurrentVersion = new Version(strVersion);
            }
            catch (Exception e)
            {
                UrgentLog.Error(e, "GetCurrentVersion");
                return CurrentVersion = ZeroVersion;
            }
        }

        /// <summary>
        /// Fetches the list again on every call; an empty or failed list gives ZeroVersion, so
        /// CheckUpdate then reports no update.
        /// </summary>
        public Version GetNewestVersion()
        {
            GetVersionList();

            if (versionList.Count > 0)
            {
                return NewestVersion = versionList[versionList.Count - 1];
            }

            return NewestVersion = ZeroVersion;
        }

        /// <summary>
        /// The order matters: the registry key must be set before GetInstallLocation reads it, and
        /// LocalDataHelper must be initialised before its paths are combined. A local update.conf
        /// overrides the online patch list configuration, and a missing app.conf gives defaults.
        /// </summary>
        public void InitialApp()
        {
            InitialWebRequest();
            RegistryHelper.InitRegistryKey(ProductRegistry);
            Logger.Default.Init(LocalDataHelper.LogPath, NLog.LogLevel.Debug);
            LocalDataHelper.Init();

            var cfgPath = Path.Combine(LocalDataHelper.UpdatePath, "update.conf");
            Config = FileHandler.IsFile(cfgPath) ? global::Update.Config.UpdateConfig.Create(cfgPath) : global::Update.Config.UpdateConfig.CreateOnlinePatchlist();

            var appCfgPath = Path.Combine(LocalDataHelper.UpdatePath, "app.conf");
            AppConfig = FileHandler.IsFile(appCfgPath) ? Updater.Config.AppConfig.Create(appCfgPath) : new Updater.Config.AppConfig();
        }

        /// <summary>
        /// Fetches the newest version first, then the current one; both calls leave state that
        /// DownloadUpdate reads.
        /// </summary>
        public bool CheckUpdate()
        {
            return GetNewestVersion() > GetCurrentVersion();
        }

        /// <summary>
        /// Checks the install folder and executable, then starts the product with the install
        /// folder as working directory without waiting for it; failures are only logged.
        /// </summary>
        public void StartProduct()
        {
            try
            {
                string installLocation = GetInstallLocation();

                if (!FileHandler.IsDir(installLocation))
                {
                    UrgentLog.Fatal("GetInstallLocation error: " + installLocation, "StartProduct");
                    return;
                }

                string productPath = Path.Combine(installLocation, ProductName + ".exe");
                if (!FileHandler.IsFile(productPath))
                {
                    UrgentLog.Fatal("GetProduct error: " + productPath, "StartProduct");
                    return;
                }

                Process proc = new Process();
                proc.StartInfo.FileName = productPath;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = false;
                proc.StartInfo.CreateNoWindow = false;
                proc.StartInfo.RedirectStandardError = false;
                proc.StartInfo.WorkingDirectory = installLocation;
                proc.Start();

            }
            catch (Exception e)
            {
                UrgentLog.Fatal(e, "StartProduct");
            }
        }

        /// <summary>
        /// Returns an empty string on success or the V2 error text, which DownloadUpdate passes to
        /// the diagnostic log.
        /// </summary>
        private string GetPatchV2()
        {
            Status = UpdateStatus.DOWNLOADING;

            var errorCode = m_updatePatchV2.DownloadSync((bytes, totalSize) =>
            {
                DownloadPercent = bytes * 1.0 / totalSize;
            }
            );

            if (0 != errorCode)
            {
                return m_updatePatchV2.LastError;
            }

            return "";
        }
        /// <summary>
        /// Sorts the user config subfolders by name and returns the number from the first file
        /// named "&lt;integer&gt;.config", for example "12345.config" gives 12345. The extension
        /// match is case-sensitive, and a negative number wraps when cast, so "-1.config" gives
        /// 4294967295. If nothing matches, 0 is returned.
        /// </summary>
        public uint GetGrayUserId()
        {
            if (!FileHandler.IsDir(LocalDataHelper.LauncherUserConfigPath))
            {
                return 0;
            }

            DirectoryInfo folder = new DirectoryInfo(LocalDataHelper.LauncherUserConfigPath);
            var dirInfo = new List<DirectoryInfo>(folder.GetDirectories());

            if (0 == dirInfo.Count)
            {
                return 0;
            }

            dirInfo.Sort(dirComparison);
            foreach (var item in dirInfo)
            {
                var filesInfo = item.GetFiles();
                if (0 == filesInfo.Length)
                {
                    continue;
                }

                foreach (var fi in filesInfo)
                {
                    int uid = 0;
                    if (".config" != fi.Extension)
                    {
                        continue;
                    }

                    if (int.TryParse(fi.Name.Substring(0, fi.Name.Length - ".config".Length), out uid))
                    {
                        return (uint)uid;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Orders folders with String.Compare, which is culture-sensitive rather than ordinal.
        /// </summary>
        private Comparison<DirectoryInfo> dirComparison =
            delegate (DirectoryInfo a, DirectoryInfo b)
            {
                return String.Compare(a.Name, b.Name);
            };

        /// <summary>
        /// Always true, so the V2 path is tried whenever only a minor update is newer.
        /// </summary>
        public bool CanPatchV2()
        {
            return true;
        }
        #endregion
    }

    /// <summary>
    /// One entry of the version list. The lowercase property names match the JSON members; size is
    /// compared with the V2 download total, and md5 is handed to the downloader.
    /// </summary>
    public class VersionInfo
    {
        public long size { get; set; }
        public string url { get; set; }
        public string md5 { get; set; }

        public VersionInfo() { }
    }

    /// <summary>
    /// Lists folders and per-entry md5 and size maps. Each starts empty, so JSON that lacks a
    /// member leaves an empty collection rather than null.
    /// </summary>
    public class PatchConfig
    {
        public List<string> dirs { get; set; } = new List<string>();
        public Dictionary<string, string> md5 { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, long> size { get; set; } = new Dictionary<string, long>();
    }
}
