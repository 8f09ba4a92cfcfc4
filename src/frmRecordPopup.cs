/*
 * Runs a short dictation popup that records the microphone to a temporary WAV, draws a live level
 * waveform, then transcribes the clip and types the result out word by word. The constructor
 * starts capture. A 100 ms timer updates the clock and calls StopRecording at 60 seconds, and the
 * stop button calls it earlier. StopRecording marks the state Processing and tears down capture,
 * and the device's RecordingStopped event then runs the blank-audio checks, TranscribeAndPaste and
 * the text display. ResetUIAfterTranscription is the shared exit for failures, and closing the
 * window, which also happens when it loses focus, cancels work and deletes the temp files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using NAudio.Lame;
using NAudio.Wave;
using FendaNo.Helper;
#nullable enable

namespace FendaNo;

 public partial class frmRecordPopup : Window
    {
        #region Private Members

   /// <summary>
   /// The WAV that capture writes; the MP3 path is the same name with its extension changed.
   /// </summary>
   private readonly string audioFilePath;
   private readonly string mp3FilePath;
   /// <summary>
   /// TranscribeAndPaste sets this to the MP3 when conversion succeeded and to the WAV otherwise;
   /// DeleteOutputFileIfExists removes whichever file it names.
   /// </summary>
   private string inputFilePath = "";
   private WaveInEvent? waveIn;
   private WaveFileWriter? waveWriter;
   /// <summary>
   /// StopRecording sets Processing before it stops the device, and WaveIn_RecordingStopped
   /// transcribes only when it sees that value.
   /// </summary>
   private clsHelper.RecordingState RecStatus;
   /// <summary>
   /// A System.Timers.Timer fires on a thread-pool thread, so Timer_Tick sends its work through the
   /// Dispatcher.
   /// </summary>
   private System.Timers.Timer timer;
   private Stopwatch stopwatch;
   /// <summary>
   /// A new source is made for each transcription and its token is passed to AudioToText; OnClosed
   /// cancels it.
   /// </summary>
   private CancellationTokenSource? cts;
   int secondsElapsed;
   float[] latestSamples;
   const int BarCount = 40;
   const double BarWidth = 4;
   const double BarSpacing = 2;
   double[] smoothedHeights = new double[BarCount];
   /// <summary>
   /// Set before each Close call this class makes, so the popup asks to close only once.
   /// </summary>
   bool _isClosing=false;
   /// <summary>
   /// Added to the stopwatch reading only for display; StartRecording sets it to one second.
   /// </summary>
   private TimeSpan elapsedOffset = TimeSpan.Zero;
   /// <summary>
   /// One RMS value per capture buffer; ResetUIAfterTranscription clears it.
   /// </summary>
   private List<float> audioRmsList = new List<float>();


        #endregion

        public frmRecordPopup()
        {
            InitializeComponent();
            // The timestamp to the millisecond plus a GUID keeps popups open at the same time from
            // sharing a file in the shared temp folder.
            audioFilePath = Path.Combine(_strTemFolder, $"popup_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.wav");
            mp3FilePath = Path.ChangeExtension(audioFilePath, ".mp3");
            // StartRecording is async, so only its part before the first await runs here. It uses
            // the stopwatch and timer only after that await, by which point the lines below have
            // created them.
            StartRecording();
            timer = new System.Timers.Timer(100);
            timer.Elapsed += Timer_Tick;
            timer.AutoReset = true;
            timer.Enabled = false;
            stopwatch = new();
            // Each time this popup activates or is clicked, it queues a request for the main
            // overlay to return to the top.
            Activated += (_, _) => ReassertOverlayTopmost();
            PreviewMouseDown += (_, _) => ReassertOverlayTopmost();
        }
        /// <summary>
        /// Brings the main recording overlay back to topmost on its own UI thread.
        /// </summary>
        static void ReassertOverlayTopmost()
        {
            // Picks the first open frmRecord; if none is open, nothing happens. The call is queued
            // at Background priority on that window's own Dispatcher rather than run inline.
            var mainOverlay = System.Windows.Application.Current.Windows
                .OfType<frmRecord>().FirstOrDefault();
            mainOverlay?.Dispatcher.BeginInvoke(
                new Action(() => mainOverlay.SetWindowAlwaysOnTop()),
                DispatcherPriority.Background);
        }
         protected  override void OnDeactivated(EventArgs e)
        {

            // Losing focus closes the popup. The flag makes the close happen once even if closing
            // raises another deactivation.
            base.OnDeactivated(e);      
            if (_isClosing) return;
            _isClosing = true;
            Close();
            
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
           

            // Caps a recording at 60 seconds. Both calls use Dispatcher.Invoke because this runs
            // on a timer thread and the targets touch UI elements.
            if (stopwatch.Elapsed >= TimeSpan.FromSeconds(60))
            {
                Dispatcher.Invoke(() => StopRecording());
            }
            // Once StopRecording has stopped the stopwatch, the label stops changing even if
            // another tick arrives.
            if (stopwatch.IsRunning)
                Dispatcher.Invoke(() => UpdateTimerLabel());
        }
        private void btnStopRecording_Click(object sender, MouseButtonEventArgs e)
        {
           StopRecording();
        }

        private void CancelPopup_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before Close so the deactivation that closing causes does not ask
            // for a second close.
            _isClosing = true;
            this.Close();          // end of life for the popup
        }
        private async  void StartRecording()
        {
           

                try
                {
                // The start sound plays only when the setting allows it, and before timing begins.
                if (clsHelper.defaultRecordStartSound)
                {
                  AudioManager.Play("start");
                    
                }

                    // Every displayed time gets one second added: about 0.1 s on the stopwatch at
                    // the first tick shows as 00:01.
                    elapsedOffset = TimeSpan.FromSeconds(1);
                    RecStatus = clsHelper.RecordingState.Recording;
                    // Yields at Render priority so pending layout and drawing finish before timing
                    // starts.
                    await Dispatcher.Yield(DispatcherPriority.Render);  // Let UI update
                    stopwatch.Restart();
                    timer.Start();
              
                    try
                    {
                       
                      StartWaveInRecording();
                    }
                    catch (Exception ex)
                    {
                        clsHelper.ShowMessage("Recording start failed: " + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                        return;
                    }
                }
                catch (Exception)
                {
                }
           

        }
        public void StartWaveInRecording()
        {
            try
            {
                // Releases any earlier device and writer first, so a retry from btnTryAgain_Click
                // starts on a fresh file.
                DisposeWaveIn();
                if (!Directory.Exists(_strTemFolder))
                {
                    Directory.CreateDirectory(_strTemFolder);
                }
                // The popup's earlier WAV is removed first; if the delete fails, the error is
                // ignored.
                if (File.Exists(audioFilePath))
                {
                    try
                    {
                        File.Delete(audioFilePath);
                    }
                    catch
                    {
                    }
                }
                waveformControl.Clear();

              
                // An index outside 0 to DeviceCount-1, negative values included, falls back to
                // device 0.
                int deviceIndex = clsHelper.ResolveCaptureDeviceIndex(); 
                if (deviceIndex < 0 || deviceIndex >= WaveIn.DeviceCount)
                {
                    deviceIndex = 0;
                }
                // 44.1 kHz, 16-bit, mono. waveIn_DataAvailable relies on exactly this format,
                // reading two bytes per sample from a single channel.
                var targetWaveFormat = new WaveFormat(44100, 16, 1);
                // Buffers of 40 ms (the BarCount value) hold 1764 samples, or 3528 bytes, per
                // DataAvailable call at this format.
                waveIn = new WaveInEvent
                {
                    DeviceNumber = deviceIndex,
                    WaveFormat = targetWaveFormat,
                    BufferMilliseconds = BarCount
                };
                waveWriter = new WaveFileWriter(audioFilePath, waveIn.WaveFormat);
                waveIn.DataAvailable += waveIn_DataAvailable;
                waveIn.RecordingStopped += WaveIn_RecordingStopped;
                waveIn.StartRecording();
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("An error occurred while starting the recording: " + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("StartWaveInRecording: Failed to initialize or start microphone recording", ex, clsHelper.MessageDisplayLevel.Warning);
                // Any failure here moves the UI to the result view with the stop button showing.
                ResetUIAfterTranscription();
            }
        }
        private static string _strTemFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ZTARecording"); 

        private async void WaveIn_RecordingStopped(object? sender, StoppedEventArgs e)
        {
            // Releases the device and writer. After StopRecording has already done so, both are
            // null and nothing happens.
            DisposeWaveIn();

            if (e.Exception != null)
            {
                clsHelper.ShowMessage("Recording stopped unexpectedly: " + e.Exception.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("WaveIn_RecordingStopped: Capture device stopped with an error", e.Exception, clsHelper.MessageDisplayLevel.Warning);
                ResetUIAfterTranscription();
                return;
            }

            // Early silent-audio check
            if (clsHelper.defaultLocalBlankDetectionFile)
            {
                // The clip is treated as empty only when IsBlankAudio at 0.003 returns true and
                // ContainsHumanVoice at 0.008 returns false; otherwise transcription goes ahead.
                if (File.Exists(audioFilePath) &&
                    AudioTools.IsBlankAudio(audioFilePath, 0.003f) &&
                    !AudioTools.ContainsHumanVoice(audioFilePath, 0.008f))
                {
                    Dispatcher.Invoke(() =>
                    {
                        AnimateTextDisplay("We couldn't detect any voice. Please record again.");
                        btnRecording.Visibility = Visibility.Collapsed;
                        btnRefinedText.Visibility = Visibility.Visible;
                    });
                    ExceptionLogger.Log("Blank audio detected immediately in popup.", null, clsHelper.MessageDisplayLevel.Warning);
                    ResetUIAfterTranscription();
                    return;
                }
            }

            // Transcription follows only a stop made through StopRecording; a stop in any other
            // state ends here.
            if (RecStatus == clsHelper.RecordingState.Processing)
            {
               
                    try
                    {
                    txtRefinedOutput.Text = string.Empty;
                    // An empty result covers silence, a file that is too small, a dictionary or
                    // prompt match, and any transcription error.
                    var refinedText = await TranscribeAndPaste();
                    stopwatch?.Stop();
                    timer?.Stop();
                    stopwatch?.Reset();
                    txtRecordingTimer.Text = "00:00";

                    if (string.IsNullOrEmpty(refinedText))
                        {
                            Dispatcher.Invoke(() => AnimateTextDisplay("We couldn't detect any voice. Please record again."));
                            btnRecording.Visibility = Visibility.Collapsed;
                            btnRefinedText.Visibility = Visibility.Visible;
                            return;
                        }
                        // Swaps the recording panel for the result panel before the text is typed
                        // out.
                        btnRecording.Visibility = Visibility.Collapsed;
                        btnRefinedText.Visibility = Visibility.Visible;
                        Dispatcher.Invoke(() =>AnimateTextDisplay(refinedText));
                
                    }
                    catch (Exception ex)
                    {
                        clsHelper.ShowMessage($"An unexpected error occurred while processing your recording: {ex.InnerException}", clsHelper.MessageDisplayLevel.Debug, 5);
                        ExceptionLogger.Log("WaveIn_RecordingStopped: Error occurred while transcribing the recorded audio.", ex, clsHelper.MessageDisplayLevel.Warning);
                        ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                            "RecordPopup_WaveIn_RecordingStopped", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "WaveIn_RecordingStopped: Error occurred while transcribing the recorded audio.");
                    }
                
            }
        }
        private void DisposeWaveIn()
        {
            try
            {
                // Handlers are removed before Dispose so a RecordingStopped raised while disposing
                // does not re-enter WaveIn_RecordingStopped.
                if (waveIn != null)
                {
                    waveIn.DataAvailable -= waveIn_DataAvailable;
                    waveIn.RecordingStopped -= WaveIn_RecordingStopped;
                    waveIn.Dispose();
                    waveIn = null;
                }
                // Disposing the writer writes the final data length into the WAV header. This runs
                // even when waveIn was already null.
                waveWriter?.Dispose();
                waveWriter = null;
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("An error occurred while releasing audio resources: " + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("An error occurred while releasing audio resources", null, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                    "RecordPopup_DisposeWaveIn", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "An error occurred while releasing audio resources.");
            }
        }
        private void waveIn_DataAvailable(object? sender, WaveInEventArgs e)
        {
            // Raw bytes go to the WAV unchanged; the rest only feeds the level display.
            waveWriter?.Write(e.Buffer, 0, e.BytesRecorded);

            int bytesPerSample = 2;
            int samples = e.BytesRecorded / bytesPerSample;

            float sumSquared =  0;
            for (int i = 0; i < samples; i++)
            {
                // Reads a little-endian 16-bit sample and scales it to the range -1 to just under
                // 1; for example, 16384 becomes 0.5.
                float sample = BitConverter.ToInt16(e.Buffer, i * 2) / 32768f;
                sumSquared += sample * sample;
            }

            // Root mean square over the buffer, then scaled by 5000 for the waveform, so an RMS of
            // 0.01 draws as 50.
            float rms = (float)Math.Sqrt(sumSquared / samples);
            double amplitude = rms * 50 * 100;
            // Invoke blocks the capture thread until the waveform control has taken the value.
            Dispatcher.Invoke(() =>
            {
                waveformControl.AddAmplitude(amplitude);
            });

            audioRmsList.Add(rms);
        }
        /// <summary>
        /// Returns true for a null or empty list, or when fewer than 10% of entries exceed 0.005.
        /// The counted frames are the ones above the threshold: 100 entries with 9 above it give
        /// 0.09, so the result is true.
        /// </summary>
        bool IsMostlySilent(List<float> rmsList)
        {
            if (rmsList == null || rmsList.Count == 0)
                return true;

            // Count frames above the silence threshold
            int silentFrames = rmsList.Count(rms => rms > 0.005f);

            float silenceRatio = (float)silentFrames / rmsList.Count;
            return silenceRatio < 0.1f; // e.g. <10% active frames = silence
        }
        /// <summary>
        /// async void, so callers return at the first delay while a word appears every 80 ms (about
        /// 0.8 s for ten words). The loader is swapped back to the stop button only after the last
        /// word.
        /// </summary>
        private async void AnimateTextDisplay(string text)
        {
            txtRefinedOutput.Text = "";
            scrollTextOutput.Visibility = Visibility.Visible;
            // Splits on single spaces, so each extra space yields an empty word and one more
            // delay.
            var words = text.Split(' ');
            foreach (var word in words)
            {
                txtRefinedOutput.Text += word + " ";
                await Task.Delay(80);  // Typing effect delay
                scrollTextOutput.ScrollToEnd();
            }
            btnLoader.Visibility = Visibility.Collapsed;
            btnStopRecording.Visibility = Visibility.Visible;
        }
        public async Task<string> TranscribeAndPaste()
        {
            try
            {
                // Clears the shared results first so a failed run leaves no text from an earlier
                // one.
                clsHelper.rowText = "";
                clsHelper.refineText = "";
                OpenAIManager _objHelOpenAI = new OpenAIManager();
                // Disposes and replaces the previous source, so OnClosed cancels only the current
                // call.
                cts?.Dispose();
                cts = new();
                try
                {
                    // The MP3 is used only when conversion succeeded; otherwise the WAV is
                    // checked. A file under 1000 bytes counts as no usable recording.
                    var (converted, qualifies) = await ConvertWavToMp3(audioFilePath, mp3FilePath);
                    inputFilePath = converted ? mp3FilePath : audioFilePath;

                    if (!File.Exists(inputFilePath) || new FileInfo(inputFilePath).Length < 1000)
                    {
                        DeleteOutputFileIfExists();
                        return string.Empty;
                    }
                    // In developer mode only, reports the MP3 size.
                    if (clsHelper.defaultSystemPrmptDeveloperMode) ChekFilesize(mp3FilePath);

                  
                }
                catch (Exception ex)
                {
                    // Conversion errors are logged and swallowed, and transcription below still
                    // runs.
                    clsHelper.ShowMessage("An error occurred during MP3 conversion: " + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                    ExceptionLogger.Log("An error occurred during MP3 conversion.", ex, clsHelper.MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                           "RecordPopup_TranscribeAndPaste", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "An error occurred during transcription");
                }
             
                // The WAV at audioFilePath is what gets transcribed, whatever the conversion
                // result.
                clsHelper.rowText = await _objHelOpenAI.AudioToText(audioFilePath, cts.Token, clsHelper.defaultSpecialWords);
        
                var text = clsHelper.rowText.ToLower().Trim();

                // A match in either the dictionary or the prompt check discards the text.
                // Quick-recording mode is cleared, the UI is reset and an empty string is
                // returned, which the caller shows as no voice detected.
                if (clsHelper.CheckDictionaryMatchPercent(clsHelper.rowText) )
                {
                  
                    clsHelper._IsQuickRecording = false;
                    ResetUIAfterTranscription();
                    return string.Empty;
                }
                if (clsHelper.CheckPromptMatchPercent(clsHelper.rowText))
                {
               
                    clsHelper._IsQuickRecording = false;
                    ResetUIAfterTranscription();
                    return string.Empty;
                }
              
                return clsHelper.rowText;
               
            }
            catch (Exception ex)
            {
                // Any other failure resets the UI and returns an empty string instead of throwing.
                ResetUIAfterTranscription();
                clsHelper.ShowMessage("An error occurred during transcription" + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("An error occurred during transcription", null, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                    "StopRecording", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "An error occurred during transcription");
                return string.Empty;
            }
        }
        private void DeleteOutputFileIfExists()
        {
            // Deletes whichever file inputFilePath names at the time; a failed delete is only
            // logged.
            if (File.Exists(inputFilePath))
            {
                try
                {
                    File.Delete(inputFilePath);
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log("Failed to delete output file.", ex, clsHelper.MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                    "DeleteOutputFileIfExists", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "Failed to delete output file.");
                }
            }
        }
        private void ChekFilesize(string mp3File)
        {
            FileInfo fi = new FileInfo(mp3File);
            if (!fi.Exists)
            {
         
                return;
            }

            // Bytes divided by 1024 give KB, so the limit of 25000 KB is 25,600,000 bytes. For
            // example, 26,214,400 bytes is 25600 KB and shows the warning.
            double fileSizeKb = fi.Length / 1024.0;
            if (fileSizeKb > 25000)
            {
                clsHelper.ShowMessage($"File size is too large ({fileSizeKb:F2} KB). Please upload a smaller file.", clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log($"File size is too large ({fileSizeKb:F2} KB). Please upload a smaller file.", null, clsHelper.MessageDisplayLevel.Warning);
                return;
            }

            clsHelper.ShowMessage($"File size:({fileSizeKb:F2} KB)", clsHelper.MessageDisplayLevel.Debug, 5);
            ExceptionLogger.Log($"File size:({fileSizeKb:F2} KB)", null, clsHelper.MessageDisplayLevel.Error);
        }
        private async Task<(bool converted, bool qualifies)> ConvertWavToMp3(string wavFilePath, string mp3FilePath)
        {
            // Runs on a thread-pool thread. Both tuple values are equal on every return: true only
            // when audio was found and the MP3 was written.
            return await Task.Run(() =>
            {
                try
                {
                    using var reader = new AudioFileReader(wavFilePath);
                    // Each read fills one second of mono samples, since the buffer holds
                    // SampleRate floats.
                    var buffer = new float[reader.WaveFormat.SampleRate];

                    int read;
                    bool hasRealAudio = false;
                    // Scanning stops at the first sample whose magnitude exceeds 0.0001. A file
                    // with no such sample, or one that cannot be read, returns (false, false).
                    while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        for (int i = 0; i < read; i++)
                        {
                            if (Math.Abs(buffer[i]) > 0.0001f)
                            {
                                hasRealAudio = true;
                                break;
                            }
                        }
                        if (hasRealAudio) break;
                    }
                    if (!hasRealAudio)
                        return (false, false); // wav not written / all digital silence

                    // Rewinds so the encoder gets the whole file, not just what follows the
                    // scanned part.
                    reader.Position = 0;
                    // Encodes with LAME at an average bitrate of 160 kbps. The writer is disposed
                    // before returning, so the MP3 is complete on disk.
                    using (var writer = new LameMP3FileWriter(mp3FilePath, reader.WaveFormat, LAMEPreset.ABR_160))
                    {
                        reader.CopyTo(writer);
                    }
                    return (true, true);
                }
                catch (Exception)
                {
                // If conversion fails, fallback to original wav file
                return (false, false);
            }
            });
        
        }
      
        /// <summary>
        /// The shared exit after failures, empty results and rejected text. It stops timing,
        /// releases capture, clears the waveform and RMS history, and shows the result panel with
        /// the stop button.
        /// </summary>
        private void ResetUIAfterTranscription()
        {
            stopwatch?.Stop();
            timer?.Stop();
            DisposeWaveIn();
            waveformControl.Clear();
            audioRmsList.Clear();
            btnLoader.Visibility = Visibility.Collapsed;
            btnStopRecording.Visibility = Visibility.Visible;
            btnRecording.Visibility = Visibility.Collapsed;
            btnRefinedText.Visibility = Visibility.Visible;
        }
        private void StopRecording()
        {
            try
            {
                // Processing must be set before the device stops, because WaveIn_RecordingStopped
                // reads it to decide whether to transcribe.
                RecStatus = clsHelper.RecordingState.Processing;

                AudioManager.Play("stop");
                btnStopRecording.Visibility = Visibility.Collapsed;
                btnLoader.Visibility = Visibility.Visible;             

                if (waveIn != null)
                {
                    waveIn.StopRecording();
                    waveIn.Dispose();
                    waveIn = null;
                }
                // Disposing the writer here finishes the WAV file before the stopped handler reads
                // it.
                waveWriter?.Dispose();
                waveWriter = null;
                stopwatch.Stop();
                timer.Stop();
               
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Failed to stop recording: " + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
            
                ExceptionLogger.Log("Failed to stop recording", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                    "StopRecording", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "Failed to stop recording");
            }
        }
       
        private void UpdateTimerLabel()
        {
            // For example, 12.3 s on the stopwatch plus the one-second offset shows 00:13. Only
            // minutes and seconds are shown, which covers the 60-second cap.
            var displayElapsed = stopwatch.Elapsed + elapsedOffset; // watch + offset
            var formatted = $"{displayElapsed.Minutes:00}:{displayElapsed.Seconds:00}";

            if (txtRecordingTimer.Dispatcher.CheckAccess())
            {
                // We're on the UI thread already
                txtRecordingTimer.Text = formatted;
            }
            else
            {
                // Marshal the update to the UI thread
                txtRecordingTimer.Dispatcher.Invoke(() =>
                {
                    txtRecordingTimer.Text = formatted;
                });
            }
        }
        #region CleanUp Object
        /// <summary>
        /// Cleans up in order: timer, cancellation, audio device and writer, then both temp files.
        /// Delete failures are ignored, so a file still in use can remain in the temp folder.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            try
            {
                // Stop and unsubscribe timer
                if (timer != null)
                {
                    timer.Stop();
                    // With the handler removed, no later tick reaches Timer_Tick.
                    timer.Elapsed -= Timer_Tick;
                    timer = null;

                }

                // Dispose CancellationTokenSource
                try
                {
                    // Any exception from Cancel is ignored, and disposal goes ahead.
                    cts?.Cancel();
                }
                catch (Exception) { }

                cts?.Dispose();
                cts = null;

                // Dispose audio resources
                waveIn?.Dispose();
                waveIn = null;

                waveWriter?.Dispose();
                waveWriter = null;

                // Delete temporary files
                try
                {
                    if (File.Exists(audioFilePath))
                        File.Delete(audioFilePath);
                }
                catch { }

                try
                {
                    if (File.Exists(mp3FilePath))
                        File.Delete(mp3FilePath);
                }
                catch { }

                base.OnClosed(e);

                GC.Collect();
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Error during OnClosed cleanup" + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                           "RecordPopUpFormOnClosed", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "Error during OnClosed cleanup");
            }
        }
        #endregion

        /// <summary>
        /// Returns to the recording panel and starts a new capture into the same WAV path, which
        /// StartWaveInRecording deletes first.
        /// </summary>
        private void btnTryAgain_Click(object sender, RoutedEventArgs e)
        {
            btnRecording.Visibility = Visibility.Visible;
            btnRefinedText.Visibility = Visibility.Collapsed;
            StartRecording();
        }

        private void btnCancelRecroding_Click(object sender, RoutedEventArgs e)
        {
            // As in the cancel popup handler, the flag is set first, then the window closes.
            _isClosing = true;
            Close();
        }
    }
