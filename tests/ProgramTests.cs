/*
 * Runs Program.Main end to end against the tenant. xUnit builds one CreateRun for all of
 * ProgramTests; it clears the token cache, creates a registration with a generated key, and keeps
 * the status text, token cache, AppID and stored registration. Each test checks that state or
 * starts further runs through Run, which writes into the same folder, so a later run's status
 * overwrites earlier keys. AssertConsentGivenOnce is run again after an update, to show the update
 * added no second assignment or grant.
 */
using ExchangeAuthentication;
using ExchangeAuthentication.Managers;
using Microsoft.Graph.Models;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// One create run of the start, with a generated certificate key, under stubs/run.
    /// </summary>
    public class CreateRun
    {
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        public readonly string Name = "Prova " + Guid.NewGuid();
        public readonly int ExitCode;
        public readonly string Ini, TokenCache, AppId;
        public readonly Application Created;

        public CreateRun()
        {
            // Deleting the cache first makes this run sign in afresh, so the cache file read below
            // is the one this run wrote.
            File.Delete(CacheFilePath);
            ExitCode = Run("-Name", Name, "-AddCertificate", "true");
            Ini = File.ReadAllText(Path.Combine(Folder, "status.ini"));
            TokenCache = File.ReadAllText(CacheFilePath);
            // Takes the rest of the AppID= line. Trim removes the carriage return that "." still
            // matches at a Windows line end.
            AppId = Regex.Match(Ini, @"AppID=(.*)").Groups[1].Value.Trim();
            Created = new GraphClientManager().GetApplicationWithAppID(AppId).Result;
        }

        /// <summary>
        /// Read through reflection because the path is a private static field of TokenCacheHelper.
        /// </summary>
        public static string CacheFilePath => (string)typeof(TokenCacheHelper).GetField("cacheFilePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        public int Run(params string[] args)
        {
            // The log and status options are appended after the caller's arguments, so every run
            // writes into this fixture's folder.
            return Program.Main(args.Concat(new[] { "-Logfilename", Path.Combine(Folder, "setup.log"), "-Inifilename", Path.Combine(Folder, "status.ini") }).ToArray()).Result;
        }
    }

    public class ProgramTests : IClassFixture<CreateRun>
    {
        private readonly CreateRun create;
        private readonly GraphClientManager manager = new GraphClientManager();

        public ProgramTests(CreateRun create)
        {
            this.create = create;
        }

        private static string[] Permissions(Application application)
        {
            // Flattens each permission into one string of resource, Id and Type, so two
            // registrations compare entry by entry and in order.
            return application.RequiredResourceAccess.SelectMany(r => r.ResourceAccess.Select(a => r.ResourceAppId + a.Id + a.Type)).ToArray();
        }

        private async Task AssertConsentGivenOnce()
        {
            var graph = manager.GetGraphServiceClient();
            var client = (await graph.ServicePrincipals.GetAsync(c => c.QueryParameters.Filter = "appId eq '" + create.AppId + "'")).Value.Single();
            var assignments = (await graph.ServicePrincipals[client.Id].AppRoleAssignments.GetAsync()).Value;
            // Five distinct pairs and five assignments in total mean each role is present exactly
            // once.
            Assert.Equal(5, assignments.Select(a => (a.ResourceId, a.AppRoleId)).Distinct().Count());
            Assert.Equal(5, assignments.Count);
            var grants = (await graph.Oauth2PermissionGrants.GetAsync(c => c.QueryParameters.Filter = "clientId eq '" + client.Id + "'")).Value;
            Assert.Equal(new[] { "User.Read", "EWS.AccessAsUser.All" }, grants.Select(g => g.Scope));
            Assert.All(grants, g => Assert.Equal("AllPrincipals", g.ConsentType));
        }

        [Fact]
        public async Task ACreateRunWritesTheRegistrationAndTheStatus()
        {
            Assert.Equal(0, create.ExitCode);
            // Each line is matched together with its line end, so a longer value such as
            // Create=True1 can't pass.
            foreach (string line in new[] { "[APPLICATION]", "Create=True", "[AUTHENTICATION]", "Url=https://microsoft.com/devicelogin", "Result=True", "[STATUS]" })
            {
                Assert.Contains(line + Environment.NewLine, create.Ini);
            }
            Assert.Matches(@"DeviceCode=\w+", create.Ini);
            Assert.Matches(@"LastWrite=\d{14}", create.Ini);
            Assert.Equal(create.Name, create.Created.DisplayName);
            Assert.Equal(Permissions(new Application { RequiredResourceAccess = PermissionsManager.GetAPIPermissions() }), Permissions(create.Created));
            Assert.Single(create.Created.KeyCredentials);
            Assert.Equal(2, create.TokenCache.Split('\n').Count(line => line.Length > 20));
            await AssertConsentGivenOnce();
        }

        [Fact]
        public async Task AnUpdateRunRenamesAppendsTheKeyAndSignsInAgainWithTheCacheFile()
        {
            string path = ManagerTests.WritePfx(create.Folder);
            // Updates the fixture's registration with a new name and a PFX key. The cache file is
            // kept, and after the run it must hold different contents from the create run's.
            Assert.Equal(0, create.Run("-Name", create.Name + " aggiornata", "-AppID", create.AppId, "-AddCertificate", "true", "-CertificatePath", path, "-CertificatePassword", "segreto"));

            var updated = await manager.GetApplicationWithAppID(create.AppId);
            Assert.Equal(create.Name + " aggiornata", updated.DisplayName);
            // The PFX key is added after the generated key instead of replacing it.
            Assert.Equal(new[] { create.Created.KeyCredentials[0].Key, new X509Certificate2(path, "segreto").RawData }, updated.KeyCredentials.Select(k => k.Key));
            Assert.Equal(Permissions(create.Created), Permissions(updated));
            string tokenCache = File.ReadAllText(CreateRun.CacheFilePath);
            Assert.Equal(2, tokenCache.Split('\n').Count(line => line.Length > 20));
            Assert.NotEqual(create.TokenCache, tokenCache);
            await AssertConsentGivenOnce();

            // A rerun without -AddCertificate leaves both keys in place.
            Assert.Equal(0, create.Run("-Name", create.Name + " aggiornata", "-AppID", create.AppId));
            Assert.Equal(2, (await manager.GetApplicationWithAppID(create.AppId)).KeyCredentials.Count);
        }

        [Fact]
        public async Task ACreateRunRecordsItsOwnRegistrationWhenAnotherHoldsItsName()
        {
            // The first 20 characters, "Prova " and the start of the Guid, are a prefix of the
            // fixture's name, so both registrations share them. The AppID in the status file must
            // still point to the new registration, whose name is exactly the short one.
            string name = create.Name.Substring(0, 20);
            Assert.Equal(0, create.Run("-Name", name));
            string appId = Regex.Match(File.ReadAllText(Path.Combine(create.Folder, "status.ini")), @"AppID=(.*)").Groups[1].Value.Trim();
            Assert.Equal(name, (await manager.GetApplicationWithAppID(appId)).DisplayName);
        }

        [Fact]
        public void AnUpdateRunOfAMissingAppIDEndsWithOneAndLogsIt()
        {
            // A random AppID matches no registration. The failure goes through Main's catch, which
            // writes the message to the log and returns 1.
            Assert.Equal(1, create.Run("-Name", "Nessuna", "-AppID", Guid.NewGuid().ToString(), "-AddCertificate", "true"));
            Assert.Contains("Non esiste un'applicazione con l'id passato", File.ReadAllText(Path.Combine(create.Folder, "setup.log")));
        }

        [Fact]
        public async Task TheLookupsByAppIDReadEveryPage()
        {
            Application last = null;
            // The 101 extra registrations push the listing past one result page, so finding both
            // the fixture's registration and the last one needs every page to be read.
            for (int i = 0; i < 101; i++)
            {
                last = await manager.GetGraphServiceClient().Applications.PostAsync(new Application { DisplayName = "Riempitivo" });
            }
            var appIds = (await manager.GetApplications()).Select(a => a.AppId);
            Assert.Contains(create.AppId, appIds);
            Assert.Contains(last.AppId, appIds);
            Assert.Equal(last.Id, (await manager.GetApplicationWithAppID(last.AppId)).Id);
        }

        [Fact]
        public async Task GetApplicationWithNameFindsTheRegistration()
        {
            var application = await manager.GetApplicationWithAppID(create.AppId);
            Assert.Equal(create.AppId, (await manager.GetApplicationWithName(application.DisplayName)).AppId);
        }

        [Fact]
        public async Task GetTenantIDIsTheOrganizationOfTheTenant()
        {
            // The expected value is the ID of the tenant these tests run in.
            Assert.Equal("119527f3-d596-401d-9c81-59ac4b46ffac", await manager.GetTenantID(null));
        }

        [Fact]
        public async Task GetAccessTokenSignsInToTheNewRegistration()
        {
            Assert.False(string.IsNullOrEmpty(LoginManager.GetAccessToken(await manager.GetTenantID(null), create.AppId)));
        }
    }
}
