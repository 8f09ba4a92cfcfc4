using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Google.Apis.Http;
using Google.Apis.Oauth2.v2;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Microsoft.Win32;
using NAudio.Lame;
using NAudio.Wave;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using Microsoft.Identity.Client;
using System.Media;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using NAudio.CoreAudioApi;
using System.Windows.Automation;
using FendaNo.Helper;
using static FendaNo.clsHelper;
using System.Drawing.Text;
using Button = System.Windows.Controls.Button;


namespace FendaNo
{
    public partial class frmRecord : Window
    {

        #region Full-transcribe re-upload fallback (v2.0.19)
        /// <summary>
        /// Re-opens the transcription socket and re-streams the recorded WAV file so a
        /// recording is not lost when the socket dies before the final transcript arrives.
        /// Runs a single attempt and never touches the microphone.
        /// </summary>
        private async Task<bool> TryReuploadViaWebSocketAsync(string wavFilePath, int promptId)
        {
            if (!System.IO.File.Exists(wavFilePath))
            {
                ExceptionLogger.Log($"[WS-REUPLOAD] Audio file not found for re-upload: {wavFilePath}", null, MessageDisplayLevel.Warning);
                return false;
            }

            ExceptionLogger.Log($"[WS-REUPLOAD] 🔄 Starting real-time WebSocket re-upload retry...", null, MessageDisplayLevel.Info);

            var sw = Stopwatch.StartNew();
            ClientWebSocket reWs = null;
            CancellationTokenSource reCts = null;

            try
            {
                // Replaces the shared session token, so anything else observing _wsCts now follows
                // this attempt; reCts is the local handle used for the token.
                _wsCts = new CancellationTokenSource();
                reCts = _wsCts;
                var ct = reCts.Token;

                // 1. Reset TCS and Flags
                _finalReceived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _sessionReadyTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _commitAcked = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Clears transcript state so the recovered text is built only from this
                // re-upload's segments.
                _finalSegments.Clear();
                DictionaryStore.ClearWordConfidence();
                _interimTranscript = string.Empty;
                _isCommitted = false;
                _wsHealthy = false;
                _serverReady = false;

                // 2. Establish new WebSocket connection
                string wsUrl = $"{clsHelper.defaultRealtimeRelayUrl}?access_token={Uri.EscapeDataString(clsHelper.defaultJWTToken)}";
                reWs = new ClientWebSocket();
                reWs.Options.Proxy = null;
                reWs.Options.SetRequestHeader("Authorization", "Bearer " + clsHelper.defaultJWTToken);
                reWs.Options.KeepAliveInterval = TimeSpan.FromSeconds(20); // keep the long stream alive

                using (var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, connectCts.Token))
                {
                    await reWs.ConnectAsync(new Uri(wsUrl), linkedCts.Token);
                }

                if (reWs.State != WebSocketState.Open)
                {
                    ExceptionLogger.Log($"[WS-REUPLOAD] WebSocket connection state is not Open: {reWs.State}", null, MessageDisplayLevel.Warning);
                    return false;
                }

                // Publishing reWs as _ws lets SendJsonRaw and the receive loop use this socket,
                // and also means the finally block will not dispose it while it remains the
                // current session socket.
                _ws = reWs;
                _wsHealthy = true;

                // 3. Start receiver loop
                _ = Task.Run(() => ReceiveLoopAsync(ct));

                // 4. Send session config — sample_rate MUST match the WAV
                int reRate = SAMPLE_RATE;
                // Falls back to SAMPLE_RATE when the file cannot be parsed as WAV, so the config
                // is still sent with the live-capture rate.
                try { using (var f = new WaveFileReader(wavFilePath)) reRate = RealtimeSttOptions.NormalizeSampleRate(f.WaveFormat.SampleRate); } catch { }
                // Keeps the same chunk duration as live capture while scaling the byte size to the
                // file's rate: the milliseconds per chunk come from CHUNK_SIZE at SAMPLE_RATE with
                // 16-bit mono (2 bytes per sample), then are converted back to bytes at reRate.
                // For example, with CHUNK_SIZE 3200 and SAMPLE_RATE 16000 that is 100 ms, so a
                // 48000 Hz file gives 48000 * 2 * 100 / 1000 = 9600 bytes. Integer division
                // truncates the milliseconds first.
                int reChunk = (reRate * 2 * (CHUNK_SIZE * 1000 / (SAMPLE_RATE * 2)) / 1000);
                await SendJsonRaw(BuildSessionConfigJson(reRate, reChunk, false), ct);
                ExceptionLogger.Log($"[WS-REUPLOAD] session.config sent (sample_rate={reRate}, chunk_bytes={reChunk})", null, MessageDisplayLevel.Info);

                // 5. Wait for session.ready (10s)
                var swReady = Stopwatch.StartNew();
                // Polls every 50 ms rather than awaiting _sessionReadyTcs, bounded at 10 seconds;
                // cancellation returns false without logging.
                while (!_serverReady)
                {
                    if (ct.IsCancellationRequested) return false;
                    if (swReady.ElapsedMilliseconds > 10000)
                    {
                        ExceptionLogger.Log($"[WS-REUPLOAD] session.ready timeout after 10 seconds", null, MessageDisplayLevel.Warning);
                        return false;
                    }
                    await Task.Delay(50);
                }

                // 6. Stream audio chunks directly from local WAV file
                ExceptionLogger.Log($"[WS-REUPLOAD] Streaming audio chunks from WAV file...", null, MessageDisplayLevel.Info);
                long chunksSent = 0;
                using (var fs = new FileStream(wavFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Skip WAV header (44 bytes is standard for PCM)
                    if (fs.Length > 44) fs.Position = 44;

                    byte[] chunk = new byte[reChunk];
                    int bytesRead;

                    // The buffer is reused for every read, so each send must finish encoding
                    // before the next read overwrites it.
                    while ((bytesRead = await fs.ReadAsync(chunk, 0, reChunk, ct)) > 0)
                    {
                        // Checked per chunk so a socket that drops mid-file ends the attempt
                        // instead of throwing on the next send.
                        if (reWs.State != WebSocketState.Open || ct.IsCancellationRequested)
                        {
                            ExceptionLogger.Log($"[WS-REUPLOAD] WebSocket disconnected while streaming chunks", null, MessageDisplayLevel.Warning);
                            return false;
                        }

                        // Pad the last chunk if it's partial
                        if (bytesRead < reChunk)
                        {
                            Array.Clear(chunk, bytesRead, reChunk - bytesRead);
                        }

                        string base64Audio = Convert.ToBase64String(chunk);
                        string appendJson = $"{{\"type\":\"input_audio_buffer.append\",\"audio\":\"{base64Audio}\"}}";

                        // Shares the send lock with SendJsonRaw and the live send loop, since a
                        // WebSocket permits only one outstanding send at a time.
                        await _wsSendLock.WaitAsync(ct);
                        try
                        {
                            byte[] data = Encoding.UTF8.GetBytes(appendJson);
                            await reWs.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, ct);
                        }
                        finally
                        {
                            _wsSendLock.Release();
                        }
                        chunksSent++;
                    }
                }

                ExceptionLogger.Log($"[WS-REUPLOAD] Streamed {chunksSent} chunks. Sending commit...", null, MessageDisplayLevel.Info);

                // Set before the commit goes out so a transcript arriving immediately after is
                // treated as the commit result.
                _isCommitted = true;
                _waitingForCommitTranscript = true;

                // 7. Send commit and wait for final transcript
                await SendJsonRaw($"{{\"type\":\"input_audio_buffer.commit\",\"chunks_sent\":{chunksSent}}}", ct);

                ExceptionLogger.Log($"[WS-REUPLOAD] Waiting for final transcript...", null, MessageDisplayLevel.Info);

                // Captured locally because the fields may be swapped by other code while this
                // method is waiting.
                var finalTcs = _finalReceived;
                var ackTcs = _commitAcked;
                await Task.WhenAny(
                    finalTcs.Task,
                    ackTcs?.Task ?? Task.CompletedTask,
                    Task.Delay(WS_RECONNECT_BACKOFF_MAX_MS, ct));
                // A commit ACK means the backend is alive — restart the
                // final-transcript timeout window instead of accepting a partial.
                if (!finalTcs.Task.IsCompleted && ackTcs != null && ackTcs.Task.IsCompleted)
                {
                    ExceptionLogger.Log("[WS-REUPLOAD] Commit acked — restarting final-transcript timeout window (Android-parity)", null, MessageDisplayLevel.Info);
                    await Task.WhenAny(finalTcs.Task, Task.Delay(WS_RECONNECT_BACKOFF_MAX_MS, ct));
                }

                // A final completed with false counts as failure, the same as a timeout.
                if (finalTcs.Task.IsCompleted && finalTcs.Task.Result)
                {
                    ExceptionLogger.Log($"[WS-REUPLOAD] Final transcript received in {sw.ElapsedMilliseconds}ms!", null, MessageDisplayLevel.Info);
                    return true;
                }

                ExceptionLogger.Log($"[WS-REUPLOAD] Finalize timed out or failed", null, MessageDisplayLevel.Warning);
                return false;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log($"[WS-REUPLOAD] Failed with error", ex, MessageDisplayLevel.Warning);
                return false;
            }
            finally
            {
                sw.Stop();
                // Only dispose if this is a separate socket from the current session (_ws)
                if (reWs != null && _ws != reWs)
                {
                    try { reWs.Abort(); } catch { }
                    try { reWs.Dispose(); } catch { }
                }
            }
        }
        #endregion

        // ========================================================================
        // WebSocket DataAvailable Handler
        // ========================================================================

        private void WebSocketWaveIn_DataAvailable(object sender, WaveInEventArgs e)
        {
            // Feed the frame-arrival watchdog.
            System.Threading.Interlocked.Exchange(ref _lastCaptureFrameTicks, DateTime.UtcNow.Ticks);

            // First real audio frame → fire the deferred start sound now.
            FireStartSoundIfArmed();

            // Voice-activity telemetry from raw mic frames
            var wasapi = sender as FendaNo.Helper.WasapiVoiceCapture;
            float rawRms = wasapi?.LastRawRms ?? 0f;
            float rawPeak = wasapi?.LastRawPeak ?? 0f;
            // The peak RMS and voiced-frame count come from the capture's raw levels, not from the
            // buffer analysed below for the UI.
            if (rawRms > _maxAudioRms) _maxAudioRms = rawRms;
            _speechLevels.Add(rawRms);
            try { _bleedDetector?.PushMicRms(rawRms); } catch { }
            if (rawPeak > VOICE_PEAK_THRESHOLD) _voicedFrameCount++;

            // Analyze audio level for UI waveform
            float rawRmsForUi;
            float rawPeakForUi;
            AnalyzePcm16Chunk(e.Buffer, e.BytesRecorded, out rawRmsForUi, out rawPeakForUi);

            // Prefer the capture's display RMS in raw mode.
            float displayRms = (wasapi != null && wasapi.RawMode)
                ? wasapi.LastDisplayRms
                : rawRmsForUi;

            // Smooth what the UI waves see.
            _wsWaveLevel += (displayRms - _wsWaveLevel) * WsWaveSmoothAlpha;
            // Smoothed bar value, not the raw RMS — half scale for listening.
            _normalWave?.Feed(_wsWaveLevel * 0.5f);
            _quickWave?.Feed(_wsWaveLevel * 0.5f);

            // Full-session raw capture, written for every captured frame.
            // Stream loss tolerated.
            try { _webSocketWaveWriter?.Write(e.Buffer, 0, e.BytesRecorded); } catch { }

            // "Compare AGC" diagnostic: also feed the SENT stream. No-op unless
            // the writer exists.
            if (_cmpSentWriter != null) WriteSentCompareAudio(e.Buffer, e.BytesRecorded);

            // Skip streaming while stopping (unless the mic stop was requested and the
            // audio is not yet sealed) or when there is no channel to queue into.
            if ((_isStopping && (!_micStopRequested || _wsAudioSealed)) || _wsChannel == null) return;

            // Append to current chunk buffer
            int bytesAvailable = e.BytesRecorded;
            int inputOffset = 0;

            // Slices a buffer of any size into fixed CHUNK_SIZE pieces; a remainder stays in
            // _chunkBuffer at _chunkOffset for the next callback, so no byte is lost between
            // frames.
            while (bytesAvailable > 0)
            {
                int spaceInChunk = CHUNK_SIZE - _chunkOffset;
                int toCopy = Math.Min(spaceInChunk, bytesAvailable);

                Buffer.BlockCopy(e.Buffer, inputOffset, _chunkBuffer, _chunkOffset, toCopy);

                _chunkOffset += toCopy;
                inputOffset += toCopy;
                bytesAvailable -= toCopy;

                // Chunk full — enqueue
                if (_chunkOffset == CHUNK_SIZE)
                {
                    // A new array per chunk is required because _chunkBuffer is overwritten by the
                    // next frame while the send loop still holds the queued chunk.
                    var chunk = new byte[CHUNK_SIZE];
                    Buffer.BlockCopy(_chunkBuffer, 0, chunk, 0, CHUNK_SIZE);
                    // Only successful writes are counted; a failed TryWrite drops the chunk but
                    // still resets the offset.
                    if (_wsChannel.Writer.TryWrite(chunk))
                    {
                        Interlocked.Increment(ref _totalChunksGenerated);
                    }
                    _chunkOffset = 0;
                }
            }
        }

        private void WebSocketWaveIn_Stopped(object sender, StoppedEventArgs e)
        {
            try
            {
                // ---- ACTIVE MIC LOST ----
                // Device stopped WITH a device error while we were recording and not
                // already tearing down. Stop on the UI thread, keeping the audio so far.
                if (e?.Exception != null && !_isStopping && !_micStopRequested && !_wsPaused
                    && !_sessionCancelled && !_micLostHandling && sender == _webSocketWaveIn)
                {
                    ExceptionLogger.Log($"[MIC] Active mic lost mid-recording ({e.Exception.Message}) → stopping, partial audio preserved", e.Exception, MessageDisplayLevel.Warning);
                    // Released before handing off so a stop awaiting the mic does not hang while
                    // the UI-thread handler runs.
                    _micStoppedTcs?.TrySetResult(true);
                    try { Dispatcher.BeginInvoke(new Action(() => HandleMicLostDuringRecording("recording-stopped-error")), null); } catch { }
                    return;
                }

                // Always unblock any awaiter (button release path).
                _micStoppedTcs?.TrySetResult(true);

                // ---- FAILED START / CAPTURE ----
                // Mark the capture for rebuild so the next attempt doesn't reuse it.
                if (e?.Exception != null)
                {
                    _micNeedsRebuild = true;
                    ExceptionLogger.Log($"[MIC] RecordingStopped with device error (mic failed to start/capture): {e.Exception.Message}", e.Exception, MessageDisplayLevel.Error);
                }
                else if (!_isStopping && !_micStopRequested && !_wsPaused)
                {
                    // Unexpected stop without device error — rebuild on next recording.
                    _micNeedsRebuild = true;
                    ExceptionLogger.Log($"[MIC] ⚠ UNEXPECTED stop — not in stop sequence, no device error → next recording rebuilds the capture. _IsQuickRecording={clsHelper._IsQuickRecording} state={quickRecordingState} chunksSent={_totalChunksSent}", null, MessageDisplayLevel.Warning);
                }
                else
                {
                    ExceptionLogger.Log($"[MIC] Stop (expected) — _isStopping={_isStopping} _wsPaused={_wsPaused}", null, MessageDisplayLevel.Info);
                }

                // Pause path: keep the writer open for resume.
                if (_wsPaused) return;

                DisposeWaveWriterSafe();
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log($"WebSocketWaveIn_Stopped error", ex, MessageDisplayLevel.Error);
            }
        }

        /// <summary>
        /// Starts the device watcher and frame-arrival watchdog.
        /// Idempotent: calling twice doesn't double-subscribe.
        /// </summary>
        private void EnsureDeviceWatcherStarted()
        {
            if (_deviceWatcher == null)
            {
                try
                {
                    _deviceWatcher = new FendaNo.Helper.AudioDeviceWatcher();
                    _deviceWatcher.CaptureDeviceChanged += OnCaptureDeviceChanged;
                    _deviceWatcher.Start();
                    ExceptionLogger.Log("[MIC] Live capture-device watcher started", null, MessageDisplayLevel.Info);
                }
                catch (Exception wEx)
                {
                    _deviceWatcher = null;
                    ExceptionLogger.Log("[MIC] Device watcher init failed (non-fatal)", wEx, MessageDisplayLevel.Warning);
                }
            }
            if (_micWatchdogTimer == null)
            {
                try
                {
                    // 700 ms ticks mean a 2.5 second condition is detected within roughly 2.5 to
                    // 3.2 seconds.
                    _micWatchdogTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                    _micWatchdogTimer.Tick += MicWatchdog_Tick;
                    _micWatchdogTimer.Start();
                    ExceptionLogger.Log("[MIC] Frame-arrival watchdog started", null, MessageDisplayLevel.Info);
                }
                catch (Exception wEx)
                {
                    ExceptionLogger.Log("[MIC] Watchdog init failed (non-fatal)", wEx, MessageDisplayLevel.Warning);
                }
            }
        }

        /// <summary>
        /// Frame-arrival and mute detection while recording.
        ///
        /// Triggers a graceful Stop-and-Transcribe when:
        ///   • no audio frames have arrived for 2.5s, or
        ///   • the mic has been muted (or at zero volume) for 2.5s.
        /// Low volume only warns.
        /// </summary>
        private void MicWatchdog_Tick(object sender, EventArgs e)
        {
            try
            {
                if (!IsRecording || _micLostHandling || _isStopping || isStopping
                    || _sessionCancelled || _wsPaused || isPausing)
                {
                    // Resetting the frame time to 0 while idle disarms the no-frames check until
                    // the first frame of the next recording, so a pause or start-up gap is never
                    // seen as a lost mic.
                    _muteSinceTicks = 0;
                    _lowVolumeWarned = false;
                    System.Threading.Interlocked.Exchange(ref _lastCaptureFrameTicks, 0);
                    return;
                }

                long lastTicks = System.Threading.Interlocked.Read(ref _lastCaptureFrameTicks);
                if (lastTicks != 0)
                {
                    // DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds.
                    double msSinceFrame = (DateTime.UtcNow.Ticks - lastTicks) / 10000.0;
                    if (msSinceFrame >= 2500)
                    {
                        ExceptionLogger.Log($"[MIC] Watchdog: no audio frames for {msSinceFrame:F0}ms while recording → mic lost (device stopped delivering)", null, MessageDisplayLevel.Warning);
                        HandleMicLostDuringRecording("watchdog:no-frames");
                        return;
                    }
                }

                // Mute heuristic via CoreAudio. Stop only after sustained mute.
                // Low volume only warns.
                bool muted; float volumeScalar;
                if (TryGetCaptureMicLevel(out muted, out volumeScalar))
                {
                    // Treat ~zero volume as muted even when the Windows mute button is off.
                    bool effectiveMute = muted || volumeScalar <= 0.0001f;
                    if (effectiveMute)
                    {
                        long now = DateTime.UtcNow.Ticks;
                        // The mute timer starts on the first muted tick and resets on any unmuted
                        // tick, so only continuous mute stops the recording.
                        if (_muteSinceTicks == 0) _muteSinceTicks = now;
                        double mutedMs = (now - _muteSinceTicks) / 10000.0;
                        if (mutedMs >= 2500)
                        {
                            _muteSinceTicks = 0;
                            ExceptionLogger.Log($"[MIC] Watchdog: mic muted for {mutedMs:F0}ms while recording → stopping", null, MessageDisplayLevel.Warning);
                            HandleMicLostDuringRecording("watchdog:muted", muted: true);
                        }
                    }
                    else
                    {
                        _muteSinceTicks = 0;

                        // LOW volume — WARN only, do NOT stop
                        if (volumeScalar < LowMicVolumeScalar && !_lowVolumeWarned)
                        {
                            _lowVolumeWarned = true;
                            ExceptionLogger.Log($"[MIC] Mic volume low ({volumeScalar:P0}) while recording — warned (AGC still boosting, not stopping)", null, MessageDisplayLevel.Warning);
                            try { clsHelper.ShowMessage("Microphone volume is low — raise it in Windows for clearer transcription.", MessageDisplayLevel.Warning, 5); } catch { }
                        }
                        else if (volumeScalar >= LowMicVolumeScalar)
                        {
                            _lowVolumeWarned = false;
                        }
                    }
                }
            }
            catch { /* never throw out of timer tick */ }
        }

        /// <summary>Mute state + volume scalar of the capture device being recorded (CoreAudio).</summary>
        private bool TryGetCaptureMicLevel(out bool muted, out float volumeScalar)
        {
            // Defaults describe an unmuted full-volume mic so a failed read never looks like mute.
            muted = false; volumeScalar = 1f;
            try
            {
                string want = clsHelper.defaulAudioDeviceName ?? string.Empty;
                // The device is re-resolved only when the selected name changes, so the CoreAudio
                // handle is reused across ticks.
                if (_muteWatchDevice == null || !string.Equals(_muteWatchDeviceName, want, StringComparison.OrdinalIgnoreCase))
                {
                    try { _muteWatchDevice?.Dispose(); } catch { }
                    _muteWatchDevice = ResolveCaptureMmDevice(want);
                    _muteWatchDeviceName = want;
                }
                var dev = _muteWatchDevice;
                if (dev == null) return false;
                var epv = dev.AudioEndpointVolume;
                if (epv == null) return false;
                muted = epv.Mute;
                volumeScalar = epv.MasterVolumeLevelScalar;
                return true;
            }
            catch
            {
                // Any CoreAudio failure drops the cached device so the next tick resolves it
                // again.
                try { _muteWatchDevice?.Dispose(); } catch { }
                _muteWatchDevice = null;
                return false;
            }
        }

        /// <summary>
        /// Capture MMDevice by friendly name, else default communications input.
        /// Disposes every enumerated device except the one returned (no handle leak).
        /// </summary>
        private static NAudio.CoreAudioApi.MMDevice ResolveCaptureMmDevice(string name)
        {
            var enumr = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            try
            {
                var list = enumr.EnumerateAudioEndPoints(
                    NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.DeviceState.Active).ToList();
                NAudio.CoreAudioApi.MMDevice match = null;
                if (!string.IsNullOrWhiteSpace(name))
                    match = list.FirstOrDefault(d => string.Equals(d.FriendlyName, name, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                { try { match = enumr.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.Role.Communications); } catch { } }
                // The returned device is excluded from disposal; the caller owns it.
                foreach (var d in list)
                    if (!ReferenceEquals(d, match)) { try { d.Dispose(); } catch { } }
                return match;
            }
            finally { try { enumr.Dispose(); } catch { } }
        }

        /// <summary>Hot-plug event hook. Clears the capture-device cache and stops
        /// the recording only when the selected mic is actually gone.</summary>
        private void OnCaptureDeviceChanged(string reason)
        {
            try
            {
                // Cleared first so the lookup below sees the current device list.
                clsHelper.InvalidateCaptureDeviceCache();

                // Stop ONLY when the specific mic the user selected is GONE; the
                // system default follows whatever device Windows picks.
                base.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_micLostHandling || _isStopping || _sessionCancelled || _wsPaused || _webSocketWaveIn == null) return;
                    // With "System Default", device -100 or an empty name, the mic is never
                    // treated as gone because Windows reroutes to another device.
                    bool micGone = !(clsHelper.defaulAudioDeviceName == "System Default"
                                     || clsHelper.defaultAudioDevice == -100
                                     || string.IsNullOrWhiteSpace(clsHelper.defaulAudioDeviceName))
                                   && clsHelper.FindWaveInIndexByName(clsHelper.defaulAudioDeviceName) < 0;
                    if (micGone)
                    {
                        ExceptionLogger.Log($"[MIC] Watcher: selected mic gone mid-recording ({reason}) → stopping, partial preserved", null, MessageDisplayLevel.Warning);
                        HandleMicLostDuringRecording("watcher:" + reason);
                    }
                    else
                    {
                        ExceptionLogger.Log($"[MIC] Watcher: device change ({reason}) — current mic still active, no action", null, MessageDisplayLevel.Info);
                    }
                }), null);
            }
            catch { /* never throw out of watcher thread */ }
        }

        /// <summary>
        /// Graceful Stop-and-Transcribe when the active mic has been lost. Preserves
        /// audio captured so far and runs the normal transcribe pipeline. Concurrent
        /// calls bail while _micLostHandling is set.
        /// </summary>
        private void HandleMicLostDuringRecording(string reason, bool muted = false)
        {
            // The flag guards re-entry from the watcher, the watchdog and the stopped event; it is
            // cleared in finally so a later loss can be handled again.
            if (_micLostHandling || _isStopping || _sessionCancelled) return;
            _micLostHandling = true;
            // Set before stopping so the next recording builds a new capture instead of reusing
            // the lost one.
            _micNeedsRebuild = true;

            try
            {
                try { clsHelper.ShowMessage(muted ? "Microphone is muted. Recording stopped." : "Microphone disconnected. Recording stopped.", MessageDisplayLevel.Error, 5); } catch { }

                ExceptionLogger.Log($"[MIC] Mic lost ({reason}) → finalizing partial recording", null, MessageDisplayLevel.Warning);

                if (quickRecordingState == clsHelper.QuickRecordingState.Recording)
                {
                    // The stop path must match the start path, as on hotkey release.
                    if (clsHelper.defaultAudioProcessingMode == "WebSocketBase" && clsHelper.defaultAPIToggle == "Transcribe")
                        WebSocketQuickRecordingStop();
                    else
                        QuickRecordingStop();
                }
                else if (recordingState == clsHelper.RecordingState.Recording)
                {
                    StopRecording();
                }
                // If not recording, nothing to do.
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[MIC] Mic-lost stop failed", ex, MessageDisplayLevel.Error);
            }
            finally
            {
                _micLostHandling = false;
            }
        }

        /// <summary>Teardown for the cached session mic: unsubscribes the handlers,
        /// stops and disposes the capture (every step guarded), clears the device
        /// index and bumps _micNeedsRebuild so the next attempt builds a fresh
        /// WasapiVoiceCapture. No-op on the capture when it is null.</summary>
        private void ForceDisposeWebSocketMic()
        {
            // Set first so a rebuild is requested even if the teardown steps below throw.
            _micNeedsRebuild = true;
            var wave = _webSocketWaveIn;
            if (wave != null)
            {
                // Handlers are removed before StopRecording so the stop does not raise
                // WebSocketWaveIn_Stopped and start the lost-mic path.
                try { wave.DataAvailable -= WebSocketWaveIn_DataAvailable; } catch { }
                try { wave.RecordingStopped -= WebSocketWaveIn_Stopped; } catch { }
                try { wave.StopRecording(); } catch { }
                try { wave.Dispose(); } catch { }
            }
            _webSocketWaveIn = null;
            _webSocketWaveInDeviceIndex = -1;
        }

        /// <summary>Microphone is blocked by Windows. Retrying cannot succeed, so show
        /// an actionable message and cancel the session. Runs on the UI thread.</summary>
        private void HandleMicAccessDenied(string message = null)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        clsHelper.ShowMessage(message ??
                            "Microphone access is turned off for this app. Enable it in "
                          + "Windows Settings → Privacy & security → Microphone (turn on "
                          + "'Microphone access' and 'Let desktop apps access your microphone'), "
                          + "then try again.", MessageDisplayLevel.Error, 12);
                    }
                    catch { /* display only */ }
                    try
                    {
                        // Roll back the session — no transcribe, no paste, no save.
                        _sessionCancelled = true;
                        if (clsHelper._IsQuickRecording || quickRecordingState == clsHelper.QuickRecordingState.Recording
                            || quickRecordingState == clsHelper.QuickRecordingState.Processing)
                            WebSocketQuickRecordingCancel();
                        else
                            CancelAction();
                    }
                    catch (Exception cEx) { ExceptionLogger.Log("[MIC] Access-denied cleanup failed", cEx, MessageDisplayLevel.Warning); }
                }), null);
            }
            catch { /* shutting down */ }
        }

        // Flush + dispose the writer, not just null-assign it, so the WAV header
        // is finalized deterministically.
        private void DisposeWaveWriterSafe()
        {
            // Also close the compare writers.
            CloseAudioCompareWriters();

            // The atomic swap ensures only one caller flushes and disposes the writer; the capture
            // thread's null-conditional write then sees null.
            var wtr = Interlocked.Exchange(ref _webSocketWaveWriter, null);
            if (wtr == null) return;

            try { wtr.Flush(); }
            catch (Exception ex) { ExceptionLogger.Log("[MIC] writer.Flush failed: " + ex.Message, null, MessageDisplayLevel.Warning); }
            try { wtr.Dispose(); }
            catch (Exception ex) { ExceptionLogger.Log("[MIC] writer.Dispose failed: " + ex.Message, null, MessageDisplayLevel.Warning); }
        }

        // ========================================================================
        // WebSocket Send Loop (streams audio chunks → WebSocket)
        // ========================================================================

        private async Task WsSendLoop(CancellationToken ct)
        {
            bool readyTimedOut = false;
            try
            {
                await foreach (var chunk in _wsChannel.Reader.ReadAllAsync(ct))
                {
                    if (ct.IsCancellationRequested) break;

                    string base64Audio = Convert.ToBase64String(chunk);
                    string json = $"{{\"type\":\"input_audio_buffer.append\",\"audio\":\"{base64Audio}\"}}";

                    // During a reconnect window pile chunks into the replay ring.
                    if (_wsReconnecting)
                    {
                        EnqueueReplayFrame(json);
                        continue;
                    }

                    // session.ready timed out: do NOT send audio pre-ready. Buffer it
                    // for the reconnect replay.
                    if (readyTimedOut && !_serverReady)
                    {
                        EnqueueReplayFrame(json);
                        continue;
                    }

                    // Wait for session.ready before streaming audio.
                    if (!_serverReady && !_wsReconnecting && !ct.IsCancellationRequested && _sessionReadyTcs != null)
                    {
                        // Bounded at 13s.
                        await Task.WhenAny(_sessionReadyTcs.Task, Task.Delay(13000, ct));

                        if (!_serverReady && !_wsReconnecting && !ct.IsCancellationRequested)
                        {
                            // session.ready never arrived → buffer the frames for the
                            // reconnect replay and keep buffering subsequent chunks.
                            readyTimedOut = true;
                            _wsHealthy = false; // not usable until reconnect's replay completes
                            ExceptionLogger.Log("[WS-SEND] session.ready never arrived — buffering frames for reconnect replay instead of sending pre-ready", null, MessageDisplayLevel.Warning);
                            EnqueueReplayFrame(json);
                            continue; // skip normal send — straight to bounded replay ring
                        }
                    }

                    // Re-check the flag — the receive loop may have flipped it while we
                    // were waiting for session.ready.
                    bool reconnecting = _wsReconnecting;
                    if (reconnecting)
                    {
                        EnqueueReplayFrame(json);
                        continue;
                    }

                    var ws = _ws;
                    // A chunk is queued for replay before reconnecting so no audio is lost between
                    // the failure and the new socket.
                    if (ws == null || ws.State != WebSocketState.Open)
                    {
                        EnqueueReplayFrame(json);
                        TriggerWebSocketReconnect("Send loop: socket not open");
                        continue;
                    }

                    try
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(json);
                        await _wsSendLock.WaitAsync(ct);
                        try
                        {
                            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
                            // Forensic: record the first chunk send.
                            if (Interlocked.Increment(ref _totalChunksSent) == 1)
                                FendaNo.Helper.WsDebugStore.RecordInfo(_wsDebugSessionId, "audio.first", "first chunk sent");
                        }
                        finally
                        {
                            _wsSendLock.Release();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch (Exception ex) when (!_isStopping)
                    {
                        ExceptionLogger.Log($"[WS-SEND] SendAsync failed: {ex.Message}", null, MessageDisplayLevel.Warning);
                        EnqueueReplayFrame(json);
                        TriggerWebSocketReconnect($"Send failed: {ex.Message}");
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Updates UI with current transcript (final + interim).
        /// </summary>
        private void UpdateLiveUI()
        {
            // Trim removes the joining space when either part is empty.
            string fullText = (string.Join(" ", _finalSegments) + " " + _interimTranscript).Trim();

            Dispatcher.BeginInvoke(new Action(() =>
            {
                clsHelper.rowText = fullText;
            }));
        }

        /// <summary>
        /// Sends a raw JSON message through the WebSocket (e.g. commit signal).
        /// </summary>
        private async Task SendJsonRaw(string json, CancellationToken ct)
        {
            try
            {
                // Read once so a concurrent swap of _ws cannot change the socket between the state
                // check and the send.
                var ws = _ws;
                if (ws == null)
                {
                    ExceptionLogger.Log($"[WS-SEND] Socket is NULL", null, MessageDisplayLevel.Warning);
                    // Unlike the send loop, a missing or closed socket here is only logged;
                    // nothing is queued or retried.
                    return;
                }
                if (ws.State != WebSocketState.Open)
                {
                    ExceptionLogger.Log($"[WS-SEND] Socket not open: {ws.State}", null, MessageDisplayLevel.Warning);
                    return;
                }

                byte[] bytes = Encoding.UTF8.GetBytes(json);
                FendaNo.Helper.WsDebugStore.RecordSend(_wsDebugSessionId, json);
                await _wsSendLock.WaitAsync(ct);
                try
                {
                    await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
                }
                finally
                {
                    _wsSendLock.Release();
                }
            }
            catch (ObjectDisposedException)
            {
                ExceptionLogger.Log($"[WS-SEND] Socket disposed during send", null, MessageDisplayLevel.Warning);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log($"[WS-SEND] Send failed", ex, MessageDisplayLevel.Error);
            }
        }
    }
}
