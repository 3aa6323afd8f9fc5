/*
 * Runs FileUpload jobs on background tasks and keeps each active one in a synchronized list for
 * counting and bulk cancel. The sync call blocks on an event until StartUpload returns, and the
 * async call reports the code through finish. Unlike downloads, there is no MD5 step. The code may
 * be an UpDownCode value or a raw curl code taken from StartUpload.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SeasideResearch.LibCurlNet;

namespace Lanvato.Core.Utils.UpDownLoad
{
    public class UploadManager : Singleton<UploadManager>
    {
        //当前正在执行上传的列表
        private readonly ArrayList _uploadList = ArrayList.Synchronized(new ArrayList());

        public FileUpload UploadSync(string address, string sourceFile, Dictionary<string, string> postData = null,
            System.Action<long, long> progress = null, System.Action<int> finish = null)
        {
            // Assigned by the task before Set and read only after WaitOne, so the event makes the
            // task's result visible here.
            int code = 0;
            var fileUpload = new FileUpload(address, sourceFile, postData, progress);
            _uploadList.Add(fileUpload);

            var resetEvent = new AutoResetEvent(false);
            Task.Factory.StartNew(() =>
            {
                code = fileUpload.StartUpload();
                resetEvent.Set();
            });

            resetEvent.WaitOne();
            resetEvent.Dispose();
            // Removed after the wait, so the upload counts as active for its whole run.
            _uploadList.Remove(fileUpload);
            if (code != UpDownCode.OK && code != UpDownCode.CANCEL)
            {
                Logger.Default.Error("[UploadSync]: 上传失败：address:{0} sourceFile:{1} code:{2}", address, sourceFile, code);
            }

            return fileUpload;
        }

        //异步上传
        public FileUpload UploadAsync(string address, string sourceFile, Dictionary<string, string> postData = null,
            System.Action<long, long> progress = null, System.Action<int> finish = null)
        {
            var fileUpload = new FileUpload(address, sourceFile, postData, progress);
            _uploadList.Add(fileUpload);
            Task.Factory.StartNew(() => 
            {
                int code = fileUpload.StartUpload();
                // Removed before finish runs, so the active count has already dropped inside the
                // callback.
                _uploadList.Remove(fileUpload);
                if (code != UpDownCode.OK && code != UpDownCode.CANCEL)
                {
                    Logger.Default.Error("[UploadAsync]: 上传失败：address:{0} sourceFile:{1} code:{2}", address, sourceFile, code);
                }
                // finish receives every outcome, including CANCEL and raw curl codes.
                finish?.Invoke(code);
            });

            return fileUpload;
        }

        public int GetActiveUploadNumber()
        {
            return _uploadList.Count;
        }

        /// <summary>
        /// 取消上传
        /// </summary>
        public void CancelAllUploads()
        {
            // Held for the whole walk, so an upload that finishes cannot remove itself midway.
            lock (_uploadList.SyncRoot)
            {
                // Calls Cancel on each entry from the end, then clears the list so the count reads
                // zero at once. The tasks' later Remove calls then find nothing.
                for (int i = _uploadList.Count - 1; i >= 0; --i)
                {
                    ((FileUpload)_uploadList[i])?.Cancel();
                }

                _uploadList.Clear();
            }
        }
    }
}
