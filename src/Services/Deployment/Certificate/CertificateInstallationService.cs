using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace lorneZa.Services.Deployment.Certificate
{
    public class CertificateInstallationService
    {
        private readonly ILogger<CertificateInstallationService> _logger;

        public CertificateInstallationService(ILogger<CertificateInstallationService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Never throws. Any failure, including a wrong password or an unknown format, becomes
        /// Success = false with the exception message.
        /// </summary>
        public AgentService.InstallCertificateResponse InstallCertificate(AgentService.InstallCertificateRequest request)
        {
            try
            {
                _logger.LogInformation(
                    "Installing certificate (format: {Format}) for deployment {DeploymentId}, project {ProjectName}, release {ReleaseVersion}",
                    request.CertificateFormat,
                    request.DeploymentId,
                    request.ProjectName,
                    request.ReleaseVersion);

                var certificateBytes = request.CertificateData.ToByteArray();
                var password = request.CertificatePassword;

                using var certificate = LoadCertificate(certificateBytes, password, request.CertificateFormat);

                // The My store is under LocalMachine only on Windows and under CurrentUser
                // elsewhere, though the log text always says LocalMachine.
                using var store = new X509Store(StoreName.My, OperatingSystem.IsWindows() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);

                // A repeat install of the same thumbprint reports success without touching the
                // store.
                var existingCertificates = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false);
                if (existingCertificates.Count > 0)
                {
                    _logger.LogInformation(
                        "Certificate with thumbprint {Thumbprint} already exists in LocalMachine\\My store, skipping installation.",
                        certificate.Thumbprint);

                    return new AgentService.InstallCertificateResponse
                    {
                        Success = true,
                        InstalledThumbprint = certificate.Thumbprint
                    };
                }

                store.Add(certificate);

                _logger.LogInformation(
                    "Certificate with thumbprint {Thumbprint} installed successfully into LocalMachine\\My store.",
                    certificate.Thumbprint);

                return new AgentService.InstallCertificateResponse
                {
                    Success = true,
                    InstalledThumbprint = certificate.Thumbprint
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to install certificate for deployment {DeploymentId}.", request.DeploymentId);
                return new AgentService.InstallCertificateResponse
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Format names are matched exactly and case-sensitively, so "pfx" is rejected. The
        /// password is used only for Pfx.
        /// </summary>
        private static X509Certificate2 LoadCertificate(byte[] data, string password, string format)
        {
            // Persisted and machine-wide so the key stays usable from the store after this object
            // is disposed.
            var keyStorageFlags = X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet;

            return format switch
            {
                "Pfx" => X509CertificateLoader.LoadPkcs12(data, password, keyStorageFlags),
                "Pem" => LoadFromPem(data),
                "Der" => X509CertificateLoader.LoadCertificate(data),
                _ => throw new ArgumentException($"Unsupported certificate format: {format}")
            };
        }

        private static X509Certificate2 LoadFromPem(byte[] data)
        {
            var pemText = System.Text.Encoding.UTF8.GetString(data);

            // Matches any PEM block whose footer ends in "PRIVATE KEY", whatever key type precedes
            // it.
            if (pemText.Contains("PRIVATE KEY-----"))
            {
                // Combined certificate + private key PEM
                using var tempCert = X509Certificate2.CreateFromPem(pemText.AsSpan(), pemText.AsSpan());
                // A key from CreateFromPem is not persisted. Exporting to PFX and reloading with
                // these flags gives the store entry a lasting private key.
                var pfxBytes = tempCert.Export(X509ContentType.Pfx, string.Empty);
                return X509CertificateLoader.LoadPkcs12(
                    pfxBytes,
                    string.Empty,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }

            // A certificate-only PEM yields no private key.
            return X509Certificate2.CreateFromPem(pemText.AsSpan());
        }
    }
}
