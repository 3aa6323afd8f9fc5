/*
 * Keeps a list of CustomProcess objects created through the singleton, beside static helpers that
 * find, kill and run OS processes. CreateProcess configures a process with shell execution and
 * redirection off, then AddProcess hooks OnProcessExit and stores it. Entries leave the list when
 * Exited fires or when ClearProcess polls them and finds them not running. HasProcess and
 * HasLaunchGameProcess sweep first, so their answers reflect only live processes. The list is
 * locked while it is changed or scanned, because Exited handlers can run on a thread-pool thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Process = System.Diagnostics.Process;

namespace Lanvato.Core.Utils.ProcessMgr
{
    /// <summary>
    /// 进程管理类
    /// </summary>
    public class ProcessManager : Singleton<ProcessManager>
    {
        /// <summary>
        /// Processes join this list on creation, before they are started. ClearProcess therefore
        /// removes one that has not been started yet, because IsProcessRunning reports it as not
        /// running.
        /// </summary>
        private List<CustomProcess> m_processList = new List<CustomProcess>();

        #region Static

        /// <summary>
        /// 进程是否还在运行
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        public static bool IsProcessRunning(System.Diagnostics.Process process)
        {
            // HasExited throws for a process that was never started or was already closed, or that
            // cannot be queried; each of these cases is reported as not running.
            try
            {
                return process != null && !process.HasExited;
            }
            catch (Exception)
            {

            }
            return false;
        }

        public static void KillProcessByName(string name)
        {
            try
            {
                // A failure while enumerating by name is caught by the outer handler, so nothing
                // is killed in that case.
                var processes = Process.GetProcessesByName(name);
                foreach (var process in processes)
                {
                    // A process that cannot be killed is logged and the rest are still killed.
                    try
                    {
                        process.Kill();
                    }
                    catch (Exception ex)
                    {
                        Logger.Default.Error(ex, "KillProcessByName:" + name);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Default.Error(ex, "KillProcessByName:" + name);
            }
        }

        /// <summary>
        /// 根据进程ID获取进程
        /// </summary>
        /// <param name="processId"></param>
        /// <returns></returns>
        public static Process GetProcessById(int processId)
        {
            try
            {
                // Returns null instead of throwing when no process has that id or it cannot be
                // opened.
                return System.Diagnostics.Process.GetProcessById(processId);
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static List<System.Diagnostics.Process> GetProcessByName(string name)
        {
            List<System.Diagnostics.Process> ret = new List<System.Diagnostics.Process>();

            try
            {
                // The Process objects returned belong to the caller, who should dispose them;
                // those already found exited are disposed here. If enumeration throws, the empty
                // list is returned after logging.
                foreach (var process in Process.GetProcessesByName(name))
                {
                    if (IsProcessRunning(process))
                        ret.Add(process);
                    else
                        process.Dispose();
                }
                return ret;
            }
            catch (Exception ex)
            {
                Logger.Default.Error(ex, "GetProcessesByName:" + name);
            }
            return ret;
        }
        #endregion

        #region 方法

        /// <summary>
        /// 清除过期进程
        /// </summary>
        public void ClearProcess()
        {
            lock (m_processList)
            {
                // Exited processes are gathered first and removed afterward, because removing from
                // a List inside a foreach over it throws.
                var exitedProcessList = new List<CustomProcess>();
                try
                {
                    // Exited events are not always raised, so exited processes are also swept here
                    // by polling, with those never started or already closed.
                    foreach (var process in m_processList)
                    {
                        if (!IsProcessRunning(process))
                        {
                            exitedProcessList.Add(process);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Default.Error(e, "ClearProcess");
                }
                foreach (var process in exitedProcessList)
                {
                    // Detaching the handler means the swept process object no longer references
                    // this manager through its Exited event.
                    process.Exited -= OnProcessExit;
                    m_processList.Remove(process);
                }
            }
        }// ClearProcess end

        /// <summary>
        /// 新增一个进程类
        /// </summary>
        public void AddProcess(CustomProcess process)
        {
            if (process == null) { return; }
            // The handler only fires if the caller also sets EnableRaisingEvents, as Executer and
            // SevenZipHelper do.
            process.Exited += OnProcessExit;
            lock (m_processList)
            {
                m_processList.Add(process);
            }
        }
        #endregion

        #region 方法

        /// <summary>
        /// 判断游戏进程
        /// </summary>
        /// <returns></returns>
        public bool HasLaunchGameProcess()
        {
            // Stale entries are swept first; the scan then returns true at the first remaining
            // GameProcess.
            ClearProcess();
            lock (m_processList)
            {
                foreach (var process in m_processList)
                {
                    if (process.Type == ProcessType.GameProcess)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 是否有进程存在
        /// </summary>
        /// <returns></returns>
        public bool HasProcess()
        {
            ClearProcess();
            // The count is read after the sweep, so zero means no registered process is still
            // running.
            return m_processList.Count != 0;
        }

        /// <summary>
        /// 创建一个进程类
        /// </summary>
        /// <param name="cmd">程序</param>
        /// <param name="args">参数</param>
        /// <param name="type">进程类型</param>
        /// <param name="workingDir">工作目录</param>
        /// <param name="createNoWindow">是否创建窗体</param>
        /// <returns></returns>
        public CustomProcess CreateProcess(string cmd, string args, ProcessType type, string workingDir = null, bool createNoWindow = true)
        {
            // The process is built but not started. UseShellExecute is false so that
            // RedirectLogStart can redirect streams later and so that CreateNoWindow takes effect.
            var process = new CustomProcess();
            process.StartInfo.FileName = cmd;
            process.StartInfo.Arguments = args;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = false;
            process.StartInfo.CreateNoWindow = createNoWindow;
            process.StartInfo.RedirectStandardError = false;

            // A null or empty workingDir leaves WorkingDirectory unset, so the child starts in
            // this process's current directory.
            if (!string.IsNullOrEmpty(workingDir))
            {
                process.StartInfo.WorkingDirectory = workingDir;
            }

            process.Type = type;
            AddProcess(process);
            return process;
        }

        /// <summary>
        /// Runs a command without registering it and reads stdout to its end before waiting.
        /// Reading first keeps a child that fills the pipe from blocking on write. If an exception
        /// occurs before the read finishes, the empty string is returned.
        /// </summary>
        public static string RunProcessWithOutPut(string cmd, string args, bool createNoWindow = true)
        {
            var curOut = string.Empty;

            System.Diagnostics.Process process = new System.Diagnostics.Process
            {
                StartInfo =
                {
                    FileName = cmd,
                    Arguments = args,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = createNoWindow,
                    RedirectStandardError = false,
                }
            };
            try
            {
                process.Start();
                curOut = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                process.Close();
            }
            catch (Exception ex)
            {
                Logger.Default.Error(ex, "RunProcessWithOutPut");
            }

            return curOut;
        }

        public static string RunCMDProcessWithOutPut(string cmd, bool createNoWindow = true)
        {
            var curOut = string.Empty;

            System.Diagnostics.Process process = new System.Diagnostics.Process
            {
                StartInfo =
                {
                    FileName = "cmd.exe",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = createNoWindow,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                }
            };
            try
            {
                process.Start();

                // Appending &exit makes the shell quit after the command, so stdout reaches end of
                // stream; for example, "dir" is sent as "dir&exit".
                if (!cmd.EndsWith("&exit"))
                {
                    cmd += "&exit";
                }
                process.StandardInput.WriteLine(cmd);
                process.StandardInput.AutoFlush = true;
                // stderr is read while stdout is, so a large amount of stderr output cannot block
                // the child; it is appended after stdout.
                var errOut = process.StandardError.ReadToEndAsync();
                curOut = process.StandardOutput.ReadToEnd();
                // Result blocks until stderr has also been read to its end.
                curOut += errOut.Result;
                process.WaitForExit();
                process.Close();
            }
            catch (Exception ex)
            {
                Logger.Default.Error(ex, "RunProcessWithOutPut");
            }

            return curOut;
        }

        /// <summary>
        /// 创建一个进程类
        /// </summary>
        /// <param name="type">进程类型</param>
        /// <param name="workingDir">工作目录</param>
        /// <param name="createNoWindow">是否创建窗体</param>
        /// <returns></returns>
        public CustomProcess CreateProcess(ProcessType type, string workingDir = null, bool createNoWindow = true)
        {
            // Matches the other overload but sets no FileName or Arguments; the caller supplies
            // them later, as SevenZipHelper does through SetArguments.
            var process = new CustomProcess();
            process.Type = type;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = false;
            process.StartInfo.CreateNoWindow = createNoWindow;
            process.StartInfo.RedirectStandardError = false;

            if (!string.IsNullOrEmpty(workingDir))
            {
                process.StartInfo.WorkingDirectory = workingDir;
            }

            AddProcess(process);
            return process;
        }

        #endregion

        #region CallBack

        private void OnProcessExit(object sender, EventArgs args)
        {
            // Senders that are not a CustomProcess are ignored; the lock guards against a
            // concurrent sweep or add.
            CustomProcess process = sender as CustomProcess;
            if (process == null)
            {
                return;
            }
            lock (m_processList)
            {
                m_processList.Remove(process);
            }
        }
        #endregion
    }
}
