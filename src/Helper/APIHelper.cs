/*
 * Sends the client's backend API calls through static methods: each one builds the URL from the
 * configured base, adds the Bearer and ZtVersion headers, and turns the reply into a ResponseModel
 * or a typed result. Every request goes through one shared HttpClient whose TimeZoneQueryHandler
 * appends the machine's IANA time zone to URLs under the API base. When a sender handles an HTTP
 * 401, it asks clsHelper for a JWT refresh once per async call chain and, if that succeeds,
 * retries with the new token. If the refresh fails, every such sender except DictionaryWordsAsync
 * opens the login window. The audio and chat senders return φcode φ-prefixed strings instead of
 * throwing, and their public callers turn those into exceptions or messages. Subscription info is
 * fetched through a small shared cache, so callers that arrive close together share one request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Web;
using FendaNo.Model;
using System.Globalization;
using System.Threading.Channels;
using System.Net.Http.Json;

namespace FendaNo.Helper
{
    /// <summary>
    /// All state here is static and process-wide: the client, the cached time zone, the warm-up
    /// timestamp and the subscription cache are shared, so one caller's use affects the next
    /// caller.
    /// </summary>
    public static class APIHelper
    {
        #region varibales

        /// <summary>
        /// Read on every use rather than captured, so a change to clsHelper.defaultApiBaseUrl
        /// applies to the next request. Every URL below is this value followed by a relative route
        /// such as "User/Info", so the base needs its trailing slash.
        /// </summary>
        private static string apiBaseURL => clsHelper.defaultApiBaseUrl;
        /// <summary>
        /// One client for the whole process, so pooled connections are reused; requests pass
        /// through TimeZoneQueryHandler before reaching the socket handler. No Timeout is set, so
        /// HttpClient's default of 100 seconds applies, and an expired timeout surfaces as
        /// TaskCanceledException. PooledConnectionLifetime recycles connections after 30 minutes,
        /// so a changed DNS answer for the host is picked up.
        /// </summary>
        private static readonly HttpClient client = new HttpClient(
            new TimeZoneQueryHandler(
                new SocketsHttpHandler
                {
                    // Keep idle pooled connections alive and cap each connect attempt at ~10s.
                    PooledConnectionIdleTimeout = TimeSpan.FromMinutes(10),
                    PooledConnectionLifetime = TimeSpan.FromMinutes(30),
                    ConnectTimeout = TimeSpan.FromSeconds(10),
                }));

        /// <summary>
        /// Every API request carries the user's IANA time zone as `?timezone=` so the
        /// backend sees the real timezone. Done in one place: a DelegatingHandler stamping
        /// the final request URI. Resolved once and cached.
        /// </summary>
        private static readonly Lazy<string> _ianaTimeZone = new Lazy<string>(GetIanaTimeZoneId);

        // Guards against refreshing the JWT more than once within the same request flow.
        private static readonly AsyncLocal<bool> _refreshedThisRequest = new AsyncLocal<bool>();

        /// <summary>
        /// UTC ticks of the last warm-up that won the CompareExchange race. It starts at 0, so the
        /// first WarmConnection call always goes ahead.
        /// </summary>
        private static long _lastWarmTicks;

        /// <summary>
        /// Sits inside the shared client, so it sees every request sent through client, including
        /// the retry after a refresh. Retries build a new message from the relative route, so the
        /// parameter is never appended twice. Requests sent by any other HttpClient bypass this
        /// handler.
        /// </summary>
        private sealed class TimeZoneQueryHandler : DelegatingHandler
        {
            public TimeZoneQueryHandler(HttpMessageHandler inner) : base(inner) { }

            protected override Task<HttpResponseMessage> SendAsync(
                HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // The URI is rebuilt from AbsoluteUri, so the parameter is appended to the fully
                // resolved URL. AddTimeZoneQuery returns URLs that don't start with the API base
                // unchanged.
                if (request.RequestUri != null)
                    request.RequestUri = new Uri(AddTimeZoneQuery(request.RequestUri.AbsoluteUri));
                return base.SendAsync(request, cancellationToken);
            }
        }

        /// <summary>The API base URL all requests go to.</summary>
        public static string ApiBaseUrl => apiBaseURL;

        /// <summary>Tags the current API host as server1 (base host) or server2 (backup fallback) for support diagnostics — overlay display and report/issue context.</summary>
        public static string BaseServer
        {
            get
            {
                // Matches substrings of the current base URL, so the tag follows any runtime
                // change to defaultApiBaseUrl. Any host matching neither pattern reports server1.
                return apiBaseURL.Contains("apiv2.") || apiBaseURL.Contains("https://api.telnoro.example/api/") ? "server2" : "server1";
            }
        }

        // System.TimeZoneInfo.HasIanaId only handles a subset of canonical link names, so zones
        // that are formally "links" to a different canonical name aren't recognized and would have
        // been silently omitted from the outbound request. Used by GetIanaTimeZoneId just below.
        private static readonly Dictionary<string, string> _ianaOverrides = new Dictionary<string, string>
        {
            { "Asia/Calcutta", "Asia/Kolkata" },
            { "Asia/Katmandu", "Asia/Kathmandu" },
            { "Asia/Rangoon", "Asia/Yangon" },
            { "Asia/Saigon", "Asia/Ho_Chi_Minh" },
            { "Europe/Kiev", "Europe/Kyiv" },
            { "America/Godthab", "America/Nuuk" },
            // Legacy aliases and Windows IDs → real IANA ids.
            { "America/Buenos_Aires", "America/Argentina/Buenos_Aires" },
            { "America/Indianapolis", "America/Indiana/Indianapolis" },
            { "British Columbia Standard Time", "America/Vancouver" },
            { "Alberta Standard Time", "America/Edmonton" },
            { "Manitoba Standard Time", "America/Winnipeg" },
            { "Kamchatka Standard Time", "Asia/Kamchatka" },
            { "Mid-Atlantic Standard Time", "Etc/GMT+2" },
        };

        /// <summary>
        /// Resolves the machine time zone to an IANA id
        /// (HasIanaId ? Id : TryConvertWindowsIdToIanaId ?? Id), then applies the override dict
        /// for zones HasIanaId doesn't recognize but are formally valid IANA links. Returns null
        /// when the resolved id is still not a real IANA id (e.g. "UTC") so the caller can omit
        /// the timezone parameter rather than send a value the server would reject.
        /// </summary>
        private static string GetIanaTimeZoneId()
        {
            try
            {
                var local = TimeZoneInfo.Local;
                // Example: on a Windows machine set to "India Standard Time", HasIanaId is false
                // and TryConvertWindowsIdToIanaId yields "Asia/Calcutta", which the override table
                // below turns into "Asia/Kolkata". When conversion fails, the Windows id itself is
                // kept, so Windows names listed in the table can still be mapped.
                string id = local.HasIanaId
                    ? local.Id
                    : (TimeZoneInfo.TryConvertWindowsIdToIanaId(local.Id, out var converted) ? converted : local.Id);

                if (id != null && _ianaOverrides.TryGetValue(id, out var mapped))
                    id = mapped;

                // A slash is the test for a usable IANA id: "Asia/Kolkata" and "Etc/GMT+2" pass,
                // while "UTC" or an unconverted Windows name with no override entry does not.
                if (id != null && id.Contains('/'))
                    return id;

                ExceptionLogger.Log(
                    "[API] No IANA time zone for Windows ID '" + local.Id + "'; omitting timezone parameter",
                    null, clsHelper.MessageDisplayLevel.Warning);
                // The Lazy caches this null, so the warning is logged once and no request carries
                // a timezone parameter for the rest of the process.
                return null;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[API] Time zone lookup failed: " + ex.Message, ex, clsHelper.MessageDisplayLevel.Warning);
                // Catching here keeps the Lazy from caching the exception and rethrowing it on
                // every request; a failed lookup just means no parameter.
                return null;
            }
        }

        private static string AddTimeZoneQuery(string url)
        {
            string tz = _ianaTimeZone.Value;
            // Three cases return the URL untouched: no IANA id; a URL no longer than the base
            // (such as WarmConnection's HEAD to the bare base URL); and a URL outside the base,
            // compared case-insensitively. Example: base + "Prompt/List?pDeviceType=X" with
            // Asia/Kolkata becomes base + "Prompt/List?pDeviceType=X&timezone=Asia%2FKolkata". A
            // route with no '?' gets "?timezone=" instead.
            if (string.IsNullOrEmpty(tz) ||
                url.Length <= apiBaseURL.Length ||
                !url.StartsWith(apiBaseURL, StringComparison.OrdinalIgnoreCase))
                return url;
            return url + (url.Contains('?') ? "&" : "?") + "timezone=" + Uri.EscapeDataString(tz);
        }

        /// <summary>
        /// Opens a connection to the API host in the background (a HEAD request) so the next real
        /// request finds a warm socket. Runs at most once every 20 seconds.
        /// </summary>
        public static void WarmConnection(string reason)
        {
            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(ref _lastWarmTicks);
            // Read, then CompareExchange, so concurrent callers don't each start a warm-up. All of
            // them read the same last value, but only the first exchange succeeds; the others see
            // a changed value and return. Example: calls at 0 s and 12 s send one HEAD, and a call
            // at 25 s sends another. The timestamp is set before the request, so a failed warm-up
            // still blocks others for 20 seconds.
            if (now - last < TimeSpan.FromSeconds(20).Ticks
                || Interlocked.CompareExchange(ref _lastWarmTicks, now, last) != last)
                return;

            // Fire and forget: the caller never waits. Any response status, even an error status,
            // is only logged at Info level, and so is a failure.
            Task.Run(async () =>
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    // The 8-second token bounds the whole HEAD. ResponseHeadersRead completes once
                    // headers arrive, and disposing the response hands the connection back to the
                    // pool for the next real request.
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                    using (var req = new HttpRequestMessage(HttpMethod.Head, apiBaseURL))
                    using (var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                    {
                        ExceptionLogger.Log($"[HTTP-WARM] {reason} {sw.ElapsedMilliseconds}ms | status={(int)resp.StatusCode}", null, clsHelper.MessageDisplayLevel.Info);
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log($"[HTTP-WARM] {reason} failed after {sw.ElapsedMilliseconds}ms: {ex.Message}", null, clsHelper.MessageDisplayLevel.Info);
                }
            });
        }

        #endregion

        #region authentication

        public static async Task<ResponseModel> SignUp(SignUpModel data)
        {
            try
            {                
                string url = "User/Authenticate";
                // The route contains no "signup", so PostApiDataAsync still adds ZtVersion, plus a
                // Bearer header when a JWT is stored. A 401 on this route returns the server's own
                // reply, so rejected credentials arrive as a ResponseModel with the server's
                // message rather than an exception.
                return await PostApiDataAsync<SignUpModel, ResponseModel>(url, data);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log($"[LOGIN-FLOW] ❌ {apiBaseURL}User/Authenticate failed: {ex.Message}", ex, clsHelper.MessageDisplayLevel.Error);
                // Transport and other HTTP failures thrown by PostApiDataAsync end here as a
                // ResponseModel holding only the exception message.
                return new ResponseModel { Message = ex.Message };
            }
        }

        /// <summary>
        /// True when the last VerifyUser() failure was NETWORK-level (offline, timeout,
        /// 5xx/429) rather than an explicit 401/403. Startup auth uses this to keep a
        /// verified session on transient failures instead of dumping the user at login.
        /// </summary>
        public static volatile bool LastVerifyUserNetworkFailure;

        public static async Task<ResponseModel> VerifyUser()
        {            
            try
            {             
                string url = "User/Info";
                // Reset before each attempt so the flag describes only this call; a success leaves
                // it false.
                LastVerifyUserNetworkFailure = false;
                return await PostApiGetDataAsync<ResponseModel>(url);
            }
            catch (Exception ex)
            {
                var code = (ex.InnerException as HttpRequestException)?.StatusCode;
                // PostApiGetDataAsync keeps the real failure as InnerException, and that is what
                // gets classified here. Examples: a 503 or 429 gives true; no connection
                // (HttpRequestException without StatusCode) gives true; a timeout
                // (TaskCanceledException) gives true. A 401 after a rejected refresh reaches
                // EnsureSuccessStatusCode with StatusCode 401 and gives false. A transiently
                // failed refresh throws an HttpRequestException with no status, so it also counts
                // as network.
                LastVerifyUserNetworkFailure =
                    ex.InnerException is TaskCanceledException ||
                    (ex.InnerException is HttpRequestException &&
                     (!code.HasValue || (int)code.Value >= 500 ||
                      code.Value == HttpStatusCode.RequestTimeout ||
                      code.Value == HttpStatusCode.TooManyRequests));
                ExceptionLogger.Log($"[LOGIN-FLOW] ❌ {apiBaseURL}User/Info failed: {ex.Message} | networkFailure={LastVerifyUserNetworkFailure}", ex, clsHelper.MessageDisplayLevel.Error);
                return new ResponseModel { Message = ex.Message };
            }
        }
        #endregion

        #region api

        // One shared /Subscription/SubscriptionInfo fetch for every caller: a successful result
        // is reused for 2 seconds and concurrent callers share the request already in flight.
        private static readonly object _subInfoLock = new object();
        /// <summary>
        /// Kept after the fetch finishes; GetSubscriptionInfoShared reuses it only while it is
        /// still running.
        /// </summary>
        private static Task<ResponseModel> _subInfoInFlight;
        /// <summary>
        /// Only a result with StatusCode 200 is stored here, with its UTC time. A failure is never
        /// stored, so the next caller after a failure starts a new fetch.
        /// </summary>
        private static ResponseModel _subInfoLast;
        private static DateTime _subInfoLastAt = DateTime.MinValue;

        private static Task<ResponseModel> GetSubscriptionInfoShared()
        {
            lock (_subInfoLock)
            {
                // Checked in this order: a stored success under 2 seconds old, then a fetch still
                // running, then a new fetch. Example: A starts a fetch at t=0 and B at t=0.3 gets
                // the same task. The fetch ends at t=0.8 with 200, so C at t=2.5 (1.7 s later)
                // gets the stored result, and D at t=3.0 (2.2 s later) starts a new fetch.
                if (_subInfoLast != null && (DateTime.UtcNow - _subInfoLastAt) < TimeSpan.FromSeconds(2))
                    return Task.FromResult(_subInfoLast);
                // A fetch that threw is a completed, faulted task, so it is not handed out again;
                // every caller already awaiting it gets the same exception.
                if (_subInfoInFlight != null && !_subInfoInFlight.IsCompleted)
                    return _subInfoInFlight;
                _subInfoInFlight = FetchSubscriptionInfoCoreAsync();
                return _subInfoInFlight;
            }
        }

        private static async Task<ResponseModel> FetchSubscriptionInfoCoreAsync()
        {
            // Yield makes the method hand back its task before doing any work.
            // GetSubscriptionInfoShared can therefore store _subInfoInFlight and leave its lock
            // before the HTTP call starts.
            await Task.Yield();
            // A null method means GET. If a 401 can't be refreshed, GetApiDataAsync returns null
            // here, which is not stored and goes back to every waiting caller.
            var result = await GetApiDataAsync<ResponseModel>("Subscription/SubscriptionInfo", new Dictionary<string, string>(), null);
            if (result?.StatusCode == 200)
            {
                lock (_subInfoLock)
                {
                    _subInfoLast = result;
                    _subInfoLastAt = DateTime.UtcNow;
                }
            }
            return result;
        }

        public static async Task<ResponseModel> UserAccountInfo()
        {
            try
            {
                // Shares the fetch and the 2-second result with UsePlanInfo. A thrown failure
                // becomes an empty ResponseModel after logging, so callers check StatusCode rather
                // than expect an exception; an unrefreshed 401 comes back as null.
                return await GetSubscriptionInfoShared();
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log($"[API] ❌ {apiBaseURL}Subscription/SubscriptionInfo failed: {ex.Message}", ex, clsHelper.MessageDisplayLevel.Error);
                return new ResponseModel();
            }
        }

        public static async Task<ResponseModel> GenerateRefreshTokenAsync(string refreshToken)
        {
            var __sw = Stopwatch.StartNew();
            try
            {
                // No Bearer is sent here: the refresh token in the body is the credential.
                if (string.IsNullOrEmpty(refreshToken))
                {
                    // Missing refresh token: reported as 401 so callers treat it as a rejected attempt.
                    ExceptionLogger.Log("[JWT-REFRESH] ABORT — no stored refresh token to send", null, clsHelper.MessageDisplayLevel.Warning);
                    // Status 401 here marks a rejected attempt, unlike the 0 returned for an
                    // exception.
                    return new ResponseModel { StatusCode = 401, Message = "Missing refresh token" };
                }
                // The body is {"RefreshToken":"…"}; anonymous-type property names are serialized
                // exactly as written.
                var body = System.Text.Json.JsonSerializer.Serialize(new { RefreshToken = refreshToken });
                // Built by hand rather than through PostApiDataAsync, so no Authorization header
                // is added and a 401 here starts no nested refresh or login window. The request
                // still passes through TimeZoneQueryHandler.
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, apiBaseURL + "User/RefreshToken"))
                {
                    requestMessage.Headers.Add("ZtVersion", clsHelper.defaultAppVersion);
                    requestMessage.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    // The message was just created and only ZtVersion was added, so this reads
                    // false; it is logged so a 401 can be checked against it.
                    bool hasAuthHeader = requestMessage.Headers.Contains("Authorization");
                    ExceptionLogger.Log($"[JWT-REFRESH] → POST {apiBaseURL + "User/RefreshToken"} | hasAuthHeader={hasAuthHeader} | ZtVersion={clsHelper.defaultAppVersion} | refreshTokenLen={refreshToken.Length}", null, clsHelper.MessageDisplayLevel.Info);
                    var response = await client.SendAsync(requestMessage);
                    string raw = "";
                    // A failed body read leaves raw empty instead of failing the whole refresh.
                    try { raw = await response.Content.ReadAsStringAsync(); } catch { }
                    ApiDebugStore.Record("backend", "POST", "User/RefreshToken", (int)response.StatusCode, response.IsSuccessStatusCode, __sw.ElapsedMilliseconds, "{RefreshToken:***}", raw);
                    string body2 = raw ?? "";
                    // Example: a 2,000-character error body is cut to its first 500 characters
                    // plus "…" for the log. A success body is never logged, because it carries
                    // tokens.
                    if (body2.Length > 500) body2 = body2.Substring(0, 500) + "…";
                    ExceptionLogger.Log($"[JWT-REFRESH] ← HTTP {(int)response.StatusCode} {response.ReasonPhrase} in {__sw.ElapsedMilliseconds}ms | body={(response.IsSuccessStatusCode ? "(tokens redacted)" : body2)}", null, clsHelper.MessageDisplayLevel.Info);
                    if (!response.IsSuccessStatusCode)
                    {
                        var sc = (int)response.StatusCode;
                        string verdict = sc == 401
                            ? "401 = AUTH-LAYER rejection — the RefreshToken endpoint never returns 401 itself, so either a bearer leaked onto this request (hasAuthHeader above) OR the server endpoint is not [AllowAnonymous]."
                            : (sc == 400
                                ? "400 = server RefreshToken validation rejected it (e.g. 'Refresh token expired!' / 'Invalid refresh token!') → body: " + body2
                                : $"{sc} = unexpected server response → body: {body2}");
                        ExceptionLogger.Log($"[JWT-REFRESH] REJECTED — {verdict}", null, clsHelper.MessageDisplayLevel.Warning);
                        // The raw body goes back as Message so the caller can show the server's
                        // reason, and StatusCode keeps the real code (400, 401, 5xx and so on).
                        return new ResponseModel { StatusCode = sc, Message = raw };
                    }
                    ExceptionLogger.Log("[JWT-REFRESH] ← 2xx OK — parsing new tokens from response body", null, clsHelper.MessageDisplayLevel.Info);
                    // Case-insensitive, so camelCase JSON fills ResponseModel's properties. An
                    // empty or non-JSON 2xx body makes Deserialize throw, and the catch below then
                    // reports status 0.
                    return System.Text.Json.JsonSerializer.Deserialize<ResponseModel>(
                        raw, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log($"[JWT-REFRESH] EXCEPTION calling {"User/RefreshToken"} in {__sw.ElapsedMilliseconds}ms — likely network/timeout (transient), NOT an auth rejection", ex, clsHelper.MessageDisplayLevel.Error);
                // 0 = unknown/transient (network/timeout) — callers treat 0 as TRANSIENT,
                // never as a session-ending server rejection.
                return new ResponseModel { StatusCode = 0, Message = ex.Message };
            }
        }
        //to save user word count and others analysis details
        public static async Task<ResponseModel> SaveUserAnalysis(List<UserAnalysisModel> objUserAnalysisModel)
        {
            try
            {
                string url = "User/SaveUserAnalysis";
                // A one-item list goes out as a bare JSON object and a longer list as an array
                // (see PostApiDataAsync). Exceptions become an empty ResponseModel, while a 401
                // that can't be refreshed returns null.
                return await PostApiDataAsync<List<UserAnalysisModel>, ResponseModel>(url, objUserAnalysisModel);
            }
            catch (Exception)
            {
                return new ResponseModel();
            }
        }

        //To verify the user plan is till valid
        // Uses the single shared subscription fetch (see GetSubscriptionInfoShared above).
        public static async Task<ResponseModel> UsePlanInfo()
        {
            try
            {
                // Same shared task and 2-second result as UserAccountInfo, so calling both back to
                // back costs one request.
                return await GetSubscriptionInfoShared();
            }
            catch (Exception)
            {
                return new ResponseModel();
            }
        }

        /// <summary>
        /// Asks the backend to build a hosted checkout session for the given plan.
        /// Response: { success, checkoutUrl, expiresAt, customerId, subscriptionId, upgraded?, alreadyActive?, message?, error? }.
        /// On a non-success HTTP status the result is marked failed; returns null when the request itself fails.
        /// </summary>
        public static async Task<SubscriptionSessionResult> CreateSubscriptionSession(
            string email, string name, string plan)
        {
            try
            {
                // Null email and name become empty strings; plan is sent as given, so a null plan
                // serializes as JSON null.
                var body = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string>
                {
                    { "email", email ?? string.Empty },
                    { "name",  name  ?? string.Empty },
                    { "plan",  plan },
                });
                // Posted to clsHelper.defaultCheckoutSessionUrl rather than a route under the API
                // base, so the timezone parameter is added only if that URL starts with the base.
                // There is no 401 handling: an expired token comes back as a result with
                // httpStatus 401.
                using (var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    clsHelper.defaultCheckoutSessionUrl))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", clsHelper.defaultJWTToken);
                    request.Headers.Add("ZtVersion", clsHelper.defaultAppVersion);
                    request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");

                    var response = await client.SendAsync(request);
                    var responseBody = await response.Content.ReadAsStringAsync();
                    ExceptionLogger.Log($"[STRIPE-SESSION] ← HTTP {(int)response.StatusCode} for plan={plan}", null, clsHelper.MessageDisplayLevel.Info);

                    SubscriptionSessionResult result = null;
                    try
                    {
                        result = System.Text.Json.JsonSerializer.Deserialize<SubscriptionSessionResult>(
                            responseBody,
                            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }
                    catch { /* body wasn't JSON — fall through to the synthetic failure below */ }

                    // A null or unparsable body still gives a result object, so callers can read
                    // httpStatus.
                    if (result == null)
                        result = new SubscriptionSessionResult();

                    // Replaces any httpStatus value from the body. A 2xx keeps whatever success
                    // flag the body carried; only a non-2xx forces success to false.
                    result.httpStatus = (int)response.StatusCode;
                    if (!response.IsSuccessStatusCode)
                    {
                        result.success = false;
                        ExceptionLogger.Log($"[STRIPE-SESSION] failed status={result.httpStatus} message={result.message ?? result.error ?? "(none)"}", null, clsHelper.MessageDisplayLevel.Error);
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log($"[STRIPE-SESSION] request failed", ex, clsHelper.MessageDisplayLevel.Error);
                // Null only when sending or reading failed (network or timeout); an HTTP error
                // status still returns a result.
                return null;
            }
        }

        /// <summary>
        /// Lower-case property names line up with the JSON keys, though deserialization is
        /// case-insensitive anyway. httpStatus is filled from the HTTP response, not from the body.
        /// </summary>
        public class SubscriptionSessionResult
        {
            public bool success { get; set; }
            public string checkoutUrl { get; set; }
            public string expiresAt { get; set; }
            public string customerId { get; set; }
            public string subscriptionId { get; set; }
            public bool upgraded { get; set; }
            public bool alreadyActive { get; set; }
            public string message { get; set; }
            public string error { get; set; }
            public int httpStatus { get; set; }
        }

        #region prompts

        //to get all the prompt list for current loggedin user
        public static async Task<ResponseModel> GetUserPromptList(string pDeviceType)
        {
            try
            {
                string url = "Prompt/List";

                // The query carries clsHelper.DeviceType as pDeviceType. An unrefreshed 401
                // returns null from GetApiDataAsync, so callers can get null as well as an empty
                // ResponseModel.
                var paramters = new Dictionary<string, string>() { { "pDeviceType", clsHelper.DeviceType } };
                return await GetApiDataAsync<ResponseModel>(url, paramters);
            }
            catch (Exception)
            {
                return new ResponseModel();
            }
        }

        //to save prompt for selected/created
        public static async Task<ResponseModel> SaveUserPrompt(UserPromptViewModel objUserPromptModel)
        {
            try
            {
                string url = "Prompt/Save";
                return await PostApiDataAsync<UserPromptViewModel, ResponseModel>(url, objUserPromptModel);
            }
            catch (Exception)
            {
                return new ResponseModel();
            }
        }

        //to get a prompt by its id
        public static async Task<ResponseModel> GetPromptById(int pId)
        {
            try
            {
                string url = "Prompt/ByID";

                var paramters = new Dictionary<string, string>() { { "pId", pId.ToString() } };
                return await GetApiDataAsync<ResponseModel>(url, paramters);
            }
            catch (Exception)
            {
                return new ResponseModel();
            }
        }

        //to get a prompt by its id as a prompt card; null when the server returns none
        public static async Task<UserPromptViewModel> GetUserPromptAsync(int pId)
        {
            ResponseModel objResponse = await GetPromptById(pId);
            // Relies on Data.ToString() giving the JSON text, as a JsonElement does, which is
            // parsed again into the prompt with default case-sensitive options. A null response or
            // null Data gives null.
            return objResponse?.Data != null ? JsonSerializer.Deserialize<UserPromptViewModel>(objResponse.Data.ToString()) : null;
        }

        //to delete a prompt by its id
        public static async Task<ResponseModel> UserPromptDeleteByID(int pId)
        {
            try
            {
                string url = "Prompt/DeleteByID";

                var paramters = new Dictionary<string, string>() { { "pId", pId.ToString() } };
                // The same query-string sender issues a DELETE; the id travels in the URL, and
                // there is no body.
                return await GetApiDataAsync<ResponseModel>(url, paramters, HttpMethod.Delete);
            }
            catch (Exception)
            {
                return new ResponseModel();
            }
        }

        //to mark a prompt as the default for this device type
        public static async Task<ResponseModel> UserPromptMarkAsDefault(int pId)
        {
            try
            {
                string url = "Prompt/MarkAsDefault";

                var paramters = new Dictionary<string, string>() { { "pId", pId.ToString() }, { "pDeviceType", clsHelper.DeviceType } };
                // PATCH with both the id and the device type in the query, so the default is
                // marked per device type.
                return await GetApiDataAsync<ResponseModel>(url, paramters, HttpMethod.Patch);
            }
            catch (Exception)
            {
                return new ResponseModel();
            }
        }

        //to update the status of a prompt
        public static async Task<ResponseModel> UpdateUserPrompt(int pId)
        {
            try
            {
                string url = "Prompt/Status";

                var paramters = new Dictionary<string, string>() { { "pId", pId.ToString() } };
                // PATCH with only the id in the query; no status value is sent.
                return await GetApiDataAsync<ResponseModel>(url, paramters, HttpMethod.Patch);
            }
            catch (Exception)
            {
                return new ResponseModel();
            }
        }

        //to save the new order of the prompts
        public static async Task<ResponseModel> UserPromptResetOrder(List<int> promptIds)
        {
            try
            {
                string url = "Prompt/ResetOrder";
                // Listed in PostApiDataAsync as a route that keeps its JSON array even with one
                // element, so [7] is sent as [7], not 7.
                return await PostApiDataAsync<List<int>, ResponseModel>(url, promptIds);
            }
            catch (Exception)
            {
                return new ResponseModel();
            }
        }
        #endregion

        #region settings

        public static async Task<ResponseModel> GetSetupData()
        {
            try
            {
                string url = "Setup/GetSetupData";
                // With an empty dictionary, BuildUrlWithQueryParams returns the bare route.
                // GetLanguageList calls this same route.
                return await GetApiDataAsync<ResponseModel>(url, new Dictionary<string, string>());
            }
            catch (Exception)
            {
                return new ResponseModel();
            }
        }

        public static async Task<ResponseModel> SaveUserConfig(string pSaveData, string pType)
        {
            try
            {
                string url = "Setup/SaveUserConfigV2";
                // Unlike most calls in this region, failures are rethrown to the caller as the
                // wrapped exception from PostApiDataAsyncForSaveUserConfig.
                return await PostApiDataAsyncForSaveUserConfig<Dictionary<string, string>, ResponseModel>(url, pSaveData, pType);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static async Task<ResponseModel> SaveWhisperTemperature(int setupId, double setupValue)
        {
            try
            {
                // InvariantCulture keeps a dot as the decimal mark: 0.7 goes out as
                // temperatureVal=0.7 even where the machine culture writes "0,7".
                string url = "Setup/SetWhisperTemperatureV2";

                // Add the data to the parameters dictionary
                var parameters = new Dictionary<string, string>()
                {
                    { "temperatureVal", setupValue.ToString(CultureInfo.InvariantCulture) }
                };

                // Send the PATCH request with the data
                return await GetApiDataAsync<ResponseModel>(url, parameters, HttpMethod.Patch);
            }
            catch (Exception)
            {
                return new ResponseModel();
            }
        }

        public static async Task<ResponseModel> SaveChatTemperature(int setupId, double setupValue)
        {
            try
            {
                // Same shape as SaveWhisperTemperature, sent to the chat-completion temperature
                // route.
                string url = "Setup/SetChatCompTemperatureV2";

                // Add the data to the parameters dictionary
                var parameters = new Dictionary<string, string>()
                {
                    { "temperatureVal", setupValue.ToString(CultureInfo.InvariantCulture) }
                };

                // Send the PATCH request with the data
                return await GetApiDataAsync<ResponseModel>(url, parameters, HttpMethod.Patch);
            }
            catch (Exception)
            {
                return new ResponseModel();
            }
        }

        public static async Task<ResponseModel> SaveSpecialWords(string pSaveData)
        {
            string url = "Setup/SaveSpecialWordsV2";
            var parameters = new Dictionary<string, string>
            {
                { "DictionaryWords", pSaveData }
            };
            // No try/catch, so exceptions from PostApiDataAsync reach the caller. The dictionary
            // serializes to {"DictionaryWords":"…"}.
            return await PostApiDataAsync<Dictionary<string, string>, ResponseModel>(url, parameters);
        }

        /// <summary>
        /// Sends one dictionary request (GET without a body, POST/DELETE with a JSON body) and
        /// returns the entries in the response's Data list, or null on any failure.
        /// </summary>
        public static async Task<List<DictionaryApiEntry>> DictionaryWordsAsync(
            System.Net.Http.HttpMethod method, string route, object body)
        {
            var __sw = Stopwatch.StartNew();
            // Serialized once, before the try, so the retry and the debug record reuse the same
            // text. A null body means a request with no content, as for GET.
            string json = body == null ? null : JsonSerializer.Serialize(body);
            try
            {
                // Without a stored JWT nothing is sent, and null comes back just as for any other
                // failure.
                if (string.IsNullOrWhiteSpace(clsHelper.defaultJWTToken))
                    return null;
                // 15-second cap on the whole exchange; on expiry SendAsync throws
                // TaskCanceledException, which the catch below turns into null.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                using (var request = new HttpRequestMessage(method, apiBaseURL + route))
                {
                    request.Headers.Add("Authorization", BearerToken);
                    if (!string.IsNullOrWhiteSpace(clsHelper.defaultAppVersion))
                        request.Headers.Add("ZtVersion", clsHelper.defaultAppVersion);
                    if (json != null)
                        request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                    using (var response = await client.SendAsync(request, cts.Token))
                    {
                        var raw = await response.Content.ReadAsStringAsync();
                        ApiDebugStore.Record("backend", method.Method, route, (int)response.StatusCode, response.IsSuccessStatusCode, __sw.ElapsedMilliseconds, json ?? "", raw);

                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            // The first 401 in this async flow tries a refresh and, if it
                            // succeeds, repeats the call once with the new token. A failed
                            // refresh, or a second 401, returns null without opening the login
                            // window.
                            bool refreshed = !_refreshedThisRequest.Value && await clsHelper.RefreshJwtAtDayStartAsync("api-401");
                            // Set after the attempt, so the retry below already sees true and
                            // can't refresh again. An AsyncLocal set inside this async method
                            // doesn't flow back to its caller once the method returns.
                            _refreshedThisRequest.Value = true;
                            return refreshed ? await DictionaryWordsAsync(method, route, body) : null;
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            ExceptionLogger.Log($"[DICT-API] {method.Method} {route} → HTTP {(int)response.StatusCode}", null, clsHelper.MessageDisplayLevel.Warning);
                            return null;
                        }

                        // Only the Data array is deserialized, and other top-level fields are
                        // ignored. Example: {"Data":[{…},{…}]} gives two entries and {"Data":[]}
                        // an empty list, while {"Data":null} or no Data gives null with a warning.
                        using (var doc = JsonDocument.Parse(raw))
                        {
                            // A missing Data list is reported as "no result" rather than thrown.
                            if (!doc.RootElement.TryGetProperty("Data", out var dataEl)
                                || dataEl.ValueKind != JsonValueKind.Array)
                            {
                                ExceptionLogger.Log(
                                    $"[DICT-API] {method.Method} {route} → response has no Data list",
                                    null,
                                    clsHelper.MessageDisplayLevel.Warning);
                                return null;
                            }
                            return JsonSerializer.Deserialize<List<DictionaryApiEntry>>(
                                dataEl.GetRawText(),
                                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; the caller sees null for timeouts, network errors
                // and malformed JSON alike.
                ExceptionLogger.Log($"[DICT-API] {method.Method} {route} failed in {__sw.ElapsedMilliseconds}ms: {ex.Message}", null, clsHelper.MessageDisplayLevel.Warning);
                return null;
            }
        }

        public static async Task<ResponseModel> UpdateAudioTranscribeAPIToUse(string pAudioAPIToUse)
        {
            try
            {
                string url = "Setup/UpdateAudioTranscribeAPIToUse";

                var paramters = new Dictionary<string, string>() { { "pAudioAPIUsagePreference", pAudioAPIToUse } };
                // Rethrows: failures reach the caller as the wrapped exception from
                // GetApiDataAsync.
                return await GetApiDataAsync<ResponseModel>(url, paramters, HttpMethod.Patch);
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion settings
        //Express mode
        public static async Task<ResponseModel> SaveExpressMode(bool pSaveData, string pType)
        {
            try
            {
                string url = "Setup/ExpressModeStatus";
                // Rethrows, so the caller gets the wrapped exception from
                // PostApiDataAsyncForExpressMode.
                return await PostApiDataAsyncForExpressMode<Dictionary<string, string>, ResponseModel>(url, pSaveData, pType);
            }
            catch (Exception)
            {
                throw;
            }
        }

        // Report an Issue: sends the diagnostic log inline as base64 in a JSON body.
        public static async Task<ResponseModel> ReportAnIssue(string pIssueType, string pRemark, string logFilePath)
        {
            string url = "Misc/ReportAnIssue";
            // fileName is empty when the path is blank or the file doesn't exist.
            // ReportIssueJsonContent then measures length 0 and sends an empty FileBase64.
            string fileName = !string.IsNullOrWhiteSpace(logFilePath) && File.Exists(logFilePath)
                ? Path.GetFileName(logFilePath): string.Empty;

            // No try/catch here: PostReportAnIssueJsonAsync logs and rethrows, so the caller sees
            // the original exception.
            return await PostReportAnIssueJsonAsync<ResponseModel>(url, () => new ReportIssueJsonContent(pIssueType, pRemark, fileName, logFilePath ?? string.Empty));

        }
        public static async Task<ResponseModel> ExceptionLogData(ExceptionLog exceptionLog)
        {
            string url = "Misc/ExceptionLogData";
            // No try/catch, so a failed upload throws to the caller. ExceptionLog is not a list,
            // so its JSON object is sent unchanged.
            return await PostApiDataAsync<ExceptionLog, ResponseModel>(url, exceptionLog);
        }

        #region Notes

        //to get the note categories
        public static async Task<ResponseModel> NoteCategoryList()
        {
            try
            {
                string url = "Notes/NoteCategoryList";
                var paramters = new Dictionary<string, string>() { };
                // Empty dictionary, so the request is the bare route with no query.
                return await GetApiDataAsync<ResponseModel>(url, paramters);
            }
            catch (Exception)
            {
                return new ResponseModel();
            }
        }

        //to get the language list (part of the setup data)
        public static async Task<ResponseModel> GetLanguageList()
        {
            try
            {
                string url = "Setup/GetSetupData";
                // Same route as GetSetupData; the language list is read from the setup data.
                var paramters = new Dictionary<string, string>() { };
                return await GetApiDataAsync<ResponseModel>(url, paramters);
            }
            catch (Exception)
            {
                return new ResponseModel();
            }
        }

        //to save a note
        public static async Task<ResponseModel> SaveUserNotes(NotesModel objUserPromptModel)
        {
            try
            {
                string url = "Notes/NotesSave";
                var paramters = new Dictionary<string, string>() { };
                paramters.Add("Id", objUserPromptModel.Id.ToString());
                paramters.Add("RefIDNoteCategory", objUserPromptModel.RefIDNoteCategory.ToString());
                paramters.Add("NoteCategory", objUserPromptModel.NoteCategory);
                paramters.Add("NoteTitle", objUserPromptModel.NoteTitle);
                paramters.Add("NoteDesc", objUserPromptModel.NoteDesc);
                paramters.Add("GPTModel", objUserPromptModel.GPTModel);
                paramters.Add("PromptText", objUserPromptModel.PromptText);
                paramters.Add("IsFavourite", objUserPromptModel.IsFavourite.ToString());
                paramters.Add("UpdateOn", objUserPromptModel.UpdateOn);

                // The model itself is the JSON body.
                return await PostApiDataAsync<NotesModel, ResponseModel>(url, objUserPromptModel);
            }
            catch (Exception)
            {
                return new ResponseModel();
            }
        }

        //to get all the notes for current loggedin user
        public static async Task<ResponseModel> NotesModelList()
        {
            try
            {
                string url = "Notes/NotesList";
                // Empty values are still sent: the query reads
                // Id=&RefIDNoteCategory=&NoteCategory=, because escaping an empty string gives an
                // empty string.
                var paramters = new Dictionary<string, string>
                {
                    { "Id", "" },
                    { "RefIDNoteCategory", "" },
                    { "NoteCategory", "" }
                };
                return await GetApiDataAsync<ResponseModel>(url, paramters);
            }
            catch (Exception)
            {
                return new ResponseModel();
            }
        }
        #endregion

        #endregion api

        #region audio api

        /// <summary>
        /// Uploads an audio file for transcription. Transport failures are thrown as exceptions;
        /// on success the per-word confidence data is handed to the dictionary store.
        /// </summary>
        public static async Task<ResponseModel> AudioToText(string apiUsed, int promptId, string userPreference, string audioFilePath, CancellationToken cancellationToken)
        {
            // apiUsed and userPreference are escaped into the query, so a null for either makes
            // Uri.EscapeDataString throw ArgumentNullException before any request is built.
            string result = await PostMultipartAudioAsync(
                "AudioProcess/File" + $"?apiUsed={Uri.EscapeDataString(apiUsed)}&promptId={promptId}&userPreference={Uri.EscapeDataString(userPreference)}",
                audioFilePath, cancellationToken);

            // An empty body gives null. The φ markers come from PostMultipartAudioAsync: φ2φ
            // (caller cancel) becomes OperationCanceledException, φ1φ (timeout) becomes
            // TimeoutException, and φ3φ and φ4φ become Exception, each with the text after the
            // three-character marker.
            if (string.IsNullOrWhiteSpace(result))
                return null;
            if (result.StartsWith("φ2φ"))
                throw new OperationCanceledException(result.Substring(3));
            if (result.StartsWith("φ1φ"))
                throw new TimeoutException(result.Substring(3));
            if (result.StartsWith("φ3φ"))
                throw new Exception(result.Substring(3));
            if (result.StartsWith("φ4φ"))
                throw new Exception(result.Substring(3));
            // Any other φ-prefixed result is an HTTP status marker such as φ500φ…, including
            // φ401φ, and is also thrown as a plain Exception.
            if (result.StartsWith("φ"))
                throw new Exception(result.Substring(3));

            // Cleared before parsing, so a body that fails to parse leaves no confidence data from
            // an earlier recording.
            DictionaryStore.ClearWordConfidence();
            try
            {
                using (var doc = JsonDocument.Parse(result))
                {
                    DictionaryStore.AddWordConfidence(doc.RootElement);
                }
            }
            catch { }

            // Deserialized from the same text; a non-JSON success body throws JsonException to the
            // caller.
            return JsonSerializer.Deserialize<ResponseModel>(result, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }

        /// <summary>
        /// Runs the completion text of a chat result through the user's dictionary and returns
        /// the result with the corrected text; anything else is returned unchanged.
        /// </summary>
        private static object WithDictionaryCheck(object data)
        {
            try
            {
                // Only a JsonElement object with a string completionResultText is checked;
                // anything else, including null Data, is returned as is.
                if (!(data is JsonElement element)
                    || element.ValueKind != JsonValueKind.Object
                    || !element.TryGetProperty("completionResultText", out var textElement)
                    || textElement.ValueKind != JsonValueKind.String)
                    return data;

                string original = textElement.GetString() ?? "";
                string checkedText = DictionaryStore.CheckText(original);
                // Unchanged text returns the original element without reparsing.
                if (checkedText == original)
                    return data;

                // A JsonElement is read-only, so it is copied into a mutable JsonNode, the field
                // is replaced, and the JSON is parsed back. Clone gives an element that no longer
                // depends on the parsed document.
                var node = System.Text.Json.Nodes.JsonNode.Parse(element.GetRawText()).AsObject();
                node["completionResultText"] = checkedText;
                return JsonDocument.Parse(node.ToJsonString()).RootElement.Clone();
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[DICT-FIX] Rewrite check failed; keeping the rewrite as returned", ex, clsHelper.MessageDisplayLevel.Warning);
                return data;
            }
        }

        /// <summary>
        /// Sends text to the chat completion endpoint for refinement. Never throws: every failure is
        /// returned as a ResponseModel with Data = null and a message.
        /// </summary>
        public static async Task<ResponseModel> AlertWindowRefineText(string pRefineText, string pOneOffPrompt, int promptId, string userPreference, CancellationToken cancellationToken, bool applyDictionary = true)
        {
            string url = "AudioProcess/ChatCompletionV2";
            // Nulls become empty strings. The body looks like
            // {"pRefineText":"…","pOneOffPrompt":"","promptId":3,"userPreference":"…"}.
            string jsonBody = JsonSerializer.Serialize(
                new
                {
                    pRefineText = pRefineText ?? string.Empty,
                    pOneOffPrompt = pOneOffPrompt ?? string.Empty,
                    promptId,
                    userPreference = userPreference ?? string.Empty
                },
                new JsonSerializerOptions { WriteIndented = false });

            string result;
            try
            {
                // PostTextOnlyChatCompletionAsync reports failures as markers rather than
                // exceptions, so these catches only handle what escapes it.
                result = await PostTextOnlyChatCompletionAsync(url, jsonBody, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return new ResponseModel { Data = null, Message = "Operation cancelled by user." };
            }
            catch (TimeoutException)
            {
                return new ResponseModel { Data = null, Message = "Request timed out." };
            }
            catch (Exception ex)
            {
                return new ResponseModel { Data = null, Message = "Network or server error: " + ex.Message };
            }

            if (string.IsNullOrWhiteSpace(result))
                return new ResponseModel { Data = null, Message = "Empty response from server." };
            // Marker handling mirrors AudioToText but returns a message instead of throwing; the
            // three-character code is dropped from the message.
            if (result.StartsWith("φ2φ"))
                return new ResponseModel { Data = null, Message = result.Substring(3) };
            if (result.StartsWith("φ1φ"))
                return new ResponseModel { Data = null, Message = result.Substring(3) };
            if (result.StartsWith("φ3φ") || result.StartsWith("φ4φ"))
                return new ResponseModel { Data = null, Message = result.Substring(3) };
            // Other φ results are HTTP status markers, and only the first character is removed:
            // "φ500φInternal error" becomes "500φInternal error".
            if (result.StartsWith("φ"))
                return new ResponseModel { Data = null, Message = result.Substring(1) };

            try
            {
                var response = JsonSerializer.Deserialize<ResponseModel>(result, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (response == null)
                    return new ResponseModel { Data = null, Message = "Failed to deserialize server response." };
                // Passing applyDictionary false skips the user dictionary and keeps the server's
                // text verbatim.
                if (applyDictionary)
                    response.Data = WithDictionaryCheck(response.Data);
                return response;
            }
            catch (JsonException ex)
            {
                return new ResponseModel { Data = null, Message = "Failed to parse server response: " + ex.Message };
            }
        }

        /// <summary>
        /// Sends a raw request and returns the status, body, elapsed time and error without any
        /// post-processing. Used for test-panel probes.
        /// </summary>
        public static async Task<(int? status, string rawBody, long ms, string error)> ProbeRawAsync(
            string route, HttpMethod method = null, string jsonBody = null)
        {
            var sw = Stopwatch.StartNew();
            method = method ?? HttpMethod.Get;
            try
            {
                // A leading slash is trimmed, so "/User/Info" and "User/Info" reach the same URL.
                // There is no 401 handling or retry; the raw status is returned as it came.
                using var req = new HttpRequestMessage(method, apiBaseURL + route.TrimStart('/'));
                req.Headers.Add("Authorization", BearerToken);
                req.Headers.Add("ZtVersion", clsHelper.defaultAppVersion);
                if (jsonBody != null)
                    req.Content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");
                using var resp = await client.SendAsync(req);
                var body = await resp.Content.ReadAsStringAsync();
                ApiDebugStore.Record("backend", method.Method, route, (int)resp.StatusCode, resp.IsSuccessStatusCode, sw.ElapsedMilliseconds, jsonBody, body);
                return ((int?)resp.StatusCode, body, sw.ElapsedMilliseconds, null);
            }
            catch (Exception ex)
            {
                // A failure gives a null status plus the exception message; nothing is thrown to
                // the caller.
                ApiDebugStore.Record("backend", method.Method, route, null, false, sw.ElapsedMilliseconds, jsonBody, null, ex.Message);
                return (null, null, sw.ElapsedMilliseconds, ex.Message);
            }
        }

        /// <summary>
        /// Shared sender for GET, DELETE and PATCH: every parameter goes in the query string, never
        /// in a body. Returns default(T) when a 401 can't be refreshed. Every other failure is
        /// rethrown as a plain Exception whose message starts with "Request error:", "Error: The
        /// request timed out." or "An unexpected error occurred:", with no InnerException.
        /// </summary>
        private static async Task<T> GetApiDataAsync<T>(string url, Dictionary<string, string> queryParams, HttpMethod method = null)
        {
            var __sw = Stopwatch.StartNew();
            method = method ?? HttpMethod.Get;
            try
            {
                string queryUrl = BuildUrlWithQueryParams(apiBaseURL + url, queryParams);
                using (var requestMessage = new HttpRequestMessage(method, queryUrl))
                {
                    // Routes containing "signup" in any case go out without Authorization and
                    // ZtVersion. Every other route gets the Bearer header, which reads "Bearer "
                    // alone when no JWT is stored.
                    if (!url.Contains("signup", StringComparison.OrdinalIgnoreCase))
                    {
                        requestMessage.Headers.Add("Authorization", BearerToken);
                        requestMessage.Headers.Add("ZtVersion", clsHelper.defaultAppVersion);
                    }
                    HttpResponseMessage response;
                    try {
                        response = await client.SendAsync(requestMessage);
                    } catch (Exception __fEx) {
                        // A send failure is recorded for the debug panel, then rethrown to the
                        // catches below.
                        ApiDebugStore.Record("backend", method.Method, url, null, false, __sw.ElapsedMilliseconds, queryParams, null, __fEx.Message);
                        throw;
                    }
                    // The body is read once here for the debug record; a failed read is ignored
                    // and recorded as null.
                    string __resp = null; try { __resp = await response.Content.ReadAsStringAsync(); } catch { }
                    ApiDebugStore.Record("backend", method.Method, url, (int)response.StatusCode, response.IsSuccessStatusCode, __sw.ElapsedMilliseconds, queryParams, __resp);
                    // On a 401, a refresh is tried once per async flow. If it succeeds, the same
                    // call is repeated with the new token; otherwise the login window opens and
                    // default (null for reference types) comes back instead of an exception.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        bool refreshed = !_refreshedThisRequest.Value
                            && await clsHelper.RefreshJwtAtDayStartAsync("api-401");
                        _refreshedThisRequest.Value = true;
                        if (refreshed)
                            return await GetApiDataAsync<T>(url, queryParams, method);

                        clsHelper.OpenLoginWindow();
                        return default;
                    }
                    // Any other non-2xx status throws HttpRequestException with StatusCode set,
                    // which the catch below rewraps with only its message.
                    response.EnsureSuccessStatusCode();
                    // Reading again works because SendAsync's default completion option buffers
                    // the whole body.
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    // Default options compare names case-sensitively, so JSON property names must
                    // match T's property names exactly.
                    return JsonSerializer.Deserialize<T>(jsonResponse);
                }
            }
            catch (HttpRequestException ex)
            {
                throw new Exception($"Request error: {ex.Message}");
            }
            catch (TaskCanceledException)
            {
                throw new Exception($"Error: The request timed out.");
            }
            catch (Exception ex)
            {
                // Exceptions from the nested retry are already wrapped and get wrapped again, so a
                // failure after a refresh reads "An unexpected error occurred: Request error: …".
                throw new Exception($"An unexpected error occurred: {ex.Message}");
            }
        }
        /// <summary>
        /// POST sender for a JSON body. "signup" routes get no headers. Other routes get ZtVersion
        /// when it is set, plus a Bearer header when a JWT is stored, except on RefreshToken
        /// routes. A 401 from Authenticate returns the server's reply; other 401s follow
        /// GetApiDataAsync's refresh, retry or login path.
        /// </summary>
        private static async Task<TResponse> PostApiDataAsync<TRequest, TResponse>(string url, TRequest data)
        {
            var __sw = Stopwatch.StartNew();
            try
            {
                string fullUrl = apiBaseURL + url;
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, fullUrl))
                {
                    if (!url.Contains("signup", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!url.Contains("RefreshToken") && !String.IsNullOrWhiteSpace(clsHelper.defaultJWTToken))
                        {
                            requestMessage.Headers.Add("Authorization", BearerToken);
                        }
                        if (!String.IsNullOrWhiteSpace(clsHelper.defaultAppVersion))
                        {
                            requestMessage.Headers.Add("ZtVersion", clsHelper.defaultAppVersion);
                        }
                    }

                    // Example of the trimming below: a one-element List<UserAnalysisModel>
                    // serializes to [{…}] and the range strips the outer brackets, leaving {…}.
                    // Two elements stay [{…},{…}], and a one-element [5] for Prompt/ResetOrder is
                    // kept whole.
                    var jsonString = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = false });
                    
                    // A one-item list payload such as SaveUserAnalysis is unwrapped to its bare
                    // object; a longer list goes as a JSON array. Only these two routes keep a
                    // one-item array.
                    if (url != "Prompt/ResetOrder" && url != "Setup/SaveSpecialWordsV2" && data is System.Collections.IList { Count: 1 })
                        jsonString = jsonString[1..^1];
                    requestMessage.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");

                    HttpResponseMessage response;
                    try {
                        response = await client.SendAsync(requestMessage);
                    } catch (Exception __fEx) {
                        ApiDebugStore.Record("backend", "POST", url, null, false, __sw.ElapsedMilliseconds, jsonString, null, __fEx.Message);
                        throw;
                    }
                    string __resp = null; try { __resp = await response.Content.ReadAsStringAsync(); } catch { }
                    // The debug record gets the final JSON text, after any unwrapping.
                    ApiDebugStore.Record("backend", "POST", url, (int)response.StatusCode, response.IsSuccessStatusCode, __sw.ElapsedMilliseconds, jsonString, __resp);

                    // Unambiguous login-failure trace: HTTP status + the server's message, so a support
                    // log reads "401/Invalid credentials" vs "500/stack trace" and "wrong version" vs "down".
                    if (!response.IsSuccessStatusCode && (url.Contains("signup", StringComparison.OrdinalIgnoreCase) || url.Contains("Authenticate", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Only the first 1,000 characters of the reply are logged.
                        ExceptionLogger.Log($"[LOGIN-FLOW] ← HTTP {(int)response.StatusCode} {response.ReasonPhrase} in {__sw.ElapsedMilliseconds}ms | {fullUrl} | body={(__resp?.Length > 1000 ? __resp.Substring(0, 1000) : __resp)}", null, clsHelper.MessageDisplayLevel.Error);
                    }

                    // A 401 from sign-in refuses the credentials, not an expired session: the
                    // server's reply, with its message, goes back to the caller.
                    if (response.StatusCode == HttpStatusCode.Unauthorized && url.Contains("Authenticate", StringComparison.OrdinalIgnoreCase))
                        return JsonSerializer.Deserialize<TResponse>(__resp);

                    // A 401 on a RefreshToken route skips this block and reaches
                    // EnsureSuccessStatusCode, so it throws instead of starting another refresh.
                    if (response.StatusCode == HttpStatusCode.Unauthorized
                       && !url.Contains("RefreshToken"))
                    {
                        bool refreshed = !_refreshedThisRequest.Value
                            && await clsHelper.RefreshJwtAtDayStartAsync("api-401");
                        _refreshedThisRequest.Value = true;
                        if (refreshed)
                            return await PostApiDataAsync<TRequest, TResponse>(url, data);

                        clsHelper.OpenLoginWindow();
                        return default;
                    }

                    response.EnsureSuccessStatusCode();
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<TResponse>(jsonResponse);
                }
            }
            catch (HttpRequestException ex)
            {
                throw new Exception($"Request error: {ex.Message}");
            }
            catch (TaskCanceledException)
            {
                throw new Exception($"Error: The request timed out.");
            }
            catch (Exception ex)
            {
                throw new Exception($"An unexpected error occurred: {ex.Message}");
            }
        }

        // POST /api/Misc/ReportAnIssue: a JSON body of Type/Remark/FileName/FileBase64, with the
        // log file inlined as base64. The content is built by a factory so a retried request
        // (after a JWT refresh) gets a fresh, streamable body.
        private static async Task<TResponse> PostReportAnIssueJsonAsync<TResponse>(string url, Func<HttpContent> contentFactory)
        {
            try
            {
                string fullUrl = apiBaseURL + url;
                using (var request = new HttpRequestMessage(HttpMethod.Post, fullUrl))
                {
                    // Bearer is set unconditionally, even when no JWT is stored.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", clsHelper.defaultJWTToken);
                    request.Headers.Add("ZtVersion", clsHelper.defaultAppVersion);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // Each attempt gets fresh content from the factory; disposing the request
                    // disposes that content with it.
                    request.Content = contentFactory();

                    // This route writes no debug-store record, unlike the generic senders.
                    var response = await client.SendAsync(request);

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        bool refreshed = !_refreshedThisRequest.Value
                            && await clsHelper.RefreshJwtAtDayStartAsync("api-401");
                        _refreshedThisRequest.Value = true;
                        if (refreshed)
                            return await PostReportAnIssueJsonAsync<TResponse>(url, contentFactory);

                        clsHelper.OpenLoginWindow();
                        // Unlike GetApiDataAsync, an unrefreshed 401 throws; the catch below logs
                        // it and rethrows it unchanged.
                        throw new UnauthorizedAccessException("JWT expired");
                    }

                    var responseBody = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                        throw new Exception($"API Error {(int)response.StatusCode}: {responseBody}");

                    return JsonSerializer.Deserialize<TResponse>(
                        responseBody,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                    );
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("ReportAnIssue failed", ex, clsHelper.MessageDisplayLevel.Error);
                // A bare throw keeps the original exception type and stack, so the caller sees
                // UnauthorizedAccessException, HttpRequestException or TaskCanceledException as it
                // was thrown.
                throw;
            }
        }

        /// <summary>
        /// POST sender used for User/Info. Unlike the other wrappers, its rethrown exceptions keep
        /// the original as InnerException, and VerifyUser classifies failures from that.
        /// </summary>
        private static async Task<TResponse> PostApiGetDataAsync<TResponse>(string url)
        {
            var __sw = Stopwatch.StartNew();
            try
            {
                string fullUrl = apiBaseURL + url;
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, fullUrl))
                {
                    if (!url.Contains("signup", StringComparison.OrdinalIgnoreCase))
                    {
                        requestMessage.Headers.Add("Authorization", BearerToken);
                        requestMessage.Headers.Add("ZtVersion", clsHelper.defaultAppVersion);
                    }

                    var jsonString = JsonSerializer.Serialize(new JsonSerializerOptions { WriteIndented = false });
                    jsonString = jsonString.Replace("[", "").Replace("]", "");
                    requestMessage.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");

                    var response = await client.SendAsync(requestMessage);

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        bool refreshed = !_refreshedThisRequest.Value
                            && await clsHelper.RefreshJwtAtDayStartAsync("api-401");
                        _refreshedThisRequest.Value = true;
                        if (refreshed)
                            return await PostApiGetDataAsync<TResponse>(url);

                        // The login window opens in both cases. A transient refresh failure then
                        // throws an HttpRequestException without StatusCode, which VerifyUser
                        // counts as a network failure.
                        bool transient = clsHelper.LastRefreshFailedTransiently;
                        clsHelper.OpenLoginWindow();
                        if (transient)
                            throw new HttpRequestException("Session refresh failed transiently (network/server) — session kept");
                        // Explicit auth rejection → fall through to the normal error handling below
                    }

                    var responseBody = await response.Content.ReadAsStringAsync();
                    // Recorded with a null request body for the debug panel.
                    ApiDebugStore.Record("backend", "POST", url, (int)response.StatusCode, response.IsSuccessStatusCode, __sw.ElapsedMilliseconds, null, responseBody);

                    // Log the raw status + body so a failed call shows its cause in the log.
                    if (!response.IsSuccessStatusCode)
                    {
                        ExceptionLogger.Log($"[API] ← HTTP {(int)response.StatusCode} {response.ReasonPhrase} | {fullUrl} | body={(responseBody?.Length > 1000 ? responseBody.Substring(0, 1000) : responseBody)}", null, clsHelper.MessageDisplayLevel.Error);
                    }

                    // An explicit auth rejection reaches here still at 401 and throws an
                    // HttpRequestException whose StatusCode is 401, so VerifyUser reports
                    // networkFailure=false.
                    response.EnsureSuccessStatusCode();
                    return JsonSerializer.Deserialize<TResponse>(responseBody);
                }
            }
            catch (HttpRequestException ex)
            {
                throw new Exception($"Request error: {ex.Message}", ex);
            }
            catch (TaskCanceledException ex)
            {
                throw new Exception($"Error: The request timed out.", ex);
            }
            catch (Exception ex)
            {
                throw new Exception($"An unexpected error occurred: {ex.Message}", ex);
            }
        }

        private static async Task<TResponse> PostApiDataAsyncForSaveUserConfig<TRequest, TResponse>(string url, string pSaveData, string pType)
        {
            var __sw = Stopwatch.StartNew();
            try
            {
                var uriBuilder = new UriBuilder($"{apiBaseURL}{url}");
                var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                query["pSaveData"] = string.IsNullOrEmpty(pSaveData) ? "" : pSaveData;
                query["pType"] = pType;
                // Both values travel in the query of a body-less POST. The collection from
                // ParseQueryString URL-encodes on ToString, so "a b&c" is sent as a+b%26c, and a
                // null pSaveData is sent as an empty value.
                uriBuilder.Query = query.ToString();
                var requestUrl = uriBuilder.ToString();

                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUrl))
                {
                    if (!url.Contains("signup", StringComparison.OrdinalIgnoreCase))
                    {
                        requestMessage.Headers.Add("Authorization", BearerToken);
                        requestMessage.Headers.Add("ZtVersion", clsHelper.defaultAppVersion);
                    }

                    requestMessage.Content = null;
                    var response = await client.SendAsync(requestMessage);

                    // If a 401 can't be refreshed, the login window opens and execution carries
                    // on. EnsureSuccessStatusCode then throws for the 401, and the caller gets the
                    // wrapped exception.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        bool refreshed = !_refreshedThisRequest.Value
                            && await clsHelper.RefreshJwtAtDayStartAsync("api-401");
                        _refreshedThisRequest.Value = true;
                        if (refreshed)
                            return await PostApiDataAsyncForSaveUserConfig<TResponse, TResponse>(url, pSaveData, pType);
                        clsHelper.OpenLoginWindow();
                    }

                    var responseBody = await response.Content.ReadAsStringAsync();
                    // The raw pSaveData is recorded as the request for the debug panel.
                    ApiDebugStore.Record("backend", "POST", url, (int)response.StatusCode, response.IsSuccessStatusCode, __sw.ElapsedMilliseconds, pSaveData, responseBody);
                    response.EnsureSuccessStatusCode();
                    return JsonSerializer.Deserialize<TResponse>(responseBody);
                }
            }
            catch (HttpRequestException ex)
            {
                throw new Exception("Request error: " + ex.Message);
            }
            catch (TaskCanceledException)
            {
                throw new Exception("Error: The request timed out.");
            }
            catch (Exception ex)
            {
                throw new Exception("An unexpected error occurred: " + ex.Message);
            }
        }

        // Posts pSaveData as a JSON string body; same auth and ZtVersion headers as the sibling helpers.
        private static async Task<TResponse> PostApiDataAsyncForSaveSpecialWords<TResponse>(string url, string pSaveData)
        {
            var __sw = Stopwatch.StartNew();
            try
            {
                // This method sends through its own HttpClient, which has no TimeZoneQueryHandler,
                // so the timezone parameter is added here directly.
                string requestUrl = AddTimeZoneQuery(apiBaseURL + url);

                // A new client for each call, disposed afterwards, so its connection is not pooled
                // with the shared client's connections.
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", clsHelper.defaultJWTToken);
                    client.DefaultRequestHeaders.Add("ZtVersion", clsHelper.defaultAppVersion);
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // Serializing a string gives a JSON string literal: a,b becomes "a,b" with the
                    // quotes included, and inner quotes are escaped.
                    string jsonBody = JsonSerializer.Serialize(pSaveData);

                    using (var content = new StringContent(jsonBody, Encoding.UTF8, "application/json"))
                    using (var response = await client.PostAsync(requestUrl, content))
                    {
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            bool refreshed = !_refreshedThisRequest.Value
                                && await clsHelper.RefreshJwtAtDayStartAsync("api-401");
                            _refreshedThisRequest.Value = true;
                            if (refreshed)
                                return await PostApiDataAsyncForSaveSpecialWords<TResponse>(url, pSaveData);
                            clsHelper.OpenLoginWindow();
                            throw new UnauthorizedAccessException("JWT expired");
                        }

                        var responseBody = await response.Content.ReadAsStringAsync();
                        ApiDebugStore.Record("backend", "POST", url, (int)response.StatusCode, response.IsSuccessStatusCode, __sw.ElapsedMilliseconds, pSaveData, responseBody);
                        if (!response.IsSuccessStatusCode)
                            throw new Exception($"API Error: {response.StatusCode} - {responseBody}");

                        return JsonSerializer.Deserialize<TResponse>(
                            responseBody,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException and TaskCanceledException are wrapped;
                // UnauthorizedAccessException, the "API Error" exception and any other exception
                // reach the caller unchanged.
                throw new Exception("Request error: " + ex.Message, ex);
            }
            catch (TaskCanceledException)
            {
                throw new Exception("Error: The request timed out.");
            }
        }

        //Express Mode
        private static async Task<TResponse> PostApiDataAsyncForExpressMode<TRequest, TResponse>(string url, bool pSaveData, string pType)
        {
            var __sw = Stopwatch.StartNew();
            try
            {
                // Construct the full URL with query parameters
                var uriBuilder = new UriBuilder($"{apiBaseURL}{url}");
                var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                query["pDeviceType"] = pType;
                // bool.ToString gives "True" or "False", and lowering yields status=true or
                // status=false. Example: (true, "Desktop") becomes
                // ?pDeviceType=Desktop&status=true on a PATCH with no body.
                query["status"] = pSaveData.ToString().ToLower();
                uriBuilder.Query = query.ToString();
                var requestUrl = uriBuilder.ToString(); // Final URL

                using (var requestMessage = new HttpRequestMessage(HttpMethod.Patch, requestUrl))
                {
                    if (!url.Contains("signup", StringComparison.OrdinalIgnoreCase))
                    {
                        requestMessage.Headers.Add("Authorization", BearerToken);
                        requestMessage.Headers.Add("ZtVersion", clsHelper.defaultAppVersion);
                    }

                    // Note: The body content is set to null since all parameters are in the URL
                    requestMessage.Content = null;

                    // Send the request
                    var response = await client.SendAsync(requestMessage);

                    // Handle unauthorized response
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        bool refreshed = !_refreshedThisRequest.Value
                            && await clsHelper.RefreshJwtAtDayStartAsync("api-401");
                        _refreshedThisRequest.Value = true;
                        if (refreshed)
                            return await PostApiDataAsyncForExpressMode<TResponse, TResponse>(url, pSaveData, pType);
                        // As in PostApiDataAsyncForSaveUserConfig, an unrefreshed 401 falls
                        // through, and EnsureSuccessStatusCode then throws for it.
                        clsHelper.OpenLoginWindow();
                    }

                    // Read and deserialize the response
                    var responseBody = await response.Content.ReadAsStringAsync();
                    ApiDebugStore.Record("backend", "PATCH", url, (int)response.StatusCode, response.IsSuccessStatusCode, __sw.ElapsedMilliseconds, $"status={pSaveData}; type={pType}", responseBody);
                    response.EnsureSuccessStatusCode();
                    return JsonSerializer.Deserialize<TResponse>(responseBody);
                }
            }
            catch (HttpRequestException ex)
            {
                throw new Exception("Request error: " + ex.Message);
            }
            catch (TaskCanceledException)
            {
                throw new Exception("Error: The request timed out.");
            }
            catch (Exception ex)
            {
                throw new Exception("An unexpected error occurred: " + ex.Message);
            }
        }
        #endregion audio api

        /// <summary>
        /// Read on each use, so a refreshed JWT is picked up by the next request, including the
        /// retry after a 401.
        /// </summary>
        private static string BearerToken
        {
            get { return "Bearer " + clsHelper.defaultJWTToken; }
        }
        /// <summary>
        /// A null or empty dictionary returns baseUrl unchanged. Example: {pId: "5", pDeviceType:
        /// "a b"} gives baseUrl?pId=5&amp;pDeviceType=a%20b, with pairs in dictionary enumeration
        /// order. baseUrl must not already carry a query, since "?" is always added.
        /// </summary>
        private static string BuildUrlWithQueryParams(string baseUrl, Dictionary<string, string> queryParams)
        {
            if (queryParams == null || queryParams.Count == 0)
            {
                return baseUrl;
            }

            // Construct the query string
            var queryString = new List<string>();
            foreach (var param in queryParams)
            {
                // Encode the key and value to make them URL-safe
                string encodedKey = Uri.EscapeDataString(param.Key);
                // A null value makes Uri.EscapeDataString throw ArgumentNullException, which the
                // calling sender rewraps.
                string encodedValue = Uri.EscapeDataString(param.Value);
                queryString.Add($"{encodedKey}={encodedValue}");
            }

            // Combine the base URL with the query string
            return $"{baseUrl}?{string.Join("&", queryString)}";
        }

        #region AudioApi

        private static async Task<string> PostMultipartAudioAsync(string url, string audioFilePath, CancellationToken cancellationToken)
        {
            // The route already carries its query from AudioToText, so TimeZoneQueryHandler
            // appends the timezone with '&'.
            string fullUrl = $"{apiBaseURL}{url}";
            var __sw = Stopwatch.StartNew();
            try
            {
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, fullUrl))
                {
                    // Add authorization headers
                    if (!url.Contains("signup", StringComparison.OrdinalIgnoreCase))
                    {
                        requestMessage.Headers.Add("Authorization", BearerToken);
                        requestMessage.Headers.Add("ZtVersion", clsHelper.defaultAppVersion);
                    }

                    // Create multipart form data
                    using (var formData = new MultipartFormDataContent())
                    {
                        // Pick the content type from the file extension
                        string contentType = Path.GetExtension(audioFilePath).ToLowerInvariant() switch
                        {
                            ".mp3" => "audio/mpeg",
                            ".wav" => "audio/wav",
                            _ => "application/octet-stream"
                        };

                        // The whole file is read into memory before sending. A missing file throws
                        // FileNotFoundException, which the last catch turns into φ4φ. The read
                        // honours the token, so a cancel during the read gives φ2φ.
                        byte[] fileBytes = await File.ReadAllBytesAsync(audioFilePath, cancellationToken);
                        var fileContent = new ByteArrayContent(fileBytes);
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);

                        // Add the content to the form data
                        formData.Add(fileContent, "audio", Path.GetFileName(audioFilePath));
                        // formData is disposed by its own using block, after the response has been
                        // read.
                        requestMessage.Content = formData;

                        // Send the request
                        var response = await client.SendAsync(requestMessage, HttpCompletionOption.ResponseContentRead, cancellationToken);
                        cancellationToken.ThrowIfCancellationRequested(); // Check cancellation

                        // The body is read and recorded before the status check, so a failed 401
                        // attempt appears in the debug store before any retry.
                        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
                        ApiDebugStore.Record("backend", "POST", url, (int)response.StatusCode, response.IsSuccessStatusCode, __sw.ElapsedMilliseconds,
                            "[multipart audio]", responseBody, null, new Dictionary<string, object> { { "file", Path.GetFileName(audioFilePath) }, { "bytes", fileBytes.Length } });

                        // Handle different status codes
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            bool refreshed = !_refreshedThisRequest.Value
                                && await clsHelper.RefreshJwtAtDayStartAsync("api-401");
                            _refreshedThisRequest.Value = true;
                            // The retry reads the file again and builds a new multipart body,
                            // because the first body has already been sent.
                            if (refreshed)
                                return await PostMultipartAudioAsync(url, audioFilePath, cancellationToken);

                            clsHelper.OpenLoginWindow();
                            return "φ401φUnauthorized. Please login again.";
                        }

                        if (!response.IsSuccessStatusCode)
                        {
                            // Example: a 500 with body "oops" returns "φ500φoops".
                            return $"φ{(int)response.StatusCode}φ{responseBody}";
                        }

                        return responseBody;
                    }
                }
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // TaskCanceledException derives from OperationCanceledException, so this catch has
                // to come first. A timeout lands here and reports φ1φ; a caller cancel reaches φ2φ.
                return "φ1φThe request timed out. Please try again later.";
            }
            catch (OperationCanceledException)
            {
                return "φ2φThe operation was canceled.";
            }
            catch (HttpRequestException ex) when (ex.InnerException is TimeoutException)
            {
                // An HttpRequestException caused by a TimeoutException maps to φ3φ; any other
                // HttpRequestException falls through to φ4φ.
                return $"φ3φHTTP Request Error: {ex.Message}";
            }
            catch (Exception ex)
            {
                return $"φ4φAn unexpected error occurred: {ex.Message}";
            }
        }

        /// <summary>
        /// POSTs a text-only chat completion JSON body. Returns the raw response body, or an error
        /// string prefixed with φcodeφ (1 = timeout, 2 = canceled, 3 = HTTP error, 4 = other, else the HTTP status).
        /// </summary>
        private static async Task<string> PostTextOnlyChatCompletionAsync(string url, string jsonBody, CancellationToken cancellationToken)
        {
            string fullUrl = $"{apiBaseURL}{url}";
            var __sw = Stopwatch.StartNew();
            try
            {
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, fullUrl))
                {
                    requestMessage.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                    if (!url.Contains("signup", StringComparison.OrdinalIgnoreCase))
                    {
                        requestMessage.Headers.Add("Authorization", BearerToken);
                        requestMessage.Headers.Add("ZtVersion", clsHelper.defaultAppVersion);
                    }

                    // Unlike the audio sender, the response is disposed once its body has been
                    // read.
                    using (var response = await client.SendAsync(requestMessage, HttpCompletionOption.ResponseContentRead, cancellationToken))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
                        ApiDebugStore.Record("backend", "POST", url, (int)response.StatusCode, response.IsSuccessStatusCode, __sw.ElapsedMilliseconds, jsonBody, responseBody);
                        // Logged for every status, failures included, with the total elapsed time.
                        ExceptionLogger.Log($"[CHAT-MS] {__sw.ElapsedMilliseconds}ms | status={(int)response.StatusCode}", null, clsHelper.MessageDisplayLevel.Info);

                        // The 401 check runs after the body was read and recorded, so the rejected
                        // attempt appears in the debug store before any retry.
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            bool refreshed = !_refreshedThisRequest.Value
                                && await clsHelper.RefreshJwtAtDayStartAsync("api-401");
                            _refreshedThisRequest.Value = true;
                            if (refreshed)
                                return await PostTextOnlyChatCompletionAsync(url, jsonBody, cancellationToken);

                            clsHelper.OpenLoginWindow();
                            return "φ401φUnauthorized. Please login again.";
                        }

                        if (!response.IsSuccessStatusCode)
                        {
                            return $"φ{(int)response.StatusCode}φ{responseBody}";
                        }

                        return responseBody;
                    }
                }
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return "φ1φThe request timed out. Please try again later.";
            }
            catch (OperationCanceledException)
            {
                return "φ2φThe operation was canceled.";
            }
            catch (HttpRequestException ex)
            {
                // Every HttpRequestException maps to φ3φ here, not only timeouts as in
                // PostMultipartAudioAsync.
                return $"φ3φHTTP Request Error: {ex.Message}";
            }
            catch (Exception ex)
            {
                return $"φ4φAn unexpected error occurred: {ex.Message}";
            }
        }

        /// <summary>
        /// Streams the report-an-issue JSON body:
        /// {"Type":"…","Remark":"…","FileName":"&lt;basename&gt;","FileBase64":"&lt;base64 of log&gt;"}.
        /// The log is base64-encoded while it is written, so it is never held in memory as a whole.
        /// </summary>
        private sealed class ReportIssueJsonContent : HttpContent
        {
            /// <summary>
            /// UTF-8 without a byte-order mark, so no BOM bytes are added and the byte count of
            /// head and tail stays exact.
            /// </summary>
            private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
            /// <summary>
            /// Closes the FileBase64 string and the outer object.
            /// </summary>
            private static readonly byte[] Tail = Utf8.GetBytes("\"}");

            private readonly byte[] _head;
            private readonly string _logFilePath;
            /// <summary>
            /// File size captured at construction. The body encodes exactly this many bytes: a
            /// longer file is cut off and a shorter one is padded.
            /// </summary>
            private readonly long _fileLen;

            public ReportIssueJsonContent(string type, string remark, string fileName, string logFilePath)
            {
                _logFilePath = logFilePath;
                // Zero when there is no path or the file doesn't exist, which leaves FileBase64
                // empty.
                _fileLen = !string.IsNullOrEmpty(logFilePath) && File.Exists(logFilePath)
                    ? new FileInfo(logFilePath).Length
                    : 0;

                // Each value goes through JsonSerializer.Serialize, which adds the quotes and
                // escaping. The head stops right after the opening quote of FileBase64. Example:
                // type "Bug" starts the body as {"Type":"Bug","Remark":…
                _head = Utf8.GetBytes(
                    "{\"Type\":" + JsonSerializer.Serialize(type ?? string.Empty)
                    + ",\"Remark\":" + JsonSerializer.Serialize(remark ?? string.Empty)
                    + ",\"FileName\":" + JsonSerializer.Serialize(fileName ?? string.Empty)
                    + ",\"FileBase64\":\"");

                Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = Utf8.WebName }; //charset=utf-8
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                await stream.WriteAsync(_head, 0, _head.Length);

                // Body bytes must equal the length TryComputeLength below promised, byte for byte.
                // If the file shrank between submission and send (or vanished), the remainder
                // degrades to space characters — wrong file content beats a broken request.
                if (_fileLen > 0)
                {
                    // leaveOpen keeps the request stream open when the base64 stream is disposed,
                    // so Tail can still be written afterwards. FileShare.ReadWrite lets the log be
                    // read while another writer still has it open.
                    using (var b64 = new CryptoStream(stream, new ToBase64Transform(), CryptoStreamMode.Write, leaveOpen: true))
                    using (var fs = new FileStream(_logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var buf = new byte[81920];
                        long remaining = _fileLen;
                        while (remaining > 0)
                        {
                            // Reads never go past _fileLen, so bytes added after construction are
                            // left out.
                            int toRead = (int)Math.Min(buf.Length, remaining);
                            int n = await fs.ReadAsync(buf, 0, toRead);
                            if (n <= 0)
                            {
                                // Example: a file measured at 1,000 bytes that has shrunk to 900:
                                // the last read returns 0 with 100 bytes remaining, so 100 spaces
                                // are encoded in their place.
                                for (int i = 0; i < toRead; i++) buf[i] = 0x20;
                                await b64.WriteAsync(buf, 0, toRead);
                                remaining -= toRead;
                            }
                            else
                            {
                                await b64.WriteAsync(buf, 0, n);
                                remaining -= n;
                            }
                        }
                        // Writes the last one or two leftover bytes as a padded four-character
                        // group before the tail is written.
                        b64.FlushFinalBlock();
                    }
                }

                await stream.WriteAsync(Tail, 0, Tail.Length);
            }

            protected override bool TryComputeLength(out long length)
            {
                // Base64 length for n bytes is ceil(n/3)*4. Example: 10 bytes gives (10+2)/3 = 4
                // groups, so 16 characters, and the total is head bytes + 16 + 2 for the tail; 0
                // bytes gives head + 2. Returning true lets HttpClient send a Content-Length
                // header instead of chunked encoding.
                long b64Len = (_fileLen + 2) / 3 * 4;
                length = _head.Length + b64Len + Tail.Length;
                return true;
            }
        }
        #endregion AudioApi
    }
}
