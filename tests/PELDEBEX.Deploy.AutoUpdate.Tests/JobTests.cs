/*
 * Runs the built updater under mono as a separate process and checks what it leaves behind: files,
 * windows, processes and registry values. Packages come from layout.sh and are served by python's
 * http.server on a loopback port. Run gives every child its own TMPDIR and Mono registry, so tests
 * can assert the temp folder is empty and read the registered product. Parallel runs are off
 * because tests share Port, the served folder and the display.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELDEBEX.Deploy.AutoUpdate.Tests
{
    /// <summary>
    ///     The jobs through the built exe under X (xvfb-run), against stubs/layout.sh's files served on 127.0.0.1.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Chosen once for the whole run, because layout.sh writes it into the served files and
        /// Serve must bind the same port.
        /// </summary>
        private static readonly int Port = FreePort();
        /// <summary>
        /// Built lazily on first use and shared by all tests; Unpack reads packages from this
        /// folder and Serve serves it.
        /// </summary>
        private static readonly Lazy<string> Server = new(() => Layout("1.1.0"));
        /// <summary>
        /// The name contains a space, so paths in the updater's temp work contain one too; a new
        /// instance per test gives each test an empty folder.
        /// </summary>
        private readonly string _temp = Directory.CreateDirectory(Path.Combine(NewFolder(), "Temp Folder")).FullName;
        /// <summary>
        /// Passed as MONO_REGISTRY_PATH; InstalledProduct reads registry values written here.
        /// </summary>
        private readonly string _registry = NewFolder();
        private Process? _server;

        /// <summary>
        /// Kills the server so the next test can bind the same port, and so a test without Serve
        /// finds nothing listening.
        /// </summary>
        public void Dispose()
        {
            _server?.Kill();
            _server?.WaitForExit();
        }

        [Fact]
        public void StartsAndEndsWhenTheServerIsDown()
        {
            // With no server running, neither copy can fetch a newer version; one copy also lacks
            // its VersionInfo.xml.
            var install = Install("1.0.0");
            var withoutVersionXml = Install("1.0.0");
            File.Delete(Path.Combine(withoutVersionXml, "VersionInfo.xml"));

            var updater = Start(install);
            var updaterWithoutVersionXml = Start(withoutVersionXml);
            // The first window whose title contains "Demo" must carry the full title, so the
            // window appears even when the server is down.
            Assert.Equal("Demo 自動更新", Run("xdotool", "getwindowname " + Window("Demo")).StandardOutput.ReadLine());

            Assert.True(updater.WaitForExit(30000));
            Assert.Equal(0, updater.ExitCode);
            Assert.True(updaterWithoutVersionXml.WaitForExit(30000));
            Assert.Equal(0, updaterWithoutVersionXml.ExitCode);
            // The installed version stays 1.0.0 because nothing could be downloaded.
            Assert.Contains("<Version>1.0.0</Version>", File.ReadAllText(Path.Combine(install, "VersionInfo.xml")));
            Assert.Empty(Directory.GetFileSystemEntries(_temp));
        }

        [Fact]
        public void UpdatesItselfThroughInstallAndInstall2()
        {
            _server = Serve();
            var install = Install("1.0.0");

            // The test does not wait on this process; pgrep on the install path decides when every
            // process run from that folder has ended.
            Start(install);

            var versionXml = Path.Combine(install, "VersionInfo.xml");
            // File.Exists is checked first so the read does not fail while the file is absent.
            Until(() => File.Exists(versionXml) && File.ReadAllText(versionXml).Contains("<Version>1.1.0</Version>"));
            Until(() => !Running(install));
            Assert.Empty(Directory.GetFileSystemEntries(_temp));
        }

        [Fact]
        public void ForcedUpdateInstallsTheProductPackageOnYes()
        {
            _server = Serve();
            InstallProduct("1.0.5");
            var install = Install("1.1.0");

            // The updater gets -install2, the id of a process that has already exited, and a new
            // empty folder.
            Start(install, "-install2 " + GonePid() + " " + NewFolder());
            // "Demo[^ ]" needs a non-space character right after Demo, so a title such as "Demo
            // 自動更新" does not match.
            Window("Demo[^ ]");
            // A pause before the key press, so the dialog is ready to receive it.
            Thread.Sleep(1000);
            Run("xdotool", "key Return").WaitForExit();

            Until(() => !Running(install));
            // The installer records the version from the served product package, 1.1.0, replacing
            // the 1.0.5 registered earlier.
            Assert.Contains(">1.1.0<", InstalledProduct());
            Assert.Empty(Directory.GetFileSystemEntries(_temp));
        }

        [Fact]
        public void ForcedUpdateAsksNothingWhenTheProductIsCurrent()
        {
            _server = Serve();
            InstallProduct("1.1.0");
            var registered = InstalledProduct();

            var updater = Start(Install("1.1.0"), "-install2 " + GonePid() + " " + NewFolder());

            Assert.True(updater.WaitForExit(30000));
            // The registry content must be byte-for-byte the same, so the installer did not run.
            Assert.Equal(registered, InstalledProduct());
        }

        private static string Layout(string version)
        {
            var folder = NewFolder();
            // Five levels up from bin/<config>/<framework>/ under the test project is the
            // repository root, where stubs/ lives.
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            var layout = Process.Start("bash", $"{root}/stubs/layout.sh {folder} {version} {Port}")!;
            layout.WaitForExit();
            Assert.Equal(0, layout.ExitCode);
            return folder;
        }

        /// <summary>
        ///     A package of the server unpacked to a new folder with a space in its name, its VersionInfo.xml set to
        ///     <paramref name="version" />.
        /// </summary>
        private static string Unpack(string package, string version)
        {
            var folder = Path.Combine(NewFolder(), "Demo App");
            ZipFile.ExtractToDirectory(Path.Combine(Server.Value, package), folder);
            var versionXml = Path.Combine(folder, "VersionInfo.xml");
            // Served packages carry 1.1.0, so Install("1.0.0") turns <Version>1.1.0</Version> into
            // <Version>1.0.0</Version>; every "1.1.0" in the file is replaced.
            File.WriteAllText(versionXml, File.ReadAllText(versionXml).Replace("1.1.0", version));
            return folder;
        }

        private static string Install(string version)
        {
            return Unpack("AutoUpdate.zip", version);
        }

        private void InstallProduct(string version)
        {
            // Run points the installer at this test's registry folder, so InstalledProduct sees
            // what it wrote.
            var installer = Run("mono", "\"" + Path.Combine(Unpack("Product.zip", version), "PELDEBEX.AuUpd.Cnt.exe") + "\" -forceinstall");
            installer.WaitForExit();
            Assert.Equal(0, installer.ExitCode);
        }

        private string InstalledProduct()
        {
            // Takes the first values.xml anywhere under the registry folder and throws if none
            // exists.
            return File.ReadAllText(Directory.GetFiles(_registry, "values.xml", SearchOption.AllDirectories)[0]);
        }

        private Process Start(string install, string arguments = "")
        {
            // Quoted because the install folder name "Demo App" contains a space.
            return Run("mono", "\"" + Path.Combine(install, "PELDEBEX.AuUpd.Cnt.exe") + "\" " + arguments);
        }

        private Process Serve()
        {
            var server = Run("python3", $"-m http.server --bind 127.0.0.1 {Port} --directory {Server.Value}");
            // Polls until the port accepts a TCP connection, so callers never start the updater
            // before the server is listening.
            Until(() =>
            {
                try
                {
                    new TcpClient("127.0.0.1", Port).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
            return server;
        }

        /// <summary>
        ///     The id of the first window whose title matches <paramref name="titlePattern" />, once it shows.
        /// </summary>
        private string Window(string titlePattern)
        {
            // --sync makes xdotool wait for a matching window; the test fails if none appears
            // within 30 s, and the first output line is the window id.
            var search = Run("xdotool", $"search --sync --name \"{titlePattern}\"");
            Assert.True(search.WaitForExit(30000));
            return search.StandardOutput.ReadLine();
        }

        /// <summary>
        ///     Runs a program with this test's temporary folder and Mono registry.
        /// </summary>
        private Process Run(string file, string arguments)
        {
            // Output is redirected so callers such as Window can read it.
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["TMPDIR"] = _temp;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = _registry;
            return Process.Start(info)!;
        }

        private static bool Running(string commandLinePart)
        {
            // pgrep -f matches against whole command lines and exits 0 when any process matches.
            var pgrep = Process.Start(new ProcessStartInfo("pgrep", "-f \"" + commandLinePart + "\"") { UseShellExecute = false })!;
            pgrep.WaitForExit();
            return pgrep.ExitCode == 0;
        }

        private static int GonePid()
        {
            // Runs `true` and returns its id after it has exited.
            var process = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
            process.WaitForExit();
            return process.Id;
        }

        private static void Until(Func<bool> condition)
        {
            // Checks the condition every 500 ms and fails the assertion once 90 s pass without it
            // becoming true.
            var deadline = DateTime.Now.AddSeconds(90);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline);
                Thread.Sleep(500);
            }
        }

        private static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "auupd-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is released again so the server can
            // bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
