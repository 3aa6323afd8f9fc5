/*
 * Checks downloads, uploads and plain HTTP requests against the shared test HTTP server. Each test
 * serves generated bytes through ServerFixture.Serve, then runs DownloadManager, UploadManager or
 * NetClient against the returned URL. It compares files, MD5 hashes from HashHelper, progress
 * values and result codes. Both managers are reached through their Instance singletons, so state
 * such as the active download count carries between tests, and the shared collection keeps those
 * tests from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Lanvato.Core.Network;
using Lanvato.Core.Utils;
using Lanvato.Core.Utils.Http.UpDownLoad;
using Lanvato.Core.Utils.UpDownLoad;
using Xunit;

namespace LanvatoCoreUtils.Tests
{
    [Collection("server")]
    public class TransferTests
    {
        private readonly ServerFixture m_fx;

        public TransferTests(ServerFixture fx)
        {
            m_fx = fx;
        }

        /// <summary>
        /// Seeding Random with the size makes the bytes for a given size identical on every call
        /// and run, while different sizes get different content.
        /// </summary>
        private static byte[] Bytes(int size)
        {
            var data = new byte[size];
            new Random(size).NextBytes(data);
            return data;
        }

        /// <summary>
        /// HashHelper.ComputeFile takes a path, so the bytes are first written to a temp file to
        /// get the hash the downloaded copy must match.
        /// </summary>
        private static string Md5(byte[] data)
        {
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, data);
            return HashHelper.ComputeFile(file);
        }

        [Fact]
        public void DownloadSync_ChecksMd5AndReportsProgress()
        {
            var data = Bytes(100 * 1024);
            var url = m_fx.Serve("dl/a.bin", data);
            // The "deep" folder does not exist yet, and the download is expected to create it.
            var dest = Path.Combine(m_fx.NewDir("dl"), "deep", "a.bin");
            long last = 0, total = 0;

            // The progress callback keeps the last bytes-done and total values. After success both
            // must equal the file length, 102400.
            var ok = DownloadManager.Instance.DownloadSync(url, dest, Md5(data), (bytes, size) => { last = bytes; total = size; });
            Assert.Equal(UpDownCode.OK, ok.ErrorCode);
            Assert.Equal(data, File.ReadAllBytes(dest));
            Assert.Equal(data.Length, last);
            Assert.Equal(data.Length, total);

            // A hash that does not match the served content gives MD5_ERROR.
            var bad = DownloadManager.Instance.DownloadSync(url, dest, "0123456789abcdef0123456789abcdef");
            Assert.Equal(UpDownCode.MD5_ERROR, bad.ErrorCode);

            // A path the server does not have gives HTTP_ERROR.
            Assert.Equal(UpDownCode.HTTP_ERROR, DownloadManager.Instance.DownloadSync(m_fx.Server.Url + "/dl/none.bin", dest).ErrorCode);
        }

        [Fact]
        public void Download_CancelStopsIt()
        {
            var url = m_fx.Serve("dl/big.bin", Bytes(1024 * 1024));
            var dest = Path.Combine(m_fx.NewDir("cancel"), "big.bin");
            // The first progress report cancels all downloads, so the call returns CANCEL and the
            // manager is left with no active downloads.
            var result = DownloadManager.Instance.DownloadSync(url, dest, null, (bytes, size) => DownloadManager.Instance.CancelAllDownlods());
            Assert.Equal(UpDownCode.CANCEL, result.ErrorCode);
            Assert.Equal(0, DownloadManager.Instance.GetActiveDownloadNumber());
        }

        [Fact]
        public void DownloadAsync_CallsFinishOnce()
        {
            var data = Bytes(1000);
            var done = new ManualResetEventSlim();
            var code = -99;
            // Finish receives the result code, and Success is read afterwards to check that the
            // returned object agrees.
            var download = DownloadManager.Instance.DownloadAsync(m_fx.Serve("dl/async.bin", data), Path.Combine(m_fx.NewDir("async"), "a.bin"), Md5(data), c => { code = c; done.Set(); });
            Assert.True(done.Wait(10000));
            Assert.Equal(UpDownCode.OK, code);
            Assert.True(download.Success);

            // A failed download is Done too, once finish has run.
            var failed = DownloadManager.Instance.DownloadAsync(m_fx.Server.Url + "/dl/none.bin", Path.Combine(m_fx.NewDir("async"), "none.bin"), null, c => code = c);
            // This finish callback sets no event, so Done is polled for up to 10 s instead.
            Assert.True(SpinWait.SpinUntil(() => failed.Done, 10000));
            Assert.Equal(UpDownCode.HTTP_ERROR, code);
            Assert.False(failed.Success);
        }

        [Fact]
        public void BatchDownload_WithOneMissingFileFails()
        {
            var dir = m_fx.NewDir("batch");
            var tasks = new List<DownloadTask>();
            // Six files of 2000 to 2005 bytes, each with its own target path.
            for (int i = 0; i < 6; i++)
            {
                tasks.Add(new DownloadTask(m_fx.Serve("batch/" + i + ".bin", Bytes(2000 + i)), Path.Combine(dir, i + ".bin")));
            }
            var good = new ManualResetEventSlim();
            var all = DownloadManager.Instance.DownloadAsync(tasks, 0, c => good.Set());
            Assert.True(good.Wait(20000));
            Assert.Equal(UpDownCode.OK, all.Code);
            // ByteWritten is the sum over all six files: 6 × 2000 plus 0+1+2+3+4+5, giving 12015.
            Assert.Equal(6 * 2000 + 15, all.ByteWritten);
            // Md5Dict is keyed by the task URL.
            Assert.Equal(HashHelper.ComputeFile(Path.Combine(dir, "5.bin")), all.Md5Dict[tasks[5].url]);

            var missing = m_fx.Server.Url + "/batch/none.bin";
            // The same six tasks plus one URL the server lacks are run again as a new batch.
            tasks.Add(new DownloadTask(missing, Path.Combine(dir, "none.bin")));
            var bad = new ManualResetEventSlim();
            var some = DownloadManager.Instance.DownloadAsync(tasks, 0, c => bad.Set());
            Assert.True(bad.Wait(20000));
            Assert.Equal(UpDownCode.OTHER_ERROR, some.Code);
            Assert.False(some.Success);
            // Only the missing URL is expected to be left, so the six served files count as done.
            Assert.Equal(new[] { missing }, some.GetLeftDownloads());
            Assert.NotNull(some.Exception);
        }

        [Fact]
        public void UploadSync_PostsTheFileAndFormFields()
        {
            var data = Bytes(50 * 1024);
            var file = Path.Combine(m_fx.NewDir("up"), "report.bin");
            File.WriteAllBytes(file, data);
            long sent = 0, total = 0;

            // The dictionary entries go out as form fields beside the file, and the callback keeps
            // the last sent and total values.
            var upload = UploadManager.Instance.UploadSync(m_fx.Server.Url + "/upload", file,
                new Dictionary<string, string> { { "uid", "42" } }, (now, size) => { sent = now; total = size; });

            Assert.Equal(UpDownCode.OK, upload.ErrorCode);
            // The server stores the uploaded file under _uploads by its file name and records each
            // request body under its path.
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(m_fx.Server.Root, "_uploads", "report.bin")));
            Assert.Contains("name=\"uid\"\r\n\r\n42", m_fx.Server.Posts("/upload")[0]);
            // The total covers the whole request body with its field and boundaries, so it exceeds
            // the file size, and the last report must reach it.
            Assert.True(total > data.Length);
            Assert.Equal(total, sent);

            // A file that does not exist gives FILE_ERROR.
            Assert.Equal(UpDownCode.FILE_ERROR, UploadManager.Instance.UploadSync(m_fx.Server.Url + "/upload", file + ".none").ErrorCode);
            // Loopback port 1 is expected to refuse the connection, which gives code 7.
            Assert.Equal(7, UploadManager.Instance.UploadSync("http://127.0.0.1:1/upload", file).ErrorCode);

            // A server that cannot store the post answers 500, and the upload fails.
            var root = m_fx.NewDir("full");
            // The second server runs on its own root, which holds only a plain file at _posts. It
            // is stopped afterwards, and a post to it is expected to end with code 22.
            File.WriteAllText(Path.Combine(root, "_posts"), "");
            var full = new LauncherServer.LauncherServer(root);
            full.Start();
            Assert.Equal(22, UploadManager.Instance.UploadSync(full.Url + "/upload", file).ErrorCode);
            full.Stop();
        }

        [Fact]
        public void UploadAsync_CancelEndsWithCancel()
        {
            var file = Path.Combine(m_fx.NewDir("upcancel"), "big.bin");
            File.WriteAllBytes(file, Bytes(1024 * 1024));
            var done = new ManualResetEventSlim();
            var code = -99;
            // The first progress report cancels the upload, and its finish callback must receive
            // CANCEL.
            UploadManager.Instance.UploadAsync(m_fx.Server.Url + "/upload-cancel", file, null,
                (now, size) => UploadManager.Instance.CancelAllUploads(), c => { code = c; done.Set(); });
            Assert.True(done.Wait(10000));
            Assert.Equal(UpDownCode.CANCEL, code);
        }

        [Fact]
        public void NetClient_GetsContentOrHandsTheStreamOn()
        {
            m_fx.Serve("net/list.txt", Encoding.UTF8.GetBytes("\"1.0.0.0\":{}"));
            // The base URL ends in a slash and the request path starts with one, and the request
            // still resolves to the served file.
            var client = new NetClient(m_fx.Server.Url + "/");
            var response = client.Execute(new NetRequest("/net/list.txt", Method.GET) { Timeout = 2000 });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("\"1.0.0.0\":{}", response.Content);

            string read = null;
            // The client's base points at an unreachable port, so an OK status shows that the
            // absolute request URL is used in place of the base.
            var absolute = new NetClient("http://127.0.0.1:1").Execute(new NetRequest(m_fx.Server.Url + "/net/list.txt", Method.GET)
            {
                ResponseWriter = s => read = new StreamReader(s).ReadToEnd()
            });
            Assert.Equal(HttpStatusCode.OK, absolute.StatusCode);
            Assert.Equal("\"1.0.0.0\":{}", read);
            // When ResponseWriter consumes the body stream, Content is left empty.
            Assert.Equal(string.Empty, absolute.Content);

            // A path without a leading slash is joined to the base as well, and an unserved path
            // reports NotFound.
            Assert.Equal(HttpStatusCode.NotFound, client.Execute(new NetRequest("net/none.txt", Method.GET)).StatusCode);
            // With no server reachable, StatusCode comes back as 0 rather than an exception.
            Assert.Equal((HttpStatusCode)0, new NetClient("http://127.0.0.1:1").Execute(new NetRequest("x", Method.GET)).StatusCode);
        }
    }
}
