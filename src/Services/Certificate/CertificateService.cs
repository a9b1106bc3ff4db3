/*
 * Creates a self-signed RSA certificate with Bouncy Castle and turns it into an X509Certificate2
 * that carries its private key, then stores and finds such certificates in a named X509 store.
 * GenerateCertificate builds the certificate in memory. It packs the certificate and key into a
 * PKCS#12 blob under a throwaway password, then reloads the blob through the platform loader.
 * SaveCertificate and LoadCertificate both pick LocalMachine on Windows and CurrentUser elsewhere,
 * so a certificate saved on one platform or account is only found from the same one.
 */
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace lorneZa.Services.Certificate
{
    public class CertificateService
    {
        /// <summary>
        /// Issuer and subject are the same name, and the certificate is signed with its own new
        /// private key. PersistKeySet keeps the key in the machine key set even after the returned
        /// object is disposed.
        /// </summary>
        public X509Certificate2 GenerateCertificate(string subject)
        {
            // Create random number generator
            SecureRandom random = new SecureRandom();

            // Create X509 certificate generator
            X509V3CertificateGenerator certificateGenerator = new X509V3CertificateGenerator();

            var generalName = new GeneralName(GeneralName.Rfc822Name, "contact@mailhost.example");
            var subjectAlternativeName = new GeneralNames(generalName);

            certificateGenerator.AddExtension(
                X509Extensions.SubjectAlternativeName,
                false,
                subjectAlternativeName
            );
            
            // The extended key usage is marked critical, so a verifier that does not understand it
            // must reject the certificate. It allows both TLS server and client authentication,
            // while the alternative name above is non-critical.
            certificateGenerator.AddExtension(X509Extensions.ExtendedKeyUsage.Id, true,
                new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth, KeyPurposeID.id_kp_clientAuth));

            // Serial number
            BigInteger serialNumber = BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(Int64.MaxValue), random);
            // The serial is drawn between 1 and Int64.MaxValue inclusive, so it is always positive
            // and fits in eight bytes.
            certificateGenerator.SetSerialNumber(serialNumber);

            // Issuer and subject names (same for self-signed)
            certificateGenerator.SetIssuerDN(new X509Name("C=SE, O=pelvaRia, CN=" + subject));
            certificateGenerator.SetSubjectDN(new X509Name("C=SE, O=pelvaRia, CN=" + subject));

            // Validity period: from today to 100 years in the future
            certificateGenerator.SetNotBefore(DateTime.UtcNow.Date);
            // Both bounds are at midnight UTC of the current day. AddYears clamps to the month's
            // last day, so a certificate made on 29 February expires on 28 February a century
            // later.
            certificateGenerator.SetNotAfter(DateTime.UtcNow.Date.AddYears(100));

            // Key generation parameters for 2048-bit RSA keys
            KeyGenerationParameters keyGenParams = new KeyGenerationParameters(random, 2048);

            // Initialize RSA key pair generator
            RsaKeyPairGenerator keyPairGenerator = new RsaKeyPairGenerator();
            keyPairGenerator.Init(keyGenParams);

            // Generate key pair
            AsymmetricCipherKeyPair keyPair = keyPairGenerator.GenerateKeyPair();

            // Set public key in the certificate generator
            certificateGenerator.SetPublicKey(keyPair.Public);

            // Create signature factory using SHA256 with RSA encryption
            Asn1SignatureFactory signatureFactory = new Asn1SignatureFactory("SHA256WithRSA", keyPair.Private);

            // Generate the X509 certificate
            Org.BouncyCastle.X509.X509Certificate bcCert = certificateGenerator.Generate(signatureFactory);

            // Create a PKCS12 store to export cert + private key to PFX
            var store = new Pkcs12StoreBuilder().Build();

            // Set key entry with certificate and private key
            store.SetKeyEntry(
                subject ?? "",
                new AsymmetricKeyEntry(keyPair.Private),
                new[] { new X509CertificateEntry(bcCert) }
            );

            // Password for PFX
            string password = Guid.NewGuid().ToString("x");

            // Save to PFX and load
            using var ms = new MemoryStream();
            // The PFX exists only in this stream, and the random password is never kept, since it
            // is needed only to read the bytes back below.
            store.Save(ms, password.ToCharArray(), random);

            // Loading through PKCS#12, rather than wrapping the Bouncy Castle certificate, is what
            // attaches the private key to the returned certificate.
            return X509CertificateLoader.LoadPkcs12(ms.ToArray(), password,
                X509KeyStorageFlags.MachineKeySet |
                X509KeyStorageFlags.Exportable |
                X509KeyStorageFlags.PersistKeySet);
        }

        public void SaveCertificate(X509Certificate2 certificate)
        {
            X509Store store = new X509Store("pelvaRia", OperatingSystem.IsWindows() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            store.Open(OpenFlags.MaxAllowed);

            // The saved certificate takes the place of those with the same subject, so
            // LoadCertificate finds only this one.
            store.RemoveRange(store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, certificate.Subject, false));
            store.Add(certificate);

            store.Close();
        }

        /// <summary>
        /// Returns null when the store is not open or nothing matches. Because validOnly is false,
        /// expired or untrusted certificates also match, and with several matches the first in
        /// store order is returned.
        /// </summary>
        public X509Certificate2? LoadCertificate(string subject)
        {
            using var store = new X509Store("pelvaRia", OperatingSystem.IsWindows() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            store.Open(OpenFlags.MaxAllowed);

            if (store.IsOpen)
            {
                // Find certificate by subject name
                var certs = store.Certificates.Find(X509FindType.FindBySubjectName, subject, false);
                if (certs.Count > 0)
                {
                    return certs[0]; // Return the first matching certificate
                }
            }

            return default(X509Certificate2);
        }   
    }
}
