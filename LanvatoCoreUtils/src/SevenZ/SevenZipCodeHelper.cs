using System.Collections.Generic;

namespace Lanvato.Core.Utils.SevenZ
{
    /// <summary>
    /// Maps 7z exit codes and local negative codes to messages.
    /// </summary>
    public class SevenZipCodeHelper
    {
        /*
         * 错误码 来自 https://www.7-zip.org/7z.html
         * Errors:
         * 1 - Warning(Non fatal error(s)). For example, one or more files were locked by some other application, so they were not compressed.
         * 2 - Fatal error
         * 7 - Command line error
         * 8 - Not enough memory for operation
         * 255 - User stopped the process
         */
        private static Dictionary<int, string> dict = new Dictionary<int, string>
        {
            { 0 , "成功"},
            { 1 , $"压缩文件处理失败,请检查磁盘空间或文件格式后重试(1)"},
            { 2 , $"压缩文件处理失败,请检查磁盘空间或文件格式重试(2)"},
            { 7 , $"压缩文件处理失败,请检查磁盘空间或文件格式重试(7)"},
            { 8 , $"压缩文件处理失败,请检查磁盘空间或文件格式重试(8)"},
            { 255 , $"压缩文件处理被终止(255)"},
            { -1 , $"压缩文件处理失败,请检查磁盘空间或文件格式重试(-1)"},
            { -2 , $"压缩文件处理失败,请检查磁盘空间或文件格式重试(-2)"},
            { -3 , $"压缩文件处理失败,文件不存在(-3)"},
            { -4 , $"已取消(-4)"},
            { -5 , $"未找到可执行7z.exe程序(-5)"},
            { -6 , $"解压完成后文件被占用(-6)"},
        };

        /// <summary>
        /// Any unknown code falls back to the -1 message, so this never throws on a missing key.
        /// </summary>
        public static string GetZipCodeMessage(int code)
        {
            if (!dict.ContainsKey(code))
            {
                code = -1;
            }

            return dict[code];
        }
    }
}
