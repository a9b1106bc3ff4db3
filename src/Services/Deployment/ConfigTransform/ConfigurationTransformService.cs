using Microsoft.Web.XmlTransform;

namespace lorneZa.Services.Deployment.ConfigTransform
{
    /// <summary>
    /// Applies XDT transforms to files under
    /// serving/&lt;project&gt;/&lt;package&gt;/&lt;release&gt;/deployment_&lt;id&gt; and deletes
    /// each transform it applies.
    /// </summary>
    public class ConfigurationTransformService
    {
        public Task<AgentService.ConfigTransformResponse> ProcessConfigurationTransforms(AgentService.ConfigTransformRequest request)
        {
            var agentRoot = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)!;
            var servingRoot = Path.Combine(agentRoot, "serving");
            var servingDirectory = Path.Combine(
                servingRoot,
                request.ProjectName,
                request.PackageIdentifier,
                request.ReleaseVersion,
                $"deployment_{request.DeploymentId}"
            );

            // Blocks request values such as "../x" or a rooted segment from moving the directory
            // outside the serving root. Path.Combine drops earlier parts when a later one is
            // rooted.
            if (!IsDirectoryUnderRoot(servingRoot, servingDirectory))
                throw new TransformPhaseException("serving_directory_outside_serving_root");

            var totalTransformed = 0;
            var details = new List<string>();

            // Phase 1: Convention-Based Transforms
            if (request.AutoRunTransforms)
            {
                // Release runs first, so the environment transform applies on top. For example,
                // Web.Release.config and then Web.Production.config both change Web.config.
                totalTransformed += ApplyConventionTransforms(servingDirectory, "Release", details);

                if (!string.IsNullOrWhiteSpace(request.EnvironmentName))
                {
                    totalTransformed += ApplyConventionTransforms(servingDirectory, request.EnvironmentName, details);
                }
            }

            // Phase 2: Additional Transforms
            if (!string.IsNullOrWhiteSpace(request.AdditionalTransforms))
            {
                // Normalises \r\n, \r and \n to Environment.NewLine, so the split works whatever
                // line endings the text arrived with.
                var lines = request.AdditionalTransforms.ReplaceLineEndings()
                    .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    if (string.IsNullOrEmpty(trimmed)) continue;

                    // Splits at the first "=>" only. "a => b" gives "a" and "b". A bad line throws
                    // after earlier lines were already applied.
                    var parts = trimmed.Split("=>", 2, StringSplitOptions.TrimEntries);
                    if (parts.Length != 2)
                        throw new TransformPhaseException("validate_additional_transform_definition");

                    var transformPattern = parts[0];
                    var targetPattern = parts[1];

                    totalTransformed += ApplyAdditionalTransforms(servingDirectory, transformPattern, targetPattern, details);
                }
            }

            // Success is always true here. Failures leave as exceptions.
            return Task.FromResult(new AgentService.ConfigTransformResponse
            {
                Success = true,
                FilesTransformed = totalTransformed,
                Details = string.Join(Environment.NewLine, details)
            });
        }

        /// <summary>
        /// Pairs X.&lt;name&gt;.config with X.config in the same folder and returns how many were
        /// applied.
        /// </summary>
        private int ApplyConventionTransforms(string servingDirectory, string conventionName, List<string> details)
        {
            var count = 0;
            var suffix = "." + conventionName + ".config";
            var transformFiles = Directory.GetFiles(servingDirectory, "*" + suffix, SearchOption.AllDirectories);

            foreach (var transformFile in transformFiles)
            {
                var dir = Path.GetDirectoryName(transformFile)!;
                var fileNameWithExt = Path.GetFileName(transformFile);
                // "Web.Release.config" without ".Release.config" is "Web", plus ".config" gives
                // "Web.config".
                var baseName = fileNameWithExt[..^suffix.Length] + ".config";

                var targetFile = Path.Combine(dir, baseName);

                if (!File.Exists(targetFile))
                {
                    details.Add($"Skipped {fileNameWithExt}: target {baseName} not found.");
                    continue;
                }

                ApplyXdtTransform(targetFile, transformFile);
                details.Add($"Applied {fileNameWithExt} → {baseName}");
                count++;

                // Deleted only after a successful transform. Skipped transforms stay on disk.
                File.Delete(transformFile);
            }

            return count;
        }

        /// <summary>
        /// Handles three shapes: wildcard transform, wildcard target only, or both explicit.
        /// </summary>
        private int ApplyAdditionalTransforms(string servingDirectory, string transformPattern, string targetPattern, List<string> details)
        {
            if (!DeploymentPathValidator.IsPathWithinBase(servingDirectory, transformPattern))
                throw new TransformPhaseException("transform_pattern_outside_serving_directory");

            if (!DeploymentPathValidator.IsPathWithinBase(servingDirectory, targetPattern))
                throw new TransformPhaseException("target_pattern_outside_serving_directory");

            var count = 0;
            // Deletion waits until all targets are done because one transform can serve several
            // targets. The case-insensitive set deletes each one once.
            var transformFilesToDelete = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var hasTransformWildcard = transformPattern.Contains('*');
            var hasTargetWildcard = targetPattern.Contains('*');

            if (hasTransformWildcard)
            {
                // E.g. **/*.sample.config => **/appsettings.json
                // or **/Web.config.* => **/Web.config
                var transformFiles = FindMatchingFiles(servingDirectory, transformPattern);

                foreach (var transformFile in transformFiles)
                {
                    if (hasTargetWildcard)
                    {
                        var dir = Path.GetDirectoryName(transformFile)!;
                        var transformName = Path.GetFileName(transformFile);
                        // Pattern "*.sample.config" and file "app.sample.config" give "app". Only
                        // the first '*' in the pattern counts, and files that do not fit are
                        // passed over without a detail line.
                        var wildcardValue = ExtractWildcardValue(transformName, Path.GetFileName(transformPattern));

                        if (wildcardValue != null)
                        {
                            // Every '*' in the target name gets the same captured value, so "app"
                            // with "*.config" becomes "app.config".
                            var targetName = Path.GetFileName(targetPattern).Replace("*", wildcardValue);
                            // A "**" directory part, as in **/Web.config, means the transform's own folder.
                            var targetDir = Path.GetDirectoryName(targetPattern)?.Replace("**", "").Trim('/', '\\');

                            string targetFile;
                            if (!string.IsNullOrEmpty(targetDir))
                            {
                                // A directory part other than "**" is resolved below the
                                // transform's own folder.
                                targetFile = Path.Combine(dir, targetDir, targetName);
                            }
                            else
                            {
                                targetFile = Path.Combine(dir, targetName);
                            }

                            if (!File.Exists(targetFile))
                            {
                                details.Add($"Skipped {Path.GetFileName(transformFile)}: target {targetName} not found.");
                                continue;
                            }

                            ApplyXdtTransform(targetFile, transformFile);
                            transformFilesToDelete.Add(transformFile);
                            details.Add($"Applied {GetRelativePath(servingDirectory, transformFile)} → {GetRelativePath(servingDirectory, targetFile)}");
                            count++;
                        }
                    }
                    else
                    {
                        // Explicit target next to transform file
                        var dirName = Path.GetDirectoryName(transformFile)!;
                        // A target without a wildcard is taken as a path relative to each
                        // transform's folder.
                        var targetFile = Path.Combine(dirName, targetPattern);

                        if (!File.Exists(targetFile))
                        {
                            details.Add($"Skipped {Path.GetFileName(transformFile)}: target {targetPattern} not found.");
                            continue;
                        }

                        ApplyXdtTransform(targetFile, transformFile);
                        transformFilesToDelete.Add(transformFile);
                        details.Add($"Applied {GetRelativePath(servingDirectory, transformFile)} → {GetRelativePath(servingDirectory, targetFile)}");
                        count++;
                    }
                }
            }
            else if (hasTargetWildcard)
            {
                // Explicit transform target => **/appsettings.xml
                var targetFiles = FindMatchingFiles(servingDirectory, targetPattern);
                foreach (var targetFile in targetFiles)
                {
                    var dir = Path.GetDirectoryName(targetFile)!;
                    // Looks next to the target first, then at the serving root.
                    var transform = FindTransformRelativeToTarget(servingDirectory, dir, transformPattern);

                    if (transform == null || !File.Exists(transform))
                    {
                        details.Add($"Skipped: transform {transformPattern} not found relative to {GetRelativePath(servingDirectory, targetFile)}.");
                        continue;
                    }

                    ApplyXdtTransform(targetFile, transform);
                    transformFilesToDelete.Add(transform);
                    details.Add($"Applied {GetRelativePath(servingDirectory, transform)} → {GetRelativePath(servingDirectory, targetFile)}");
                    count++;
                }
            }
            else
            {
                // Both explicit => transform spec
                var targetFiles = FindMatchingFiles(servingDirectory, targetPattern);
                // A target without a wildcard is still searched recursively by file name, so
                // "Web.config" matches every Web.config in the tree.
                foreach (var targetFile in targetFiles)
                {
                    var dir = Path.GetDirectoryName(targetFile)!;
                    var transform = FindTransformRelativeToTarget(servingDirectory, dir, transformPattern);

                    if (transform == null || !File.Exists(transform))
                    {
                        details.Add($"Skipped: transform {transformPattern} not found relative to {GetRelativePath(servingDirectory, targetFile)}.");
                        continue;
                    }

                    ApplyXdtTransform(targetFile, transform);
                    transformFilesToDelete.Add(transform);
                    details.Add($"Applied {GetRelativePath(servingDirectory, transform)} → {GetRelativePath(servingDirectory, targetFile)}");
                    count++;
                }
            }

            // Deletion errors are ignored, and the applied transforms are counted regardless.
            foreach (var file in transformFilesToDelete)
            {
                try { File.Delete(file); } catch { }
            }

            return count;
        }

        /// <summary>
        /// The target is untouched until the save below, so a failed Apply leaves it unchanged.
        /// </summary>
        private void ApplyXdtTransform(string targetFile, string transformFile)
        {
            using var doc = new XmlTransformableDocument();
            doc.PreserveWhitespace = true;
            doc.Load(targetFile);
            using var transformation = new XmlTransformation(transformFile);
            if (!transformation.Apply(doc))
            {
                throw new TransformPhaseException("apply_xdt_transform");
            }

            // Save transformed configuration to temporary file then replace original
            var temporaryPath = targetFile + ".pelvaria.tmp";
            try
            {
                // Writing to a temporary file and then moving it over the target means a failed
                // save never leaves the target half-written.
                doc.Save(temporaryPath);
                File.Move(temporaryPath, targetFile, true);
            }
            catch
            {
                try { File.Delete(temporaryPath); } catch { }
                throw;
            }
        }

        /// <summary>
        /// The file-name part is the search pattern. The directory part is compared as a suffix of
        /// each match's relative folder.
        /// </summary>
        private List<string> FindMatchingFiles(string servingDirectory, string pattern)
        {
            var matches = new List<string>();
            var fileName = Path.GetFileName(pattern);
            // A "**" directory part matches any folder, so **/*.config matches anywhere.
            var dirPart = Path.GetDirectoryName(pattern)?.Replace("**", "").Trim('/', '\\');

            var files = Directory.GetFiles(servingDirectory, fileName, SearchOption.AllDirectories);
            foreach (var file in files)
            {
                if (!string.IsNullOrEmpty(dirPart))
                {
                    var relativeDir = GetRelativePath(servingDirectory, file);
                    var actualDir = Path.GetDirectoryName(relativeDir);
                    // A text suffix match: dirPart "bin" also matches a folder named "xbin". Files
                    // at the root have an empty folder and never match a non-empty dirPart.
                    if (actualDir != null && actualDir.EndsWith(dirPart, StringComparison.OrdinalIgnoreCase))
                    {
                        matches.Add(file);
                    }
                }
                else
                {
                    // No dir part, just matches anywhere recursively
                    matches.Add(file);
                }
            }

            return matches;
        }

        /// <summary>
        /// Returns null when neither location has the file.
        /// </summary>
        private string? FindTransformRelativeToTarget(string servingDirectory, string targetDir, string transformPattern)
        {
            var directPath = Path.Combine(targetDir, transformPattern);
            if (File.Exists(directPath))
                return directPath;

            var rootedPath = Path.Combine(servingDirectory, transformPattern);
            if (File.Exists(rootedPath))
                return rootedPath;

            return null;
        }

        /// <summary>
        /// Returns the text between the pattern's prefix and suffix, comparing them without case.
        /// Returns null for no '*' or no fit.
        /// </summary>
        private string? ExtractWildcardValue(string fileName, string pattern)
        {
            var index = pattern.IndexOf('*');
            if (index < 0) return null;

            var prefix = pattern[..index];
            var suffix = pattern[(index + 1)..];

            if (!fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                !fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return fileName[prefix.Length..^suffix.Length];
        }

        private string GetRelativePath(string basePath, string fullPath)
        {
            return Path.GetRelativePath(basePath, fullPath);
        }

        /// <summary>
        /// The trailing separator stops "/a/serving2/x" from passing as under "/a/serving". The
        /// root itself does not pass either.
        /// </summary>
        private static bool IsDirectoryUnderRoot(string rootPath, string candidatePath)
        {
            var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath)) + Path.DirectorySeparatorChar;
            var fullCandidate = Path.GetFullPath(candidatePath);
            return fullCandidate.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
        }
    }
}
