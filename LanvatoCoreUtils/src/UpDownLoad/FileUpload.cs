using System;
using System.Collections.Generic;
using Lanvato.Core.Utils.ProcessMgr;
using SeasideResearch.LibCurlNet;

namespace Lanvato.Core.Utils.UpDownLoad
{
    /// <summary>
    /// 上传文件，每个任务对象生成一个新线程
    /// </summary>
    public class FileUpload: ICancellable
    {
        //线程文件上传进度回调
        public System.Action<long ,long> Progress;

        //线程状态
        public bool Cancelled { get; private set; }

        //错误码 =UpDownCode.OK 就成功 
        public int ErrorCode { get; set; }
        
        //错误
        public Exception Exception { get; private set; }

        //错误码对应文本
        public string ErrorMsg => UpDownCode.GetUpDownCodeMessage(ErrorCode);

        //文件服务器地址
        private string m_address;

        //本地文件名
        private string m_sourceFile;

        //POST 表单数据
        private Dictionary<string, string> m_postData;

        // libcurl's global state is shared by every upload: the first to start inits it, the
        // last to end cleans it up.
        private static readonly object s_curlLock = new object();
        private static int s_curlUsers;


        #region 构造

        /// <summary>
        /// 构造上传任务
        /// </summary>
        private FileUpload(){}

        /// <summary>
        /// 构造上传任务
        /// </summary>
        /// <param name="address">url地址,必须包含http://</param>
        /// <param name="sourceFile">赋值</param>
        /// <param name="progress">赋值</param>
        /// <param name="postData">Post表单数据，可为null</param>
        public FileUpload(string address, string sourceFile, Dictionary<string, string> postData, Action<long, long> progress)
        {
            m_address = address;
            m_sourceFile = sourceFile;
            m_postData = postData;
            //回调
            Progress += progress;
        }

        #endregion

        #region 开始/暂停/取消

        /// <summary>
        /// 开始上传
        /// </summary>
        /// <returns>ErrorCode，非0则上传出错</returns>
        public int StartUpload()
        {
            // Resets the state so an object can be started again after a failure.
            ErrorCode = UpDownCode.OK;
            //必须先判断文件是否存在，否则下面代码会报错导致进程崩溃
            if (!FileHandler.IsFile(m_sourceFile))
            {
                Logger.Default.Error("[FileUpload StartUpload] !IsFile：" + m_sourceFile);
                ErrorCode = UpDownCode.FILE_ERROR;
                return ErrorCode;
            }
            try//需要try catch 否则错误会导致程序崩溃
            {
                //启动上传
                LaunchUpload(m_address);
                // Progress is cleared after a finished upload so callbacks no longer hold the
                // caller's delegate.
                GC.Collect();
                Progress = null;
            }
            catch (Exception ex)
            {
                // Any exception escaping the launch is reported as FILE_ERROR, while exceptions
                // inside the curl call become HTTP_ERROR or CANCEL.
                ErrorCode = UpDownCode.FILE_ERROR;
                Exception = ex;
                Logger.Default.Error(ex, "[FileUpload StartUpload Exception]:" + m_sourceFile);
            }
            return ErrorCode;
        }

        /// <summary>
        /// 取消上传
        /// </summary>
        public void Cancel()
        {
            // Cancel only sets flags; the running curl transfer stops at its next progress
            // callback, which throws CancelException.
            Cancelled = true;
            ErrorCode = UpDownCode.CANCEL;
        }
        #endregion

        #region LibCurlNet
        /// <summary>
        /// 执行CURL上传IO操作
        /// </summary>
        /// <param name="address">文件服务器地址.</param>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        private void LaunchUpload(string address)
        {
            ErrorCode = UpDownCode.OK;
            // Global init and cleanup are counted across uploads, and each is paired in finally.
            lock (s_curlLock)
            {
                if (s_curlUsers++ == 0)
                    Curl.GlobalInit((int)CURLinitFlag.CURL_GLOBAL_ALL);
            }
            var easy = new Easy();
            try
            {
                var form = new MultiPartForm();
                // 添加form中的相关数据
                if (m_postData != null)
                {
                    foreach (var item in m_postData)
                    {
                        // COPY options make libcurl copy the key and value, so the dictionary does
                        // not need to outlive the call.
                        form.AddSection(
                            CURLformoption.CURLFORM_COPYNAME, item.Key,
                            CURLformoption.CURLFORM_COPYCONTENTS, item.Value,
                            CURLformoption.CURLFORM_END);
                    }
                }
                // 添加form上传文件名
                form.AddSection(
                    CURLformoption.CURLFORM_COPYNAME, "file",
                    CURLformoption.CURLFORM_FILE, m_sourceFile,
                    CURLformoption.CURLFORM_CONTENTTYPE, "application/binary",
                    CURLformoption.CURLFORM_END);

                // libcurl回调，打印文件上传时候的debug信息
                var DebugF = new Easy.DebugFunction(OnDebug);
                easy.SetOpt(CURLoption.CURLOPT_DEBUGFUNCTION, DebugF);
                easy.SetOpt(CURLoption.CURLOPT_VERBOSE, true);
                easy.SetOpt(CURLoption.CURLOPT_URL, address);
                // An HTTP error status fails the transfer instead of counting as CURLE_OK.
                easy.SetOpt(CURLoption.CURLOPT_FAILONERROR, true);

                //表单
                easy.SetOpt(CURLoption.CURLOPT_HTTPPOST, form);

                // 进度回调
                var ProgressF = new Easy.ProgressFunction(OnProgress);
                // The delegate must stay alive while Perform runs, because native code calls back
                // through it.
                easy.SetOpt(CURLoption.CURLOPT_PROGRESSFUNCTION, ProgressF);
                // libcurl calls the progress function only once NOPROGRESS is cleared.
                easy.SetOpt(CURLoption.CURLOPT_NOPROGRESS, false);

                // 上传
                var code = easy.Perform();
                if (code != CURLcode.CURLE_OK)
                {
                    Logger.Default.Error(
                        $"[FileUpload LaunchUpload] Curl easy.Perform() code:{code} address:{m_address} sourceFile:{m_sourceFile}");
                }

                // The raw CURLcode is stored, so a curl failure's value is positive and is shown
                // by the generic message.
                ErrorCode = (int)code;
                Logger.Default.Info($"[FileUpload LaunchUpload] Curl easy.Perform() ErrorCode:{code}");
            }
            catch (CancelException ex)
            {
                ErrorCode = UpDownCode.CANCEL;
                Exception = ex;
                Logger.Default.Info("[FileUpload canceled]");
            }
            catch (Exception ex)
            {
                ErrorCode = UpDownCode.HTTP_ERROR;
                Exception = ex;
                Logger.Default.Error(ex, "[FileUpload LaunchUpload] Exception  address:" + m_address + " sourceFile:" + m_sourceFile);
            }
            finally
            {
                // Always runs, so the handle and the global state are released on both success and
                // error.
                easy.Cleanup();
                lock (s_curlLock)
                {
                    if (--s_curlUsers == 0)
                        Curl.GlobalCleanup();
                }
            }
        }

        /// <summary>
        /// 上传文件使用functor
        /// </summary>
        /// <param name="infoType">CURL 文件上传操作类型.</param>
        /// <param name="msg">消息.</param>
        /// <param name="extraData">Debug functor, no needed extra data.</param>
        public void OnDebug(CURLINFOTYPE infoType, string msg, object extraData)
        {
            // Only incoming data is logged, at error level; the other verbose output is dropped.
            if (infoType == CURLINFOTYPE.CURLINFO_DATA_IN)
            {
                Logger.Default.Error($"upload url:{m_address},sourceFile:{m_sourceFile}, level:{infoType} msg:{msg} data:{extraData}");
            }
        }

        /// <summary>
        /// Passes upload progress to the progress callback.
        /// </summary>
        /// <param name="extraData">No needed extra data.</param>
        /// <param name="dlTotal">Total download bytes.</param>
        /// <param name="dlNow">Downloaded bytes.</param>
        /// <param name="ulTotal">Total upload bytes.</param>
        /// <param name="ulNow">Uploaded bytes.</param>
        public int OnProgress(object extraData, double dlTotal, double dlNow, double ulTotal, double ulNow)
        {
            // Progress reports upload bytes sent then total; returning 0 tells libcurl to
            // continue, while nonzero would abort.
            if (Cancelled)
            {
                throw new CancelException();
            }
            Progress?.Invoke((long)ulNow, (long)ulTotal);
            return 0;
        }

        #endregion
    }
}
