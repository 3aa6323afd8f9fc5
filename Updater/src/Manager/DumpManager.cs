/*
 * Captures crash reports for the updater process. SetUnhandledException hooks the WPF dispatcher,
 * AppDomain and TaskScheduler unobserved-task events and starts the native dump library. Every
 * hook funnels into StartDump, with error type 0 for dispatcher and domain exceptions and 1 for
 * unobserved tasks. StartDump hashes the message text and creates a folder named by that hash
 * under LocalDataHelper.DumpPath. It writes stack.txt and an environment.dat JSON snapshot there,
 * then asks the native library to write its dump into that folder. The hash set is the only state
 * kept between calls, so each distinct message gets past the duplicate check at most once per
 * process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Updater.Helper;
using Updater.Manager.Log;
using Newtonsoft.Json;
using Application = System.Windows.Application;
using Lanvato.Core.Utils;

namespace Updater.Manager
{
    public class DumpManager : Singleton<DumpManager>
    {
        public const string ERRTYPE_WINDOWS_NATIVE_ERROR = "WINDOWS_NATIVE_ERROR";
        public const string ERRTYPE_WINDOWS_TASK_ERROR = "WINDOWS_TASK_ERROR";

        /// <summary>
        /// Entry points are bound from myappdump.dll on first call, with every string sent as an
        /// ANSI buffer under cdecl, so these signatures must match the library's exports exactly; a
        /// missing library surfaces as an exception at that call, which is why callers wrap these
        /// in try/catch.
        /// </summary>
        [DllImport("myappdump.dll", EntryPoint = "Dump", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Dump(StringBuilder urs, StringBuilder username, StringBuilder uid, StringBuilder dumpDirPath, StringBuilder stackTraceStr, StringBuilder clientVersion/*C#进程版本*/, StringBuilder serverName, int errorType);
        [DllImport("myappdump.dll", EntryPoint = "StartDump", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int StartDump(StringBuilder clientVersion);
        [DllImport("myappdump.dll", EntryPoint = "SetUser", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetUser(StringBuilder urs, StringBuilder username, StringBuilder uid, StringBuilder serverName, StringBuilder branche);
        [DllImport("myappdump.dll", EntryPoint = "DumpFile", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DumpFile(StringBuilder dumpDirPath, StringBuilder stackTraceStr, int errType);
        [DllImport("myappdump.dll", EntryPoint = "DumpStack", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DumpStack(StringBuilder dumpDirPath, StringBuilder stackTraceStr);

        /// <summary>
        /// Holds hashes of messages already dumped; an entry is added only after the dump folder
        /// exists, so a message whose folder creation failed is tried again on its next occurrence.
        /// </summary>
        private HashSet<string> m_dumpMessageSet = new HashSet<string>();

        /// <summary>
        /// Call once at startup on the UI thread after the WPF Application exists, since
        /// Application.Current is dereferenced; Windows Forms also requires the exception mode to
        /// be set before it creates any window, and the handlers are attached before the native
        /// calls so they stay in place even if the library fails to load.
        /// </summary>
        public void SetUnhandledException()
        {
            System.Windows.Forms.Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.Current.DispatcherUnhandledException += OnAppDispatcherUnhandledException;
            System.AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
            try
            {
                var version = Lanvato.Core.Utils.FileVersionHelper.GetVersion();
                StartDump(Lanvato.Core.Utils.StringHelper.StoCA(version));
                // The updater name fills the four user and server slots, and the fixed branch
                // value goes in the last one.
                SetUser(Lanvato.Core.Utils.StringHelper.StoCA(UpdateManager.UpdaterName),
                            Lanvato.Core.Utils.StringHelper.StoCA(UpdateManager.UpdaterName),
                            Lanvato.Core.Utils.StringHelper.StoCA(UpdateManager.UpdaterName),
                            Lanvato.Core.Utils.StringHelper.StoCA(UpdateManager.UpdaterName),
                            Lanvato.Core.Utils.StringHelper.StoCA("studio_updater"));
            }
            catch (Exception e)
            {
                Lanvato.Core.Utils.Logger.Default.Error(e, "SetUnhandledException Error!");
            }
        }

        void TaskSchedulerOnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs unobservedTaskExceptionEventArgs)
        {
            // Unobserved task exceptions are the only source reported with error type 1.
            Instance.StartDump(unobservedTaskExceptionEventArgs.Exception.ToString(), 1);
        }

        /// <summary>
        /// Being static, this handler reaches the shared Instance; ExceptionObject can be any
        /// object, so its ToString becomes the message.
        /// </summary>
        public static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Instance.StartDump(e.ExceptionObject.ToString(), 0);
        }

        void OnAppDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Instance.StartDump(e.Exception.ToString(), 0);
        }

        /// <summary>
        /// Keeps only ASCII letters and digits. For example, "System.Exception: boom\r" joined with
        /// "   at X.Y()" becomes "SystemExceptionboomatXY". Non-ASCII letters are dropped, and an
        /// empty input gives an empty result.
        /// </summary>
        private string RemoveFlagChar(string oldStr)
        {
            string result = "";
            foreach (char c in oldStr)
            {
                if (c >= 'a' && c <= 'z')
                {
                    result += c;
                }
                else if (c >= 'A' && c <= 'Z')
                {
                    result += c;
                }
                else if (c >= '0' && c <= '9')
                {
                    result += c;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a JSON object with OS_VERSION, OS_NAME, OS_LANG, NET_VERSION and MACHINE_ID. Each
        /// probe is isolated, so one failure stores its exception text under that key instead of
        /// aborting the rest; an empty string comes back only when serialization itself throws.
        /// </summary>
        private String GetEnvironment()
        {
            string environment = "";

            Dictionary<string, Object> dic = new Dictionary<string, Object>();
            try
            {
                dic["OS_VERSION"] = WindowsSystemHelper.GetOSVersion();
            }
            catch (Exception e)
            {
                dic["OS_VERSION"] = "OS Version can't unable to obtain. [ex]" + e?.ToString();
            }

            try
            {
                dic["OS_NAME"] = WindowsSystemHelper.GetOSFriendlyName();
            }
            catch (Exception e)
            {
                dic["OS_NAME"] = "OS Name can't unable to obtain. [ex]" + e?.ToString();
            }

            try
            {
                dic["OS_LANG"] = WindowsSystemHelper.GetOSLanguage();
            }
            catch (Exception e)
            {
                dic["OS_LANG"] = "Language can't unable to obtain. [ex]" + e?.ToString();
            }

            try
            {
                dic["NET_VERSION"] = WindowsSystemHelper.GetNetVersion();
            }
            catch (Exception e)
            {
                dic["NET_VERSION"] = "Net Version can't unable to obtain. [ex]" + e?.ToString();
            }

            try
            {
                string udid = WindowsSystemHelper.GetUdid(WindowsSystemHelper.GetDiskNum());
                dic["MACHINE_ID"] = udid;
            }
            catch (Exception e)
            {
                dic["MACHINE_ID"] = "LogManager PublicData Error. [ex]" + e?.ToString();
            }

            try
            {
                environment = JsonConvert.SerializeObject(dic);
            }
            catch (Exception e)
            {
                UrgentLog.Fatal(e, "[APP DUMP ENVIR JSON]");
            }

            return environment;
        }

        /// <summary>
        /// Without arguments the placeholder text and error type 0 are used, so manual calls with
        /// no message all share one hash and dump at most once.
        /// </summary>
        public void StartDump(string eMessage = "No Exception Description\r\n", int errorType = 0)
        {
            // The hash is both the duplicate key and the folder name, so identical text from
            // different handlers maps to the same folder.
            string eMd5 = HashHelper.Compute(eMessage);
            if (m_dumpMessageSet.Contains(eMd5))
            {
                return;
            }

            // Logged before any file work, so the text is recorded even when folder creation fails
            // and the method returns early.
            UrgentLog.Fatal(eMessage, "Dump");

            var dumpDirPath = Path.Combine(LocalDataHelper.DumpPath, eMd5);
            var r = FileHandler.CreateDir(dumpDirPath);
            if (r.Code != FileErrorCode.OK)
            {
                UrgentLog.Fatal("[StartDump] create folder:" + dumpDirPath + " failed", "StartDump");
                return;
            }

            m_dumpMessageSet.Add(eMd5);

            var stackFile = Path.Combine(dumpDirPath, "stack.txt");
            FileHandler.Write(stackFile, eMessage);

            var env = Path.Combine(dumpDirPath, "environment.dat");
            string environment = GetEnvironment();
            FileHandler.Write(env, environment);

            var serverName = UpdateManager.UpdaterName;
            var branch = UpdateManager.UpdaterName;
            LocalDataHelper.GetFirstProductConfig(ref branch, ref serverName);

            // The sample name is the first two lines joined; a message with no '\n' keeps
            // "unknown", and the '\r' left by "\r\n" endings is stripped by RemoveFlagChar.
            var messageSplits = eMessage.Split(new char[] { '\n' });
            var messageSampleName = "unknown";
            if (messageSplits.Length >= 2)
            {
                messageSampleName = messageSplits[0] + messageSplits[1];
            }

            messageSampleName = RemoveFlagChar(messageSampleName); //文件名不能出现空格换行等特殊字符
            try
            {
                // The short sample name goes in the stackTraceStr slot, not the full message. The
                // stack dump runs before the file dump, and any failure is logged rather than
                // rethrown inside the crash handler.
                DumpStack(StringHelper.StoCA(dumpDirPath), StringHelper.StoCA(messageSampleName));
                DumpFile(StringHelper.StoCA(dumpDirPath), StringHelper.StoCA(messageSampleName), errorType);
            }
            catch (Exception e)
            {
                UrgentLog.Fatal(e, "[StartDump] Dump finally failed");
            }
        }
    }
}
