namespace lorneZa.Services.Deployment.PowerShell
{
	/// <summary>Executes a PowerShell script and maps its outcome to a response.</summary>
	public class PowerShellService
	{
		public async Task<AgentService.ExecutePowerShellScriptResponse> ExecuteScript(AgentService.ExecutePowerShellScriptRequest request)
		{
			try
			{
				Dictionary<string, string>? sensitiveEnvVars = null;
				var source = request.SensitiveEnvVars;
				if (source is not null && source.Count > 0)
				{
					// Copy the request's map into a Dictionary for PowerShellRunner.RunAsync.
					sensitiveEnvVars = new Dictionary<string, string>(source.Count);
					foreach (var kvp in source)
					{
						sensitiveEnvVars[kvp.Key] = kvp.Value;
					}
				}

				// Zero or negative means the 60 second default; other values are clamped to
				// 1..3600, e.g. 7200 runs for 3600 seconds.
				var timeoutSeconds = request.TimeoutSeconds <= 0 ? 60 : Math.Clamp(request.TimeoutSeconds, 1, 3600);

				// The runner takes milliseconds, so the clamped seconds are multiplied by 1000;
				// the most is 3,600,000.
				var (stdout, stderr) = await PowerShellRunner.RunAsync(
					request.ScriptBody,
					null,
					sensitiveEnvVars,
					timeoutSeconds * 1000,
					$"dep{request.DeploymentId}");

				// A script that writes warnings to stderr but exits normally is still reported as
				// failed.
				if (!string.IsNullOrWhiteSpace(stderr))
				{
					// Stderr present is treated as Failed regardless of exit code.
					return new AgentService.ExecutePowerShellScriptResponse
					{
						ErrorMessage = "Failed to execute PowerShell Script. Error: " + stderr,
						Success = false
					};
				}

				return new AgentService.ExecutePowerShellScriptResponse
				{
					Success = true,
					SuccessMessage = stdout
				};
			}
			catch (TimeoutException)
			{
				return new AgentService.ExecutePowerShellScriptResponse
				{
					ErrorMessage = $"PowerShell script timed out after {(request.TimeoutSeconds <= 0 ? 60 : Math.Clamp(request.TimeoutSeconds, 1, 3600))} seconds.",
					Success = false
				};
			}
			catch (Exception)
			{
				// Do not include the exception message in the response; it can contain
				// stack traces, internal method names or file paths.
				return new AgentService.ExecutePowerShellScriptResponse
				{
					ErrorMessage = "Failed to execute PowerShell Script. Check the target machine event log for details.",
					Success = false
				};
			}
		}
	}
}
