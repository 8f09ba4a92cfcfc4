/*
 * Reads JSON messages from the current WebSocket of a recording session and turns each one into
 * changes of the window's shared session state. ReceiveLoopAsync joins frames into whole messages
 * and records each in WsDebugStore. It then switches on the "type" field and completes the task
 * sources that other code awaits: session readiness, relay capabilities, commit acknowledgement
 * and the final transcript. Close frames, server errors and exceptions are sorted by
 * ClassifyWebSocketError into reconnect, JWT refresh, quota-exhaustion or failure paths. A local
 * copy of the socket is compared with _ws throughout, so a replaced socket cannot signal or
 * reconnect the newer session, except on subscription exhaustion.
 */
using Microsoft.Win32;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Timers;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Newtonsoft.Json;
using static FendaNo.clsHelper;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using MessageBox = System.Windows.MessageBox;

using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using CheckBox = System.Windows.Controls.CheckBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataFormats = System.Windows.DataFormats;
using Image = System.Windows.Controls.Image;
using MenuItem = System.Windows.Controls.MenuItem;
using CancellationTokenSource = System.Threading.CancellationTokenSource;
using File = System.IO.File;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using Orientation = System.Windows.Controls.Orientation;

using FendaNo.Helper;
using FendaNo;
using Forms = System.Windows.Forms;
using Path = System.IO.Path;
using ToolTip = System.Windows.Controls.ToolTip;
using ToolTipService = System.Windows.Controls.ToolTipService;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows;

namespace FendaNo
{
    public partial class frmRecord : Window
    {
        /// <summary>
        /// Runs until the token is cancelled, the socket leaves the Open state, or a handler
        /// returns. Every way out either completes the pending task sources, hands off to a
        /// reconnect or failure path, or just logs when a stop, cleanup or reconnect already owns
        /// the session.
        /// </summary>
        private async Task ReceiveLoopAsync(CancellationToken ct)
        {
            // The 8192-byte buffer is reused for every frame. Larger messages are put together in
            // messageStream across several ReceiveAsync calls.
            var buffer = new byte[8192];
            // This keeps the socket the loop started with. Later checks of ws == _ws tell whether
            // a reconnect has since put a newer socket in _ws. If the field is null there is
            // nothing to read, and the method returns without signalling anyone.
            var ws = _ws;
            if (ws == null)
            {
                return;
            }

            try
            {
                while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    // Each message gets a fresh stream, disposed at the end of the iteration, so
                    // bytes from one message never leak into the next.
                    using var messageStream = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        // Passing ct lets cancellation interrupt a pending receive. When that
                        // surfaces as OperationCanceledException it lands in the first catch below
                        // and is only logged.
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            if (ws == _ws)
                            {
                                // Anyone still waiting for session readiness gets false instead of
                                // hanging. Only the current socket may do this, so an old socket
                                // cannot fail a newer session's handshake.
                                _sessionReadyTcs?.TrySetResult(false);
                            }
                            WebSocketCloseStatus? closeStatus = ws.CloseStatus;
                            string desc = ws.CloseStatusDescription ?? "";
                            ExceptionLogger.Log($"[WS] ❌ Server closed connection | status={closeStatus} | desc={desc}", null, clsHelper.MessageDisplayLevel.Warning);
                            // With no close status, GetValueOrDefault records 0 as the code.
                            WsDebugStore.MarkClose(_wsDebugSessionId, ((int?)closeStatus).GetValueOrDefault(), desc);
                            // During a stop, a close just means no final transcript will come. The
                            // final wait is resolved with false and no reconnect is tried.
                            if (_isStopping)
                            {
                                if (ws == _ws)
                                {
                                    _finalReceived?.TrySetResult(false);
                                }
                                return;
                            }

                            // The classifier gets the numeric status and the description joined by
                            // a space, for example status 1008 with description "x" gives "1008
                            // x". A missing status leaves only " x".
                            WsErrorClass closeClass = ClassifyWebSocketError($"{(int?)closeStatus} {desc}");
                            // A superseded socket closing must not reconnect or fail the newer session.
                            if (ws != _ws && closeClass != WsErrorClass.SubscriptionExhausted)
                            {
                                return;
                            }
                            // Permanent closes end the recording through the failure handler, and
                            // auth closes refresh the JWT on a background task. Any other class,
                            // including unrecognised ones, falls through to a plain reconnect.
                            if (closeClass == WsErrorClass.Permanent)
                            {
                                HandleWebSocketFailureMidRecording($"Server closed [{closeClass}]: {desc}");
                            }
                            else if (closeClass == WsErrorClass.SubscriptionExhausted)
                            {
                                ExceptionLogger.Log("[WS] Server closed connection due to subscription exhaustion — aborting and triggering paywall", null, clsHelper.MessageDisplayLevel.Warning);
                                // Order matters here. The session is marked cancelled and the
                                // final wait resolved with true before the socket is disposed,
                                // then the UI is notified on the dispatcher thread.
                                _sessionCancelled = true;
                                _finalReceived?.TrySetResult(true);
                                await DisposeAll(false);
                                await Dispatcher.InvokeAsync(() => OnServerCloseMinutesExhausted(desc));
                            }
                            else if (closeClass == WsErrorClass.AuthExpired)
                            {
                                // The refresh runs fire-and-forget, so the receive loop can return
                                // at once rather than wait for the token and reconnect.
                                _ = Task.Run(() => RefreshJwtAndReconnectAfterAuthExpiredAsync(desc));
                            }
                            else
                            {
                                TriggerWebSocketReconnect($"Server closed [{closeClass}]: {desc}");
                            }
                            return;
                        }

                        // Only result.Count bytes are valid in the shared buffer for this frame.
                        messageStream.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);

                    // The joined bytes are decoded as UTF-8 and parsed as JSON whatever the frame
                    // type. If a message does not parse, Parse throws and the loop ends through
                    // the general catch below.
                    string message = Encoding.UTF8.GetString(messageStream.ToArray());
                    WsDebugStore.RecordRecv(_wsDebugSessionId, message);
                    using var doc = JsonDocument.Parse(message);
                    JsonElement root = doc.RootElement;
                    // Messages without a "type" property are recorded for debugging and then
                    // skipped.
                    if (!root.TryGetProperty("type", out var typeEl))
                    {
                        continue;
                    }

                    string type = typeEl.GetString();
                    switch (type)
                    {
                        case "session.created":
                        case "transcription_session.created":
                            {
                                // transcription_session_id wins over session_id. If both are
                                // missing or blank, the stored _transcriptionSessionId keeps its
                                // earlier value.
                                string sessionId = root.TryGetProperty("transcription_session_id", out var tsIdEl)
                                    ? tsIdEl.GetString()
                                    : (root.TryGetProperty("session_id", out var sIdEl) ? sIdEl.GetString() : null);
                                if (!string.IsNullOrWhiteSpace(sessionId))
                                {
                                    _transcriptionSessionId = sessionId;
                                    ExceptionLogger.Log("[WS] session.created → transcription_session_id=" + sessionId, null, clsHelper.MessageDisplayLevel.Info);
                                }

                                // Capabilities are read only from messages that carry
                                // transcription_session_id. A session.created with just session_id
                                // leaves the relay flags unchanged and does not complete
                                // _relayCapsTcs.
                                if (!root.TryGetProperty("transcription_session_id", out _))
                                {
                                    break;
                                }

                                var capabilities = new HashSet<string>(StringComparer.Ordinal);
                                if (root.TryGetProperty("capabilities", out var capsEl) && capsEl.ValueKind == JsonValueKind.Array)
                                {
                                    foreach (JsonElement cap in capsEl.EnumerateArray())
                                    {
                                        if (cap.ValueKind == JsonValueKind.String)
                                        {
                                            capabilities.Add(cap.GetString());
                                        }
                                    }
                                }

                                // Each flag needs an exact, case-sensitive match of the capability
                                // string. Non-string array entries are dropped while the set is
                                // built.
                                _relaySupportsFirstWordRetry = capabilities.Contains("upstream_start_retry");
                                _relaySupportsRetryComparison = capabilities.Contains("upstream_retry_comparison");
                                _relaySupportsRetryRace = capabilities.Contains("upstream_retry_race");
                                _relaySupportsParallelStart = capabilities.Contains("upstream_parallel_start");
                                // A connection limit counts only when it is a whole number of at
                                // least 2. For example, 3 is stored as 3, while 1, 2.5 or a
                                // missing field all store 0.
                                _relayMaxConnections = root.TryGetProperty("max_openai_connections", out var maxEl) && maxEl.ValueKind == JsonValueKind.Number && maxEl.TryGetInt32(out int maxConnections) && maxConnections >= 2 ? maxConnections : 0;
                                ExceptionLogger.Log($"[WS-RETRY] relay capabilities=[{string.Join(",", capabilities)}] max_openai_connections={_relayMaxConnections}", null, clsHelper.MessageDisplayLevel.Info);
                                _relayCapsTcs?.TrySetResult(true);
                                break;
                            }
                        case "relay.upstream":
                            {
                                JsonElement upRoot = root;
                                string mode = ReadUpRootValue("mode", upRoot);
                                // For example, connection_number 2, mode "parallel" and stage
                                // "first_word" produce "OpenAI #2 (parallel) · first word". Any
                                // mode other than parallel or race adds no suffix.
                                string upstreamInfo = $"OpenAI #{ReadUpRootValue("connection_number", upRoot)}{(mode == "parallel" ? " (parallel)" : (mode == "race" ? " (race)" : ""))} · {ReadUpRootValue("stage", upRoot).Replace('_', ' ')}";
                                // The "logging only" note needs both a JSON false for
                                // eligible_for_client and mode "comparison". A missing field
                                // counts as eligible.
                                if (upRoot.TryGetProperty("eligible_for_client", out var eligibleEl) && eligibleEl.ValueKind == JsonValueKind.False && mode == "comparison")
                                {
                                    upstreamInfo += " · logging only";
                                }
                                TrackRelayUpstream(upRoot);
                                WsDebugStore.RecordInfo(_wsDebugSessionId, "relay.upstream", upstreamInfo);
                                ExceptionLogger.Log("[WS-RELAY] " + upstreamInfo, null, clsHelper.MessageDisplayLevel.Info);
                                break;
                            }
                        case "session.retrying":
                            {
                                JsonElement rtRoot = root;
                                string retryInfo = $"Retry {ReadRtRootValue("retry", rtRoot)}/{ReadRtRootValue("max_retries", rtRoot)} · first-word limit {ReadRtRootValue("timeout_ms", rtRoot)}ms";
                                WsDebugStore.RecordInfo(_wsDebugSessionId, "session.retrying", retryInfo);
                                ExceptionLogger.Log("[WS-RELAY] " + retryInfo, null, clsHelper.MessageDisplayLevel.Info);
                                break;
                            }
                        case "session.ready":
                            {
                                ExceptionLogger.Log("\n[WS-FLOW] ▶ STEP 5: SESSION READY (server fully configured, streaming audio)", null, clsHelper.MessageDisplayLevel.Info);
                                // -1 marks a session whose start time was never set, so the log
                                // never shows a misleading duration.
                                double connectToReadyMs = _recordingStartedAt != default(DateTime)
                                    ? (DateTime.UtcNow - _recordingStartedAt).TotalMilliseconds
                                    : -1.0;
                                string milestones = root.TryGetProperty("milestones", out var milestonesEl) ? milestonesEl.GetRawText() : "none";
                                ExceptionLogger.Log($"[WS-READY-MS] connect_to_ready={connectToReadyMs:F0}ms | server={milestones}", null, clsHelper.MessageDisplayLevel.Info);
                                // Setting this first means a later session.updated no longer
                                // counts as the ready signal.
                                _serverReady = true;

                                JsonElement rdRoot = root;
                                bool hasFirstWordTimeout = rdRoot.TryGetProperty("first_word_timeout_ms", out var fwtEl) && fwtEl.ValueKind == JsonValueKind.Number && fwtEl.TryGetInt32(out int fwtMs) && fwtMs > 0;
                                bool hasParallel = rdRoot.TryGetProperty("parallel_connections", out var parEl) && parEl.ValueKind == JsonValueKind.Number && parEl.TryGetInt32(out int parCount) && parCount >= 2;
                                // Relay retry counts as active when the first-word timeout is a
                                // positive integer or there are at least 2 parallel connections.
                                // When it is inactive, _wsFinalWaitTimeoutMs keeps its previous
                                // value.
                                _wsRelayRetryActive = hasFirstWordTimeout || hasParallel;
                                if (_wsRelayRetryActive)
                                {
                                    // The no-deadline ceiling needs both
                                    // final_attempt_timeout_disabled set to true and
                                    // finalize_timeout_ms present as an explicit JSON null. A
                                    // missing timeout falls to the 55000 default instead.
                                    if (rdRoot.TryGetProperty("final_attempt_timeout_disabled", out var disabledEl) && disabledEl.ValueKind == JsonValueKind.True && rdRoot.TryGetProperty("finalize_timeout_ms", out var nullTimeoutEl) && nullTimeoutEl.ValueKind == JsonValueKind.Null)
                                    {
                                        _wsFinalWaitTimeoutMs = WS_NO_DEADLINE_CEILING_MS;
                                    }
                                    else if (rdRoot.TryGetProperty("finalize_timeout_ms", out var finalizeEl) && finalizeEl.ValueKind == JsonValueKind.Number)
                                    {
                                        // The server timeout plus 10 seconds is clamped to 30 to
                                        // 60 seconds. For example, 25000 gives 35000, 5000 gives
                                        // 15000 and is raised to 30000, and 70000 gives 80000 and
                                        // is cut to 60000.
                                        _wsFinalWaitTimeoutMs = (int)Math.Max(30000.0, Math.Min(60000.0, finalizeEl.GetDouble() + 10000.0));
                                    }
                                    else
                                    {
                                        _wsFinalWaitTimeoutMs = 55000;
                                    }
                                }

                                string retryConfig = $"retryActive={_wsRelayRetryActive} first_word_timeout_ms={ReadRdRootValue("first_word_timeout_ms", rdRoot)} parallel_connections={ReadRdRootValue("parallel_connections", rdRoot)} keep={ReadRdRootValue("keep_retry_connections", rdRoot)} race={ReadRdRootValue("race_retry_connections", rdRoot)} finalWait={_wsFinalWaitTimeoutMs}ms";
                                ExceptionLogger.Log("[WS-RETRY] session.ready " + retryConfig, null, clsHelper.MessageDisplayLevel.Info);
                                WsDebugStore.RecordInfo(_wsDebugSessionId, "session.retry_config", retryConfig);
                                // Readiness is signalled last, so code that resumes on it already
                                // sees the retry flag and final wait timeout from this message.
                                _sessionReadyTcs?.TrySetResult(true);
                                break;
                            }
                        case "session.updated":
                        case "transcription_session.updated":
                            {
                                // This is a fallback ready signal for servers that never send
                                // session.ready. It sets _serverReady only and does not complete
                                // _sessionReadyTcs.
                                if (_serverReady)
                                {
                                    break;
                                }
                                ExceptionLogger.Log("[WS] " + typeEl.GetString() + " treated as ready signal", null, clsHelper.MessageDisplayLevel.Info);
                                _serverReady = true;
                                break;
                            }
                        case "transcription.delta":
                        case "conversation.item.input_audio_transcription.delta":
                            {
                                // Once a final transcript has arrived, late deltas are ignored so
                                // they cannot overwrite the cleared interim text.
                                if (_finalTranscriptArrived)
                                {
                                    break;
                                }
                                if (!root.TryGetProperty("delta", out var deltaEl))
                                {
                                    break;
                                }
                                string delta = deltaEl.GetString();
                                if (string.IsNullOrWhiteSpace(delta))
                                {
                                    break;
                                }
                                // Each delta replaces the interim text rather than being appended
                                // to it. Blank deltas are skipped so the live UI never flickers to
                                // empty.
                                _interimTranscript = delta;
                                _lastDeltaAtUtc = DateTime.UtcNow;
                                // The atomic increment keeps the frame count correct even if
                                // another thread touches the counter at the same time.
                                Interlocked.Increment(ref _deltaFrameCount);
                                UpdateLiveUI();
                                break;
                            }
                        case "input_audio_buffer.speech_started":
                            WsDebugStore.RecordInfo(_wsDebugSessionId, "speech.started", "server VAD: speech started");
                            break;
                        case "input_audio_buffer.speech_stopped":
                            WsDebugStore.RecordInfo(_wsDebugSessionId, "speech.stopped", "server VAD: speech stopped");
                            break;
                        case "input_audio_buffer.committed":
                            ExceptionLogger.Log("[WS] Server acked commit — awaiting final transcript", null, clsHelper.MessageDisplayLevel.Info);
                            // This completes the commit acknowledgement wait with true. The final
                            // transcript itself arrives later as a separate message.
                            _commitAcked?.TrySetResult(true);
                            break;
                        case "audio.stats":
                            {
                                // Each stat falls back to -1 when it is missing or not a JSON
                                // number, so the logs can tell an absent value from a real zero.
                                long chunksReceived = root.TryGetProperty("chunks_received", out var recvEl) && recvEl.ValueKind == JsonValueKind.Number ? recvEl.GetInt64() : -1L;
                                long chunksSent = root.TryGetProperty("chunks_sent_by_client", out var sentEl) && sentEl.ValueKind == JsonValueKind.Number ? sentEl.GetInt64() : -1L;
                                // chunks_match is three-valued: true or false when present, and
                                // null when it is missing or JSON null, shown later as N/A.
                                bool? chunksMatch = root.TryGetProperty("chunks_match", out var matchEl) && matchEl.ValueKind != JsonValueKind.Null
                                    ? matchEl.ValueKind == JsonValueKind.True
                                    : (bool?)null;
                                double audioDurS = root.TryGetProperty("estimated_audio_duration_s", out var durEl) && durEl.ValueKind == JsonValueKind.Number ? durEl.GetDouble() : -1.0;
                                long totalBytes = root.TryGetProperty("total_bytes", out var bytesEl) && bytesEl.ValueKind == JsonValueKind.Number ? bytesEl.GetInt64() : -1L;
                                int serverSampleRate = root.TryGetProperty("sample_rate", out var srEl) && srEl.ValueKind == JsonValueKind.Number ? (int)srEl.GetDouble() : -1;
                                int serverChunkMs = root.TryGetProperty("chunk_duration_ms", out var chunkEl) && chunkEl.ValueKind == JsonValueKind.Number ? (int)chunkEl.GetDouble() : -1;

                                string matchText = chunksMatch == true
                                    ? "MATCH"
                                    : (chunksMatch == false ? $"MISMATCH (lost={chunksSent - chunksReceived})" : "N/A");
                                // Chunk length in milliseconds is chunk bytes divided by bytes per
                                // second at two bytes per sample, using integer division. For
                                // example, a 3200-byte chunk at 16000 Hz gives 3200*1000/32000 =
                                // 100 ms.
                                int declaredChunkMs = CHUNK_SIZE * 1000 / (SAMPLE_RATE * 2);
                                // A value the server did not report (-1) does not count as a
                                // mismatch. Only a reported value that differs from the client's
                                // constants fails the check.
                                bool paramsOk = (serverSampleRate == -1 || serverSampleRate == SAMPLE_RATE) && (serverChunkMs == -1 || serverChunkMs == declaredChunkMs);
                                if (!paramsOk)
                                {
                                    ExceptionLogger.Log($"[WS-PARAM-CHECK] ❌ Server params differ from declared | server: sample_rate={serverSampleRate}, chunk_ms={serverChunkMs} | declared: sample_rate={SAMPLE_RATE}, chunk_ms={declaredChunkMs}", null, clsHelper.MessageDisplayLevel.Warning);
                                }

                                _lastServerAudioDurS = (float)audioDurS;
                                // The tri-state match is stored as 1 for match, -1 for mismatch
                                // and 0 for unknown.
                                _lastChunksMatch = chunksMatch == true ? 1 : (chunksMatch == false ? -1 : 0);
                                ExceptionLogger.Log($"[WS-AUDIO-STATS] server_received={chunksReceived}, client_sent={chunksSent}, {matchText}, ~{audioDurS:F1}s audio | params={(paramsOk ? "OK" : "MISMATCH")} (sr={serverSampleRate}, chunk_ms={serverChunkMs}, bytes={totalBytes})", null, clsHelper.MessageDisplayLevel.Info);
                                WsDebugStore.RecordInfo(_wsDebugSessionId, "audio.stats", $"recv={chunksReceived} sent={chunksSent} {matchText} sr={serverSampleRate} chunk_ms={serverChunkMs} bytes={totalBytes} ~{audioDurS:F1}s params={(paramsOk ? "OK" : "MISMATCH")}");

                                // Jitter is optional. Without a jitter object, the handler stops
                                // after the basic stats.
                                if (!root.TryGetProperty("jitter", out var jitterEl) || jitterEl.ValueKind != JsonValueKind.Object)
                                {
                                    break;
                                }
                                double meanMs = jitterEl.TryGetProperty("mean_ms", out var meanEl) ? meanEl.GetDouble() : -1.0;
                                double maxMs = jitterEl.TryGetProperty("max_ms", out var maxMsEl) ? maxMsEl.GetDouble() : -1.0;
                                double p95Ms = jitterEl.TryGetProperty("p95_ms", out var p95El) ? p95El.GetDouble() : -1.0;
                                double stddevMs = jitterEl.TryGetProperty("stddev_ms", out var stddevEl) ? stddevEl.GetDouble() : -1.0;
                                ExceptionLogger.Log($"[WS-AUDIO-STATS] jitter: mean={meanMs:F1}ms, max={maxMs:F1}ms, p95={p95Ms:F1}ms, stddev={stddevMs:F1}ms", null, clsHelper.MessageDisplayLevel.Info);
                                break;
                            }
                        case "session.replaced":
                            {
                                ExceptionLogger.Log("[WS] session.replaced — another device took over", null, clsHelper.MessageDisplayLevel.Warning);
                                try
                                {
                                    // The tooltip is queued on the UI thread without waiting.
                                    // Errors in queueing or in showing it are swallowed so that
                                    // the failure handling below still runs.
                                    Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        try
                                        {
                                            ShowTooltip("Recording moved to another device", GridQuickMicAnimation, 2, false);
                                        }
                                        catch
                                        {
                                        }
                                    }));
                                }
                                catch
                                {
                                }
                                // The session id is cleared before the failure handler runs. The
                                // return then ends the loop for good on this socket.
                                _transcriptionSessionId = null;
                                HandleWebSocketFailureMidRecording("session.replaced");
                                return;
                            }
                        case "conversation.item.input_audio_transcription.completed":
                            {
                                string transcript = root.TryGetProperty("transcript", out var transcriptEl) ? (transcriptEl.GetString() ?? "") : "";
                                string formattedTranscript = root.TryGetProperty("formatted_transcript", out var formattedEl) ? (formattedEl.GetString() ?? "") : "";
                                // The formatted text is used only when the user setting allows it
                                // and the server sent non-blank formatted text. Otherwise the
                                // plain transcript is used, and a missing field counts as empty.
                                string finalText = (clsHelper.defaultUseFormattedTranscript && !string.IsNullOrWhiteSpace(formattedTranscript)) ? formattedTranscript : transcript;
                                // A reference check is used because the two strings can be equal
                                // in content. It reports which field was actually chosen, not just
                                // whether the texts match.
                                string usedField = ReferenceEquals(finalText, formattedTranscript) ? "formatted_transcript" : "transcript";
                                if (!string.IsNullOrWhiteSpace(finalText))
                                {
                                    _finalTranscriptArrived = true;
                                    // Finals are added as trimmed segments, so a session can build
                                    // up several finals in order. The interim text is cleared
                                    // because the final now replaces it.
                                    _finalSegments.Add(finalText.Trim());
                                    DictionaryStore.AddWordConfidence(root);
                                    _interimTranscript = string.Empty;
                                    ExceptionLogger.Log($"\n[WS-FLOW] ▶ STEP 10: FINAL TRANSCRIPT RECEIVED | used={usedField} | chars={finalText.Length}\n[WS-FLOW] Text: \"{finalText}\"", null, clsHelper.MessageDisplayLevel.Info);

                                    // Recorded audio length is estimated as commit time minus
                                    // recording start. The turnaround is now minus commit time,
                                    // and each is -1 when its timestamps are unset.
                                    double audioSecs = _recordingStartedAt != default(DateTime) && _commitSentAt != default(DateTime)
                                        ? (_commitSentAt - _recordingStartedAt).TotalSeconds
                                        : -1.0;
                                    double afterCommitSecs = _commitSentAt != default(DateTime)
                                        ? (DateTime.UtcNow - _commitSentAt).TotalSeconds
                                        : -1.0;
                                    // For example, 10 s of audio with the final 2.5 s after the
                                    // commit gives ratio 0.25. The ratio is 0 whenever either time
                                    // is unknown.
                                    double ratio = (audioSecs > 0.0 && afterCommitSecs > 0.0) ? (afterCommitSecs / audioSecs) : 0.0;
                                    ExceptionLogger.Log($"[WS-LATENCY] audio={audioSecs:F1}s | whisper_after_commit={afterCommitSecs:F2}s | ratio={ratio:F2}x", null, clsHelper.MessageDisplayLevel.Info);
                                }
                                // These run even when the final text is blank. An empty completion
                                // still ends the commit wait and resolves the final wait with
                                // true.
                                _waitingForCommitTranscript = false;
                                _serverFinalCompleted = true;
                                _finalReceived?.TrySetResult(true);
                                break;
                            }
                        case "response.completed":
                            // While a commit transcript is awaited, response.completed is ignored,
                            // so only the transcription completion can resolve the final wait.
                            if (_waitingForCommitTranscript)
                            {
                                break;
                            }
                            _finalReceived?.TrySetResult(true);
                            break;
                        case "error":
                        case "invalid_request_error":
                            {
                                // The error text is searched in order: error.message, then error
                                // as a plain string, then top-level message, and last the raw
                                // JSON. For example, {"type":"error","message":"boom"} gives
                                // "boom".
                                string errMsg = "";
                                if (root.TryGetProperty("error", out var errorEl))
                                {
                                    if (errorEl.ValueKind == JsonValueKind.Object && errorEl.TryGetProperty("message", out var errorMsgEl))
                                    {
                                        errMsg = errorMsgEl.GetString() ?? "";
                                    }
                                    else if (errorEl.ValueKind == JsonValueKind.String)
                                    {
                                        errMsg = errorEl.GetString() ?? "";
                                    }
                                }
                                if (string.IsNullOrEmpty(errMsg) && root.TryGetProperty("message", out var messageEl))
                                {
                                    errMsg = messageEl.GetString() ?? "";
                                }
                                if (string.IsNullOrEmpty(errMsg))
                                {
                                    errMsg = message;
                                }

                                string errCode = "";
                                // The code is read only when error is an object. A string error or
                                // a top-level code leaves errCode empty.
                                if (root.TryGetProperty("error", out var errorObjEl) && errorObjEl.ValueKind == JsonValueKind.Object && errorObjEl.TryGetProperty("code", out var codeEl))
                                {
                                    errCode = codeEl.GetString() ?? "";
                                }

                                // Quota exhaustion is recognised either by the code or by the
                                // message text, both case-insensitive. It goes straight to the
                                // exhaustion UI with no reconnect.
                                if (string.Equals(errCode, "free_plan_minutes_exhausted", StringComparison.OrdinalIgnoreCase) || errMsg.Contains("Free plan minutes are exhausted", StringComparison.OrdinalIgnoreCase))
                                {
                                    ExceptionLogger.Log("[WS] Free plan minutes exhausted — aborting without engine fallback", null, clsHelper.MessageDisplayLevel.Warning);
                                    clsHelper.MarkFreeQuotaExhausted();
                                    _sessionCancelled = true;
                                    _finalReceived?.TrySetResult(true);
                                    // The session is cancelled and the final wait resolved before
                                    // disposal, so the waiter stops before the socket is torn
                                    // down. The UI callback then runs on the dispatcher thread.
                                    await DisposeAll(false);
                                    await Dispatcher.InvokeAsync(() => OnMinutesExhausted(errMsg));
                                    return;
                                }

                                // During a stop no reconnect is tried. A "buffer too small" error
                                // resolves the final wait with true so the current transcript is
                                // kept, and any other error resolves it with false, which the log
                                // line calls the file upload fallback.
                                if (_isStopping)
                                {
                                    bool bufferTooSmall = errMsg.Contains("buffer too small", StringComparison.OrdinalIgnoreCase);
                                    ExceptionLogger.Log("[WS] Server error during finalize wait → " + (bufferTooSmall ? "resolving with current transcript" : "no final, file upload fallback") + ": " + errMsg, null, clsHelper.MessageDisplayLevel.Warning);
                                    _finalReceived?.TrySetResult(bufferTooSmall);
                                    break;
                                }

                                WsErrorClass errorClass = ClassifyWebSocketError(errMsg);
                                ExceptionLogger.Log($"[WS] SERVER ERROR [{errorClass}]: {message}", null, clsHelper.MessageDisplayLevel.Error);
                                // Outside a stop, "buffer too small" resolves the final wait only
                                // when one exists, and the error class is then ignored. Otherwise
                                // the error is handled by its class below.
                                if (errMsg.Contains("buffer too small", StringComparison.OrdinalIgnoreCase) && _finalReceived != null)
                                {
                                    ExceptionLogger.Log("[WS] buffer-too-small → resolving with current interim", null, clsHelper.MessageDisplayLevel.Warning);
                                    _finalReceived?.TrySetResult(true);
                                    break;
                                }

                                // Here the JWT refresh is awaited inside the loop. The reconnect
                                // is triggered whether the refresh succeeded, failed or threw.
                                if (errorClass == WsErrorClass.AuthExpired)
                                {
                                    try
                                    {
                                        bool refreshed = await clsHelper.RefreshJwtAtDayStartAsync("unknown");
                                        ExceptionLogger.Log("[WS-AUTH] JWT refresh after 4401 → " + (refreshed ? "success" : "failed"), null, clsHelper.MessageDisplayLevel.Info);
                                    }
                                    catch (Exception refreshEx)
                                    {
                                        ExceptionLogger.Log("[WS-AUTH] JWT refresh threw", refreshEx, clsHelper.MessageDisplayLevel.Error);
                                    }
                                    TriggerWebSocketReconnect("Server error AuthExpired — token refreshed");
                                    return;
                                }

                                HandleWebSocketFailureMidRecording($"Server error ({errorClass}): {errMsg}");
                                return;
                            }
                        default:
                            break;
                    }
                }

                // The while loop ended without an exception, either because ct was cancelled or
                // because the socket state left Open.
                if (_isStopping)
                {
                    ExceptionLogger.Log($"[WS] Receive loop silent exit during stop (state={ws.State}) — no final, file upload fallback", null, clsHelper.MessageDisplayLevel.Warning);
                    if (ws == _ws)
                    {
                        _finalReceived?.TrySetResult(false);
                    }
                }
                else if (!ct.IsCancellationRequested && !_wsReconnecting && ws == _ws)
                {
                    _sessionReadyTcs?.TrySetResult(false);
                    ExceptionLogger.Log($"[WS] Receive loop exited silently (state={ws.State}) — triggering reconnect", null, clsHelper.MessageDisplayLevel.Warning);
                    TriggerWebSocketReconnect($"Receive loop silent exit (state={ws.State})");
                }
            }
            catch (OperationCanceledException)
            {
                ExceptionLogger.Log("[WS] Receive loop canceled during shutdown", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                // Exceptions from receiving, parsing or a handler land here. The readiness waiter
                // is failed first, but only for the current socket.
                if (ws == _ws)
                {
                    _sessionReadyTcs?.TrySetResult(false);
                }
                // During a stop, or once the shared token source _wsCts is cancelled, the
                // exception counts as cleanup. The final wait gets false and nothing else happens.
                if (_isStopping || (_wsCts?.IsCancellationRequested ?? false))
                {
                    ExceptionLogger.Log("[WS] Receive loop exited during cleanup", null, clsHelper.MessageDisplayLevel.Info);
                    if (ws == _ws)
                    {
                        _finalReceived?.TrySetResult(false);
                    }
                    return;
                }
                // If a reconnect is already running, it owns recovery. This loop only logs and
                // exits.
                if (_wsReconnecting)
                {
                    ExceptionLogger.Log("[WS] Receive loop exiting — reconnect in flight: " + ex.Message, null, clsHelper.MessageDisplayLevel.Info);
                    return;
                }

                ExceptionLogger.Log("[WS] Receive loop failed", ex, clsHelper.MessageDisplayLevel.Error);
                WsErrorClass errorClass = ClassifyWebSocketError(ex.Message);
                // The same superseded-socket rule as for close frames applies: only subscription
                // exhaustion may act from an old socket.
                if (ws != _ws && errorClass != WsErrorClass.SubscriptionExhausted)
                {
                    return;
                }
                if (errorClass == WsErrorClass.Permanent)
                {
                    HandleWebSocketFailureMidRecording($"Receive loop error [{errorClass}]: {ex.Message}");
                }
                else if (errorClass == WsErrorClass.SubscriptionExhausted)
                {
                    ExceptionLogger.Log("[WS] Subscription exhausted caught in receive loop — aborting", null, clsHelper.MessageDisplayLevel.Warning);
                    _sessionCancelled = true;
                    _finalReceived?.TrySetResult(true);
                    // The exhaustion handling runs fire-and-forget on the thread pool, after the
                    // session has been marked cancelled and the final wait resolved.
                    _ = Task.Run(() => OnReceiveLoopMinutesExhaustedAsync(ex));
                }
                else
                {
                    // Errors that are neither permanent nor subscription exhaustion, including
                    // auth failures seen as exceptions, trigger a plain reconnect.
                    TriggerWebSocketReconnect($"Receive loop error [{errorClass}]: {ex.Message}");
                }
            }
        }
    }
}
