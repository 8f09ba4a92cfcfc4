using Google.Apis.Services;
using Google.Apis.Util.Store;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WpfKey = System.Windows.Input.Key;
using FendaNo.Helper;
using FendaNo.Model;
using WinForms = System.Windows.Forms;

namespace FendaNo
{
    public static partial class clsHelper
    {
        #region Variable & Global
        //path to save the Config INI File
        public static string AppFolderPath = Path.Combine(
                                                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                "FendaNo");

        public static string DeviceType = "Windows";
        public static string AppName = "FendaNo";
        // Keep latest created player per label (for two different buttons)
        public static Dictionary<string, (IWavePlayer Player, WaveChannel32 Chan)> _soundPlayers
                                                    = new Dictionary<string, (IWavePlayer, WaveChannel32)>();

        //Get Speaker Devices List
        public static List<MMDevice> _speakerDevices = new List<MMDevice>(); // to keep device list
        public static string _microsoftClientId = "YOUR_MICROSOFT_CLIENT_ID";
        public static string filePathNotification = Path.Combine(AppFolderPath, "TempData", "NotifyData.json");

        //File for Prompt Settings
        public static string UserDataPath = Path.Combine(AppFolderPath, "UserData.json");
        public static string PromptDataPath = Path.Combine(AppFolderPath, "PromptList.json");
        public static Dictionary<string, (ModifierKeys Mods, Key Key, int WParamId)> PreviousHotkeysBackup
        = new Dictionary<string, (ModifierKeys, Key, int)>();

        public static Dictionary<string, (ModifierKeys Mods, Key Key, int WParamId)> GlobalHotkeys = DefaultHotkeys();
        public static Dictionary<string, ModSide> GlobalHotkeySides = new Dictionary<string, ModSide>();
        public static string logfilePath = Path.Combine(AppFolderPath, "prompt_log.txt");
        public static string AlertlogfilePath = Path.Combine(AppFolderPath, "Alertprompt_log.txt");
        public static string LastlogfilePath = Path.Combine(AppFolderPath, "LastAPI_log.txt"); //Log file for Last API calls
        public static Stopwatch stopwatchStep = new Stopwatch();
        public static double mp3AudioProcess = 0;
        public static double whisperAPIProcess = 0;
        public static double chatComplitionAPIProcess = 0;
        public static double totalTranscirptionProcess = 0;
        public static double webSocketProcess = 0;
        public static double serverProcess = 0;
        private static readonly List<UserAnalysisModel> _userAnalysisList = new List<UserAnalysisModel>();

        //Save Notes variables
        public static List<NotesModel>? objSavedNotesModelList = null;
        public static string defaultAppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        private static readonly MediaPlayer _mediaPlayer = new MediaPlayer();

        //Storing Present Window texbox focus event text
        public static string rowText = "";
        public static string refineText = "";
        // What the overlay sends for transcription ("Audio" from the mic, "Text" when text is
        // sent instead) and the files attached to that request.
        public static string InputActions = "Audio";
        public static List<string> Attachments = new List<string>();

        public static bool isTextType(string inputAction) => string.Equals(inputAction, "Text", StringComparison.OrdinalIgnoreCase);

        public static bool isLogout = false;
        public static bool IsSettingOpen = false;
        public static bool IsUpdateAvailable = false;
        // True while the overlay's own toast is on screen.
        public static bool isNotificationVisible = false;
        public static int LastFormX = 0;
        public static int LastFormY = 0;

        // Common variables
        public static string defaultGPTAPIKey = "";
        public static string defaultUserName = "";
        public static string defaultUserShortName = "";
        public static string defaultUserEmail = "";
        public static string defaultUserImage = "";
        public static string defaultUserAuth = ""; // Google or Microsoft
        public static string defaultUserAuthId = "";
        public static string defaultJWTToken = "";
        public static string defaultRefreshToken = "";
        public static bool defaultFirstUserLogin = false;
        public static bool defaultFullOn = false;
        public static bool defaultPartiallyOn = false;
        public static bool defaultOff = false;
        public static string defaultMode = "";
        public static string defaultDeviceModel = "";
        public static string defaultDeviceType = "";
        // User Session Timeout Time
        public static int defaultAuthTimeoutSeconds = 1200;
        public static int defaultUserId = 0;
        public static string defaultPromptModel = "";
        public static int defaultPromptId = 0;
        public static string defaultPrompt = "";
        public static string defaultPromptText = "";
        public static string defaultSystemPrompt = "";
        public static bool defaultSystemPrmptDeveloperMode = false;
        public static bool defaulttglDeveloperMode = false;

        /// <summary>
        /// Global toggle for the post-transcription spelling suggestions panel.
        /// Persisted to UserData.json; defaults to true.
        /// </summary>
        public static bool defaultShowSpellingSuggestions = true;

        // === Realtime WebSocket streaming STT settings (UI-configurable) ===
        // Realtime transcription relay; each connection appends access_token (and session_id) as query parameters.
        public static string defaultRealtimeRelayUrl = "wss://realtime.dictation.example/transcribe";
        public static string defaultRealtimeSttSystemPrompt =
            "Transcribe speech verbatim. Preserve exact wording. Do not summarise, rephrase, or normalise.";

        /// <summary>
        /// The allowed values are listed in the trailing comments.
        /// </summary>
        private static int _realtimeSampleRate = 24000;   // 8000 | 16000 | 24000 | 44100 | 48000
        private static int _realtimeChunkDurationMs = 40;   // 20 | 40 | 60 | 100
        private static string _realtimeNoiseReduction = "disabled";
        private static string _realtimeSttPromptMode = "dynamic"; // off | static | dynamic | custom
        private static bool _realtimeSttCountryEnabled = true;
        private static string _realtimeSttEnglishSpelling = "auto"; // auto | US | GB
        public static string defaultRealtimeSttCountry = "";
        public static long defaultRealtimeSttCountryUpdatedAt = 0; // ms since last coords update
        private static bool _realtimeRawAudio = false;
        private static bool _realtimeCompareAudio = false;

        // Latency-reduction controls (UI-configurable).
        private static bool _realtimeParallelStartEnabled = false;
        private static int _realtimeParallelConnectionCount = 2;
        private static bool _realtimeFirstWordRetryEnabled = true;
        private static int _realtimeFirstWordTimeoutMs = 1000;
        private static bool _realtimeKeepRetryConnections = true;
        private static bool _realtimeRaceRetryConnections = false;
        public static int defaultSpecialWordSysPromptId = 0;
        public static int defaultUserSpecialWordPromptId = 0;
        public static string defaultSpecialWords = "";
        public static string defaultSpecialWordsPrompt = "";
        public static string defaultExcludeWords = "";
        public static string defaultWebSocketSpecialWordPrompt = "";
        public static string defaultSpellingGrammar = "";
        public static string defaultSpellingGrammarPrompt = "";
        public static string hotkeyStartRecord = "";
        public static string hotkeyPauseRecord = "";
        public static string hotkeyRestartRecord = "";
        public static string hotkeyCopyResult = "";
        public static string hotkeyCopyOrgText = "";
        public static string hotkeyCancelAction = "";
        public static string hotkeyCopyClipboard = "";
        //Default Shortcut to Quick Recording
        public static string hotkeyQuickRecording = "";
        //Record Start Sound
        public static bool defaultRecordStartSound = true;

        //Default All Special
        public static bool defaultPinToRight = false;
        public static bool defaultAutoPaste = true;
        public static bool defaultShowAlertWindow = false;
        public static bool defaultRunOnStartup = true;
        public static int defaultAudioDevice = -1;
        public static string defaulAudioDeviceName = "";
        public static string defaultSpeakerDeviceId = "";
        public static string defaultSpeakerDeviceName = "";
        public static int defaultAutoCloseAlertWindow = 5; // Default 5s To Close Window
        public static int defaultAutoCloseRecordingWindow = 0; // Default Never To Close Window
        /// <summary>
        /// Timer values are in seconds, and 0 means never. The clear timer defaults to 5 and the
        /// quick timer to 0.
        /// </summary>
        public static int defaultClearRecoringTimer { get; set; } = 5; // Default 5s To Clear Window
        public static int defaultQuickRecoringTimer { get; set; } = 0; // Default 0s To Quick Close Window

        // audio Language Settings
        public static string defaultAudioLanguage = "";
        public static string defaultAudioRecLangCode = "";
        public static string defaultTrnascribeLanguage = "";

        // Transcription text conversion Language Settings
        public static string defaultTextConvLangCode = "";

        public static bool defaultCustomPromptToUseCheck = false;
        public static string defaultCurrencySymbol = "";
        public static string logText = "";
        public static string LastlogText = "";
        public static string AlertlogText = "";
        public static bool defaultExpressMode = true;

        // Toggle Settings
        public static string defaultUserToggle = "System";
        public static string defaultAPIToggle = ""; //"Mini", "HiFi",

        // All Whisper API model list
        public static string defaultwhisperModel = "Transcribe"; //"Translate"
        
        // Audio processing mode  "WebSocketBase" , "OpenAIWhisper_API"
        // WebSocketBase     -> Realtime streaming STT + WebSocket
        // OpenAIWhisper_API -> Standard/Batch Whisper via OpenAI API + HTTP
        private static string _audioProcessingMode = "WebSocketBase";

        //Default Timer Count
        public static int DefaultTimedRecordingSeconds = 0;

        #region Windows API
        /// <summary>
        /// Special window handles for SetWindowPos: -1 places a window above all non-topmost
        /// windows, and -2 removes that state.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        #endregion

        #region Google Auth
        private static readonly string[] Scopes = [
                Google.Apis.Oauth2.v2.Oauth2Service.Scope.UserinfoProfile,
                Google.Apis.Oauth2.v2.Oauth2Service.Scope.UserinfoEmail];
        #endregion
        public static DateTime LastPromptSettingsLoadUtc = DateTime.MinValue;

        public static bool isSetupWizardOpen = false;
        public static bool isShortcutPickerOpen = false;
        public static bool setupWizardAllowRecordingHotkey = false;
        public static int setupWizardCurrentPageIndex = -1;
        /// <summary>
        /// Name of the hotkey the setup wizard's test currently executes.
        /// </summary>
        public static string wizardTestHotkeyName = "QuickRecording";

        // Helper function to count tokens accurately for api usage calculation
        public static int _promptTokens = 0;
        public static int _completionTokens = 0;

        // Addresses of the servers the program talks to, read from config.ini [Servers] by
        // readConfig; the defaults are the live servers.
        public static string defaultApiBaseUrl = "https://apiv2.telnoro.example/api/";
        public static string defaultCheckoutSessionUrl = "https://telnoro.example/backend/api/stripe/create-subscription-session";
        public static string defaultUpdateFileUrl = "https://updates.example/appupdate/update.txt";
        public static string defaultConnectivityCheckUrl = "https://www.google.com";
        public static string defaultGoogleAuthUrl = "https://accounts.google.com/o/oauth2/v2/auth";
        public static string defaultGoogleTokenUrl = "https://oauth2.googleapis.com/token";
        public static string defaultGoogleUserInfoUrl = "https://www.googleapis.com/oauth2/v2/userinfo";
        public static string defaultMicrosoftLoginUrl = "https://login.microsoftonline.com/common/oauth2/v2.0/";
        public static string defaultMicrosoftGraphUrl = "https://graph.microsoft.com/v1.0/";

        public static string DefaultAnalysisCode = "";
        public static int defaultAudioVolume = 25;
        // Gain on the setup wizard's test recording; 1 leaves the audio as captured.
        public static float defaultAudioGainLevel = 1f;
        public static bool defaultValidateLic = true;
        public static double defaultPlanMinute = 900; // minutes (double)
        public static string defaultPlanMinuteUsed = string.Empty;

        public static double defaultRemainingPlanMinute = 0.0;
        public static double defaultAudioSecondUsed = 0.0;
        public static DateTime defaultPlanCycleEnd = DateTime.MinValue;

        public static int defaultPlanWordTranscribeCount = 0;
        public static string defaultFreePlanResetDate = string.Empty;

        public static string defaultDailyTimeSaved = string.Empty;
        public static string defaultMonthlyTimeSaved = string.Empty;
        public static string defaultWeeklyTimeSaved = string.Empty;

        public static int defaultCurrentStreakInDays = 0;

        /// <summary>
        /// Hard cap timestamp — recording disabled until this UTC time.
        /// Set when usage validation API is unreachable/offline.
        /// If API still fails after this time, recording also stays disabled.
        /// </summary>
        private static DateTime _hardCapUntil = DateTime.MinValue;
        private static DateTime _lastUsageRefresh = DateTime.MinValue;

        private static DateTime _clipStartUtc = DateTime.MinValue;
        private static bool _clipCounted = true;

        private static int? _cachedCaptureDeviceIndex = null;
        private static readonly object _cacheLock = new object();
        /// <summary>
        /// Capture sample rates to try, in order of preference; 48000 and 44100 come first and the
        /// rarer rates are tried last.
        /// </summary>
        private static readonly int[] CaptureRateCandidates = new int[] { 48000, 44100, 32000, 16000, 22050, 96000, 11025, 8000 };
        /// <summary>
        /// Allows only one token refresh at a time, so callers that all hit an expired token don't
        /// start parallel refreshes.
        /// </summary>
        private static readonly SemaphoreSlim _refreshGate = new SemaphoreSlim(1, 1);
        private static DateTime _lastRefreshSuccessUtc = DateTime.MinValue;
        private static DateTime _lastRefreshFailureUtc = DateTime.MinValue;

        #endregion

        #region Private Functions

        //Restart Application after Update
        static void RestartOnExit(object sender, System.Windows.ExitEventArgs e)
        {
            try
            {
                // MainModule gives the running executable, so the new instance starts from the
                // same file path.
                var exePath = Process.GetCurrentProcess().MainModule.FileName;
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Application restart failed: " + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Application restart failed.", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(
                   defaultUserId,
                   defaultDeviceType,
                   defaultDeviceModel,
                   "RestartOnExit",
                   (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                   "Application restart failed: "
               );
            }
        }

        /// <summary>
        /// Resolves today's transcription log path. The shared-name log is copied to the
        /// per-user-keyed name; if neither exists, the most recently modified log is returned.
        /// </summary>
        public static string GetTodayLogFilePath()
        {
            string logsFolder = Path.Combine(AppFolderPath, "Logs");
            if (!Directory.Exists(logsFolder))
            {
                Directory.CreateDirectory(logsFolder);
            }

            // Uses local time, so the daily file rolls over at local midnight, not UTC midnight.
            string dateKey = DateTime.Now.ToString("yyyy-MM-dd");
            string todayLegacy = Path.Combine(logsFolder, "log_" + dateKey + ".txt");
            // The file name is keyed by defaultUserId. While no user is loaded that id is 0, which
            // gives "0_log_<date>.txt".
            string todayUserKeyed = Path.Combine(logsFolder, $"{defaultUserId}_log_{dateKey}.txt");

            // ExceptionLogger keeps writing the shared-name log, so it is copied to the user-keyed
            // name on every call and the copy holds everything logged so far today.
            if (File.Exists(todayLegacy))
            {
                File.Copy(todayLegacy, todayUserKeyed, true);
            }

            if (File.Exists(todayUserKeyed))
            {
                return todayUserKeyed;
            }

            if (File.Exists(todayLegacy))
            {
                return todayLegacy;
            }

            // Fallback: most recently modified .txt in the Logs folder
            return Directory.GetFiles(logsFolder, "*.txt").OrderByDescending(File.GetLastWriteTime).FirstOrDefault();

        }

        public static string FormatToK(long value)
        {
            // Values below 1000, including negatives, are returned unformatted.
            if (value < 1000)
            {
                return value.ToString();
            }

            // Example: 1500 gives 1.5, shown as "1.5k"; 2000 gives "2k"; 1234 gives "1.2k" because
            // the format keeps one decimal.
            double k = value / 1000.0;

            if (k % 1 != 0)
            {
                // The "0.#" format rounds to one decimal. A value such as 1999 gives 1.999, which
                // is not whole, and is shown as "2k".
                return $"{k:0.#}k";
            }

            return $"{k:0}k";
        }

        /// <summary>
        /// Silently re-authenticates with Google/Microsoft using the tokens stored on disk,
        /// then runs the SignUp API so the server registers a new session and returns a ServerToken + RefreshToken pair,
        /// which are persisted to the config file.
        /// </summary>
        private static async Task<bool> AttemptSilentReauthAndLoginAsync()
        {
            try
            {
                // Despite the .json name, this path is used as a folder that holds the
                // per-provider token files.
                string tokenFolder = System.IO.Path.Combine(AppFolderPath, "token.json");
                string googleTokenFile = System.IO.Path.Combine(tokenFolder, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user");
                string msTokenFile = System.IO.Path.Combine(tokenFolder, "Microsoft.Apis.Auth.OAuth2.Responses.TokenResponse-user");

                bool isGoogle = System.IO.File.Exists(googleTokenFile);
                bool isMs = System.IO.File.Exists(msTokenFile);

                if (!isGoogle && !isMs)
                {
                    ExceptionLogger.Log("[SILENT-REAUTH] Aborted — no stored Google or Microsoft token found on disk", null, MessageDisplayLevel.Warning);
                    return false;
                }

                ExceptionLogger.Log($"[SILENT-REAUTH] Starting silent re-authentication (isGoogle={isGoogle}, isMs={isMs})", null, MessageDisplayLevel.Info);

                bool silentSuccess = false;
                string authProvider = "";
                string authProviderId = "";

                // If both token files exist, Google is tried and Microsoft is never attempted.
                if (isGoogle)
                {
                    silentSuccess = await AuthenticateGoogleUser();
                    authProvider = "Google";
                    // The id is read after the provider call returns, so it reflects whatever that
                    // sign-in stored.
                    authProviderId = clsHelper.defaultUserAuthId;
                }
                else if (isMs)
                {
                    silentSuccess = await AuthenticateMicrosoftUser();
                    authProvider = "Microsoft";
                    authProviderId = clsHelper.defaultUserAuthId;
                }

                if (!silentSuccess)
                {
                    ExceptionLogger.Log("[SILENT-REAUTH] Silent OAuth re-authentication failed", null, MessageDisplayLevel.Warning);
                    return false;
                }

                ExceptionLogger.Log("[SILENT-REAUTH] Silent OAuth re-authentication succeeded! Sending SignUp request to server to obtain new session...", null, MessageDisplayLevel.Info);

                // Call the SignUp API to register the session and create new ServerToken & RefreshToken
                var signupRes = await APIHelper.SignUp(new SignUpModel
                {
                    FirstName = clsHelper.defaultUserShortName ?? "",
                    LastName = (clsHelper.defaultUserName ?? "").Contains(" ") ? clsHelper.defaultUserName.Split(' ')[1] : "",
                    EmailId = clsHelper.defaultUserEmail,
                    AuthProvider = authProvider,
                    AuthProviderId = authProviderId,
                    AuthProviderImg = clsHelper.defaultUserImage ?? "",
                    DeviceType = "Windows",
                    DeviceModel = Environment.OSVersion.VersionString
                });

                // Data is turned into a string and parsed again, because its runtime type is not
                // fixed here.
                if (signupRes?.Data != null)
                {
                    var raw = System.Text.Json.JsonSerializer.Deserialize<LoginViewModel>(
                        signupRes.Data.ToString(),
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    // The new tokens are accepted only when both are present. A half-filled reply
                    // leaves the stored tokens untouched and falls through to the failure log.
                    if (raw != null && !string.IsNullOrEmpty(raw.ServerToken) && !string.IsNullOrEmpty(raw.RefreshToken))
                    {
                        objLoginViewModel = raw;
                        defaultJWTToken = raw.ServerToken;
                        defaultRefreshToken = raw.RefreshToken;

                        INIFile objINIFile = new INIFile(System.IO.Path.Combine(AppFolderPath, "config.ini"));
                        objINIFile.SetValue("UserLogin", "UserToken", defaultJWTToken);
                        objINIFile.SetValue("UserLogin", "UserRefreshToken", defaultRefreshToken);
                        // Flush writes the INI to disk so that the renewed tokens survive a
                        // restart.
                        objINIFile.Flush();

                        ExceptionLogger.Log("[SILENT-REAUTH] SignUp succeeded — new tokens persisted successfully!", null, MessageDisplayLevel.Info);
                        return true;
                    }
                }

                ExceptionLogger.Log("[SILENT-REAUTH] SignUp API request failed or returned empty data", null, MessageDisplayLevel.Warning);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[SILENT-REAUTH] Exception occurred during silent recovery flow", ex, MessageDisplayLevel.Error);
            }

            // Reached on every failure path, including exceptions, which are logged and never
            // rethrown.
            return false;
        }
        #endregion

        public static class FontLoader
        {
            public static Font Poppins10;

            public static PrivateFontCollection PFC = new PrivateFontCollection();

            // Unmanaged font block kept alive for as long as the collection may use it.
            private static IntPtr _fontData = IntPtr.Zero;

            public static void LoadEmbeddedFont()
            {
                var assembly = Assembly.GetExecutingAssembly();
                // The resource name must match the embedded file's manifest name exactly,
                // including the spaces and " - Copy".
                var resourceName = "FendaNo.Fonts.Poppins-Regular - Copy.ttf";

                // GetManifestResourceStream returns null when the font is not embedded; Poppins10
                // then stays null and its users fall back to the system font.
                using (Stream fontStream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (fontStream == null) return;
                    byte[] fontData = new byte[fontStream.Length];
                    fontStream.Read(fontData, 0, (int)fontStream.Length);

                    // The font bytes are copied to unmanaged memory because AddMemoryFont takes a
                    // pointer.
                    IntPtr data = Marshal.AllocCoTaskMem(fontData.Length);
                    Marshal.Copy(fontData, 0, data, fontData.Length);

                    PFC.AddMemoryFont(data, fontData.Length);
                    // The block is kept for the life of the collection, which reads from that
                    // memory whenever the family is used.
                    _fontData = data;
                }

                // Assumes the collection now holds at least one family. Index 0 is the font just
                // added.
                Poppins10 = new Font(PFC.Families[0], 10f, System.Drawing.FontStyle.Regular);
            }
        }

        #region Enumeration
        public enum RecordingState
        {
            Idle,
            NormalMode,
            Recording,
            Pause,
            Processing,
            Cancelled,
            Fail,
            OptionsExpand,
            PromptExpand,
            OptionsYesNo
        }

        public enum QuickRecordingState
        {
            Idle,
            Recording,
            Processing,
            Fail
        }

        public enum PanelType
        {
            None,
            Prompt,
            Options
        }

        public enum TriggerMode
        {
            Hold,
            Toggle
        }

        public enum AlertAction
        {
            wait,
            start,
            close
        }

        /// <summary>
        /// Failure categories for a Whisper API call that returns no usable transcript.
        /// </summary>
        public enum WhisperFailureType
        {
            /// <summary>No failure — transcript returned successfully.</summary>
            None,
            /// <summary>User-initiated cancel — suppresses all error UI.</summary>
            Cancelled,
            /// <summary>SocketException / WebSocketException — WiFi, VPN, DNS, firewall, ISP block, server down.</summary>
            NetworkConnectivity,
            /// <summary>Other HTTP-layer network failure (reset, 5xx, TLS) — context-specific suggestion.</summary>
            Network,
            /// <summary>User exceeded the timed-recording window (limit hit before stop).</summary>
            Timeout,
            /// <summary>Server explicitly flagged the audio as invalid.</summary>
            InvalidAudio,
            /// <summary>Transcript matches the realtime STT dictionary / system prompt — recording was silent.</summary>
            DictionaryEcho,
            /// <summary>User's transcription hours are exhausted.</summary>
            SubscriptionExhausted,
            /// <summary>No valid sign-in token for the request.</summary>
            Unauthorized,
            /// <summary>Failure of no known kind, or still failing after every retry.</summary>
            Unknown,
        }

        /// <summary>
        /// Reasons a transcription did not run; result texts carry their names.
        /// </summary>
        public enum TranscribeActionCode
        {
            Audio_is_Weak,
            Audio_Not_Available,
            Network_Error,
            Request_Canceled_Timeout
        }

        public enum AlertType
        {
            Success,
            Warning,
            Error,
            Info,
            Prompt
        }

        /// <summary>
        /// Verbosity level for ShowMessage toasts.
        /// </summary>
        public enum MessageDisplayLevel
        {
            /// <summary>
            /// The explicit values keep the levels stable if the enum is stored or compared as an
            /// int.
            /// </summary>
            Info = 0,
            Warning = 1,
            Error = 2,
            Debug = 3
        }

        /// <summary>
        /// Bit flags, so the left and right variants of each modifier can be combined in one value,
        /// for example CtrlLeft | ShiftRight = 33.
        /// </summary>
        [Flags]
        public enum ModSide
        {
            None = 0,
            CtrlLeft = 1,
            CtrlRight = 2,
            AltLeft = 4,
            AltRight = 8,
            ShiftLeft = 16,
            ShiftRight = 32,
            WinLeft = 64,
            WinRight = 128
        }
        #endregion
    }

    #region Utilities
    public static class TimeUtil
    {
        /// <summary>
        /// Reads a double as hours.minutes, so the fraction holds minutes, not a decimal part of an
        /// hour. Example: 1.30 gives 60 + 30 = 90.
        /// </summary>
        public static int HhMmToMinutes(double hhmm)
        {
            int hours = (int)hhmm;
            // Rounding absorbs floating-point error: 1.30 - 1 is about 0.2999..., and times 100
            // that rounds to 30. A fraction of .60 or more is not rejected, so 1.75 gives 135.
            int minutes = (int)Math.Round((hhmm - hours) * 100);

            return hours * 60 + minutes;
        }

        public static string MinutesToHhMm(int totalMinutes)
        {
            int hours = totalMinutes / 60;
            int minutes = totalMinutes % 60;
            // The inverse of HhMmToMinutes. Example: 90 gives "1.30", and minutes are always two
            // digits.
            return $"{hours}.{minutes:00}";
        }

        /// <summary>
        /// Parses "h.m" text into seconds. Example: "2.15" gives 7200 + 900 = 8100. Unparsable
        /// parts count as 0.
        /// </summary>
        public static int HmStringToSeconds(string hm)
        {
            if (string.IsNullOrWhiteSpace(hm))
                return 0;

            var parts = hm.Split('.');
            int h = 0, m = 0;

            int.TryParse(parts[0], out h);

            if (parts.Length > 1)
                int.TryParse(parts[1], out m);

            return (h * 3600) + (m * 60);
        }

        public static string SecondsToReadable(int totalSeconds)
        {
            // Minutes are not split into hours: 3725 gives "62m 5s".
            int m = totalSeconds / 60;
            int s = totalSeconds % 60;
            return $"{m}m {s}s";
        }

        public static string SecondsToHm(double totalSeconds)
        {
            // Convert decimal seconds to whole seconds first, then break down into hours and minutes cleanly
            int secondsInt = (int)Math.Max(0, totalSeconds);
            int totalMinutes = secondsInt / 60;
            int hours = totalMinutes / 60;
            int minutes = totalMinutes % 60;
            // Example: 5430.7 s becomes 5430 s, which is 90 minutes, shown as "1h 30m".
            return $"{hours}h {minutes}m";
        }

        public static string MinutesToReadable(int totalMinutes)
        {
            int hours = totalMinutes / 60;
            int minutes = totalMinutes % 60;
            // Under one hour only minutes are shown: 45 gives "45m" and 125 gives "2h 5m".
            if (hours == 0)
                return $"{minutes}m";
            return $"{hours}h {minutes}m";
        }

        public static double CalculatePercent(int used, int total)
        {
            // A zero or negative total gives 0 rather than a divide-by-zero.
            if (total <= 0)
                return 0;

            double percent = ((double)used / total) * 100.0;
            // The result is clamped to 0–100, so overuse shows as 100. Example: used 150 of total
            // 100 gives 100.
            return Math.Min(Math.Max(percent, 0), 100);
        }
    }

    public static class APIEndpointOption
    {
        /// <summary>
        /// The speech model behind an API option, as Settings and the setup wizard pair them:
        /// "Translate" uses whisper-1, any other option gpt-4o-mini-transcribe.
        /// </summary>
        public static string GetModelForApi(string apiOption)
        {
            return string.Equals(apiOption, "Translate", StringComparison.OrdinalIgnoreCase) ? "whisper-1" : "gpt-4o-mini-transcribe";
        }
    }
    #endregion
}
