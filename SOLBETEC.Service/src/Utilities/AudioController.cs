/*
 * Exposes the default playback device's volume as a fraction from 0 to 1 and raises VolumeChanged
 * when that volume, its mute state or the default device changes. The constructor subscribes to
 * default-device changes and then to the current default device. On each default-device change,
 * Subscribe swaps the per-device subscriptions and Notify reports the new level. After Dispose,
 * the volume accessors only log, and the getter returns 0.
 */
using System;
using System.Reactive.Linq;
using AudioSwitcher.AudioApi;
using AudioSwitcher.AudioApi.CoreAudio;
using NLog;

namespace SOLBETEC.Service.Utilities
{
    internal sealed class AudioController : IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Raised from the audio notification callbacks with the current volume, or with null when
        /// there is no default playback device.
        /// </summary>
        public event EventHandler<float?> VolumeChanged;

        /// <summary>
        /// The device level runs from 0 to 100 and is scaled to 0–1, so 75 reads as 0.75. A muted
        /// device reads as 0, and null means there is no default playback device.
        /// </summary>
        public float? Volume
        {
            get
            {
                try
                {
                    if (_audioController == null)
                        throw new ObjectDisposedException(GetType().FullName);

                    if (_defaultPlaybackDevice == null)
                        return null;

                    return _defaultPlaybackDevice.IsMuted ? 0 : (float)_defaultPlaybackDevice.GetVolumeAsync().GetAwaiter().GetResult() / 100;
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Tried getting the current volume.");
                    // Any failure, including use after Dispose, is logged and reported as 0
                    // instead of being thrown, so a disposed controller reads as silence.
                    return 0;
                }
            }
            set
            {
                try
                {
                    if (_audioController == null)
                        throw new ObjectDisposedException(GetType().FullName);

                    // The fraction is scaled back to 0–100, so 0.4 sets 40 and null sets 0.
                    // Without a default device nothing happens, and failures are only logged.
                    _defaultPlaybackDevice?.SetVolumeAsync(value.GetValueOrDefault() * 100).GetAwaiter().GetResult();
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Tried setting the volume to {volume}.", value.GetValueOrDefault());
                }
            }
        }

        public AudioController()
        {
            _audioController = new CoreAudioController();

            _audioDeviceChangedSubscription = _audioController.AudioDeviceChanged.Subscribe(args =>
            {
                // Only a change of default device matters here; other device events keep the
                // current subscriptions.
                if (args.ChangedType != DeviceChangedType.DefaultChanged)
                    return;

                // Resubscribing comes before notifying so that Notify reads the new default
                // device.
                Subscribe();

                Notify();
            });

            Subscribe();
        }

        public void Dispose()
        {
            // A second Dispose throws ObjectDisposedException. The null controller field is the
            // disposed marker that Volume also checks.
            if (_audioController == null)
                throw new ObjectDisposedException(GetType().FullName);

            // Unsubscribing from device changes first keeps that callback from calling Subscribe
            // while the controller is being torn down.
            _audioDeviceChangedSubscription.Dispose();
            _audioDeviceChangedSubscription = null;

            _audioMuteChangedSubscription?.Dispose();
            _audioMuteChangedSubscription = null;

            _audioVolumeChangedSubscription?.Dispose();
            _audioVolumeChangedSubscription = null;

            _audioController.Dispose();
            _audioController = null;
        }

        /// <summary>
        /// Disposes the previous device's volume and mute subscriptions before taking the new
        /// default device, so events from the old device stop. With no default device, the already
        /// disposed subscriptions stay in the fields and no events are raised.
        /// </summary>
        private void Subscribe()
        {
            _audioMuteChangedSubscription?.Dispose();
            _audioVolumeChangedSubscription?.Dispose();

            _defaultPlaybackDevice = _audioController.DefaultPlaybackDevice;

            if (_defaultPlaybackDevice == null)
                return;

            _audioVolumeChangedSubscription = _defaultPlaybackDevice.VolumeChanged.Subscribe(Notify);
            _audioMuteChangedSubscription = _defaultPlaybackDevice.MuteChanged.Subscribe(Notify);
        }

        /// <summary>
        /// Shared handler for volume, mute and device-change events; the argument is ignored and
        /// the volume is read again.
        /// </summary>
        private void Notify(object _ = null) => VolumeChanged?.Invoke(this, _defaultPlaybackDevice != null ? Volume : default(float?));

        private CoreAudioController _audioController;
        private CoreAudioDevice _defaultPlaybackDevice;

        private IDisposable _audioDeviceChangedSubscription;
        private IDisposable _audioVolumeChangedSubscription;
        private IDisposable _audioMuteChangedSubscription;
    }
}
