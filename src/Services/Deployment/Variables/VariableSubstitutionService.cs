using lorneZa.Models.Deployment.Variables;
using lorneZa.Services.Encryption;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace lorneZa.Services.Deployment.Variables
{
	public class VariableSubstitutionService
	{
		public async Task<AgentService.VariableSubstitutionResponse> ProcessVariableSubstitution(AgentService.VariableSubstitutionRequest request)
		{
			// All working paths hang off the agent's own install folder.
			string pelvaRiaDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;

			string servingRootDirectory = Path.Combine(pelvaRiaDirectory, "serving");

			string servingRelativePath = Path.Combine(
				request.ProjectName,
				request.PackageIdentifier, request.ReleaseVersion,
				$"deployment_{request.DeploymentId}");

			// The serving directory for this deployment must stay beneath the agent's serving root.
			if (!DeploymentPathValidator.IsPathWithinBase(servingRootDirectory, servingRelativePath))
			{
				// Request fields go into this path, so a ".." in any of them could otherwise move
				// the serving directory out of the serving root.
				throw new VariableSubstitutionPhaseException("serving_directory_outside_serving_root");
			}

			string servingDirectory = Path.Combine(servingRootDirectory, servingRelativePath);

			// Throws FormatException if the key is not valid Base64, before any file is touched.
			var encryptionService = new EncryptionService(Convert.FromBase64String(request.DecryptionKey));

			var projectVariables = JsonSerializer.Deserialize<ProjectVariables>(request.VariableSnapshot)!;

			// No variables in the snapshot: nothing to substitute.
			if (projectVariables.Variables == null)
			{
				return new AgentService.VariableSubstitutionResponse
				{
					Success = true,
					FilesProcessed = 0
				};
			}

			// Line endings are normalised first so a list sent with CRLF or LF splits the same
			// way; blank lines are dropped.
			var paths = request.TargetFiles.ReplaceLineEndings().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

			var preparedLines = new List<string>();

			// This block of code cycles through a list of file paths that the user specified, to do a substitution.
			// This replaces each #{variable_name} with its proper value from the project variables.
			// After making the replacement, it resaves the file

			// The value inserted into the prepared line, either a plain value or a decrypted one
			string replacementValue = null!;

			foreach (var path in paths)
			{
				// The buffer is reused for each file, so it must be emptied or lines from the
				// previous file would be written into this one.
				preparedLines.Clear();

				// Never let the .pelvaria.tmp + WriteAllLines path resolve outside the serving directory.
				if (!DeploymentPathValidator.IsPathWithinBase(servingDirectory, path))
				{
					// Each target is relative to the serving directory; rooted or escaping paths
					// stop the whole run, and files already rewritten stay rewritten.
					throw new VariableSubstitutionPhaseException("target_path_outside_serving_directory");
				}

				var filePath = Path.Combine(servingDirectory, path);

				// Fail closed when the file to substitute into does not exist.
				if (!File.Exists(filePath))
				{
					throw new VariableSubstitutionPhaseException("target_file_not_found");
				}

				IEnumerable<string> lines = File.ReadLines(filePath);

				foreach (string line in lines)
				{
					// Regex pattern matches "#{...}" tokens
					string tokenPattern = @"(#{.*?})";

					// Each token on the line is parsed, and its own variable picks its value. A
					// MatchEvaluator is used so '$' in a value is inserted as written, not read as a
					// group reference. A line with no token is kept as it is.
					var preparedLine = Regex.Replace(line, tokenPattern, tokenMatch =>
					{
						string variableNamePattern = @"#\{(?<variable_name>[a-zA-Z_][a-zA-Z0-9_]*)\}";

						// Names must start with a letter or underscore, so a token such as #{1x}
						// or #{a-b} fails here.
						Match variableNameMatch = Regex.Match(tokenMatch.Value, variableNamePattern);

						if (variableNameMatch.Success)
						{
							var variableName = variableNameMatch.Groups["variable_name"].Value;

							var foundVariable = projectVariables.Variables.FirstOrDefault(x => x.Name == variableName);

							if (foundVariable != null)
							{
								#region Scoped value

								// The first value whose environment list contains the target wins,
								// so order in the snapshot decides between overlapping scopes.
								var foundScopedValue = foundVariable.Values.FirstOrDefault(x => x.Scope.Environment.Contains(request.TargetEnvironment));

								if (foundScopedValue != null)
								{
									if (foundScopedValue.IsSensitive)
									{
										// A sensitive value is stored as "ciphertext|iv", both
										// Base64; a value without '|' throws
										// IndexOutOfRangeException.
										var encryptedValueComponents = foundScopedValue.Value.Split('|');

										var encryptedValue = encryptedValueComponents[0];
										var iv = encryptedValueComponents[1];

										var possiblyDecryptedValue = encryptionService.Decrypt(encryptedValue, iv);

										// Fail closed on empty decrypt output.
										if (string.IsNullOrEmpty(possiblyDecryptedValue))
										{
											throw new VariableSubstitutionPhaseException("scoped_sensitive_decrypt_empty");
										}

										replacementValue = possiblyDecryptedValue;
									}
									else
									{
										replacementValue = foundScopedValue.Value;
									}

									return replacementValue;
								}

								// No scoped value matches the target environment, so look for an unscoped value
								#endregion

								#region Unscoped value //also known as default value

								var foundUnscopedValue = foundVariable.Values.FirstOrDefault(x => x.Scope.Environment.Count == 0);

								if (foundUnscopedValue != null)
								{
									if (foundUnscopedValue.IsSensitive)
									{
										// If it's sensitive, we know to decrypt. We need to remove the iv, and use it for the decryption process.
										var encryptedValueComponents = foundUnscopedValue.Value.Split('|');

										var encryptedValue = encryptedValueComponents[0];
										var iv = encryptedValueComponents[1];

										var possiblyDecryptedValue = encryptionService.Decrypt(encryptedValue, iv);

										// Fail closed on empty decrypt output.
										if (string.IsNullOrEmpty(possiblyDecryptedValue))
										{
											throw new VariableSubstitutionPhaseException("unscoped_sensitive_decrypt_empty");
										}

										replacementValue = possiblyDecryptedValue;
									}
									else
									{
										// does not need decryption, so we just use the value normally
										replacementValue = foundUnscopedValue.Value;
									}

									return replacementValue;
								}
								else
								{
									// No scoped value matched the target environment, and no default (no-scope) value exists.
									// Continuing would leave the raw "#{variable_name}" token in the deployed file. Fail closed instead.
									throw new VariableSubstitutionPhaseException("variable_has_no_matching_scope");
								}
								#endregion
							}
							else
							{
								// Variable not found in the snapshot
								throw new VariableSubstitutionPhaseException("variable_name_not_in_snapshot");
							}
						}
						else
						{
							// Can't parse the variable placeholder
							throw new VariableSubstitutionPhaseException("variable_placeholder_unparseable");
						}
					});

					preparedLines.Add(preparedLine);
				}

				// Use a .pelvaria.tmp file so we don't mess up the original file.
				var tempFilePath = filePath + ".pelvaria.tmp";

				try
				{
					// Write the full content first, then Move with overwrite so the temp
					// file replaces the target only once the write is complete.
					File.WriteAllLines(tempFilePath, preparedLines, Encoding.UTF8);

					// The target is replaced only after the full write succeeds, so a failed write
					// leaves the original file as it was. The file is rewritten as UTF-8 with the
					// current platform's line endings.
					File.Move(tempFilePath, filePath, overwrite: true);
				}
				catch
				{
					// Best-effort cleanup of the temp file on failure.
					try { if (File.Exists(tempFilePath)) File.Delete(tempFilePath); } catch { }

					// The temp file is cleaned up, but the original error is rethrown so the
					// caller still sees the failure.
					throw;
				}
			}

			#region After everything is processed, return a response

			return new AgentService.VariableSubstitutionResponse
			{
				Success = true,

				FilesProcessed = paths.Count()
			};
			#endregion
		}
	}
}
