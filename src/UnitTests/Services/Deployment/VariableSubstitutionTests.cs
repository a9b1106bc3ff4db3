/*
 * Sends VariableSubstitution requests through the agent for a fixed snapshot and checks which
 * value replaces each #{Name} token and which failure phase is reported. Substitute writes the
 * content to app.config in deployment 1's serving folder, sends the snapshot with a base64 key and
 * the target environment, and returns the response together with the file's text afterwards.
 * Sensitive values are encrypted with the same key that the request carries.
 */
using System.Text.Json;
using lorneZa.AgentService;
using lorneZa.Services.Encryption;

namespace lorneZa.UnitTests.Services.Deployment
{
    /// <summary>VariableSubstitution through the agent: which value a token takes, and the phases that refuse.</summary>
    public class VariableSubstitutionTests : IClassFixture<AgentFactory>
    {
        /// <summary>
        /// Bytes 1 to 32, used both to encrypt values and as the request's DecryptionKey, so the
        /// agent can reverse what Value seals.
        /// </summary>
        private static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

        private readonly AgentFactory _factory;
        private readonly string _project = "Variables" + Guid.NewGuid().ToString("N");

        public VariableSubstitutionTests(AgentFactory factory)
        {
            _factory = factory;
        }

        private static object Value(string value, bool sensitive, params int[] environments)
        {
            // A sensitive value is stored as its ciphertext, a bar, then its own fresh IV.
            if (sensitive)
            {
                var encryption = new EncryptionService(Key);
                var iv = encryption.GenerateIV();
                value = encryption.Encrypt(value, iv) + "|" + iv;
            }
            // An empty Environment array leaves the value unscoped, and the tests use that value
            // as the fallback.
            return new { Value = value, IsSensitive = sensitive, Scope = new { Environment = environments } };
        }

        private async Task<(VariableSubstitutionResponse, string)> Substitute(string content, int environment, string targetFiles = "app.config")
        {
            // Content always goes to app.config, whatever targetFiles names, so the missing.config
            // case points at a file that is never written.
            var file = Path.Combine(AgentFactory.ServingDirectory(_project, 1), "app.config");
            File.WriteAllText(file, content);
            var snapshot = new
            {
                Variables = new[]
                {
                    new { Name = "Plain", Values = new[] { Value("plain-3", false, 3), Value("plain-default", false) } },
                    new { Name = "Secret", Values = new[] { Value("secret-3", true, 3), Value("secret-default", true) } },
                    new { Name = "OnlyScoped", Values = new[] { Value("scoped", false, 3) } },
                    new { Name = "EmptySecret", Values = new[] { Value("", true, 3) } },
                },
            };

            var response = await _factory.Client.VariableSubstitutionAsync(new VariableSubstitutionRequest
            {
                Thumbprint = AgentFactory.ServerThumbprint, ProjectName = _project, PackageIdentifier = "Package",
                ReleaseVersion = "1.0.0", DeploymentId = 1, TargetFiles = targetFiles, TargetEnvironment = environment,
                DecryptionKey = Convert.ToBase64String(Key), VariableSnapshot = JsonSerializer.Serialize(snapshot),
            });
            // Trims whitespace and a leading byte order mark, so the text still compares equal if
            // the file was rewritten with one.
            return (response, File.ReadAllText(file).Trim().TrimStart('\uFEFF'));
        }

        [Theory]
        [InlineData(3, "secret-3 plain-3")]
        [InlineData(4, "secret-default plain-default")]
        public async Task TheTargetEnvironmentsValueWinsElseTheUnscopedOne(int environment, string expected)
        {
            var (response, content) = await Substitute("#{Secret} #{Plain}", environment);

            Assert.True(response.Success, response.ErrorMessage);
            Assert.Equal(1, response.FilesProcessed);
            Assert.Equal(expected, content);
        }

        /// <summary>
        /// OnlyScoped has a value for environment 3 alone, so environment 4 finds none; EmptySecret
        /// seals an empty string; 1x starts with a digit.
        /// </summary>
        [Theory]
        [InlineData("#{Missing}", 3, "app.config", "variable_name_not_in_snapshot")]
        [InlineData("#{OnlyScoped}", 4, "app.config", "variable_has_no_matching_scope")]
        [InlineData("#{EmptySecret}", 3, "app.config", "scoped_sensitive_decrypt_empty")]
        [InlineData("#{1x}", 3, "app.config", "variable_placeholder_unparseable")]
        [InlineData("#{Plain}", 3, "../outside.config", "target_path_outside_serving_directory")]
        [InlineData("#{Plain}", 3, "missing.config", "target_file_not_found")]
        public async Task RefusesWithThePhaseThatFailedAndLeavesTheFile(string content, int environment, string targetFiles, string phase)
        {
            var (response, after) = await Substitute(content, environment, targetFiles);

            Assert.False(response.Success);
            Assert.Equal($"Variable substitution failed during phase: {phase}.", response.ErrorMessage);
            // Every refusal leaves the file as it was written.
            Assert.Equal(content, after);
        }
    }
}
