using System;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace FendaNo.Helper
{
    /// <summary>
    /// Watches the Windows audio endpoint list so a microphone that is plugged in, unplugged or
    /// switched mid-session is noticed.
    ///
    /// Fires CaptureDeviceChanged on the notification thread. Callers marshal it to the UI
    /// thread themselves.
    /// </summary>
    public sealed class AudioDeviceWatcher : IDisposable
    {
        private readonly MMDeviceEnumerator _enumerator = new MMDeviceEnumerator();
        private MMDeviceNotificationClient? _client;
        private bool _registered;
        private bool _disposed;

        /// <summary>Raised for any endpoint change; arg is the reason (for logging).</summary>
        public event Action<string>? CaptureDeviceChanged;

        public void Start()
        {
            // Registering twice would deliver every endpoint event twice, and registering after
            // disposal would use an enumerator that is already released.
            if (_registered || _disposed) return;
            // NAudio 3 keeps the COM callback interface internal and raises its calls as events.
            _client = _enumerator.CreateNotificationClient(false);
            _client.DeviceStateChanged += (s, e) => OnDeviceStateChanged(e.DeviceId, e.NewState);
            _client.DeviceAdded += (s, e) => OnDeviceAdded(e.DeviceId);
            _client.DeviceRemoved += (s, e) => OnDeviceRemoved(e.DeviceId);
            _client.DefaultDeviceChanged += (s, e) => OnDefaultDeviceChanged(e.Flow, e.Role, e.DeviceId);
            _registered = true;
        }

        public void Stop()
        {
            if (!_registered) return;
            // Unregistering can throw once the audio system is shutting down; the flag is still
            // cleared so a later Start can register again.
            try { _client?.Dispose(); } catch { }
            _client = null;
            _registered = false;
        }

        private void Raise(string reason)
        {
            if (_disposed) return;
            // Handler exceptions are swallowed so they never propagate back into the COM
            // notification call.
            try { CaptureDeviceChanged?.Invoke(reason); } catch { }
        }

        // IMMNotificationClient — COM callback thread.

        public void OnDeviceStateChanged(string deviceId, DeviceState newState)
            => Raise($"state:{newState}");

        public void OnDeviceAdded(string pwstrDeviceId) => Raise("added");

        public void OnDeviceRemoved(string deviceId) => Raise("removed");

        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            // Only a change of the default capture device matters here; render changes are ignored.
            if (flow == DataFlow.Capture) Raise($"default:{role}");
        }

        /// <summary>
        /// Property changes such as a renamed endpoint are not treated as a device change.
        /// </summary>
        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }

        public void Dispose()
        {
            if (_disposed) return;
            // The flag is set before Stop so that callbacks arriving during teardown are dropped
            // by Raise.
            _disposed = true;
            Stop();
            try { _enumerator.Dispose(); } catch { }
        }
    }
}
