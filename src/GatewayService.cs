using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using MauiRouteApp.Authentication;
using Newtonsoft.Json;
using MauiRouteApp.Datatier;
using MauiRouteApp.Datatier.Messages;
using MauiRouteApp.Datatier.Maindefs;
using Duende.IdentityModel.Client;
using System.Collections.Generic;

namespace MauiRouteApp
{
    /// <summary>
    /// Sends JSON requests to the gateway with a bearer token and turns every outcome into a typed
    /// Response.
    /// </summary>
    public static  class GatewayService
    {
        public static bool IsConnected => Microsoft.Maui.Networking.Connectivity.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet;
        
        // Gateway Domains - DEV is the default for testing
        private const string GatewayUrl = "https://gateway.dev.example/api";
        
        /// <summary>
        /// Settable so another gateway can be chosen at run time; starts at the development
        /// gateway.
        /// </summary>
        public static string GatewayAddress { get; set; } = GatewayUrl;

        /// <summary>
        /// Never throws: transport and parse errors become a failed response flagged as a network
        /// error.
        /// </summary>
        private static async Task<Response> SendJsonRequest(Request request,
            RequestOptions requestOptions = null)
        {
            requestOptions ??= RequestOptions.DefaultRequestOptions;
            
            try
            {
                // A new client per call so each request gets its own timeout from the options.
                using var httpClient = new HttpClient { Timeout = TimeSpan.FromMilliseconds(requestOptions.Timeout) };

                    var requestString = JsonConvert.SerializeObject(request, Newtonsoft.Json.Formatting.None,
                        new RequestConverter());
                    var accessToken = await Auth.Client.GetValidAccessTokenAsync();

                    var responseMessage = await PostWithBearerAsync(httpClient, GatewayAddress, requestString, accessToken);

                    // Retries at most once, and only when the 401 carries a WWW-Authenticate
                    // challenge; the second response is used whatever its status.
                    if (ShouldRetryWithRefreshedToken(responseMessage))
                    {
                        Console.WriteLine("Gateway returned 401 with WWW-Authenticate; refreshing token and retrying once");
                        await Auth.Client.RefreshTokenAsync();
                        // After a refresh the token is re-read from secure storage, defaulting to
                        // "" when absent.
                        accessToken = await App.CrossStorage.Secure.GetObject<string>("accessToken", () => "");
                        responseMessage = await PostWithBearerAsync(httpClient, GatewayAddress, requestString, accessToken);
                    }

                    // Reading the body here buffers it, so ProcessServerResponse can still read
                    // it.
                    Console.WriteLine("Raw API response: " + await responseMessage.Content.ReadAsStringAsync());

                    return await ProcessServerResponse(request, responseMessage);
                
            }
            catch (Exception e)
            {
                return HandleMakeRequestException(e, request);
            }
        }

        private static async Task<HttpResponseMessage> PostWithBearerAsync(HttpClient httpClient, string url, string requestString, string accessToken)
        {
            // Sets the default header on the shared client, so the retry replaces the earlier
            // token.
            httpClient.SetBearerToken(accessToken);

            var content = new StringContent(requestString);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

            return await httpClient.PostAsync(url, content);
        }

        private static bool ShouldRetryWithRefreshedToken(HttpResponseMessage responseMessage)
        {
            return responseMessage.StatusCode == HttpStatusCode.Unauthorized
                   && responseMessage.Headers.WwwAuthenticate.Count > 0;
        }

        /// <summary>
        /// Processes the server response. Parses success into the request's typed result.
        /// Any other status yields a failed response carrying the raw body as its message.
        /// </summary>
        private static async Task<Response> ProcessServerResponse(Request request, HttpResponseMessage responseMessage)
        {
            using (var stream = await responseMessage.Content.ReadAsStreamAsync())
            using (var reader = new StreamReader(stream))
            {
                var responseContent = await reader.ReadToEndAsync();

                // Only 200 is parsed as success; other 2xx codes are treated as errors with the
                // body as message.
                if (responseMessage.StatusCode == HttpStatusCode.OK)
                {
                    var response = (Response) await Task.Factory.StartNew(() =>
                    {
                        return JsonConvert.DeserializeObject(responseContent, request.ResponseType);
                    });
                    response.Request = request;
                    return response;
                }

                // request.ResponseType must have a parameterless constructor and derive from
                // Response.
                var errorResponse = (Response) Activator.CreateInstance(request.ResponseType);
                errorResponse.Request = request;
                errorResponse.ok = false;
                errorResponse.message = responseContent;
                return errorResponse;
            }
        }

        private static Response HandleMakeRequestException(Exception e, Request request)
        {
            var response = (Response) Activator.CreateInstance(request.ResponseType);
            response.Request = request;
            response.ok = false;
            response.message = e.Message;
            response.IsNetworkError = true;
            return response;
        }

        /// <summary>
        /// Gets the driver identity from the stored tokens.
        /// Decodes the access and identity tokens to extract driver identification claims.
        /// </summary>
        public static async Task<MauiRouteApp.Datatier.Maindefs.Driver> GetDriverIdentity()
        {
            try
            {
                var accessToken = await Auth.Client.GetValidAccessTokenAsync();
                var identityToken = await App.CrossStorage.Secure.GetObject<string>("identityToken", () => "");

                return JwtDecoder.DriverFromLoginResult(accessToken, identityToken);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception in GetDriverIdentity: " + e.Message);
                Console.WriteLine("Stack Trace: " + e.StackTrace);
                // The original exception's stack is logged, not kept on the rethrown exception.
                throw new InvalidOperationException("GetDriverIdentity failed: " + e.Message);
            }
        }

        /// <summary>
        /// Gets the route for a specific driver from the gateway.
        /// This method retrieves the route assigned to the given driver.
        /// </summary>
        /// <param name="driverId">The driver ID to get the route for</param>
        /// <param name="mobileVersion">Mobile app version for compatibility (default: "1")</param>
        /// <returns>GetRouteForDriverResponse containing the route data</returns>
        public static async Task<GetRouteForDriverResponse> GetRouteForDriver(string driverId, string mobileVersion = "1")
        {
            var request = new GetRouteForDriverRequest()
            {
                driver_id = driverId,
                mobileVersion = mobileVersion
            };
            return (GetRouteForDriverResponse)await SendJsonRequest(request);
        }
    }
}
