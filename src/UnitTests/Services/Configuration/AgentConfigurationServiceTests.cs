using lorneZa.Services.Configuration;
using Microsoft.Extensions.Configuration;
using System.Diagnostics;
using System.Text.Json;

namespace lorneZa.UnitTests.Services.Configuration
{
    public class AgentConfigurationServiceTests
    {
        /// <summary>
        /// Must return without touching appsettings.json. Reaching the write path would block on
        /// ReadKey or end the test process.
        /// </summary>
        [Fact]
        public void UpdateServerCertificateThumbprint_EmptyThumbprint_DoesNothing()
        {
            string thumbprint = "";
            AgentConfigurationService.UpdateServerCertificateThumbprint(thumbprint);
        }

        [Fact]
        public void GetServerCertificateThumbprint_ReadsFromAppSettings()
        {
            // Built the same way as the service, so the test checks the reading path rather than a
            // fixed value.
            var configuration = new ConfigurationBuilder()
                .SetBasePath(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)!)
                .AddJsonFile("appsettings.json", optional: false)
                .Build();

            var expected = configuration.GetValue<string>("pelvaRiaServerThumbprint", "");
            var actual = AgentConfigurationService.GetServerCertificateThumbprint();

            Assert.Equal(expected, actual);
        }

        /// <summary>
        /// Fails if the agent, given an empty stored thumbprint and closed input, is still running
        /// after 30 s or ends with a code other than 1.
        /// </summary>
        [Fact]
        public void FirstRun_StopsWhenConsoleInputIsClosed()
        {
            // The agent, run from a copy whose appsettings.json stores no server thumbprint.
            var directory = Directory.CreateTempSubdirectory("pelvaria-first-run").FullName;
            try
            {
                // The DLLs and lorneZa.*.json files let "dotnet lorneZa.dll" start from the
                // temporary folder.
                foreach (var file in Directory.GetFiles(AgentFactory.AgentDirectory, "*.dll").Concat(Directory.GetFiles(AgentFactory.AgentDirectory, "lorneZa.*.json")))
                    File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
                File.WriteAllText(Path.Combine(directory, "appsettings.json"), "{ \"pelvaRiaServerThumbprint\": \"\" }");

                using var agent = Process.Start(new ProcessStartInfo("dotnet", "lorneZa.dll")
                {
                    WorkingDirectory = directory, RedirectStandardInput = true, RedirectStandardOutput = true,
                })!;
                // Closing stdin at once gives the agent end-of-input on its first read.
                agent.StandardInput.Close();
                // Output is drained asynchronously so a full pipe cannot block the agent.
                agent.BeginOutputReadLine();
                var exited = agent.WaitForExit(30000);
                if (!exited)
                {
                    // Kills the whole process tree and waits, so nothing holds files in the folder
                    // deleted below.
                    agent.Kill(true);
                    agent.WaitForExit();
                }

                Assert.True(exited, "The agent kept asking for the thumbprint on closed console input.");
                Assert.Equal(1, agent.ExitCode);
            }
            finally
            {
                // Runs on every outcome. The agent has exited by now, so its files are not locked.
                Directory.Delete(directory, true);
            }
        }
    }
}
