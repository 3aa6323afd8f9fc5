// Stand-in for the update, CDN, log, gateway and common-setting servers, on 127.0.0.1.
// GET serves the files under the root folder; every POST body is recorded under
// root/_posts/<path>/<n>.body; /pc-common-setting answers from root/settings.json (key -> value);
// the files of a multipart POST are saved under root/_uploads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace LauncherServer
{
    public class LauncherServer
    {
        public string Root { get; }
        public int Port { get; }
        public string Url => "http://127.0.0.1:" + Port;

        private readonly HttpListener m_listener = new HttpListener();
        private int m_posts;

        public LauncherServer(string root, int port = 0)
        {
            Root = Path.GetFullPath(root);
            Port = port > 0 ? port : FreePort();
            m_listener.Prefixes.Add(Url + "/");
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: LauncherServer.exe <root folder> <port>");
                return 2;
            }
            var server = new LauncherServer(args[0], int.Parse(args[1]));
            server.Start();
            Console.WriteLine("serving " + server.Root + " at " + server.Url);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            Directory.CreateDirectory(Root);
            m_listener.Start();
            new Thread(() =>
            {
                while (m_listener.IsListening)
                {
                    try
                    {
                        var context = m_listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_listener.Stop();
        }

        /// <summary>The bodies posted to a path, oldest first.</summary>
        public List<string> Posts(string path)
        {
            var dir = PostDir(path);
            var files = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.body") : new string[0];
            Array.Sort(files, StringComparer.Ordinal);
            return new List<string>(Array.ConvertAll(files, File.ReadAllText));
        }

        private string PostDir(string path)
        {
            return Path.Combine(Root, "_posts", path.Trim('/').Replace('/', '_'));
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
                if (request.HttpMethod == "GET")
                {
                    var file = Path.GetFullPath(Path.Combine(Root, path.TrimStart('/')));
                    if (!file.StartsWith(Root) || !File.Exists(file))
                    {
                        Reply(response, 404, "not found");
                        return;
                    }
                    var data = File.ReadAllBytes(file);
                    response.ContentLength64 = data.Length;
                    response.OutputStream.Write(data, 0, data.Length);
                    response.Close();
                    return;
                }
                byte[] body;
                using (var memory = new MemoryStream())
                {
                    request.InputStream.CopyTo(memory);
                    body = memory.ToArray();
                }
                var dir = PostDir(path);
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(Path.Combine(dir, Interlocked.Increment(ref m_posts).ToString("D6") + ".body"), body);

                if (path == "/pc-common-setting")
                {
                    Reply(response, 200, CommonSetting(Encoding.UTF8.GetString(body)));
                }
                else if ((request.ContentType ?? "").StartsWith("multipart/form-data"))
                {
                    var saved = SaveUploads(body, request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9));
                    Reply(response, 200, JsonConvert.SerializeObject(new { code = 0, files = saved }));
                }
                else
                {
                    Reply(response, 200, "{\"code\":0,\"message\":\"ok\"}");
                }
            }
            catch (Exception e)
            {
                Reply(response, 500, e.Message);
            }
        }

        private string CommonSetting(string body)
        {
            var key = JsonConvert.DeserializeObject<Dictionary<string, string>>(body)["key"];
            var file = Path.Combine(Root, "settings.json");
            var settings = File.Exists(file)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file))
                : new Dictionary<string, string>();
            string value;
            if (!settings.TryGetValue(key, out value))
            {
                return JsonConvert.SerializeObject(new { code = 404, message = "no setting " + key, entity = (object)null });
            }
            return JsonConvert.SerializeObject(new { code = 0, message = "ok", entity = new { entity_id = key, value } });
        }

        /// <summary>Saves each part that has a filename; returns the names saved.</summary>
        private List<string> SaveUploads(byte[] body, string boundary)
        {
            var saved = new List<string>();
            var latin = Encoding.GetEncoding(28591);
            var text = latin.GetString(body);
            var marker = "--" + boundary.Trim('"');
            foreach (var part in text.Split(new[] { marker }, StringSplitOptions.None))
            {
                var headerEnd = part.IndexOf("\r\n\r\n");
                var nameAt = headerEnd < 0 ? -1 : part.IndexOf("filename=\"");
                if (nameAt < 0 || nameAt > headerEnd)
                {
                    continue;
                }
                var name = Path.GetFileName(part.Substring(nameAt + 10, part.IndexOf('"', nameAt + 10) - nameAt - 10));
                var content = part.Substring(headerEnd + 4, part.Length - headerEnd - 6);
                var dir = Path.Combine(Root, "_uploads");
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(Path.Combine(dir, name), latin.GetBytes(content));
                saved.Add(name);
            }
            return saved;
        }

        private static void Reply(HttpListenerResponse response, int status, string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }
    }
}
