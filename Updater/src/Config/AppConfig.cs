/*
 * Settings read from a file through the Configuration base, holding the endpoints for update,
 * crash and urgent logs and for the common-setting server, each with a built-in default.
 */
using Lanvato.Core.Utils;

namespace Updater.Config
{
    public class AppConfig : Configuration
    {
		public static AppConfig Create(string configFile)
		{
			return Configuration.Create<AppConfig>(configFile);
		}
		public string LogUpdateUrl
		{
			get;
			set;
		} = "https://log.launcher.example/salog/update";
		public string LogCrashUrl
		{
			get;
			set;
		} = "https://log.launcher.example/salog";
		public string UrgentLogUrl
		{
			get;
			set;
		} = "https://log.launcher.example/urgent-log";
		public string CommonSettingServer
		{
			get;
			set;
		} = "https://log.launcher.example";
		public bool TestDump
		{
			get;
			set;
		}
    }
}
