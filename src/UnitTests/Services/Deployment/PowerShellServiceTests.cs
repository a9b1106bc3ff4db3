/*
 * Runs PowerShellService.ExecuteScript directly, without the agent, to check that error output
 * fails the call and that a script running too long is stopped at its timeout.
 */
using lorneZa.AgentService;
using lorneZa.Services.Deployment.PowerShell;

namespace lorneZa.UnitTests.Services.Deployment
{
    public class PowerShellServiceTests
    {
        [Fact]
        public async Task ExecuteScript_FailsWhenTheScriptWritesAnError()
        {
            var response = await new PowerShellService().ExecuteScript(new ExecutePowerShellScriptRequest
            {
                ScriptBody = "Write-Output 'before'; Write-Error 'it broke'",
            });

            // Output written before the error does not make the run count as a success.
            Assert.False(response.Success);
            Assert.StartsWith("Failed to execute PowerShell Script. Error: ", response.ErrorMessage);
            Assert.Contains("it broke", response.ErrorMessage);
        }

        [Fact]
        public async Task ExecuteScript_StopsAScriptThatRunsPastItsTimeout()
        {
            var started = DateTime.UtcNow;

            var response = await new PowerShellService().ExecuteScript(new ExecutePowerShellScriptRequest
            {
                ScriptBody = "Start-Sleep -Seconds 60", TimeoutSeconds = 2,
            });

            Assert.False(response.Success);
            Assert.Equal("PowerShell script timed out after 2 seconds.", response.ErrorMessage);
            // Ending well under the 60-second sleep shows the script was stopped rather than
            // waited out.
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(30));
        }
    }
}
