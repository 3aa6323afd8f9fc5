/*
 * Exercises process launching and archiving with real shell commands and the archiver in the test
 * output folder. Process tests run short /bin/sh, /bin/sleep and /bin/echo commands through
 * Executer and ProcessManager, then check exit codes, redirected output, timeouts and game-process
 * tracking. Archive tests build a small folder tree with MakeTree and pack it with SevenZipHelper
 * as 7z, zip or tar.gz. They unpack it next to the source and compare file contents. The shared
 * ServerFixture supplies temp folders and sets the working directory and PATH that the helpers
 * depend on.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lanvato.Core.Utils;
using Lanvato.Core.Utils.ProcessMgr;
using Lanvato.Core.Utils.SevenZ;
using Xunit;

namespace LanvatoCoreUtils.Tests
{
    /// <summary>
    /// Joining the "server" collection gives this class the one shared ServerFixture. It also runs
    /// these tests one after another with the other classes in that collection, so the singleton
    /// managers are never used by two tests at once.
    /// </summary>
    [Collection("server")]
    public class ProcessAndArchiveTests
    {
        private readonly ServerFixture m_fx;

        public ProcessAndArchiveTests(ServerFixture fx)
        {
            m_fx = fx;
        }

        [Fact]
        public void RunAndWait_RedirectsOutputAndReturnsTheExitCode()
        {
            var lines = new List<string>();
            // The script prints "out", then an empty line, then exits with 3. The callback may run
            // on output-reading threads, so additions to the list are locked.
            var code = Executer.RunAndWait("/bin/sh", "-c \"echo out; echo; exit 3\"", null, ProcessType.Normal, redirectLog: x => { lock (lines) lines.Add(x); });
            Assert.Equal(3, code);
            // Lines can arrive after RunAndWait returns, so a short pause lets them land before
            // the list is read. The expected single "out" shows that the empty line is not passed
            // to redirectLog.
            Thread.Sleep(200);
            Assert.Equal(new[] { "out" }, lines);

            // A 100 ms timeout on a 2 s sleep is expected to give -1, and so is a program that
            // cannot be started.
            Assert.Equal(-1, Executer.RunAndWait("/bin/sleep", "2", null, ProcessType.Normal, timeout: 100));
            Assert.Equal(-1, Executer.RunAndWait("/no/such/program", "", null, ProcessType.Normal));
        }

        [Fact]
        public void Run_TracksTheProcessUntilItExits()
        {
            var exited = new ManualResetEventSlim();
            // GameProcess is the type that HasLaunchGameProcess reports on. The exit handler sets
            // the event, so the test can wait for the process to end.
            var process = Executer.Run("/bin/sleep", "1", (s, e) => exited.Set(), ProcessType.GameProcess);
            Assert.NotNull(process);
            Assert.True(ProcessManager.IsProcessRunning(process));
            Assert.True(ProcessManager.Instance.HasLaunchGameProcess());
            // sleep 1 should end well within the 5 s wait, and after that the process must no
            // longer count as a running game process.
            Assert.True(exited.Wait(5000));
            Assert.False(ProcessManager.Instance.HasLaunchGameProcess());
            // A process that failed to start is swept too.
            Assert.Null(Executer.Run("/no/such/program", "", null, ProcessType.GameProcess));
            Assert.False(ProcessManager.Instance.HasLaunchGameProcess());
        }

        [Fact]
        public void ProcessWithOutput_ReadsStdoutAndCmd()
        {
            // Standard output is returned unchanged, trailing newline included.
            Assert.Equal("hello\n", ProcessManager.RunProcessWithOutPut("/bin/echo", "hello"));
            // The text is run as a command line through cmd.exe, which the fixture puts first on
            // PATH.
            Assert.Contains("from cmd", ProcessManager.RunCMDProcessWithOutPut("echo from cmd"));

            // Much output on stderr does not block the command.
            string output = null;
            // The command writes 200000 bytes to stderr before printing "out". It runs on a
            // background thread, so a hang fails the Join below instead of stalling the whole run.
            var run = new Thread(() => output = ProcessManager.RunCMDProcessWithOutPut("yes e | head -c 200000 >&2; echo out")) { IsBackground = true };
            run.Start();
            Assert.True(run.Join(20000));
            Assert.Contains("out", output);
            // More than 200000 characters means the stderr bytes are expected in the returned text
            // along with "out".
            Assert.True(output.Length > 200000);
        }

        [Fact]
        public void KillProcessByName_EndsTheRunningProcess()
        {
            // sleep 30 outlives the test unless the kill below ends it.
            var process = Executer.Run("/bin/sleep", "30", null, ProcessType.Normal);
            Assert.NotEmpty(ProcessManager.GetProcessByName("sleep"));
            ProcessManager.KillProcessByName("sleep");
            Assert.True(process.WaitForExit(5000));
        }

        /// <summary>
        /// Builds data/a.txt ("alpha") and data/sub/b.txt ("beta") inside a new, uniquely named
        /// folder and returns the data path. Archives and output folders can then sit beside it in
        /// the same parent.
        /// </summary>
        private string MakeTree(string name)
        {
            var src = Path.Combine(m_fx.NewDir(name), "data");
            FileHandler.CreateDir(Path.Combine(src, "sub"));
            File.WriteAllText(Path.Combine(src, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "beta");
            return src;
        }

        [Fact]
        public void SevenZ_ZipsAndUnzipsAFolder()
        {
            var src = MakeTree("7z");
            var archive = Path.Combine(Path.GetDirectoryName(src), "data.7z");
            // With zipTopDir false the archive holds what is inside data rather than the data
            // folder itself, which is why b.txt is read from out/sub below.
            Assert.Equal(0, new SevenZipHelper().ZipSync(src, archive, ZipType.SevenZ, zipTopDir: false));

            var target = Path.Combine(Path.GetDirectoryName(src), "out");
            var unzip = new SevenZipHelper();
            // needDelete asks for the archive to be removed after a successful unpack, which the
            // File.Exists check below confirms.
            Assert.Equal(0, unzip.UnZipSync(archive, target, ZipType.SevenZ, needDelete: true));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
            Assert.False(File.Exists(archive));

            // One run per instance.
            Assert.Equal((int)SevenZipErrorCode.InstanceIsWorking, unzip.UnZipSync(archive, target));
        }

        [Fact]
        public void UnZipAsync_ReportsFromTheArchiverExit()
        {
            var src = MakeTree("unzipasync");
            var archive = Path.Combine(Path.GetDirectoryName(src), "data.7z");
            // Default arguments pack the data folder itself, so the unpacked output holds
            // out/data/sub/b.txt.
            Assert.Equal(0, new SevenZipHelper().ZipSync(src, archive));
            var target = Path.Combine(Path.GetDirectoryName(src), "out");
            var done = new ManualResetEventSlim();
            int code = -99, thread = 0;
            // The callback records its thread id, and the check below expects it to differ from
            // the test thread.
            Assert.Equal(0, new SevenZipHelper().UnZipAsync(archive, target, ZipType.SevenZ, (p, c) => { code = c; thread = Thread.CurrentThread.ManagedThreadId; done.Set(); }));
            Assert.True(done.Wait(20000));
            Assert.Equal(0, code);
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, thread);
            Assert.Equal("beta", File.ReadAllText(Path.Combine(target, "data", "sub", "b.txt")));
        }

        [Fact]
        public void TarGz_RoundTrips()
        {
            var src = MakeTree("targz");
            var archive = Path.Combine(Path.GetDirectoryName(src), "data.tar.gz");
            Assert.Equal(0, new SevenZipHelper().ZipSync(src, archive, ZipType.TarGZ));
            // Packing tar.gz is expected to leave no intermediate data.tar.tar beside the source.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(src), "data.tar.tar")));

            var target = Path.Combine(Path.GetDirectoryName(src), "out");
            Assert.Equal(0, new SevenZipHelper().UnZipSync(archive, target, ZipType.TarGZ));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "data", "a.txt")));
        }

        [Fact]
        public void UnZip_OfAMissingArchiveSaysSo()
        {
            var helper = new SevenZipHelper();
            // A missing archive gives FileNotExist, and ErrorMsg is expected to contain "-3".
            Assert.Equal((int)SevenZipErrorCode.FileNotExist, helper.UnZipSync(Path.Combine(m_fx.Temp, "none.7z")));
            Assert.Contains("-3", helper.ErrorMsg);
            // A failed run keeps the archive even when asked to delete it.
            var bad = MakeTree("bad") + "/a.txt";
            // a.txt is plain text, so unpacking it as 7z is expected to fail with code 2 and leave
            // the file in place.
            Assert.Equal(2, new SevenZipHelper().UnZipSync(bad, Path.Combine(m_fx.Temp, "bad-out"), ZipType.SevenZ, needDelete: true));
            Assert.True(File.Exists(bad));
        }

        [Fact]
        public void ZipAsync_ChecksTheArchiveAndReportsItsCode()
        {
            var src = MakeTree("async");
            var archive = Path.Combine(Path.GetDirectoryName(src), "data.zip");
            var done = new ManualResetEventSlim();
            var code = -99;
            var helper = new SevenZipHelper();
            // ZipAsync returns 0 once started, and the archiver's own result arrives through the
            // callback.
            Assert.Equal(0, helper.ZipAsync(src, archive, ZipType.Zip, (p, c) => { code = c; done.Set(); }));
            Assert.True(done.Wait(20000));
            Assert.Equal(0, code);
            Assert.True(File.Exists(archive));
        }

        [Fact]
        public void ZipAsync_CancelReportsCancel()
        {
            var src = MakeTree("cancel");
            // A 64 MiB file packed with -mx=9 keeps the archiver busy, so the Cancel call right
            // after the start lands while it is still running.
            File.WriteAllBytes(Path.Combine(src, "big.bin"), new byte[64 * 1024 * 1024]);
            var done = new ManualResetEventSlim();
            var code = -99;
            var helper = new SevenZipHelper();
            // Cancel is reported through CancelFinishedEvent. Both the code it passes and
            // helper.ErrorCode must read Cancel.
            helper.CancelFinishedEvent += (p, c) => { code = c; done.Set(); };
            helper.ZipAsync(src, Path.Combine(Path.GetDirectoryName(src), "data.7z"), ZipType.SevenZ, otherArgs: "-mx=9");
            helper.Cancel();
            Assert.True(done.Wait(20000));
            Assert.Equal((int)SevenZipErrorCode.Cancel, code);
            Assert.Equal((int)SevenZipErrorCode.Cancel, helper.ErrorCode);
        }
    }
}
