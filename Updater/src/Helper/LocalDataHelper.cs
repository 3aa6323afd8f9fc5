/*
 * Derives the updater's fixed folders under the user's local application data, plus a launcher
 * folder whose name carries the update channel prefix. It creates the working folders and reads
 * the user identity and install location from the product's config folder. The static paths are
 * computed once, when the class is first used, so UpdateManager and UpdateConfig must be able to
 * supply their names by then.
 */
namespace Updater.Helper
{
    using Manager;
    using System;
    using System.IO;
    using Lanvato.Core.Utils;
    using Manager.Log;

    public class LocalDataHelper
    {
        public static readonly string LocalApplicationDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public static readonly string LocalDataRootPath = Path.Combine(LocalApplicationDataPath, "Zenvalor", UpdateManager.UpdaterName);
        public static string SLASH = "\\";
        public static readonly string LogPath = Path.Combine(LocalDataRootPath, "log");
        public static readonly string PatchPath = Path.Combine(LocalDataRootPath, "patch");
        public static readonly string UpdatePath = Path.Combine(LocalDataRootPath, "update");
        public static readonly string DumpPath = Path.Combine(LocalDataRootPath, "dump");
        public static readonly string LauncherDataRootPath = Path.Combine(LocalApplicationDataPath, "Zenvalor", Update.Config.UpdateConfig.GetChannelPrefix() + "MCLauncher");
        public static readonly string LauncherConfigPath = Path.Combine(LauncherDataRootPath, "config") + SLASH;
        public static readonly string LauncherUserConfigPath = Path.Combine(LauncherConfigPath, "user") + SLASH;

        public static void Init()
        {
            FileHandler.CreateDirEx(LocalDataRootPath);
            FileHandler.CreateDirEx(LogPath);
            FileHandler.CreateDirEx(UpdatePath);
            FileHandler.CreateDirEx(DumpPath);
        }

        /// <summary>
        /// Only the first .config file found under the product config folder is used, and each
        /// segment of its path is tested. A segment containing '@' goes to urs, and the segment
        /// containing ".config" becomes uid with that text removed, so
        /// ...\config\name@host\42.config yields urs "name@host" and uid "42". With no such file,
        /// both refs keep what the caller passed in.
        /// </summary>
        public static void GetFirstProductConfig(ref string urs, ref string uid)
        {
            string configPath = Path.Combine(LocalApplicationDataPath, "Zenvalor", UpdateManager.ProductConfig, "config");
            var files = new System.Collections.Generic.List<string>();
            FileHandler.GetFilesByExtension(ref files, configPath, ".config");
            if (files.Count > 0)
            {
                foreach (var t in files[0].Split(Path.DirectorySeparatorChar))
                {
                    //可能存在多提条数据，取第一条
                    if (t.Contains("@"))
                    {
                        urs = t;
                    }
                    if (t.Contains(".config"))
                    {
                        uid = t.Replace(".config", "");
                    }
                }
            }
        }

        /// <summary>
        /// 不同的环境读取的文件不同
        /// </summary>
        public static string GetInstallConfig()
        {
            try
            {
                
                // The whole file content is taken as the install path, with no trimming of
                // whitespace or line breaks.
                string installConfigFile = Path.Combine(Path.Combine(LocalApplicationDataPath, "Zenvalor", UpdateManager.ProductConfig, "config"),"install.txt");
                if (FileHandler.IsFile(installConfigFile))
                {
                    string data = File.ReadAllText(installConfigFile);
                    // A value that is not an existing folder is still returned after the error is
                    // logged.
                    if (!FileHandler.IsDir(data))
                    {
                        UrgentLog.Error("installConfigFile installPath maybe not valid", "GetInstallConfig");
                    }
                    return data;
                }
                else
                {
                    UrgentLog.Error("installConfigFile not exists", "GetInstallConfig");
                }
            }
            catch (Exception e)
            {
                UrgentLog.Error(e, "GetInstallConfig");
            }
            // Null means the file was missing or reading it threw.
            return null;
        }
    }
}
