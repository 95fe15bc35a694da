/*
 * Makes the certificate key of the app registration: either a new self-signed certificate, kept
 * with its private key in the current user's personal store for an app-only sign-in, or the
 * certificate of a PFX file. Both give a KeyCredential that carries the public certificate.
 */
using ExchangeAuthentication.Utilities;
using Microsoft.Graph.Models;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ExchangeAuthentication.Certificate
{
    class CertificateManager
    {
        public static KeyCredential CreateKeyCredential()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + CommandLine.Parameters.Name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(2));
                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(certificate);
                }
                return _CreateKeyCredential(certificate);
            }
        }

        public static KeyCredential CreateKeyCredentialFromCertificate(string certificatePath, string certificatePassword)
        {
            return _CreateKeyCredential(new X509Certificate2(certificatePath, certificatePassword));
        }

        private static KeyCredential _CreateKeyCredential(X509Certificate2 certificate)
        {
            return new KeyCredential
            {
                Type = "AsymmetricX509Cert",
                Usage = "Verify",
                Key = certificate.Export(X509ContentType.Cert),
                DisplayName = certificate.Subject,
                StartDateTime = certificate.NotBefore.ToUniversalTime(),
                EndDateTime = certificate.NotAfter.ToUniversalTime()
            };
        }
    }
}
