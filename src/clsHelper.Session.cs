using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using FendaNo.Control;
using FendaNo.Helper;
using FendaNo.Model;

namespace FendaNo
{
    public static partial class clsHelper
    {
        public static UIElement CreateLineCircleSpinner(Brush spinnerColor = null)
        {
            Canvas canvas = new Canvas
            {
                Width = 20,
                Height = 20,
                Margin = new Thickness(5, 0, 10, 0)
            };

            // The 12-unit radius centred at (12,12) spans 24 units, which goes beyond the 20x20
            // canvas, so the arc draws past its edges.
            double radius = 12;
            double centerX = 12;
            double centerY = 12;
            // Starts at the top, at -90 degrees, and sweeps 300 degrees clockwise, leaving a
            // 60-degree gap. The sweep is over 180 degrees, so IsLargeArc must be true.
            double startAngle = -90;
            double sweepAngle = 300;

            Point startPoint = new Point(
                centerX + radius * Math.Cos(startAngle * Math.PI / 180),
                centerY + radius * Math.Sin(startAngle * Math.PI / 180));
            Point endPoint = new Point(
                centerX + radius * Math.Cos((startAngle + sweepAngle) * Math.PI / 180),
                centerY + radius * Math.Sin((startAngle + sweepAngle) * Math.PI / 180));

            ArcSegment arc = new ArcSegment
            {
                Point = endPoint,
                Size = new Size(12, 12),
                IsLargeArc = sweepAngle > 180,
                SweepDirection = SweepDirection.Clockwise
            };

            PathFigure figure = new PathFigure
            {
                StartPoint = startPoint,
                Segments = new PathSegmentCollection { arc },
                IsClosed = false
            };

            PathGeometry geometry = new PathGeometry();
            geometry.Figures.Add(figure);

            System.Windows.Shapes.Path arcPath = new System.Windows.Shapes.Path
            {
                Stroke = spinnerColor ?? Brushes.DodgerBlue,
                Tag = "ProcessingSpinner",
                StrokeThickness = 3,
                Data = geometry,
                RenderTransform = new RotateTransform(0, -1, -1),
                RenderTransformOrigin = new Point(0.5, 0.5)
            };

            DoubleAnimation rotation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(2),
                RepeatBehavior = RepeatBehavior.Forever
            };

            (arcPath.RenderTransform as RotateTransform).BeginAnimation(RotateTransform.AngleProperty, rotation);
            canvas.Children.Add(arcPath);
            return canvas;
        }

        /// <summary>
        /// Error messages always show, whatever the mode, and a failure to show them is swallowed.
        /// Other levels depend on defaultMode: "FullOn" needs defaultFullOn, "PartiallyOn" needs
        /// defaultPartiallyOn and only passes Info and Warning, and any other mode shows nothing.
        /// </summary>
        public static void ShowMessage(string message, MessageDisplayLevel level = MessageDisplayLevel.Warning, int seconds = 5)
        {
            if (level == MessageDisplayLevel.Error)
            {
                try
                {
                    ucToastMessage.ShowToast(message, seconds, level);
                }
                catch
                {
                }
                return;
            }

            switch (defaultMode)
            {
                case "FullOn":
                    if (defaultFullOn)
                        ucToastMessage.ShowToast(message, seconds, level);
                    return;
                case "PartiallyOn":
                    if (defaultPartiallyOn
                        && (level == MessageDisplayLevel.Info || level == MessageDisplayLevel.Warning || level == MessageDisplayLevel.Error))
                        ucToastMessage.ShowToast(message, seconds, level);
                    return;
                default:
                    return;
            }
        }

        public static void AnimatePopup(FrameworkElement element)
        {
            if (element == null)
                return;

            ScaleTransform scale = element.RenderTransform as ScaleTransform;
            if (scale == null)
            {
                scale = new ScaleTransform(0.95, 0.95);
                element.RenderTransform = scale;
                element.RenderTransformOrigin = new Point(0.5, 0.5);
            }

            element.Opacity = 0;

            DoubleAnimation fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(60))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            element.BeginAnimation(UIElement.OpacityProperty, fadeIn);

            DoubleAnimation scaleX = new DoubleAnimation(0.95, 1, TimeSpan.FromMilliseconds(90))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            DoubleAnimation scaleY = new DoubleAnimation(0.95, 1, TimeSpan.FromMilliseconds(90))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleX);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleY);
        }

        /// <summary>
        /// Fades and shrinks the element over 200 ms. FillBehavior.Stop releases the animated
        /// values when the animation ends, so Completed pins Opacity to 0 before running
        /// onComplete. The scale returns to its base value.
        /// </summary>
        public static void AnimatePopupClose(FrameworkElement element, Action onComplete = null)
        {
            if (element == null)
                return;

            ScaleTransform scale = element.RenderTransform as ScaleTransform;
            if (scale == null)
            {
                scale = new ScaleTransform(1, 1);
                element.RenderTransform = scale;
                element.RenderTransformOrigin = new Point(0.5, 0.5);
            }

            DoubleAnimation fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut },
                FillBehavior = FillBehavior.Stop
            };
            fadeOut.Completed += (s, e) =>
            {
                element.Opacity = 0;
                onComplete?.Invoke();
            };
            element.BeginAnimation(UIElement.OpacityProperty, fadeOut);

            DoubleAnimation shrink = new DoubleAnimation(1, 0.95, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                FillBehavior = FillBehavior.Stop
            };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, shrink);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, shrink);
        }

        /// <summary>
        /// Draws straight onto the screen device context, outside any window. The context is
        /// released in finally even if drawing throws.
        /// </summary>
        public static void DrawScreenRectangle(Rect rect, System.Drawing.Color color, int thickness = 2)
        {
            nint hdc = GetDC(IntPtr.Zero);
            try
            {
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHdc(hdc))
                using (System.Drawing.Pen pen = new System.Drawing.Pen(color, thickness))
                {
                    float x = (float)rect.X;
                    float y = (float)rect.Y;
                    graphics.DrawRectangle(pen, x, y, (float)rect.Width, (float)rect.Height);
                }
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, hdc);
            }
        }

        /// <summary>
        /// Deletes the shell MuiCache entries whose names contain the exe name, ignoring case. A
        /// missing key or any registry error is only logged.
        /// </summary>
        public static void CleanMuiCache()
        {
            try
            {
                string exeName = "FendaNo.exe";
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("Local Settings\\Software\\Microsoft\\Windows\\Shell\\MuiCache", true))
                {
                    if (key != null)
                    {
                        foreach (string valueName in key.GetValueNames())
                        {
                            if (valueName.Contains(exeName, StringComparison.OrdinalIgnoreCase))
                                key.DeleteValue(valueName, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("CleanMuiCache failed", ex, MessageDisplayLevel.Debug);
            }
        }

        /// <summary>
        /// Trims, lowercases, and strips non-alphanumeric characters from both ends, keeping inner
        /// punctuation. Returns empty for null or for words with no letter, so "Hello!!" becomes
        /// "hello" and "42" becomes "".
        /// </summary>
        private static string NormalizeMatchWord(string word)
        {
            if (string.IsNullOrEmpty(word))
                return string.Empty;

            word = word.Trim().ToLowerInvariant();
            int start = 0;
            int end = word.Length;
            while (start < end && !char.IsLetterOrDigit(word[start]))
                start++;
            while (end > start && !char.IsLetterOrDigit(word[end - 1]))
                end--;
            word = word.Substring(start, end - start);

            if (!word.Any(char.IsLetter))
                return string.Empty;
            return word;
        }

        /// <summary>
        /// True only when the distinct output words are exactly the special-word set. Duplicates
        /// and word order do not matter. Both lists must be non-empty. pOutput and
        /// defaultSpecialWords must not be null here.
        /// </summary>
        public static bool CheckDictionaryMatchPercent(string pOutput)
        {
            List<string> outputWords = pOutput
                .Split(new[] { '\n', '\r', ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeMatchWord)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
            List<string> specialWords = defaultSpecialWords
                .Split(new[] { ',', '\n', '\r', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeMatchWord)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            if (outputWords.Count == 0 || specialWords.Count == 0)
                return false;

            return outputWords.ToHashSet().SetEquals(specialWords);
        }

        /// <summary>
        /// True when every output word is in the special-word list. Null inputs count as empty, and
        /// empty output gives false.
        /// </summary>
        public static bool IsDictionaryOnlyText(string pOutput)
        {
            char[] separators = new[] { '\n', '\r', ',', ';', ' ' };
            List<string> outputWords = (pOutput ?? "")
                .Split(separators, StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeMatchWord)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
            HashSet<string> specialWords = (defaultSpecialWords ?? "")
                .Split(separators, StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeMatchWord)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToHashSet();

            return outputWords.Count > 0 && outputWords.All(specialWords.Contains);
        }

        public static bool CheckPromptMatchPercent(string pOutput)
        {
            List<string> outputWords = pOutput
                .Split(new[] { '\n', '\r', ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeMatchWord)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            // In WebSocketBase mode with Transcribe, the realtime system prompt is compared
            // instead of the special-words prompt.
            string prompt = defaultAudioProcessingMode == "WebSocketBase" && defaultAPIToggle == "Transcribe"
                ? RealtimeSttOptions.EffectiveSystemPrompt()
                : defaultSpecialWordsPrompt;

            List<string> specialWordsPrompt = prompt
                .Split(new[] { ',', '\n', '\r', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeMatchWord)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            if (outputWords.Count == 0)
                return false;

            // Matches when at least 65% of output words, counting repeats, occur in the prompt.
            // Example: 13 of 20 words gives 65%, which matches.
            return (double)outputWords.Count(w => specialWordsPrompt.Contains(w)) / outputWords.Count * 100 >= 65;
        }

        /// <summary>
        /// Play starts from MediaOpened, because Position cannot be set until the media has opened.
        /// The handler is removed before it is added so repeated calls attach it only once.
        /// </summary>
        public static void PlayEmbeddedSound()
        {
            try
            {
                Uri soundUri = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "start.mp3"));
                _mediaPlayer.Open(soundUri);
                _mediaPlayer.MediaOpened -= MediaOpenedHandler;
                _mediaPlayer.MediaOpened += MediaOpenedHandler;
            }
            catch (Exception ex)
            {
                ShowMessage("Failed to play embedded audio." + ex.Message, MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Failed to play embedded audio.", ex, MessageDisplayLevel.Error);
                ExceptionLogger.LogData(defaultUserId, defaultDeviceType, defaultDeviceModel, "PlaySound",
                    (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                    "Failed to play embedded audio.");
            }
        }

        private static void MediaOpenedHandler(object sender, EventArgs e)
        {
            _mediaPlayer.Position = TimeSpan.Zero;
            _mediaPlayer.Play();
        }

        public static void DeleteAppfolder()
        {
            try
            {
                // This path is used as a folder. The two token files are deleted first, and the
                // folder is removed only when no files are left in it.
                string tokenFolder = AppFolderPath + "\\token.json";
                string googleTokenFile = Path.Combine(tokenFolder, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user");
                string microsoftTokenFile = Path.Combine(tokenFolder, "Microsoft.Apis.Auth.OAuth2.Responses.TokenResponse-user");

                if (File.Exists(googleTokenFile))
                    File.Delete(googleTokenFile);
                if (File.Exists(microsoftTokenFile))
                    File.Delete(microsoftTokenFile);
                if (Directory.Exists(tokenFolder) && Directory.GetFiles(tokenFolder).Length == 0)
                    Directory.Delete(tokenFolder);

                ClearStoredCredentials();
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("Failed to delete app folder", ex, MessageDisplayLevel.Error);
                ExceptionLogger.LogData(defaultUserId, defaultDeviceType, defaultDeviceModel, "DeleteAppfolder",
                    ex.InnerException?.ToString() ?? ex.ToString(), "Failed to delete app folder");
            }
        }

        /// <summary>
        /// Blanks the stored login values in config.ini and resets the in-memory copies. UserId is
        /// reset to "0" rather than left empty. If config.ini does not exist, only the in-memory
        /// values are reset.
        /// </summary>
        private static void ClearStoredCredentials()
        {
            try
            {
                string configPath = Path.Combine(AppFolderPath, "config.ini");
                if (File.Exists(configPath))
                {
                    INIFile ini = new INIFile(configPath);
                    ini.SetValue("UserLogin", "UserToken", "");
                    ini.SetValue("UserLogin", "UserRefreshToken", "");
                    ini.SetValue("UserLogin", "UserEmail", "");
                    ini.SetValue("UserLogin", "UserAuth", "");
                    ini.SetValue("UserLogin", "UserId", "0");
                    ini.Flush();
                }

                defaultJWTToken = "";
                defaultRefreshToken = "";
                defaultUserEmail = "";
                defaultUserAuth = "";
                defaultUserId = 0;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("ClearStoredCredentials failed", ex, MessageDisplayLevel.Warning);
            }
        }

        /// <summary>
        /// pAudioPath is a manifest resource name, not a file path. A missing resource plays
        /// nothing.
        /// </summary>
        public static void PlayEmbeddedWave(string pAudioPath)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(pAudioPath))
                {
                    if (stream != null)
                        new SoundPlayer(stream).Play();
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("PlaySound failed", ex, MessageDisplayLevel.Warning);
            }
        }

        /// <summary>
        /// Refreshes the login token under a single-entry gate, making up to three server attempts.
        /// A success within the last 30 seconds is reused, so callers queued behind a refresh skip
        /// their own server call. Returns false on failure and sets LastRefreshFailedTransiently,
        /// which OpenLoginWindow reads to decide whether to sign the user out.
        /// </summary>
        public static async Task<bool> RefreshJwtAtDayStartAsync(string trigger = "unknown")
        {
            const int maxAttempts = 3;
            // Read before waiting on the gate, so this is only a log hint and can already be stale
            // when the wait ends.
            bool alreadyRefreshing = _refreshGate.CurrentCount == 0;
            ExceptionLogger.Log($"[JWT-REFRESH] requested (trigger={trigger}, alreadyRefreshing={alreadyRefreshing})", null, MessageDisplayLevel.Info);

            await _refreshGate.WaitAsync();
            try
            {
                // Stands for "never refreshed", so the 30-second reuse check below cannot pass
                // before the first success.
                int secondsSinceSuccess = 999999;
                if (_lastRefreshSuccessUtc != DateTime.MinValue)
                {
                    double elapsed = (DateTime.UtcNow - _lastRefreshSuccessUtc).TotalSeconds;
                    // Clamped because a very old success time would overflow the int cast.
                    secondsSinceSuccess = elapsed > int.MaxValue ? int.MaxValue : (int)elapsed;
                }

                if (secondsSinceSuccess < 30)
                {
                    ExceptionLogger.Log($"[JWT-REFRESH] reused — another caller refreshed {secondsSinceSuccess}s ago, skipping server call (trigger={trigger})", null, MessageDisplayLevel.Info);
                    LastRefreshFailedTransiently = false;
                    return true;
                }

                // An empty in-memory refresh token is reloaded from config.ini. The stored JWT is
                // restored only if the in-memory one is also empty, so a live JWT is never
                // replaced by the stored one.
                if (string.IsNullOrEmpty(defaultRefreshToken))
                {
                    try
                    {
                        INIFile ini = new INIFile(Path.Combine(AppFolderPath, "config.ini"));
                        if (string.IsNullOrEmpty(defaultJWTToken))
                            defaultJWTToken = ini.GetValue("UserLogin", "UserToken", "");
                        defaultRefreshToken = ini.GetValue("UserLogin", "UserRefreshToken", "");
                        ExceptionLogger.Log($"[JWT-REFRESH] in-memory refresh token was blank → reloaded from config.ini (recovered={!string.IsNullOrEmpty(defaultRefreshToken)})", null, MessageDisplayLevel.Info);
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Log("[JWT-REFRESH] config.ini reload failed", ex, MessageDisplayLevel.Warning);
                    }
                }

                ResponseModel response = null;
                for (int attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    ExceptionLogger.Log($"[JWT-REFRESH] calling server (attempt {attempt}/{maxAttempts}, trigger={trigger}, refreshTokenLen={defaultRefreshToken?.Length ?? 0})", null, MessageDisplayLevel.Info);
                    response = await APIHelper.GenerateRefreshTokenAsync(defaultRefreshToken);
                    // Only a response carrying Data counts as success. A null response or one
                    // without Data uses up an attempt.
                    if (response?.Data != null)
                        break;

                    if (attempt < maxAttempts)
                    {
                        ExceptionLogger.Log($"[JWT-REFRESH] Attempt {attempt} failed, retrying in 1 second...", null, MessageDisplayLevel.Warning);
                        // The delay between attempts is the shared DEFAULT_FIRST_WORD_TIMEOUT_MS
                        // value, not a constant of its own.
                        await Task.Delay(DEFAULT_FIRST_WORD_TIMEOUT_MS);
                    }
                }

                if (response?.Data == null)
                {
                    int httpStatus = response?.StatusCode ?? 0;
                    // Only 400, 401 and 403 mean the refresh token itself was rejected. Any other
                    // status, including 0 when no response came back, is treated as transient, and
                    // the session is kept.
                    LastRefreshFailedTransiently = httpStatus != 400 && httpStatus != 401 && httpStatus != 403;
                    _lastRefreshFailureUtc = DateTime.UtcNow;
                    ExceptionLogger.Log($"[JWT-REFRESH] FAILED after {maxAttempts} attempts (httpStatus={httpStatus}, transient={LastRefreshFailedTransiently}, msg={response?.Message}); {(LastRefreshFailedTransiently ? "transient (network/server) → session preserved" : "refresh token invalid/expired/rotated → sign-in required")} (trigger={trigger})", null, MessageDisplayLevel.Warning);

                    // Silent re-authentication is tried only for a rejected token. Transient
                    // failures return false straight away.
                    if (!LastRefreshFailedTransiently && await AttemptSilentReauthAndLoginAsync())
                    {
                        ExceptionLogger.Log("[JWT-REFRESH] Session successfully healed/recovered via silent OAuth re-authentication!", null, MessageDisplayLevel.Info);
                        LastRefreshFailedTransiently = false;
                        return true;
                    }
                    return false;
                }

                LoginViewModel login = JsonSerializer.Deserialize<LoginViewModel>(
                    response.Data.ToString(),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // A reply that parses but lacks either token is flagged transient, so
                // OpenLoginWindow skips the sign-out if it is called within 15 seconds.
                if (login == null || string.IsNullOrEmpty(login.ServerToken) || string.IsNullOrEmpty(login.RefreshToken))
                {
                    ExceptionLogger.Log("[JWT-REFRESH] FAILED — response parsed but missing ServerToken/RefreshToken (trigger=" + trigger + ")", null, MessageDisplayLevel.Warning);
                    LastRefreshFailedTransiently = true;
                    _lastRefreshFailureUtc = DateTime.UtcNow;
                    return false;
                }

                // Compared before the in-memory token is overwritten, so the log line can show
                // whether the server issued a new refresh token.
                bool refreshTokenRotated = defaultRefreshToken != login.RefreshToken;
                defaultJWTToken = login.ServerToken;
                defaultRefreshToken = login.RefreshToken;

                // Both tokens are written to config.ini before the success time is stamped, so a
                // caller that reuses this refresh finds them already stored.
                INIFile config = new INIFile(Path.Combine(AppFolderPath, "config.ini"));
                config.SetValue("UserLogin", "UserToken", defaultJWTToken);
                config.SetValue("UserLogin", "UserRefreshToken", defaultRefreshToken);
                config.Flush();

                _lastRefreshSuccessUtc = DateTime.UtcNow;
                LastRefreshFailedTransiently = false;
                ExceptionLogger.Log($"[JWT-REFRESH] SUCCESS — new JWT issued (jwtLen={defaultJWTToken.Length}, refreshTokenRotated={refreshTokenRotated}, trigger={trigger})", null, MessageDisplayLevel.Info);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[JWT-REFRESH] EXCEPTION during refresh (trigger=" + trigger + ")", ex, MessageDisplayLevel.Error);
                ExceptionLogger.LogData(defaultUserId, defaultDeviceType, defaultDeviceModel, "RefreshJwtAtDayStartAsync",
                    (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                    "JWT refresh failed.");
                LastRefreshFailedTransiently = true;
                _lastRefreshFailureUtc = DateTime.UtcNow;
                return false;
            }
            finally
            {
                // Released in finally so every return path and every exception frees the gate for
                // waiting callers.
                _refreshGate.Release();
            }
        }

        /// <summary>
        /// Reads the unverified "exp" claim from the JWT payload. A null token, a token with fewer
        /// than two dot-separated parts, or any decode or parse error counts as expired. A token
        /// without "exp" counts as never expiring.
        /// </summary>
        public static bool IsJwtExpiredOrMissing(int skewSeconds = 60)
        {
            try
            {
                string[] parts = defaultJWTToken?.Split('.');
                if (parts == null || parts.Length < 2)
                    return true;

                // Turns base64url into standard base64 and pads to a multiple of 4. Example: a
                // 10-character segment gets (4 - 10 % 4) % 4 = 2 '=' characters.
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');

                using (JsonDocument document = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload))))
                {
                    if (!document.RootElement.TryGetProperty("exp", out JsonElement exp))
                        return false;

                    DateTime expiresUtc = DateTimeOffset.FromUnixTimeSeconds(exp.GetInt64()).UtcDateTime;
                    // The skew makes a token count as expired that many seconds early. With 60, a
                    // token expiring at 12:00:00 is treated as expired from 11:59:00.
                    return DateTime.UtcNow >= expiresUtc.AddSeconds(-skewSeconds);
                }
            }
            catch
            {
                return true;
            }
        }

        public static async Task<bool> EnsureFreshTokenAsync(string trigger)
        {
            if (!IsJwtExpiredOrMissing(60))
            {
                ExceptionLogger.Log("[JWT-REFRESH] skipped — token still valid, refresh NOT needed (trigger=" + trigger + ")", null, MessageDisplayLevel.Info);
                return true;
            }

            ExceptionLogger.Log("[JWT-REFRESH] token expired/near-expiry → proactive refresh (trigger=" + trigger + ")", null, MessageDisplayLevel.Info);
            return await RefreshJwtAtDayStartAsync(trigger);
        }

        /// <summary>
        /// When a refresh failed transiently within the last 15 seconds, this warns and keeps the
        /// session instead of signing out. The flag is reset here, so a second call right after
        /// does sign out.
        /// </summary>
        public static void OpenLoginWindow(string message = "Your session has expired or could not be verified. Please sign in again.")
        {
            if (LastRefreshFailedTransiently && (DateTime.UtcNow - _lastRefreshFailureUtc).TotalSeconds < 15)
            {
                LastRefreshFailedTransiently = false;
                ExceptionLogger.Log("[JWT-REFRESH] logout SUPPRESSED — last refresh failed transiently (network/server); session preserved (Android parity)", null, MessageDisplayLevel.Warning);
                try
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ShowMessage("Couldn't reach the server to verify your session. Please check your connection and try again.", MessageDisplayLevel.Warning, 4);
                    });
                }
                catch
                {
                }
                return;
            }

            // Guards against scheduling the restart twice. The flag is never cleared here because
            // the process shuts down.
            if (_restartScheduled)
                return;
            _restartScheduled = true;

            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ShowMessage(message, MessageDisplayLevel.Warning, 4);
                });
            }
            catch
            {
            }

            // The 2.5-second delay leaves the 4-second toast on screen briefly before shutdown.
            // The continuation runs off the UI thread, so the work is marshalled back through the
            // dispatcher.
            Task.Delay(2500).ContinueWith(_ =>
            {
                try
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        DeleteAppfolder();
                        // The mutex is released before shutdown, and RestartOnExit is hooked to
                        // Exit. The restarted instance can then take the mutex again.
                        App._mutex?.ReleaseMutex();
                        Application.Current.Exit += RestartOnExit;
                        App.IsShuttingDown = true;
                        Application.Current.Shutdown();
                    });
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log("OpenLoginWindow deferred shutdown failed", ex, MessageDisplayLevel.Warning);
                }
            });
        }
    }
}
