using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Lanvato.Core.Utils.UpDownLoad;

namespace Lanvato.Core.Utils.Http.UpDownLoad
{
    /// <summary>
    /// State of a batch download, shared by DownloadManager's loop and the downloads' worker
    /// threads; every collection here is a concurrent one. Entries are keyed by url.
    /// </summary>
    public class FileListDownload
    {
        public ConcurrentQueue<DownloadTask> WaitingDownloadQueue = new ConcurrentQueue<DownloadTask>();
        public ConcurrentDictionary<string, FileDownload> FileDownloadDict = new ConcurrentDictionary<string, FileDownload>();
        public ConcurrentQueue<string> FailDownloadFiles = new ConcurrentQueue<string>();
        public ConcurrentDictionary<string, string> Md5Dict = new ConcurrentDictionary<string, string>();

        public long TotalSize;
        public long ByteWritten;
        /// <summary>
        /// KiB per second since the batch started.
        /// </summary>
        public double Speed;
        public bool IsPaused;
        public int MaxDownloadCount = 4;
        /// <summary>
        /// How long the batch waits without a new byte before it gives up on what is left.
        /// </summary>
        public long MaxStopTime = UpDownSettingCode.TIME_OUT_MILLI;

        public int Code;
        public Exception Exception;
        public bool Success;
        public bool Done;

        /// <summary>
        /// True while some started download has neither finished nor failed.
        /// </summary>
        public bool HasLeftDownloads()
        {
            var failed = new HashSet<string>(FailDownloadFiles);
            return FileDownloadDict.Any(x => !x.Value.Done && !failed.Contains(x.Key));
        }

        /// <summary>
        /// Urls of the downloads that did not finish, failed or stalled.
        /// </summary>
        public List<string> GetLeftDownloads()
        {
            return FileDownloadDict.Where(x => !x.Value.Success).Select(x => x.Key).ToList();
        }

        public void SetException(string url)
        {
            FileDownload download;
            FileDownloadDict.TryGetValue(url, out download);
            Exception = new Exception("下载失败: " + url, download?.Exception);
        }
    }
}
