/*
 * The API permissions of the app registration for Exchange Online, SharePoint/OneDrive and Teams,
 * and their admin consent: each application permission (Role) becomes an app role assignment of
 * the registration's service principal, and the delegated ones (Scope) of each resource become
 * one oauth2PermissionGrant for all principals. Nothing is added twice, so it can run again.
 */
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ExchangeAuthentication.Managers
{
    public class PermissionsManager
    {
        private GraphServiceClient graphService;

        /// <summary>
        /// Keeps the Graph client that AddGrants and the service principal lookup use for every
        /// call they make.
        /// </summary>
        public PermissionsManager(GraphServiceClient graphService)
        {
            this.graphService = graphService;
        }

        /// <summary>
        /// Builds a new list on each call: per resource, pairs of Id and Type, where Role marks an
        /// application permission and Scope a delegated one. The tests compare a created
        /// registration's requiredResourceAccess with this list.
        /// </summary>
        public static List<RequiredResourceAccess> GetAPIPermissions()
        {
            return new List<RequiredResourceAccess>
            {
                _Resource(ServicePrincipalNames.MicrosoftGraph,
                    ("e1fe6dd8-ba31-4d61-89e7-88639da4683d", "Scope"),  // User.Read
                    ("df021288-bdef-4463-88db-98f22de89214", "Role"),   // User.Read.All
                    ("62a82d76-70ea-41e2-9197-370581804d09", "Role"),   // Group.ReadWrite.All (Teams)
                    ("75359482-378d-4052-8f01-80520e7db3cd", "Role")),  // Files.ReadWrite.All (OneDrive)
                _Resource(ServicePrincipalNames.Office365ExchangeOnline,
                    ("dc890d15-9560-4a4c-9b7f-a736ec74ec40", "Role"),   // full_access_as_app
                    ("3b5f3d61-589b-4a3c-a359-5dd4b5ee5bd5", "Scope")), // EWS.AccessAsUser.All
                _Resource(ServicePrincipalNames.SharePoint,
                    ("678536fe-1083-478a-9c59-b99265e6b0d3", "Role"))   // Sites.FullControl.All
            };
        }

        /// <summary>
        /// Guid.Parse throws FormatException on a malformed Id, so a bad entry in the table fails
        /// before any Graph call.
        /// </summary>
        private static RequiredResourceAccess _Resource(string resourceAppId, params (string Id, string Type)[] permissions)
        {
            return new RequiredResourceAccess
            {
                ResourceAppId = resourceAppId,
                ResourceAccess = permissions.Select(p => new ResourceAccess { Id = Guid.Parse(p.Id), Type = p.Type }).ToList()
            };
        }

        public async Task AddGrants(string appId, List<RequiredResourceAccess> requiredResourceAccess)
        {
            // The registration's own service principal and each resource's must already exist.
            // _GetServicePrincipal throws otherwise, which stops every resource still left in the
            // loop.
            ServicePrincipal client = await _GetServicePrincipal(appId);
            foreach (RequiredResourceAccess resourceAccess in requiredResourceAccess)
            {
                ServicePrincipal resource = await _GetServicePrincipal(resourceAccess.ResourceAppId);
                // Read once per resource before posting, so pairs added inside the loop below are
                // not in this list; the skip check relies on the role Ids of one resource being
                // distinct.
                List<AppRoleAssignment> assigned = (await graphService.ServicePrincipals[client.Id].AppRoleAssignments.GetAsync()).Value;
                foreach (ResourceAccess role in resourceAccess.ResourceAccess.Where(a => a.Type == "Role"))
                {
                    // A resource and role pair that is already assigned is skipped, so a second
                    // run adds no duplicates. With the table above, three roles of the first
                    // resource, one of the second and one of the third give five assignments.
                    if (assigned.Any(a => a.ResourceId.ToString() == resource.Id && a.AppRoleId == role.Id)) continue;
                    await graphService.ServicePrincipals[client.Id].AppRoleAssignments.PostAsync(new AppRoleAssignment
                    {
                        PrincipalId = Guid.Parse(client.Id),
                        ResourceId = Guid.Parse(resource.Id),
                        AppRoleId = role.Id
                    });
                }

                List<Guid?> scopeIds = resourceAccess.ResourceAccess.Where(a => a.Type == "Scope").Select(a => a.Id).ToList();
                if (!scopeIds.Any()) continue;
                // Maps the scope Ids to the names the resource publishes for them, joined by
                // spaces, the form a grant's Scope takes.
                string scope = string.Join(" ", resource.Oauth2PermissionScopes.Where(s => scopeIds.Contains(s.Id)).Select(s => s.Value));
                List<OAuth2PermissionGrant> grants = (await graphService.Oauth2PermissionGrants.GetAsync(requestConfiguration =>
                {
                    requestConfiguration.QueryParameters.Filter = "clientId eq '" + client.Id + "' and resourceId eq '" + resource.Id + "'";
                })).Value;
                // There is one grant per client and resource. An existing grant has its Scope
                // replaced by the full list, so a rerun writes the same value and scopes outside
                // the table are dropped.
                if (grants.Any())
                {
                    await graphService.Oauth2PermissionGrants[grants[0].Id].PatchAsync(new OAuth2PermissionGrant { Scope = scope });
                }
                else
                {
                    // AllPrincipals gives the consent for every user in the tenant, so no user is
                    // asked to consent to these delegated scopes.
                    await graphService.Oauth2PermissionGrants.PostAsync(new OAuth2PermissionGrant
                    {
                        ClientId = client.Id,
                        ConsentType = "AllPrincipals",
                        ResourceId = resource.Id,
                        Scope = scope
                    });
                }
            }
        }

        private async Task<ServicePrincipal> _GetServicePrincipal(string appId)
        {
            var servicePrincipals = (await graphService.ServicePrincipals.GetAsync(requestConfiguration =>
            {
                requestConfiguration.QueryParameters.Filter = "appId eq '" + appId + "'";
            })).Value;
            // No match throws, so a missing registration or resource stops the caller. With
            // several matches, the first one is used.
            if (!servicePrincipals.Any())
            {
                throw new Exception("Non esiste un service principal con l'appId " + appId);
            }
            return servicePrincipals.First();
        }
    }
}
