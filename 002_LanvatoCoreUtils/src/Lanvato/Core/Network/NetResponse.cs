namespace Lanvato.Core.Network
{
    using System;
    using System.Net;

    public class NetResponse
    {
        public HttpStatusCode StatusCode { get; set; }

        public string Content { get; set; } = string.Empty;

        /// <summary>
        /// Set when no response came back at all; StatusCode is then 0.
        /// </summary>
        public Exception ErrorException { get; set; }
    }
}
