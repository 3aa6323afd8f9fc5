/*
 * Writes a Windows minidump of the current process through DbgHelp's MiniDumpWriteDump.
 * TryTaskDump chooses between two overloads of that function. When the calling thread is handling
 * an exception, it passes the exception pointers and thread id; otherwise it writes the dump
 * without exception context.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Updater.Manager.Log;
namespace Updater.Manager
{
    public static class MiniDump
    {
        /// <summary>
        /// Mirrors MINIDUMP_TYPE, with only the normal dump value (0) declared.
        /// </summary>
        public enum MiniDumpType
        {
            Normal = 0,
        }

        /// <summary>
        /// Field order must match MINIDUMP_EXCEPTION_INFORMATION, and Boolean marshals as a 4-byte
        /// Win32 BOOL. ClientPointers false tells DbgHelp the pointers lie in the dumping process's
        /// own memory, which holds because the process dumps itself.
        /// </summary>
        public struct MiniDumpExceptionInformation
        {
            public UInt32 ThreadId;
            public IntPtr ExceptionPointers;
            public Boolean ClientPointers;
        }

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern UInt32 GetCurrentThreadId();

        [DllImport("DbgHelp.dll")]
        private static extern Boolean MiniDumpWriteDump(IntPtr hProcess, Int32 processId, IntPtr fileHandle, MiniDumpType dumpType,
            ref MiniDumpExceptionInformation excepInfo, IntPtr userInfo, IntPtr extInfo);

        [DllImport("DbgHelp.dll")]
        private static extern Boolean MiniDumpWriteDump(IntPtr hProcess, Int32 processId, IntPtr fileHandle, MiniDumpType dumpType, IntPtr excepParam, IntPtr userInfo, IntPtr extInfo);

        /// <summary>
        /// Creates or overwrites dmpPath. Returns true whenever no managed exception is thrown,
        /// even if MiniDumpWriteDump reports failure, which is only logged; returns false when
        /// opening the file or a later step throws.
        /// </summary>
        public static bool TryTaskDump(string dmpPath)
        {
            try
            {
                FileStream fileStream = new FileStream(dmpPath, FileMode.Create, FileAccess.ReadWrite);
                Process proc = Process.GetCurrentProcess();
                MiniDumpExceptionInformation exceptionPointers = new MiniDumpExceptionInformation();
                exceptionPointers.ThreadId = GetCurrentThreadId();
                exceptionPointers.ClientPointers = false;
                exceptionPointers.ExceptionPointers = IntPtr.Zero;
                // GetExceptionPointers is zero unless called while an exception is being handled,
                // such as inside a catch block, and that zero selects the overload without
                // exception information below.
                exceptionPointers.ExceptionPointers = Marshal.GetExceptionPointers();

                if (exceptionPointers.ExceptionPointers == IntPtr.Zero)
                {
                    if (!MiniDumpWriteDump(proc.Handle, proc.Id, fileStream.SafeFileHandle.DangerousGetHandle(), MiniDumpType.Normal, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
                    {
                        UrgentLog.Fatal("[StartDump] MiniDumpWriteDump 1", "TryTaskDump");
                    }
                }
                else if (!MiniDumpWriteDump(proc.Handle, proc.Id, fileStream.SafeFileHandle.DangerousGetHandle(), MiniDumpType.Normal, ref exceptionPointers, IntPtr.Zero, IntPtr.Zero))
                {
                    UrgentLog.Fatal("[StartDump] MiniDumpWriteDump 2", "TryTaskDump");
                }
                fileStream.Close();
                return true;
            }
            catch(Exception e)
            {
                UrgentLog.Fatal(e, "TryTaskDump");
                return false;
            }
        }
    }    
}
