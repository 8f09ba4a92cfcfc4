#nullable enable
using System.Buffers;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using FendaNo.Helper;
using static FendaNo.Helper.APIHelper;
using static FendaNo.clsHelper;

namespace FendaNo;

public partial class frmRecord : Window
{
    /// <summary>
    /// Stop sequence for a streaming dictation session. The order is fixed: tail delay, mic stop
    /// and drain, settle any in-flight start, seal and drain the send queue, reconnect if needed,
    /// flush leftovers, commit, wait for the final, then paste or transform. Every failure branch
    /// that is not a manual cancel ends in ProcessOldEngineAfterWsFailure, so the user still gets a
    /// transcript.
    /// </summary>
    private async Task StopWebSocketFlow(bool isQuickMode = false)
    {
        ExceptionLogger.Log("[WS] ⏹ STOP SEQUENCE STARTED", null, MessageDisplayLevel.Info);
        Stopwatch swStop = Stopwatch.StartNew();
        _stopPressedAtUtc = DateTime.UtcNow; // M-2: Unix-comparable stop time for post-hoc complete timing
        long msTail = 0, msMicDrain = 0, msSendQueue = 0, msCommitWait = 0, msTotalStopToText = 0, msPaste = 0, msFinalWaitRaw = 0;
        // When there is no _wsCts, the token is None, and the sends below cannot be cancelled
        // through it.
        CancellationToken ct = _wsCts?.Token ?? CancellationToken.None; // Android parity: token cancels stop work too
        serverProcess = 0;
        webSocketProcess = 0;
        stopwatchStep.Restart();

        // Manual cancel already halted the session (audio flag + socket closed + engine cancelled). Just unwind UI.
        if (_sessionCancelled)
        {
            ExceptionLogger.Log("[WS-CANCEL] Stop entered with session already cancelled — no audio processing.", null, MessageDisplayLevel.Info);
            return;
        }

        try
        {
            ExceptionLogger.Log("\n[WS-FLOW] ▶ STEP 7: MIC STOP (await NAudio drain so trailing audio is not lost)", null, MessageDisplayLevel.Info);
            // Signal that mic is STOPPING — send loop will finish draining channel then exit
            _micStopRequested = true;

            // Speech tail: register intent to stop, then give the last words time to reach the capture callback
            string sel = _selectedPromptId == -1 ? defaultPrompt : objUserPromptList?.FirstOrDefault(x => x.Id == _selectedPromptId)?.PromptTitle ?? "";
            // The connection is warmed only for modes that send the text on for a prompt.
            // Transcript Only never makes that call.
            if (sel != "Transcript Only") { APIHelper.WarmConnection("ws-stop"); } // Non-blocking connection warm-up

            // Local blank detection: skip the tail delay (and, if truly silent, the commit/final wait below).
            // Near-zero cost — uses levels already measured in OnDataAvailable; only Developer Mode enables it.
            if (defaultLocalBlankDetectionWs && (_voicedFrameCount == 0 || _maxAudioRms < BLANK_MAX_RMS_THRESHOLD) && !_sessionCancelled)
            {
                ExceptionLogger.Log($"[WS-STOP] Blank recording (quick={isQuickMode}, voicedFrames={_voicedFrameCount}, maxRms={_maxAudioRms:F4}) → No audio, INSTANT (skipped tail+drain)", null, MessageDisplayLevel.Warning);
                // The capture is stopped by hand here because this branch returns before the
                // normal stop further down.
                try { _webSocketWaveIn?.StopRecording(); } catch { /* ignore */ }
                await DisposeAll(false);
                ResetAfterNoAudio("No audio detected. Tap to try again");
                return;
            }

            int tailMs = defaultWsTailDelayMinMs;
            long tailT0 = swStop.ElapsedMilliseconds;
            if (tailMs > 0) // DefaultWsTailDelayMinMs: DevMode only
            {
                ExceptionLogger.Log($"[WS-STOP] Speech tail delay: awaiting {tailMs}ms (Developer Mode)", null, MessageDisplayLevel.Info);
                // The mic stays live for the whole delay, so words spoken right at key-up still
                // reach the channel.
                await Task.Delay(tailMs); // keep mic ON so the final words are captured
            }
            msTail = swStop.ElapsedMilliseconds - tailT0;

            if (_sessionCancelled)
            {
                ExceptionLogger.Log("[WS-CANCEL] Cancelled during mic stop delay — no audio processing.", null, MessageDisplayLevel.Info);
                return;
            }

            long micDrainT0 = swStop.ElapsedMilliseconds;
            _webSocketWaveIn?.StopRecording(); // Asynchronous stop, raises WaveInStopped after NAudio flushes.
            // The wait is capped at 1s so a WaveInStopped event that never fires cannot hang the
            // stop. The wait only happens if the device still reports it is recording.
            if (_micStoppedTcs != null && _webSocketWaveIn != null && _webSocketWaveIn.IsRecording)
            {
                await Task.WhenAny(_micStoppedTcs.Task, Task.Delay(1000));
            }
            msMicDrain = swStop.ElapsedMilliseconds - micDrainT0;
            if (_sessionCancelled)
            {
                ExceptionLogger.Log("[WS-CANCEL] Cancelled during mic drain — no audio processing.", null, MessageDisplayLevel.Info);
                return;
            }

            // Deterministic closure for in-flight kickoff: if key-up raced the kickoff, settle it before committing.
            var startTask = _startSessionTask;
            if (startTask != null && !startTask.IsCompleted)
            {
                var swWait = Stopwatch.StartNew();
                // This waits up to 10s for the kickoff. Exceptions from the start task are
                // swallowed here because its outcome is checked through IsCompleted and the health
                // flags.
                try { await Task.WhenAny(startTask, Task.Delay(10000)); } catch { }
                // Wait a moment for the in-flight kickoff to win connect and drain claim=2.
                if (!startTask.IsCompleted && Interlocked.CompareExchange(ref _startClaim, 2, 0) == 1)
                { try { await Task.WhenAny(startTask, Task.Delay(COMPARE_START_DELAY_MS)); } catch { } }
                ExceptionLogger.Log($"[WS-STOP] Waited {swWait.ElapsedMilliseconds}ms for in-flight start with mic OFF (completed={startTask.IsCompleted}, claim={Volatile.Read(in _startClaim)})", null, MessageDisplayLevel.Info);
            }
            else if (startTask != null)
            { Interlocked.CompareExchange(ref _startClaim, 2, 0); }
            // The task is cleared so that a later stop never waits on this session's kickoff
            // again.
            _startSessionTask = null;
            if (_sessionCancelled)
            {
                ExceptionLogger.Log("[WS-CANCEL] Cancelled while waiting for the in-flight start — no audio processing.", null, MessageDisplayLevel.Info);
                return;
            }

            // LOCAL BLANK DETECTION (WS analog of Android's local VAD): mic is off + send loop drained.
            // Nothing was spoken at all → skip the commit/final-transcript wait (the avoidable block) and
            // send a blank result immediately. The WS connection is intentionally left as-is (no reconnect).
            if (defaultLocalBlankDetectionWs && (_voicedFrameCount == 0 || _maxAudioRms < BLANK_MAX_RMS_THRESHOLD) && !_sessionCancelled)
            {
                ExceptionLogger.Log($"[WS-STOP] Blank recording (quick={isQuickMode}, voicedFrames={_voicedFrameCount}, maxRms={_maxAudioRms:F4}) → No audio, INSTANT (no commit/final-wait)", null, MessageDisplayLevel.Warning);
                await DisposeAll(false);
                ResetAfterNoAudio("No audio detected. Tap to try again");
                return; // skip commit/finalize/GPT/paste — dictation session already ended
            }

            // This stops re-capture and aborts any pending waits. It must be set before the
            // channel is sealed.
            _isStopping = true; // do not re-capture; abort any wait
            // Flush the queued tail, then close the queue as a terminal EOF marker for the send loop.
            _wsAudioSealed = true;
            long flushT0 = swStop.ElapsedMilliseconds;
            // Completing the writer is the EOF signal for the send loop. Awaiting _wsSendTask
            // after this means every chunk queued before the seal is either sent or abandoned
            // before any commit is built.
            try { _wsChannel?.Writer.TryComplete(); } catch { }
            if (_wsSendTask != null)
            {
                // A cancellation from the send loop is expected here and is dropped. Any other
                // exception is only logged, because the reconnect and fallback logic below decides
                // what happens to the session.
                try { await _wsSendTask; } catch (OperationCanceledException) { } catch (Exception ex) { ExceptionLogger.Log($"[WS-STOP] Send loop ended with: {ex.Message}", null, MessageDisplayLevel.Info); }
            }
            msSendQueue = swStop.ElapsedMilliseconds - flushT0;
            ExceptionLogger.Log($"[WS-STOP] Mic stopped + drained at {swStop.ElapsedMilliseconds}ms | tail={msTail}ms micDrain={msMicDrain}ms sendQueue={msSendQueue}ms", null, MessageDisplayLevel.Info);

            // Tail already failed AND reconnect could not restore a healthy socket — skip second reconnect, go straight to file fallback.
            if (_wsFailedMidRecording && !_sessionCancelled)
            {
                ExceptionLogger.Log("[WS-STOP] Session already failed mid-recording → file fallback (skipping dead-session reconnect)", null, MessageDisplayLevel.Warning);
                // Close dead socket, then hand off to old engine for TRANSCRIPTION backup (not transformation)
                await DisposeAll(false);
                var sw = Stopwatch.StartNew();
                await ProcessOldEngineAfterWsFailure();
                long msOldEngF = sw.ElapsedMilliseconds;
                SaveStopMetadata(msTail, msMicDrain, msSendQueue, msCommitWait, swStop.ElapsedMilliseconds, msPaste, 0, msOldEngF, 0);
                return;
            }

            long msPostDrainBeforeReconnect = swStop.ElapsedMilliseconds;
            // This also covers a null socket, because the comparison against Open is then false.
            if (!_wsHealthy || _ws?.State != WebSocketState.Open)
            {
                if (_sessionCancelled)
                {
                    ExceptionLogger.Log("[WS-CANCEL] Cancelled — skipping file-fallback engine after unhealthy socket.", null, MessageDisplayLevel.Info);
                    return;
                }

                // When nothing was generated the ratio is set to 0, which avoids a divide by zero
                // in the log.
                var chunkPct = _totalChunksGenerated > 0 ? (double)Interlocked.Read(in _totalChunksSent) / _totalChunksGenerated : 0;
                ExceptionLogger.Log($"[WS-STOP] Socket unhealthy/reconnecting — sent={Interlocked.Read(in _totalChunksSent)}/{_totalChunksGenerated} ({chunkPct:P0})", null, MessageDisplayLevel.Warning);

                // TWO-STAGE RECONNECT
                // Stage 1: Quick 8s attempt
                bool reconnected = false;
                _wsReconnecting = false;

                ExceptionLogger.Log("[WS-STOP] Stage 1 Reconnect: waiting up to 8000ms", null, MessageDisplayLevel.Info);
                var swReconn = Stopwatch.StartNew();
                try
                {
                    if (!_sessionCancelled && IsNetworkUpFast())
                    {
                        // Force abort old socket before retry / stage 2 path
                        try { _ws?.Abort(); } catch { }
                        try { _ws?.Dispose(); } catch { }
                        _ws = null;

                        // Hard Quick-path cap
                        var wsReconnT = TryReconnectOnceAsync();
                        var wsReconnDel = Task.Delay(8000);
                        // The 8s cap bounds stage 1. A reconnect task that loses the race keeps
                        // running but is ignored.
                        var wsReconnWhen = await Task.WhenAny(wsReconnT, wsReconnDel);
                        if (wsReconnWhen == wsReconnT)
                        {
                            reconnected = await wsReconnT;
                        }
                        else
                        {
                            ExceptionLogger.Log("[WS-STOP] Stage 1 reconnect timed out.", null, MessageDisplayLevel.Warning);
                        }
                    }
                    else
                    {
                        ExceptionLogger.Log("[WS-STOP] Stage 1 reconnect skipped (offline or cancelled).", null, MessageDisplayLevel.Warning);
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log("[WS-STOP] Stage 1 reconnect failed with exception", ex, MessageDisplayLevel.Warning);
                }
                swReconn.Stop();

                // Stage 2: Grace window reconnect
                if (!reconnected && !_sessionCancelled)
                {
                    ExceptionLogger.Log($"[WS-STOP] Stage 2 Grace Reconnect: entering {WS_RECONNECT_CONNECT_TIMEOUT_MS}ms grace window", null, MessageDisplayLevel.Info);
                    var swGrace = Stopwatch.StartNew();
                    // Stage 2 keeps polling network state for the whole window and waits
                    // TOPMOST_REPAIR_COOLDOWN_MS between tries.
                    while (swGrace.ElapsedMilliseconds < WS_RECONNECT_CONNECT_TIMEOUT_MS && !_sessionCancelled && !reconnected)
                    {
                        if (IsNetworkUpFast())
                        {
                            ExceptionLogger.Log("[WS-STOP] Network available in Stage 2 grace, attempting reconnect...", null, MessageDisplayLevel.Info);
                            try {
                                // Clean old socket + cancelled token before reconnect attempt
                                // This prevents stale state from poisoning subsequent reconnects
                                try { _ws?.Abort(); } catch { }
                                try { _ws?.Dispose(); } catch { }
                                _ws = null;

                                int remaining = (int)(WS_RECONNECT_CONNECT_TIMEOUT_MS - swGrace.ElapsedMilliseconds);
                                // An attempt is made only when more than InactivityDelayMs of the
                                // window is left. Otherwise the loop just sleeps until the window
                                // runs out.
                                if (remaining > InactivityDelayMs)
                                {
                                    var tryT = TryReconnectOnceAsync();
                                    var delayT = Task.Delay(remaining);
                                    var whenTask = await Task.WhenAny(tryT, delayT);
                                    if (whenTask == tryT)
                                    {
                                        reconnected = await tryT;
                                        if (reconnected) break;
                                    }
                                    else
                                    {
                                        ExceptionLogger.Log("[WS-STOP] Stage 2 reconnect attempt timed out in remaining time.", null, MessageDisplayLevel.Warning);
                                    }
                                }
                            }
                            catch (Exception ex) {
                                ExceptionLogger.Log("[WS-STOP] Stage 2 reconnect attempt failed", ex, MessageDisplayLevel.Warning);
                            }
                        }
                        await Task.Delay(TOPMOST_REPAIR_COOLDOWN_MS);
                    }
                    swGrace.Stop();
                }

                // msCommitWait here covers the time spent on reconnecting.
                msCommitWait = swStop.ElapsedMilliseconds - msPostDrainBeforeReconnect;
                if (_sessionCancelled)
                {
                    ExceptionLogger.Log("[WS-CANCEL] Cancelled during stop-time reconnect — skipping re-upload/file fallback (Android manual-cancel parity).", null, MessageDisplayLevel.Info);
                    return;
                }

                if (!reconnected)
                {
                    ExceptionLogger.Log("[WS-STOP] Reconnect failed or timed out in both stages — file upload fallback (WS re-upload skipped)", null, MessageDisplayLevel.Warning);
                    await DisposeAll(false);
                    // Close dead socket, then hand off to old engine for TRANSCRIPTION backup (not transformation)
                    var swOldEng = Stopwatch.StartNew();
                    await ProcessOldEngineAfterWsFailure();
                    long msOldEng = swOldEng.ElapsedMilliseconds;
                    SaveStopMetadata(msTail, msMicDrain, msSendQueue, msCommitWait, swStop.ElapsedMilliseconds, msPaste, 0, msOldEng, 0);
                    return;
                }

                // Reconnect succeeded during stop-time — proceed with the commit on the new socket.
                ExceptionLogger.Log("[WS-STOP] ✅ Reconnected successfully — proceeding with commit", null, MessageDisplayLevel.Info);
            }

            // Flush early frames buffered while WsConnectedAt==default (send loop skipped appends).
            // Once commit is sent, leftover buffered bytes would be dropped — flush before commit.
            if (_wsChannel != null && _wsHealthy && _ws?.State == WebSocketState.Open)
            {
                int earlyFlushed = 0;
                // This drains whatever the send loop left in the channel. The reader still returns
                // queued items after TryComplete, so chunks buffered before the connection existed
                // are sent here, before the commit, where they still count.
                while (_wsChannel.Reader.TryRead(out byte[]? earlyChunk)
                    && _ws?.State == WebSocketState.Open)
                {
                    var earlyAppendMsg = "{\"type\":\"input_audio_buffer.append\",\"audio\":\"" +
                        Convert.ToBase64String(earlyChunk) + "\"}";
                    var earlyBytes = Encoding.UTF8.GetBytes(earlyAppendMsg);
                    // Sends here share _wsSendLock with the other senders, so two frames never go
                    // out on the socket at the same time.
                    await _wsSendLock.WaitAsync(ct);
                    try
                    {
                        await _ws!.SendAsync(new ArraySegment<byte>(earlyBytes), WebSocketMessageType.Text, true, ct);
                    }
                    finally { _wsSendLock.Release(); }
                    Interlocked.Increment(ref _totalChunksSent);
                    earlyFlushed++;
                }
                if (earlyFlushed > 0)
                    ExceptionLogger.Log($"[WS-STOP] Flushed {earlyFlushed} early-buffered capture chunks (send loop never ran) before commit", null, MessageDisplayLevel.Info);
            }

            // Flush partial tail chunk before commit.
            if (_chunkOffset > 0 && _wsHealthy && _ws?.State == WebSocketState.Open)
            {
                // Only the first _chunkOffset bytes of _chunkBuffer hold real audio. For example,
                // an offset of 1200 sends 1200 bytes, not the whole buffer.
                byte[] tail = new byte[_chunkOffset];
                Buffer.BlockCopy(_chunkBuffer, 0, tail, 0, _chunkOffset);
                var tailAppendMsg = "{\"type\":\"input_audio_buffer.append\",\"audio\":\"" +
                    Convert.ToBase64String(tail) + "\"}";
                await SendJsonRaw(tailAppendMsg, ct);
                Interlocked.Increment(ref _totalChunksSent);
                // Both counters are bumped for the tail so that sent/generated stays balanced. The
                // commit's chunks_sent value includes this final partial chunk.
                Interlocked.Increment(ref _totalChunksGenerated);
                _chunkOffset = 0;
            }

            ExceptionLogger.Log("\n[WS-FLOW] ▶ STEP 8: COMMIT (sending input_audio_buffer.commit)", null, MessageDisplayLevel.Info);
            long chunksSentSoFar = Interlocked.Read(in _totalChunksSent);
            // When zero chunks went out, nothing is committed. The TCS is completed so the final
            // wait below returns immediately instead of running until the timeout.
            if (chunksSentSoFar == 0)
            {
                ExceptionLogger.Log("[WS-STOP] No audio sent — skipping commit", null, MessageDisplayLevel.Warning);
                _finalReceived?.TrySetResult(true); // Android parity: nothing committed → skip the wait, no artificial delay
            }
            else
            {
                _isCommitted = true;
                _waitingForCommitTranscript = true;

                // Create a FRESH _finalReceived for this commit explicitly, so a straggler
                // completing the old TCS cannot end the wait before the new final transcript arrives.
                _finalReceived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _finalTranscriptArrived = false;
                _serverFinalCompleted = false;

                // CRITICAL: Send commit JSON FIRST, then track the timestamp.
                // Never set _commitSentAt before the network send or C2F will
                // compute as ~0ms which is physically wrong and misleading.
                string commitJson = $"{{\"type\":\"input_audio_buffer.commit\",\"chunks_sent\":{chunksSentSoFar}}}";
                await SendJsonRaw(commitJson, ct);
                WsDebugStore.RecordInfo(_wsDebugSessionId, "commit.sent", $"{chunksSentSoFar} chunks sent");
                // The timestamp is taken only after the send finishes, so commit-to-final timing
                // never includes time spent before the commit reached the network.
                _commitSentAt = DateTime.UtcNow; // Record AFTER successful send
                ExceptionLogger.Log($"[WS-STOP] COMMIT sent at {swStop.ElapsedMilliseconds}ms (chunks_sent={chunksSentSoFar})", null, MessageDisplayLevel.Info);
            }

            ExceptionLogger.Log("\n[WS-FLOW] ▶ STEP 9: WAIT FOR FINAL TRANSCRIPT (server transcribing)", null, MessageDisplayLevel.Info);
            // A non-positive configured wait means the fallback constant is used as the final-wait
            // timeout.
            int timeoutMs = _wsFinalWaitTimeoutMs > 0 ? _wsFinalWaitTimeoutMs : WS_RECONNECT_BACKOFF_MAX_MS;
            // This takes a local snapshot, so a DisposeAll or reset that changes the field during
            // the awaits below does not affect the wait.
            var finalReceived = _finalReceived;
            if (finalReceived == null)
            {
                if (_sessionCancelled)
                {
                    ExceptionLogger.Log("[WS-STOP] Session disposed before finalize wait (cancelled) — no processing", null, MessageDisplayLevel.Info);
                    return;
                }

                // Never silently abort when _finalReceived is null (e.g. DisposeAll ran before we got here):
                // route to the legacy engine so the UI is not left stuck on "Processing..." and the
                // user still gets their transcription.
                ExceptionLogger.Log("[WS-STOP] Session disposed before finalize wait — routing to file fallback instead of aborting (prevents stuck Processing)", null, MessageDisplayLevel.Warning);
                await DisposeAll(false);
                var swNoFin = Stopwatch.StartNew();
                await ProcessOldEngineAfterWsFailure();
                long msNoFin = swNoFin.ElapsedMilliseconds;
                SaveStopMetadata(msTail, msMicDrain, msSendQueue, msCommitWait, swStop.ElapsedMilliseconds, msPaste, 0, msNoFin, 0);
                return;
            }

            long faT0 = swStop.ElapsedMilliseconds;

            var commitAcked = _commitAcked;
            bool fastFireUsed = false;
            // Await final OR the fast settle signal OR timeout (whichever first) — normal finals win instantly
            var raceTasks = new List<Task> { finalReceived.Task, commitAcked?.Task ?? finalReceived.Task, Task.Delay(timeoutMs) };
            await Task.WhenAny(raceTasks);
            if (!finalReceived.Task.IsCompleted && commitAcked != null && commitAcked.Task.IsCompleted)
            {
                // A server acknowledgement proves delayed/long-audio transcription was received but not finished.
                // Restart only the final-transcript timeout after ack.
                ExceptionLogger.Log("[WS-STOP] Commit acked — restarting final-transcript timeout window (Android-parity)", null, MessageDisplayLevel.Info);
                // Once the server acks, the wait restarts with a full timeoutMs. It can also end
                // early once interim deltas stop changing for defaultWsFastFinalizeMs, and in that
                // case fastFireUsed is true.
                fastFireUsed = await WaitForFinalOrDeltaSettleAsync(finalReceived.Task, clsHelper.defaultWsFastFinalizeMs, timeoutMs);
            }

            long faMs = swStop.ElapsedMilliseconds - faT0;
            long dFrames = Interlocked.Read(in _deltaFrameCount);
            // A value of -1 means no delta ever arrived. It keeps the log value apart from a real
            // age of 0ms.
            double ageMs = _lastDeltaAtUtc == default ? -1 : (DateTime.UtcNow - _lastDeltaAtUtc).TotalMilliseconds;
            ExceptionLogger.Log($"[WS-DELTA] frames={dFrames} | lastDeltaAgo={ageMs:F0}ms | interimLen={_interimTranscript?.Length ?? 0} | fastFinalize={(clsHelper.defaultWsFastFinalizeMs > 0 ? $"{clsHelper.defaultWsFastFinalizeMs}ms" : "OFF")} | fired={fastFireUsed}", null, MessageDisplayLevel.Info);
            msFinalWaitRaw = faMs; // stop-to-raw-final (post-commit-ack wait), excludes transform/paste/metadata
            clsHelper.serverProcess = faMs / 1000.0;

            if (_sessionCancelled)
            {
                ExceptionLogger.Log($"[WS-CANCEL] Cancelled during finalize wait ({faMs}ms) — no paste, no GPT, no file fallback.", null, MessageDisplayLevel.Info);
                return;
            }

            // Close the server session cleanly: send session.finalize now, or defer it when the socket is gone.
            if (_ws?.State == WebSocketState.Open) { _ = SendJsonRaw("{\"type\":\"session.finalize\"}", ct); }
            else if (!string.IsNullOrWhiteSpace(_transcriptionSessionId)) { SendDeferredSessionFinalize(_transcriptionSessionId, false); }

            // A final counts only when the TCS completed with true. A timeout, a fault or a false
            // result sends the session to file fallback, unless the fast-finalize path fired.
            bool gotFinal = fastFireUsed || (finalReceived.Task.Status == TaskStatus.RanToCompletion && finalReceived.Task.Result);

            if (gotFinal)
            {
                ExceptionLogger.Log($"[WS-STOP] {(fastFireUsed ? "Fast-finalized (deltas settled)" : "Final")} in {faMs}ms | Total Stop-to-Text={swStop.ElapsedMilliseconds}ms", null, MessageDisplayLevel.Info);
                // Normal path: final received, continue to clean/GPT mode
            }
            else
            {
                ExceptionLogger.Log($"[WS-STOP] No final after {faMs}ms (timeout/close/error) — file upload fallback (WS re-upload skipped)", null, MessageDisplayLevel.Warning);
                LogConnectionCompare(null);
                // Do NOT transform here or schedule a degraded WS final.
                bool manualCancel = _sessionCancelled || _processingCancelled;
                await DisposeAll(false);
                if (manualCancel)
                {
                    ExceptionLogger.Log("[WS-CANCEL] Cancelled — skipping file fallback after no-final.", null, MessageDisplayLevel.Info);
                    return;
                }
                // Server finalize path: always hand off to OLD engine for TRANSCRIPTION backup
                clsHelper.ShowMessage("Realtime transcription failed — using standard mode.", MessageDisplayLevel.Warning, 5);
                var swOld = Stopwatch.StartNew();
                await ProcessOldEngineAfterWsFailure();
                long msOld = swOld.ElapsedMilliseconds;
                SaveStopMetadata(msTail, msMicDrain, msSendQueue, msCommitWait, swStop.ElapsedMilliseconds, msPaste, 0, msOld, msFinalWaitRaw);
                return;
            }

            // === VERIFY (Android-style local-vs-server / integrity check, matches serverConfirmedBlank / IntegrityCheck style) ===
            // Log-only: pass/fail flag for WS audio session health (Android logs an equivalent "integrity verdict").
            double localDurS = _recordingStartedAt == default ? -1 : (DateTime.UtcNow - _recordingStartedAt).TotalSeconds;
            // A value of -1 marks a difference that cannot be computed because a duration is
            // missing.
            double deltaS = (_lastServerAudioDurS > 0f && localDurS > 0) ? Math.Abs(localDurS - _lastServerAudioDurS) : -1;
            string integrityStr = _lastChunksMatch == 1 ? "PASS" : (_lastChunksMatch == -1 ? "FAIL(chunks_match)" : "N/A(no stats)");
            ExceptionLogger.Log($"[WS-VERIFY] integrity={integrityStr} | local_dur={localDurS:F1}s vs server_dur={_lastServerAudioDurS:F1}s (Δ{deltaS:F1}s) | maxRms={_maxAudioRms:F4} (raw) | voicedFrames={_voicedFrameCount} | chunks_sent={Interlocked.Read(in _totalChunksSent)}", null, MessageDisplayLevel.Info);
            WsDebugStore.RecordInfo(_wsDebugSessionId, "verify", $"integrity={integrityStr} local_dur={localDurS:F1}s server_dur={_lastServerAudioDurS:F1}s maxRms={_maxAudioRms:F4} voiced={_voicedFrameCount}");

            bool wsHasSelected = _selectedPromptId != -1;
            string wsSelectedPromptTitle = wsHasSelected ? clsHelper.objUserPromptList.FirstOrDefault(x => x.Id == _selectedPromptId)?.PromptTitle ?? "" : clsHelper.defaultPrompt;
            int wsSelectedPromptId = wsHasSelected ? _selectedPromptId : clsHelper.defaultPromptId;
            // The committed segments come first, then the current interim text. Trimming both ends
            // removes the joining space when either part is empty.
            string finalText = string.Join(" ", _finalSegments).Trim() + " " + _interimTranscript.Trim();
            finalText = finalText.Trim();

            LogSpeechLevels("[WS]", finalText);
            CompleteAudioCompare(finalText);
            LogConnectionCompare(finalText);

            if (string.IsNullOrWhiteSpace(finalText))
            {
                if (_sessionCancelled)
                {
                    ExceptionLogger.Log("[WS-CANCEL] Cancelled — skipping file-fallback engine after empty transcript.", null, MessageDisplayLevel.Info);
                    return;
                }
                await DisposeAll(false);

                // IMPORTANT: Only trust the server empty-final skip when the server confirmed speech
                // (matching Android's serverConfirmedBlank logic). Otherwise the session/stream was degraded
                // (no delta frames or bytes mismatch) → prefer transcript fallback so we don't lose a partial result.
                bool serverConfirmedBlank = gotFinal
                    && _serverFinalCompleted
                    && !fastFireUsed
                    && _lastChunksMatch == 1;

                if (serverConfirmedBlank)
                {
                    ExceptionLogger.Log($"[WS-STOP] Server confirmed blank (final received, chunks_match) → No audio, skipping file fallback | stop-to-verdict={swStop.ElapsedMilliseconds}ms", null, MessageDisplayLevel.Info);
                    ResetAfterNoAudio("No audio detected. Tap to try again");
                    SaveStopMetadata(msTail, msMicDrain, msSendQueue, msCommitWait, swStop.ElapsedMilliseconds, msPaste, 0, 0, msFinalWaitRaw);
                    return;
                }

                var swOld = Stopwatch.StartNew();
                await ProcessOldEngineAfterWsFailure();
                long msOld = swOld.ElapsedMilliseconds;
                SaveStopMetadata(msTail, msMicDrain, msSendQueue, msCommitWait, swStop.ElapsedMilliseconds, msPaste, 0, msOld, msFinalWaitRaw);
                return;
            }

            // === Dictionary Check (Stage B: dedicated row) + Hallucination Guard ===
            if (CheckDictionaryMatchPercent(finalText) || CheckPromptMatchPercent(finalText))
            {
                ExceptionLogger.Log($"[WS-HALLUCINATION] Dictionary/prompt match discarded | maxRms={_maxAudioRms:F4} | text=\"{finalText}\"", null, MessageDisplayLevel.Warning);
                await DisposeAll(false);
                ResetAfterNoAudio("Didn't catch that clearly — please try again");
                return;
            }
            // Only word-replacement entries are applied in the WebSocket path — wake/stop command
            // entries are transcribed normally, NEVER executed (feature removed). Stage B of the
            // stage-aware check: the final clean text against words only.
            _dictTranscriptCheck = DictionaryStore.Check(finalText);
            rowText = _dictTranscriptCheck.Text;

            stopwatchStep.Stop();
            webSocketProcess = swStop.Elapsed.TotalSeconds;
            msTotalStopToText = swStop.ElapsedMilliseconds; // Total stop-to-text-in-hand, before paste/refine completes
            // This is the last cancel check. After it the transcript gets pasted, so a cancel that
            // arrives later cannot stop the paste.
            if (_sessionCancelled || _processingCancelled)
            {
                ExceptionLogger.Log("[WS-CANCEL] Cancelled just before paste — discarding transcript.", null, MessageDisplayLevel.Info);
                return;
            }
            // The usage refresh is fire-and-forget, so it runs without delaying the paste.
            _ = Task.Run(() => TrackSubscriptionSnapshotAsync("ws_final")); // Refresh the hard stop without blocking first paste.
            ExceptionLogger.Log($"\n[WS-FLOW] ▶ STEP 11: PASTE TRANSCRIPT (mode={wsSelectedPromptTitle})", null, MessageDisplayLevel.Info);
            mp3AudioProcess = 0;

            if (wsSelectedPromptTitle == "Transcript Only")
            {
                CopyPasteAndAlert(rowText, rowText, wsSelectedPromptId, wsSelectedPromptTitle);

                // CRITICAL: Use dispatcher high-priority inline invoke, not .Run() — eliminates 250-350ms queue delay on paste hot path
                var uiSw = Stopwatch.StartNew();
                // DispatcherPriority.Send runs the UI reset ahead of queued dispatcher work.
                await Dispatcher.InvokeAsync(ResetAfterTranscription, System.Windows.Threading.DispatcherPriority.Send);
                ExceptionLogger.Log($"[WS-PASTE-TIMING] uiReset={uiSw.ElapsedMilliseconds}ms (parallel with paste)", null, MessageDisplayLevel.Info);

                _ = Task.Run(ClearCachedData); // Fire-and-forget — isolated 20MB gen2 GC must not stall transcribing
            }
            else
            {
                var swPaste = Stopwatch.StartNew();
                await ChatCompletionTranscribeAndPaste(wsSelectedPromptId);
                msPaste = swPaste.ElapsedMilliseconds;
            }

            // Track success metrics (Android parity) — after paste, before cache clear so prompt is still available
            try
            {
                int wsDurationSec = _recordingStartedAt == default
                    ? 0
                    : (int)Math.Round((DateTime.UtcNow - _recordingStartedAt).TotalSeconds);

                TrackDictationSuccessMetrics(
                    wsDurationSec,
                    CountWords(string.IsNullOrEmpty(refineText) ? rowText : refineText));

                // Named dictation telemetry is buffered. Dictionary-time snapshot wins over current GPT prompt.
                Mixpanel?.TrackPromptUsedAsync(wsSelectedPromptTitle ?? "default");
                if (!string.IsNullOrWhiteSpace(wsSelectedPromptTitle))
                    Mixpanel?.TrackDictationPromptAppliedAsync(wsSelectedPromptId, wsSelectedPromptTitle);

                if ((clsHelper.defaultAPIToggle ?? string.Empty).Equals("Translate", StringComparison.OrdinalIgnoreCase))
                    Mixpanel?.TrackTranslationUsedAsync("audio", "translated");
            }
            catch (Exception wsMetricEx) { ExceptionLogger.Log("[Mixpanel] WS post-paste track failed: " + wsMetricEx.Message, null, MessageDisplayLevel.Warning); }

            SaveStopMetadata(msTail, msMicDrain, msSendQueue, msCommitWait, msTotalStopToText, msPaste, 0, 0, msFinalWaitRaw);
            ExceptionLogger.Log($"\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n[WS-FLOW] ✅ SESSION COMPLETE — Total stop-to-paste: {swStop.ElapsedMilliseconds}ms\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n", null, MessageDisplayLevel.Info);
        }
        catch (Exception ex)
        {
            ExceptionLogger.Log("[WS] Failed to stop", ex, MessageDisplayLevel.Error);
            if (_sessionCancelled)
            {
                ExceptionLogger.Log("[WS-CANCEL] Cancelled — skipping file-fallback engine after stop exception.", null, MessageDisplayLevel.Info);
                return;
            }
            var swOld = Stopwatch.StartNew();
            await ProcessOldEngineAfterWsFailure();
            long msOld = swOld.ElapsedMilliseconds;
            SaveStopMetadata(msTail, msMicDrain, msSendQueue, msCommitWait, swStop.ElapsedMilliseconds, msPaste, 0, msOld, msFinalWaitRaw);
        }
    }

    /// <summary>
    /// Drops the finished session's replay audio and collects it, away from the paste.
    /// </summary>
    private void ClearCachedData()
    {
        _wsReplayBuffer = null;
        _replayEnqueueCount = 0L;
        GC.Collect(2, GCCollectionMode.Optimized, blocking: false);
    }
}
