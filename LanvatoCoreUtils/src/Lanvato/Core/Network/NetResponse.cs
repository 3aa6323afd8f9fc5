namespace Lanvato.Core.Network
{
    using System.Net;

    public class NetResponse
    {
        /// <summary>
        /// 0 when no response came back at all.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        public string Content { get; set; } = string.Empty;
    }
}
