/*
 * Drives ConfigTransform through the test server against a fresh serving folder for each test.
 * xUnit builds a new class instance per test, so _project and _serving are new every time. Helpers
 * write target files and Insert transforms into that folder, then send a request with the
 * convention flag, environment name and additional transform lines the test chooses. The tests
 * check applied and skipped transforms in Details, the edited targets, and the phase named when a
 * definition is refused.
 */
using lorneZa.AgentService;

namespace lorneZa.UnitTests.Services.Deployment
{
    /// <summary>ConfigTransform through the agent: by convention, by additional lines, and what it refuses.</summary>
    public class ConfigurationTransformTests : IClassFixture<AgentFactory>
    {
        /// <summary>
        /// An empty appSettings gives the Insert transforms a parent element to add into.
        /// </summary>
        private const string Target = "<configuration><appSettings /></configuration>";

        private readonly AgentFactory _factory;
        private readonly string _project = "Transform" + Guid.NewGuid().ToString("N");
        private readonly string _serving;

        public ConfigurationTransformTests(AgentFactory factory)
        {
            _factory = factory;
            _serving = AgentFactory.ServingDirectory(_project, 1);
        }

        /// <summary>
        /// The inserted element's key is the given value, so finding that value in the target
        /// proves this particular transform ran.
        /// </summary>
        private static string Insert(string value) =>
            "<configuration xmlns:xdt=\"http://schemas.microsoft.com/XML-Document-Transform\"><appSettings>"
            + $"<add key=\"{value}\" xdt:Transform=\"Insert\" /></appSettings></configuration>";

        /// <summary>
        /// Creates any subfolders first, for nested paths such as deep/x/Site.config.
        /// </summary>
        private void Write(string relativePath, string content)
        {
            var path = Path.Combine(_serving, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
        }

        /// <summary>
        /// Returns ResponseAsync so tests can await the response directly.
        /// </summary>
        private Task<ConfigTransformResponse> Transform(bool autoRun, string environment, string additional) =>
            _factory.Client.ConfigTransformAsync(new ConfigTransformRequest
            {
                Thumbprint = AgentFactory.ServerThumbprint, ProjectName = _project, PackageIdentifier = "Package",
                ReleaseVersion = "1.0.0", DeploymentId = 1, AutoRunTransforms = autoRun,
                EnvironmentName = environment, AdditionalTransforms = additional,
            }).ResponseAsync;

        [Fact]
        public async Task ByConvention_AppliesTheEnvironmentsTransformAndSkipsOneWithNoTarget()
        {
            Write("Web.config", Target);
            Write("Web.Production.config", Insert("Production"));
            // App.Release.config has no App.config to apply to, so it must be reported as skipped
            // rather than fail the run.
            Write("App.Release.config", Insert("Release"));

            var response = await Transform(true, "Production", "");

            Assert.True(response.Success, response.ErrorMessage);
            Assert.Equal(1, response.FilesTransformed);
            // Skipped entries appear before applied ones. ReplaceLineEndings makes the comparison
            // independent of the newline the service joins entries with.
            Assert.Equal("Skipped App.Release.config: target App.config not found.\nApplied Web.Production.config → Web.config", response.Details.ReplaceLineEndings("\n"));
            Assert.Contains("Production", File.ReadAllText(Path.Combine(_serving, "Web.config")));
        }

        [Fact]
        public async Task ByAdditionalLines_AppliesWildcardAndExplicitTransforms()
        {
            Write("sub/Web.config", Target);
            Write("sub/Web.extra.config", Insert("Wildcard"));
            Write("App.config", Target);
            Write("Custom.config", Insert("Explicit"));
            Write("deep/x/Site.config", Target);
            Write("deep/x/Site.sample.config", Insert("Recursive"));

            // Three lines, separated by both CRLF and LF, which the service must both accept. The
            // first wildcard finds sub/Web.extra.config and applies it to sub/Web.config. The
            // second is an explicit pair. The ** pair matches in nested folders.
            var response = await Transform(false, "", "*.extra.config => Web.config\r\nCustom.config => App.config\n**/*.sample.config => **/Site.config");

            Assert.True(response.Success, response.ErrorMessage);
            Assert.Equal(3, response.FilesTransformed);
            Assert.Contains("Recursive", File.ReadAllText(Path.Combine(_serving, "deep", "x", "Site.config")));
            Assert.Contains("Wildcard", File.ReadAllText(Path.Combine(_serving, "sub", "Web.config")));
            Assert.Contains("Explicit", File.ReadAllText(Path.Combine(_serving, "App.config")));
            // The explicit transform file is removed after it is applied, like convention
            // transforms.
            Assert.False(File.Exists(Path.Combine(_serving, "Custom.config")));
        }

        /// <summary>
        /// A line without "=&gt;", a transform pattern climbing out with "..", and a rooted target.
        /// Each case is refused under its own phase name.
        /// </summary>
        [Theory]
        [InlineData("Web.Custom.config", "validate_additional_transform_definition")]
        [InlineData("../Web.Custom.config => Web.config", "transform_pattern_outside_serving_directory")]
        [InlineData("Web.Custom.config => /etc/Web.config", "target_pattern_outside_serving_directory")]
        public async Task ByAdditionalLines_RefusesABadDefinitionOrAPatternOutsideTheServingFolder(string line, string phase)
        {
            var response = await Transform(false, "", line);

            Assert.False(response.Success);
            // Only the phase reaches the caller, inside the fixed sentence Agent builds from a
            // TransformPhaseException.
            Assert.Equal($"Configuration transform failed during phase: {phase}.", response.ErrorMessage);
        }
    }
}
