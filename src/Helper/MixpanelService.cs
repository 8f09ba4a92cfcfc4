/*
 * Sends analytics events and profile updates to Mixpanel's EU HTTP endpoints from the Windows
 * desktop app. Each public Track method builds a small property dictionary and hands it to
 * TrackEventAsync. SendEventViaHttpAsync then adds identity, a timestamp, a per-event insert id
 * and device and app properties, and PostToMixpanelAsync encodes and posts the payload, retrying
 * once on a timeout. SetUserProfileAsync uses the same posting path for the engage endpoint, but
 * only when a server user id exists. TrackSubscriptionChangeAsync compares the current
 * subscription with a snapshot in config.ini, emits plan and free-limit events from the difference
 * and saves the new snapshot, one caller at a time under a shared semaphore. Failures go to a
 * best-effort debug log file instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FendaNo.Helper
{
    /// <summary>
    /// Each instance holds a project token and a device id. The HTTP client, debug log path and
    /// subscription gate are static, so every instance shares them.
    /// </summary>
    public class MixpanelService
    {
        /// <summary>
        /// One client is reused for all posts from all instances. A request that passes the 30
        /// second timeout surfaces as a TaskCanceledException, which PostToMixpanelAsync treats as
        /// retryable.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        // One subscription read-modify-write at a time so concurrent triggers
        // can't each act on the same stale last-known snapshot and emit
        // duplicate subscription events.
        private static readonly SemaphoreSlim SubscriptionSnapshotGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Empty when the constructor got null. While it is empty, SendEventViaHttpAsync and
        /// SetUserProfileAsync send nothing.
        /// </summary>
        private readonly string _projectToken;
        /// <summary>
        /// Device-level id from IdentifyUser. It becomes distinct_id only while no server user id
        /// exists, but it is sent as $device_id whenever it is set.
        /// </summary>
        private string _currentUserId;

        /// <summary>
        /// Static and reassigned by every constructor call, so the last-built instance decides the
        /// file that all instances log to. It stays null if building the path throws, which turns
        /// WriteDebugLog into a no-op.
        /// </summary>
        private static string _debugLogPath;

        public MixpanelService(string projectToken)
        {
            // Null becomes empty, so later IsNullOrEmpty checks are the only token test needed.
            _projectToken = projectToken ?? "";

            try
            {
                // Points at FendaNo\MixpanelDebug.log under the roaming application data folder
                // and creates the folder if it is missing. If directory creation throws after the
                // path is set, later appends fail inside WriteDebugLog and are ignored there.
                _debugLogPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "FendaNo", "MixpanelDebug.log");
                string dir = System.IO.Path.GetDirectoryName(_debugLogPath);
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);
            }
            catch
            {
                // Debug logging is best-effort.
            }
        }

        /// <summary>
        /// Only stores the id, replacing any earlier one. Nothing is sent until the next event.
        /// </summary>
        public void IdentifyUser(string userId)
        {
            _currentUserId = userId;
        }

        // Server user id when the user is signed in on the desktop; null otherwise.
        private static string ResolveServerUserId()
        {
            // Zero and negative values count as signed out. The invariant culture keeps the digits
            // plain, so 42 is sent as "42" whatever the user's locale.
            if (clsHelper.defaultUserId <= 0) return null;
            return clsHelper.defaultUserId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Example: with defaultUserId 42 and device id "dev-1" the result is "42". With
        /// defaultUserId 0 it is "dev-1", and with neither it is "anonymous".
        /// </summary>
        private string ResolveDistinctId()
        {
            // Prefer the server user id once available, then the device id.
            return ResolveServerUserId() ?? _currentUserId ?? "anonymous";
        }

        private static void WriteDebugLog(string message)
        {
            try
            {
                // Returns quietly until the constructor has set a path. Each call opens the file,
                // appends one line stamped with local time, and closes it. Errors are swallowed so
                // that logging never interrupts sending.
                if (string.IsNullOrEmpty(_debugLogPath)) return;
                System.IO.File.AppendAllText(_debugLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {message}{Environment.NewLine}");
            }
            catch
            {
                // Ignore debug logging failures.
            }
        }

        // Device/app/country/screen properties sent with every Mixpanel event.
        private static Dictionary<string, object> GetDeviceAndAppProperties()
        {
            // The fixed identity keys cannot fail, so they go in first. Every other value sits in
            // its own try block, so a failure in one source drops only its keys and not the whole
            // set.
            var props = new Dictionary<string, object>
            {
                // Stable device/platform identity - always emitted, independent of env.
                { "device_type", "windows" },
                { "operating_system", "Windows" },
                { "source", "desktop" },
                { "mixpanel_library", "telnoro-desktop" },
                // Mixpanel offers both $-prefixed and unprefixed forms, so set both.
                { "$os", "Windows" },
                { "mp_lib", "csharp" },
                { "platform", "windows" }
            };

            try
            {
                // Stored under both the plain and the $-prefixed name, like the other pairs below.
                var osVersion = System.Runtime.InteropServices.RuntimeInformation.OSDescription ?? Environment.OSVersion.ToString();
                props["os_version"] = osVersion;
                props["$os_version"] = osVersion;
            }
            catch
            {
            }

            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
                props["app_version"] = version;
                props["$app_version_string"] = version;
            }
            catch
            {
            }

            try
            {
                // Two-letter code from the user's regional settings, such as "DE", not from
                // network location. The same value goes under two keys.
                var country = System.Globalization.RegionInfo.CurrentRegion?.TwoLetterISORegionName ?? "";
                props["country_code"] = country;
                props["country"] = country;
            }
            catch
            {
            }

            try
            {
                props["machine_name"] = Environment.MachineName ?? "";
            }
            catch
            {
            }

            try
            {
                // Primary screen size from WPF. The int cast truncates any fraction, so 1536.8
                // becomes 1536.
                var width = (int)System.Windows.SystemParameters.PrimaryScreenWidth;
                var height = (int)System.Windows.SystemParameters.PrimaryScreenHeight;
                props["screen_width_px"] = width;
                props["screen_height_px"] = height;
                props["$screen_width"] = width;
                props["$screen_height"] = height;
            }
            catch
            {
            }

            try
            {
                // Culture name such as "en-US". It is empty for the invariant culture.
                props["culture"] = System.Globalization.CultureInfo.CurrentCulture?.Name ?? "";
            }
            catch
            {
            }

            return props;
        }

        /// <summary>
        /// Returns false without any network call when the token is empty. Properties are built in
        /// three layers, each overwriting keys from the one before: identity and timing, then
        /// GetDeviceAndAppProperties, then the caller's dictionary. So a caller passing "platform"
        /// replaces "windows", and caller keys can also replace token or distinct_id.
        /// </summary>
        private async Task<bool> SendEventViaHttpAsync(string eventName, Dictionary<string, object> properties = null)
        {
            if (string.IsNullOrEmpty(_projectToken)) return false;

            var userIdToUse = ResolveDistinctId();

            // time is whole seconds since the Unix epoch in UTC, taken when the event is built
            // rather than when it is posted.
            var props = new Dictionary<string, object>
            {
                { "token", _projectToken },
                { "distinct_id", userIdToUse },
                { "time", DateTimeOffset.UtcNow.ToUnixTimeSeconds() },
                // Unique id per event so Mixpanel can deduplicate retries.
                { "$insert_id", Guid.NewGuid().ToString("N") }
            };

            // Keep the device id as well so events sent before login stay
            // merged under one profile.
            if (!string.IsNullOrEmpty(_currentUserId))
                props["$device_id"] = _currentUserId;

            // $user_id appears only while signed in. After login an event carries both $device_id
            // and $user_id; before login it carries only the device id.
            var serverUserId = ResolveServerUserId();
            if (serverUserId != null)
                props["$user_id"] = serverUserId;

            foreach (var kvp in GetDeviceAndAppProperties())
                props[kvp.Key] = kvp.Value;

            if (properties != null)
            {
                foreach (var kvp in properties)
                    props[kvp.Key] = kvp.Value;
            }

            // The payload is an array holding one event. @event is needed because event is a C#
            // keyword, and it serializes under the JSON name "event".
            var payload = new[]
            {
                new
                {
                    @event = eventName,
                    properties = props
                }
            };

            // EU cluster.
            return await PostToMixpanelAsync("https://api-eu.mixpanel.com/track?ip=1", $"event='{eventName}'", payload);
        }

        // Mixpanel HTTP protocol: POST form parameter "data" = Base64 of UTF-8 JSON.
        // "verbose=1" returns {"error":"...","status":0|1} so we can assert it was accepted.
        private static async Task<bool> PostToMixpanelAsync(string url, string label, object payload)
        {
            // The payload is serialized once, outside the retry loop, so both attempts send
            // identical bytes, including the same $insert_id. Example: JSON such as
            // [{"event":"app_opened","properties":{...}}] is UTF-8 encoded and then Base64 encoded
            // into the data form field.
            var json = JsonSerializer.Serialize(payload);
            var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

            // At most two attempts are made. Only a timeout-like exception on the first attempt
            // leads to a second. An HTTP error status, a rejected ingest or any other exception
            // returns false at once.
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                try
                {
                    var formFields = new Dictionary<string, string>
                    {
                        { "data", base64 },
                        { "verbose", "1" }
                    };

                    // A new form body is built for each attempt and disposed at the end of that
                    // iteration. Form encoding escapes the Base64 characters +, / and =.
                    using var content = new FormUrlEncodedContent(formFields);
                    var response = await SharedHttpClient.PostAsync(url, content);
                    // The body is read before the status check, so it reaches the log even for
                    // failed responses.
                    var responseText = await response.Content.ReadAsStringAsync();

                    WriteDebugLog($"[Mixpanel] {label} Status={(int)response.StatusCode} Response={responseText}");

                    if (!response.IsSuccessStatusCode)
                    {
                        WriteDebugLog($"[Mixpanel] HTTP fail {label} Status={(int)response.StatusCode}");
                        return false;
                    }

                    // With verbose=1 the reply carries a status field. A case-insensitive
                    // substring match on "status":0 turns a 2xx reply into a failure: a body
                    // containing "status":0 returns false, while one containing "status":1 returns
                    // true.
                    if (responseText != null &&
                        responseText.IndexOf("\"status\":0", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        WriteDebugLog($"[Mixpanel] INGEST REJECTED {label} (token/project or payload invalid) Response={responseText}");
                        return false;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    // An exception counts as a timeout when it is a TaskCanceledException, which
                    // is what an HttpClient timeout raises, or when its message contains "timeout"
                    // or "canceled" in any letter case.
                    var timeout = ex is TaskCanceledException ||
                                  (ex.Message != null &&
                                   (ex.Message.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    ex.Message.IndexOf("canceled", StringComparison.OrdinalIgnoreCase) >= 0));

                    // A timeout on the second attempt falls through to the error log and returns
                    // false.
                    if (timeout && attempt < 2)
                    {
                        WriteDebugLog($"[Mixpanel] {label} timeout, retry {attempt}/2");
                        continue;
                    }

                    WriteDebugLog($"[Mixpanel] ERROR {label} msg={ex.Message}");
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Every named Track method goes through here. A null dictionary becomes an empty one, and
        /// the attempt and its outcome are logged. All exceptions are caught, so awaiting this
        /// never throws and a dropped event shows only in the debug log.
        /// </summary>
        public async Task TrackEventAsync(string eventName, Dictionary<string, object> properties = null)
        {
            try
            {
                // This id is resolved only for the log line. SendEventViaHttpAsync resolves it
                // again for the payload.
                var anonymousId = ResolveDistinctId();
                WriteDebugLog($"[Mixpanel] SENDING event='{eventName}' distinct_id={anonymousId}");

                var props = properties ?? new Dictionary<string, object>();
                var sent = await SendEventViaHttpAsync(eventName, props);
                WriteDebugLog(sent ? $"[Mixpanel] OK event='{eventName}'" : $"[Mixpanel] DROPPED event='{eventName}' (see ERROR/HTTP fail line above)");
            }
            catch (Exception ex)
            {
                WriteDebugLog($"[Mixpanel] ERROR event='{eventName}' msg={ex.Message}");
            }
        }

        // Set persistent plan/device traits on the Mixpanel profile.
        public async Task SetUserProfileAsync(string planType)
        {
            try
            {
                // Profile updates are keyed only by the server id, so before sign-in this returns
                // without a request or a log line. The $set map overwrites plan_type, the platform
                // traits and app_version on that profile.
                var serverUserId = ResolveServerUserId();
                if (string.IsNullOrEmpty(_projectToken) || serverUserId == null)
                    return; // need server user id

                var setProps = new Dictionary<string, object>
                {
                    { "plan_type", planType ?? "" },
                    { "device_type", "windows" },
                    { "platform", "windows" },
                    { "$os", "Windows" }
                };

                try
                {
                    setProps["app_version"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
                }
                catch
                {
                }

                // Keys starting with $ cannot be C# property names, so a dictionary carries them.
                // The array wraps one profile update, in the same list form used for events.
                var payload = new[]
                {
                    new Dictionary<string, object>
                    {
                        ["$token"] = _projectToken,
                        ["$distinct_id"] = serverUserId,
                        ["$set"] = setProps
                    }
                };

                WriteDebugLog($"[Mixpanel] SENDING profile $set distinct_id={serverUserId} plan_type={planType}");
                // Uses the same encoding, single timeout retry and verbose status check as events,
                // but posts to the engage endpoint.
                var ok = await PostToMixpanelAsync("https://api-eu.mixpanel.com/engage?ip=1", "profile $set", payload);
                WriteDebugLog(ok ? "[Mixpanel] OK profile $set" : "[Mixpanel] DROPPED profile $set");
            }
            catch (Exception ex)
            {
                WriteDebugLog($"[Mixpanel] ERROR profile $set msg={ex.Message}");
            }
        }

        /// <summary>
        /// The wrappers from here on only name an event and fill its properties before delegating
        /// to TrackEventAsync. Their Task completes when that call does.
        /// </summary>
        public Task TrackAppInstalledAsync()
        {
            return TrackEventAsync("app_installed");
        }

        public Task TrackAppOpenedAsync(string openSource = null)
        {
            var props = new Dictionary<string, object>();
            // open_source is left out entirely when null rather than sent empty. The optional
            // parameters further down follow the same pattern.
            if (openSource != null)
                props["open_source"] = openSource;

            return TrackEventAsync("app_opened", props);
        }

        public Task TrackFirstAppOpenedAsync()
        {
            return TrackEventAsync("first_app_opened");
        }

        public Task TrackMicrophonePermissionGrantedAsync()
        {
            return TrackEventAsync("microphone_permission_granted");
        }

        public Task TrackHotkeyPressedAsync(string keyCombination)
        {
            // keyCombination is stored as given, so null is serialized as a JSON null. Later
            // wrappers such as TrackAccountCreatedAsync use ?? to send an empty string instead.
            var props = new Dictionary<string, object>
            {
                { "key_combination", keyCombination }
            };

            return TrackEventAsync("hotkey_pressed", props);
        }

        public Task TrackFirstDictationCompletedAsync(int durationSeconds)
        {
            var props = new Dictionary<string, object>
            {
                { "duration_seconds", durationSeconds }
            };

            return TrackEventAsync("first_dictation_completed", props);
        }

        public Task TrackDictationStartedAsync(string source)
        {
            var props = new Dictionary<string, object>
            {
                { "start_source", source }
            };

            return TrackEventAsync("dictation_started", props);
        }

        /// <summary>
        /// Both counts are sent as JSON numbers exactly as passed, with no range check.
        /// </summary>
        public Task TrackDictationCompletedAsync(int durationSeconds, int wordCount)
        {
            var props = new Dictionary<string, object>
            {
                { "duration_seconds", durationSeconds },
                { "word_count", wordCount }
            };

            return TrackEventAsync("dictation_completed", props);
        }

        public Task TrackPromptUsedAsync(string promptType)
        {
            var props = new Dictionary<string, object>
            {
                { "prompt_type", promptType }
            };

            return TrackEventAsync("prompt_used", props);
        }

        public Task TrackTranslationUsedAsync(string sourceLanguage, string targetLanguage)
        {
            var props = new Dictionary<string, object>
            {
                { "source_language", sourceLanguage },
                { "target_language", targetLanguage }
            };

            return TrackEventAsync("translation_used", props);
        }

        public Task TrackPersonalDictionaryUsedAsync(string action)
        {
            var props = new Dictionary<string, object>
            {
                { "dictionary_action", action }
            };

            return TrackEventAsync("personal_dictionary_used", props);
        }

        public Task TrackPaywallViewedAsync(string location)
        {
            var props = new Dictionary<string, object>
            {
                { "paywall_location", location }
            };

            return TrackEventAsync("paywall_viewed", props);
        }

        public Task TrackUpgradeClickedAsync(string planType)
        {
            var props = new Dictionary<string, object>
            {
                { "plan_type", planType }
            };

            return TrackEventAsync("upgrade_clicked", props);
        }

        public Task TrackAccountCreatedAsync(string signupMethod)
        {
            var props = new Dictionary<string, object>
            {
                { "signup_method", signupMethod ?? "" }
            };
            return TrackEventAsync("account_created", props);
        }

        // --- Onboarding lifecycle ---

        public Task TrackOnboardingStartedAsync(string onboardingVersion = null)
        {
            var props = new Dictionary<string, object>();
            if (onboardingVersion != null) props["onboarding_version"] = onboardingVersion;
            return TrackEventAsync("onboarding_started", props);
        }

        /// <summary>
        /// step_number is sent as a number, and step_name falls back to an empty string. The
        /// viewed, completed and skipped step events share these keys, so they can be matched per
        /// step.
        /// </summary>
        public Task TrackOnboardingStepViewedAsync(int stepNumber, string stepName, string onboardingVersion = null)
        {
            var props = new Dictionary<string, object>
            {
                { "step_number", stepNumber },
                { "step_name", stepName ?? "" }
            };
            if (onboardingVersion != null) props["onboarding_version"] = onboardingVersion;
            return TrackEventAsync("onboarding_step_viewed", props);
        }

        public Task TrackOnboardingStepCompletedAsync(int stepNumber, string stepName, string onboardingVersion = null)
        {
            var props = new Dictionary<string, object>
            {
                { "step_number", stepNumber },
                { "step_name", stepName ?? "" }
            };
            if (onboardingVersion != null) props["onboarding_version"] = onboardingVersion;
            return TrackEventAsync("onboarding_step_completed", props);
        }

        public Task TrackOnboardingCompletedAsync(string onboardingVersion = null)
        {
            var props = new Dictionary<string, object>();
            if (onboardingVersion != null) props["onboarding_version"] = onboardingVersion;
            return TrackEventAsync("onboarding_completed", props);
        }

        public Task TrackMicrophonePermissionDeniedAsync()
        {
            return TrackEventAsync("microphone_permission_denied");
        }

        // --- Activation milestones ---

        public Task TrackSecondDictationStartedAsync(string source)
        {
            var props = new Dictionary<string, object>
            {
                { "start_source", source ?? "" }
            };
            return TrackEventAsync("second_dictation_started", props);
        }

        public Task TrackSecondDictationCompletedAsync(int durationSeconds)
        {
            var props = new Dictionary<string, object>
            {
                { "duration_seconds", durationSeconds }
            };
            return TrackEventAsync("second_dictation_completed", props);
        }

        public Task TrackFirstTextInsertedAsync(string targetApp)
        {
            var props = new Dictionary<string, object>
            {
                { "target_app", targetApp ?? "" }
            };
            return TrackEventAsync("first_text_inserted", props);
        }

        public Task TrackSecondTextInsertedAsync(string targetApp)
        {
            var props = new Dictionary<string, object>
            {
                { "target_app", targetApp ?? "" }
            };
            return TrackEventAsync("second_text_inserted", props);
        }

        public Task TrackTextDeliveryCompletedAsync(string targetApp, int wordCount)
        {
            var props = new Dictionary<string, object>
            {
                { "target_app", targetApp ?? "" },
                { "word_count", wordCount }
            };
            return TrackEventAsync("text_delivery_completed", props);
        }

        // --- Subscription / revenue ---

        public Task TrackFreeLimitReachedAsync(double minutesUsed)
        {
            // minutes_used is stored as passed. TrackSubscriptionChangeCoreAsync rounds it to one
            // decimal before calling this.
            var props = new Dictionary<string, object>
            {
                { "minutes_used", minutesUsed }
            };
            return TrackEventAsync("free_limit_reached", props);
        }

        /// <summary>
        /// price stays a string and is included only when given.
        /// </summary>
        public Task TrackUpgradeCompletedAsync(string plan, string price = null)
        {
            var props = new Dictionary<string, object>
            {
                { "plan", plan ?? "" }
            };
            if (price != null) props["price"] = price;
            return TrackEventAsync("upgrade_completed", props);
        }

        public Task TrackSubscriptionRenewedAsync(string plan, string price = null)
        {
            var props = new Dictionary<string, object>
            {
                { "plan", plan ?? "" }
            };
            if (price != null) props["price"] = price;
            return TrackEventAsync("subscription_renewed", props);
        }

        public Task TrackSubscriptionCancelledAsync(string plan, string reasonIfAvailable = null)
        {
            var props = new Dictionary<string, object>
            {
                { "plan", plan ?? "" }
            };
            if (reasonIfAvailable != null) props["reason_if_available"] = reasonIfAvailable;
            return TrackEventAsync("subscription_cancelled", props);
        }

        // --- Reliability / quality ---

        public Task TrackTranscriptionFailedAsync(string errorType)
        {
            var props = new Dictionary<string, object>
            {
                { "error_type", errorType ?? "" }
            };
            return TrackEventAsync("transcription_failed", props);
        }

        public Task TrackSpellingSuggestionActionAsync(string suggestionType, string action, double? confidence)
        {
            var props = new Dictionary<string, object>
            {
                { "suggestion_type", suggestionType ?? "" },
                { "action", action ?? "" }
            };
            // Rounded to two decimals, so 0.876 becomes 0.88. The key is absent when no confidence
            // is given.
            if (confidence.HasValue) props["confidence"] = Math.Round(confidence.Value, 2);
            return TrackEventAsync("spelling_suggestion_action", props);
        }

        public Task TrackAiRewriteFailedAsync(string errorType)
        {
            var props = new Dictionary<string, object>
            {
                { "error_type", errorType ?? "" }
            };
            return TrackEventAsync("ai_rewrite_failed", props);
        }

        public Task TrackPageViewedAsync(string pageName)
        {
            var props = new Dictionary<string, object>
            {
                { "page_name", pageName ?? "" }
            };
            return TrackEventAsync("page_viewed", props);
        }

        public Task TrackOnboardingStepSkippedAsync(int stepNumber, string stepName, string skipReason, string onboardingVersion = null)
        {
            var props = new Dictionary<string, object>
            {
                { "step_number", stepNumber },
                { "step_name", stepName ?? "" },
                { "skip_reason", skipReason ?? "" }
            };
            if (onboardingVersion != null) props["onboarding_version"] = onboardingVersion;
            return TrackEventAsync("onboarding_step_skipped", props);
        }

        public Task TrackHotkeyRegisteredAsync(string hotkeyName, string keyCombination)
        {
            var props = new Dictionary<string, object>
            {
                { "hotkey_name", hotkeyName ?? "" },
                { "key_combination", keyCombination ?? "" }
            };
            return TrackEventAsync("hotkey_registered", props);
        }

        public Task TrackDictationCancelledAsync(string cancelStage, int durationSeconds, string inputSource)
        {
            var props = new Dictionary<string, object>
            {
                { "cancel_stage", cancelStage ?? "" },
                { "duration_seconds", durationSeconds },
                { "input_source", inputSource ?? "" }
            };
            return TrackEventAsync("dictation_cancelled", props);
        }

        public Task TrackDictationPromptAppliedAsync(int promptId, string promptTitle)
        {
            var props = new Dictionary<string, object>
            {
                { "prompt_id", promptId },
                { "prompt_title", promptTitle ?? "" }
            };
            return TrackEventAsync("dictation_prompt_applied", props);
        }

        public Task TrackScreenViewedAsync(string screenName)
        {
            var props = new Dictionary<string, object>
            {
                { "screen_name", screenName ?? "" }
            };
            return TrackEventAsync("screen_viewed", props);
        }

        // subscription_cta_clicked - intent to upgrade.
        public Task TrackSubscriptionCtaClickedAsync(string ctaLocation)
        {
            var props = new Dictionary<string, object>
            {
                { "cta_location", ctaLocation ?? "" }
            };
            return TrackEventAsync("subscription_cta_clicked", props);
        }

        public Task TrackPurchaseCompletedAsync(string plan, string price = null)
        {
            var props = new Dictionary<string, object>
            {
                { "plan", plan ?? "" }
            };
            if (price != null) props["price"] = price;
            return TrackEventAsync("purchase_completed", props);
        }

        public Task TrackCheckoutFailedAsync(string errorType)
        {
            var props = new Dictionary<string, object>
            {
                { "error_type", errorType ?? "" }
            };
            return TrackEventAsync("checkout_failed", props);
        }

        /// <summary>
        /// status is copied as given. On an upgrade, TrackSubscriptionChangeCoreAsync passes the
        /// server status here.
        /// </summary>
        public Task TrackSubscriptionActivatedAsync(string plan, string status = null)
        {
            var props = new Dictionary<string, object>
            {
                { "plan", plan ?? "" }
            };
            if (status != null) props["status"] = status;
            return TrackEventAsync("subscription_activated", props);
        }

        // Diff the current server subscription against the last-known snapshot
        // (persisted in config.ini) and emit the resulting subscription event(s).
        public async Task TrackSubscriptionChangeAsync(string plan, string endDate, string status, double usedMinutes, double totalMinutes)
        {
            // Serialize the whole read -> compare -> write -> save cycle so
            // concurrent callers can't emit duplicate events from one snapshot.
            await SubscriptionSnapshotGate.WaitAsync();
            try
            {
                await TrackSubscriptionChangeCoreAsync(plan, endDate, status, usedMinutes, totalMinutes);
            }
            finally
            {
                // Release sits in finally so that an exception from the core still frees the gate.
                // Without it, every later call would wait forever.
                SubscriptionSnapshotGate.Release();
            }
        }

        /// <summary>
        /// Reads four snapshot values, decides which events to send from them and the arguments,
        /// then writes the new snapshot. If reading fails, nothing is sent or written. The snapshot
        /// is saved only after the events go out, so if the write fails the next call compares
        /// against the old snapshot and can send the same events again.
        /// </summary>
        private async Task TrackSubscriptionChangeCoreAsync(string plan, string endDate, string status, double usedMinutes, double totalMinutes)
        {
            INIFile ini;
            bool freeLimitFired;
            string lastPlan, lastEndDate, lastStatus;

            try
            {
                ini = new INIFile(System.IO.Path.Combine(clsHelper.AppFolderPath, "config.ini"));
                lastPlan = ini.GetValue("Mixpanel", "LastPlan", "");
                lastEndDate = ini.GetValue("Mixpanel", "LastEndDate", "");
                lastStatus = ini.GetValue("Mixpanel", "LastStatus", "");
                freeLimitFired = ini.GetValue("Mixpanel", "FreeLimitReached", "false") == "true";
            }
            catch (Exception ex)
            {
                WriteDebugLog("[Mixpanel] subscription snapshot read failed: " + ex.Message);
                return;
            }

            // Only the plan name Pro, in any letter case, counts as paid. Every other value,
            // including null or empty, counts as not Pro.
            var nextPro = string.Equals(plan, "Pro", StringComparison.OrdinalIgnoreCase);
            var wasPro = string.Equals(lastPlan, "Pro", StringComparison.OrdinalIgnoreCase);

            // An empty last plan means there is no baseline. That call sends no plan events and
            // only records the current state.
            if (!string.IsNullOrEmpty(lastPlan))
            {
                // Example: last plan "Free" and current plan "pro" send four events in this order:
                // upgrade_completed, purchase_completed, subscription_started, then
                // subscription_activated with the status.
                if (!wasPro && nextPro)
                {
                    await TrackUpgradeCompletedAsync(plan);
                    await TrackPurchaseCompletedAsync(plan);
                    await TrackEventAsync("subscription_started", new Dictionary<string, object> { { "plan", plan } });
                    await TrackSubscriptionActivatedAsync(plan, status);
                }
                else if (wasPro && nextPro && !string.IsNullOrEmpty(endDate) && endDate != lastEndDate)
                {
                    // A renewal is a Pro-to-Pro call whose non-empty end date differs from the
                    // stored one. An empty incoming end date never counts as a renewal.
                    await TrackSubscriptionRenewedAsync(plan);
                }
                else if (wasPro && !nextPro)
                {
                    // A move away from Pro reports the previous plan name, with the new status as
                    // the reason.
                    await TrackSubscriptionCancelledAsync(lastPlan, status);
                }
                else if (wasPro && nextPro && lastStatus != status && !string.IsNullOrEmpty(status) &&
                         status.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Still Pro, but the status changed to one containing "cancel", such as
                    // "cancelled". The branches exclude each other, so when the end date also
                    // changed only the renewal above is sent.
                    await TrackSubscriptionCancelledAsync(lastPlan, status);
                }
            }

            // Only the free cap being REACHED counts; being Pro never does.
            var exhausted = !nextPro && totalMinutes > 0 && usedMinutes >= totalMinutes;
            if (exhausted && !freeLimitFired)
            {
                // Fires once per exhaustion. With totalMinutes 30 and usedMinutes 30.04 it sends
                // 30.0 and the flag is set, and later calls stay silent while still exhausted. A
                // totalMinutes of 0 never counts as exhausted.
                await TrackFreeLimitReachedAsync(Math.Round(usedMinutes, 1));
            }

            try
            {
                // Null values are stored as empty strings, which the next call reads back as no
                // baseline.
                ini.SetValue("Mixpanel", "LastPlan", plan ?? "");
                ini.SetValue("Mixpanel", "LastEndDate", endDate ?? "");
                ini.SetValue("Mixpanel", "LastStatus", status ?? "");
                // The flag is written only when it changes. Dropping back below the cap or
                // becoming Pro clears it, so a later exhaustion fires the event again.
                if (exhausted != freeLimitFired)
                {
                    ini.SetValue("Mixpanel", "FreeLimitReached", exhausted ? "true" : "false");
                }
                ini.Flush();
            }
            catch (Exception ex)
            {
                WriteDebugLog("[Mixpanel] subscription snapshot write failed: " + ex.Message);
            }
        }
    }
}
