/*
 * Creates the certificate pair used by enrollment: a self-signed CA certificate limited to signing
 * certificates and CRLs, and a localhost leaf signed by that CA. Both use new 2048-bit RSA keys
 * with SHA-256 and PKCS#1 v1.5 signatures. The CA must be created first and passed to
 * CreateLeafCertificate, which needs its private key to sign, and the leaf's key is handed back to
 * the caller for export.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace Tools
{
    public class X509CertificateGenerator
    {
        /// <summary>
        /// Validity periods in years, added to the current UTC time at creation.
        /// </summary>
        private static readonly int caValidYears = 3;
        private static readonly int leafCertValidYears = 2;
        private static readonly int keySize = 2048;
        private static readonly string caCommonName = "Fortify Local CA";
        private static readonly string caOrganizationName = "VelreRel, LLC";
        private static readonly string leafCommonName = "localhost";

        public static X509Certificate2 CreateCaCertificate()
        {
            using (RSA rsa = RSA.Create(keySize))
            {
                // Values are quoted in the distinguished name, so a comma inside the organization
                // name stays part of that value.
                var distinguishedName = $"CN=\"{caCommonName}\", O=\"{caOrganizationName}\"";
                var request = new CertificateRequest(
                    distinguishedName,
                    rsa,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);

                request.CertificateExtensions.Add(
                    new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

                // Sets the CA flag with no path length limit (the 0 is ignored because
                // hasPathLengthConstraint is false), marked critical.
                request.CertificateExtensions.Add(
                    new X509BasicConstraintsExtension(true, false, 0, true));

                // Key usage is restricted to signing certificates and CRLs, marked critical.
                request.CertificateExtensions.Add(
                    new X509KeyUsageExtension(
                        X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign,
                        true));

                // CreateSelfSigned returns a certificate with an associated private key, which the
                // leaf step needs for signing.
                return request.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(caValidYears));
            }
        }

        public static X509Certificate2 CreateLeafCertificate(X509Certificate2 caCertificate, out RSA key)
        {
            // The caller owns this key and uses it to write the private key file.
            key = RSA.Create(keySize);
            var distinguishedName = $"CN=\"{leafCommonName}\", O=\"{caOrganizationName}\"";

            // Subject alternative names: localhost and 127.0.0.1
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            san.AddIpAddress(IPAddress.Loopback);


            var request = new CertificateRequest(
              distinguishedName,
              key,
              HashAlgorithmName.SHA256,
              RSASignaturePadding.Pkcs1);

            request.CertificateExtensions.Add(
                new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

            // Marks the certificate as not a CA, critical.
            request.CertificateExtensions.Add(
              new X509BasicConstraintsExtension(false, false, 0, true));

            request.CertificateExtensions.Add(
                new X509KeyUsageExtension(
                  X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
                  true));

            // Adds one extended key usage OID, non-critical.
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));

            request.CertificateExtensions.Add(san.Build());

            var serialNumber = new byte[20];
            using (var rng = RandomNumberGenerator.Create())
            {
                // A 20-byte random serial makes repeats between enrollments unlikely.
                rng.GetBytes(serialNumber);
            }

            // The leaf may not outlive its issuer
            var notAfter = DateTimeOffset.UtcNow.AddYears(leafCertValidYears);
            // With a fresh 3-year CA, the 2-year end comes first and is used. A CA with 18 months
            // left would instead cap the leaf at the CA's own end date.
            X509Certificate2 newCertificate = request.Create(
              caCertificate,
              DateTimeOffset.UtcNow,
              notAfter < caCertificate.NotAfter ? notAfter : caCertificate.NotAfter,
              serialNumber);
            // Create returns a certificate without a private key; CopyWithPrivateKey attaches the
            // leaf key to it.
            return newCertificate.CopyWithPrivateKey(key);
        }
    }
}
