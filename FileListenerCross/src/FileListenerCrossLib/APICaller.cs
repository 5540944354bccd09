using System;
using System.Net.Http;
using System.Threading.Tasks;
using APILib;

namespace FileListenerCrossLib
{
    /// <summary>
    /// The service's calls to the settings server, made through APILib under this service's name.
    /// </summary>
    public class APICaller
    {
        public static readonly string SERVICE = "FileListenerCross";

        public static void SetAPIAuths(String login, String apiKey)
        {
            APIInit.login = login;
            APIInit.apiKey = apiKey;
        }

        public static Task<HttpResponseMessage> AskConfig()
        {
            return APIInit.AskConfig(SERVICE);
        }
    }
}
