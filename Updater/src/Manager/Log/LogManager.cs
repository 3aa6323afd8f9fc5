/*
 * Defines the JSON shapes for crash, update and urgent log records, and the two classes that send
 * them. UrgentLog posts records over HTTP: Post writes the body synchronously and finishes the
 * response on a callback, while PostSync waits for the body and returns it. LogManager builds the
 * device and user fields shared by the records once and reuses them. UrgentLog reads those fields
 * through the singleton, so urgent logs sent before Initial has run go out without them.
 */
using Lanvato.Core.Utils;
using Newtonsoft.Json;
using System;

namespace Updater.Manager.Log
{
    internal class CrashReportEntity : LogPublicData
    {
        public static readonly string CRASH_BEFORE_LOGIN = "crash_report_before_login";

        public static readonly string CRASH = "crash_report";

        public CrashReportEntity()
        {
        }

        /// <summary>
        /// msg must not be null, or the Replace call throws. Only CR-LF pairs are removed, so
        /// "a\r\nb" becomes "ab" while a lone "\n" stays.
        /// </summary>
        public CrashReportEntity(string msg, long timestamp, LogPublicData data) : base(data)
        {
            reason = msg.Replace("\r\n", "");
            this.timestamp = timestamp;
        }

        public string reason
        {
            get;
            set;
        }


        public long timestamp
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Wraps a payload under a type tag. LogCrashReport puts an already serialized string in data,
    /// so the inner crash object reaches the server as an escaped JSON string.
    /// </summary>
    internal class OperationLogEntity<T>
    {

        public OperationLogEntity()
        {
        }

        public string type
        {
            get;
            set;
        }

        public T data
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Nests the payload under op_data; this is the envelope LogUpdate posts.
    /// </summary>
    internal class OperationData<T>
    {
        public OperationData()
        {
        }

        public T op_data
        {
            get;
            set;
        }
    }

    internal class UpdateLogEntity : LogPublicData
    {
        public UpdateLogEntity()
        {
        }

        public UpdateLogEntity(LogPublicData data) : base(data)
        {
        }

        public string old_app_ver { get; set; }

        public long reach_update_time { get; set; }

        public int update_status { get; set; }

        public long update_time { get; set; }

        public long use_time { get; set; }
    }


    [Serializable]
    public class UrgentLogEntity
    {
        /// <summary>
        /// Holds the whole UrgentLogData serialized as a string, so the posted body is JSON inside
        /// a JSON string field.
        /// </summary>
        public string log
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Adds type (the caller's header), level and message to the shared public fields.
    /// </summary>
    [Serializable]
    public class UrgentLogData: LogPublicData
    {
        public string Type
        {
            get;
            set;
        }
        public string Level
        {
            get;
            set;
        }
        public string Message
        {
            get;
            set;
        }

        public UrgentLogData()
        {
        }

        public UrgentLogData(LogPublicData data) : base(data)
        {
        }
    }

    public class UrgentLog
    {
        /// <summary>
        /// Applied before each urgent send, so parallel posts to one host are not queued behind the
        /// lower default per-host limit.
        /// </summary>
        private const int DefaultConnectionLimit = 1024;

        private static void SetDefaultConnectionLimit()
        {
            // Only ever raises the limit; a larger value set elsewhere is kept.
            if (System.Net.ServicePointManager.DefaultConnectionLimit >= DefaultConnectionLimit)
            {
                return;
            }
            System.Net.ServicePointManager.DefaultConnectionLimit = DefaultConnectionLimit;
        }

        public static void SendUrgentLog(string type, string level, string message)
        {
            SetDefaultConnectionLimit();
            // This is null until LogManager.Initial has run; in that case the record carries only
            // Type, Level and Message.
            LogPublicData launcherLogData = Singleton<LogManager>.Instance.GetLogPublicData();
            UrgentLogData data = null;

            if (launcherLogData == null)
            {
                data = new UrgentLogData();
                data.Type = type;
                data.Level = level;
                data.Message = message;
            }
            else
            {
                data = new UrgentLogData(launcherLogData);
                data.Type = type;
                data.Level = level;
                data.Message = message;

            }


            try
            {
                // Without a loaded config, a default AppConfig supplies the built-in urgent-log
                // URL.
                string path = (UpdateManager.AppConfig ?? new Updater.Config.AppConfig()).UrgentLogUrl;
                UrgentLogEntity entity = new UrgentLogEntity();
                entity.log = JsonConvert.SerializeObject(data);
                Post(path, entity);
            }
            catch (Exception ex)
            {
                Logger.Default.Error(ex, "SendUrgentLog");
            }
        }

        /// <summary>
        /// Completes the asynchronous request and closes the response. The response body is
        /// ignored.
        /// </summary>
        private static void FinishWebRequest(IAsyncResult result)
        {
            try
            {
                // AsyncState is the request object that Post passed as state to BeginGetResponse.
                // Closing the response releases its connection.
                var webRequest = result.AsyncState as System.Net.HttpWebRequest;
                webRequest.EndGetResponse(result).Close();
            }
            catch (Exception ex)
            {
                Logger.Default.Error(ex, "UrgentLog FinishWebRequest Exception");
            }
        }

        /// <summary>
        /// Serializes entity with Json.NET and writes it synchronously as a UTF-8 POST body, then
        /// only starts reading the response, so the method returns before the server answers.
        /// Errors from building or sending the request, including a null or malformed URL, are
        /// logged with the URL and swallowed.
        /// </summary>
        public static void Post<T>(string url, T entity)
        {
            try
            {
                string json = JsonConvert.SerializeObject(entity);
                System.Net.HttpWebRequest request = System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest;
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = 2000;
                // ContentLength must be the UTF-8 byte count, not the character count: a string
                // with one "é" is one byte longer than it has characters.
                byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(json);
                request.ContentLength = byteArray.Length;
                using (System.IO.Stream dataStream = request.GetRequestStream())
                {
                    dataStream.Write(byteArray, 0, byteArray.Length);
                    dataStream.Close();
                }
                request.BeginGetResponse(FinishWebRequest, request);
            }
            catch (Exception ex)
            {
                Logger.Default.Error(ex, "UrgentLog Post Exception, url is " + url);
            }
        }

        /// <summary>
        /// Blocking variant that returns the response body only for status 200, and null otherwise.
        /// Error statuses such as 404 or 500 make GetResponse throw and end in the catch block; the
        /// check below handles other non-200 replies, such as 204.
        /// </summary>
        public static string PostSync<T>(string url, T entity, Action<System.Net.HttpWebResponse> finish = null)
        {
            try
            {
                string json = JsonConvert.SerializeObject(entity);
                System.Net.HttpWebRequest request = System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest;
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = 2000;
                byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(json);
                request.ContentLength = byteArray.Length;
                using (System.IO.Stream dataStream = request.GetRequestStream())
                {
                    dataStream.Write(byteArray, 0, byteArray.Length);
                    dataStream.Close();
                }

                var response = request.GetResponse() as System.Net.HttpWebResponse;
                if (response?.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    Logger.Default.Error($"UrgentLog Post Exception, url is {url}: code:{response?.StatusCode}");
                    response?.Close();
                    return null;
                }

                // The body is decoded as UTF-8 unless a byte-order mark says otherwise.
                using (System.IO.Stream stream = response.GetResponseStream())
                {
                    // 获取响应内容
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Default.Error(ex, "UrgentLog Post Exception, url is " + url);
                return null;
            }
        }

        /// <summary>
        /// Message and stack trace are joined with no separator; a null exception gives a fixed
        /// text instead of throwing.
        /// </summary>
        private static string GetExceptionMessage(Exception exception)
        {
            if (exception == null)
            {
                return "Exception null";
            }
            return exception.Message + exception.StackTrace;
        }

        /// <summary>
        /// Each Error and Fatal overload writes to the local logger first, then sends an urgent log
        /// whose Type is the header.
        /// </summary>
        public static void Error(Exception exception, string header)
        {
            Logger.Default.Error(exception, header);
            string message = GetExceptionMessage(exception);

            SendUrgentLog(header, "Error", message);
        }

        public static void Error(string message, string header)
        {
            Logger.Default.Error(message);
            SendUrgentLog(header, "Error", message);
        }

        public static void Fatal(Exception exception, string header)
        {
            Logger.Default.Fatal(exception, header);

            string message = GetExceptionMessage(exception);
            SendUrgentLog(header, "Fatal", message);
        }


        public static void Fatal(string message, string header)
        {
            Logger.Default.Fatal(message);
            SendUrgentLog(header, "Fatal", message);
        }
    }

    public class LogManager : Singleton<LogManager>
    {
        LogPublicData m_publicData;

        /// <summary>
        /// Runs only once; later calls return at the null check. uid starts as UpdateManager's user
        /// id and urs as the updater name, and GetFirstProductConfig overwrites either one when the
        /// product config folder has a matching file.
        /// </summary>
        public void Initial()
        {
            if (m_publicData != null)
            {
                return;
            }
            string os_type = "windows";
            string mac_address = WindowsSystemHelper.GetMACAddress();
            string device_id = WindowsSystemHelper.GetDiskNum();
            string udid = WindowsSystemHelper.GetUdid(device_id);
            string app_ver = UpdateManager.Instance.GetCurrentVersion().ToString();
            string phone_model = WindowsSystemHelper.GetOSFriendlyName();
            string uid = UpdateManager.Instance.UserId.ToString();
            string urs = UpdateManager.UpdaterName;
            Updater.Helper.LocalDataHelper.GetFirstProductConfig(ref urs, ref uid);
            string extra = FileVersionHelper.GetVersion();
            m_publicData = new LogPublicData(os_type, mac_address, udid, app_ver, device_id, phone_model, urs, uid, extra, UpdateManager.UpdaterName);
        }

        public LogPublicData GetLogPublicData()
        {
            return m_publicData;
        }

        /// <summary>
        /// Reports the crash twice: once as a Fatal urgent log and once as a before-login crash
        /// record sent to LogCrashUrl.
        /// </summary>
        public void LogCrashReport(string msg)
        {
            try
            {
                Initial();
                // With no loaded config the URL is null, and Post logs the resulting exception
                // instead of sending.
                string url = UpdateManager.AppConfig?.LogCrashUrl;
                string type = CrashReportEntity.CRASH_BEFORE_LOGIN;
                var data = new CrashReportEntity(msg, TimeHelper.GetUNIXTimeStamp(), m_publicData);
                var log = new OperationLogEntity<string> { type = type, data = JsonConvert.SerializeObject(data) };
                UrgentLog.Fatal(msg, "LogCrashReport");
                UrgentLog.Post(url, log);
            }
            catch (Exception ex)
            {
                UrgentLog.Fatal(ex, "LogCrashReport");
            }
        }

        public void LogUpdate(string old_app_ver, long reach_update_time, int update_status, long update_time, long use_time)
        {
            try
            {
                Initial();
                // Requires a loaded AppConfig; without one the null access throws and is reported
                // through UrgentLog.Fatal.
                string url = UpdateManager.AppConfig.LogUpdateUrl;
                var data = new UpdateLogEntity(m_publicData)
                {
                    old_app_ver = old_app_ver,
                    reach_update_time = reach_update_time,
                    update_status = update_status,
                    update_time = update_time,
                    use_time = use_time,
                    app_ver = Singleton<UpdateManager>.Instance.GetCurrentVersion().ToString()
                };
                var opData = new OperationData<UpdateLogEntity>
                {
                    op_data = data
                };
                Logger.Default.Error($"LogUpdate {old_app_ver} {reach_update_time} {update_status}");
                UrgentLog.Post(url, opData);
            }
            catch (Exception ex)
            {
                UrgentLog.Fatal(ex, "LogUpdate");
            }
        }
    }
}
