/*
 * Provides the sign-in window with a Google path and a Microsoft path; the two handlers follow the
 * same steps. Each handler locks both buttons and shows a loader. It reads the last email from
 * config.ini, checks for a cached provider token file and authenticates through clsHelper. When
 * the email changed or no token file exists, it registers with the server, then stores the tokens
 * and the FirstUserLogin flag in the INI file. It then chooses between the setup wizard and the
 * main window using FirstUserLogin and a per-email OnboardingCompleted entry, loads prompt
 * settings and hands over to the next window. Every failure path resets the buttons, calls
 * clsHelper.DeleteAppfolder and brings this window back to the front, and most of them also show a
 * message.
 */
using System;
using System.Windows;
using System.Diagnostics;

using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Threading.Tasks;

using Microsoft.Identity.Client;
using System.Windows.Threading;
using FendaNo.Model;

using FendaNo.Helper;
using System.Text.Json;

namespace FendaNo
{
    public partial class frmLogin : Window
    {
        /// <summary>
        /// Loads the XAML layout before anything else, so the named controls used by the handlers
        /// exist when the icon is set.
        /// </summary>
        public frmLogin()
        {
            InitializeComponent();
            // The pack URI points at a resource built into the application, so no file on disk is
            // needed for the icon.
            this.Icon = new BitmapImage(new Uri("pack://application:,,,/Resources/favicon.ico"));
        }
        /// <summary>
        /// Closes only this window. Whether the process then ends depends on the application's
        /// shutdown mode, not on this handler.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {

            this.Close();
        }

        /// <summary>
        /// Show() alone does not promote the window above other apps.
        /// </summary>
        private void BringLoginToFront()
        {
            // Showing comes first, because the state, topmost and activation changes below only
            // take effect on a visible window.
            if (!IsVisible)
                Show();
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            // Setting Topmost false and then true forces the window back into the topmost band
            // even if it was already flagged topmost. The window stays topmost after this call.
            Topmost = false;
            Topmost = true;
            // Activate gives the window foreground activation and Focus gives it keyboard focus,
            // so the user can act on it at once after a failed or cancelled sign-in.
            Activate();
            Focus();
        }
        /// <summary>
        /// The window is moved by dragging anywhere on it. Only the left button is used because
        /// DragMove throws unless the primary mouse button is down.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }
        /// <summary>
        /// Undoes exactly the visual changes each handler makes at its start, and is called on
        /// every failure path. Any new "busy" state added to a handler must also be reverted here,
        /// or the buttons stay locked after an error.
        /// </summary>
        private void ResetLoginButtonsState()
        {
            btnGoogleLogin.IsEnabled = true;
            btnMicrosoftLogin.IsEnabled = true;

            loginButtonImage.Visibility = Visibility.Visible;
            googleLoaderImage.Visibility = Visibility.Collapsed;

            loginButtonImageMS.Visibility = Visibility.Visible;
            microsoftLoaderImage.Visibility = Visibility.Collapsed;

            txtGoogleLogin.Text = "Sign In with Google";
            txtMicrosoftLogin.Text = "Sign In with Microsoft";
        }
        /// <summary>
        /// The handler is async void, so an exception that escaped it would go to the dispatcher
        /// instead of a caller. The try block catches everything after the INI file object is
        /// created.
        /// </summary>
        private async void GoogleLoginButton_Click(object sender, RoutedEventArgs e)
        {
            INIFile MyINIFile = new INIFile(Path.Combine(clsHelper.AppFolderPath, "config.ini"));
            try
            {
                ExceptionLogger.Log("\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n" +
                    "[LOGIN-FLOW] ▶ STEP 1: GOOGLE LOGIN STARTED\n" +
                    "━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━", null, clsHelper.MessageDisplayLevel.Info);
                // Topmost is dropped so the browser page opened for OAuth can appear above this
                // window. BringLoginToFront restores it on failure.
                Topmost = false;

                // Both buttons are disabled, not just Google, so a Microsoft flow cannot start
                // while this one is still awaiting.
                btnGoogleLogin.IsEnabled = false;
                btnMicrosoftLogin.IsEnabled = false;
                loginButtonImage.Visibility = Visibility.Collapsed;
                googleLoaderImage.Visibility = Visibility.Visible;
                txtGoogleLogin.Text = "Signing in...";

                // The previous email is read before authentication, because authentication sets
                // clsHelper.defaultUserEmail to the new account. It is an empty string when nobody
                // has signed in on this machine.
                string oldUserEmail = MyINIFile.GetValue("UserLogin", "UserEmail", "");
                // token.json is combined here as a folder that holds the cached token file. A
                // missing file makes isFirstTimeLogin true, which forces the server registration
                // below even for the same email.
                string TokenFilefolder = Path.Combine(Path.Combine(clsHelper.AppFolderPath, "token.json"), "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user");
                bool tokenFileExists = File.Exists(TokenFilefolder);
                bool isFirstTimeLogin = !tokenFileExists;
                ExceptionLogger.Log($"\n[LOGIN-FLOW] ▶ STEP 2: Token check — exists={tokenFileExists}, isFirstTime={isFirstTimeLogin}", null, clsHelper.MessageDisplayLevel.Info);

                ExceptionLogger.Log("\n[LOGIN-FLOW] ▶ STEP 3: Authenticating Google user (OAuth flow)", null, clsHelper.MessageDisplayLevel.Info);
                // After a true result, the code relies on clsHelper's static fields for the user's
                // name, email, auth id and image.
                bool isAuthenticated = await clsHelper.AuthenticateGoogleUser();
                // A false result is treated as a cancellation: no message box is shown, the UI is
                // reset and the window returns to the front.
                if (!isAuthenticated)
                {
                    ExceptionLogger.Log("[LOGIN-FLOW] Google authentication cancelled / tab closed — returning login window to front (no popup)", null, clsHelper.MessageDisplayLevel.Warning);
                    ResetLoginButtonsState();
                    clsHelper.DeleteAppfolder();
                    BringLoginToFront();
                    return;
                }
                ExceptionLogger.Log("[LOGIN-FLOW] Google authentication succeeded for " + clsHelper.defaultUserEmail, null, clsHelper.MessageDisplayLevel.Info);

                // data reset and first time login check based on user email.
                bool IsOldUserEmailIsNotEqualforDifferentUser = string.Equals(clsHelper.defaultUserEmail, oldUserEmail, StringComparison.OrdinalIgnoreCase);
                bool isDifferentUser = !IsOldUserEmailIsNotEqualforDifferentUser && !string.IsNullOrWhiteSpace(oldUserEmail);

                //SignUp api and JWT token generation
                if (!IsOldUserEmailIsNotEqualforDifferentUser || isFirstTimeLogin)
                {
                    // Registration runs when the email changed (including from empty) or when no
                    // cached token file exists. A returning user with a token file skips straight
                    // to the onboarding check.
                    ExceptionLogger.Log($"\n[LOGIN-FLOW] ▶ STEP 4: Registering Google user with server (isDifferentUser={isDifferentUser})", null, clsHelper.MessageDisplayLevel.Info);
                    // If the provider returned no profile image, registration is skipped silently.
                    // The flow then goes on using whatever FirstUserLogin value the INI file
                    // already holds.
                    if (!string.IsNullOrEmpty(clsHelper.defaultUserImage))
                    {
                        // The name is split on single spaces, and only the first two parts are
                        // used. "Ana Maria Silva" gives FirstName "Ana" and LastName "Maria".
                        // "Ana" gives LastName "".
                        ResponseModel objresponse = await APIHelper.SignUp(new SignUpModel
                        {
                            FirstName = clsHelper.defaultUserName.Split(' ')[0],
                            LastName = clsHelper.defaultUserName.Split(' ').Length > 1 ? clsHelper.defaultUserName.Split(' ')[1] : "",
                            EmailId = clsHelper.defaultUserEmail,
                            AuthProvider = "Google",
                            AuthProviderId = clsHelper.defaultUserAuthId,
                            AuthProviderImg = clsHelper.defaultUserImage,
                            DeviceType = "Windows",
                            DeviceModel = Environment.OSVersion.VersionString
                        });
                        // A non-null Data counts as success. Data is turned back into text with
                        // ToString and parsed as LoginViewModel, so it must print as that model's
                        // JSON.
                        if (objresponse.Data != null)
                        {
                            ExceptionLogger.Log("[LOGIN-FLOW] SignUp API success — storing user + tokens", null, clsHelper.MessageDisplayLevel.Info);
                            clsHelper.objLoginViewModel = JsonSerializer.Deserialize<LoginViewModel>(objresponse.Data.ToString());
                            // The server tokens are kept in static clsHelper fields for later
                            // calls in this session and are also written to the INI file below for
                            // later runs.
                            clsHelper.defaultJWTToken = clsHelper.objLoginViewModel.ServerToken;
                            clsHelper.defaultRefreshToken = clsHelper.objLoginViewModel.RefreshToken;
                            ExceptionLogger.Log($"[LOGIN-FLOW] User: id={clsHelper.objLoginViewModel.UserId} | name={clsHelper.defaultUserName} | email={clsHelper.defaultUserEmail}", null, clsHelper.MessageDisplayLevel.Info);
                            MyINIFile.SetValue("UserLogin", "UserEmail", clsHelper.defaultUserEmail);
                            MyINIFile.SetValue("UserLogin", "UserToken", clsHelper.defaultJWTToken);
                            MyINIFile.SetValue("UserLogin", "UserRefreshToken", clsHelper.defaultRefreshToken);
                            // The first-login flag is set for a machine with no previous email or
                            // for a switch to another account. A same-email re-registration,
                            // caused only by a missing token file, gets "false".
                            if (String.IsNullOrEmpty(oldUserEmail) || isDifferentUser)
                            {
                                MyINIFile.SetValue("FirstUserLogin", "FirstUserLogin", "true");
                                clsHelper.defaultFirstUserLogin = true;

                                // onboarding.login.account_created — first time on this device only
                                frmRecord.EnsureMixpanel();
                                // The account-created event is only sent in this first-login
                                // branch. The returned task is not awaited, so sign-in does not
                                // wait for tracking to finish.
                                frmRecord.Mixpanel?.TrackAccountCreatedAsync("google");
                            }
                            else
                            {
                                MyINIFile.SetValue("FirstUserLogin", "FirstUserLogin", "false");
                                clsHelper.defaultFirstUserLogin = false;
                            }
                            // The values are flushed to disk here and read back from the same INI
                            // object below to decide about the wizard.
                            MyINIFile.Flush();
                        }
                        else
                        {
                            // Show login again + surface WHY so the user isn't left in the dark.
                            BringLoginToFront();
                            // The window is made visible and the buttons are unlocked before the
                            // message, so the user can retry straight from the error.
                            ResetLoginButtonsState();
                            clsHelper.DeleteAppfolder();
                            // A blank server message falls back to generic guidance. Message
                            // "Email blocked" becomes "Google sign-in failed: Email blocked".
                            string svrMsg = string.IsNullOrWhiteSpace(objresponse?.Message)
                                ? "We couldn't complete Google sign-in (no response from server). Please check your internet connection and try again, or sign in with Microsoft."
                                : "Google sign-in failed: " + objresponse.Message;
                            clsHelper.ShowMessage(svrMsg, clsHelper.MessageDisplayLevel.Error, seconds: 5);
                            ExceptionLogger.Log($"[LOGIN-FLOW] ❌ Google SignUp API returned no data (status={objresponse?.StatusCode}, msg={objresponse?.Message})", null, clsHelper.MessageDisplayLevel.Error);
                            // The same text shown to the user is recorded with the user id and
                            // device details, plus a fixed description of the failure point.
                            ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "GoogleLoginButton", svrMsg, "Google SignUp API returned no data");
                            return;
                        }
                    }
                }
                // Onboarding flag is authoritative: if this user already finished the wizard before,
                // skip it even if FirstUserLogin was left stale.
                string FirstUserLogin = MyINIFile.GetValue("FirstUserLogin", "FirstUserLogin", "");
                // OnboardingCompleted is keyed by email, so each account on the machine has its
                // own wizard state. An empty email skips the lookup and leaves the flag false.
                bool isAlreadyOnboarded = false;
                // An empty email would make an empty INI key, so the lookup runs only when an
                // email is known.
                if (!string.IsNullOrEmpty(clsHelper.defaultUserEmail))
                {
                    string onboardValue = MyINIFile.GetValue("OnboardingCompleted", clsHelper.defaultUserEmail, "");
                    isAlreadyOnboarded = onboardValue.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                // The wizard opens only when FirstUserLogin is "true" (any case) or "1" and this
                // email is not marked onboarded. For example, "TRUE" with OnboardingCompleted
                // "true" opens the main window, and a missing FirstUserLogin key reads as "" and
                // also opens the main window.
                bool FirstTimeLogin = (FirstUserLogin.Equals("true", StringComparison.OrdinalIgnoreCase) || FirstUserLogin == "1") && !isAlreadyOnboarded;
                // Load prompt settings
                ExceptionLogger.Log("\n[LOGIN-FLOW] ▶ STEP 5: Loading user prompt settings from server", null, clsHelper.MessageDisplayLevel.Info);
                // A failed settings load is handled like a failed sign-in. The user is sent back
                // to this window instead of entering the app without settings.
                if (!await clsHelper.LoadPromptSettings())
                {
                    BringLoginToFront();
                    ResetLoginButtonsState();
                    clsHelper.DeleteAppfolder();
                    clsHelper.ShowMessage("We couldn't load your account after Google sign-in. Please check your internet connection and sign in again.", clsHelper.MessageDisplayLevel.Error, seconds: 5);
                    ExceptionLogger.Log($"[LOGIN-FLOW] ❌ Prompt settings load failed — returning to login", null, clsHelper.MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "GoogleLoginButton", "Prompt settings load failed after Google sign-in", "We couldn't load your account after Google sign-in.");
                    return;
                }
                ExceptionLogger.Log("[LOGIN-FLOW] Prompt settings loaded successfully", null, clsHelper.MessageDisplayLevel.Info);

                // The window is hidden here and closed only after the next window is shown, so one
                // window stays open throughout the handover.
                Hide();

                if (FirstTimeLogin)
                {
                    ExceptionLogger.Log("\n[LOGIN-FLOW] ▶ STEP 6: Opening Setup Wizard (first-time user)", null, clsHelper.MessageDisplayLevel.Info);
                    // Preloading starts before the wizard opens, so the main window's setup can
                    // run while the user works through the wizard.
                    frmRecord.Prewarm(); // background preload while user steps through wizard
                    frmSetupWizard frmSetupWizard = new frmSetupWizard();
                    frmSetupWizard.Show();
                }
                else
                {
                    ExceptionLogger.Log("\n[LOGIN-FLOW] ▶ STEP 6: Opening main window (returning user)", null, clsHelper.MessageDisplayLevel.Info);
                    frmRecord frmRecord = new frmRecord();
                    frmRecord.Show();
                }
                ExceptionLogger.Log("\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n" +
                    "[LOGIN-FLOW] ✅ GOOGLE LOGIN COMPLETE\n" +
                    "━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n", null, clsHelper.MessageDisplayLevel.Info);

                // Closing ends this window's part in the flow. The buttons are left disabled
                // because the window is not reused.
                this.Close();
            }
            catch (Exception ex)
            {
                // Any exception thrown after the try starts ends up here, including failures in
                // registration, parsing or opening the next window, and the user gets the same
                // generic message each time.
                BringLoginToFront();
                ResetLoginButtonsState();
                clsHelper.DeleteAppfolder();
                clsHelper.ShowMessage("Something went wrong during Google sign-in. Please check your internet connection and try again.", clsHelper.MessageDisplayLevel.Error, seconds: 5);

                ExceptionLogger.Log("[LOGIN-FLOW] ❌ Google login threw unexpected error", ex, clsHelper.MessageDisplayLevel.Error);
                // The log detail holds the full inner exception text when there is one, otherwise
                // the message, followed by the stack trace.
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "GoogleLoginButton", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "An error occurred while loading the application. Please try again");
            }
        }

        /// <summary>
        /// Same flow as the Google handler, with these differences: the Microsoft token file name,
        /// AuthenticateMicrosoftUser, AuthProvider "Microsoft", the "microsoft" tracking label and
        /// a separate catch for MSAL errors.
        /// </summary>
        private async void MicrosoftLoginButton_Click(object sender, EventArgs e)
        {
            INIFile MyINIFile = new INIFile(Path.Combine(clsHelper.AppFolderPath, "config.ini"));
            try
            {
                ExceptionLogger.Log("\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n" +
                    "[LOGIN-FLOW] ▶ STEP 1: MICROSOFT LOGIN STARTED\n" +
                    "━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━", null, clsHelper.MessageDisplayLevel.Info);
                // Topmost is dropped so the Microsoft sign-in prompt can appear above this window.
                Topmost = false;

                btnGoogleLogin.IsEnabled = false;
                btnMicrosoftLogin.IsEnabled = false;
                loginButtonImageMS.Visibility = Visibility.Collapsed;
                microsoftLoaderImage.Visibility = Visibility.Visible;
                txtMicrosoftLogin.Text = "Signing in...";

                // The previous email is read before authentication replaces
                // clsHelper.defaultUserEmail. It is empty on a machine with no prior login.
                string oldUserEmail = MyINIFile.GetValue("UserLogin", "UserEmail", "");
                // Only the file name differs from the Google path. Its absence forces server
                // registration even when the email is unchanged.
                string TokenFilefolder = Path.Combine(Path.Combine(clsHelper.AppFolderPath, "token.json"), "Microsoft.Apis.Auth.OAuth2.Responses.TokenResponse-user");
                bool tokenFileExists = File.Exists(TokenFilefolder);
                bool isFirstTimeLogin = !tokenFileExists;
                ExceptionLogger.Log($"\n[LOGIN-FLOW] ▶ STEP 2: Token check — exists={tokenFileExists}, isFirstTime={isFirstTimeLogin}", null, clsHelper.MessageDisplayLevel.Info);

                ExceptionLogger.Log("\n[LOGIN-FLOW] ▶ STEP 3: Authenticating Microsoft user (MSAL flow)", null, clsHelper.MessageDisplayLevel.Info);
                // After a true result, the account details are read from clsHelper's static
                // fields, just as on the Google path.
                bool isAuthenticated = await clsHelper.AuthenticateMicrosoftUser();
                if (!isAuthenticated)
                {
                    ExceptionLogger.Log("[LOGIN-FLOW] Microsoft authentication cancelled / tab closed — returning login window to front (no popup)", null, clsHelper.MessageDisplayLevel.Warning);
                    ResetLoginButtonsState();
                    clsHelper.DeleteAppfolder();
                    BringLoginToFront();
                    return;
                }
                ExceptionLogger.Log("[LOGIN-FLOW] Microsoft authentication succeeded for " + clsHelper.defaultUserEmail, null, clsHelper.MessageDisplayLevel.Info);

                // ✅ Data reset and first time login check based on user email.
                bool IsOldUserEmailIsNotEqualforDifferentUser = string.Equals(clsHelper.defaultUserEmail, oldUserEmail, StringComparison.OrdinalIgnoreCase);
                // Same rule as the Google path: isDifferentUser is true only when a non-blank
                // previous email differs, ignoring case.
                bool isDifferentUser = !IsOldUserEmailIsNotEqualforDifferentUser && !string.IsNullOrWhiteSpace(oldUserEmail);

                //SignUp api and JWT token generation
                if (!IsOldUserEmailIsNotEqualforDifferentUser || isFirstTimeLogin)
                {
                    ExceptionLogger.Log($"\n[LOGIN-FLOW] ▶ STEP 4: Registering Microsoft user with server (isDifferentUser={isDifferentUser})", null, clsHelper.MessageDisplayLevel.Info);
                    // With no profile image, registration is skipped, and the wizard decision uses
                    // the INI values already stored.
                    if (!string.IsNullOrEmpty(clsHelper.defaultUserImage))
                    {
                        ResponseModel objresponse = await APIHelper.SignUp(new SignUpModel
                        {
                            FirstName = clsHelper.defaultUserName.Split(' ')[0],
                            LastName = clsHelper.defaultUserName.Split(' ').Length > 1 ? clsHelper.defaultUserName.Split(' ')[1] : "",
                            EmailId = clsHelper.defaultUserEmail,
                            AuthProvider = "Microsoft",
                            AuthProviderId = clsHelper.defaultUserAuthId,
                            AuthProviderImg = clsHelper.defaultUserImage,
                            DeviceType = "Windows",
                            DeviceModel = Environment.OSVersion.VersionString
                        });
                        if (objresponse.Data != null)
                        {
                            ExceptionLogger.Log("[LOGIN-FLOW] SignUp API success — storing user + tokens", null, clsHelper.MessageDisplayLevel.Info);
                            // Data must print as LoginViewModel JSON for this parse to produce the
                            // tokens.
                            clsHelper.objLoginViewModel = JsonSerializer.Deserialize<LoginViewModel>(objresponse.Data.ToString());
                            clsHelper.defaultJWTToken = clsHelper.objLoginViewModel.ServerToken;
                            clsHelper.defaultRefreshToken = clsHelper.objLoginViewModel.RefreshToken;
                            ExceptionLogger.Log($"[LOGIN-FLOW] User: id={clsHelper.objLoginViewModel.UserId} | name={clsHelper.defaultUserName} | email={clsHelper.defaultUserEmail}", null, clsHelper.MessageDisplayLevel.Info);
                            MyINIFile.SetValue("UserLogin", "UserEmail", clsHelper.defaultUserEmail);
                            // These are the same values just copied into defaultJWTToken and
                            // defaultRefreshToken, written straight from the parsed model.
                            MyINIFile.SetValue("UserLogin", "UserToken", clsHelper.objLoginViewModel.ServerToken);
                            MyINIFile.SetValue("UserLogin", "UserRefreshToken", clsHelper.objLoginViewModel.RefreshToken);
                            if (String.IsNullOrEmpty(oldUserEmail) || isDifferentUser)
                            {
                                MyINIFile.SetValue("FirstUserLogin", "FirstUserLogin", "true");
                                clsHelper.defaultFirstUserLogin = true;

                                // onboarding.login.account_created — first time on this device only
                                frmRecord.EnsureMixpanel();
                                // Sent only for a first login on this device or a switch to
                                // another account, and not awaited.
                                frmRecord.Mixpanel?.TrackAccountCreatedAsync("microsoft");
                            }
                            else
                            {
                                MyINIFile.SetValue("FirstUserLogin", "FirstUserLogin", "false");
                                clsHelper.defaultFirstUserLogin = false;
                            }
                            MyINIFile.Flush();
                        }
                        else
                        {
                            // Show login again + surface WHY so the user isn't left in the dark.
                            BringLoginToFront();
                            ResetLoginButtonsState();
                            clsHelper.DeleteAppfolder();
                            // A blank server message gives a generic text that suggests the Google
                            // path instead.
                            string svrMsg = string.IsNullOrWhiteSpace(objresponse?.Message)
                                ? "We couldn't complete Microsoft sign-in (no response from server). Please check your internet connection and try again, or sign in with Google."
                                : "Microsoft sign-in failed: " + objresponse.Message;
                            clsHelper.ShowMessage(svrMsg, clsHelper.MessageDisplayLevel.Error, seconds: 5);
                            ExceptionLogger.Log($"[LOGIN-FLOW] ❌ Microsoft SignUp API returned no data (status={objresponse?.StatusCode}, msg={objresponse?.Message})", null, clsHelper.MessageDisplayLevel.Error);
                            ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "MicrosoftLoginButton", svrMsg, "Microsoft SignUp API returned no data");
                            return;
                        }
                    }
                }
                // ✅ Onboarding flag is authoritative: if this user already finished the wizard before,
                // skip it even if FirstUserLogin was left stale.
                string FirstUserLogin = MyINIFile.GetValue("FirstUserLogin", "FirstUserLogin", "");
                bool isAlreadyOnboarded = false;
                if (!string.IsNullOrEmpty(clsHelper.defaultUserEmail))
                {
                    string onboardValue = MyINIFile.GetValue("OnboardingCompleted", clsHelper.defaultUserEmail, "");
                    isAlreadyOnboarded = onboardValue.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                // Same decision as the Google path: a "true" or "1" flag opens the wizard unless
                // this email is already onboarded.
                bool FirstTimeLogin = (FirstUserLogin.Equals("true", StringComparison.OrdinalIgnoreCase) || FirstUserLogin == "1") && !isAlreadyOnboarded;
                // Load prompt settings
                ExceptionLogger.Log("\n[LOGIN-FLOW] ▶ STEP 5: Loading user prompt settings from server", null, clsHelper.MessageDisplayLevel.Info);
                // A failed settings load sends the user back to sign in rather than into the app.
                if (!await clsHelper.LoadPromptSettings())
                {
                    BringLoginToFront();
                    ResetLoginButtonsState();
                    clsHelper.DeleteAppfolder();
                    clsHelper.ShowMessage("We couldn't load your account after Microsoft sign-in. Please check your internet connection and sign in again.", clsHelper.MessageDisplayLevel.Error, seconds: 5);
                    ExceptionLogger.Log($"[LOGIN-FLOW] ❌ Prompt settings load failed — returning to login", null, clsHelper.MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "MicrosoftLoginButton", "Prompt settings load failed after Microsoft sign-in", "We couldn't load your account after Microsoft sign-in.");
                    return;
                }
                ExceptionLogger.Log("[LOGIN-FLOW] Prompt settings loaded successfully", null, clsHelper.MessageDisplayLevel.Info);

                // Hidden rather than closed so one window stays open until the next one is shown.
                Hide();

                if (FirstTimeLogin)
                {
                    ExceptionLogger.Log("\n[LOGIN-FLOW] ▶ STEP 6: Opening Setup Wizard (first-time user)", null, clsHelper.MessageDisplayLevel.Info);
                    frmRecord.Prewarm(); // background preload while user steps through wizard
                    frmSetupWizard frmSetupWizard = new frmSetupWizard();
                    frmSetupWizard.Show();
                }
                else
                {
                    ExceptionLogger.Log("\n[LOGIN-FLOW] ▶ STEP 6: Opening main window (returning user)", null, clsHelper.MessageDisplayLevel.Info);
                    frmRecord frmRecord = new frmRecord();
                    frmRecord.Show();
                }
                ExceptionLogger.Log("\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n" +
                    "[LOGIN-FLOW] ✅ MICROSOFT LOGIN COMPLETE\n" +
                    "━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n", null, clsHelper.MessageDisplayLevel.Info);

                this.Close();
            }
            catch (MsalException ex)
            {
                // MsalException must be caught before the general Exception catch, because C#
                // rejects a specific catch placed after a more general one. It gets its own
                // message that does not mention the connection.
                BringLoginToFront();
                ResetLoginButtonsState();
                clsHelper.DeleteAppfolder();
                clsHelper.ShowMessage("Microsoft sign-in couldn't be completed. Please try again.", clsHelper.MessageDisplayLevel.Error, seconds: 5);

                ExceptionLogger.Log("[LOGIN-FLOW] ❌ Microsoft login MSAL exception", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "MicrosoftLoginButton", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "An unexpected error occurred during Microsoft login.");
            }
            catch (Exception ex)
            {
                // Non-MSAL failures get the connection-oriented message, but the cleanup steps are
                // the same.
                BringLoginToFront();
                ResetLoginButtonsState();
                clsHelper.DeleteAppfolder();
                clsHelper.ShowMessage("Something went wrong during Microsoft sign-in. Please check your internet connection and try again.", clsHelper.MessageDisplayLevel.Error, seconds: 5);

                ExceptionLogger.Log("[LOGIN-FLOW] ❌ Microsoft login unexpected error", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "MicrosoftLoginButton", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "An unexpected error occurred during Microsoft login.");
            }
        }
        /// <summary>
        /// Requests the signed-in user's photo from the Microsoft Graph "me/photo/$value" endpoint
        /// using the given bearer token. It returns a frozen image on a success status and null on
        /// any other status, while network failures surface as exceptions from GetAsync.
        /// </summary>
        public async Task<ImageSource?> GetMicrosoftUserProfilePictureAsync(string accessToken)
        {
            // A new HttpClient is created for each call and disposed when the call ends.
            using (HttpClient httpClient = new HttpClient())
            {
                // Add the access token to the request header
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                // Make the request to get the profile picture
                string url = clsHelper.defaultMicrosoftGraphUrl + "me/photo/$value";
                // The URL is built by appending to defaultMicrosoftGraphUrl, so that base must end
                // with a slash.
                HttpResponseMessage response = await httpClient.GetAsync(url);

                // Check if the response is successful
                if (response.IsSuccessStatusCode)
                {
                    // Read the content as a byte array (profile image data)
                    byte[] imageBytes = await response.Content.ReadAsByteArrayAsync();

                    // Convert the byte array into an image
                    using (var ms = new MemoryStream(imageBytes))
                    {
                        // OnLoad decodes the whole stream inside EndInit, which lets the
                        // MemoryStream be disposed when the using block ends without breaking the
                        // image.
                        BitmapImage bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.StreamSource = ms;
                        bitmapImage.EndInit();
                        // Freezing makes the bitmap immutable, so it can be used from a thread
                        // other than the one that created it.
                        bitmapImage.Freeze();

                        return bitmapImage;
                    }
                }
                else
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Opens a wa.me chat link with the shell, so the system's default handler for https links
        /// decides what opens.
        /// </summary>
        private void btnWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The number is appended to the link as written, leading plus sign included.
                string phoneNumber = "+15550100000";
                // UseShellExecute is needed because a URL is not an executable file and can only
                // be opened through the shell.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://wa.me/" + phoneNumber,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A failure to launch is reported to the user with the exception text and recorded
                // in both logs. The window itself is not affected.
                clsHelper.ShowMessage("Failed to open WhatsApp: " + ex.Message, clsHelper.MessageDisplayLevel.Error, seconds: 5);
                ExceptionLogger.Log("MicrosoftLoginButton :Unexpected Error", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "MicrosoftLoginButton", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "An unexpected error occurred during Microsoft login.");
            }
        }
    }
}
