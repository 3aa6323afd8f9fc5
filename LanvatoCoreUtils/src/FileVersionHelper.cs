using System.Diagnostics;
using System.Reflection;

namespace Lanvato.Core.Utils
{
    public class FileVersionHelper
    {
        /// <summary>
        /// File version of the running program.
        /// </summary>
        public static string GetVersion()
        {
            // GetEntryAssembly returns null when called from unmanaged code, so the executing
            // assembly stands in.
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            return GetVersion(assembly.Location);
        }

        public static string GetVersion(string file)
        {
            return FileVersionInfo.GetVersionInfo(file).FileVersion;
        }
    }
}
