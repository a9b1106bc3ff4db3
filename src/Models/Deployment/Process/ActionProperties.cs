using lorneZa.Models.Deployment.Variables;

namespace lorneZa.Models.Deployment.Process
{
    /// <summary>
    /// Flat set of settings for every action kind; each action reads only its own group and leaves
    /// the rest unset. The "= null!" initialisers only silence nullable warnings, so an unset
    /// string is still null at runtime.
    /// </summary>
    public class ActionProperties
    {
        // IIS operation type
        public string ActionIisWebSiteDeploymentType { get; set; } = null!;

        // Create or update website flag (string 'True'/'False')
        public string ActionIisWebSiteCreateOrUpdateWebSite { get; set; } = null!;

        // Bindings JSON
        public string ActionIisWebSiteBindings { get; set; } = null!;

        // Authentication toggles
        public bool ActionIisWebSiteEnableAnonymousAuthentication { get; set; }
        public bool ActionIisWebSiteEnableBasicAuthentication { get; set; }
        public bool ActionIisWebSiteEnableWindowsAuthentication { get; set; }

        // Website paths and roots
        public string ActionIisWebSiteWebRootType { get; set; } = null!;
        /// <summary>
        /// Bool toggles default to false when the source never sets them.
        /// </summary>
        public bool ActionIisWebSiteStartApplicationPool { get; set; }
        public bool ActionIisWebSiteStartWebSite { get; set; }

        // Website
        public string ActionIisWebSiteWebSiteName { get; set; } = null!;

        // Application pool for new website
        public string ActionIisWebSiteApplicationPoolName { get; set; } = null!;
        public string ActionIisWebSiteApplicationPoolFrameworkVersion { get; set; } = null!;
        public string ActionIisWebSiteApplicationPoolIdentityType { get; set; } = null!;

        // Web application settings
        public string ActionIisWebSiteWebApplicationApplicationPoolName { get; set; } = null!;
        public string ActionIisWebSiteWebApplicationApplicationPoolFrameworkVersion { get; set; } = null!;
        public string ActionIisWebSiteWebApplicationApplicationPoolIdentityType { get; set; } = null!;
        public string ActionIisWebSiteWebApplicationParentWebsiteName { get; set; } = null!;
        public string ActionIisWebSiteWebApplicationVirtualPath { get; set; } = null!;

        // Virtual directory settings
        public string ActionIisWebSiteVirtualDirectoryParentWebsiteName { get; set; } = null!;
        public string ActionIisWebSiteVirtualDirectoryVirtualPath { get; set; } = null!;

        // Certificate identifier
        public int? ActionIisWebSiteCertificateId { get; set; }

        // Package action
        public bool ActionPackageAutomaticallyRunConfigurationTransformationFiles { get; set; }
        /// <summary>
        /// Both package toggles default to false, so transforms and substitution stay off unless
        /// they are set explicitly.
        /// </summary>
        public bool ActionPackageAutomaticallyUpdateAppSettingsAndConnectionStrings { get; set; }

        // Package fields
        public string ActionPackagePackageId { get; set; } = null!;
        /// <summary>
        /// Kept as raw text. No format is checked at this point.
        /// </summary>
        public string ActionPackageAdditionalTransforms { get; set; } = null!;
        public string ActionPackageSubstituteVariablesInFiles { get; set; } = null!;

        // Script
        public string ActionScriptScriptSource { get; set; } = null!;
        public string ActionScriptSyntax { get; set; } = null!;
        public string ActionScriptScriptBody { get; set; } = null!;

        // Manual Intervention
        public string ActionManualBlockConcurrentDeployments { get; set; } = null!;
        /// <summary>
        /// The block-concurrent flag above is text, not a bool like the other toggles, so readers
        /// must compare its string value.
        /// </summary>
        public string ActionManualInterventionInstructions { get; set; } = null!;

        // Email Notification
        public string ActionEmailRecipient { get; set; } = null!;
        public string ActionEmailSubject { get; set; } = null!;
        public string ActionEmailBody { get; set; } = null!;
        public string ActionEmailCc { get; set; } = null!;
        /// <summary>
        /// Free text. No set of allowed priorities is enforced here.
        /// </summary>
        public string ActionEmailPriority { get; set; } = null!;
    }
}
