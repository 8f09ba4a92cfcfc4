using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FendaNo.Helper;

namespace FendaNo
{
    public partial class frmRecord : Window, System.Windows.Markup.IComponentConnector
    {
        #region WebSocket Methods

        private void StartMaxDurationTimer()
        {
            try
            {
                StopMaxDurationTimer();
                
                int cap = MAX_SESSION_DURATION_MS;
                _maxDurationWasFreeQuota = false;
                if (clsHelper.IsFreePlan && clsHelper.defaultPlanMinute > 0)
                {
                    // Stop when the free budget runs out, so accumulated audio commits + pastes
                    // before the server stops accepting it.
                    var remainingMs = (clsHelper.defaultPlanMinute * 60.0 - clsHelper.LiveAudioSecondUsed) * 1000.0;
                    // Clamped to [0, 1 h] before the int cast, so a large remaining budget cannot
                    // overflow int and overuse cannot go negative.
                    var quotaCap = (int)Math.Max(0, Math.Min(3_600_000d, remainingMs));
                    // The free-plan cap only replaces the fixed ceiling when it is shorter. It is
                    // floored at 1 s so a budget already at or below zero still gives a real timer
                    // interval instead of zero, and the session stops almost at once.
                    if (quotaCap < cap) { cap = Math.Max(quotaCap, 1000); _maxDurationWasFreeQuota = true; }
                }
                // Rounded to whole minutes for the user message, with at least 1. Example: a 90
                // 000 ms cap shows as 2 minutes, and a 20 000 ms cap shows as 1.
                _maxDurationCapMinutes = Math.Max(1, (int)Math.Round(cap / 60000.0));
                ExceptionLogger.Log($"[WS-MAX-DURATION] Armed {cap / 1000}s cap ({(_maxDurationWasFreeQuota ? "free plan remaining minutes" : "fixed session ceiling")}) | planMinute={clsHelper.defaultPlanMinute:F0} used={clsHelper.LiveAudioSecondUsed:F0}s");
                _maxDurationTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(cap)
                };
                _maxDurationTimer.Tick += async (s, e) =>
                {
                    // One-shot: the timer is stopped and cleared first so it cannot fire again
                    // while the awaited stop below is still running.
                    StopMaxDurationTimer();
                    // Copied into locals before any await, because a new session starting during
                    // the stop would rearm the timer and overwrite these fields.
                    var freeQuota = _maxDurationWasFreeQuota;
                    var capMin = _maxDurationCapMinutes;
                    ExceptionLogger.Log(
                        (freeQuota ? "[WS-MAX-DURATION] Free-plan minutes exhausted"
                                   : $"[WS-MAX-DURATION] {capMin} minute session cap reached") +
                        " — auto-stopping; audio so far is still committed and pasted",
                        level: clsHelper.MessageDisplayLevel.Warning);
                    try { ShowTooltip("Recording limit reached — processing your audio", GridQuickMicAnimation, 2, false); } catch { }
                    // The limit is per session (it resets each time recording starts); the
                    // Toast below explains the cap only when it actually fires.

                    bool stopped = false;
                    try
                    {
                        // The quick (hotkey) session is checked first; a normal session is only
                        // stopped when no quick session is recording.
                        if (quickRecordingState == clsHelper.QuickRecordingState.Recording)
                        {
                            await WebSocketQuickRecordingStop();
                            stopped = true;
                        }
                        else if (recordingState == clsHelper.RecordingState.Recording)
                        {
                            await SafeStopRecordingAsync();
                            stopped = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Log("[WS-MAX-DURATION] Auto-stop failed", ex, clsHelper.MessageDisplayLevel.Error);
                    }

                    // Re-read the actual state rather than what the stop path returned:
                    // a blocked stop path must not make the toast promise a paste that
                    // never happened. Both states are checked — quick (hotkey) and
                    // normal (button) sessions differ.
                    if (quickRecordingState == clsHelper.QuickRecordingState.Recording ||
                        recordingState == clsHelper.RecordingState.Recording)
                    {
                        // Recording still active means the stop did not take effect, so no toast
                        // is shown.
                        stopped = false;
                        ExceptionLogger.Log(
                            "[WS-MAX-DURATION] Cap fired but the recording is STILL ACTIVE — " +
                            "stop path was blocked (audioMutex held?); not claiming a paste that never happened",
                            level: clsHelper.MessageDisplayLevel.Warning);
                    }
                    if (stopped)
                    {
                        try
                        {
                            ShowToast(freeQuota
                                    ? "Your free minutes have run out — everything up to that point was transcribed and pasted."
                                    : $"Each session is capped at {capMin} minutes — everything up to that point was transcribed and pasted.",
                                6);
                        }
                        catch { }
                    }
                };
                _maxDurationTimer.Start();
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log( "StartMaxDurationTimer failed", ex, clsHelper.MessageDisplayLevel.Warning);
            }
        }

        private void StopMaxDurationTimer()
        {
            try
            {
                if (_maxDurationTimer != null)
                {
                    _maxDurationTimer.Stop();
                    _maxDurationTimer = null;
                }
            }
            catch { }
        }

        private void SignalWebSocketCancel()
        {
            // The flag is set before taking the transition lock. That lets loops which poll
            // _sessionCancelled, such as the session.ready wait and the reconnect trigger, bail
            // out even while another transition holds the lock.
            _sessionCancelled = true;
            // TrySetCanceled is used because either completion source may already be finished or
            // null; waiters on the final result or on the commit ack get released instead of
            // hanging until their own timeouts.
            try { _finalReceived?.TrySetCanceled(); } catch { }
            try { _commitAcked?.TrySetCanceled(); } catch { }
        }

        // Cancel entry point. Tears the session down immediately without
        // transcribing or pasting; any audio already in flight is discarded.
        public async Task WebSocketQuickRecordingCancel()
        {
            ExceptionLogger.Log("[WS] ⏹ CANCEL REQUESTED", level: clsHelper.MessageDisplayLevel.Info);

            SignalWebSocketCancel();

            // Serialises cancel against start and stop transitions; the lock is always released in
            // the finally block.
            await _sessionTransitionLock.WaitAsync();
            try
            {
                // Cancel the Max-duration ceiling first: a cancel that lost to a racing stop
                // path must not leave this timer armed to "auto-stop" the next session.
                StopMaxDurationTimer();

                // StartSession may still be running. Wait briefly so its state is
                // established; the 1 s cap keeps a hung handshake from blocking cancel.
                var pendingStart = _startSessionTask;
                if (pendingStart != null)
                {
                    try { await Task.WhenAny(pendingStart, Task.Delay(1_000)); }
                    catch { /* already handled */ }
                }

                // Best-effort: finalize the retained session on the server.
                var cancelSessionId = _transcriptionSessionId;
                if (!string.IsNullOrWhiteSpace(cancelSessionId))
                {
                    // The relay-retry flag is passed as the cancel argument, so a cancel-flagged
                    // finalize is sent only when relay retry is active.
                    SendDeferredSessionFinalize(cancelSessionId, _wsRelayRetryActive);
                }

                // Set before teardown so the reconnect trigger and supervisor treat socket errors
                // raised by DisposeAll as intentional and do not start a reconnect.
                _isStopping = true;

                // Audio capture is left running; only the socket and session resources are torn
                // down here.
                await DisposeAll(forceDisposeMic: false);

                _startSessionTask = null;

                try
                {
                    // BeginInvoke queues the idle UI update without waiting, so cancel does not
                    // block on the UI thread while it holds the transition lock.
                    Dispatcher.BeginInvoke(new Action(() => { UpdateQuickRecordingUI(clsHelper.QuickRecordingState.Idle); }));
                }
                catch { }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[WS] CANCEL failed", ex, clsHelper.MessageDisplayLevel.Error);
            }
            finally
            {
                _isStopping = false;
                _sessionTransitionLock.Release();
            }
        }

        // Fire-and-forget session.finalize for the deferred-finalize mode. Opens a
        // separate short-lived WebSocket (not the session's own socket), sends
        // {"type":"session.finalize"}, waits briefly, then closes with 1000. Runs on
        // a background task so the stop/paste path is never blocked.
        private void SendDeferredSessionFinalize(string sessionId, bool cancel = false)
        {
            if (string.IsNullOrWhiteSpace(sessionId)) return;
            // The token is captured now on the caller's thread, so a later refresh does not change
            // which token this finalize uses.
            var jwt = clsHelper.defaultJWTToken;
            _ = Task.Run(async () =>
            {
                System.Net.WebSockets.ClientWebSocket? fws = null;
                try
                {
                    var uri = $"{clsHelper.defaultRealtimeRelayUrl}?access_token={Uri.EscapeDataString(jwt)}&session_id={Uri.EscapeDataString(sessionId)}";
                    fws = new System.Net.WebSockets.ClientWebSocket();
                    fws.Options.Proxy = null;
                    fws.Options.SetRequestHeader("Authorization", "Bearer " + jwt);
                    // The 10 s limit covers only the connect; send and close use no token and are
                    // not bounded by it.
                    using var hitCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    await fws.ConnectAsync(new Uri(uri), hitCts.Token);
                    if (fws.State == System.Net.WebSockets.WebSocketState.Open)
                    {
                        var payload = cancel
                            ? "{\"type\":\"session.finalize\",\"cancel\":true}"
                            : "{\"type\":\"session.finalize\"}";
                        var msg = Encoding.UTF8.GetBytes(payload);
                        await fws.SendAsync(new ArraySegment<byte>(msg), System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None);
                        ExceptionLogger.Log("[WS-DEFERRED-FINALIZE] session.finalize sent for " + sessionId);
                        // Brief pause before closing so the server can take the finalize message
                        // before the socket goes away.
                        try { await Task.Delay(COMPARE_START_DELAY_MS); } catch { }
                        try
                        {
                            await fws.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "deferred-finalize", CancellationToken.None);
                        }
                        catch { }
                        WsDebugStore.MarkClose(_wsDebugSessionId, 1000, "deferred-finalize");
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log("[WS-DEFERRED-FINALIZE] Failed for " + sessionId + ": " + ex.Message, level: clsHelper.MessageDisplayLevel.Warning);
                }
                finally
                {
                    try { fws?.Dispose(); } catch { }
                }
            });
        }

        // Called when the receive loop detects an unexpected close or error.
        // Routes to the reconnect supervisor (which runs fully detached so it never
        // blocks stop/paste on the UI thread) and sets a flag so the main loop knows.
        private void TriggerWebSocketReconnect(string reason)
        {
            // The flags make this a single-flight entry point. Only one supervisor runs at a time,
            // and none starts during stop or after cancel.
            if (_isStopping || _wsReconnecting || _sessionCancelled) return;
            _wsReconnecting = true;
            ExceptionLogger.Log("[WS-RECONNECT] Triggered → " + reason, level: clsHelper.MessageDisplayLevel.Warning);

            // Launch detached supervisor. The main loop is free to keep checking
            // _wsReconnecting on the next frame without blocking.
            _ = Task.Run(() => WebSocketReconnectAndReplayAsync(reason));
        }

        private async Task WebSocketReconnectAndReplayAsync(string reason)
        {
            ExceptionLogger.Log("[WS-RECONNECT] Supervisor started | reason=" + reason, level: clsHelper.MessageDisplayLevel.Info);
            try
            {
                // Marked unhealthy and not ready before the old socket is dropped, so senders stop
                // treating the session as live.
                _wsHealthy = false;
                _serverReady = false;

                // Dispose any half-dead previous socket.
                try { _ws?.Abort(); } catch { }
                try { _ws?.Dispose(); } catch { }
                _ws = null;

                // Cleared before the loop so a permanent failure left over from an earlier
                // reconnect does not abort this one immediately.
                _wsReconnectPermanentFailure = false;
                // When the session token source is null there is no cancellation, so only
                // _isStopping and the permanent or exhausted flags can end the loop.
                var reconnectCt = _wsCts?.Token ?? CancellationToken.None;
                var swElapsed = System.Diagnostics.Stopwatch.StartNew();
                int attempt = 0;

                // Failed attempts so far, used for the capped exponential backoff
                // between retries.
                int backoffAttempt = 0;

                while (true)
                {
                    if (_isStopping)
                    {
                        ExceptionLogger.Log("[WS-RECONNECT] Aborting — session stopping", level: clsHelper.MessageDisplayLevel.Info);
                        return;
                    }

                    // Offline guard: do not hammer connect() while there is no
                    // network. The network-restore event sets _networkRestoredSignal.
                    if (!_lastKnownNetworkConnected)
                    {
                        ExceptionLogger.Log("[WS-RECONNECT] Offline — waiting for network restore", level: clsHelper.MessageDisplayLevel.Info);
                        try
                        {
                            // Wakes on the restore signal or after 5 s at most, so the network
                            // state is rechecked at least that often while offline.
                            await _networkRestoredSignal.WaitAsync(TimeSpan.FromSeconds(5), reconnectCt);
                        }
                        catch (OperationCanceledException) { return; }
                        // Re-check after wakeup.
                        await CheckNetworkConnectedAsync();
                        // The offline wait does not count as an attempt and does not grow the
                        // backoff.
                        continue;
                    }

                    attempt++;
                    ExceptionLogger.Log($"[WS-RECONNECT] Attempt {attempt} | elapsed={swElapsed.ElapsedMilliseconds}ms");

                    if (await TryReconnectOnceAsync())
                    {
                        ExceptionLogger.Log($"[WS-RECONNECT] ✅ Recovered on attempt {attempt} ({swElapsed.ElapsedMilliseconds}ms elapsed)", level: clsHelper.MessageDisplayLevel.Info);
                        _wsReconnecting = false;
                        return;
                    }

                    // Inspect the failure kind via the callback flags set inside
                    // TryReconnectOnceAsync's catch block.
                    if (_wsReconnectSubscriptionExhausted)
                    {
                        // HARD STOP, not a fallback: end the session and show why the user stopped.
                        ExceptionLogger.Log("[WS-RECONNECT] Subscription exhausted — aborting reconnect and showing paywall", level: clsHelper.MessageDisplayLevel.Warning);
                        _sessionCancelled = true;
                        // The final-result waiter is completed with true instead of cancelled, so
                        // anything awaiting it moves on.
                        _finalReceived?.TrySetResult(true);
                        await DisposeAll(forceDisposeMic: false);
                        await Dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                clsHelper._IsQuickRecording = false;
                                _isNormalRecording = false;
                                ResetUIAfterTranscription();
                                // Raw server JSON must never render.
                                var msg = string.IsNullOrWhiteSpace(_wsReconnectSubscriptionExhaustedMessage)
                                    || _wsReconnectSubscriptionExhaustedMessage.TrimStart().StartsWith("{")
                                    ? "Your free plan minutes are exhausted. Please upgrade to continue recording."
                                    : _wsReconnectSubscriptionExhaustedMessage;
                                ExceptionLogger.Log("[HARD-CAP] server refused the clip: " + msg, level: clsHelper.MessageDisplayLevel.Warning);
                                clsHelper.ShowHardCapCard();
                            }
                            catch (Exception ex)
                            {
                                ExceptionLogger.Log("[WS] reconnect exhausted UI reset failed", ex, level: clsHelper.MessageDisplayLevel.Warning);
                            }
                        });
                        return;
                    }

                    if (_wsReconnectPermanentFailure)
                    {
                        ExceptionLogger.Log("[WS-RECONNECT] Permanent failure flagged — aborting", level: clsHelper.MessageDisplayLevel.Warning);
                        break;
                    }

                    // Capped exponential backoff between failed attempts; the first
                    // attempt runs without a pre-delay.
                    backoffAttempt++;
                    // Holding the exponent at 4 keeps the shift from growing without bound, so 1
                    // << exponent is never more than 16 and the product cannot overflow int for
                    // sane base values.
                    int exponent = Math.Min(backoffAttempt - 1, 4);
                    // Example with a 500 ms base: failures 1..5 wait 500, 1000, 2000, 4000, 8000
                    // ms, and every later failure stays at 8000 ms because the exponent is held at
                    // 4. The max constant can clip any of these lower.
                    int backoff = Math.Min(WS_RECONNECT_BACKOFF_BASE_MS * (1 << exponent), WS_RECONNECT_BACKOFF_MAX_MS);
                    try { await Task.Delay(backoff, reconnectCt); }
                    catch (OperationCanceledException) { return; }
                }

                // Reached only by the break on a permanent failure; every other exit returns
                // early.
                _wsReconnecting = false;
                ExceptionLogger.Log($"[WS-RECONNECT] ❌ Permanent failure after {attempt} attempt(s) — falling back", level: clsHelper.MessageDisplayLevel.Error);
                HandleWebSocketFailureMidRecording("Reconnect permanent failure (" + reason + ")");
            }
            catch (Exception ex)
            {
                _wsReconnecting = false;
                ExceptionLogger.Log("[WS-RECONNECT] Supervisor crashed", ex, level: clsHelper.MessageDisplayLevel.Error);
                HandleWebSocketFailureMidRecording("Supervisor crashed: " + ex.Message);
            }
        }

        /// <summary>
        /// Single reconnect attempt. Returns true iff the new socket is open,
        /// the session is ready and the replay buffer has been flushed.
        /// Caller retries on false.
        /// </summary>
        private async Task<bool> TryReconnectOnceAsync()
        {
            System.Net.WebSockets.ClientWebSocket? newWs = null;
            try
            {
                var ct = _wsCts?.Token ?? CancellationToken.None;
                var sessionId = _transcriptionSessionId;
                // A known session id means the server session is resumed on the new socket; with
                // no id a fresh session is configured below.
                bool isResume = !string.IsNullOrEmpty(sessionId);

                // Build the URL + JWT. If a token refresh just succeeded, defaultJWTToken
                // is now the newer value — the next attempt picks it up automatically.
                var uri = $"{clsHelper.defaultRealtimeRelayUrl}?access_token={Uri.EscapeDataString(clsHelper.defaultJWTToken)}";
                // The session id is appended only when resuming; a fresh connect sends just the
                // token.
                if (isResume) uri += $"&session_id={Uri.EscapeDataString(sessionId!)}";

                newWs = new System.Net.WebSockets.ClientWebSocket();
                newWs.Options.Proxy = null;
                newWs.Options.SetRequestHeader("Authorization", $"Bearer {clsHelper.defaultJWTToken}");
                newWs.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

                // Hard timeout the Connect call so a half-open TCP connection cannot
                // hang the reconnect loop until the OS timeout.
                using var connectTimeoutCts = new CancellationTokenSource(
                    TimeSpan.FromMilliseconds(6000));
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, connectTimeoutCts.Token);

                var swConnect = System.Diagnostics.Stopwatch.StartNew();
                await newWs.ConnectAsync(new Uri(uri), linkedCts.Token);
                swConnect.Stop();
                ExceptionLogger.Log($"[WS-RECONNECT] Socket open in {swConnect.ElapsedMilliseconds}ms | State={newWs.State} | resume={isResume}", level: clsHelper.MessageDisplayLevel.Info);
                if (newWs.State != System.Net.WebSockets.WebSocketState.Open)
                {
                    return false;
                }

                // Assign _ws BEFORE we start waiting on signals so the receive loop
                // we spin up below sees the right socket.
                _ws = newWs;
                // A resumed session is already started on the server, so no session.ready is
                // awaited; a fresh one must wait for it.
                _serverReady = isResume; // resumed sessions are already started on the server
                _wsHealthy = true;

                // Start the new receive loop NOW so we can consume session.ready.
                _ = Task.Run(() => ReceiveLoopAsync(ct));

                if (!isResume)
                {
                    // Fresh session (old session was gone): send full session.config.
                    await SendJsonRaw(BuildSessionConfigJson(), ct);
                    ExceptionLogger.Log("[WS-RECONNECT] session.config sent (fresh session)");

                    // Poll _serverReady every 20 ms.
                    var swReady = System.Diagnostics.Stopwatch.StartNew();
                    while (!_serverReady)
                    {
                        if (_sessionCancelled || ct.IsCancellationRequested)
                        {
                            // _ws is cleared only if it is still this socket, so a socket
                            // installed by another path is left alone. The finally block then
                            // disposes newWs.
                            if (ReferenceEquals(_ws, newWs)) _ws = null;
                            return false;
                        }
                        // A fresh session gets 12 s to report ready before the attempt counts as
                        // failed.
                        if (swReady.ElapsedMilliseconds > 12000)
                        {
                            ExceptionLogger.Log($"[WS-RECONNECT] session.ready timeout after {swReady.ElapsedMilliseconds}ms", level: clsHelper.MessageDisplayLevel.Warning);
                            if (ReferenceEquals(_ws, newWs)) _ws = null;
                            return false;
                        }
                        await Task.Delay(20);
                    }
                    ExceptionLogger.Log($"[WS-RECONNECT] session.ready in {swReady.ElapsedMilliseconds}ms");
                }
                // RESUMED hit: _serverReady was pre-seeded, no need to wait.

                // DRAIN: replay every buffered chunk in arrival order. The buffer is
                // capped at REPLAY_BUFFER_MAX so a long outage can't blow client memory.
                int drained = 0;
                while (_wsReplayBuffer != null && _wsReplayBuffer.TryDequeue(out var buffered))
                {
                    // Chunks are dequeued before sending, so a socket that dies mid-drain loses
                    // the chunk just dequeued. The caller retries with whatever is still buffered.
                    if (_ws?.State != System.Net.WebSockets.WebSocketState.Open)
                    {
                        // Socket died mid-drain — caller will retry with a fresh socket.
                        if (ReferenceEquals(_ws, newWs)) _ws = null;
                        return false;
                    }
                    var bytes = Encoding.UTF8.GetBytes(buffered);
                    // Replayed frames take the same send lock as live sends, so they never
                    // interleave with a live frame on the socket.
                    await _wsSendLock.WaitAsync(ct);
                    try
                    {
                        await _ws.SendAsync(new ArraySegment<byte>(bytes), System.Net.WebSockets.WebSocketMessageType.Text, true, ct);
                        // Count every frame that actually reaches the new socket.
                        Interlocked.Increment(ref _totalChunksSent);
                    }
                    finally { _wsSendLock.Release(); }
                    drained++;
                }
                if (drained > 0)
                    ExceptionLogger.Log($"[WS-RECONNECT] Replayed {drained} buffered frames onto new socket");

                return true;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[WS-RECONNECT] Attempt failed: " + ex.Message, level: clsHelper.MessageDisplayLevel.Warning);
                if (ReferenceEquals(_ws, newWs)) _ws = null;

                var cls = ClassifyWebSocketError(ex.Message);
                if (cls == WsErrorClass.AuthExpired)
                {
                    try
                    {
                        // After an auth failure the token is refreshed and false is still
                        // returned; the next attempt builds its URL and header from the new token.
                        var refreshed = await clsHelper.RefreshJwtAtDayStartAsync("unknown");
                        ExceptionLogger.Log("[WS-RECONNECT-AUTH] JWT refresh → " + (refreshed ? "success" : "failed"));
                    }
                    catch (Exception refreshEx)
                    {
                        ExceptionLogger.Log("[WS-RECONNECT-AUTH] JWT refresh threw", refreshEx, clsHelper.MessageDisplayLevel.Warning);
                    }
                    return false;
                }
                if (cls == WsErrorClass.Permanent)
                {
                    ExceptionLogger.Log("[WS-RECONNECT] Permanent error class — aborting reconnect", level: clsHelper.MessageDisplayLevel.Warning);
                    // These flags report the failure kind to the supervisor loop, which checks
                    // them after a false return.
                    _wsReconnectPermanentFailure = true;
                    return false;
                }
                if (cls == WsErrorClass.SubscriptionExhausted)
                {
                    ExceptionLogger.Log("[WS-RECONNECT] Subscription exhausted error class — aborting reconnect and showing paywall", level: clsHelper.MessageDisplayLevel.Warning);
                    _wsReconnectSubscriptionExhausted = true;
                    _wsReconnectSubscriptionExhaustedMessage = ex.Message;
                    return false;
                }
                return false;
            }
            finally
            {
                // A socket built here that did not end up as the live _ws is released.
                if (newWs != null && !ReferenceEquals(newWs, _ws))
                {
                    try { newWs.Abort(); } catch { }
                    try { newWs.Dispose(); } catch { }
                }
            }
        }

        private string BuildSessionConfigJson(int sampleRateOverride = 0, int chunkSizeOverride = 0, bool includeRelayRetry = false)
        {
            var sampleRate = sampleRateOverride > 0 ? sampleRateOverride : SAMPLE_RATE;
            // An override of zero or less falls back to the session snapshot values.
            var chunkSize = chunkSizeOverride > 0 ? chunkSizeOverride : CHUNK_SIZE;

            var systemPrompt = RealtimeSttOptions.EffectiveSystemPrompt();
            var noiseReduction = RealtimeSttOptions.EffectiveNoiseReduction;

            var payload = new Dictionary<string, object?>
            {
                ["type"] = "session.config",
                ["base_server"] = APIHelper.BaseServer,  // Tell relay which concrete server to forward to
                ["user_prompt"] = clsHelper.defaultSpecialWords ?? "",  // Dictionary words for transcription accuracy
                ["system_prompt"] = systemPrompt,
                ["input_audio_noise_reduction"] = noiseReduction == "disabled"
                    ? null
                    : new { type = noiseReduction },
                ["sample_rate"] = sampleRate,
                ["chunk_duration_ms"] = chunkSize * 1000 / (sampleRate * 2),
                ["device_type"] = "Windows"
            };

            // Relay retry fields are added only when the caller asks for them.
            if (includeRelayRetry)
            {
                AddRelayRetryFields(payload);
            }

            return System.Text.Json.JsonSerializer.Serialize(payload);
        }

        private void AddRelayRetryFields(Dictionary<string, object?> payload)
        {
            var parallelCount = clsHelper.defaultRealtimeParallelStartEnabled
                ? clsHelper.defaultRealtimeParallelConnectionCount
                : 0;
            // First-word retry applies only when parallel start is off; the two modes are never
            // sent together.
            var firstWordTimeoutMs = parallelCount == 0 && clsHelper.defaultRealtimeFirstWordRetryEnabled
                ? clsHelper.defaultRealtimeFirstWordTimeoutMs
                : 0;
            var keep = clsHelper.defaultRealtimeKeepRetryConnections;
            // Racing requires keeping the retry connections; race is never true unless keep is.
            var race = keep && clsHelper.defaultRealtimeRaceRetryConnections;
            if (parallelCount > 0)
            {
                if (_relaySupportsParallelStart)
                {
                    // Clamp to the relay's advertised connection cap when it reports one.
                    payload["parallel_connections"] = _relayMaxConnections >= 2
                        ? Math.Min(parallelCount, _relayMaxConnections)
                        : parallelCount;
                    payload["race_retry_connections"] = true;
                    payload["keep_retry_connections"] = keep;
                }
                else
                {
                    WsDebugStore.RecordInfo(
                        _wsDebugSessionId,
                        "session.parallel_start.unavailable",
                        "Relay does not support parallel startup; using one connection without automatic retries.");
                }
            }
            else if (firstWordTimeoutMs > 0)
            {
                if (_relaySupportsFirstWordRetry)
                {
                    // Any retry option the relay lacks drops the whole first-word retry block
                    // rather than sending it partly.
                    if (keep && !_relaySupportsRetryComparison)
                    {
                        WsDebugStore.RecordInfo(
                            _wsDebugSessionId,
                            "session.retry_comparison.unavailable",
                            "Relay does not support keeping previous connections; automatic retries skipped.");
                    }
                    else if (race && !_relaySupportsRetryRace)
                    {
                        WsDebugStore.RecordInfo(
                            _wsDebugSessionId,
                            "session.retry_race.unavailable",
                            "Relay does not support racing retained connections; automatic retries skipped.");
                    }
                    else
                    {
                        payload["first_word_timeout_ms"] = firstWordTimeoutMs;
                        if (keep) payload["keep_retry_connections"] = true;
                        if (race) payload["race_retry_connections"] = true;
                    }
                }
            }
            ExceptionLogger.Log(
                $"[WS-RETRY] parallel={parallelCount} firstWordMs={firstWordTimeoutMs} keep={keep} race={race} | relay caps: retry={_relaySupportsFirstWordRetry} compare={_relaySupportsRetryComparison} race={_relaySupportsRetryRace} parallel={_relaySupportsParallelStart} max={_relayMaxConnections} | sent={(payload.ContainsKey("parallel_connections") ? "parallel" : payload.ContainsKey("first_word_timeout_ms") ? "retry" : "plain")}");
        }

        // Snapshot the live realtime + audio preprocessing settings onto the fields the
        // sender thread uses for the rest of this session. Mid-session Settings edits must
        // not change a half-recorded utterance; the next recording reflects the edit.
        private void SnapshotRealtimeAudioConfig()
        {
            var cfgSampleRate = RealtimeSttOptions.EffectiveSampleRate;
            // Bytes per chunk for 16-bit mono. Example: 16 000 Hz at 100 ms gives 16000*2*100/1000
            // = 3200 bytes.
            var cfgChunkSize = cfgSampleRate * 2 * RealtimeSttOptions.EffectiveChunkDurationMs / 1000;
            if (cfgChunkSize != CHUNK_SIZE)
            {
                // The buffer is reallocated only when the size changes; otherwise the existing one
                // is reused.
                _chunkBuffer = new byte[cfgChunkSize];
                CHUNK_SIZE = cfgChunkSize;
            }
            // Drop any leftover partial chunk captured under the previous settings.
            _chunkOffset = 0;
            SAMPLE_RATE = cfgSampleRate;
            ExceptionLogger.Log(
                $"[WS-CONFIG] sample_rate={SAMPLE_RATE} chunk_bytes={CHUNK_SIZE} ({CHUNK_SIZE * 1000 / (SAMPLE_RATE * 2)}ms) nr={RealtimeSttOptions.EffectiveNoiseReduction} promptMode={clsHelper.defaultRealtimeSttPromptMode}");
            ResetRelayConnTracking();
            LogRealtimeSettingsSnapshot();
        }

        // One compact settings record per session for bug reports, plus one
        // session-start debug line. Re-runs per session, so toggling a setting
        // and re-recording shows the new values.
        private void LogRealtimeSettingsSnapshot()
        {
            try
            {
                var isDynamic = RealtimeSttOptions.NormalizePromptMode(clsHelper.defaultRealtimeSttPromptMode) == "dynamic";
                var english = RealtimeSttOptions.ResolveEnglish();
                var spelling = isDynamic
                    ? (clsHelper.defaultRealtimeSttCountryEnabled
                        ? $"{english.Preference}→{english.Spelling} country={english.Country ?? "?"} via {english.Source}"
                        : "off (verbatim prompt)")
                    : "n/a (manual prompt)";
                var dictWords = string.IsNullOrWhiteSpace(clsHelper.defaultSpecialWords)
                    ? 0
                    : clsHelper.defaultSpecialWords.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length;
                var retry = clsHelper.defaultRealtimeParallelStartEnabled
                    ? $"parallel x{clsHelper.defaultRealtimeParallelConnectionCount} keep={clsHelper.defaultRealtimeKeepRetryConnections}"
                    : (!clsHelper.defaultRealtimeFirstWordRetryEnabled
                        ? "off"
                        : $"retry-if-slow {clsHelper.defaultRealtimeFirstWordTimeoutMs}ms keep={clsHelper.defaultRealtimeKeepRetryConnections} race={clsHelper.defaultRealtimeKeepRetryConnections && clsHelper.defaultRealtimeRaceRetryConnections}");
                var rows = new List<KeyValuePair<string, string>>
                {
                    new("Developer Mode", clsHelper.defaulttglDeveloperMode ? "ON (stored values)" : "OFF (defaults)"),
                    new("Prompt", isDynamic ? "dynamic" : "manual"),
                    new("Spelling", spelling),
                    new("Noise reduction", RealtimeSttOptions.EffectiveNoiseReduction),
                    new("Audio",
                        $"{SAMPLE_RATE} Hz, {CHUNK_SIZE * 1000 / (SAMPLE_RATE * 2)} ms chunks, tail delay {clsHelper.defaultWsTailDelayMinMs} ms, {(clsHelper.defaultRealtimeRawAudio ? "RAW (Android parity)" : "processed (80 Hz filter + levelling)")}{(clsHelper.defaultRealtimeCompareAudio ? ", A/B compare ON" : "")}"),
                    new("Retry", retry),
                    new("Output",
                        $"formatted={clsHelper.defaultUseFormattedTranscript}, blank detection={clsHelper.defaultLocalBlankDetectionWs}"),
                    new("Dictionary words", dictWords.ToString()),
                };
                RealtimeSettingsLog.RecordSession(rows);
                ExceptionLogger.Log(
                    $"[WS-SETTINGS] devMode={(clsHelper.defaulttglDeveloperMode ? "ON (stored values)" : "OFF (defaults)")} | mode={clsHelper.defaultAudioProcessingMode} | prompt={(isDynamic ? "dynamic" : "manual")} spelling={spelling} | nr={RealtimeSttOptions.EffectiveNoiseReduction} rate={SAMPLE_RATE}Hz chunk={CHUNK_SIZE * 1000 / (SAMPLE_RATE * 2)}ms tailDelay={clsHelper.defaultWsTailDelayMinMs}ms raw={clsHelper.defaultRealtimeRawAudio} compare={clsHelper.defaultRealtimeCompareAudio} | retry={retry} | formatted={clsHelper.defaultUseFormattedTranscript} blankDetectWs={clsHelper.defaultLocalBlankDetectionWs} | dictionaryWords={dictWords}");
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[WS-SETTINGS] Snapshot failed (non-fatal)", ex, clsHelper.MessageDisplayLevel.Info);
            }
        }

        private static void AnalyzePcm16Chunk(byte[] buffer, int bytes, out float rms, out float peak)
        {
            rms = 0f;
            peak = 0f;
            // Fewer than two bytes hold no complete sample; returning early also keeps sampleCount
            // from being zero in the division below.
            if (bytes < 2) return;

            int sampleCount = bytes / 2;
            double sumSquares = 0;

            for (int i = 0; i + 1 < bytes; i += 2)
            {
                // Reassembles one little-endian signed 16-bit sample: low byte first, high byte
                // shifted up, then cast to short so the sign bit applies. Bytes 0x00,0x80 give
                // -32768.
                var sample = (short)(buffer[i] | (buffer[i + 1] << 8));
                // Dividing by 32768 maps samples into [-1, 1); -32768 becomes exactly -1.0 and
                // 32767 just under 1.0.
                double normalized = sample / 32768.0;
                sumSquares += normalized * normalized;

                var absSample = normalized < 0 ? -normalized : normalized;
                if (absSample > peak) peak = (float)absSample;
            }

            // RMS over the whole sample count. An odd trailing byte is skipped by the loop but
            // still excluded here, since sampleCount is bytes / 2. Example: 4 bytes holding
            // samples 16384 and -16384 give normalized ±0.5, so rms = 0.5 and peak = 0.5.
            rms = (float)Math.Sqrt(sumSquares / sampleCount);
        }

        // Add a chunk to the replay buffer, evicting the oldest entry if full.
        // Caller still writes the frame via SendJson/SendJsonRaw — this just keeps it
        // around so a reconnect can replay it in order.
        private void EnqueueReplayFrame(string json)
        {
            var buf = _wsReplayBuffer;
            if (buf == null) return;
            if (string.IsNullOrEmpty(json)) return;

            // Enqueue happens before trimming, so the count can go briefly past the cap. Trimming
            // drops the oldest entries, keeping the newest REPLAY_BUFFER_MAX.
            buf.Enqueue(json);
            // Trim oldest until we're at or under cap.
            while (buf.Count > REPLAY_BUFFER_MAX && buf.TryDequeue(out _)) { }

            // Diagnostic counter (1/N logging to keep the log file manageable).
            _replayEnqueueCount++;
            // A log line is written every 1000th enqueue; the counter is not reset between
            // sessions by anything here.
            if (_replayEnqueueCount % 1000 == 0)
            {
                ExceptionLogger.Log(
                    $"[WS-REPLAY] enqueued={_replayEnqueueCount} | buffered={buf.Count} | cap={REPLAY_BUFFER_MAX}");
            }
        }
        #endregion
    }
}
