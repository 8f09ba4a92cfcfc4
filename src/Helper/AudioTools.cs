/*
 * Cleans up recorded audio files: it checks whether a file is silent or holds loud samples, and
 * turns a recording into a 16 kHz mono 16-bit WAV. PreprocessAudio runs four stages in order: trim
 * silence, high-pass filter and noise gate, RMS normalise, then resample and downmix. Each stage
 * reads its input file and writes a new uniquely named file in the temp folder. Each stage returns
 * that path for the next stage to read. AudioFileReader hands every stage 32-bit float samples,
 * interleaved by channel, in the range -1 to 1.
 */
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.IO;

namespace FendaNo.Helper
{
    public static class AudioTools
    {
        /// <summary>
        /// Computes one RMS value over every sample of every channel in the whole file and compares
        /// it with the threshold; 0.003 is about -50 dBFS.
        /// </summary>
        public static bool IsBlankAudio(string filePath, float silenceThreshold = 0.003f)
        {
            using var audioFile = new AudioFileReader(filePath);
            var buffer = new float[audioFile.WaveFormat.SampleRate];
            int read;
            double sum = 0;
            int count = 0;

            while ((read = audioFile.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    sum += buffer[i] * buffer[i];
                    count++;
                }
            }

            // A file that yields no samples counts as blank.
            if (count == 0) return true;

            // For example, a sum of 0.09 over 100000 samples gives an RMS of about 0.00095, which
            // is below 0.003, so the file is blank.
            double rms = Math.Sqrt(sum / count);
            return rms < silenceThreshold;
        }

        /// <summary>
        /// Unlike IsBlankAudio, this tests peak amplitude rather than RMS, so a single sample
        /// louder than the threshold anywhere in the file is enough.
        /// </summary>
        public static bool ContainsHumanVoice(string filePath, float minVoiceThreshold = 0.008f)
        {
            using var audioFile = new AudioFileReader(filePath);
            var buffer = new float[audioFile.WaveFormat.SampleRate]; // 1 second of samples

            int read;
            while ((read = audioFile.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    // Check if the amplitude of the sample exceeds the voice threshold
                    if (Math.Abs(buffer[i]) > minVoiceThreshold)
                    {
                        return true; // There's likely voice
                    }
                }
            }

            return false; // Mostly noise or background
        }
        
        /// <summary>
        /// PreprocessAudio : Trim, Noise Reduction, Normalize, 16kHZ Wav
        /// </summary>
        public static string PreprocessAudio(string inputPath)
        {
            // The order matters: normalising after the gate scales the noise that remains after
            // gating, not the full noise floor. The 16-bit conversion runs last so the earlier
            // stages keep full float precision.
            var trimmed = TrimSilence(inputPath, 0.003f, 150);
            var denoised = ApplyNoiseReduction(trimmed);
            var normalized = NormalizeAudio(denoised, 0.12);
            var whisperReady = ConvertToWhisperWave(normalized);

            // Only the intermediate files are removed; the input file is kept, and the caller owns
            // the returned file.
            TryDelete(trimmed);
            TryDelete(denoised);
            TryDelete(normalized);

            return whisperReady;
        }

        public static string TrimSilence(
            string inputPath,
            float silenceThreshold = 0.003f,
            int minSilenceMs = 150
        )
        {
            string outputPath = Temp(".trim.wav");

            using var reader = new AudioFileReader(inputPath);
            int sampleRate = reader.WaveFormat.SampleRate;
            int channels = reader.WaveFormat.Channels;
            int framesPerSecond = sampleRate * channels;

            // The buffer holds one second of interleaved samples, so silence is judged and trimmed
            // in whole one-second blocks.
            float[] buffer = new float[framesPerSecond];
            int read;
            long startPosition = 0;
            // Reader positions are byte offsets into the float stream, so sample counts are
            // multiplied by sizeof(float) to convert them. If no loud block is found, the defaults
            // of 0 and Length keep the whole file.
            long endPosition = reader.Length;

            // STEP 1: TRIM FROM START
            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                bool isSilent = IsSilentFrame(buffer, read, silenceThreshold);

                if (!isSilent)
                {
                    // The position is moved back to the start of the first loud block, so up to
                    // one second of silence before the sound is kept.
                    startPosition = reader.Position - (read * sizeof(float));
                    break;
                }
            }

            // STEP 2: TRIM FROM END
            // The scan steps back one block at a time from the end of the file.
            long blockStart = Math.Max(0, reader.Length - buffer.Length * sizeof(float));
            reader.Position = blockStart;

            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                bool isSilent = IsSilentFrame(buffer, read, silenceThreshold);

                if (!isSilent)
                {
                    // The end is set to the end of the last loud block, so trailing silence inside
                    // that block stays in the output.
                    endPosition = reader.Position;
                    break;
                }
                // Stops once the block at offset 0 has been checked, so a file that is silent
                // throughout leaves endPosition at Length.
                if (blockStart == 0) break;
                blockStart = Math.Max(0, blockStart - buffer.Length * sizeof(float));
                reader.Position = blockStart;
            }

            // STEP 3: Extract clean segment
            reader.Position = startPosition;
            // If the end is at or before the start, the copy loop does not run and the output is a
            // WAV header with no samples.
            long length = endPosition - startPosition;

            using var writer = new WaveFileWriter(outputPath, reader.WaveFormat);
            byte[] copyBuffer = new byte[8 * 1024];

            while (length > 0)
            {
                // Raw bytes are copied in the reader's float format, so the output keeps the
                // input's sample rate and channel count.
                int toRead = (int)Math.Min(copyBuffer.Length, length);
                int bytesRead = reader.Read(copyBuffer, 0, toRead);
                if (bytesRead == 0) break;
                writer.Write(copyBuffer, 0, bytesRead);
                length -= bytesRead;
            }

            return outputPath;
        }

        /// <summary>
        /// Callers pass only the count from a read that returned more than zero samples, so the
        /// division never has a zero divisor.
        /// </summary>
        private static bool IsSilentFrame(float[] buffer, int count, float threshold)
        {
            double mean = 0;
            for (int i = 0; i < count; i++)
            {
                mean += buffer[i] * buffer[i];
            }

            double rms = Math.Sqrt(mean / count);
            return rms < threshold;
        }

        public static string ApplyNoiseReduction(string inputPath)
        {
            string outputPath = Temp(".denoise.wav");

            using var reader = new AudioFileReader(inputPath);
            var format = reader.WaveFormat;

            using var writer = new WaveFileWriter(outputPath, format);
            float cutoff = 120f;
            float gateThreshold = 0.0025f; // noise floor
            // A 120 Hz high-pass with Q 1 removes rumble below the voice band. Each interleaved
            // channel has its own filter state.
            var filters = Enumerable.Range(0, format.Channels).Select(_ => BiQuadFilter.HighPassFilter(format.SampleRate, cutoff, 1f)).ToArray();

            float[] buffer = new float[format.SampleRate];
            int read;

            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    // The filter is chosen by the sample's index within the block, so each block
                    // must begin on the first channel for every channel to keep its own filter
                    // state.
                    float filtered = filters[i % format.Channels].Transform(buffer[i]);
                    // A simple gate: any filtered sample quieter than the noise floor is set to
                    // exact zero.
                    if (Math.Abs(filtered) < gateThreshold)
                        filtered = 0;
                    buffer[i] = filtered;
                }

                writer.WriteSamples(buffer, 0, read);
            }

            return outputPath;
        }

        /// <summary>
        /// Makes two passes over the file: the first measures the RMS, then the reader is rewound
        /// and the second pass applies one fixed gain.
        /// </summary>
        public static string NormalizeAudio(string inputPath, double targetRMS = 0.12)
        {
            string outputPath = Temp(".norm.wav");

            using var reader = new AudioFileReader(inputPath);
            float[] buffer = new float[reader.WaveFormat.SampleRate];
            int read;
            double sqSum = 0;
            int count = 0;

            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    sqSum += buffer[i] * buffer[i];
                    count++;
                }
            }

            double rms = Math.Sqrt(sqSum / count);
            // For example, a measured RMS of 0.03 gives a gain of 0.12 / 0.03 = 4. A silent or
            // empty file gives zero or NaN, which fails the test, so its gain stays at 1.
            double gain = rms > 0 ? targetRMS / rms : 1.0;

            reader.Position = 0;

            using var writer = new WaveFileWriter(outputPath, reader.WaveFormat);
            {
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        // Samples pushed past full scale by the gain are clipped to ±1 instead of
                        // wrapping around.
                        float amplified = (float)(buffer[i] * gain);

                        if (amplified > 1f)
                            amplified = 1f;
                        if (amplified < -1f)
                            amplified = -1f;

                        buffer[i] = amplified;
                    }
                    writer.WriteSamples(buffer, 0, read);
                }

                return outputPath;
            }
        }

        public static string ConvertToWhisperWave(string inputPath)
        {
            string outputPath = Temp(".whisper.wav");

            using var reader = new AudioFileReader(inputPath);

            // Resampling comes before the downmix, so the resampler still works on every channel
            // of the input.
            var resampler = new WdlResamplingSampleProvider(reader, 16000);

            // This averages left and right; a mono recording is already one channel.
            ISampleProvider stereoToMono = reader.WaveFormat.Channels == 1 ? resampler : new StereoToMonoSampleProvider(resampler)
            {
                LeftVolume = 0.5f,
                RightVolume = 0.5f
            };

            // Pulls the chain until the reader runs out and writes the result as 16-bit PCM.
            WaveFileWriter.CreateWaveFile16(outputPath, stereoToMono);
            return outputPath;
        }

        /// <summary>
        /// Any failure to delete is ignored, so a leftover temp file never stops the pipeline.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }
        /// <summary>
        /// A GUID in "N" format (32 hex digits) makes each temp path unique, so concurrent calls do
        /// not overwrite each other's files.
        /// </summary>
        private static string Temp(string ext) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
    }
}
