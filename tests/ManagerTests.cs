/*
 * Tests the pieces a run relies on: the status INI writer, the exit code for bad arguments,
 * reading tokens out of cache JSON, and which certificate key a set of parameters yields. Tests
 * either set CommandLine.Parameters directly or go through Program.Main. The certificate test adds
 * certificates to the current user's personal store and then finds them there by thumbprint.
 * Parallel runs are turned off because these tests share the static parameters, the static INI
 * file and that store.
 */
using ExchangeAuthentication;
using ExchangeAuthentication.Managers;
using ExchangeAuthentication.Utilities;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    public class ManagerTests
    {
        [Fact]
        public void IniWriteValueMakesTheFileSectionAndKeyAndReplacesOnlyTheKey()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "status.ini");
            var ini = new IniFile(path);
            ini.IniWriteValue("STATUS", "Step", "uno");
            ini.IniWriteValue("APPLICATION", "Create", "False");
            ini.IniWriteValue("STATUS", "LastWrite", "1");
            ini.IniWriteValue("STATUS", "Step", "due");
            // Trace: the first write creates the file and [STATUS]. LastWrite goes at the end of
            // STATUS, before [APPLICATION]. The second Step write replaces the existing line in
            // place instead of adding a new one.
            Assert.Equal(new[] { "[STATUS]", "Step=due", "LastWrite=1", "[APPLICATION]", "Create=False" }, File.ReadAllLines(path));
        }

        [Fact]
        public void AnUnknownKeyOrAKeyWithoutValueEndsWithOne()
        {
            // Both fail in Parse: the first because of its key, the second because a key with no
            // value becomes the empty key. Main returns 1 before it opens any file.
            Assert.Equal(1, Program.Main(new[] { "-Sconosciuto", "x" }).Result);
            Assert.Equal(1, Program.Main(new[] { "-Name" }).Result);
        }

        [Fact]
        public void ExtractTokensFromJsonReadsTheCacheItems()
        {
            Assert.Equal(("a", "r"), TokenCacheHelper.ExtractTokensFromJson("{\"AccessToken\":[{\"CacheItems\":[{\"AccessToken\":\"a\"},{\"RefreshToken\":\"r\"}]}]}"));
            // Text that isn't JSON gives two nulls instead of an exception.
            Assert.Equal((null, null), TokenCacheHelper.ExtractTokensFromJson("non è json"));
        }

        /// <summary>
        /// A PFX file in the folder, with the password "segreto".
        /// </summary>
        public static string WritePfx(string folder)
        {
            string path = Path.Combine(folder, "chiave.pfx");
            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=Da file", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                File.WriteAllBytes(path, request.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1)).Export(X509ContentType.Pfx, "segreto"));
            }
            return path;
        }

        [Fact]
        public void TheCertificateKeyIsGeneratedOrLoadedAsTheParametersSay()
        {
            string path = WritePfx(Directory.CreateTempSubdirectory().FullName);
            Microsoft.Graph.Models.KeyCredential Key(bool add, string generate, string certificatePath, string password)
            {
                CommandLine.Parameters = new CommandLineParameters { Name = "Prova certificato", AddCertificate = add, GenerateCertificate = generate, CertificatePath = certificatePath, CertificatePassword = password };
                return ApplicationManager.CreateApplicationWithCommandLineParameters().KeyCredentials?.Single();
            }

            // Without AddCertificate there is no key at all. The three calls in keys each generate
            // a certificate: a password alone, a path alone, and a path and password with
            // GenerateCertificate true. Each one must then be in the store with its private key
            // and carry the Name subject.
            Assert.Null(Key(false, "true", "", ""));
            var keys = new[] { Key(true, "", "", "segreto"), Key(true, "", path, ""), Key(true, "true", path, "segreto") };
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (var generated in keys)
                {
                    var certificate = store.Certificates.Find(X509FindType.FindByThumbprint, new X509Certificate2(generated.Key).Thumbprint, false).Single();
                    Assert.True(certificate.HasPrivateKey);
                    Assert.Equal("CN=Prova certificato", generated.DisplayName);
                    Assert.Equal(("AsymmetricX509Cert", "Verify"), (generated.Type, generated.Usage));
                }
            }
            // Only a path and a password with no GenerateCertificate load the PFX. Its exported
            // public part must match the file's, and a wrong password throws while the file is
            // read.
            var loaded = Key(true, "", path, "segreto");
            Assert.Equal(new X509Certificate2(path, "segreto").RawData, loaded.Key);
            Assert.ThrowsAny<CryptographicException>(() => Key(true, "", path, "sbagliata"));
        }
    }
}
