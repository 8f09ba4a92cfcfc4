/*
 * Signs a user in against Microsoft's OAuth 2.0 endpoints, then loads their profile and
 * server-side settings into static fields of clsHelper. AuthenticateMicrosoftUser first tries a
 * token cached as JSON under AppFolderPath and refreshes it when it has expired. If that fails, it
 * runs an interactive authorization-code flow with PKCE and catches the browser redirect on a
 * loopback HttpListener. With an access token it reads name, email, id and photo from Microsoft
 * Graph, then writes them to config.ini and the default* fields. LoadPromptSettings needs
 * defaultUserAuth, which that sign-in sets; it verifies the user while the prompt list downloads
 * in parallel, and setPromptVariable copies the result into the default* settings.
 */
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using FendaNo.Helper;
using FendaNo.Model;

namespace FendaNo
{
    public static partial class clsHelper
    {
        /// <summary>
        /// Returns true only after Graph /me succeeds and the profile is saved. It returns false on
        /// a callback timeout, an OAuth error or denial, a failed code exchange, or any exception
        /// caught by the outer handler, which also shows a message. A cached access token that has
        /// not yet expired skips both the refresh request and the browser.
        /// </summary>
        public static async Task<bool> AuthenticateMicrosoftUser()
        {
            try
            {
                //1. Create the Config Directory
                if (!Directory.Exists(AppFolderPath))
                {
                    Directory.CreateDirectory(AppFolderPath);
                }

                //2. Create the Token Directory
                string tokenPath = System.IO.Path.Combine(AppFolderPath, "token.json");
                // tokenPath is a directory named token.json, and the real file sits inside it,
                // e.g.
                // AppFolderPath\token.json\Microsoft.Apis.Auth.OAuth2.Responses.TokenResponse-user.
                string tokenFilePath = System.IO.Path.Combine(tokenPath, "Microsoft.Apis.Auth.OAuth2.Responses.TokenResponse-user");
                if (!Directory.Exists(tokenPath))
                {
                    Directory.CreateDirectory(tokenPath);
                }

                // These start null. An accessToken that is still null or empty after the cache and
                // refresh steps is what starts the interactive flow.
                string? accessToken = null;
                string? accessTokenId = null;
                string? refreshToken = null;

                DateTime? expiresAt = null;

                //5. check the token validity
                if (File.Exists(tokenFilePath))
                {
                    try
                    {
                        // A corrupt file that fails to parse leaves every local null, so the
                        // interactive flow runs. If the date or number parse below throws instead,
                        // accessToken and refreshToken are already set but expiresAt stays null,
                        // which forces a refresh.
                        JObject tokenObj = JObject.Parse(File.ReadAllText(tokenFilePath));
                        accessToken = tokenObj["access_token"]?.ToString();
                        refreshToken = tokenObj["refresh_token"]?.ToString();

                        // Expiry is known only when both fields exist. issued_at is not part of
                        // the token endpoint's reply; this method stamps it on every save.
                        // Example: issued_at 10:00 UTC with expires_in 3600 gives an expiresAt of
                        // 11:00.
                        if (tokenObj["expires_in"] != null && tokenObj["issued_at"] != null)
                        {
                            DateTime issuedAt = DateTime.Parse(tokenObj["issued_at"].ToString());
                            int expiresIn = int.Parse(tokenObj["expires_in"].ToString());
                            expiresAt = issuedAt.AddSeconds(expiresIn);
                            accessTokenId = tokenObj["id_token"]?.ToString();
                            // The cached id_token becomes defaultUserAuthId at once; a successful
                            // refresh below overwrites it.
                            defaultUserAuthId = accessTokenId;
                        }
                    }
                    catch (Exception jsonEx)
                    {
                        ExceptionLogger.Log("[AUTH-MICROSOFT] Failed to parse existing token JSON", jsonEx, MessageDisplayLevel.Warning);
                    }
                }

                // 5b. If refresh_token present, request new access token WITHOUT opening browser
                if (!string.IsNullOrEmpty(refreshToken))
                {
                    // Refresh runs only when the expiry is unknown or already past. A token that
                    // has not expired is reused with no network call.
                    if (expiresAt == null || expiresAt < DateTime.UtcNow)
                    {
                        try
                        {
                            using HttpClient client = new HttpClient
                            {
                                Timeout = TimeSpan.FromSeconds(10)
                            };

                            // A refresh_token grant sent with only the client id and no secret, as
                            // for a public client. offline_access in the scope asks the server to
                            // keep returning a refresh token.
                            FormUrlEncodedContent content = new FormUrlEncodedContent(new[]
                            {
                                new KeyValuePair<string, string>("client_id", _microsoftClientId),
                                new KeyValuePair<string, string>("refresh_token", refreshToken),
                                new KeyValuePair<string, string>("grant_type", "refresh_token"),
                                new KeyValuePair<string, string>("scope", "openid profile email User.Read offline_access")
                            });

                            // defaultMicrosoftLoginUrl must end with a path separator, because
                            // "token" and "authorize?" are appended directly.
                            HttpResponseMessage response = await client.PostAsync(defaultMicrosoftLoginUrl + "token", content);
                            string responseBody = await response.Content.ReadAsStringAsync();

                            // The body is parsed whatever the HTTP status; an error reply has no
                            // access_token and takes the else branch. A body that is not JSON
                            // throws a JSON exception, which the catch below treats as a
                            // non-network failure and deletes the file.
                            JObject newToken = JObject.Parse(responseBody);
                            if (newToken["access_token"] != null)
                            {
                                accessToken = newToken["access_token"].ToString();
                                newToken["refresh_token"] = newToken["refresh_token"]?.ToString() ?? refreshToken; // keep old refresh if not returned
                                // Stored so the next launch can compute expiresAt from expires_in.
                                newToken["issued_at"] = DateTime.UtcNow;

                                // The file is replaced with the whole new response, so a fresh
                                // id_token and expires_in take effect on the next launch.
                                File.WriteAllText(tokenFilePath, newToken.ToString());

                                // Keeps the previous id_token when the refresh reply carries none.
                                accessTokenId = newToken["id_token"]?.ToString() ?? accessTokenId;
                                defaultUserAuthId = accessTokenId;
                            }
                            else
                            {
                                // Refresh came back without an access_token (e.g. a revoked
                                // refresh_token). The dead token.json must not stay on disk, or
                                // every subsequent launch re-reads the same revoked refresh_token.
                                // The stale access token is dropped so this launch signs in interactively.
                                ExceptionLogger.Log("[AUTH-MICROSOFT] Refresh returned no access_token — deleting the dead token so this launch falls through to interactive sign-in and the next launch doesn't re-read a revoked refresh_token", null, MessageDisplayLevel.Warning);
                                accessToken = null;
                                try { File.Delete(tokenFilePath); } catch { /* best effort */ }
                            }
                        }
                        catch (Exception refreshEx)
                        {
                            // HttpClient reports its 10-second timeout as TaskCanceledException,
                            // so a timeout counts as a network failure. In that case accessToken
                            // keeps its cached value and goes on to the Graph request.
                            ExceptionLogger.Log("[AUTH-MICROSOFT] Token refresh failed", refreshEx, MessageDisplayLevel.Warning);
                            // A network failure keeps the token file and this launch's session; a revoked
                            // refresh_token must not linger on disk, and this launch then signs in interactively.
                            if (refreshEx is not HttpRequestException && refreshEx is not TaskCanceledException)
                            {
                                accessToken = null;
                                try { File.Delete(tokenFilePath); } catch { /* best effort */ }
                            }
                        }
                    }
                }

                // 6. If access_token is still null or invalid, run interactive flow
                if (string.IsNullOrEmpty(accessToken))
                {
                    // The redirect URI ends in "/" because HttpListener prefixes must. The same
                    // string is sent again in the code exchange, and the authorization server
                    // requires it to match the one in authUrl exactly.
                    int port = GetFreePort();
                    string redirectUri = $"http://localhost:{port}/";

                    using HttpListener listener = new HttpListener();
                    listener.Prefixes.Add(redirectUri);
                    listener.Start();

                    //6.1. Generate PKCE values
                    string codeVerifier;
                    using (var rng = RandomNumberGenerator.Create())
                    {
                        // 32 random bytes encode to 44 base64 characters with one "=", leaving a
                        // 43-character base64url verifier after padding is stripped. That is the
                        // minimum length PKCE allows.
                        byte[] randomBytes = new byte[32];
                        rng.GetBytes(randomBytes);
                        // URL-safe base64 without padding
                        codeVerifier = Convert.ToBase64String(randomBytes)
                            .Replace("+", "-").Replace("/", "_").Replace("=", "").Trim();
                    }

                    string codeChallenge;
                    using (var sha256 = System.Security.Cryptography.SHA256.Create())
                    {
                        // S256 challenge: the SHA-256 of the verifier, in base64url without
                        // padding, which is 43 characters for a 32-byte hash. The token endpoint
                        // hashes code_verifier from step 8 and compares it with this value.
                        byte[] challengeBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(codeVerifier));
                        codeChallenge = Convert.ToBase64String(challengeBytes)
                            .Replace("+", "-").Replace("/", "_").Replace("=", "").Trim();
                    }

                    //6.2. Open browser for login/consent directly with PKCE parameters
                    string authUrl = $"{defaultMicrosoftLoginUrl}authorize?" +
                                     $"response_type=code" +
                                     $"&client_id={_microsoftClientId}" +
                                     $"&redirect_uri={HttpUtility.UrlEncode(redirectUri)}" +
                                     $"&scope={HttpUtility.UrlEncode("openid profile email User.Read offline_access")}" +
                                     $"&prompt=select_account" +
                                     $"&code_challenge={codeChallenge}" +
                                     $"&code_challenge_method=S256";

                    // With UseShellExecute set, the URL opens in the user's default browser
                    // instead of being run as a program.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = authUrl,
                        UseShellExecute = true
                    });
                    ExceptionLogger.Log($"[AUTH-MICROSOFT] Consent browser opened on port {port} — waiting up to {defaultAuthTimeoutSeconds}s for callback", null, MessageDisplayLevel.Info);

                    //7. Wait for the callback, giving up after defaultAuthTimeoutSeconds so the
                    // app is not stranded when the user abandons the browser tab.
                    using CancellationTokenSource timeoutCts = new CancellationTokenSource();
                    // GetContextAsync accepts the first request that reaches the prefix, whatever
                    // its path or query. Only that one request is handled.
                    Task<HttpListenerContext> contextTask = listener.GetContextAsync();
                    Task timeoutTask = Task.Delay(TimeSpan.FromSeconds(defaultAuthTimeoutSeconds), timeoutCts.Token);
                    // A race between the callback and defaultAuthTimeoutSeconds. Example: with 120
                    // and no browser activity, the delay wins after two minutes.
                    Task winner = await Task.WhenAny(contextTask, timeoutTask);
                    if (winner == timeoutTask)
                    {
                        // No callback in time: stop the listener FIRST, then observe the
                        // pending GetContextAsync outcome so nothing is left unobserved.
                        listener.Stop();
                        // Stopping the listener makes the pending GetContextAsync fault. Reading
                        // t.Exception marks that exception observed, so it is not raised later as
                        // an unobserved task exception.
                        _ = contextTask.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                        // Return to login without an error dialog.
                        ExceptionLogger.Log("[AUTH-MICROSOFT] No callback within timeout (tab closed / abandoned) — returning to login", null, MessageDisplayLevel.Warning);
                        return false;
                    }
                    // Cancels the pending delay so its timer does not stay alive after the
                    // callback arrives.
                    timeoutCts.Cancel();
                    HttpListenerContext context = await contextTask;

                    string? code = context.Request.QueryString["code"];
                    string? oauthError = context.Request.QueryString["error"];
                    ExceptionLogger.Log($"[AUTH-MICROSOFT] Callback received (hasCode={!string.IsNullOrEmpty(code)}, error={(string.IsNullOrEmpty(oauthError) ? "none" : oauthError)})", null, MessageDisplayLevel.Info);

                    //7b. No code = consent ended with an OAuth error (e.g. access_denied) or a malformed request. Answer the browser, stop the listener and return
                    if (!string.IsNullOrEmpty(oauthError) || string.IsNullOrEmpty(code))
                    {
                        // The page returned when the consent screen sent an error or no code. The
                        // response is written and closed before the listener stops.
                        string deniedHtml = "<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"UTF-8\">" +
                                            "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
                                            "<title>Sign-in Cancelled</title></head>" +
                                            "<body style=\"margin:0;height:100vh;display:flex;flex-direction:column;justify-content:center;align-items:center;font-family:'Segoe UI',sans-serif;background:#f5f7fa;color:#333;text-align:center\">" +
                                            "<div><h1 style=\"font-size:26px;font-weight:600;margin:0 0 14px\">Sign-in Cancelled</h1>" +
                                            "<p style=\"font-size:16px;line-height:1.5;max-width:420px;margin:0 auto;color:#555\">You can now close this browser tab and return to the desktop application to try signing in again.</p>" +
                                            "</div></body></html>";
                        byte[] deniedBuffer = Encoding.UTF8.GetBytes(deniedHtml);
                        context.Response.ContentType = "text/html";
                        context.Response.ContentLength64 = deniedBuffer.Length;
                        context.Response.OutputStream.Write(deniedBuffer, 0, deniedBuffer.Length);
                        context.Response.OutputStream.Close();

                        // The pause gives the written response time to reach the browser before
                        // listener.Stop closes its connections. The same delay follows the success
                        // and failure pages.
                        await Task.Delay(DEFAULT_FIRST_WORD_TIMEOUT_MS);
                        listener.Stop();
                        ExceptionLogger.Log("[AUTH-MICROSOFT] Sign-in cancelled/denied at consent — returning to login (no app shutdown)", null, MessageDisplayLevel.Warning);
                        return false;
                    }

                    //8. Exchange Code for Token
                    FormUrlEncodedContent tokenRequest = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("code", code),
                        new KeyValuePair<string, string>("client_id", _microsoftClientId),
                        new KeyValuePair<string, string>("redirect_uri", redirectUri),
                        new KeyValuePair<string, string>("grant_type", "authorization_code"),
                        new KeyValuePair<string, string>("code_verifier", codeVerifier)
                    });

                    // Decides which page the browser tab gets and whether the method goes on to
                    // Graph or returns false.
                    bool tokenObtained = false;
                    try
                    {
                        using HttpClient client = new HttpClient
                        {
                            Timeout = TimeSpan.FromSeconds(15)
                        };

                        HttpResponseMessage tokenResponse = await client.PostAsync(defaultMicrosoftLoginUrl + "token", tokenRequest);
                        // Parsed regardless of status. A non-JSON body throws into the catch
                        // below, which logs it and leaves tokenObtained false.
                        JObject tokenObj = JObject.Parse(await tokenResponse.Content.ReadAsStringAsync());

                        if (tokenObj["access_token"] != null)
                        {
                            // Stamped for the same reason as in the refresh path, so step 5 can
                            // compute the expiry on the next launch.
                            tokenObj["issued_at"] = DateTime.UtcNow;
                            File.WriteAllText(tokenFilePath, tokenObj.ToString());

                            accessToken = tokenObj["access_token"]?.ToString();
                            accessTokenId = tokenObj["id_token"]?.ToString();
                            // MS returned a usable access_token — only NOW is the sign-in flow known-good.
                            tokenObtained = true;

                            // A missing id_token does not stop sign-in here; a null accessTokenId
                            // is carried into config.ini and defaultUserAuthId.
                            if (string.IsNullOrEmpty(accessTokenId))
                            {
                                ExceptionLogger.Log("[AUTH-MICROSOFT] ⚠ Token response has no id_token — server SignUp validates the id_token and will reject this login", null, MessageDisplayLevel.Warning);
                            }
                        }
                        else
                        {
                            ExceptionLogger.Log($"[AUTH-MICROSOFT] ❌ Token exchange failed: HTTP {(int)tokenResponse.StatusCode} | error={tokenObj["error"]} | description={tokenObj["error_description"]}", null, MessageDisplayLevel.Error);
                        }
                    }
                    catch (Exception exchangeEx)
                    {
                        ExceptionLogger.Log("[AUTH-MICROSOFT] ❌ Token exchange threw: " + exchangeEx.Message, exchangeEx, MessageDisplayLevel.Error);
                    }

                    //8b. Redirect browser tab only when login truly succeeded.
                    if (tokenObtained)
                    {
                        ExceptionLogger.Log("[AUTH-MICROSOFT] Access token obtained — redirecting browser to success page", null, MessageDisplayLevel.Info);
                        // Answers the callback with a 302 and no body, sending the tab to the
                        // success page.
                        context.Response.StatusCode = (int)HttpStatusCode.Found;
                        context.Response.RedirectLocation = "https://portal.example/signup-successful/";
                        context.Response.OutputStream.Close();

                        await Task.Delay(DEFAULT_FIRST_WORD_TIMEOUT_MS);
                        listener.Stop();
                    }
                    else
                    {
                        // Token exchange failed: show a branded fallback page in the
                        // browser, then surface an app-level error so the user understands.
                        byte[] failBuffer = Encoding.UTF8.GetBytes(AuthFailHtml);
                        context.Response.ContentType = "text/html";
                        context.Response.ContentLength64 = failBuffer.Length;
                        context.Response.OutputStream.Write(failBuffer, 0, failBuffer.Length);
                        context.Response.OutputStream.Close();

                        await Task.Delay(DEFAULT_FIRST_WORD_TIMEOUT_MS);
                        listener.Stop();
                        ExceptionLogger.Log("[AUTH-MICROSOFT] Token exchange returned no access_token — showing failure page, returning to login", null, MessageDisplayLevel.Warning);
                        // Only a failed exchange shows an in-app error. Timeouts and denials above
                        // return false with just a log entry.
                        ShowMessage(AuthFailAppMessage, MessageDisplayLevel.Error, 5);
                        return false;
                    }
                }

                //9. Fetch basic user info from Microsoft's root Graph API!
                HttpClient def = new HttpClient();
                def.Timeout = TimeSpan.FromSeconds(10);  // Hard cap: never hang on the API request

                using (HttpClient client = def)
                {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                    HttpResponseMessage response = await client.GetAsync(defaultMicrosoftGraphUrl + "me");

                    // A non-success status throws to the outer catch. The user sees the message,
                    // the method returns false, and no profile data is written.
                    if (!response.IsSuccessStatusCode)
                    {
                        // Surface the real Graph failure instead of letting
                        // JObject.Parse throw an opaque exception.
                        throw new Exception($"Graph /me request failed: HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
                    }

                    JObject userResponse = JObject.Parse(await response.Content.ReadAsStringAsync());

                    string fullName = userResponse["displayName"]?.ToString() ?? "";
                    // When mail is null, email falls back to userPrincipalName; either can leave
                    // email null.
                    string? email = userResponse["mail"]?.ToString() ?? userResponse["userPrincipalName"]?.ToString();
                    string? id = userResponse["id"]?.ToString();

                    //10. Download Microsoft profile photo ($value) and convert to Base64
                    string? profileImageBase64 = null;
                    try
                    {
                        // $value returns the raw image bytes. A non-success status or any
                        // exception leaves profileImageBase64 null, and the placeholder is used
                        // instead.
                        HttpResponseMessage photoResponse = await client.GetAsync(defaultMicrosoftGraphUrl + "me/photo/$value");
                        if (photoResponse.IsSuccessStatusCode)
                        {
                            byte[] photoBytes = await photoResponse.Content.ReadAsByteArrayAsync();
                            profileImageBase64 = Convert.ToBase64String(photoBytes);
                        }
                    }
                    catch
                    {
                        // Photo not accessible – fallback will apply below
                    }

                    if (string.IsNullOrWhiteSpace(profileImageBase64))
                    {
                        // drawing an avatar with the first letter of their first name if no custom photo exists
                        var placeholder = CreatePlaceholderImage(!string.IsNullOrEmpty(fullName) ? fullName[0].ToString().ToUpper() : "?");
                        profileImageBase64 = ConvertBitmapSourceToBase64(placeholder);
                    }

                    //11. Parse short name and save profile data into the local INI file
                    string userName = fullName;
                    // The short name is the text before the first space: "Ada Lovelace" gives
                    // "Ada". A name starting with a space splits to an empty first token, and
                    // that, like an empty name, becomes "User".
                    string userShortName = userName.Contains(" ") ? userName.Split(' ')[0] : userName;
                    if (string.IsNullOrEmpty(userShortName)) userShortName = "User";

                    // Writes six UserLogin keys and flushes them to config.ini before the statics
                    // are updated.
                    INIFile profileIni = new INIFile(System.IO.Path.Combine(AppFolderPath, "config.ini"));
                    profileIni.SetValue("UserLogin", "UserShortName", userShortName);
                    profileIni.SetValue("UserLogin", "UserName", userName);
                    profileIni.SetValue("UserLogin", "UserEmail", email);
                    profileIni.SetValue("UserLogin", "UserImage", profileImageBase64);
                    profileIni.SetValue("UserLogin", "UserAuth", id);
                    profileIni.SetValue("UserLogin", "UserAuthId", accessTokenId);
                    profileIni.Flush();

                    // defaultUserAuth gets the Graph id, which is the value LoadPromptSettings
                    // requires to be non-empty.
                    defaultUserShortName = userShortName;
                    defaultUserName = userName;
                    defaultUserEmail = email;
                    defaultUserImage = profileImageBase64;
                    defaultUserAuth = id;
                    defaultUserAuthId = accessTokenId;

                    return true;
                }

            }
            catch (Exception ex)
            {
                // Every unhandled failure above ends here: it shows a 5-second error, logs it, and
                // uploads details tagged with the current defaultUserId and device fields, which
                // may still hold values from an earlier session.
                ShowMessage("Error during Microsoft Sign-in: " + ex.Message, MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("[AUTH-MICROSOFT] ❌ Microsoft sign-in failed: " + ex.Message, ex, MessageDisplayLevel.Error);
                ExceptionLogger.LogData(defaultUserId, defaultDeviceType, defaultDeviceModel, "AuthenticateMicrosoftUser",
                    (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                    "An Error occured during the Microsoft Authentication.");

                return false;
            }
        }

        // Removes every cached account from the given client application.
        private static async Task HandleMicrosoftLoginCanceledAsync(Microsoft.Identity.Client.IPublicClientApplication pca)
        {
            try
            {
                // Accounts are removed one at a time. The first failure stops the loop, and the
                // catch swallows it.
                var accounts = await pca.GetAccountsAsync();
                foreach (var account in accounts)
                {
                    await pca.RemoveAsync(account);
                }
            }
            catch
            {
                // Best-effort only: cache cleanup failure must not mask the login error
            }
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free loopback port. The listener is stopped before
        /// returning so HttpListener can bind that port.
        /// </summary>
        private static int GetFreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Draws a 100x100 avatar at 96 DPI. The circle's centre (50,50) and radius 50 fill the
        /// square, and the letter is centred from its measured size: a glyph 30 wide lands at x =
        /// 35. Freezing makes the bitmap immutable so it can be used from any thread.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource CreatePlaceholderImage(string letter)
        {
            var visual = new System.Windows.Media.DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                // Draw a light sky blue circle
                var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(135, 206, 250));
                context.DrawEllipse(brush, null, new System.Windows.Point(50, 50), 50, 50);

                // Draw the user's initial letter in white
                var formattedText = new System.Windows.Media.FormattedText(
                    letter,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    new System.Windows.Media.Typeface("Segoe UI"),
                    48,
                    System.Windows.Media.Brushes.White,
                    System.Windows.Media.VisualTreeHelper.GetDpi(visual).PixelsPerDip);

                var textPosition = new System.Windows.Point(
                    (100 - formattedText.Width) / 2,
                    (100 - formattedText.Height) / 2);
                context.DrawText(formattedText, textPosition);
            }

            // Convert DrawingVisual to bitmap
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(100, 100, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(visual);
            bmp.Freeze();
            return bmp;
        }

        /// <summary>
        /// PNG-encodes a single frame and returns it as base64. This is how the placeholder is
        /// stored in the same UserImage field as a Graph photo.
        /// </summary>
        public static string ConvertBitmapSourceToBase64(System.Windows.Media.Imaging.BitmapSource bitmap)
        {
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using (var stream = new System.IO.MemoryStream())
            {
                encoder.Save(stream);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// Returns true only when VerifyUser answers with StatusCode 200. On that path the prompts
        /// are loaded and every setting is applied through setPromptVariable.
        /// </summary>
        public static async Task<bool> LoadPromptSettings()
        {

            if (!string.IsNullOrEmpty(defaultUserAuth))
            {
                try
                {
                    // Prompt list and verify start together.
                    System.Diagnostics.Stopwatch loadSw = System.Diagnostics.Stopwatch.StartNew();
                    // Started without awaiting so the prompt list downloads while VerifyUser runs.
                    // The task is handed to LoadUserPrompts, which awaits it.
                    var promptFetch = FendaNo.Helper.APIHelper.GetUserPromptList(DeviceType);
                    ResponseModel response = await FendaNo.Helper.APIHelper.VerifyUser();
                    if (response.StatusCode == 200)
                    {
                        // response.Data is turned back into JSON text with ToString and
                        // deserialized with System.Text.Json. setPromptVariable reads this object
                        // directly.
                        objLoginViewModel = System.Text.Json.JsonSerializer.Deserialize<LoginViewModel>(response.Data.ToString());
                        await LoadUserPrompts(promptFetch);

                        setPromptVariable();
                        // Set only on the success path, so it records the last complete settings
                        // load.
                        LastPromptSettingsLoadUtc = DateTime.UtcNow;
                        ExceptionLogger.Log($"[STARTUP-MS] LoadPromptSettings {loadSw.ElapsedMilliseconds}ms", null, MessageDisplayLevel.Info);
                        return true;
                    }
                    else
                    {
                        ExceptionLogger.Log($"[LOGIN-FLOW] ❌ User/Info rejected: status={response?.StatusCode} | msg={response?.Message}", null, MessageDisplayLevel.Error);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log("VerifyUserAsync --> An unexpected error while load Prompts.", ex, MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(defaultUserId, defaultDeviceType, defaultDeviceModel, "LoadPromptSettings",
                        (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                        "An unexpected error while load Prompts.");
                    return false;
                }
            } else
            {
                ExceptionLogger.Log("[LOGIN-FLOW] ❌ LoadPromptSettings skipped — no provider user id (defaultUserAuth empty)", null, MessageDisplayLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Resets objUserPromptList to an empty list before fetching. If the fetch fails or Data is
        /// null, callers see no prompts rather than the previous user's.
        /// </summary>
        public static async Task LoadUserPrompts(Task<ResponseModel> alreadyFetching = null)
        {
            objUserPromptList = new List<UserPromptViewModel>();
            try
            {
                // Reuse a fetch that LoadPromptSettings already started in parallel.
                ResponseModel response = await (alreadyFetching ?? FendaNo.Helper.APIHelper.GetUserPromptList(DeviceType));
                if (response.Data != null)
                {
                    objUserPromptList = System.Text.Json.JsonSerializer.Deserialize<List<UserPromptViewModel>>(response.Data.ToString());
                    foreach (var item in objUserPromptList)
                    {
                        // Every prompt starts collapsed, whatever the server sent.
                        item.IsExpanded = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Shown at Debug level, while the same error is logged and uploaded at Error
                // level.
                ShowMessage("An unexpected error while load user Prompts." + ex.Message, MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("An unexpected error while load user Prompts.", ex, MessageDisplayLevel.Error);
                ExceptionLogger.LogData(defaultUserId, defaultDeviceType, defaultDeviceModel, "LoadUserPrompts",
                    (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                    "An unexpected error while load user Prompts.");
            }
        }

        /// <summary>
        /// Applies the verified user's settings. It requires objLoginViewModel to be set, which
        /// LoadPromptSettings does just before calling it.
        /// </summary>
        public static void setPromptVariable()
        {
            if (objUserPromptList != null && objUserPromptList.Any())
            {
                // Takes the first prompt flagged IsDefaultPrompt. If none is flagged or the list
                // is empty, the previous default prompt fields stay as they were.
                var defaultPrompt = objUserPromptList.FirstOrDefault(p => p.IsDefaultPrompt);
                if (defaultPrompt != null)
                {
                    defaultPromptId = defaultPrompt.Id;
                    clsHelper.defaultPrompt = defaultPrompt.PromptTitle;
                    clsHelper.defaultPromptText = defaultPrompt.PromptText;
                }

            }

            defaultUserId = objLoginViewModel.UserId;
            // Persist UserId in config.ini.
            try
            {
                // UserId is written to config.ini only when positive. A failed write is ignored,
                // and the in-memory value stays set.
                if (defaultUserId > 0)
                {
                    INIFile managerIni = new INIFile(Path.Combine(AppFolderPath, "config.ini"));
                    managerIni.SetValue("UserLogin", "UserId", defaultUserId.ToString());
                    managerIni.Flush();
                }
            }
            catch { }
            defaultPromptModel = objLoginViewModel.GPTModel;
            defaultSystemPrompt = objLoginViewModel.UserSysPromptText;
            defaultAPIToggle = objLoginViewModel.AudioConvAPI;
            defaultwhisperModel = objLoginViewModel.WhisperModel;
            defaultSpecialWordsPrompt = objLoginViewModel.SpecialWordsPrompt;
            defaultSystemPrmptDeveloperMode = objLoginViewModel.DeveloperModeStatus;
            defaultClearRecoringTimer = objLoginViewModel.DiscardAudioLessFiveSec;
            defaultSpecialWordSysPromptId = objLoginViewModel.SpecialWordSysPromptId;
            defaultUserSpecialWordPromptId = objLoginViewModel.UserSpecialWordPromptId;
            // Trims the text and turns blank-line separators into commas: "alpha\n\nbeta" becomes
            // "alpha,beta". Single newlines stay as they are. ExcludedWords below is handled the
            // same way.
            defaultSpecialWords = objLoginViewModel.SpecialWords.Trim().Replace("\n\n", ",");
            // Refresh the dictionary cache in the background
            DictionaryStore.RefreshInBackground();
            defaultExcludeWords = objLoginViewModel.ExcludedWords.Trim().Replace("\n\n", ",");
            defaultSpellingGrammarPrompt = objLoginViewModel.UserSpellCheckPromptText;
            defaultCustomPromptToUseCheck = objLoginViewModel.CustomPromptToUse;
            defaultAudioLanguage = objLoginViewModel.AudioRecLang;
            defaultAudioRecLangCode = objLoginViewModel.AudioRecLangCode;
            defaultTrnascribeLanguage = objLoginViewModel.TextConvLang;
            defaultTextConvLangCode = objLoginViewModel.TextConvLangCode;
            defaultCurrencySymbol = objLoginViewModel.CurrencySymbol;
            defaultWhisperTemperature = objLoginViewModel.WhisperTemperature;
            defaultChatCompTemperature = objLoginViewModel.ChatCompTemperature;
            defaultExpressMode = objLoginViewModel.ExpressMode;
            // The device fields come from the local machine, not the server. They tag the LogData
            // uploads in this file.
            defaultDeviceModel = Environment.OSVersion.VersionString;
            defaultDeviceType = "Windows";
            DefaultAnalysisCode = objLoginViewModel.OtherInfo;
            defaultValidateLic = objLoginViewModel.ValidateLic;

        }

    }
}
