/*
 * Reads the program's arguments as -Key value pairs into CommandLine.Parameters. Parse prints the
 * usage and gives false for an unknown key or a key without its value.
 */
using System;

namespace ExchangeAuthentication.Utilities
{
    /// <summary>
    /// Holds one run's settings. Each field keeps its default unless its -Key appears, so a run
    /// given only -Name logs to Security.log and reports to Security.ini, both relative to the
    /// working directory.
    /// </summary>
    public class CommandLineParameters
    {
        public string Name = "";
        public bool AddCertificate = false;
        public string GenerateCertificate = "";
        public string CertificatePath = "";
        public string CertificatePassword = "";
        public string Logfilename = "Security.log";
        public string Inifilename = "Security.ini";
        public string AppID = "";
    }

    public static class CommandLine
    {
        /// <summary>
        /// Shared by the whole program. Parse replaces it before reading, so values from an earlier
        /// parse never carry into the next one.
        /// </summary>
        public static CommandLineParameters Parameters = new CommandLineParameters();

        public static bool Parse(string[] args)
        {
            Parameters = new CommandLineParameters();
            // Steps two at a time, so keys and values must alternate. A key that appears twice
            // keeps its later value.
            for (int i = 0; i < args.Length; i += 2)
            {
                string key = args[i].ToLowerInvariant();
                // A trailing key has no value. Turning it into the empty key sends it to the
                // default branch, so "-Name" alone prints the usage and gives false.
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (value == null) key = "";
                switch (key)
                {
                    case "-name": Parameters.Name = value; break;
                    // Any value other than true, in any letter case (yes, 1 and so on), gives
                    // false.
                    case "-addcertificate": Parameters.AddCertificate = value.ToLowerInvariant() == "true"; break;
                    case "-generatecertificate": Parameters.GenerateCertificate = value; break;
                    case "-certificatepath": Parameters.CertificatePath = value; break;
                    case "-certificatepassword": Parameters.CertificatePassword = value; break;
                    case "-logfilename": Parameters.Logfilename = value; break;
                    case "-inifilename": Parameters.Inifilename = value; break;
                    case "-appid": Parameters.AppID = value; break;
                    default:
                        Console.WriteLine("ERROR\tParametro sconosciuto o senza valore: " + args[i]);
                        Console.WriteLine("Uso: Security -Name <nome> [-AddCertificate true|false] [-GenerateCertificate true|false] [-CertificatePath <file.pfx>] [-CertificatePassword <password>] [-Logfilename <file.log>] [-Inifilename <file.ini>] [-AppID <AppID da aggiornare>]");
                        return false;
                }
            }
            return true;
        }
    }
}
