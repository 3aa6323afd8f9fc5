using System;
using System.Diagnostics;

namespace Lanvato.Core.Utils
{
    public class Url
    {
        /// <summary>
        /// Opens the address in the default browser.
        /// </summary>
        public static void Open(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "Url Open " + url);
            }
        }
    }
}
