/*
 * Helpers shared by the managers: the log file, the status INI file that reports the progress of
 * setup, the step names written to it, and the HttpClient that carries the operator's token to
 * Microsoft Graph.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;

namespace ExchangeAuthentication.Utilities
{
    public static class Utility
    {
        public static IniFile ini;
        public static string accessToken;
        private static readonly object logLock = new object();

        public static void log(string message)
        {
            lock (logLock)
            {
                File.AppendAllText(CommandLine.Parameters.Logfilename, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + message + Environment.NewLine);
            }
        }

        /// <summary>
        /// The message of the exception and of each inner one, a line each, indented by level.
        /// </summary>
        public static string GetCompleteExceptionMessage(Exception ex, int level)
        {
            string message = new string('\t', level) + ex.Message;
            return ex.InnerException == null ? message : message + Environment.NewLine + GetCompleteExceptionMessage(ex.InnerException, level + 1);
        }

        /// <summary>
        /// Carries the operator's access token, and ConsistencyLevel: eventual, which Graph
        /// requires for $search.
        /// </summary>
        public static HttpClient GetHttpClient()
        {
            var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            httpClient.DefaultRequestHeaders.Add("ConsistencyLevel", "eventual");
            return httpClient;
        }
    }

    /// <summary>
    /// Writes Key=Value under [SECTION] as Windows' WritePrivateProfileString does: the file, the
    /// section and the key are made as needed, an existing key's value is replaced and the rest
    /// is left as it is.
    /// </summary>
    public class IniFile
    {
        public string path;
        private static readonly object fileLock = new object();

        public IniFile(string iniPath)
        {
            path = iniPath;
        }

        public void IniWriteValue(string section, string key, string value)
        {
            lock (fileLock)
            {
                List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
                int start = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
                if (start < 0)
                {
                    lines.Add("[" + section + "]");
                    start = lines.Count - 1;
                }
                int end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith("["));
                if (end < 0) end = lines.Count;
                while (end > start + 1 && lines[end - 1].Trim() == "") end--;

                int line = lines.FindIndex(start + 1, end - start - 1, l => l.Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
                if (line >= 0) lines[line] = key + "=" + value;
                else lines.Insert(end, key + "=" + value);
                File.WriteAllLines(path, lines);
            }
        }
    }

    /// <summary>
    /// Setting Section_Key writes Key under [SECTION] of the status file.
    /// </summary>
    public static class IniFileBuilder
    {
        public static string Status_Step { set { _Write(value); } }
        public static string Authentication_DeviceCode { set { _Write(value); } }
        public static string Authentication_Url { set { _Write(value); } }
        public static bool Authentication_Result { set { _Write(value); } }
        public static bool Application_Create { set { _Write(value); } }
        public static string Application_AppID { set { _Write(value); } }

        private static void _Write(object value, [CallerMemberName] string property = "")
        {
            string[] sectionKey = property.Split('_');
            Utility.ini.IniWriteValue(sectionKey[0].ToUpperInvariant(), sectionKey[1], value.ToString());
        }
    }

    public static class Messages
    {
        public const string AuthWithDeviceCode = "AuthWithDeviceCode";
        public const string SetPermissions = "SetPermissions";
    }
}
