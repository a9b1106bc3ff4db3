/*
 * Maps each gRPC call of the agent service onto one deployment service, all held from
 * construction. Most rpcs return the service's task directly, so any failure handling is the
 * service's own. Certificate installation runs synchronously and is wrapped in a completed task.
 * Variable substitution and configuration transform are the only rpcs that catch exceptions here:
 * a phase exception becomes a failure response naming the phase, anything else becomes a generic
 * failure, and both are logged with the deployment id. No rpc reads the ServerCallContext.
 */
using Grpc.Core;
using lorneZa.Services.Deployment.Certificate;
using lorneZa.Services.Deployment.ConfigTransform;
using lorneZa.Services.Deployment.Http;
using lorneZa.Services.Deployment.IIS;
using lorneZa.Services.Deployment.PowerShell;
using lorneZa.Services.Deployment.Variables;
using lorneZa.Services.Package;

namespace lorneZa.Services
{
    /// <summary>
    /// The gRPC endpoint the pelvaRia Server calls. Each rpc hands its request to the service
    /// registered for it; ThumbprintAuthInterceptor has checked the caller before any of these run.
    /// </summary>
    public class Agent : AgentService.Agent.AgentBase
    {
        /// <summary>
        /// Used only by the two rpcs that catch exceptions in this class; the others log, if at
        /// all, inside their services.
        /// </summary>
        private readonly ILogger<Agent> _logger;
        private readonly PackageUploadService _packageUploadService;
        private readonly VariableSubstitutionService _variableSubstitutionService;
        private readonly ConfigurationTransformService _configurationTransformService;
        private readonly InternetInformationServicesService _internetInformationServicesService;
        private readonly PowerShellService _powerShellService;
        private readonly CertificateInstallationService _certificateInstallationService;
        private readonly HttpRequestService _httpRequestService;

        /// <summary>
        /// Each dependency is stored as given, with no null checks, and each rpc below uses exactly
        /// one of them.
        /// </summary>
        public Agent(
            ILogger<Agent> logger,
            PackageUploadService packageUploadService,
            VariableSubstitutionService variableSubstitutionService,
            ConfigurationTransformService configurationTransformService,
            InternetInformationServicesService internetInformationServicesService,
            PowerShellService powerShellService,
            CertificateInstallationService certificateInstallationService,
            HttpRequestService httpRequestService)
        {
            _logger = logger;
            _packageUploadService = packageUploadService;
            _variableSubstitutionService = variableSubstitutionService;
            _configurationTransformService = configurationTransformService;
            _internetInformationServicesService = internetInformationServicesService;
            _powerShellService = powerShellService;
            _certificateInstallationService = certificateInstallationService;
            _httpRequestService = httpRequestService;
        }

        /// <summary>
        /// Nothing is caught here because PackageUploadService catches every exception itself and
        /// returns a failed response carrying the exception message.
        /// </summary>
        public override Task<AgentService.UploadPackageResponse> UploadPackage(AgentService.UploadPackageRequest request, ServerCallContext context)
        {
            return _packageUploadService.UploadPackage(request);
        }

        /// <summary>
        /// The order of the catch blocks matters: the phase exception must come before the general
        /// Exception catch, or the general one would shadow it and C# would reject the later block.
        /// </summary>
        public override async Task<AgentService.VariableSubstitutionResponse> VariableSubstitution(AgentService.VariableSubstitutionRequest request, ServerCallContext context)
        {
            try
            {
                // Awaiting inside the try is what lets a faulted task's exception land in the
                // catch blocks below; returning the task unawaited would let it escape to the gRPC
                // pipeline instead.
                return await _variableSubstitutionService.ProcessVariableSubstitution(request);
            }
            catch (VariableSubstitutionPhaseException ex)
            {
                // Only the phase name reaches the caller, while the full exception goes to the
                // log.
                _logger.LogError(ex, "Variable substitution failed for deployment {DeploymentId}.", request.DeploymentId);
                return new AgentService.VariableSubstitutionResponse
                {
                    ErrorMessage = "Variable substitution failed during phase: " + ex.Phase + ".",
                    Success = false,
                };
            }
            catch (Exception ex)
            {
                // The exception message is kept out of the response on purpose, and the caller is
                // pointed at the event log where the logged exception can be read.
                _logger.LogError(ex, "Variable substitution failed for deployment {DeploymentId}.", request.DeploymentId);
                return new AgentService.VariableSubstitutionResponse
                {
                    ErrorMessage = "Variable substitution failed with an unexpected error. Check the target machine event log for details.",
                    Success = false,
                };
            }
        }

        /// <summary>
        /// Same shape as VariableSubstitution, with TransformPhaseException as the phase-bearing
        /// exception.
        /// </summary>
        public override async Task<AgentService.ConfigTransformResponse> ConfigTransform(AgentService.ConfigTransformRequest request, ServerCallContext context)
        {
            try
            {
                return await _configurationTransformService.ProcessConfigurationTransforms(request);
            }
            catch (TransformPhaseException ex)
            {
                _logger.LogError(ex, "Configuration transform failed for deployment {DeploymentId}.", request.DeploymentId);
                // The phase is pasted into a fixed sentence. For example, a line with no arrow in
                // AdditionalTransforms comes back as "Configuration transform failed during phase:
                // validate_additional_transform_definition.".
                return new AgentService.ConfigTransformResponse
                {
                    ErrorMessage = "Configuration transform failed during phase: " + ex.Phase + ".",
                    Success = false,
                };
            }
            catch (Exception ex)
            {
                // Any other exception gets the generic message, and its details only go to the
                // log.
                _logger.LogError(ex, "Configuration transform failed for deployment {DeploymentId}.", request.DeploymentId);
                return new AgentService.ConfigTransformResponse
                {
                    ErrorMessage = "Configuration transform failed with an unexpected error. Check the target machine event log for details.",
                    Success = false,
                };
            }
        }

        /// <summary>
        /// Passed straight through, so errors and response content are whatever the IIS service
        /// produces.
        /// </summary>
        public override Task<AgentService.SetIISPropertiesResponse> SetIISProperties(AgentService.SetIISPropertiesRequest request, ServerCallContext context)
        {
            return _internetInformationServicesService.SetActionProperties(request);
        }

        /// <summary>
        /// Passed straight through, so the script run, its timeout and any failure response are the
        /// PowerShell service's.
        /// </summary>
        public override Task<AgentService.ExecutePowerShellScriptResponse> ExecutePowerShellScript(AgentService.ExecutePowerShellScriptRequest request, ServerCallContext context)
        {
            return _powerShellService.ExecuteScript(request);
        }

        public override Task<AgentService.InstallCertificateResponse> InstallCertificate(AgentService.InstallCertificateRequest request, ServerCallContext context)
        {
            // InstallCertificate returns a response rather than a task, so the whole installation
            // runs on the calling thread before Task.FromResult wraps the finished result.
            return Task.FromResult(_certificateInstallationService.InstallCertificate(request));
        }

        /// <summary>
        /// Passed straight through; the tests show this service returns its own generic failure
        /// message when a target is refused.
        /// </summary>
        public override Task<AgentService.ExecuteHttpRequestResponse> ExecuteHttpRequest(AgentService.ExecuteHttpRequestRequest request, ServerCallContext context)
        {
            return _httpRequestService.ExecuteAsync(request);
        }
    }
}
