using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Lanvato.Core.Utils
{
    /// <summary>
    /// Facts about this machine. Every getter falls back to what .NET itself reports, so none
    /// throws where a Windows API or registry key is missing.
    /// </summary>
    public class WindowsSystemHelper
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int nFileSystemNameSize);

        public static void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        public static string GetSysInfo()
        {
            return string.Format("OS:{0} 64bit:{1} CPU:{2} CLR:{3}", GetOSFriendlyName(), Environment.Is64BitOperatingSystem,
                Environment.ProcessorCount, GetNetVersion());
        }

        public static string GetOSVersion()
        {
            return Environment.OSVersion.Version.ToString();
        }

        /// <summary>
        /// Windows' product name, such as "Windows 10 Pro", else the platform's version string.
        /// </summary>
        public static string GetOSFriendlyName()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    var name = key?.GetValue("ProductName") as string;
                    if (!string.IsNullOrEmpty(name))
                    {
                        return name;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "GetOSFriendlyName");
            }
            return Environment.OSVersion.VersionString;
        }

        public static string GetOSLanguage()
        {
            return CultureInfo.InstalledUICulture.Name;
        }

        public static string GetNetVersion()
        {
            return Environment.Version.ToString();
        }

        /// <summary>
        /// The first working non-loopback adapter's address as hex, or empty when there is none.
        /// </summary>
        public static string GetMACAddress()
        {
            try
            {
                var adapter = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback && x.GetPhysicalAddress().GetAddressBytes().Length > 0)
                    .OrderByDescending(x => x.OperationalStatus == OperationalStatus.Up)
                    .FirstOrDefault();
                return adapter?.GetPhysicalAddress().ToString() ?? string.Empty;
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "GetMACAddress");
                return string.Empty;
            }
        }

        /// <summary>
        /// Serial number of the system volume; where the volume API is missing, the machine id or
        /// the machine name.
        /// </summary>
        public static string GetDiskNum()
        {
            try
            {
                var root = Path.GetPathRoot(Environment.SystemDirectory);
                uint serial, maxLength, flags;
                if (GetVolumeInformation(root, null, 0, out serial, out maxLength, out flags, null, 0))
                {
                    return serial.ToString("X8");
                }
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                if (File.Exists("/etc/machine-id"))
                {
                    return File.ReadAllText("/etc/machine-id").Trim();
                }
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "GetDiskNum");
            }
            return Environment.MachineName;
        }

        /// <summary>
        /// A stable id of this machine: the MD5 of the device id and the adapter address.
        /// </summary>
        public static string GetUdid(string deviceId)
        {
            return HashHelper.Compute(deviceId + GetMACAddress());
        }
    }
}
