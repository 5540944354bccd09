/*
 * Sends POST, PUT and GET requests to routes joined onto APIInit.apiAddress through one static
 * HttpClient, with POST and PUT bodies form-encoded from a string dictionary. Each method holds
 * the one-slot semaphore from before it touches the client until its finally block runs. This
 * keeps header changes and the send from interleaving with another call. Only GET has no catch, so
 * its exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace APILib
{
    /// <summary>
    /// One shared HttpClient serves every request, so changes to its default headers affect all
    /// later calls. Requests therefore go one at a time.
    /// </summary>
    public class APIVerbs
    {
        static readonly HttpClient client = new HttpClient();
        static readonly SemaphoreSlim oneRequestAtATime = new SemaphoreSlim(1);

        public static void SetHeaders()
        {
            // Clearing first stops repeated calls from adding a second value to each header. Login
            // and apiKey are read again on every request, so changing them takes effect on the
            // next send.
            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Add("username", APIInit.login);
            client.DefaultRequestHeaders.Add("apikey", APIInit.apiKey);

            client.Timeout.Add(new TimeSpan(0, 0, 5));
        }

        public static async Task<String> DoPostAsync(String route, Dictionary<String, String> postData)
        {
            await oneRequestAtATime.WaitAsync();
            try
            {
                SetHeaders();
                var result = new FormUrlEncodedContent(postData);

                HttpResponseMessage response = await client.PostAsync(APIInit.apiAddress + route, result);

                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception z)
            {
                // A failure comes back as text starting with "Post Exception" rather than as a
                // thrown error. A reply with a non-success status still returns its body, so
                // callers must inspect the text.
                return "Post Exception " + z.Message + " - " + z.StackTrace;
            }
            finally
            {
                oneRequestAtATime.Release();
            }

        }

        /// <summary>
        /// Returns void, so callers cannot await it or see when it finishes. Failures are only
        /// written to the console.
        /// </summary>
        public static async void DoPutAsync(String route, Dictionary<String, String> postData)
        {
            await oneRequestAtATime.WaitAsync();
            try
            {
                SetHeaders();
                var result = new FormUrlEncodedContent(postData);
                await client.PutAsync(APIInit.apiAddress + route, result);
            }
            catch (Exception x)
            {
                Console.WriteLine("Error when trying to send put : " + x.Message);
                Console.WriteLine("API ADDRESS : " + APIInit.apiAddress);
            }
            finally
            {
                oneRequestAtATime.Release();
            }

        }

        public static async Task<HttpResponseMessage> DoGetAsync(String route)
        {
            await oneRequestAtATime.WaitAsync();
            try
            {
                // The headers are cleared and not set again, so GET requests carry no username or
                // apikey.
                client.DefaultRequestHeaders.Clear();
                client.Timeout.Add(new TimeSpan(0, 0, 5));

                return await client.GetAsync(APIInit.apiAddress + route);
            }
            finally
            {
                oneRequestAtATime.Release();
            }
        }


    }
}
