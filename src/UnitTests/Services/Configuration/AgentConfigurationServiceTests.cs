using lorneZa.Services.Configuration;
using Microsoft.Extensions.Configuration;
using System.Text.Json;

namespace lorneZa.UnitTests.Services.Configuration
{
    public class AgentConfigurationServiceTests
    {
        [Fact]
        public void UpdateServerCertificateThumbprint_EmptyThumbprint_DoesNothing()
        {
            string thumbprint = "";
            AgentConfigurationService.UpdateServerCertificateThumbprint(thumbprint);
        }

        [Fact]
        public void GetServerCertificateThumbprint_ReadsFromAppSettings()
        {
            var configuration = new ConfigurationBuilder()
                .SetBasePath(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)!)
                .AddJsonFile("appsettings.json", optional: false)
                .Build();

            var expected = configuration.GetValue<string>("pelvaRiaServerThumbprint", "");
            var actual = AgentConfigurationService.GetServerCertificateThumbprint();

            Assert.Equal(expected, actual);
        }
    }
}
