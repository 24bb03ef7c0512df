/*
 * Sends HTTP requests for the persistence layer and wraps each outcome in a RestResponse whose
 * HttpResponseMessage carries a status and reason even when nothing was sent. Each public request
 * method resolves relative URLs with BuildUrl and checks that the host and first path segment are
 * reachable. It then sends through the cached client from GetHttpClient, or through a new client
 * from GetHttpAuthClient for authorization calls. Failures become made-up statuses: 503 for an
 * unreachable host, 408 for a timeout, 400 for other send exceptions and 409 for a body that will
 * not deserialize. On success, GetHeaders parses the X- headers into ResponseHeaders, from which
 * the server processing date is read. The client, last base URL, last custom headers and
 * ResponseHeaders are instance state reused between calls, while the settings and reachability
 * service live in static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using System.Net;
using Xamarin.Forms.RootCheck;
using Prism.Ioc;
using Newtonsoft.Json.Serialization;

namespace PersistenceFramework
{
    /// <summary>
    /// Every public method returns failures as a RestResponse with a filled-in HttpResponseMessage
    /// instead of throwing, except the IDto cast failure in MakeRequestAsync and the jailbreak
    /// exception in the constructor.
    /// </summary>
    public class RestServices : IRestServices
    {
        #region Instance Members

        // Settings used across Persistence Framework
        static IPersistenceSettings _persistenceSettings;
        private readonly IDataServices _dataServices;
        /// <summary>
        /// Static, like the settings field above, so all instances share the settings and
        /// reachability service last passed to any constructor.
        /// </summary>
        static IReachability _reachability;

        /// <summary>
        /// Holds the same dictionary reference passed by the last caller. GetHttpClient compares
        /// against it to decide whether the cached client's default headers are still right.
        /// </summary>
        private Dictionary<string, string> LastCustomHeaders;

        // These members may vary, and are public
        public RestServices(IPersistenceSettings settings,
            IReachability reachability,
            IDataServices dataServices)
        {
            // Assigned before the jailbreak check below, because that check reads
            // CheckForJailbreak and DebugMode from these settings.
            _persistenceSettings = settings;
            _reachability = reachability;
            _dataServices = dataServices;

            // Make sure device is not rooted/jailbroken
            if (_persistenceSettings.CheckForJailbreak &&
               !_persistenceSettings.DebugMode)
            {
                // The root check runs only when CheckForJailbreak is on and DebugMode is off, so
                // debug builds on rooted test devices still start.
                if (RootCheck.Current.IsDeviceRooted())
                {
                    // LogJailBrokenDevice deletes the database and then throws. GetResult rethrows
                    // that exception synchronously, so the constructor fails and no RestServices
                    // instance is produced.
                    LogJailBrokenDevice().GetAwaiter().GetResult();
                }
            }
        }

        // These members may vary, and are private
        HttpClient _httpClient = null;
        /// <summary>
        /// Built fresh by GetHttpAuthClient for each authorization request and set back to null
        /// after the send.
        /// </summary>
        HttpClient _httpAuthClient = null;
        /// <summary>
        /// An empty or null value makes the next GetHttpClient call rebuild the client. A non-empty
        /// value is the base URL the cached client was built for.
        /// </summary>
        private string LastBaseApiUrl = "";

        /// <summary>
        /// Shared by request serialization and response deserialization. Null properties are left
        /// out of request bodies, JSON members with no matching property are skipped, and reference
        /// loops are dropped instead of throwing.
        /// </summary>
        JsonSerializerSettings jsonSettings = new JsonSerializerSettings()
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        #endregion Instance Members

        #region REST Methods

        // overload for T only
        public async Task<RestResponse<T>> MakeRequestAsync<T>(string requestUrl, 
            HttpMethodExtended method, 
            Object body = null,
            Dictionary<string, string> customHeaders = null)
            where T : class, new()
        {
            // The type name is kept only for the reason text built when deserialization fails or T
            // is not an IDto.
            var debugTypeName = typeof(T).Name;

            // Clear ResponseHeaders in case call does not have any
            ResponseHeaders = null;

            // A relative path such as "items" becomes the base API URL plus "/items". Absolute
            // URLs starting with "http" pass through unchanged.
            requestUrl = BuildUrl(requestUrl);

            try
            {
                // An unreachable host gives a 503 response without creating a client. Any
                // exception from the reachability check is also turned into a 503, so it never
                // escapes to the caller.
                if (!CheckReachability(requestUrl))
                {
                    // Catch exception in the subclass for reachability, and return the proper http response.
                    return ReachabilityFailed<T>("Can't reach host");
                }
            }
            catch (Exception ex)
            {
                ExceptionService.SilentHandle(GetType()?.ToString() + "->" + LogHelpers.GetMethodName("MakeRequestAsync"), "at7", null, ex);
                return ReachabilityFailed<T>("Exception thrown.");
            }

            var restResponse = new RestResponse<T>();

            HttpResponseMessage httpResponse;
            HttpRequestMessage request;

            try
            {
                // The method and custom headers decide whether the cached client is reused or
                // rebuilt. The request URL matters when it points outside the base API URL.
                HttpClient httpClient = GetHttpClient(method, customHeaders, requestUrl);

                if (method == HttpMethodExtended.Get)
                {
                    // For GET, the body is used only if it is a Dictionary<string, string>, which
                    // becomes the query string. Any other body type is ignored and sent nothing.
                    if (body != null)
                    {
                        // Build query string from dictionary parameter
                        var paramDictionary = body as Dictionary<string, string>;
                        if (paramDictionary != null)
                        {
                            var queryString = new StringBuilder();
                            // If the URL already has a '?', the first pair is joined with '&'
                            // instead of starting a new query string.
                            var firstPair = true;

                            // Add params to URL
                            if (requestUrl.IndexOf('?') != -1)
                            {
                                firstPair = false;
                            }

                            foreach (var pair in paramDictionary)
                            {
                                if (!firstPair)
                                {
                                    queryString.Append("&");
                                }
                                else
                                {
                                    queryString.Append("?");
                                    firstPair = false;
                                }
                                // Keys and values are escaped, so spaces, '&' and '=' reach the
                                // server as data.
                                queryString.Append(Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value ?? ""));
                            }

                            // For example, "base/items?x=1" with {"a": "b c"} becomes
                            // "base/items?x=1&a=b%20c". The same URL with no '?' and {"a": "1",
                            // "b": "2"} becomes "base/items?a=1&b=2".
                            requestUrl += queryString;
                        }
                    }

                    if (_persistenceSettings.DebugMode)
                        Console.WriteLine(string.Format("{2}|RESTSERVICES: HttpRequest {0} {1}", method.ToString(), requestUrl, DateTime.Now.ToString("hh:mm:ss.fff")));

                    // Only GET goes through SendAsync with an explicit request message. The other
                    // methods use the client's shortcut methods below.
                    request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
                    httpResponse = await httpClient.SendAsync(request);

                    if (_persistenceSettings.DebugMode)
                        Console.WriteLine(string.Format("{2}|REST RESPONSE: HttpRequest {0} {1} Status: {3}", method.ToString(), requestUrl, DateTime.Now.ToString("hh:mm:ss.fff"), httpResponse.StatusCode));

                    if (_persistenceSettings.DebugMode)
                        Console.WriteLine(DateTime.Now.ToString("hh: mm:ss.fff") + "|RESTSERVICES: HttpClient.DefaultRequestHeaders " + JsonConvert.SerializeObject(httpClient.DefaultRequestHeaders, jsonSettings));

                } 
                else
                {
                    // DELETE sends no body, so any body argument is ignored.
                    if (method == HttpMethodExtended.Delete)
                    {
                        httpResponse = await httpClient.DeleteAsync(requestUrl);
                    } 
                    else
                    {
                        // Everything else (assume method in body)
                        var stringContent = JsonConvert.SerializeObject(body, jsonSettings);
                        // Non-GET, non-DELETE bodies are always sent as UTF-8 JSON. A null body
                        // serializes to the JSON literal null.
                        var content = new StringContent(stringContent, Encoding.UTF8, "application/json");

                        if (_persistenceSettings.DebugMode)
                            Console.WriteLine(string.Format("{0}|RESTSERVICES: HttpRequest {1} {2} {3} {4}\n{5}", 
                                DateTime.Now.ToString("hh: mm:ss.fff"), 
                                method, 
                                requestUrl,
                                body, 
                                stringContent,
                                httpClient.DefaultRequestHeaders.ToString()));

                        // POST, PUT and PATCH share the content built above. Any other method
                        // value reaches the default case, whose exception is caught below and
                        // reported as a 400 response.
                        switch (method)
                        {
                            case HttpMethodExtended.Post:
                                httpResponse = await httpClient.PostAsync(requestUrl, content);
                                break;
                            case HttpMethodExtended.Put:
                                httpResponse = await httpClient.PutAsync(requestUrl, content);
                                break;
                            case HttpMethodExtended.Patch:
                                httpResponse = await httpClient.PatchAsync(requestUrl, content);
                                break;
                            default:
                                // Thrown inside the try, so it ends up as a BadRequest
                                // RestResponse carrying this message and is not passed to the
                                // caller.
                                throw new Exception("Invalid httpMethod");
                        }

                        if (_persistenceSettings.DebugMode)
                            Console.WriteLine(string.Format("{3}|REST RESPONSE: HttpRequest {0} status:{1} {2}",
                                method.ToString(), requestUrl, httpResponse.StatusCode, DateTime.Now.ToString("hh:mm:ss.fff")));

                    }
                }

            }
            catch (Exception ex)
            {
                var isTimeout = false;

                // A timed-out HttpClient call surfaces as a TaskCanceledException, so its type
                // tells a timeout from other failures.
                if (ex is TaskCanceledException)
                {
                    isTimeout = true;
                }

                // The full exception text, with newlines replaced by ". ", becomes the reason
                // phrase. This keeps the phrase on one line for logs and headers.
                var innerException = $"Request failed: {ex.ToString().Replace("\n", ". ")}";
                if (_persistenceSettings.DebugMode)
                    Console.WriteLine(innerException + ex.Message + ex.StackTrace);

                // Something happened with the client, such as Reachability or the server disappear when the call is made 
                restResponse.HttpResponseMessage = new HttpResponseMessage();

                // Timeouts and other send failures get different made-up statuses. Callers can
                // then tell a slow server (408) from a failed send (400).
                if (isTimeout)
                {
                    restResponse.HttpResponseMessage.StatusCode = System.Net.HttpStatusCode.RequestTimeout;
                    restResponse.HttpResponseMessage.ReasonPhrase = $"Request failed: Timeout";

                    if (_persistenceSettings.LogLevel > 0 && !_persistenceSettings.DebugMode)
                        LogServices.LogHttpResponse(restResponse, new Dictionary<string, string>() { { "Class", "RestServics" }, { "Method", "MakeRequestAsync1" } });
                }
                else
                {
                    // The new HttpResponseMessage starts with its default status, which is
                    // recorded as OrigStatusCode in the log entry before being replaced.
                    var origStatus = restResponse.HttpResponseMessage.StatusCode;
                    restResponse.HttpResponseMessage.StatusCode = System.Net.HttpStatusCode.BadRequest;
                    restResponse.HttpResponseMessage.ReasonPhrase = $"{innerException}";

                    if (_persistenceSettings.LogLevel > 0 && !_persistenceSettings.DebugMode)
                        LogServices.LogHttpResponse(restResponse, new Dictionary<string, string>() { { "Class", "RestServics" }, { "Method", "MakeRequestAsync2" }, { "OrigStatusCode", origStatus.ToString() } });
                }

                return restResponse;
            }

            if (_persistenceSettings.DebugMode)
                Console.WriteLine($"RESTSERVICES: response {httpResponse.ToString()}\nReason: {restResponse.HttpResponseMessage.ReasonPhrase}");

            // From here the real server response is attached, so callers see its status, headers
            // and content even when deserialization later fails.
            restResponse.HttpResponseMessage = httpResponse;

            // Non-success responses return before any body parsing or header capture, so Result
            // stays null and ResponseHeaders stays null.
            if (!httpResponse.IsSuccessStatusCode)
            {
                // When the server sent an empty reason phrase, the response body text replaces it,
                // with newlines changed to ". ". Server error messages then reach the caller.
                if (restResponse.HttpResponseMessage.ReasonPhrase == "")
                    restResponse.HttpResponseMessage.ReasonPhrase = (await httpResponse.Content.ReadAsStringAsync()).Replace("\n", ". ");

                if (_persistenceSettings.DebugMode)
                    Console.WriteLine($"HttpResponse.Failed Reason: {restResponse.HttpResponseMessage.ReasonPhrase}");

                // Non-success responses are logged only at LogLevel 2 or higher, while send
                // failures and deserialization failures log at level 1.
                if (_persistenceSettings.LogLevel > 1 && !_persistenceSettings.DebugMode)
                    LogServices.LogHttpResponse(restResponse, new Dictionary<string, string>() { { "Class", "RestServics" }, { "Method", "MakeRequestAsync3" } });
                return restResponse;
            }

            // The body is read as a string once and reused by every branch of the switch below.
            var responseContent = await httpResponse.Content.ReadAsStringAsync();

            // Starting from a new T means POST or PUT with an empty body, DELETE and PATCH all
            // still return a non-null Result. PATCH has no case in the switch, so its Result is
            // always this fresh instance.
            T result = new T();

            switch (method)
            {
                case HttpMethodExtended.Post:
                case HttpMethodExtended.Put:
                    {
                        if (!string.IsNullOrEmpty(responseContent))
                        {
                            // Content with no quote, brace or bracket is taken as a bare id. For
                            // example, a body of 42 sets Id to "42", while {"id":42} is parsed as
                            // JSON.
                            if (responseContent.IndexOfAny(new[] { '"', '{', '[' }) == -1)
                            {
                                // Not in JSON format, must just be plain string
                                try
                                {
                                    ((IDto)result).Id = responseContent;
                                }
                                catch
                                {
                                    // This exception is thrown outside any enclosing try, so it
                                    // leaves MakeRequestAsync and reaches the caller instead of
                                    // becoming a RestResponse.
                                    throw new Exception(string.Format($"Type T is not an IDto: '{debugTypeName}'"));
                                }
                            }
                            else
                            {
                                // JSON format
                                try
                                {
                                    result = JsonConvert.DeserializeObject<T>(responseContent, jsonSettings);
                                }
                                catch (Exception ex)
                                {
                                    var reasonPhrase = $"Failed to deserialize [{debugTypeName}]: Exception: {ex} Content: {responseContent}";
                                    if (_persistenceSettings.DebugMode)
                                        Console.WriteLine(reasonPhrase);

                                    if (_persistenceSettings.LogLevel > 0 && !_persistenceSettings.DebugMode)
                                        LogServices.LogHttpResponse(restResponse, new Dictionary<string, string>() { { "Class", "RestServics" }, { "Method", "MakeRequestAsync4" } });

                                    // A success status from the server is replaced with 409
                                    // Conflict when the body cannot be read as T. The reason
                                    // phrase then holds the exception and the raw content.
                                    restResponse.HttpResponseMessage.StatusCode = System.Net.HttpStatusCode.Conflict;
                                    restResponse.HttpResponseMessage.ReasonPhrase = $"{reasonPhrase.Replace("\n", ". ")}";
                                    return restResponse;
                                }
                            }
                        }

                        break;
                    }
                case HttpMethodExtended.Get:
                    // HttpGet, assume json
                    if (responseContent == "")
                    {
                        // An empty GET body returns early with the server's success status kept
                        // and Result left null. Only the reason phrase signals the empty content.
                        restResponse.HttpResponseMessage.ReasonPhrase = "Empty content returned from the server";
                        return restResponse;
                    }

                    try
                    {
                        result = JsonConvert.DeserializeObject<T>(responseContent, jsonSettings);
                    }
                    catch (Exception ex)
                    {
                        var reasonPhrase = $"Failed to deserialize [{debugTypeName}]: Exception: {ex} Content: {responseContent}";
                        if (_persistenceSettings.DebugMode)
                            Console.WriteLine(reasonPhrase);

                        if (_persistenceSettings.LogLevel > 0 && !_persistenceSettings.DebugMode)
                            LogServices.LogHttpResponse(restResponse, new Dictionary<string, string>() { { "Class", "RestServics" }, { "Method", "MakeRequestAsync5" } });

                        restResponse.HttpResponseMessage.StatusCode = System.Net.HttpStatusCode.Conflict;
                        restResponse.HttpResponseMessage.ReasonPhrase = $"{reasonPhrase.Replace("\n", ". ")}";
                        return restResponse;
                    }

                    break;
                // The DELETE response body is not read into Result, which stays the fresh T.
                case HttpMethodExtended.Delete:
                    // No content

                    break;
            }

            // Result is set before header parsing, so it is in place even if header capture finds
            // nothing.
            restResponse.Result = result;

            if (_persistenceSettings.DebugMode)
                Console.WriteLine(string.Format($"Request URL: {requestUrl} method: {method}"));

            // ResponseHeaders is filled only on this success path, which is why each request
            // method nulls it first.
            GetHeaders(httpResponse);

            if (ResponseHeaders != null && ResponseHeaders.ContainsKey(_persistenceSettings.ProcessedDateHeaderKey))
            {
                // GetHeaders stores this value as a UTC DateTime, so the cast is safe whenever the
                // key is present. A processed-date header that failed to parse is never stored, so
                // it leads to the null branch.
                restResponse.ServerRunDate = ((DateTime)ResponseHeaders[_persistenceSettings.ProcessedDateHeaderKey]);
            } 
            else
            {
                restResponse.ServerRunDate = null;

                if (_persistenceSettings.DebugMode)
                    Console.WriteLine(
                        $"WARNING: No ServerRunDate returned. Expecting '{_persistenceSettings.ProcessedDateHeaderKey}'");
            }

            return restResponse;
        }

        // overload for T and body of one format
        public async Task<RestResponse<T>> MakeAuthRequestAsync<T>(string requestUrl, 
                            string credentials,
                            AuthType authType = AuthType.none)
            where T : class, new()
        {
            // Always sends a POST to the resolved URL. In Basic and BasicSession modes the
            // credentials go into the Authorization header; in oAuth mode they go into a
            // form-encoded body. The response is deserialized as JSON into T. It uses its own
            // freshly built client, and it discards the cached client so the next regular request
            // builds a new one.
            var debugTypeName = typeof(T).Name;

            // Clear ResponseHeaders in case call does not have any
            ResponseHeaders = null;

            requestUrl = BuildUrl(requestUrl);

            try
            {
                if (!CheckReachability(requestUrl))
                {
                    // Catch exception in the subclass for reachability, and return the proper http response.
                    return ReachabilityFailed<T>("Can't reach host");
                }
            }
            catch (Exception ex)
            {
                if (_persistenceSettings.DebugMode)
                    Console.WriteLine($"Reachability exception: {ex.ToString()}");

                ExceptionService.SilentHandle(GetType()?.ToString() + "->" + LogHelpers.GetMethodName("MakeAuthRequestAsync"), "at7", null, ex);

                return ReachabilityFailed<T>("Exception thrown.");
            }

            var restResponse = new RestResponse<T>();

            HttpResponseMessage httpResponse;

            try
            {
                // RequestUri is built with new Uri inside the try, so a malformed URL becomes a
                // 400 response instead of an exception.
                var request = new HttpRequestMessage()
                {
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(requestUrl)
                };

                // Set the Authorization header
                if (authType == AuthType.Basic ||
                    authType == AuthType.BasicSession)
                {
                    // The credentials string is Base64-encoded as is and set as the whole
                    // Authorization value, with no scheme word in front of it.
                    var authHeaderValue = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.ToString()));
                    request.Headers.TryAddWithoutValidation(HttpRequestHeader.Authorization.ToString(), authHeaderValue);
                }
                else if (authType == AuthType.oAuth)
                {
                    // Add query string directly to URL
                    request.Content = new StringContent(credentials.ToString(), Encoding.UTF8,
                        "application/x-www-form-urlencoded");
                }
                else
                {
                    // Any auth type other than Basic, BasicSession or oAuth, including the default
                    // none, ends here. The catch below turns it into a 400 response.
                    throw new Exception("Invalid Auth type");
                }

                // Both clients are cleared before and after the send, so the next regular request
                // builds a new client with fresh headers instead of reusing one built before
                // login.
                _httpClient = null;
                _httpAuthClient = null;

                // GetHttpAuthClient sets default headers including a Bearer Authorization from the
                // current OAuthToken, then adds the login headers from PersistenceRegistration.
                httpResponse = await GetHttpAuthClient().SendAsync(request);

                _httpClient = null;
                _httpAuthClient = null;

            }
            catch (Exception ex)
            {
                var isTimeout = false;

                if (ex is TaskCanceledException)
                {
                    isTimeout = true;
                }

                var innerException = $"Request failed: {ex.ToString().Replace("\n", ". ")}";
                if (_persistenceSettings.DebugMode)
                    Console.WriteLine(innerException + ex.Message + ex.StackTrace);

                // Something happened with the client, such as Reachability or the server disappear when the call is made 
                restResponse.HttpResponseMessage = new HttpResponseMessage();

                if (isTimeout)
                {
                    restResponse.HttpResponseMessage.StatusCode = System.Net.HttpStatusCode.RequestTimeout;
                    restResponse.HttpResponseMessage.ReasonPhrase = $"Request failed: Timeout";

                    if (_persistenceSettings.LogLevel > 0 && !_persistenceSettings.DebugMode)
                        LogServices.LogHttpResponse(restResponse, new Dictionary<string, string>() { { "Class", "RestServics" }, { "Method", "MakeAuthRequestAsync1" } });
                }
                else
                {
                    var origStatus = restResponse.HttpResponseMessage.StatusCode;
                    restResponse.HttpResponseMessage.StatusCode = System.Net.HttpStatusCode.BadRequest;
                    restResponse.HttpResponseMessage.ReasonPhrase = $"{innerException}";

                    if (_persistenceSettings.LogLevel > 0 && !_persistenceSettings.DebugMode)
                        LogServices.LogHttpResponse(restResponse, new Dictionary<string, string>() { { "Class", "RestServics" }, { "Method", "MakeAuthRequestAsync2" }, { "OrigStatusCode", origStatus.ToString() } });
                }

                return restResponse;
            }

            if (_persistenceSettings.DebugMode)
                Console.WriteLine($"RESTSERVICES: response {httpResponse.ToString()}");

            restResponse.HttpResponseMessage = httpResponse;

            if (!httpResponse.IsSuccessStatusCode)
            {
                // Not authorized
                if (restResponse.HttpResponseMessage.ReasonPhrase == "")
                    restResponse.HttpResponseMessage.ReasonPhrase = (await httpResponse.Content.ReadAsStringAsync()).Replace("\n", ". "); ;

                if (_persistenceSettings.DebugMode)
                    Console.WriteLine($"HttpResponse.Failed Reason: {restResponse.HttpResponseMessage.ReasonPhrase}");

                if (_persistenceSettings.LogLevel > 1 && !_persistenceSettings.DebugMode)
                    LogServices.LogHttpResponse(restResponse, new Dictionary<string, string>() { { "Class", "RestServics" }, { "Method", "MakeAuthRequestAsync3" } } );

                return restResponse;
            }

            var content = await httpResponse.Content.ReadAsStringAsync();

            T result = new T();

                    // HttpPost, assume json
                    try
                    {
                        // Unlike MakeRequestAsync, the body is always parsed as JSON. There is no
                        // plain-id fallback and no empty-content check.
                        result = JsonConvert.DeserializeObject<T>(content, jsonSettings);
                    }
                    catch (Exception ex)
                    {
                        var reasonPhrase = $"Failed to deserialize [{debugTypeName}]: Exception: {ex} Content: {content}";
                        if (_persistenceSettings.DebugMode)
                            Console.WriteLine(reasonPhrase);

                        // The server's real status is captured before it is overwritten with 409,
                        // so the log entry records both.
                        var origStatus = restResponse.HttpResponseMessage.StatusCode;
                        restResponse.HttpResponseMessage.StatusCode = System.Net.HttpStatusCode.Conflict;
                        restResponse.HttpResponseMessage.ReasonPhrase = $"{reasonPhrase.Replace("\n", ". ")}";

                        if (_persistenceSettings.LogLevel > 0 && !_persistenceSettings.DebugMode)
                            LogServices.LogHttpResponse(restResponse, new Dictionary<string, string>() { { "Class", "RestServics" }, { "Method", "MakeAuthRequestAsync4" }, { "OrigStatusCode", origStatus.ToString() } });

                        return restResponse;
                    }

            restResponse.Result = result;

            if (_persistenceSettings.DebugMode)
                Console.WriteLine($"Request URL: {requestUrl} method: POST (MakeAuthRequestAsync)");

            // For validate and reset password, the processed date should not be used. So disable it here
            restResponse.ServerRunDate = null;

            // ResponseHeaders is not filled here, because GetHeaders is not called on this path.
            return restResponse;
        }
                     
        // overload for bytes only - used for GetImageBytes
        public async Task<RestResponse<byte[]>> MakeByteRequestAsync(string requestUrl)
        {
            // Stays empty; it appears only in the debug ServerRun line below.
            var debugTypeName = "";

            // Clear ResponseHeaders in case call does not have any
            ResponseHeaders = null;

            requestUrl = BuildUrl(requestUrl);

            try
            {
                if (!CheckReachability(requestUrl))
                {
                    // Catch exception in the subclass for reachability, and return the proper http response.
                    return ReachabilityFailed<byte[]>("Can't reach host");
                }
            }
            catch (Exception ex)
            {
                if (_persistenceSettings.DebugMode)
                    Console.WriteLine($"Reachability exception: {ex.ToString()}");

                ExceptionService.SilentHandle(GetType()?.ToString() + "->" + LogHelpers.GetMethodName("MakeByteRequestAsync"), "at7", null, ex);
                return ReachabilityFailed<byte[]>("Exception thrown.");
            }

            var restResponse = new RestResponse<byte[]>();

            HttpResponseMessage httpResponse;
            HttpRequestMessage request;

            try
            {
                // Passing null custom headers means that, if the last request used custom headers,
                // the cached client is rebuilt without them.
                HttpClient httpClient = GetHttpClient(HttpMethodExtended.Get, null, requestUrl);

                request = new HttpRequestMessage()
                {
                    Method = HttpMethod.Get, // There is no other option
                    RequestUri = new Uri(requestUrl)
                };

                // Always a GET. Any query string must already be part of requestUrl.
                httpResponse = await httpClient.SendAsync(request);

            }
            catch (Exception ex)
            {
                var isTimeout = false;

                if (ex is TaskCanceledException)
                {
                    isTimeout = true;
                }

                var innerException = $"Request failed: {ex.ToString().Replace("\n", ". ")}";

                if (_persistenceSettings.DebugMode)
                    Console.WriteLine(innerException + ex.Message + ex.StackTrace);

                // Something happened with the client, such as Reachability or the server disappear when the call is made 
                restResponse.HttpResponseMessage = new HttpResponseMessage();

                if (isTimeout)
                {
                    restResponse.HttpResponseMessage.StatusCode = System.Net.HttpStatusCode.RequestTimeout;
                    restResponse.HttpResponseMessage.ReasonPhrase = $"Request failed: Timeout";

                    if (_persistenceSettings.LogLevel > 0 && !_persistenceSettings.DebugMode)
                        LogServices.LogHttpResponse(restResponse, new Dictionary<string, string>() { { "Class", "RestServics" }, { "Method", "MakeByteRequestAsync1" } });
                }
                else
                {
                    var origStatus = restResponse.HttpResponseMessage.StatusCode;

                    restResponse.HttpResponseMessage.StatusCode = System.Net.HttpStatusCode.BadRequest;
                    restResponse.HttpResponseMessage.ReasonPhrase = $"{innerException}";

                    if (_persistenceSettings.LogLevel > 0 && !_persistenceSettings.DebugMode)
                        LogServices.LogHttpResponse(restResponse, new Dictionary<string, string>() { { "Class", "RestServics" }, { "Method", "MakeByteRequestAsync2" }, { "OrigStatusCode", origStatus.ToString() } });
                }

                return restResponse;
            }

            if (_persistenceSettings.DebugMode)
                Console.WriteLine($"RESTSERVICES: response {httpResponse.ToString()}");

            restResponse.HttpResponseMessage = httpResponse;

            if (!httpResponse.IsSuccessStatusCode)
            {
                if (restResponse.HttpResponseMessage.ReasonPhrase == "")
                    restResponse.HttpResponseMessage.ReasonPhrase = (await httpResponse.Content.ReadAsStringAsync()).Replace("\n", ". "); ;

                if (_persistenceSettings.DebugMode)
                    Console.WriteLine($"HttpResponse.Failed Reason: {restResponse.HttpResponseMessage.ReasonPhrase}");

                if (_persistenceSettings.LogLevel > 1 && !_persistenceSettings.DebugMode)
                    LogServices.LogHttpResponse(restResponse, new Dictionary<string, string>() { { "Class", "RestServics" }, { "Method", "MakeByteRequestAsync3" } });

                return restResponse;
            }

            // The body is returned as raw bytes with no parsing, so any content type is accepted.
            restResponse.Result = await httpResponse.Content.ReadAsByteArrayAsync();

            if (_persistenceSettings.DebugMode)
                Console.WriteLine("URL {0}", requestUrl);

            // Headers are captured for later use, but this method does not copy the processed date
            // into ServerRunDate.
            GetHeaders(httpResponse);

            // Time of requested resource at server
            var serverRunDate = !restResponse.ServerRunDate.HasValue ? DateTime.MinValue : restResponse.ServerRunDate.Value;

            if (_persistenceSettings.DebugMode)
                Console.WriteLine($"ServerRun date: {serverRunDate} of {debugTypeName}");

            return restResponse;
        }

        // Stores headers from the last response call - for internal use. Not persisted.
        Dictionary<string, object> ResponseHeaders { get; set; }

        /// <summary>
        /// Keeps only headers whose name starts with "X-", compared case-sensitively. The
        /// API-version header is stored as a Version, the processed-date header as a UTC DateTime,
        /// and other X- headers as their first value string. The log-level header is not stored;
        /// instead it changes the shared settings' LogLevel and so the log thresholds of later
        /// calls. Only response.Headers is read, so content headers are not seen here.
        /// </summary>
        void GetHeaders(HttpResponseMessage response)
        {
            if (response == null)
            {
                ResponseHeaders = null;
                return;
            }

            ResponseHeaders = new Dictionary<string,object>();

            foreach (var header in response.Headers)
            {
                // Header names shorter than two characters cannot start with "X-".
                if (header.Key.Substring(0,2) == "X-")
                {
                    var key = header.Key;
                    var values = new List<string>(header.Value);

                    bool success = false;

                    // A version value that Version.TryParse rejects, such as "latest", is left out
                    // entirely instead of being stored as a string.
                    if (key == _persistenceSettings.APIVersionHeaderKey)
                    {
                        key = _persistenceSettings.APIVersionHeaderKey;
                        Version parsedVersion = null;
                        if (values.Count > 0)
                        {
                            success = Version.TryParse(values[0], out parsedVersion);
                        }
                        if (success)
                            try
                            {
                                ResponseHeaders.Add(key, parsedVersion);
                            }
                            catch
                            {
                            }
                    }
                    else
                    {
                        if (key == _persistenceSettings.ProcessedDateHeaderKey)
                        {
                            // For example, a value of "2020-01-01T10:00:00+02:00" parses and is
                            // stored as 08:00 UTC. An unparsable date is dropped, and
                            // MakeRequestAsync then sets ServerRunDate to null.
                            DateTime processedDate = DateTime.MinValue;
                            if (values.Count > 0)
                            {
                                success = DateTime.TryParse(values[0], out processedDate);
                            }
                            if (success)
                            {
                                try
                                {
                                    ResponseHeaders.Add(key, processedDate.ToUniversalTime());
                                }
                                catch
                                {
                                }
                            }
                          }
                          else
                          {
                            if (key == _persistenceSettings.LogLevelHeaderKey)
                            {
                                int logLevel;
                                if (Int32.TryParse(values[0], out logLevel))
                                {
                                        // Changing LogLevel on the shared settings object affects
                                        // every RestServices instance, since all read the same
                                        // static settings.
                                        _persistenceSettings.LogLevel = logLevel;
                                }
                            }
                            else
                            {

                                // Headers with several values keep only the first.
                                if (values.Count > 0)
                                {
                                        ResponseHeaders.Add(key, values[0]);
                                }                      
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reuses one HttpClient while the base URL and custom headers match the last call. It
        /// rebuilds the client when either changes or when the request goes to a different base.
        /// The session header is refreshed on every call, whether or not the client was rebuilt.
        /// </summary>
        HttpClient GetHttpClient(HttpMethodExtended method, Dictionary<string, string> customHeaders = null, string requestUrl = null)
        {
            // Make sure client is only build for same baseUrl and customHeaders
            var reconnect = false;
            // The first call, or the first call after an off-base request set this to null, always
            // rebuilds and records the current base URL.
            if (string.IsNullOrEmpty(LastBaseApiUrl))
            {
                reconnect = true;
                LastBaseApiUrl = _persistenceSettings.BaseApiUrl;
            }
            else if (LastBaseApiUrl != _persistenceSettings.BaseApiUrl)
            {
                // A base URL changed in settings since the last call forces a new client.
                reconnect = true;
                LastBaseApiUrl = _persistenceSettings.BaseApiUrl;
            }
            else if (requestUrl != null && !requestUrl.StartsWith(LastBaseApiUrl))
            {
                // Workaround for S3Services and other services that use another baseUrl,
                //   Use this.BaseApiUrl unless it has to be some other url.
                reconnect = true;
                // url = null to indictate no updates to http client.
                LastBaseApiUrl = null;
            }

            // Custom headers are compared by reference, because Dictionary does not override
            // Equals. Passing a new dictionary with the same entries on each call therefore
            // rebuilds the client each time.
            if (LastCustomHeaders == null)
            {
                if (customHeaders != null)
                {
                    LastCustomHeaders = customHeaders;
                    reconnect = true;
                }
            }
            else
            {
                // Going from some custom headers to none also forces a rebuild, so the old headers
                // are not carried on the next client.
                if (customHeaders == null) // inverse of constaint
                {
                    LastCustomHeaders = customHeaders;
                    reconnect = true;
                }
                else
                {
                    if (!LastCustomHeaders.Equals(customHeaders))
                    {
                        reconnect = true;
                        LastCustomHeaders = customHeaders;
                    }
                }
            }

            // A rebuild gets the configured timeout, the registered library headers for this
            // method, Accept: application/json and the remembered custom headers, in that order.
            if (_httpClient == null || reconnect)
            {
                _httpClient = new HttpClient();

                // Exceeding this timeout makes the send throw TaskCanceledException, which the
                // request methods report as 408.
                _httpClient.Timeout = _persistenceSettings.DefaultHttpTimeout;

                // Get your own added custom headers for this library
                PersistenceRegistration.Current.SetHttpHeaders.Invoke(_httpClient, method);

                // The registered header callback runs before this, so it must not add Accept
                // itself; DefaultRequestHeaders would then hold a second Accept value.
                _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

                if (LastCustomHeaders != null)
                {
                    foreach (var header in LastCustomHeaders)
                    {
                        // Custom headers are added with Add, which validates the names and values.
                        // A malformed header throws here, and the request method's catch reports
                        // it as a 400.
                        _httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
                    }
                }
            }

            // In case this has been set after the last request
            _httpClient.DefaultRequestHeaders.Remove(_persistenceSettings.SessionHeaderKey);
            // Removing first keeps exactly one session header even on a reused client, so a
            // SessionId changed since the client was built is still sent.
            _httpClient.DefaultRequestHeaders.Add(_persistenceSettings.SessionHeaderKey, _persistenceSettings.SessionId);

            return _httpClient;
        }

        HttpClient GetHttpAuthClient()
        {
            // Clearing the regular client here makes the next GetHttpClient call rebuild it,
            // whatever its URL and header checks decide.
            _httpClient = null;
            _httpAuthClient = null;

            // Recording the current base means the following regular request is not also flagged
            // by the base-URL checks. The rebuild still happens because _httpClient is null.
            LastBaseApiUrl = _persistenceSettings.BaseApiUrl;

            _httpAuthClient = new HttpClient();

            _httpAuthClient.Timeout = _persistenceSettings.DefaultHttpTimeout;

            if (_httpAuthClient.DefaultRequestHeaders.Contains("Authorization"))
            {
                _httpAuthClient.DefaultRequestHeaders.Remove("Authorization");
            }

            // The token is read at build time, so a token set just before the auth call is the one
            // sent.
            _httpAuthClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + _persistenceSettings.OAuthToken);

            // get your own added custom headers for this library
            PersistenceRegistration.Current.SetLoginHttpHeaders.Invoke(_httpAuthClient);

            // The general header callback always receives the GET method value here, even though
            // the auth request itself is a POST.
            PersistenceRegistration.Current.SetHttpHeaders.Invoke(_httpAuthClient, HttpMethodExtended.Get);

            return _httpAuthClient;
        }

        #region Helpers

        /// <summary>
        /// Builds full URL
        /// </summary>
        /// <returns>The URL.</returns>
        /// <param name="requestUrl">Request URL.</param>
        string BuildUrl(string requestUrl)
        {
            // Anything shorter than four characters or not starting with "http" is treated as a
            // path on the base API URL. A missing leading slash is added, so "items" and "/items"
            // resolve the same way.
            if ((requestUrl.Length < 4) ||
                  (requestUrl.Substring(0, 4) != "http"))
            {
                // Add Base URL prefix
                if (requestUrl.Substring(0, 1) != "/")
                {
                    requestUrl = "/" + requestUrl;
                }
                requestUrl = _persistenceSettings.BaseApiUrl + requestUrl;
            }

            return requestUrl;
        }

        /// <summary>
        /// Checks to see if host is still available
        /// </summary>
        /// <returns><c>true</c>, if reachability was checked, <c>false</c> otherwise.</returns>
        /// <param name="requestUrl">Request URL.</param>
        bool CheckReachability(string requestUrl)
        {
            int hostEnd = requestUrl.IndexOf("/", 10, StringComparison.CurrentCulture);
            int firstSegmentEnd = requestUrl.IndexOf("/", hostEnd + 1, StringComparison.CurrentCulture);
            // With no slash after the first segment, the whole URL up to its end is the part
            // checked.
            if (firstSegmentEnd < 0)
            {
                firstSegmentEnd = requestUrl.Length;
            }
            // Only scheme, host and first path segment go to the reachability service, so all
            // requests under one API root share the same check.
            var currentRequest = requestUrl.Substring(0, firstSegmentEnd);

            if (!_reachability.IsHostReachable(currentRequest))
            {
                // Catch exception in the subclass for reachability, and return the proper http response.
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Signals a reachability failure
        /// </summary>
        /// <returns>The failed.</returns>
        /// <param name="reason">Reason.</param>
        RestResponse<T> ReachabilityFailed<T>(string reason) where T : class
        {
            // Builds a response without any network call, with status 503 and the reason appended
            // after "Host is not reachable.". Newlines in the reason become ". ".
            var restResponse = new RestResponse<T>();

            // Something happened with the client, such as Reachability 
            restResponse.HttpResponseMessage = new HttpResponseMessage();
            restResponse.HttpResponseMessage.StatusCode = System.Net.HttpStatusCode.ServiceUnavailable;
            restResponse.HttpResponseMessage.ReasonPhrase = $"Host is not reachable." +
                $" {reason.Replace("\n", ". ")}";

            return restResponse;
        }
        #endregion

        /// <summary>
        /// The method has no await, so its body runs synchronously when called. The exception at
        /// the end is stored in the returned Task, and the constructor's GetResult rethrows it.
        /// </summary>
        async public Task LogJailBrokenDevice()
        {
            LogServices.LogDeviceInfo();
            // The system will delete the database automatically when it gets jailbroken.
            LogServices.Log("Jailbroken/rooted device found", null, null, null);
            // The database is deleted before the exception, so local data is gone even if the
            // exception is caught further up.
            _dataServices.DeleteDatabase();
            // Prevent application from starting
            throw new Exception("Jailbroken device, stop application");
        }

        #endregion REST Methods

    }
}
