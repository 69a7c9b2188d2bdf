using System;
using System.Threading.Tasks;
using SOLBETEC.FixedOpenVRInterop.Native;
using SOLBETEC.FixedOpenVRInterop.OOP;
using SOLBETEC.Service.Data;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;

namespace SOLBETEC.Service.Systems.StationUI {
	internal sealed partial class StationUiSystem
	{
		/// <summary>
		/// Creates the device on the adapter that OpenVR renders with, its context and the shared
		/// texture at the browser's size, and hands the texture to the panels. Existing resources
		/// are kept, so connecting and entering the connected state both may call this; a failure
		/// leaves none behind.
		/// </summary>
		private Task<bool> CreateD3DResourcesAsync()
		{
			if (_device != null) {
				return Task.FromResult(true);
			}

			try {
				CVRSystem system = OpenVR.System ?? throw new OpenVRException(nameof(OpenVR.System));

				int adapterIndex = 0;
				system.GetDXGIOutputInfo(ref adapterIndex);

				DeviceCreationFlags flags = DeviceCreationFlags.BgraSupport;
				if (LaunchArguments.Toggles[LaunchArguments.ToggleArgument.GpuDeviceDebug]) {
					flags |= DeviceCreationFlags.Debug;
				}

				using (Factory1 factory = new Factory1()) {
					using (Adapter1 adapter = factory.GetAdapter1(adapterIndex)) {
						_device = new Device(adapter, flags);
					}
				}

				lock (_deviceContextLock) {
					_deviceContext = _device.ImmediateContext;
				}

				CreateTextureAndResourceView(Browser.Size);

				lock (_overlayPanelsLock) {
					foreach (OverlayPanel panel in _overlayPanelsByIdentifier.Values) {
						panel.Texture = _texture;
						panel.SharpnessMultiplier = DataStore.Instance.PanelSharpnessMultiplier;
					}
				}

				return Task.FromResult(true);
			} catch (Exception exception) {
				Logger.Error(exception, "Tried creating the D3D resources.");

				DisposeTextureResources();
				lock (_deviceContextLock) {
					SharpDX.Utilities.Dispose(ref _deviceContext);
				}
				SharpDX.Utilities.Dispose(ref _device);

				return Task.FromResult(false);
			}
		}
	}
}
