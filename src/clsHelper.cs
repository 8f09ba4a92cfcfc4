/*
 * Holds the app's settings as static state in a partial class, loads them from config.ini in the
 * app folder, and writes that file with defaults when it is missing. readConfig reads each INI key
 * with a fallback, clamps or normalizes numbers and option strings, and stores the results through
 * property setters. Many of those properties are filtered by DevOverride, so a stored value only
 * takes effect while developer mode is on; otherwise a fixed default is returned. writeConfig
 * writes only when config.ini is absent, so calling it before readConfig leaves readConfig a full
 * file of defaults to load. Hotkeys live in GlobalHotkeys and GlobalHotkeySides: readConfig
 * restores them, ApplyHotkeyText refreshes their display strings, and WriteHotkeysToConfig saves
 * and re-registers them. FitWindowToWorkArea shrinks popup windows so they fit small screens.
 */
using System.IO;
using System.Media;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using FendaNo.Helper;
using FendaNo.Model;

namespace FendaNo
{
    public static partial class clsHelper
    {
        public static LoginViewModel? objLoginViewModel;
        public static List<UserPromptViewModel>? objUserPromptList;
        /// <summary>
        /// Backing fields for developer-only settings. The setters always store into these fields,
        /// but the matching default* getters return them only while developer mode is on.
        /// </summary>
        private static bool _useFormattedTranscript = false;
        private static int _wsTailDelayMinMs = 0;
        private static bool _localBlankDetectionFile = false;
        private static bool _localBlankDetectionWs = false;
        private static int _wsFastFinalizeMs = 0;
        /// <summary>
        /// readConfig uses this in two places: as the fallback when the stored prompt is blank, and
        /// as the reference value for choosing the legacy prompt mode.
        /// </summary>
        public const string DEFAULT_REALTIME_STT_SYSTEM_PROMPT = "Transcribe speech verbatim. Preserve exact wording. Do not summarise, rephrase, or normalise.";
        /// <summary>
        /// Bounds applied by ClampFirstWordTimeoutMs. Both stored values and the fallback pass
        /// through it, so the timeout getter always returns a value from 300 to 15000 ms.
        /// </summary>
        public const int MIN_FIRST_WORD_TIMEOUT_MS = 300;
        public const int MAX_FIRST_WORD_TIMEOUT_MS = 15000;
        public const int DEFAULT_FIRST_WORD_TIMEOUT_MS = 1000;
        /// <summary>
        /// Upper bound in the defaultRealtimeParallelConnectionCount getter. That getter also has a
        /// floor of 2, so with this value at 2 the count can only be 2.
        /// </summary>
        public const int MAX_REALTIME_PARALLEL_CONNECTIONS = 2;
        // ── Multi-line encoding for the INI file. We swap CRLF/LF for a
        //    sentinel char on write, then restore on read. The sentinel is
        //    unlikely to appear in any real prompt text.
        private const string INI_NEWLINE_MARKER = "Θ"; // Greek capital theta
        public static double defaultWhisperTemperature;
        public static double defaultChatCompTemperature;
        public static bool _IsQuickRecording = false;
        public static bool _isSecondAppLaunch = false;

        // ── Hard-cap fields ───────────────────────────────────────────────
        private static bool _hardCapLoaded = false;
        /// <summary>
        /// True once we've fetched usage at least once this session.
        /// </summary>
        private static bool _usageFetched = false;
        /// <summary>Gates the zero-quota warning toasts — one per session.</summary>
        private static bool _zeroQuotaToastShown = false;
        public static double LastClipSeconds = 0;
        /// <summary>Average human typing speed used in the zero-quota toast.</summary>
        private const int AssumedTypingWpm = 40;
        /// <summary>
        /// UTC timestamp when a checkout / billing page was last opened.
        /// </summary>
        public static DateTime? CheckoutOpenedAtUtc;
        /// <summary>
        /// Gate against a checkout flow being started more than once at a time.
        /// </summary>
        private static bool _isCheckoutInProgress;
        // SetWindowPos flags
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_SHOWWINDOW = 0x0040;

        /// <summary>
        /// Minimal HTML page shown in the browser when the sign-in code
        /// can't be exchanged for tokens. The HTML is static + self-styled
        /// so it renders without fetching any external CSS.
        /// </summary>
        private const string AuthFailHtml =
            "<!DOCTYPE html>" +
            "<html lang=\"en\">" +
            "<head>" +
            "<meta charset=\"UTF-8\">" +
            "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
            "<title>TelnoRo AI - Sign-in couldn't finish</title>" +
            "</head>" +
            "<body style=\"margin:0;height:100vh;display:flex;flex-direction:column;justify-content:center;align-items:center;font-family:'Segoe UI',sans-serif;background:#f5f7fa;color:#333;text-align:center\">" +
            "<div><h1 style=\"font-size:26px;font-weight:600;margin:0 0 14px\">Sign-in couldn't finish</h1>" +
            "<p style=\"font-size:16px;line-height:1.5;max-width:440px;margin:0 auto;color:#555\">Please check your internet connection, close this tab and return to TelnoRo AI to try again.</p></div></body></html>";

        /// <summary>
        /// User-facing copy for a sign-in exchange that timed out or was
        /// malformed. The raw exception detail is NOT shown here.
        /// </summary>
        private const string AuthFailAppMessage =
            "We couldn't finish signing you in. Please check your internet connection and try again.";

        /// <summary>
        /// With SWP_NOSIZE | SWP_NOMOVE in uFlags, Win32 SetWindowPos keeps the window's size and
        /// position and changes only its z-order and visibility; SWP_SHOWWINDOW also shows the
        /// window.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter,
            int X, int Y, int cx, int cy, uint uFlags);

        // =====================================================================
        //  Auto-scaling — used by the transient popup windows (alert / toast)
        //  so they shrink to fit the work area on low-resolution displays
        //  (e.g. 1366x768). The scale is min(workW/designW, workH/designH),
        //  capped at 1.0 so windows only ever shrink, never grow beyond
        //  their design size.
        // =====================================================================

        public static void FitWindowToWorkArea(Window window, double designWidth, double designHeight)
        {
            // Any failure while fitting the window is only logged at Info level, and the window
            // keeps whatever size it had reached.
            try
            {
                // SystemParameters.WorkArea is the primary screen minus the taskbar, in
                // device-independent units. Dividing it by the design size gives the per-axis
                // ratios, and the smaller ratio wins so both axes fit. Example: a 500x800 design
                // on a 1366x728 work area gives min(1, min(2.73, 0.91)) = 0.91.
                Rect wa = SystemParameters.WorkArea;
                double scale = Math.Min(1.0, Math.Min(
                    wa.Width  / designWidth,
                    wa.Height / designHeight));
                // A scale of exactly 1.0 means both ratios were at least 1, so the window is left
                // at its design size and nothing is logged.
                if (scale >= 1.0) return; // Big display — no-op.

                // Window size = scaled design size so it fits the work area.
                window.MinWidth  = Math.Floor(designWidth  * scale);
                // Math.Floor keeps the scaled size from rounding up past the work area. With the
                // example above, the minimum size becomes 455x728.
                window.MinHeight = Math.Floor(designHeight * scale);
                // Width and Height are set equal to the minimums, so the window opens at exactly
                // the scaled size and cannot be dragged smaller.
                window.Width  = window.MinWidth;
                window.Height = window.MinHeight;

                // Applying a LayoutTransform scales the whole content subtree
                // (text, borders, shadow, etc.) to match the smaller window.
                if (window.Content is FrameworkElement root)
                    root.LayoutTransform = new System.Windows.Media.ScaleTransform(scale, scale);

                // This line is logged only when a shrink actually happened, so the log shows which
                // popup types needed scaling and at what factor.
                ExceptionLogger.Log(
                    $"[WINDOW-FIT] {window.GetType().Name} workArea={wa.Width}x{wa.Height} scale={scale:0.###}",
                    null, MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                // window?. keeps the log call itself from throwing when the window argument is
                // null, because that null is what sent control to this catch.
                ExceptionLogger.Log("[WINDOW-FIT] " + window?.GetType().Name + " failed", ex, MessageDisplayLevel.Info);
            }
        }


        // ── WASAPI diagnostic helpers ─────────────────────────────────────────

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern nint GetDC(nint hwnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern void ReleaseDC(nint hwnd, nint hdc);

        /// <summary>
        /// When dwFlags contains WaveFormatQuery, waveInOpen only reports whether the device
        /// accepts the given format and opens nothing. The result is 0 when the format is
        /// supported.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern int waveInOpen(
            nint hWaveIn, nint uDeviceID, NAudio.Wave.WaveFormat lpFormat,
            nint dwCallback, nint dwInstance, int dwFlags);

        private const int WaveFormatQuery = 0x00000001; // WAVE_FORMAT_QUERY
        /// <summary>
        /// Explicit true ONLY when the last refresh attempt failed due to a
        /// transient condition (network down, or a non-persistent non-expiry
        /// HTTP error). Auth-persistent cases leave this false so the caller
        /// treats them as a real logout.
        /// </summary>
        public static bool LastRefreshFailedTransiently;
        private static bool _restartScheduled;

        /// <summary>
        /// Returns a new dictionary on every call, so RestoreDefaultHotkeys can hand it to
        /// GlobalHotkeys and later edits never change what the next call returns. The third item,
        /// WParamId, is kept as it is when readConfig restores modifiers and keys from the INI
        /// file; only Mods and Key are replaced.
        /// </summary>
        public static Dictionary<string, (ModifierKeys Mods, Key Key, int WParamId)> DefaultHotkeys()
        {
            return new Dictionary<string, (ModifierKeys, Key, int)>
            {
                { "RestartRecord",     (ModifierKeys.Control | ModifierKeys.Shift,  Key.R,  78603) },
                { "StartStopRecord",   (ModifierKeys.Control,          Key.Space,  78601) },
                { "PauseRecord",       (ModifierKeys.Control | ModifierKeys.Shift,  Key.P,  78602) },
                { "CopyRefineResult",  (ModifierKeys.Control | ModifierKeys.Shift,  Key.C,  78604) },
                { "CopyOriginalText",  (ModifierKeys.Control | ModifierKeys.Shift,  Key.O,  78605) },
                { "CancelAction",      (ModifierKeys.None,             Key.Escape,     78606) },
                // Modifier-only quick-start: Ctrl+Shift held alone, no
                // regular key needed.
                { "QuickRecording",    (ModifierKeys.Control | ModifierKeys.Shift,  Key.None, 78608) },
            };
        }

        /// <summary>
        /// The setter stores the value whatever the mode, but the getter returns false unless
        /// developer mode is on.
        /// </summary>
        public static bool defaultUseFormattedTranscript
        {
            get { return DevOverride(_useFormattedTranscript, false); }
            set { _useFormattedTranscript = value; }
        }

        /// <summary>
        /// Returns the stored value only while developer mode is on;
        /// otherwise the fallback applies.
        /// </summary>
        public static T DevOverride<T>(T stored, T fallback)
        {
            // Developer mode is checked on every call, so changing defaulttglDeveloperMode
            // switches all the filtered getters at once without reading the config again.
            if (!defaulttglDeveloperMode)
                return fallback;
            return stored;
        }

        /// <summary>
        /// The setter does not clamp the value; readConfig limits it to 0..1000 before storing it.
        /// </summary>
        public static int defaultWsTailDelayMinMs
        {
            get { return DevOverride(_wsTailDelayMinMs, 0); }
            set { _wsTailDelayMinMs = value; }
        }

        public static bool defaultLocalBlankDetectionFile
        {
            get { return DevOverride(_localBlankDetectionFile, false); }
            set { _localBlankDetectionFile = value; }
        }

        public static bool defaultLocalBlankDetectionWs
        {
            get { return DevOverride(_localBlankDetectionWs, false); }
            set { _localBlankDetectionWs = value; }
        }

        public static int defaultWsFastFinalizeMs
        {
            get { return DevOverride(_wsFastFinalizeMs, 0); }
            set { _wsFastFinalizeMs = value; }
        }

        /// <summary>
        /// Outside developer mode the realtime getters return fixed values: 24000 Hz, 40 ms chunks,
        /// "disabled" noise reduction, "dynamic" prompt mode, country enabled, "auto" spelling, and
        /// so on. Values loaded from the INI file change nothing until developer mode is on.
        /// </summary>
        public static int defaultRealtimeSampleRate
        {
            get { return DevOverride(_realtimeSampleRate, 24000); }
            set { _realtimeSampleRate = value; }
        }

        public static int defaultRealtimeChunkDurationMs
        {
            get { return DevOverride(_realtimeChunkDurationMs, 40); }
            set { _realtimeChunkDurationMs = value; }
        }

        public static string defaultRealtimeNoiseReduction
        {
            get { return DevOverride(_realtimeNoiseReduction, "disabled"); }
            set { _realtimeNoiseReduction = value; }
        }

        public static string defaultRealtimeSttPromptMode
        {
            get { return DevOverride(_realtimeSttPromptMode, "dynamic"); }
            set { _realtimeSttPromptMode = value; }
        }

        public static bool defaultRealtimeSttCountryEnabled
        {
            get { return DevOverride(_realtimeSttCountryEnabled, true); }
            set { _realtimeSttCountryEnabled = value; }
        }

        public static string defaultRealtimeSttEnglishSpelling
        {
            get { return DevOverride(_realtimeSttEnglishSpelling, "auto"); }
            set { _realtimeSttEnglishSpelling = value; }
        }

        public static bool defaultRealtimeRawAudio
        {
            get { return DevOverride(_realtimeRawAudio, false); }
            set { _realtimeRawAudio = value; }
        }

        public static bool defaultRealtimeCompareAudio
        {
            get { return DevOverride(_realtimeCompareAudio, false); }
            set { _realtimeCompareAudio = value; }
        }

        public static bool defaultRealtimeParallelStartEnabled
        {
            get { return DevOverride(_realtimeParallelStartEnabled, false); }
            set { _realtimeParallelStartEnabled = value; }
        }

        /// <summary>
        /// The stored value is first filtered by DevOverride and then clamped to [2,
        /// MAX_REALTIME_PARALLEL_CONNECTIONS]. Example: a stored 5 becomes min(2,5) = 2, and a
        /// stored 1 becomes max(2,1) = 2.
        /// </summary>
        public static int defaultRealtimeParallelConnectionCount
        {
            get
            {
                return Math.Max(2, Math.Min(MAX_REALTIME_PARALLEL_CONNECTIONS,
                    DevOverride(_realtimeParallelConnectionCount, 2)));
            }
            set { _realtimeParallelConnectionCount = value; }
        }

        public static bool defaultRealtimeFirstWordRetryEnabled
        {
            get { return DevOverride(_realtimeFirstWordRetryEnabled, true); }
            set { _realtimeFirstWordRetryEnabled = value; }
        }

        /// <summary>
        /// Clamping happens on every read, so an out-of-range value stored through the setter comes
        /// back inside 300..15000.
        /// </summary>
        public static int defaultRealtimeFirstWordTimeoutMs
        {
            get { return ClampFirstWordTimeoutMs(DevOverride(_realtimeFirstWordTimeoutMs, DEFAULT_FIRST_WORD_TIMEOUT_MS)); }
            set { _realtimeFirstWordTimeoutMs = value; }
        }

        public static bool defaultRealtimeKeepRetryConnections
        {
            get { return DevOverride(_realtimeKeepRetryConnections, true); }
            set { _realtimeKeepRetryConnections = value; }
        }

        public static bool defaultRealtimeRaceRetryConnections
        {
            get { return DevOverride(_realtimeRaceRetryConnections, false); }
            set { _realtimeRaceRetryConnections = value; }
        }

        /// <summary>
        /// Example: 100 becomes 300, 20000 becomes 15000, and 1000 is returned unchanged.
        /// </summary>
        public static int ClampFirstWordTimeoutMs(int v)
        {
            return Math.Max(MIN_FIRST_WORD_TIMEOUT_MS, Math.Min(MAX_FIRST_WORD_TIMEOUT_MS, v));
        }

        /// <summary>
        /// "\r\n" is replaced first so that a Windows line break becomes one marker instead of two.
        /// Example: "a\r\nb" becomes "aΘb", whereas replacing "\n" first would give "aΘΘb". Null
        /// and empty both encode to an empty string.
        /// </summary>
        public static string EncodeMultilineForIni(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            return text.Replace("\r\n", INI_NEWLINE_MARKER)
                       .Replace("\n", INI_NEWLINE_MARKER)
                       .Replace("\r", INI_NEWLINE_MARKER);
        }

        /// <summary>
        /// Every marker is restored as "\r\n", so text saved with bare "\n" or "\r" breaks comes
        /// back with "\r\n" breaks. A Θ that was in the original text also comes back as a line
        /// break.
        /// </summary>
        public static string DecodeMultilineFromIni(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            return text.Replace(INI_NEWLINE_MARKER, "\r\n");
        }

        /// <summary>
        /// Outside developer mode this always returns "WebSocketBase", whatever config.ini says.
        /// </summary>
        public static string defaultAudioProcessingMode
        {
            get { return DevOverride(_audioProcessingMode, "WebSocketBase"); }
            set { _audioProcessingMode = value; }
        }

        public static void readConfig()
        {
            // The folder is created even when no config file exists. When config.ini is missing,
            // nothing below runs and every setting keeps its value from before the call.
            string appFolderPath = AppFolderPath;
            string filePath = Path.Combine(appFolderPath, "config.ini");
            if (!Directory.Exists(appFolderPath))
            {
                Directory.CreateDirectory(appFolderPath);
            }

            if (File.Exists(filePath))
            {
                INIFile iniFile = new INIFile(filePath);

                // Each server URL uses its current value as the fallback, so a missing key keeps
                // the built-in or earlier value instead of clearing it.
                defaultApiBaseUrl = iniFile.GetValue("Servers", "ApiBaseUrl", defaultApiBaseUrl);
                defaultCheckoutSessionUrl = iniFile.GetValue("Servers", "CheckoutSessionUrl", defaultCheckoutSessionUrl);
                defaultRealtimeRelayUrl = iniFile.GetValue("Servers", "RealtimeRelayUrl", defaultRealtimeRelayUrl);
                defaultUpdateFileUrl = iniFile.GetValue("Servers", "UpdateFileUrl", defaultUpdateFileUrl);
                defaultConnectivityCheckUrl = iniFile.GetValue("Servers", "ConnectivityCheckUrl", defaultConnectivityCheckUrl);
                defaultGoogleAuthUrl = iniFile.GetValue("Servers", "GoogleAuthUrl", defaultGoogleAuthUrl);
                defaultGoogleTokenUrl = iniFile.GetValue("Servers", "GoogleTokenUrl", defaultGoogleTokenUrl);
                defaultGoogleUserInfoUrl = iniFile.GetValue("Servers", "GoogleUserInfoUrl", defaultGoogleUserInfoUrl);
                defaultMicrosoftLoginUrl = iniFile.GetValue("Servers", "MicrosoftLoginUrl", defaultMicrosoftLoginUrl);
                defaultMicrosoftGraphUrl = iniFile.GetValue("Servers", "MicrosoftGraphUrl", defaultMicrosoftGraphUrl);

                // The window position is parsed as a double and then cast, which truncates toward
                // zero. Example: "120.7" gives 120 and "-15.2" gives -15. Blank or non-numeric
                // text gives 0.
                string lastFormX = iniFile.GetValue("FormSetting", "LastFormX", "0")?.Trim() ?? "0";
                string lastFormY = iniFile.GetValue("FormSetting", "LastFormY", "0")?.Trim() ?? "0";

                if (double.TryParse(lastFormX, out double lx))
                    LastFormX = (int)lx;
                else
                    LastFormX = 0;

                if (double.TryParse(lastFormY, out double ly))
                    LastFormY = (int)ly;
                else
                    LastFormY = 0;

                defaultUserToggle = iniFile.GetValue("SystemPrompt", "UserToggle", "System");


                defaultMode = iniFile.GetValue("MessageDisplay", "Mode", "PartiallyOn");

                // Only the flag that matches the stored mode is set to true. Any other mode string
                // leaves all three flags at their previous values.
                switch (defaultMode)
                {
                    case "FullOn":
                        defaultFullOn = true;
                        break;

                    case "PartiallyOn":
                        defaultPartiallyOn = true;
                        break;

                    case "Off":
                        defaultOff = true;
                        break;
                }

                // These setters store their values even though developer mode is loaded further
                // down. The getters check the mode when they are read, so the order of loading
                // does not change the result.
                defaultAudioProcessingMode = iniFile.GetValue("SystemPrompt", "AudioProcessBase", "WebSocketBase");
                defaultUseFormattedTranscript = Convert.ToBoolean(iniFile.GetValue("SystemPrompt", "UseFormattedTranscript", false));
                defaultLocalBlankDetectionFile = Convert.ToBoolean(iniFile.GetValue("SystemPrompt", "LocalBlankDetectionFile", false));
                defaultLocalBlankDetectionWs = Convert.ToBoolean(iniFile.GetValue("SystemPrompt", "LocalBlankDetectionWs", false));
                defaultShowSpellingSuggestions = Convert.ToBoolean(iniFile.GetValue("Dictionary", "ShowSpellingSuggestions", true));
                {
                    var raw = iniFile.GetValue("SystemPrompt", "WsTailDelayMinMs", 0);
                    // Out-of-range values are clamped and non-numeric text gives 0. Example: 1500
                    // becomes 1000 and -5 becomes 0.
                    defaultWsTailDelayMinMs = int.TryParse(raw.ToString(), out int tmp) ? Math.Max(0, Math.Min(1000, tmp)) : 0;
                }
                {
                    var raw = iniFile.GetValue("SystemPrompt", "WsFastFinalizeMs", 0);
                    // Same pattern as the tail delay, but with an upper limit of 2000 ms.
                    defaultWsFastFinalizeMs = int.TryParse(raw.ToString(), out int tmp) ? Math.Max(0, Math.Min(2000, tmp)) : 0;
                }
                {
                    string rawPrompt = DecodeMultilineFromIni(
                        iniFile.GetValue("SystemPrompt", "RealtimeSttSystemPrompt", DEFAULT_REALTIME_STT_SYSTEM_PROMPT)
                            ?.ToString()?.Trim() ?? "");
                    // A prompt that is blank after trimming and decoding falls back to the
                    // built-in default, so the stored prompt is never empty.
                    defaultRealtimeSttSystemPrompt = string.IsNullOrEmpty(rawPrompt)
                        ? DEFAULT_REALTIME_STT_SYSTEM_PROMPT : rawPrompt;
                }
                {
                    var raw = iniFile.GetValue("SystemPrompt", "RealtimeSampleRate", 24000);
                    // Non-numeric text falls back to 24000 before the value goes to
                    // RealtimeSttOptions.NormalizeSampleRate.
                    defaultRealtimeSampleRate = RealtimeSttOptions.NormalizeSampleRate(
                        int.TryParse(raw.ToString(), out int tmp) ? tmp : 24000);
                }
                {
                    var raw = iniFile.GetValue("SystemPrompt", "RealtimeChunkDurationMs", 40);
                    defaultRealtimeChunkDurationMs = RealtimeSttOptions.ClampChunkDurationMs(
                        int.TryParse(raw.ToString(), out int tmp) ? tmp : 40);
                }
                defaultRealtimeNoiseReduction = RealtimeSttOptions.NormalizeNoiseReduction(
                    iniFile.GetValue("SystemPrompt", "RealtimeNoiseReduction", "disabled")?.ToString()?.Trim());
                defaultRealtimeRawAudio = Convert.ToBoolean(iniFile.GetValue("SystemPrompt", "RealtimeRawAudio", false));
                defaultRealtimeCompareAudio = Convert.ToBoolean(iniFile.GetValue("SystemPrompt", "RealtimeCompareAudio", false));
                defaultRealtimeParallelStartEnabled = Convert.ToBoolean(
                    iniFile.GetValue("SystemPrompt", "RealtimeParallelStartEnabled", false));
                {
                    var raw = iniFile.GetValue("SystemPrompt", "RealtimeParallelConnectionCount", 2);
                    // Stored without clamping here; the property getter limits it when it is read.
                    defaultRealtimeParallelConnectionCount = int.TryParse(raw.ToString(), out int tmp) ? tmp : 2;
                }
                defaultRealtimeFirstWordRetryEnabled = Convert.ToBoolean(
                    iniFile.GetValue("SystemPrompt", "RealtimeFirstWordRetryEnabled", true));
                {
                    var raw = iniFile.GetValue("SystemPrompt", "RealtimeFirstWordTimeoutMs", DEFAULT_FIRST_WORD_TIMEOUT_MS);
                    // The value is clamped both here and in the getter, and non-numeric text uses
                    // the default of 1000 ms.
                    defaultRealtimeFirstWordTimeoutMs = ClampFirstWordTimeoutMs(
                        int.TryParse(raw.ToString(), out int tmp) ? tmp : DEFAULT_FIRST_WORD_TIMEOUT_MS);
                }
                defaultRealtimeKeepRetryConnections = Convert.ToBoolean(
                    iniFile.GetValue("SystemPrompt", "RealtimeKeepRetryConnections", true));
                defaultRealtimeRaceRetryConnections = Convert.ToBoolean(
                    iniFile.GetValue("SystemPrompt", "RealtimeRaceRetryConnections", false));
                {
                    // This must run after the system prompt is loaded above. When config.ini has
                    // no RealtimeSttPromptMode key, a prompt equal to the default implies
                    // "dynamic" and a custom prompt implies "manual". An explicit stored mode
                    // always overrides this.
                    string legacyMode = defaultRealtimeSttSystemPrompt == DEFAULT_REALTIME_STT_SYSTEM_PROMPT
                        ? "dynamic" : "manual";
                    string? rawMode = iniFile.GetValue("SystemPrompt", "RealtimeSttPromptMode", "")
                        ?.ToString()?.Trim();
                    defaultRealtimeSttPromptMode = RealtimeSttOptions.NormalizePromptMode(
                        string.IsNullOrEmpty(rawMode) ? legacyMode : rawMode);
                }
                defaultRealtimeSttCountryEnabled = Convert.ToBoolean(
                    iniFile.GetValue("SystemPrompt", "RealtimeSttCountryEnabled", true));
                defaultRealtimeSttEnglishSpelling = RealtimeSttOptions.NormalizeSpelling(
                    iniFile.GetValue("SystemPrompt", "RealtimeSttEnglishSpelling", "auto")?.ToString()?.Trim());
                defaultRealtimeSttCountry = iniFile.GetValue("SystemPrompt", "RealtimeSttCountry", "")
                    ?.ToString()?.Trim() ?? "";
                {
                    var raw = iniFile.GetValue("SystemPrompt", "RealtimeSttCountryUpdatedAt", 0);
                    // Non-numeric text gives 0.
                    defaultRealtimeSttCountryUpdatedAt = long.TryParse(raw.ToString(), out long tmp) ? tmp : 0L;
                }

                //User Login Settings
                defaultUserName = iniFile.GetValue("UserLogin", "UserName", "");
                // Account fields are read as plain strings with empty fallbacks, so a config that
                // was never signed in leaves all of them empty.
                defaultUserEmail = iniFile.GetValue("UserLogin", "UserEmail", "");
                defaultUserImage = iniFile.GetValue("UserLogin", "UserImage", "");
                defaultUserAuth = iniFile.GetValue("UserLogin", "UserAuth", "");
                // Stored auth identifier; empty on installs that predate it.
                defaultUserAuthId = iniFile.GetValue("UserLogin", "UserAuthId", "");
                defaultJWTToken = iniFile.GetValue("UserLogin", "UserToken", "");
                defaultRefreshToken = iniFile.GetValue("UserLogin", "UserRefreshToken", "");
                // If parsing fails, int.TryParse sets defaultUserId to 0.
                int.TryParse(iniFile.GetValue("UserLogin", "UserId", "0"), out defaultUserId);

                // ── Hotkeys ──────────────────────────────────────────────────
                // Stored as modifier flags + virtual-key code. Missing entries
                // are written back with the current defaults.
                foreach (string action in GlobalHotkeys.Keys.ToList())
                {
                    // The loop walks a copied list of keys because it assigns GlobalHotkeys
                    // entries during the iteration. A stored binding is used only when both _Mods
                    // and _Key parse as integers.
                    string? storedMods = iniFile.GetValue("HotKeys", action + "_Mods", (string?)null);
                    string? storedKey  = iniFile.GetValue("HotKeys", action + "_Key", (string?)null);
                    if (int.TryParse(storedMods, out int storedModsInt) && int.TryParse(storedKey, out int storedVk))
                    {
                        var restoredMods = (ModifierKeys)storedModsInt;
                        Key restoredKey  = VirtualKeyToKey(storedVk);
                        // Only modifiers and key come from the file; WParamId keeps its in-memory
                        // value.
                        GlobalHotkeys[action] = (restoredMods, restoredKey, GlobalHotkeys[action].WParamId);
                    }
                    else
                    {
                        // If either value is missing or unparseable, the current in-memory binding
                        // is written back, so later loads find a complete entry.
                        var defaults = GlobalHotkeys[action];
                        iniFile.SetValue("HotKeys", action + "_Mods", ((int)defaults.Mods).ToString());
                        iniFile.SetValue("HotKeys", action + "_Key", KeyToVirtualKey(defaults.Key).ToString());
                    }
                    // Restore saved modifier side (defaults to "either side").
                    if (!int.TryParse(iniFile.GetValue("HotKeys", action + "_ModSide", "0"), out int savedSide))
                        savedSide = 0;
                    // A missing or non-numeric _ModSide value is read as 0.
                    GlobalHotkeySides[action] = (ModSide)savedSide;

                    // Refreshes the display string after both the binding and the side are known,
                    // so the text includes the side.
                    ApplyHotkeyText(action);
                }

                //Other Settings
                defaultRecordStartSound = Convert.ToBoolean(iniFile.GetValue("OtherSettings", "PlaySound", true));
                defaultAudioVolume = Convert.ToInt32(iniFile.GetValue("OtherSettings", "AudioVolume", 25));
                defaultPinToRight = Convert.ToBoolean(iniFile.GetValue("OtherSettings", "DesktopPin", false));
                defaultAutoPaste = Convert.ToBoolean(iniFile.GetValue("OtherSettings", "AutoCopy", true));
                defaultShowAlertWindow = Convert.ToBoolean(iniFile.GetValue("OtherSettings", "ShowAlertWindow", false));
                defaultRunOnStartup = Convert.ToBoolean(iniFile.GetValue("OtherSettings", "WindowStartup", true));
                // When the key is missing the device index falls back to -1, while writeConfig
                // seeds it as 0.
                defaultAudioDevice = iniFile.GetValue("OtherSettings", "DefaultAudioDevice", -1);
                defaulAudioDeviceName = iniFile.GetValue("OtherSettings", "DefaultAudioDeviceName", "");
                defaultSpeakerDeviceId = iniFile.GetValue("OtherSettings", "DefaultSpeakerDevice", "");
                defaultSpeakerDeviceName = iniFile.GetValue("OtherSettings", "DefaultSpeakerDeviceName", "");

                // Loaded here, but used by every DevOverride getter, including those for values
                // loaded earlier in this method.
                defaulttglDeveloperMode = Convert.ToBoolean(iniFile.GetValue("OtherSettings", "DeveloperMode", false));
                defaultAutoCloseAlertWindow = Convert.ToInt32(iniFile.GetValue("OtherSettings", "AutoCloseAlertWindows", 5));
                defaultAutoCloseRecordingWindow = Convert.ToInt32(iniFile.GetValue("OtherSettings", "AutoCloseRecordingWindows", 0));
                defaultQuickRecoringTimer = Convert.ToInt32(iniFile.GetValue("OtherSettings", "QuickRecordingTimer", 0));

                // Flush comes after the hotkey loop, whose else branch may have added entries with
                // SetValue.
                iniFile.Flush();
            }


        }

        /// <summary>
        /// Does nothing when config.ini already exists, so it never overwrites user settings. It
        /// only creates a first file of defaults.
        /// </summary>
        public static void writeConfig()
        {
            string appFolderPath = AppFolderPath;
            string filePath = Path.Combine(appFolderPath, "config.ini");
            if (!File.Exists(filePath))
            {
                if (!Directory.Exists(appFolderPath))
                {
                    Directory.CreateDirectory(appFolderPath);
                }

                INIFile iniFile = new INIFile(filePath);
                iniFile.SetValue("UserLogin", "UserName", "");
                iniFile.SetValue("UserLogin", "UserEmail", "");
                iniFile.SetValue("UserLogin", "UserImage", "");
                iniFile.SetValue("UserLogin", "UserAuth", "");
                iniFile.SetValue("UserLogin", "UserToken", "");
                iniFile.SetValue("UserLogin", "UserRefreshToken", "");
                iniFile.SetValue("UserLogin", "UserId", "0");

                iniFile.SetValue("SystemPrompt", "DevloperMode", false);
                iniFile.SetValue("SystemPrompt", "UserToggle", "System");
                iniFile.SetValue("SystemPrompt", "APIToggle", "Transcribe");
                iniFile.SetValue("SystemPrompt", "WhisperModel", "whisper-1");

                iniFile.SetValue("MessageDisplay", "Mode", "PartiallyOn");

                iniFile.SetValue("SystemPrompt", "AudioProcessBase", "WebSocketBase");
                iniFile.SetValue("SystemPrompt", "UseFormattedTranscript", false);
                iniFile.SetValue("SystemPrompt", "WsTailDelayMinMs", 0);
                iniFile.SetValue("SystemPrompt", "RealtimeSttSystemPrompt", DEFAULT_REALTIME_STT_SYSTEM_PROMPT);
                iniFile.SetValue("SystemPrompt", "RealtimeSampleRate", 24000);
                iniFile.SetValue("SystemPrompt", "RealtimeChunkDurationMs", 40);
                iniFile.SetValue("SystemPrompt", "RealtimeNoiseReduction", "disabled");
                iniFile.SetValue("SystemPrompt", "RealtimeRawAudio", false);
                iniFile.SetValue("SystemPrompt", "RealtimeCompareAudio", false);
                iniFile.SetValue("SystemPrompt", "RealtimeSttPromptMode", "dynamic");
                iniFile.SetValue("SystemPrompt", "RealtimeSttCountryEnabled", true);
                iniFile.SetValue("SystemPrompt", "RealtimeSttEnglishSpelling", "auto");
                iniFile.SetValue("SystemPrompt", "RealtimeParallelStartEnabled", false);
                iniFile.SetValue("SystemPrompt", "RealtimeParallelConnectionCount", 2);
                iniFile.SetValue("SystemPrompt", "RealtimeFirstWordRetryEnabled", true);
                iniFile.SetValue("SystemPrompt", "RealtimeFirstWordTimeoutMs", DEFAULT_FIRST_WORD_TIMEOUT_MS);
                iniFile.SetValue("SystemPrompt", "RealtimeKeepRetryConnections", true);
                iniFile.SetValue("SystemPrompt", "RealtimeRaceRetryConnections", false);
                // Hotkey entries are seeded from the current GlobalHotkeys, not from
                // DefaultHotkeys. The seeded _Text is built without a modifier side, and no
                // _ModSide key is written, so readConfig later reads the side as 0.
                foreach (var kv in GlobalHotkeys)
                {
                    iniFile.SetValue("HotKeys", kv.Key + "_Mods", ((int)kv.Value.Mods).ToString());
                    iniFile.SetValue("HotKeys", kv.Key + "_Key", KeyToVirtualKey(kv.Value.Key).ToString());
                    iniFile.SetValue("HotKeys", kv.Key + "_Text", BuildHotkeyText(kv.Value.Mods, kv.Value.Key));
                }
                iniFile.SetValue("OtherSettings", "PlaySound", true);
                iniFile.SetValue("OtherSettings", "AudioVolume", 25);
                iniFile.SetValue("OtherSettings", "DesktopPin", false);
                iniFile.SetValue("OtherSettings", "AutoCopy", true);
                iniFile.SetValue("OtherSettings", "ShowAlertWindow", false);
                iniFile.SetValue("OtherSettings", "WindowStartup", true);
                iniFile.SetValue("OtherSettings", "DefaultAudioDevice", 0);
                iniFile.SetValue("OtherSettings", "DefaultSpeakerDevice", "");
                iniFile.SetValue("OtherSettings", "DefaultSpeakerDeviceName", "");
                iniFile.SetValue("OtherSettings", "DeveloperMode", false);
                iniFile.SetValue("OtherSettings", "AutoCloseAlertWindows", 5);
                iniFile.SetValue("OtherSettings", "AutoCloseRecordingWindows", 0);
                iniFile.SetValue("OtherSettings", "QuickRecordingTimer", 0);

                iniFile.Flush();
            }
        }

        /// <summary>
        /// Changes only the in-memory tables. Display strings, the INI file and registrations are
        /// updated only when ApplyHotkeyText or WriteHotkeysToConfig runs.
        /// </summary>
        public static void RestoreDefaultHotkeys()
        {
            GlobalHotkeySides.Clear();
            GlobalHotkeys = DefaultHotkeys();
        }

        /// <summary>
        /// Refreshes the display text for one hotkey.
        /// </summary>
        private static void ApplyHotkeyText(string name)
        {
            // The dictionary indexer throws if the name is not in GlobalHotkeys. A name with no
            // side entry uses ModSide.None.
            var hk = GlobalHotkeys[name];
            var ms = GlobalHotkeySides.TryGetValue(name, out var s) ? s : ModSide.None;
            string text = BuildHotkeyText(hk.Mods, hk.Key, ms);
            // A name with no matching case still builds its text, but nothing stores it.
            switch (name)
            {
                case "RestartRecord":     hotkeyRestartRecord = text; break;
                case "StartStopRecord":   hotkeyStartRecord = text;   break;
                case "PauseRecord":       hotkeyPauseRecord = text;   break;
                case "CopyRefineResult":  hotkeyCopyResult = text;    break;
                case "CopyOriginalText":  hotkeyCopyOrgText = text;   break;
                case "CancelAction":      hotkeyCancelAction = text;  break;
                case "QuickRecording":    hotkeyQuickRecording = text; break;
            }
        }

        /// <summary>
        /// Two side masks conflict unless one names the left side and the other the right side of
        /// the same modifier. Example: CtrlLeft vs CtrlRight gives false, while CtrlLeft vs
        /// CtrlLeft|ShiftRight gives true. A mask that holds both CtrlLeft and CtrlRight also gives
        /// false against CtrlLeft.
        /// </summary>
        public static bool SidesOverlap(ModSide a, ModSide b)
        {
            // Two sides don't overlap only when they name opposite sides of the same modifier.
            if (a.HasFlag(ModSide.CtrlLeft) && b.HasFlag(ModSide.CtrlRight) ||
                a.HasFlag(ModSide.CtrlRight) && b.HasFlag(ModSide.CtrlLeft)) return false;
            if (a.HasFlag(ModSide.AltLeft) && b.HasFlag(ModSide.AltRight) ||
                a.HasFlag(ModSide.AltRight) && b.HasFlag(ModSide.AltLeft)) return false;
            if (a.HasFlag(ModSide.ShiftLeft) && b.HasFlag(ModSide.ShiftRight) ||
                a.HasFlag(ModSide.ShiftRight) && b.HasFlag(ModSide.ShiftLeft)) return false;
            if (a.HasFlag(ModSide.WinLeft) && b.HasFlag(ModSide.WinRight) ||
                a.HasFlag(ModSide.WinRight) && b.HasFlag(ModSide.WinLeft)) return false;
            return true;
        }

        /// <summary>
        /// Returns the name of a different hotkey whose modifier-only combo shadows
        /// a candidate key assignment (e.g. holding Ctrl+Shift for Ctrl+Shift+R would
        /// also trigger the modifier-only QuickRecording). Returns null when there is no shadow.
        /// </summary>
        public static string? ShadowedBy(string name, ModifierKeys mods, Key key)
        {
            // A modifier-only candidate (Key.None) is never reported as shadowed.
            if (key == Key.None) return null;
            foreach (var other in GlobalHotkeys)
            {
                if (other.Key == name) continue;
                var (om, ok, _) = other.Value;
                // Only modifier-only hotkeys can shadow another binding, and only when all their
                // modifiers are inside the candidate's. Example: Ctrl|Shift with Key.R contains
                // Ctrl|Shift, so "QuickRecording" is returned, while Ctrl alone gives Ctrl, which
                // does not equal Ctrl|Shift, so null is returned. The first match in dictionary
                // order wins.
                if (ok == Key.None && om != ModifierKeys.None && (mods & om) == om)
                    return other.Key;
            }
            return null;
        }

        public static void WriteHotkeysToConfig()
        {
            try
            {
                // Opens the existing config.ini in place, so all other sections keep their values.
                INIFile iniFile = new INIFile(Path.Combine(AppFolderPath, "config.ini"));
                foreach (var kv in GlobalHotkeys)
                {
                    // A hotkey with no side entry is saved as ModSide.None. The same side is used
                    // for both _ModSide and _Text, so a later readConfig rebuilds the same text.
                    var side = GlobalHotkeySides.TryGetValue(kv.Key, out var s) ? s : ModSide.None;
                    iniFile.SetValue("HotKeys", kv.Key + "_Mods", ((int)kv.Value.Mods).ToString());
                    iniFile.SetValue("HotKeys", kv.Key + "_Key", KeyToVirtualKey(kv.Value.Key).ToString());
                    iniFile.SetValue("HotKeys", kv.Key + "_ModSide", ((int)side).ToString());

                    string text = BuildHotkeyText(kv.Value.Mods, kv.Value.Key, side);
                    iniFile.SetValue("HotKeys", kv.Key + "_Text", text);

                    // Re-register the hotkey so the new binding is live
                    // immediately, without restarting the app.
                    frmRecord.HotKeyManager.RegisterHotKey(kv.Key, kv.Value.Mods, new Key[] { kv.Value.Key });
                }
                // Reached only if every hotkey was written and registered. An exception earlier
                // skips Flush, and hotkeys registered before the failure stay registered.
                iniFile.Flush();
            }
            catch (Exception ex)
            {
                // Failures are logged at Error level and not rethrown, so a caller cannot tell
                // whether the save succeeded.
                ExceptionLogger.Log("WriteHotkeysToConfig FAILED", ex, MessageDisplayLevel.Error);
            }
        }

    }
}
