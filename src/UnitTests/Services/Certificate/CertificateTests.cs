/*
 * Tests certificate installation directly on CertificateInstallationService, and the saving of
 * generated certificates on CertificateService, without the gRPC host. Each test makes
 * certificates with GUID subjects and removes them from the current user's stores in a finally
 * block.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Google.Protobuf;
using lorneZa.AgentService;
using lorneZa.Services.Certificate;
using lorneZa.Services.Deployment.Certificate;
using Microsoft.Extensions.Logging.Abstractions;

namespace lorneZa.UnitTests.Services.Certificate
{
    public class CertificateTests
    {
        /// <summary>
        /// Removes every certificate with that thumbprint from the named current-user store; it
        /// does nothing if none match.
        /// </summary>
        private static void RemoveFromStore(string storeName, string thumbprint)
        {
            using var store = new X509Store(storeName, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.RemoveRange(store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false));
        }

        /// <summary>
        /// Cer must be refused even though it receives the same DER bytes as Der, so only the
        /// format name decides.
        /// </summary>
        [Theory]
        [InlineData("Pfx", true)]
        [InlineData("Pem", true)]
        [InlineData("Der", true)]
        [InlineData("Cer", false)]
        public void InstallCertificate_TakesPfxPemAndDer(string format, bool installed)
        {
            using var key = RSA.Create(2048);
            using var certificate = new CertificateRequest("CN=pelvaRia format test " + Guid.NewGuid(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
            // Pfx is protected with the same password the request sends. Pem carries the
            // certificate followed by its PKCS#8 private key. Every other format gets the raw DER
            // bytes.
            var data = format switch
            {
                "Pfx" => certificate.Export(X509ContentType.Pfx, "pass"),
                "Pem" => System.Text.Encoding.UTF8.GetBytes(certificate.ExportCertificatePem() + "\n" + key.ExportPkcs8PrivateKeyPem()),
                _ => certificate.RawData,
            };

            try
            {
                // The password is sent for every format, including those that don't use it.
                var response = new CertificateInstallationService(NullLogger<CertificateInstallationService>.Instance).InstallCertificate(new InstallCertificateRequest
                {
                    CertificateFormat = format, CertificateData = ByteString.CopyFrom(data), CertificatePassword = "pass",
                });

                Assert.Equal(installed, response.Success);
                // A refused format must leave InstalledThumbprint empty rather than unset.
                Assert.Equal(installed ? certificate.Thumbprint : "", response.InstalledThumbprint);
                if (!installed)
                {
                    Assert.Equal("Unsupported certificate format: Cer", response.ErrorMessage);
                }
            }
            finally
            {
                // Runs for Cer too, where nothing was installed and the removal matches nothing.
                RemoveFromStore("My", certificate.Thumbprint);
            }
        }

        [Fact]
        public void SaveCertificate_TakesThePlaceOfTheCertificateWithTheSameSubject()
        {
            var service = new CertificateService();
            var subject = "Replacement test " + Guid.NewGuid().ToString("N");
            // Two distinct key pairs and thumbprints that share one subject.
            using var first = service.GenerateCertificate(subject);
            using var second = service.GenerateCertificate(subject);

            try
            {
                service.SaveCertificate(first);
                service.SaveCertificate(second);

                using var loaded = service.LoadCertificate(subject);
                // Loading by subject must find the second, later-saved certificate.
                Assert.Equal(second.Thumbprint, loaded!.Thumbprint);
                using var store = new X509Store("pelvaRia", StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // A single match shows the second save replaced the first instead of adding beside
                // it.
                Assert.Single(store.Certificates.Find(X509FindType.FindBySubjectName, subject, false));
            }
            finally
            {
                // Both are removed in case the replacement left the first one behind.
                RemoveFromStore("pelvaRia", first.Thumbprint);
                RemoveFromStore("pelvaRia", second.Thumbprint);
            }
        }
    }
}
