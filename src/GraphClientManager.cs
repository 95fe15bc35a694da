/*
 * Wraps one shared Graph client that reads, creates and patches app registrations, reads the
 * tenant's organization id and creates service principals. The same client is passed to
 * PermissionsManager at construction, so the grants go through the same connection as the
 * registration calls. CreateApplication and UpdateApplication each write the registration first,
 * pause, and then call AddGrants with its AppId and required resource access. CreateApplication
 * records its progress in IniFileBuilder and returns null on any failure, while UpdateApplication
 * lets exceptions reach the caller.
 */
using ExchangeAuthentication.Certificate;
using ExchangeAuthentication.Utilities;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Azure.Identity;
using Azure.Core;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Kiota.Abstractions.Authentication;
using System.Net.Http;

namespace ExchangeAuthentication.Managers
{
    public class GraphClientManager
    {
        private GraphServiceClient graphService;
        private PermissionsManager permissionsManager;

        public GraphClientManager()
        {
            graphService = new GraphServiceClient(Utility.GetHttpClient());
            permissionsManager = new PermissionsManager(graphService);
        }
        
        /// <summary>
        /// Builds a separate app-only client that signs in with the certificate file and password
        /// against the "common" authority in the public cloud, asking for the .default Graph scope.
        /// </summary>
        private GraphServiceClient _CreateGraphService(string appID, string certificatePath, string certificatePassword)
        {
            var scopes = new[] { "https://graph.microsoft.com/.default" };
            var clientCertificate = new X509Certificate2(certificatePath, certificatePassword);
            var options = new TokenCredentialOptions
            {
                AuthorityHost= AzureAuthorityHosts.AzurePublicCloud
            };

            var certificateCredential = new ClientCertificateCredential("common", appID, clientCertificate, options);
            return new GraphServiceClient(certificateCredential, scopes);
        }
        public async Task<Microsoft.Graph.Models.Application> CreateApplication(Microsoft.Graph.Models.Application application)
        {
            try
            {
                // Cleared first, so the status file never shows success while this attempt is
                // running or after it fails.
                IniFileBuilder.Application_Create = false;
                var created = await graphService.Applications.PostAsync(application);

                // Polls once a second, up to 60 times, searching by CommandLine.Parameters.Name,
                // and keeps the POST response on a match, which may be another app with the same
                // words. For example, a match on the third try costs about 3 s. If there is never
                // a match, application stays null, reading DisplayName throws, and the catch
                // returns null.
                for (int secondsPast = 0; secondsPast < 60; secondsPast++)
                {
                    System.Threading.Thread.Sleep(1000);
                    application = await GetApplicationWithName(CommandLine.Parameters.Name);
                    if (application != null) { application = created; break; }
                }

                Utility.log("INFO\tApplicazione " + application.DisplayName + " creata correttamente");
                IniFileBuilder.Application_Create = true;
                IniFileBuilder.Application_AppID = application.AppId;
                // The step moves to permissions before AddGrants, so a failed grant is recorded
                // against that step, and the catch then resets Application_Create to false.
                IniFileBuilder.Status_Step = Messages.SetPermissions;

                await _CreateServicePrincipal(application.AppId);
                await permissionsManager.AddGrants(application.AppId, application.RequiredResourceAccess);

                Utility.log("INFO\tPermessi assegnati correttamente all'applicazione " + application.DisplayName);

                return application;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR\tApplicazione non creata:" + ex.Message);
                Utility.log("ERROR\tApplicazione non creata:");
                Utility.log(Utility.GetCompleteExceptionMessage(ex, 0));
                IniFileBuilder.Application_Create = false;
                return null;
            }
        }

        public async Task<Microsoft.Graph.Models.Application> UpdateApplication(Microsoft.Graph.Models.Application application)
        {
            // The patch targets the object Id, while the grants use AppId, so the passed
            // application must carry both.
            await graphService.Applications[application.Id].PatchAsync(application);
            Console.WriteLine("Applicazione aggiornata");

            System.Threading.Thread.Sleep(2500);

            await permissionsManager.AddGrants(application.AppId, application.RequiredResourceAccess);

            Console.WriteLine("Permessi dell'applicazione aggiornati");

            return application;
        }

        public async Task<Microsoft.Graph.Models.Application> GetApplicationWithAppID(string appID)
        {
            // The service filters by appId, so the match is on the first page. A missing match
            // throws instead of returning null.
            var applications = (await graphService.Applications.GetAsync(requestConfiguration =>
            {
                requestConfiguration.QueryParameters.Filter = "appId eq '" + appID + "'";
            })).Value;
            var application = applications.FirstOrDefault(a => a.AppId.Equals(appID));
            if (application == null)
            {
                throw new Exception("Non esiste un'applicazione con l'id passato");
            }
            return application;
        }

        public async Task<Microsoft.Graph.Models.Application> GetApplicationWithName(string name)
        {
            try
            {
                // Runs a quoted displayName $search, which may match several apps. The first match
                // is returned, no match gives null, and any error is logged and also gives null.
                List<Microsoft.Graph.Models.Application> applications = (await graphService.Applications.GetAsync(requestConfiguration =>
                {
                    requestConfiguration.QueryParameters.Search = "\"displayName:" + name + "\"";
                })).Value;
                if (!applications.Any()) return null;
                return applications.First();
            }
            catch (Exception ex)
            {
                Utility.log(Utility.GetCompleteExceptionMessage(ex, 0));
            }
            return null;
        }

        public async Task<List<Microsoft.Graph.Models.Application>> GetApplications()
        {
            var applications = new List<Microsoft.Graph.Models.Application>();
            await PageIterator<Microsoft.Graph.Models.Application, ApplicationCollectionResponse>.CreatePageIterator(graphService, await graphService.Applications.GetAsync(), a => { applications.Add(a); return true; }).IterateAsync();

            if(!applications.Any())
            {
                Utility.log("Non esiste alcuna applicazione");
            }
            return applications;
        }

        public async Task<string> GetTenantID(string token)
        {
            try
            {
                // The tenant id is the Id of the first organization the shared client can see. Any
                // failure, including an empty list, is logged and gives null.
                Microsoft.Graph.Models.Organization org = (await graphService.Organization.GetAsync()).Value[0];
                return org.Id;
            }
            catch(Exception ex)
            {
                Utility.log(Utility.GetCompleteExceptionMessage(ex, 0));
                return null;
            }
        }

        private async Task<Microsoft.Graph.Models.ServicePrincipal> _CreateServicePrincipal(string appID)
        {
            var servicePrincipal = new Microsoft.Graph.Models.ServicePrincipal
            {
                AppId = appID
            };

            // Blocks the calling thread for 5 s after creating the service principal for the app
            // id, then returns it.
            var result = await graphService.ServicePrincipals.PostAsync(servicePrincipal);
            System.Threading.Thread.Sleep(5000);
            return result;
        }

        public GraphServiceClient GetGraphServiceClient() { return graphService; }

    }

}
