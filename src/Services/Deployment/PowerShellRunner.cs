using System.Diagnostics;

namespace lorneZa.Services.Deployment
{
	/// <summary>
	/// Runs a script in its own PowerShell process: powershell.exe on Windows, pwsh elsewhere.
	/// </summary>
	public static class PowerShellRunner
	{
		/// <summary>
		/// Writes the script to a temporary file named after <paramref name="label"/> and runs it.
		/// Parameters are bound to the script's param() block as named arguments, never pasted
		/// into the script text; environment entries are added to the child's environment.
		/// Returns (stdout, stderr). Past the timeout the process is killed and
		/// <see cref="TimeoutException"/> is thrown.
		/// </summary>
		public static async Task<(string, string)> RunAsync(string script, IReadOnlyDictionary<string, string>? parameters, IReadOnlyDictionary<string, string>? environment, int timeoutMs, string label)
		{
			var scriptPath = Path.Combine(Path.GetTempPath(), $"pelvaria-{label}-{Guid.NewGuid():N}.ps1");
			await File.WriteAllTextAsync(scriptPath, script);

			try
			{
				var startInfo = new ProcessStartInfo(OperatingSystem.IsWindows() ? "powershell.exe" : "pwsh")
				{
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					UseShellExecute = false,
					CreateNoWindow = true,
				};
				startInfo.ArgumentList.Add("-NoProfile");
				startInfo.ArgumentList.Add("-NonInteractive");
				startInfo.ArgumentList.Add("-ExecutionPolicy");
				startInfo.ArgumentList.Add("Bypass");
				startInfo.ArgumentList.Add("-File");
				startInfo.ArgumentList.Add(scriptPath);

				foreach (var parameter in parameters ?? new Dictionary<string, string>())
				{
					startInfo.ArgumentList.Add("-" + parameter.Key);
					startInfo.ArgumentList.Add(parameter.Value);
				}

				foreach (var variable in environment ?? new Dictionary<string, string>())
				{
					startInfo.Environment[variable.Key] = variable.Value;
				}

				using var process = Process.Start(startInfo)!;
				var stdout = process.StandardOutput.ReadToEndAsync();
				var stderr = process.StandardError.ReadToEndAsync();

				using (var cts = new CancellationTokenSource(timeoutMs))
				{
					try
					{
						await process.WaitForExitAsync(cts.Token);
					}
					catch (OperationCanceledException)
					{
						process.Kill(entireProcessTree: true);
						throw new TimeoutException($"PowerShell run {label} timed out after {timeoutMs} ms.");
					}
				}

				return (await stdout, await stderr);
			}
			finally
			{
				try { File.Delete(scriptPath); } catch { }
			}
		}
	}
}
