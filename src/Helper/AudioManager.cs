/*
 * Plays short start, stop and fail cues through WASAPI and works out which render endpoint they go
 * to. LoadAllSounds resolves a device with GetPlaybackDevice, then LoadSound decodes each embedded
 * WAV into its own WasapiOut player, stored in _soundPlayers under a short key. Play looks a
 * player up by key, rebuilds it on the currently resolved device when stopping it throws, rewinds
 * it and starts it. The dictionaries, volume and enumerator are static, so every caller shares
 * them, and AudioVolume pushes its level into every loaded cue's stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Dsp;
using NAudio.Wave.SampleProviders;


namespace FendaNo.Helper
{
    public static class AudioManager
    {
        // Key = short name (start, stop, fail)
        private static readonly Dictionary<string, (WasapiOut, WaveStream)> _soundPlayers = new();
        /// <summary>
        /// One enumerator is reused by EnsureActiveSpeaker and GetPlaybackDevice for listing
        /// endpoints and for the default lookup.
        /// </summary>
        private static readonly MMDeviceEnumerator _deviceEnumerator = new MMDeviceEnumerator();
        /// <summary>
        /// Percent value that is divided by 100 to get the WaveChannel32 gain, so the starting 25
        /// plays cues at 0.25.
        /// </summary>
        private static int defaultAudioVolume = 25;
        /// <summary>
        /// Records the device ID of each player built by the replacement path in Play.
        /// </summary>
        private static readonly Dictionary<WasapiOut, string> _playerDeviceMap = new();

        /// <summary>
        /// In this class only EnsureActiveSpeaker reads and clears this, and cue players are built
        /// from GetPlaybackDevice, not from this property.
        /// </summary>
        public static MMDevice? SelectedSpeaker { get; set; }

        /// <summary>
        /// Disposes any loaded cues and loads the start/stop/fail cues onto the current playback device.
        /// </summary>
        public static void LoadAllSounds()
        {
            // Every loaded player is released first, so a reload does not keep players on the old
            // endpoint. When no device is found the dictionary stays empty and Play does nothing
            // for every key.
            Dispose();
            var device = GetPlaybackDevice();
            if (device is null)
            {
                clsHelper.ShowMessage("No microphone detected. Please check your connection and try again!",
                    clsHelper.MessageDisplayLevel.Error, 5);
                return;
            }
            // If a resource is missing, LoadSound skips it without error and that key stays
            // unloaded.
            LoadSound("start", "FendaNo.Resources.start.wav", device);
            LoadSound("stop", "FendaNo.Resources.stop.wav", device);
            LoadSound("fail", "FendaNo.Resources.fail.wav", device);
        }

        /// <summary>
        /// Drops the selected speaker when it is no longer an active render endpoint
        /// or its handle can no longer be queried.
        /// </summary>
        public static void EnsureActiveSpeaker()
        {
            var speaker = SelectedSpeaker;
            if (speaker is null) return;

            try
            {
                var selectedId = speaker.ID;
                var device = _deviceEnumerator
                                                .EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                                                .FirstOrDefault(d => d.ID == selectedId);
                // The enumeration already holds only active devices, so the state test is a second
                // guard. A match keeps the selection and anything else clears it.
                if (device is not null && device.State == DeviceState.Active) return;
                SelectedSpeaker = null;
            }
            catch (Exception ex)
            {
                // Reading the ID or enumerating can throw once the endpoint is gone, and that is
                // handled the same as not finding it.
                SelectedSpeaker = null;
                ExceptionLogger.Log("[SOUND] Selected speaker handle unusable — dropped, cues keep playing on the loaded device", ex, clsHelper.MessageDisplayLevel.Warning);
            }
        }

        private static void LoadSound(string key, string resourcePath, MMDevice device)
        {
            // The resource stream is disposed when the method returns, so its bytes are copied
            // into a MemoryStream that the WaveFileReader keeps reading afterwards. The rewind is
            // needed because CopyTo leaves the position at the end.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath!);
            if (stream is null) return;

            var memoryStream = new MemoryStream();
            stream.CopyTo(memoryStream);
            memoryStream.Position = 0;

            var waveStream = new WaveFileReader(memoryStream);
            // The WaveChannel32 wrapper is what gets stored, so AudioVolume can find it and Play
            // can rewind it.
            var volumeStream = new WaveChannel32(waveStream)
            {
                Volume = defaultAudioVolume / 100f
            };

            // Shared mode, no event-driven sync and 50 ms latency; the replacement players in Play
            // use the same settings.
            var player = new WasapiOut(device, AudioClientShareMode.Shared, false, (int)50);
            player.Init(volumeStream);

            _soundPlayers[key] = (player, volumeStream);
        }

        /// <summary>
        /// Plays a cue on the loaded device, rebuilding its player on the current
        /// playback device if the old one can no longer be stopped.
        /// </summary>
        public static void Play(string key)
        {
            try
            {
                // A stale speaker selection is cleared before each cue.
                EnsureActiveSpeaker();
                // A key that was never loaded (unknown name, missing resource or no device at load
                // time) returns without sound.
                if (!_soundPlayers.TryGetValue(key, out var soundTuple)) return;
                
                var (player, waveStream) = soundTuple;
                if (player is null || waveStream is null) return;

                try
                {
                    // Stopping before replaying lets a cue that is still sounding restart. On a
                    // vanished device this call throws, which triggers the rebuild below.
                    if (player.PlaybackState != PlaybackState.Stopped)
                        player.Stop();
                }
                catch (Exception)
                {
                    // The device backing this player is gone.
                    // Replace it with a healthy one on the current playback device.
                    try { player.Dispose(); } catch { }
                    var dev = GetPlaybackDevice();
                    var replacement = new WasapiOut(dev, AudioClientShareMode.Shared, false, (int)50);
                    // The existing stream is reused, so its volume setting carries over to the new
                    // player.
                    replacement.Init(waveStream);
                    _soundPlayers[key] = (replacement, waveStream);
                    _playerDeviceMap[replacement] = dev.ID;
                    player = replacement;
                }
                
                // Rewinding makes each call start the cue from its first sample instead of where
                // the last playback ended.
                if (waveStream.CanSeek)
                    waveStream.Position = 0;
                player.Play();
            }
            catch (Exception ex)
            {
                // Any failure, including a failed rebuild, is logged as a warning and not
                // rethrown.
                ExceptionLogger.Log($"[SOUND] Failed to play '{key}'", ex, clsHelper.MessageDisplayLevel.Warning);
            }
        }

        /// <summary>Returns the playback device for speakers. If no playback device is found, returns null.</summary>
        public static MMDevice? GetPlaybackDevice()
        {
            try
            {
                // ToList takes one snapshot of the active endpoints, so the ID lookup and the
                // index fallback below see the same list.
                var playbackDevices = _deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();

                if (!playbackDevices.Any())
                {
                    ExceptionLogger.Log("No active playback devices found.", null, clsHelper.MessageDisplayLevel.Warning);
                    return null;
                }

                // Check if user selected a speaker earlier
                string savedDeviceId = clsHelper.defaultSpeakerDeviceId;

                // "System Default" is a marker meaning follow the OS default, so it is never
                // matched as an ID. An empty ID falls through the same way.
                if (!string.IsNullOrEmpty(savedDeviceId) && savedDeviceId != "System Default")
                {
                    var savedDevice = playbackDevices.FirstOrDefault(d => d.ID == savedDeviceId);
                    if (savedDevice != null && savedDevice.State == DeviceState.Active)
                        return savedDevice;
                }

                // Try fallback to OS default playback device
                MMDevice? systemDefault = null;

                try
                {
                    // Gets the default render endpoint for the Multimedia role. A COMException
                    // here is logged and leads to the first-device fallback.
                    systemDefault = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                }
                catch (COMException ex)
                {
                    ExceptionLogger.Log("System default playback device not found. Falling back.", ex, clsHelper.MessageDisplayLevel.Warning);
                }

                if (systemDefault is not null)
                {
                    // Unless the marker is set, the resolved default replaces the stored ID and
                    // both ID and friendly name are saved under OtherSettings. With the marker,
                    // only the in-memory name is set to "System Default" and nothing is saved.
                    if (clsHelper.defaultSpeakerDeviceId != "System Default")
                    {
                        if(clsHelper.defaultSpeakerDeviceId != systemDefault.ID)
                        {
                            clsHelper.defaultSpeakerDeviceId = systemDefault.ID;                           
                        }
                        clsHelper.defaultSpeakerDeviceName = systemDefault.FriendlyName;
                        // Persist the resolved default.
                        clsHelper.SaveValue("OtherSettings", "DefaultSpeakerDevice", systemDefault.ID);
                        clsHelper.SaveValue("OtherSettings", "DefaultSpeakerDeviceName", clsHelper.defaultSpeakerDeviceName);
                    }
                    else
                    {
                        clsHelper.defaultSpeakerDeviceName = "System Default";
                    }

                    return systemDefault;
                }

                // Last resort: use first playback device
                var firstDevice = playbackDevices[0];

                // Uses the same rule as the default branch: a concrete ID is overwritten with the
                // first active endpoint and saved, while the marker is kept.
                if (clsHelper.defaultSpeakerDeviceId != "System Default")
                {
                    clsHelper.defaultSpeakerDeviceId = firstDevice.ID;
                    clsHelper.defaultSpeakerDeviceName = firstDevice.FriendlyName;
                    // Same persist-at-fallback as the default branch above.
                    clsHelper.SaveValue("OtherSettings", "DefaultSpeakerDevice", firstDevice.ID);
                    clsHelper.SaveValue("OtherSettings", "DefaultSpeakerDeviceName", firstDevice.FriendlyName);
                }
                else
                {
                    clsHelper.defaultSpeakerDeviceName = "System Default";
                }
                return firstDevice;
            }
            catch (Exception)
            {
                // Any other failure, including one while saving settings, gives null, which
                // LoadAllSounds treats as having no device.
                return null;
            }
        }

        public static void Stop(string key)
        {
            if (_soundPlayers.TryGetValue(key, out var sound))
            {
                // Stop errors are swallowed, so stopping a cue whose device is gone does not throw
                // to the caller, and unknown keys are ignored.
                try { sound.Item1.Stop(); } catch { }
            }
        }

        public static void Dispose()
        {
            // An exception while tearing down one cue skips that cue's remaining steps, but the
            // loop goes on with the others and the dictionary is cleared afterwards.
            foreach (var (player, waveStream) in _soundPlayers.Values)
            {
                try
                {
                    player.Stop();
                    waveStream.Dispose();
                    player.Dispose();
                }
                catch { }
            }

            _soundPlayers.Clear();
        }

        public static int AudioVolume
        {
            get { return defaultAudioVolume; }
            set
            {
                // The value is not clamped. It takes effect at once on every loaded cue's
                // WaveChannel32, so 40 becomes gain 0.4, and later loads read it through
                // defaultAudioVolume.
                defaultAudioVolume = value;
                float vol = defaultAudioVolume / 100f;
                foreach (var (_, stream) in _soundPlayers.Values)
                {
                    if (stream is WaveChannel32 ch32)
                        ch32.Volume = vol;
                }
            }
        }
    }
}
