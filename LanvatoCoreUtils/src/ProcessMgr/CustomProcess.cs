/*
 * A Process subclass carrying an identifier string and a ProcessType tag; SetArguments fills the
 * StartInfo file name and arguments so a process built elsewhere can receive its command just
 * before Start.
 */
using System;
using System.Diagnostics;

namespace Lanvato.Core.Utils.ProcessMgr
{
    /// <summary>
    /// 自定义进程
    /// </summary>
    public class CustomProcess : Process
    {
        public string Guid { get; set; }

        public ProcessType Type { get; set; }

        /// <summary>   
        /// 设置参数   
        /// </summary>   
        /// <param name="fileName">文件名称</param>
        /// <param name="arguments">参数</param>      
        public void SetArguments(string fileName, string arguments)
        {
            StartInfo.FileName = fileName;
            StartInfo.Arguments = arguments;
        }
    }
}
