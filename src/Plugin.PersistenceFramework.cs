/*
 * Holds an HTTP call's outcome with an optional typed result, lazily reading the response's reason
 * phrase as a JSON string map, and adds a PATCH helper for HttpClient.
 */
using System.Net.Http;
using System.Net;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using System;

namespace PersistenceFramework
{
    public class RestResponse<T> where T : class
    {
        public T Result;

        Dictionary<string, string> _reasonDictionary;
        public Dictionary<string, string> ReasonDictionary
        {
            get
            {
                // Parses only while no map is held; a phrase that is not valid JSON leaves it
                // null, so each later read tries again.
                if (_reasonDictionary == null && !string.IsNullOrEmpty(HttpResponseMessage.ReasonPhrase))
                {
                    try { _reasonDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(HttpResponseMessage.ReasonPhrase); } catch { }
                }
                return _reasonDictionary;
            }
            set => _reasonDictionary = value;
        }
        /// <summary>
        /// Starts at 501 Not Implemented, so an unassigned response reads as a failure status.
        /// </summary>
        public HttpResponseMessage HttpResponseMessage = new HttpResponseMessage { StatusCode = HttpStatusCode.NotImplemented };
        public DateTime? ServerRunDate;
    }


    public static class HttpMethodExtension
    {
        public static async Task<HttpResponseMessage> PatchAsync(this HttpClient client, string requestUrl, HttpContent httpContent)
        {
            // Builds the PATCH method from its name and sends the request through SendAsync.
            var requestMessage = new HttpRequestMessage(new HttpMethod("PATCH"), requestUrl) { Content = httpContent };
            return await client.SendAsync(requestMessage);
        }
    }
}
