/*
 * Writes DLLs and a 7z executable out to disk from the running assembly's manifest resources, so
 * the native and helper libraries sit on disk before they are used.
 */
using System.IO;
using System.Reflection;

namespace Updater.Helper
{
    using System;
    using Manager.Log;
    using Lanvato.Core.Utils;
    using Config;

    public class EmbedFileHelper
    {
        public static void ExtractResourceToFile(string resourceName, string filename)
        {
            // A file that already exists is left as it is, so its content is never compared with
            // the resource or refreshed.
            if (!File.Exists(filename))
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    using (FileStream fs = new FileStream(filename, FileMode.Create))
                    {
                        byte[] b = new byte[s.Length];
                        s.Read(b, 0, b.Length);
                        fs.Write(b, 0, b.Length);
                    }
                }
            }
        }

        public static bool LoadDll()
        {
            try
            {

                // The target names are relative, so the files land in the process's current
                // working directory.
                ExtractResourceToFile("Updater.Resource.appdump.CrashHunter_PC3.dll", "CrashHunter_PC3.dll");
                ExtractResourceToFile("Updater.Resource.appdump.dbghelp.dll", "dbghelp.dll");
                ExtractResourceToFile("Updater.Resource.appdump.myappdump.dll", "myappdump.dll");

                ExtractResourceToFile("Updater.Resource.libcurl.libcurl.dll", "libcurl.dll");
                ExtractResourceToFile("Updater.Resource.libcurl.libcurld.dll", "libcurld.dll");
                ExtractResourceToFile("Updater.Resource.libcurl.LibCurlNet.dll", "LibCurlNet.dll");
                ExtractResourceToFile("Updater.Resource.libcurl.LibCurlShim.dll", "LibCurlShim.dll");
                // FileStream does not create missing folders, so ext/7z must exist before 7z.exe
                // is written into it.
                FileHandler.CreateDir(Path.Combine("ext", "7z"));
                ExtractResourceToFile("Updater.Resource.ext.7z.exe", Path.Combine("ext", "7z", "7z.exe"));

                return true;
            }
            catch (Exception ex)
            {
                // Any failure logs a fatal urgent record and returns false; files written before
                // the failure stay on disk.
                UrgentLog.Fatal(ex, "LoadDll");
                return false;
            }
        }


    }
}
