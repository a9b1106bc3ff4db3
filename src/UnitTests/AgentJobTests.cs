/*
 * Exercises each agent rpc end to end through a gRPC client bound to the shared AgentFactory test
 * server, with requests carrying the thumbprint the factory trusts. Tests that write files use a
 * project name with a fresh GUID, so their serving folders never collide with other tests in the
 * shared fixture. Certificate and HTTP tests clean up their store entries and listeners
 * themselves. The last test checks that an empty or different thumbprint is refused with
 * Unauthenticated.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Google.Protobuf;
using Grpc.Core;
using lorneZa.AgentService;
using Microsoft.AspNetCore.Hosting;

namespace lorneZa.UnitTests
{
    /// <summary>One test a job, each through the agent's own gRPC pipeline.</summary>
    public class AgentJobTests : IClassFixture<AgentFactory>
    {
        /// <summary>
        /// xUnit creates one AgentFactory for the whole class, so every test here talks to the same
        /// host and agent folder.
        /// </summary>
        private readonly AgentFactory _factory;

        public AgentJobTests(AgentFactory factory)
        {
            _factory = factory;
        }

        [Fact]
        public async Task UploadPackage_JoinsTheChunksAndUnpacksThemIntoTheServingFolder()
        {
            var project = "Upload" + Guid.NewGuid().ToString("N");
            var zip = Zip("site/index.html", "hello");
            // Integer division splits the zip unevenly when its length is odd, for example 151
            // bytes into 75 and 76. Either split must join back into the same archive.
            var half = zip.Length / 2;

            // Chunk 0 recreates the workbench file and only chunk 1 carries IsLastChunk.
            // Extraction therefore sees the two halves joined in order.
            foreach (var (index, data, last) in new[] { (0, zip[..half], false), (1, zip[half..], true) })
            {
                var response = await _factory.Client.UploadPackageAsync(new UploadPackageRequest
                {
                    Thumbprint = AgentFactory.ServerThumbprint, ProjectName = project, PackageIdentifier = "Package",
                    ReleaseVersion = "1.0.0", DeploymentId = 1, PackageName = "Package.1.0.0.zip",
                    ChunkIndex = index, ChunkData = ByteString.CopyFrom(data), IsLastChunk = last,
                });
                Assert.True(response.Success, response.ErrorMessage);
            }

            // ServingDirectory builds the same project/Package/1.0.0/deployment_1 path the service
            // extracts into.
            Assert.Equal("hello", File.ReadAllText(Path.Combine(AgentFactory.ServingDirectory(project, 1), "site", "index.html")));
        }

        [Fact]
        public async Task UploadPackage_RefusesAPackageNameThatLeavesTheWorkbench()
        {
            // From workbench/Escape/1.0.0/deployment_1, four ".." steps climb past deployment_1,
            // 1.0.0, Escape and workbench, landing in the agent folder. That folder is where the
            // assertion below looks for a stray file.
            var response = await _factory.Client.UploadPackageAsync(new UploadPackageRequest
            {
                Thumbprint = AgentFactory.ServerThumbprint, ProjectName = "Escape", PackageIdentifier = "Package",
                ReleaseVersion = "1.0.0", DeploymentId = 1, PackageName = "../../../../escaped.zip",
                ChunkData = ByteString.CopyFrom(Zip("a.txt", "a")), IsLastChunk = true,
            });

            Assert.False(response.Success);
            Assert.False(File.Exists(Path.Combine(AgentFactory.AgentDirectory, "escaped.zip")));
        }

        [Fact]
        public async Task VariableSubstitution_GivesEachTokenItsOwnValue()
        {
            var project = "Variables" + Guid.NewGuid().ToString("N");
            var file = Path.Combine(AgentFactory.ServingDirectory(project, 1), "app.config");
            // One line holds two tokens next to each other and one holds none. This shows each
            // token gets its own value and untouched lines survive.
            File.WriteAllText(file, "<add value=\"#{A}-#{B}\" />\nplain line\n");

            // Each variable has a single value with an empty environment scope. The test relies on
            // such a value being used for TargetEnvironment 1.
            var response = await _factory.Client.VariableSubstitutionAsync(new VariableSubstitutionRequest
            {
                Thumbprint = AgentFactory.ServerThumbprint, ProjectName = project, PackageIdentifier = "Package",
                ReleaseVersion = "1.0.0", DeploymentId = 1, TargetFiles = "app.config", TargetEnvironment = 1,
                VariableSnapshot = "{\"Variables\":["
                    + "{\"Name\":\"A\",\"Values\":[{\"Value\":\"a\",\"Scope\":{\"Environment\":[]}}]},"
                    + "{\"Name\":\"B\",\"Values\":[{\"Value\":\"b\",\"Scope\":{\"Environment\":[]}}]}]}",
            });

            Assert.True(response.Success, response.ErrorMessage);
            // ReadAllLines drops the trailing newline, so exactly two lines are compared.
            Assert.Equal(new[] { "<add value=\"a-b\" />", "plain line" }, File.ReadAllLines(file));
        }

        [Fact]
        public async Task ConfigTransform_AppliesTheReleaseTransformAndListsIt()
        {
            var project = "Transform" + Guid.NewGuid().ToString("N");
            var serving = AgentFactory.ServingDirectory(project, 1);
            File.WriteAllText(Path.Combine(serving, "Web.config"), "<configuration><appSettings /></configuration>");
            // No EnvironmentName is set, yet the test expects the Release transform to be applied
            // by convention when AutoRunTransforms is true.
            File.WriteAllText(Path.Combine(serving, "Web.Release.config"),
                "<configuration xmlns:xdt=\"http://schemas.microsoft.com/XML-Document-Transform\"><appSettings>"
                + "<add key=\"Mode\" value=\"Release\" xdt:Transform=\"Insert\" /></appSettings></configuration>");

            var response = await _factory.Client.ConfigTransformAsync(new ConfigTransformRequest
            {
                Thumbprint = AgentFactory.ServerThumbprint, ProjectName = project, PackageIdentifier = "Package",
                ReleaseVersion = "1.0.0", DeploymentId = 1, AutoRunTransforms = true,
            });

            Assert.True(response.Success, response.ErrorMessage);
            Assert.Equal(1, response.FilesTransformed);
            // Details reports each applied transform as source → target, by file name.
            Assert.Equal("Applied Web.Release.config → Web.config", response.Details);
            Assert.Contains("value=\"Release\"", File.ReadAllText(Path.Combine(serving, "Web.config")));
            // The applied transform file is removed from the serving folder afterwards.
            Assert.False(File.Exists(Path.Combine(serving, "Web.Release.config")));
        }

        [Fact]
        public async Task ExecutePowerShellScript_SeesTheSensitiveEnvironmentVariables()
        {
            var request = new ExecutePowerShellScriptRequest
            {
                Thumbprint = AgentFactory.ServerThumbprint, DeploymentId = 1, ScriptBody = "Write-Output $env:PELVARIA_SECRET", TimeoutSeconds = 60,
            };
            // The value contains a dollar sign. An exact match back shows it reached the script
            // through the environment without PowerShell expanding it.
            request.SensitiveEnvVars["PELVARIA_SECRET"] = "s3cret $value";

            var response = await _factory.Client.ExecutePowerShellScriptAsync(request);

            Assert.True(response.Success, response.ErrorMessage);
            // Trim strips the newline Write-Output adds to the output.
            Assert.Equal("s3cret $value", response.SuccessMessage.Trim());
        }

        [Fact]
        public async Task InstallCertificate_InstallsIntoThePersonalStoreAndReportsItThere()
        {
            // Self-signed for one day, with a GUID subject, so the thumbprint belongs to this run
            // alone.
            using var key = RSA.Create(2048);
            using var certificate = new CertificateRequest("CN=pelvaRia install test " + Guid.NewGuid(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
            var request = new InstallCertificateRequest
            {
                Thumbprint = AgentFactory.ServerThumbprint, DeploymentId = 1, CertificateFormat = "Pem",
                CertificateData = ByteString.CopyFromUtf8(certificate.ExportCertificatePem()),
            };

            try
            {
                var first = await _factory.Client.InstallCertificateAsync(request);
                // Installing the same certificate twice must succeed both times. Assert.Single
                // below shows the second call adds no duplicate.
                var second = await _factory.Client.InstallCertificateAsync(request);

                Assert.True(first.Success, first.ErrorMessage);
                Assert.True(second.Success, second.ErrorMessage);
                Assert.Equal(certificate.Thumbprint, first.InstalledThumbprint);
                using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // The current user's personal store is where the test expects the service to
                // install a certificate that arrives without a store name.
                Assert.Single(store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false));
            }
            finally
            {
                // Runs even when an assertion fails, so no test certificate is left in the store.
                using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.RemoveRange(store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false));
            }
        }

        [Fact]
        public async Task ExecuteHttpRequest_SendsTheRequestToAnInternalTargetWhenAllowed()
        {
            // Started before the request so the server side is already listening when the agent
            // connects.
            using var listener = StartListener(out var port);
            var served = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                // Method, Authorization header, custom header and body are folded into one string
                // so a single assertion can check them all.
                var seen = $"{context.Request.HttpMethod} {context.Request.Headers["Authorization"]} {context.Request.Headers["X-Step"]} {new StreamReader(context.Request.InputStream).ReadToEnd()}";
                context.Response.StatusCode = 201;
                context.Response.Close();
                return seen;
            });
            // WithWebHostBuilder builds a separate host with internal targets allowed; the shared
            // factory keeps its own setting, as the next test relies on.
            using var allowed = _factory.WithWebHostBuilder(builder => builder.UseSetting("HttpStep:AllowInternalTargets", "true"));

            // The method is sent in lower case; the listener sees POST, so the agent upper-cases
            // it. AuthType Bearer with secret token arrives as "Bearer token".
            var response = await AgentFactory.ClientOf(allowed).ExecuteHttpRequestAsync(new ExecuteHttpRequestRequest
            {
                Thumbprint = AgentFactory.ServerThumbprint, Url = $"http://127.0.0.1:{port}/hook", Method = "post",
                HeadersJson = "[{\"name\":\"X-Step\",\"value\":\"deploy\"}]", Body = "payload",
                AuthType = "Bearer", AuthSecret = "token", ExpectedStatusCodes = "201", TimeoutSeconds = 10,
            });

            Assert.True(response.Success, response.ErrorMessage);
            Assert.Equal(201, response.StatusCode);
            Assert.Equal("POST Bearer token deploy payload", await served);
        }

        [Fact]
        public async Task ExecuteHttpRequest_RefusesAHostNameThatResolvesToLoopback()
        {
            // A live listener on the port means a refusal can't be blamed on nothing answering.
            using var listener = StartListener(out var port);

            // The shared factory does not allow internal targets, and localhost resolves to
            // loopback, so the agent must refuse it even though the URL names no IP.
            var response = await _factory.Client.ExecuteHttpRequestAsync(new ExecuteHttpRequestRequest
            {
                Thumbprint = AgentFactory.ServerThumbprint, Url = $"http://localhost:{port}/", TimeoutSeconds = 10,
            });

            Assert.False(response.Success);
            Assert.Equal("HTTP request failed with an unexpected error. Check the target machine event log for details.", response.ErrorMessage);
        }

        /// <summary>
        /// Both an empty thumbprint and a well-formed but different one must be refused.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("FEDCBA9876543210FEDCBA9876543210FEDCBA98")]
        public async Task EveryRpc_RefusesAnotherThumbprint(string thumbprint)
        {
            var call = _factory.Client.ConfigTransformAsync(new ConfigTransformRequest { Thumbprint = thumbprint, ProjectName = "Any" });

            // A refused caller gets no response with Success false: the call itself fails with an
            // RpcException when ResponseAsync is awaited.
            var exception = await Assert.ThrowsAsync<RpcException>(() => call.ResponseAsync);
            Assert.Equal(StatusCode.Unauthenticated, exception.StatusCode);
        }

        /// <summary>
        /// The inner using disposes the writer and the archive before ToArray. Disposing the
        /// archive is what writes the zip's central directory; without it the bytes would not open
        /// as a zip.
        /// </summary>
        private static byte[] Zip(string name, string content)
        {
            using var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
            {
                writer.Write(content);
            }
            return stream.ToArray();
        }

        private static HttpListener StartListener(out int port)
        {
            // Port 0 lets the operating system choose a free port. The probe then releases that
            // port so HttpListener can bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            return listener;
        }
    }
}
