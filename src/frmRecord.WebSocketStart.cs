using System.Collections.Concurrent; // For thread-safe queues
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets; // ✅ For Realtime ASR connection
using System.Text;
using System.Threading.Channels; // For low-latency chunk queue
using WinForms = System.Windows.Forms;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FendaNo.Helper;
using static FendaNo.clsHelper;
using Size = System.Windows.Size;


namespace FendaNo
{
    /// <summary>
    /// Interaction logic for frmRecord.xaml
    /// </summary>
    public partial class frmRecord : Window
    {
        /// <summary>
        /// Order matters: auth markers are checked first, then quota, then permanent, because the
        /// broad permanent marker "auth" would otherwise swallow "authentication failed" and turn a
        /// recoverable token expiry into a permanent error.
        /// </summary>
        private static WsErrorClass ClassifyWebSocketError(string message)
        {
            string m = (message ?? string.Empty).ToLowerInvariant();

            // Authentication failures are recoverable with a fresh token.
            string[] authMarkers = { "4401", "jwt expired", "authentication failed" };
            foreach (string marker in authMarkers)
                if (m.Contains(marker)) return WsErrorClass.AuthExpired;

            // Quota exhaustion must NOT be classified as a generic permanent error:
            // the bootstrap path shows the paywall for it instead.
            string[] exhaustedMarkers = { "free_plan_minutes_exhausted", "free plan minutes", "upgrade to pro" };
            foreach (string marker in exhaustedMarkers)
                if (m.Contains(marker))
                {
                    // Side effect: classifying a quota message also records the exhausted quota
                    // globally, so the classifier must not be called for messages that are only
                    // being logged.
                    clsHelper.MarkFreeQuotaExhausted();
                    return WsErrorClass.SubscriptionExhausted;
                }

            // Substring matching on lowercased text: "invalid" or "policy" anywhere in the message
            // counts as permanent, and anything unmatched, including null or empty, falls through
            // to Transient.
            string[] permanentMarkers = { "1008", "policy", "session not found", "unknown field",
                "must be", "invalid", "unauthorized", "forbidden", "auth",
                "sample_rate", "chunk_duration_ms", "model cannot be empty", "prompt resolution failed" };
            foreach (string marker in permanentMarkers)
                if (m.Contains(marker)) return WsErrorClass.Permanent;

            return WsErrorClass.Transient;
        }

        /// <summary>
        /// Resume the current websocket mic path directly. If no capture exists yet, start a
        /// fresh session instead.
        /// </summary>
        private void StartWebSocketMicResume()
        {
            try
            {
                if (_webSocketWaveIn != null)
                {
                    try
                    {
                        _webSocketWaveIn.StartRecording();
                    }
                    catch (InvalidOperationException stale)
                    {
                        // The device may still be mid-stop: stop the stale capture and retry
                        // once rather than opening a second capture on the same device.
                        ExceptionLogger.Log(
                            $"[WS] Mic resume '{stale.Message}' — stopping stale capture and retrying once",
                            level: MessageDisplayLevel.Warning);
                        // StopRecording may itself throw on a half-stopped device; that is ignored
                        // so the single retry still runs, and a second failure escapes to the
                        // outer catch.
                        try { _webSocketWaveIn.StopRecording(); } catch { }
                        _webSocketWaveIn.StartRecording();
                    }
                    ExceptionLogger.Log("[WS] Mic resumed",
                        level: MessageDisplayLevel.Info);
                }
                else
                {
                    // No mic exists yet → create it properly (spawns loops) instead of resuming a dead device
                    StartWebSocketSessionAsync();
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[WS] Mic resume FAILED", ex, clsHelper.MessageDisplayLevel.Error);
                // Any resume failure, including the retry throwing, tears down the websocket
                // session.
                FailWebSocket(null);
            }
        }

        /// <summary>
        /// Opens the session mic ahead of the socket. The prewarmed capture is reused unless it is
        /// marked for rebuild, bound to another device or captured at another sample rate than the
        /// realtime setting; the whole session is also written to
        /// the WAV the file fallback uploads. A call from a superseded session does nothing.
        /// </summary>
        private void StartWebSocketMicEarly(int sessionGen)
        {
            if (sessionGen != Volatile.Read(ref _wsSessionGen)) return;

            int idx = ResolveCaptureDeviceIndex();
            if (_webSocketWaveIn == null || _micNeedsRebuild || _webSocketWaveInDeviceIndex != idx
                || _webSocketWaveIn.WaveFormat.SampleRate != RealtimeSttOptions.EffectiveSampleRate)
            {
                ForceDisposeWebSocketMic();
                var capture = new WasapiVoiceCapture(idx, RealtimeSttOptions.EffectiveSampleRate);
                capture.InitializeDevice();
                _webSocketWaveIn = capture;
                _webSocketWaveInDeviceIndex = idx;
                _micNeedsRebuild = false;
            }

            DisposeWaveWriterSafe();
            GenerateUniqueAudioFileNames();
            _webSocketWaveWriter = new NAudio.Wave.WaveFileWriter(_audioFilePath, _webSocketWaveIn.WaveFormat);
            BeginAudioCompare(_webSocketWaveIn);
            // A detector left running by the last session is reported and closed first.
            try { _bleedDetector?.StopAndReport("session"); _bleedDetector?.Dispose(); } catch { }
            _bleedDetector = new SpeakerBleedDetector();
            _bleedDetector.Start();

            // Removed before added, so a reused capture keeps one subscription each.
            _webSocketWaveIn.DataAvailable -= WebSocketWaveIn_DataAvailable;
            _webSocketWaveIn.RecordingStopped -= WebSocketWaveIn_Stopped;
            _webSocketWaveIn.DataAvailable += WebSocketWaveIn_DataAvailable;
            _webSocketWaveIn.RecordingStopped += WebSocketWaveIn_Stopped;
            try
            {
                _webSocketWaveIn.StartRecording();
            }
            catch (UnauthorizedAccessException)
            {
                HandleMicAccessDenied();
                return;
            }

            Dispatcher.BeginInvoke(new Action(PlayStartSoundAndStartTimer), DispatcherPriority.Send);
            Dispatcher.BeginInvoke(new Action(EnsureDeviceWatcherStarted));
            // The mic check runs apart from the start, as the file path does it.
            _ = Task.Run(CancelQuickRecordingOnMicrophoneStatus);
            ExceptionLogger.Log($"[WS] Mic started early (device {idx}, {_webSocketWaveIn.WaveFormat.SampleRate} Hz)", level: MessageDisplayLevel.Info);
        }

        /// <summary>
        /// Start WebSocket-based ASR session (Android WebSocketManager.startSessionPromise parity).
        /// Sequence: mic → JWT pre-flight → connect JSON session.config.
        /// </summary>
        private async Task StartWebSocketSessionAsync()
        {
            // Every new session bumps the generation; the early mic start receives this value to
            // tell its own session from a newer one.
            int sessionGen = Interlocked.Increment(ref _wsSessionGen);
            SnapshotRealtimeAudioConfig();
            try
            {
                ExceptionLogger.Log("[WS] 🔌 SESSION START → Initializing", null, clsHelper.MessageDisplayLevel.Info);

                _isStopping = false;
                _sessionCancelled = false;
                _micStopRequested = false; // New session → a fresh mic is allowed to resume again
                _wsAudioSealed = false;    // New session → previous send loop's drain is finished
                _wsPaused = false; // New session → audio should flow

                // Mic is independent of the WebSocket → start it NOW so connecting, the JWT
                // refresh and session.config all run while the user is already talking.
                var micStartTask = Task.Run(() => StartWebSocketMicEarly(sessionGen));

                // JWT pre-flight before the connect: an expired token would only produce a
                // dead connect attempt.
                if (!await clsHelper.EnsureFreshTokenAsync("ws-preflight"))
                {
                    // Pre-flight ended this record start: the dead token never reaches the
                    // wire, sign-in takes over.
                    ExceptionLogger.Log(
                        "[JWT-REFRESH] pre-flight FAILED at record start — aborting before mic, routing to sign-in",
                        level: MessageDisplayLevel.Warning);
                    Dispatcher.Invoke(() =>
                    {
                        clsHelper.ShowMessage(
                            "Your session has expired. Please sign in again.",
                            clsHelper.MessageDisplayLevel.Error, 5);
                        clsHelper.OpenLoginWindow();
                        try { BottomPanelHide(); } catch { }
                        try { UpdateOverlayUI(clsHelper.RecordingState.Idle); } catch { }
                        try { UpdateQuickRecordingUI(clsHelper.QuickRecordingState.Idle); } catch { }
                    });
                    ForceDisposeWebSocketMic();
                    DisposeWaveWriterSafe();
                    DeleteOutputFileIfExists(_audioFilePath);
                    return;
                }

                // Shortcut test on the setup wizard's shortcut page: bring the window up and
                // tell the wizard it is listening.
                if (clsHelper.isSetupWizardOpen && clsHelper.setupWizardCurrentPageIndex == 3)
                {
                    try
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (!IsVisible) Show();
                            Topmost = true;
                            ReassertTopmost();
                        });
                    }
                    catch { }
                    frmSetupWizard.SetShortcutPreviewListening();
                }

                _wsHealthy = false;
                _serverReady = false;
                _isCommitted = false;
                _waitingForCommitTranscript = false;

                // Per-session segment scratchpad (no StringBuilder → no global caps).
                _finalSegments.Clear();
                DictionaryStore.ClearWordConfidence();
                _interimTranscript = string.Empty;

                // Reset the transcript-arrival latches.
                _finalTranscriptArrived = false;
                _lastDeltaAtUtc = default;
                Interlocked.Exchange(ref _deltaFrameCount, 0);

                _wsCts = new CancellationTokenSource();
                var bootstrapCts = _wsCts;
                // Holds up to 750 audio chunks; when the sender falls behind, the oldest chunk is
                // dropped so live audio stays current at the cost of losing early audio.
                _wsChannel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(750)
                {
                    SingleReader = true,
                    SingleWriter = true,
                    FullMode = BoundedChannelFullMode.DropOldest // 🔥 Prioritize low latency
                });

                // RunContinuationsAsynchronously keeps awaiting code from running inline on the
                // thread that completes these, such as the receive loop.
                _finalReceived   = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _sessionReadyTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _commitAcked     = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _micStoppedTcs   = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _relayCapsTcs    = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                // ✅ Local Voice Activity buffer resets
                _maxAudioRms = 0f;
                _voicedFrameCount = 0;
                _speechLevels.Reset();
                _lastServerAudioDurS = -1f;

                // ✅ Telemetry map resets
                _lastChunksMatch = 0;

                // ✅ Relay feature flags reset for this session.
                _relaySupportsFirstWordRetry = false;
                _relaySupportsRetryComparison = false;
                _relaySupportsRetryRace = false;
                _relaySupportsParallelStart = false;
                _relayMaxConnections = 0;
                _wsRelayRetryActive = false;
                // The final-transcript wait starts at the reconnect backoff ceiling until the
                // relay reports otherwise.
                _wsFinalWaitTimeoutMs = WS_RECONNECT_BACKOFF_MAX_MS;
                _wsReplayBuffer = new ConcurrentQueue<string>();
                _replayEnqueueCount = 0;

                // Reset the start/stop claim to 0 so the connect and the stop path can race for it
                // again: 1 means start claimed it, 2 means stop did.
                Interlocked.Exchange(ref _startClaim, 0);
                Interlocked.Exchange(ref _totalChunksSent, 0);
                Interlocked.Exchange(ref _totalChunksGenerated, 0);
                _wsReconnecting = false;
                _wsFailedMidRecording = false;
                _transcriptionSessionId = null;

                // Network changes drive reconnection while recording.
                SubscribeNetworkChange();

                ExceptionLogger.Log("\n[WS-FLOW] ▶ STEP 2: AWAIT MIC READY");
                // The mic must be ready before connecting; if the early start threw, the exception
                // surfaces here and reaches the outer catch.
                await micStartTask;

                ExceptionLogger.Log("\n[WS-FLOW] ▶ STEP 3: WS CONNECT (bootstrap)");

                string wsUrl = defaultRealtimeRelayUrl + "?access_token=" +
                               Uri.EscapeDataString(defaultJWTToken);

                // Create debug session for HTTP 400 capture ✅
                _wsDebugSessionId = WsDebugStore.StartSession(
                    defaultRealtimeRelayUrl + "?access_token=***",
                    new Dictionary<string, object> { ["userId"] = defaultUserId, ["lang"] = "en" });

                // ========= CONNECT =========
                // Bootstrap-only retry: covers a stale first attempt and a short burst of
                // failures while the network settles.
                WebSocket? connectedWs = null;
                Exception? lastConnectError = null;
                Stopwatch? connectStart = null;
                bool didBootstrapTokenRefresh = false;

                // At most three connect attempts; a cancelled session or a stop-path claim of 2
                // ends the start silently before each one.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    // 2 = the stop path has claimed the session
                    if (_sessionCancelled ||
                        Volatile.Read(ref _startClaim) == 2)
                        return;

                    _ws = new ClientWebSocket();
                    // No proxy is used, so the connection goes straight to the relay host warmed
                    // by the prewarm.
                    _ws.Options.Proxy = null!;
                    _ws.Options.SetRequestHeader("Authorization", "Bearer " + defaultJWTToken);
                    _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

                    // Each attempt gets its own 6s timeout, linked to the session token so
                    // cancelling the session also ends a pending connect.
                    using var connectCts =
                        new CancellationTokenSource(TimeSpan.FromMilliseconds(6000));
                    using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                        bootstrapCts.Token, connectCts.Token);

                    connectStart = Stopwatch.StartNew();
                    try
                    {
                        await _ws.ConnectAsync(new Uri(wsUrl), linkedCts.Token);
                        connectStart.Stop();
                        connectedWs = _ws;
                        lastConnectError = null;
                        WsDebugStore.MarkOpen(_wsDebugSessionId);
                        if (attempt > 1)
                            ExceptionLogger.Log($"[WS-SESSION-RETRY] Connected on attempt {attempt}",
                                level: MessageDisplayLevel.Info);
                        break;
                    }
                    catch (OperationCanceledException ocEx)
                    {
                        connectStart.Stop();
                        lastConnectError = ocEx;
                        ExceptionLogger.Log(
                            $"[WS-SESSION-RETRY] Attempt {attempt}/3 TIMEOUT after {connectStart.ElapsedMilliseconds}ms",
                            level: MessageDisplayLevel.Warning);
                        WsDebugStore.RecordInfo(_wsDebugSessionId, "connect.retry",
                            $"attempt {attempt}/3 TIMEOUT after {connectStart.ElapsedMilliseconds}ms");

                        try { _ws?.Abort(); } catch { }
                        try { _ws?.Dispose(); } catch { }
                        _ws = null;

                        // A timeout only retries when the session itself is still live; a
                        // cancelled session returns without failing the UI.
                        if (bootstrapCts.IsCancellationRequested)
                            return;
                    }
                    catch (Exception connEx)
                    {
                        connectStart.Stop();
                        lastConnectError = connEx;
                        ExceptionLogger.Log(
                            $"[WS-SESSION-RETRY] Attempt {attempt}/3 failed: {connEx.Message}",
                            level: MessageDisplayLevel.Warning);
                        WsDebugStore.RecordInfo(_wsDebugSessionId, "connect.retry",
                            $"attempt {attempt}/3 failed after {connectStart.ElapsedMilliseconds}ms: {connEx.Message}");

                        try { _ws?.Abort(); } catch { }
                        try { _ws?.Dispose(); } catch { }
                        _ws = null;

                        WsErrorClass errClass = ClassifyWebSocketError(connEx.Message);
                        // Only one token refresh per bootstrap; a second auth failure is treated
                        // like a transient one and simply retried.
                        if (errClass == WsErrorClass.AuthExpired && !didBootstrapTokenRefresh)
                        {
                            didBootstrapTokenRefresh = true;
                            try
                            {
                                bool refreshedEarly = await clsHelper.RefreshJwtAtDayStartAsync("unknown");
                                ExceptionLogger.Log($"[WS-SESSION-RETRY] Auth-expired during bootstrap → JWT refresh {(refreshedEarly ? "success" : "failed")}",
                                    level: MessageDisplayLevel.Info);
                                // The URL carries the token, so it is rebuilt after a refresh; the
                                // Authorization header is rebuilt on each new socket.
                                wsUrl = defaultRealtimeRelayUrl + "?access_token=" +
                                        Uri.EscapeDataString(defaultJWTToken);
                            }
                            catch (Exception refreshEx)
                            {
                                ExceptionLogger.Log("[WS-SESSION-RETRY] Bootstrap JWT refresh threw", refreshEx,
                                    level: MessageDisplayLevel.Warning);
                            }
                            // Next attempt uses the refreshed token regardless of refresh outcome.
                        }
                        else if (errClass == WsErrorClass.Permanent ||
                                 errClass == WsErrorClass.SubscriptionExhausted)
                        {
                            // Not a network hiccup — retrying won't change the answer.
                            break;
                        }
                    }

                    if (attempt < 3)
                    {
                        // Exponential backoff 800ms then 1600ms (attempt 1 → 800, attempt 2 →
                        // 1600), capped at WS_RECONNECT_BACKOFF_BASE_MS; no delay follows the
                        // third attempt since the loop ends there.
                        int backoff = Math.Min(800 * (1 << (attempt - 1)), WS_RECONNECT_BACKOFF_BASE_MS);
                        try
                        {
                            await Task.Delay(backoff, bootstrapCts.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                    }
                }

                if (connectedWs == null)
                {
                    ExceptionLogger.Log(
                        $"[WS-SESSION] All 3 bootstrap attempts failed → {lastConnectError?.Message ?? "unknown"}",
                        level: MessageDisplayLevel.Error);
                    // A bootstrap that fails because the user's quota is exhausted must NOT fall through
                    // to FailWebSocket. Abort and show the hard-cap paywall instead.
                    if (ClassifyWebSocketError(lastConnectError?.Message) == WsErrorClass.SubscriptionExhausted)
                    {
                        ExceptionLogger.Log("[WS] Bootstrap failed due to subscription exhaustion — aborting and triggering paywall", null, MessageDisplayLevel.Warning);
                        _sessionCancelled = true;
                        await DisposeAll(false);
                        await Dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                _IsQuickRecording = false;
                                _isNormalRecording = false;
                                ResetUIAfterTranscription();
                                string? rawBody = lastConnectError?.Message;
                                // A JSON body or an empty message is replaced by a fixed notice;
                                // plain-text server messages are logged as they are.
                                string capMessage = string.IsNullOrWhiteSpace(rawBody) || rawBody.TrimStart().StartsWith("{")
                                    ? "Your free plan minutes are exhausted. Please upgrade to continue recording."
                                    : rawBody;
                                ExceptionLogger.Log("[HARD-CAP] server refused the clip: " + capMessage, null, MessageDisplayLevel.Warning);
                                clsHelper.ShowHardCapCard();
                            }
                            catch (Exception capEx)
                            {
                                ExceptionLogger.Log("[WS] bootstrap exhausted UI reset failed", capEx, MessageDisplayLevel.Warning);
                            }
                        });
                        return;
                    }

                    FailWebSocket("Bootstrap connect failed");
                    return;
                }

                // Claim the session (0 → 1) unless the stop path already claimed it (2).
                var sessionCts = _wsCts;
                // Claim step: CompareExchange moves _startClaim from 0 to 1 only if still 0; a
                // value of 2 means the stop path owns the session, so this path must not start the
                // loops on it.
                if (sessionCts == null ||
                    sessionCts.IsCancellationRequested ||
                    _sessionCancelled ||
                    Interlocked.CompareExchange(ref _startClaim, 1, 0) == 2)
                {
                    ExceptionLogger.Log(
                        "[WS-SESSION] Connect resolved but session cancelled/disposed or the stop path already took over",
                        level: MessageDisplayLevel.Warning);
                    return;
                }

                // A connect that resolves after stop still sends the config and commits on
                // this socket.
                if (_isStopping)
                {
                    ExceptionLogger.Log(
                        "[WS-SESSION] Connect resolved after stop — committing on this socket instead of reconnecting (Android awaits startSessionPromise)",
                        level: MessageDisplayLevel.Info);
                }

                if (connectedWs.State != WebSocketState.Open)
                {
                    ExceptionLogger.Log($"[WS-SESSION] Connection failed. State: {connectedWs.State}", level: MessageDisplayLevel.Error);
                    FailWebSocket("Failed to connect");
                    return;
                }

                ExceptionLogger.Log(
                    $"\n[WS-FLOW] ▶ STEP 4: WS CONNECTED in {connectStart.ElapsedMilliseconds}ms — sending session.config",
                    level: MessageDisplayLevel.Info);

                // Start receive loop ✅
                _wsHealthy = true;
                _recordingStartedAt = DateTime.UtcNow;
                // Both loops run on the session token captured here, so a later session's new
                // source does not keep them alive.
                _ = Task.Run(() => ReceiveLoopAsync(sessionCts.Token));

                // Start continuous WebSocket chunk sender thread ✅
                _wsSendTask = Task.Run(() => WsSendLoop(sessionCts.Token));

                // When a relay retry is wanted, wait briefly for the relay's capabilities
                // (session.created) before sending session.config.
                bool wantRelayRetry = clsHelper.defaultRealtimeParallelStartEnabled ||
                                      clsHelper.defaultRealtimeFirstWordRetryEnabled;
                TaskCompletionSource<bool>? capsTcs = _relayCapsTcs;
                // Waits at most WS_RELAY_CAPS_WAIT_MS for capabilities, and only when a retry
                // feature is on; after a timeout the config is still sent without them.
                if (wantRelayRetry && capsTcs != null && !capsTcs.Task.IsCompleted)
                {
                    try
                    {
                        await Task.WhenAny(capsTcs.Task, Task.Delay(WS_RELAY_CAPS_WAIT_MS, sessionCts.Token));
                    }
                    catch (OperationCanceledException) { /* session aborted while waiting */ }

                    if (!capsTcs.Task.IsCompleted)
                    {
                        ExceptionLogger.Log(
                            $"[WS-RETRY] No session.created within {WS_RELAY_CAPS_WAIT_MS}ms — sending plain session.config",
                            level: MessageDisplayLevel.Warning);
                    }
                }

                var configJson = BuildSessionConfigJson(0, 0, wantRelayRetry);
                await SendJsonRaw(configJson, sessionCts.Token);
                ExceptionLogger.Log(
                    $"[WS-SESSION] ✅ session.config sent ({configJson.Length} bytes), send/receive loops running",
                    level: MessageDisplayLevel.Info);

                var readyWatchTcs = _sessionReadyTcs;
                // Watchdog: if session.ready has not come 12s after the config, a reconnect is
                // triggered unless the session is stopping or cancelled.
                _ = Task.Run(async () =>
                {
                    if (readyWatchTcs == null) return;
                    Task cfgTimeout;
                    try { cfgTimeout = await Task.WhenAny(readyWatchTcs.Task,
                                        Task.Delay(12000, sessionCts.Token)); }
                    catch (OperationCanceledException) { return; }
                    if (!ReferenceEquals(cfgTimeout, readyWatchTcs.Task) && !_serverReady && !_isStopping && !_sessionCancelled)
                    {
                        ExceptionLogger.Log(
                            "[WS-SESSION] session.ready not received within 12000ms of connect — reconnecting (Android folds the config timeout into its bootstrap retry loop, not a one-shot fallback)",
                            level: MessageDisplayLevel.Warning);
                        TriggerWebSocketReconnect("Initial session.ready timeout");
                    }
                });
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[WS-SESSION] ❌ Session start failed", ex, clsHelper.MessageDisplayLevel.Error);
                HandleWebSocketFailureMidRecording("Session start error: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Pre-warms the TCP connection (DNS + TLS) during the recorder startup window
        /// so the real WebSocket upgrade lands on a hot connection.
        /// One-time per process.
        /// </summary>
        private async Task PrewarmRealtimeConnectionAsync()
        {
            // The flag is set before any await, so a second call from the same thread returns at
            // once; a failed warm-up is never attempted again.
            if (_realtimePrewarmStarted) return;
            _realtimePrewarmStarted = true;
            RealtimeSttOptions.RefreshCountryAsync(true);
            var relayUri = new Uri(defaultRealtimeRelayUrl);
            string relayHost = relayUri.Host;
            try
            {
                using var tcp = new System.Net.Sockets.TcpClient();
                // Bound the TCP connect with a 5s timeout.
                var connectTask = tcp.ConnectAsync(relayHost, relayUri.Port);
                var timeoutTask = Task.Delay(5000);
                // The timed-out connect task is left running; the using on tcp closes it when the
                // method returns.
                if (await Task.WhenAny(connectTask, timeoutTask) != connectTask)
                {
                    ExceptionLogger.Log("[WS-PREWARM] Connect timed out (non-fatal)", level: MessageDisplayLevel.Info);
                    return;
                }
                await connectTask;
                // Complete the TLS handshake before disposing; the SslStream owns the
                // NetworkStream and both are disposed when this method unwinds.
                using var ssl = new System.Net.Security.SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
                await ssl.AuthenticateAsClientAsync(relayHost);
                ExceptionLogger.Log("[WS-PREWARM] DNS+TLS warmed for " + relayHost,
                    level: MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                // Warming is a courtesy; the real connect's own timeout still governs the session.
                ExceptionLogger.Log("[WS-PREWARM] Warm-up failed (non-fatal)", ex, level: MessageDisplayLevel.Info);
            }
        }

        /// <summary>
        /// One-time WasapiVoiceCapture device initialization during the recorder-startup window,
        /// so the first recording does not pay for opening the device. The prewarmed capture is
        /// only published when no recording has opened its own capture meanwhile.
        /// </summary>
        private void PrewarmMicrophone()
        {
            if (_micPrewarmStarted) return;
            _micPrewarmStarted = true;
            // Device init runs off the UI thread because it is slow.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    int idx = ResolveCaptureDeviceIndex();
                    var capture = new FendaNo.Helper.WasapiVoiceCapture(idx, RealtimeSttOptions.EffectiveSampleRate);
                    capture.InitializeDevice();   // heavy work, no recording started
                    // publish atomically: only if no session is live, so we never
                    // pull a device out from under a recording opening its own
                    if (System.Threading.Interlocked.CompareExchange(ref _webSocketWaveIn, capture, null) != null)
                    {
                        try { capture.Dispose(); } catch { }
                        ExceptionLogger.Log(
                            $"[MIC-PREWARM] Discarded — a recording already opened its own capture during the {sw.ElapsedMilliseconds}ms warm-up",
                            level: MessageDisplayLevel.Info);
                    }
                    else
                    {
                        _webSocketWaveInDeviceIndex = idx;
                        _micNeedsRebuild = false;
                        ExceptionLogger.Log(
                            $"[MIC-PREWARM] Warm-up (including device initialization) succeeded in {sw.ElapsedMilliseconds}ms",
                            level: MessageDisplayLevel.Info);
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log("[MIC-PREWARM] Warm-up failed (non-fatal)", ex, clsHelper.MessageDisplayLevel.Warning);
                }
            });
        }

        /// <summary>
        /// Write the per-stage stop timings to the session debug metadata.
        /// Fire-and-forget on a background thread so the commit path is never delayed
        /// by the debug write.
        /// </summary>
        private void SaveStopMetadata(long tailMs, long drainMs, long queueMs,
            long reconnectMs, long totalMs, long chatCcMs, long recoveryMs, long fallbackMs,
            long serverTranscribeMs)
        {
            // Snapshot the id now, since a new session may replace _wsDebugSessionId before the
            // background write runs.
            string sessionIdSnap = _wsDebugSessionId;
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var meta = new Dictionary<string, object>
                    {
                        ["stop_tail_ms"] = tailMs,
                        ["stop_drain_ms"] = drainMs,
                        ["stop_queue_ms"] = queueMs,
                        ["stop_reconnect_ms"] = reconnectMs,
                        ["stop_total_ms"] = totalMs,
                        ["chat_completion_ms"] = chatCcMs,
                        ["recovery_ms"] = recoveryMs,
                        ["fallback_ms"] = fallbackMs,
                        ["server_transcribe_ms"] = serverTranscribeMs
                    };
                    WsDebugStore.SetRequestMeta(sessionIdSnap, meta);
                }
                catch { /* diagnostics never disturb transcription */ }
            });
        }

        /// <summary>
        /// Returns true when transcript deltas received after the commit have gone quiet
        /// for settleMs. False when the final task completes first, the timeout expires,
        /// or the session is cancelled.
        /// </summary>
        private async Task<bool> WaitForFinalOrDeltaSettleAsync(
            Task finalTask, int settleMs, int timeoutMs)
        {
            // With no settle window, only the final or the timeout ends the wait, and the result
            // is always false.
            if (settleMs <= 0)
            {
                await Task.WhenAny(finalTask, Task.Delay(timeoutMs));
                return false;
            }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!finalTask.IsCompleted && sw.ElapsedMilliseconds < timeoutMs)
            {
                // A cancelled session must unwind instead of spinning here.
                if (_sessionCancelled)
                {
                    return false;
                }

                var lastDelta = _lastDeltaAtUtc;
                // Deltas count only if they came after the commit and interim text exists, e.g.
                // commit at t, last delta at t+100ms, settleMs 300 → true once t+400ms passes.
                if (lastDelta != default && _commitSentAt != default && lastDelta > _commitSentAt && !string.IsNullOrWhiteSpace(_interimTranscript))
                {
                    var idleMs = (DateTime.UtcNow - lastDelta).TotalMilliseconds;
                    if (idleMs >= settleMs)
                    {
                        return true;
                    }
                }
                // Polls every WS_SETTLE_POLL_MS but wakes at once when the final lands.
                await Task.WhenAny(finalTask, Task.Delay(WS_SETTLE_POLL_MS));
            }

            return false;
        }

    }
}
