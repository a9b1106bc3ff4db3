/*
 * Stores uploaded package chunks in a per-deployment file under the agent's workbench folder. When
 * a request marks the last chunk, it unpacks the joined zip into a per-deployment folder under the
 * serving folder. Both roots sit beside the agent assembly. Chunks must arrive in order with index
 * 0 first, because every later chunk is appended to the end of the file. Every failure is logged
 * and returned as an unsuccessful response carrying the exception message.
 */
using System.IO.Compression;
using System.Reflection;
using lorneZa.Services.Deployment;
using Microsoft.Extensions.Logging;

namespace lorneZa.Services.Package
{
    /// <summary>
    /// Receives a zip package in chunks into the deployment's workbench folder and, with the last
    /// chunk, extracts it into the deployment's serving folder, where the other deployment jobs
    /// read it.
    /// </summary>
    public class PackageUploadService
    {
        private readonly ILogger<PackageUploadService> _logger;

        public PackageUploadService(ILogger<PackageUploadService> logger)
        {
            _logger = logger;
        }

        public async Task<AgentService.UploadPackageResponse> UploadPackage(AgentService.UploadPackageRequest request)
        {
            try
            {
                // The workbench and serving roots are found from the assembly's own folder, not
                // the working directory.
                var agentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
                var workbenchRoot = Path.Combine(agentDirectory, "workbench");
                // For example, Shop/2.1/deployment_7/Shop.2.1.zip. The package identifier is not
                // part of the workbench path.
                var packageRelativePath = Path.Combine(
                    request.ProjectName,
                    request.ReleaseVersion,
                    $"deployment_{request.DeploymentId}",
                    request.PackageName);
                var servingRoot = Path.Combine(agentDirectory, "serving");
                // For example, Shop/ShopPkg/2.1/deployment_7. This is the layout the other jobs
                // and the test helper ServingDirectory expect.
                var servingRelativePath = Path.Combine(
                    request.ProjectName,
                    request.PackageIdentifier,
                    request.ReleaseVersion,
                    $"deployment_{request.DeploymentId}");

                // Both paths are checked before any folder is created or byte written. A package
                // name such as ../../../../escaped.zip is therefore refused without touching the
                // disk.
                if (!DeploymentPathValidator.IsPathWithinBase(workbenchRoot, packageRelativePath) ||
                    !DeploymentPathValidator.IsPathWithinBase(servingRoot, servingRelativePath))
                {
                    return new AgentService.UploadPackageResponse
                    {
                        Success = false,
                        ErrorMessage = "Package path is outside the workbench or serving folder."
                    };
                }

                var packagePath = Path.Combine(workbenchRoot, packageRelativePath);
                // Creates every missing folder level of the workbench path; existing folders are
                // left as they are.
                Directory.CreateDirectory(Path.GetDirectoryName(packagePath)!);

                // The first chunk starts the file afresh, so a repeated upload does not append to
                // an earlier one.
                using (var stream = new FileStream(packagePath, request.ChunkIndex == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write))
                {
                    await stream.WriteAsync(request.ChunkData.Memory);
                }

                // Until a request has IsLastChunk set, the workbench file holds only part of the
                // zip and nothing is extracted.
                if (request.IsLastChunk)
                {
                    var servingDirectory = Path.Combine(servingRoot, servingRelativePath);
                    Directory.CreateDirectory(servingDirectory);

                    // ExtractToDirectory refuses entries whose paths would leave the serving directory.
                    ZipFile.ExtractToDirectory(packagePath, servingDirectory, overwriteFiles: true);

                    _logger.LogInformation(
                        "Package {PackageName} extracted for deployment {DeploymentId}, project {ProjectName}, release {ReleaseVersion}",
                        request.PackageName,
                        request.DeploymentId,
                        request.ProjectName,
                        request.ReleaseVersion);
                }

                return new AgentService.UploadPackageResponse
                {
                    Success = true
                };
            }
            catch (Exception ex)
            {
                // The caller receives the raw exception message, for example an IO or zip error,
                // while the log gets the full exception.
                _logger.LogError(ex, "Failed to upload package for deployment {DeploymentId}.", request.DeploymentId);
                return new AgentService.UploadPackageResponse
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }
    }
}
