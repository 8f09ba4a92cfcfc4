/*
 * Measures audio file length, pins or unpins a window above others, and signs the user in with
 * Google over OAuth. AuthenticateGoogleUser reads the client id and secret from an embedded JSON
 * resource. It first tries a saved token under AppFolderPath and refreshes it when it has expired.
 * If no usable access token is left, it runs a browser sign-in with a localhost HttpListener
 * callback. It then fetches the Google profile and writes it both to config.ini and to the shared
 * static default* user fields.
 */
using NAudio.Wave;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using FendaNo.Helper;
namespace FendaNo
{
    public static partial class clsHelper
    {
        /// <summary>
        /// Returns the length in seconds, or 0 when the path is empty, the file is missing or
        /// neither reader can open it, so callers cannot tell an unreadable file from a zero-length
        /// one.
        /// </summary>
        public static double getAudioDurationInSeconds(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return 0;

            try
            {
                // AudioFileReader is tried first; if it throws for any reason, the catch falls
                // back to a dedicated MP3 reader before giving up.
                using var audioFile = new AudioFileReader(filePath);
                // The using declaration disposes the reader on return, which releases the file
                // handle right after the length is read.
                return audioFile.TotalTime.TotalSeconds;
            }
            catch
            {
                try
                {
                    using var mp3File = new Mp3FileReader(filePath);
                    return mp3File.TotalTime.TotalSeconds;
                }
                catch
                {
                    return 0;
                }
            }
        }

        public static void SetAlwaysOnTop(IntPtr _handlerRef)
        {
            // The flags keep the current size and position and show the window, so only its
            // z-order changes to topmost.
            SetWindowPos(_handlerRef, HWND_TOPMOST, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0040);
        }

        public static void RemoveAlwaysOnTop(IntPtr _handlerRef)
        {
            // Uses the same flags as SetAlwaysOnTop, so only the topmost state is cleared and the
            // window stays where it is.
            SetWindowPos(_handlerRef, HWND_NOTOPMOST, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0040);
        }
        #region Login and Scope
        /// <summary>
        /// Returns the whole text of the embedded client configuration; the manifest resource name
        /// must match the build's embedded resource name exactly.
        /// </summary>
        static string GetGoogleAuthJson()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = "FendaNo.googleauth.json"; // Must match the embedded resource name
            using (Stream? stream = assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns true only after a profile has been fetched and saved. A corrupt token file, a
        /// timeout, a cancel or denial, a failed code exchange, a failed userinfo call or any
        /// thrown exception all return false.
        /// </summary>
        public static async Task<bool> AuthenticateGoogleUser()
        {
            try
            {
                if (!Directory.Exists(AppFolderPath))
                {
                    Directory.CreateDirectory(AppFolderPath);
                }
                string? jsonContent = GetGoogleAuthJson();
                // Despite its extension, "token.json" is used as a folder, and the saved token
                // response lives as a file inside it.
                string userTokenFolder = Path.Combine(AppFolderPath, "token.json");
                string tokenFilePath = Path.Combine(userTokenFolder, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user");
                if (!Directory.Exists(userTokenFolder))
                {
                    Directory.CreateDirectory(userTokenFolder);
                }
                // Parse googleauth.json
                var credentialsJson = JObject.Parse(jsonContent!);
                // Reads the "installed" section of the client JSON; a missing id or secret throws
                // into the outer catch, which shows and logs the error.
                var webConfig = credentialsJson["installed"];
                string? clientId = webConfig!["client_id"]?.ToString();
                string? clientSecret = webConfig!["client_secret"]?.ToString();

                if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
                {
                    throw new Exception("Client ID or Secret missing.");
                }
                string? accessToken = null, accessTokenId = null, refreshToken = null;
                DateTime? tokenExpiry = null;
                // shortName starts empty and is only assigned from the profile name once userinfo
                // succeeds.
                string image, shortName = string.Empty;
                // --- Check if token file exists ---
                if (File.Exists(tokenFilePath))
                {
                    string storedTokenJson = File.ReadAllText(tokenFilePath);
                    JObject storedToken;
                    try
                    {
                        storedToken = JObject.Parse(storedTokenJson);
                    }
                    catch (Exception jex)
                    {
                        // Corrupt token file: don't trust it and skip the refresh entirely.
                        ExceptionLogger.Log(
                            $"[AUTH-GOOGLE] Saved token file is corrupt (len={storedTokenJson.Length}, allNul={(storedTokenJson.Length > 0 && storedTokenJson.Trim('\0').Length == 0)}) — skipping Google token refresh; session continues on the server JWT",
                            jex, MessageDisplayLevel.Warning);
                        // Returns without deleting the unreadable file or opening the browser, so
                        // each later call reaches this same branch again.
                        return false;
                    }
                    accessToken = storedToken["access_token"]?.ToString();
                    refreshToken = storedToken["refresh_token"]?.ToString();

                    // Expiry is computed only when both fields exist; otherwise tokenExpiry stays
                    // null, which makes the refresh below run whenever a refresh token is present.
                    // Example: issued_at 10:00:00 UTC with expires_in 3599 gives 10:59:59, and any
                    // check after that refreshes.
                    if (storedToken["expires_in"] != null && storedToken["issued_at"] != null)
                    {
                        var issued = DateTime.Parse(storedToken["issued_at"]!.ToString());
                        int expires_in = int.Parse(storedToken["expires_in"]!.ToString());
                        tokenExpiry = issued.AddSeconds(expires_in);
                        accessTokenId = storedToken["id_token"]?.ToString();
                        // The stored id_token is published at once, so defaultUserAuthId is
                        // already set even if a later step returns false.
                        defaultUserAuthId = accessTokenId;
                    }
                }

                // --- If access token expired and refresh token exists, refresh it ---
                if (!string.IsNullOrEmpty(refreshToken) && (tokenExpiry == null || tokenExpiry < DateTime.UtcNow))
                {
                    using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                    var refreshRequest = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("client_id", clientId),
                        new KeyValuePair<string, string>("client_secret", clientSecret),
                        new KeyValuePair<string, string>("refresh_token", refreshToken),
                        new KeyValuePair<string, string>("grant_type", "refresh_token")
                    });

                    var refreshResponse = await httpClient.PostAsync(defaultGoogleTokenUrl, refreshRequest);
                    var refreshResponseJson = JObject.Parse(await refreshResponse.Content.ReadAsStringAsync());

                    if (refreshResponseJson["access_token"] != null)
                    {
                        accessToken = refreshResponseJson["access_token"]!.ToString();
                        // The refresh response may omit refresh_token, so the old one is written
                        // back in; otherwise the saved file would lose it and the next expiry
                        // could not be refreshed.
                        refreshResponseJson["refresh_token"] = refreshToken;
                        // Stamping issued_at with the current UTC time lets the next launch
                        // compute the expiry from expires_in.
                        refreshResponseJson["issued_at"] = DateTime.UtcNow;
                        File.WriteAllText(tokenFilePath, refreshResponseJson.ToString());
                        // Keeps the earlier id_token when the refresh response carries none.
                        accessTokenId = refreshResponseJson["id_token"]?.ToString() ?? accessTokenId;
                        defaultUserAuthId = accessTokenId;
                    }
                    else
                    {
                        // The saved refresh_token is no longer valid. Delete the dead token file so the
                        // interactive sign-in below runs and later launches don't re-read it.
                        ExceptionLogger.Log($"[AUTH-GOOGLE] Refresh returned no access_token — deleting the dead token so this launch falls through to interactive sign-in and the next launch doesn't re-read a revoked refresh_token", null, MessageDisplayLevel.Warning);
                        // The stale access token read from the file is cleared so the browser
                        // flow below runs whether or not the delete succeeds.
                        try { File.Delete(tokenFilePath); } catch { /* best-effort */ }
                        // Clearing the token forces the browser flow below, even if the delete
                        // failed.
                        accessToken = null;
                    }
                }
                // --- If no valid refresh token, start browser OAuth flow ---
                if (string.IsNullOrEmpty(accessToken))
                {
                    // The redirect URI uses a free local port; the same string is sent again in
                    // the code exchange, which needs it to match exactly.
                    int freePort = GetFreePort();
                    string redirectUri = $"http://localhost:{freePort}/";

                    using var listener = new HttpListener();
                    listener.Prefixes.Add(redirectUri);
                    // The listener is started before the browser opens, so the callback cannot
                    // arrive before anything is listening.
                    listener.Start();

                    // access_type=offline asks Google to issue a refresh token, and
                    // prompt=select_account shows the account chooser even when one account is
                    // already signed in. Scopes are joined with spaces and then URL-encoded.
                    var authUrl = $"{defaultGoogleAuthUrl}?" +
                                      $"response_type=code" +
                                      $"&client_id={clientId}" +
                                      $"&redirect_uri={HttpUtility.UrlEncode(redirectUri)}" +
                                      $"&scope={HttpUtility.UrlEncode(string.Join(" ", Scopes))}" +
                                      $"&access_type=offline" +
                                      $"&prompt=select_account";

                    // UseShellExecute must be true so the URL opens in the default browser rather
                    // than being run as an executable.
                    Process.Start(new ProcessStartInfo(authUrl) { UseShellExecute = true });
                    ExceptionLogger.Log($"[AUTH-GOOGLE] Consent browser opened on port {freePort} — waiting up to {defaultAuthTimeoutSeconds}s for callback", null, MessageDisplayLevel.Info);

                    // Race the callback against a timeout so an abandoned login doesn't keep the app hung forever
                    using var timeoutCts = new CancellationTokenSource();
                    // Whichever finishes first wins: the browser callback or the
                    // defaultAuthTimeoutSeconds delay.
                    var contextTask = listener.GetContextAsync();
                    var timeoutTask = Task.Delay(TimeSpan.FromSeconds(defaultAuthTimeoutSeconds), timeoutCts.Token);
                    var finished = await Task.WhenAny(contextTask, timeoutTask);
                    if (finished == timeoutTask)
                    {
                        // Stopping the listener makes the pending GetContextAsync fault. The
                        // continuation reads its exception so it is never left unobserved.
                        listener.Stop();
                        contextTask.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                        ExceptionLogger.Log($"[AUTH-GOOGLE] No callback within timeout (tab closed / abandoned) — returning to login", null, MessageDisplayLevel.Warning);
                        return false;
                    }
                    // Cancels the delay timer once the callback has arrived, so it does not keep
                    // running.
                    timeoutCts.Cancel();
                    var context = await contextTask;
                    var query = context.Request.QueryString;
                    string? code = query["code"];
                    // Google reports a denial or cancel as an "error" query value instead of a
                    // "code".
                    string? callbackError = query["error"];
                    ExceptionLogger.Log($"[AUTH-GOOGLE] Callback received (hasCode={!string.IsNullOrEmpty(code)}, error={(string.IsNullOrEmpty(callbackError) ? "none" : callbackError)})", null, MessageDisplayLevel.Info);


                    // A cancel or denial at the consent screen is a normal flow, not a crash.
                    if (!string.IsNullOrEmpty(callbackError) || string.IsNullOrEmpty(code))
                    {
                        string cancelPage = @"<!DOCTYPE html><html lang=""en""><head><meta charset=""UTF-8""><meta name=""viewport"" content=""width=device-width, initial-scale=1""><title>Sign-in Cancelled</title></head><body style=""margin:0;height:100vh;display:flex;flex-direction:column;justify-content:center;align-items:center;font-family:'Segoe UI',sans-serif;background:#f5f7fa;color:#333;text-align:center""><div><h1 style=""font-size:26px;font-weight:600;margin:0 0 14px"">Sign-in Cancelled</h1><p style=""font-size:16px;line-height:1.5;max-width:420px;margin:0 auto;color:#555"">You can now close this browser tab and return to the desktop application to try signing in again.</p></div></body></html>";
                        byte[] cancelBuffer = Encoding.UTF8.GetBytes(cancelPage);
                        context.Response.ContentType = "text/html";
                        context.Response.ContentLength64 = cancelBuffer.Length;
                        context.Response.OutputStream.Write(cancelBuffer, 0, cancelBuffer.Length);
                        context.Response.OutputStream.Close();
                        // The one-second pause gives the browser time to take the page before the
                        // listener shuts down; the same pause is used on the failure and success
                        // paths.
                        await Task.Delay(1000);
                        listener.Stop();
                        ExceptionLogger.Log($"[AUTH-GOOGLE] Sign-in cancelled/denied at consent — returning to login (no app shutdown)", null, MessageDisplayLevel.Warning);
                        return false;
                    }

                    // Exchange the authorization code for an access + refresh token
                    var tokenRequest = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("code", code),
                        new KeyValuePair<string, string>("client_id", clientId),
                        new KeyValuePair<string, string>("client_secret", clientSecret),
                        new KeyValuePair<string, string>("redirect_uri", redirectUri),
                        new KeyValuePair<string, string>("grant_type", "authorization_code")
                    });

                    // Track whether we actually obtained an access_token, so a failed exchange
                    // shows a friendly page and returns to login.
                    bool tokenObtained = false;
                    try
                    {
                        // Network errors, timeouts and non-JSON bodies land in the catch below,
                        // leaving tokenObtained false.
                        using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                        var tokenResponse = await httpClient.PostAsync(defaultGoogleTokenUrl, tokenRequest);
                        var responseJson = JObject.Parse(await tokenResponse.Content.ReadAsStringAsync());

                        if (responseJson["access_token"] != null)
                        {
                            responseJson["issued_at"] = DateTime.UtcNow;
                            // issued_at is added before saving, so the next launch can work out
                            // expiry from this file.
                            File.WriteAllText(tokenFilePath, responseJson.ToString());
                            accessToken = responseJson["access_token"]?.ToString();
                            accessTokenId = responseJson["id_token"]?.ToString();
                            tokenObtained = true;
                            // A missing id_token is only logged; the flow still continues and
                            // saves the profile.
                            if (string.IsNullOrEmpty(accessTokenId))
                                ExceptionLogger.Log($"[AUTH-GOOGLE] ⚠ Token response has no id_token — server SignUp validates the id_token and will reject this login", null, MessageDisplayLevel.Warning);
                        }
                        else
                        {
                            ExceptionLogger.Log($"[AUTH-GOOGLE] ❌ Token exchange failed: HTTP {(int)tokenResponse.StatusCode} | error={responseJson["error"]} | description={responseJson["error_description"]}", null, MessageDisplayLevel.Error);
                        }
                    }
                    catch (Exception tex)
                    {
                        ExceptionLogger.Log($"[AUTH-GOOGLE] ❌ Token exchange threw: " + tex.Message, tex, MessageDisplayLevel.Error);
                    }

                    // Every failed exchange, whether an error response or an exception, ends here
                    // with a browser page, an in-app message and a false result.
                    if (!tokenObtained)
                    {
                        // Show a failure page in the browser and a message in the app
                        string failHtml = AuthFailHtml;
                        byte[] failBuffer = Encoding.UTF8.GetBytes(failHtml);
                        context.Response.ContentType = "text/html";
                        context.Response.ContentLength64 = failBuffer.Length;
                        context.Response.OutputStream.Write(failBuffer, 0, failBuffer.Length);
                        context.Response.OutputStream.Close();
                        await Task.Delay(1000);
                        listener.Stop();
                        ExceptionLogger.Log($"[AUTH-GOOGLE] Token exchange returned no access_token — showing failure page, returning to login", null, MessageDisplayLevel.Warning);
                        ShowMessage(AuthFailAppMessage, MessageDisplayLevel.Error, 5);
                        return false;
                    }

                    // Success path: send browser to the success page and close both ends cleanly.
                    ExceptionLogger.Log($"[AUTH-GOOGLE] Access token obtained — redirecting browser to success page", null, MessageDisplayLevel.Info);
                    // On success the browser is answered with a 302 to a fixed success page
                    // instead of inline HTML.
                    context.Response.StatusCode = 302;
                    context.Response.RedirectLocation = "https://app.example/signup-successful/";
                    context.Response.OutputStream.Close();
                    await Task.Delay(1000);
                    listener.Stop();
                }

                // --- Fetch user info ---
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                // Every path that gets here has a non-empty access token from the saved file, a
                // refresh or the code exchange, and it is sent as a Bearer token.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);


                var userInfoResponse = await client.GetAsync(defaultGoogleUserInfoUrl);
                string userInfoJson = await userInfoResponse.Content.ReadAsStringAsync();

                // Don't write a profile from an errored userinfo response; keep the previously saved profile.
                if (!userInfoResponse.IsSuccessStatusCode)
                {
                    // At most 500 characters of the error body are logged. The earlier config.ini
                    // and in-memory profile are left as they were.
                    ExceptionLogger.Log($"[AUTH-GOOGLE] ❌ userinfo request failed: HTTP {(int)userInfoResponse.StatusCode} | body={(userInfoJson?.Length > 500 ? userInfoJson.Substring(0, 500) : userInfoJson)} → keeping the saved profile (writing an empty UserAuth here sent a valid session to login)", null, MessageDisplayLevel.Error);
                    return false;
                }

                var userInfo = JObject.Parse(userInfoJson);
                if (userInfo["id"] == null)
                {
                    // A missing id becomes an empty string, so UserAuth is saved as empty rather
                    // than skipped.
                    userInfo["id"] = string.Empty;
                }
                string fullName = userInfo["name"]?.ToString() ?? "";
                // Takes the first space-separated word; an empty name splits into one empty entry,
                // so shortName becomes empty.
                shortName = fullName.Split(' ')[0]; // First name
                image = userInfo["picture"]?.ToString();
                if (string.IsNullOrWhiteSpace(image))
                {
                    // With no picture, a placeholder is drawn from the upper-cased first letter of
                    // the name, or "?" when there is no name. If drawing fails, the image is
                    // stored as an empty string.
                    string avatarLetter = !string.IsNullOrEmpty(fullName) ? fullName[0].ToString().ToUpper() : "?";
                    try { image = ConvertBitmapSourceToBase64(CreatePlaceholderImage(avatarLetter)); }
                    catch { image = ""; }
                }

                // The profile is kept in the UserLogin section of config.ini, and Flush writes the
                // values out.
                INIFile inIni = new INIFile(Path.Combine(AppFolderPath, "config.ini"));
                inIni.SetValue("UserLogin", "UserShortName", shortName);
                inIni.SetValue("UserLogin", "UserName", userInfo["name"]?.ToString());
                inIni.SetValue("UserLogin", "UserEmail", userInfo["email"]?.ToString());
                inIni.SetValue("UserLogin", "UserImage", image);
                inIni.SetValue("UserLogin", "UserAuth", userInfo["id"]?.ToString());
                inIni.SetValue("UserLogin", "UserAuthId", accessTokenId);
                inIni.Flush();

                // Update the in-memory user fields
                defaultUserShortName = shortName;
                defaultUserName = userInfo["name"]?.ToString();
                defaultUserEmail = userInfo["email"]?.ToString();
                defaultUserImage = image;
                defaultUserAuth = userInfo["id"]?.ToString();
                defaultUserAuthId = accessTokenId;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception not caught earlier ends here: it is shown to the user for 5
                // seconds, logged, and recorded with the device details before returning false.
                ShowMessage("Error during Google Sign-in: " + ex.Message, MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("[AUTH-GOOGLE] ❌ Google sign-in failed: " + ex.Message, ex, MessageDisplayLevel.Error);
                ExceptionLogger.LogData(defaultUserId, defaultDeviceType, defaultDeviceModel, "AuthenticateGoogleUser", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, $"An Error occured during the Google Authentication.");
                return false;
            }
        }
        #endregion
    }
}
