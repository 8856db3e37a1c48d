/*
 * Adds a PATCH method to HttpClient as an extension: it wraps the given content in a PATCH request
 * to the given URI and returns the response that SendAsync produces.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Scriptorium
{
    internal static class HttpClientExtensions
    {
        public static async Task<HttpResponseMessage> PatchAsync(this HttpClient client, Uri requestUri, HttpContent content)
        {
            // A cancelled or timed-out send returns a RequestTimeout response instead of throwing.
            HttpResponseMessage response = new HttpResponseMessage();
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(new HttpMethod("PATCH"), requestUri)
                {
                    Content = content
                };
                response = await client.SendAsync(request);
            }
            catch (TaskCanceledException)
            {
                // SendAsync threw before assigning a response, so the status is set on the
                // placeholder response created above.
                response.StatusCode = System.Net.HttpStatusCode.RequestTimeout;
            }
            return response;
        }
    }
}
