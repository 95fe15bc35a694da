/*
 * Maps readable names to the fixed application-id strings of Microsoft resource services, so that
 * code can refer to a resource by name instead of repeating the raw id.
 */
namespace ExchangeAuthentication.Managers
{
    public class ServicePrincipalNames
    {
        public static string MicrosoftAzureSyncFabric = "00000014-0000-0000-c000-000000000000";
        public static string MicrosoftGraph = "00000003-0000-0000-c000-000000000000";
        public static string WindowsAzureActiveDirectory = "00000002-0000-0000-c000-000000000000";
        public static string AzureESTSService = "00000001-0000-0000-c000-000000000000";
        public static string MicrosoftAppAccessPanel = "0000000c-0000-0000-c000-000000000000";
        public static string Office365ExchangeOnline = "00000002-0000-0ff1-ce00-000000000000";
        public static string SharePoint = "00000003-0000-0ff1-ce00-000000000000";

    }
}
