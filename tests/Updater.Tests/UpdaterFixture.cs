/*
 * Sets up one shared test environment for the "updater" xUnit collection. It creates a unique temp
 * folder, points XDG_DATA_HOME inside it, starts a local server rooted at its www folder, and
 * writes update.conf and app.conf with every URL aimed at that server. The config files and
 * DCWebUrl are set before InitialApp is called. Tests then use NewDir, Serve, InstallProduct and
 * WaitPosts on this shared state, and Dispose stops the server.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Threading;
using Lanvato.Core.Utils;
using Microsoft.CSharp;
using Updater.Helper;
using Updater.Manager;
using Updater.Manager.DC;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// Local data under a temp XDG_DATA_HOME, a server stand-in that update.conf and app.conf
    /// point at, and InitialApp run once, as the start runs it.
    /// </summary>
    public class UpdaterFixture : IDisposable
    {
        public LauncherServer.LauncherServer Server { get; }
        public string Temp { get; }
        public string ProductConfigDir { get; }

        public UpdaterFixture()
        {
            // Makes relative paths used later in the process resolve against the test output
            // folder rather than the runner's start folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Temp = Path.Combine(Path.GetTempPath(), "updater-tests-" + Guid.NewGuid().ToString("N"));
            // The variable is process-wide, so every test in the process sees data under Temp.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
            Server = new LauncherServer.LauncherServer(Path.Combine(Temp, "www"));
            Server.Start();

            var updateDir = Path.Combine(Temp, "data", "Zenvalor", "MCLauncherUpdater", "update");
            Directory.CreateDirectory(updateDir);
            File.WriteAllText(Path.Combine(updateDir, "update.conf"), "{\"BaseUrl\":\"" + Server.Url + "\",\"TargetPatchList\":\"patchlist.txt\"," +
                "\"NoticePrefix\":\"" + Server.Url + "/notice/\",\"CdnUrl\":\"" + Server.Url + "/cdn\"}");
            File.WriteAllText(Path.Combine(updateDir, "app.conf"), "{\"LogUpdateUrl\":\"" + Server.Url + "/salog/update\",\"LogCrashUrl\":\"" + Server.Url +
                "/salog\",\"UrgentLogUrl\":\"" + Server.Url + "/urgent-log\",\"CommonSettingServer\":\"" + Server.Url + "\"}");
            DCManager.Instance.DCWebUrl = Server.Url;
            ProductConfigDir = Path.Combine(Temp, "data", "Zenvalor", "MCLauncher", "config");
            Directory.CreateDirectory(ProductConfigDir);

            UpdateManager.Instance.InitialApp();
        }

        public string NewDir(string name)
        {
            // The suffix is the first 6 hex digits of a new Guid, so repeated NewDir("install")
            // calls get separate folders such as install-3f9a1c.
            var dir = Path.Combine(Temp, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public void Serve(string path, byte[] content)
        {
            // path is taken relative to Server.Root, and parent folders are created first so
            // nested paths work. An existing file is overwritten.
            var file = Path.Combine(Server.Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, content);
        }

        /// <summary>
        /// Makes an install folder with the product exe of the given file version, and points
        /// install.txt at it. When started, the exe writes started.txt into its work directory.
        /// </summary>
        public string InstallProduct(string version)
        {
            var dir = NewDir("install");
            // The version goes into both the file-version attribute and the text the exe writes,
            // so started.txt shows which build ran.
            var source = "[assembly: System.Reflection.AssemblyFileVersion(\"" + version + "\")]\n" +
                "class Product { static void Main() { System.IO.File.WriteAllText(\"started.txt\", \"" + version + "\"); } }";
            var options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(dir, UpdateManager.ProductName + ".exe") };
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
            // On failure, the assertion message lists every compiler error.
            Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
            // Each call overwrites install.txt, so the most recent install is the one it points
            // at.
            File.WriteAllText(Path.Combine(ProductConfigDir, "install.txt"), dir);
            return dir;
        }

        /// <summary>
        /// Waits up to five seconds for count bodies posted to path.
        /// </summary>
        public System.Collections.Generic.List<string> WaitPosts(string path, int count)
        {
            // Polls at most 50 times at 100 ms each, about five seconds, and stops early once
            // count posts are seen. Fewer may be returned, so callers check the count.
            for (int i = 0; i < 50 && Server.Posts(path).Count < count; i++)
            {
                Thread.Sleep(100);
            }
            return Server.Posts(path);
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    /// <summary>
    /// Tests in this collection share one fixture instance and do not run in parallel with each
    /// other.
    /// </summary>
    [CollectionDefinition("updater")]
    public class UpdaterCollection : ICollectionFixture<UpdaterFixture> { }
}
