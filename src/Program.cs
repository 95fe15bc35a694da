/*
 * The start: reads the parameters, signs the operator in with a device code and then creates the
 * app registration, or updates the one whose AppID is given. Ends with 0 when the registration was
 * written and 1 otherwise.
 */
using ExchangeAuthentication.Managers;
using ExchangeAuthentication.Utilities;
using System;
using System.Threading.Tasks;

namespace ExchangeAuthentication
{
    class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (!CommandLine.Parse(args)) return 1;
            Utility.ini = new IniFile(CommandLine.Parameters.Inifilename);
            try
            {
                Utility.accessToken = await LoginManager.GetTokenFromAzureAD();
                var graphClientManager = new GraphClientManager();
                var application = ApplicationManager.CreateApplicationWithCommandLineParameters();
                if (CommandLine.Parameters.AppID == "")
                {
                    application = await graphClientManager.CreateApplication(application);
                }
                else
                {
                    var oldApplication = await graphClientManager.GetApplicationWithAppID(CommandLine.Parameters.AppID);
                    new ApplicationManager().SetOldApplication(ref oldApplication, application);
                    application = await graphClientManager.UpdateApplication(oldApplication);
                }
                return application != null ? 0 : 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR\tConfigurazione non riuscita:" + ex.Message);
                Utility.log("ERROR\tConfigurazione non riuscita:");
                Utility.log(Utility.GetCompleteExceptionMessage(ex, 0));
                return 1;
            }
        }
    }
}
