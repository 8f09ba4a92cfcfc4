/*
 * Declares the recording window's shared state (flags, timers, WebSocket session fields, hook
 * constants and Win32 imports) and implements a side-by-side audio comparison. When comparison is
 * enabled, BeginAudioCompare opens two WAV files for a recording: A for the stream that is sent, B
 * for the alternate stream the capture object raises through AlternateDataAvailable. The two write
 * methods append to those files under _cmpLock. CompleteAudioCompare detaches the session, closes
 * the files on a background task and starts RunAudioCompareAsync. That method waits for B to be
 * closed, transcribes it, diffs its words against the sent text and logs the result. A new
 * recording cancels any comparison still pending through _compareCts.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NAudio.Wave;
using FendaNo.Helper;
using Icon = System.Drawing.Icon;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using ToolTip = System.Windows.Controls.ToolTip;

namespace FendaNo
{
    public partial class frmRecord : Window
    {
        /// <summary>
        /// Set and cleared only under _cmpLock, together with the two writers below;
        /// CompleteAudioCompare takes it and sets it to null in one step, so a session is handed to
        /// the background comparison at most once.
        /// </summary>
        private AudioCompareSession? _audioCompareSession;
        /// <summary>
        /// A receives the stream sent for transcription and B the alternate stream; while both are
        /// null the write methods do nothing, which is how writing stops after
        /// CloseAudioCompareWriters.
        /// </summary>
        private WaveFileWriter? _cmpSentWriter, _cmpAltWriter;
        private const int AUDIO_COMPARE_KEEP_FILES = 40;
        /// <summary>
        /// Token source of the background comparison still waiting or running; it is swapped with
        /// Interlocked.Exchange, so whoever replaces it cancels the previous run.
        /// </summary>
        private CancellationTokenSource? _compareCts;
        /// <summary>
        /// RunAudioCompareAsync waits 2 s before touching the files, since CloseAudioCompareWriters
        /// disposes the writers on a separate task that may still be flushing.
        /// </summary>
        private const int COMPARE_START_DELAY_MS = 2000;
        private const int CONN_COMPARE_SETTLE_MS = 2500;

        /// <summary>
        /// Win32 imports used for foreground and topmost handling, window styles, event hooks and
        /// key state; the signatures must match the native functions exactly or calls fail at run
        /// time.
        /// </summary>
        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern uint RegisterWindowMessage(string lpString);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder lpClassName, int nMaxCount);
        [DllImport("user32.dll")]
        static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc, WinEventDelegate lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);
        [DllImport("user32.dll")] static extern bool UnhookWinEvent(IntPtr hWinEventHook);
        [DllImport("kernel32.dll")] static extern uint GetCurrentProcessId();
        [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);


        private CancellationTokenSource? cts;
        clsHelper.QuickRecordingState quickRecordingState = clsHelper.QuickRecordingState.Idle;
        clsHelper.RecordingState recordingState = clsHelper.RecordingState.Idle;

        /// <summary>
        /// Volatile, so that reads on capture, timer and WebSocket threads see the latest write
        /// without a lock; volatile does not make check-then-set sequences atomic.
        /// </summary>
        volatile bool isStarting = false, isStopping = false, isPausing = false, isDisposed = false, isRestarting = false;
        private volatile bool _wsPaused = false;
        private Stopwatch stopwatch = new Stopwatch();
        private DispatcherTimer timer, updateTimer, _tooltipTimer, longPressTimer;
        public System.Windows.Forms.Timer minimizeTimer = new System.Windows.Forms.Timer();
        private System.Timers.Timer _cleanupTimer = null;

        private NotifyIcon notifyIcon;
        private ToolTip? _currentTooltip;
        private int _lastQuickHintTickCount = Environment.TickCount;
        private Storyboard _micIconStoryboard, _micIconLoaderStoryboard, _pulseStoryboard;
        clsHelper.PanelType currentPanel = clsHelper.PanelType.Prompt;
        private bool isClickFromTaskbar = false;
        private bool IsBottomPanelVisible = false;

        private bool isRadioButtonCircleClicked = false;
        private bool isEllipseTarget = false;
        private bool _isInSnapZone = false;
        private bool _isDragging = false;
        private bool _micMoved = false;
        private bool _userDraggedManually = false;
        // For RadioButton detection

        private bool isLongPressTriggered = false;
        private RadioButton longPressTarget;
        private Point _panelRestorePosition;
        private bool _isRestorePositionCaptured = false;
        private const int QuickRecStartToastMaxShows = 5;

        // Mic dragging
        private Point _mouseDownPosition;
        private Point lastWindowPosition;

        // Window styles for no-activate behavior
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_SHOWWINDOW = 0x0040;
        private const uint SWP_NOOWNERZORDER = 0x0200;
        private const uint SWP_ASYNCWINDOWPOS = 0x4000;

        private volatile bool _processingCancelled = false;
        // Prompt-card transcriptions in flight (TranscribeAndTranslate).
        private int _suppressReactivationCount = 0;
        private OverlayIdleDest _overlayIdleDestination = OverlayIdleDest.MicOnly;
        private const int PROCESSING_WATCHDOG_BASE_SEC = 180;
        private int _processingWatchdogGen = 0;
        private int _micHoverAnimToken = 0;
        private Icon? _trayIcon = null;
        private Icon? _originalIcon = null;

        // ============================ TOPMOST / FOREGROUND HARDENING ============================

        // WinEvent hook: fires on every foreground change of any window
        // Constants from WinUser.h not present in this WindowsBase reference
        private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
        private const uint EVENT_SYSTEM_SWITCHSTART = 0x0014;
        private const uint EVENT_SYSTEM_SWITCHEND = 0x0015;
        private const uint EVENT_SYSTEM_MINIMIZEEND = 0x0017;
        private const uint WINEVENT_OUTOFCONTEXT = 0x0000;
        /// <summary>
        /// A delegate handed to native code must stay reachable for as long as the hook exists;
        /// holding it in a field stops the garbage collector from freeing it while Windows still
        /// calls it.
        /// </summary>
        private WinEventDelegate? _foregroundWinEventProc;

        private DispatcherTimer? _topmostWatchdog;

        // Background topmost keeper that keeps running even when this process itself holds focus.
        private System.Threading.Timer? _bgTopmostKeeper;
        private bool _overlayHealInProgress;
        private const int TOPMOST_REPAIR_COOLDOWN_MS = 500;
        private const double OVERLAY_MIN_SIZE = 1d;
        private const uint GW_HWNDPREV_DIAG = 3;
        private const int DWMWA_CLOAKED_DIAG = 14;
        private const int WS_EX_TOPMOST_DIAG = 8;
        private const uint PROCESS_QUERY_INFORMATION_DIAG = 0x0400;

        // ============================ DIAGNOSTIC OVERLAY PROBE ============================
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out RECT_DIAG lpRect);
        [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
        static extern int GetWindowTextDiag(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);
        [DllImport("dwmapi.dll")]
        static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);
        [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
        static extern IntPtr OpenProcessDiag(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        static extern bool CloseHandleDiag(IntPtr hObject);
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr GetModuleHandle(string? lpModuleName);

        private volatile bool _isStopping = false;

        private volatile bool _waitingForCommitTranscript;

        private int _wsSessionGen = 0;
        private volatile bool _sessionCancelled = false;

        // ============================================================
        // WebSocket Mode
        // ============================================================
        private ClientWebSocket? _ws = null;
        private string? _wsDebugSessionId = null;
        private CancellationTokenSource? _wsCts = null;
        private System.Threading.Channels.Channel<byte[]>? _wsChannel = null;
        private Task? _wsSendTask = null;
        private SpeakerBleedDetector? _bleedDetector;
        private WasapiVoiceCapture? _webSocketWaveIn = null;
        private WaveFileWriter? _webSocketWaveWriter = null;

        // Device watcher: reacts to device removal/default-change
        private AudioDeviceWatcher? _deviceWatcher = null;
        private volatile bool _micLostHandling = false;
        private volatile bool _micNeedsRebuild = false;

        // WASAPI capture diagnostics: last frame time + watchdog for hangs/unplug
        private long _lastCaptureFrameTicks = 0;
        private DispatcherTimer? _micWatchdogTimer;
        private const int MicWatchdogStaleMs = 2500;
        private NAudio.CoreAudioApi.MMDevice? _muteWatchDevice = null; // cached endpoint for mute polling
        private string? _muteWatchDeviceName = null;
        private long _muteSinceTicks = 0;          // 0 = not muted; else ticks when mute began
        private bool _lowVolumeWarned = false;
        private const float LowMicVolumeScalar = 0.15f; // 15%

        private TaskCompletionSource<bool>? _finalReceived;
        private TaskCompletionSource<bool>? _sessionReadyTcs;
        private TaskCompletionSource<bool>? _commitAcked;
        private TaskCompletionSource<bool>? _micStoppedTcs;
        private volatile bool _serverReady = false;
        // Relay capability gate (hello → relay:caps).
        private TaskCompletionSource<bool>? _relayCapsTcs = null;
        private volatile bool _relaySupportsFirstWordRetry = false;
        private volatile bool _relaySupportsRetryComparison = false;
        private volatile bool _relaySupportsRetryRace = false;
        private volatile bool _relaySupportsParallelStart = false;
        private int _relayMaxConnections = 0;
        private volatile bool _wsRelayRetryActive = false;
        private const int WS_RELAY_CAPS_WAIT_MS = 1500;     // wait for the hello→relay:caps round-trip
        private const int WS_NO_DEADLINE_CEILING_MS = 120000;
        private volatile bool _isCommitted = false;
        private ConcurrentQueue<string>? _wsReplayBuffer = null;
        private long _replayEnqueueCount = 0;
        private long _totalChunksSent = 0;
        private long _totalChunksGenerated = 0;
        private volatile bool _wsReconnecting = false;
        private volatile bool _wsReconnectPermanentFailure = false;
        private volatile bool _wsReconnectSubscriptionExhausted = false;
        private int _chunkOffset = 0;
        private float _maxAudioRms = 0f;
        private int _voicedFrameCount = 0;
        private volatile int _lastChunksMatch = 0;
        private int _startClaim = 0;                 // Interlocked: 0 = idle, 1 = running
        private volatile bool _serverFinalCompleted = false;
        private volatile bool _finalTranscriptArrived = false;
        private volatile bool _wsHealthy = false;
        private DateTime _lastDeltaAtUtc = DateTime.MinValue;
        private long _deltaFrameCount = 0;
        private volatile bool _wsFailedMidRecording = false;
        private DateTime _recordingStartedAt = DateTime.MinValue;
        private DateTime _commitSentAt = DateTime.MinValue;

        private volatile string? _transcriptionSessionId = null;
        private static volatile bool _micPrewarmStarted = false;
        private static volatile bool _realtimePrewarmStarted = false;
        private System.Net.NetworkInformation.NetworkAddressChangedEventHandler? _networkChangeHandler = null;

        private Task? _startSessionTask = null;
        private DispatcherTimer? _maxDurationTimer;
        private bool _maxDurationWasFreeQuota;
        private int _maxDurationCapMinutes;
        private volatile bool _micStopRequested = false;
        private volatile bool _wsAudioSealed = false;
        private DateTime _stopPressedAtUtc = DateTime.MinValue;


        const int WH_MOUSE_LL = 14;
        const int WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204, WM_MBUTTONDOWN = 0x0207;
        const int WM_NCLBUTTONDOWN = 0x00A1, WM_NCRBUTTONDOWN = 0x00A4;
        /// <summary>
        /// Held in a field for the same reason as the WinEvent delegate: a native hook keeps
        /// calling through the delegate after the registering call returns.
        /// </summary>
        LowLevelKeyboardProc _popupMouseProc;
        bool _popupClosedHandlerAttached;

        NormalRecWaveform? _normalWave = null;
        NormalRecWaveform? _quickWave = null;
        private DispatcherTimer? _noTimeLeftTimer;
        private bool _noTimeLeftWasQuick;
        WaveInEvent waveIn;
        WaveFileWriter waveWriter;
        private const float GainBoost = 2.5f;

        private const float WsWaveDisplayGain = 0.5f;
        private const float WsWaveSmoothAlpha = 0.1f;
        private float _wsWaveLevel = 0f;

        private volatile bool _pendingStartSound = false;
        DictionaryResult? _dictTranscriptCheck;
        bool _quickAutoSizing = false;
        const int WH_KEYBOARD_LL = 13;
        const int WM_KEYDOWN = 0x0100;
        const int WM_KEYUP = 0x0101;
        const int WM_SYSKEYDOWN = 0x0104;
        const int WM_SYSKEYUP = 0x0105;
        const int LLKHF_INJECTED = 0x00000010;
        CancellationTokenSource _delayCts;
        /// <summary>
        /// Also used by WaitForFileClosedAsync as its retry interval, so changing it also changes
        /// how long the comparison waits for file B, which is 20 tries of 100 ms, about 2 s.
        /// </summary>
        const int InactivityDelayMs = 100; // Delay to determine single vs double press
        int LongPressDelayMs; // Duration to detect long press
        CancellationTokenSource _longPressCts;
        bool _longPressReported = false;
        bool _waitingForRelease;
        bool _isNormalRecording = false;
        private bool _isPlayPausePressed = false;
        string? _lastHandledHotkey = null;
        private bool _actionLock = false;
        private const int VK_LWIN = 0x5B;
        private const int VK_RWIN = 0x5C;
        private const int REPLAY_BUFFER_MAX = 15000; // ~5 minutes of 20ms chunks
        const int WS_RECONNECT_BACKOFF_BASE_MS = 3000;
        const int WS_RECONNECT_BACKOFF_MAX_MS = 30000;
        const int WS_RECONNECT_CONNECT_TIMEOUT_MS = 6000;
        const int WS_RECONNECT_READY_TIMEOUT_MS = 12000;
        const int WS_INITIAL_READY_TIMEOUT_MS = 12000;
        const int MAX_SESSION_DURATION_MS = 3600000; // 60 minutes hard cap

        #region Mic input device state

        private static bool _micPermissionGrantedTracked = false;

        #endregion


        const float VOICE_PEAK_THRESHOLD = 0.003f;
        const float BLANK_MAX_RMS_THRESHOLD = 0.005f;
        const int WS_SETTLE_POLL_MS = 25;

        // Delegate required for SetWinEventHook
        private delegate void WinEventDelegate(
            IntPtr hWinEventHook,
            uint eventType,
            IntPtr hwnd,
            int idObject,
            int idChild,
            uint dwEventThread,
            uint dwmsEventTime);

        // ============================================================
        // Audio comparison: sent signal vs. alternate signal
        // ============================================================
        private static string AudioCompareFolder => Path.Combine(clsHelper.AppFolderPath, "Logs", "AudioCompare");

        /// <summary>
        /// Called at the start of a recording with its capture object. It always first cancels and
        /// clears any earlier comparison. It then sets raw and alternate capture from the settings
        /// and opens the two files only when comparison is turned on.
        /// </summary>
        private void BeginAudioCompare(WasapiVoiceCapture? cap)
        {
            try
            {
                // Exchange to null before cancelling, so a comparison from the previous recording
                // stops and no one else can cancel the same source twice; the empty catch covers
                // an already-disposed source.
                Interlocked.Exchange(ref _compareCts, null)?.Cancel();
            }
            catch
            {
            }
            // Any writers left over from an earlier recording are closed before the session is
            // cleared, so no new data reaches old files.
            CloseAudioCompareWriters();
            lock (_cmpLock)
            {
                _audioCompareSession = null;
            }
            // With no capture object the cleanup above is the whole job.
            if (cap == null)
                return;

            // RawMode chooses which version is sent; CaptureAlternate asks the capture to also
            // produce the other version, and it is set false when comparison is off.
            cap.RawMode = clsHelper.defaultRealtimeRawAudio;
            cap.CaptureAlternate = clsHelper.defaultRealtimeCompareAudio;
            // Detach first so the later += cannot attach the handler twice across recordings; if
            // comparison is off it stays detached.
            cap.AlternateDataAvailable -= OnAlternateCompareAudio;
            if (!clsHelper.defaultRealtimeCompareAudio)
                return;

            try
            {
                Directory.CreateDirectory(AudioCompareFolder);
                // Old comparison files are pruned on the thread pool so that starting the
                // recording is not delayed by disk work.
                Task.Run(() => PruneAudioCompareFolder());
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The two labels are always opposites: with raw mode on, A is "raw" and B
                // "processed"; with it off, A is "processed" and B "raw".
                string sentLabel = clsHelper.defaultRealtimeRawAudio ? "raw" : "processed";
                string altLabel = clsHelper.defaultRealtimeRawAudio ? "processed" : "raw";
                // ChunkMs converts a chunk size in bytes to milliseconds, assuming 2 bytes per
                // sample; for example 640 bytes at 16000 Hz gives 640*1000/32000 = 20 ms, with
                // integer division truncating any remainder.
                var session = new AudioCompareSession
                {
                    SentLabel = sentLabel,
                    AltLabel = altLabel,
                    SentPath = Path.Combine(AudioCompareFolder, stamp + "_A_sent_" + sentLabel + ".wav"),
                    AltPath = Path.Combine(AudioCompareFolder, stamp + "_B_" + altLabel + ".wav"),
                    ChunkMs = CHUNK_SIZE * 1000 / (SAMPLE_RATE * 2),
                    StartedAt = DateTime.Now
                };
                // Both writers and the session are published inside one lock, so a write callback
                // sees either no files or both files.
                lock (_cmpLock)
                {
                    // Both files use the capture's WaveFormat, so A and B can be compared sample
                    // for sample and WavLevels reads them the same way.
                    _cmpSentWriter = new WaveFileWriter(session.SentPath, cap.WaveFormat);
                    _cmpAltWriter = new WaveFileWriter(session.AltPath, cap.WaveFormat);
                    _audioCompareSession = session;
                }
                // The handler is attached only after writer B exists, so the first alternate
                // buffers are not lost on a null writer.
                cap.AlternateDataAvailable += OnAlternateCompareAudio;
                ExceptionLogger.Log($"[AUDIO-COMPARE] Recording both versions: A (sent) = {sentLabel}, B = {altLabel} → {AudioCompareFolder}", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                // Failing to create the folder or either file disables comparison for this
                // recording only; the recording itself goes on.
                ExceptionLogger.Log("[AUDIO-COMPARE] Could not open comparison files; comparison skipped for this recording", ex, clsHelper.MessageDisplayLevel.Warning);
                // One writer may have opened before the other failed, so both are closed and the
                // session is cleared.
                CloseAudioCompareWriters();
                lock (_cmpLock)
                {
                    _audioCompareSession = null;
                }
                // Alternate capture is switched off so the capture stops producing a stream no one
                // writes.
                cap.CaptureAlternate = false;
            }
        }

        /// <summary>
        /// Appends count bytes of buf to file A under the lock shared with Close and Begin; write
        /// errors are swallowed so they never reach the audio path that called in.
        /// </summary>
        private void WriteSentCompareAudio(byte[] buf, int count)
        {
            lock (_cmpLock)
            {
                try
                {
                    _cmpSentWriter?.Write(buf, 0, count);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Handler for AlternateDataAvailable that appends to file B; it behaves like
        /// WriteSentCompareAudio, and once the writer is nulled further buffers are dropped.
        /// </summary>
        private void OnAlternateCompareAudio(byte[] buf, int count)
        {
            lock (_cmpLock)
            {
                try
                {
                    _cmpAltWriter?.Write(buf, 0, count);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Detaches both writers under the lock, then disposes them off the calling thread;
        /// disposing a WaveFileWriter writes the final lengths into the WAV header, so a file is
        /// only complete after this task ends.
        /// </summary>
        private void CloseAudioCompareWriters()
        {
            // Quick unlocked check for the usual case with no comparison; the locked swap below is
            // what decides.
            if (_cmpSentWriter == null && _cmpAltWriter == null)
                return;

            WaveFileWriter? sentWriter;
            WaveFileWriter? altWriter;
            lock (_cmpLock)
            {
                sentWriter = _cmpSentWriter;
                altWriter = _cmpAltWriter;
                _cmpSentWriter = null;
                _cmpAltWriter = null;
            }
            // Another caller may have taken the writers between the first check and the lock.
            if (sentWriter == null && altWriter == null)
                return;

            // Disposal runs on the thread pool so the caller does not wait for the flush;
            // RunAudioCompareAsync copes with this by pausing and then waiting for file B to
            // close.
            Task.Run(() =>
            {
                try { sentWriter?.Dispose(); } catch { }
                try { altWriter?.Dispose(); } catch { }
            });
        }

        /// <summary>
        /// Called when a recording ends with the text produced from stream A. It takes the session
        /// out under the lock, closes the files and starts the comparison in the background; if no
        /// session is active it only closes writers.
        /// </summary>
        private void CompleteAudioCompare(string? sentText)
        {
            AudioCompareSession? session;
            lock (_cmpLock)
            {
                session = _audioCompareSession;
                _audioCompareSession = null;
            }
            CloseAudioCompareWriters();
            // Null when comparison was off, failed to start, or this method already ran for the
            // recording.
            if (session == null)
                return;

            var compareCts = new CancellationTokenSource();
            try
            {
                // The new token source replaces the old one atomically; the previous comparison is
                // cancelled so only the latest recording's comparison runs to the end.
                Interlocked.Exchange(ref _compareCts, compareCts)?.Cancel();
            }
            catch
            {
            }
            // A null sent text is treated as empty, so the word diff then lists every word of B as
            // only in B.
            Task.Run(() => RunAudioCompareAsync(session, sentText ?? "", compareCts.Token));
        }

        /// <summary>
        /// Waits for the files, measures both, transcribes B, diffs the words of A and B, records
        /// the result and writes three log lines. Cancellation at any await, or found after
        /// transcription, ends with an informational skip message instead of a result.
        /// </summary>
        private async Task RunAudioCompareAsync(AudioCompareSession s, string sentText, CancellationToken cancel)
        {
            try
            {
                // Throws OperationCanceledException if a new recording cancels during the pause,
                // which the catch below logs as skipped.
                await Task.Delay(COMPARE_START_DELAY_MS, cancel);
                // Only B is waited on; A's level reading relies on the pause plus this wait, since
                // both writers are disposed by the same task, A first.
                await WaitForFileClosedAsync(s.AltPath, cancel);
                // From how they are used below, Item1 is RMS, Item2 peak and Item3 duration in
                // seconds; only A's duration is recorded.
                var sentLevels = WavLevels(s.SentPath);
                var altLevels = WavLevels(s.AltPath);
                var sw = Stopwatch.StartNew();
                // The stopwatch times only B's transcription, reported as AltTranscribeMs.
                var (altText, altError) = await TranscribeWavForCompareAsync(s.AltPath, s.ChunkMs, cancel);
                // Transcription may return instead of throwing when cancelled, so the token is
                // checked again before anything is recorded.
                if (cancel.IsCancellationRequested)
                {
                    ExceptionLogger.Log("[AUDIO-COMPARE] Skipped: a new recording started before B finished (wait a few seconds between test recordings)", null, clsHelper.MessageDisplayLevel.Info);
                    return;
                }
                sw.Stop();

                // Each diff entry has a Side: 1 counts as a word only in A, 2 as a word only in B,
                // and other entries are shared.
                var diff = RealtimeSettingsLog.DiffWords(sentText, altText ?? "");
                var compare = new RealtimeSettingsLog.AudioCompare
                {
                    Time = s.StartedAt,
                    SentLabel = s.SentLabel,
                    AltLabel = s.AltLabel,
                    SentPath = s.SentPath,
                    AltPath = s.AltPath,
                    SentText = sentText,
                    AltText = altText ?? "",
                    AltError = altError,
                    SentRms = sentLevels.Item1,
                    SentPeak = sentLevels.Item2,
                    AltRms = altLevels.Item1,
                    AltPeak = altLevels.Item2,
                    DurationS = sentLevels.Item3,
                    AltTranscribeMs = sw.ElapsedMilliseconds,
                    Diff = diff,
                    WordsOnlyInSent = diff.Count(d => d.Side == 1),
                    WordsOnlyInAlt = diff.Count(d => d.Side == 2)
                };
                RealtimeSettingsLog.RecordAudioCompare(compare);

                // An error for B wins over the diff; otherwise zero one-sided words gives "SAME
                // TEXT", and for example 2 words only in A and 1 only in B gives "DIFFERENT (2
                // word(s) only in A, 1 only in B)".
                string summary = altError != null
                    ? "B failed: " + altError
                    : compare.WordsOnlyInSent + compare.WordsOnlyInAlt == 0
                        ? "SAME TEXT"
                        : $"DIFFERENT ({compare.WordsOnlyInSent} word(s) only in A, {compare.WordsOnlyInAlt} only in B)";
                ExceptionLogger.Log($"[AUDIO-COMPARE] {summary} | audio {compare.DurationS:F1}s", null, clsHelper.MessageDisplayLevel.Info);
                ExceptionLogger.Log($"[AUDIO-COMPARE] A sent ({s.SentLabel}) rms={sentLevels.Item1:F4} peak={sentLevels.Item2:F3} | text=\"{sentText}\" | file={s.SentPath}", null, clsHelper.MessageDisplayLevel.Info);
                ExceptionLogger.Log($"[AUDIO-COMPARE] B other ({s.AltLabel}) rms={altLevels.Item1:F4} peak={altLevels.Item2:F3} | text=\"{altText}\" | {sw.ElapsedMilliseconds}ms | file={s.AltPath}", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown by Task.Delay or by the transcription lands here.
                ExceptionLogger.Log("[AUDIO-COMPARE] Skipped: a new recording started before B finished (wait a few seconds between test recordings)", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                // Any other failure, such as an unreadable file, is logged as a warning and never
                // reaches the recording flow.
                ExceptionLogger.Log("[AUDIO-COMPARE] Comparison failed (non-fatal)", ex, clsHelper.MessageDisplayLevel.Warning);
            }
        }

        /// <summary>
        /// Polls until the file can be opened with no sharing, which succeeds only once no other
        /// handle holds it. After 20 failed tries it returns normally, so the caller goes on
        /// whether or not the file was released.
        /// </summary>
        private static async Task WaitForFileClosedAsync(string path, CancellationToken cancel)
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    // FileShare.None fails with an IOException while a writer still has the file
                    // open; a missing file also raises an IOException subclass and is retried the
                    // same way.
                    using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        break;
                    }
                }
                catch (IOException)
                {
                    // Passing the token makes cancellation throw here and stop the polling early.
                    await Task.Delay(InactivityDelayMs, cancel);
                }
            }
        }
    }

}
