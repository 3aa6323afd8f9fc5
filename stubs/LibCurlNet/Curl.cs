// Stand-in for the SeasideResearch.LibCurlNet binding of libcurl: only the members that
// FileUpload calls, sending the multipart POST with the framework's HttpWebRequest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SeasideResearch.LibCurlNet
{
    public enum CURLinitFlag { CURL_GLOBAL_ALL = 3 }

    public enum CURLcode
    {
        CURLE_OK = 0,
        CURLE_URL_MALFORMAT = 3,
        CURLE_COULDNT_RESOLVE_HOST = 6,
        CURLE_COULDNT_CONNECT = 7,
        CURLE_HTTP_RETURNED_ERROR = 22,
        CURLE_READ_ERROR = 26,
        CURLE_OPERATION_TIMEDOUT = 28,
        CURLE_ABORTED_BY_CALLBACK = 42,
        CURLE_SEND_ERROR = 55,
        CURLE_RECV_ERROR = 56,
    }

    public enum CURLoption { CURLOPT_URL, CURLOPT_VERBOSE, CURLOPT_HTTPPOST, CURLOPT_DEBUGFUNCTION, CURLOPT_PROGRESSFUNCTION, CURLOPT_NOPROGRESS, CURLOPT_FAILONERROR }

    public enum CURLformoption { CURLFORM_COPYNAME, CURLFORM_COPYCONTENTS, CURLFORM_FILE, CURLFORM_CONTENTTYPE, CURLFORM_END }

    public enum CURLINFOTYPE { CURLINFO_TEXT, CURLINFO_HEADER_IN, CURLINFO_HEADER_OUT, CURLINFO_DATA_IN, CURLINFO_DATA_OUT }

    public class Curl
    {
        /// <summary>
        /// Does nothing and always gives CURLE_OK, unlike curl_global_init, which sets up libcurl's
        /// global state and can fail.
        /// </summary>
        public static CURLcode GlobalInit(int flags) { return CURLcode.CURLE_OK; }

        /// <summary>
        /// Empty here, whereas curl_global_cleanup releases what global init set up.
        /// </summary>
        public static void GlobalCleanup() { }
    }

    public class MultiPartForm
    {
        internal class Section
        {
            public string Name, Contents, File, ContentType;
        }

        internal readonly List<Section> Sections = new List<Section>();

        /// <summary>Takes option/value pairs ending with CURLFORM_END.</summary>
        public int AddSection(params object[] options)
        {
            var section = new Section();
            for (int i = 0; i + 1 < options.Length; i += 2)
            {
                var value = options[i + 1] as string;
                switch ((CURLformoption)options[i])
                {
                    case CURLformoption.CURLFORM_COPYNAME: section.Name = value; break;
                    case CURLformoption.CURLFORM_COPYCONTENTS: section.Contents = value; break;
                    case CURLformoption.CURLFORM_FILE: section.File = value; break;
                    case CURLformoption.CURLFORM_CONTENTTYPE: section.ContentType = value; break;
                }
            }
            Sections.Add(section);
            // Always returns 0 and skips options it does not know, where curl_formadd returns an
            // error code for an unknown option or bad input.
            return 0;
        }
    }

    public class Easy
    {
        public delegate void DebugFunction(CURLINFOTYPE infoType, string msg, object extraData);

        public delegate int ProgressFunction(object extraData, double dlTotal, double dlNow, double ulTotal, double ulNow);

        private readonly Dictionary<CURLoption, object> m_options = new Dictionary<CURLoption, object>();

        public CURLcode SetOpt(CURLoption option, object value)
        {
            m_options[option] = value;
            return CURLcode.CURLE_OK;
        }

        public void Cleanup()
        {
            m_options.Clear();
        }

        private T Get<T>(CURLoption option) where T : class
        {
            object value;
            return m_options.TryGetValue(option, out value) ? value as T : null;
        }

        private bool IsSet(CURLoption option, bool unset)
        {
            object value;
            return m_options.TryGetValue(option, out value) ? true.Equals(value) : unset;
        }

        private void Debug(CURLINFOTYPE type, string msg)
        {
            if (IsSet(CURLoption.CURLOPT_VERBOSE, false))
            {
                Get<DebugFunction>(CURLoption.CURLOPT_DEBUGFUNCTION)?.Invoke(type, msg, null);
            }
        }

        /// <summary>
        /// Posts the form. As in libcurl, an HTTP error status is CURLE_OK unless FAILONERROR is set,
        /// and the progress function is called only once NOPROGRESS is set to false.
        /// </summary>
        public CURLcode Perform()
        {
            Uri url;
            if (!Uri.TryCreate(Get<string>(CURLoption.CURLOPT_URL), UriKind.Absolute, out url))
            {
                return CURLcode.CURLE_URL_MALFORMAT;
            }
            var form = Get<MultiPartForm>(CURLoption.CURLOPT_HTTPPOST) ?? new MultiPartForm();
            var progress = IsSet(CURLoption.CURLOPT_NOPROGRESS, true) ? null : Get<ProgressFunction>(CURLoption.CURLOPT_PROGRESSFUNCTION);
            var boundary = "------------------------" + Guid.NewGuid().ToString("N");
            var parts = new List<byte[]>();
            var files = new List<string>();
            long total = 0;
            foreach (var section in form.Sections)
            {
                var head = new StringBuilder("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + section.Name + "\"");
                if (section.File != null)
                {
                    if (!File.Exists(section.File))
                    {
                        return CURLcode.CURLE_READ_ERROR;
                    }
                    head.Append("; filename=\"" + Path.GetFileName(section.File) + "\"\r\nContent-Type: " + (section.ContentType ?? "application/octet-stream"));
                    total += new FileInfo(section.File).Length;
                }
                head.Append("\r\n\r\n");
                if (section.File == null)
                {
                    head.Append(section.Contents);
                }
                var bytes = Encoding.UTF8.GetBytes(head.ToString());
                parts.Add(bytes);
                files.Add(section.File);
                total += bytes.Length + 2;
            }
            var tail = Encoding.ASCII.GetBytes("--" + boundary + "--\r\n");
            total += tail.Length;

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.ContentLength = total;
            request.AllowWriteStreamBuffering = false;
            // One summary line is passed as HEADER_OUT, not the request headers libcurl itself
            // would hand to the debug function.
            Debug(CURLINFOTYPE.CURLINFO_HEADER_OUT, "POST " + url.PathAndQuery + " Content-Length: " + total);
            try
            {
                long sent = 0;
                var body = request.GetRequestStream();
                try
                {
                    Action<byte[], int> write = (buffer, count) =>
                    {
                        body.Write(buffer, 0, count);
                        sent += count;
                        // Download counts stay 0 and the callback runs only after writes, whereas
                        // libcurl also reports download progress and calls it periodically even
                        // while idle.
                        if (progress != null && progress(null, 0, 0, total, sent) != 0)
                        {
                            throw new OperationCanceledException();
                        }
                    };
                    var crlf = new byte[] { 13, 10 };
                    for (int i = 0; i < parts.Count; i++)
                    {
                        write(parts[i], parts[i].Length);
                        if (files[i] != null)
                        {
                            using (var file = File.OpenRead(files[i]))
                            {
                                var buffer = new byte[16 * 1024];
                                int read;
                                while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    write(buffer, read);
                                }
                            }
                        }
                        write(crlf, 2);
                    }
                    write(tail, tail.Length);
                    body.Close();
                }
                catch
                {
                    // A callback's exception leaves the body short; abort so closing cannot hide it.
                    request.Abort();
                    throw;
                }
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException e) when (e.Response is HttpWebResponse)
                {
                    response = (HttpWebResponse)e.Response;
                }
                var status = (int)response.StatusCode;
                using (response)
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    Debug(CURLINFOTYPE.CURLINFO_HEADER_IN, "HTTP " + status);
                    // The body reaches only the debug function here; libcurl also passes it to the
                    // write callback, which by default prints it to stdout.
                    Debug(CURLINFOTYPE.CURLINFO_DATA_IN, reader.ReadToEnd());
                }
                return status >= 400 && IsSet(CURLoption.CURLOPT_FAILONERROR, false)
                    ? CURLcode.CURLE_HTTP_RETURNED_ERROR : CURLcode.CURLE_OK;
            }
            catch (OperationCanceledException)
            {
                request.Abort();
                return CURLcode.CURLE_ABORTED_BY_CALLBACK;
            }
            catch (WebException e)
            {
                Debug(CURLINFOTYPE.CURLINFO_TEXT, e.Message);
                switch (e.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure: return CURLcode.CURLE_COULDNT_RESOLVE_HOST;
                    case WebExceptionStatus.ConnectFailure: return CURLcode.CURLE_COULDNT_CONNECT;
                    case WebExceptionStatus.Timeout: return CURLcode.CURLE_OPERATION_TIMEDOUT;
                    case WebExceptionStatus.SendFailure: return CURLcode.CURLE_SEND_ERROR;
                    default: return CURLcode.CURLE_RECV_ERROR;
                }
            }
            catch (IOException e) when (e.InnerException is SocketException)
            {
                return CURLcode.CURLE_SEND_ERROR;
            }
        }
    }
}
