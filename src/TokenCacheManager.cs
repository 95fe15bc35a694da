/*
 * Handles the operator's sign-in and the token cache on disk. GetTokenFromAzureAD runs a
 * device-code flow, writing the code and verification URL into the status file and keeping a
 * heartbeat timestamp fresh while the operator signs in. GetAccessToken instead runs an
 * interactive browser sign-in against a given tenant and app. TokenCacheHelper attaches
 * file-backed callbacks to an MSAL token cache, and ExtractTokensFromJson pulls token strings out
 * of a cache JSON document.
 */
using Microsoft.Identity.Client;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ExchangeAuthentication.Managers
{
    public class LoginManager
    {
        /// <summary>
        /// Fixed public client id for the device-code sign-in, which runs before the tenant has a
        /// registration of its own.
        /// </summary>
        private static readonly string generalClientID = "04b07795-8ddb-461a-bbee-02f9e1bf7b46";
        public static async Task<string> GetTokenFromAzureAD()
        {
            try
            {
                // Clears the previous code, URL and result, so the status file reflects only this
                // attempt.
                Utilities.IniFileBuilder.Authentication_DeviceCode = "";
                Utilities.IniFileBuilder.Authentication_Url = "";
                Utilities.IniFileBuilder.Authentication_Result = false;

                var client = _CreatePublicClientApplication();
                Utilities.IniFileBuilder.Status_Step = Utilities.Messages.AuthWithDeviceCode;

                // Heartbeat timer. Every 5 s it writes the current UTC time to STATUS/LastWrite as
                // a 14-digit yyyyMMddHHmmss stamp. It starts disabled and is started only from the
                // device-code callback, so it ticks only once a code exists, and it is stopped
                // after a token is obtained and disposed however the sign-in ends.
                using System.Timers.Timer timer = new System.Timers.Timer(5000);
                timer.AutoReset = true;
                timer.Enabled = false;
                timer.Elapsed += new System.Timers.ElapsedEventHandler((s, e) =>
                {
                    Utilities.Utility.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                });

                Console.WriteLine("STATUS INI =  " + Utilities.Utility.ini.path);
                Console.WriteLine("LOG = " + Utilities.CommandLine.Parameters.Logfilename);

                // The callback runs once MSAL has a device code. The user code is written straight
                // to the INI as well as through IniFileBuilder, and the completed task it returns
                // lets MSAL go on waiting for the operator to finish signing in.
                var authResult = await client.AcquireTokenWithDeviceCode(Array.Empty<string>(),
                    deviceCodeResult =>
                    {
                        Utilities.IniFileBuilder.Authentication_DeviceCode = deviceCodeResult.UserCode;
                        Utilities.Utility.ini.IniWriteValue("AUTHENTICATION", "DeviceCode", deviceCodeResult.UserCode);
                        Utilities.IniFileBuilder.Authentication_Url = deviceCodeResult.VerificationUrl;
                        timer.Start();
                        return Task.FromResult(0);
                    }).ExecuteAsync();

                Utilities.Utility.log("INFO\tAutenticazione riuscita.");
                timer.Stop();
                Utilities.IniFileBuilder.Authentication_Result = true;
                return authResult.AccessToken;
            }
            catch (Exception ex)
            {
                // The failure is logged and recorded in the status file, then rethrown so the
                // caller still sees it.
                Utilities.Utility.log($"ERROR\tAutenticazione non riuscita:");
                Utilities.Utility.log(Utilities.Utility.GetCompleteExceptionMessage(ex, 0));
                Utilities.IniFileBuilder.Authentication_Result = false;
                throw;
            }
        }
        
        private static IPublicClientApplication _CreatePublicClientApplication()
        {
            var builder = PublicClientApplicationBuilder.Create(generalClientID);
            builder.WithDefaultRedirectUri();
            var client = builder.Build();
            TokenCacheHelper.Bind(client.UserTokenCache);
            return client;
        }

        /// <summary>
        /// Blocks on an interactive sign-in for user.read against the given tenant, using the given
        /// app id with a localhost redirect, and returns only the access token.
        /// </summary>
        public static string GetAccessToken(string tenantId, string appId)
        {
            string[] scopes = new[] { "user.read" };
            
            var publicClientApplication = _CreatePublicClientApplication(tenantId,appId);
            var authResult = publicClientApplication.AcquireTokenInteractive(scopes).ExecuteAsync().GetAwaiter().GetResult();
            return authResult.AccessToken;
        }

        protected static IPublicClientApplication _CreatePublicClientApplication(string tenantId, string appId)
        {
            return PublicClientApplicationBuilder
                .Create(appId)
                .WithRedirectUri("http://localhost")
                .WithTenantId(tenantId)
                .Build();
        }

    }

    public static class TokenCacheHelper
    {
        /// <summary>
        /// Serializes the writes of the cache file.
        /// </summary>
        private static readonly object FileLock = new object();
        private static readonly string cacheFilePath = @"C:\ProgramData\IxlebexBackup\Logs\M365Auth\M365AuthTokenCache.txt";
        /// <summary>
        /// Once bound, MSAL calls BeforeAccess before each cache operation and AfterAccess after
        /// it, so the file is saved after every token request that changes the cache.
        /// </summary>
        public static void Bind(ITokenCache tokenCache)
        {
            tokenCache.SetBeforeAccess(BeforeAccessNotification);
            tokenCache.SetAfterAccess(AfterAccessNotification);
        }

        private static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            // The file holds only the two token strings that AfterAccess writes, not a cache that
            // MSAL can load, so the cache starts empty at each run.
        }

        private static void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            //if the access operation resulted in a cache update
            if (args.HasStateChanged)
            {
                lock (FileLock)
                {
                    // The serialized cache is not saved as it is. Its UTF-8 text is split at each
                    // secret":" marker and the two pieces after the first marker are cut at their
                    // first quote, so the first two secret values, or fewer, are written one per
                    // line.
                    byte[] data = args.TokenCache.SerializeMsalV3();
                    
                    string[] stringSeparators = new string[] { @"secret"":""" };

                    string[] inputStrings = (from x in Encoding.UTF8.GetString(data).Split(stringSeparators, StringSplitOptions.None).Skip(1).Take(2)
                                             select x.Substring(0, x.IndexOf('"'))).ToArray();

                    File.WriteAllText(cacheFilePath, string.Join("\n", inputStrings));
                }
            }
        }
        /// <summary>
        /// Any exception, such as a missing AccessToken property, is caught and gives (null, null).
        /// On success both values come from ExtractTokenFromCacheItems.
        /// </summary>
        public static (string AccessToken, string RefreshToken) ExtractTokensFromJson(string json)
        {

            try
            {
                JObject jsonObject = JObject.Parse(json);

                string accessToken = ExtractTokenFromCacheItems(jsonObject, "AccessToken");
                string refreshToken = ExtractTokenFromCacheItems(jsonObject, "RefreshToken");

                return (accessToken, refreshToken);
            }
            catch (Exception e)
            {
            }

            return (null, null);
        }

        /// <summary>
        /// Always reads CacheItems under the first child of the AccessToken property, whatever
        /// tokenType is. It returns the first item whose tokenType field is non-empty, and no
        /// CacheItems or no match gives an empty string.
        /// </summary>
        private static string ExtractTokenFromCacheItems(JObject jObject, string tokenType)
        {
            JToken cacheItemsToken = jObject["AccessToken"]
                .Children()
                .FirstOrDefault()?["CacheItems"];

            if (cacheItemsToken == null)
            {
                return string.Empty;
            }

            foreach (var cacheItem in cacheItemsToken.Children())
            {
                var tokenValue = cacheItem[tokenType]?.Value<string>();

                if (!String.IsNullOrEmpty(tokenValue))
                {
                    return tokenValue;
                }
            }

            return string.Empty;
        }
    }
}
