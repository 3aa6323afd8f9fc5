/*
 * Checks Configuration, FileHandler and AppMutexHelper against real files and folders, each test
 * working in a folder it gets from the fixture's NewDir. The fixture comes in through the
 * constructor and is shared by the "server" collection, whose test classes xUnit does not run in
 * parallel with one another. Most tests build a small tree, call one FileHandler method and assert
 * both the returned code and what is left on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanvato.Core.Utils;
using Xunit;

namespace LanvatoCoreUtils.Tests
{
    /// <summary>
    /// These defaults are expected both in a new object and in the file that Create writes.
    /// </summary>
    public class SampleConfig : Configuration
    {
        public string Name { get; set; } = "default";
        public int Count { get; set; } = 3;
    }

    [Collection("server")]
    public class FilesAndConfigTests
    {
        private readonly ServerFixture m_fx;

        public FilesAndConfigTests(ServerFixture fx)
        {
            m_fx = fx;
        }

        [Fact]
        public void Config_CreatesDefaultsThenLoadsWhatWasSaved()
        {
            var file = Path.Combine(m_fx.NewDir("config"), "sub", "app.conf");
            var config = Configuration.Create<SampleConfig>(file);
            Assert.Equal("default", config.Name);
            // Create wrote the defaults into a folder that did not exist yet; the match relies on
            // indented JSON with a space after the colon.
            Assert.Contains("\"Count\": 3", File.ReadAllText(file));

            config.Name = "changed";
            config.Save();
            // A second Create reads the saved value instead of the defaults.
            Assert.Equal("changed", Configuration.Create<SampleConfig>(file).Name);

            File.WriteAllText(file, "{ not json");
            // Unparsable content falls back to the defaults rather than throwing.
            Assert.Equal("default", Configuration.Create<SampleConfig>(file).Name);
        }

        [Fact]
        public void Read_ReportsMissingAndTooBigFiles()
        {
            var dir = m_fx.NewDir("read");
            var file = Path.Combine(dir, "a.txt");
            // Non-ASCII text must survive a write and read round trip, so both sides must use the
            // same encoding.
            Assert.Equal(FileErrorCode.OK, FileHandler.Write(file, "héllo").Code);
            Assert.Equal("héllo", FileHandler.Read(file).Data);

            Assert.Equal(FileErrorCode.NotExist, FileHandler.Read(Path.Combine(dir, "none.txt")).Code);

            var big = Path.Combine(dir, "big.bin");
            // One byte over 10 MB (10*1024*1024+1 = 10,485,761 bytes) must give TooBig with null
            // Data, so the size limit lies at or below 10,485,760.
            File.WriteAllBytes(big, new byte[10 * 1024 * 1024 + 1]);
            var res = FileHandler.ReadBytes(big);
            Assert.Equal(FileErrorCode.TooBig, res.Code);
            Assert.Null(res.Data);
        }

        [Fact]
        public void CopyMoveDeleteAndList_WorkOnTrees()
        {
            var dir = m_fx.NewDir("tree");
            var src = Path.Combine(dir, "src");
            FileHandler.CreateDir(Path.Combine(src, "sub"));
            File.WriteAllText(Path.Combine(src, "a.txt"), "a");
            File.WriteAllText(Path.Combine(src, "sub", "b.TXT"), "b");
            File.WriteAllText(Path.Combine(src, "sub", "c.bin"), "c");

            var copy = Path.Combine(dir, "copy");
            Assert.Equal(FileErrorCode.OK, FileHandler.CopyDir(src, copy).Code);
            // The two paths differ, so a true result means EqualPath judges the trees alike by
            // something other than their path strings.
            Assert.True(FileHandler.EqualPath(src, copy));

            var files = new List<string>();
            FileHandler.GetFilesByExtension(ref files, copy, ".txt");
            // The ".txt" pattern also matches b.TXT, so the extension match ignores case; relative
            // paths come back with '/' as the separator.
            Assert.Equal(new[] { "a.txt", "sub/b.TXT" }, files.Select(x => FileHandler.GetRelativePath(copy, x)).OrderBy(x => x));

            var moved = Path.Combine(dir, "moved", "inner");
            // The parent folder "moved" does not exist yet, so MoveDir has to create it.
            Assert.Equal(FileErrorCode.OK, FileHandler.MoveDir(copy, moved).Code);
            Assert.False(FileHandler.IsDir(copy));
            // After the move, the old location reports NotExist.
            Assert.Equal(FileErrorCode.NotExist, FileHandler.MoveFile(Path.Combine(copy, "a.txt"), Path.Combine(dir, "x")).Code);

            var name = Path.Combine(moved, "a.txt");
            FileHandler.GetNoExistName(ref name);
            // A taken name gets "(0)" before the extension: a.txt becomes a(0).txt.
            Assert.Equal(Path.Combine(moved, "a(0).txt"), name);

            Assert.Equal(FileErrorCode.OK, FileHandler.Delete(moved).Code);
            Assert.False(FileHandler.IsDir(moved));
            // Deleting a path that is already gone still returns OK.
            Assert.Equal(FileErrorCode.OK, FileHandler.Delete(moved).Code);
        }

        [Fact]
        public void Combine_WithAnEmptyPartGivesEmpty()
        {
            Assert.Equal(Path.Combine("a", "b"), FileHandler.Combine("a", "b"));
            // An empty or null part makes Combine return an empty string instead of a partial
            // path.
            Assert.Equal(string.Empty, FileHandler.Combine("a", "", "b"));
            Assert.Equal(string.Empty, FileHandler.Combine("a", null));
        }

        [Fact]
        public void SyncDir_KeepsNewerTargetAndDeletesExtras()
        {
            var dir = m_fx.NewDir("sync");
            var src = Path.Combine(dir, "src");
            var dst = Path.Combine(dir, "dst");
            FileHandler.CreateDir(Path.Combine(src, "keep"));
            FileHandler.CreateDir(Path.Combine(dst, "extra"));
            File.WriteAllText(Path.Combine(src, "old.txt"), "source");
            File.WriteAllText(Path.Combine(src, "new.txt"), "source");
            File.WriteAllText(Path.Combine(src, "keep", "k.txt"), "k");
            File.WriteAllText(Path.Combine(dst, "old.txt"), "target");
            File.WriteAllText(Path.Combine(dst, "new.txt"), "target");
            File.WriteAllText(Path.Combine(dst, "gone.txt"), "x");
            File.WriteAllText(Path.Combine(dst, "extra", "e.txt"), "e");
            // The target's old.txt is an hour older than the source and gets overwritten; new.txt
            // is an hour newer and is kept.
            File.SetLastWriteTime(Path.Combine(dst, "old.txt"), DateTime.Now.AddHours(-1));
            File.SetLastWriteTime(Path.Combine(dst, "new.txt"), DateTime.Now.AddHours(1));

            Assert.Equal(FileErrorCode.OK, FileHandler.SyncDir(src, dst).Code);

            Assert.Equal("source", File.ReadAllText(Path.Combine(dst, "old.txt")));
            Assert.Equal("target", File.ReadAllText(Path.Combine(dst, "new.txt")));
            // Files and folders present only in the target are removed.
            Assert.False(File.Exists(Path.Combine(dst, "gone.txt")));
            Assert.False(Directory.Exists(Path.Combine(dst, "extra")));
            Assert.True(File.Exists(Path.Combine(dst, "keep", "k.txt")));
        }

        [Fact]
        public void ValidatePermissions_MovesTheFolderAndBack()
        {
            var dir = m_fx.NewDir("perm");
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            // A writable folder gives true, and its content is still in place afterwards.
            Assert.True(FileHandler.ValidatePermissions(dir));
            Assert.True(File.Exists(Path.Combine(dir, "a.txt")));

            // The root cannot be renamed to a sibling, so every attempt fails.
            Assert.False(FileHandler.ValidatePermissions(Path.GetPathRoot(dir)));
        }

        [Fact]
        public void Md5AndDiskSpace_AreReadFromTheFile()
        {
            var file = Path.Combine(m_fx.NewDir("md5"), "a.txt");
            File.WriteAllText(file, "abc");
            // This is the MD5 of "abc"; the comparison is case-sensitive, so only the lowercase
            // form matches, and a missing file gives false.
            Assert.True(FileHandler.CheckFileMd5(file, "900150983cd24fb0d6963f7d28e17f72"));
            Assert.False(FileHandler.CheckFileMd5(file, "900150983CD24FB0D6963F7D28E17F72"));
            Assert.False(FileHandler.CheckFileMd5(file + ".none", "900150983cd24fb0d6963f7d28e17f72"));

            Assert.True(FileHandler.GetHardDiskFreeSpace(file) > 0);
            Assert.True(FileHandler.CheckDiskFreeSpace(file, 1));
            // A need of 1 is met by any disk with free space, while long.MaxValue / 2 (about
            // 4.6e18) is met by none.
            Assert.False(FileHandler.CheckDiskFreeSpace(file, long.MaxValue / 2));
        }

        [Fact]
        public void LinkDir_MakesALinkThroughCmd()
        {
            var dir = m_fx.NewDir("link");
            var src = Path.Combine(dir, "src");
            FileHandler.CreateDir(src);
            File.WriteAllText(Path.Combine(src, "a.txt"), "a");
            var dst = Path.Combine(dir, "dst");

            // The link target did not exist beforehand; after linking, the source file is readable
            // through it.
            Assert.Equal(FileErrorCode.OK, FileHandler.LinkDir(src, dst).Code);
            Assert.Equal("a", File.ReadAllText(Path.Combine(dst, "a.txt")));

            Assert.Equal(FileErrorCode.NotExist, FileHandler.LinkDir(Path.Combine(dir, "none"), dst).Code);
            // A target containing a quote must come back as the Exception code, not as a thrown
            // exception.
            Assert.Equal(FileErrorCode.Exception, FileHandler.LinkDir(src, dst + "\"x").Code);
        }

        [Fact]
        public void CheckAppMutex_OnlyTheFirstOwnerGetsTrue()
        {
            var id = "coreutils-test-" + Guid.NewGuid().ToString("N");
            // A random id keeps runs from clashing; the second call in the same process finds the
            // name already taken.
            Assert.True(AppMutexHelper.CheckAppMutex(id));
            Assert.False(AppMutexHelper.CheckAppMutex(id));
        }
    }
}
