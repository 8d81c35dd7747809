/*
 * Tests FrameworkHelper: version checks against registry keys, starting the launcher, running an
 * installer, downloading a file, running a command and deleting a file. The registry tests lay NDP
 * keys as values.xml folders under a fresh temp root and expect later checks to see what an
 * installer writes there. The other tests use a throwaway local HTTP listener, the shell and temp
 * files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Telnolia.AutoUpgrade.Framework.Tests
{
    // Mono keeps the registry in the folder that MONO_REGISTRY_PATH names, read at the first registry use.
    // The tests of this class run one after another, each on the NDP keys that it lays there.
    public class RegistryTests
    {
        /// <summary>
        /// A new Guid per test run keeps this registry folder apart from any other run's.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid());
        /// <summary>
        /// The install test expects the installer's NET Framework Setup\NDP\v4\Full key to land
        /// under this lower-case path.
        /// </summary>
        static readonly string Ndp = Path.Combine(Root, "LocalMachine/software/microsoft/net framework setup/ndp");

        static RegistryTests()
        {
            // Setting it in the static constructor puts the path in place before any test of this
            // class makes its first registry call.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Root);
        }

        public RegistryTests()
        {
            // xUnit builds a new instance for each test, so every test starts from an empty
            // registry and sees only the keys it lays.
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
        }

        /// <summary>
        /// Writes a whole values.xml, so a key holds just the last value laid in it. For example,
        /// Lay("v4/full", "Version", "string", "4.8.04084") writes Ndp/v4/full/values.xml.
        /// </summary>
        static void Lay(string key, string name, string type, string value)
        {
            string dir = Path.Combine(Ndp, key);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "values.xml"),
                $"<values><value name=\"{name}\" type=\"{type}\">{value}</value></values>");
        }

        [Fact]
        public void VersionIsReadFromSubKeysOfV4()
        {
            Lay("v4/full", "Version", "string", "4.8.04084");
            Assert.True(FrameworkHelper.GetDotNetVersion("4.0"));
        }

        [Fact]
        public void OnlyV35IsBelow40()
        {
            Lay("v3.5", "Version", "string", "3.5.30729.4926");
            Assert.False(FrameworkHelper.GetDotNetVersion("4.0"));
        }

        [Fact]
        public void ReleaseIsComparedWithGivenOne()
        {
            // 1033 holds only a Release and 2052 only a Version. The release 528040 meets 528040
            // but is below 533320.
            Lay("v4/full/1033", "Release", "int", "528040");
            Lay("v4/full/2052", "Version", "string", "4.8.04084");
            Assert.True(FrameworkHelper.GetDotNetVersion(528040));
            Assert.False(FrameworkHelper.GetDotNetVersion(533320));
        }

        [Fact]
        public void ReleaseIsFalseWithoutFull()
        {
            Lay("v3.5", "Version", "string", "3.5.30729.4926");
            Assert.False(FrameworkHelper.GetDotNetVersion(528040));
        }

        [Fact]
        public void LauncherStartsAppWhenV4IsThere()
        {
            Lay("v4/full", "Version", "string", "4.8.04084");
            // Runs the launcher under mono from the test output folder and captures its output to
            // see the app's start line.
            var start = new ProcessStartInfo("mono", "Telnolia.AutoUpgrade.Framework.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process launcher = Process.Start(start))
                Assert.Contains("Telnolia.AutoUpgrade.Core.Test started", launcher.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void InstallFrameworkRunsInstallerThenChecksAgain()
        {
            Lay("v3.5", "Version", "string", "3.5.30729.4926");
            string setup = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");
            // The app writes no NDP keys, so a check after running it still finds only v3.5.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Telnolia.AutoUpgrade.Core.Test.exe"), setup);
            Assert.False(FrameworkHelper.InstallFramework(setup));
            // Copying to the same name works only because the first call removed setup; File.Copy
            // without overwrite throws when the target exists.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ndp48-x86-x64-allos-enu.exe"), setup);
            Assert.True(FrameworkHelper.InstallFramework(setup));
            Assert.False(File.Exists(setup));
            Assert.Contains("4.8.04084", File.ReadAllText(Path.Combine(Ndp, "v4/full/values.xml")));
        }
    }

    public class FrameworkHelperTests
    {
        /// <summary>
        /// Port 0 lets the system pick a free port. Stopping the listener leaves that port unused
        /// for the caller.
        /// </summary>
        static string FreeUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        [Fact]
        public void DownloadSavesBody()
        {
            var body = new byte[3000];
            new Random(1).NextBytes(body);
            string url = FreeUrl(), file = Path.GetTempFileName();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Serves exactly one request on a background task, then closes the response so the
            // download sees the body end.
            Task.Run(() =>
            {
                var context = listener.GetContext();
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            Assert.True(FrameworkHelper.DownloadFramework(url + "setup.exe", file));
            Assert.Equal(body, File.ReadAllBytes(file));
            listener.Stop();
        }

        [Fact]
        public void DownloadFailsWhereNothingListens()
        {
            // Nothing listens on the freed port, so the download must report failure rather than
            // throw.
            Assert.False(FrameworkHelper.DownloadFramework(FreeUrl(), Path.GetTempFileName()));
        }

        [Fact]
        public void RunCmdAnswersErrorElseOutput()
        {
            Assert.Equal("out\n", FrameworkHelper.RunCmd("sh", "-c \"echo out\""));
            // Once anything reaches standard error, that text is returned instead of the output.
            Assert.Equal("err\n", FrameworkHelper.RunCmd("sh", "-c \"echo out; echo err >&2\""));
        }

        [Fact]
        public void RunCmdAnswersExceptionMessage()
        {
            // A missing executable yields the exception's message as the result instead of an
            // exception.
            Assert.Contains("Cannot find the specified file", FrameworkHelper.RunCmd("/nonexistent/setup.exe", ""));
        }

        [Fact]
        public void DelFileDeletesAndIgnoresMissing()
        {
            string file = Path.GetTempFileName();
            FrameworkHelper.DelFile(file);
            Assert.False(File.Exists(file));
            // The second call on a file already gone must not throw.
            FrameworkHelper.DelFile(file);
        }
    }
}
