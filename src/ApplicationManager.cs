/*
 * Builds the app registration that setup writes to the tenant and merges it into one that already
 * exists. CreateApplicationWithCommandLineParameters turns the command-line parameters into a
 * single-tenant public-client registration with the API permissions from PermissionsManager and,
 * if asked, a certificate key. SetOldApplication copies the new name, certificate and permissions
 * onto the existing registration so that it can be patched.
 */
using ExchangeAuthentication.Certificate;
using ExchangeAuthentication.Utilities;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExchangeAuthentication.Managers
{
    class ApplicationManager
    {
        public readonly Dictionary<string, bool> services = new Dictionary<string, bool>() {
            { "Exchange Online",                            true   },
            { "SharePoint Online and OneDrive for Business",true    },
            { "Microsoft Teams",                            true    }
        };

        public ApplicationManager()
        {

        }
        public static Microsoft.Graph.Models.Application CreateApplicationWithCommandLineParameters()
        {
            var application = new Microsoft.Graph.Models.Application
            {
                DisplayName = CommandLine.Parameters.Name,
                IsFallbackPublicClient = true,
                PublicClient = new PublicClientApplication
                {
                    RedirectUris = new List<string> { "http://localhost/" }
                },
                SignInAudience = "AzureADMyOrg"
            };

            // A key credential is added only when AddCertificate is set; otherwise the
            // registration has no certificate.
            if (CommandLine.Parameters.AddCertificate)
            {
                application.KeyCredentials = new List<KeyCredential> { _GetCertificate(CommandLine.Parameters.GenerateCertificate == "true", CommandLine.Parameters.CertificatePath, CommandLine.Parameters.CertificatePassword) };
            }

            application.RequiredResourceAccess = PermissionsManager.GetAPIPermissions();

            return application;
        }

        private static KeyCredential _GetCertificate(bool generateCertificate, string certificatePath, string certificatePassword)
        {
            // A new certificate is generated when the path or password is empty or
            // GenerateCertificate is the string "true". Only when both are set and generation is
            // off is the given file loaded.
            return (certificatePath == "" || certificatePassword == "") || generateCertificate ? CertificateManager.CreateKeyCredential() : CertificateManager.CreateKeyCredentialFromCertificate(certificatePath, certificatePassword);
        }

        public void SetOldApplication(ref Microsoft.Graph.Models.Application oldApp, Microsoft.Graph.Models.Application newApp)
        {
            if (!oldApp.DisplayName.Equals(newApp.DisplayName))
            {
                oldApp.DisplayName = newApp.DisplayName;
            }
            if (oldApp.KeyCredentials == null)
            {
                oldApp.KeyCredentials = new List<KeyCredential>();
            }
            // The new key, if any, is appended, never swapped in, so existing credentials stay on
            // the registration.
            if (newApp.KeyCredentials != null && (!oldApp.KeyCredentials.Any() || oldApp.KeyCredentials.All(k => k.Key != newApp.KeyCredentials[0].Key)))
            {
                oldApp.KeyCredentials.Add(newApp.KeyCredentials[0]);
            }

            // Permissions are replaced by the new list as a whole, not merged.
            oldApp.RequiredResourceAccess = newApp.RequiredResourceAccess;
        }

    }
}
