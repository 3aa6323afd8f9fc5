/*
 * Static helpers wrap System.IO file and folder operations so that most failures are logged
 * through Logger.Default and come back as a FileResponse code, a null, a zero or an empty array
 * rather than an exception. Reads pass IsFile and a size check against MAX_READ_SIZE before any
 * content is loaded, while copies and moves create a missing destination folder through CreateDir
 * first. Folder moves use Directory.Move with retries when both paths share a root, and CopyDir
 * followed by DeleteDir when they do not. Recursive walkers such as GetFilesByExtension,
 * CheckFileName and SyncDir descend through SafeGetFiles and SafeGetDirectories, which turn
 * unreadable folders into empty lists. No state is shared between calls beyond the three
 * constants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.VisualBasic.FileIO;
using Lanvato.Core.Utils.ProcessMgr;

namespace Lanvato.Core.Utils
{
    public static class FileHandler
    {
        /// <summary>
        /// Number of recursive Directory.Delete attempts DeleteDir makes before it reports failure.
        /// </summary>
        const int MAX_DELETE = 10;
        /// <summary>
        /// Serves as an attempt count in MoveDir, ValidatePermissions and GetRandomFilePath, and as
        /// the value passed to WindowsSystemHelper.Sleep between those attempts.
        /// </summary>
        const int MAX_TEST = 100;
        /// <summary>
        /// 10 * 1024 * 1024 = 10,485,760 bytes; Read and ReadBytes return TooBig for anything
        /// larger, while a file of exactly this size is still read.
        /// </summary>
        const long MAX_READ_SIZE = 10 * 1024 * 1024;

        /// <summary>
        /// Returns the spelling stored on disk for an existing file or folder. A path that exists
        /// as neither comes back unchanged, and any exception from the lookup, including a failed
        /// [0] index below, is logged and also returns the input, so this method does not throw.
        /// </summary>
        public static string GetCaseSensitivePath(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    return GetProperFilePathCapitalization(path);
                }
                else if (Directory.Exists(path))
                {
                    return GetProperDirectoryCapitalization(new DirectoryInfo(path));
                }
                else
                {
                    return path;
                }
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "FileHandler GetCaseSensitivePath");
                return path;
            }

        }
        private static string GetProperDirectoryCapitalization(DirectoryInfo dirInfo)
        {
            DirectoryInfo parentDirInfo = dirInfo.Parent;
            if (null == parentDirInfo)
            {
                // At the root, the logical drive list supplies the drive string in its own
                // spelling, matched ignoring case, so "c:\" comes back as "C:\".
                var drive = Directory.GetLogicalDrives().FirstOrDefault(x => dirInfo.Name.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0);

                if (!string.IsNullOrEmpty(drive))
                {
                    return drive;
                }
                // When no logical drive matches, the root's own name is kept as given.
                return dirInfo.Name;
            }
            // Recursion ends at the root, where Parent is null; GetDirectories with the name as
            // pattern is expected to find the child, and if it finds nothing the [0] index throws
            // and GetCaseSensitivePath falls back to its input.
            return Path.Combine(GetProperDirectoryCapitalization(parentDirInfo),
                                            parentDirInfo.GetDirectories(dirInfo.Name)[0].Name);
        }

        /// <summary>
        /// Fixes the folder part through GetProperDirectoryCapitalization, then the file name by
        /// listing that folder with the name used as a search pattern.
        /// </summary>
        private static string GetProperFilePathCapitalization(string filename)
        {
            FileInfo fileInfo = new FileInfo(filename);
            DirectoryInfo dirInfo = fileInfo.Directory;
            return Path.Combine(GetProperDirectoryCapitalization(dirInfo),
                                            dirInfo.GetFiles(fileInfo.Name)[0].Name);
        }

        static public string NormalizePath(string path)
        {
            // Full path without trailing separators, in upper case, so strings compare the same
            // way whatever their casing or trailing slash. A root keeps its separator.
            var fullPath = Path.GetFullPath(path);
            // Example: "c:\data\" becomes "C:\DATA", while "c:\" equals its own root and becomes
            // "C:\".
            return (fullPath == Path.GetPathRoot(fullPath) ? fullPath
                       : fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                       .ToUpperInvariant();
        }
        /// <summary>
        /// True when path equals parent or lies anywhere beneath it. Both sides are normalized to
        /// upper-case full paths, then path is walked up one parent at a time and each level is
        /// compared as a whole name. Example: parent "C:\a" and path "c:\A\b\c" match at the second
        /// step, but "C:\ab" never matches "C:\a".
        /// </summary>
        static public bool IsParentPath(string parent, string path)
        {
            try
            {
                // DirectoryInfo over the normalized strings keeps both FullName values in the same
                // upper-case form, and a root parent such as "C:\" still matches because
                // NormalizePath keeps its separator and Parent of "C:\A" reports "C:\".
                var di = new DirectoryInfo(NormalizePath(parent));
                var di2 = new DirectoryInfo(NormalizePath(path));
                if (di.FullName == di2.FullName)
                    return true;

                while (di2.Parent != null)
                {
                    if (di2.Parent.FullName == di.FullName)
                        return true;
                    else
                        di2 = di2.Parent;
                }
                return false;
            }
            catch (Exception e)
            {
                // Invalid characters or other path errors from GetFullPath land here and count as
                // not a parent.
                Logger.Default.Error(e, "IsParentPath");
                return false;
            }
        }

        /// <summary>
        /// Sums the byte lengths of every file in the folder and all its subfolders. A path that is
        /// not a folder returns 0, and so does any failure partway, such as an unreadable
        /// subfolder, which drops the partial total.
        /// </summary>
        public static long GetDirectorySize(string path)
        {
            if (!IsDir(path))
            {
                Logger.Default.Error("GetDirectorySize only works for directory");
                return 0;
            }
            try
            {
                DirectoryInfo directorySelected = new DirectoryInfo(path);
                // The pattern "*.*" still includes files without an extension, so every file is
                // counted.
                return directorySelected.EnumerateFiles("*.*", System.IO.SearchOption.AllDirectories).Sum(file => file.Length);
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "FileHandler GetDirectorySize");
                return 0;
            }
        }

        /// <summary>
        /// A null list counts as success and leaves any existing file untouched; otherwise the file
        /// is created or overwritten with one line per entry.
        /// </summary>
        static public FileResponse WriteAllLine(string file, List<string> lines)
        {
            FileResponse res = new FileResponse(FileErrorCode.OK, null);
            if (lines == null)
                return res;
            try
            {
                System.IO.File.WriteAllLines(file, lines);
                return res;
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "FileHandler WriteAllLine");
                return new FileResponse(FileErrorCode.Exception, e);
            }
        }

        /// <summary>
        /// Null contents report OK without touching the file, while an empty string still creates
        /// or truncates it.
        /// </summary>
        static public FileResponse Write(string file, string contents)
        {
            FileResponse res = new FileResponse(FileErrorCode.OK, null);
            if (contents == null)
                return res;
            try
            {
                System.IO.File.WriteAllText(file, contents);
                return res;
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "FileHandler Write string");
                return new FileResponse(FileErrorCode.Exception, e);
            }
        }

        /// <summary>
        /// Null data reports OK and writes nothing; a zero-length array creates an empty file.
        /// ExtractManifestTo writes through this overload.
        /// </summary>
        static public FileResponse Write(string file, byte[] data)
        {
            FileResponse res = new FileResponse(FileErrorCode.OK, null);
            if (data == null)
                return res;
            try
            {
                System.IO.File.WriteAllBytes(file, data);
                return res;
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "FileHandler Write bytes");
                return new FileResponse(FileErrorCode.Exception, e);
            }
        }

        /// <summary>
        /// 以utf-8格式读取文件
        /// </summary>
        static public FileResponseData<string> Read(string file)
        {
            return Read(file, Encoding.UTF8);
        }

        /// <summary>
        /// Checks run in a fixed order: a missing file gives NotExist, a size over MAX_READ_SIZE
        /// gives TooBig, and only then is the text loaded, so Data is null in every result except
        /// OK.
        /// </summary>
        static public FileResponseData<string> Read(string file, Encoding encoding)
        {
            if (!IsFile(file))
                return new FileResponseData<string>(null, FileErrorCode.NotExist, null);

            // IsFile has just passed, so GetFileSize takes its file branch and returns the length
            // in bytes.
            long fileSize = GetFileSize(file);
            if (fileSize > MAX_READ_SIZE)
            {
                Logger.Default.Error($"FileHandler cannot read this too big file: {file}, size is {fileSize}");
                return new FileResponseData<string>(null, FileErrorCode.TooBig, null);
            }
            try
            {
                // ReadAllText still honours a byte-order mark at the start of the file, which
                // takes precedence over the encoding passed in.
                return new FileResponseData<string>( File.ReadAllText(file, encoding), FileErrorCode.OK, null);
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, $"FileHandler Read {file}, size is {fileSize}");
                return new FileResponseData<string>(null, FileErrorCode.Exception, e);
            }
        }

        /// <summary>
        /// Follows the same NotExist, TooBig and Exception order as Read and returns the raw bytes
        /// without decoding.
        /// </summary>
        static public FileResponseData<byte[]> ReadBytes(string file)
        {
            if (!IsFile(file))
                return new FileResponseData<byte[]>(null, FileErrorCode.NotExist, null);

            long fileSize = GetFileSize(file);
            if (fileSize > MAX_READ_SIZE)
            {
                Logger.Default.Error($"FileHandler cannot read this too big file: {file}, size is {fileSize}");
                return new FileResponseData<byte[]>(null, FileErrorCode.TooBig, null);
            }
            try
            {
                return new FileResponseData<byte[]>(File.ReadAllBytes(file), FileErrorCode.OK, null);
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, $"FileHandler Read {file}, size is {fileSize}");
                return new FileResponseData<byte[]>(null, FileErrorCode.Exception, e);
            }
        }

        /// <summary>
        /// Looks the resource up by its full manifest name in the entry assembly, not in this
        /// library's assembly. An unknown name returns null, and so does any exception, so a null
        /// result does not tell the caller which of the two happened.
        /// </summary>
        static public byte[] ReadBytesFromManifestResource(string path)
        {
            try
            {
                using (Stream stream = Assembly.GetEntryAssembly().GetManifestResourceStream(path))
                {
                    if (stream == null)
                        return null;
                    byte[] bytes = new byte[stream.Length];
                    // A single Read call fills the buffer from stream.Length.
                    stream.Read(bytes, 0, bytes.Length);
                    return bytes;
                }
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "ReadBytesFromManifestResource, " + path);
                return null;
            }
        }

        /// <summary>
        /// Decodes the resource with StreamReader's default UTF-8 with byte-order-mark detection;
        /// disposing the reader also disposes the resource stream it wraps.
        /// </summary>
        static public string ReadTextFromManifestResource(string path)
        {
            try
            {
                Stream stream = Assembly.GetEntryAssembly().GetManifestResourceStream(path);
                if (stream == null)
                    return null;

                using (StreamReader sr = new StreamReader(stream))
                    return sr.ReadToEnd();
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "ReadTextFromManifestResource, " + path);
                return null;
            }
        }

        /// <summary>
        /// Polled before each file in TouchDirFiles; returning true makes that file's open be
        /// skipped.
        /// </summary>
        public delegate bool StopTouchDelegate();

        /// <summary>
        /// Collects every file under dirPath recursively, then opens and closes each one smaller
        /// than 20 * 1024 = 20,480 bytes on up to four threads, reading no content. The stop
        /// callback is checked per file, so after it returns true the loop still visits the
        /// remaining files but opens none of them, and it can be called from several threads at
        /// once.
        /// </summary>
        public static void TouchDirFiles(string dirPath, StopTouchDelegate checkStop = null)
        {
            try
            {
                List<string> files = new List<string>();
                GetFilesByExtension(ref files, dirPath, "*");

                Parallel.ForEach(files, new ParallelOptions { MaxDegreeOfParallelism = 4 }, file =>
                {
                    if (checkStop != null && checkStop.Invoke())
                        return;

                    // An exception from any file, for example one removed after the listing, ends
                    // Parallel.ForEach with an AggregateException that the outer catch logs.
                    if (new FileInfo(file).Length < 20 * 1024)
                        File.OpenRead(file).Close();
                });
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "TouchDirFiles, " + dirPath);
            }
        }

        /// <summary>
        /// Copies an embedded resource of the entry assembly to a file. A missing resource gives
        /// NotExist; otherwise the bytes go through Write, which does not create folders, so a
        /// missing destination folder comes back as Exception.
        /// </summary>
        static public FileResponse ExtractManifestTo(string src, string dst)
        {
            try
            {
                byte[] bytes;
                using (Stream stream = Assembly.GetEntryAssembly().GetManifestResourceStream(src))
                {
                    if (stream == null)
                        return new FileResponse(FileErrorCode.NotExist, null);

                    bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);
                }

                // The stream is already disposed here, and bytes is never null at this point, so
                // Write always attempts the file write.
                return Write(dst, bytes);
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "ExtractManifestTo");
                return new FileResponse(FileErrorCode.Exception, e);
            }
        }

        /// <summary>
        /// Reads through Read, so a missing file, one over MAX_READ_SIZE, a read error and an empty
        /// file all leave Data null or empty and return OK without writing. Every occurrence is
        /// replaced with an ordinal match, and the result is written back with File.WriteAllText's
        /// default UTF-8 encoding.
        /// </summary>
        static public FileResponse ReplaceFileContent(string path, string before, string after)
        {
            string contents = Read(path).Data;
            if (!String.IsNullOrEmpty(contents))
            {
                contents = contents.Replace(before, after);
                return Write(path, contents);
            }
            return new FileResponse(FileErrorCode.OK, null);
        }
        /// <summary>
        /// Pairs are applied in list order, each on the output of the previous one, so a later pair
        /// can rewrite text an earlier pair produced; entries beyond the shorter list are ignored.
        /// Example: before ["a", "b"] and after ["b", "c"] turn "a" into "c".
        /// </summary>
        static public FileResponse ReplaceFileContent(string path, List<string> beforeList, List<string> afterList)
        {
            string contents = Read(path).Data;
            if (!String.IsNullOrEmpty(contents))
            {
                for (int i = 0; i < beforeList.Count && i < afterList.Count; i++)
                {
                    contents = contents.Replace(beforeList[i], afterList[i]);
                }

                return Write(path, contents);
            }
            return new FileResponse(FileErrorCode.OK, null);
        }

        /// <summary>
        /// Re-encodes a text file in place: ReadAllText detects a byte-order mark or assumes UTF-8,
        /// and the text is written back with the given encoding, which may add that encoding's
        /// preamble. No MAX_READ_SIZE limit applies here, so the whole file is loaded whatever its
        /// size.
        /// </summary>
        static public FileResponse SetFileEncoding(string path, Encoding encoding)
        {
            try
            {
                string contents = File.ReadAllText(path);
                File.WriteAllText(path, contents, encoding);
                return new FileResponse(FileErrorCode.OK, null);
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "SetFileEncoding");
                return new FileResponse(FileErrorCode.Exception, e);
            }
        }

        /// <summary>
        /// Same as CreateDirEx; CopyFile, MoveFile, MoveDir, CopyDir and ValidPermissionDirectory
        /// call this name.
        /// </summary>
        static public FileResponse CreateDir(string dir)
        {
            return FileHandler.CreateDirEx(dir);
        }
        /// <summary>
        /// Directory.CreateDirectory builds every missing level of the path. An existing folder
        /// returns OK without changes, while a path held by an existing file makes CreateDirectory
        /// throw and returns Exception.
        /// </summary>
        static public FileResponse CreateDirEx(string dir)
        {
            try
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "CreateDirEx, " + dir);
                return new FileResponse(FileErrorCode.Exception, e);
            }
            return new FileResponse(FileErrorCode.OK, null);
        }

        /// <summary>
        /// Adds the Hidden flag and keeps the other attributes. A folder path does nothing because
        /// FileInfo.Exists is false for folders, and errors are only logged.
        /// </summary>
        static public void SetAttributesHidden(string filePath)
        {
            try
            {
                var file = new FileInfo(filePath);
                if (file.Exists)
                {
                    file.Attributes |= FileAttributes.Hidden;
                }
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "SetAttributesHidden");
            }
        }

        /// <summary>
        /// Tries a recursive delete up to MAX_DELETE (10) times back to back with no pause,
        /// stopping early once the folder is gone. Success is judged by whether the folder still
        /// exists after the loop, and on failure the last exception caught is logged and returned.
        /// </summary>
        static private FileResponse DeleteDir(string dirPath)
        {
            Exception lastException = null;
            for (int i = 0; i < MAX_DELETE; i++)
            {
                try
                {
                    // A folder already removed, by this loop or by another process, ends the
                    // attempts as success.
                    if (!Directory.Exists(dirPath))
                        break;

                    Directory.Delete(dirPath, true);
                }
                catch (Exception e)
                {
                    lastException = e;
                }
            }

            // Checked again after the loop because the loop also ends after its tenth attempt
            // without knowing whether that attempt worked.
            if (Directory.Exists(dirPath))
            {
                Logger.Default.Error(lastException, "FileHandler Delete, " + dirPath);
                return new FileResponse(FileErrorCode.Exception, lastException);
            }
            return new FileResponse(FileErrorCode.OK, null);
        }

        /// <summary>
        /// Deletes each immediate subfolder of dirPath through DeleteDir, leaving dirPath itself
        /// and the files directly inside it in place. The individual DeleteDir results are not
        /// checked, so OK comes back even if some subfolders remain; a missing dirPath also gives
        /// OK.
        /// </summary>
        static public FileResponse DeleteLinkDir(string dirPath)
        {
            try
            {
                if (!IsDir(dirPath))
                    return new FileResponse(FileErrorCode.OK, null);

                var dir = new DirectoryInfo(dirPath);
                var all = dir.GetDirectories();
                foreach (var d in all)
                {
                    DeleteDir(d.FullName);
                }
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "DeleteLink: " + dirPath);
                return new FileResponse(FileErrorCode.Exception, e);
            }

            return new FileResponse(FileErrorCode.OK, null);
        }


        /// <summary>
        /// Handles either kind of path: a file first has its attributes reset to Normal so a
        /// read-only or hidden file can be removed, a folder goes through DeleteDir's retries, and
        /// a path that exists as neither returns OK.
        /// </summary>
        static public FileResponse Delete(string file)
        {
            if (IsFile(file))
            {
                try
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                catch (Exception e)
                {
                    Logger.Default.Error(e, "Delete file:" + file);
                    return new FileResponse(FileErrorCode.Exception, e);
                }
                return new FileResponse(FileErrorCode.OK, null);
            }

            if (IsDir(file))
                return DeleteDir(file);

            return new FileResponse(FileErrorCode.OK, null);
        }

        /// <summary>
        /// Relative paths passed to the other helpers resolve against this process-wide directory.
        /// </summary>
        static public string GetWorkDir()
        {
            return Directory.GetCurrentDirectory();
        }

        static public bool IsDir(string dir)
        {
            return Directory.Exists(dir);
        }

        /// <summary>
        /// 检查是否有目录权限（有时候datastore文件夹没有权限，会导致各种失败所以先检查）
        /// </summary>
        static public bool ValidPermissionDirectory(string dir)
        {
            // Proves write and delete rights by writing 256 bytes to valid.tmp inside dir and
            // removing it again, deleting any leftover valid.tmp first. Null or empty input, a
            // folder that cannot be created, or any IO error returns false.
            if (String.IsNullOrEmpty(dir))
                return false;
            // A missing folder is created here, so a passing check can leave a new empty folder
            // behind.
            if (!IsDir(dir))
            {
                var res = FileHandler.CreateDir(dir);
                if (res.Code != FileErrorCode.OK)
                {
                    return false;
                }
            }

            try
            {
                string path = Path.Combine(dir, "valid.tmp");
                byte[] bytes = new byte[256];
                if (File.Exists(path))
                    File.Delete(path);
                File.WriteAllBytes(path, bytes);

                if (!File.Exists(path))
                    return false;

                File.Delete(path);
                // Confirms the file is really gone, not only that Delete returned without an
                // error.
                return !File.Exists(path);
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "ValidPermissionDirectory, " + dir);
                return false;
            }
        }

        /// <summary>
        /// Appends a counter while a folder of that name exists, and each try builds on the
        /// previous try's name: "out" goes to "out0", then "out01", then "out012". A file of the
        /// same name does not count as taken.
        /// </summary>
        static public string GetUniqueDir(string dir)
        {
            int i = 0;
            while (Directory.Exists(dir))
            {
                dir = dir + i++;
            }
            return dir;
        }

        /// <summary>
        /// Needs an existing source file and creates the destination's parent folder if it is
        /// missing. File.Move here does not overwrite, so an existing dstPath makes it throw and
        /// the result is Exception.
        /// </summary>
        static public FileResponse MoveFile(string srcPath, string dstPath)
        {
            if (!File.Exists(srcPath))
            {
                return new FileResponse(FileErrorCode.NotExist, null);
            }
            string dstDir = FileHandler.GetFileDir(dstPath);
            if (!FileHandler.IsDir(dstDir))
            {
                var res = FileHandler.CreateDir(dstDir);
                if (res.Code != FileErrorCode.OK)
                {
                    return new FileResponse(FileErrorCode.CreateDirFail, null);
                }
            }
            try
            {
                File.Move(srcPath, dstPath);
                return new FileResponse(FileErrorCode.OK, null);
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "FileHandler MoveFile, " + srcPath + ", " + dstPath);
                return new FileResponse(FileErrorCode.Exception, e);
            }
        }

        /// <summary>
        /// Compares the two path roots as exact strings: "c:\" and "C:\" count as different, and
        /// two relative paths, whose roots are both empty, count as the same.
        /// </summary>
        public static bool OnSameDrive(string srcPath, string dstPath)
        {
            try
            {
                var src = Path.GetPathRoot(srcPath);
                var dst = Path.GetPathRoot(dstPath);
                return src == dst;
            }
            catch(Exception e)
            {
                Logger.Default.Error("onSameDrive", e);
                return false;
            }
        }

        /// <summary>
        /// On the same root, creates dstPath's parent if needed and retries Directory.Move up to
        /// MAX_TEST (100) times, calling WindowsSystemHelper.Sleep(MAX_TEST) after every attempt,
        /// including the one that succeeds. Otherwise it copies with CopyDir and deletes the source
        /// through DeleteDir, and a failed copy returns before anything is deleted.
        /// </summary>
        static public FileResponse MoveDir(string srcPath, string dstPath)
        {
            // 直接跨盘会报错
            if (OnSameDrive(srcPath, dstPath))
            {
                // Only the parent is created; Directory.Move needs that parent to exist and
                // creates the target folder itself.
                string dstDir = FileHandler.GetFileDir(dstPath);
                if (!FileHandler.IsDir(dstDir))
                {
                    var res = FileHandler.CreateDir(dstDir);
                    if (res.Code != FileErrorCode.OK)
                    {
                        return new FileResponse(FileErrorCode.CreateDirFail, null);
                    }
                }
                Exception lastException = null;
                for (int i = 0; i < MAX_TEST; i++)
                {
                    try
                    {
                        Directory.Move(srcPath, dstPath);
                        WindowsSystemHelper.Sleep(MAX_TEST);
                        return new FileResponse(FileErrorCode.OK, null);
                    }
                    catch (Exception e)
                    {
                        lastException = e;
                        WindowsSystemHelper.Sleep(MAX_TEST);
                        continue;
                    }
                }
                Logger.Default.Error(lastException, "FileHandler MoveFile, " + srcPath + ", " + dstPath);
                return new FileResponse(FileErrorCode.Exception, lastException);
            }
            else
            {
                // CopyDir runs without overwrite here, so files already in dstPath make it fail,
                // and the source is deleted only after a complete copy.
                var res = CopyDir(srcPath, dstPath);
                if (res.Code != FileErrorCode.OK)
                {
                    return res;
                }
                return DeleteDir(srcPath);
            }
        }

        /// <summary>
        /// Merges srcPath into an existing dstPath: files and subfolders whose names are free in
        /// dst are moved, a name already taken is overwritten by copying, and a failed move also
        /// falls back to a copy. The first entry that cannot be moved or copied returns its result
        /// at once and keeps earlier transfers in place; after all entries succeed, srcPath is
        /// deleted.
        /// </summary>
        static public FileResponse MoveDirContent(string srcPath, string dstPath)
        {
            if (!IsDir(srcPath) || !IsDir(dstPath))
            {
                return new FileResponse(FileErrorCode.NotExist, null);
            }
            try
            {
                FileResponse res = new FileResponse(FileErrorCode.OK, null);
                // Only the top level is handled here; nested content travels with its subfolder
                // through MoveDir or CopyDir.
                foreach (string file in SafeGetFiles(srcPath))
                {
                    string dstFile = Path.Combine(dstPath, Path.GetFileName(file));
                    if (!System.IO.File.Exists(dstFile))
                    {
                        res = MoveFile(file, dstFile);
                        if (res.Code != FileErrorCode.OK)
                        {
                            res = CopyFile(file, dstFile, true);
                        }
                    }
                    else
                    {
                        // A copy leaves the source file in place, which is removed only by the
                        // final Delete of srcPath.
                        res = CopyFile(file, dstFile, true);
                    }
                    if (res.Code != FileErrorCode.OK)
                        return res;
                }

                foreach (string subDir in SafeGetDirectories(srcPath))
                {
                    string dstDir = Path.Combine(dstPath, Path.GetFileName(subDir));
                    if (!System.IO.Directory.Exists(dstDir))
                    {
                        // MoveDir already copies and deletes when the roots differ; the CopyDir
                        // fallback here runs when MoveDir returns anything other than OK, such as
                        // after its retries run out.
                        res = MoveDir(subDir, dstDir);
                        if (res.Code != FileErrorCode.OK)
                        {
                            res = CopyDir(subDir, dstDir, true);
                        }
                    }
                    else
                    {
                        res = CopyDir(subDir, dstDir, true);
                    }
                    if (res.Code != FileErrorCode.OK)
                        return res;
                }
                // Delete's result is ignored, so a source that cannot be removed still returns the
                // last entry's OK, and an empty source returns the initial OK.
                Delete(srcPath);
                return res;
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "FileHandler MoveDirContent, " + srcPath + ", " + dstPath);
                return new FileResponse(FileErrorCode.Exception, e);
            }
        }

        /// <summary>
        /// Returns a path inside parent whose random name from Path.GetRandomFileName is free as
        /// both file and folder, trying up to MAX_TEST (100) names. Nothing is created on disk; a
        /// missing parent or 100 taken names return null.
        /// </summary>
        static public string GetRandomFilePath(string parent)
        {
            if (!IsDir(parent))
            {
                return null;
            }
            for (int i = 0; i < MAX_TEST; i++)
            {
                string file = Path.Combine(parent, Path.GetRandomFileName());

                if (!IsDir(file) && !IsFile(file))
                    return file;
            }
            return null;
        }

        /// <summary>
        /// A missing folder returns false at once; the loop below makes at most MAX_TEST (100)
        /// attempts and calls WindowsSystemHelper.Sleep(MAX_TEST) after each one.
        /// </summary>
        static public bool ValidatePermissions(string unzipPath)
        {
            if (!IsDir(unzipPath))
            {
                return false;
            }
            // Checks that the folder can be moved by renaming it to a random sibling and back. A
            // retry after a failed rename back only moves it back. It returns false if every
            // attempt failed, and a null random name causes every attempt to fail.
            string random = GetRandomFilePath(Path.GetDirectoryName(unzipPath));

            for (int i = 0; i < MAX_TEST; i++)
            {
                try
                {
                    if (!IsDir(random))
                        Directory.Move(unzipPath, random);
                    Directory.Move(random, unzipPath);
                    WindowsSystemHelper.Sleep(MAX_TEST);
                    return true;
                }
                catch (Exception)
                {
                    WindowsSystemHelper.Sleep(MAX_TEST);
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same source check and parent-folder creation as MoveFile. With overwrite false,
        /// an existing dstPath makes File.Copy throw and the result is Exception.
        /// </summary>
        static public FileResponse CopyFile(string srcPath, string dstPath, bool overwrite = false)
        {
            if (!File.Exists(srcPath))
            {
                return new FileResponse(FileErrorCode.NotExist, null);
            }
            string dstDir = FileHandler.GetFileDir(dstPath);
            if (!FileHandler.IsDir(dstDir))
            {
                var res = FileHandler.CreateDir(dstDir);
                if (res.Code != FileErrorCode.OK)
                {
                    return new FileResponse(FileErrorCode.CreateDirFail, null);
                }
            }
            try
            {
                File.Copy(srcPath, dstPath, overwrite);
                return new FileResponse(FileErrorCode.OK, null);
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "Filehandler CopyFile, " + srcPath + ", " + dstPath);
                return new FileResponse(FileErrorCode.Exception, e);
            }
        }

        /// <summary>
        /// Creates dstDir, then compares the total size of srcDir against the free space on
        /// dstDir's drive and returns SpaceNotEnough before copying anything. Without exclusions,
        /// FileSystem.CopyDirectory copies the whole tree and merges into an existing dstDir; with
        /// exclusions, top-level files and subfolders are copied in parallel and only top-level
        /// folder names are checked against the list.
        /// </summary>
        static public FileResponse CopyDir(string srcDir, string dstDir, bool overwrite = false, List<string> excludeDirNames = null)
        {
            if (!Directory.Exists(srcDir))
            {
                return new FileResponse(FileErrorCode.NotExist, null);
            }
            if (!IsDir(dstDir))
            {
                var res = FileHandler.CreateDir(dstDir);
                if (res.Code != FileErrorCode.OK)
                {
                    return new FileResponse(FileErrorCode.CreateDirFail, null);
                }
            }

            // The whole source size counts as needed even when overwrite replaces files already in
            // dstDir. A failed free-space lookup returns 0, so any non-empty source is refused; a
            // failed size lookup returns 0 and lets the copy go ahead.
            var freeSpace = FileHandler.GetHardDiskFreeSpace(dstDir);
            var needSpace = FileHandler.GetDirectorySize(srcDir);
            if (freeSpace < needSpace)
            {
                Logger.Default.Error("free space not enough free_space:" + freeSpace + "needsize" + needSpace);
                return new FileResponse(FileErrorCode.SpaceNotEnough);
            }
            try
            {
                if (excludeDirNames == null)
                {
                    FileSystem.CopyDirectory(srcDir, dstDir, overwrite);
                }
                else
                {
                    // An exception in any parallel copy surfaces as an AggregateException caught
                    // below, and copies that finished before it stay in place.
                    Parallel.ForEach(FileHandler.SafeGetFiles(srcDir), file =>
                    {
                        var fileName = System.IO.Path.GetFileName(file);
                        File.Copy(file,
                           System.IO.Path.Combine(dstDir, fileName), overwrite);
                    });
                    Parallel.ForEach(FileHandler.SafeGetDirectories(srcDir), subDir =>
                    {
                        var dirName = System.IO.Path.GetFileName(subDir);
                        // The folder name is lower-cased before the lookup, so entries must be
                        // lower case to match: "cache" excludes a folder named Cache, but an entry
                        // "Cache" excludes nothing.
                        if (excludeDirNames.Contains(dirName.ToLower()))
                            return;
                        FileSystem.CopyDirectory(subDir,
                            System.IO.Path.Combine(dstDir, dirName), overwrite);
                    });
                }
                return new FileResponse(FileErrorCode.OK, null);
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "Filehandler CopyDir, " + srcDir + ", " + dstDir);
                return new FileResponse(FileErrorCode.Exception, e);
            }
        }

        /// <summary>
        /// Creates dst as a directory junction pointing at src by running mklink /j through
        /// cmd.exe, and treats 0 from Executer.RunAndWait as success. A double quote in either path
        /// is refused because both paths are wrapped in quotes on the command line, and an existing
        /// folder at dst is removed through Delete first.
        /// </summary>
        static public FileResponse LinkDir(string src, string dst)
        {
            try
            {
                if (!IsDir(src))
                    return new FileResponse(FileErrorCode.NotExist, null);
                if (src.IndexOf('"') >= 0 || (dst != null && dst.IndexOf('"') >= 0))
                    return new FileResponse(FileErrorCode.Exception);
                if (IsDir(dst))
                    Delete(dst);
            

                // mklink is a built-in of cmd.exe, so it runs under cmd /C; it takes the link
                // first and the target second, which makes dst the junction and src its target.
                var res = Executer.RunAndWait("cmd.exe", $"/C mklink /j \"{dst}\" \"{src}\"", null, ProcessType.Normal);

                if (res == 0)
                    return new FileResponse(FileErrorCode.OK, null);
                return new FileResponse(FileErrorCode.Exception);
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "Filehandler LinkDir, " + src + ", " + dst);
                return new FileResponse(FileErrorCode.Exception, e);
            }
        }

        /// <summary>
        /// Treats an existing folder entry whose listing throws DirectoryNotFoundException as
        /// broken. Any other error, such as access denied, counts as not broken, as does a path
        /// that does not exist.
        /// </summary>
        static public bool IsBrokenLink(string dirPath)
        {
            if (IsDir(dirPath))
            {
                try
                {
                    new DirectoryInfo(dirPath).GetFiles();
                }
                catch (DirectoryNotFoundException)
                {
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Walks the tree depth-first, deleting each broken folder through DeleteDir without
        /// descending into it, and searching healthy folders through SafeGetDirectories, which
        /// yields nothing for unreadable ones.
        /// </summary>
        static public void ClearBrokenLink(string dirPath)
        {
            if (IsBrokenLink(dirPath))
            {
                DeleteDir(dirPath);
            }
            else
            {
                foreach (var dir in SafeGetDirectories(dirPath))
                {
                    ClearBrokenLink(dir);
                }
            }
        }

        /// <summary>
        /// Mirrors src into dst. A missing dst gets a full CopyDir with overwrite; otherwise each
        /// level copies new files, overwrites files whose source write time is later, deletes files
        /// and folders found only in dst, and recurses into each source subfolder. The first
        /// failing subfolder returns its result at once and later siblings stay unsynced, while any
        /// exception returns Exception with the work done so far kept.
        /// </summary>
        static public FileResponse SyncDir(string src, string dst)
        {
            try
            {
                if (!IsDir(src))
                    return new FileResponse(FileErrorCode.NotExist, null);
                if (!IsDir(dst))
                    return CopyDir(src, dst, true);

                var srcInfo = new DirectoryInfo(src);
                var dstInfo = new DirectoryInfo(dst);

                foreach (var file in srcInfo.GetFiles())
                {
                    string dstPath = Path.Combine(dst, file.Name);
                    if (!File.Exists(dstPath))
                    {
                        File.Copy(file.FullName, dstPath);
                        continue;
                    }

                    var dstFile = new FileInfo(dstPath);
                    if (file.LastWriteTime > dstFile.LastWriteTime)
                    {
                        // 文件修改日期晚于目标文件才覆盖（一定要这么做，不然增加文件夹大小）
                        File.Copy(file.FullName, dstPath, true);
                    }
                }

                // The source listing is taken again, and the names left after removing every
                // source name are the files present only in dst.
                var extraFiles = dstInfo.GetFiles().Select(x => x.Name).ToList();
                foreach (var file in srcInfo.GetFiles())
                {
                    extraFiles.Remove(file.Name);
                }
                foreach (var file in extraFiles)
                {
                    File.Delete(Path.Combine(dst, file));
                }

                var extraDirs = dstInfo.GetDirectories().Select(x => x.Name).ToList();
                foreach (DirectoryInfo subDir in srcInfo.GetDirectories())
                {
                    extraDirs.Remove(subDir.Name);
                    // A subfolder missing in dst takes the missing-dst branch of this call, so it
                    // is filled by CopyDir.
                    var res = SyncDir(Path.Combine(src, subDir.Name), Path.Combine(dst, subDir.Name));
                    if (res.Code != FileErrorCode.OK)
                    {
                        return res;
                    }
                }
                foreach (var dir in extraDirs)
                {
                    // Folders only in dst are deleted with their contents.
                    System.IO.Directory.Delete(Path.Combine(dst, dir), true);
                }

                return new FileResponse(FileErrorCode.OK, null);

            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "Filehandler SyncDir, " + src + ", " + dst);
                return new FileResponse(FileErrorCode.Exception, e);
            }
        }

        /// <summary>
        /// Returns the parent folder part of the path. A root such as "C:\" gives null, a bare name
        /// such as "a.txt" gives an empty string, and an invalid path is logged and gives null.
        /// </summary>
        static public string GetFileDir(string path)
        {
            try
            {
                return System.IO.Path.GetDirectoryName(path);
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "FileHandler GetFileDir");
                return null;
            }
        }

        static public bool IsFile(string filePath)
        {
            return System.IO.File.Exists(filePath);
        }

        /// <summary>
        /// Lists only the top level. Any failure, such as a missing or unreadable folder, returns
        /// an empty array without logging, which is how the recursive walkers skip such folders.
        /// </summary>
        static public string[] SafeGetFiles(string dirPath)
        {
            try
            {
                return System.IO.Directory.GetFiles(dirPath);
            }
            catch (Exception)
            {
            }
            return new string[] { };
        }

        /// <summary>
        /// Same failure handling as SafeGetFiles, for immediate subfolders.
        /// </summary>
        static public string[] SafeGetDirectories(string dirPath)
        {
            try
            {
                return Directory.GetDirectories(dirPath);
            }
            catch (Exception)
            {
            }
            return new string[] { };
        }

        /// <summary>
        /// Appends to the caller's list rather than replacing it, walking depth-first so a folder's
        /// own files come before its subfolders' files. The extension must include the dot, as
        /// Path.GetExtension returns it, and is compared ignoring case: ".TXT" matches "a.txt",
        /// while "txt" matches nothing.
        /// </summary>
        static public void GetFilesByExtension(ref List<string> files, string dirPath, string extension = "*")
        {
            try
            {
                if (!IsDir(dirPath)) return;

                // Lowered once here, and the recursive calls receive it already lowered.
                extension = extension.ToLower();

                if (extension == "*")
                {
                    foreach (string file in SafeGetFiles(dirPath))
                    {
                        files.Add(file);
                    }
                }
                else
                {
                    foreach (string file in SafeGetFiles(dirPath))
                    {
                        if (Path.GetExtension(file)?.ToLower() == extension)
                        {
                            files.Add(file);
                        }
                    }
                }

                foreach (string subDir in SafeGetDirectories(dirPath))
                {
                    GetFilesByExtension(ref files, subDir, extension);
                }
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "GetFilesByExtension");
            }
        }

        /// <summary>
        /// Walks like GetFilesByExtension but collects paths whose last name segment passes
        /// checkText: each folder's own name is tested, including dirPath's, then its files
        /// filtered by extension; folders are never filtered by extension. An exception from
        /// checkText stops the rest of the folder where it was thrown, including its subfolders, is
        /// logged, and the parent level carries on.
        /// </summary>
        static public void CheckFileName(ref List<string> chPaths, string dirPath, Func<string, bool> checkText, string extension = "*")
        {
            try
            {
                if (!IsDir(dirPath)) return;

                extension = extension.ToLower();

                // A dirPath ending in a separator has an empty file-name part, so checkText
                // receives "" for it.
                if (checkText(GetFileName(dirPath)))
                {
                    chPaths.Add(dirPath);
                }

                if (extension == "*")
                {
                    foreach (string file in SafeGetFiles(dirPath))
                    {
                        if (checkText(GetFileName(file)))
                        {
                            chPaths.Add(file);
                        }

                    }
                }
                else
                {
                    foreach (string file in SafeGetFiles(dirPath))
                    {
                        if (Path.GetExtension(file)?.ToLower() == extension &&
                            checkText(GetFileName(file)))
                        {
                            chPaths.Add(file);
                        }
                    }
                }

                foreach (string subDir in SafeGetDirectories(dirPath))
                {
                    CheckFileName(ref chPaths, subDir, checkText, extension);
                }
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "CheckFileName");
            }
        }

        /// <summary>
        /// Same extension filtering as GetFilesByExtension, limited to dirPath's own files and
        /// appended to the list.
        /// </summary>
        static public void GetFilesByExtensionWithoutRecursion(ref List<string> files, string dirPath, string extension = "*")
        {
            try
            {
                if (!IsDir(dirPath)) return;

                extension = extension.ToLower();

                if (extension == "*")
                {
                    foreach (string file in SafeGetFiles(dirPath))
                    {
                        files.Add(file);
                    }
                }
                else
                {
                    foreach (string file in SafeGetFiles(dirPath))
                    {
                        if (Path.GetExtension(file)?.ToLower() == extension)
                        {
                            files.Add(file);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "GetFilesByExtensionWithoutRecursion");
            }
        }

        /// <summary>
        /// Appends only the bare names of the immediate subfolders, not their full paths.
        /// </summary>
        static public void GetDirNameWithoutRecursion(string rootPath, ref List<string> dirs)
        {
            try
            {
                if (!IsDir(rootPath))
                    return;
                foreach (var path in SafeGetDirectories(rootPath))
                {
                    dirs.Add(FileHandler.GetFileName(path));
                }
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "GetDirNameWithoutRecursion");
            }
        }

        /// <summary>
        /// Appends every nested folder as a path relative to the starting rootPath, with '/'
        /// separators and a trailing '/', each parent before its children. Example: a root holding
        /// sub\inner yields "sub/" and then "sub/inner/".
        /// </summary>
        static public void GetDirRelativePaths(string rootPath, ref List<string> dirs, string relativePath = "")
        {
            try
            {
                if (!IsDir(rootPath))
                    return;
                foreach (var path in SafeGetDirectories(rootPath))
                {
                    string dir = relativePath + FileHandler.GetFileName(path) + "/";
                    dirs.Add(dir);
                    GetDirRelativePaths(path, ref dirs, dir);
                }
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "GetDirRelativePaths");
            }
        }

        /// <summary>
        /// Replaces the caller's list with every folder under rootPath, then every file under it,
        /// then rootPath itself last. A missing rootPath leaves the list unchanged, and an access
        /// error in any subfolder propagates as an exception.
        /// </summary>
        static public void GetsSubDirOrFileIncludeSelf(string rootPath, ref List<string> files)
        {
            if (!IsDir(rootPath))
                return;
            string[] dirs = Directory.GetDirectories(rootPath, "*", System.IO.SearchOption.AllDirectories);
            string[] curFiles = Directory.GetFiles(rootPath, "*", System.IO.SearchOption.AllDirectories);

            files = new List<string>((dirs != null ? dirs.Concat(curFiles) : null));
            files.Add(rootPath);
        }

        /// <summary>
        /// Turns both paths into absolute file URIs, lets MakeRelativeUri compute the difference,
        /// then unescapes it and swaps '/' for separator. Example: relativeTo "C:\data" and path
        /// "C:\data\sub\a b.txt" give "sub/a b.txt". A relative input makes the Uri constructor
        /// throw, and that exception is not caught here.
        /// </summary>
        static public string GetRelativePath(string relativeTo, string path, char separator = '/')
        {
            Uri pathUri = new Uri(path);

            // Without the trailing separator, MakeRelativeUri treats the last segment as a file,
            // and the result would start with that folder's name, as in "data/sub/a b.txt".
            if (!relativeTo.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                relativeTo = relativeTo + System.IO.Path.DirectorySeparatorChar;
            }

            Uri folderUri = new Uri(relativeTo);
            return Uri.UnescapeDataString(folderUri.MakeRelativeUri(pathUri).ToString().Replace('/', separator));
        }

        static public string GetFileName(string file)
        {
            return System.IO.Path.GetFileName(file);
        }

        static public string GetFileNameWithoutExt(string file)
        {
            return System.IO.Path.GetFileNameWithoutExtension(file);
        }

        /// <summary>
        /// Creates an empty file only when none exists and closes the handle immediately; true
        /// means this call created it, and any error returns false.
        /// </summary>
        static public bool CreateFile(string fileName)
        {
            bool isCreate = false;
            try
            {
                if (!System.IO.File.Exists(fileName))
                {
                    System.IO.File.Create(fileName).Close();
                    isCreate = true;
                }
                else//文件或者文件夹已存在
                {
                    isCreate = false;
                }
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "FileHandler CreateFile");
                isCreate = false;
            }
            return isCreate;
        }

        /// <summary>
        /// Finds the drive whose name equals the path root, ignoring case, and returns its
        /// available free space. A relative path, a root not found among DriveInfo.GetDrives, or
        /// any error returns 0, which CopyDir treats as no space and CheckDiskFreeSpace treats as
        /// enough.
        /// </summary>
        static public long GetHardDiskFreeSpace(string filename)
        {
            try
            {
                var root = Path.GetPathRoot(filename);
                if (string.IsNullOrEmpty(root))
                {
                    Logger.Default.Error("Path.GetPathRoot failed: {0}", filename);
                    return 0;
                }
                var drives = DriveInfo.GetDrives();
                for(int i = 0; i < drives.Length; i++)
                {
                    if (String.Equals(root, drives[i].Name, StringComparison.OrdinalIgnoreCase))
                    {
                        // AvailableFreeSpace honours per-user disk quotas, so it can be lower than
                        // the drive's total free space.
                        return drives[i].AvailableFreeSpace;
                    }
                }

                
                Logger.Default.Error("GetHardDiskFreeSpaceEx failed: {0}", filename);
                return 0;
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "GetHardDiskFreeSpaceEx");
                return 0;
            }
        }

        /// <summary>
        /// A folder returns the recursive total from GetDirectorySize, a file returns its length,
        /// and a missing path is logged and returns -1.
        /// </summary>
        static public long GetFileSize(string filePath)
        {
            if (IsDir(filePath))
            {
                return FileHandler.GetDirectorySize(filePath);
            }
            else if (IsFile(filePath))
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(filePath);
                return fi.Length;
            }
            else
            {
                Logger.Default.Error("文件不存在：{0}", filePath);
                return -1;
            }
        }

        /// <summary>
        /// Adds GetFileSize for each entry, so each missing path subtracts 1: a 100-byte file plus
        /// a missing one sums to 99, and folders add their full recursive size.
        /// </summary>
        static public long GetFilesSize(string[] files)
        {
            long size = 0;
            foreach (string file in files)
            {
                size += FileHandler.GetFileSize(file);
            }
            return size;
        }

        /// <summary>
        /// Goes through MoveDir, so a rename onto another root becomes copy-and-delete, and a
        /// same-root rename gets MoveDir's retries.
        /// </summary>
        static public bool RenameDir(string src, string dest)
        {
            var ret = FileHandler.MoveDir(src, dest);
            return ret.Code == FileErrorCode.OK;
        }

        /// <summary>
        /// Any null or empty part makes it log and return an empty string instead of combining.
        /// Otherwise Path.Combine rules apply, so a later rooted part discards earlier ones:
        /// ("C:\a", "D:\b") gives "D:\b".
        /// </summary>
        static public string Combine(params string[] paths)
        {
            string s = string.Empty;
            try
            {
                for (int i = 0; i < paths.Length; i++)
                {
                    if (String.IsNullOrEmpty(paths[i]))
                    {
                        Logger.Default.Error("Some path is empty! Combine " + JsonHelper.ToJson(paths));
                        return s;
                    }
                }

                s = System.IO.Path.Combine(paths);
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "Combine " + JsonHelper.ToJson(paths));
            }
            return s;
        }

        /// <summary>
        /// Clears the read-only flag on a single file, or on every file and subfolder at any depth
        /// below a folder, leaving the folder's own attributes unchanged. The first error stops the
        /// rest of the pass and is only logged.
        /// </summary>
        static public void RemoveReadOnlyAttr(string path)
        {
            try
            {
                if (IsFile(path))
                {
                    FileInfo fileInfo = new FileInfo(path);
                    if (fileInfo.Exists)
                    {
                        fileInfo.IsReadOnly = false;
                    }
                }

                if (IsDir(path))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(path);
                    foreach (FileInfo fileInfo in dirInfo.GetFiles("*.*", System.IO.SearchOption.AllDirectories))
                    {
                        if (fileInfo.Exists)
                        {

                            fileInfo.IsReadOnly = false;
                        }
                    }
                    foreach (DirectoryInfo subDirInfo in dirInfo.GetDirectories("*.*", System.IO.SearchOption.AllDirectories))
                    {
                        if (subDirInfo.Exists)
                        {
                            subDirInfo.Attributes = subDirInfo.Attributes & ~FileAttributes.ReadOnly;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "RemoveReadOnlyAttr");
            }
        }

        /// <summary>
        /// Converts the local last-write time to a Unix timestamp through TimeHelper; a missing
        /// file or an error returns 0.
        /// </summary>
        static public long GetFileLastTime(string file)
        {
            try
            {
                if (!IsFile(file))
                    return 0; // use 0

                return TimeHelper.GetUNIXTimeStampFromLocalDateTime(System.IO.File.GetLastWriteTime(file));
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "GetFileLastTime");
                return 0;
            }
        }

        /// <summary>
        /// Same as GetFileLastTime but for the creation time, and errors are logged with the same
        /// "GetFileLastTime" text.
        /// </summary>
        static public long GetFileCreateTime(string file)
        {
            try
            {
                if (!IsFile(file))
                    return 0; // use 0

                return TimeHelper.GetUNIXTimeStampFromLocalDateTime(System.IO.File.GetCreationTime(file));
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "GetFileLastTime");
                return 0;
            }
        }

        /// <summary>
        /// Builds a one-line report of the path's size and its drive's free space in MB, followed
        /// by WindowsSystemHelper.GetSysInfo(). A missing path has size -1, which GetSizeMb shows
        /// as 0.
        /// </summary>
        static public string GetFileSysDes(string path)
        {
            float fileSize = GetSizeMb(FileHandler.GetFileSize(path));
            float freeDiskSize = GetSizeMb(FileHandler.GetHardDiskFreeSpace(path));

            return string.Format("FileSize:{0} MB,FreeDisksize:{1} MB, {2}", fileSize, freeDiskSize, WindowsSystemHelper.GetSysInfo());
        }

        /// <summary>
        /// Takes free space from the drive of files[0], so the array needs at least one entry or
        /// the index throws.
        /// </summary>
        static public string GetFilesSysDes(string[] files)
        {
            float fileSize = GetSizeMb(FileHandler.GetFilesSize(files));
            float freeDiskSize = GetSizeMb(FileHandler.GetHardDiskFreeSpace(files[0]));

            return string.Format("FileSize:{0} MB,FreeDisksize:{1} MB, {2}", fileSize, freeDiskSize, WindowsSystemHelper.GetSysInfo());
        }

        /// <summary>
        /// Keeps two decimals by scaling by 100 before the integer divisions and dividing by 100 as
        /// a float, and shows any positive size below 0.01 MB as 0.01. Example: 1,572,864 bytes
        /// gives 157,286,400 / 1,048,576 = 150, then 1.5; 5,000 bytes gives 0, then 0.01.
        /// </summary>
        static public float GetSizeMb(long bytes)
        {
            float size = (((bytes * 100) / 1024) / 1024) / 100f;
            if(size < 0.01 && bytes > 0){
              size = 0.01f;
            }
            return size;
        }

        /// <summary>
        /// Rewrites fileName in place to the first name free as both file and folder, trying
        /// name(0).ext, name(1).ext and so on in the same folder; a name already free is left as
        /// is. Example: with "a.txt" and "a(0).txt" taken, the result is "a(1).txt".
        /// </summary>
        static public void GetNoExistName(ref string fileName)
        {
            string filenameWithoutExt = GetFileNameWithoutExt(fileName);
            string fileDir = GetFileDir(fileName);
            string fileExt = GetExtension(fileName);
            int count = 0;
            while (IsDir(fileName) || IsFile(fileName))
            {
                fileName = Path.Combine(fileDir, filenameWithoutExt + "(" + count + ")" + fileExt);
                count++;
            }
        }

        /// <summary>
        /// The result includes the leading dot, such as ".txt", and is empty when the name has no
        /// extension.
        /// </summary>
        static public string GetExtension(string file)
        {
            return Path.GetExtension(file);
        }

        /// <summary>
        /// 磁盘剩余空间是否大于文件大小
        /// </summary>
        static public bool CheckDiskFreeSpace(string filePath, long fileSize)
        {
            // Needs fileSize plus a 5 * 1024 * 1024 = 5,242,880-byte margin to stay below the free
            // space. Example: 100 MB free and a 96 MB file need 101 MB, so the result is false; a
            // free space of 0 returns true.
            long ava = FileHandler.GetHardDiskFreeSpace(filePath);
            return !(ava > 0 && ava <= (fileSize + 5 * 1024 * 1024));
        }

        /// <summary>
        /// Returns the string from HashHelper.ComputeFile, or an empty string for a missing file or
        /// any error.
        /// </summary>
        public static string GetMd5HashFromFile(string fileName)
        {
            if (!IsFile(fileName))
                return string.Empty;
            try
            {
                return HashHelper.ComputeFile(fileName);
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "GetMD5HashFromFile:" + fileName);
                return string.Empty;
            }
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so checkMd5 must use the same letter case
        /// as HashHelper's output. A missing file yields an empty hash, which matches only an empty
        /// checkMd5.
        /// </summary>
        public static bool CheckFileMd5(string fileName, string checkMd5)
        {
            string fileMd5 = GetMd5HashFromFile(fileName);

            if (!fileMd5.Equals(checkMd5))
            {
                Logger.Default.Error("[CheckFileMd5] fileName:" + fileName + " fileMd5:" + fileMd5 + " checkMd5:" + checkMd5);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Steps into the single child when path holds exactly one subfolder and no files; it
        /// descends only one level, and a missing path throws.
        /// </summary>
        public static DirectoryInfo GetOnlyOneSubDirOrSelf(string path)
        {
            var dirInfo = new DirectoryInfo(path);
            var fileInfos = dirInfo.GetFiles();
            var dirInfos = dirInfo.GetDirectories();
            if (fileInfos.Length == 0 && dirInfos.Length == 1)
            {
                return dirInfos[0];
            }
            else
            {
                return dirInfo;
            }
        }

        /// <summary>
        /// Compares files by size first, then takes an equal last-write timestamp as a match and
        /// hashes both contents only when the timestamps differ. Folders are compared by recursing
        /// into every entry of path1 only, so extra entries in path2 still count as equal, and a
        /// path1 that does not exist counts as equal to anything.
        /// </summary>
        public static bool EqualPath(string path1, string path2)
        {
            if (IsFile(path1))
            {
                if (!IsFile(path2))
                    return false;
                if (GetFileSize(path1) != GetFileSize(path2))
                    return false;
                if (GetFileLastTime(path1) == GetFileLastTime(path2))
                    return true;
                // Two failed hash reads both return an empty string and so compare as equal.
                if (GetMd5HashFromFile(path1) != GetMd5HashFromFile(path2))
                    return false;
                return true;
            }
            else if (IsDir(path1))
            {
                if (!IsDir(path2))
                    return false;
                var dir = new DirectoryInfo(path1);
                foreach (var subDir in dir.GetDirectories())
                {
                    if (!EqualPath(Combine(path1, subDir.Name), Combine(path2, subDir.Name)))
                        return false;
                }

                foreach (var file in dir.GetFiles())
                {
                    if (!EqualPath(Combine(path1, file.Name), Combine(path2, file.Name)))
                        return false;
                }

                return true;
            }
            else
            {
                return true;
            }
        }
    }
}
