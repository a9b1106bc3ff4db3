using System.Text.Json.Nodes;
using Grpc.Net.Client;
using lorneZa.AgentService;
using Microsoft.AspNetCore.Mvc.Testing;

namespace lorneZa.UnitTests
{
    /// <summary>
    /// The agent as Program joins it, on a TestServer, trusting <see cref="ServerThumbprint"/>,
    /// which is stored in appsettings.json beside the agent assembly as a first run would.
    /// </summary>
    public class AgentFactory : WebApplicationFactory<Program>
    {
        public const string ServerThumbprint = "0123456789ABCDEF0123456789ABCDEF01234567";

        public static readonly string AgentDirectory = Path.GetDirectoryName(typeof(Program).Assembly.Location)!;

        static AgentFactory()
        {
            var path = Path.Combine(AgentDirectory, "appsettings.json");
            var settings = JsonNode.Parse(File.ReadAllText(path))!;
            settings["pelvaRiaServerThumbprint"] = ServerThumbprint;
            // Written beside and moved in, so a test reading the file never sees it half written.
            File.WriteAllText(path + ".tmp", settings.ToJsonString());
            File.Move(path + ".tmp", path, true);

            // The IIS stand-in keeps its state here for the tests.
            Environment.SetEnvironmentVariable("IIS_STUB_STATE", Path.Combine(Path.GetTempPath(), "iis-stub-" + Guid.NewGuid().ToString("N")));
        }

        public static Agent.AgentClient ClientOf(WebApplicationFactory<Program> factory)
        {
            var channel = GrpcChannel.ForAddress(factory.Server.BaseAddress, new GrpcChannelOptions { HttpHandler = factory.Server.CreateHandler() });
            return new Agent.AgentClient(channel);
        }

        public Agent.AgentClient Client => ClientOf(this);

        /// <summary>The serving folder of a deployment of package "Package" 1.0.0 of the project.</summary>
        public static string ServingDirectory(string project, int deploymentId)
        {
            var directory = Path.Combine(AgentDirectory, "serving", project, "Package", "1.0.0", $"deployment_{deploymentId}");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }
}
