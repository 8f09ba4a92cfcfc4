/*
 * Sends recorded clips and text through APIHelper for transcription or AI rewriting and turns each
 * outcome into a string. AudioToText checks the clip length against a per-user test allowance kept
 * in config.ini, requests the transcript and adds the clip's seconds to the stored total.
 * RefineText, PromptRefineText and AlertWindowRefineText build a prompt for logging, call
 * CallApiAsync through a thin wrapper and record the run through a clsHelper logger together with
 * timing values from shared clsHelper fields. Failures come back as strings, prefixed "Error: " or
 * tagged φ1φ to φ4φ, instead of as exceptions.
 */
using NAudio.Wave;
using System.Net.Http;
using System.Text.Json;
using FendaNo.Control;
using FendaNo.Model;

namespace FendaNo.Helper
{
    /// <summary>
    /// Manages OpenAI transcription and AI text generation functions.
    /// </summary>
    public class OpenAIManager
    {
        static readonly HttpClient Client = new HttpClient
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };

        // ── 5-minute cap for test transcriptions, measured in seconds of speech ───
        private const int FreeTestSecondsLimit = 300;
        /// <summary>
        /// The key includes the current user id, so each user has a separate counter in the Usage
        /// section.
        /// </summary>
        private static string TestSecondsKey => $"TestSecondsUsed_{clsHelper.defaultUserId}";

        /// <summary>
        /// Reads the stored seconds from config.ini with 0 as default; any failure while opening or
        /// reading also yields 0, which lets the clip through.
        /// </summary>
        private static int GetTestSecondsUsed()
        {
            try { return new INIFile(System.IO.Path.Combine(clsHelper.AppFolderPath, "config.ini")).GetValue("Usage", TestSecondsKey, 0); }
            catch { return 0; }
        }

        /// <summary>Duration of a WAV clip in seconds (0 if it can't be read).</summary>
        private static double GetAudioSeconds(string filePath)
        {
            // A clip that cannot be read counts as 0 seconds, so it passes the cap check and adds
            // nothing to the stored total.
            try
            {
                using var reader = new NAudio.Wave.AudioFileReader(filePath);
                return reader.TotalTime.TotalSeconds;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[TEST-CAP] Could not read clip duration: " + ex.Message, null, clsHelper.MessageDisplayLevel.Warning);
                return 0;
            }
        }

        /// <summary>
        /// Converts speech audio file to text using OpenAI's API.
        /// </summary>
        /// <param name="filePath">Path to the audio file to transcribe.</param>
        /// <param name="cancellationToken">Token to allow request cancellation.</param>
        /// <param name="SpecialWords">Optional special words/phrases to highlight during transcription.</param>
        /// <returns>The transcribed text, or an error message.</returns>
        public async Task<string> AudioToText(string filePath, CancellationToken cancellationToken, string SpecialWords)
        {
            try
            {
                // ── Refuse the clip before uploading if it would exceed the test limit ─────
                double clipSeconds = GetAudioSeconds(filePath);
                int usedSeconds = GetTestSecondsUsed();
                // The check is strict: with 290 seconds used, a 10-second clip reaches exactly 300
                // and is accepted, while a 12.4-second clip would reach 302.4 and is refused. A
                // refused clip returns an empty string, unlike a failed request, which returns
                // null.
                if (usedSeconds + clipSeconds > FreeTestSecondsLimit)
                {
                    ExceptionLogger.Log($"[TEST-CAP] Test transcription refused — used={usedSeconds}s clip={clipSeconds:F1}s limit={FreeTestSecondsLimit}s", null, clsHelper.MessageDisplayLevel.Warning);
                    ucToastMessage.ShowToast("You've reached the 5-minute test limit. Use your shortcut to dictate anywhere.", 5, clsHelper.MessageDisplayLevel.Warning);
                    return "";
                }

                // The toggle chooses the endpoint name: "Translate" selects "translations" and any
                // other value "transcriptions"; prompt id and user toggle also come from clsHelper
                // defaults.
                ResponseModel result = await APIHelper.AudioToText(clsHelper.defaultAPIToggle == "Translate" ? "translations" : "transcriptions", clsHelper.defaultPromptId, clsHelper.defaultUserToggle, filePath, cancellationToken);
                // A null response or null Data shows the server message, or a fallback, in an
                // error toast and returns null without charging any seconds.
                if (result?.Data == null)
                {
                    ucToastMessage.ShowToast(result?.Message ?? "Transcription failed", 5, clsHelper.MessageDisplayLevel.Error);
                    return null;
                }

                // Count the seconds spoken (rounded up).
                clsHelper.SaveValue("Usage", TestSecondsKey, usedSeconds + (int)Math.Ceiling(clipSeconds));

                // Usage is saved before the payload is read, so a Data value that is not a
                // JsonElement or lacks whisperRawText throws into the general catch after the
                // seconds are already counted.
                JsonElement jsonObj = (JsonElement)result.Data;
                var responseMessage = jsonObj.GetProperty("whisperRawText");
                return responseMessage.GetString() ?? "";
            }
            catch (TimeoutException)
            {
                // A TimeoutException and a TaskCanceledException both map to the φ1φ timeout text.
                return "φ1φThe request timed out. Please try again later.";
            }
            catch (TaskCanceledException)
            {
                // TaskCanceledException derives from OperationCanceledException, so it must be
                // caught first; any other cancellation then yields φ2φ.
                return "φ1φThe request timed out. Please try again later.";
            }
            catch (OperationCanceledException)
            {
                return "φ2φThe operation was canceled.";
            }
            catch (HttpRequestException httpEx) when (httpEx.InnerException is TimeoutException)
            {
                // The filter takes only HTTP errors whose inner exception is a TimeoutException;
                // other HTTP errors fall to the general catch as φ4φ.
                return "φ3φHTTP Request Error: " + httpEx.Message;
            }
            catch (Exception ex)
            {
                return "φ4φAn unexpected error occurred: " + ex.Message;
            }
        }

        /// <summary>
        /// Refines input text using AI model chat completion API with optional custom prompt instructions.
        /// </summary>
        /// <param name="rowText">Original text to be refined.</param>
        /// <param name="modelToUse">Model to use for text refinement.</param>
        /// <param name="promptToUse">User-defined prompt instructions.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>List of refined text outputs.</returns>
        public async Task<List<string>> RefineText(
            string rowText,
            string modelToUse,
            string promptToUse,
            CancellationToken cancellationToken)
        {
            // Each normal path adds one entry: the raw text, the model output or an error line.
            List<string> results = new List<string>();
            string customPrompt = "";

            // In developer mode the global system prompt is placed before the caller's prompt;
            // otherwise the caller's prompt is used alone.
            if (clsHelper.defaulttglDeveloperMode)
            {
                customPrompt = clsHelper.defaultSystemPrompt + " " + promptToUse;
            }
            else
            {
                customPrompt = promptToUse;
            }

            // Surrounding whitespace and every double quote are removed from the input before it
            // is returned or sent.
            string rawText = rowText.Trim().Replace("\"", "");
            string finalPrompt = "";

            try
            {
                // If the prompt title is "Transcript Only", return raw text
                if (clsHelper.defaultPrompt == "Transcript Only")
                {
                    // "Transcript Only" skips the model entirely: the cleaned text is returned and
                    // logged with zero durations.
                    results.Add(rawText);
                    clsHelper.APILastLogSettings(clsHelper.defaultPrompt, customPrompt, rawText, clsHelper.mp3AudioProcess, 0, 0, "TranscriptOnly");
                }
                else
                {
                    // If defaultUserToggle is "User", handle special user-specific prompt
                    if (clsHelper.defaultUserToggle == "User")
                    {
                        // For "User" the custom prompt goes into the user message with an empty
                        // system message; the other branch puts it in the system message.
                        // finalPrompt only feeds the log.
                        finalPrompt = customPrompt + "\n\nInput Text:\n" + rawText + "\n\nReturn only the output text, without wrapping it in tags or adding any labels:\n";

                        var requestData = new
                        {
                            model = modelToUse,
                            messages = new[]
                            {
                        new { role = "system", content = "" },
                        new { role = "user", content = finalPrompt }
                    }
                        };
                        // The call receives rawText and promptToUse, not customPrompt, so the
                        // developer-mode system prompt does not reach this request.
                        string refinedOutput = await CustomPromptRefineText(rawText, promptToUse, cancellationToken);
                        results.Add(refinedOutput);
                        // The output is appended so the logged prompt also shows what came back;
                        // error strings from CallApiAsync are added to results and appended the
                        // same way.
                        finalPrompt += refinedOutput;
                        finalPrompt.Trim();

                        // The shared stopwatch is stopped, its seconds stored as
                        // chatComplitionAPIProcess and then reset, so the logged time covers
                        // everything it measured up to the end of this call.
                        clsHelper.stopwatchStep.Stop();
                        clsHelper.chatComplitionAPIProcess = clsHelper.stopwatchStep.Elapsed.TotalSeconds;
                        clsHelper.stopwatchStep.Reset();

                        // This branch logs finalPrompt, prompt plus output, in the prompt slot
                        // with an empty output; the other branch logs customPrompt and puts
                        // finalPrompt in the output slot.
                        clsHelper.APILastLogSettings(clsHelper.defaultPrompt, finalPrompt, "", clsHelper.mp3AudioProcess, clsHelper.whisperAPIProcess, clsHelper.chatComplitionAPIProcess, "CustomPrompt");
                    }
                    else
                    {
                        finalPrompt = $"Input Text:\n" +
                        $"{rawText}" +
                        $"\n\n" +
                        $"Return only the output text, without wrapping it in tags or adding any labels:\n";

                        var requestData = new
                        {
                            model = modelToUse,
                            messages = new[]
                            {
                        new { role = "system", content = customPrompt },
                        new { role = "user", content = finalPrompt }
                    }
                        };
                        string refinedOutput = await CustomPromptRefineText(rawText, promptToUse, cancellationToken);
                        results.Add(refinedOutput);
                        finalPrompt += refinedOutput;
                        finalPrompt.Trim();

                        clsHelper.stopwatchStep.Stop();
                        clsHelper.chatComplitionAPIProcess = clsHelper.stopwatchStep.Elapsed.TotalSeconds;
                        clsHelper.stopwatchStep.Reset();

                        clsHelper.APILastLogSettings(clsHelper.defaultPrompt, customPrompt, finalPrompt, clsHelper.mp3AudioProcess, clsHelper.whisperAPIProcess, clsHelper.chatComplitionAPIProcess, "CustomPrompt");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from the call, the stopwatch or logging becomes an "Error: " entry
                // instead of propagating.
                results.Add("Error: " + ex.Message);
            }

            return results;
        }

        /// <summary>
        /// Executes the AI chat completion call for refining text based on user-defined prompt.
        /// </summary>
        public async Task<string> CustomPromptRefineText(string rawText, string promptText, CancellationToken cancellationToken)
        {
            return await CallApiAsync(rawText, promptText, cancellationToken);
        }

        private async Task<string> CallApiAsync(string rawText, string promptText, CancellationToken cancellationToken)
        {
            try
            {
                ResponseModel refinedText = await APIHelper.AlertWindowRefineText(rawText, promptText, -1, clsHelper.defaultUserToggle, cancellationToken, true);
                // A missing response or payload yields an "Error: " string, while exceptions yield
                // the φ-tagged strings below, so callers can receive either format.
                if (refinedText?.Data == null)
                {
                    return "Error: " + (refinedText?.Message ?? "No response received from server.");
                }

                // Data is turned back into JSON text and reparsed; null text becomes "{}", which
                // then fails at GetProperty and ends in the φ4φ catch. The using disposes the
                // document's pooled buffers.
                using var jsonDoc = JsonDocument.Parse(refinedText.Data.ToString() ?? "{}");
                JsonElement root = jsonDoc.RootElement;

                root = root.GetProperty("completionResultText");
                string completionText = root.GetString() ?? "";
                // Double quotes are stripped from the output as they are from the input.
                return completionText.Replace("\"", "");
            }
            catch (TaskCanceledException)
            {
                // There is no separate TimeoutException catch here, so a bare TimeoutException
                // ends in the general catch as φ4φ.
                return "φ1φThe request timed out. Please try again later.";
            }
            catch (OperationCanceledException)
            {
                return "φ2φThe operation was canceled.";
            }
            catch (HttpRequestException httpEx) when (httpEx.InnerException is TimeoutException)
            {
                return "φ3φHTTP Request Error: " + httpEx.Message;
            }
            catch (Exception ex)
            {
                return "φ4φAn unexpected error occurred: " + ex.Message;
            }
        }

        /// <summary>
        /// Uses the AI API to refine input text based on a predefined system prompt for specific text formatting.
        /// </summary>
        public async Task<List<string>> PromptRefineText(string rowText, string promptTitle, string modelToUse, string promptToUse, CancellationToken cancellationToken)
        {
            List<string> results = new List<string>();
            // Unlike RefineText, the system prompt is always prepended, and the "Transcript Only"
            // check uses promptTitle rather than clsHelper.defaultPrompt, although the logged
            // title still comes from clsHelper.defaultPrompt.
            string customPrompt = clsHelper.defaultSystemPrompt + " " + promptToUse;
            string rawText = rowText.Trim().Replace("\"", "");
            string finalPrompt = "";

            try
            {
                if (promptTitle == "Transcript Only")
                {
                    results.Add(rawText);
                    clsHelper.LogSettingsAndApiCall(clsHelper.defaultPrompt, customPrompt, rawText, clsHelper.mp3AudioProcess, 0, 0, "TranscriptOnly");
                }
                else
                {
                    // Same branches, call and stopwatch handling as RefineText, logged through
                    // LogSettingsAndApiCall with the same arguments.
                    if (clsHelper.defaultUserToggle == "User")
                    {
                        finalPrompt = customPrompt + "\n\nInput Text:\n" + rawText + "\n\nReturn only the output text, without wrapping it in tags or adding any labels:\n";

                        var requestData = new
                        {
                            model = modelToUse,
                            messages = new[]
                            {
                        new { role = "system", content = "" },
                        new { role = "user", content = finalPrompt }
                    }
                        };
                        string refinedOutput = await CustomPromptRefineText(rawText, promptToUse, cancellationToken);
                        results.Add(refinedOutput);
                        finalPrompt += refinedOutput;
                        finalPrompt.Trim();

                        clsHelper.stopwatchStep.Stop();
                        clsHelper.chatComplitionAPIProcess = clsHelper.stopwatchStep.Elapsed.TotalSeconds;
                        clsHelper.stopwatchStep.Reset();

                        clsHelper.LogSettingsAndApiCall(clsHelper.defaultPrompt, finalPrompt, "", clsHelper.mp3AudioProcess, clsHelper.whisperAPIProcess, clsHelper.chatComplitionAPIProcess, "CustomPrompt");
                    }
                    else
                    {
                        finalPrompt = $"Input Text:\n" +
                        $"{rawText}" +
                        $"\n\n" +
                        $"Return only the output text, without wrapping it in tags or adding any labels:\n";

                        var requestData = new
                        {
                            model = modelToUse,
                            messages = new[]
                            {
                        new { role = "system", content = customPrompt },
                        new { role = "user", content = finalPrompt }
                    }
                        };
                        string refinedOutput = await CustomPromptRefineText(rawText, promptToUse, cancellationToken);
                        results.Add(refinedOutput);
                        finalPrompt += refinedOutput;
                        finalPrompt.Trim();

                        clsHelper.stopwatchStep.Stop();
                        clsHelper.chatComplitionAPIProcess = clsHelper.stopwatchStep.Elapsed.TotalSeconds;
                        clsHelper.stopwatchStep.Reset();

                        clsHelper.LogSettingsAndApiCall(clsHelper.defaultPrompt, customPrompt, finalPrompt, clsHelper.mp3AudioProcess, clsHelper.whisperAPIProcess, clsHelper.chatComplitionAPIProcess, "CustomPrompt");
                    }
                }
            }
            catch (Exception ex)
            {
                // As in RefineText, exceptions become an "Error: " entry in the list.
                results.Add("Error: " + ex.Message);
            }

            return results;
        }

        /// <summary>
        /// Generates text based on the provided raw text and selected prompt for the AlertWindow.
        /// </summary>
        public async Task<string> AlertWindowRefineText(
            string textToConvert,
            string modelToUse,
            string promptTitle,
            string promptToUse,
            CancellationToken cancellationToken)
        {
            string final = "";
            string finalPrompt = "";
            // The system prompt is always prepended; finalPrompt is rebuilt in each branch below
            // and only feeds the log.
            string customPrompt = clsHelper.defaultSystemPrompt + " " + promptToUse;

            finalPrompt = customPrompt + "\n\nInput Text:\n" + textToConvert + "\n\nReturn only the output text, without wrapping it in tags or adding any labels:\n";

            try
            {
                if (clsHelper.defaultUserToggle == "User")
                {
                    finalPrompt = customPrompt + "\n\nInput Text:\n" + textToConvert + "\n\nReturn only the output text, without wrapping it in tags or adding any labels:\n";

                    var requestData = new
                    {
                        model = modelToUse,
                        messages = new[]
                        {
                    new { role = "system", content = "" },
                    new { role = "user", content = finalPrompt }
                }
                    };
                    // In the "User" branch, "Transcript Only" returns the shared clsHelper.rowText
                    // field rather than textToConvert, which the other branch returns.
                    if (promptTitle == "Transcript Only")
                    {
                        final = clsHelper.rowText;
                        clsHelper.AlertWindowLogSettingsAndApiCall(promptTitle, customPrompt, "", clsHelper.mp3AudioProcess, clsHelper.whisperAPIProcess, clsHelper.chatComplitionAPIProcess, "TranscriptOnly");
                    }
                    else
                    {
                        // The wrapper reaches the same CallApiAsync, so any φ-tagged or "Error: "
                        // string comes back here as ordinary output.
                        string output = await AlertCustomPromptRefineText(textToConvert, promptToUse, cancellationToken);
                        final = output;
                        finalPrompt += output;
                        finalPrompt.Trim();

                        // Only this branch stops and resets the shared stopwatch; the branch below
                        // logs whatever chatComplitionAPIProcess already holds.
                        clsHelper.stopwatchStep.Stop();
                        clsHelper.chatComplitionAPIProcess = clsHelper.stopwatchStep.Elapsed.TotalSeconds;
                        clsHelper.stopwatchStep.Reset();

                        clsHelper.AlertWindowLogSettingsAndApiCall(promptTitle, finalPrompt, "", clsHelper.mp3AudioProcess, clsHelper.whisperAPIProcess, clsHelper.chatComplitionAPIProcess, "CustomPrompt");
                    }
                }
                else
                {
                    finalPrompt = $"Input Text:\n" +
                    $"{textToConvert}" +
                    $"\n\n" +
                    $"Return only the output text, without wrapping it in tags or adding any labels:\n";

                    var requestData = new
                    {
                        model = modelToUse,
                        messages = new[]
                        {
                    new { role = "system", content = customPrompt },
                    new { role = "user", content = finalPrompt }
                }
                    };
                    if (promptTitle == "Transcript Only")
                    {
                        final = textToConvert;
                        clsHelper.AlertWindowLogSettingsAndApiCall(promptTitle, customPrompt, "", clsHelper.mp3AudioProcess, clsHelper.whisperAPIProcess, clsHelper.chatComplitionAPIProcess, "TranscriptOnly");
                    }
                    else
                    {
                        string output = await AlertCustomPromptRefineText(textToConvert, promptToUse, cancellationToken);
                        final = output;
                        finalPrompt += output;
                        finalPrompt.Trim();

                        // Logs customPrompt with finalPrompt in the output slot, as RefineText's
                        // non-User branch does.
                        clsHelper.AlertWindowLogSettingsAndApiCall(promptTitle, customPrompt, finalPrompt, clsHelper.mp3AudioProcess, clsHelper.whisperAPIProcess, clsHelper.chatComplitionAPIProcess, "CustomPrompt");
                    }
                }

                return final;
            }
            catch (TaskCanceledException)
            {
                // CallApiAsync already turns request failures into strings, so exceptions reaching
                // these catches are raised by code in this method, such as the logging calls.
                return "φ1φThe request timed out. Please try again later.";
            }
            catch (OperationCanceledException)
            {
                return "φ2φThe operation was canceled.";
            }
            catch (HttpRequestException httpEx) when (httpEx.InnerException is TimeoutException)
            {
                return "φ3φHTTP Request Error: " + httpEx.Message;
            }
            catch (Exception ex)
            {
                return "φ4φAn unexpected error occurred: " + ex.Message;
            }
        }

        /// <summary>
        /// Executes the AI call for refining text shown in the AlertWindow.
        /// </summary>
        public async Task<string> AlertCustomPromptRefineText(string rawText, string promptText, CancellationToken cancellationToken)
        {
            return await CallApiAsync(rawText, promptText, cancellationToken);
        }
    }
}
