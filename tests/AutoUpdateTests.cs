/*
 * Tests the update library against a real HTTP server on the loopback address and a fresh
 * temporary folder, both created for each test instance and removed in Dispose. TestView only
 * hands a config to the controller, TestServer serves a small package and a zip and records every
 * request, and Listen turns controller events into "Name: message" strings in a queue. Tests then
 * check config validity, controller selection, download fallback across ';'-separated addresses,
 * POST and proxy downloads, MSI and zip installs, and process exit codes.
 */
namespace AutoUpdate.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using AutoUpdate.Enumerations;
    using AutoUpdate.Msi;
    using AutoUpdate.Zip;
    using Xunit;

    // The caller's part: a view that hands in the config.
    public class TestView : IAutoUpdateView
    {
        public TestView(AutoUpdateConfig config)
        {
            this.Config = config;
        }

        public AutoUpdateConfig Config { get; private set; }

        /// <summary>
        /// Both events have empty accessors, so subscriptions are dropped and never raised.
        /// </summary>
        public event EventHandler UpdateCompleted { add { } remove { } }

        public event EventHandler<LogEventArgs> LogEvent { add { } remove { } }

        public void DownloadNew()
        {
        }

        public void UninstallAndInstall()
        {
        }
    }

    public record Request(string Method, string RawUrl, string ContentType, string Body, string ProxyAuthorization);

    // An HTTP server on 127.0.0.1 that serves the given files, answers 404 for others, asks a proxied request
    // without credentials for them with 407, and records every request.
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, byte[]> files;

        public TestServer(Dictionary<string, byte[]> files)
        {
            this.files = files;
            // Binding port 0 lets the system pick a free port, which is read and released so the
            // HttpListener can use it; another process could take it in between.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            this.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            this.listener.Prefixes.Add(this.Url(string.Empty));
            this.listener.Start();
            // A background thread keeps the serve loop from holding the test process open.
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        public ConcurrentQueue<Request> Requests { get; } = new ConcurrentQueue<Request>();

        public string Url(string path)
        {
            return string.Format("http://127.0.0.1:{0}/{1}", this.Port, path);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // Once Dispose closes the listener, GetContext throws and the loop ends
                    // through this catch.
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                var request = context.Request;
                var proxyAuthorization = request.Headers["Proxy-Authorization"];
                // The body is read in full before answering, so POST data is recorded even for a
                // 404 reply.
                this.Requests.Enqueue(new Request(request.HttpMethod, request.RawUrl, request.ContentType, new StreamReader(request.InputStream).ReadToEnd(), proxyAuthorization));
                if (request.RawUrl.StartsWith("http://") && proxyAuthorization == null)
                {
                    context.Response.StatusCode = 407;
                    context.Response.AddHeader("Proxy-Authenticate", "Basic realm=\"proxy\"");
                }
                else if (this.files.TryGetValue(request.Url.AbsolutePath.TrimStart('/'), out var body))
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                context.Response.Close();
            }
        }

        public void Dispose()
        {
            this.listener.Close();
        }
    }

    public class AutoUpdateTests : IDisposable
    {
        private static readonly byte[] Package = Encoding.ASCII.GetBytes("new version package");

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, server and
        /// event queue.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("autoupdate").FullName;
        private readonly TestServer server = new TestServer(new Dictionary<string, byte[]> { { "pkg.msi", Package }, { "app.zip", Zip() } });
        /// <summary>
        /// A concurrent queue because download events can arrive on thread-pool threads.
        /// </summary>
        private readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>();

        public void Dispose()
        {
            this.server.Dispose();
            Directory.Delete(this.folder, true);
        }

        private string File(string name)
        {
            return Path.Combine(this.folder, name);
        }

        private static byte[] Zip()
        {
            var stream = new MemoryStream();
            // The archive must be disposed before ToArray so its central directory is written;
            // ToArray still works on the disposed MemoryStream.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                // Both entries hold "2.0", and the nested name checks that extraction creates the
                // lib subfolder.
                foreach (var name in new[] { "version.txt", "lib/new.txt" })
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    {
                        writer.Write("2.0");
                    }
                }
            }

            return stream.ToArray();
        }

        private UpdateApplicationController Controller(AutoUpdateConfig config)
        {
            return this.Listen(UpdateApplicationController.CreateController(new TestView(config)));
        }

        private UpdateApplicationController Listen(UpdateApplicationController controller)
        {
            controller.DownloadSuccess += (s, e) => this.events.Enqueue("DownloadSuccess: " + e.EventMessage);
            controller.DownloadFailed += (s, e) => this.events.Enqueue("DownloadFailed: " + e.EventMessage);
            controller.UpdateSuccess += (s, e) => this.events.Enqueue("UpdateSuccess: " + e.EventMessage);
            controller.UpdateFailed += (s, e) => this.events.Enqueue("UpdateFailed: " + e.EventMessage);
            return controller;
        }

        // The WebClient download raises its events from the thread pool, possibly after DownloadNewVersion returns.
        private bool Raised(string message)
        {
            // Polls the queue for up to 5000 ms and returns false if the message never appears.
            return SpinWait.SpinUntil(() => this.events.Contains(message), 5000);
        }

        [Fact]
        public void ConfigNeedsUriAndFileNameAndAnUpdateNeedsProductCodeOrMethod()
        {
            // A plain config is invalid with an empty uri or a null file name.
            Assert.True(new AutoUpdateConfig("http://127.0.0.1/p", "2.0", "p.msi").IsValid());
            Assert.False(new AutoUpdateConfig("", "2.0", "p.msi").IsValid());
            Assert.False(new AutoUpdateConfig("http://127.0.0.1/p", "2.0", null).IsValid());

            // With the default install type an empty product code is accepted, but Update needs a
            // product code or a Method, and an empty file name fails even with a product code.
            Assert.True(new MsiAutoUpdateConfig("http://127.0.0.1/p", "2.0", "p.msi", "").IsValid());
            Assert.True(new MsiAutoUpdateConfig("http://127.0.0.1/p", "2.0", "p.msi", "{P}", installType: InstallTypeEnum.Update).IsValid());
            Assert.True(new MsiAutoUpdateConfig("http://127.0.0.1/p", "2.0", "p.msi", "", installType: InstallTypeEnum.Update) { Method = "GET" }.IsValid());
            Assert.False(new MsiAutoUpdateConfig("http://127.0.0.1/p", "2.0", "p.msi", "", installType: InstallTypeEnum.Update).IsValid());
            Assert.False(new MsiAutoUpdateConfig("http://127.0.0.1/p", "2.0", "", "{P}", installType: InstallTypeEnum.Update).IsValid());
        }

        [Fact]
        public void CreateControllerGivesAnMsiControllerForAnMsiConfigOnly()
        {
            Assert.IsType<MsiUpdateApplicationController>(UpdateApplicationController.CreateController(new TestView(new MsiAutoUpdateConfig("u", "2.0", "f", "{P}"))));
            // A plain AutoUpdateConfig yields no controller; zip updates construct
            // ZipUpdateApplicationController directly.
            Assert.Null(UpdateApplicationController.CreateController(new TestView(new AutoUpdateConfig("u", "2.0", "f"))));
        }

        [Fact]
        public void DownloadWithoutMethodPassesOverAFailingAddressAndWritesTheServedFile()
        {
            var config = new MsiAutoUpdateConfig(this.server.Url("missing.msi") + ";" + this.server.Url("pkg.msi"), "2.0", this.File("new.msi"), "{P}");
            this.Controller(config).DownloadNewVersion();

            // Without Method the success message names config.Uri, which is the whole ';'-joined
            // string, not just the address that answered.
            Assert.True(this.Raised(string.Format("DownloadSuccess: File {0} successfully downloaded from {1}", config.FileName, config.Uri)));
            // The 404 from the first address is reported as DownloadFailed before the second
            // address is tried, so it is first in the queue.
            Assert.Equal("DownloadFailed: The remote server returned an error: (404) Not Found.", this.events.First());
            Assert.Equal(Package, System.IO.File.ReadAllBytes(config.FileName));
            Assert.Equal(new[] { "/missing.msi", "/pkg.msi" }, this.server.Requests.Select(r => r.RawUrl));
        }

        [Fact]
        public void DownloadWithMethodPostsTheDataAsJsonAndPassesOverAFailingAddress()
        {
            var config = new MsiAutoUpdateConfig(this.server.Url("missing.msi") + ";" + this.server.Url("pkg.msi"), "2.0", this.File("new.msi"), "{P}") { Method = "POST", Data = "{\"version\":\"2.0\"}" };
            this.Controller(config).DownloadNewVersion();

            // With Method set the failing address raises no event at all, and the success message
            // names only the address that served the file.
            Assert.Equal(new[] { "DownloadSuccess: File " + config.FileName + " successfully downloaded from " + this.server.Url("pkg.msi") }, this.events);
            Assert.Equal(Package, System.IO.File.ReadAllBytes(config.FileName));
            // Each request, including the failed one, must be a POST carrying Data with content
            // type application/json.
            Assert.All(this.server.Requests, r => Assert.Equal(("POST", "application/json", config.Data), (r.Method, r.ContentType, r.Body)));
            Assert.Equal(new[] { "/missing.msi", "/pkg.msi" }, this.server.Requests.Select(r => r.RawUrl));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("GET")]
        public void DownloadRaisesFailedWhenEveryAddressFails(string method)
        {
            // Nothing is expected to answer on port 1, so both addresses fail and no file may be
            // left behind.
            var config = new MsiAutoUpdateConfig(this.server.Url("missing.msi") + ";http://127.0.0.1:1/pkg.msi", "2.0", this.File("new.msi"), "{P}") { Method = method };
            this.Controller(config).DownloadNewVersion();

            Assert.True(this.Raised("DownloadFailed: All download attempts failed."));
            Assert.False(System.IO.File.Exists(config.FileName));
        }

        // A proxy given without credentials is still used; this test server then asks for them with 407.
        [Theory]
        [InlineData("user:pass@", "user:pass")]
        [InlineData("user@", "user:")]
        [InlineData("", null)]
        public void DownloadWithProxyConfigGoesThroughTheProxyWithItsCredentials(string credentials, string sent)
        {
            // The test server is its own proxy. "user:pass@" sends Basic user:pass, "user@" sends
            // "user:" with an empty password, and an empty prefix sends no header, so the 407
            // reply means no file is written.
            var config = new MsiAutoUpdateConfig(this.server.Url("pkg.msi"), "2.0", this.File("new.msi"), "{P}", proxyconfig: credentials + "127.0.0.1:" + this.server.Port) { Method = "GET" };
            this.Controller(config).DownloadNewVersion();

            Assert.Equal(sent != null, System.IO.File.Exists(config.FileName) && Package.SequenceEqual(System.IO.File.ReadAllBytes(config.FileName)));
            var request = this.server.Requests.Last();
            // Through the proxy the last request carries the full target URL as its RawUrl.
            Assert.Equal(this.server.Url("pkg.msi"), request.RawUrl);
            Assert.Equal(sent == null ? null : "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(sent)), request.ProxyAuthorization);
        }

        [Fact]
        public void UninstallAndInstallRunsMsiexecOnTheDownloadedPackage()
        {
            var controller = this.Controller(new MsiAutoUpdateConfig(this.server.Url("pkg.msi"), "2.0", this.File("new.msi"), "{P}"));
            controller.DownloadNewVersion();
            controller.UninstallAndInstall();

            // The update success message names the configured version, here "2.0".
            Assert.True(this.Raised("UpdateSuccess: Update successful on 2.0"));
        }

        [Fact]
        public void UninstallAndInstallFailsWithoutThePackageAndRaisesNothingForAnInvalidConfig()
        {
            // With no package on disk the update fails with code 1 in its message.
            this.Controller(new MsiAutoUpdateConfig(this.server.Url("pkg.msi"), "2.0", this.File("new.msi"), "{P}")).UninstallAndInstall();
            Assert.Equal(new[] { "UpdateFailed: Updating version 2.0 failed with error code 1" }, this.events);

            System.IO.File.WriteAllBytes(this.File("new.msi"), Package);
            this.events.Clear();
            // The package now exists, but Update with an empty product code and no Method is
            // invalid, so no event is raised.
            this.Controller(new MsiAutoUpdateConfig(this.server.Url("pkg.msi"), "2.0", this.File("new.msi"), "", installType: InstallTypeEnum.Update)).UninstallAndInstall();
            Assert.Empty(this.events);
        }

        [Fact]
        public void ZipUninstallAndInstallExtractsTheDownloadedZipOverTheOldFilesAndFailsOnAnotherFile()
        {
            var app = Directory.CreateDirectory(this.File("app")).FullName;
            // The old version.txt holds "1.0" so the extraction has to overwrite it with "2.0".
            System.IO.File.WriteAllText(Path.Combine(app, "version.txt"), "1.0");
            var config = new AutoUpdateConfig(this.server.Url("app.zip"), "2.0", this.File("app.zip"));
            var controller = this.Listen(new ZipUpdateApplicationController(new TestView(config), app));
            controller.DownloadNewVersion();
            controller.UninstallAndInstall();

            Assert.True(this.Raised("UpdateSuccess: Update successful on 2.0"));
            Assert.Equal("2.0", System.IO.File.ReadAllText(Path.Combine(app, "version.txt")));
            Assert.Equal("2.0", System.IO.File.ReadAllText(Path.Combine(app, "lib", "new.txt")));

            // Replacing the downloaded zip with non-zip bytes makes the second install raise
            // UpdateFailed.
            System.IO.File.WriteAllBytes(config.FileName, Package);
            controller.UninstallAndInstall();
            Assert.StartsWith("UpdateFailed: ", this.events.Last());
        }

        [Fact]
        public void StartProcessGivesTheExitCodeOrInvalidCommand()
        {
            // The shell's exit code 3 comes back unchanged, while a command that cannot be started
            // gives ERROR_INVALID_COMMAND.
            Assert.Equal(3, ExecuteProcess.StartProcess("sh", "-c \"exit 3\""));
            Assert.Equal(Constants.ERROR_INVALID_COMMAND, ExecuteProcess.StartProcess("no-such-command-here"));
        }
    }
}
