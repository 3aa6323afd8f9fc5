using System;
using System.IO;
using Xunit;

namespace LanvatoCoreUtils.Tests
{
    /// <summary>
    /// One server stand-in over a temp root for the whole run; the work directory is the output
    /// folder, where the stand-ins ext/7z/7z.exe and cmd/cmd.exe sit.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public LauncherServer.LauncherServer Server { get; }
        public string Temp { get; }

        public ServerFixture()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // cmd.exe is found on PATH, as on Windows.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cmd") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Temp = Path.Combine(Path.GetTempPath(), "coreutils-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Temp);
            Lanvato.Core.Utils.Logger.Default.Init(Path.Combine(Temp, "log"), NLog.LogLevel.Debug);
            Server = new LauncherServer.LauncherServer(Path.Combine(Temp, "www"));
            Server.Start();
        }

        /// <summary>A new empty folder under the run's temp root.</summary>
        public string NewDir(string name)
        {
            var dir = Path.Combine(Temp, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Puts content at the server's path and returns its url.</summary>
        public string Serve(string path, byte[] content)
        {
            var file = Path.Combine(Server.Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, content);
            return Server.Url + "/" + path;
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
