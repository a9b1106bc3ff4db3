/*
 * Turns an agent request into IIS changes for a package already staged under the agent's "serving"
 * folder. SetActionProperties builds the staging path from the request, checks it, validates the
 * names, derives a per-phase timeout and dispatches to the website, web-application or
 * virtual-directory routine. Each routine is a fixed order of phases, and every phase runs one of
 * the script constants below through PowerShellRunner. Values travel only as named script
 * parameters. A phase fails if it writes anything to the error stream or times out, and it then
 * raises IisPhaseException carrying a short phase label. SetActionProperties turns that label into
 * the only failure detail sent back to the caller.
 */
using System.Reflection;
using System.Text.Json;
using lorneZa.Models.Deployment.Process;

namespace lorneZa.Services.Deployment.IIS
{
    /// <summary>
    /// Creates or updates IIS websites, web applications and virtual directories for a
    /// staged package. Every IIS change runs as a parameterised PowerShell script, so
    /// user-supplied names are never pasted into script text.
    /// </summary>
    public class InternetInformationServicesService
    {
        /// <summary>
        /// Writes the literal text 'true' or 'false' to output, and IisPathExists parses that text.
        /// -LiteralPath keeps wildcard characters in a site or pool name from being treated as
        /// patterns.
        /// </summary>
        private const string TestIisPathScript =
            "\n" +
            "param([string]$IisPath)\n" +
            "Import-Module WebAdministration\n" +
            "if (Test-Path -LiteralPath $IisPath) { Write-Output 'true' } else { Write-Output 'false' }\n";

        private const string CreateAppPoolScript =
            "\n" +
            "param([string]$AppPool)\n" +
            "Import-Module WebAdministration\n" +
            "# $null = suppresses Format-Table output that could otherwise carry the (possibly\n" +
            "# sensitive) pool name wrapped across columns back to the caller.\n" +
            "$null = New-Item -Path 'IIS:\\AppPools' -Name $AppPool -Type AppPool\n";

        /// <summary>
        /// Used only when the site already exists. It repoints the site at the new staging folder
        /// and pool while leaving the rest of its configuration alone.
        /// </summary>
        private const string UpdateWebsiteScript =
            "\n" +
            "param([string]$SitePath, [string]$PhysicalPath, [string]$AppPool)\n" +
            "Import-Module WebAdministration\n" +
            "$null = Set-ItemProperty -Path $SitePath -Name physicalPath -Value $PhysicalPath\n" +
            "$null = Set-ItemProperty -Path $SitePath -Name ApplicationPool -Value $AppPool\n";

        /// <summary>
        /// New sites always start with one HTTP binding on port 80, all addresses, with the site
        /// name as host header. DeployWebsite removes that binding straight away with
        /// RemoveBindingsScript.
        /// </summary>
        private const string CreateWebsiteScript =
            "\n" +
            "param([string]$SiteName, [string]$HostHeader, [string]$PhysicalPath, [string]$AppPool)\n" +
            "Import-Module WebAdministration\n" +
            "$null = New-Website -Name $SiteName -Port 80 -IPAddress '*' `\n" +
            "    -HostHeader $HostHeader -PhysicalPath $PhysicalPath -ApplicationPool $AppPool\n";

        /// <summary>
        /// Clears every binding of every protocol on the site, so the bindings requested for this
        /// deployment replace the old ones instead of adding to them.
        /// </summary>
        private const string RemoveBindingsScript =
            "\n" +
            "param([string]$SiteName)\n" +
            "Import-Module WebAdministration\n" +
            "# Bindings returned by Get-WebBinding are IIS-authored strings, not user input —\n" +
            "# but we still avoid echoing them: Remove-WebBinding's output is suppressed.\n" +
            "$bindings = Get-WebBinding -Name $SiteName\n" +
            "foreach ($binding in $bindings) {\n" +
            "    $null = Remove-WebBinding -Name $SiteName `\n" +
            "        -BindingInformation $binding.bindingInformation `\n" +
            "        -Protocol $binding.protocol\n" +
            "}\n";

        /// <summary>
        /// The bindings arrive as one JSON string and are parsed inside PowerShell, reading the
        /// fields protocol, ipAddress, port, host and certificateThumbprint from each entry. For
        /// https entries, the binding just created is looked up again by port and protocol, and the
        /// certificate with that thumbprint is attached from the 'my' store.
        /// </summary>
        private const string AddBindingsScript =
            "\n" +
            "param([string]$SiteName, [string]$BindingsJson)\n" +
            "Import-Module WebAdministration\n" +
            "$bindings = $BindingsJson | ConvertFrom-Json\n" +
            "foreach ($b in $bindings) {\n" +
            "    $null = New-WebBinding -Name $SiteName -Protocol $b.protocol `\n" +
            "        -IPAddress $b.ipAddress -Port ([int]$b.port) -HostHeader $b.host\n" +
            "    if ($b.protocol -eq 'https') {\n" +
            "        $null = (Get-WebBinding -Name $SiteName -Port ([int]$b.port) -Protocol $b.protocol).AddSslCertificate($b.certificateThumbprint, 'my')\n" +
            "    }\n" +
            "}\n";

        /// <summary>
        /// A failure while disabling an authentication method is swallowed, but a failure while
        /// enabling one is rethrown. So only a failed enable shows up on the error stream and fails
        /// the configure_authentication phase. The settings are written at the site's location
        /// under the IIS:\ root.
        /// </summary>
        private const string ConfigureAuthenticationScript =
            "\n" +
            "param([string]$SiteName, [string]$Anonymous, [string]$Basic, [string]$Windows)\n" +
            "Import-Module WebAdministration\n" +
            "function Set-AuthEnabled {\n" +
            "    param([string]$Filter, [string]$Value, [string]$Site)\n" +
            "    # IIS rejects the string 'true'/'false' for boolean attributes with COMException\n" +
            "    # 0x8007000D ('The data is invalid'). The agent transmits the toggle as a string\n" +
            "    # over gRPC; coerce it to a real boolean here before the cmdlet binds the value.\n" +
            "    $bool = ($Value -eq 'true')\n" +
            "    try {\n" +
            "        $null = Set-WebConfigurationProperty -Filter $Filter -Name 'enabled' -Value $bool -PSPath 'IIS:\\' -Location $Site -ErrorAction Stop\n" +
            "    } catch {\n" +
            "        if ($bool) { throw }\n" +
            "    }\n" +
            "}\n" +
            "Set-AuthEnabled -Filter '/system.webServer/security/authentication/anonymousAuthentication' -Value $Anonymous -Site $SiteName\n" +
            "Set-AuthEnabled -Filter '/system.webServer/security/authentication/basicAuthentication' -Value $Basic -Site $SiteName\n" +
            "Set-AuthEnabled -Filter '/system.webServer/security/authentication/windowsAuthentication' -Value $Windows -Site $SiteName\n";

        private const string StartWebsiteScript =
            "\n" +
            "param([string]$SiteName)\n" +
            "Import-Module WebAdministration\n" +
            "$null = Start-Website -Name $SiteName\n";

        /// <summary>
        /// Same as UpdateWebsiteScript but aimed at an application path under a site, such as
        /// IIS:\Sites\Shop\api.
        /// </summary>
        private const string UpdateWebApplicationScript =
            "\n" +
            "param([string]$AppPath, [string]$PhysicalPath, [string]$AppPool)\n" +
            "Import-Module WebAdministration\n" +
            "$null = Set-ItemProperty -Path $AppPath -Name physicalPath -Value $PhysicalPath\n" +
            "$null = Set-ItemProperty -Path $AppPath -Name applicationPool -Value $AppPool\n";

        private const string CreateWebApplicationScript =
            "\n" +
            "param([string]$AppPath, [string]$PhysicalPath, [string]$AppPool)\n" +
            "Import-Module WebAdministration\n" +
            "$null = New-Item $AppPath -Type Application -PhysicalPath $PhysicalPath\n" +
            "$null = Set-ItemProperty -Path $AppPath -Name applicationPool -Value $AppPool\n";

        /// <summary>
        /// -Force lets New-Item overwrite a virtual directory that already exists, so one script
        /// covers both create and update. DeployVirtualDirectory therefore needs no existence
        /// check.
        /// </summary>
        private const string CreateVirtualDirectoryScript =
            "\n" +
            "param([string]$VirtualDirectoryPath, [string]$PhysicalPath)\n" +
            "Import-Module WebAdministration\n" +
            "$null = New-Item $VirtualDirectoryPath -Type VirtualDirectory -PhysicalPath $PhysicalPath -Force\n";

        /// <summary>
        /// Always returns a response and never throws. Success is true only when every phase of the
        /// chosen deployment type finished without error output or timeout.
        /// </summary>
        public async Task<AgentService.SetIISPropertiesResponse> SetActionProperties(AgentService.SetIISPropertiesRequest request)
        {
            try
            {
                // The staging tree sits beside the running assembly: <agent
                // dir>\serving\<project>\<package>\<version>\deployment_<id>.
                var agentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var servingRoot = Path.Combine(agentDirectory!, "serving");
                var servingDirectory = Path.Combine(
                    servingRoot,
                    request.ProjectName,
                    request.PackageIdentifier,
                    request.ReleaseVersion,
                    $"deployment_{request.DeploymentId}");

                // Path.Combine drops every earlier part when a later argument is rooted, and ".."
                // parts can climb out of the tree. Checking the resolved path stops request fields
                // from pointing IIS at a folder outside serving.
                if (!IsUnderDirectory(servingRoot, servingDirectory))
                {
                    return new AgentService.SetIISPropertiesResponse
                    {
                        ErrorMessage = "Package staging directory is outside the serving folder.",
                        Success = false,
                    };
                }

                // Deserialization errors, and a null ActionProperties string, are caught by the
                // general catch below and reported as an unexpected error.
                var props = JsonSerializer.Deserialize<ActionProperties>(request.ActionProperties);

                if (!Directory.Exists(servingDirectory))
                {
                    return new AgentService.SetIISPropertiesResponse
                    {
                        ErrorMessage = "Package staging directory does not exist.",
                        Success = false,
                    };
                }

                // Runs before any PowerShell call, so a name with control characters fails as
                // phase "invalid_input" before IIS is touched.
                ValidateIisInputs(props!);

                // A value of zero or less means 60 s. Any other value is clamped to 1–3600 s and
                // turned into milliseconds. For example, 90 gives 90000 ms and 10000 gives 3600000
                // ms. The largest product, 3600 × 1000, fits in an int. The timeout applies to
                // each PowerShell call separately, not to the whole deployment.
                var phaseTimeoutMs = (request.TimeoutSecondsPerPhase <= 0
                    ? 60
                    : Math.Clamp(request.TimeoutSecondsPerPhase, 1, 3600)) * 1000;

                // The match is exact and case-sensitive. Any other value, including null, gets the
                // "Unknown IIS deployment type" response.
                switch (props!.ActionIisWebSiteDeploymentType)
                {
                    case "iiswebsite":
                        await DeployWebsite(props, servingDirectory, request.DeploymentId, phaseTimeoutMs);
                        break;
                    case "iiswebapplication":
                        await DeployWebApplication(props, servingDirectory, request.DeploymentId, phaseTimeoutMs);
                        break;
                    case "iisvirtualdirectory":
                        await DeployVirtualDirectory(props, servingDirectory, request.DeploymentId, phaseTimeoutMs);
                        break;
                    default:
                        return new AgentService.SetIISPropertiesResponse
                        {
                            ErrorMessage = "Unknown IIS deployment type.",
                            Success = false,
                        };
                }

                return new AgentService.SetIISPropertiesResponse
                {
                    Success = true,
                    SuccessMessage = "",
                };
            }
            catch (IisPhaseException ex)
            {
                // Only the phase label is passed on, for example "create_website_timeout" or
                // "invalid_input". Script error text stays on the agent.
                return new AgentService.SetIISPropertiesResponse
                {
                    ErrorMessage = "IIS deployment failed during phase: " + ex.Phase + ".",
                    Success = false,
                };
            }
            catch (Exception)
            {
                // Exception details are dropped on purpose. The caller gets a fixed message
                // pointing to the target machine's event log.
                return new AgentService.SetIISPropertiesResponse
                {
                    ErrorMessage = "IIS deployment failed with an unexpected error. Check the target machine event log for details.",
                    Success = false,
                };
            }
        }

        private static bool IsUnderDirectory(string baseDirectory, string candidate)
        {
            // The trailing separator makes a sibling such as "serving2" fail the prefix test
            // against "serving\". It also means the serving root itself does not count as being
            // under itself. GetFullPath resolves ".." before the comparison.
            var fullBase = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory)) + Path.DirectorySeparatorChar;
            var fullCandidate = Path.GetFullPath(candidate);
            return fullCandidate.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the name and path fields used to build IIS paths or script parameters are checked
        /// here. The bindings JSON and the boolean flags are not.
        /// </summary>
        private static void ValidateIisInputs(ActionProperties props)
        {
            EnsureNoControlChars(props.ActionIisWebSiteWebSiteName);
            EnsureNoControlChars(props.ActionIisWebSiteApplicationPoolName);
            EnsureNoControlChars(props.ActionIisWebSiteWebApplicationApplicationPoolName);
            EnsureNoControlChars(props.ActionIisWebSiteWebApplicationParentWebsiteName);
            EnsureNoControlChars(props.ActionIisWebSiteWebApplicationVirtualPath);
            EnsureNoControlChars(props.ActionIisWebSiteVirtualDirectoryParentWebsiteName);
            EnsureNoControlChars(props.ActionIisWebSiteVirtualDirectoryVirtualPath);
        }

        /// <summary>
        /// Null and empty values pass. Any character below U+0020, such as tab or newline, or DEL
        /// (U+007F), rejects the whole request.
        /// </summary>
        private static void EnsureNoControlChars(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            foreach (var ch in value)
            {
                if (ch < ' ' || ch == '\u007F')
                {
                    throw new IisPhaseException("invalid_input");
                }
            }
        }

        /// <summary>
        /// Any non-whitespace text in the second item of the result (the error output) fails the
        /// phase, even if the script went on to finish. The last argument is a label made from the
        /// deployment id and phase name, for example "dep42-iis-start_website".
        /// </summary>
        private static async Task RunPowerShellOrThrow(string script, string phase, int deploymentId, int phaseTimeoutMs, IReadOnlyDictionary<string, string>? parameters = null)
        {
            string errorOutput;
            try
            {
                var result = await PowerShellRunner.RunAsync(script, parameters, null, phaseTimeoutMs, $"dep{deploymentId}-iis-{phase}");
                errorOutput = result.Item2;
            }
            catch (TimeoutException)
            {
                // The timeout is reported as its own label, the phase name plus "_timeout", so the
                // caller can tell a hang apart from a script error.
                throw new IisPhaseException(phase + "_timeout");
            }

            if (!string.IsNullOrWhiteSpace(errorOutput))
            {
                throw new IisPhaseException(phase);
            }
        }

        /// <summary>
        /// Returns true only when the trimmed standard output equals "true" in any letter case.
        /// Empty or unexpected output counts as false, while error output or a timeout throws just
        /// as RunPowerShellOrThrow does.
        /// </summary>
        private static async Task<bool> IisPathExists(string iisPath, string phase, int deploymentId, int phaseTimeoutMs)
        {
            string output;
            string errorOutput;
            try
            {
                var result = await PowerShellRunner.RunAsync(
                    TestIisPathScript,
                    new Dictionary<string, string> { ["IisPath"] = iisPath },
                    null,
                    phaseTimeoutMs,
                    $"dep{deploymentId}-iis-{phase}");
                output = result.Item1;
                errorOutput = result.Item2;
            }
            catch (TimeoutException)
            {
                throw new IisPhaseException(phase + "_timeout");
            }

            if (!string.IsNullOrWhiteSpace(errorOutput))
            {
                throw new IisPhaseException(phase);
            }

            return output.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates the pool only when IIS:\AppPools\&lt;name&gt; is missing. An existing pool is
        /// reused as it is, with no settings changed.
        /// </summary>
        private static async Task EnsureAppPool(string appPool, int deploymentId, int phaseTimeoutMs)
        {
            var appPoolExists = await IisPathExists("IIS:\\AppPools\\" + appPool, "check_app_pool", deploymentId, phaseTimeoutMs);
            if (appPoolExists)
            {
                return;
            }

            await RunPowerShellOrThrow(CreateAppPoolScript, "create_app_pool", deploymentId, phaseTimeoutMs,
                new Dictionary<string, string> { ["AppPool"] = appPool });
        }

        /// <summary>
        /// Phase order: check site, ensure pool, update or create site, remove bindings, add
        /// bindings, set authentication, then optionally start. The pool must exist before the site
        /// is created or repointed, because both scripts assign it by name.
        /// </summary>
        private async Task DeployWebsite(ActionProperties props, string physicalPath, int deploymentId, int phaseTimeoutMs)
        {
            var siteName = props.ActionIisWebSiteWebSiteName;
            var appPool = props.ActionIisWebSiteApplicationPoolName;

            var websiteExists = await IisPathExists("IIS:\\Sites\\" + siteName, "check_website", deploymentId, phaseTimeoutMs);
            // The site check runs before the pool is ensured, but neither result depends on the
            // other.
            await EnsureAppPool(appPool, deploymentId, phaseTimeoutMs);

            if (websiteExists)
            {
                await RunPowerShellOrThrow(UpdateWebsiteScript, "update_website", deploymentId, phaseTimeoutMs,
                    new Dictionary<string, string>
                    {
                        ["SitePath"] = "IIS:\\Sites\\" + siteName,
                        ["PhysicalPath"] = physicalPath,
                        ["AppPool"] = appPool,
                    });
            }
            else
            {
                await RunPowerShellOrThrow(CreateWebsiteScript, "create_website", deploymentId, phaseTimeoutMs,
                    new Dictionary<string, string>
                    {
                        ["SiteName"] = siteName,
                        ["HostHeader"] = siteName,
                        ["PhysicalPath"] = physicalPath,
                        ["AppPool"] = appPool,
                    });
            }

            // Always runs, including right after a new site is created. If the request lists no
            // bindings, the site is left with none at all.
            await RunPowerShellOrThrow(RemoveBindingsScript, "remove_bindings", deploymentId, phaseTimeoutMs,
                new Dictionary<string, string> { ["SiteName"] = siteName });

            // The parsed array is used only to test for "no bindings". The raw JSON string is what
            // AddBindingsScript receives. A "null" or "[]" JSON value skips the configure_bindings
            // phase.
            var bindings = JsonSerializer.Deserialize<BindingType[]>(props.ActionIisWebSiteBindings);
            if (bindings != null && bindings.Length != 0)
            {
                await RunPowerShellOrThrow(AddBindingsScript, "configure_bindings", deploymentId, phaseTimeoutMs,
                    new Dictionary<string, string>
                    {
                        ["SiteName"] = siteName,
                        ["BindingsJson"] = props.ActionIisWebSiteBindings,
                    });
            }

            var enableAnonymous = props.ActionIisWebSiteEnableAnonymousAuthentication;
            var enableBasic = props.ActionIisWebSiteEnableBasicAuthentication;
            var enableWindows = props.ActionIisWebSiteEnableWindowsAuthentication;

            // bool.ToString() gives "True" or "False". Lowercasing sends "true" or "false", which
            // the script's comparison turns back into a boolean.
            await RunPowerShellOrThrow(ConfigureAuthenticationScript, "configure_authentication", deploymentId, phaseTimeoutMs,
                new Dictionary<string, string>
                {
                    ["SiteName"] = siteName,
                    ["Anonymous"] = enableAnonymous.ToString().ToLowerInvariant(),
                    ["Basic"] = enableBasic.ToString().ToLowerInvariant(),
                    ["Windows"] = enableWindows.ToString().ToLowerInvariant(),
                });

            // When the flag is false the site is left in whatever state IIS has it, so this step
            // never stops a running site.
            if (props.ActionIisWebSiteStartWebSite)
            {
                await RunPowerShellOrThrow(StartWebsiteScript, "start_website", deploymentId, phaseTimeoutMs,
                    new Dictionary<string, string> { ["SiteName"] = siteName });
            }
        }

        /// <summary>
        /// The parent site must already exist, and a missing one fails with
        /// "parent_website_missing" before any pool or application is created. Unlike the website
        /// flow, nothing here touches bindings or authentication.
        /// </summary>
        private async Task DeployWebApplication(ActionProperties props, string physicalPath, int deploymentId, int phaseTimeoutMs)
        {
            var parentSiteName = props.ActionIisWebSiteWebApplicationParentWebsiteName;
            var appPoolName = props.ActionIisWebSiteWebApplicationApplicationPoolName;
            var webAppName = props.ActionIisWebSiteWebApplicationVirtualPath;

            var parentExists = await IisPathExists("IIS:\\Sites\\" + parentSiteName, "check_parent_website", deploymentId, phaseTimeoutMs);
            if (!parentExists)
            {
                throw new IisPhaseException("parent_website_missing");
            }

            await EnsureAppPool(appPoolName, deploymentId, phaseTimeoutMs);

            // The virtual path is joined straight after the parent site name, so "api" gives
            // IIS:\Sites\<site>\api.
            var webAppExists = await IisPathExists("IIS:\\Sites\\" + parentSiteName + "\\" + webAppName, "check_web_application", deploymentId, phaseTimeoutMs);
            var appPath = "IIS:\\Sites\\" + parentSiteName + "\\" + webAppName;

            if (webAppExists)
            {
                await RunPowerShellOrThrow(UpdateWebApplicationScript, "update_web_application", deploymentId, phaseTimeoutMs,
                    new Dictionary<string, string>
                    {
                        ["AppPath"] = appPath,
                        ["PhysicalPath"] = physicalPath,
                        ["AppPool"] = appPoolName,
                    });
            }
            else
            {
                await RunPowerShellOrThrow(CreateWebApplicationScript, "create_web_application", deploymentId, phaseTimeoutMs,
                    new Dictionary<string, string>
                    {
                        ["AppPath"] = appPath,
                        ["PhysicalPath"] = physicalPath,
                        ["AppPool"] = appPoolName,
                    });
            }
        }

        /// <summary>
        /// Only checks that the parent site exists, then runs the single upsert script. This flow
        /// has no application pool step.
        /// </summary>
        private async Task DeployVirtualDirectory(ActionProperties props, string servingDirectory, int deploymentId, int phaseTimeoutMs)
        {
            var parentSiteName = props.ActionIisWebSiteVirtualDirectoryParentWebsiteName;
            var virtualPath = props.ActionIisWebSiteVirtualDirectoryVirtualPath;

            var parentExists = await IisPathExists("IIS:\\Sites\\" + parentSiteName, "check_parent_website", deploymentId, phaseTimeoutMs);
            if (!parentExists)
            {
                throw new IisPhaseException("parent_website_missing");
            }

            await RunPowerShellOrThrow(CreateVirtualDirectoryScript, "upsert_virtual_directory", deploymentId, phaseTimeoutMs,
                new Dictionary<string, string>
                {
                    ["VirtualDirectoryPath"] = "IIS:\\Sites\\" + parentSiteName + "\\" + virtualPath,
                    ["PhysicalPath"] = servingDirectory,
                });
        }

        /// <summary>
        /// Phase is the only detail from a failure that SetActionProperties passes back to the
        /// caller.
        /// </summary>
        private sealed class IisPhaseException : Exception
        {
            public string Phase { get; }

            public IisPhaseException(string phase) : base("IIS phase failed: " + phase)
            {
                Phase = phase;
            }
        }
    }
}
