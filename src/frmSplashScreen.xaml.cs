/*
 * Runs the startup sequence behind the splash window. The constructor prepares config and shows
 * the version, then the load handler awaits an optional pre-login update offer before the
 * saved-session check. The session check looks for saved Google and Microsoft token files and
 * re-authenticates with each one it finds. It then loads prompt settings from the server in a
 * retry loop that tells network outages apart from real failures. Most routes end by opening
 * either the main window or the login window and closing the splash, and opening the login window
 * also deletes the app folder that holds the saved tokens.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using FendaNo.Helper;

namespace FendaNo
{
    public partial class frmSplashScreen : Window
    {
        /// <summary>
        /// Upper bound on prompt-settings attempts. Attempts 1–3 each wait 3 s, attempts 4–43 each
        /// wait 15 s, and the 44th does not wait. A user who stays offline therefore waits about
        /// 3×3 + 40×15 = 609 s, plus the time of each check, before the loop gives up.
        /// </summary>
        private const int MaxLoginAttempts = 44;

        public frmSplashScreen()
        {
            this.InitializeComponent();
            ExceptionLogger.Log("\n[APP-FLOW] ▶ STEP 9: Splash screen init (loading config)");
            // readConfig follows writeConfig, so the read sees whatever the write produced; the
            // version label is set only after both have run.
            clsHelper.writeConfig();
            clsHelper.readConfig();
            this.txtAppVersion.Text = "Ver. " + clsHelper.defaultAppVersion;
        }

        /// <summary>
        /// This is an async void event handler. The update check is awaited first so its prompt
        /// appears before any session work. VerifyUser runs after it whatever the outcome,
        /// including after an installer has been launched. Both awaited methods catch their own
        /// exceptions.
        /// </summary>
        private async void Window_Load(object sender, RoutedEventArgs e)
        {
            // Check for a published update before the login phase.
            await CheckForUpdateBeforeLogin();
            ExceptionLogger.Log("\n[APP-FLOW] ▶ STEP 10: Splash screen shown — starting user verification");
            await VerifyUser();
        }

        /// <summary>
        /// Pre-login update check: silent version check → one message with Yes/No.
        /// - "Update now" downloads the installer and runs it; if that fails, the bundled
        ///   updater exe is used instead.
        /// - "Later" / window close → proceed with the existing login flow.
        /// On any failure, timeout or empty server response, login proceeds unchanged.
        /// </summary>
        private async System.Threading.Tasks.Task CheckForUpdateBeforeLogin()
        {
            try
            {
                ExceptionLogger.Log("\n[APP-FLOW] ▶ STEP 9b: Pre-login update check");
                // The check task is started but not awaited here, so it can be raced against a
                // 5-second delay.
                var check = UpdateChecker.IsUpdateAvailableAsync();
                var finished = await System.Threading.Tasks.Task.WhenAny(check, System.Threading.Tasks.Task.Delay(5000));
                // WhenAny returns whichever task finished first. If that is the delay, the check
                // keeps running but its result is never read and login goes ahead.
                if (!ReferenceEquals(finished, check))
                {
                    ExceptionLogger.Log("[UPDATE-FLOW] Pre-login check timed out (5s) — continuing to login", null, clsHelper.MessageDisplayLevel.Warning);
                    return;
                }
                // The check has already finished, so this await returns at once. If the check
                // faulted, the exception is rethrown here and the catch below lets login proceed.
                if (!await check) return; // No update available

                // Set before the prompt, so it stays true even when the user chooses Later.
                clsHelper.IsUpdateAvailable = true;
                var accepted = frmUpdatePrompt.Ask(this);
                ExceptionLogger.Log("[UPDATE-FLOW] Pre-login update prompt answered: " + (accepted ? "Update now" : "Later"));
                if (!accepted) return; // "Later" / X → straight to login

                clsHelper.ShowMessage("Downloading the latest version. The installer will open shortly...", clsHelper.MessageDisplayLevel.Info, 5);
                // A true result returns from this whole method, and Window_Load then still
                // continues into VerifyUser.
                if (await UpdateChecker.DownloadAndInstallAsync())
                    return; // Installer launched

                ExceptionLogger.Log("[UPDATE-FLOW] Pre-login direct install failed — falling back to updater.exe", null, clsHelper.MessageDisplayLevel.Warning);
                // The fallback looks for the updater next to the running executable. When it is
                // absent, the user only gets the error message and login proceeds.
                string updaterPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater.exe");
                if (File.Exists(updaterPath))
                {
                    UpdateChecker.RunAdvancedInstallerUpdater(updaterPath);
                    return;
                }
                clsHelper.ShowMessage("Update download failed. Please download the latest version from app-downloads.example.", clsHelper.MessageDisplayLevel.Error, 5);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[UPDATE-FLOW] Pre-login update check failed — continuing to login", ex, clsHelper.MessageDisplayLevel.Warning);
            }
        }

        public async Task VerifyUser()
        {
            try
            {
                ExceptionLogger.Log("\n[APP-FLOW] ▶ STEP 11: Checking saved auth tokens");

                // Intentional splash-screen loading delay.
                await Task.Delay(200);

                // Although the name ends in .json, tokenFolder is used as a directory: both
                // provider token files are combined under it. The presence of each file alone
                // decides which provider re-authenticates.
                string tokenFolder = Path.Combine(clsHelper.AppFolderPath, "token.json");
                string googleTokenPath = Path.Combine(tokenFolder, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user");
                string microsoftTokenPath = Path.Combine(tokenFolder, "Microsoft.Apis.Auth.OAuth2.Responses.TokenResponse-user");
                bool hasGoogleToken = File.Exists(googleTokenPath);
                bool hasMicrosoftToken = File.Exists(microsoftTokenPath);

                // Redacted auth diagnostics — presence and length only, never token values.
                bool jwtExpired = clsHelper.IsJwtExpiredOrMissing(60);
                // jwtExpired feeds only this log line and does not affect any branch below.
                ExceptionLogger.Log($"[AUTH-TOKENS] googleTokenFile={hasGoogleToken} | microsoftTokenFile={hasMicrosoftToken} | jwtPresent={!string.IsNullOrEmpty(clsHelper.defaultJWTToken)} (len={clsHelper.defaultJWTToken?.Length ?? 0}, expiredOrMissing={jwtExpired}) | refreshTokenPresent={!string.IsNullOrEmpty(clsHelper.defaultRefreshToken)} (len={clsHelper.defaultRefreshToken?.Length ?? 0})");

                // No saved session at all → login.
                if (!hasGoogleToken && !hasMicrosoftToken)
                {
                    ExceptionLogger.Log("\n[APP-FLOW] ▶ STEP 12: No saved token — routing to login screen");
                    OpenLoginWindow();
                    this.Close();
                    return;
                }

                // ── GOOGLE AUTH ──
                // Authentication failure → route to login instead of continuing.
                if (hasGoogleToken)
                {
                    // When both token files exist, Google runs first and a Google failure returns
                    // before Microsoft is tried. Microsoft then runs only after Google succeeded.
                    ExceptionLogger.Log("\n[APP-FLOW] ▶ STEP 12: Authenticating with Google (saved token)");
                    try
                    {
                        await clsHelper.AuthenticateGoogleUser();
                        ExceptionLogger.Log("[APP-FLOW] Google authentication succeeded");
                    }
                    catch (Exception authEx)
                    {
                        clsHelper.ShowMessage("Your Google session has expired. Please sign in again.", clsHelper.MessageDisplayLevel.Error);
                        ExceptionLogger.Log("[APP-FLOW] Google authentication FAILED — routing to login", authEx, clsHelper.MessageDisplayLevel.Error);
                        // The logged detail prefers the inner exception's full text over the outer
                        // message, then appends the outer stack trace; the same pattern is used in
                        // each catch below.
                        ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                            "VerifyUser", (authEx.InnerException != null ? authEx.InnerException.ToString() : authEx.Message) + "\nStackTrace:\n" + authEx.StackTrace, "Google Authentication Failed.");
                        // This path closes the splash, like the other login
                        // routes; OpenLoginWindow also deletes the app folder, which holds the
                        // saved tokens.
                        OpenLoginWindow();
                        this.Close();
                        return;
                    }
                }

                // ── MICROSOFT AUTH ──
                if (hasMicrosoftToken)
                {
                    ExceptionLogger.Log("\n[APP-FLOW] ▶ STEP 12: Authenticating with Microsoft (saved token)");
                    try
                    {
                        await clsHelper.AuthenticateMicrosoftUser();
                        ExceptionLogger.Log("[APP-FLOW] Microsoft authentication succeeded");
                    }
                    catch (Exception authEx)
                    {
                        clsHelper.ShowMessage("Your Microsoft session has expired. Please sign in again.", clsHelper.MessageDisplayLevel.Error);
                        ExceptionLogger.Log("[APP-FLOW] Microsoft authentication FAILED — routing to login", authEx, clsHelper.MessageDisplayLevel.Error);
                        ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                            "VerifyUser", (authEx.InnerException != null ? authEx.InnerException.ToString() : authEx.Message) + "\nStackTrace:\n" + authEx.StackTrace, "Microsoft Authentication Failed.");
                        OpenLoginWindow();
                        this.Close();
                        return;
                    }
                }

                // ── PROMPT SETTINGS ──
                try
                {
                    ExceptionLogger.Log("\n[APP-FLOW] ▶ STEP 13: Loading user prompt settings from server");
                    // Each pass returns as soon as it reaches a success or a non-network failure.
                    // Only network-type failures use continue, so leaving the loop means all 44
                    // attempts were outages.
                    for (int attempt = 1; attempt <= MaxLoginAttempts; attempt++)
                    {
                        // No connectivity → do NOT logout: keep tokens, wait until
                        // the network comes back, then retry.
                        if (!await Helper.InternetChecker.IsInternetWorkingAsync())
                        {
                            ExceptionLogger.Log($"[AUTH-STARTUP] attempt {attempt}/{MaxLoginAttempts}: internet unreachable → KEEPING tokens, waiting (no logout, Android parity)", null, clsHelper.MessageDisplayLevel.Warning);
                            // Quick retries only while we're still showing the app; after that,
                            // hide the splash right away and keep waiting for the network in the
                            // background so the app shows itself once it's usable.
                            if (attempt == 4)
                            {
                                // Hide rather than Close keeps this method running. The splash
                                // stays hidden for all later attempts, and a later success still
                                // opens the main window.
                                this.Hide();
                                ExceptionLogger.Log("[AUTH-STARTUP] still offline after the quick tries — hiding splash and waiting in the background so the app appears on its own once the network is up", null, clsHelper.MessageDisplayLevel.Warning);
                            }
                            // The last attempt skips the delay so the give-up message is not held
                            // back. For example, attempt 2 waits 3 s and attempt 10 waits 15 s.
                            if (attempt < MaxLoginAttempts)
                                await Task.Delay(attempt < 4 ? 3000 : 15000);
                            continue;
                        }

                        // Use valid session: Ensure fresh token before load prompt settings
                        bool upToDate = await clsHelper.EnsureFreshTokenAsync("startup");
                        // upToDate is only logged; a false result does not stop the settings load.
                        ExceptionLogger.Log($"[AUTH-STARTUP] attempt {attempt}/{MaxLoginAttempts}: online → proactive token refresh result={upToDate}");

                        // Reset the flag before trying; LoadPromptSettings sets it when the
                        // call failed at the network layer.
                        APIHelper.LastVerifyUserNetworkFailure = false;
                        bool success = await clsHelper.LoadPromptSettings();

                        // Online, but the prompt-settings call failed at the network layer.
                        // Treat as a transient outage → keep tokens, wait, retry.
                        if (!success && APIHelper.LastVerifyUserNetworkFailure)
                        {
                            ExceptionLogger.Log($"[AUTH-STARTUP] attempt {attempt}/{MaxLoginAttempts}: User/Info network failure → KEEPING tokens, retrying (no login)", null, clsHelper.MessageDisplayLevel.Warning);
                            // Same hide-at-attempt-4 rule as the offline branch, so the splash
                            // hides at attempt 4 whichever kind of outage that attempt hit.
                            if (attempt == 4)
                                this.Hide();
                            if (attempt < MaxLoginAttempts)
                                await Task.Delay(attempt < 4 ? 3000 : 15000);
                            continue;
                        }

                        if (success)
                        {
                            ExceptionLogger.Log("\n[APP-FLOW] ▶ STEP 14: Opening main window (frmRecord)");
                            // The main window is shown before the splash closes, so a window stays
                            // open across the hand-over.
                            frmRecord objRecord = new frmRecord();
                            objRecord.Show();
                            ExceptionLogger.Log($"[APP-FLOW] User: id={clsHelper.objLoginViewModel.UserId} | name={clsHelper.defaultUserName} | email={clsHelper.defaultUserEmail}");
                            ExceptionLogger.Log("\n" +
                                               "━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n" +
                                               "[APP-FLOW] ✅ STARTUP COMPLETE — main window shown\n" +
                                               "━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n");
                            this.Close();
                        }
                        else
                        {
                            // Load failed while online without a network failure →
                            // clear tokens and send to login.
                            ExceptionLogger.Log("\n[APP-FLOW] ▶ STEP 13: Prompt settings load failed WHILE online → routing to login", null, clsHelper.MessageDisplayLevel.Warning);
                            clsHelper.ShowMessage("We couldn’t load your settings. Please try logging in again!.", clsHelper.MessageDisplayLevel.Error);
                            ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                                "VerifyUser", "We couldn’t load your settings. Please try logging in again!.", "We couldn’t load your settings. Please try logging in again!.");
                            OpenLoginWindow();
                            this.Close();
                        }
                        // Reached after either the success branch or the login branch, ending the
                        // method without using the remaining attempts.
                        return;
                    }

                    // All retries exhausted and every failure was a network outage.
                    // Do NOT logout or delete tokens — the user stays signed in.
                    ExceptionLogger.Log("[AUTH-STARTUP] Server unreachable after retries (offline) — exiting WITHOUT logout, tokens preserved", null, clsHelper.MessageDisplayLevel.Warning);
                    clsHelper.ShowMessage("We couldn't reach the server. Please check your internet connection and reopen the app.", clsHelper.MessageDisplayLevel.Error);
                    // This route closes the splash without opening another window or calling
                    // OpenLoginWindow. The app folder and its tokens therefore survive for the
                    // next launch.
                    this.Close();
                }
                catch (Exception ex)
                {
                    // Catches throws from the connectivity check, the token refresh or the
                    // settings load. Unlike network-flagged failures, these send the user to login
                    // and delete the app folder.
                    clsHelper.ShowMessage("We couldn't load your account. Please check your internet connection and sign in again.", clsHelper.MessageDisplayLevel.Error);
                    ExceptionLogger.Log("[APP-FLOW] Prompt settings load threw — routing to login", ex, clsHelper.MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                        "VerifyUser", (ex.InnerException != null ? ex.InnerException.ToString() : ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "Something went wrong while loading your settings. Please try signing in again.");
                    OpenLoginWindow();
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers failures before the settings loop, such as the file
                // checks and the diagnostics line. It also catches any exception thrown while
                // handling a failure in the provider branches or the inner catch.
                clsHelper.ShowMessage("We couldn't sign you in automatically. Please sign in again.", clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.Log("[APP-FLOW] ❌ Unexpected error during user verification", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                    "VerifyUser", (ex.InnerException != null ? ex.InnerException.ToString() : ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "Unexpected error in Splash Screen, Authentication Failed..");
                OpenLoginWindow();
                this.Close();
            }
        }

        private void OpenLoginWindow()
        {
            // Window creation goes through the application dispatcher so the login window is built
            // on the UI thread. Invoke blocks until the window has been shown.
            Application.Current.Dispatcher.Invoke(() =>
            {
                frmLogin objLogin = new frmLogin();
                objLogin.Show();
            });

            // Deletion happens after the login window is shown. Every failing auth route calls
            // this method, so each of them discards the saved token files and the next launch
            // takes the no-token route.
            clsHelper.DeleteAppfolder();
        }
    }
}
