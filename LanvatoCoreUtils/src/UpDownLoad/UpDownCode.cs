/*
 * Integer result codes shared by uploads and downloads, each with a Chinese message for the user.
 * OK is 0, the known errors are negative, and CANCEL is -100.
 */
namespace Lanvato.Core.Utils.UpDownLoad
{
    /// <summary>
    /// 上传下载返回值类
    /// </summary>
    public class UpDownCode
    {
        public const int OK = 0;                    //成功
        public const int HTTP_ERROR = -1;           //http错误
        public const int OTHER_ERROR = -2;          //其他错误
        public const int DOWNLOAD_UNDONE = -3;      //文件下载未完成
        public const int DISK_ERROR = -4;           //写入磁盘错误
        public const int FILE_ERROR = -5;           //文件错误
        public const int MD5_ERROR = -6;            //md5错误
        public const int CONTENT_LENGTH_ERROR = -7; //获取文件头错误

        //取消
        public const int CANCEL = -100;

        public static string GetUpDownCodeMessage(int code)
        {
            // Any code with no case, such as a positive curl code that FileUpload stores straight
            // from easy.Perform, falls through to the generic curl message. For example, 22 yields
            // the curl text ending in "Code:22".
            switch (code)
            {
                case OK:
                {
                    return "成功";
                }
                case HTTP_ERROR:
                {
                    return $"网络异常，请检查网络重试，Code:{code}";
                }
                case OTHER_ERROR:
                {
                    return $"未知异常，请检查网络重试，Code:{code}";
                }
                case CANCEL:
                {
                    return "已取消。";
                }
                case DOWNLOAD_UNDONE:
                {
                    return $"文件下载未完成，请重试，Code:{code}";
                }
                case DISK_ERROR:
                {
                    // This message is the only error text that does not append the code.
                    return "磁盘空间不足，请清理磁盘空间后重试";
                }
                case FILE_ERROR:
                {
                    return $"文件错误，文件不存在或被占用，Code:{code}";
                }
                case MD5_ERROR:
                {
                    return $"文件MD5验证错误，请重试下载，Code:{code}";
                }
                case CONTENT_LENGTH_ERROR:
                {
                    return $"获取文件头长度失败，请重试，Code:{code}";
                }
            }
            return $"CURL上传错误，请检查网络信息重试，Code:{code}";
        }
    }

    /// <summary>
    /// 上传下载专用编码
    /// </summary>
    public class UpDownSettingCode
    {
        public const int TIME_OUT_MILLI = 60000;        //网络等待一分钟
        public const int REQUEST_TIME_OUT = 10000;        //网络等待十秒
    }
}
