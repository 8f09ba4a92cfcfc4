/*
 * Collects static helpers for recording usage, choosing and probing the microphone, caching
 * notifications, fetching notes, and writing prompt log files. Usage records queue in
 * _userAnalysisList and go to APIHelper.SaveUserAnalysis, whose successful result sets
 * DefaultAnalysisCode. Capture-device choice flows through ResolveCaptureDeviceIndex, which keeps
 * the index from ResolveCaptureDeviceIndexInternal under _cacheLock until
 * InvalidateCaptureDeviceCache clears it. That internal step combines GetWeaveInSetting, which
 * maps WaveIn numbers to full WASAPI names and finds the default communications mic, with the
 * normalized fuzzy match in FindWaveInIndexByName. The three log builders read the shared default*
 * settings, overwrite totalTranscirptionProcess, and each replace their own text field and file.
 */
using Newtonsoft.Json;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Forms;
using FendaNo.Helper;
using FendaNo.Model;

namespace FendaNo
{
    public static partial class clsHelper
    {
        /// <summary>
        /// Save user analysis data async
        /// </summary>
        /// <param name="pdefaultDeviceType"></param>
        /// <param name="apiName"></param>
        /// <param name="pGPTModelUsed"></param>
        /// <param name="pAudioSecondUsed"></param>
        /// <param name="pAudioSizeUsedKb"></param>
        /// <param name="pAudioOutputWordCount"></param>
        /// <param name="pWordUsed"></param>
        /// <param name="pOutputWordCount"></param>
        /// <param name="pTotalWordCount"></param>
        /// <param name="pPromptTokenUsed"></param>
        /// <param name="pCompletionTokenUsed"></param>
        /// <returns></returns>
        public static async Task SaveUserAnalysis(string pdefaultDeviceType, string apiName, string pGPTModelUsed,
                                          double pAudioSecondUsed, double pAudioSizeUsedKb, int pAudioOutputWordCount, int pWordUsed,
                                          int pOutputWordCount, int pTotalWordCount, int pPromptTokenUsed, int pCompletionTokenUsed)
        {
            // Builds one usage record from the arguments; the shared queue means one upload can
            // carry records left over from earlier calls along with this one.
            var objAnalysis = new UserAnalysisModel
            {
                DeviceType = pdefaultDeviceType,
                APIUsed = apiName,
                GPTModelUsed = pGPTModelUsed,
                AudioSecondUsed = pAudioSecondUsed,
                AudioSizeUsedKb = pAudioSizeUsedKb,
                AudioOutputWordCount = pAudioOutputWordCount,
                WordUsed = pWordUsed,
                OutputWordCount = pOutputWordCount,
                TotalWordCount = pTotalWordCount,
                PromptTokenUsed = pPromptTokenUsed,
                CompletionTokenUsed = pCompletionTokenUsed
            };
            // The record joins _userAnalysisList, and the whole list, not only this record, is
            // passed to the upload, so entries kept from an earlier call are sent again.
            _userAnalysisList.Add(objAnalysis);

            if (_userAnalysisList.Count == 0)
                return;

            try
            {
                // Only a non-null response with StatusCode 200 counts as success; a null response
                // or any other code takes the failure branch.
                var saveAnalysis = await APIHelper.SaveUserAnalysis(_userAnalysisList);
                if (saveAnalysis != null && saveAnalysis.StatusCode == 200)
                {
                    // On success with non-null Data, the Data text becomes DefaultAnalysisCode and
                    // the queue is emptied; with null Data the queue is kept and goes out again
                    // with the next call.
                    if (saveAnalysis.Data != null)
                    {
                        DefaultAnalysisCode = saveAnalysis.Data.ToString();
                        _userAnalysisList.Clear();
                    }
                }
                else
                {
                    // On a non-200 or null response the queued records are dropped, so they are
                    // not retried, and the failure is logged with the server message or "No
                    // response".
                    _userAnalysisList.Clear();

                    // Log if the upload was not successful
                    ExceptionLogger.Log("SaveAllUserAnalysisAsync → API Upload Failed", null, MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(
                        defaultUserId,
                        defaultDeviceType,
                        defaultDeviceModel,
                        "SaveAllUserAnalysisAsync",
                        saveAnalysis?.Message ?? "No response",
                        "API returned non-success code"
                    );
                }
            }
            catch (Exception ex)
            {
                // An exception leaves _userAnalysisList as it was, so those records are sent again
                // by the next call; the message is shown to the user and logged, the recorded
                // detail preferring the inner exception text.
                ShowMessage("SaveAllUserAnalysisAsync → API Upload Failed" + ex.Message, MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("SaveAllUserAnalysisAsync → API Upload Failed", ex, MessageDisplayLevel.Error);
                ExceptionLogger.LogData(
                    defaultUserId,
                    defaultDeviceType,
                    defaultDeviceModel,
                    "SaveAllUserAnalysisAsync",
                    ex.InnerException?.ToString() ?? ex.ToString(),
                    "SaveAllUserAnalysisAsync → API Upload Failed"
                );
            }
        }

        //Wave In
        public static (Dictionary<int, string>, int) GetWeaveInSetting()
        {
            // Return value: WaveIn device number -> friendly name (WASAPI-resolved so the
            // dropdown can show full device names; WaveIn truncates them).
            // The second value is the WaveIn index of Windows's default communications mic, or -1.
            var response = new Dictionary<int, string>();
            // Stays -1 when no listed device matches the Windows default communications capture
            // endpoint.
            var selectedIndex = -1;
            using (var enumerator = new MMDeviceEnumerator())
            {
                string defaultDeviceName;
                // Asks Core Audio for the default capture endpoint in the Communications role; its
                // FriendlyName, or an empty string when the call gives null, is matched later.
                using (var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications))
                {
                    defaultDeviceName = defaultDevice?.FriendlyName ?? "";
                }

                // Collects the untruncated friendly names of every active capture endpoint; each
                // endpoint object is disposed as soon as its name is read.
                var fullNames = new List<string>();
                foreach (var endpoint in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                {
                    using (endpoint)
                    {
                        fullNames.Add(endpoint.FriendlyName);
                    }
                }

                // Walks the WaveIn device numbers, which are the keys used for recording, and
                // attaches a display name to each.
                for (int i = 0; i < WaveInEvent.DeviceCount; i++)
                {
                    var caps = WaveInEvent.GetCapabilities(i);
                    string fallbackName = caps.ProductName;
                    // WaveIn product names are cut short, so the first WASAPI name containing the
                    // product name, ignoring case, is used; for example a product name "Headset
                    // Mic (USB" matches "Headset Mic (USB Audio Device)". Without a match the
                    // short name is kept.
                    string deviceName = fullNames.FirstOrDefault(name => name.Contains(fallbackName, StringComparison.InvariantCultureIgnoreCase)) ?? fallbackName;
                    // Devices whose name contains "Microsoft Sound Mapper" are left out of the
                    // result and cannot become the selected index.
                    if (deviceName.IndexOf("Microsoft Sound Mapper", StringComparison.InvariantCultureIgnoreCase) < 0)
                    {
                        response.Add(i, deviceName);
                        // The default endpoint name is tested for containing the resolved name; if
                        // several devices pass, the last one in WaveIn order wins.
                        if (defaultDeviceName.Contains(deviceName, StringComparison.InvariantCultureIgnoreCase))
                            selectedIndex = i;
                    }
                }
            }
            // ResolveCaptureDeviceIndexInternal discards the dictionary and uses only the second
            // value.
            return (response, selectedIndex);
        }

        //----------------------------------------------------------------------------
        // Audio input resolution

        // Force the next recording to re-resolve the capture device.
        // Called when the user changes the selected audio device in settings.
        public static void InvalidateCaptureDeviceCache()
        {
            // Clearing under _cacheLock makes the next ResolveCaptureDeviceIndex call run the full
            // resolution again with the current settings.
            lock (_cacheLock)
            {
                _cachedCaptureDeviceIndex = null;
            }
            ExceptionLogger.Log("[CACHE] Capture device index cache invalidated", null, MessageDisplayLevel.Info);
        }

        // Resolve the WaveIn device number that should be used for new
        // recordings - only on the first call. After that this returns the
        // cached value until something invalidates it.
        //
        // Algorithm:
        //   - If the user picked "System Default" (or the saved index is -100),
        //     use the WaveIn device matching Windows's default mic.
        //   - Otherwise, match the saved friendly name against the WaveIn
        //     device list, then fall back to the saved index and finally to
        //     Windows's default mic.
        public static int ResolveCaptureDeviceIndex()
        {
            // The cached value is read under the lock, but resolution itself runs outside it, so
            // slow device enumeration does not hold the lock.
            lock (_cacheLock)
            {
                if (_cachedCaptureDeviceIndex.HasValue)
                    return _cachedCaptureDeviceIndex.Value;
            }
            // Two threads that both miss the cache can each resolve; the value stored last is the
            // one kept.
            var idx = ResolveCaptureDeviceIndexInternal();
            lock (_cacheLock)
            {
                // Any result is cached, including the fallback 0 produced after an error, until
                // InvalidateCaptureDeviceCache is called.
                _cachedCaptureDeviceIndex = idx;
            }
            return idx;
        }

        private static int ResolveCaptureDeviceIndexInternal()
        {
            try
            {
                // With no WaveIn devices the result is 0 rather than -1; every path of this method
                // returns a non-negative device number.
                var deviceCount = WaveInEvent.DeviceCount;
                if (deviceCount <= 0)
                    return 0;

                // "System Default" always means whatever Windows has set as the default input device,
                // NOT the first mic in WaveIn's enumeration. Windows may have changed the
                // default after the last settings save, so we re-query the default and match against
                // WaveIn at every resolution.
                if (defaulAudioDeviceName == "System Default" || defaultAudioDevice == -100)
                {
                    // Either the "System Default" name or the saved index -100 selects this
                    // branch, and the saved index is then ignored; if Windows's default is not
                    // among the WaveIn devices, or lies outside deviceCount, device 0 is used.
                    var (_, defaultIndex) = GetWeaveInSetting();
                    if (defaultIndex >= 0 && defaultIndex < deviceCount)
                        return defaultIndex;
                    return 0;
                }

                // Saved setting is a real WaveIn device name → match directly.
                var idxByName = FindWaveInIndexByName(defaulAudioDeviceName);
                // A saved name that keeps some letters or digits after normalizing and
                // fuzzy-matches a WaveIn product name picks that device before the saved index is
                // consulted.
                if (idxByName >= 0) return idxByName;

                // Name didn't match → fall back to the saved device index (clamped).
                if (string.IsNullOrWhiteSpace(defaulAudioDeviceName) &&
                    defaultAudioDevice >= 0 && defaultAudioDevice < deviceCount)
                {
                    // The saved index is used only when the saved name is empty or whitespace and
                    // the index falls in 0..deviceCount-1; for example name "" and index 2 with
                    // three devices returns 2. A non-blank name that matched nothing skips this
                    // step.
                    return defaultAudioDevice;
                }

                // Last-ditch: try matching whatever Windows currently has set as default.
                var (_, winDefIdx) = GetWeaveInSetting();
                // The index from this second enumeration is range-checked against the deviceCount
                // read at the start before it is returned.
                if (winDefIdx >= 0 && winDefIdx < deviceCount)
                    return winDefIdx;
            }
            catch (Exception ex)
            {
                // Errors are logged at Debug level only and end in device 0, the same fallback
                // used when no rule finds a device.
                ExceptionLogger.Log("ResolveCaptureDeviceIndex failed", ex, MessageDisplayLevel.Debug);
            }
            return 0;
        }

        // Find a WaveIn device whose raw name prefix- or substring-matches the given target.
        // Match direction doesn't matter - either side containing the other counts.
        // Raw WaveIn names are truncated by Windows, so short names match long ones.
        public static int FindWaveInIndexByName(string name)
        {
            // Both sides go through NormalizeDeviceKey, so case, spaces and punctuation do not
            // affect the match.
            var target = NormalizeDeviceKey(name);
            // A null, empty or punctuation-only name returns -1 without touching WaveIn.
            if (target.Length == 0)
                return -1;
            try
            {
                var deviceCount = WaveInEvent.DeviceCount;
                for (int i = 0; i < deviceCount; i++)
                {
                    var caps = WaveInEvent.GetCapabilities(i);
                    // Product names that normalize to nothing are skipped, since an empty key
                    // would be contained in every target.
                    var raw = NormalizeDeviceKey(caps.ProductName);
                    if (raw.Length == 0) continue;
                    // The first device in WaveIn order that passes wins; for example the target
                    // "headsetmicusbaudiodevice" contains the raw key "headsetmicusb", so that
                    // device's index is returned.
                    if (target.StartsWith(raw) || raw.StartsWith(target) ||
                        target.Contains(raw) || raw.Contains(target))
                        return i;
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("FindWaveInIndexByName failed", ex, MessageDisplayLevel.Debug);
            }
            // -1 means no match or an enumeration error; ResolveCaptureDeviceIndexInternal then
            // moves on to its later fallbacks.
            return -1;
        }

        // Lowercase + strip non-alphanumeric chars. Keeps fuzzy name matches working
        // across vendor decoration differences.
        private static string NormalizeDeviceKey(string? s)
        {
            // Null and empty both give an empty key, which callers treat as having no name.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Lowercases with invariant rules, then keeps only letters and digits; "Mic (USB-2)"
            // becomes "micusb2".
            return new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        // winmm sample-rate probe. Returns `preferred` if it opens, otherwise the first candidate that does.
        public static int PickSupportedCaptureRate(int deviceNumber, int preferred)
        {
            // Checks one rate on the given device; any exception during the check counts as
            // unsupported.
            bool Supported(int rate)
            {
                try
                {
                    // The format is fixed at 16 bits and one channel, so only the sample rate
                    // varies between probes; the query flag asks whether the format would open
                    // without opening the device, which is why no handle is passed.
                    var fmt = new WaveFormat(rate, 16, 1);
                    // 1 = WAVE_FORMAT_QUERY, 0 = MMSYSERR_NOERROR
                    return waveInOpen(IntPtr.Zero, deviceNumber, fmt, IntPtr.Zero, IntPtr.Zero, 1) == 0;
                }
                catch { return false; }
            }
            try
            {
                // Order of preference: the requested rate first, then each entry of
                // CaptureRateCandidates in its own order, skipping the requested rate so it is not
                // probed twice.
                if (Supported(preferred)) return preferred;
                foreach (var r in CaptureRateCandidates)
                {
                    if (r != preferred && Supported(r))
                    {
                        ExceptionLogger.Log($"[MIC] winmm device[{deviceNumber}] rejected {preferred}Hz mono; falling back to {r}Hz", null, MessageDisplayLevel.Warning);
                        return r;
                    }
                }
                ExceptionLogger.Log($"[MIC] winmm device[{deviceNumber}] accepted no probed rate; keeping {preferred}Hz (StartRecording will surface any real error)", null, MessageDisplayLevel.Warning);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("PickSupportedCaptureRate failed", ex, MessageDisplayLevel.Debug);
            }
            // Every path that finds no accepted alternative, including an exception during the
            // loop, returns the requested rate unchanged.
            return preferred;
        }

        //Notification loadsavedinfile
        public static List<AlertWindowResponseGroupModel> NotificationLoadFromFile()
        {
            // Reads the notification cache, creating it as an empty list when missing and
            // resetting it when unreadable; results are capped at 20 entries.
            try
            {
                // The TempData folder under AppFolderPath is created first; filePathNotification
                // is a separate field and is used as it stands.
                var filePath = Path.Combine(AppFolderPath, "TempData");
                if (!Directory.Exists(filePath))
                    Directory.CreateDirectory(filePath);

                // A missing file is created holding an empty JSON array, so later loads find
                // readable content.
                if (!File.Exists(filePathNotification))
                {
                    var empty = new List<AlertWindowResponseGroupModel>();
                    NotificationSaveInFile(empty);
                    return empty;
                }

                // The whole file is read at once; a read failure is caught by the outer handler.
                var json = File.ReadAllText(filePathNotification);

                // 🛡 If file is empty or only NULLs, return empty list
                if (string.IsNullOrWhiteSpace(json.Trim('\0')))
                    return new List<AlertWindowResponseGroupModel>();

                // Stays null until deserialization succeeds.
                List<AlertWindowResponseGroupModel>? notifications = null;
                try
                {
                    // Newtonsoft deserialization; the JSON text "null" yields null here, which
                    // becomes an empty list below.
                    notifications = JsonConvert.DeserializeObject<List<AlertWindowResponseGroupModel>>(json);
                }
                catch (Exception jex)
                {
                    // Cache file is corrupt → don't throw; reset it.
                    ExceptionLogger.Log($"[NOTIFICATIONS] Cache file is corrupt (len={json.Length}) — resetting it", jex, MessageDisplayLevel.Warning);
                    // Rewriting the file with an empty array discards the corrupt content, so the
                    // next load succeeds without this warning.
                    NotificationSaveInFile(new List<AlertWindowResponseGroupModel>());
                    return new List<AlertWindowResponseGroupModel>();
                }

                // Only the first 20 entries in file order are returned; the file itself keeps all
                // of them until the next save overwrites it.
                var historyNotifications = notifications?.Take(20)?.ToList();
                return historyNotifications ?? new List<AlertWindowResponseGroupModel>();
            }
            catch (Exception ex)
            {
                // Any other failure, such as an I/O error or a failure while rewriting the file,
                // shows an error message and returns an empty list instead of throwing.
                ShowMessage("Error loading notifications: " + ex.Message, MessageDisplayLevel.Error, 5);
                return new List<AlertWindowResponseGroupModel>();
            }
        }


        //Notification saveinfile
        public static void NotificationSaveInFile(List<AlertWindowResponseGroupModel> notifications)
        {
            // 1) Ensure directory exists
            var filePath = Path.Combine(AppFolderPath, "TempData");
            // Unlike the loader, this method has no exception handling, so directory,
            // serialization or write errors reach the caller; the list passed in replaces the
            // file's whole content.
            if (!Directory.Exists(filePath))
                Directory.CreateDirectory(filePath);

            // 2) Serialize with indentation for readability
            var json = JsonConvert.SerializeObject(notifications, Newtonsoft.Json.Formatting.Indented);

            // 3) Overwrite file (create if missing)
            File.WriteAllText(filePathNotification, json);
        }

        /// <summary>
        /// Fetches notes from APIHelper.NotesModelList and deserializes the Data text with
        /// System.Text.Json, not Newtonsoft as the notification cache does.
        /// </summary>
        public static async Task<List<NotesModel>> LoadSavedNotes()
        {
            // Starts as an empty list, so a null Data or an exception during the call or
            // deserialization still returns an empty list.
            var objNotesModels = new List<NotesModel>();
            try
            {
                var response = await APIHelper.NotesModelList();
                if (response.Data != null)
                    objNotesModels = System.Text.Json.JsonSerializer.Deserialize<List<NotesModel>>(response.Data.ToString());
            }
            catch (Exception ex)
            {
                ShowMessage("An unexpected error while load saved notes." + ex.Message, MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("An unexpected error while load saved notes.", ex, MessageDisplayLevel.Error);
                // The recorded detail prefers the inner exception text, falls back to the message,
                // and appends the stack trace.
                ExceptionLogger.LogData(defaultUserId, defaultDeviceType, defaultDeviceModel, nameof(LoadSavedNotes), (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "An unexpected error while load saved notes.");
            }
            return objNotesModels;
        }

        /// <summary>
        /// Takes no arguments and has an empty body, so calling it has no effect.
        /// </summary>
        public static void AddLog()
        { }

        // Helper method to log the current prompt settings.
        public static void CurrentSettingPrmptLog()
        {
            // The system prompt and the prompt text are joined with one space; this combined
            // prompt is used in both non-transcript branches.
            var promtToUse = defaultSystemPrompt + " " + defaultPromptText;
            var textToConvert = "";

            // Only the exact string "Transcript Only" picks the transcript layout; the
            // spelling/grammar prompt is passed, but that layout prints only rowText as the
            // transcribed text.
            if (defaultPrompt == "Transcript Only")
            {
                LogSettingsAndApiCall(defaultPrompt, defaultSpellingGrammarPrompt, rowText, mp3AudioProcess, whisperAPIProcess, chatComplitionAPIProcess, "TranscriptOnly");
            }
            else
            {
                if (defaultUserToggle == "User")
                {
                    // In User mode the combined prompt, the raw input and refineText all go into
                    // one message passed as promptToUse with an empty textToConvert, so the log
                    // shows it as the user message beside an empty system message.
                    textToConvert = promtToUse + "\n\nInput Text:\n" + rowText + "\n\nReturn only the output text, without wrapping it in tags or adding any labels:\n " + refineText;
                    LogSettingsAndApiCall(defaultPrompt, textToConvert, "", mp3AudioProcess, whisperAPIProcess, chatComplitionAPIProcess, "CustomPrompt");
                }
                else
                {
                    // For any other mode the combined prompt and the input go separately;
                    // LogSettingsAndApiCall prints the input as the user message only when
                    // defaultUserToggle is exactly "System", otherwise the combined prompt appears
                    // as the user message and the input is left out.
                    textToConvert = "Input Text:\n" + rowText + "\n\nReturn only the output text, without wrapping it in tags or adding any labels:\n" + refineText;
                    LogSettingsAndApiCall(defaultPrompt, promtToUse, textToConvert, mp3AudioProcess, whisperAPIProcess, chatComplitionAPIProcess, "CustomPrompt");
                }
            }
        }

        // Logging in dlgsetting screen
        public static void LogSettingsAndApiCall(string defaultPrompt, string promptToUse, string textToConvert, double pMp3AudioProcess, double pWhisperApiProcess, double pChatCompletionApiProcess, string promptSetting)
        {
            // Streaming is recognized only by the exact mode string "WebSocketBase"; it changes
            // the label of the second timing row and enables the server/client split.
            bool isStreaming = defaultAudioProcessingMode == "WebSocketBase";
            string whisperProcessLabel = isStreaming ? "WebSocket Process" : "Whisper API Process";
            // The shared total is overwritten on every call, so it reflects whichever of the three
            // log builders ran most recently.
            totalTranscirptionProcess = pChatCompletionApiProcess + pWhisperApiProcess + pMp3AudioProcess;

            StringBuilder logBuilder = new StringBuilder();

            // ===== Start Log =====
            logBuilder.AppendLine("============================================");
            logBuilder.AppendLine("           🎧 PROMPT LOG DETAILS");
            logBuilder.AppendLine("============================================");
            logBuilder.AppendLine();

            logBuilder.AppendLine($"🕒 Log Date & Time : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            logBuilder.AppendLine();

            logBuilder.AppendLine($"🗂 Prompt Name       : {defaultPrompt}");
            logBuilder.AppendLine($"⚙️ API Selected      : {defaultAPIToggle}");
            logBuilder.AppendLine($"👤 User Mode         : {defaultUserToggle}");
            logBuilder.AppendLine();


            // ===== Timing Section =====
            logBuilder.AppendLine("🧮 Process Timing (in seconds):");
            logBuilder.AppendLine("{");
            logBuilder.AppendLine($"   Mp3 Audio Process        : {pMp3AudioProcess:F2}");
            // The label is left-aligned in 25 characters so its colon lines up with the fixed
            // rows, where "Mp3 Audio Process" plus its padding is also 25 characters.
            logBuilder.AppendLine($"   {whisperProcessLabel,-25}: {pWhisperApiProcess:F2}");
            // Break the whisper stage into server vs client, but only when the
            // server's share is known.
            if (isStreaming && serverProcess > 0.0 && pWhisperApiProcess > 0.0)
            {
                // The split uses the shared serverProcess field; a whisper time of 3.00 with
                // serverProcess 2.25 gives client 0.75 and a share of 0.75, printed by P0 as about
                // 75%. Client time is floored at 0, and the condition's requirement that
                // pWhisperApiProcess be above zero keeps the ratio from dividing by zero.
                double clientProcess = Math.Max(0.0, pWhisperApiProcess - serverProcess);
                double serverPct = serverProcess / pWhisperApiProcess;
                logBuilder.AppendLine($"      ├ Server Process Time : {serverProcess:F2}   ({serverPct:P0} of {whisperProcessLabel})");
                logBuilder.AppendLine($"      └ Client Process Time : {clientProcess:F2}   (mic tail/drain, commit, paste)");
            }
            logBuilder.AppendLine($"   Chat Completion Process  : {pChatCompletionApiProcess:F2}");
            logBuilder.AppendLine("   ----------------------------------");
            // The total is the sum of the three stage times passed in; serverProcess is part of
            // the whisper time and is not added again.
            logBuilder.AppendLine($"   Total Process Time       : {totalTranscirptionProcess:F2}");
            logBuilder.AppendLine("}");
            logBuilder.AppendLine();


            // ===== API Parameters Section =====
            if (promptSetting == "TranscriptOnly")
            {
                // Whisper Call Parameters
                logBuilder.AppendLine("🎤 Whisper API Call Parameters:");
                logBuilder.AppendLine("{");
                // The Whisper block is the same in both layouts; the brace blocks only imitate
                // JSON, and values are inserted as they are, with no escaping of quotes or line
                // breaks.
                logBuilder.AppendLine($"   \"model\"       : \"{defaultwhisperModel}\",");
                logBuilder.AppendLine("   \"audio\"       : \"(Base64 audio data here)\",");
                logBuilder.AppendLine($"   \"prompt\"      : \"{defaultSpecialWordsPrompt} + {defaultSpecialWords}\",");
                logBuilder.AppendLine($"   \"temperature\" : \"{defaultWhisperTemperature}\",");
                logBuilder.AppendLine("}");
                logBuilder.AppendLine();

                // Whisper Output
                logBuilder.AppendLine("🗒️ Transcribed Text Output:");
                logBuilder.AppendLine("{");
                // In the transcript layout textToConvert is printed as the transcript and
                // promptToUse does not appear at all.
                logBuilder.AppendLine($"   \"text\"   : \"{textToConvert.Trim()}\",");
                logBuilder.AppendLine($"   \"prompt\" : \"{defaultSpecialWords}\"");
                logBuilder.AppendLine("}");
                logBuilder.AppendLine();
            }
            else
            {
                // Whisper Call Parameters
                logBuilder.AppendLine("🎤 Whisper API Call Parameters:");
                logBuilder.AppendLine("{");
                logBuilder.AppendLine($"   \"model\"       : \"{defaultwhisperModel}\",");
                logBuilder.AppendLine("   \"audio\"       : \"(Base64 audio data here)\",");
                logBuilder.AppendLine($"   \"prompt\"      : \"{defaultSpecialWordsPrompt} + {defaultSpecialWords}\",");
                logBuilder.AppendLine($"   \"temperature\" : \"{defaultWhisperTemperature}\",");
                logBuilder.AppendLine("}");
                logBuilder.AppendLine();

                // Chat Completion Parameters
                logBuilder.AppendLine("💬 Chat Completion API Parameters:");
                logBuilder.AppendLine("{");
                logBuilder.AppendLine($"   \"model\"       : \"{defaultPromptModel}\",");
                logBuilder.AppendLine($"   \"temperature\" : \"{defaultChatCompTemperature}\"");
                logBuilder.AppendLine("   \"messages\"    : [");

                // Only the exact toggle "System" shows separate system and user messages; any
                // other value prints an empty system message and promptToUse as the user message,
                // leaving textToConvert out.
                if (defaultUserToggle == "System")
                {
                    logBuilder.AppendLine("      {");
                    logBuilder.AppendLine("         \"role\"    : \"system\",");
                    logBuilder.AppendLine($"         \"content\" : \"{promptToUse.Trim()}\"");
                    logBuilder.AppendLine("      },");
                    logBuilder.AppendLine("      {");
                    logBuilder.AppendLine("         \"role\"    : \"user\",");
                    logBuilder.AppendLine($"         \"content\" : \"{textToConvert.Trim()}\"");
                    logBuilder.AppendLine("      }");
                }
                else
                {
                    logBuilder.AppendLine("      {");
                    logBuilder.AppendLine("         \"role\"    : \"system\",");
                    logBuilder.AppendLine("         \"content\" : \"\"");
                    logBuilder.AppendLine("      },");
                    logBuilder.AppendLine("      {");
                    logBuilder.AppendLine("         \"role\"    : \"user\",");
                    logBuilder.AppendLine($"         \"content\" : \"{promptToUse.Trim()}\"");
                    logBuilder.AppendLine("      }");
                }

                logBuilder.AppendLine("   ]");
                logBuilder.AppendLine("}");
                logBuilder.AppendLine();
            }

            // ===== Log Completion =====
            logBuilder.AppendLine("✅ Process Completed Successfully!");
            logBuilder.AppendLine("============================================");

            // logText keeps the built text even when writing the file fails.
            logText = logBuilder.ToString();
            // Save to file instead of adding to MessageBox
            try
            {
                // The old file is deleted and then rewritten with the latest report; any exception
                // from the delete or the write is swallowed without a message.
                if (File.Exists(logfilePath))
                    File.Delete(logfilePath);

                File.WriteAllText(logfilePath, logText + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }

        // Logging in alert window
        public static void AlertWindowLogSettingsAndApiCall(string defaultPrompt, string promptToUse, string textToConvert, double pMp3AudioProcess, double pWhisperApiProcess, double pChatCompletionApiProcess, string promptSetting)
        {
            // Builds the same report as LogSettingsAndApiCall, but the second stage always has the
            // "Whisper API Process" label and no server/client split; it also overwrites the
            // shared total.
            totalTranscirptionProcess = pChatCompletionApiProcess + pWhisperApiProcess + pMp3AudioProcess;

            StringBuilder logBuilder = new StringBuilder();

            // ===== Start Log =====
            logBuilder.AppendLine("============================================");
            logBuilder.AppendLine("           🎧 PROMPT LOG DETAILS");
            logBuilder.AppendLine("============================================");
            logBuilder.AppendLine();

            logBuilder.AppendLine($"🕒 Log Date & Time : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            logBuilder.AppendLine();

            logBuilder.AppendLine($"🗂 Prompt Name       : {defaultPrompt}");
            logBuilder.AppendLine($"⚙️ API Selected      : {defaultAPIToggle}");
            logBuilder.AppendLine($"👤 User Mode         : {defaultUserToggle}");
            logBuilder.AppendLine();


            // ===== Timing Section =====
            logBuilder.AppendLine("🧮 Process Timing (in seconds):");
            logBuilder.AppendLine("{");
            logBuilder.AppendLine($"   Mp3 Audio Process        : {pMp3AudioProcess:F2}");
            // This label is fixed whatever defaultAudioProcessingMode holds.
            logBuilder.AppendLine($"   Whisper API Process      : {pWhisperApiProcess:F2}");
            logBuilder.AppendLine($"   Chat Completion Process  : {pChatCompletionApiProcess:F2}");
            logBuilder.AppendLine("   ----------------------------------");
            logBuilder.AppendLine($"   Total Process Time       : {totalTranscirptionProcess:F2}");
            logBuilder.AppendLine("}");
            logBuilder.AppendLine();


            // ===== API Parameters Section =====
            if (promptSetting == "TranscriptOnly")
            {
                // Whisper Call Parameters
                logBuilder.AppendLine("🎤 Whisper API Call Parameters:");
                logBuilder.AppendLine("{");
                logBuilder.AppendLine($"   \"model\"       : \"{defaultwhisperModel}\",");
                logBuilder.AppendLine("   \"audio\"       : \"(Base64 audio data here)\",");
                logBuilder.AppendLine($"   \"prompt\"      : \"{defaultSpecialWordsPrompt} + {defaultSpecialWords}\",");
                logBuilder.AppendLine($"   \"temperature\" : \"{defaultWhisperTemperature}\",");
                logBuilder.AppendLine("}");
                logBuilder.AppendLine();

                // Whisper Output
                logBuilder.AppendLine("🗒️ Transcribed Text Output:");
                logBuilder.AppendLine("{");
                logBuilder.AppendLine($"   \"text\"   : \"{textToConvert.Trim()}\",");
                logBuilder.AppendLine($"   \"prompt\" : \"{defaultSpecialWords}\"");
                logBuilder.AppendLine("}");
                logBuilder.AppendLine();
            }
            else
            {
                // Whisper Call Parameters
                logBuilder.AppendLine("🎤 Whisper API Call Parameters:");
                logBuilder.AppendLine("{");
                logBuilder.AppendLine($"   \"model\"       : \"{defaultwhisperModel}\",");
                logBuilder.AppendLine("   \"audio\"       : \"(Base64 audio data here)\",");
                logBuilder.AppendLine($"   \"prompt\"      : \"{defaultSpecialWordsPrompt} + {defaultSpecialWords}\",");
                logBuilder.AppendLine($"   \"temperature\" : \"{defaultWhisperTemperature}\",");
                logBuilder.AppendLine("}");
                logBuilder.AppendLine();

                // Chat Completion Parameters
                logBuilder.AppendLine("💬 Chat Completion API Parameters:");
                logBuilder.AppendLine("{");
                logBuilder.AppendLine($"   \"model\"       : \"{defaultPromptModel}\",");
                logBuilder.AppendLine($"   \"temperature\" : \"{defaultChatCompTemperature}\"");
                logBuilder.AppendLine("   \"messages\"    : [");

                // The same message rule as in LogSettingsAndApiCall applies: only "System" shows
                // the prompt and the input as separate messages.
                if (defaultUserToggle == "System")
                {
                    logBuilder.AppendLine("      {");
                    logBuilder.AppendLine("         \"role\"    : \"system\",");
                    logBuilder.AppendLine($"         \"content\" : \"{promptToUse.Trim()}\"");
                    logBuilder.AppendLine("      },");
                    logBuilder.AppendLine("      {");
                    logBuilder.AppendLine("         \"role\"    : \"user\",");
                    logBuilder.AppendLine($"         \"content\" : \"{textToConvert.Trim()}\"");
                    logBuilder.AppendLine("      }");
                }
                else
                {
                    logBuilder.AppendLine("      {");
                    logBuilder.AppendLine("         \"role\"    : \"system\",");
                    logBuilder.AppendLine("         \"content\" : \"\"");
                    logBuilder.AppendLine("      },");
                    logBuilder.AppendLine("      {");
                    logBuilder.AppendLine("         \"role\"    : \"user\",");
                    logBuilder.AppendLine($"         \"content\" : \"{promptToUse.Trim()}\"");
                    logBuilder.AppendLine("      }");
                }

                logBuilder.AppendLine("   ]");
                logBuilder.AppendLine("}");
                logBuilder.AppendLine();
            }

            // ===== Log Completion =====
            logBuilder.AppendLine("✅ Process Completed Successfully!");
            logBuilder.AppendLine("============================================");

            // The report lands in AlertlogText and AlertlogfilePath, leaving logText and its file
            // untouched.
            AlertlogText = logBuilder.ToString();
            // Save to file instead of adding to MessageBox
            try
            {
                // Delete-then-write with swallowed exceptions, as in the other builders.
                if (File.Exists(AlertlogfilePath))
                    File.Delete(AlertlogfilePath);

                File.WriteAllText(AlertlogfilePath, AlertlogText + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }

        // Logging in last api call
        public static void APILastLogSettings(string defaultPrompt, string promptToUse, string textToConvert, double pMp3AudioProcess, double pWhisperApiProcess, double pChatCompletionApiProcess, string promptSetting)
        {
            // A third copy of the report, the same in content as AlertWindowLogSettingsAndApiCall,
            // stored in LastlogText and LastlogfilePath instead.
            totalTranscirptionProcess = pChatCompletionApiProcess + pWhisperApiProcess + pMp3AudioProcess;

            StringBuilder logBuilder = new StringBuilder();

            // ===== Start Log =====
            logBuilder.AppendLine("============================================");
            logBuilder.AppendLine("           🎧 PROMPT LOG DETAILS");
            logBuilder.AppendLine("============================================");
            logBuilder.AppendLine();

            logBuilder.AppendLine($"🕒 Log Date & Time : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            logBuilder.AppendLine();

            logBuilder.AppendLine($"🗂 Prompt Name       : {defaultPrompt}");
            logBuilder.AppendLine($"⚙️ API Selected      : {defaultAPIToggle}");
            logBuilder.AppendLine($"👤 User Mode         : {defaultUserToggle}");
            logBuilder.AppendLine();


            // ===== Timing Section =====
            logBuilder.AppendLine("🧮 Process Timing (in seconds):");
            logBuilder.AppendLine("{");
            logBuilder.AppendLine($"   Mp3 Audio Process        : {pMp3AudioProcess:F2}");
            logBuilder.AppendLine($"   Whisper API Process      : {pWhisperApiProcess:F2}");
            logBuilder.AppendLine($"   Chat Completion Process  : {pChatCompletionApiProcess:F2}");
            logBuilder.AppendLine("   ----------------------------------");
            logBuilder.AppendLine($"   Total Process Time       : {totalTranscirptionProcess:F2}");
            logBuilder.AppendLine("}");
            logBuilder.AppendLine();


            // ===== API Parameters Section =====
            if (promptSetting == "TranscriptOnly")
            {
                // Whisper Call Parameters
                logBuilder.AppendLine("🎤 Whisper API Call Parameters:");
                logBuilder.AppendLine("{");
                logBuilder.AppendLine($"   \"model\"       : \"{defaultwhisperModel}\",");
                logBuilder.AppendLine("   \"audio\"       : \"(Base64 audio data here)\",");
                logBuilder.AppendLine($"   \"prompt\"      : \"{defaultSpecialWordsPrompt} + {defaultSpecialWords}\",");
                logBuilder.AppendLine($"   \"temperature\" : \"{defaultWhisperTemperature}\",");
                logBuilder.AppendLine("}");
                logBuilder.AppendLine();

                // Whisper Output
                logBuilder.AppendLine("🗒️ Transcribed Text Output:");
                logBuilder.AppendLine("{");
                logBuilder.AppendLine($"   \"text\"   : \"{textToConvert.Trim()}\",");
                logBuilder.AppendLine($"   \"prompt\" : \"{defaultSpecialWords}\"");
                logBuilder.AppendLine("}");
                logBuilder.AppendLine();
            }
            else
            {
                // Whisper Call Parameters
                logBuilder.AppendLine("🎤 Whisper API Call Parameters:");
                logBuilder.AppendLine("{");
                logBuilder.AppendLine($"   \"model\"       : \"{defaultwhisperModel}\",");
                logBuilder.AppendLine("   \"audio\"       : \"(Base64 audio data here)\",");
                logBuilder.AppendLine($"   \"prompt\"      : \"{defaultSpecialWordsPrompt} + {defaultSpecialWords}\",");
                logBuilder.AppendLine($"   \"temperature\" : \"{defaultWhisperTemperature}\",");
                logBuilder.AppendLine("}");
                logBuilder.AppendLine();

                // Chat Completion Parameters
                logBuilder.AppendLine("💬 Chat Completion API Parameters:");
                logBuilder.AppendLine("{");
                logBuilder.AppendLine($"   \"model\"       : \"{defaultPromptModel}\",");
                logBuilder.AppendLine($"   \"temperature\" : \"{defaultChatCompTemperature}\"");
                logBuilder.AppendLine("   \"messages\"    : [");

                if (defaultUserToggle == "System")
                {
                    logBuilder.AppendLine("      {");
                    logBuilder.AppendLine("         \"role\"    : \"system\",");
                    logBuilder.AppendLine($"         \"content\" : \"{promptToUse.Trim()}\"");
                    logBuilder.AppendLine("      },");
                    logBuilder.AppendLine("      {");
                    logBuilder.AppendLine("         \"role\"    : \"user\",");
                    logBuilder.AppendLine($"         \"content\" : \"{textToConvert.Trim()}\"");
                    logBuilder.AppendLine("      }");
                }
                else
                {
                    logBuilder.AppendLine("      {");
                    logBuilder.AppendLine("         \"role\"    : \"system\",");
                    logBuilder.AppendLine("         \"content\" : \"\"");
                    logBuilder.AppendLine("      },");
                    logBuilder.AppendLine("      {");
                    logBuilder.AppendLine("         \"role\"    : \"user\",");
                    logBuilder.AppendLine($"         \"content\" : \"{promptToUse.Trim()}\"");
                    logBuilder.AppendLine("      }");
                }

                logBuilder.AppendLine("   ]");
                logBuilder.AppendLine("}");
                logBuilder.AppendLine();
            }

            // ===== Log Completion =====
            logBuilder.AppendLine("✅ Process Completed Successfully!");
            logBuilder.AppendLine("============================================");

            // Each builder has its own text field and file path, so the three reports can hold
            // different calls at the same time.
            LastlogText = logBuilder.ToString();
            // Save to file instead of adding to MessageBox
            try
            {
                if (File.Exists(LastlogfilePath))
                    File.Delete(LastlogfilePath);

                File.WriteAllText(LastlogfilePath, LastlogText + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }

        // ApiResponse getparentform
        public static System.Windows.Forms.Form GetParentForm(System.Windows.Forms.Control control)
        {
            // Walks up Parent links recursively: for a button in a panel on a form, the calls
            // visit button, panel, then form and return the form. A control with no Form ancestor
            // ends at a null Parent and returns null.
            if (control == null)
                return null;

            // If the control itself is a Form, return it
            if (control is System.Windows.Forms.Form form)
                return form;

            // Otherwise, keep checking the parent
            return GetParentForm(control.Parent);
        }
    }
}
