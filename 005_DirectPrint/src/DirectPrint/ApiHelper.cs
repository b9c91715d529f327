/*
 * Sends HTTP requests to Business Central and to a print service endpoint, authenticating with
 * either a bearer token from an OAuth2Token or Windows or user/password credentials taken from an
 * environment configuration. Company listing goes through a blocking GET that returns the raw
 * response, and GetCompanies parses it. OData posts all go through one async method, which one
 * wrapper blocks on and another starts without waiting. DetectScheme probes a URI and, on a
 * socket-level failure, retries with http and https swapped.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Dynamic;
using Newtonsoft.Json;
using AlveZa;

namespace DirectPrint
{
    public class ApiHelper
    {
        /// <summary>
        /// Holds one entry of the companies list read by GetCompanies, filled from each item's id
        /// and name.
        /// </summary>
        public sealed class Company
        {
            public string Id;
            public string Name;
        }

        public ApiHelper()
        {
        }

        /// <summary>
        /// Sends a GET with a bearer token and JSON Accept header and blocks until the response
        /// arrives; the response is returned whatever its status code, so callers must check
        /// success themselves.
        /// </summary>
        public static HttpResponseMessage CallBusinessCentralAPI(Uri uri, OAuth2Token token)
        {
            using (var client = new HttpClient())
            {
                // Authentication header
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.GetAccessToken().AccessToken);

                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                return client.GetAsync(uri).Result;
            }
        }

        /// <summary>
        /// Returns the scheme that answered: any HTTP response, including error status codes,
        /// counts as reachable because GetAsync does not throw on status.
        /// </summary>
        public static string DetectScheme(Uri uri)
        {
            using (var client = new HttpClient())
            {
                try
                {
                    client.GetAsync(uri).Wait();
                    return uri.Scheme;
                }
                catch (AggregateException e)
                {
                    // This command fails if the Just Print service is running as https, but http is used in the link
                    // In such a case, we try to switch scheme and make the call again
                    if (e?.InnerException is HttpRequestException)
                    {
                        if (e?.InnerException?.InnerException is System.Net.WebException)
                        {
                            if (e?.InnerException?.InnerException?.InnerException is System.IO.IOException)
                            {
                                // The retry is only attempted for this exact chain of inner
                                // exceptions, HttpRequestException then WebException then
                                // IOException then SocketException; any other failure returns
                                // null.
                                if (e?.InnerException?.InnerException?.InnerException?.InnerException is System.Net.Sockets.SocketException)
                                {
                                    // Switch scheme
                                    var uriBuilder = new UriBuilder(uri);
                                    if (uriBuilder.Scheme == Uri.UriSchemeHttp)
                                    {
                                        uriBuilder.Scheme = Uri.UriSchemeHttps;
                                    }
                                    else if (uriBuilder.Scheme == Uri.UriSchemeHttps)
                                    {
                                        uriBuilder.Scheme = Uri.UriSchemeHttp;
                                    }
                                    uri = uriBuilder.Uri;

                                    // An exception from this second attempt is thrown inside the
                                    // catch block, so it reaches the caller rather than the
                                    // null-returning handler below.
                                    client.GetAsync(uri).Wait();
                                    return uri.Scheme;
                                }
                            }
                        }
                    }

                    return null;
                }
                catch (Exception)
                {
                }
                return null;
            }
        }

        /// <summary>
        /// Starts the POST and returns at once without awaiting the task, so the response and any
        /// failure are never seen here.
        /// </summary>
        public static void CallBusinessCentralODataAndForget(Uri uri, OAuth2Token token, HttpContent content, ServiceConfig.EnvironmentConfiguration cfg)
        {
            CallBusinessCentralODataInternal(uri, token, content, cfg);
        }

        public static HttpResponseMessage CallBusinessCentralOData(Uri uri, OAuth2Token token, HttpContent content, ServiceConfig.EnvironmentConfiguration cfg)
        {
            try
            {
                // Blocking on Result wraps failures in an AggregateException, which the handler
                // below unwraps.
                return CallBusinessCentralODataInternal(uri, token, content, cfg).Result;
            }
            catch (AggregateException e)
            {
                if (e?.InnerException is HttpRequestException)
                {
                    if (e?.InnerException?.InnerException is System.Net.WebException)
                    {
                        if (e?.InnerException?.InnerException?.InnerException is System.IO.IOException)
                        {
                            if (e?.InnerException?.InnerException?.InnerException?.InnerException is System.Net.Sockets.SocketException)
                            {
                                // A socket-level failure is rethrown as a plain Exception with a
                                // readable message, keeping the original as the inner exception;
                                // all other failures are rethrown unchanged.
                                throw new Exception("Could not contact Just Print Service. Is the service running?", e);
                            }
                        }
                    }
                }
                throw;
            }
        }

        public static async System.Threading.Tasks.Task<HttpResponseMessage> CallBusinessCentralODataInternal(Uri uri, OAuth2Token token, HttpContent content, ServiceConfig.EnvironmentConfiguration cfg)
        {
            var t = DateTime.Now;
            DirectPrintUtils.HandlerLog.Instance.Write("CallBusinessCentralODataInternal - Go", 1);
            System.Net.ICredentials cred = null;
            // Windows authentication uses the configured name and password only when both are
            // non-blank, otherwise the current process's default network credentials.
            if (cfg.Authentication == ServiceConfig.AuthType.Windows)
            {
                if (!string.IsNullOrWhiteSpace(cfg.UserName) && !string.IsNullOrWhiteSpace(cfg.Password))
                {
                    cred = new System.Net.NetworkCredential(cfg.UserName, cfg.Password);
                }
                else
                {
                    cred = System.Net.CredentialCache.DefaultNetworkCredentials;
                }
            }
            else if (cfg.Authentication == ServiceConfig.AuthType.UserPassword)
            {
                // User/password authentication builds credentials even if the values are blank.
                cred = new System.Net.NetworkCredential(cfg.UserName, cfg.Password);
            }

            System.Net.Http.HttpClientHandler handler = null;
            if (cred != null)
            {
                handler = new System.Net.Http.HttpClientHandler()
                {
                    Credentials = cred
                };
            }
            // A handler is only created when credentials were chosen; the AAD token mode uses a
            // bare client and the bearer header below instead.
            using (var client = handler == null ? new HttpClient() : new HttpClient(handler))
            {
                if (cfg.Authentication == ServiceConfig.AuthType.AAD_Token)
                {
                    // Authentication header
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.GetAccessToken().AccessToken);
                }

                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var resp = await client.PostAsync(uri, content);

                // Logs the elapsed milliseconds since the start of the call, measured after the
                // response headers arrive.
                DirectPrintUtils.HandlerLog.Instance.Write($"CallBusinessCentralODataInternal - Done {(DateTime.Now-t).TotalMilliseconds}", 1, false);
                return resp;
            }
        }

        public static List<Company> GetCompanies(string environmentName, OAuth2Token token)
        {
            // The environment's API is read from the Business Central API host, as the token's scope names it.
            var result = ApiHelper.CallBusinessCentralAPI(new Uri(new Uri("https://api.businesscentral.dynamics.com/v2.0/"), $"{environmentName}/api/v1.0/companies"), token);
            if (result.IsSuccessStatusCode)
            {
                List<Company> companies = new List<Company>();
                // Deserialize
                dynamic json = JsonConvert.DeserializeObject<ExpandoObject>(result.Content.ReadAsStringAsync().Result);
                // Reads the JSON "value" array; an empty array yields an empty list.
                foreach (var j in json.value)
                {
                    companies.Add(new Company() { Name = j.name, Id = j.id });
                }
                return companies;
            }
            // Any non-success status becomes an exception carrying the status code and reason
            // phrase.
            throw new Exception($"Error fetching companies\nCode: {result.StatusCode}\n{result.ReasonPhrase}");
        }
    }

}
