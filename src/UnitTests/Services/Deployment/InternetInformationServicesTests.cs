/*
 * Drives SetIISProperties through the agent's gRPC client and checks the resulting IIS state,
 * which is read back as one text file per property under the folder named by IIS_STUB_STATE.
 * Deploy calls ServingDirectory for the deployment id and then sends the action properties as a
 * JSON string, and DeployWebsite fills in a full website with two bindings. The tests cover
 * creating and starting a site, updating it, adding an application and a virtual directory beneath
 * it, and refusing children whose parent website does not exist.
 */
using System.Text.Json;
using lorneZa.AgentService;

namespace lorneZa.UnitTests.Services.Deployment
{
    /// <summary>SetIISProperties through the agent, on the IIS stand-in in stubs/WebAdministration.</summary>
    public class InternetInformationServicesTests : IClassFixture<AgentFactory>
    {
        private readonly AgentFactory _factory;
        /// <summary>
        /// xUnit builds a new instance for each test, so fresh project and site names keep the
        /// tests apart while the AgentFactory fixture is shared across the class.
        /// </summary>
        private readonly string _project = "Iis" + Guid.NewGuid().ToString("N");
        private readonly string _site = "Site " + Guid.NewGuid().ToString("N");

        public InternetInformationServicesTests(AgentFactory factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// Joins the state root, Sites and the given parts, so (site, "api", "physicalPath") reads
        /// the application's path, and returns the file's trimmed text.
        /// </summary>
        private static string SiteState(params string[] parts) =>
            File.ReadAllText(Path.Combine(new[] { Environment.GetEnvironmentVariable("IIS_STUB_STATE")!, "Sites" }.Concat(parts).ToArray())).Trim();

        private Task<SetIISPropertiesResponse> Deploy(int deploymentId, object properties)
        {
            // The returned path is not used here; the tests call ServingDirectory again to learn
            // the expected physical path.
            AgentFactory.ServingDirectory(_project, deploymentId);
            return _factory.Client.SetIISPropertiesAsync(new SetIISPropertiesRequest
            {
                Thumbprint = AgentFactory.ServerThumbprint, ProjectName = _project, PackageIdentifier = "Package",
                ReleaseVersion = "1.0.0", DeploymentId = deploymentId, ActionProperties = JsonSerializer.Serialize(properties),
            }).ResponseAsync;
        }

        /// <summary>
        /// Bindings is itself a JSON array inside the serialized properties, and only the https
        /// entry adds a certificate thumbprint.
        /// </summary>
        private Task<SetIISPropertiesResponse> DeployWebsite(int deploymentId) => Deploy(deploymentId, new
        {
            ActionIisWebSiteDeploymentType = "iiswebsite",
            ActionIisWebSiteWebSiteName = _site,
            ActionIisWebSiteApplicationPoolName = _site + " pool",
            ActionIisWebSiteBindings = "[{\"protocol\":\"http\",\"ipAddress\":\"*\",\"port\":\"8080\",\"host\":\"shop.test\"},"
                + "{\"protocol\":\"https\",\"ipAddress\":\"*\",\"port\":\"8443\",\"host\":\"shop.test\",\"certificateThumbprint\":\"AB12\"}]",
            ActionIisWebSiteEnableAnonymousAuthentication = false,
            ActionIisWebSiteEnableWindowsAuthentication = true,
            ActionIisWebSiteStartWebSite = true,
        });

        [Fact]
        public async Task SetIISProperties_CreatesAndStartsTheWebsiteOnTheServingFolder()
        {
            var response = await DeployWebsite(1);

            Assert.True(response.Success, response.ErrorMessage);
            Assert.Equal(AgentFactory.ServingDirectory(_project, 1), SiteState(_site, "physicalPath"));
            Assert.Equal(_site + " pool", SiteState(_site, "applicationPool"));
            // One line per binding, written as protocol ip:port:host, with the https line followed
            // by the thumbprint and my.
            Assert.Equal("http *:8080:shop.test\nhttps *:8443:shop.test AB12 my", SiteState(_site, "bindings"));
            Assert.Equal("false", SiteState(_site, "anonymousAuthentication"));
            Assert.Equal("true", SiteState(_site, "windowsAuthentication"));
            Assert.Equal("Started", SiteState(_site, "state"));
        }

        [Fact]
        public async Task SetIISProperties_UpdatesTheSiteAndAddsApplicationAndVirtualDirectoryUnderIt()
        {
            Assert.True((await DeployWebsite(1)).Success);

            // Deploying the same site name again under id 2 is expected to succeed and to move the
            // site's physical path to deployment 2's folder.
            var update = await DeployWebsite(2);
            var application = await Deploy(2, new
            {
                ActionIisWebSiteDeploymentType = "iiswebapplication",
                ActionIisWebSiteWebApplicationParentWebsiteName = _site,
                ActionIisWebSiteWebApplicationApplicationPoolName = "api pool",
                ActionIisWebSiteWebApplicationVirtualPath = "api",
            });
            // A local function, so the same virtual directory can be deployed under id 2 and again
            // under id 3.
            Task<SetIISPropertiesResponse> DeployVirtualDirectory(int deploymentId) => Deploy(deploymentId, new
            {
                ActionIisWebSiteDeploymentType = "iisvirtualdirectory",
                ActionIisWebSiteVirtualDirectoryParentWebsiteName = _site,
                ActionIisWebSiteVirtualDirectoryVirtualPath = "media",
            });
            var virtualDirectory = await DeployVirtualDirectory(2);

            Assert.True(update.Success, update.ErrorMessage);
            Assert.True(application.Success, application.ErrorMessage);
            Assert.True(virtualDirectory.Success, virtualDirectory.ErrorMessage);
            var serving = AgentFactory.ServingDirectory(_project, 2);
            Assert.Equal(serving, SiteState(_site, "physicalPath"));
            // The application under the site also points at deployment 2's serving folder.
            Assert.Equal(serving, SiteState(_site, "api", "physicalPath"));
            Assert.Equal("api pool", SiteState(_site, "api", "applicationPool"));
            Assert.Equal("VirtualDirectory", SiteState(_site, "media", "type"));

            // A redeploy under id 3 must repoint the existing virtual directory rather than fail
            // on it.
            var redeployed = await DeployVirtualDirectory(3);

            Assert.True(redeployed.Success, redeployed.ErrorMessage);
            Assert.Equal(AgentFactory.ServingDirectory(_project, 3), SiteState(_site, "media", "physicalPath"));
        }

        [Theory]
        [InlineData("iiswebapplication")]
        [InlineData("iisvirtualdirectory")]
        public async Task SetIISProperties_RefusesAParentWebsiteThatDoesNotExist(string deploymentType)
        {
            // Both the application keys and the virtual directory keys are sent, so one body
            // serves either deployment type.
            var response = await Deploy(1, new
            {
                ActionIisWebSiteDeploymentType = deploymentType,
                ActionIisWebSiteWebApplicationParentWebsiteName = _site,
                ActionIisWebSiteWebApplicationApplicationPoolName = "pool",
                ActionIisWebSiteWebApplicationVirtualPath = "app",
                ActionIisWebSiteVirtualDirectoryParentWebsiteName = _site,
                ActionIisWebSiteVirtualDirectoryVirtualPath = "dir",
            });

            Assert.False(response.Success);
            Assert.Equal("IIS deployment failed during phase: parent_website_missing.", response.ErrorMessage);
        }
    }
}
