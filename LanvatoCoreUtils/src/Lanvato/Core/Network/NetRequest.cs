namespace Lanvato.Core.Network
{
    using System;
    using System.IO;

    public enum Method
    {
        GET,
    }

    public class NetRequest
    {
        /// <summary>
        /// Relative to the client's base url, or an absolute url used as it is.
        /// </summary>
        public string Resource { get; set; }

        public Method Method { get; set; }

        /// <summary>
        /// Milliseconds; 0 keeps the framework's default.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// When set, it reads the response body and Content stays empty.
        /// </summary>
        public Action<Stream> ResponseWriter { get; set; }

        public NetRequest(string resource, Method method)
        {
            Resource = resource;
            Method = method;
        }
    }
}
