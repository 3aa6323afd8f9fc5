/*
 * Runs external commands through the ProcessManager singleton, which registers each process it
 * creates, and optionally streams output lines to callbacks. Run starts the process and returns it
 * at once, while RunAndWait blocks until exit or timeout and returns the exit code. Both attach
 * the caller's Exited handler and then hand off to RedirectLogStart. Redirection flags and
 * handlers must be set before Start, and the asynchronous line reads may begin only after it.
 */
using System;
using System.Security.Principal;
using System.Text;

namespace Lanvato.Core.Utils.ProcessMgr
{
    public class Executer
    {

        /// <summary>
        /// StartInfo settings take effect only when Start runs, so they are set first.
        /// BeginOutputReadLine and BeginErrorReadLine are called only for streams that were
        /// redirected, since calling them otherwise throws InvalidOperationException.
        /// </summary>
        public static void RedirectLogStart(CustomProcess process, Action<string> redirectLog = null, Action<string> redirectErrorLog = null)
        {
            if (redirectLog != null)
            {
                process.StartInfo.StandardOutputEncoding = Encoding.UTF8;
                process.StartInfo.RedirectStandardOutput = true;
                process.OutputDataReceived += (sender, ar) =>
                {
                    // Drops empty lines and the null Data that marks the end of the stream.
                    if (!string.IsNullOrEmpty(ar.Data))
                    {
                        redirectLog(ar.Data);
                    }
                };
            }
            if (redirectErrorLog != null)
            {
                // stderr is decoded with Encoding.Default, while stdout above uses UTF-8.
                process.StartInfo.StandardErrorEncoding = Encoding.Default;
                process.StartInfo.RedirectStandardError = true;
                process.ErrorDataReceived += (sender, ar) =>
                {
                    if (!string.IsNullOrEmpty(ar.Data))
                    {
                        redirectErrorLog(ar.Data);
                    }
                };
            }
            process.Start();
            if (redirectLog != null)
            {
                process.BeginOutputReadLine();
            }
            if (redirectErrorLog != null)
            {
                process.BeginErrorReadLine();
            }
        }

        /// <summary>
        /// Returns the started process, or null after logging and calling exceptionCallback when
        /// creation or start throws. EnableRaisingEvents must be true for evt to be raised on
        /// Exited.
        /// </summary>
        public static CustomProcess Run(string cmd, string args, EventHandler evt, ProcessType type, string workingDir = null, Action<string> redirectLog = null, Action<string> redirectErrorLog = null, bool createNoWindow = true, Action<Exception> exceptionCallback = null)
        {
            CustomProcess process = null;

            try
            {
                process = Singleton<ProcessManager>.Instance.CreateProcess(cmd, args, type, workingDir, createNoWindow);
                process.EnableRaisingEvents = true;
                process.Exited += evt;
                RedirectLogStart(process, redirectLog, redirectErrorLog);
                return process;
            }
            catch (Exception ex)
            {
                Logger.Default.Error(ex, "CustomProcess Run Error");
                exceptionCallback?.Invoke(ex);
                // process is still null here if CreateProcess itself threw.
                process?.Close();
                return null;
            }
        }


        /// <summary>
        /// Returns the child's exit code, or -1 when anything throws. A nonzero exit is logged but
        /// still returned as is.
        /// </summary>
        public static int RunAndWait(string cmd, string args, EventHandler evt, ProcessType type, string workingDir = null, Action<string> redirectLog = null, Action<string> redirectErrorLog = null, bool createNoWindow = true, int timeout = -1, Action<Exception> exceptionCallback = null)
        {
            int exitCode = 0;
            CustomProcess process = null;

            try
            {
                process = Singleton<ProcessManager>.Instance.CreateProcess(cmd, args, type, workingDir, createNoWindow);
                process.EnableRaisingEvents = true;
                process.Exited += evt;
                RedirectLogStart(process, redirectLog, redirectErrorLog);
                // The default timeout of -1 waits without limit. If a positive timeout elapses
                // first, ExitCode throws because the child is still running, and the catch turns
                // that into -1.
                process.WaitForExit(timeout);
                exitCode = process.ExitCode;
                if (exitCode != 0)
                {
                    Logger.Default.Error($"cmd:{cmd}, args:{args}, type:{type}, error:{exitCode}");
                }
            }
            catch (Exception ex)
            {
                Logger.Default.Error(ex, $"cmd:{cmd}, args:{args}, type:{type}, error:{exitCode}");
                exceptionCallback?.Invoke(ex);

                exitCode = -1;
            }
            finally
            {
                // Close runs on every path and releases the handle after the exit code has been
                // read.
                process?.Close();
            }

            return exitCode;
        }
    }
}
