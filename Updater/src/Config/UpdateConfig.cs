using Lanvato.Core.Utils;

namespace Update.Config
{
    /// <summary>
    /// Where the patch list, notices and patches are found. The property initialisers are the
    /// online values; an update.conf overrides them.
    /// </summary>
    public class UpdateConfig : Configuration
    {
        /// <summary>
        /// The release channel of this build; a channel other than the main one prefixes the
        /// product's names and folders.
        /// </summary>
        public static readonly string ChannelName = "zenvalor";

        public static string GetChannelPrefix()
        {
            return ChannelName == "zenvalor" ? string.Empty : ChannelName + "_";
        }

        public static string GetAppId()
        {
            return GetChannelPrefix() + "MCLauncherUpdater";
        }

        public static string GetProductId()
        {
            return GetChannelPrefix() + "MCLauncher";
        }

        public static UpdateConfig Create(string configFile)
        {
            return Configuration.Create<UpdateConfig>(configFile);
        }

        public static UpdateConfig CreateOnlinePatchlist()
        {
            return new UpdateConfig();
        }

        public string BaseUrl { get; set; } = "https://update.launcher.example";

        /// <summary>
        /// A JSON object body without its outer braces: "version": {"size", "url", "md5"}, ...
        /// </summary>
        public string TargetPatchList { get; set; } = "/" + ChannelName + "/patchlist.txt";

        /// <summary>
        /// The notice of version a.b.c is NoticePrefix + "a.b.c.txt", in gb2312.
        /// </summary>
        public string NoticePrefix { get; set; } = "https://update.launcher.example/" + ChannelName + "/notice/";

        public string LinkText { get; set; } = "查看更新详情";

        public string UpdateUrl { get; set; } = "https://update.launcher.example/" + ChannelName + "/";

        /// <summary>
        /// Host of the incremental patch files.
        /// </summary>
        public string CdnUrl { get; set; } = "https://cdn.launcher.example";
    }
}
