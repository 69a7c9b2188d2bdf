// Stand-in (device) for AudioSwitcher.AudioApi.CoreAudio, only the members part 005 calls plus
// SetMuteAsync, so a run can mute the device as a user would. There is one default playback
// device per process, kept in memory: its volume (0 to 100) and mute state persist across
// controllers, and every change is pushed to the observables.
using System;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace AudioSwitcher.AudioApi.CoreAudio
{
	public sealed class CoreAudioDevice
	{
		private readonly object _lock = new object();
		private readonly Subject<DeviceVolumeChangedArgs> _volumeChanged = new Subject<DeviceVolumeChangedArgs>();
		private readonly Subject<DeviceMuteChangedArgs> _muteChanged = new Subject<DeviceMuteChangedArgs>();
		private double _volume = 100;
		private bool _isMuted;

		internal CoreAudioDevice(string name) => Name = name;

		public string Name { get; }

		public IObservable<DeviceVolumeChangedArgs> VolumeChanged => _volumeChanged;
		public IObservable<DeviceMuteChangedArgs> MuteChanged => _muteChanged;

		public bool IsMuted
		{
			get { lock (_lock) return _isMuted; }
		}

		public double Volume
		{
			get { lock (_lock) return _volume; }
		}

		public Task<double> GetVolumeAsync() => Task.FromResult(Volume);

		/// <summary>Clamps to 0..100; a change is pushed to VolumeChanged.</summary>
		public Task<double> SetVolumeAsync(double volume)
		{
			volume = Math.Max(0, Math.Min(100, Math.Round(volume, 2)));
			bool changed;
			lock (_lock)
			{
				changed = _volume != volume;
				_volume = volume;
			}
			if (changed)
				_volumeChanged.OnNext(new DeviceVolumeChangedArgs(this, volume));
			return Task.FromResult(volume);
		}

		public Task<bool> SetMuteAsync(bool mute)
		{
			bool changed;
			lock (_lock)
			{
				changed = _isMuted != mute;
				_isMuted = mute;
			}
			if (changed)
				_muteChanged.OnNext(new DeviceMuteChangedArgs(this, mute));
			return Task.FromResult(mute);
		}
	}

	public sealed class CoreAudioController : IDisposable
	{
		private static readonly CoreAudioDevice _defaultDevice = new CoreAudioDevice("Speakers");
		private static readonly Subject<DeviceChangedArgs> _deviceChanged = new Subject<DeviceChangedArgs>();

		private bool _isDisposed;

		public CoreAudioDevice DefaultPlaybackDevice
		{
			get
			{
				if (_isDisposed)
					throw new ObjectDisposedException(nameof(CoreAudioController));
				return _defaultDevice;
			}
		}

		/// <summary>Changes of the machine's devices; the stand-in has one device that never changes.</summary>
		public IObservable<DeviceChangedArgs> AudioDeviceChanged => _deviceChanged;

		public void Dispose() => _isDisposed = true;
	}
}
