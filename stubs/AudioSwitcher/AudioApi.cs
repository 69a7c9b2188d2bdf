// Stand-in (device) for AudioSwitcher.AudioApi, only the members part 005 calls: the change
// notifications of a playback device.
namespace AudioSwitcher.AudioApi
{
	public enum DeviceChangedType
	{
		DefaultChanged,
		DeviceAdded,
		DeviceRemoved,
		PropertyChanged,
		StateChanged,
		MuteChanged,
		VolumeChanged,
		PeakValueChanged
	}

	/// <summary>
	/// Device is typed object here, unlike AudioSwitcher, where it is IDevice.
	/// </summary>
	public abstract class DeviceChangedArgs
	{
		protected DeviceChangedArgs(object device, DeviceChangedType changedType)
		{
			Device = device;
			ChangedType = changedType;
		}

		public object Device { get; }
		public DeviceChangedType ChangedType { get; }
	}

	public sealed class DefaultDeviceChangedArgs : DeviceChangedArgs
	{
		public DefaultDeviceChangedArgs(object device) : base(device, DeviceChangedType.DefaultChanged) { }
	}

	public sealed class DeviceVolumeChangedArgs : DeviceChangedArgs
	{
		public DeviceVolumeChangedArgs(object device, double volume) : base(device, DeviceChangedType.VolumeChanged) => Volume = volume;

		public double Volume { get; }
	}

	public sealed class DeviceMuteChangedArgs : DeviceChangedArgs
	{
		public DeviceMuteChangedArgs(object device, bool isMuted) : base(device, DeviceChangedType.MuteChanged) => IsMuted = isMuted;

		public bool IsMuted { get; }
	}
}
