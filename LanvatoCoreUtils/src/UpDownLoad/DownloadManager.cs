/*
 * Runs file downloads on background tasks and keeps each running FileDownload in a synchronized
 * list, so the manager can count them and cancel them all at once. Each single download calls
 * StartDownload on its own task, then reads ErrorCode. If the code is OK and an md5 was given, the
 * file is checked and a mismatch becomes MD5_ERROR. A list download uses one scheduler task that
 * starts single downloads while the manager-wide active count is below the list's limit. It then
 * polls until the files finish or stall, and reports one code for the whole list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lanvato.Core.Utils.Http.UpDownLoad;

namespace Lanvato.Core.Utils.UpDownLoad
{
    public class DownloadManager : Singleton<DownloadManager>
    {
        //当前正在执行下载的列表
        private readonly ArrayList _downloadList = ArrayList.Synchronized(new ArrayList());

        /// <summary>
        /// Blocks the caller until the background task has finished StartDownload. The result is
        /// read from the returned object's ErrorCode, since no code is returned directly.
        /// </summary>
        public FileDownload DownloadSync(string source, string destination, string md5 = null,
            System.Action<long, long> progress = null, long size = 0L, int chunkSize = 1024 * 16)
        {
            // Written by the task before it calls Set and read here only after WaitOne returns, so
            // the event orders the write before the read.
            int code = 0;
            var fileDown = new FileDownload(source, destination, progress, size, chunkSize, null);
            _downloadList.Add(fileDown);

            // Starts unsignaled, so WaitOne below blocks until the task signals that the download
            // has ended.
            var resetEvent = new AutoResetEvent(false);
            Task.Factory.StartNew(() =>
            {
                fileDown.StartDownload();
                code = fileDown.ErrorCode;
                resetEvent.Set();
            });

            resetEvent.WaitOne();
            resetEvent.Dispose();
            // Removed only after the wait, so GetActiveDownloadNumber counts this download for
            // exactly as long as it runs.
            _downloadList.Remove(fileDown);
            // The hash is checked only after a successful download with a non-empty md5, so a
            // download with no md5 (null or empty) skips verification. A mismatch overwrites
            // ErrorCode, and the caller sees MD5_ERROR instead of OK.
            if (code == UpDownCode.OK && !string.IsNullOrEmpty(md5) && !FileHandler.CheckFileMd5(destination, md5))
            {
                fileDown.ErrorCode = UpDownCode.MD5_ERROR;
                code = fileDown.ErrorCode;
            }

            // A cancel is an expected outcome, so only codes other than OK and CANCEL are logged
            // as failures.
            if (code != UpDownCode.OK && code != UpDownCode.CANCEL)
            {
                Logger.Default.Error("[DownloadSync]: 下载失败：source:{0} destination:{1} code:{2}", source, destination, code);
            }

            return fileDown;
        }

        public FileDownload DownloadAsync(string source, string destination, string md5, System.Action<int> finish,
            System.Action<long, long> progress = null, long size = 0L, int chunkSize = 1024 * 16)
        {
            // Forwards to the main async overload, moving md5 into its later optional slot.
            return DownloadAsync(source, destination, finish, progress, md5, size, chunkSize);
        }

        /// <summary>
        /// Returns at once, while the work runs on a task. The caller learns the result through
        /// finish, or by polling Done and Success on the returned object.
        /// </summary>
        public FileDownload DownloadAsync(string source, string destination, System.Action<int> finish,
            System.Action<long, long> progress = null, string md5 = null, long size = 0L, int chunkSize = 1024 * 16)
        {
            var fileDown = new FileDownload(source, destination, progress, size, chunkSize, finish);
            _downloadList.Add(fileDown);
            Task.Factory.StartNew(() =>
            {
                fileDown.StartDownload();
                int code = fileDown.ErrorCode;
                // Removed before the MD5 check and the callback, so the active count has already
                // dropped when finish runs.
                _downloadList.Remove(fileDown);
                if (code == UpDownCode.OK && !string.IsNullOrEmpty(md5) && !FileHandler.CheckFileMd5(destination, md5))
                {
                    fileDown.ErrorCode = UpDownCode.MD5_ERROR;
                    code = fileDown.ErrorCode;
                }

                if (code != UpDownCode.OK && code != UpDownCode.CANCEL)
                {
                    Logger.Default.Error("[DownloadAsync]: 下载失败：source:{0} destination:{1} code:{2}", source, destination, code);
                }

                // Success is set before finish runs, but Done only afterwards, so a poller seeing
                // Done knows the callback has finished, whatever the code.
                fileDown.Success = code == UpDownCode.OK;
                fileDown.Finish?.Invoke(code);
                // Drops the callback reference after its single call.
                fileDown.Finish = null;
                fileDown.Done = true;
            });

            return fileDown;
        }

        /// <summary>
        /// Downloads every task in the list as one job. Any file still unfinished at the end makes
        /// the whole job report OTHER_ERROR.
        /// </summary>
        public FileListDownload DownloadAsync(List<DownloadTask> tasks, long totalSize, System.Action<int> finish, System.Action<long, long> progress = null)
        {
            var download = new FileListDownload { TotalSize = totalSize };
            foreach (var task in tasks)
            {
                // All tasks are queued before the scheduler task starts, so an empty list skips
                // both loops and ends with Code OK.
                download.WaitingDownloadQueue.Enqueue(task);
            }

            Task.Factory.StartNew(() =>
            {
                var startTime = TimeHelper.GetUNIXMilliseconds();
                while (download.WaitingDownloadQueue.Count > 0)
                {
                    // Polls every 200 ms while paused or at the limit. The limit is compared with
                    // the manager-wide list, so downloads started by other callers also hold this
                    // job back.
                    if (download.IsPaused || _downloadList.Count >= download.MaxDownloadCount)
                    {
                        WindowsSystemHelper.Sleep(200);
                        continue;
                    }

                    DownloadTask nextTask = null;
                    download.WaitingDownloadQueue.TryDequeue(out nextTask);
                    if (nextTask == null)
                    {
                        // An empty dequeue ends the scheduling loop, and the job moves on to
                        // waiting for the downloads already started.
                        break;
                    }

                    // The returned FileDownload is stored by url. Its finish callback records
                    // failures in FailDownloadFiles and SetException, and on success stores
                    // HashHelper.ComputeFile of the destination in Md5Dict.
                    download.FileDownloadDict[nextTask.url] = DownloadAsync(nextTask.url, nextTask.destination, delegate (int code)
                    {
                        if (code != UpDownCode.OK)
                        {
                            Logger.Default.Error($"Download {nextTask.url} failed!!! reason: {UpDownCode.GetUpDownCodeMessage(code)}");
                            download.FailDownloadFiles.Enqueue(nextTask.url);
                            download.SetException(nextTask.url);
                        }
                        else
                        {
                            download.Md5Dict[nextTask.url] = HashHelper.ComputeFile(nextTask.destination);
                        }
                    }, delegate (long bytes, long newBytes)
                    {
                        download.ByteWritten += newBytes;
                        // ByteWritten sums newBytes across every file. Dividing bytes per
                        // millisecond by 1.024 gives KiB per second; for example, 2,048,000 bytes
                        // in 1000 ms gives 2000. Math.Max keeps the divisor at least 1 in the
                        // first millisecond.
                        download.Speed = download.ByteWritten / 1.024 / Math.Max(1L, (TimeHelper.GetUNIXMilliseconds() - startTime));

                        // The caller's progress gets the running total for the whole list, not the
                        // bytes of one file.
                        progress?.Invoke(download.ByteWritten, newBytes);
                    });
                    download.FileDownloadDict[nextTask.url].TotalProgressMode = false;
                }

                // Stall watchdog: the timer restarts each time ByteWritten grows. The loop gives
                // up once no new bytes arrive for more than MaxStopTime ms, even if downloads
                // remain.
                var time = TimeHelper.GetUNIXMilliseconds();
                var lastBytes = download.ByteWritten;
                while (download.HasLeftDownloads())
                {
                    WindowsSystemHelper.Sleep(200);
                    var now = TimeHelper.GetUNIXMilliseconds();
                    if (download.ByteWritten > lastBytes)
                    {
                        time = now;
                        lastBytes = download.ByteWritten;
                    }
                    else
                    {
                        if (now - time > download.MaxStopTime)
                        {
                            break;
                        }
                    }
                }

                var left = download.GetLeftDownloads();
                // Any leftover download makes the code OTHER_ERROR. The generic exception is set
                // only when no per-file failure has already set one through SetException.
                download.Code = left.Count == 0 ? UpDownCode.OK : UpDownCode.OTHER_ERROR;
                if (left.Count > 0 && download.Exception == null)
                {
                    Logger.Default.Error(string.Join(Environment.NewLine, left));
                    if (download.Exception == null)
                    {
                        download.Exception = new Exception("部分文件下载失败，请关闭游戏引擎，检查网络连接后重试");
                    }
                }

                // Success is set before finish and Done after it, the same order as a single
                // download.
                download.Success = download.Code == UpDownCode.OK;
                finish?.Invoke(download.Code);
                download.Done = true;
            });
            return download;
        }

        public int GetActiveDownloadNumber()
        {
            // Counts only single downloads currently running. A list download adds to this through
            // the per-file downloads it starts, not as one entry.
            return _downloadList.Count;
        }

        /// <summary>
        /// 取消下载
        /// </summary>
        public void CancelAllDownlods()
        {
            // Held for the whole walk, so a finishing download cannot remove itself midway.
            lock (_downloadList.SyncRoot)
            {
                // Walks from the end and calls Cancel on each entry, then clears the list so the
                // count drops to zero at once. The cancelled tasks' own Remove calls later find
                // nothing to remove. Tasks still waiting in a list download's queue are not in
                // this list.
                for (int i = _downloadList.Count - 1; i >= 0; --i)
                {
                    ((FileDownload)_downloadList[i])?.Cancel();
                }

                _downloadList.Clear();
            }
        }
    }
}
