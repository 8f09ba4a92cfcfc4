/*
 * Runs the recording overlay window's startup, keeps its remaining-minutes indicator current,
 * reports plan snapshots to Mixpanel, and holds two diagnostic paths for the realtime
 * transcription relay. Relay upstream_stage events are folded into a per-connection dictionary
 * guarded by _relayConnLock; LogConnectionCompare takes that dictionary and writes it out after a
 * short delay, and ResetRelayConnTracking swaps in a new one so a later dictation never mixes into
 * a pending log. TranscribeWavForCompareAsync replays a saved wav to the relay over its own
 * WebSocket at real-time pace and collects the transcript it returns. Startup runs in the
 * constructor and then the Loaded handlers, with heavier setup queued at Background dispatcher
 * priority.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NAudio.Wave;
using FendaNo.Control;
using FendaNo.Helper;
using FendaNo.Model;
using Forms = System.Windows.Forms;
using Path = System.IO.Path;

namespace FendaNo
{
    public partial class frmRecord : Window
    {
        public static FendaNo.Helper.MixpanelService? Mixpanel { get; private set; }
        public static string? CurrentUserId { get; private set; }

        /// <summary>
        /// True if either the normal or the quick recording flow is recording; each flow keeps its
        /// own state, so both are checked.
        /// </summary>
        private bool IsRecording => recordingState == clsHelper.RecordingState.Recording || quickRecordingState == clsHelper.QuickRecordingState.Recording;
        private bool IsProcessing => recordingState == clsHelper.RecordingState.Processing || quickRecordingState == clsHelper.QuickRecordingState.Processing;

        private readonly object _cmpLock = new object();
        // per-connection relay track for the cross-connection log
        private Dictionary<string, RelayConnTrack> _relayConns = new Dictionary<string, RelayConnTrack>();
        private readonly object _relayConnLock = new object();
        private System.IntPtr _lastExternalHandle = System.IntPtr.Zero;
        private MediaPlayer _mediaPlayer = new MediaPlayer();
        private readonly object waveLock = new object();
        private List<float> audioRmsList = new List<float>();
        private string? inputFilePath = string.Empty;
        private clsHelper.TriggerMode _triggerMode = clsHelper.TriggerMode.Toggle;
        private SemaphoreSlim clipboardProcessingLock = new SemaphoreSlim(1, 1);
        private string lastClipboardText = string.Empty;
        private SemaphoreSlim audioMutex = new SemaphoreSlim(1, 1);
        private TimeSpan elapsedOffset = TimeSpan.Zero;
        private int _selectedPromptId = -1;
        private DateTime _lastUpdaterLaunchUtc = DateTime.MinValue;
        private IntPtr _foregroundHook = IntPtr.Zero;
        private IntPtr _cachedTopmostHwnd = IntPtr.Zero;

        // overlay-heal state
        private readonly object _overlayHealLock = new();
        private DateTime _lastOverlayHealUtc = DateTime.MinValue;
        private DateTime _lastTopmostRepairUtc = DateTime.MinValue;
        private IntPtr _lastCoverHwnd = IntPtr.Zero; // dedupe Covered-log per hwnd
        private DateTime _lastCoverLogUtc = DateTime.MinValue;
        // Popup auto-close handles
        private IntPtr _popupMouseHookID = IntPtr.Zero;
        /// <summary>
        /// -1 is the value before any balance has been seen.
        /// </summary>
        private int _lastBalanceMinutes = -1;
        private readonly object _startSoundGate = new object();
        private readonly HashSet<Key> _currentPressed = new HashSet<Key>();
        private List<Key> _lastReleasedCombo = new List<Key>();
        private readonly List<Key> _recentComboSnapshot = new List<Key>();

        private List<Key> _longPressSnapshot = new List<Key>();
        private List<Key> _reportedLongPressCombo = new List<Key>();
        private readonly HashSet<int> _wizardTestPressedVks = new HashSet<int>();
        /// <summary>
        /// With 16-bit mono audio at 24000 Hz, CHUNK_SIZE of 1920 bytes is 960 samples, which is 40
        /// ms of audio.
        /// </summary>
        private int SAMPLE_RATE = 24000;
        private int CHUNK_SIZE = 1920;

        // single-frame send serializer (.NET forbids concurrent SendAsync on one socket)
        private readonly SemaphoreSlim _wsSendLock = new SemaphoreSlim(1, 1);
        private int _webSocketWaveInDeviceIndex = -1;

        /// <summary>
        /// Milliseconds to wait for a final transcript: 30000 is 30 s.
        /// </summary>
        private int _wsFinalWaitTimeoutMs = 30000;

        private string _wsReconnectSubscriptionExhaustedMessage = string.Empty;

        /// <summary>
        /// Same size as CHUNK_SIZE, so one buffer holds one outgoing audio chunk.
        /// </summary>
        private byte[] _chunkBuffer = new byte[1920];

        private readonly FendaNo.Helper.SpeechLevelStats _speechLevels = new FendaNo.Helper.SpeechLevelStats();
        /// <summary>
        /// -1 means the server has not reported an audio duration yet; volatile because it is
        /// written and read from different threads.
        /// </summary>
        private volatile float _lastServerAudioDurS = -1f;
        private readonly List<string> _finalSegments = new List<string>();

        private string _interimTranscript = string.Empty;
        private volatile bool _lastKnownNetworkConnected = true;

        /// <summary>
        /// Starts unsignalled and can hold at most one release, so repeated releases before anyone
        /// waits collapse into a single wake-up.
        /// </summary>
        private readonly SemaphoreSlim _networkRestoredSignal = new SemaphoreSlim(0, 1);

        /// <summary>
        /// Binary lock (count 1) so only one session start or stop transition runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _sessionTransitionLock = new SemaphoreSlim(1, 1);

        /// <summary>RMS level, peak level and duration in seconds of a 16-bit wav file.</summary>
        private static (double Rms, double Peak, double Seconds) WavLevels(string path)
        {
            // Any failure, including a missing or non-wav file, yields (0, 0, 0) rather than an
            // exception.
            try
            {
                using var reader = new WaveFileReader(path);
                byte[] buffer = new byte[65536];
                double sumSquares = 0d;
                double peak = 0d;
                long samples = 0L;
                int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Reads samples as little-endian signed 16-bit pairs; the i + 1 < read test
                    // skips a trailing odd byte so the loop never indexes past the data read.
                    for (int i = 0; i + 1 < read; i += 2)
                    {
                        // Dividing by 32768 scales to about -1..1; bytes 0x00, 0x40 give 16384 /
                        // 32768 = 0.5.
                        double sample = (short)(buffer[i] | buffer[i + 1] << 8) / 32768d;
                        sumSquares += sample * sample;
                        double magnitude = Math.Abs(sample);
                        if (magnitude > peak)
                            peak = magnitude;
                        samples++;
                    }
                }
                // RMS is the square root of the mean square; an empty file gives 0 instead of
                // dividing by zero.
                double rms = samples > 0L ? Math.Sqrt(sumSquares / samples) : 0d;
                return (rms, peak, reader.TotalTime.TotalSeconds);
            }
            catch
            {
                return (0d, 0d, 0d);
            }
        }

        /// <summary>Streams a recorded wav to the realtime relay at real-time pace and returns the
        /// transcript, or an error description.</summary>
        private async Task<(string Transcript, string Error)> TranscribeWavForCompareAsync(
            string wavPath, int chunkMs, CancellationToken cancel)
        {
            // Returns (null, error) for failures and (text, null) on success; a partial transcript
            // can come back with an error text as well.
            if (!System.IO.File.Exists(wavPath)) return (null, "file missing");

            byte[] pcm;
            int rate;
            try
            {
                using var reader = new NAudio.Wave.WaveFileReader(wavPath);
                rate = reader.WaveFormat.SampleRate;
                // Reads the whole data chunk into memory; the array is shrunk if the reader
                // returns fewer bytes than Length reported.
                pcm = new byte[reader.Length];
                int read = 0, n;
                while (read < pcm.Length && (n = reader.Read(pcm, read, pcm.Length - read)) > 0) read += n;
                if (read < pcm.Length) Array.Resize(ref pcm, read);
            }
            catch (Exception ex) { return (null, "read failed: " + ex.Message); }

            // Fewer than two bytes holds no full sample, so an empty transcript is returned
            // without connecting.
            if (pcm.Length < 2) return ("", null);
            if (chunkMs <= 0) chunkMs = 40;
            // Bytes per chunk assume 2 bytes per sample: 24000 Hz at 40 ms gives 24000 * 2 * 40 /
            // 1000 = 1920 bytes, with a floor of 2.
            int chunkBytes = Math.Max(2, rate * 2 * chunkMs / 1000);
            double audioS = pcm.Length / (rate * 2d);
            using var runCancel = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // The overall deadline grows with the audio: 60 s plus its length, so a 12 s clip is
            // cancelled after 72 s.
            runCancel.CancelAfter(TimeSpan.FromSeconds(60d + audioS));
            var ct = runCancel.Token;

            var segments = new List<string>();
            string interim = "";
            string serverError = null;
            bool committed = false;
            // RunContinuationsAsynchronously keeps the sending flow from resuming inline on the
            // receive loop's thread when these are completed there.
            var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var final = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var stateLock = new object();

            using var ws = new ClientWebSocket();
            ws.Options.Proxy = null;
            ws.Options.SetRequestHeader("Authorization", "Bearer " + clsHelper.defaultJWTToken);
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20d);

            Task SendAsync(string json) =>
                ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, ct);

            // Called for each complete text frame; a parse error is swallowed by the caller, so
            // one bad frame does not stop receiving.
            void HandleMessage(string json)
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                string type = root.TryGetProperty("type", out var typeElement) && typeElement.ValueKind == JsonValueKind.String
                    ? typeElement.GetString() ?? ""
                    : "";
                // A server error fails both waits at once, so the sender stops waiting immediately
                // and reports the message or the raw JSON.
                if (type == "error")
                {
                    lock (stateLock)
                        serverError = root.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String
                            ? message.GetString()
                            : root.GetRawText();
                    ready.TrySetResult(false);
                    final.TrySetResult(false);
                    return;
                }
                // Any session.* event counts as the session being ready.
                if (type.StartsWith("session.", StringComparison.Ordinal))
                {
                    ready.TrySetResult(true);
                    return;
                }
                // Delta events only build up interim text; they never complete the final wait.
                if (type.EndsWith(".delta", StringComparison.Ordinal))
                {
                    if (root.TryGetProperty("delta", out var delta) && delta.ValueKind == JsonValueKind.String)
                        lock (stateLock) interim += delta.GetString();
                    return;
                }
                // Any other event that carries a transcript field becomes a finished segment and
                // clears the interim text.
                string text = FindTranscriptField(root);
                if (text == null) return;
                bool isCommitted;
                lock (stateLock)
                {
                    segments.Add(text.Trim());
                    interim = "";
                    isCommitted = committed;
                }
                // Only a segment arriving after the commit completes the final wait; segments
                // before it are kept without ending the run.
                if (isCommitted) final.TrySetResult(true);
            }

            async Task ReceiveLoopAsync()
            {
                var buffer = new byte[65536];
                try
                {
                    // Frames can arrive in parts, so parts are appended into one stream until
                    // EndOfMessage before handling.
                    while (ws.State == WebSocketState.Open)
                    {
                        using var message = new MemoryStream();
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                            if (result.MessageType == WebSocketMessageType.Close) return;
                            message.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);
                        try { HandleMessage(Encoding.UTF8.GetString(message.ToArray())); } catch { }
                    }
                }
                catch { }
                finally
                {
                    // When the socket closes or fails, both waits are released with false so the
                    // sending flow never waits on a dead connection.
                    ready.TrySetResult(false);
                    final.TrySetResult(false);
                }
            }

            try
            {
                // The token is sent both as a bearer header and as a query parameter.
                await ws.ConnectAsync(new Uri(clsHelper.defaultRealtimeRelayUrl + "?access_token=" + Uri.EscapeDataString(clsHelper.defaultJWTToken)), ct);
                _ = Task.Run(ReceiveLoopAsync);
                await SendAsync(BuildSessionConfigJson(rate, chunkBytes, false));
                // Waits up to 10 s for a session.* event; a timeout or an error event ends the run
                // before any audio is sent.
                if (await Task.WhenAny(ready.Task, Task.Delay(10000, ct)) != ready.Task || !ready.Task.Result)
                    return (null, serverError ?? "session not ready within 10s");

                // Pacing works against elapsed time, not fixed sleeps: after 10 chunks of 40 ms
                // the target is 400 ms, so at 380 ms elapsed it waits 20 ms, and if it falls
                // behind it sends without waiting.
                var pace = Stopwatch.StartNew();
                long chunks = 0L;
                byte[] chunk = new byte[chunkBytes];
                int offset = 0;
                while (offset < pcm.Length)
                {
                    int length = Math.Min(chunkBytes, pcm.Length - offset);
                    // The chunk is cleared first, so the last short chunk is padded with zero
                    // bytes and every frame is a full chunkBytes long.
                    Array.Clear(chunk, 0, chunk.Length);
                    Buffer.BlockCopy(pcm, offset, chunk, 0, length);
                    await SendAsync("{\"type\":\"input_audio_buffer.append\",\"audio\":\"" + Convert.ToBase64String(chunk) + "\"}");
                    chunks++;
                    long wait = chunks * chunkMs - pace.ElapsedMilliseconds;
                    if (wait > 0L)
                        await Task.Delay((int)wait, ct);
                    offset += chunkBytes;
                }

                // committed is set before the commit is sent, so a final that comes back very fast
                // is still recognised as final.
                lock (stateLock) committed = true;
                await SendAsync($"{{\"type\":\"input_audio_buffer.commit\",\"chunks_sent\":{chunks}}}");
                // The outcome of this wait is not checked here; whether a final arrived is read
                // from final.Task further down.
                await Task.WhenAny(final.Task, Task.Delay(30000, ct));
                // Finalize and close errors are ignored: the transcript is already collected and
                // the socket is disposed anyway.
                try { await SendAsync("{\"type\":\"session.finalize\"}"); } catch { }
                try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "compare done", CancellationToken.None); } catch { }

                string transcript;
                // Finished segments are joined with spaces and any leftover interim text is
                // appended, so a run without a final still returns what was heard.
                lock (stateLock) transcript = (string.Join(" ", segments) + " " + interim).Trim();
                if (!final.Task.IsCompleted || !final.Task.Result)
                    return (transcript, serverError ?? (transcript.Length > 0 ? "no final (partial text shown)" : "no final within 30s"));
                return (transcript, null);
            }
            catch (Exception ex)
            {
                return (null, ex.Message);
            }
        }

        /// <summary>Keep only the newest 38 wav files in the compare folder.</summary>
        private static void PruneAudioCompareFolder()
        {
            try
            {
                // Files are ordered newest first by creation time; the first
                // AUDIO_COMPARE_KEEP_FILES - 2 are kept and all later ones deleted, and a file
                // that fails to delete is skipped so the rest are still removed.
                var files = new System.IO.DirectoryInfo(AudioCompareFolder).GetFiles("*.wav")
                    .OrderByDescending(f => f.CreationTimeUtc).ToList();
                foreach (var old in files.Skip(AUDIO_COMPARE_KEEP_FILES - 2)) { try { old.Delete(); } catch { } }
            }
            catch { }
        }

        /// <summary>Clear the per-run connection tracker (called when a dictation starts).</summary>
        private void ResetRelayConnTracking()
        {
            // A new dictionary is assigned instead of clearing the old one, so a compare log still
            // pending in LogConnectionCompare keeps its own data.
            lock (_relayConnLock) _relayConns = new Dictionary<string, RelayConnTrack>();
        }

        /// <summary>Fold one relay upstream_stage event into the per-connection track.</summary>
        private void TrackRelayUpstream(System.Text.Json.JsonElement root)
        {
            // Returns string values as they are, other JSON values as raw text, and null for a
            // missing or JSON-null property.
            string Field(string f) =>
                root.TryGetProperty(f, out var v) && v.ValueKind != System.Text.Json.JsonValueKind.Null
                    ? (v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : v.GetRawText())
                    : null;
            try
            {
                // Events without connection_number all fall into one "?" entry.
                var num = Field("connection_number") ?? "?";
                var stage = Field("stage") ?? "event";
                // The first timing field present is used, checked in this order.
                var ms = Field("connect_ms") ?? Field("ready_ms") ?? Field("commit_to_first_word_ms")
                         ?? Field("commit_to_final_ms") ?? Field("commit_ack_ms") ?? Field("commit_flush_ms") ?? Field("elapsed_ms");
                var text = FindTranscriptField(root);
                lock (_relayConnLock)
                {
                    // The first event for a connection creates its entry; later events update it.
                    if (!_relayConns.TryGetValue(num, out var t)) _relayConns[num] = t = new RelayConnTrack { Number = num };
                    // A missing mode leaves the mode already recorded.
                    t.Mode = Field("mode") ?? t.Mode;
                    t.LastStage = stage;
                    // Each event adds one timeline step; stage "first_word" with 812 ms becomes
                    // "first word 812ms".
                    t.Timeline.Add(ms != null ? $"{stage.Replace('_', ' ')} {ms}ms" : stage.Replace('_', ' '));
                    if (stage == "winner") t.Winner = true;
                    // Only an explicit false marks the connection as logging-only; a missing
                    // property leaves the flag unchanged.
                    if (root.TryGetProperty("eligible_for_client", out var e) && e.ValueKind == System.Text.Json.JsonValueKind.False)
                        t.LoggingOnly = true;
                    if (!string.IsNullOrWhiteSpace(text)) t.Transcript = text;
                    if (stage == "completed")
                    { var raw = root.GetRawText(); t.RawCompleted = raw.Length > 1500 ? raw.Substring(0, 1500) + "…" : raw; }
                }
            }
            catch { }
        }

        private static string FindTranscriptField(System.Text.Json.JsonElement root)
        {
            // Returns the first non-blank string among transcript, final_transcript and text, in
            // that order, or null if none has one.
            foreach (var name in new[] { "transcript", "final_transcript", "text" })
                if (root.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(v.GetString()))
                    return v.GetString();
            return null;
        }

        /// <summary>Compare the realtime connections that actually ran for the last dictation:
        /// how far each got, which produced the delivered text, and whether the relay sent any
        /// transcript text per connection. Deferred ~2.5s so late stage events land first.</summary>
        private void LogConnectionCompare(string delivered)
        {
            Dictionary<string, RelayConnTrack> conns;
            // Takes the current dictionary by reference; a later reset replaces the field, so this
            // instance belongs to this dictation alone.
            lock (_relayConnLock) conns = _relayConns;
            if (conns.Count == 0) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    // The log is written on a pool thread after 2.5 s; failures are logged as
                    // warnings and never reach the caller.
                    await Task.Delay(2500);
                    WriteConnectionCompare(conns, delivered);
                }
                catch (Exception ex) { ExceptionLogger.Log("[WS-CONN-COMPARE] failed (non-fatal)", ex, clsHelper.MessageDisplayLevel.Warning); }
            });
        }

        private void WriteConnectionCompare(Dictionary<string, RelayConnTrack> conns, string delivered)
        {
            List<RealtimeSettingsLog.ConnectionRow> rows;
            // Locks because relay events may still be added to this dictionary while the rows are
            // read.
            lock (_relayConnLock)
            {
                // Checked again under the lock, since the dictionary may have been emptied during
                // the delay.
                if (conns.Count == 0) return;
                rows = conns.Values.OrderBy(t => t.Number).Select(t => new RealtimeSettingsLog.ConnectionRow
                {
                    Connection = $"OpenAI #{t.Number}",
                    Mode = t.Mode ?? "single",
                    Timeline = string.Join(" → ", t.Timeline),
                    LastStage = t.LastStage,
                    Winner = t.Winner,
                    LoggingOnly = t.LoggingOnly,
                    Transcript = t.Transcript,
                    RawCompleted = t.RawCompleted
                }).ToList();
                // Clearing after the rows are built means a second compare call for the same
                // dictionary logs nothing.
                conns.Clear();
            }
            var record = new RealtimeSettingsLog.ConnectionCompare { Time = DateTime.Now, Delivered = delivered, Rows = rows };
            // The record goes to the settings log first; the text log below repeats it row by row.
            RealtimeSettingsLog.RecordConnectionCompare(record);

            ExceptionLogger.Log($"[WS-CONN-COMPARE] {rows.Count} OpenAI connection(s) | delivered=\"{delivered ?? "(no final — file fallback)"}\"",
                null, clsHelper.MessageDisplayLevel.Info);
            // The payload is shown only when the relay sent no transcript text, to show what the
            // completed event held instead.
            foreach (var r in rows)
                ExceptionLogger.Log(
                    $"[WS-CONN-COMPARE] {r.Connection} ({r.Mode}){(r.Winner ? " WINNER" : "")}{(r.LoggingOnly ? " logging-only" : "")} | {r.Timeline}" +
                    $"{(r.Transcript != null ? " | text=\"" + r.Transcript + "\"" : " | text=(not sent by relay)")}" +
                    $"{(r.RawCompleted != null && r.Transcript == null ? " | completed payload=" + r.RawCompleted : "")}",
                    null, clsHelper.MessageDisplayLevel.Info);
        }

        public frmRecord()
        {
            InitializeComponent();
            // Position is restored before sizing, while ActualWidth is still 0, so
            // RestoreWindowPosition falls back to a 44 px size.
            RestoreWindowPosition();
            Icon = new BitmapImage(new Uri("pack://application:,,,/Resources/NotifyIcon.ico"));
            ExceptionLogger.Log("OverlayIcon: Initialization started", null, clsHelper.MessageDisplayLevel.Info);
            
            Topmost = true;
            // The window is sized to the mic icon so only the icon shows.
            Width = MicHoverIcon.Width; // Set to icon width
            Height = MicHoverIcon.Height; // Set to icon height
            Loaded += new RoutedEventHandler(MainWindow_Loaded);
            StateChanged += Window_StateChanged;
            GridQuickRecMic.Visibility = Visibility.Hidden;
            RegisterMouseEvents(this);
            // System lifecycle
            Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            Microsoft.Win32.SystemEvents.SessionSwitch    += SystemEvents_SessionSwitch;
            // Sounds, fonts, hotkeys and the tray icon load at Background priority, after the
            // window has been created and shown.
            Dispatcher.BeginInvoke(
                new Action(() =>{
                        InitializeAudioFileCleanupTimer();
                        // The cues load at the volume saved in Settings (OtherSettings/AudioVolume).
                        AudioManager.AudioVolume = clsHelper.defaultAudioVolume;
                        AudioManager.LoadAllSounds();
                        clsHelper.FontLoader.LoadEmbeddedFont();
                        clsHelper.LoadHotkeysFromIni();
                        InitializeNotifyIcon();
                    }),
                DispatcherPriority.Background
            );
            // On close the global keyboard hook is removed and any pending delay or long-press
            // timers are cancelled and disposed.
            Closed += (_, _) =>
            {
                UnhookWindowsHookEx(_hookID);
                _delayCts?.Cancel();
                _delayCts?.Dispose();
                _longPressCts?.Cancel();
                _longPressCts?.Dispose();
            };
            ExceptionLogger.Log("OverlayIcon: Initialization completed", null, clsHelper.MessageDisplayLevel.Info);
        }

        private void Window_Load(object sender, EventArgs e)
        {
            ExceptionLogger.Log("Overlay icon Loading page triggered", null,
                clsHelper.MessageDisplayLevel.Info);

            // Timers are created before the waveforms are initialised.
            EnsureRecordingTimersInitialized();
            InitializeNormalRecWaveform();
            InitializeQuickWaveform();

            // Prewarming the realtime connection and microphone and starting the update and
            // minimize timers wait until loading is done, so the overlay appears first.
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    _ = PrewarmRealtimeConnectionAsync();
                    PrewarmMicrophone();
                    ClipboardHelper.PrewarmFocusTracking();
                    StartAutoUpdateTimer();
                    RefreshMinimizeTimer();
                }),
                DispatcherPriority.Background
                );

            // The overlay starts in Idle and shows the quick-recording hint with an argument of 4.
            UpdateOverlayUI(clsHelper.RecordingState.Idle);
            ShowQuickRecordingHintTooltip(4);
        }

        private void RestoreWindowPosition()
        {
            // When pinned to the right, the saved position is not used.
            if (!clsHelper.defaultPinToRight)
            { 
                int px = clsHelper.LastFormX;
                int py = clsHelper.LastFormY;
                // Only positive coordinates count as a saved position; a value of 0 on either axis
                // falls back to the default place.
                if (px > 0 && py > 0)
                {
                    Left = px;
                    Top = py;
                }
                else
                {
                    // The default is bottom-centre of the primary work area: for a 1920x1040 area
                    // and a 44 px icon, Left = 938 and Top = 996.
                    Rect mon = SystemParameters.WorkArea;
                    double w = ActualWidth  > 1 ? ActualWidth  : 44.0;
                    double h = ActualHeight > 1 ? ActualHeight : 44.0;
                    double targetLeft = mon.Left + (mon.Width - w) / 2.0;
                    double targetTop  = mon.Top  + mon.Height - h;
                    // Keeps the top edge inside the work area when the window is taller than the
                    // area.
                    targetTop = Math.Max(mon.Top, targetTop);
                    RunOnUI(() => { Left = targetLeft; Top = targetTop; });
                }
                // The remembered position is taken before the on-screen and snap-zone checks,
                // which may move the window.
                lastWindowPosition = new Point(Left, Top);
                EnsureWindowWithinScreen();
                CheckAndHandleSnapZone();
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            SetWindowAlwaysOnTop();
            // Global Hotkey Hook
            HookGlobalHotkey();

            // A fendano:// link that started the app is handled once, now that this window exists.
            string pendingDeepLink = App.PendingDeepLink;
            // The link is cleared before it is dispatched so it is handled only once.
            App.PendingDeepLink = null;
            if (!string.IsNullOrEmpty(pendingDeepLink))
                Dispatcher.BeginInvoke(new Action(() => App.HandleDeepLink(pendingDeepLink)), DispatcherPriority.Background);

            // Analytics setup errors are logged and do not stop loading.
            try { InitializeMixpanel(); }
            catch (Exception ex) { ExceptionLogger.Log("[Mixpanel] init failed", ex, clsHelper.MessageDisplayLevel.Warning); }
            // Snapshot the current plan on every launch.
            _ = Dispatcher.BeginInvoke(
                new Action(() => _ = TrackSubscriptionSnapshotAsync("startup")),
                DispatcherPriority.Background);
        }

        /// <summary>Re-applies the remaining-minutes indicators on the overlay (UI thread).</summary>
        public static void RefreshBalanceIndicator()
        {
            Application app = Application.Current;
            // May be called from any thread; the update is sent to the UI dispatcher and skipped
            // silently once shutdown has started.
            if (app == null || app.Dispatcher == null || app.Dispatcher.HasShutdownStarted)
                return;

            app.Dispatcher.BeginInvoke(new Action(() => ApplyBalanceIndicator(app)), DispatcherPriority.Background);
        }

        private static void ApplyBalanceIndicator(Application app)
        {
            try
            {
                // Does nothing if no overlay window is open.
                frmRecord window = app.Windows.OfType<frmRecord>().FirstOrDefault();
                if (window == null)
                    return;

                // A free cycle needs the free plan and a known cycle end date.
                bool isFreeCycle = clsHelper.IsFreePlan && clsHelper.defaultPlanCycleEnd != DateTime.MinValue;
                double usedSeconds = clsHelper.LiveAudioSecondUsed;
                // A zero quota from the server forces the Empty state whatever the usage says.
                ucBalanceIndicator.BalanceState state = clsHelper.HasFetchedZeroQuota
                    ? ucBalanceIndicator.BalanceState.Empty
                    : ucBalanceIndicator.Evaluate(usedSeconds, clsHelper.defaultPlanMinute, isFreeCycle);
                // Used time is rounded down to whole minutes: 60 plan minutes with 754 s used
                // gives 60 - 12 = 48 left, and the result never goes below 0.
                int minutesLeft = Math.Max(0, (int)clsHelper.defaultPlanMinute - (int)(usedSeconds / 60d));
                window.BalanceQuick.Apply(state, minutesLeft);
                window.BalanceNormal.Apply(state, minutesLeft);
                // Layout is updated first so the screen bounds check sees the indicator's new
                // size.
                window.UpdateLayout();
                window.EnsureWindowWithinScreen();
                ExceptionLogger.Log($"[BALANCE] state={state} left={minutesLeft}min used={clsHelper.defaultAudioSecondUsed:F0}s/{clsHelper.defaultPlanMinute * 60d:F0}s", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[BALANCE] refresh failed", ex, clsHelper.MessageDisplayLevel.Warning);
            }
        }

        private void InitializeMixpanel()
        {
            // Creates a new client each time and sends the app-opened event; EnsureMixpanel
            // creates one only when missing and sends no events.
            Mixpanel = new FendaNo.Helper.MixpanelService(GetMixpanelToken());
            CurrentUserId = GetOrCreateUserId();
            Mixpanel.IdentifyUser(CurrentUserId);
            Mixpanel.TrackAppOpenedAsync();

            // First-run / install detection - fires install + first_app_opened once per machine.
            if (IsFirstRun())
            {
                Mixpanel.TrackAppInstalledAsync();
                Mixpanel.TrackFirstAppOpenedAsync();
                SaveFirstRunFlag();
            }
        }

        /// <summary>Creates the Mixpanel client if it does not exist yet. Idempotent.</summary>
        public static void EnsureMixpanel()
        {
            if (Mixpanel != null) return;
            try
            {
                Mixpanel = new FendaNo.Helper.MixpanelService(GetMixpanelToken());
                CurrentUserId = GetOrCreateUserId();
                Mixpanel.IdentifyUser(CurrentUserId);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[Mixpanel] EnsureMixpanel failed", ex, clsHelper.MessageDisplayLevel.Warning);
            }
        }

        /// <summary>Fetches the account info and records a snapshot of the active plan.</summary>
        public static async Task TrackSubscriptionSnapshotAsync(string trigger)
        {
            try
            {
                // Skips the fetch when not signed in (no token or no positive user id).
                if (string.IsNullOrWhiteSpace(clsHelper.defaultJWTToken) || clsHelper.defaultUserId <= 0)
                    return;
                FendaNo.Model.ResponseModel response = await APIHelper.UserAccountInfo();
                // The account data must be a JSON array of plans; any other shape is ignored
                // without logging.
                if (response == null || response.StatusCode != 200 || response.Data is not System.Text.Json.JsonElement je ||
                    je.ValueKind != System.Text.Json.JsonValueKind.Array) return;
                var currentPlan = System.Text.Json.JsonSerializer
                    .Deserialize<List<SubscriptionPlanInfo>>(je.GetRawText())?
                    .FirstOrDefault(p => string.Equals(p.Status, "Active", StringComparison.OrdinalIgnoreCase));
                if (currentPlan == null) return;
                await TrackSubscriptionSnapshotAsync(currentPlan, trigger);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log($"[Mixpanel] subscription snapshot ({trigger}) fetch failed", ex, clsHelper.MessageDisplayLevel.Warning);
            }
        }

        /// <summary>Caches the plan usage, refreshes the balance indicator and records the plan
        /// on the Mixpanel user profile.</summary>
        public static async Task TrackSubscriptionSnapshotAsync(FendaNo.Model.SubscriptionPlanInfo currentPlan, string trigger)
        {
            try
            {
                if (currentPlan == null) return;
                if (!string.IsNullOrEmpty(currentPlan.CurrentPlanInfo))
                    clsHelper.DefaultAnalysisCode = currentPlan.CurrentPlanInfo;
                int totalMinutes = currentPlan.PlanMinute;
                int usedSeconds = (int)currentPlan.AudioSecondUsed;
                // Minutes are rounded down: 119 s counts as 1 minute.
                int usedMinutes = usedSeconds / 60;
               
                // Refresh balance indicator due to subscription snapshot
                clsHelper.CacheUsageSnapshot(usedSeconds, totalMinutes, currentPlan.EndDate,
                    currentPlan.WeeklyTimeSaved, currentPlan.PlanWordTranscribeCount);
                RefreshBalanceIndicator();

                // The free-usage warning runs only after a dictation, not on startup snapshots.
                if (trigger == "post_dictation")
                    clsHelper.MaybeWarnFreeUsage(TimeUtil.CalculatePercent(usedSeconds, totalMinutes * 60),
                        Math.Max(0, totalMinutes - usedMinutes), currentPlan.EndDate);
                // The renewal card checks the Pro plan code, the trial/grace flags and its own
                // once-per-expiry key itself.
                clsHelper.MaybeWarnProExpiry(currentPlan.EndDate, currentPlan.IsTrialPeriod, currentPlan.IsGracePeriod);

                // Analytics may not be set up yet when this runs, so it is created here if
                // missing.
                EnsureMixpanel(); // self-heal
                if (Mixpanel == null) return;
                // Falls back to the cached plan code when the plan has none.
                string planCode = !string.IsNullOrEmpty(currentPlan.CurrentPlanInfo)
                    ? currentPlan.CurrentPlanInfo : clsHelper.DefaultAnalysisCode;
                if (string.IsNullOrEmpty(planCode))
                {
                    ExceptionLogger.Log($"[Mixpanel] subscription snapshot ({trigger}) skipped — no plan code, cannot tell Pro from Free", null, clsHelper.MessageDisplayLevel.Warning);
                    return;
                }
                // A code starting with "P-" in any case maps to Pro; every other code maps to
                // Free.
                string mpPlan = planCode.StartsWith("P-", StringComparison.OrdinalIgnoreCase) ? "Pro" : "Free";
                await Mixpanel.TrackSubscriptionChangeAsync(mpPlan, currentPlan.EndDate.ToString("o"), currentPlan.Status, usedMinutes, totalMinutes);
                Mixpanel.SetUserProfileAsync(mpPlan.ToLowerInvariant());
                ExceptionLogger.Log($"[Mixpanel] subscription snapshot ({trigger}) plan={mpPlan} status={currentPlan.Status} used={usedMinutes}/{totalMinutes}min", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log($"[Mixpanel] subscription snapshot ({trigger}) track failed", ex, clsHelper.MessageDisplayLevel.Warning);
            }
        }

        // ==================== MIXPANEL CONFIGURATION ====================

        private static string GetMixpanelToken()
        {
            return "YOUR_MIXPANEL_TOKEN";
        }

        /// <summary>Path of the app's config.ini.</summary>
        private static string GetAnalyticsIniPath()
        {
            // The path is rebuilt from AppFolderPath on each call, so it follows any change to
            // that folder.
            return Path.Combine(clsHelper.AppFolderPath, "config.ini");
        }
    }
}
