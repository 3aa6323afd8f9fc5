namespace Lanvato.Core.Utils.Http.UpDownLoad
{
    /// <summary>
    /// One file of a batch download.
    /// </summary>
    public class DownloadTask
    {
        public string url;
        public string destination;

        public DownloadTask(string url, string destination)
        {
            this.url = url;
            this.destination = destination;
        }
    }
}
