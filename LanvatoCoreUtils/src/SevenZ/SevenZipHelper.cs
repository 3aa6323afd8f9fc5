/*
 * Drives the 7z.exe stored under the work directory's ext\7z folder to pack and unpack archives,
 * either blocking or in the background. Each instance wraps one CustomProcess that is created at
 * construction and registered with ProcessManager. Zip and UnZip build the command line, start the
 * process, and either wait for it or attach OnExited. After a run completes or is cancelled,
 * m_process is null, so later calls on that instance return InstanceIsWorking. Results arrive
 * through ErrorCode and FinishEvent, which is invoked once and then cleared. tar.gz work runs in
 * two stages: a second helper does the first stage, and its FinishEvent chains the second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanvato.Core.Utils.ProcessMgr;

namespace Lanvato.Core.Utils.SevenZ
{
    /// <summary>
    /// Gets the process, or null when 7z.exe is missing, together with the resulting code, where 0
    /// means success.
    /// </summary>
    public delegate void SevenZipEventHandler(CustomProcess sender, int e);

    public class SevenZipHelper : ICancellable
    {

        #region VAR

        private const string ZipCmd = @"7z\7z.exe";

        /// <summary>
        /// The absolute path is fixed when the type is initialized; each existence check and each
        /// run uses it.
        /// </summary>
        private static string SevenFile = FileHandler.GetWorkDir() + @"\ext\7z\7z.exe";//zip
        /// <summary>
        /// Wrapped in quotes so that a work directory containing spaces stays a single token in log
        /// text; a process FileName takes SevenFile itself.
        /// </summary>
        private static string QuotedSevenFile => "\"" + SevenFile + "\"";

        /// <summary>
        /// This is the only process the instance runs. Once a run completes or is cancelled it is
        /// set to null, which blocks further runs.
        /// </summary>
        private CustomProcess m_process;
        private string m_args = string.Empty;

        /// <summary>
        /// Handlers accumulate from the async callers, from needDelete and from the tar.gz stages.
        /// Each completion invokes them once and then sets the field to null.
        /// </summary>
        public SevenZipEventHandler FinishEvent;
        /// <summary>
        /// Raised from OnExited only when an async run exits after Cancel, just before FinishEvent.
        /// </summary>
        public SevenZipEventHandler CancelFinishedEvent;

        /// <summary>
        /// These three fields are recorded by Zip so that OnExited can check the finished archive:
        /// the expected files, the prefix to strip from their paths, and the archive to list.
        /// </summary>
        private List<string> m_sourceFiles;
        private string m_targetFileName;
        private string m_sourceDir;

        /// <summary>
        /// Set true right after a successful Start and reset on completion, cancel or a start
        /// failure; Zip and UnZip refuse to run while it is set.
        /// </summary>
        private bool m_isWorking;
        private bool m_cancel;
        /// <summary>
        /// The path whose file-system description is logged when a run fails.
        /// </summary>
        private string m_sysPath;

        /// <summary>
        /// Holds either a 7z exit code or a SevenZipErrorCode value.
        /// </summary>
        public int ErrorCode { get; set; }
        public Exception Exception { get; set; }
        public string ErrorMsg => SevenZipCodeHelper.GetZipCodeMessage(ErrorCode);
        #endregion

        /// <summary>
        /// 构造
        /// </summary>
        public SevenZipHelper()
        {
            m_cancel = false;
            m_isWorking = false;
            // The process is created but not started. EnableRaisingEvents is needed for Exited to
            // reach OnExited in async runs.
            m_process = Singleton<ProcessManager>.Instance.CreateProcess(ProcessType.SevenZip);
            m_process.EnableRaisingEvents = true;
        }
        #region Zip

        /// <summary>
        /// 解压缩(Sync)
        /// </summary>
        /// <param name="zipFile">文件全路径</param>
        /// <param name="tarDir">解压路径</param>
        /// <param name="zipType">压缩类型</param>
        /// <param name="needDelete">解压完成后删除</param>
        /// <returns>>0 error</returns>
        public int UnZipSync(string zipFile, string tarDir = "", ZipType zipType = ZipType.SevenZ, bool needDelete = false)
        {
            if (!FileHandler.IsFile(SevenFile))
            {
                ErrorCode = (int)SevenZipErrorCode.ExeNotExist;
                return ErrorCode;
            }
            // When 7z.exe is absent, nothing starts and no FinishEvent handler runs.
            return UnZip(zipFile, tarDir, true, needDelete, zipType);
        }

        /// <summary>
        /// 解压缩(Async)
        /// </summary>
        /// <param name="zipFile">文件全路径</param>
        /// <param name="tarDir">解压路径</param>
        /// <param name="zipType">压缩类型</param>
        /// <param name="finishEvent">异步事件</param>
        /// <param name="needDelete">解压完成后删除</param>
        /// <returns>>0 error</returns>
        public int UnZipAsync(string zipFile, string tarDir = "", ZipType zipType = ZipType.SevenZ, SevenZipEventHandler finishEvent = null, bool needDelete = false)
        {
            if (!FileHandler.IsFile(SevenFile))
            {
                ErrorCode = (int)SevenZipErrorCode.ExeNotExist;
                // The async path also reports a missing 7z.exe through the callback, with a null
                // sender, without adding the callback to FinishEvent.
                finishEvent?.Invoke(null, ErrorCode);
                return ErrorCode;
            }
            if (finishEvent != null)
                FinishEvent += finishEvent;
            // The return value reflects only whether the run started; the final code arrives
            // through FinishEvent.
            return UnZip(zipFile, tarDir, false, needDelete, zipType);
        }

        /// <summary>
        /// 解压缩
        /// </summary>
        /// <param name="zipFile">文件全路径</param>
        /// <param name="tarDir">解压路径</param>
        /// <param name="sync">是否同步</param>
        /// <param name="needDelete">解压完成后删除</param>
        /// <param name="zipType"></param>
        /// <returns>int 0 success >0 error</returns>
        private int UnZip(string zipFile, string tarDir = "", bool sync = false, bool needDelete = false, ZipType zipType = ZipType.SevenZ)
        {
            // This rejects an instance whose process has been used up or is still running.
            if (m_process == null || m_isWorking)
            {
                Logger.Default.Error($"[7z] Unzip zipFile:{zipFile} m_process is null or is working, create instance before doing this");
                ErrorCode = (int)SevenZipErrorCode.InstanceIsWorking;
                return ErrorCode;
            }
            if (string.IsNullOrEmpty(tarDir))
            {
                // Example: C:\a\b.7z with no tarDir extracts into C:\a\b.
                tarDir = Path.GetDirectoryName(zipFile) + "\\" + Path.GetFileNameWithoutExtension(zipFile);
            }
            if (zipType == ZipType.TarGZ)
            {
                // TarGZ is routed before the file-exists check; the gz stage of UnZipTarGz
                // performs that check.
                return UnZipTarGz(zipFile, tarDir, needDelete, sync);
            }
            if (!FileHandler.IsFile(zipFile))
            {
                Logger.Default.Error($"[7z] Unzip !IsFile zipFile:{zipFile}");
                ErrorCode = (int)SevenZipErrorCode.FileNotExist;
                return ErrorCode;
            }
            m_sysPath = zipFile;
            m_args = "";
            FileHandler.CreateDir(tarDir);
            // This builds  x "<zip>" -y -aoa -o"<dir>", which extracts with full paths, answers
            // yes to prompts and overwrites existing files.
            m_args += " x \"" + zipFile;
            m_args += "\" -y -aoa -o\"" + tarDir;
            m_args += "\"";

            // Deletion is tied to FinishEvent, so the archive is removed only after a run that
            // returns 0.
            if (needDelete)
            {
                FinishEvent += (ss, ee) =>
                {
                    if (ee == 0)
                        FileHandler.Delete(zipFile);
                };
            }
            try
            {
                m_process.SetArguments(SevenFile, m_args);
                // Only async runs hook Exited; a sync run reads ExitCode directly after waiting.
                if (!sync)
                    m_process.Exited += OnExited;

                m_process.Start();
                // If Start throws, the flag is never set, and the catch below clears it again
                // anyway.
                m_isWorking = true;

                if (sync)
                {
                    // This waits without a time limit.
                    m_process.WaitForExit();
                    ErrorCode = m_process.ExitCode;
                    if (ErrorCode != 0)
                    {
                        Logger.Default.Fatal($"[7z] UnZip ExitCode:{ErrorCode} with zippath:{QuotedSevenFile} args:{m_args} sysinfo:{FileHandler.GetFileSysDes(m_sysPath)}");
                    }
                    WindowsSystemHelper.Sleep(100);
                    // Handlers run on the calling thread. The process is then disposed and
                    // cleared, and m_isWorking stays true, so this instance cannot run again.
                    FinishEvent?.Invoke(m_process, ErrorCode);
                    FinishEvent = null;
                    m_process?.Dispose();
                    m_process = null;
                    return ErrorCode;
                }
                // For async runs, 0 only means the process started.
                return (int)SevenZipErrorCode.Success;
            }
            catch (Exception ex)
            {
                Logger.Default.Fatal(ex, "[7z] UnZip Error with zippath:" + QuotedSevenFile + " args:" + m_args);
                m_isWorking = false;
                // Any exception during setup or Start is reported as DolnotAdmin, with the
                // exception kept in Exception.
                ErrorCode = (int)SevenZipErrorCode.DolnotAdmin;
                Exception = ex;
                return ErrorCode;
            }
        }

        /// <summary>
        /// 压缩(Sync)
        /// </summary>
        /// <param name="sourceName">原始文件/文件夹 全路径</param>
        /// <param name="targetName">目标文件 全路径</param>
        /// <param name="zipType">压缩类型</param>
        /// <param name="otherArgs">自定义 要追加的参数</param>
        /// <param name="zipTopDir">压缩顶级目录</param>
        /// <returns>int 0 success >0 error</returns>
        public int ZipSync(string sourceName, string targetName, ZipType zipType = ZipType.SevenZ, string otherArgs = "", bool zipTopDir = true)
        {
            if (!FileHandler.IsFile(SevenFile))
            {
                ErrorCode = (int)SevenZipErrorCode.ExeNotExist;
                return ErrorCode;
            }
            return Zip(sourceName, targetName, true, zipType, otherArgs, zipTopDir);
        }

        /// <summary>
        /// 压缩(Async)
        /// </summary>
        /// <param name="sourceName">原始文件/文件夹 全路径</param>
        /// <param name="targetName">目标文件 全路径</param>
        /// <param name="zipType">压缩类型</param>
        /// <param name="finishEvent">异步事件</param>
        /// <param name="otherArgs">自定义 要追加的参数</param>
        /// <param name="zipTopDir">压缩顶级目录</param>
        /// <returns>int 0 success >0 error</returns>
        public int ZipAsync(string sourceName, string targetName, ZipType zipType = ZipType.SevenZ, SevenZipEventHandler finishEvent = null, string otherArgs = "", bool zipTopDir = true)
        {
            if (!FileHandler.IsFile(SevenFile))
            {
                ErrorCode = (int)SevenZipErrorCode.ExeNotExist;
                finishEvent?.Invoke(null, ErrorCode);
                return ErrorCode;
            }
            if (finishEvent != null)
                FinishEvent += finishEvent;
            return Zip(sourceName, targetName, false, zipType, otherArgs, zipTopDir);
        }

        /// <summary>
        /// 压缩
        /// </summary>
        /// <param name="sourceName">原始文件/文件夹 全路径</param>
        /// <param name="targetName">目标文件 全路径</param>
        /// <param name="sync">是否同步</param>
        /// <param name="zipType">压缩类型</param>
        /// <param name="otherArgs">自定义 要追加的参数</param>
        /// <param name="zipTopDir">压缩顶级目录</param>
        /// <returns>int 0 success >0 error</returns>
        private int Zip(string sourceName, string targetName, bool sync = false, ZipType zipType = ZipType.SevenZ, string otherArgs = "", bool zipTopDir = true)
        {
            if (m_process == null || m_isWorking)
            {
                Logger.Default.Error($"[7z] zip zipFile:{sourceName} m_process is null or is working, create instance before doing this");
                ErrorCode = (int)SevenZipErrorCode.InstanceIsWorking;
                return ErrorCode;
            }
            if (zipType == ZipType.TarGZ)
            {
                return ZipTarGz(sourceName, targetName, sync);
            }
            // sourceName must be an existing file or directory.
            bool isInvalidFile = (!FileHandler.IsFile(sourceName) && !FileHandler.IsDir(sourceName));
            if (string.IsNullOrEmpty(sourceName) || isInvalidFile)
            {
                Logger.Default.Error("[7z] Zip Error sourceName isInvalidFile:" + sourceName);
                ErrorCode = (int)SevenZipErrorCode.FileNotExist;
                return ErrorCode;
            }
            if (FileHandler.IsFile(targetName))
            {
                // An existing target is deleted first because 7z's a command adds to an archive
                // that already exists instead of replacing it.
                FileHandler.Delete(targetName);
            }
            m_sysPath = sourceName;
            m_targetFileName = targetName;
            m_sourceFiles = new List<string>();
            // For a single file, the prefix is its folder. For a directory, its files are gathered
            // with the "*" pattern for the check in OnExited.
            if (FileHandler.IsFile(sourceName))
            {
                m_sourceDir = Path.GetDirectoryName(sourceName);
                m_sourceFiles.Add(sourceName);
            }
            else
            {
                m_sourceDir = sourceName;
                FileHandler.GetFilesByExtension(ref m_sourceFiles, sourceName, "*");
            }

            m_args = "";
            var typeCmd = "";
            // -mx=3 sets compression level 3. Tar does not compress, so no level is passed for it.
            var extArgs = "-mx=3";

            // A type not listed here leaves typeCmd empty, so no -t switch is passed.
            switch (zipType)
            {
                case ZipType.SevenZ:
                    typeCmd = "-t7z";
                    break;
                case ZipType.Tar:
                    typeCmd = "-ttar";
                    extArgs = "";
                    break;
                case ZipType.GZ:
                    typeCmd = "-tgzip";
                    break;
                case ZipType.Zip:
                    typeCmd = "-tzip";
                    break;
            }
            string zipPath = sourceName;
            // With zipTopDir false, C:\d becomes C:\d\*, which adds the folder's contents without
            // the folder itself.
            if (FileHandler.IsDir(sourceName) && !zipTopDir)
            {
                zipPath = Path.Combine(sourceName, "*");
            }
            // Example: source C:\d and target C:\o.7z give  a -t7z "C:\o.7z" "C:\d" -mx=3.
            m_args += " a " + typeCmd + " \"" + targetName + "\" \"" + zipPath + "\" " + extArgs;

            if (!string.IsNullOrEmpty(otherArgs))
            {
                m_args += " " + otherArgs;
            }

            try
            {
                m_process.SetArguments(SevenFile, m_args);
                if (!sync)
                    m_process.Exited += OnExited;
                m_process.Start();
                m_isWorking = true;
                if (sync)
                {
                    m_process.WaitForExit();
                    ErrorCode = m_process.ExitCode;
                    // 7z uses exit code 1 for non-fatal warnings; that code is not logged as fatal
                    // but is still returned.
                    if (ErrorCode != 0 && ErrorCode != 1)
                    {
                        Logger.Default.Fatal($"[7z] Zip ExitCode:{ErrorCode} with zippath:{QuotedSevenFile} args:{m_args} sysinfo:{FileHandler.GetFileSysDes(m_sysPath)}");
                    }
                    // The sync path skips the archive listing check that OnExited performs for
                    // async runs.
                    FinishEvent?.Invoke(m_process, ErrorCode);
                    FinishEvent = null;
                    m_process?.Dispose();
                    m_process = null;
                    WindowsSystemHelper.Sleep(200);
                    return ErrorCode;
                }
                return (int)SevenZipErrorCode.Success;

            }
            catch (Exception ex)
            {
                Logger.Default.Fatal(ex, "[7z] Zip Exception with zippath:" + QuotedSevenFile + " args:" + m_args + " sysinfo:" + FileHandler.GetFileSysDes(m_sysPath));
                m_isWorking = false;
                ErrorCode = (int)SevenZipErrorCode.DolnotAdmin;
                Exception = ex;
                return ErrorCode;
            }
        }

        /// <summary>
        /// 取消
        /// </summary>
        public void Cancel()
        {
            // Only the first call acts, and a finished run leaves m_process null, which also makes
            // this a no-op.
            if (m_cancel || m_process == null)
            {
                return;
            }
            m_cancel = true;
            try
            {
                // For an async run, the kill causes Exited to fire, and OnExited then reports
                // Cancel through both events.
                m_process.Kill();
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "[7z] Zip Error cancel process error!");
            }
            Logger.Default.Info("[7z] cancel! args:" + m_args);
            ErrorCode = (int)SevenZipErrorCode.Cancel;
            m_process = null;
            m_isWorking = false;
        }



        //####################################################### TarGz
        private int UnZipTarGz(string zipFile, string tarDir = "", bool needDelete = false, bool sync = false)
        {
            // Example: tarDir C:\a\b gives C:\atempTar, which GetNoExistName may then adjust
            // through its ref argument.
            var tempDir = Path.GetDirectoryName(tarDir) + "tempTar";
            FileHandler.GetNoExistName(ref tempDir);//temp
            FileHandler.Delete(tempDir);
            // A second helper runs the gz stage, because this instance's own process is needed for
            // the tar stage.
            var sp = new SevenZipHelper();
            if (sync)
            {
                // needDelete is passed to the gz stage, so the .tar.gz is removed only if
                // decompression returns 0. The tar stage always deletes its intermediate .tar.
                if (sp.UnZip(zipFile, tempDir, true, needDelete, ZipType.GZ) == 0)///unzip gz to temp
                {
                    var tarFiles = new List<string>();
                    FileHandler.GetFilesByExtensionWithoutRecursion(ref tarFiles, tempDir, "*");//find the tar
                    // The temp folder must hold exactly one file, the extracted .tar; any other
                    // count fails with Unkown.
                    if (tarFiles.Count == 1)
                    {
                        var result = UnZip(tarFiles[0], tarDir, true, true, ZipType.Tar);//unzip tar to targetfile
                        FileHandler.Delete(tempDir);//remove temp

                        return result;
                    }
                    else
                    {
                        Logger.Default.Error(
                            $"[7z] UnZip TarGZ Error zipFile:{zipFile} tempDir{tempDir} tarFiles.cout{tarFiles.Count}");
                        FileHandler.Delete(tempDir);//remove temp
                        // Unkown (-1) is outside the archiver's own codes and marks a failure in the
                        // two-stage flow.
                        return (int)SevenZipErrorCode.Unkown;
                    }
                }
                else
                {
                    FileHandler.Delete(tempDir);//remove temp
                    return (int)SevenZipErrorCode.Unkown;
                }
            }

            // On success, a tempDir cleanup handler is added to this instance's FinishEvent before
            // the tar stage starts, so it runs when the whole operation finishes.
            sp.FinishEvent += (s, code) =>
            {
                if (code == 0)
                {
                    FinishEvent += (ss, ee) =>
                    {
                        FileHandler.Delete(tempDir);
                    };

                    var tarFiles = new List<string>();
                    FileHandler.GetFilesByExtensionWithoutRecursion(ref tarFiles, tempDir, "*");//find the tar
                    if (tarFiles.Count == 1)
                    {
                        UnZip(tarFiles[0], tarDir, false, true, ZipType.Tar);//unzip tar to targetfile                        
                    }
                    else
                    {
                        Logger.Default.Error(
                            $"[7z] UnZip TarGZ Error zipFile:{zipFile} tempDir{tempDir} tarFiles.cout{tarFiles.Count}");
                        FileHandler.Delete(tempDir);
                    }
                }
                else
                {
                    FileHandler.Delete(tempDir);
                    // A failed gz stage is forwarded to this instance's listeners with sp's
                    // process and code.
                    FinishEvent?.Invoke(s, code);
                    FinishEvent = null;
                }
            };
            // The return value is only the gz stage's start result.
            return sp.UnZip(zipFile, tempDir, false, needDelete, ZipType.GZ);///unzip gz to temp
        }

        private static string ListZipFile(string zipName)
        {
            var args = "";
            args += "l  " + "\"" + zipName + "\"";

            try
            {
                // RunProcessWithOutPut already catches its own failures and then returns an empty
                // string, so the catch below covers little.
                return ProcessManager.RunProcessWithOutPut(SevenFile, args);
            }
            catch (Exception ex)
            {
                Logger.Default.Fatal(ex, "[7z] ListZipFile Exception with zippath:" + QuotedSevenFile + " args:" + args);
                return null;
            }
        }

        private static List<string> CheckNotZipFiles(List<string> sourceFiles, string sourceDir, string targetFileName)
        {
            // A trailing separator is added so that stripping the prefix leaves relative names,
            // e.g. C:\d\x.txt becomes x.txt.
            if (FileHandler.IsDir(sourceDir) && sourceDir.LastIndexOf(Path.DirectorySeparatorChar) < sourceDir.Length - 1)
            {
                sourceDir += Path.DirectorySeparatorChar;
            }
            else if (FileHandler.IsFile(sourceDir))
            {
                sourceDir = FileHandler.GetFileDir(sourceDir) + Path.DirectorySeparatorChar;
            }

            // A source file counts as archived when its stripped path occurs anywhere in the
            // listing text, by substring match.
            string fileLists = ListZipFile(targetFileName);

            if (fileLists == null)
            {
                // A null listing yields a one-item list, which the caller treats as missing files.
                return new List<string>() { "content is null" };
            }
            return sourceFiles.Where(file => fileLists.IndexOf(file.Replace(sourceDir, "")) < 0).ToList();
        }

        private int ZipTarGz(string sourceName, string targetName, bool sync)
        {
            // Example: target C:\o\a.tgz gives an intermediate C:\o\a.tar, which may then be
            // renamed to avoid clashes.
            var tempName = Path.GetDirectoryName(targetName) + "\\" + Path.GetFileNameWithoutExtension(targetName) + ".tar";
            FileHandler.GetNoExistName(ref tempName);//temp
            var sp = new SevenZipHelper();
            if (sync)
            {
                // The tar stage runs on a second helper and the gz stage on this instance; the
                // temp .tar is deleted whatever the result.
                var result = sp.Zip(sourceName, tempName, true, ZipType.Tar);//zip tar to temp
                if (result == 0)
                {
                    // A tar stage that returns warning code 1 skips the gz stage, and 1 is
                    // returned.
                    result = Zip(tempName, targetName, true, ZipType.GZ);///zip gz
                }
                FileHandler.Delete(tempName);//remove temp
                return result;
            }
            sp.FinishEvent += (s, code) =>
            {
                if (code == 0)
                {
                    FinishEvent += (ss, ee) =>
                    {
                        FileHandler.Delete(tempName);
                    };
                    // The temp .tar handler added just above runs when this gz stage finishes,
                    // whatever its code.
                    Zip(tempName, targetName, false, ZipType.GZ);///zip gz
                }
                else
                {
                    FinishEvent?.Invoke(s, code);
                    FinishEvent = null;
                }
            };
            return sp.Zip(sourceName, tempName, false, ZipType.Tar);//zip tar to temp
        }

        /// <summary>
        /// Called only for async runs, on the thread that raises Exited. The result is the exit
        /// code, or Unkown if it cannot be read, or Cancel after Cancel. A 0 from a zip run is then
        /// checked against the archive listing.
        /// </summary>
        private void OnExited(object sender, object e)
        {
            var process = sender as CustomProcess;
            ErrorCode = (int)SevenZipErrorCode.Unkown;
            try
            {
                ErrorCode = process?.ExitCode ?? (int)SevenZipErrorCode.Unkown;
            }
            catch (Exception ex)
            {
                ErrorCode = (int)SevenZipErrorCode.Unkown;
                Exception = ex;
                Logger.Default.Fatal(ex, $"[7z] Zip OnExited Error with code:{ErrorCode} zippath:{QuotedSevenFile} args:{m_args}");
            }

            if (m_cancel)
            {
                ErrorCode = (int)SevenZipErrorCode.Cancel;
                // CancelFinishedEvent fires first, then FinishEvent below with the same Cancel
                // code.
                CancelFinishedEvent?.Invoke(process, ErrorCode);
            }
            else if (ErrorCode != 0)
            {
                Logger.Default.Fatal($"[7z] Zip Exited Error with code:{ErrorCode} zippath:{QuotedSevenFile} args:{m_args} sysinfo:{FileHandler.GetFileSysDes(m_sysPath)}");
            }
            else
            {
                // Only Zip fills m_sourceFiles, so the listing check applies to zip runs.
                if (m_sourceFiles != null && m_sourceFiles.Count > 0)
                {
                    var noZipFiles = CheckNotZipFiles(m_sourceFiles, m_sourceDir, m_targetFileName);
                    if (noZipFiles.Count > 0)
                    {
                        // Example: if one of three source files is missing from the listing, the
                        // code 0 becomes ZipNotAllFile.
                        ErrorCode = (int)SevenZipErrorCode.ZipNotAllFile;
                        Logger.Default.Fatal($"[7z] Zip Exited NotZipFiles with code:{ErrorCode} zippath:{QuotedSevenFile} args:{m_args} NotZipFiles:{string.Join(";", noZipFiles)}");
                    }
                }
            }
            FinishEvent?.Invoke(process, ErrorCode);
            FinishEvent = null;
            // The sender is disposed, since Cancel has already cleared m_process.
            process?.Dispose();
            m_process = null;
            m_isWorking = false;
        }
        #endregion
    }
}
