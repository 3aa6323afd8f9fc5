using System;
using System.IO;
using System.Net;

namespace Lanvato.Core.Utils.UpDownLoad
{
    /// <summary>
    /// One HTTP GET written to destination in chunkSize pieces. Progress gets (bytes so far, total),
    /// or with TotalProgressMode false (bytes so far, bytes of this piece).
    /// </summary>
    public class FileDownload : ICancellable
    {
        /// <summary>
        /// Not called here; DownloadManager invokes it and then clears it.
        /// </summary>
        public System.Action<int> Finish;

        public bool TotalProgressMode = true;
        public bool Success;
        public bool Done;

        public int ErrorCode { get; set; }
        public Exception Exception { get; private set; }
        public string ErrorMsg => UpDownCode.GetUpDownCodeMessage(ErrorCode);

        private readonly System.Action<long, long> m_progress;
        private readonly string m_source;
        private readonly string m_destination;
        private readonly long m_size;
        private readonly int m_chunkSize;
        private volatile bool m_cancelled;

        /// <param name="size">expected length, used when the server sends none</param>
        public FileDownload(string source, string destination, System.Action<long, long> progress, long size, int chunkSize, System.Action<int> finish)
        {
            m_source = source;
            m_destination = destination;
            m_progress = progress;
            m_size = size;
            // A chunk size of zero or less falls back to 16 KiB, 16384 bytes.
            m_chunkSize = chunkSize > 0 ? chunkSize : 1024 * 16;
            Finish = finish;
        }

        /// <summary>
        /// Runs the whole transfer on the calling thread and returns ErrorCode.
        /// </summary>
        public int StartDownload()
        {
            // Reset at start so a rerun does not report an earlier failure.
            ErrorCode = UpDownCode.OK;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(m_source);
                request.Method = "GET";
                request.Timeout = UpDownSettingCode.REQUEST_TIME_OUT;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // ContentLength is -1 when the server sends no length; then the size passed in
                    // is used.
                    var total = response.ContentLength >= 0 ? response.ContentLength : m_size;
                    // Fails only with no header and no positive size; a header of 0 passes and
                    // ends with an empty file and OK.
                    if (total <= 0 && response.ContentLength < 0)
                    {
                        return Fail(UpDownCode.CONTENT_LENGTH_ERROR, null);
                    }
                    // The directory is created before the space check; GetFullPath lets a relative
                    // destination resolve against the current directory.
                    FileHandler.CreateDir(FileHandler.GetFileDir(Path.GetFullPath(m_destination)));
                    if (!FileHandler.CheckDiskFreeSpace(m_destination, total))
                    {
                        return Fail(UpDownCode.DISK_ERROR, null);
                    }
                    long written = 0;
                    using (var stream = response.GetResponseStream())
                    using (var file = OpenDestination())
                    {
                        var buffer = new byte[m_chunkSize];
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Checked after each read and before writing, so a cancelled chunk is
                            // never written.
                            if (m_cancelled)
                            {
                                throw new CancelException();
                            }
                            WriteChunk(file, buffer, read);
                            written += read;
                            m_progress?.Invoke(written, TotalProgressMode ? total : read);
                        }
                    }
                    // Checked again because a cancel may arrive after the last read.
                    if (m_cancelled)
                    {
                        throw new CancelException();
                    }
                    // Only a short body fails; more bytes than total still count as OK.
                    if (written < total)
                    {
                        return Fail(UpDownCode.DOWNLOAD_UNDONE, null);
                    }
                }
            }
            catch (CancelException ex)
            {
                return Fail(UpDownCode.CANCEL, ex);
            }
            catch (DiskException ex)
            {
                return Fail(UpDownCode.DISK_ERROR, ex.InnerException);
            }
            catch (Exception ex)
            {
                return Fail(UpDownCode.HTTP_ERROR, ex);
            }
            return ErrorCode;
        }

        public void Cancel()
        {
            m_cancelled = true;
        }

        private FileStream OpenDestination()
        {
            try
            {
                // FileMode.Create truncates an existing file, so every attempt starts from byte
                // zero.
                return new FileStream(m_destination, FileMode.Create, FileAccess.Write);
            }
            catch (Exception ex)
            {
                // Wrapping lets open and write failures be told apart from network failures in the
                // catch blocks.
                throw new DiskException(ex);
            }
        }

        private static void WriteChunk(FileStream file, byte[] buffer, int count)
        {
            try
            {
                file.Write(buffer, 0, count);
            }
            catch (Exception ex)
            {
                throw new DiskException(ex);
            }
        }

        private class DiskException : Exception
        {
            public DiskException(Exception inner) : base(inner.Message, inner) { }
        }

        private int Fail(int code, Exception ex)
        {
            ErrorCode = code;
            Exception = ex;
            if (code != UpDownCode.CANCEL)
            {
                Logger.Default.Error(ex, $"[FileDownload] {m_source} -> {m_destination} code:{code}");
            }
            return code;
        }
    }
}
