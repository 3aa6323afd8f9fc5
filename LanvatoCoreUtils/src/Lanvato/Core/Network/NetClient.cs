namespace Lanvato.Core.Network
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;

    public class NetClient
    {
        private readonly string m_baseUrl;

        public NetClient(string baseUrl)
        {
            m_baseUrl = baseUrl;
        }

        /// <summary>
        /// Sends the request and reads the body of any status; errors never throw, they come back
        /// in the response.
        /// </summary>
        public NetResponse Execute(NetRequest request)
        {
            var result = new NetResponse();
            try
            {
                Uri url;
                // A rooted path such as /api/x can parse as an absolute file URI on some
                // platforms. IsFile sends such a path to the base-url join instead of the file
                // system.
                if (!Uri.TryCreate(request.Resource, UriKind.Absolute, out url) || url.IsFile)
                {
                    url = new Uri(m_baseUrl.TrimEnd('/') + "/" + request.Resource.TrimStart('/'));
                }
                var web = (HttpWebRequest)WebRequest.Create(url);
                web.Method = request.Method.ToString();
                if (request.Timeout > 0)
                {
                    web.Timeout = request.Timeout;
                }
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)web.GetResponse();
                }
                catch (WebException e) when (e.Response is HttpWebResponse)
                {
                    // An error status throws WebException with the response attached. Using that
                    // response lets a 404 or 500 return its status and body. Failures with no
                    // response at all go to the outer catch.
                    response = (HttpWebResponse)e.Response;
                }
                using (response)
                using (var stream = response.GetResponseStream())
                {
                    result.StatusCode = response.StatusCode;
                    if (request.ResponseWriter != null)
                    {
                        request.ResponseWriter(stream);
                    }
                    else
                    {
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            result.Content = reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // After any failure here, StatusCode stays 0 and Content stays empty.
                Lanvato.Core.Utils.Logger.Default.Error(e, "NetClient Execute " + request.Resource);
            }
            return result;
        }
    }
}
