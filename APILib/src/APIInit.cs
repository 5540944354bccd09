/*
 * Holds the shared API address and credentials as static fields and asks the remote API, by GET,
 * for authorization or configuration for a named service. Routes and the query string are joined
 * to apiAddress with no separator, and the service name is added unescaped.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;

namespace APILib
{
    public class APIInit
    {
        public static string apiAddress;
        public static string login;
        public static string apiKey;

        public static readonly string AUTHROUTE = "apiAuths";
        public static readonly string CONFIGROUTE = "apiConfig";

        /// <summary>
        /// Yields true only for a 200 OK reply; any other status, or any exception from the GET,
        /// such as a network failure, gives false.
        /// </summary>
        public static async Task<Boolean> AskAuth(string service)
        {
            try
            {
                Console.WriteLine("Asking auths to Ellisetting - " + apiAddress + AUTHROUTE);

                HttpResponseMessage response = await APIVerbs.DoGetAsync(AUTHROUTE + "?service=" + service);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception x)
            {
                Console.WriteLine("Error while asking auths to Ellisetting - " + x.Message);
                return false;
            }
        }

        public static async Task<HttpResponseMessage> AskConfig(String service)
        {
            try
            {
                Console.WriteLine("Asking auths to Ellisetting - " + apiAddress + CONFIGROUTE + "?service=" + service);

                return await APIVerbs.DoGetAsync(CONFIGROUTE + "?service=" + service);
            }
            catch (Exception z)
            {
                Console.WriteLine("An error occured while asking config - " + z.Message);
                // A failed request returns a locally built 404, so callers see NotFound both when
                // the request fails and when the server answers 404.
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
        }
    }
}
