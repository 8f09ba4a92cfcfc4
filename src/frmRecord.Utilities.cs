/*
 * Helpers for the recording window: collapsing and resetting UI elements, handing the shared audio
 * and MP3 paths to PreparedAudioFile, stopping and zeroing the stopwatch-driven timer label,
 * starting it after an optional start sound, reading JSON values with fallback markers, and
 * matching pressed keys against registered hotkeys. The static fields hold the temp folder, audio
 * paths, hook handle and keyboard delegate for every instance of the window. Hotkey matching only
 * finds what RegisterHotKey has added to RegisteredHotkeys, and after ClearHotKeys every match
 * returns null until keys are registered again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using FendaNo.Helper;
using FendaNo.Model;

namespace FendaNo
{
    public partial class frmRecord : Window
    {
        #region DECLARE VARIABLES / API
        /// <summary>
        /// Win32 SetWindowPos insert-after handles: -1 puts the window above all non-topmost
        /// windows and keeps it there, while -2 takes it out of the topmost band.
        /// </summary>
        private static readonly nint HWND_TOPMOST = new IntPtr(-1);
        private static readonly nint HWND_NOTOPMOST = new IntPtr(-2);
        /// <summary>
        /// Built once per process as a "FendaNo" subfolder of the user's temp path.
        /// </summary>
        private static readonly string _strTempFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FendaNo");
        private static string _audioFilePath = string.Empty;
        private static string _mp3FilePath = string.Empty;
        private static nint _hookID = IntPtr.Zero;
        /// <summary>
        /// A static field keeps the delegate reachable for as long as the class is loaded, so the
        /// delegate object stays alive while it is stored here.
        /// </summary>
        private static LowLevelKeyboardProc _proc = null;
        #endregion

        private void KeepWindowOnScreen()
        {
            EnsureWindowWithinScreen();
        }

        #region VISIBILITY LOGIC - MULTIPLE PLACES
        /// <summary>
        /// Collapses an element, enables it and clears any running opacity animation.
        /// </summary>
        internal static void CollapseAndResetElement(UIElement element)
        {
            element.Visibility = System.Windows.Visibility.Collapsed;
            // The pattern check means a UIElement that is not a FrameworkElement keeps its current
            // IsEnabled value.
            if (element is FrameworkElement fe) fe.IsEnabled = true;
            // Passing null removes any running opacity animation, so the property goes back to its
            // base value.
            element.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
        }

        /// <summary>
        /// Collapses an element, enables it, clears any running opacity animation and restores full opacity.
        /// </summary>
        internal static void CollapseAndResetElementOpacity(UIElement el)
        {
            el.Visibility = System.Windows.Visibility.Collapsed;
            el.IsEnabled = true;
            el.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
            // Once the animation is cleared, the base value is set to 1.0, so an element faded out
            // earlier is fully opaque the next time it is shown.
            el.Opacity = 1.0;
        }
        #endregion

        #region AUDIO FILE
        private string PrepareAudioFileForNormalRec()
        {
            // The normal, quick and upload variants all pass the same static paths, so they return
            // the same result for the same state.
            return PreparedAudioFile(_audioFilePath, _mp3FilePath);
        }

        private string PrepareAudioFileForQuickRec()
        {
            return PreparedAudioFile(_audioFilePath, _mp3FilePath);
        }

        private async Task ShowProcessingTooltipAfterRenderAsync()
        {
            // Yielding first at Loaded and then at Render priority lets queued layout and
            // rendering run, and the short delay follows, so the tooltip appears over a drawn
            // container.
            await Dispatcher.Yield(DispatcherPriority.Loaded);
            await Dispatcher.Yield(DispatcherPriority.Render);
            await Task.Delay(50);
            ShowTooltip("Processing audio", MicIconLoaderAnimContainer, 3, false);
        }

        private string PrepareAudioFileForUpload()
        {
            return PreparedAudioFile(_audioFilePath, _mp3FilePath);
        }

        private void ShowProcessingTooltip()
        {
            ShowTooltip("Processing audio", MicIconLoaderAnimContainer, 3, false);
        }
        #endregion

        #region TIMER
        private void ResetRecordingTimer()
        {
            try
            {
                // Any exception is swallowed, and steps after the throwing one are skipped; if
                // timer.Stop throws, the label keeps its last text.
                stopwatch.Stop();
                stopwatch.Reset();
                timer.Stop();
                lblTimer.Text = "00:00";
            }
            catch { }
        }

        private void ResetRecordingTimerOnStop()
        {
            try
            {
                stopwatch.Stop();
                stopwatch.Reset();
                timer.Stop();
                lblTimer.Text = "00:00";
            }
            catch { }
        }

        private void ResetRecordingTimerOnCancel()
        {
            try
            {
                stopwatch.Stop();
                stopwatch.Reset();
                timer.Stop();
                lblTimer.Text = "00:00";
            }
            catch { }
        }

        private void ResetRecordingTimerOnRestart()
        {
            try
            {
                stopwatch.Stop();
                stopwatch.Reset();
                timer.Stop();
                lblTimer.Text = "00:00";
            }
            catch { }
        }

        private void PlayStartSoundAndStartTimer()
        {
            // Any failure from playback is swallowed, so a missing or broken sound never stops the
            // timer from starting.
            if (clsHelper.defaultRecordStartSound)
            {
                try
                {
                    AudioManager.Play("start");
                }
                catch { }
            }

            // The timer starts only when the session is neither cancelled nor stopping. Reset
            // before Start makes elapsed time count from zero rather than resuming.
            if (!_sessionCancelled && !_isStopping)
            {
                stopwatch.Reset();
                stopwatch.Start();
                timer.Start();
            }
        }
        #endregion

        #region RECORD
        private void CancelQuickRecordingOnMicrophoneStatus()
        {
            if (CheckMicrophoneStatus())
            {
                // Invoke runs the block on the UI thread and blocks the caller until it finishes.
                // The UI update and the stop each have their own try, so a failure in one does not
                // skip the next, while exceptions from CancelAction reach the caller through
                // Invoke.
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        UpdateQuickRecordingUI(clsHelper.QuickRecordingState.Idle);
                    }
                    catch { }
                    try
                    {
                        QuickRecordingStop();
                    }
                    catch { }
                    CancelAction();
                });
            }
        }

        private bool IsSelectedPrompt(UserPromptViewModel x)
        {
            return x.Id == _selectedPromptId;
        }

        private bool IsSelectedPromptItem(UserPromptViewModel x)
        {
            return x.Id == _selectedPromptId;
        }

        // The prompt card chosen on the overlay, or null when none is chosen or the list is not loaded.
        private UserPromptViewModel userPromptViewModel => clsHelper.objUserPromptList?.FirstOrDefault(IsSelectedPrompt);

        private async Task DisposeLiveConnectionsInBackgroundAsync()
        {
            try
            {
                // Failures are logged as warnings instead of thrown, so a caller that does not
                // await this task sees no exception.
                await DisposeAll(false);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[WS-DISPOSE-BG] failed", ex, clsHelper.MessageDisplayLevel.Warning);
            }
        }

        private void ResetAfterTranscription()
        {
            // UI is reset before the quick-recording state.
            ResetUIAfterTranscription();
            ResetQuickRecordingState();
        }

        private void PersistApiLogs()
        {
            SaveApiLogs();
        }

        /// <summary>
        /// Returns "?" when the key is missing or null, raw JSON for non-strings and the unescaped
        /// text for strings: {"n":5} gives 5, {"s":"a\"b"} gives a"b.
        /// </summary>
        private static string ReadUpRootValue(string key, JsonElement upRoot)
        {
            if (!upRoot.TryGetProperty(key, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
                return "?";
            if (value.ValueKind != JsonValueKind.String)
                return value.GetRawText();
            return value.GetString();
        }

        private static string ReadRtRootValue(string key, JsonElement rtRoot)
        {
            if (!rtRoot.TryGetProperty(key, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
                return "?";
            // Takes the raw JSON and trims every leading and trailing quote character, so escapes
            // stay as written: "a\nb" gives a\nb, and "ab\"" gives ab\ because the escaped final
            // quote is trimmed as well.
            return value.GetRawText().Trim('"');
        }

        private static string ReadRdRootValue(string key, JsonElement rdRoot)
        {
            // Only a missing key gives "-". A JSON null yields the text null, and a string keeps
            // its quotes.
            if (!rdRoot.TryGetProperty(key, out JsonElement value))
                return "-";
            return value.GetRawText();
        }

        private void ShowRecordingMovedTooltip()
        {
            try
            {
                // Any failure to show the tooltip is swallowed.
                ShowTooltip("Recording moved to another device", GridQuickMicAnimation, 2, false);
            }
            catch { }
        }
        #endregion RECORD

        /// <summary>
        /// Plain data holder pairing a sent and an alternative audio path with their labels, a
        /// chunk length in milliseconds and a start time.
        /// </summary>
        private sealed class AudioCompareSession
        {
            public string SentLabel;
            public string AltLabel;
            public string SentPath;
            public string AltPath;
            public int ChunkMs;
            public DateTime StartedAt;
        }

        private sealed class RelayConnTrack
        {
            public string Number;
            public string Mode;
            public string LastStage;
            public string Transcript;
            public string RawCompleted;
            public bool Winner;
            public bool LoggingOnly;
            /// <summary>
            /// Initialized at construction and readonly, so Timeline is never null, though its
            /// contents can change.
            /// </summary>
            public readonly List<string> Timeline = new List<string>();
        }

        public static partial class HotKeyManager
        {
            public static void RegisterHotKey(string name, ModifierKeys mods, params Key[] keys)
            {
                // Uses the stored modifier side for this name, or the default ModSide when none is
                // stored.
                clsHelper.ModSide side = clsHelper.GlobalHotkeySides.TryGetValue(name, out clsHelper.ModSide storedSide)
                    ? storedSide
                    : default;
                // Assigning through the indexer replaces an earlier registration with the same
                // name. Keys are normalized here so they compare the same way as pressed keys.
                RegisteredHotkeys[name] = (mods, keys.Select(NormalizeKey).ToList(), side);
                ExceptionLogger.Log(
                    $"[HOTKEY-FLOW] Registered '{name}' → Mods={mods}, Side={side}, Keys={string.Join(",", keys.Select(k => k.ToString()))}",
                    null, clsHelper.MessageDisplayLevel.Info);
            }

            public static void ClearHotKeys()
            {
                RegisteredHotkeys.Clear();
                ExceptionLogger.Log("[HOTKEY-FLOW] Cleared all registered hotkeys", null, clsHelper.MessageDisplayLevel.Info);
            }

            public static string MatchRegisteredHotKey(HashSet<Key> pressedKeys)
            {
                // Each registration can expand into several expected sets. The first exact set
                // match, in the dictionary's enumeration order, decides which name is returned.
                HashSet<Key> normalized = NormalizeForMatch(pressedKeys);
                foreach (var entry in RegisteredHotkeys)
                {
                    var (mods, keys, side) = entry.Value;
                    foreach (HashSet<Key> combo in BuildExpectedCombos(mods, keys, side))
                    {
                        if (normalized.SetEquals(combo))
                            return entry.Key;
                    }
                }
                return null;
            }

            public static bool IsComboSubsetOfAnotherRegisteredHotkey(HashSet<Key> combo)
            {
                HashSet<Key> normalized = NormalizeForMatch(combo);
                // An empty set is never treated as a prefix of another hotkey.
                if (normalized.Count == 0)
                    return false;

                foreach (var entry in RegisteredHotkeys)
                {
                    var (mods, keys, side) = entry.Value;
                    foreach (HashSet<Key> expected in BuildExpectedCombos(mods, keys, side))
                    {
                        // Only a strict subset counts: a normalized {A,B} against an expected
                        // {A,B,C} returns true, but an equal set does not.
                        if (expected.Count > normalized.Count && normalized.IsSubsetOf(expected))
                            return true;
                    }
                }
                return false;
            }
        }
    }
}
