/*
 * Holds the overlay window's lifecycle plumbing. Per-user analytics flags and counters are kept in
 * an INI file, and the window is kept topmost and restored rather than minimized. Temp audio and
 * update checks run on repeating timers. The window and keyboard hook are rebuilt after unlock or
 * resume, and drags of the overlay end in edge or bottom-centre snapping. Analytics helpers all go
 * through GetAnalyticsIniPath and INIFile: readers return a default when the file is absent, and
 * writers create clsHelper.AppFolderPath before writing and call Flush. Each drag is a three-step
 * handshake across the preview mouse handlers, sharing _isDragging, _mouseDownPosition and
 * lastWindowPosition.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using FendaNo.Helper;
using Menu = System.Windows.Controls.Menu;
using MenuItem = System.Windows.Controls.MenuItem;
using Rectangle = System.Drawing.Rectangle;

namespace FendaNo
{
    public partial class frmRecord : Window
    {
        private static string GetOrCreateUserId()
        {
            // Returns the stored per-user id, or generates and persists one on the first call so
            // later calls and restarts read back the same value.
            string path = GetAnalyticsIniPath();
            // Makes sure the app folder exists before the INI may be written below.
            if (!Directory.Exists(clsHelper.AppFolderPath))
                Directory.CreateDirectory(clsHelper.AppFolderPath);

            INIFile ini = new INIFile(path);
            // A missing key, a null result and a whitespace-only value all collapse to an empty
            // string, which triggers generation.
            string userId = ini.GetValue("Analytics", "UserId", "")?.Trim() ?? "";

            if (string.IsNullOrEmpty(userId))
            {
                // The "N" format gives 32 hex digits with no hyphens or braces.
                userId = Guid.NewGuid().ToString("N");
                ini.SetValue("Analytics", "UserId", userId);
                ini.Flush();
            }

            return userId;
        }

        private bool IsFirstRun()
        {
            // Reports first run until SaveFirstRunFlag writes "false"; a missing INI file counts
            // as a first run without touching the disk.
            string path = GetAnalyticsIniPath();

            if (!File.Exists(path))
                return true;

            INIFile ini = new INIFile(path);
            // An absent key defaults to "true", so only an explicit non-"true" value (any casing
            // of "true" still matches) ends first-run status.
            return string.Equals(
                ini.GetValue("Analytics", "IsFirstRun", "true")?.Trim() ?? "true",
                "true",
                StringComparison.OrdinalIgnoreCase);
        }

        private void SaveFirstRunFlag()
        {
            // Writes the flag that makes IsFirstRun return false from then on.
            string path = GetAnalyticsIniPath();

            if (!Directory.Exists(clsHelper.AppFolderPath))
                Directory.CreateDirectory(clsHelper.AppFolderPath);

            INIFile ini = new INIFile(path);
            ini.SetValue("Analytics", "IsFirstRun", "false");
            ini.Flush();
        }

        // Milestone flags — persisted after the milestone event fires so it is never
        // sent twice, even across app restarts.
        private bool HasCompletedFirstDictation()
        {
            // The reader never creates the file or folder; with no INI file the milestone simply
            // counts as not reached.
            string path = GetAnalyticsIniPath();
            if (!File.Exists(path)) return false;
            INIFile ini = new INIFile(path);
            // Only a value equal to "true" ignoring case counts; an empty or garbled value reads
            // as not completed.
            return string.Equals(ini.GetValue("Analytics", "FirstDictationCompleted", "false")?.Trim() ?? "false",
                                 "true", StringComparison.OrdinalIgnoreCase);
        }

        private void SaveFirstDictationCompleted()
        {
            // Persisted right after the matching track call so the milestone event is issued once
            // per user.
            string path = GetAnalyticsIniPath();
            if (!Directory.Exists(clsHelper.AppFolderPath)) Directory.CreateDirectory(clsHelper.AppFolderPath);
            INIFile ini = new INIFile(path);
            ini.SetValue("Analytics", "FirstDictationCompleted", "true");
            ini.Flush();
        }

        private bool HasCompletedSecondDictation()
        {
            // Same read pattern as the first-dictation flag; TrackDictationSuccessMetrics checks
            // it only after the first flag is set.
            string path = GetAnalyticsIniPath();
            if (!File.Exists(path)) return false;
            INIFile ini = new INIFile(path);
            return string.Equals(ini.GetValue("Analytics", "SecondDictationCompleted", "false")?.Trim() ?? "false",
                                 "true", StringComparison.OrdinalIgnoreCase);
        }

        private void SaveSecondDictationCompleted()
        {
            // Set after the second completion event is issued; afterwards successes are tracked
            // only with the generic completed event.
            string path = GetAnalyticsIniPath();
            if (!Directory.Exists(clsHelper.AppFolderPath)) Directory.CreateDirectory(clsHelper.AppFolderPath);
            INIFile ini = new INIFile(path);
            ini.SetValue("Analytics", "SecondDictationCompleted", "true");
            ini.Flush();
        }

        private bool HasStartedSecondDictation()
        {
            // Consulted by TrackDictationStartMetrics to issue the second-start event only once.
            string path = GetAnalyticsIniPath();
            if (!File.Exists(path)) return false;
            INIFile ini = new INIFile(path);
            return string.Equals(ini.GetValue("Analytics", "SecondDictationStarted", "false")?.Trim() ?? "false",
                                 "true", StringComparison.OrdinalIgnoreCase);
        }

        private void SaveSecondDictationStarted()
        {
            // Written once, the first time a dictation starts after the first completed one.
            string path = GetAnalyticsIniPath();
            if (!Directory.Exists(clsHelper.AppFolderPath)) Directory.CreateDirectory(clsHelper.AppFolderPath);
            INIFile ini = new INIFile(path);
            ini.SetValue("Analytics", "SecondDictationStarted", "true");
            ini.Flush();
        }

        private bool ShouldShowQuickRecStartToast()
        {
            // Acts as a counter: returns true and increments for the first five calls, then false
            // forever. Example: stored 4 → returns true and stores 5; next call reads 5 → returns
            // false and writes nothing.
            string path = GetAnalyticsIniPath();
            if (!Directory.Exists(clsHelper.AppFolderPath))
                Directory.CreateDirectory(clsHelper.AppFolderPath);

            INIFile ini = new INIFile(path);
            // A missing or non-numeric value parses as 0, so a corrupted counter restarts at the
            // first showing.
            int count = int.TryParse(ini.GetValue("Analytics", "QuickRecStartToastShown", "0")?.Trim(), out var n) ? n : 0;
            if (count >= 5) return false;
            ini.SetValue("Analytics", "QuickRecStartToastShown", (count + 1).ToString());
            ini.Flush();
            return true;
        }

        // Per-user, persisted flags so the first/second text insertion is only
        // reported once per user.
        private bool HasInsertedFirstText()
        {
            // Same read pattern as the dictation milestones, keyed on FirstTextInserted.
            string path = GetAnalyticsIniPath();
            if (!File.Exists(path)) return false;
            INIFile ini = new INIFile(path);
            return string.Equals(ini.GetValue("Analytics", "FirstTextInserted", "false")?.Trim() ?? "false",
                                 "true", StringComparison.OrdinalIgnoreCase);
        }

        private void SaveFirstTextInserted()
        {
            // Persists the first-insertion milestone so it is reported once per user.
            string path = GetAnalyticsIniPath();
            if (!Directory.Exists(clsHelper.AppFolderPath)) Directory.CreateDirectory(clsHelper.AppFolderPath);
            INIFile ini = new INIFile(path);
            ini.SetValue("Analytics", "FirstTextInserted", "true");
            ini.Flush();
        }

        private bool HasInsertedSecondText()
        {
            // Read with the same rules: no file, no key or any value other than "true" means not
            // yet inserted.
            string path = GetAnalyticsIniPath();
            if (!File.Exists(path)) return false;
            INIFile ini = new INIFile(path);
            return string.Equals(ini.GetValue("Analytics", "SecondTextInserted", "false")?.Trim() ?? "false",
                                 "true", StringComparison.OrdinalIgnoreCase);
        }

        private void SaveSecondTextInserted()
        {
            // Persists the second-insertion milestone.
            string path = GetAnalyticsIniPath();
            if (!Directory.Exists(clsHelper.AppFolderPath)) Directory.CreateDirectory(clsHelper.AppFolderPath);
            INIFile ini = new INIFile(path);
            ini.SetValue("Analytics", "SecondTextInserted", "true");
            ini.Flush();
        }

        // Name of the process owning the foreground window.
        private static string GetForegroundAppName()
        {
            // Any failure along the chain, such as a process that exits between the window lookup
            // and GetProcessById, yields "unknown" instead of throwing.
            try
            {
                IntPtr hwnd = GetForegroundWindow();
                // The window handle is mapped to its owning process id, then to the process name
                // (without the ".exe" suffix).
                GetWindowThreadProcessId(hwnd, out uint pid);
                return Process.GetProcessById((int)pid).ProcessName;
            }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Every start is tracked; the extra second-start event is only considered once the first
        /// dictation has completed.
        /// </summary>
        private void TrackDictationStartMetrics(string source)
        {
            // Analytics failures are logged as warnings and never stop the dictation flow.
            try
            {
                Mixpanel?.TrackDictationStartedAsync(source);

                // Mark once when a second dictation begins after the first one completed.
                if (HasCompletedFirstDictation() && !HasStartedSecondDictation())
                {
                    Mixpanel?.TrackSecondDictationStartedAsync(source);
                    SaveSecondDictationStarted();
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[Mixpanel] TrackDictationStartMetrics: " + ex.Message, null, clsHelper.MessageDisplayLevel.Warning);
            }
        }

        /// <summary>
        /// Reports every completed dictation, plus exactly one of the two milestone events while
        /// those are pending. Trace: first success → first event and flag; second success → second
        /// event and flag; third and later → only the generic event.
        /// </summary>
        private void TrackDictationSuccessMetrics(int durationSeconds, int wordCount)
        {
            try
            {
                Mixpanel?.TrackDictationCompletedAsync(durationSeconds, wordCount);

                // The else-if means the first and second milestones cannot both fire on the same
                // success.
                if (!HasCompletedFirstDictation())
                {
                    Mixpanel?.TrackFirstDictationCompletedAsync(durationSeconds);
                    SaveFirstDictationCompleted();
                }
                else if (!HasCompletedSecondDictation())
                {
                    Mixpanel?.TrackSecondDictationCompletedAsync(durationSeconds);
                    SaveSecondDictationCompleted();
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[Mixpanel] TrackDictationSuccessMetrics: " + ex.Message, null, clsHelper.MessageDisplayLevel.Warning);
            }
        }
        /// <summary>
        /// Minimizing is undone at once; the window is put back to Normal and made topmost.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Any state other than Minimized clears the taskbar-click flag that MinimizeTimer_Tick
            // reads.
            if (WindowState != WindowState.Minimized)
            {
                isClickFromTaskbar = false;
                return;
            }

            // Mark as taskbar click — suppress bubble from reappearing
            isClickFromTaskbar = true;

            // The flag is set before the window is restored, so it is in place when the restore
            // takes effect.
            WindowState = WindowState.Normal;
            Topmost = true;
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // Both activation and deactivation reassert topmost, so the overlay stays above other
            // windows whichever way focus moves.
            EnsureAlwaysOnTop();
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Focus loss cancels any pending long press and hotkey tracking and closes the mic
            // icon popup, then topmost is reasserted.
            CancelLongPressTimer();
            ResetHotkeyState();
            if (MicIconPopup != null && MicIconPopup.IsOpen) { MicIconPopup.IsOpen = false; }
            EnsureAlwaysOnTop();
        }

        /// <summary>
        /// Starts a repeating three-hour cleanup (10,800,000 ms) and also runs one pass immediately
        /// on the calling thread.
        /// </summary>
        private void InitializeAudioFileCleanupTimer()
        {
            ExceptionLogger.Log("CleanupOldAudioFiles triggered", null, clsHelper.MessageDisplayLevel.Debug);
            // A System.Timers.Timer raises Elapsed on a thread-pool thread, so timed passes run
            // off the UI thread, unlike the first call below.
            _cleanupTimer = new System.Timers.Timer
            {
                Interval = TimeSpan.FromHours(3).TotalMilliseconds,
                AutoReset = true
            };
            _cleanupTimer.Elapsed += CleanupOldAudioFiles;
            _cleanupTimer.Start();

            // Null sender and args are fine because CleanupOldAudioFiles uses neither.
            CleanupOldAudioFiles(null, null);
        }

        /// <summary>
        /// Deletes .wav and .mp3 files in the temp folder created more than 24 hours ago (local
        /// time), skipping the current recording's file.
        /// </summary>
        private void CleanupOldAudioFiles(object sender, System.Timers.ElapsedEventArgs e)
        {
            // A missing temp folder means nothing to clean, so the pass returns quietly.
            if (!System.IO.Directory.Exists(_strTempFolder)) return;

            // Example: a pass at 15:00 deletes files created before 15:00 the previous day.
            DateTime cutoffTime = DateTime.Now.AddHours(-24);

            try
            {
                // Both listings are taken before the loop, so files created during the pass are
                // not seen.
                var files = System.IO.Directory.GetFiles(_strTempFolder, "*.wav")
                            .Concat(System.IO.Directory.GetFiles(_strTempFolder, "*.mp3"));

                // Never delete the file of the current recording (by name, any extension).
                string protectedFile = string.IsNullOrEmpty(_audioFilePath)
                    ? ""
                    : System.IO.Path.GetFileNameWithoutExtension(_audioFilePath);
                // The comparison ignores extension, so rec.wav and rec.mp3 are both kept while
                // _audioFilePath names either one.
                int deletedCount = 0;
                foreach (var file in files)
                {
                    try
                    {
                        // Files are handled one at a time so one locked file is logged and skipped
                        // without stopping the rest.
                        var fileInfo = new System.IO.FileInfo(file);

                        if (protectedFile.Length > 0 &&
                            System.IO.Path.GetFileNameWithoutExtension(file) == protectedFile)
                            continue;

                        // CreationTime rather than last-write time decides age.
                        if (fileInfo.CreationTime < cutoffTime)
                        {
                            fileInfo.Delete();
                            deletedCount++;
                        }
                    }
                    catch (IOException)
                    {
                        // Only IOException is absorbed per file; other exceptions leave the loop
                        // and reach the outer handler, ending the pass.
                        ExceptionLogger.Log("[AutoCleanup] Skipped locked file: " + file, null, clsHelper.MessageDisplayLevel.Info);
                    }
                }
                ExceptionLogger.Log($"AutoCleanup completed — {deletedCount} file(s) deleted", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                // The outer handler reports to the user, the local log and the remote error log.
                clsHelper.ShowMessage(ex.InnerException?.ToString() + "Error cleaning temp files. ", clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("[AutoCleanup] Error cleaning temp files", null, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "CleanupOldAudioFiles",
                    (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "[AutoCleanup] Error cleaning temp files");
            }
        }

        /// <summary>
        /// Runs a silent update check now and every 15 minutes after, on the UI dispatcher.
        /// </summary>
        private void StartAutoUpdateTimer()
        {
            ExceptionLogger.Log("Starting auto-update timer (15 min interval)", null, clsHelper.MessageDisplayLevel.Info);
            updateTimer = new DispatcherTimer {
                Interval = TimeSpan.FromMinutes(15)
            };
            // On each tick the sign-in token is refreshed and awaited before the update check.
            updateTimer.Tick += async (_, _) => {
                // Refresh the sign-in token before each update check.
                await clsHelper.EnsureFreshTokenAsync("timer-15min");
                await CheckForUpdatesSilently();
            };
            updateTimer.Start();
            // The first check is started without awaiting and without a token refresh; this method
            // returns once that check reaches its first await.
            CheckForUpdatesSilently();
        }

        /// <summary>
        /// Asks UpdateChecker whether an update exists. If so, it flags clsHelper.IsUpdateAvailable
        /// and launches the updater, at most once per six hours in this process.
        /// </summary>
        private async System.Threading.Tasks.Task CheckForUpdatesSilently()
        {
            try
            {
                ExceptionLogger.Log("Update check started...", null, clsHelper.MessageDisplayLevel.Info);
                // No update means a quiet return with no UI.
                if (!await UpdateChecker.IsUpdateAvailableAsync())
                    return;

                ExceptionLogger.Log("Update check result: UPDATE AVAILABLE.", null, clsHelper.MessageDisplayLevel.Info);
                clsHelper.IsUpdateAvailable = true;

                // Launch the updater at most once per ~6 hours.
                if (DateTime.UtcNow - _lastUpdaterLaunchUtc < TimeSpan.FromHours(6))
                {
                    ExceptionLogger.Log("Updater already launched recently — skipping relaunch.", null, clsHelper.MessageDisplayLevel.Info);
                    return;
                }
                // The timestamp is stamped before the updater file is checked, so a missing
                // updater also suppresses retries for six hours.
                _lastUpdaterLaunchUtc = DateTime.UtcNow;

                // Find updater in current directory
                var updaterPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater.exe");
                // The updater is expected next to the application binaries in the AppDomain base
                // directory.
                if (!System.IO.File.Exists(updaterPath))
                {
                    ExceptionLogger.Log("Updater.exe missing!", null, clsHelper.MessageDisplayLevel.Error);
                    clsHelper.ShowMessage("Updater.exe missing!", clsHelper.MessageDisplayLevel.Error, 5);
                    return;
                }

                // A false result means the launch call did not start the updater; it is reported,
                // then the outcome is logged either way.
                bool started = UpdateChecker.RunAdvancedInstallerUpdater(updaterPath);
                if (!started)
                {
                    clsHelper.ShowMessage("Updater.exe not found!", clsHelper.MessageDisplayLevel.Error, 5);
                    ExceptionLogger.Log("Updater.exe not found!", null, clsHelper.MessageDisplayLevel.Error);
                }

                ExceptionLogger.Log($"Updater launched: {started}", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                // Any exception in the check or launch is shown to the user and sent to both logs.
                clsHelper.ShowMessage(ex.InnerException?.ToString() + "Updater launched error. ", clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Updater launched error.", null, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "CheckForUpdatesSilently",
                    (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "Updater launched error.");
            }
        }


        // Unlock Event Handler (for Windows + L handling)
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Every switch reason is logged, but only SessionUnlock leads to any restore work.
            ExceptionLogger.Log($"SystemEvents_SessionSwitch → {e.Reason}", null, clsHelper.MessageDisplayLevel.Info);

            if (e.Reason != SessionSwitchReason.SessionUnlock) return;

            try
            {
                // Reinstalls the keyboard hook and reloads hotkeys from the INI, then shows the
                // window and makes it topmost.
                HookGlobalHotkey();                    // re-hook after unlock
                clsHelper.LoadHotkeysFromIni();
                ShowMainWindow(false);
                SetWindowAlwaysOnTop();
                // Token may have gone stale while locked — refresh it.
                clsHelper.EnsureFreshTokenAsync("unlock");

                ExceptionLogger.Log("Main window restored successfully after unlock", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                // Restore failures are shown and logged; the app keeps running with whatever state
                // was restored.
                clsHelper.ShowMessage("Error restoring app after unlock." + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Error restoring app state", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "SystemEvents_SessionSwitch",
                    ex.InnerException?.ToString() ?? ex.ToString(), "Error restoring app after unlock");
            }
        }

        // Resume Event Handler (for sleep/wake handling)
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            ExceptionLogger.Log($"PowerModeChanged → {e.Mode}", null, clsHelper.MessageDisplayLevel.Info);

            // Only Resume is acted on; suspend and status-change modes are just logged.
            if (e.Mode != PowerModes.Resume) return;

            // The UI reset runs synchronously on the dispatcher and finishes before the hook and
            // window steps below.
            Dispatcher.Invoke(RestoreUIStateAfterResume);

            try
            {
                // Same re-hook, reload and show sequence as after a session unlock.
                HookGlobalHotkey();                    // re-hook after resume
                clsHelper.LoadHotkeysFromIni();
                ShowMainWindow(false);
                SetWindowAlwaysOnTop();
                // Token may have gone stale during sleep — refresh it.
                clsHelper.EnsureFreshTokenAsync("resume");

                ExceptionLogger.Log("UI restored after resume", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Error restoring UI after resume." + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Resume restore failed", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "SystemEvents_PowerModeChanged",
                    ex.InnerException?.ToString() ?? ex.ToString(), "Resume restore failed");
            }
        }

        // Check if mouse is hovering over overlay — restart the minimize timer if so
        private void MinimizeTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // isClickFromTaskbar is set in Window_StateChanged; here it stops the timer
                // instead of re-evaluating the pointer.
                if (isClickFromTaskbar)
                {
                    // User just double-clicked form from taskbar — stop and let them interact
                    minimizeTimer?.Stop();
                    return;
                }

                // WinForms reports the cursor in raw screen pixels, and PointToScreen also returns
                // device pixels, so both sides of the test share one space.
                var mousePos = System.Windows.Forms.Control.MousePosition;

                var mouseWPF = new Point(mousePos.X, mousePos.Y);

                // Convert the window's top-left and bottom-right corners to screen coordinates
                Point topLeft = PointToScreen(new Point(0, 0));
                Point bottomRight = PointToScreen(new Point(ActualWidth, ActualHeight));

                // While the pointer is inside the window bounds the timer is started again;
                // outside, this tick leaves the timer as it is.
                if (new Rect(topLeft, bottomRight).Contains(mouseWPF))
                {
                    minimizeTimer?.Start();
                }
                return;
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Error while deciding to hide recording window." + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "MinimizeTimer_Tick",
                    ex.InnerException?.ToString() ?? ex.ToString(), "MinimizeTimer failure");
            }
            finally
            {
                // The finally runs after every tick, including the early returns and errors, so
                // the buttons are always re-enabled.
                RefreshMinimizeTimer();
            }
        }
        private void RefreshMinimizeTimer()
        {
                 // Re-enables the cancel, options and prompt buttons in one chained assignment.
                 btnCancel.IsEnabled = btnOptions.IsEnabled = btnPrompt.IsEnabled = true;
        }

        // UI Restore inside gui thread
        private void RestoreUIStateAfterResume()
        {
            // Forces the overlay back to Idle after a resume: the elapsed-time timer is stopped
            // and zeroed and the panels and both recording UIs are reset.
            try
            {
                timer?.Stop();
                stopwatch?.Reset();
                // Keeps the timer label consistent with the stopwatch that was just reset.
                lblTimer.Text = "00:00";
                btnCancel.Opacity = btnOptions.Opacity = btnPrompt.Opacity = 1;
                BottomPanelOptions.Visibility = Visibility.Collapsed;
                // The panel tracker is cleared to None together with hiding the bottom panel so
                // the two stay in step.
                currentPanel = clsHelper.PanelType.None;
                UpdateOverlayUI(clsHelper.RecordingState.Idle);
                UpdateQuickRecordingUI(clsHelper.QuickRecordingState.Idle);
                ExceptionLogger.Log("UI reset to Idle state after resume", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Failed to restore UI after resume." + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("UI restore failed", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "RestoreUIStateAfterResume",
                    ex.InnerException?.ToString() ?? ex.ToString(), "UI restore failed");
            }
        }

        // Global Hotkey Windows Low Level Keyboard Listener (for detecting new Hotkey, even if app is not in focus)
        private void HookGlobalHotkey()
        {
            // Always replaces the hook instead of keeping an existing one, which is what lets the
            // unlock and resume handlers re-hook repeatedly.
            try
            {
                // Remove any existing hook first, then install a fresh one. No early return:
                // a non-zero _hookID can be a stale handle that would otherwise make this a no-op.
                if (_hookID != IntPtr.Zero)
                {
                    UnhookWindowsHookEx(_hookID);
                    _hookID = IntPtr.Zero;
                }

                // The delegate is kept in a field and reused; a hook callback must stay reachable
                // while native code holds it, or the garbage collector could collect it.
                _proc ??= HookCallback;
                _hookID = SetHook(_proc);

                // One retry if the hook could not be installed.
                if (_hookID == IntPtr.Zero)
                {
                    // Logs the last Win32 error with the first failure, then tries exactly once
                    // more.
                    ExceptionLogger.Log($"[HOTKEY-FLOW] ⚠ SetWindowsHookEx returned 0 (err={Marshal.GetLastWin32Error()}) — retrying once",
                        null, clsHelper.MessageDisplayLevel.Warning);
                    _hookID = SetHook(_proc);
                }

                // If the second attempt also fails, nothing further is attempted here; the next
                // unlock or resume calls this method again.
                if (_hookID == IntPtr.Zero)
                    ExceptionLogger.Log("[HOTKEY-FLOW] ❌ Hotkey hook NOT installed — hotkeys are dead until the next resume/restart", null, clsHelper.MessageDisplayLevel.Error);
                else
                    ExceptionLogger.Log("\n[HOTKEY-FLOW] ✅ Global hotkey hook installed (low-level keyboard listener active)", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                // Exceptions are logged locally and remotely but not shown, so a failed hook does
                // not interrupt startup.
                ExceptionLogger.Log("[HOTKEY-FLOW] ❌ Failed to install hotkey hook", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "HookGlobalHotkey",
                    ex.InnerException?.ToString() ?? ex.ToString(), "Failed to install hotkey hook");
            }
        }

        private void EnsureRecordingTimersInitialized()
        {
            // Creates the 100 ms recording tick timer, disabled, and wires Timer_Tick only on
            // first creation, so repeated calls never add a second handler.
            if (timer == null)
            {
                timer = new DispatcherTimer {
                    Interval = TimeSpan.FromMilliseconds(100),
                    IsEnabled = false
                };
                timer.Tick += Timer_Tick;
            }

            // The stopwatch is likewise created once and reused.
            stopwatch ??= new Stopwatch();
        }

        public void EnsureHotkeyHookInstalled()
        {
            // Timers first, then the hook; it can be called repeatedly because the timers are
            // created once and the hook is replaced each time.
            EnsureRecordingTimersInitialized();
            HookGlobalHotkey();
        }

        /// <summary>
        /// A constructed (but never shown) frmRecord with its hotkey hook already installed.
        /// </summary>
        internal static frmRecord PrewarmedInstance { get; private set; }

        public static frmRecord Prewarm()
        {
            // Lazily builds a single instance with the hook installed; later calls return the same
            // instance without re-hooking.
            if (PrewarmedInstance == null)
            {
                PrewarmedInstance = new frmRecord();
                PrewarmedInstance.EnsureHotkeyHookInstalled();
            }
            return PrewarmedInstance;
        }

        // Drag and snap handling for overlay
        private void RegisterMouseEvents(DependencyObject parent)
        {
            // Subscribes every UIElement in the logical subtree to the three preview handlers;
            // calling it twice on the same tree would subscribe them twice.
            foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<UIElement>())
            {
                child.PreviewMouseLeftButtonDown += OnMouseLeftButtonDown;
                child.PreviewMouseMove += OnMouseMove;
                child.PreviewMouseLeftButtonUp += OnMouseLeftButtonUp;

                // Non-UIElement logical children, such as plain content strings, are neither wired
                // nor descended into.
                if (child is DependencyObject d)
                    RegisterMouseEvents(d);
            }
        }

        /// <summary>
        /// Arms a possible drag by recording where the press happened, relative to the window.
        /// </summary>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Never start a drag from a control marked "NoDrag" or a press-and-hold control.
            if (IsNoDragTarget(e.OriginalSource))
            {
                // Clearing the flag matters because OnMouseMove only checks _isDragging, and a
                // flag left from an earlier press could otherwise start a drag.
                _isDragging = false;   // keep the previous click's DragMove guard from leaking
                return;
            }

            _mouseDownPosition = e.GetPosition(this);
            _isDragging = true;
            // Reset per press; only a real drag in OnMouseMove sets it back to true.
            _micMoved = false;
        }

        private void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Nothing happens unless a press armed the drag and the left button is still down.
            if (!_isDragging || e.LeftButton != MouseButtonState.Pressed) return;

            // Never drag for NoDrag controls, even if a stale _isDragging flag survived.
            if (IsNoDragTarget(e.OriginalSource)) return;

            CloseTooltip(GridQuickRecMic);

            // The threshold compares the straight-line distance to both system minimums. Example:
            // with 4 px minimums, a press at (10,10) moved to (13,13) has length 4.24 and starts
            // the drag.
            var diff = e.GetPosition(this) - _mouseDownPosition;
            if (diff.Length > SystemParameters.MinimumHorizontalDragDistance ||
                diff.Length > SystemParameters.MinimumVerticalDragDistance)
            {
                // The drag is disarmed before DragMove so further move events during the drag
                // cannot start a second one.
                _isDragging = false;
                _micMoved = true;
                _userDraggedManually = true;
                ExceptionLogger.Log($"[CLICK-DIAG] DragMove started (click will be swallowed) | moved={diff.Length:F1}px " +
                    $"src={(e.OriginalSource as FrameworkElement)?.Name ?? e.OriginalSource?.GetType().Name} " +
                    $"quickState={quickRecordingState} recState={recordingState}", null, clsHelper.MessageDisplayLevel.Info);
                // Releases any element's mouse capture so DragMove can take the mouse.
                System.Windows.Input.Mouse.Capture(null);
                try
                {
                    DragMove();   // blocks until the user releases the button

                    // Always track the window's latest on-screen position.
                    lastWindowPosition = new Point(Left, Top);

                    // Edge snapping runs before the snap-zone check, which may then move the
                    // window again to bottom centre.
                    SnapWindowToEdges();
                    CheckAndHandleSnapZone();
                    // The quick-recording pill order is only reapplied while a quick recording is
                    // running.
                    if (quickRecordingState == clsHelper.QuickRecordingState.Recording) ApplyQuickPillEdgeOrder();

                    SaveFormPosition();

                    // Keep the whole overlay on-screen after the move.
                    Dispatcher.BeginInvoke(new Action(() => EnsureWindowWithinScreen()), DispatcherPriority.Background);

                    // Re-assert topmost after every drag.
                    SetWindowAlwaysOnTop();
                }
                catch
                {
                    // ignore drag cancel
                }
            }
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The drag flag is always cleared on release, but the position is saved only when
            // neither recording mode is active.
            _isDragging = false;
            if (recordingState != clsHelper.RecordingState.Idle ||
                quickRecordingState != clsHelper.QuickRecordingState.Idle)
                return;

            lastWindowPosition = new Point(Left, Top);
            SaveFormPosition();
        }

        /// <summary>
        /// True if a mouse-down on this control must NOT start the overlay drag — either it is
        /// (or is inside) a control tagged "NoDrag" or a standard press-and-hold control.
        /// </summary>
        private bool IsNoDragTarget(object source)
        {
            // Walks from the hit element up toward the root and stops at the first NoDrag tag or
            // press-and-hold control.
            DependencyObject d = source as DependencyObject;
            while (d != null)
            {
                // Tag is compared through ToString, so a string Tag of "NoDrag" in markup matches.
                if (d is FrameworkElement fe && fe.Tag?.ToString() == "NoDrag")
                    return true;
                if (d is System.Windows.Controls.Primitives.RepeatButton ||
                    d is System.Windows.Controls.Primitives.Thumb ||
                    d is System.Windows.Controls.Primitives.ScrollBar)
                    return true;
                // Tree walk: VisualTreeHelper for Visuals, LogicalTreeHelper for
                // FrameworkContentElements.
                d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        /// <summary>
        /// Snap to left/right screen edge if within 15% width after drop
        /// </summary>
        private void SnapWindowToEdges()
        {
            // The WorkingArea is in raw pixels and Left/Top are in DIPs, so the bounds are divided
            // by this window's DPI scale.
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // One consistent DIP coordinate space (raw pixels / dpiScale).
            Rectangle wa = GetScreenForOverlayWindow().WorkingArea;
            double left = wa.Left / dpi.DpiScaleX;
            double top = wa.Top / dpi.DpiScaleY;
            double right = wa.Right / dpi.DpiScaleX;
            double bottom = wa.Bottom / dpi.DpiScaleY;

            // Example: a 2880 px wide working area at 150% scale is 1920 DIP, so tolerance is 288;
            // Left ≤ 288 snaps to the left edge, and a right edge ≥ 1632 snaps flush to the right.
            double tolerance = (right - left) * 0.15;
            double newLeft = Left;
            double newTop = Top;

            // Snap horizontally only
            if (Left <= left + tolerance)
                newLeft = left;
            else if (Left + ActualWidth >= right - tolerance)
                newLeft = right - ActualWidth;

            // Top is written back unchanged; only the horizontal position can move.
            Left = newLeft;
            Top = newTop; // keep Y unchanged

            // The snapped position is stored and saved so the next launch restores it.
            lastWindowPosition = new Point(Left, Top);
            SaveFormPosition();
        }

        /// <summary>
        /// Snaps the window to the bottom center of its screen when dropped in the snap zone.
        /// Snap zone: middle 600x400 strip along the bottom edge of the window's screen.
        /// </summary>
        private void CheckAndHandleSnapZone()
        {
            // Skip while the setup wizard is on page 3.
            if (clsHelper.isSetupWizardOpen && clsHelper.setupWizardCurrentPageIndex == 3)
                return;

            // Define a 600x400 strip near the bottom edge for collapse zone
            const double stripWidth = 600;
            const double stripHeight = 400;

            // Screen choice, strip bounds and working area are in raw pixels; the window position
            // and snap target are in DIPs.
            DpiScale dpi = VisualTreeHelper.GetDpi(this);

            // Determine best screen by overlap
            Rectangle winBounds = new Rectangle(
                (int)(Left * dpi.DpiScaleX),
                (int)(Top * dpi.DpiScaleY),
                (int)(ActualWidth * dpi.DpiScaleX),
                (int)(ActualHeight * dpi.DpiScaleY));

            Screen screen = GetBestScreenForWindow(winBounds);
            Rectangle workingArea = screen.WorkingArea;

            // Determine the current window position in DIP coordinates
            Point currentWindowPos = (lastWindowPosition.X > 0 && lastWindowPosition.Y > 0)
                ? lastWindowPosition
                : new Point(System.Windows.Forms.Cursor.Position.X / dpi.DpiScaleX, System.Windows.Forms.Cursor.Position.Y / dpi.DpiScaleY);

            // Center point in raw pixels (same space as winBounds and the screen bounds).
            Point winCenterPx = new Point(
                (currentWindowPos.X + ActualWidth / 2.0) * dpi.DpiScaleX,
                (currentWindowPos.Y + ActualHeight / 2.0) * dpi.DpiScaleY);

            // Define snap strip near that screen's bottom edge.
            // The strip math is in raw pixels; convert LAST so strip and window share one space.
            double stripLeftPx = screen.Bounds.Left + (screen.Bounds.Width - stripWidth) / 2.0;
            double stripTopPx = workingArea.Bottom - stripHeight + 60;
            Rect stripDip = new Rect(
                stripLeftPx / dpi.DpiScaleX,
                stripTopPx / dpi.DpiScaleY,
                stripWidth / dpi.DpiScaleX,
                stripHeight / dpi.DpiScaleY);

            Rectangle stripRectPx = new Rectangle(
                (int)(stripDip.X * dpi.DpiScaleX),
                (int)(stripDip.Y * dpi.DpiScaleY),
                (int)(stripDip.Width * dpi.DpiScaleX),
                (int)(stripDip.Height * dpi.DpiScaleY));

            // Check the current window position
            _isInSnapZone = stripDip.Contains(currentWindowPos);

            // If dropped in the snap strip → snap to bottom center of correct monitor
            if (_isInSnapZone)
            {
                // Example: working area 0–1920 wide with a 300 DIP wide window gives newLeft 810,
                // and Top is set so the bottom edge sits on the working-area bottom.
                double left = screen.WorkingArea.Left / dpi.DpiScaleX;
                double right = screen.WorkingArea.Right / dpi.DpiScaleX;
                double bottom = screen.WorkingArea.Bottom / dpi.DpiScaleY;

                double newLeft = left + ((right - left) - ActualWidth) / 2;
                double newTop = bottom - ActualHeight + 0;

                Left = newLeft;
                Top = newTop;
                lastWindowPosition = new Point(Left, Top);
                // The bottom-centre position is stored and saved like any other drop.
                SaveFormPosition();
                return;
            }
            else
            {
                // Outside the snap zone, the overlay content is anchored bottom-left and the
                // window sizes itself to its content.
                OverlayForm.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                OverlayForm.VerticalAlignment = VerticalAlignment.Bottom;
                this.RenderTransformOrigin = new Point(0.5, 0.5);
                this.SizeToContent = SizeToContent.WidthAndHeight;
            }
        }
    }
}
