/*
 * Runs one round trip through the utility library. It zips the input folder into the work folder,
 * uploads the archive, downloads it back under work/download, unzips it to work/unzipped and lists
 * each file with its md5, then runs the configured command. Each step prints its result code, and
 * the exit code sums them up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lanvato.Core.Utils;
using Lanvato.Core.Utils.ProcessMgr;
using Lanvato.Core.Utils.SevenZ;
using Lanvato.Core.Utils.UpDownLoad;

namespace CoreUtilsExample
{
    /// <summary>
    /// Defaults for example.conf; a second command-line argument overrides ServerUrl.
    /// </summary>
    public class ExampleConfig : Configuration
    {
        public string ServerUrl { get; set; } = "http://127.0.0.1:8080";
        public string WorkFolder { get; set; } = "work";
        public string Command { get; set; } = "hostname";
    }

    /// <summary>
    /// Zips a folder, uploads the archive, downloads it back with its md5, unzips it and runs a
    /// command. Usage: CoreUtilsExample.exe input-folder [server-url]
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // Exit codes: 2 for bad usage, 1 when any step failed, 0 otherwise.
            if (args.Length < 1 || !FileHandler.IsDir(args[0]))
            {
                Console.WriteLine("usage: CoreUtilsExample.exe <input folder> [server url]");
                return 2;
            }
            var config = Configuration.Create<ExampleConfig>("example.conf");
            var server = args.Length > 1 ? args[1] : config.ServerUrl;
            var work = Path.GetFullPath(config.WorkFolder);
            Logger.Default.Init(Path.Combine(work, "log"), NLog.LogLevel.Info);
            // Each run starts from an emptied work folder, so files from an earlier run cannot be
            // mistaken for this run's output.
            FileHandler.Delete(work);
            FileHandler.CreateDir(work);
            Console.WriteLine($"config: server {server}, work folder {work}");

            var archive = Path.Combine(work, "input.7z");
            var zipCode = new SevenZipHelper().ZipSync(Path.GetFullPath(args[0]), archive);
            // The md5 of the uploaded archive is handed to DownloadSync along with the copy to
            // fetch.
            var md5 = FileHandler.GetMd5HashFromFile(archive);
            Console.WriteLine($"zip: code {zipCode}, {FileHandler.GetFileSize(archive)} bytes, md5 {md5}");

            var upload = UploadManager.Instance.UploadSync(server + "/upload", archive, new Dictionary<string, string> { { "from", "example" } });
            Console.WriteLine($"upload: code {upload.ErrorCode} ({upload.ErrorMsg})");

            var downloaded = Path.Combine(work, "download", "input.7z");
            // A server that saves multipart uploads under _uploads, as LauncherServer does, serves
            // the archive just uploaded at this path.
            var download = DownloadManager.Instance.DownloadSync(server + "/_uploads/input.7z", downloaded, md5);
            Console.WriteLine($"download: code {download.ErrorCode} ({download.ErrorMsg})");

            var unzipped = Path.Combine(work, "unzipped");
            var unzipCode = new SevenZipHelper().UnZipSync(downloaded, unzipped);
            var files = new List<string>();
            FileHandler.GetFilesByExtension(ref files, unzipped, "*");
            Console.WriteLine($"unzip: code {unzipCode}, {files.Count} files");
            foreach (var file in files)
            {
                // Relative paths plus md5s let the output be compared by eye with the input
                // folder.
                Console.WriteLine("  " + FileHandler.GetRelativePath(unzipped, file) + " " + FileHandler.GetMd5HashFromFile(file));
            }

            Console.WriteLine($"process: {config.Command} -> {ProcessManager.RunProcessWithOutPut(config.Command, "").Trim()}");
            // The command's output does not affect the exit code; only the four step codes do.
            return zipCode == 0 && upload.ErrorCode == 0 && download.ErrorCode == 0 && unzipCode == 0 ? 0 : 1;
        }
    }
}
